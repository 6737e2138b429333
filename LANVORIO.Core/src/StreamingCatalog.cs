using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LANVORIO.Core;

/// <summary>A single STRM descriptor resolved to game-space bounds.</summary>
public sealed record StreamingDescriptor(
    ulong BlockHash,
    int DescriptorIndex,
    ResourceProvenance Sector,
    Bounds3 GameBounds,
    byte Level,
    string Category,
    StreamingBlockIndex BlockIndex,
    ulong QuestPrefabNodeRef,
    uint NodeRangeCount,
    ImmutableArray<StreamingVariant> Variants)
{
    /// <summary>True when the bounds are finite and Min &lt;= Max on all axes.</summary>
    [JsonIgnore] public bool HasValidBounds => SpatialBounds.IsValid(GameBounds);

    /// <summary>True when the descriptor is gated by a quest/scenery prefab node.</summary>
    [JsonIgnore] public bool IsQuestDependent => QuestPrefabNodeRef != 0;
}

/// <summary>The STRM descriptors of a single streaming block.</summary>
public sealed record StreamingBlockSnapshot(
    ResourceIdentity Resource,
    ResourceProvenance Provenance,
    StreamingBlockIndex Index,
    ImmutableArray<StreamingDescriptor> Descriptors,
    ImmutableArray<string> Diagnostics);

/// <summary>The top-level STRM world snapshot.</summary>
public sealed record StreamingWorldSnapshot(
    ResourceIdentity Resource,
    ResourceProvenance Provenance,
    uint Version,
    Bounds3 GameBounds,
    ImmutableArray<ResourceProvenance> BlockReferences);

/// <summary>
/// The STRM streaming catalog: the top-level world snapshot and one snapshot per
/// streaming block.
/// </summary>
public sealed record StreamingCatalog(
    int SchemaVersion,
    string ArchiveProfile,
    StreamingWorldSnapshot World,
    ImmutableArray<StreamingBlockSnapshot> Blocks,
    ImmutableArray<string> Diagnostics)
{
    /// <summary>
    /// This value is a const, so other assemblies that read it keep the value they were compiled
    /// with until they are rebuilt. Changing it does not reach them at run time.
    /// </summary>
    public const int CurrentSchema = 1;

    /// <summary>All descriptors of all blocks, flattened.</summary>
    [JsonIgnore] public IEnumerable<StreamingDescriptor> Descriptors => Blocks.SelectMany(b => b.Descriptors);
}

/// <summary>Geometric helpers for descriptor bounds.</summary>
public static class SpatialBounds
{
    /// <summary>
    /// The finite checks are needed because infinities would pass the ordering checks on their own.
    /// For example, Min.X = -∞ and Max.X = +∞ satisfies Min.X &lt;= Max.X. NaN already fails every
    /// comparison, so it is rejected either way. Equal Min and Max on an axis still counts as
    /// valid, so a flat or point-sized box passes.
    /// </summary>
    public static bool IsValid(Bounds3 b) =>
        float.IsFinite(b.Min.X) && float.IsFinite(b.Min.Y) && float.IsFinite(b.Min.Z) &&
        float.IsFinite(b.Max.X) && float.IsFinite(b.Max.Y) && float.IsFinite(b.Max.Z) &&
        b.Min.X <= b.Max.X && b.Min.Y <= b.Max.Y && b.Min.Z <= b.Max.Z;
}
