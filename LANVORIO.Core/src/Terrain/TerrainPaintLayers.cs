using System.Numerics;

namespace LANVORIO.Core.Terrain;

/// <summary>Resolved dense paint splatmaps.  Each layer stores 0..255 coverage of one material; layer 0 is the
/// base material and fills whatever the other layers have not claimed.  Like <see cref="TerrainHeights"/> this
/// is the shared model: the paint tool's dabs and the World Partition bake both composite through it, so the
/// terrain a player paints is the terrain the game becomes.</summary>
public sealed class TerrainPaintLayers
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required float Span { get; init; }

    /// <summary>One coverage map per layer, row‑major, <see cref="Width"/> × <see cref="Height"/> bytes each.</summary>
    public required byte[][] Layers { get; init; }

    public int Count => Layers.Length;

    /// <summary>The image pixel (centre sampling) under a cell‑local position.</summary>
    public Vector2 PixelOf(Vector2 local) =>
        new((local.X / Span + 0.5f) * Width - 0.5f, (0.5f - local.Y / Span) * Height - 0.5f);

    public Vector2 LocalOf(int x, int y) =>
        new(((x + 0.5f) / Width - 0.5f) * Span, (0.5f - (y + 0.5f) / Height) * Span);

    public TerrainPaintLayers Clone() => new()
    {
        Width = Width,
        Height = Height,
        Span = Span,
        Layers = Layers.Select(l => (byte[])l.Clone()).ToArray()
    };

    /// <summary>The same coverage resampled to another size — the cell's <c>Paint Image Size</c> can change
    /// between a base's baking and an edit's authoring, exactly as heightmaps may differ in resolution.</summary>
    public TerrainPaintLayers Resample(int width, int height)
    {
        // Same size still returns a copy, so callers may always mutate the result without touching
        // this instance.
        if (width == Width && height == Height)
            return Clone();
        var layers = new byte[Layers.Length][];
        for (var k = 0; k < layers.Length; k++)
        {
            var src = Layers[k];
            var dst = layers[k] = new byte[width * height];
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // Maps destination pixel centres onto source pixel centres; e.g. 4 to 2 wide gives
                // sx = -0.25, 0.25, 0.75, 1.25, clamped at the edges.
                var sx = (x + 0.5f) * Width / width - 0.5f;
                var sy = (y + 0.5f) * Height / height - 0.5f;
                // Clamping after the floor keeps border pixels reading the edge sample instead of
                // indexing outside the image.
                var x0 = Math.Clamp((int)MathF.Floor(sx), 0, Width - 1);
                var y0 = Math.Clamp((int)MathF.Floor(sy), 0, Height - 1);
                var x1 = Math.Min(x0 + 1, Width - 1);
                var y1 = Math.Min(y0 + 1, Height - 1);
                var fx = Math.Clamp(sx - x0, 0f, 1f);
                var fy = Math.Clamp(sy - y0, 0f, 1f);
                var v = (src[y0 * Width + x0] * (1 - fx) + src[y0 * Width + x1] * fx) * (1 - fy)
                        + (src[y1 * Width + x0] * (1 - fx) + src[y1 * Width + x1] * fx) * fy;
                // Rounding rather than truncating keeps repeated resamples from drifting coverage
                // downward.
                dst[y * width + x] = (byte)Math.Clamp(MathF.Round(v), 0f, 255f);
            }
        }
        return new TerrainPaintLayers { Width = width, Height = height, Span = Span, Layers = layers };
    }

    /// <summary>The material whose stroke would win at this pixel — the layer whose weight, cascading through
    /// the ones above it, is greatest.  Layer 0 always claims what the others have not, so a pixel painted to
    /// nothing reads as the corrected base and never as a hole.</summary>
    public int Dominant(int x, int y)
    {
        // Walks from the top layer down, each layer taking its weight of whatever the layers above
        // left uncovered.
        var i = y * Width + x;
        var remaining = 1f;
        var winner = 0;
        var top = -1f;
        for (var k = Layers.Length - 1; k >= 0; k--)
        {
            // Layer 0 weighs a full 1, so it takes all of the remainder and a pixel is never left
            // without a winner.
            var weight = k == 0 ? 1f : Layers[k][i] / 255f;
            var score = remaining * weight;
            if (score > top)
            {
                top = score;
                winner = k;
            }
            remaining *= 1 - weight;
            // No lower layer can score more than the coverage still unclaimed, so once that is at
            // or below the best score the search can stop.
            if (remaining <= top)
                break;
        }
        return winner;
    }
}
