/*
 * Picks a decal's auto-hide distance from its larger side.
 */
using System.Numerics;

namespace LANVORIO.Core;

public static class DecalDistances
{
    public static float AutoHide(Vector3 scale)
    {
        var across = MathF.Max(MathF.Abs(scale.X), MathF.Abs(scale.Y));
        if (!float.IsFinite(across)) return 25f;
        // A side of 4 gives 100.
        return Math.Clamp(across * 25f, 25f, 300f);
    }
}
