/*
 * Holds one colored polyline for laser rendering and works out the color at a fractional point
 * position. The constructors chain down to the five-argument one and fill in defaults: no
 * per-point colors, gradient on only when per-point colors are given and non-empty, and not
 * scanner-ready. ColorAt uses the single segment Color when there are no per-point colors;
 * otherwise it steps or blends between neighbouring entries.
 */
using System.Windows;
using System.Windows.Media;

namespace AutoLaserStudio.Render;

public sealed class LaserLayerSegment
{
    public LaserLayerSegment(Color color, IReadOnlyList<Point> points)
        : this(color, points, null, false)
    {
    }

    /// <summary>
    /// Gradient blending turns on by itself when at least one per-point color is supplied.
    /// </summary>
    public LaserLayerSegment(Color color, IReadOnlyList<Point> points, IReadOnlyList<Color>? pointColors)
        : this(color, points, pointColors, pointColors is not null && pointColors.Count > 0)
    {
    }

    public LaserLayerSegment(Color color, IReadOnlyList<Point> points, IReadOnlyList<Color>? pointColors, bool useGradient)
        : this(color, points, pointColors, useGradient, false)
    {
    }

    public LaserLayerSegment(
        Color color,
        IReadOnlyList<Point> points,
        IReadOnlyList<Color>? pointColors,
        bool useGradient,
        bool scannerReady)
    {
        Color = color;
        Points = points;
        PointColors = pointColors;
        UseGradient = useGradient;
        ScannerReady = scannerReady;
    }

    public Color Color { get; }
    public IReadOnlyList<Point> Points { get; }
    public IReadOnlyList<Color>? PointColors { get; }
    public bool UseGradient { get; }
    public bool ScannerReady { get; }

    /// <summary>
    /// Positions index into PointColors, not Points, and are clamped to its ends. Example with
    /// gradient: colors R=0 and R=200 at indexes 0 and 1, with pointIndex 0.25, give lower 0, blend
    /// 0.25 and R = 50. Without gradient the same call returns entry 0.
    /// </summary>
    public Color ColorAt(double pointIndex)
    {
        if (PointColors is null || PointColors.Count == 0)
        {
            return Color;
        }

        if (PointColors.Count == 1)
        {
            return PointColors[0];
        }

        if (pointIndex <= 0)
        {
            return PointColors[0];
        }

        if (pointIndex >= PointColors.Count - 1)
        {
            return PointColors[^1];
        }

        int lowerIndex = (int)Math.Floor(pointIndex);
        if (!UseGradient)
        {
            return PointColors[Math.Clamp(lowerIndex, 0, PointColors.Count - 1)];
        }

        int upperIndex = Math.Min(PointColors.Count - 1, lowerIndex + 1);
        double blend = pointIndex - lowerIndex;
        Color lower = PointColors[lowerIndex];
        Color upper = PointColors[upperIndex];
        return Color.FromRgb(
            (byte)Math.Round(lower.R + (upper.R - lower.R) * blend),
            (byte)Math.Round(lower.G + (upper.G - lower.G) * blend),
            (byte)Math.Round(lower.B + (upper.B - lower.B) * blend));
    }
}
