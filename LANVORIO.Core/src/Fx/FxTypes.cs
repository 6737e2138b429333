/*
 * Declares the enums that choose how an effect is drawn and shaded and which module each step
 * applies, along with the particle record that the simulation rewrites in place. Several members
 * are aliases that share a value with their twin, so they compare equal and a switch sees only the
 * number.
 */
using System.Numerics;

namespace LANVORIO.Core.Fx;

public enum FxDrawer
{
    Billboard = 0,
    MotionBlur = 1,
    Mesh = 2,
    Screen = 3,
    EmitterOrientation = 4,
    SphereAligned = 5,
    Trail = 6,
    FacingTrail = 7,
    Beam = 8,
    FacingBeam = 9,
    Generic = Billboard,
    Common = MotionBlur,
    Plane = EmitterOrientation,
}

public enum FxMeshOrientation
{
    Normal = 0,
    MovementDirection = 1,
    NoRotation = 2,
    CameraFacing = Normal,
    Emitter = NoRotation,
    Velocity = MovementDirection,
}

/// <summary>
/// The numbers matter: the emitter treats kinds below 15 as spawn initializers and kinds 15 and up
/// as per-step modificators, so a new kind's number decides when it runs.
/// </summary>
public enum FxModuleKind
{
    // The names other parts use stand beside their twins, placed so that ToString still gives the Core name.
    Lifetime = LifeTime,
    LifeTime = 0,
    Position = 1,
    SpawnBox = 2,
    Box = SpawnBox,
    SpawnSphere = 3,
    Sphere = SpawnSphere,
    Circle = SpawnCircle,
    SpawnCircle = 4,
    Velocity = 5,
    VelocitySpread = 6,
    VelocityInherit = 7,
    Size = 8,
    Rotation = 9,
    RotationRate = 10,
    Rotation3D = 11,
    RotationRate3D = 12,
    Alpha = 13,
    Color = 14,
    Acceleration = 15,
    Drag = 16,
    VelocityOverLife = 17,
    SizeOverLife = 18,
    AlphaOverLife = 19,
    ColorOverLife = 20,
    RotationOverLife = 21,
    RotationRateOverLife = 22,
    Rotation3DOverLife = 23,
    RotationRate3DOverLife = 24,
    TextureAnimation = 25,
    AlphaByDistance = 26,
    SizeByDistance = 27,
    AlphaOverEffect = 28,
    VelocityTurbulize = 29,
    Turbulize = VelocityTurbulize,
    Noise = 30,
    Orbit = 31,
    Collision = 32,
}

public enum FxShader
{
    Blackbody = 0,
    Generic = 1,
    Mesh = 2,
    Unsupported = 3,
    Particle = Generic,
}

/// <summary>
/// Base fields hold spawn values, and BaseVelocity also takes accumulated forces. Their unprefixed
/// twins are rebuilt from them every step, while Spin, Spin3D and the Turbulence fields carry state
/// from one step to the next.
/// </summary>
public struct FxParticle
{
    public Vector3 Position;
    public Vector3 BaseVelocity;
    public Vector3 Velocity;
    public float Age;
    public float Life;
    public Vector3 BaseSize;
    public Vector3 Size;
    public float BaseRotation;
    public float Rotation;
    public float BaseRotationRate;
    public float RotationRate;
    public float Spin;
    public Vector3 BaseRotation3D;
    public Vector3 Rotation3D;
    public Vector3 RotationRate3D;
    public Vector3 Spin3D;
    public Vector3 BaseColor;
    public Vector3 Color;
    public float BaseAlpha;
    public float Alpha;
    public float InitialFrame;
    public float Frame;
    public uint Seed;
    public Vector3 Turbulence;
    public float TurbulenceLeft;
    public int Mesh;
    public Vector3 Offset;
}
