using System.Numerics;

namespace LANVORIO.Core;

/// <summary>
/// Cross-section of a straight template, measured across its length: how far the
/// carriageway reaches on each side, how far the pavement beside it reaches, and
/// how high the curb stands above the road.
/// </summary>
public readonly record struct RoadProfile(
    float CarriageLeft, float CarriageRight,
    float OuterLeft, float OuterRight, float Curb)
{
    private const float SidewalkHeight = 0.35f;

    /// <summary>A straight road seen in cross-section.</summary>
    public static RoadProfile Flat(float half) => new(half, half, half, half, 0f);

    /// <summary>
    /// Samples the template down its length and works out how far the carriageway,
    /// and the pavement around it, reaches on each side.
    /// </summary>
    public static RoadProfile Of(MeshAsset template, RoadBending.Axis axis)
    {
        var length = RoadBending.Length(template, axis);
        if (!(length > 0.1f)) return Flat(MathF.Max(0.5f, RoadBending.HalfWidth(template, axis)));

        // One frame per 2.5 units of length plus the end, never fewer than two; a 10-unit template
        // gives five frames at 0, 2.5, 5, 7.5 and 10.
        var count = Math.Max(2, (int)MathF.Ceiling(length / 2.5f) + 1);
        var frames = Enumerable.Range(0, count)
            .Select(k => new Matrix4x4(1, 0, 0, 0,  0, 1, 0, 0,  0, 0, 1, 1,  0, length * k / (count - 1), 0, 1))
            .ToArray();
        // Frames run straight along Y with no bend, so the boxes measure the template's own
        // cross-section.
        var bent = RoadBending.Deform(template, frames, "profile", axis);
        var shapes = RoadCollision.Shapes(bent, frames);
        if (shapes.IsDefaultOrEmpty) return Flat(MathF.Max(0.5f, RoadBending.HalfWidth(template, axis)));

        // The surface is everything within a few centimetres of the lowest box;
        // pavement is what stands above that, up to sidewalk height.
        var road = shapes.Min(Elevation);
        var surface = shapes.Where(s => Elevation(s) <= road + 0.08f).ToArray();
        var raised = shapes.Where(s => Elevation(s) > road + 0.08f && Elevation(s) <= road + SidewalkHeight).ToArray();
        // Left extents are negated so both carriage widths come out positive, and neither drops
        // below 0.5.
        var half = MathF.Max(0.5f, -surface.Min(s => s.Position.X - s.Size.X));
        var right = MathF.Max(0.5f, surface.Max(s => s.Position.X + s.Size.X));
        var everything = surface.Concat(raised).ToArray();
        // Outer extents never sit inside the carriageway, even when no raised boxes exist.
        var outerLeft = MathF.Max(half, -everything.Min(s => s.Position.X - s.Size.X));
        var outerRight = MathF.Max(right, everything.Max(s => s.Position.X + s.Size.X));
        // Curb is the mean raised top above the road surface; zero when nothing stands above it.
        var curb = raised.Length == 0 ? 0f : raised.Average(Elevation) - road;
        return new RoadProfile(half, right, outerLeft, outerRight, curb);
    }

    /// <summary>
    /// Top face of a box, since Size holds half-extents.
    /// </summary>
    internal static float Elevation(CollisionShape s) => s.Position.Z + s.Size.Z;

    /// <summary>
    /// Whether a raised pavement stands beside the carriageway on each side.
    /// </summary>
    public bool SidewalkLeft => Curb > 0.05f && OuterLeft > CarriageLeft + 0.3f;
    public bool SidewalkRight => Curb > 0.05f && OuterRight > CarriageRight + 0.3f;
    public float Carriage => MathF.Max(CarriageLeft, CarriageRight);
    public float Outer => MathF.Max(OuterLeft, OuterRight);

    /// <summary>
    /// Swaps sides only; curb height is shared by both.
    /// </summary>
    public RoadProfile Mirrored => new(CarriageRight, CarriageLeft, OuterRight, OuterLeft, Curb);
}
