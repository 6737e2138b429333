/*
 * Records for decoded texture mip chains and layered byte masks.
 */
namespace LANVORIO.Core;

public sealed record TextureData(
    int Width,
    int Height,
    TextureEncoding Encoding,
    bool Srgb,
    byte[][] Mips,
    int[] RowPitches)
{
    /// <summary>
    /// Summed as long to avoid int overflow.
    /// </summary>
    public long Bytes => Mips.Sum(m => (long)m.Length);
}

public sealed record MaskData(int Width, int Height, int Layers, byte[] Pixels);
