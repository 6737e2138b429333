using System.Numerics;

namespace LANVORIO.Studio.Session;

/// <summary>Overlay colours of the collision presets: each preset name gets a hue of its own.</summary>
internal static class CollisionPresets
{
    /// <summary>The preset names a collision can take: the game's, in the order world-builder files number them.</summary>
    public static System.Collections.Immutable.ImmutableArray<string> Presets => LANVORIO.Core.Import.WorldBuilderReader.Presets;

    public static Vector4 Color(string preset)
    {
        var hue = LANVORIO.Core.CustomMeshInfo.Fnv1a64(preset ?? "") % 360 / 60f;
        var x = 1 - MathF.Abs(hue % 2 - 1);
        var (r, g, b) = (int)hue switch { 0 => (1f, x, 0f), 1 => (x, 1f, 0f), 2 => (0f, 1f, x), 3 => (0f, x, 1f), 4 => (x, 0f, 1f), _ => (1f, 0f, x) };
        return new Vector4(0.35f + 0.65f * r, 0.35f + 0.65f * g, 0.35f + 0.65f * b, 1);
    }
}
