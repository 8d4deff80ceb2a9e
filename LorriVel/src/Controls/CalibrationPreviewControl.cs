/*
 * Draws a fixed 1280×760 model canvas scaled into the control, either as a keystone outline warped
 * by the bound laser's corner settings or as safety zone rectangles with the area a laser actually
 * protects. Mouse drags write straight into the bound objects: a keystone drag turns the pointer
 * into new corner values by inverting the warp, and a safety drag moves or resizes the selected
 * zone. The three model properties subscribe the control to each source's PropertyChanged, and any
 * such event or property swap repaints it. Drag state is set on button down, read on each move and
 * cleared on button up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LorriVel.Hardware;
using LorriVel.Models;

namespace LorriVel.Controls;

public sealed class CalibrationPreviewControl : FrameworkElement
{
    /// <summary>
    /// Model coordinate space shared by keystone values and zone rectangles, Y pointing down; the
    /// centre is (640, 380), which is also the unit that normalized keystone offsets are multiplied
    /// by.
    /// </summary>
    private const double CanvasWidth = 1280;
    private const double CanvasHeight = 760;
    private const double CenterX = CanvasWidth / 2;
    private const double CenterY = CanvasHeight / 2;

    /// <summary>
    /// Laser, Safety and SelectedZone share OnSourceChanged, so swapping the object moves the
    /// change subscription from the old object to the new one.
    /// </summary>
    public static readonly DependencyProperty LaserProperty = DependencyProperty.Register(
        nameof(Laser), typeof(LaserOutputConfig), typeof(CalibrationPreviewControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSourceChanged));

    public static readonly DependencyProperty SafetyProperty = DependencyProperty.Register(
        nameof(Safety), typeof(SafetyConfiguration), typeof(CalibrationPreviewControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSourceChanged));

    /// <summary>
    /// Compared by reference against the entries of Safety.Zones, so an equal but distinct instance
    /// is not highlighted.
    /// </summary>
    public static readonly DependencyProperty SelectedZoneProperty = DependencyProperty.Register(
        nameof(SelectedZone), typeof(SafetyZoneConfig), typeof(CalibrationPreviewControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSourceChanged));

    /// <summary>
    /// Only "Safety" (any case) selects the safety view; every other value, including the default,
    /// draws the keystone view. A plain string needs no change subscription, so only AffectsRender
    /// is set.
    /// </summary>
    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
        nameof(Mode), typeof(string), typeof(CalibrationPreviewControl),
        new FrameworkPropertyMetadata("Keystone", FrameworkPropertyMetadataOptions.AffectsRender));

    public LaserOutputConfig? Laser
    {
        get => (LaserOutputConfig?)GetValue(LaserProperty);
        set => SetValue(LaserProperty, value);
    }

    public SafetyConfiguration? Safety
    {
        get => (SafetyConfiguration?)GetValue(SafetyProperty);
        set => SetValue(SafetyProperty, value);
    }

    public SafetyZoneConfig? SelectedZone
    {
        get => (SafetyZoneConfig?)GetValue(SelectedZoneProperty);
        set => SetValue(SelectedZoneProperty, value);
    }

    public string Mode
    {
        get => (string)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public CalibrationPreviewControl()
    {
        SnapsToDevicePixels = true;
        Focusable = true;
        MinHeight = 300;
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        // Detaches from all three sources so their events no longer reach the control while it is
        // not in the tree.
        Unloaded += (_, _) => Unsubscribe(Laser, Safety, SelectedZone);
        // A TabControl unloads hidden tabs; on load again the handlers are taken back (detached
        // first so the first load does not attach them twice) and the preview repaints.
        Loaded += (_, _) =>
        {
            Unsubscribe(Laser, Safety, SelectedZone);
            foreach (var value in new object?[] { Laser, Safety, SelectedZone })
                if (value is INotifyPropertyChanged notify) notify.PropertyChanged += Source_PropertyChanged;
            InvalidateVisual();
        };
    }

    /// <summary>
    /// The pattern matches skip null and objects without change notification, so clearing a
    /// property only removes the old handler.
    /// </summary>
    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (CalibrationPreviewControl)d;
        if (e.OldValue is INotifyPropertyChanged oldValue) oldValue.PropertyChanged -= control.Source_PropertyChanged;
        if (e.NewValue is INotifyPropertyChanged newValue) newValue.PropertyChanged += control.Source_PropertyChanged;
        control.InvalidateVisual();
    }

    /// <summary>
    /// Repaints on any property of any source, whatever its name, which is how drag edits become
    /// visible: the mouse handlers never call InvalidateVisual themselves.
    /// </summary>
    private void Source_PropertyChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    private void Unsubscribe(params object?[] values)
    {
        foreach (var value in values)
            if (value is INotifyPropertyChanged notify) notify.PropertyChanged -= Source_PropertyChanged;
    }

    /// <summary>
    /// Order matters: background, then grid, then the mode layer, so outlines and labels sit on top
    /// of the grid.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var viewport = GetViewport();
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(5, 12, 18)),
            new Pen(new SolidColorBrush(Color.FromRgb(65, 96, 119)), 1), viewport, 5, 5);
        DrawGrid(dc, viewport);
        if (string.Equals(Mode, "Safety", StringComparison.OrdinalIgnoreCase))
            DrawSafety(dc, viewport);
        else
            DrawKeystone(dc, viewport);
    }

    /// <summary>
    /// Nine lines in each direction at tenths of the viewport; i == 5 is the centre line and gets
    /// the stronger pen.
    /// </summary>
    private void DrawGrid(DrawingContext dc, Rect viewport)
    {
        var minor = new Pen(new SolidColorBrush(Color.FromArgb(80, 45, 74, 94)), 1);
        var major = new Pen(new SolidColorBrush(Color.FromArgb(150, 71, 117, 145)), 1);
        for (var i = 1; i < 10; i++)
        {
            var x = viewport.Left + viewport.Width * i / 10;
            var y = viewport.Top + viewport.Height * i / 10;
            var pen = i == 5 ? major : minor;
            dc.DrawLine(pen, new Point(x, viewport.Top), new Point(x, viewport.Bottom));
            dc.DrawLine(pen, new Point(viewport.Left, y), new Point(viewport.Right, y));
        }
    }

    /// <summary>
    /// Corners come back in the order top-left, top-right, bottom-right, bottom-left, so one
    /// polyline closes the quad and indices 0–2 and 1–3 are its diagonals.
    /// </summary>
    private void DrawKeystone(DrawingContext dc, Rect viewport)
    {
        if (Laser is not { } laser)
            return;

        var corners = GetKeystoneCorners(laser).Select(point => ToView(point, viewport)).ToArray();
        var outline = new StreamGeometry();
        using (var context = outline.Open())
        {
            context.BeginFigure(corners[0], isFilled: true, isClosed: true);
            context.PolyLineTo(corners.Skip(1).ToArray(), isStroked: true, isSmoothJoin: true);
        }
        outline.Freeze();

        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(36, 57, 220, 128)),
            new Pen(new SolidColorBrush(Color.FromRgb(91, 246, 156)), 2), outline);

        var helper = new Pen(new SolidColorBrush(Color.FromArgb(170, 80, 210, 255)), 1);
        // The crossing diagonals mark the warped centre of the output.
        dc.DrawLine(helper, corners[0], corners[2]);
        dc.DrawLine(helper, corners[1], corners[3]);
        foreach (var corner in corners)
            dc.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(32, 152, 222)), 2), corner, 6, 6);

        DrawCaption(dc, viewport, "Ecken mit der Maus ziehen · Offset und Größe über die Regler");
    }

    /// <summary>
    /// Each visible zone is drawn twice when possible: a dashed rectangle from its raw model
    /// coordinates, then a solid quad from ProjectorSafetyZoneMask when a laser is set and the
    /// projection succeeds.
    /// </summary>
    private void DrawSafety(DrawingContext dc, Rect viewport)
    {
        if (Safety is not { } safety)
            return;

        var laser = Laser;
        foreach (var zone in safety.Zones.Where(zone => zone.Visible))
        {
            var isSelected = ReferenceEquals(zone, SelectedZone);
            var modelCorners = GetSafetyCorners(zone);
            var fallbackView = modelCorners.Select(point => ToView(point, viewport)).ToArray();
            var fallbackGeometry = CreateClosedGeometry(fallbackView);
            var modelPen = new Pen(new SolidColorBrush(isSelected ? Color.FromArgb(210, 255, 184, 55) : Color.FromArgb(150, 245, 92, 92)),
                isSelected ? 1.8 : 1.2)
            {
                DashStyle = DashStyles.Dash
            };
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(isSelected ? (byte)22 : (byte)12, 255, 90, 70)), modelPen, fallbackGeometry);

            // Without a projection the label and centre fall back to the raw rectangle.
            var visibleCorners = fallbackView;
            if (laser is not null && ProjectorSafetyZoneMask.TryProjectScannerCorners(laser, zone, out var projectedCorners))
            {
                visibleCorners = projectedCorners.Select(point => ToView(point, viewport)).ToArray();
                var visibleGeometry = CreateClosedGeometry(visibleCorners);
                dc.DrawGeometry(
                    new SolidColorBrush(isSelected ? Color.FromArgb(70, 255, 184, 55) : Color.FromArgb(45, 56, 184, 232)),
                    new Pen(new SolidColorBrush(isSelected ? Color.FromRgb(255, 213, 94) : Color.FromRgb(77, 201, 244)), isSelected ? 2.8 : 1.8),
                    visibleGeometry);
            }

            // The mean of the four corners places the label at the centre of whichever shape was
            // drawn last.
            var center = new Point(visibleCorners.Average(point => point.X), visibleCorners.Average(point => point.Y));
            var label = CreateText(laser is null ? $"Zone {zone.Index}" : $"Zone {zone.Index} · L{laser.LaserId}",
                isSelected ? Brushes.White : Brushes.LightGray, 12, FontWeights.SemiBold);
            dc.DrawText(label, new Point(center.X - label.Width / 2, center.Y - label.Height / 2));

            if (isSelected)
            {
                // The handle sits on the raw model corner, not the projected one, matching the hit
                // test in OnMouseLeftButtonDown.
                var handle = ToView(new Point(zone.X + zone.Width, zone.Y + zone.Height), viewport);
                dc.DrawRectangle(Brushes.White, new Pen(Brushes.Orange, 2),
                    new Rect(handle.X - 5, handle.Y - 5, 10, 10));
            }
        }

        var protectedLaserLabel = laser is null
            ? "kein Prüflaser ausgewählt"
            : $"Prüflaser L{laser.LaserId}";
        DrawCaption(dc, viewport, "Farbfläche = tatsächlich geschützter Scannerbereich (" + protectedLaserLabel + ") · außerhalb bleibt unverändert");
    }

    /// <summary>
    /// An empty list yields an empty geometry; freezing makes it read-only before it is passed to
    /// the drawing context.
    /// </summary>
    private static StreamGeometry CreateClosedGeometry(IReadOnlyList<Point> corners)
    {
        var geometry = new StreamGeometry();
        if (corners.Count > 0)
        {
            using var context = geometry.Open();
            context.BeginFigure(corners[0], isFilled: true, isClosed: true);
            context.PolyLineTo(corners.Skip(1).ToArray(), isStroked: true, isSmoothJoin: true);
        }
        geometry.Freeze();
        return geometry;
    }

    private void DrawCaption(DrawingContext dc, Rect viewport, string caption)
    {
        var text = CreateText(caption, new SolidColorBrush(Color.FromRgb(190, 207, 219)), 12, FontWeights.Normal);
        dc.DrawText(text, new Point(viewport.Left + 8, viewport.Bottom - text.Height - 6));
    }

    private static FormattedText CreateText(string text, Brush brush, double size, FontWeight weight) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            size, brush, 1);

    /// <summary>
    /// Letterboxes the canvas aspect inside the control with a 12 px margin. Example: a 1000×500
    /// control leaves 976×476; width = min(976, 476×1280/760 ≈ 801.7) ≈ 801.7, height 476, placed
    /// at (≈99.1, 12). Math.Max(1, …) keeps the size positive on a control that has not been laid
    /// out.
    /// </summary>
    private Rect GetViewport()
    {
        const double padding = 12;
        var availableWidth = Math.Max(1, ActualWidth - padding * 2);
        var availableHeight = Math.Max(1, ActualHeight - padding * 2);
        const double aspect = CanvasWidth / CanvasHeight;
        var width = Math.Min(availableWidth, availableHeight * aspect);
        var height = width / aspect;
        // The Min above already keeps height within range; this branch only catches rounding
        // overshoot.
        if (height > availableHeight)
        {
            height = availableHeight;
            width = height * aspect;
        }
        return new Rect((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height);
    }

    private static Point[] GetKeystoneCorners(LaserOutputConfig laser)
    {
        return new[]
        {
            ApplyKeystonePoint(new Point(0, 0), laser), ApplyKeystonePoint(new Point(CanvasWidth, 0), laser),
            ApplyKeystonePoint(new Point(CanvasWidth, CanvasHeight), laser), ApplyKeystonePoint(new Point(0, CanvasHeight), laser)
        };
    }

    /// <summary>
    /// Bilinear warp: us runs 0→1 left to right, vs runs 0 at the bottom to 1 at the top, so the
    /// four corner values are blended by position. X offsets are added and Y offsets subtracted,
    /// both in half-canvas units, so a positive Y value moves a point up. Scale is then applied
    /// around the centre and the offset added. Example: TopLeftX = 0.1 with everything else 0,
    /// scale 1: at (0,0) us = 0, vs = 1, topX = 0.1, baseX = 64, giving (64, 0).
    /// </summary>
    private static Point ApplyKeystonePoint(Point point, LaserOutputConfig laser)
    {
        var us = Math.Clamp(point.X / CanvasWidth, 0, 1);
        var vs = Math.Clamp(1 - point.Y / CanvasHeight, 0, 1);
        var topX = Lerp(laser.KeystoneTopLeftX, laser.KeystoneTopRightX, us);
        var bottomX = Lerp(laser.KeystoneBottomLeftX, laser.KeystoneBottomRightX, us);
        var topY = Lerp(laser.KeystoneTopLeftY, laser.KeystoneTopRightY, us);
        var bottomY = Lerp(laser.KeystoneBottomLeftY, laser.KeystoneBottomRightY, us);
        var baseX = point.X + Lerp(bottomX, topX, vs) * CenterX;
        var baseY = point.Y - Lerp(bottomY, topY, vs) * CenterY;
        var x = CenterX + (baseX - CenterX) * laser.KeystoneScaleX + laser.KeystoneOffsetX * CenterX;
        var y = CenterY + (baseY - CenterY) * laser.KeystoneScaleY - laser.KeystoneOffsetY * CenterY;
        return new Point(x, y);
    }

    /// <summary>
    /// Same corner order as GetKeystoneCorners, taken from the zone's model rectangle.
    /// </summary>
    private static Point[] GetSafetyCorners(SafetyZoneConfig zone) => new[]
    {
        new Point(zone.X, zone.Y), new Point(zone.X + zone.Width, zone.Y),
        new Point(zone.X + zone.Width, zone.Y + zone.Height), new Point(zone.X, zone.Y + zone.Height)
    };

    private static Point ToView(Point canvas, Rect viewport) =>
        new(viewport.Left + canvas.X / CanvasWidth * viewport.Width, viewport.Top + canvas.Y / CanvasHeight * viewport.Height);

    /// <summary>
    /// Clamped to the canvas, so drag targets never leave 0..1280 × 0..760 even while the pointer
    /// is captured outside the viewport.
    /// </summary>
    private static Point ToCanvas(Point view, Rect viewport) =>
        new(Math.Clamp((view.X - viewport.Left) / viewport.Width * CanvasWidth, 0, CanvasWidth),
            Math.Clamp((view.Y - viewport.Top) / viewport.Height * CanvasHeight, 0, CanvasHeight));

    /// <summary>
    /// Corner0..Corner3 have the values 1..4, so a corner index is the enum value minus one.
    /// </summary>
    private enum DragKind
    {
        None,
        Corner0,
        Corner1,
        Corner2,
        Corner3,
        SafetyMove,
        SafetyResize
    }

    /// <summary>
    /// Start values are captured on button down so each move applies the total offset from the
    /// press point instead of adding small steps.
    /// </summary>
    private DragKind _dragKind;
    private Point _dragStartCanvas;
    private double _startX, _startY, _startWidth, _startHeight;

    /// <summary>
    /// Returns without capturing the mouse when the press is outside the viewport or hits nothing,
    /// leaving _dragKind unchanged.
    /// </summary>
    private void OnMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        var viewport = GetViewport();
        var view = e.GetPosition(this);
        if (!viewport.Contains(view))
            return;
        var canvas = ToCanvas(view, viewport);

        if (string.Equals(Mode, "Safety", StringComparison.OrdinalIgnoreCase))
        {
            if (SelectedZone is not { } zone)
                return;
            var resizeHandle = new Point(zone.X + zone.Width, zone.Y + zone.Height);
            // Within 32 canvas units of the bottom-right corner resizes; any other press in the
            // viewport moves the selected zone, even a press outside it.
            _dragKind = Distance(canvas, resizeHandle) < 32 ? DragKind.SafetyResize : DragKind.SafetyMove;
            _dragStartCanvas = canvas;
            _startX = zone.X;
            _startY = zone.Y;
            _startWidth = zone.Width;
            _startHeight = zone.Height;
        }
        else
        {
            if (Laser is not { } laser)
                return;
            var corners = GetKeystoneCorners(laser);
            // Picks the nearest warped corner and ignores presses farther than 55 canvas units
            // from it.
            var nearest = Enumerable.Range(0, corners.Length).OrderBy(index => Distance(canvas, corners[index])).First();
            if (Distance(canvas, corners[nearest]) > 55)
                return;
            _dragKind = (DragKind)(1 + nearest);
        }

        // Capture keeps move and up events arriving while the pointer is outside the control.
        CaptureMouse();
        e.Handled = true;
    }

    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        // Also ignores moves once the left button is no longer held.
        if (_dragKind == DragKind.None || e.LeftButton != MouseButtonState.Pressed)
            return;
        var viewport = GetViewport();
        var canvas = ToCanvas(e.GetPosition(this), viewport);

        if (_dragKind is DragKind.SafetyMove or DragKind.SafetyResize)
        {
            if (SelectedZone is not { } zone)
                return;
            var dx = canvas.X - _dragStartCanvas.X;
            var dy = canvas.Y - _dragStartCanvas.Y;
            if (_dragKind == DragKind.SafetyMove)
            {
                // Position stays within one canvas size either side of the origin; the size below
                // is kept between 10 and twice the canvas.
                zone.X = Math.Clamp(_startX + dx, -CanvasWidth, CanvasWidth);
                zone.Y = Math.Clamp(_startY + dy, -CanvasHeight, CanvasHeight);
            }
            else
            {
                zone.Width = Math.Clamp(_startWidth + dx, 10, CanvasWidth * 2);
                zone.Height = Math.Clamp(_startHeight + dy, 10, CanvasHeight * 2);
            }
        }
        else
        {
            UpdateKeystoneCorner((int)_dragKind - 1, canvas);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Inverts ApplyKeystonePoint for one corner. At a corner us and vs are 0 or 1, so only that
    /// corner's two values contribute, and undoing offset and scale then subtracting the corner's
    /// canvas position gives them exactly. Scales are floored at 0.15 to avoid dividing by zero;
    /// results are clamped to -1..1. Example: corner 0 dragged to (64, 0) with scale 1 and offset 0
    /// gives X = 64 / 640 = 0.1 and Y = 0, matching the forward example.
    /// </summary>
    private void UpdateKeystoneCorner(int index, Point target)
    {
        if (Laser is not { } laser)
            return;
        var scaleX = Math.Max(0.15, laser.KeystoneScaleX);
        var scaleY = Math.Max(0.15, laser.KeystoneScaleY);
        var baseX = CenterX + (target.X - CenterX - laser.KeystoneOffsetX * CenterX) / scaleX;
        var baseY = CenterY + (target.Y - CenterY + laser.KeystoneOffsetY * CenterY) / scaleY;
        var normalizedX = Math.Clamp((baseX - (index is 0 or 3 ? 0 : CanvasWidth)) / CenterX, -1, 1);
        // The sign is reversed compared with X because the forward warp subtracts Y offsets.
        var normalizedY = Math.Clamp(((index is 0 or 1 ? 0 : CanvasHeight) - baseY) / CenterY, -1, 1);
        switch (index)
        {
            case 0: laser.KeystoneTopLeftX = normalizedX; laser.KeystoneTopLeftY = normalizedY; break;
            case 1: laser.KeystoneTopRightX = normalizedX; laser.KeystoneTopRightY = normalizedY; break;
            case 2: laser.KeystoneBottomRightX = normalizedX; laser.KeystoneBottomRightY = normalizedY; break;
            case 3: laser.KeystoneBottomLeftX = normalizedX; laser.KeystoneBottomLeftY = normalizedY; break;
        }
    }

    /// <summary>
    /// Ends any drag and releases the capture taken on button down; stray up events are left
    /// unhandled.
    /// </summary>
    private void OnMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (_dragKind == DragKind.None)
            return;
        _dragKind = DragKind.None;
        ReleaseMouseCapture();
        e.Handled = true;
    }

    private static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Returns a at t = 0 and b at t = 1; t is not clamped.
    /// </summary>
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
}
