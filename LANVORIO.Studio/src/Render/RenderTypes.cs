using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.Fx;

namespace LANVORIO.Render;

/// <summary>An overlay line, in view space.</summary>
public readonly record struct DebugLine(Vector3 A, Vector3 B, Vector4 Color);

/// <summary>An overlay fill triangle, in view space.</summary>
public readonly record struct DebugTriangle(Vector3 A, Vector3 B, Vector3 C, Vector4 Color);

/// <summary>
/// One drawn instance of a world mesh. <paramref name="MeshHash"/> keys the mesh handed to the
/// renderer (0 for a placeholder box); <paramref name="Transform"/> is the model matrix in view
/// space. <paramref name="NearHide"/> hides it closer than that to the camera unless
/// <paramref name="NoNearHide"/>; <paramref name="TypeKey"/> tints it by node type.
/// </summary>
public readonly record struct RenderPlacement(string Id, ulong MeshHash, Matrix4x4 Transform, bool Selected, bool Placeholder,
    float NearHide = 0, string? Appearance = null, ulong TypeKey = 0, float MaxStreamingDistance = 0, bool NoNearHide = false);

/// <summary>Instances drawn as one batch; a new Items array marks the group as changed.</summary>
public sealed record RenderGroup(RenderPlacement[] Items);

/// <summary>The groups of one part of the world (a sector, the rest, the overlay).</summary>
public sealed record RenderGroupSet(RenderGroup[] Groups);

/// <summary>A projected decal: <paramref name="Transform"/> maps the unit box onto the projector, in view space.</summary>
public sealed record RenderDecal(string Id, ulong Material, Matrix4x4 Transform, float Alpha, Vector3 Color,
    bool FlipHorizontal, bool FlipVertical, float HideDistance, int Order, bool Selected, bool Stretch)
{
    /// <summary>Below this cosine between the surface and the projector the decal is not drawn; negative draws both sides.</summary>
    public float NormalThreshold { get; init; } = 1;
    public DecalObjects Objects { get; init; }
    public byte ObjectType { get; init; }
}

public sealed record RenderDecalGroup(RenderDecal[] Items);

/// <summary>The particles of one emitter (or one mesh slot of it), filled in place frame after frame.</summary>
public sealed class ParticleBatch
{
    public FxEmitter Emitter { get; init; } = null!;
    /// <summary>Mesh key for mesh drawers, 0 for sprites.</summary>
    public ulong Mesh { get; init; }
    public ParticleInstance[] Instances { get; set; } = [];
    /// <summary>How many of <see cref="Instances"/> are live.</summary>
    public int Count { get; set; }
    public Vector3 Center { get; set; }
    /// <summary>The emitter's plane axes for sprites that face it rather than the camera.</summary>
    public Vector3 PlaneU { get; set; }
    public Vector3 PlaneV { get; set; }
}

/// <summary>One particle, in view space.</summary>
public struct ParticleInstance
{
    public Vector3 Position;
    public float Rotation;
    public Vector2 Size;
    public float Frame;
    public Vector4 Color;
    public float Pivot;
    public Vector3 Axis;
    public float Stretch;
}

/// <summary>
/// A placement the last world frame drew: the mesh and its fingerprint (the asset's
/// <see cref="MeshAsset.SourceHash"/>), the model relative to the frame's origin and the LOD drawn.
/// </summary>
public readonly record struct DrawnPlacement(string Id, ulong MeshHash, string MeshFingerprint, Matrix4x4 RelativeModel, uint LodMask);

/// <summary>How the scene viewport shades.</summary>
public enum SceneShading { Render, Lit, Material, Tinted, Clay, Type }
