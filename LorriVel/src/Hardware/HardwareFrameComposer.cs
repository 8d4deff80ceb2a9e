/*
 * Turns preview figures, calibration patterns, a network stress pattern and an alignment marker
 * into one HardwareLaserFrame per projector output. Each public entry point first requires an
 * active output with a non-blank address, then builds segments in a 1280×760 canvas space. Most
 * paths then go through BuildHardwareFrame, which applies mirrors, keystone, zoom with an
 * eight-degree limit, single-point blanking, safety masking and a vertical squash, in that order,
 * before LaserFrameConverter.Convert produces the points. The only mutable state is the
 * per-LaserId eight-degree reference table; ResetEightDegreeState clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using CALDEVIK.LumaxBridge.Protocol;
using LorriVel.Models;
using AutoLaserStudio.Output.LumaxBridge;
using AutoLaserStudio.Render;

namespace LorriVel.Hardware;

/// <summary>
/// Holds per-output eight-degree state between calls, so one instance should be reused across
/// frames for the limit to stay stable.
/// </summary>
internal sealed class HardwareFrameComposer
{
    /// <summary>
    /// Chosen once per figure frame by CoordinateMapper.Create from the bounds of all its points.
    /// </summary>
    private enum CoordinateMode
    {
        Canvas, Normalized, Centered10000, AutoFit
    }

    /// <summary>
    /// The canvas center is half of each dimension, and every scale, mirror and excursion
    /// calculation below works around this point.
    /// </summary>
    private const double CanvasWidth = 1280, CanvasHeight = 760, CenterX = 640, CenterY = 380;
    /// <summary>
    /// Normalized excursion cap shared by the adaptive limit and the final geometry guard; both
    /// measure excursion with MeasureMaximumNormalizedExcursion.
    /// </summary>
    private const double EightDegreeScale = 0.13333333333333333;
    /// <summary>
    /// Keyed by LaserId. An entry exists only while that output has the eight-degree limit enabled.
    /// </summary>
    private readonly Dictionary<int, EightDegreeState> _eightDegreeStates = new();
    /// <summary>
    /// Maximum distance in canvas units from the first lit point for a segment to count as one held
    /// point; it is compared squared (0.5625).
    /// </summary>
    private const double SinglePointTolerance = 0.75;

    /// <summary>
    /// Entries in the returned list stay in slot order, and outputs that are skipped leave no
    /// entry.
    /// </summary>
    public IReadOnlyList<HardwareLaserFrame> ComposeShow(LaserPreviewSnapshot snapshot, MiniPlayerSettings settings)
    {
        var frames = new List<HardwareLaserFrame>();
        // Limits source lasers to 1..50, so a zero or negative snapshot count still treats laser 0
        // as active.
        int activeCount = Math.Clamp(snapshot.LaserCount, 1, 50);
        // Slots must exist before indexing; the loop below still also caps at the actual list
        // count.
        settings.EnsureLaserSlots(50);
        for (int laser = 0; laser < Math.Min(50, settings.Lasers.Count); laser++)
        {
            var config = settings.Lasers[laser];
            if (!config.Active || string.IsNullOrWhiteSpace(config.Address))
                continue;
            bool cloned = config.CloneSourceId > 0;
            // Slots at or beyond the active count only get a frame when they clone another laser.
            if (laser >= activeCount && !cloned)
                continue;
            // CloneSourceId is 1-based and is clamped into range; for example CloneSourceId 7 with
            // 4 active lasers reads source 3.
            int source = cloned ? Math.Clamp(config.CloneSourceId - 1, 0, activeCount - 1) : laser;
            if (source < 0 || source >= activeCount)
                continue;
            // A source with no entry in the dictionary yields an empty preview array, which still
            // produces a frame, only with no geometry.
            snapshot.FiguresByLaser.TryGetValue(source, out var previews);
            var previewArray = previews ?? Array.Empty<ActiveFigurePreview>();
            // Clone mirroring is applied only to cloned outputs; the projector's own
            // MirrorX/MirrorY are applied later in BuildHardwareFrame.
            var segments = BuildFigureSegments(previewArray, config,
                cloned && config.CloneMirrorX, cloned && config.CloneMirrorY);
            // The signature feeds the eight-degree state, so changing which files play on a source
            // resets that output's reference excursion.
            long contentSignature = BuildContentSignature(previewArray);
            // A GlobalZoomPercent of 80 becomes 0.8 here; later stages clamp the factor to
            // 0.15..1.
            frames.Add(BuildHardwareFrame(config, segments, settings.Safety, true, 1d,
                settings.GlobalZoomPercent / 100d, contentSignature));
        }
        return frames;
    }

    internal IReadOnlyList<HardwareLaserFrame> ComposeNetworkStress(MiniPlayerSettings settings,
        int requestedLaserCount, int contourCount, CancellationToken cancellationToken = default)
    {
        settings.EnsureLaserSlots(50);
        // Respect the operator-selected output count. Unlike normal preview
        // geometry, clones must not silently turn disabled outputs into traffic.
        int targetCount = Math.Clamp(requestedLaserCount, 1, Math.Min(50, settings.Lasers.Count));
        // Contours are capped at 160 to match CreateNetworkStressPattern, which applies the same
        // clamp.
        int count = Math.Clamp(contourCount, 1, 160);
        // One segment list is built once and shared by every output frame.
        var segments = CreateNetworkStressPattern(count);
        var frames = new List<HardwareLaserFrame>(targetCount);
        for (int laser = 0; laser < targetCount; laser++)
        {
            // Checked once per output, so a cancelled request stops before the next frame is built
            // and throws instead of returning a partial list.
            cancellationToken.ThrowIfCancellationRequested();
            var config = settings.Lasers[laser];
            if (!config.Active || string.IsNullOrWhiteSpace(config.Address))
                continue;
            // The contour count is mixed into the signature, so changing it gives a new geometry
            // signature and a new eight-degree reference.
            frames.Add(BuildHardwareFrame(config, segments, settings.Safety, applySafety: true,
                brightnessLimit: 1d, globalZoomFactor: settings.GlobalZoomPercent / 100d,
                contentSignature: 22031276727816779L ^ count));
        }
        return frames;
    }

    /// <summary>
    /// Returns null when the index is out of range, the output is inactive or has no address, or
    /// the safety contour cannot be produced.
    /// </summary>
    public HardwareLaserFrame? ComposeCalibration(MiniPlayerSettings settings, CalibrationOutputRequest request)
    {
        settings.EnsureLaserSlots(50);
        int output = request.OutputIndex;
        if (output < 0 || output >= settings.Lasers.Count) return null;
        var config = settings.Lasers[output];
        if (!config.Active || string.IsNullOrWhiteSpace(config.Address)) return null;
        if (request.Pattern == CalibrationPattern.SafetyContour)
            return BuildSafetyCalibrationFrame(config, settings.Safety, request);
        var input = BuildCalibrationPattern(request.Pattern);
        // Calibration patterns use the same projector, zoom and keystone
        // conversion as audience content so previews match the final beam.
        return BuildHardwareFrame(config, input, settings.Safety, request.ApplySafety,
            brightnessLimit: 1, globalZoomFactor: settings.GlobalZoomPercent / 100d,
            contentSignature: (long)request.Pattern + 1, useFixedScannerGeometry: true);
    }

    public HardwareLaserFrame? ComposeSynqRayVisionMarker(MiniPlayerSettings settings, int outputIndex, bool visible)
    {
        settings.EnsureLaserSlots(50);
        if (outputIndex < 0 || outputIndex >= settings.Lasers.Count) return null;
        var output = settings.Lasers[outputIndex];
        if (!output.Active || string.IsNullOrWhiteSpace(output.Address)) return null;

        // This intentionally stays away from the edges of the canvas.
        return BuildHardwareFrame(output, BuildSynqRayVisionMarkerSegments(visible), settings.Safety,
            applySafety: false, brightnessLimit: 1,
            globalZoomFactor: settings.GlobalZoomPercent / 100d,
            contentSignature: visible ? 6005917689322230593L : 6005917688986878275L,
            useFixedScannerGeometry: true);
    }

    /// <summary>
    /// After a reset, each output takes its next frame's excursion as a fresh reference.
    /// </summary>
    public void ResetEightDegreeState() => _eightDegreeStates.Clear();

    private static HardwareLaserFrame? BuildSafetyCalibrationFrame(LaserOutputConfig config,
        SafetyConfiguration safety, CalibrationOutputRequest request)
    {
        // Zones are matched by their Index property, not by their position in the list.
        var zone = safety.Zones.FirstOrDefault(candidate => candidate.Index == request.SafetyZoneIndex);
        if (zone is null || !zone.Visible)
            return null;
        // Fewer than three projected corners cannot enclose an area, so no frame is produced.
        if (!ProjectorSafetyZoneMask.TryProjectScannerCorners(config, zone, out var corners)
            || corners.Length < 3)
        {
            return null;
        }

        // Use the exact same ProjectorSafetyZoneMask geometry as the live
        // trainer visualization. The outlined area is the beam-intersection
        // zone at its current distance; warning zones are mask-width contours.
        var input = BuildSafetyCalibrationContour(corners, zone.Index);
        double brightness, red, green, blue;
        // Only the active color profile is applied here; there is no brightness limit factor and
        // no further geometry stage.
        GetColorProfile(config, out brightness, out red, out green, out blue);
        var points = LaserFrameConverter.Convert(input, brightness, red, green, blue, config.ScannerPps, useFixedScannerGeometry: true);
        // A blank DeviceKind is sent as an empty string, and the address is trimmed as in
        // BuildHardwareFrame.
        return new HardwareLaserFrame(config.LaserId, config.Address.Trim(), config.DeviceKind ?? "", config.ScannerPps, points, 0);
    }

    private static IReadOnlyList<LaserLayerSegment> BuildSafetyCalibrationContour(IReadOnlyList<Point> corners,
        int zoneIndex)
    {
        // Preserve the projected beam-intersection outline instead of
        // redrawing a synthetic square. This keeps the hardware test useful
        // for keystone/aperture calibration as well as safety exclusion.
        var outline = new List<Point>(corners.Count * 48 + 1);
        // The last edge wraps from the final corner back to corner 0, so the outline closes on its
        // starting point.
        for (int edge = 0; edge < corners.Count; edge++)
        {
            var start = corners[edge];
            var end = corners[(edge + 1) % corners.Count];
            // Edges after the first skip their first sample because it equals the previous edge's
            // end. Four corners give 48 + 3×47 = 189 points.
            AddSafetyCalibrationEdge(outline, start, end, sampleCount: 48, skipFirst: edge > 0);
        }

        // Zone index 1 is drawn red, 2 yellow, and any other index orange.
        var color = zoneIndex switch
        {
            1 => Colors.Red,
            2 => Colors.Yellow,
            _ => Colors.Orange
        };
        return new[] { new LaserLayerSegment(color, outline) };
    }

    private static void AddSafetyCalibrationEdge(List<Point> target, Point start, Point end,
        int sampleCount, bool skipFirst)
    {
        // At least two samples are needed so the divisor below is never zero and both endpoints
        // are emitted.
        sampleCount = Math.Max(2, sampleCount);
        for (int sample = skipFirst ? 1 : 0; sample < sampleCount; sample++)
        {
            // t runs from 0 to 1 inclusive; with 48 samples it steps by 1/47.
            double t = sample / (double)(sampleCount - 1);
            target.Add(Lerp(start, end, t));
        }
    }

    private HardwareLaserFrame BuildHardwareFrame(LaserOutputConfig config, IReadOnlyList<LaserLayerSegment> input,
        SafetyConfiguration safety, bool applySafety, double brightnessLimit, double globalZoomFactor, long contentSignature,
        bool useFixedScannerGeometry = false)
    {
        var working = input;
        // An empty input skips every geometry stage but still yields a frame with the output's
        // address and settings.
        if (working.Count > 0)
        {
            // Mirrors run first because keystone reads the canvas position as fractions of the
            // canvas, so the warp follows the mirrored image.
            working = ApplyProjectorMirrors(working, config.MirrorX, config.MirrorY);
            working = ApplyKeystone(working, config);
            // Zoom and the eight-degree limit measure the already warped geometry, so keystone
            // shifts count toward the excursion.
            working = ApplyGlobalZoomAndEightDegreeLimit(working, config, contentSignature, globalZoomFactor);
            if (config.ScanAngleLimit8Degrees)
                working = ApplyFinalEightDegreeGeometryGuard(working, globalZoomFactor);
            if (config.SinglePointProtection) working = ApplySinglePointProtection(working);
            if (applySafety)
            {
                try
                {
                    // Safety masks are evaluated in canvas space, so this must run before the
                    // vertical squash below.
                    working = ApplySafety(working, safety, config);
                }
                catch
                {
                    // Fail toward extinguishing the projected final geometry. A
                    // safety calculation bug must never turn protected scanner
                    // output into an unprotected pass-through frame.
                    working = BuildBlankSafetySegments(working);
                }
            }
            // Runs last so every earlier stage works in unsquashed canvas units.
            working = ApplySquareScannerAspect(working);
        }

        double brightness, red, green, blue;
        GetColorProfile(config, out brightness, out red, out green, out blue);
        // The selected profile's brightness is scaled by the caller's limit; every caller here
        // passes 1.
        brightness *= brightnessLimit;
        var points = LaserFrameConverter.Convert(working, brightness, red, green, blue, config.ScannerPps,
            useFixedScannerGeometry);
        return new HardwareLaserFrame(config.LaserId, config.Address.Trim(),
            config.DeviceKind ?? "", config.ScannerPps, points, ReleaseAtMonotonicMilliseconds: 0);
    }

    private static IReadOnlyList<LaserLayerSegment> ApplyFinalEightDegreeGeometryGuard(
        IReadOnlyList<LaserLayerSegment> segments,
        double globalZoomFactor)
    {
        if (segments.Count == 0) return segments;
        // A non-finite zoom counts as 1, so the limit becomes 0.13333 times the clamped zoom.
        double safeZoom = Math.Clamp(double.IsFinite(globalZoomFactor) ? globalZoomFactor : 1, 0.15d, 1d);
        double limitScale = EightDegreeScale * safeZoom;
        double excursion = MeasureMaximumNormalizedExcursion(segments);
        // A near-zero excursion (all points at the center) is returned as is so the division below
        // cannot blow up.
        if (excursion <= limitScale + 1e-6 || excursion <= 1e-7) return segments;

        // If earlier geometry stages still pushed a point past the symmetric
        // aperture, shrink the geometry around the center instead of clipping.
        double finalScale = limitScale / excursion;
        return ScaleAroundOutputCenter(segments, finalScale);
    }

    private static IReadOnlyList<LaserLayerSegment> BuildFigureSegments(IReadOnlyList<ActiveFigurePreview> previews,
        LaserOutputConfig config, bool cloneMirrorX, bool cloneMirrorY)
    {
        var result = new List<LaserLayerSegment>();
        // Sorting by TrackIndex fixes the segment order, so lower tracks are drawn before higher
        // ones.
        foreach (var preview in previews.OrderBy(p => p.TrackIndex))
        {
            if (!preview.IsLoaded || preview.Frame?.Shapes is null) continue;
            // The mapper's mode is chosen from the whole frame, so every shape in a frame shares
            // one coordinate mapping.
            var mapper = CoordinateMapper.Create(preview.Frame);
            foreach (var shape in preview.Frame.Shapes)
            {
                // Shapes with no points add no segment, so segment count can differ from shape
                // count.
                if (shape.Points is null || shape.Points.Count == 0) continue;
                var points = new Point[shape.Points.Count];
                var colors = new Color[shape.Points.Count];
                for (int i = 0; i < shape.Points.Count; i++)
                {
                    var point = shape.Points[i];
                    var mapped = mapper.Map(point.X, point.Y);
                    mapped = ApplyFigureTransform(mapped, preview);
                    // Clone mirroring flips after the figure transform, about the full canvas
                    // width and height.
                    if (cloneMirrorX) mapped.X = CanvasWidth - mapped.X;
                    if (cloneMirrorY) mapped.Y = CanvasHeight - mapped.Y;
                    points[i] = mapped;
                    var sourceColor = ResolveShapePointColor(shape, point, i);
                    // Blanked shapes keep their points but go black; other colors are scaled by
                    // each channel's multiplier times opacity.
                    colors[i] = shape.Blanked ? Colors.Black :
                        ScaleColor(sourceColor, preview.RedMultiplier * preview.Opacity, preview.GreenMultiplier * preview.Opacity,
                            preview.BlueMultiplier * preview.Opacity);
                }
                // The first point's color becomes the segment's base color, and per-point colors
                // are carried with gradient mode on.
                result.Add(new LaserLayerSegment(colors.Length > 0 ? colors[0] : Colors.Black, points, colors, useGradient: true,
                    scannerReady: false));
            }
        }
        return result;
    }

    private static Point ApplyFigureTransform(Point point, ActiveFigurePreview preview)
    {
        // Scale and stretch act about the canvas center before rotation, so stretched figures
        // rotate as stretched shapes.
        double x = (point.X - CenterX) * preview.Scale * preview.StretchX;
        double y = (point.Y - CenterY) * preview.Scale * preview.StretchY;
        double radians = preview.RotationDegrees * Math.PI / 180;
        // Angles under 1e-6 radians skip the trig. Example: (740, 380) with scale 1 and 90°
        // becomes offset (100, 0), rotates to (0, 100), and lands at (640, 480).
        if (Math.Abs(radians) > 1e-6)
        {
            double cos = Math.Cos(radians), sin = Math.Sin(radians);
            (x, y) = (x * cos - y * sin, x * sin + y * cos);
        }
        // Offsets are added after rotation, so they move the figure in canvas axes, not in the
        // rotated frame.
        return new Point(CenterX + x + preview.OffsetX,
            CenterY + y + preview.OffsetY);
    }

    private static Color ResolveShapePointColor(AlsfShape shape, AlsfPoint point, int index)
    {
        // A per-point color overrides both the shape color and its gradient.
        if (point.HasColor) return Color.FromRgb(point.R, point.G, point.B);
        if (shape.UseGradient && shape.Points.Count > 1)
        {
            // Interpolates by point index, not by distance; with three points index 1 gives t =
            // 0.5, so red 0→255 rounds 127.5 to 128.
            double t = index / (double)(shape.Points.Count - 1);
            return Color.FromRgb(
                (byte)Math.Round(shape.R + (shape.R2 - shape.R) * t),
                (byte)Math.Round(shape.G + (shape.G2 - shape.G) * t),
                (byte)Math.Round(shape.B + (shape.B2 - shape.B) * t));
        }
        // Single-point gradient shapes fall through to the start color.
        return Color.FromRgb(shape.R, shape.G, shape.B);
    }

    /// <summary>
    /// Hashes each preview's path, or its name when there is no path, and its track index in the
    /// FNV-1 multiply-then-xor style.
    /// </summary>
    private static long BuildContentSignature(IReadOnlyList<ActiveFigurePreview> previews)
    {
        // Overflow wraps by design; an empty preview list returns the starting offset value.
        unchecked
        {
            long hash = 1469598103934665603L;
            // Sorting by track index makes the result independent of the order in the dictionary
            // entry.
            foreach (var preview in previews.OrderBy(item => item.TrackIndex))
            {
                string value = preview.ResolvedPath ?? preview.Name ?? "";
                foreach (char ch in value)
                    hash = hash * 0x100000001B3L ^ ch;
                hash = hash * 0x100000001B3L ^ preview.TrackIndex;
            }
            return hash;
        }
    }

    private static IReadOnlyList<LaserLayerSegment> ApplyProjectorMirrors(IReadOnlyList<LaserLayerSegment> segments,
        bool mirrorX, bool mirrorY)
    {
        // With neither flag set the same list is returned without copying.
        if (!mirrorX && !mirrorY) return segments;
        // Flips about the canvas edges, so x=100 becomes 1180 and y=100 becomes 660.
        return TransformPoints(segments, point => new Point(mirrorX ? CanvasWidth - point.X : point.X,
            mirrorY ? CanvasHeight - point.Y : point.Y));
    }

    private static IReadOnlyList<LaserLayerSegment> ApplyKeystone(IReadOnlyList<LaserLayerSegment> segments,
        LaserOutputConfig config)
    {
        return TransformPoints(segments, point =>
        {
            // u runs 0..1 from left to right. v is 0 at the bottom and 1 at the top because canvas
            // Y grows downward. Both are clamped so off-canvas points use edge corner values.
            double u = Math.Clamp(point.X / CanvasWidth, 0, 1);
            double v = Math.Clamp(1 - point.Y / CanvasHeight, 0, 1);
            double topX = Lerp(config.KeystoneTopLeftX, config.KeystoneTopRightX, u);
            double bottomX = Lerp(config.KeystoneBottomLeftX, config.KeystoneBottomRightX, u);
            double topY = Lerp(config.KeystoneTopLeftY, config.KeystoneTopRightY, u);
            double bottomY = Lerp(config.KeystoneBottomLeftY, config.KeystoneBottomRightY, u);
            // Corner values are fractions of half the canvas. X shifts are added, but Y shifts are
            // subtracted, so a positive Y value moves points up.
            double warpedX = point.X + Lerp(bottomX, topX, v) * CenterX;
            double warpedY = point.Y - Lerp(bottomY, topY, v) * CenterY;
            // Scale and offset are clamped; for example KeystoneOffsetX 0.5 with neutral corners
            // and scale 1 moves every point 320 units right.
            double scaleX = Math.Clamp(config.KeystoneScaleX, 0.15d, 1d);
            double scaleY = Math.Clamp(config.KeystoneScaleY, 0.15d, 1d);
            return new Point(CenterX + (warpedX - CenterX) * scaleX + Math.Clamp(config.KeystoneOffsetX, -1d, 1d) * CenterX,
                CenterY + (warpedY - CenterY) * scaleY - Math.Clamp(config.KeystoneOffsetY, -1d, 1d) * CenterY);
        });
    }

    private IReadOnlyList<LaserLayerSegment> ApplyGlobalZoomAndEightDegreeLimit(IReadOnlyList<LaserLayerSegment> segments,
        LaserOutputConfig config, long contentSignature, double globalZoomFactor)
    {
        // Apply the local Zoom/Scale setting as a final render-space factor,
        // scaling the render segments around the projector origin.
        double safeZoomFactor = Math.Clamp(double.IsFinite(globalZoomFactor) ? globalZoomFactor : 1d, 0.15d, 1d);
        double excursion = MeasureMaximumNormalizedExcursion(segments);
        // A near-zero excursion returns unscaled, so zoom is skipped for geometry that sits
        // entirely at the center.
        if (excursion <= 1e-7) return segments;

        double eightDegreeFactor = 1d;
        if (config.ScanAngleLimit8Degrees)
        {
            // The 8-degree setting is an anti-runaway protection, not a
            // continuously chasing zoom control. Bind its reference to this
            // content/config geometry; the reference only grows while the
            // geometry signature stays the same.
            long signature = BuildGeometrySignature(config, segments, contentSignature);
            // A missing entry or a changed signature starts a new reference from the current
            // excursion.
            if (!_eightDegreeStates.TryGetValue(config.LaserId, out var state) || state.Signature != signature)
            {
                state = new EightDegreeState(signature, excursion);
                _eightDegreeStates[config.LaserId] = state;
            }
            else if (excursion > state.ReferenceExcursion)
            {
                // EightDegreeState is a class, so raising the reference on the fetched instance
                // updates the stored entry.
                state.ReferenceExcursion = excursion;
            }
            // Sits 1e-6 above EightDegreeScale so geometry already at the limit is not rescaled.
            const double guardedEightDegreeTrigger = 0.13333433333333333;
            if (state.ReferenceExcursion > guardedEightDegreeTrigger)
                eightDegreeFactor = EightDegreeScale / state.ReferenceExcursion;
        }
        else
        {
            // Disabling the limit drops the entry, so enabling it again starts from a fresh
            // reference.
            _eightDegreeStates.Remove(config.LaserId);
        }

        // For example, a factor of 0.2667 with zoom 0.5 gives a final scale of 0.1333.
        double finalFactor = eightDegreeFactor * safeZoomFactor;
        // A factor within 1e-6 of 1 returns the same list to avoid a copy.
        if (Math.Abs(finalFactor - 1d) <= 1e-6) return segments;
        return ScaleAroundOutputCenter(segments,
            finalFactor);
    }

    private static double MeasureMaximumNormalizedExcursion(IReadOnlyList<LaserLayerSegment> segments)
    {
        double excursion = 0;
        foreach (var segment in segments)
        {
            foreach (var point in segment.Points)
            {
                // Each axis is normalized by its own half-size and the larger one is kept; (960,
                // 380) gives 0.5, and (640, 0) gives 1. Empty input yields 0.
                excursion = Math.Max(excursion, Math.Max(Math.Abs(point.X - CenterX) / CenterX,
                    Math.Abs(point.Y - CenterY) / CenterY));
            }
        }
        return excursion;
    }

    private static IReadOnlyList<LaserLayerSegment> ScaleAroundOutputCenter(IReadOnlyList<LaserLayerSegment> segments,
        double scale)
    {
        // A non-finite scale leaves geometry unchanged, and a negative one collapses every point
        // onto the center.
        double safeScale = double.IsFinite(scale) ? Math.Max(0d, scale) : 1d;
        return TransformPoints(segments, point =>
            new Point(CenterX + (point.X - CenterX) * safeScale,
                CenterY + (point.Y - CenterY) * safeScale));
    }

    /// <summary>
    /// Only counts and settings are hashed, never point coordinates, so animated content with
    /// stable point counts keeps its reference.
    /// </summary>
    private static long BuildGeometrySignature(LaserOutputConfig config, IReadOnlyList<LaserLayerSegment> segments, long contentSignature)
    {
        unchecked
        {
            long hash = 1469598103934665603L;
            hash = hash * 0x100000001B3L ^ contentSignature;
            // Adding or removing a segment or a point changes the signature and resets the
            // reference.
            hash = hash * 0x100000001B3L ^ segments.Count;
            foreach (var segment in segments) hash = hash * 0x100000001B3L ^ segment.Points.Count;

            // A normal zoom/tilt adjustment is a new calibration geometry and
            // therefore deliberately establishes a new protected reference.
            hash = hash * 0x100000001B3L ^ Math.Round(config.KeystoneScaleX, 5).GetHashCode();
            hash = hash * 0x100000001B3L ^ Math.Round(config.KeystoneScaleY, 5).GetHashCode();
            hash = hash * 0x100000001B3L ^ Math.Round(config.KeystoneOffsetX, 5).GetHashCode();
            hash = hash * 0x100000001B3L ^ Math.Round(config.KeystoneOffsetY, 5).GetHashCode();
            hash = hash * 0x100000001B3L ^ Math.Round(config.KeystoneTopLeftX, 5).GetHashCode();
            hash = hash * 0x100000001B3L ^ Math.Round(config.KeystoneTopLeftY, 5).GetHashCode();
            hash = hash * 0x100000001B3L ^ Math.Round(config.KeystoneTopRightX, 5).GetHashCode();
            hash = hash * 0x100000001B3L ^ Math.Round(config.KeystoneTopRightY, 5).GetHashCode();
            hash = hash * 0x100000001B3L ^ Math.Round(config.KeystoneBottomLeftX, 5).GetHashCode();
            hash = hash * 0x100000001B3L ^ Math.Round(config.KeystoneBottomLeftY, 5).GetHashCode();
            hash = hash * 0x100000001B3L ^ Math.Round(config.KeystoneBottomRightX, 5).GetHashCode();
            hash = hash * 0x100000001B3L ^ Math.Round(config.KeystoneBottomRightY, 5).GetHashCode();
            // Global zoom is not part of the signature, so zoom changes scale output without
            // resetting the reference.
            hash = hash * 0x100000001B3L ^ config.MirrorX.GetHashCode();
            hash = hash * 0x100000001B3L ^ config.MirrorY.GetHashCode();

            return hash;
        }
    }

    private static IReadOnlyList<LaserLayerSegment> ApplySinglePointProtection(IReadOnlyList<LaserLayerSegment> segments)
    {
        // A new list is always returned, even when no segment matches.
        var result = new List<LaserLayerSegment>(segments.Count);
        foreach (var segment in segments)
        {
            if (!IsFullPowerWhiteSinglePoint(segment))
            {
                result.Add(segment);
                continue;
            }

            // A pure white full-area lock normally contains the same point
            // many times. Keep the normalized coordinates for the next
            // calibration check, but emit deterministic blanking so the
            // Lumax controller never receives a beam-damaging held point.
            // Ordinary artwork—including colored single vertices—remains untouched.
            result.Add(new LaserLayerSegment(Colors.Black, segment.Points, pointColors: null, useGradient: false,
                scannerReady: segment.ScannerReady));
        }
        return result;
    }

    /// <summary>
    /// True only when every lit point is pure white and lies within the tolerance of the first lit
    /// point; black points are ignored.
    /// </summary>
    private static bool IsFullPowerWhiteSinglePoint(LaserLayerSegment segment)
    {
        bool found = false;
        Point first = default;
        const double toleranceSquared = SinglePointTolerance * SinglePointTolerance;
        for (int i = 0; i < segment.Points.Count; i++)
        {
            var color = segment.ColorAt(i);
            if (color.R == 0 && color.G == 0 && color.B == 0)
                continue;

            // A valid manual lock is laser-on white. Any other visible color
            // at a repeated point is authored lighting and must not be clamped.
            if (color.R != 255 || color.G != 255 || color.B != 255)
                return false;

            // Distance is measured from the first lit point only; white points at (100, 100) and
            // (100.5, 100.5) give 0.5, within 0.5625, so they still count as one point.
            var point = segment.Points[i];
            if (!found)
            {
                first = point;
                found = true;
                continue;
            }
            double dx = point.X - first.X;
            double dy = point.Y - first.Y;
            if (dx * dx + dy * dy > toleranceSquared)
                return false;
        }
        // An empty or fully black segment returns false and is left alone.
        return found;
    }

    private static IReadOnlyList<LaserLayerSegment> ApplySafety(IReadOnlyList<LaserLayerSegment> segments,
        SafetyConfiguration safety, LaserOutputConfig projector)
    {
        // A null mode counts as Dim; mode names are compared without regard to case.
        string mode = safety.Mode ?? "Dim";
        if (string.Equals(mode, "Off", StringComparison.OrdinalIgnoreCase) || segments.Count == 0) return segments;
        // Zones of 1 unit or less in either dimension, or hidden ones, are ignored.
        var zoneConfigs = safety.Zones.Where(zone => zone.Visible && zone.Width > 1d && zone.Height > 1d).ToList();
        if (zoneConfigs.Count == 0)
            return segments;
        // Block extinguishes protected spans. Any other mode dims them by DimStrength, which falls
        // back to 0.2 when non-finite and is clamped to 0..1.
        double protectedFactor = string.Equals(mode, "Block", StringComparison.OrdinalIgnoreCase) ? 0d :
            Math.Clamp(double.IsFinite(safety.DimStrength) ? safety.DimStrength : .2d, 0d, 1d);
        // A dim factor of about 1 would leave every color unchanged, so masking is skipped.
        if (protectedFactor >= .999999d)
            return segments;

        var masks = new List<ProjectorSafetyZoneMask>(zoneConfigs.Count);
        foreach (var zone in zoneConfigs)
        {
            var mask = ProjectorSafetyZoneMask.TryCreate(projector, zone, mode, protectedFactor);
            // If any zone cannot be turned into a mask, the whole frame is blanked rather than
            // partly protected.
            if (mask is null)
                return BuildBlankSafetySegments(segments);
            masks.Add(mask);
        }

        // Evaluate each vertex against the actual scanner sweep/figure/warning
        // masks. This keeps the projected-zone spatial mask independent of
        // decorative vertex cadence and prevents concave curves, text glyphs,
        // and animated figures from bypassing the trainer's Projected Zone.
        bool changedAnyPoint = false;
        var result = new List<LaserLayerSegment>(segments.Count);
        foreach (var segment in segments)
        {
            var safe = ApplySafetyToSegment(segment, masks, protectedFactor, out bool changed);
            changedAnyPoint |= changed;
            result.Add(safe);
        }
        // When no point was dimmed, the original list is returned so later stages see the same
        // instance.
        return changedAnyPoint ? result : segments;
    }

    private static LaserLayerSegment ApplySafetyToSegment(LaserLayerSegment segment,
        IReadOnlyList<ProjectorSafetyZoneMask> masks, double protectedFactor, out bool changed)
    {
        changed = false;
        if (segment.Points.Count == 0)
            return segment;

        // A lone point cannot be split, so its single factor applies to the whole segment.
        if (segment.Points.Count == 1)
        {
            double factor = GetSafetyFactorAtCanvasPoint(segment.Points[0], masks, protectedFactor);
            if (factor >= .999999d)
                return segment;
            changed = true;
            var color = ScaleSafetyColor(segment.ColorAt(0), factor);
            return new LaserLayerSegment(color, segment.Points, new[] { color },
                useGradient: false, scannerReady: segment.ScannerReady);
        }

        var points = new List<Point>(segment.Points.Count + 16);
        var colors = new List<Color>(segment.Points.Count + 16);
        // Each edge between consecutive points is cut at the mask boundary parameters and handled
        // span by span.
        for (int segmentIndex = 0; segmentIndex < segment.Points.Count - 1; segmentIndex++)
        {
            var start = segment.Points[segmentIndex];
            var end = segment.Points[segmentIndex + 1];
            var breakpoints = CollectSafetyBreakpoints(start, end, masks);
            for (int i = 0; i < breakpoints.Count - 1; i++)
            {
                double localStart = breakpoints[i], localEnd = breakpoints[i + 1];
                // Repeated breakpoints make zero-length spans, which are skipped.
                if (localEnd - localStart <= 1e-6)
                    continue;
                // Each span's factor is sampled at its midpoint, so it is assumed constant between
                // two boundaries.
                double middle = (localStart + localEnd) * .5;
                double factor = GetSafetyFactorAtCanvasPoint(Lerp(start, end, middle), masks, protectedFactor);
                if (factor < .999999d) changed = true;
                var p0 = Lerp(start, end, localStart);
                var p1 = Lerp(start, end, localEnd);
                // Colors are looked up at a fractional position between the two source points, so
                // a span keeps the source color at its own location.
                var c0 = ScaleSafetyColor(segment.ColorAt(segmentIndex + localStart), factor);
                var c1 = ScaleSafetyColor(segment.ColorAt(segmentIndex + localEnd), factor);
                // The start of a span usually equals the previous span's end and is merged. A
                // color change at a mask boundary keeps both points, giving a hard on/off edge.
                AddSafetyOutputPoint(points, colors, p0, c0, false);
                // A zero-length source edge gives p0 equal to p1; the duplicate is kept so the
                // repeated point is not lost.
                AddSafetyOutputPoint(points, colors, p1, c1, PointsNearlyEqual(p0, p1));
            }
        }

        if (!changed || points.Count == 0)
            return segment;
        // Output carries explicit per-point colors with gradient off, so each span keeps the color
        // set for it here.
        return new LaserLayerSegment(segment.Color, points, colors, useGradient: false,
            scannerReady: segment.ScannerReady);
    }

    private static List<double> CollectSafetyBreakpoints(Point start, Point end,
        IReadOnlyList<ProjectorSafetyZoneMask> masks)
    {
        // 0 and 1 are always present so every edge yields at least one full span; each mask
        // appends the parameters where the edge crosses its boundary.
        var result = new List<double>(2 + masks.Count * 4) { 0d, 1d };
        if (masks.Count == 0)
        {
            // With no masks the edge is split into 16 equal spans.
            for (int i = 1; i < 16; i++)
                result.Add(i / 16d);
            return result;
        }

        foreach (var mask in masks)
            mask.AddScannerBoundaryBreakpoints(start, end, result);
        // Sorting is required because masks append in their own order; duplicates stay and are
        // skipped by the caller.
        result.Sort();
        return result;
    }

    private static double GetSafetyFactorAtCanvasPoint(Point point,
        IReadOnlyList<ProjectorSafetyZoneMask> masks, double protectedFactor)
    {
        // HardwareFrameComposer.CanvasWidth/Height is the same projector canvas
        // direction the Safety UI calls Projected Position Trainer X/Y. Preserve
        // that orientation here rather than guessing a separate mirrored space.
        foreach (var mask in masks)
        {
            // The first mask hit returns the factor; all masks share the same factor, so mask
            // order does not change the result.
            if (mask.IntersectsBeam(point))
                return protectedFactor;
        }
        return 1d;
    }

    private static IReadOnlyList<LaserLayerSegment> BuildBlankSafetySegments(IReadOnlyList<LaserLayerSegment> segments)
    {
        var result = new List<LaserLayerSegment>(segments.Count);
        foreach (var segment in segments)
        {
            // Empty segments are dropped; others keep their points but are forced black with no
            // per-point colors.
            if (segment.Points.Count == 0) continue;
            result.Add(new LaserLayerSegment(Colors.Black, segment.Points, pointColors: null, useGradient: false,
                scannerReady: segment.ScannerReady));
        }
        return result;
    }

    private static Color ScaleSafetyColor(Color color, double factor)
    {
        factor = Math.Clamp(factor, 0d, 1d);
        // Alpha is always preserved; only the RGB channels are scaled.
        if (factor >= .999999d)
            return color;
        // A near-zero factor and already black or transparent colors become black directly.
        if (factor <= .000001d || color.A == 0 || (color.R == 0 && color.G == 0 && color.B == 0))
            return Color.FromArgb(color.A, 0, 0, 0);
        // Each channel is rounded; a factor of 0.2 turns (255, 128, 0) into (51, 26, 0).
        return Color.FromArgb(color.A,
            (byte)Math.Clamp(Math.Round(color.R * factor), 0, 255),
            (byte)Math.Clamp(Math.Round(color.G * factor), 0, 255),
            (byte)Math.Clamp(Math.Round(color.B * factor), 0, 255));
    }

    private static void AddSafetyOutputPoint(List<Point> points, List<Color> colors, Point point,
        Color color, bool preserveDuplicate)
    {
        // Drops a point only when both its position and color match the last one, unless the
        // caller asks to keep it.
        if (!preserveDuplicate && points.Count > 0 && PointsNearlyEqual(points[^1], point) && colors[^1] == color)
            return;
        points.Add(point);
        colors.Add(color);
    }

    private static bool PointsNearlyEqual(Point a, Point b)
    {
        // Per-axis tolerance of 1e-6 canvas units, not a Euclidean distance.
        return Math.Abs(a.X - b.X) <= 1e-6 && Math.Abs(a.Y - b.Y) <= 1e-6;
    }

    private static IReadOnlyList<LaserLayerSegment> ApplySquareScannerAspect(IReadOnlyList<LaserLayerSegment> segments)
    {
        // 760/1280 = 0.59375, so y=0 maps to 154.375 while X is untouched.
        double yScale = CanvasHeight / CanvasWidth;
        return TransformPoints(segments, point => new Point(point.X, CenterY + (point.Y - CenterY) * yScale));
    }

    private static IReadOnlyList<LaserLayerSegment> TransformPoints(IReadOnlyList<LaserLayerSegment> segments,
        Func<Point, Point> transform)
    {
        var result = new List<LaserLayerSegment>(segments.Count);
        foreach (var segment in segments)
        {
            var points = new Point[segment.Points.Count];
            // Point arrays are rebuilt, but the segment's PointColors reference is passed through
            // unchanged with its other flags.
            for (int i = 0; i < points.Length; i++) points[i] = transform(segment.Points[i]);
            result.Add(new LaserLayerSegment(segment.Color, points, segment.PointColors, segment.UseGradient,
                segment.ScannerReady));
        }
        return result;
    }

    private static IReadOnlyList<LaserLayerSegment> BuildSynqRayVisionMarkerSegments(bool visible)
    {
        // Dark grey is below normal laser output, but still high enough for a
        // brief alignment check. Keep it in the stable middle of the canvas.
        var color = visible ? Color.FromRgb(72, 72, 72) : Colors.Black;
        var horizontal = new List<Point>(33);
        var vertical = new List<Point>(33);
        var circle = new List<Point>(65);
        for (int i = 0; i <= 32; i++)
        {
            double t = i / 32d;
            // Each arm spans 108 units centered on the canvas in 32 steps, giving 33 points.
            horizontal.Add(new Point(CenterX - 54 + 108 * t, CenterY));
            vertical.Add(new Point(CenterX, CenterY - 54 + 108 * t));
        }
        for (int i = 0; i <= 64; i++)
        {
            double angle = Math.PI * 2 * i / 64;
            // The ring radius is 54 × 0.72 = 38.88; 65 points, because the last one repeats the
            // first to close it.
            circle.Add(new Point(CenterX + Math.Cos(angle) * 54 * .72, CenterY + Math.Sin(angle) * 54 * .72));
        }

        return new[]
        {
            new LaserLayerSegment(color, horizontal),
            new LaserLayerSegment(color, vertical),
            new LaserLayerSegment(color, circle),
        };
    }

    private static IReadOnlyList<LaserLayerSegment> BuildCalibrationPattern(CalibrationPattern pattern)
    {
        if (pattern == CalibrationPattern.NetworkStress)
            return CreateNetworkStressPattern(152);

        var segments = new List<LaserLayerSegment>();
        var white = Colors.White;
        var teal = Color.FromRgb(80, 220, 255);
        // The 1100×620 calibration rectangle leaves margins of 90 at the sides and 70 at the top
        // and bottom.
        const double left = 90, top = 70, right = 1190, bottom = 690;
        if (pattern is CalibrationPattern.Frame or CalibrationPattern.Grid)
        {
            // The Grid pattern also draws this frame outline; the fifth point closes the
            // rectangle.
            segments.Add(Segment(white, new Point(left, top), new Point(right, top), new Point(right, bottom),
                new Point(left, bottom), new Point(left, top)));
        }
        if (pattern == CalibrationPattern.Grid)
        {
            for (int i = 1; i < 6; i++)
            {
                // Five interior lines per axis, at each sixth of the rectangle.
                double x = Lerp(left, right, i / 6.0), y = Lerp(top, bottom, i / 6.0);
                segments.Add(Segment(teal, new Point(x, top), new Point(x, bottom)));
                segments.Add(Segment(teal, new Point(left, y), new Point(right, y)));
            }
        }
        if (pattern == CalibrationPattern.Circle)
        {
            var points = new List<Point>(129);
            // The radius is 0.44 × min(1100, 620) = 272.8; 129 points close the circle by
            // repeating the start.
            double radius = Math.Min(right - left, bottom - top) * .44;
            for (int i = 0; i <= 128; i++)
            {
                double angle = i / 128d * Math.PI * 2;
                points.Add(new Point(CenterX + Math.Cos(angle) * radius, CenterY + Math.Sin(angle) * radius));
            }
            segments.Add(new LaserLayerSegment(white, points));
        }
        if (pattern == CalibrationPattern.Cross)
        {
            segments.Add(Segment(white, new Point(left, CenterY), new Point(right, CenterY)));
            segments.Add(Segment(white, new Point(CenterX, top), new Point(CenterX, bottom)));
            segments.Add(Segment(white, new Point(left, top), new Point(right, bottom)));
            segments.Add(Segment(white, new Point(right, top), new Point(left, bottom)));
        }
        // Any pattern not handled above returns an empty list, which becomes a frame with no
        // geometry.
        return segments;
    }

    private static IReadOnlyList<LaserLayerSegment> CreateNetworkStressPattern(int contourCount)
    {
        int count = Math.Clamp(contourCount, 1, 160);
        // Compose two orthogonal edge groups rather than one alternating strip.
        int horizontalCount = (count + 1) / 2;
        int verticalCount = count / 2;
        const double left = 70, right = 1210, upper = 55, lower = 705;
        Color[] colors =
        {
            Colors.White, Colors.Cyan, Colors.Magenta, Colors.Yellow,
            Colors.Red, Colors.Lime, Colors.DeepSkyBlue
        };
        var segments = new List<LaserLayerSegment>(count);
        for (int i = 0; i < horizontalCount; i++)
        {
            // A single line sits at the midpoint, so one contour gives a horizontal line at y =
            // 380.
            double t = horizontalCount <= 1 ? .5d : i / (double)(horizontalCount - 1);
            double y = Lerp(upper, lower, t);
            var start = new Point(left, y);
            var finish = new Point(right, y);
            // Direction alternates per line so each line starts at the side where the previous one
            // ended.
            segments.Add(i % 2 == 0 ? Segment(colors[i % colors.Length], start, finish) :
                Segment(colors[i % colors.Length], finish, start));
        }
        for (int i = 0; i < verticalCount; i++)
        {
            double t = verticalCount <= 1 ? .5d : i / (double)(verticalCount - 1);
            double x = Lerp(left, right, t);
            var top = new Point(x, upper);
            var bottom = new Point(x, lower);
            // Vertical colors start three places into the palette, so the two groups do not begin
            // with the same color.
            segments.Add(i % 2 == 0 ? Segment(colors[(i + 3) % colors.Length], top, bottom) :
                Segment(colors[(i + 3) % colors.Length], bottom, top));
        }
        return segments;
    }

    private static LaserLayerSegment Segment(Color color, params Point[] points) => new(color, points);

    private static void GetColorProfile(LaserOutputConfig config, out double brightness, out double red, out double green, out double blue)
    {
        // Profile numbers outside 1..3 are clamped to the nearest profile.
        switch (Math.Clamp(config.ActiveHardwareColorProfile, 1, 3))
        {
            case 2: brightness = config.Brightness2; red = config.RedGain2; green = config.GreenGain2; blue = config.BlueGain2; break;
            case 3: brightness = config.Brightness3; red = config.RedGain3; green = config.GreenGain3; blue = config.BlueGain3; break;
            default: brightness = config.Brightness; red = config.RedGain; green = config.GreenGain; blue = config.BlueGain; break;
        }
    }

    /// <summary>
    /// Gains are clamped to 0..1, so this can only darken a channel, never boost it.
    /// </summary>
    private static Color ScaleColor(Color color, double red, double green, double blue)
        => Color.FromRgb((byte)Math.Clamp(Math.Round(color.R * Math.Clamp(red, 0, 1)), 0, 255),
            (byte)Math.Clamp(Math.Round(color.G * Math.Clamp(green, 0, 1)), 0, 255),
            (byte)Math.Clamp(Math.Round(color.B * Math.Clamp(blue, 0, 1)), 0, 255));

    private static void AddPoint(List<Point> points, List<Color> colors, Point point, Color color)
    {
        if (points.Count > 0)
        {
            var last = points[^1];
            var lastColor = colors[^1];
            if (Math.Abs(last.X - point.X) < .000001 && Math.Abs(last.Y - point.Y) < .000001 && lastColor == color)
                return;
        }
        points.Add(point);
        colors.Add(color);
    }

    /// <summary>
    /// t is not clamped, so values outside 0..1 extrapolate beyond the endpoints.
    /// </summary>
    private static Point Lerp(Point a, Point b, double t) => new(Lerp(a.X, b.X, t), Lerp(a.Y, b.Y, t));
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>
    /// Signature is fixed for the entry's lifetime; ReferenceExcursion only ever grows while that
    /// signature stays the same.
    /// </summary>
    private sealed class EightDegreeState
    {
        public EightDegreeState(long signature, double referenceExcursion)
        {
            Signature = signature;
            ReferenceExcursion = referenceExcursion;
        }

        public long Signature { get; }
        public double ReferenceExcursion { get; set; }
    }

    private sealed class CoordinateMapper
    {
        private readonly CoordinateMode _mode;
        private readonly double _minX, _maxX, _minY, _maxY;
        private CoordinateMapper(CoordinateMode mode, double minX, double maxX, double minY, double maxY)
        { _mode = mode; _minX = minX; _maxX = maxX; _minY = minY; _maxY = maxY; }
        public static CoordinateMapper Create(AlsfFrame frame)
        {
            var all = frame.Shapes.Where(shape => shape.Points != null)
                .SelectMany(shape => shape.Points!).ToList();
            // A frame with no points gets the centered mode, although there is nothing for it to
            // map.
            if (all.Count == 0) return new CoordinateMapper(CoordinateMode.Centered10000, -5000, 5000, -5000, 5000);
            double minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
            double maxAbsX = Math.Max(Math.Abs(minX), Math.Abs(maxX));
            double maxAbsY = Math.Max(Math.Abs(minY), Math.Abs(maxY));
            // Modes are tried in order. Values within ±1.5 are treated as normalized. Within canvas
            // bounds plus 5 the points are used as they are. Values within ±6000 use the centered
            // scale, and anything larger is auto-fitted.
            var mode = maxAbsX <= 1.5 && maxAbsY <= 1.5 ? CoordinateMode.Normalized :
                minX >= -5 && maxX <= CanvasWidth + 5 && minY >= -5 && maxY <= CanvasHeight + 5 ? CoordinateMode.Canvas :
                maxAbsX <= 6000 && maxAbsY <= 6000 ? CoordinateMode.Centered10000 : CoordinateMode.AutoFit;
            return new CoordinateMapper(mode, minX, maxX, minY, maxY);
        }
        public Point Map(double x, double y) => _mode switch
        {
            CoordinateMode.Canvas => new Point(x, y),
            CoordinateMode.Normalized => new Point(CenterX + x * CenterY, CenterY + y * CenterY),
            CoordinateMode.Centered10000 => new Point(CenterX + x * 0.076,
                CenterY + y * 0.076),
            _ => AutoFit(x, y)
        };
        private Point AutoFit(double x, double y)
        {
            // Width and height are at least 1 so a flat or single-point frame does not divide by
            // zero.
            double width = Math.Max(1, _maxX - _minX), height = Math.Max(1, _maxY - _minY);
            // Fits the bounding box into 960×570 with one scale for both axes; a 20000×10000 box
            // gets min(0.048, 0.057) = 0.048.
            double scale = Math.Min(960 / width, 570 / height);
            return new Point(CenterX + (x - (_minX + _maxX) / 2) * scale, CenterY + (y - (_minY + _maxY) / 2) * scale);
        }
    }
}
