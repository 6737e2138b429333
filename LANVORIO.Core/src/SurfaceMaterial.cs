/*
 * Immutable record for one surface's material: a key and kind, ulong asset references, and numeric
 * adjustments whose defaults (scales of 1, biases and emissive values of 0, tint and colour scale
 * of all ones) come from initializers. Callers override them with object initializers or
 * with-expressions.
 */
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>
/// PBR material parameters for a surface, including asset references and
/// per-surface adjustments.
/// </summary>
public sealed record SurfaceMaterial(
    string Key,
    SurfaceKind Kind)
{
    public ulong BaseColor { get; init; }
    public ulong Normal { get; init; }
    public ulong Roughness { get; init; }
    public ulong Metalness { get; init; }
    public ulong Emissive { get; init; }
    public Vector4 BaseColorScale { get; init; } = Vector4.One;
    public Vector4 UvTransform { get; init; } = new(1f, 1f, 0f, 0f);
    public float RoughnessScale { get; init; } = 1f;
    public float RoughnessBias { get; init; } = 0f;
    public float MetalnessScale { get; init; } = 1f;
    public float MetalnessBias { get; init; } = 0f;
    public float NormalStrength { get; init; } = 1f;
    public float AlphaThreshold { get; init; } = 0f;
    public Vector3 EmissiveColor { get; init; } = Vector3.Zero;
    public float EmissiveIntensity { get; init; } = 0f;
    public float Opacity { get; init; } = 1f;
    public Vector3 Tint { get; init; } = Vector3.One;
    public ulong Mask { get; init; } = 0;
    /// <summary>
    /// Starting from Empty rather than default keeps the array usable, since a default
    /// ImmutableArray has no backing array and enumerating it or reading Length throws.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<MaterialLayer> Layers { get; init; } =
        System.Collections.Immutable.ImmutableArray<MaterialLayer>.Empty;

    public ulong GlobalNormal { get; init; } = 0;
    public Vector4 GlobalNormalTransform { get; init; } = new(1f, 1f, 0f, 0f);
    public Vector4 Screen { get; init; }
    public Vector4 GeneratedUv { get; init; }
    public float DetailSize { get; init; }
    public Vector3 DetailBase { get; init; }
    public LightGradient? Gradient { get; init; }
    public bool Backdrop { get; init; }
    public ulong Clouds { get; init; } = 0;

    /// <summary>
    /// Derived from Kind alone, so an Opacity below 1 or a nonzero AlphaThreshold does not make a
    /// material transparent, while Glass counts as transparent even at Opacity 1.
    /// </summary>
    public bool Transparent =>
        Kind is SurfaceKind.Glass
            or SurfaceKind.Hologram
            or SurfaceKind.Water;
}
