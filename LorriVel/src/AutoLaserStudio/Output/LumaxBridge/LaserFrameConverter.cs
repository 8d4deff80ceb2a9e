/*
 * Turns laser path segments drawn on a 1280 by 760 canvas into an array of BridgePoint20 DAC
 * points with flipped Y and calibrated color. Each segment is reached by a blank interpolated move
 * from the previous segment's end, gets black and colored holds at its visible ends, and gets
 * turn-dependent holds at visible corners. The frame closes with a blank move back to the very
 * first point. When every segment is flagged ScannerReady, a separate branch uses fixed hold
 * counts and larger steps instead of counts derived from the scanner rate. Both branches cap the
 * result at 9744 points and never thin the closing return move.
 */
using AutoLaserStudio.Render;
using CALDEVIK.LumaxBridge.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace AutoLaserStudio.Output.LumaxBridge;

/// <summary>
/// Wandelt Frames aus dem bestehenden LaserPathPlanner in das Balanced-Format der
/// Lumax Scanner API um.
///
/// Balanced bedeutet:
/// - konstante DAC-Schrittweite auf sichtbaren und blanken Linienstücken.
/// - blanke Parkpunkte vor und nach sichtbaren Pfaden.
/// - winkelabhängiger Dwell an Innenecken sichtbarer Pfade.
/// </summary>
internal static class LaserFrameConverter
{
    /// <summary>
    /// All four factors reach ToPoint already limited to 0..1 by ClampGain, and ToPoint multiplies
    /// them with the color's alpha for each channel.
    /// </summary>
    private readonly record struct OutputColorCalibration(
        double Brightness,
        double RedGain,
        double GreenGain,
        double BlueGain);

    /// <summary>
    /// Canvas pixels map linearly onto the full 0..65535 DAC range on each axis, so the two axes
    /// use different DAC-per-pixel scales.
    /// </summary>
    private const double CanvasWidth = 1280.0;
    private const double CanvasHeight = 760.0;
    private const double DacRange = 65535.0;

    /// <summary>
    /// These are the largest allowed DAC steps between interpolated points. A full-width visible
    /// line of 65535 DAC units gets ceil(65535 / 420) = 157 samples.
    /// </summary>
    private const double ReferenceVisibleStepDac = 420.0;
    private const double ReferenceBlankStepDac = 700.0;
    /// <summary>
    /// Each duration is multiplied by the pattern rate in DwellPointCount. At 30,000 pps the blank
    /// settle is 45 points and the visible endpoint hold is ceil(7.5) = 8 points.
    /// </summary>
    private const double BlankSettleSeconds = 0.0015;
    private const double VisibleEndpointDwellSeconds = 0.00025;
    private const int BufferTransitionReservePoints = 256;
    /// <summary>
    /// The scanner-ready branch uses fixed point counts that do not change with the scanner rate.
    /// </summary>
    private const double ScannerReadyVisibleStepDac = 600.0;
    private const double ScannerReadyBlankStepDac = 900.0;
    private const int ScannerReadyOutgoingBlankDwellPoints = 1;
    private const int ScannerReadyIncomingBlankDwellPoints = 10;
    private const int ScannerReadyEndpointDwellPoints = 1;
    private const int ScannerReadyPointVisibleDwellPoints = 8;
    private const double ScannerReadyPointPositionTolerancePixels = 0.25;
    private const int ScannerReadyMaximumCornerDwellPoints = 4;

    /// <summary>
    /// Null or empty input yields the black frame. If every usable segment is ScannerReady,
    /// scannerPps and useFixedScannerGeometry have no effect.
    /// </summary>
    internal static BridgePoint20[] Convert(
        IReadOnlyList<LaserLayerSegment> segments,
        double brightness,
        double redGain,
        double greenGain,
        double blueGain,
        int scannerPps = 30_000,
        bool useFixedScannerGeometry = false)
    {
        if (segments is null || segments.Count == 0)
            return BuildBlackFrame();

        var calibration = new OutputColorCalibration(
            ClampGain(brightness),
            ClampGain(redGain),
            ClampGain(greenGain),
            ClampGain(blueGain));

        // Segments whose Points are null or empty are dropped, so every segment used below has at
        // least one point.
        var validSegments = segments.Where(s => s?.Points is not null && s.Points.Count > 0).ToList();
        if (validSegments.Count == 0) return BuildBlackFrame();
        // Bereits scannerfertig aufbereitete Segmente werden über einen eigenen Zweig übernommen.
        if (validSegments.All(segment => segment.ScannerReady))
            return ConvertScannerReadyBalanced(validSegments, calibration);

        // The rate is clamped to 8,000..80,000. With useFixedScannerGeometry the hold counts are
        // always computed for 30,000 pps, so the emitted point pattern stays the same for any
        // scanner rate.
        int pps = Math.Clamp(scannerPps, 8_000, 80_000);
        int patternPps = useFixedScannerGeometry ? 30_000 : pps;

        // At 80,000 pps the blank hold is ceil(120) = 120 points. At 8,000 pps the visible
        // endpoint hold is ceil(2) = 2, which is raised to the minimum of 4.
        int blankDwell = DwellPointCount(patternPps, BlankSettleSeconds, 8, 180);
        int visibleEndpointDwellPoints = DwellPointCount(patternPps, VisibleEndpointDwellSeconds, 4, 36);
        // This uses the same duration as the endpoint hold but different bounds. It is only the
        // upper bound for the turn-scaled corner hold.
        int cornerDwellPoints = DwellPointCount(patternPps, VisibleEndpointDwellSeconds, 3, 32);

        // This value only sets the initial list capacity, kept between 128 and 4096. The list
        // still grows past it.
        int estimatedPoints = validSegments.Sum(s => s.Points.Count) + validSegments.Count * 24;
        var output = new List<BridgePoint20>(Math.Min(4096, Math.Max(128, estimatedPoints)));

        Point globalFirst = validSegments[0].Points[0];
        // The cursor starts on the first point, so the first blank move covers zero distance and
        // emits a single point.
        Point cursor = globalFirst;

        foreach (var segment in validSegments)
        {
            Point segmentFirst = segment.Points[0];

            // Every segment starts with a blank move from the previous end and a black hold on its
            // first point before any color is emitted.
            AddInterpolatedPath(output, cursor, segmentFirst, Colors.Black, Colors.Black, ReferenceBlankStepDac, calibration);
            AddDwell(output, segmentFirst, Colors.Black, blankDwell, calibration);

            Color firstColor = segment.ColorAt(0);
            // This flag tracks whether the beam is on after the last transition, which decides
            // whether the segment's end gets a colored and a black hold.
            bool pathEndsVisibly = IsVisible(firstColor);
            if (pathEndsVisibly)
                AddDwell(output, segmentFirst, firstColor, visibleEndpointDwellPoints, calibration);

            // Each step between consecutive points falls into one of four cases, chosen by whether
            // the points on either side are visible.
            for (int i = 1; i < segment.Points.Count; i++)
            {
                Point previous = segment.Points[i - 1];
                Point current = segment.Points[i];

                Color previousColor = segment.ColorAt(i - 1);
                Color currentColor = segment.ColorAt(i);

                bool previousVisible = IsVisible(previousColor);
                bool currentVisible = IsVisible(currentColor);

                if (previousVisible && currentVisible)
                {
                    AddInterpolatedPath(output, previous, current, previousColor, currentColor,
                        ReferenceVisibleStepDac, calibration);
                    // The corner hold is emitted after arriving at the current point, so the beam
                    // pauses on the corner in its color.
                    AddCornerDwell(output, segment, i, currentColor, cornerDwellPoints, calibration);
                    pathEndsVisibly = true;
                }
                else if (previousVisible && !currentVisible)
                {
                    // Optisches Ende: letzte farbige Position halten, danach schwarz
                    // parken und blank weiterfahren.
                    AddDwell(output, previous, previousColor, visibleEndpointDwellPoints, calibration);
                    AddDwell(output, previous, Colors.Black, blankDwell, calibration);
                    AddInterpolatedPath(output, previous, current, Colors.Black, Colors.Black, ReferenceBlankStepDac, calibration);
                    pathEndsVisibly = false;
                }
                else if (!previousVisible && currentVisible)
                {
                    // Blanker Anflug. Das sichtbare Ziel wird erst schwarz gehalten,
                    // bevor es farbig wird.
                    AddInterpolatedPath(output, previous, current, Colors.Black, Colors.Black,
                        ReferenceBlankStepDac, calibration);
                    AddDwell(output, current, Colors.Black, blankDwell, calibration);
                    AddDwell(output, current, currentColor, visibleEndpointDwellPoints, calibration);
                    pathEndsVisibly = true;
                }
                else
                {
                    AddInterpolatedPath(output, previous, current, Colors.Black, Colors.Black,
                        ReferenceBlankStepDac, calibration);
                    pathEndsVisibly = false;
                }
            }

            // Sichtbares Segmentende: letzter Punkt farbig halten, dann schwarz.
            if (pathEndsVisibly)
            {
                Point last = segment.Points[segment.Points.Count - 1];
                Color lastColor = segment.ColorAt(segment.Points.Count - 1);
                AddDwell(output, last, lastColor, visibleEndpointDwellPoints, calibration);
                AddDwell(output, last, Colors.Black, blankDwell, calibration);
            }

            // The next segment's blank move starts from this segment's last point, even if that
            // point was blank.
            cursor = segment.Points[segment.Points.Count - 1];
        }

        if (output.Count == 0)
            return BuildBlackFrame();

        // The index of the closing return path is recorded so that LimitPointCount keeps the whole
        // return path when it thins the frame.
        int closingPathStart = output.Count;
        // Parkpunkt am dynamischen Umlauf-Start.
        AddInterpolatedPath(
            output,
            cursor,
            globalFirst,
            Colors.Black,
            Colors.Black,
            ReferenceBlankStepDac,
            calibration);

        AddDwell(output, globalFirst, Colors.Black, blankDwell, calibration);

        // The closing move and hold bring the beam back to where the frame started, which joins
        // the end to the start when the frame repeats.
        return LimitPointCount(output, 9744, closingPathStart);
    }

    internal static BridgePoint20[] BuildBlackFrame()
    {
        // The black frame is eight centred points with all color channels at zero.
        var black = new BridgePoint20(32_768, 32_768, 0, 0, 0, 0, 0, 0, 0, 0);
        return Enumerable.Repeat(black, 8).ToArray();
    }

    /// <summary>
    /// Each segment's start has a black hold of 10 points and its visible ends have 1-point holds.
    /// A segment that is a point figure is emitted as one dot held for 8 colored points.
    /// </summary>
    private static BridgePoint20[] ConvertScannerReadyBalanced(
        IReadOnlyList<LaserLayerSegment> segments,
        OutputColorCalibration calibration)
    {
        int estimatedPoints = segments.Sum(segment => segment.Points.Count) + segments.Count * 40;
        var output = new List<BridgePoint20>(Math.Min(8_192, Math.Max(128, estimatedPoints)));
        // The caller only passes a non-empty list of segments that each have points, so index 0 is
        // always present here.
        Point cursor = segments[0].Points[0];
        Point globalFirst = cursor;

        foreach (var segment in segments)
        {
            Point first = segment.Points[0];
            AddInterpolatedPath(output, cursor, first, Colors.Black, Colors.Black, ScannerReadyBlankStepDac, calibration);
            AddDwell(output, first, Colors.Black, ScannerReadyIncomingBlankDwellPoints, calibration);

            Color firstColor = segment.ColorAt(0);
            if (IsScannerReadyPointFigureSegment(segment))
            {
                // Alle sichtbaren Punkte liegen am selben Ziel: als gehaltener Einzelpunkt ausgeben.
                // The dot is held at the first visible point; blank points before it are only
                // travelled through, as a blank move elsewhere in a segment is.
                int dotIndex = Enumerable.Range(0, segment.Points.Count).First(i => IsVisible(segment.ColorAt(i)));
                Point dot = segment.Points[dotIndex];
                if (dotIndex > 0)
                {
                    AddInterpolatedPath(output, first, dot, Colors.Black, Colors.Black, ScannerReadyBlankStepDac, calibration);
                    AddDwell(output, dot, Colors.Black, ScannerReadyIncomingBlankDwellPoints, calibration);
                }
                AddDwell(output, dot, segment.ColorAt(dotIndex), ScannerReadyPointVisibleDwellPoints, calibration);
                // The cursor moves to the segment's last point even though only one point was
                // drawn.
                AddDwell(output, dot, Colors.Black, ScannerReadyOutgoingBlankDwellPoints, calibration);
                cursor = segment.Points[segment.Points.Count - 1];
                continue;
            }

            bool visibleSoFar = IsVisible(firstColor);
            if (visibleSoFar) AddDwell(output, first, firstColor, ScannerReadyEndpointDwellPoints, calibration);

            for (int i = 1; i < segment.Points.Count; i++)
            {
                Point previous = segment.Points[i - 1];
                Point current = segment.Points[i];
                Color previousColor = segment.ColorAt(i - 1);
                Color currentColor = segment.ColorAt(i);
                bool previousVisible = IsVisible(previousColor);
                bool currentVisible = IsVisible(currentColor);

                if (previousVisible && currentVisible)
                {
                    AddInterpolatedPath(output, previous, current, previousColor, currentColor, ScannerReadyVisibleStepDac, calibration);
                    // The corner hold here is at most 4 points, so a full reversal adds 4 points
                    // and a right angle adds 2.
                    AddCornerDwell(output, segment, i, currentColor, ScannerReadyMaximumCornerDwellPoints, calibration);
                    visibleSoFar = true;
                }
                else if (previousVisible)
                {
                    AddDwell(output, previous, previousColor, ScannerReadyEndpointDwellPoints, calibration);
                    AddDwell(output, previous, Colors.Black, ScannerReadyOutgoingBlankDwellPoints, calibration);
                    AddInterpolatedPath(output, previous, current, Colors.Black, Colors.Black, ScannerReadyBlankStepDac, calibration);
                    visibleSoFar = false;
                }
                else if (currentVisible)
                {
                    AddInterpolatedPath(output, previous, current, Colors.Black, Colors.Black, ScannerReadyBlankStepDac, calibration);
                    AddDwell(output, current, Colors.Black, ScannerReadyIncomingBlankDwellPoints, calibration);
                    AddDwell(output, current, currentColor, ScannerReadyEndpointDwellPoints, calibration);
                    visibleSoFar = true;
                }
                else
                {
                    AddInterpolatedPath(output, previous, current, Colors.Black, Colors.Black, ScannerReadyBlankStepDac, calibration);
                    visibleSoFar = false;
                }
            }

            // This flag has the same role as pathEndsVisibly in Convert.
            if (visibleSoFar)
            {
                Point last = segment.Points[segment.Points.Count - 1];
                Color lastColor = segment.ColorAt(segment.Points.Count - 1);
                AddDwell(output, last, lastColor, ScannerReadyEndpointDwellPoints, calibration);
                AddDwell(output, last, Colors.Black, ScannerReadyOutgoingBlankDwellPoints, calibration);
            }
            cursor = segment.Points[segment.Points.Count - 1];
        }

        int closingPathStart = output.Count;
        AddInterpolatedPath(output, cursor, globalFirst, Colors.Black, Colors.Black, ScannerReadyBlankStepDac, calibration);
        AddDwell(output, globalFirst, Colors.Black, ScannerReadyIncomingBlankDwellPoints, calibration);
        return LimitPointCount(output, 9744, closingPathStart);
    }

    /// <summary>
    /// Blank points are ignored wherever they lie. Every visible point must be within 0.25 canvas
    /// pixels of the first visible one. A segment with no visible point is not a point figure.
    /// </summary>
    private static bool IsScannerReadyPointFigureSegment(LaserLayerSegment segment)
    {
        Point first = default;
        bool hasPoint = false;
        double toleranceSquared = ScannerReadyPointPositionTolerancePixels * ScannerReadyPointPositionTolerancePixels;
        for (int i = 0; i < segment.Points.Count; i++)
        {
            if (!IsVisible(segment.ColorAt(i))) continue;
            Point point = segment.Points[i];
            if (!hasPoint)
            {
                first = point;
                hasPoint = true;
                continue;
            }
            double dx = point.X - first.X;
            double dy = point.Y - first.Y;
            // Squared distances avoid a square root. For example, offsets of 0.2 and 0.1 pixels
            // give 0.05, which is under the 0.0625 limit, so the point still counts as the same
            // dot.
            if (dx * dx + dy * dy > toleranceSquared) return false;
        }
        return hasPoint;
    }
    /// <summary>
    /// Interpolated points are emitted for t = 1/n..1, so the start point is never emitted and the
    /// end point always is. The caller is expected to have emitted the start already.
    /// </summary>
    private static void AddInterpolatedPath(List<BridgePoint20> output, Point from, Point to,
        Color fromColor, Color toColor, double maximumStepDac, OutputColorCalibration calibration)
    {
        double distanceDac = DistanceInDacUnits(from, to);
        // Moves shorter than half a DAC unit collapse to a single point at the target with the
        // target color.
        if (distanceDac < 0.5)
        {
            output.Add(ToPoint(to, toColor, calibration));
            return;
        }

        // For example, a horizontal move of 640 pixels is 32767.5 DAC units. Divided by the blank
        // step of 700, that gives ceil(46.8) = 47 samples. The sample count is capped at 2048.
        int samples = Math.Clamp((int)Math.Ceiling(distanceDac / Math.Max(1.0, maximumStepDac)), 1, 2048);
        for (int step = 1; step <= samples; step++)
        {
            double t = (double)step / samples;
            var point = new Point(
                from.X + (to.X - from.X) * t,
                from.Y + (to.Y - from.Y) * t);
            // Color, including alpha, is blended linearly along the move, so a visible span can
            // fade between its two end colors.
            output.Add(ToPoint(point, LerpColor(fromColor, toColor, t), calibration));
        }
    }

    private static void AddDwell(
        List<BridgePoint20> output,
        Point point,
        Color color,
        int count,
        OutputColorCalibration calibration)
    {
        // A count of zero or less adds no points.
        for (int i = 0; i < count; i++)
            output.Add(ToPoint(point, color, calibration));
    }

    // Ecken-Dwell: die Anzahl gehaltener Punkte wächst proportional zum Richtungswechsel
    // am Eckpunkt, höchstens bis maximumDwell.
    private static void AddCornerDwell(
        List<BridgePoint20> output,
        LaserLayerSegment segment,
        int pointIndex,
        Color color,
        int maximumDwell,
        OutputColorCalibration calibration)
    {
        // The first point, the last point, and corners whose outgoing edge is blank get no corner
        // hold. The blank exit gets its own endpoint holds instead.
        if (pointIndex <= 0 || pointIndex >= segment.Points.Count - 1 ||
            !IsVisible(segment.ColorAt(pointIndex + 1))) return;

        Point previous = segment.Points[pointIndex - 1];
        Point current = segment.Points[pointIndex];
        Point next = segment.Points[pointIndex + 1];

        // The turn angle is measured in canvas pixels, not in DAC units.
        double ax = current.X - previous.X;
        double ay = current.Y - previous.Y;
        double bx = next.X - current.X;
        double by = next.Y - current.Y;

        double lenA = Math.Sqrt(ax * ax + ay * ay);
        double lenB = Math.Sqrt(bx * bx + by * by);
        // Edges of almost zero length have no defined direction, so they add no hold.
        if (lenA < 1e-4 || lenB < 1e-4) return;

        // Turn-Winkel: 0 = unverändert, π = Vollumkehr, dafür maximaler Dwell.
        double cosAngle = Math.Clamp((ax * bx + ay * by) / (lenA * lenB), -1.0, 1.0);
        double angle = Math.Acos(cosAngle);
        // A right angle gives π/2, so a maximum of 8 yields round(4) = 4 held points. A straight
        // continuation yields 0.
        int dwell = (int)Math.Round(maximumDwell * angle / Math.PI);
        AddDwell(output, current, color, dwell, calibration);
    }

    private static double DistanceInDacUnits(Point from, Point to)
    {
        // Because each axis is scaled on its own, one pixel is about 51.2 DAC units horizontally
        // and about 86.2 vertically.
        double dx = (to.X - from.X) / CanvasWidth * DacRange;
        double dy = (to.Y - from.Y) / CanvasHeight * DacRange;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static int DwellPointCount(int pps, double seconds, int minimum, int maximum) =>
        Math.Clamp((int)Math.Ceiling(pps * seconds), minimum, maximum);

    private static Color LerpColor(Color from, Color to, double t)
    {
        // The blend factor t is clamped to 0..1, so the result never leaves the range between the
        // two input colors.
        t = Math.Clamp(t, 0.0, 1.0);
        return Color.FromArgb(
            LerpByte(from.A, to.A, t),
            LerpByte(from.R, to.R, t),
            LerpByte(from.G, to.G, t),
            LerpByte(from.B, to.B, t));
    }

    private static byte LerpByte(byte from, byte to, double t) =>
        (byte)Math.Clamp(Math.Round(from + (to - from) * t), 0.0, 255.0);

    private static BridgePoint20 ToPoint(Point point, Color color,
        OutputColorCalibration calibration)
    {
        // Off-canvas coordinates are pinned to the DAC edges. Y is flipped, so canvas row 0
        // becomes 65535 and row 760 becomes 0.
        ushort x = (ushort)Math.Clamp(Math.Round(point.X / CanvasWidth * DacRange), 0.0, DacRange);
        ushort y = (ushort)Math.Clamp(Math.Round((1.0 - point.Y / CanvasHeight) * DacRange), 0.0, DacRange);

        // Blank colors produce zero on every channel regardless of calibration.
        if (!IsVisible(color))
            return new BridgePoint20(x, y, 0, 0, 0, 0, 0, 0, 0, 0);

        double alpha = color.A / 255.0;
        ushort r = Scale(color.R, alpha * calibration.Brightness * calibration.RedGain);
        ushort g = Scale(color.G, alpha * calibration.Brightness * calibration.GreenGain);
        ushort b = Scale(color.B, alpha * calibration.Brightness * calibration.BlueGain);
        // The fourth channel copies the common value only when red, green and blue come out equal,
        // and is zero otherwise. The remaining four channels are always zero.
        ushort w = r == g && g == b ? r : (ushort)0;

        return new BridgePoint20(x, y, r, g, b, w, 0, 0, 0, 0);
    }

    private static ushort Scale(byte value, double factor) =>
        (ushort)Math.Clamp(Math.Round(value * 257.0 * Math.Clamp(factor, 0.0, 1.0)), 0.0, DacRange);

    private static double ClampGain(double value)
    {
        // NaN and either infinity fall back to 1.0, so negative infinity gives full output rather
        // than zero.
        if (double.IsNaN(value) || double.IsInfinity(value)) return 1.0;
        return Math.Clamp(value, 0.0, 1.0);
    }

    /// <summary>
    /// A color counts as visible only with nonzero alpha and at least one nonzero RGB channel, so
    /// opaque black is treated as blank.
    /// </summary>
    private static bool IsVisible(Color color) => color.A > 0 && (color.R > 0 || color.G > 0 || color.B > 0);

    private static BridgePoint20[] LimitPointCount(List<BridgePoint20> source, int maximum, int closingPathStart)
    {
        // Frames within the limit are returned unchanged. Only longer frames are thinned.
        if (source.Count <= maximum) return source.ToArray();
        int protectedStart = Math.Clamp(closingPathStart, 0, source.Count - 1);
        int suffixCount = source.Count - protectedStart;

        // Ist schon der Rückweg zum Umlauf-Start zu lang, bleiben nur die letzten Punkte.
        if (suffixCount >= maximum)
            return source.Skip(source.Count - maximum).ToArray();

        // Sonst wird nur der Teil vor dem Rückweg ausgedünnt; der Rückweg bleibt vollständig.
        var prefix = ReducePointCount(source.Take(protectedStart).ToArray(), maximum - suffixCount);
        prefix.AddRange(source.Skip(protectedStart));
        return prefix.ToArray();
    }

    /// <summary>
    /// Points marked IsBlank are mostly kept, and visible points are thinned evenly to fit the
    /// budget that remains.
    /// </summary>
    private static List<BridgePoint20> ReducePointCount(IReadOnlyList<BridgePoint20> source, int maximum)
    {
        if (source.Count <= maximum)
            return source.ToList();

        int blankPoints = source.Count(point => point.IsBlank);
        // Up to a third of the limit is reserved for blank points. For example, a limit of 9000
        // with 3000 blank and 9000 visible points leaves 6000 for visible points, a keep ratio of
        // 2/3.
        int visibleBudget = Math.Max(1, maximum - Math.Min(blankPoints, maximum / 3));
        int visiblePoints = source.Count - blankPoints;
        double visibleKeepRatio = visiblePoints <= 0 ? 0.0 : (double)visibleBudget / visiblePoints;
        double accumulator = 0.0;
        int blankRun = 0;
        var result = new List<BridgePoint20>(maximum);

        foreach (var point in source)
        {
            if (result.Count >= maximum)
                break;

            if (point.IsBlank)
            {
                // Every second point of a run of blank points is skipped, so each run is halved
                // and keeps its dwells and moves in shortened form.
                if (result.Count > 0 && result[result.Count - 1].IsBlank && blankRun++ % 2 != 0)
                    continue;

                result.Add(point);
                continue;
            }

            blankRun = 0;
            // The accumulator spreads the kept visible points evenly. With a ratio of 2/3, two of
            // every three visible points are kept, and a ratio of 1 or more keeps all of them.
            accumulator += visibleKeepRatio;
            if (accumulator >= 1.0)
            {
                result.Add(point);
                accumulator -= 1.0;
            }
        }

        // Blank points are not limited by the visible budget, so adding stops once the limit is
        // reached. Take enforces the same limit on the result.
        return result.Take(maximum).ToList();
    }
}
