namespace LANVORIO.Formats.CustomMeshes;

/// <summary>A decoded 8-bit image: RGBA, row-major, top-down.</summary>
public sealed record RgbaImage(int Width, int Height, byte[] Pixels)
{
    /// <summary>True when any pixel's alpha is below 250.</summary>
    public bool HasAlpha()
    {
        // Alpha is every fourth byte starting at index 3; an empty image has no pixels and reports
        // false.
        for (var i = 3; i < Pixels.Length; i += 4)
            if (Pixels[i] < 250) return true;
        return false;
    }
}
