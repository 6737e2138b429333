/*
 * One emitter module held as init-only data: a Kind, several flags, three FxValue parameters that
 * default to zero, and numeric settings. Other defaults are Scale 1, Modulate on, Sides 63, unit
 * Multipliers and an identity Frame.
 */
using System.Numerics;

namespace LANVORIO.Core.Fx;

public sealed class FxModule
{
    public FxModuleKind Kind { get; init; }

    public bool WorldSpace { get; init; }

    public bool Absolute { get; init; }

    public bool SurfaceOnly { get; init; }

    public bool Outward { get; init; }

    public bool BySpeed { get; init; }

    public Vector4 Distances { get; init; }

    public float Interval { get; init; }

    public float Duration { get; init; }

    public bool ToPosition { get; init; }

    public uint Seed { get; init; }

    public FxValue A { get; init; } = FxValue.Zero;
    public FxValue B { get; init; } = FxValue.Zero;
    public FxValue C { get; init; } = FxValue.Zero;

    public float Scale { get; init; } = 1f;

    public bool Modulate { get; init; } = true;

    public int Sides { get; init; } = 63;

    public Vector2 Multipliers { get; init; } = Vector2.One;

    public Matrix4x4 Frame { get; init; } = Matrix4x4.Identity;
}
