using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>
/// One texture layer on a surface. <see cref="RoughLevels"/> and <see cref="MetalLevels"/>
/// are the per-layer remap ranges.
/// </summary>
public sealed record MaterialLayer(
    ulong Color, ulong Normal, ulong Roughness, ulong Metalness,
    Vector3 ColorScale, float Tile, Vector2 Offset, float Opacity,
    float NormalStrength, Vector4 RoughLevels, Vector4 MetalLevels);

/// <summary>
/// A mesh's UVs and vertex counts, plus its materials per appearance.
/// </summary>
public sealed record MeshSurface(ulong Mesh, Vector2[][] Uvs, int[] VertexCounts,
    IReadOnlyDictionary<string, SurfaceMaterial[]> Appearances)
{
    /// <summary>The materials one appearance maps to (or the default one, or the first).</summary>
    public SurfaceMaterial[] For(string appearance) =>
        Appearances.TryGetValue(appearance ?? "default", out var mats) ? mats
        : Appearances.TryGetValue("default", out var def) ? def
        : Appearances.Values.FirstOrDefault();
}

/// <summary>
/// Everything the decal shader needs to know about the thing being drawn on: the diffuse,
/// the mask that shapes it, and the gradient.
/// </summary>
public sealed record DecalMaterial(string Key)
{
    /// <summary>The diffuse texture.</summary>
    public ulong Diffuse { get; init; }

    /// <summary>The mask texture.</summary>
    public ulong Mask { get; init; }

    /// <summary>The gradient texture.</summary>
    public ulong Gradient { get; init; }

    /// <summary>The colour the decal is drawn in.</summary>
    public Vector3 Color { get; init; } = Vector3.One;

    /// <summary>Opacity.</summary>
    public float Alpha { get; init; } = 1f;

    /// <summary>Whether the diffuse is used as a mask.</summary>
    public bool DiffuseAsMask { get; init; }

    /// <summary>
    /// Where the diffuse sits on its own atlas, in UV space, <c>(scaleU, scaleV, offsetU,
    /// offsetV)</c>.
    /// </summary>
    public Vector4 UvRect { get; init; } = new(1, 1, 0, 0);

    /// <summary>
    /// How the <i>diffuse</i> texture's UVs are repeated.
    /// </summary>
    public float Tiling { get; init; }

    /// <summary>One ground cell, in world units.</summary>
    public const float GroundCell = 128f;

    /// <summary>
    /// The microblend texture.
    /// </summary>
    public ulong Microblend { get; init; }

    /// <summary>
    /// How the <b>UVs</b> are repeated over the microblend.
    /// </summary>
    public float MicroblendTiling { get; init; } = 1f;

    /// <summary>
    /// Contrast of the microblend.
    /// </summary>
    public float MicroblendContrast { get; init; } = 1f;

    /// <summary>
    /// Levels the mask is remapped with.
    /// </summary>
    public Vector2 MaskLevels { get; init; } = new(0f, 1f);

    /// <summary>
    /// Emissive amount.
    /// </summary>
    public float Emissive { get; init; }
}
