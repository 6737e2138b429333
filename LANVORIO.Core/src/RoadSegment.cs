using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>One packed road segment: its mesh-space origin and, per instance, the full
/// mod-to-world frame as a 4x4 — the fit's scale, flip and banking folded in. Store-pack data.</summary>
public sealed record RoadSegment(
    int Index,
    Vector3 Origin,
    ImmutableArray<Matrix4x4> Frames,
    float Length);

/// <summary>Catmull-Rom sampling of a mod road's control points (mirrored terminals,
/// centripetal knots).</summary>
public static class RoadSpline
{
    /// <summary>Samples every span of the control polygon at roughly <paramref name="step"/>
    /// metres. The first and last points are exact (start/end frames read tangents here).</summary>
    public static Vector3[] Sample(ImmutableArray<Vector3> points, float step = 0.25f)
    {
        if (points.IsDefault || points.Length == 0)
            return [];

        if (points.Length == 1)
            return [points[0]];

        var samples = new List<Vector3> { points[0] };
        for (var i = 0; i + 1 < points.Length; i++)
        {
            var p1 = points[i];
            var p2 = points[i + 1];
            // The missing neighbour at an end is mirrored through the terminal point. With
            // p1=(0,0,0) and p2=(4,0,0), p0 becomes (-4,0,0), so the curve leaves straight along
            // the chord.
            var p0 = i > 0 ? points[i - 1] : 2f * p1 - p2;
            var p3 = i + 2 < points.Length ? points[i + 2] : 2f * p2 - p1;
            // A 10 m span at step 0.25 gives 40 subdivisions. The floor of 1 still emits a sample
            // for coincident points, and 4096 caps the count for huge spans or tiny steps.
            var subdivisions = Math.Clamp((int)MathF.Ceiling(Vector3.Distance(p1, p2) / step), 1, 4096);

            // s starts at 1 because u = 0 is the previous span's end, or points[0], which is
            // already in the list.
            for (var s = 1; s <= subdivisions; s++)
                samples.Add(CatmullRom(p0, p1, p2, p3, s / (float)subdivisions));
        }

        return samples.ToArray();
    }

    /// <summary>Samples every span at roughly <paramref name="step"/> metres, paired with the
    /// index of the span it belongs to.</summary>
    public static List<(int Span, Vector3 Position)> SampleSegments(
        ImmutableArray<Vector3> points, float step = 0.25f)
    {
        var samples = new List<(int, Vector3)>();
        if (points.IsDefault || points.Length < 2)
            return samples;

        // Span indices match the span whose end sample they tag. The start point is credited to
        // span 0.
        samples.Add((0, points[0]));
        for (var i = 0; i + 1 < points.Length; i++)
        {
            var p1 = points[i];
            var p2 = points[i + 1];
            var p0 = i > 0 ? points[i - 1] : 2f * p1 - p2;
            var p3 = i + 2 < points.Length ? points[i + 2] : 2f * p2 - p1;
            var subdivisions = Math.Clamp((int)MathF.Ceiling(Vector3.Distance(p1, p2) / step), 1, 4096);

            for (var s = 1; s <= subdivisions; s++)
                samples.Add((i, CatmullRom(p0, p1, p2, p3, s / (float)subdivisions)));
        }

        return samples;
    }

    /// <summary>Tangent (unit) leaving the first point, and entering the last — read from the
    /// spline over the last few control points rather than from a single nearest sample.</summary>
    public static Vector3 StartDirection(ImmutableArray<Vector3> points) =>
        EndDirection(points.Take(3).Reverse().ToArray().ToImmutableArray()) * -1f;

    /// <summary>
    /// Only the last three control points are resampled at 0.5 m. Direction runs from two samples
    /// back to the final one. Fewer than two points, or a degenerate direction, returns UnitY.
    /// </summary>
    public static Vector3 EndDirection(ImmutableArray<Vector3> points)
    {
        if (points.IsDefault || points.Length < 2)
            return Vector3.UnitY;

        var tail = Sample(points.Skip(Math.Max(0, points.Length - 3)).ToArray().ToImmutableArray(), 0.5f);
        var direction = tail[^1] - tail[Math.Max(0, tail.Length - 3)];

        return direction.LengthSquared() < 1e-8f ? Vector3.UnitY : Vector3.Normalize(direction);
    }

    /// <summary>
    /// Returns 0 for an empty or single-point polyline.
    /// </summary>
    public static float Length(IReadOnlyList<Vector3> polyline)
    {
        var length = 0f;
        for (var i = 1; i < polyline.Count; i++)
            length += Vector3.Distance(polyline[i - 1], polyline[i]);
        return length;
    }

    /// <summary>The tightest turn radius of the traced path — the circumradius of the most
    /// curved sampled point triple. Resampled at a fixed arc step first, so the answer does
    /// not vary with how finely the polygon was picked; collinear triples read as infinite.</summary>
    public static float TightestRadius(ImmutableArray<Vector3> points, float spacing = 2f)
    {
        // Curvature is measured in the XY plane only, so elevation never tightens a turn.
        var samples = Sample(points);
        var pts = new List<Vector2>();
        // This seed makes the first sample always pass the spacing test.
        var travelled = float.MaxValue; // emit the first sample unconditionally
        for (var i = 0; i < samples.Length; i++)
        {
            if (i > 0)
                travelled += Vector2.Distance(
                    new Vector2(samples[i - 1].X, samples[i - 1].Y), new Vector2(samples[i].X, samples[i].Y));
            if (travelled >= spacing)
            {
                pts.Add(new Vector2(samples[i].X, samples[i].Y));
                travelled = 0f;
            }
        }
        // A shorter leftover is dropped so a near-duplicate end point cannot fake a sharp turn.
        if (samples.Length > 1 && travelled >= spacing / 2)
            pts.Add(new Vector2(samples[^1].X, samples[^1].Y)); // keep a tail of at least half the spacing

        var tightest = float.PositiveInfinity;
        // With fewer than three resampled points, no triple exists and the result stays infinite.
        for (var i = 1; i + 1 < pts.Count; i++)
        {
            var a = pts[i - 1];
            var b = pts[i];
            var c = pts[i + 1];
            // The cross product is twice the triangle's area, so the circumradius abc/(4·area)
            // becomes abc/(2·cross).
            var cross = MathF.Abs((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X));
            if (cross < 1e-6f)
                continue; // straight through: infinite radius

            tightest = MathF.Min(tightest,
                Vector2.Distance(a, b) * Vector2.Distance(b, c) * Vector2.Distance(c, a) / (2f * cross));
        }

        return tightest;
    }

    private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u)
    {
        // Centripetal knots space parameters by the square root of distance. The 0.0001 floor
        // keeps coincident points from dividing by zero below.
        static float Knot(float t, Vector3 a, Vector3 b) =>
            t + MathF.Max(MathF.Sqrt(Vector3.Distance(a, b)), 0.0001f);

        var t0 = 0f;
        var t1 = Knot(t0, p0, p1);
        var t2 = Knot(t1, p1, p2);
        var t3 = Knot(t2, p2, p3);
        // u in [0,1] maps only across [t1,t2], so each call evaluates the middle span between p1
        // and p2.
        var t = t1 + (t2 - t1) * u;

        var a1 = (t1 - t) / (t1 - t0) * p0 + (t - t0) / (t1 - t0) * p1;
        var a2 = (t2 - t) / (t2 - t1) * p1 + (t - t1) / (t2 - t1) * p2;
        var a3 = (t3 - t) / (t3 - t2) * p2 + (t - t2) / (t3 - t2) * p3;
        var b1 = (t2 - t) / (t2 - t0) * a1 + (t - t0) / (t2 - t0) * a2;
        var b2 = (t3 - t) / (t3 - t1) * a2 + (t - t1) / (t3 - t1) * a3;

        return (t2 - t) / (t2 - t1) * b1 + (t - t1) / (t2 - t1) * b2;
    }
}
