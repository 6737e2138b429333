using System.Numerics;

namespace LANVORIO.Core.Terrain;

/// <summary>Deterministic seeded gradient noise for terrain sculpting.</summary>
public static class TerrainNoise
{
    /// <summary>Per‑lattice‑point gradients are a pure function of position and seed, so noise is seamless
    /// across cell boundaries.</summary>
    private static float Hash(int x, int y, int seed)
    {
        unchecked
        {
            // Overflow here is intended; unchecked keeps the wraparound even in a checked build.
            var h = x * 374761393 + y * 668265263 + seed * int.MaxValue;
            h = (h ^ (h >>> 13)) * 1274126177;
            // Dividing the unsigned hash by 2^32 gives a value in [0, 1), which then becomes a
            // gradient angle.
            return (uint)(h ^ (h >>> 16)) / 4294967296f;
        }
    }

    private static Vector2 Gradient(int x, int y, int seed)
    {
        var angle = Hash(x, y, seed) * MathF.PI * 2f;
        return new Vector2(MathF.Cos(angle), MathF.Sin(angle));
    }

    public static float Perlin(float x, float y, int seed)
    {
        // Quintic fade, flat in its first and second derivatives at 0 and 1, so the lattice does
        // not show as creases.
        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        var ix = (int)MathF.Floor(x);
        var iy = (int)MathF.Floor(y);
        var fx = x - ix;
        var fy = y - iy;
        var u = Fade(fx);
        var v = Fade(fy);
        var a = Vector2.Dot(Gradient(ix, iy, seed), new Vector2(fx, fy));
        var b = Vector2.Dot(Gradient(ix + 1, iy, seed), new Vector2(fx - 1, fy));
        var c = Vector2.Dot(Gradient(ix, iy + 1, seed), new Vector2(fx, fy - 1));
        var d = Vector2.Dot(Gradient(ix + 1, iy + 1, seed), new Vector2(fx - 1, fy - 1));
        return float.Lerp(float.Lerp(a, b, u), float.Lerp(c, d, u), v);
    }

    /// <summary>Fractional Brownian motion normalised against its own worst case, so strokes of
    /// different strengths agree about what height a given noise value means.</summary>
    public static float Fbm(float x, float y, int seed, int octaves = 5)
    {
        var sum = 0f;
        var amplitude = 0.5f;
        var norm = 0f;
        for (var i = 0; i < octaves; i++)
        {
            // Each octave uses its own seed offset, so the octaves do not repeat the same pattern.
            sum += amplitude * Perlin(x, y, seed + i * 101);
            norm += amplitude;
            amplitude *= 0.5f;
            // The 2.03 lacunarity is not exactly 2, so lattice lines of successive octaves do not
            // line up.
            x *= 2.03f;
            y *= 2.03f;
        }
        // Dividing by the amplitude total and by 1.4 then shifting by 0.5 maps the sum into 0..1;
        // the clamp catches any overshoot.
        return Math.Clamp(sum / norm / 1.4f + 0.5f, 0f, 1f);
    }

    /// <summary>Ridged multifractal: sharp ridges where Perlin crosses zero.</summary>
    public static float Ridged(float x, float y, int seed, int octaves = 5)
    {
        var sum = 0f;
        var amplitude = 0.5f;
        var weight = 1f;
        var norm = 0f;
        for (var i = 0; i < octaves; i++)
        {
            var r = 1f - MathF.Abs(Perlin(x, y, seed + i * 131) * 1.4f);
            // Squaring sharpens the ridges, and the previous octave's weight damps detail in the
            // valleys.
            r *= r * weight;
            weight = Math.Clamp(r * 1.5f, 0f, 1f);
            sum += r * amplitude;
            norm += amplitude;
            amplitude *= 0.5f;
            x *= 2.07f;
            y *= 2.07f;
        }
        return Math.Clamp(sum / norm, 0f, 1f);
    }
}
