using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace LANVORIO.Core;

/// <summary>
/// Road shaping: snapping headings, measuring and evening out grades, smoothing the height
/// profile, and the turns that join roads which differ in heading.
/// </summary>
public static class RoadGeometry
{
    /// <summary>
    /// The largest swing, in radians, a single turn may make - five eighths of a circle.
    /// </summary>
    const float Loop = 3.926991f;

    /// <summary>
    /// Moves a point onto a heading that is a whole number of steps from the anchor's direction,
    /// keeping its distance from the anchor and its height.
    /// </summary>
    /// <param name="direction">
    /// The heading to measure from; without one, angles count from the +Y axis.
    /// </param>
    /// <param name="step">
    /// The snap increment in degrees.
    /// </param>
    public static Vector3 SnapAngle(Vector3 anchor, Vector3? direction, Vector3 point, float step = 15f)
    {
        var along = new Vector2(
            point.X - anchor.X,
            point.Y - anchor.Y);
        var distance = along.Length();

        // Within a millimetre of the anchor there is no direction to snap to, so the point is
        // returned unchanged.
        if (distance < 0.001f)
        {
            return point;
        }

        var reference = direction is { X: var dx, Y: var dy } &&
            dx * dx + dy * dy > 1e-8f
                ? MathF.Atan2(dy, dx)
                : MathF.PI / 2f;
        var unit = step * MathF.PI / 180f;
        var turn = MathF.Atan2(along.Y, along.X) - reference;
        // The offset is wrapped into (-π, π] so rounding picks the nearest step on either side.
        // For example, with a 15° step and no direction, a point at 50° from +X is -40° off +Y,
        // which rounds to -45° and places the point at 45°.
        turn = MathF.Atan2(MathF.Sin(turn), MathF.Cos(turn));
        var heading = reference + MathF.Round(turn / unit) * unit;

        return new Vector3(
            anchor.X + MathF.Cos(heading) * distance,
            anchor.Y + MathF.Sin(heading) * distance,
            point.Z);
    }

    /// <summary>
    /// Vertical over horizontal between two points; zero where they are stacked.
    /// </summary>
    public static float Grade(Vector3 a, Vector3 b)
    {
        var horizontal = new Vector2(b.X - a.X, b.Y - a.Y).Length();
        return horizontal < 0.001f ? 0f : (b.Z - a.Z) / horizontal;
    }

    /// <summary>
    /// The steepest grade over any stretch of <paramref name="span"/> along the sampled spline.
    /// </summary>
    public static float SteepestGrade(ImmutableArray<Vector3> points, float span = 5f)
    {
        var sampled = RoadSpline.Sample(points, 0.5f);
        float steepest = 0;
        // Samples are 0.5 apart, so the default 5 spans 10 samples. The windows advance by half a
        // span, so they overlap. When the road is shorter than one span, the result is 0.
        var stride = Math.Max(1, (int)(span / 0.5f));

        for (int i = 0, step = Math.Max(1, stride / 2); i + stride < sampled.Length; i += step)
        {
            steepest = MathF.Max(steepest, MathF.Abs(Grade(sampled[i], sampled[i + stride])));
        }

        return steepest;
    }

    /// <summary>
    /// The horizontal distance of each point from the first, along the road.
    /// </summary>
    private static float[] Stations(ImmutableArray<Vector3> points)
    {
        var station = new float[points.Length];

        for (int i = 1; i < points.Length; i++)
        {
            // Distance is measured horizontally only, so changes in height do not lengthen a
            // station.
            station[i] = station[i - 1] + new Vector2(points[i].X - points[i - 1].X, points[i].Y - points[i - 1].Y).Length();
        }

        return station;
    }

    /// <summary>
    /// Lays the heights on a straight grade from one end's height to the other's, by horizontal
    /// distance along the road.
    /// </summary>
    public static ImmutableArray<Vector3> EvenGrade(ImmutableArray<Vector3> points)
    {
        if (points.Length < 3)
        {
            return points;
        }

        var at = Stations(points);
        var total = at[^1];

        // A road with no horizontal length keeps its heights unchanged.
        return total < 0.001f
            ? points
            : ImmutableCollectionsMarshal.AsImmutableArray(points.Select((p, i) => p with { Z = float.Lerp(points[0].Z, points[^1].Z, at[i] / total) }).ToArray());
    }

    /// <summary>
    /// Relaxes the inner node heights toward the line between their neighbours, weighted by
    /// distance along the road; the ends stay where they are.
    /// </summary>
    /// <param name="passes">
    /// How many rounds of relaxing to run.
    /// </param>
    public static ImmutableArray<Vector3> SmoothProfile(ImmutableArray<Vector3> points, int passes = 4)
    {
        if (points.Length < 3)
        {
            return points;
        }

        var at = Stations(points);
        float[] z = [.. points.Select(p => p.Z)];

        for (int pass = 0; pass < passes; pass++)
        {
            // Every node reads the previous pass's heights, so the order in which nodes are
            // visited does not change the result.
            var next = (float[])z.Clone();

            for (int i = 1; i + 1 < z.Length; i++)
            {
                // A floor of 0.1 keeps the weight finite where neighbouring nodes are stacked on
                // each other.
                var toPrevious = MathF.Max(at[i] - at[i - 1], 0.1f);
                var toNext = MathF.Max(at[i + 1] - at[i], 0.1f);
                float lerp = float.Lerp(z[i - 1], z[i + 1], toPrevious / (toPrevious + toNext));
                // Each node moves 60% of the way toward the line through its neighbours. For
                // example, a node at 10 between neighbours at 0 and 0, evenly spaced, drops to 4.
                next[i] = float.Lerp(z[i], lerp, 0.6f);
            }

            z = next;
        }

        return ImmutableCollectionsMarshal.AsImmutableArray(points.Select((p, i) => p with { Z = z[i] }).ToArray());
    }

    /// <summary>
    /// The turning radius for a road of the given half-width: a quarter more than the half-width,
    /// at least three metres beyond it, and never under six.
    /// </summary>
    public static float TurnRadius(float halfWidth)
    {
        // For example, a half-width of 2 gives max(2.5, 5, 6) = 6, and a half-width of 16 gives
        // max(20, 19, 6) = 20.
        return MathF.Max(MathF.Max(halfWidth * 1.25f, halfWidth + 3f), 6f);
    }

    /// <summary>
    /// The points of a bend that joins a road ending at <paramref name="from"/> to one starting at
    /// <paramref name="to"/>, with heights eased from one end's to the other's. With both headings
    /// known the shortest Dubins path is used, unless one turn then straight, laid back from the
    /// arrival, is gentler - or about as gentle and shorter. With one heading, one turn then
    /// straight from the known end. Empty where the ends nearly meet, the radius is not positive
    /// or neither heading is known.
    /// </summary>
    /// <remarks>
    /// Each end with a heading is first stepped in along it by the sample spacing, or a quarter of
    /// the gap where that is less, so the bend starts and finishes straight.
    /// </remarks>
    /// <param name="behind">
    /// A point behind the start used when judging how tight the bend is; by default two radii
    /// back along the leaving heading.
    /// </param>
    public static Vector3[] Connect(Vector3 from, Vector3? leave, Vector3 to, Vector3? arrive, float radius, Vector3? behind = null)
    {
        var a = new Vector2(from.X, from.Y);
        var b = new Vector2(to.X, to.Y);
        float? leaving = Heading(leave);
        float? arriving = Heading(arrive);
        var gap = Vector2.Distance(a, b);

        // The radius test is written in negated form so that a NaN radius is also rejected.
        if (gap < 1f || !(radius > 0) || leaving == null && arriving == null)
        {
            return [];
        }

        // The sample spacing is 0.35 of the radius, kept within 2.5 to 5. For example, radius 6
        // gives 2.1, which is raised to 2.5.
        var spacing = Math.Clamp(radius * 0.35f, 2.5f, 5f);
        var cut = MathF.Min(spacing, gap / 4f);
        // Each end with a known heading is inset by cut, and Lengthened later restores that
        // stretch as a straight.
        var joinAt = leaving is float outHeading ? a + Toward(outHeading) * cut : a;
        var meetAt = arriving is float inHeading ? b - Toward(inHeading) * cut : b;

        if (leaving is float leaveHeading && arriving is float arriveHeading)
        {
            // With both headings known, the fallback is worked backward from the inset arrival
            // point, turning on the reversed arrival heading toward the start. Lay then reverses
            // its samples so they run from the start to the end.
            var exit = Lay(TurnThenStraight(meetAt, arriveHeading + MathF.PI, a, radius).Lengthened(cut, 0f), true);
            var dubins = Dubins(joinAt, leaveHeading, meetAt, arriveHeading, radius);

            if (dubins is null)
            {
                return exit;
            }

            var direct = Lay(dubins.Lengthened(cut, cut), false);
            // Guide points two radii out from each end let the tightness check include the
            // approach to the bend and the departure from it.
            var before = behind ?? from - Vector3.Normalize(leave.Value with { Z = 0 }) * 2f * radius;
            var after = to + Vector3.Normalize(arrive.Value with { Z = 0 }) * 2f * radius;

            // A Dubins word holding a single turn of more than five eighths of a circle is never
            // used.
            if (dubins.LongestArc > Loop)
            {
                return exit;
            }

            // Both values are capped at the radius, so any two bends no tighter than the radius
            // count as equally gentle, and the choice then falls to length.
            var directRadius = MathF.Min(Tightest(direct), radius);
            var exitRadius = MathF.Min(Tightest(exit), radius);

            // The exit path wins when it is more than 5% gentler. If the two are within 5% of each
            // other, it wins only when it is also shorter. For example, a direct path at 10 loses
            // to an exit path at 10.6, and ties with one at 9.6.
            if (exitRadius > directRadius * 1.05f)
            {
                return exit;
            }

            if (exitRadius >= directRadius * 0.95f && Span(exit) < Span(direct))
            {
                return exit;
            }

            return direct;

            float Tightest(Vector3[] points)
            {
                return RoadSpline.TightestRadius([before, from, .. points, to, after], 2f);
            }
        }

        return leaving is float off
            ? Lay(TurnThenStraight(joinAt, off, b, radius).Lengthened(cut, 0f), false)
            : Lay(TurnThenStraight(meetAt, arriving!.Value + MathF.PI, a, radius).Lengthened(cut, 0f), true);

        static Vector2 Toward(float heading)
        {
            return new Vector2(MathF.Cos(heading), MathF.Sin(heading));
        }

        Vector3[] Lay(TurnPath way, bool backward)
        {
            var total = way.Length;
            var samples = way.Samples(spacing);

            if (backward)
            {
                samples.Reverse();
            }

            return samples
                .Select(p => new Vector3(p.Point, float.Lerp(from.Z, to.Z, total > 0 ? (backward ? total - p.Station : p.Station) / total : 0f)))
                .ToArray();
        }

        float Span(Vector3[] points)
        {
            return RoadSpline.Length([from, .. points, to]);
        }
    }

    static float? Heading(Vector3? direction)
    {
        return direction is { X: var x, Y: var y } &&
            x * x + y * y > 1e-8f
                ? MathF.Atan2(y, x)
                : (float?)null;
    }

    static float Mod(float angle)
    {
        // This wraps any angle into [0, 2π).
        return angle - 2 * MathF.PI * MathF.Floor(angle / (2 * MathF.PI));
    }

    /// <summary>
    /// A swing within rounding of a whole circle counts as no swing at all.
    /// </summary>
    static float Arc(float angle) => angle > 2 * MathF.PI - 0.001f ? 0 : angle;

    /// <summary>
    /// The shortest path of straights and turns of the given radius between two headed points -
    /// Dubins's six words - or null where none of them lands on the far point and heading.
    /// </summary>
    static TurnPath? Dubins(Vector2 a, float h0, Vector2 b, float h1, float radius)
    {
        var delta = b - a;
        // Distance in radius units, with both headings measured from the chord from a to b, so the
        // word formulas need no radius.
        var d = delta.Length() / radius;
        var d2 = d * d;
        // Coincident points have no chord direction, so the chord angle is taken as zero.
        var theta = d > 0 ? Mod(MathF.Atan2(delta.Y, delta.X)) : 0f;
        var a0 = Mod(h0 - theta);
        var a1 = Mod(h1 - theta);
        var sa = MathF.Sin(a0);
        var sb = MathF.Sin(a1);
        var ca = MathF.Cos(a0);
        var cb = MathF.Cos(a1);
        var cad = MathF.Cos(a0 - a1);
        TurnPath? best = null;

        // Steps are built in radius units and scaled by the radius here. Only the end turns go
        // through Arc, and the straight never does. The end check below rejects any word whose
        // closed form does not actually land on the far point and heading.
        void Try(int first, int middle, int last, float s, float c, float t)
        {
            var path = new TurnPath(a, h0, radius,
            [
                (first, Arc(s) * radius),
                (middle, (middle == 0 ? c : Arc(c)) * radius),
                (last, Arc(t) * radius),
            ]);

            var (end, heading) = path.End();

            // Within a centimetre plus one part in a thousand of the distance, and a hundredth
            // of a radian in heading.
            if (Vector2.Distance(end, b) > 0.01f + 0.001f * delta.Length() ||
                MathF.Abs(MathF.IEEERemainder(heading - h1, 2 * MathF.PI)) > 0.01f)
            {
                return;
            }

            if (best is null || path.Length < best.Length)
            {
                best = path;
            }
        }

        float v;

        // The four words with a straight in the middle, each taken only where the squared straight
        // length v is not negative: left-straight-left, right-straight-right, left-straight-right,
        // right-straight-left.
        v = 2 + d2 - 2 * cad + 2 * d * (sa - sb);

        if (v >= 0)
        {
            var q = MathF.Atan2(cb - ca, d + sa - sb);

            Try(1, 0, 1, Mod(q - a0), MathF.Sqrt(v), Mod(a1 - q));
        }

        v = 2 + d2 - 2 * cad + 2 * d * (sb - sa);

        if (v >= 0)
        {
            var q = MathF.Atan2(ca - cb, d - sa + sb);

            Try(-1, 0, -1, Mod(a0 - q), MathF.Sqrt(v), Mod(q - a1));
        }

        v = -2 + d2 + 2 * cad + 2 * d * (sa + sb);

        if (v >= 0)
        {
            var s = MathF.Sqrt(v);
            var q = MathF.Atan2(-ca - cb, d + sa + sb) - MathF.Atan2(-2, s);

            Try(1, 0, -1, Mod(q - a0), s, Mod(q - a1));
        }

        v = -2 + d2 + 2 * cad - 2 * d * (sa + sb);

        if (v >= 0)
        {
            var s = MathF.Sqrt(v);
            var q = MathF.Atan2(ca + cb, d - sa - sb) - MathF.Atan2(2, s);

            Try(-1, 0, 1, Mod(a0 - q), s, Mod(a1 - q));
        }

        // The two three-turn words, right-left-right and left-right-left, exist only while v is a
        // valid cosine; their middle turn u falls between a half and a whole circle.
        v = (6 - d2 + 2 * cad + 2 * d * (sa - sb)) / 8;

        if (MathF.Abs(v) <= 1)
        {
            var u = Mod(2 * MathF.PI - MathF.Acos(v));
            var q = Mod(a0 - MathF.Atan2(ca - cb, d - sa + sb) + u / 2);

            Try(-1, 1, -1, q, u, Mod(a0 - a1 - q + u));
        }

        v = (6 - d2 + 2 * cad + 2 * d * (sb - sa)) / 8;

        if (MathF.Abs(v) <= 1)
        {
            var u = Mod(2 * MathF.PI - MathF.Acos(v));
            var q = Mod(-a0 - MathF.Atan2(ca - cb, d + sa - sb) + u / 2);

            Try(1, -1, 1, q, u, Mod(a1 - a0 - q + u));
        }

        return best;
    }

    /// <summary>
    /// One turn of the given radius, either way round, then straight to the point - the shorter
    /// of the two. Where neither can reach it, or the turn would swing more than
    /// <see cref="Loop"/>, a single arc through the point tangent to the heading is used instead,
    /// unless that swings too far as well.
    /// </summary>
    static TurnPath TurnThenStraight(Vector2 a, float heading, Vector2 b, float radius)
    {
        TurnPath? turn = null;

        foreach (var d in new[] { 1, -1 })
        {
            var centre = a + radius * d * new Vector2(-MathF.Sin(heading), MathF.Cos(heading));
            var delta = b - centre;
            var dist = delta.Length();

            // A point inside this circle has no tangent to leave it by.
            if (dist <= radius * 1.0001f)
            {
                continue;
            }

            // The tangent line from this circle out to b.
            var tangentAngle = MathF.Atan2(delta.Y, delta.X) + d * MathF.Atan2(radius, MathF.Sqrt(dist * dist - radius * radius));
            // A swing within rounding of a full turn counts as none.
            float swing = Arc(d > 0 ? Mod(tangentAngle - heading) : Mod(heading - tangentAngle));
            var path = new TurnPath(a, heading, radius, [(d, swing * radius), (0, MathF.Sqrt(dist * dist - radius * radius))]);

            if (turn is null || path.Length < turn.Length)
            {
                turn = path;
            }
        }

        if (turn is not null && turn.LongestArc <= Loop)
        {
            return turn;
        }

        // The point measured along and across the heading.
        var rotated = b - a;
        var along = Vector2.Dot(rotated, new Vector2(MathF.Cos(heading), MathF.Sin(heading)));
        var across = Vector2.Dot(rotated, new Vector2(-MathF.Sin(heading), MathF.Cos(heading)));

        // A point lying on the heading line needs no turn.
        if (MathF.Abs(across) < 0.001f)
        {
            return turn ?? new TurnPath(a, heading, radius, [(0, rotated.Length())]);
        }

        // This is a circle through b that is tangent to the heading at a. For example, 10 along
        // and 10 across gives r = 10 and a swing of π/2, while 0 along and 10 across gives r = 5
        // and a swing of π.
        var r = (along * along + across * across) / (2 * MathF.Abs(across));
        var swingCcw = new TurnPath(a, heading, r, [(MathF.Sign(across), 2 * MathF.Atan2(MathF.Abs(across), along) * r)]);

        return turn is not null && swingCcw.LongestArc > Loop ? turn : swingCcw;
    }

    /// <summary>
    /// A fixed sequence of turns and straights from a headed start. A step's turn is 1 for left,
    /// -1 for right and 0 for straight; its length is along the path.
    /// </summary>
    sealed record TurnPath(Vector2 Start, float Heading, float Radius, (int Turn, float Length)[] Steps)
    {
        /// <summary>
        /// The length of all steps together.
        /// </summary>
        public float Length => Steps.Sum(s => s.Length);

        /// <summary>
        /// The angle turned in all, either way, in radians.
        /// </summary>
        public float Turning => Steps.Where(s => s.Turn != 0).Sum(s => s.Length) / Radius;

        /// <summary>
        /// The largest swing of any single turn, in radians.
        /// </summary>
        public float LongestArc => Steps.Where(s => s.Turn != 0).Select(s => s.Length / Radius).DefaultIfEmpty().Max();

        /// <summary>
        /// Where the path ends, and its heading there.
        /// </summary>
        public (Vector2 End, float Heading) End()
        {
            var (p, h) = (Start, Heading);

            foreach (var (turn, length) in Steps)
            {
                (p, h) = Advance(p, h, turn, length);
            }

            return (p, h);
        }

        public TurnPath Lengthened(float before, float after)
        {
            // The start is moved back along the heading by before, so the original steps begin at
            // the same place as they did.
            return new(Start - new Vector2(MathF.Cos(Heading), MathF.Sin(Heading)) * before, Heading, Radius, [(0, before), .. Steps, (0, after)]);
        }

        /// <summary>
        /// Evenly spaced points along the path, without its ends, each with its distance from the
        /// start. Points well inside a straight are left out.
        /// </summary>
        public List<(Vector2 Point, float Station)> Samples(float spacing)
        {
            var total = Length;
            // The small amount taken off keeps an exact multiple from gaining an extra division.
            // For example, a total of 10 at spacing 2.5 gives 4 divisions and samples at 2.5, 5
            // and 7.5.
            var divisions = Math.Max(1, (int)MathF.Ceiling(total / spacing - 0.001f));
            var step = total / divisions;
            var state = 0f;
            List<(Vector2, float)> result = [];
            var (p, h) = (Start, Heading);
            int segment = 0;

            for (int o = 1; o < divisions; o++)
            {
                float target = o * step;

                // Walk forward to the step that holds this distance.
                while (segment < Steps.Length - 1 && state + Steps[segment].Length < target)
                {
                    (p, h) = Advance(p, h, Steps[segment].Turn, Steps[segment].Length);
                    state += Steps[segment].Length;
                    segment++;
                }

                var (turn, length) = Steps[segment];
                var left = target - state;

                // A point on a straight is dropped when it lies more than one step from both ends
                // of that straight. Only points near the straight's ends are kept.
                if (turn == 0 && left > step * 1.01f && length - left > step * 1.01f)
                {
                    continue;
                }

                result.Add((Advance(p, h, turn, left).End, target));
            }

            return result;
        }

        private (Vector2 End, float Heading) Advance(Vector2 p, float h, int turn, float length)
        {
            if (turn == 0)
            {
                return (p + new Vector2(MathF.Cos(h), MathF.Sin(h)) * length, h);
            }

            var centre = p + Radius * turn * new Vector2(-MathF.Sin(h), MathF.Cos(h));
            var end = h + turn * length / Radius;

            return (centre - Radius * turn * new Vector2(-MathF.Sin(end), MathF.Cos(end)), end);
        }
    }
}
