using System.Collections.Immutable;
using LANVORIO.Core;
using WolvenKit.RED4.Types;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Formats;

/// <summary>Reads the streaming world and its blocks into the <see cref="StreamingCatalog"/>'s snapshots.</summary>
public static class StreamingCatalogReader
{
    /// <summary>The world and the blocks it lists, each resolved against the archives.</summary>
    public static StreamingWorldSnapshot ConvertWorld(
        worldStreamingWorld world, ResourceIdentity identity, ResourceProvenance provenance,
        Func<ulong, string?, ResourceProvenance> resolve)
    {
        var blocks = world.Blocks
            .Select(b => resolve(b.DepotPath.GetRedHash(), b.DepotPath.GetResolvedText()))
            .ToImmutableArray();
        // The world carries no version or extent the catalog uses; each descriptor carries its own bounds.
        return new StreamingWorldSnapshot(identity, provenance, 0, default, blocks);
    }

    /// <summary>The block's sector descriptors, each with its sector resolved, its bounds, level, category and
    /// the variants that switch its node ranges. A descriptor without a sector is left out with a diagnostic.</summary>
    public static StreamingBlockSnapshot ConvertBlock(
        worldStreamingBlock block, ResourceIdentity identity, ResourceProvenance reference,
        Func<ulong, string?, ResourceProvenance> resolve, CancellationToken cancellation)
    {
        var index = new StreamingBlockIndex(-1, Group(reference.Path));
        var descriptors = ImmutableArray.CreateBuilder<StreamingDescriptor>(block.Descriptors.Count);
        var diagnostics = ImmutableArray.CreateBuilder<string>();
        for (int i = 0; i < block.Descriptors.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            var descriptor = block.Descriptors[i];
            ulong hash = descriptor.Data.DepotPath.GetRedHash();
            if (hash == 0)
            {
                diagnostics.Add($"Descriptor {i} names no sector.");
                continue;
            }
            var sector = resolve(hash, descriptor.Data.DepotPath.GetResolvedText());
            var box = descriptor.StreamingBox;
            var bounds = new Bounds3(
                new Vector3(box.Min.X, box.Min.Y, box.Min.Z),
                new Vector3(box.Max.X, box.Max.Y, box.Max.Z));
            if (!SpatialBounds.IsValid(bounds))
                diagnostics.Add($"Descriptor {i} ({sector.Path}) has invalid bounds.");
            var variants = descriptor.Variants
                .Select(v => new StreamingVariant(v.Name.ToString() ?? "", v.RangeIndex, v.EnabledByDefault,
                    v.Id, v.ParentId, (ulong)v.NodeRef))
                .ToImmutableArray();
            descriptors.Add(new StreamingDescriptor(identity.Hash, i, sector, bounds, (byte)descriptor.Level,
                Category(descriptor.Category.ToString()), index, (ulong)descriptor.QuestPrefabNodeRef,
                descriptor.NumNodeRanges, variants));
        }
        return new StreamingBlockSnapshot(identity, reference, index, descriptors.ToImmutable(), diagnostics.ToImmutable());
    }

    /// <summary>Blocks of the expansion live under ep1\; everything else is the base game.</summary>
    private static string Group(string path) =>
        path.Replace('/', '\\').StartsWith("ep1\\", StringComparison.OrdinalIgnoreCase) ? "EP1" : "Base";

    /// <summary>The category enum's name without its prefix ("Exterior", "Interior", "Quest", …).</summary>
    private static string Category(string name)
    {
        int cut = name.LastIndexOf('_');
        return cut >= 0 ? name[(cut + 1)..] : name;
    }
}
