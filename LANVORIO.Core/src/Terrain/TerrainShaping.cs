using System.Numerics;

namespace LANVORIO.Core.Terrain;

/// <summary>A road corridor the terrain is fitted to: a strip of HalfWidth along Line, battered at
/// Slope and feathered over Margin, optionally clearing plants.</summary>
public sealed record TerrainShape(string Key, Vector3[] Line, float HalfWidth, float Slope, float Margin, bool ClearPlants);

/// <summary>A <see cref="TerrainShape"/> rasterised over one terrain cell: per lattice sample the
/// height the strip holds there, how far the sample lies from the line, and how much of the shape
/// applies (1 inside the reach, easing to 0 across its last Margin).</summary>
public sealed class ShapeField
{
    public required TerrainShape Shape { get; init; }

    public required float[] Target { get; init; }

    public required float[] Distance { get; init; }

    public required float[] Weight { get; init; }
}

/// <summary>The maths behind fitting the terrain to road corridors.</summary>
public static class TerrainShaping
{
    /// <summary>The shaped ground lies this far under the line, so the deck covers its edge.</summary>
    public const float Sink = 0.2f;

    /// <summary>The batter's rise per metre; the slope is held inside 1..89 degrees so a bad angle
    /// neither divides by zero nor makes an endless batter.</summary>
    private static float Rise(TerrainShape shape)
        => MathF.Tan(Math.Clamp(float.IsFinite(shape.Slope) ? shape.Slope : 33f, 1f, 89f) * MathF.PI / 180f);

    private static float Margin(TerrainShape shape) => float.IsFinite(shape.Margin) ? MathF.Max(0f, shape.Margin) : 0f;

    /// <summary>How far from the line the warp reaches: the strip, the batter that climbs or falls
    /// <paramref name="drop"/> at the shape's slope, and the feathering margin.</summary>
    public static float Reach(TerrainShape shape, float drop)
        => MathF.Max(0f, shape.HalfWidth) + MathF.Max(0f, drop) / Rise(shape) + Margin(shape);

    /// <summary>The shape over one cell's 257 x 257 lattice, or null when no sample lies within
    /// <paramref name="reach"/> of the line.</summary>
    public static ShapeField? Rasterize(TerrainShape shape, TerrainCell cell, float reach)
    {
        if (shape.Line.Length < 2 || !(reach > 0f)) return null;
        var origin = cell.Minimum;
        var distance = new float[TerrainBase.Samples * TerrainBase.Samples];
        var target = new float[distance.Length];
        Array.Fill(distance, float.PositiveInfinity);
        var touched = false;
        for (var i = 0; i + 1 < shape.Line.Length; i++)
        {
            var a = shape.Line[i]; var b = shape.Line[i + 1];
            var a2 = new Vector2(a.X, a.Y); var ab = new Vector2(b.X, b.Y) - a2;
            var lengthSq = ab.LengthSquared();
            // Only the lattice steps within reach of the segment's box are visited.
            var x0 = Math.Max(0, (int)MathF.Floor((MathF.Min(a.X, b.X) - reach - origin.X) / TerrainBase.Step));
            var x1 = Math.Min(TerrainBase.Samples - 1, (int)MathF.Ceiling((MathF.Max(a.X, b.X) + reach - origin.X) / TerrainBase.Step));
            var y0 = Math.Max(0, (int)MathF.Floor((MathF.Min(a.Y, b.Y) - reach - origin.Y) / TerrainBase.Step));
            var y1 = Math.Min(TerrainBase.Samples - 1, (int)MathF.Ceiling((MathF.Max(a.Y, b.Y) + reach - origin.Y) / TerrainBase.Step));
            for (var y = y0; y <= y1; y++)
                for (var x = x0; x <= x1; x++)
                {
                    var p = origin + new Vector2(x, y) * TerrainBase.Step;
                    // A zero-length segment projects onto its start.
                    var t = lengthSq < 1e-10f ? 0f : Math.Clamp(Vector2.Dot(p - a2, ab) / lengthSq, 0f, 1f);
                    var d = Vector2.Distance(p, a2 + ab * t);
                    var index = TerrainBase.Index(x, y);
                    if (d > reach || d >= distance[index]) continue;
                    distance[index] = d;
                    target[index] = float.Lerp(a.Z, b.Z, t) - Sink;
                    touched = true;
                }
        }
        if (!touched) return null;
        var weight = new float[distance.Length];
        var margin = Margin(shape);
        for (var i = 0; i < weight.Length; i++)
        {
            if (distance[i] > reach) continue;
            // Full weight up to the margin, then a smooth roll-off to nothing at the reach, so the
            // field never ends in a step.
            var s = margin > 0f ? Math.Clamp((reach - distance[i]) / margin, 0f, 1f) : 1f;
            weight[i] = s * s * (3f - 2f * s);
        }
        return new ShapeField { Shape = shape, Target = target, Distance = distance, Weight = weight };
    }

    /// <summary>The surface at one lattice sample with the fields applied in order: the strip is held
    /// at its height, beyond it the ground may stand no further from that height than the batter
    /// allows, and the batter's toe is rounded into the ground over Margin.</summary>
    public static float Apply(List<ShapeField> fields, int index, float surface)
    {
        foreach (var field in fields)
        {
            var weight = field.Weight[index];
            if (weight <= 0f) continue;
            var shape = field.Shape;
            var rise = Rise(shape);
            var target = field.Target[index];
            var offset = surface - target;
            var limit = MathF.Max(0f, field.Distance[index] - MathF.Max(0f, shape.HalfWidth)) * rise;
            // The kink where the batter meets the ground is replaced by a quadratic over Margin metres.
            var round = Margin(shape) * rise / 2f;
            var x = MathF.Abs(offset);
            var held = round <= 0f || x <= limit - round ? MathF.Min(x, limit)
                : x >= limit + round ? limit
                : MathF.Max(0f, x - (x - limit + round) * (x - limit + round) / (4f * round));
            surface = float.Lerp(surface, target + MathF.CopySign(held, offset), weight);
        }
        return surface;
    }

    /// <summary>Whether a field that clears plants covers the sample with its strip or margin.</summary>
    public static bool ClearsPlants(List<ShapeField> fields, int index)
    {
        foreach (var field in fields)
            if (field.Shape.ClearPlants && field.Weight[index] > 0f
                && field.Distance[index] <= MathF.Max(0f, field.Shape.HalfWidth) + Margin(field.Shape))
                return true;
        return false;
    }
}
