/*
 * Draws a grid of preview cells, one per laser, capped at 50, from the snapshot given to
 * SetSnapshot. OnRender picks a column count from the control's aspect ratio, sizes the cells, and
 * calls DrawCell for each laser. Each cell shows a reachability dot and a header built from the
 * matching network status, then the laser's figures, clipped to the cell. DrawFigure scales all
 * unblanked points of a frame to fit the cell, keeping their aspect ratio. Nothing is cached, so
 * every render rebuilds brushes and geometry from the current snapshot.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using LorriVel.Models;

namespace LorriVel.Controls;

public sealed class LaserMatrixView : FrameworkElement
{
    private static readonly Typeface HeaderTypeface = new("Segoe UI Semibold");
    private static readonly Typeface NormalTypeface = new("Segoe UI");

    /// <summary>
    /// Starts as an empty snapshot so OnRender never has to handle null.
    /// </summary>
    private LaserPreviewSnapshot _snapshot = new();

    public void SetSnapshot(LaserPreviewSnapshot? snapshot)
    {
        // A null snapshot clears the view back to an empty one, and InvalidateVisual schedules
        // OnRender to redraw with the new data.
        _snapshot = snapshot ?? new LaserPreviewSnapshot();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(5, 9, 14)), null, new Rect(RenderSize));
        // At least one cell is drawn even when LaserCount is zero, and never more than 50.
        var count = Math.Clamp(_snapshot.LaserCount, 1, 50);
        var columns = CalculateColumns(count, ActualWidth, ActualHeight);
        // Example: 12 lasers in an 800x400 control give aspect 2, so ceil(sqrt(24)) = 5 columns
        // and ceil(12/5) = 3 rows.
        var rows = (int)Math.Ceiling((double)count / columns);
        const double gap = 5;
        // The gap is counted on both outer edges and between cells. With 800 px and 5 columns the
        // width is (800 - 30) / 5 = 154 px. The 30 px and 28 px minimums can push cells past the
        // control's edge when it is small.
        var cellWidth = Math.Max(30, (ActualWidth - gap * (columns + 1)) / columns);
        var cellHeight = Math.Max(28, (ActualHeight - gap * (rows + 1)) / rows);
        for (var laser = 0; laser < count; laser++)
        {
            var column = laser % columns;
            var row = laser / columns;
            var cell = new Rect(gap + column * (cellWidth + gap), gap + row * (cellHeight + gap), cellWidth, cellHeight);
            DrawCell(dc, cell, laser);
        }
    }

    private void DrawCell(DrawingContext dc, Rect cell, int zeroBasedLaser)
    {
        var background = new SolidColorBrush(Color.FromRgb(12, 20, 29));
        var border = new Pen(new SolidColorBrush(Color.FromRgb(41, 68, 91)), 1);
        dc.DrawRoundedRectangle(background, border, cell, 5, 5);

        // Statuses are matched by one-based LaserId, while figures are looked up by the zero-based
        // index. A laser with no status gets the grey default dot and a plain header.
        var status = _snapshot.NetworkStatuses.FirstOrDefault(s => s.LaserId == zeroBasedLaser + 1);
        Brush stateBrush = status?.State switch
        {
            LaserReachability.Reachable => Brushes.LimeGreen,
            LaserReachability.Checking => Brushes.Gold,
            LaserReachability.Unreachable => Brushes.Red,
            LaserReachability.InvalidAddress => Brushes.OrangeRed,
            _ => new SolidColorBrush(Color.FromRgb(85, 92, 99))
        };
        dc.DrawEllipse(stateBrush, new Pen(new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)), 0.8), new Point(cell.Left + 12, cell.Top + 12), 5, 5);

        var header = $"L{zeroBasedLaser + 1}";
        if (!string.IsNullOrWhiteSpace(status?.LastIpSegment))
        {
            header = header + " " + status.LastIpSegment;
        }

        // The round-trip time is appended only for reachable lasers, after the IP segment if one
        // is present.
        if (status?.State == LaserReachability.Reachable)
        {
            header += $" · {status.RoundtripMilliseconds} ms";
        }

        // Cells narrower than 115 px use the smaller header font.
        DrawText(dc, header, HeaderTypeface, cell.Width < 115 ? 9.5 : 11, Brushes.White, new Point(cell.Left + 22, cell.Top + 4));

        // The figure area starts 24 px below the cell top, under the header, with a 6 px side
        // margin. Its size is kept at least 1 px so the clip rectangle is never empty or negative.
        var viewport = new Rect(cell.Left + 6, cell.Top + 24, Math.Max(1, cell.Width - 12), Math.Max(1, cell.Height - 30));
        // The clip keeps scaled figures inside their own cell, and the Pop at the end of the
        // method must stay paired with it.
        dc.PushClip(new RectangleGeometry(viewport));
        if (_snapshot.FiguresByLaser.TryGetValue(zeroBasedLaser, out var figures))
        {
            foreach (var figure in figures)
            {
                DrawFigure(dc, viewport, figure);
            }
        }

        dc.Pop();
    }

    private static void DrawFigure(DrawingContext dc, Rect viewport, ActiveFigurePreview preview)
    {
        // When a frame has no shapes, a placeholder text is drawn instead. A preview with no
        // resolved path shows a fixed label; otherwise it shows its name.
        if (preview.Frame?.Shapes is null || preview.Frame.Shapes.Count == 0)
        {
            var text = preview.ResolvedPath is null ? "Figur fehlt" : preview.Name;
            DrawCenteredText(dc, text, 10, new SolidColorBrush(Color.FromArgb(160, 160, 180, 195)), viewport);
            return;
        }

        // The bounding box is built only from points of unblanked shapes, matching the shapes that
        // are drawn below.
        var points = preview.Frame.Shapes
            .Where(s => !s.Blanked)
            .SelectMany(s => s.Points ?? new List<AlsfPoint>())
            .ToList();
        if (points.Count == 0)
        {
            return;
        }

        var minX = points.Min(p => p.X);
        var maxX = points.Max(p => p.X);
        var minY = points.Min(p => p.Y);
        var maxY = points.Max(p => p.Y);
        // The spans are floored at 1 so a single point or a straight line does not divide by zero.
        var width = Math.Max(1, maxX - minX);
        var height = Math.Max(1, maxY - minY);
        // Uniform scale fits the bounding box into 88% of the viewport. Example: points spanning
        // 1000 x 500 in a 140 x 80 viewport give min(123.2/1000, 70.4/500) = 0.1232.
        var scale = Math.Min(viewport.Width * 0.88 / width, viewport.Height * 0.88 / height);
        // The offsets move the bounding-box centre onto the viewport centre.
        var offsetX = viewport.Left + viewport.Width / 2 - (minX + maxX) / 2 * scale;
        var offsetY = viewport.Top + viewport.Height / 2 - (minY + maxY) / 2 * scale;
        // Opacity is floored at 0.08 so a fading figure stays faintly visible, then it is used as
        // the alpha of each shape's colour.
        var opacity = Math.Clamp(preview.Opacity, 0.08, 1);

        foreach (var shape in preview.Frame.Shapes)
        {
            if (shape.Blanked || shape.Points is null || shape.Points.Count == 0)
            {
                continue;
            }

            var pen = new Pen(new SolidColorBrush(Color.FromArgb((byte)(255 * opacity), shape.R, shape.G, shape.B)), 1.15);
            pen.Freeze();
            // A one-point shape is drawn as a small dot, because a polyline needs at least two
            // points.
            if (shape.Points.Count == 1)
            {
                var single = shape.Points[0];
                dc.DrawEllipse(pen.Brush, null, new Point(offsetX + single.X * scale, offsetY + single.Y * scale), 1.7, 1.7);
                continue;
            }

            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                var first = shape.Points[0];
                // The polyline is open and unfilled: each segment is stroked and none is smoothly
                // joined.
                context.BeginFigure(new Point(offsetX + first.X * scale, offsetY + first.Y * scale), false, false);
                for (var index = 1; index < shape.Points.Count; index++)
                {
                    var point = shape.Points[index];
                    context.LineTo(new Point(offsetX + point.X * scale, offsetY + point.Y * scale), true, false);
                }
            }

            geometry.Freeze();
            dc.DrawGeometry(null, pen, geometry);
        }
    }

    private static int CalculateColumns(int count, double width, double height)
    {
        // Falls back to a 1.6 aspect ratio before layout has given the control a real size. The
        // result is limited to between 1 and 10 columns.
        var aspect = width > 1 && height > 1 ? width / height : 1.6;
        return Math.Clamp((int)Math.Ceiling(Math.Sqrt(count * aspect)), 1, 10);
    }

    private static void DrawText(DrawingContext dc, string text, Typeface typeface, double size, Brush brush, Point point)
    {
        dc.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size, brush, 1), point);
    }

    private static void DrawCenteredText(DrawingContext dc, string text, double size, Brush brush, Rect bounds)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, NormalTypeface, size, brush, 1);
        // Centres the text in both directions using its measured width and height.
        dc.DrawText(formatted, new Point(bounds.Left + (bounds.Width - formatted.Width) / 2, bounds.Top + (bounds.Height - formatted.Height) / 2));
    }
}
