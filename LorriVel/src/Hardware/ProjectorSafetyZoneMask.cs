/*
 * Models how a laser projector's beam relates to a rectangular safety zone drawn on a 2D canvas,
 * and turns that zone into a mask on the projector's own scanner canvas. TryCreate places the
 * projector, its mechanical aim and the zone rectangle in room space. It then sets up a scanner
 * plane perpendicular to the aim, projects the zone's four corners onto that plane and keeps their
 * convex hull in canvas coordinates. IntersectsBeam tests one canvas point by tracing the 3D ray
 * against the zone quad, and AddScannerBoundaryBreakpoints finds where a canvas segment crosses
 * the hull edges. Factor holds 0 in Block mode or the clamped dim strength otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using LorriVel.Models;

namespace LorriVel.Hardware;

internal sealed class ProjectorSafetyZoneMask
{
    /// <summary>
    /// Tolerance shared by the 2D checks: bounding-box rejection, hull turn and area tests,
    /// intersection parameters and duplicate breakpoints.
    /// </summary>
    private const double Epsilon = 1e-6;
    private const float StageAspect = 2.716279f;
    private const float RoomDepthHalf = 8.5f;
    private const float RoomWidthHalf = 6.8f;
    private const float StageBackZ = -8.42f;
    private const float StageHeight = 5.00685f;
    private const float RoomFrontHeight = 9.262672f;
    private const float LaserBackZ = -22.12f;
    private const float LaserFrontZ = -1.12f;
    private const float LaserZ = -22.12f;
    private const float ProjectionZ = 7.95f;
    private const float LaserMinY = -2.1081474f;
    private const float LaserMaxY = 10.4089775f;
    /// <summary>
    /// Room-space frame fixed at creation: the projector position, the aimed point on the scanner
    /// plane, and the basis built from the aim in TryCreate.
    /// </summary>
    private readonly Vector3 _source;
    private readonly Vector3 _scannerPlaneCenter;
    private readonly Vector3 _forward;
    private readonly Vector3 _right;
    private readonly Vector3 _up;
    /// <summary>
    /// Always four room-space corners in quad order, which IntersectsBeam splits into triangles
    /// 0-1-2 and 0-2-3.
    /// </summary>
    private readonly Vector3[] _worldCorners;

    private ProjectorSafetyZoneMask(
        double factor,
        Vector3 source,
        Vector3 scannerPlaneCenter,
        Vector3 forward,
        Vector3 right,
        Vector3 up,
        Vector3[] worldCorners,
        Point[] scannerCorners)
    {
        Factor = factor;
        _source = source;
        _scannerPlaneCenter = scannerPlaneCenter;
        _forward = forward;
        _right = right;
        _up = up;
        _worldCorners = worldCorners;
        ScannerCorners = scannerCorners;
        // With an empty hull the bounds stay 0; AddScannerBoundaryBreakpoints checks the corner
        // count before it reads them.
        if (scannerCorners.Length != 0)
        {
            MinX = scannerCorners.Min(point => point.X);
            MaxX = scannerCorners.Max(point => point.X);
            MinY = scannerCorners.Min(point => point.Y);
            MaxY = scannerCorners.Max(point => point.Y);
        }
    }

    internal double Factor { get; }
    internal Point[] ScannerCorners { get; }
    internal double MinX { get; }
    internal double MaxX { get; }
    internal double MinY { get; }
    internal double MaxY { get; }

    /// <summary>
    /// Returns null when the mask would change nothing: the zone is hidden or no larger than 1 in
    /// either dimension, the mode is Off, or the factor is at or near 1 (Dim with strength 1.0, for
    /// example). A blank mode means Dim, and any mode other than Off or Block acts like Dim. A
    /// non-finite strength becomes 0.2 before it is clamped to 0..1.
    /// </summary>
    internal static ProjectorSafetyZoneMask? TryCreate(
        LaserOutputConfig projector,
        SafetyZoneConfig zone,
        string globalMode,
        double globalDimStrength)
    {
        if (!zone.Visible || zone.Width <= 1.0 || zone.Height <= 1.0) return null;
        string mode = string.IsNullOrWhiteSpace(globalMode) ? "Dim" : globalMode;
        if (string.Equals(mode, "Off", StringComparison.OrdinalIgnoreCase)) return null;
        double factor = string.Equals(mode, "Block", StringComparison.OrdinalIgnoreCase)
            ? 0.0
            : Math.Clamp(double.IsFinite(globalDimStrength) ? globalDimStrength : 0.2, 0.0, 1.0);
        if (factor >= 0.999999) return null;

        Vector3 source = ProjectorToRoom(projector);
        float yaw = projector.HasMechanicalAim ? DegreesToRadians((float)projector.MechanicalYaw) : 0f;
        float pitch = projector.HasMechanicalAim ? DegreesToRadians((float)projector.MechanicalPitch) : 0f;
        Vector3 direction = DirectionFromYawPitch(yaw, pitch);
        // Canvas point (640, 380) maps to room point (0, 4.631336, 7.95). The scanner plane is
        // placed at that same distance from the source along the aim, with a minimum of 1.
        Vector3 projectedNeutral = CanvasToProjectionRoom(640.0, 380.0, clampY: true);
        float distance = Math.Max(1f, (projectedNeutral - source).Length());
        Vector3 scannerCenter = source + (direction * distance);
        // Aim offsets shift the plane center by 1 room unit per 220 offset units, so an AimOffsetX
        // of 110 moves it 0.5 along X.
        scannerCenter.X += (float)(projector.AimOffsetX / 220.0);
        scannerCenter.Y += (float)(projector.AimOffsetY / 220.0);
        // When the aim is nearly parallel to Y, the cross product is almost zero, so UnitX stands
        // in to keep the basis defined; up is then taken from direction × right.
        Vector3 right = Vector3.Cross(Vector3.UnitY, direction);
        if (right.LengthSquared() < 0.0001f) right = Vector3.UnitX;
        right = Vector3.Normalize(right);
        Vector3 up = Vector3.Cross(direction, right);
        if (up.LengthSquared() < 0.0001f) up = Vector3.UnitY;
        up = Vector3.Normalize(up);
        Vector3[] worldCorners = GetZoneWorldCorners(zone);
        Point[] scannerCorners = ProjectZoneCornersToScannerCanvas(
            source,
            scannerCenter,
            direction,
            right,
            up,
            projectedNeutral,
            worldCorners);
        // The projection yields either four points or none, and the hull drops duplicates and
        // collinear points, so ScannerCorners ends up with 3 or 4 points or is empty.
        Point[] hull = scannerCorners.Length == 4 ? BuildConvexHull(scannerCorners) : Array.Empty<Point>();
        return new ProjectorSafetyZoneMask(factor, source, scannerCenter, direction, right, up, worldCorners, hull);
    }

    /// <summary>
    /// Uses fixed Dim/0.2 settings, so the global mode cannot suppress it. It still fails for
    /// hidden or tiny zones and for a failed projection, and it returns a copy of the mask's corner
    /// array.
    /// </summary>
    internal static bool TryProjectScannerCorners(
        LaserOutputConfig projector,
        SafetyZoneConfig zone,
        out Point[] corners)
    {
        corners = Array.Empty<Point>();
        ProjectorSafetyZoneMask? mask = TryCreate(projector, zone, "Dim", 0.2);
        if (mask is null || mask.ScannerCorners.Length < 3) return false;
        corners = mask.ScannerCorners.ToArray();
        return true;
    }

    /// <summary>
    /// Reverses the corner projection: the point's offset from the neutral point becomes an offset
    /// along _right and _up from the scanner plane center, which gives the beam direction from the
    /// source.
    /// </summary>
    internal bool IntersectsBeam(Point canvasPoint)
    {
        Vector3 neutral = CanvasToProjectionRoom(640.0, 380.0, clampY: true);
        Vector3 canvasRoom = CanvasToProjectionRoom(canvasPoint.X, canvasPoint.Y, clampY: false);
        Vector3 scannerPlanePoint = _scannerPlaneCenter + (_right * (canvasRoom - neutral).X) + (_up * (canvasRoom - neutral).Y);
        Vector3 rayDelta = scannerPlanePoint - _source;
        // A plane point that coincides with the source gives no direction, so it counts as no hit.
        if (rayDelta.LengthSquared() < 0.0000004f) return false;
        Vector3 direction = Vector3.Normalize(rayDelta);
        // Math.Max always yields 12.325001, so the tested segment runs from the source to that
        // length beyond the scanner plane; a zone farther out along the beam is not hit.
        float rayLength = Math.Max(3.5f, 12.325001f);
        Vector3 rayEnd = scannerPlanePoint + (direction * rayLength);
        return SegmentIntersectsTriangle(_source, rayEnd, _worldCorners[0], _worldCorners[1], _worldCorners[2]) ||
               SegmentIntersectsTriangle(_source, rayEnd, _worldCorners[0], _worldCorners[2], _worldCorners[3]);
    }

    /// <summary>
    /// Appends parameters in (0,1) along start→end where the segment crosses hull edges. Without a
    /// usable hull it adds 15 even steps, 1/16 through 15/16 instead. A segment whose bounding box
    /// misses the hull's box adds nothing.
    /// </summary>
    internal void AddScannerBoundaryBreakpoints(Point start, Point end, List<double> values)
    {
        if (ScannerCorners.Length < 3)
        {
            for (int step = 1; step < 16; step++) AddUnique(values, step / 16.0);
            return;
        }
        double segmentMinX = Math.Min(start.X, end.X);
        double segmentMaxX = Math.Max(start.X, end.X);
        double segmentMinY = Math.Min(start.Y, end.Y);
        double segmentMaxY = Math.Max(start.Y, end.Y);
        if (segmentMaxX < MinX - Epsilon || segmentMinX > MaxX + Epsilon || segmentMaxY < MinY - Epsilon || segmentMinY > MaxY + Epsilon)
        {
            return;
        }
        for (int index = 0; index < ScannerCorners.Length; index++)
        {
            Point edgeStart = ScannerCorners[index];
            // The modulo closes the polygon with the edge from the last corner back to the first.
            Point edgeEnd = ScannerCorners[(index + 1) % ScannerCorners.Length];
            if (TryGetSegmentIntersectionParameter(start, end, edgeStart, edgeEnd, out double parameter))
            {
                AddUnique(values, parameter);
            }
        }
    }

    /// <summary>
    /// RoomZ from -2.2 to 2.2 maps linearly from LaserBackZ to LaserFrontZ and is clamped outside
    /// that range; RoomZ 0 gives -11.62.
    /// </summary>
    private static Vector3 ProjectorToRoom(LaserOutputConfig projector)
    {
        Vector3 point = CanvasToLaserRoom(projector.RoomX, projector.RoomY);
        float zAlpha = (float)Math.Clamp((projector.RoomZ + 2.2) / 4.4, 0.0, 1.0);
        point.Z = LaserBackZ + ((LaserFrontZ - LaserBackZ) * zAlpha);
        return point;
    }

    /// <summary>
    /// Canvas x 0..1280 spans -6.8..6.8. y grows downward, with y 0 giving 5.00685 and y 760 giving
    /// 0, then the height is clamped to the laser Y range. ProjectorToRoom overwrites the Z value.
    /// </summary>
    private static Vector3 CanvasToLaserRoom(double x, double y)
    {
        float lateral = (float)((x / 1280.0 - 0.5) * RoomWidthHalf * 2.0);
        float height = (float)(StageHeight - (y / 760.0 * StageHeight));
        height = Math.Clamp(height, LaserMinY, LaserMaxY);
        return new Vector3(lateral, height, LaserZ);
    }

    /// <summary>
    /// Uses the same lateral mapping, but heights run over RoomFrontHeight on the plane Z = 7.95.
    /// clampY keeps the height 0.06 inside the top and bottom; IntersectsBeam passes false so
    /// points off the canvas extend past the edges.
    /// </summary>
    private static Vector3 CanvasToProjectionRoom(double x, double y, bool clampY)
    {
        float lateral = (float)((x / 1280.0 - 0.5) * RoomWidthHalf * 2.0);
        float height = (float)(RoomFrontHeight - (y / 760.0 * RoomFrontHeight));
        if (clampY) height = Math.Clamp(height, 0.06f, RoomFrontHeight - 0.06f);
        return new Vector3(lateral, height, ProjectionZ);
    }

    private static Vector3 CanvasToZoneRoom(SafetyZoneConfig zone, double x, double y)
    {
        Vector3 point = CanvasToProjectionRoom(x, y, clampY: false);
        point.Z += (float)zone.OffsetZ;
        return point;
    }

    /// <summary>
    /// Corners are listed in canvas order top-left, top-right, bottom-right, bottom-left. They are
    /// rotated by the zone yaw about a vertical axis through the middle of the right edge.
    /// </summary>
    private static Vector3[] GetZoneWorldCorners(SafetyZoneConfig zone)
    {
        float yaw = DegreesToRadians((float)zone.Yaw);
        float cos = MathF.Cos(yaw);
        float sin = MathF.Sin(yaw);
        Vector3 pivot = CanvasToZoneRoom(zone, zone.X + zone.Width, zone.Y + (zone.Height * 0.5));
        return new[]
        {
            RotateZonePoint(CanvasToZoneRoom(zone, zone.X, zone.Y), pivot, cos, sin),
            RotateZonePoint(CanvasToZoneRoom(zone, zone.X + zone.Width, zone.Y), pivot, cos, sin),
            RotateZonePoint(CanvasToZoneRoom(zone, zone.X + zone.Width, zone.Y + zone.Height), pivot, cos, sin),
            RotateZonePoint(CanvasToZoneRoom(zone, zone.X, zone.Y + zone.Height), pivot, cos, sin)
        };
    }

    /// <summary>
    /// Rotates in the XZ plane only and keeps Y. All corners share the pivot's Z, so delta.Z is 0
    /// and the right-edge corners stay fixed; at yaw 90° a left corner with dx = -w moves to x =
    /// pivot.X, z = pivot.Z + w.
    /// </summary>
    private static Vector3 RotateZonePoint(Vector3 point, Vector3 pivot, float cos, float sin)
    {
        Vector3 delta = point - pivot;
        return new Vector3(
            pivot.X + (delta.X * cos) + (delta.Z * sin),
            point.Y,
            pivot.Z - (delta.X * sin) + (delta.Z * cos));
    }

    /// <summary>
    /// Perspective projection from the source onto the plane through scannerPlaneCenter
    /// perpendicular to forward, followed by the inverse of CanvasToProjectionRoom around
    /// neutralCenter. A single corner that is behind the source, parallel to the plane or
    /// non-finite makes the whole result empty.
    /// </summary>
    private static Point[] ProjectZoneCornersToScannerCanvas(
        Vector3 source,
        Vector3 scannerPlaneCenter,
        Vector3 forward,
        Vector3 right,
        Vector3 up,
        Vector3 neutralCenter,
        IReadOnlyList<Vector3> worldCorners)
    {
        float depth = Vector3.Dot(scannerPlaneCenter - source, forward);
        if (depth <= 0.0001f) return Array.Empty<Point>();
        Point[] points = new Point[worldCorners.Count];
        for (int index = 0; index < worldCorners.Count; index++)
        {
            Vector3 ray = worldCorners[index] - source;
            float denominator = Vector3.Dot(ray, forward);
            if (Math.Abs(denominator) < 0.000001f) return Array.Empty<Point>();
            // Scales the ray so its forward component equals depth; for example, depth 10 and
            // denominator 5 give 2.
            float distance = depth / denominator;
            if (distance <= 0.0001f || float.IsNaN(distance) || float.IsInfinity(distance)) return Array.Empty<Point>();
            Vector3 planePoint = source + (ray * distance) - scannerPlaneCenter;
            float localX = Vector3.Dot(planePoint, right);
            float localY = Vector3.Dot(planePoint, up);
            double x = ((neutralCenter.X + localX) / (RoomWidthHalf * 2f) + 0.5) * 1280.0;
            double y = (1.0 - ((neutralCenter.Y + localY) / RoomFrontHeight)) * 760.0;
            if (!double.IsFinite(x) || !double.IsFinite(y)) return Array.Empty<Point>();
            points[index] = new Point(x, y);
        }
        return points;
    }

    /// <summary>
    /// Yaw turns from +Z toward +X about Y, and pitch raises toward +Y. Yaw 0 with pitch 0 gives
    /// (0,0,1), and yaw 90° gives (1,0,0).
    /// </summary>
    private static Vector3 DirectionFromYawPitch(float yawRadians, float pitchRadians)
    {
        float horizontal = MathF.Cos(pitchRadians);
        Vector3 direction = new(
            MathF.Sin(yawRadians) * horizontal,
            MathF.Sin(pitchRadians),
            MathF.Cos(yawRadians) * horizontal);
        return direction.LengthSquared() < 0.000001f ? Vector3.UnitZ : Vector3.Normalize(direction);
    }

    /// <summary>
    /// Möller–Trumbore test solving p0 + t(p1−p0) = a + u(b−a) + v(c−a). A near-zero determinant
    /// means the segment is parallel to the triangle's plane. The 1e-4 slack lets hits on the
    /// shared diagonal count, and t is limited to the segment.
    /// </summary>
    private static bool SegmentIntersectsTriangle(Vector3 p0, Vector3 p1, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 direction = p1 - p0;
        Vector3 edge1 = b - a;
        Vector3 edge2 = c - a;
        Vector3 h = Vector3.Cross(direction, edge2);
        float determinant = Vector3.Dot(edge1, h);
        if (Math.Abs(determinant) < 0.000001f) return false;
        float inverse = 1f / determinant;
        Vector3 s = p0 - a;
        float u = inverse * Vector3.Dot(s, h);
        if (u < -0.0001f || u > 1.0001f) return false;
        Vector3 q = Vector3.Cross(s, edge1);
        float v = inverse * Vector3.Dot(direction, q);
        if (v < -0.0001f || u + v > 1.0001f) return false;
        float t = inverse * Vector3.Dot(edge2, q);
        return t >= -0.0001f && t <= 1.0001f;
    }

    /// <summary>
    /// Andrew's monotone chain. Points are deduplicated after rounding to 8 decimals and sorted by
    /// X then Y. Each chain pops any point that does not make a strict left turn, so collinear
    /// points are dropped.
    /// </summary>
    private static Point[] BuildConvexHull(IReadOnlyList<Point> points)
    {
        Point[] sorted = points
            .Where(point => double.IsFinite(point.X) && double.IsFinite(point.Y))
            .DistinctBy(point => (Math.Round(point.X, 8), Math.Round(point.Y, 8)))
            .OrderBy(point => point.X)
            .ThenBy(point => point.Y)
            .ToArray();
        if (sorted.Length < 3) return Array.Empty<Point>();

        List<Point> lower = new();
        foreach (Point point in sorted)
        {
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], point) <= Epsilon) lower.RemoveAt(lower.Count - 1);
            lower.Add(point);
        }

        List<Point> upper = new();
        for (int index = sorted.Length - 1; index >= 0; index--)
        {
            Point point = sorted[index];
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], point) <= Epsilon) upper.RemoveAt(upper.Count - 1);
            upper.Add(point);
        }

        // The last point of each chain is the first point of the other, so it is removed to avoid
        // repeating it.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        Point[] hull = lower.Concat(upper).ToArray();
        // A hull whose area is below Epsilon is degenerate and gives an empty result.
        return hull.Length >= 3 && Math.Abs(SignedArea(hull)) >= Epsilon ? hull : Array.Empty<Point>();
    }

    /// <summary>
    /// Z component of (b−a)×(c−a); for a=(0,0), b=(1,0), c=(1,1) it is 1, a left turn in x-right,
    /// y-up terms.
    /// </summary>
    private static double Cross(Point a, Point b, Point c)
    {
        return ((b.X - a.X) * (c.Y - a.Y)) - ((b.Y - a.Y) * (c.X - a.X));
    }

    /// <summary>
    /// Shoelace formula; the sign depends on winding, and only the magnitude is used.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Point> points)
    {
        double area = 0;
        for (int index = 0; index < points.Count; index++)
        {
            Point current = points[index];
            Point next = points[(index + 1) % points.Count];
            area += current.X * next.Y - next.X * current.Y;
        }
        return area * 0.5;
    }

    /// <summary>
    /// Solves start + t·(end−start) = a + edgeT·(b−a) with 2D cross products. For the segment
    /// (0,0)→(10,0) and the edge (5,−1)→(5,1): denominator 20, t = 0.5, edgeT = 0.5.
    /// </summary>
    private static bool TryGetSegmentIntersectionParameter(Point start, Point end, Point a, Point b, out double t)
    {
        t = 0;
        double segmentDx = end.X - start.X;
        double segmentDy = end.Y - start.Y;
        double edgeDx = b.X - a.X;
        double edgeDy = b.Y - a.Y;
        double denominator = segmentDx * edgeDy - segmentDy * edgeDx;
        if (Math.Abs(denominator) < Epsilon) return false;
        double toEdgeStartX = a.X - start.X;
        double toEdgeStartY = a.Y - start.Y;
        double edgeT = (toEdgeStartX * segmentDy - toEdgeStartY * segmentDx) / denominator;
        t = (toEdgeStartX * edgeDy - toEdgeStartY * edgeDx) / denominator;
        // t excludes the segment's own endpoints. edgeT includes the edge ends with tolerance, so
        // crossings exactly at hull vertices still count.
        return t > Epsilon && t < 0.999999 && edgeT >= -Epsilon && edgeT <= 1.0 + Epsilon;
    }

    /// <summary>
    /// Clamps the value to 0..1 and skips it when it lies within Epsilon of any existing value,
    /// found by a linear scan.
    /// </summary>
    private static void AddUnique(List<double> values, double value)
    {
        value = Math.Clamp(value, 0.0, 1.0);
        if (values.All(existing => Math.Abs(existing - value) > Epsilon)) values.Add(value);
    }

    private static float DegreesToRadians(float degrees) => degrees * (MathF.PI / 180f);
}
