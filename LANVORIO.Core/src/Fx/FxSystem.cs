using System.Numerics;

namespace LANVORIO.Core.Fx;

/// One .FX file. Emitters run concurrently against the same entity.
public sealed class FxSystem
{
    public string Path { get; init; } = "";

    public float Prewarm { get; init; }

    public FxEmitter[] Emitters { get; init; } = Array.Empty<FxEmitter>();

    /// Default is 50.
    public float AutoHideDistance { get; init; } = 50f;

    public Bounds3 Bounds { get; init; }

    /// <summary>
    /// True only when every emitter has a positive loop count; a system with no emitters is never
    /// one-shot.
    /// </summary>
    public bool OneShot
        => Emitters.Length > 0 && Emitters.All(e => e.Loops > 0);
}
