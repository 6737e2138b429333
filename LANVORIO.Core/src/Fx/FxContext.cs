using System.Numerics;

namespace LANVORIO.Core.Fx;

/// What the FX system needs from the host per emitter per frame.
public struct FxContext
{
    /// Emitter local -> world.
    public Matrix4x4 ToWorld;

    public Vector3 Camera;

    /// <summary>
    /// Multipliers applied on top of the effect's own curves; At sets all four to one so a plain
    /// call changes nothing.
    /// </summary>
    public float Emission;

    public float Alpha;

    public float Size;

    public float Velocity;

    /// <summary>
    /// When false, the host is asking the emitter to stop spawning new particles.
    /// </summary>
    public bool Emit;

    /// Unit multipliers with emission enabled.
    public static FxContext At(Matrix4x4 toWorld, Vector3 camera) => new()
    {
        ToWorld = toWorld,
        Camera = camera,
        Emission = 1f,
        Alpha = 1f,
        Size = 1f,
        Velocity = 1f,
        Emit = true,
    };
}
