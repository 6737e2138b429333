using LANVORIO.Core;
using LANVORIO.Core.Terrain;

namespace LANVORIO.Formats.Terrain;

/// <summary>Terrain paint and cell images as the renderer's texture records.</summary>
public static class TerrainTextures
{
    /// <summary>The paint layers as one mask, plane after plane, each <c>Width × Height</c> bytes.</summary>
    public static MaskData Mask(TerrainPaintLayers paint)
    {
        int plane = paint.Width * paint.Height;
        var pixels = new byte[plane * paint.Count];
        for (int layer = 0; layer < paint.Count; layer++)
            paint.Layers[layer].AsSpan(0, plane).CopyTo(pixels.AsSpan(layer * plane));
        return new MaskData(paint.Width, paint.Height, paint.Count, pixels);
    }

    /// <summary>Top-down 8-bit RGBA pixels as a one-level uncompressed texture.</summary>
    public static TextureData Rgba8(int width, int height, byte[] pixels, bool srgb)
        => new(width, height, TextureEncoding.Rgba8, srgb, [pixels], [width * 4]);
}
