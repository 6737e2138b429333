/*
 * A record holding a custom decal's stored description (picture size, placed width, glow settings
 * and import warnings), written to JSON without the JsonIgnore members. Those members are computed
 * from Id and Version on every read: material and texture paths, their hashes from
 * CustomMeshInfo.Fnv1a64, and the scale a placed decal gets from its picture's aspect. Validated
 * checks the ranges and returns a copy with a trimmed name.
 */
using System.Collections.Immutable;
using System.IO;
using System.Numerics;
using System.Text.Json.Serialization;

namespace LANVORIO.Core;

/// <summary>
/// Everything a decal is, and the shape its stored description has.
/// </summary>
public sealed record CustomDecalInfo(string Id, string Name)
{
    /// <summary>An image bigger than this in either direction is rejected.</summary>
    public const int MaxImageSide = 4096;

    public const int MaxTextureSide = 2048;

    /// <summary>
    /// Validated rejects any Size outside this inclusive range.
    /// </summary>
    public const float MinSize = 0.02f;
    public const float MaxSize = 200f;

    /// <summary>Roughly a third of a metre: the depth a placed decal projects through.</summary>
    public const float DefaultDepth = 0.3f;

    /// <summary>
    /// Inclusive bounds that Validated enforces on EmissiveEV.
    /// </summary>
    public const float MinEmissiveEV = -4f;
    public const float MaxEmissiveEV = 12f;

    /// <summary>
    /// Part of the preview texture's path, so changing it changes PreviewTextureHash.
    /// </summary>
    public int Version { get; init; } = 1;
    public string File { get; init; } = "image.png";

    /// <summary>What was imported before conversion.</summary>
    public string SourceFile { get; init; } = "";
    public DateTimeOffset Created { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset Modified { get; init; } = DateTimeOffset.UtcNow;
    public int Width { get; init; }
    public int Height { get; init; }

    public bool HasAlpha { get; init; }

    /// <summary>Its width, in metres.</summary>
    public float Size { get; init; } = 1f;

    /// <summary>Whether the picture carries the decal's own light.</summary>
    public bool Emissive { get; init; }

    /// <summary>Where an emissive decal's exposure sits, in stops.</summary>
    public float EmissiveEV { get; init; } = 2f;

    public string? Credits { get; init; } = "";
    /// <summary>
    /// This array can still arrive in its default state, for example through an initializer;
    /// Validated turns that into Empty.
    /// </summary>
    public ImmutableArray<string> Warnings { get; init; } = ImmutableArray<string>.Empty;

    [JsonIgnore]
    public string MaterialPath => CustomDecalPaths.Material(Id);

    [JsonIgnore]
    public string TexturePath => CustomDecalPaths.Texture(Id);

    [JsonIgnore]
    public ulong Hash => CustomMeshInfo.Fnv1a64(MaterialPath);

    [JsonIgnore]
    public ulong TextureHash => CustomMeshInfo.Fnv1a64(TexturePath);

    [JsonIgnore]
    public ulong PreviewTextureHash => CustomMeshInfo.Fnv1a64(CustomDecalPaths.PreviewTexture(Id, Version));

    /// <summary>
    /// Height over width: 1024 × 512 gives 0.5, and a zero or negative side gives 1.
    /// </summary>
    [JsonIgnore]
    public float Proportions => Width <= 0 || Height <= 0 ? 1f : (float)Height / Width;

    /// <summary>
    /// Size 2 with a 1024 × 512 picture gives (2, 1, 0.3).
    /// </summary>
    [JsonIgnore]
    public Vector3 PlacedScale => new(Size, Size * Proportions, DefaultDepth);

    [JsonIgnore]
    public string SizeText => $"{Width} × {Height}";

    public CustomDecalInfo Validated()
    {
        // The checks run in order, and the first failure throws.
        if (!CustomMeshPaths.IsValidId(Id)) throw new InvalidDataException("A custom decal needs a valid id.");
        if (string.IsNullOrWhiteSpace(Name)) throw new InvalidDataException("A decal needs a name.");
        if (Width <= 0 || Height <= 0 || Width > MaxImageSide || Height > MaxImageSide)
            throw new InvalidDataException($"A decal's picture is 1 to {MaxImageSide} pixels a side.");
        if (!float.IsFinite(Size) || Size is < MinSize or > MaxSize)
            throw new InvalidDataException($"A decal is {MinSize} to {MaxSize} m wide.");
        if (!float.IsFinite(EmissiveEV) || EmissiveEV is < MinEmissiveEV or > MaxEmissiveEV)
            throw new InvalidDataException($"A glowing decal's exposure is {MinEmissiveEV} to {MaxEmissiveEV} EV.");

        // Name is trimmed only after the blank check, so the result's name is never empty.
        return this with { Name = Name.Trim(), Warnings = Warnings.IsDefault ? ImmutableArray<string>.Empty : Warnings };
    }
}
