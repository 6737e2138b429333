using System.Numerics;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex
{
    private sealed partial record LinearImage
    {
        /// <summary>The colour at (u, v) in 0..1, as <see cref="GameArchiveIndex.Sample(LinearImage, Vector2)"/> filters it.</summary>
        public Vector3 Sample(float u, float v) => Width <= 0 || Height <= 0 ? Vector3.Zero : GameArchiveIndex.Sample(this, new Vector2(u, v));
    }

    private sealed partial record MaskImage
    {
        /// <summary>The strength at (u, v) in 0..1, as <see cref="GameArchiveIndex.Sample(MaskImage, Vector2)"/> filters it.</summary>
        public float Sample(float u, float v) => Width <= 0 || Height <= 0 ? 0f : GameArchiveIndex.Sample(this, new Vector2(u, v));
    }
}
