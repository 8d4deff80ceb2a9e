/*
 * Draws a compact show timeline with one shaded lane per laser, event bars coloured by track, a
 * red playhead and a time label, and raises SeekRequested with the time under a left click. The
 * background, lanes and events are drawn once into a frozen DrawingGroup. That drawing is rebuilt
 * only when the show changes or the render size differs from the size it was built for. The
 * playhead and label are drawn fresh on every render, so SetPosition only needs to invalidate.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LorriVel.Models;

namespace LorriVel.Controls;

public sealed class MiniTimelineView : FrameworkElement
{
    private static readonly Typeface Typeface = new("Segoe UI");

    private AlssShowData? _show;
    private double _position;
    /// <summary>
    /// Cached drawing of everything except the playhead; _staticSize records the size it was built
    /// at.
    /// </summary>
    private DrawingGroup? _staticDrawing;
    private Size _staticSize;

    public event EventHandler<double>? SeekRequested;

    public MiniTimelineView()
    {
        Cursor = Cursors.Hand;
        // A resize drops the cache so the lanes and events are laid out again at the new width.
        SizeChanged += (_, _) =>
        {
            _staticDrawing = null;
            InvalidateVisual();
        };
        MouseLeftButtonDown += (_, e) =>
        {
            // Clicks are ignored when no show is loaded or the control has no usable width.
            if (_show is null || ActualWidth <= 1)
            {
                return;
            }

            var x = e.GetPosition(this).X;
            // The horizontal click fraction is mapped onto the show length. Example: a click at
            // 100 px in a 400 px control with a 240 s show seeks to 60 s.
            SeekRequested?.Invoke(this, Math.Clamp(x / ActualWidth * _show.Timeline.DurationSeconds, 0, _show.Timeline.DurationSeconds));
        };
    }

    public void SetShow(AlssShowData? show)
    {
        _show = show;
        // A new show makes the cached lanes and events stale.
        _staticDrawing = null;
        InvalidateVisual();
    }

    public void SetPosition(double seconds)
    {
        // Negative positions become 0; positions past the end are clamped only when the playhead x
        // is computed.
        _position = Math.Max(0, seconds);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The cache is also rebuilt if the render size no longer matches the size it was drawn at.
        if (_staticDrawing is null || _staticSize != RenderSize)
        {
            RebuildStaticDrawing();
        }

        if (_staticDrawing is not null)
        {
            dc.DrawDrawing(_staticDrawing);
        }
        // Without a positive duration no playhead is drawn, which also avoids dividing by zero
        // below.
        if (_show is null || _show.Timeline.DurationSeconds <= 0)
        {
            return;
        }

        var duration = _show.Timeline.DurationSeconds;
        // Example: at 30 s of a 120 s show in a 400 px control, the playhead sits at x = 100.
        var playheadX = Math.Clamp(_position / duration * ActualWidth, 0, ActualWidth);
        dc.DrawLine(new Pen(Brushes.Red, 2), new Point(playheadX, 0), new Point(playheadX, ActualHeight));
        var label = FormatTime(_position) + " / " + FormatTime(duration);
        DrawText(dc, label, 12, Brushes.White, new Point(8, 3));
    }

    private void RebuildStaticDrawing()
    {
        _staticSize = RenderSize;
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(8, 14, 21)), new Pen(new SolidColorBrush(Color.FromRgb(42, 67, 87)), 1), new Rect(RenderSize));
            if (_show is null || _show.Timeline.DurationSeconds <= 0)
            {
                DrawText(dc, "Keine Show geladen", 12, Brushes.Gray, new Point(10, 8));
            }
            else
            {
                var lanes = _show.EffectiveLaserCount;
                var duration = _show.Timeline.DurationSeconds;
                const double labelHeight = 22;
                // Lanes share the height below a 22 px label band and a 4 px margin, with each
                // lane at least 5 px high.
                var laneHeight = Math.Max(5, (ActualHeight - labelHeight - 4) / lanes);
                for (var laser = 0; laser < lanes; laser++)
                {
                    var y = labelHeight + laser * laneHeight;
                    // Only even lanes are shaded, which gives alternating stripes.
                    if ((laser & 1) == 0)
                    {
                        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 100, 140, 170)), null, new Rect(0, y, ActualWidth, laneHeight));
                    }
                }

                foreach (var ev in _show.Timeline.Events)
                {
                    // Automation-only events and events whose projector has no lane are not drawn.
                    if (ev.IsAutomationOnly || ev.ProjectorIndex < 0 || ev.ProjectorIndex >= lanes)
                    {
                        continue;
                    }

                    var x = ev.TimeSeconds / duration * ActualWidth;
                    // Bars are at least 1 px wide so very short events stay visible.
                    var width = Math.Max(1, ev.DurationSeconds / duration * ActualWidth);
                    // Tracks are offset downward by 12% of the lane height each, up to track 3.
                    // Example: in a 20 px lane, track 1 sits 2.4 px lower, and tracks 3 and above
                    // all sit 7.2 px lower.
                    var y = labelHeight + ev.ProjectorIndex * laneHeight + Math.Min(3, ev.TrackIndex) * laneHeight * 0.12;
                    var h = Math.Max(2, laneHeight * 0.7);
                    var color = TrackColor(ev.TrackIndex);
                    dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(180, color.R, color.G, color.B)), null, new Rect(x, y, width, h), 1, 1);
                }
            }
        }

        // Freezing lets the cached drawing be replayed on each render without change tracking.
        if (group.CanFreeze)
        {
            group.Freeze();
        }

        _staticDrawing = group;
    }

    /// <summary>
    /// Colours repeat every four tracks, and Math.Abs keeps negative track numbers in range.
    /// </summary>
    private static Color TrackColor(int track) => (Math.Abs(track) % 4) switch
    {
        0 => Color.FromRgb(37, 215, 105),
        1 => Color.FromRgb(53, 174, 255),
        2 => Color.FromRgb(255, 174, 50),
        _ => Color.FromRgb(194, 93, 255)
    };

    private static string FormatTime(double seconds)
    {
        var value = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Example: 75 s shows as 1:15, and 3725 s shows as 1:02:05 because it is at least one
        // hour.
        return value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss");
    }

    private static void DrawText(DrawingContext dc, string text, double size, Brush brush, Point point)
    {
        dc.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface, size, brush, 1), point);
    }
}
