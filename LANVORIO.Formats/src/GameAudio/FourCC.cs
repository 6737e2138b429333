namespace LANVORIO.Formats.GameAudio;

/// <summary>Sound bank section tags, as the four ASCII bytes read little-endian.</summary>
public static class FourCC
{
    public const uint Bkhd = 'B' | 'K' << 8 | 'H' << 16 | (uint)'D' << 24;
    public const uint Didx = 'D' | 'I' << 8 | 'D' << 16 | (uint)'X' << 24;
    public const uint Data = 'D' | 'A' << 8 | 'T' << 16 | (uint)'A' << 24;
    public const uint Hirc = 'H' | 'I' << 8 | 'R' << 16 | (uint)'C' << 24;
}
