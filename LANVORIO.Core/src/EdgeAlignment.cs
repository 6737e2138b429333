/*
 * Snaps a candidate box against neighbouring boxes by a small shift and optional turn. For each
 * neighbour, Align may turn the candidate's model by the smallest angle that brings the axis
 * returned by HorizontalAxis into line with the neighbour's, up to a quarter turn. It then
 * projects both boxes into the neighbour's (u, up, v) basis with Extents and uses Touch and
 * Nearest to find shifts that bring faces into contact or edges flush. The lowest-scoring
 * candidate wins. Apply adds the returned shift, converted by Coordinates.ViewToGame, and the turn
 * to a PlacementTransform.
 */
using System.Numerics;

namespace LANVORIO.Core;

public static partial class EdgeAlignment
{
    public readonly record struct Neighbour(Bounds3 Local, Matrix4x4 Model, int Rank = 2);
    public readonly record struct Result(Vector3 Shift, float Turn, int Neighbour, int Edges);

    /// <summary>
    /// Gaps or overlaps of up to 0.01 count as touching throughout.
    /// </summary>
    const float Contact = .01f;

    /// <summary>
    /// The rotation is left exactly as it was when Turn is zero; otherwise the turn about UnitZ is
    /// concatenated after it and normalised.
    /// </summary>
    public static PlacementTransform Apply(PlacementTransform transform, Result result)
    {
        var applied = transform with
        {
            Position = transform.Position + Coordinates.ViewToGame(result.Shift),

            Rotation = result.Turn == 0f
            ? transform.Rotation
            : Quaternion.Normalize(Quaternion.Concatenate(transform.Rotation,
                Quaternion.CreateFromAxisAngle(Vector3.UnitZ, result.Turn)))
        };

        return applied;
    }

    /// <summary>Aligns a candidate with connected prebuilt geometry.</summary>
    public static Result? Align(Bounds3 local, Matrix4x4 model,
        IReadOnlyList<Neighbour> neighbours, bool turn = true)
    {
        Result? best = default;

        // Starts at infinity so the first candidate that passes every check becomes best.
        var score = float.PositiveInfinity;

        for (var index = 0; index < neighbours.Count; index++)
        {
            var (neighbour, neighbourModel, rank) = neighbours[index];

            if (HorizontalAxis(neighbourModel) is not { } u)
                continue;

            // (u, UnitY, v) is the projection basis; for u = UnitX, v = (0, 0, -1).
            var v = Vector3.Cross(Vector3.UnitY, u);
            var source = model;
            var angle = 0f;

            if (turn && HorizontalAxis(model) is { } current)
            {
                // Signed angle from the candidate's axis to u about UnitY; the next step keeps
                // only the remainder after the nearest quarter turn, so 100° becomes 10°.
                angle = MathF.Atan2(Vector3.Dot(
                    Vector3.Cross(current, u), Vector3.UnitY),
                    Vector3.Dot(current, u));

                angle -= MathF.Round(angle / (MathF.PI / 2f)) * (MathF.PI / 2f);

                // Turns under 0.0002 rad count as aligned; larger ones rotate the model about its
                // own translation so it turns in place.
                if (MathF.Abs(angle) < .0002f)
                    angle = 0f;
                else
                    source = model *
                        Matrix4x4.CreateTranslation(-model.Translation) *
                        Matrix4x4.CreateFromAxisAngle(Vector3.UnitY, angle) *
                        Matrix4x4.CreateTranslation(model.Translation);
            }

            // Express both component volumes in the prebuilt local basis.

            var (lo, hi) = Extents(local, source, u, v);
            var (nLo, nHi) = Extents(neighbour, neighbourModel, u, v);

            // A candidate lying inside this neighbour with more than Contact to spare on every
            // axis is not snapped to it.
            if (lo.X >= nLo.X + Contact &&
                lo.Y >= nLo.Y + Contact &&
                lo.Z >= nLo.Z + Contact &&
                hi.X <= nHi.X - Contact &&
                hi.Y <= nHi.Y - Contact &&
                hi.Z <= nHi.Z - Contact)
            {
                continue;
            }

            var size = hi - lo;

            // Lateral reach is 0.35 of the larger horizontal size, clamped to 0.25..1.5, so size 2
            // gives 0.7 and size 10 gives 1.5; vertical reach is half the height, clamped to
            // 0.25..1.
            var lateralPull = Math.Clamp(
                .35f * MathF.Max(size.X, size.Z), .25f, 1.50f);

            var verticalPull = Math.Clamp(.5f * size.Y, .25f, 1f);

            // Only the directly stacked pair is known to share one wall band.

            var sameBand = MathF.Abs(nHi.Y - lo.Y) <= .05f &&
                Overlap(lo, hi, nLo, nHi, 0) > Contact &&
                Overlap(lo, hi, nLo, nHi, 2) > Contact;

            // A candidate resting on the neighbour's top and overlapping it in X and Z tries only
            // vertical direction 1; otherwise directions 0, 1 and 2 are tried.
            for (var direction = sameBand ? 1 : 0;
                 direction < (sameBand ? 2 : 3); direction++)
            {
                var primary = Touch(lo, hi, nLo, nHi, direction,
                    direction == 1 ? verticalPull : lateralPull);

                if (float.IsNaN(primary))
                    continue;

                var shift = Set(Vector3.Zero, direction, primary);
                var edges = 1;
                // Counts horizontal axes that receive a shift, starting at 1 when the primary
                // direction is horizontal.
                var fixedZ = direction != 1 ? 1 : 0;

                var seated = false;

                for (var axis = 0; axis < 3; axis++)
                {
                    if (axis == direction)
                        continue;

                    // Makes the low faces or the high faces flush, whichever needs the smaller
                    // move.
                    var reach = Nearest(Get(nLo, axis) - Get(lo, axis),
                        Get(nHi, axis) - Get(hi, axis),
                        axis == 1 ? verticalPull : lateralPull);

                    // With a horizontal primary direction, a horizontal axis that cannot be made
                    // flush may be brought into face contact instead; this is marked seated and
                    // costs 50.
                    if (float.IsNaN(reach) && axis != 1 && direction != 1)
                    {
                        reach = Touch(lo, hi, nLo, nHi, axis, lateralPull);
                        seated = !float.IsNaN(reach);
                    }

                    if (float.IsNaN(reach))
                        continue;

                    shift = Set(shift, axis, reach);
                    edges++;

                    if (axis != 1)
                        fixedZ++;
                }

                // Only a vertical primary with no horizontal shift reaches zero here, and it is
                // rejected.
                if (fixedZ == 0)
                    continue;

                var moved = lo + shift;
                var movedHi = hi + shift;

                // After shifting, the boxes must touch or overlap within Contact on all three
                // axes.
                if (Gap(moved, movedHi, nLo, nHi, 0) > Contact ||
                    Gap(moved, movedHi, nLo, nHi, 1) > Contact ||
                    Gap(moved, movedHi, nLo, nHi, 2) > Contact)
                    continue;

                // Rank outweighs everything, then each missing horizontal fix adds 100 and seating
                // adds 50; e.g. rank 2, fixedZ 2, shift length 0.3, angle 0.1 scores 2000.4.
                var quality = rank * 1000f + (2 - fixedZ) * 100f +
                    (seated ? 50f : 0f) + shift.Length() + MathF.Abs(angle);

                if (quality >= score)
                    continue;

                score = quality;

                // Converts the shift from the (u, up, v) basis back to view axes.
                best = new Result(
                    u * shift.X + Vector3.UnitY * shift.Y + v * shift.Z,
                    angle, index, edges);
            }
        }

        // A best result that neither moves more than 0.0001 nor turns yields null.
        return best is { } found &&
            (found.Shift.Length() > .0001f || found.Turn != 0f) ? best : null;
    }

    static (Vector3 Min, Vector3 Max) Extents(
        Bounds3 local, Matrix4x4 model, Vector3 u, Vector3 v)
    {
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);

        // Bits 0, 1 and 2 of corner pick Min or Max for X, Y and Z, covering all eight corners.
        for (var corner = 0; corner < 8; corner++)
        {
            var p = Vector3.Transform(new Vector3(
                (corner & 1) == 0 ? local.Min.X : local.Max.X,
                (corner & 2) == 0 ? local.Min.Y : local.Max.Y,
                (corner & 4) == 0 ? local.Min.Z : local.Max.Z), model);

            var basis = new Vector3(Vector3.Dot(p, u), p.Y, Vector3.Dot(p, v));

            min = Vector3.Min(min, basis);
            max = Vector3.Max(max, basis);
        }

        return (min, max);
    }

    static float Touch(Vector3 lo, Vector3 hi, Vector3 nLo, Vector3 nHi,
        int axis, float pull)
    {
        var low = Get(lo, axis);
        var high = Get(hi, axis);
        var nearLow = Get(nLo, axis);
        var nearHigh = Get(nHi, axis);

        // When the spans already overlap, the reach widens to half the candidate's extent plus
        // 0.1, clamped to 0.25..1 vertically or 0.25..3 horizontally; e.g. span 0..2 against
        // 1.5..4 offers 4 or -0.5, and reach 1.1 returns -0.5.
        var overlaps = low < nearHigh - Contact && high > nearLow + Contact;

        return Nearest(nearHigh - low, nearLow - high,
            overlaps
                ? Math.Clamp(.5f * (high - low) + .1f, .25f,
                    axis == 1 ? 1f : 3f)
                : pull);
    }

    static float Nearest(float first, float second, float reach)
    {
        // Ties favour first; a move larger than reach gives NaN.
        var shift = MathF.Abs(first) <= MathF.Abs(second) ? first : second;

        return MathF.Abs(shift) <= reach
            ? shift : float.NaN;
    }

    /// <summary>
    /// Positive for the shared length on the axis, negative for the distance between separate
    /// spans.
    /// </summary>
    static float Overlap(Vector3 lo, Vector3 hi, Vector3 nLo, Vector3 nHi,
        int axis) => MathF.Min(Get(hi, axis), Get(nHi, axis)) -
            MathF.Max(Get(lo, axis), Get(nLo, axis));

    static float Gap(Vector3 lo, Vector3 hi, Vector3 nLo, Vector3 nHi,
        int axis) => -Overlap(lo, hi, nLo, nHi, axis);

    /// <summary>
    /// Any axis other than 0 or 1 reads Z.
    /// </summary>
    static float Get(Vector3 v, int axis) => axis switch
    {
        0 => v.X,
        1 => v.Y,
        _ => v.Z
    };

    static Vector3 Set(Vector3 v, int axis, float value) => axis switch
    {
        0 => v with { X = value },
        1 => v with { Y = value },
        _ => v with { Z = value }
    };
}
