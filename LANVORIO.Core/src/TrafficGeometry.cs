/*
 * Measures lane polylines and derives shapes from them: length, running distance, the distance
 * along the line of its nearest point to a target, a footprint polygon, sideways offsets and
 * thinned copies. Direction gives each vertex a unit heading in the XY plane by averaging its
 * normalized incoming and outgoing segments. Left turns that heading a quarter turn
 * counterclockwise, and Polygon, Offset and the start and end helpers all build on this pair.
 * Distances use full 3D points, while headings and offsets ignore Z. No state is shared between
 * calls.
 */
using System.Numerics;

namespace LANVORIO.Core;

public static class TrafficGeometry
{
    /// <summary>Polyline length.</summary>
    public static float Length(IReadOnlyList<Vector3> points)
    {
        var length = 0f;
        // Starting at 1 means an empty or single-point list yields 0.
        for (var index = 1; index < points.Count; index++)
            length += Vector3.Distance(points[index - 1], points[index]);
        return length;
    }

    /// <summary>Accumulated distance at each point after the first.</summary>
    public static float[] Accumulated(IReadOnlyList<Vector3> points)
    {
        // Entry k holds the distance from point 0 to point k+1, so (0,0,0),(3,4,0),(3,4,2) gives
        // [5, 7]; fewer than two points gives an empty array.
        var result = new float[Math.Max(0, points.Count - 1)];
        var total = 0f;
        for (var index = 1; index < points.Count; index++)
        {
            total += Vector3.Distance(points[index - 1], points[index]);
            result[index - 1] = total;
        }

        return result;
    }

    private static System.Numerics.Vector2 Left(System.Numerics.Vector2 direction)
        => new(-direction.Y, direction.X);

    private static System.Numerics.Vector2 Direction(IReadOnlyList<Vector3> points, int i)
    {
        static System.Numerics.Vector2 Flat(Vector3 v) => new(v.X, v.Y);
        // An endpoint has no segment on one side, so that side stays zero and only the existing
        // segment counts.
        var before = i > 0 ? Flat(points[i]) - Flat(points[i - 1]) : System.Numerics.Vector2.Zero;
        var after = i < points.Count - 1 ? Flat(points[i + 1]) - Flat(points[i]) : System.Numerics.Vector2.Zero;
        if (before.LengthSquared() > 1e-8f) before = System.Numerics.Vector2.Normalize(before);
        if (after.LengthSquared() > 1e-8f) after = System.Numerics.Vector2.Normalize(after);
        // At a corner the sum of two unit vectors bisects the turn. At a U-turn they cancel, so
        // the code falls back to after, then before, then UnitX when every neighbouring segment
        // has zero length.
        var combined = before + after;
        return combined.LengthSquared() > 1e-8f ? System.Numerics.Vector2.Normalize(combined)
            : after.LengthSquared() > 0f ? after
            : before.LengthSquared() > 0f ? before : System.Numerics.Vector2.UnitX;
    }

    /// <summary>
    /// The lane footprint as a simple polygon, both sides at the half width with
    /// normals averaged at corners, points in the provided (pre-validated) order.
    /// </summary>
    public static System.Numerics.Vector2[] Polygon(IReadOnlyList<Vector3> points, float width)
    {
        var count = points.Count;
        // The left edge fills the first half forward and the right edge fills the second half
        // backward, so the outline is walked once around. For example, with three points the left
        // edge uses slots 0,1,2 and the right edge uses 5,4,3.
        var polygon = new System.Numerics.Vector2[2 * count];
        for (var i = 0; i < count; i++)
        {
            // The offset is not lengthened at corners.
            var offset = Left(Direction(points, i)) * (width / 2);
            var center = new System.Numerics.Vector2(points[i].X, points[i].Y);
            polygon[i] = center + offset;
            polygon[2 * count - 1 - i] = center - offset;
        }

        return polygon;
    }

    /// <summary>Nearest point on the polyline, as a distance along it.</summary>
    public static float Station(IReadOnlyList<Vector3> points, Vector3 target)
    {
        var best = float.MaxValue;
        var bestStation = 0f;
        var walked = 0f;
        for (var segment = 1; segment < points.Count; segment++)
        {
            var a = points[segment - 1];
            var ab = points[segment] - a;
            var segmentLength = ab.Length();
            // A zero-length segment projects to its start. Otherwise the projection is clamped
            // onto the segment.
            var fraction = segmentLength < 1e-6f ? 0f
                : Math.Clamp(Vector3.Dot(target - a, ab) / (segmentLength * segmentLength), 0f, 1f);
            var distance = Vector3.DistanceSquared(a + ab * fraction, target);
            // Squared distances are compared, and the strict test keeps the earlier segment on
            // ties.
            if (distance < best)
            {
                best = distance;
                bestStation = walked + fraction * segmentLength;
            }

            walked += segmentLength;
        }

        return bestStation;
    }

    /// <summary>Positive is to the left of travel; heights are kept.</summary>
    public static Vector3[] Offset(IReadOnlyList<Vector3> points, float left)
    {
        var result = new Vector3[points.Count];
        for (var index = 0; index < points.Count; index++)
        {
            var normal = Left(Direction(points, index)) * left;
            // Z is left unchanged.
            result[index] = points[index] + new Vector3(normal.X, normal.Y, 0);
        }

        return result;
    }

    /// <summary>Ends kept, interior vertices dropped within step of what came before.</summary>
    public static Vector3[] Resample(IReadOnlyList<Vector3> points, float step)
    {
        // Needs at least one point.
        var result = new List<Vector3> { points[0] };
        var walked = 0f;
        for (var index = 1; index < points.Count; index++)
        {
            walked += Vector3.Distance(points[index - 1], points[index]);
            if (walked >= step && index < points.Count - 1)
            {
                result.Add(points[index]);
                walked = 0;
            }
        }

        if (points.Count > 1) result.Add(points[^1]);
        return result.ToArray();
    }

    /// <summary>Direction of travel leaving the first point; UnitX for a point lane.</summary>
    public static System.Numerics.Vector2 StartDirection(IReadOnlyList<Vector3> points) => Direction(points, 0);

    /// <summary>
    /// A single point gives UnitX.
    /// </summary>
    public static System.Numerics.Vector2 EndDirection(IReadOnlyList<Vector3> points) => Direction(points, points.Count - 1);
}
