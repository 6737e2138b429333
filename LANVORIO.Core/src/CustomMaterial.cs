/*
 * Describes one material of a custom mesh as an immutable record. It holds a kind, optional
 * game-material and multilayer references, and scalar shading values, each paired with an optional
 * texture path. For instance materials it also holds a base material and parameters. TextureFiles
 * collects every non-null texture path and adds parameter files only when the material is an
 * instance.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>One custom material entry of a custom mesh.</summary>
public sealed record CustomMaterial(string Name)
{
    public string Name { get; init; } = Name;
    /// <summary>What this material is; see <see cref="CustomMaterialKind"/>.</summary>
    public CustomMaterialKind Kind { get; init; }

    public string? GameMaterial { get; init; }
    public string? MultilayerSetup { get; init; }
    public string? MultilayerMask { get; init; }

    public Vector4 BaseColor { get; init; } = Vector4.One;
    public string? BaseColorTexture { get; init; }
    public float Roughness { get; init; } = 0.6f;
    public string? RoughnessTexture { get; init; }
    public int RoughnessChannel { get; init; }
    public bool InvertRoughness { get; init; }
    public float Metalness { get; init; }
    public string? MetalnessTexture { get; init; }
    public int MetalnessChannel { get; init; }
    public string? NormalTexture { get; init; }
    public float NormalStrength { get; init; } = 1f;
    public bool FlipNormalGreen { get; init; }
    public Vector3 EmissiveColor { get; init; } = Vector3.Zero;
    public float EmissiveEV { get; init; }
    public string? EmissiveTexture { get; init; }
    public bool AlphaCutout { get; init; }
    public float AlphaThreshold { get; init; } = 0.5f;
    public bool DoubleSided { get; init; }
    public float GlassOpacity { get; init; } = 0.25f;

    public string? BaseMaterial { get; init; }
    /// <summary>
    /// Starts empty, but an init or with expression can still assign a default (uninitialized)
    /// array. Enumerating such an array throws, so TextureFiles checks IsDefault first. Parameter
    /// files are collected only when Kind is Instance.
    /// </summary>
    public ImmutableArray<MaterialParameter> Parameters { get; init; } = ImmutableArray<MaterialParameter>.Empty;

    /// <summary>Model-local source textures this material needs imported into the cache.</summary>
    public IEnumerable<string> TextureFiles() =>
        new[] { BaseColorTexture, RoughnessTexture, MetalnessTexture, NormalTexture, EmissiveTexture }
            .OfType<string>()
            .Concat(Kind != CustomMaterialKind.Instance || Parameters.IsDefault ? [] : Parameters.Select(p => p.File).OfType<string>());
}
