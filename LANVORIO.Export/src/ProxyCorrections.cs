/*
 * Works out how far the nodes-under-proxy counters of proxy mesh nodes must drop when nodes they
 * stand in for are deleted. ComputeAsync takes the project's deleted non-collision edits and reads
 * each affected sector to find the link hash each deleted node carries. It then scans that sector
 * and up to three existing coarser levels for proxies whose prefab reference hash matches a link.
 * It fills in their sector details and drops duplicates, and Plan turns the matches into negative
 * corrections.
 */
using LANVORIO.Core;
using LANVORIO.Formats;
using WolvenKit.Common.FNV1A;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Types;
using System.Collections.Immutable;
using System.Text.RegularExpressions;

namespace LANVORIO.Export;

/// <summary>
/// A proxy node found in a streaming sector, with the number of nodes it states to stand in for.
/// </summary>
public sealed record ProxyNode(string SectorPath, ulong SectorHash, int ExpectedNodes, int NodeIndex, string NodeType,
    ulong NodeRef, int UnderProxy);

/// <summary>
/// A planned change to one proxy's counter: Diff is the negative amount to add, from -1 down to
/// minus the proxy's current counter.
/// </summary>
public sealed record ProxyCorrection(string SectorPath, ulong SectorHash, int ExpectedNodes, int NodeIndex, string NodeType,
    ulong NodeRef, int Diff);

/// <summary>
/// Computes corrections for the counters of proxy nodes whose content was just deleted.
/// </summary>
public static class ProxyCorrections
{
    /// <summary>
    /// Deleted counts are summed per link hash, so deletions under one proxy add up even across
    /// sectors. Deletions with link 0 or a count below one are ignored.
    /// </summary>
    public static ImmutableArray<ProxyCorrection> Plan(IEnumerable<DeletedNode> deleted, IEnumerable<ProxyNode> proxies)
    {
        var deletedUnderProxy = new Dictionary<ulong, int>();
        foreach (var group in deleted)
            if (group.LinkRef != 0 && group.Count > 0)
                deletedUnderProxy[group.LinkRef] =
                    deletedUnderProxy.GetValueOrDefault(group.LinkRef) + group.Count;

        var corrections = ImmutableArray.CreateBuilder<ProxyCorrection>();
        // Proxies with a counter of zero or less, or whose reference matches no deletion, get no
        // correction. Example: 5 deleted nodes under a proxy counting 3 give Diff -3.
        foreach (var proxy in proxies)
            if (proxy.UnderProxy > 0 && deletedUnderProxy.TryGetValue(proxy.NodeRef, out var missing))
            {
                // Never below zero.
                var newCount = Math.Min(missing, proxy.UnderProxy);
                corrections.Add(new ProxyCorrection(proxy.SectorPath, proxy.SectorHash,
                    proxy.ExpectedNodes, proxy.NodeIndex, proxy.NodeType, proxy.NodeRef, -newCount));
            }
        return corrections.ToImmutable();
    }

    /// <summary>
    /// Throws InvalidDataException when a sector holding deletions cannot be read. Cancellation is
    /// checked once per candidate sector.
    /// </summary>
    public static async Task<ImmutableArray<ProxyCorrection>> ComputeAsync(ProjectData project, GameArchiveIndex index,
        CancellationToken cancellation)
    {
        // Deleted edits outside collision, grouped by sector.
        var deleted = new List<DeletedNode>();
        var bySector = project.Changes.Modified.Values
            .Where(e => e.Deleted && e.Source.NodeType != "worldCollisionNode")
            .GroupBy(e => e.Source.Sector.Hash).ToList();
        foreach (var group in bySector)
        {
            // Each data entry maps its node index, cast to ushort, to UkHash1; TryAdd keeps the
            // first entry for a repeated index. Edits are grouped by node index into one
            // DeletedNode with the edit count. A node without a data entry gets link 0.
            var nodes = index.ReadStreamingSector(group.Key, sector =>
            {
                var data = (worldNodeDataBuffer)sector.NodeData.Buffer.Data;
                // The node's own record links it to its proxy.
                var linkByNode = new Dictionary<int, ulong>();
                for (var i = 0; i < data.Count; i++)
                    linkByNode.TryAdd((ushort)data[i].NodeIndex, data[i].UkHash1);
                return group.GroupBy(e => e.Source.NodeIndex).Select(g => new DeletedNode(
                    linkByNode.GetValueOrDefault(g.Key), g.Count())).ToList();
            }) ?? throw new InvalidDataException("Cannot read the sector " + group.First().Source.Sector.Path +
                                                 " to update its proxies.");
            deleted.AddRange(nodes);
        }

        // With no nonzero link, no candidate sector is read at all.
        var wanted = deleted.Where(d => d.LinkRef != 0).Select(d => d.LinkRef).ToHashSet();
        if (wanted.Count == 0)
            return ImmutableArray<ProxyCorrection>.Empty;

        // The proxies are searched in the node's own sector and in every existing coarser level above it.
        var proxies = new List<ProxyNode>();
        foreach (var group in bySector)
        {
            var sectorPath = group.First().Source.Sector.Path;
            foreach (var candidate in CandidateSectors(sectorPath, index))
            {
                cancellation.ThrowIfCancellationRequested();
                // The full load below runs only where this scan found a matching proxy, and
                // supplies the node count stored as ExpectedNodes.
                var found = index.ReadStreamingSector(candidate.Hash, sector => ProxiesIn(sector, wanted))
                    ?? new List<ProxyNode>();
                if (found.Count == 0)
                    continue;
                var loaded = await index.LoadSectorAsync(candidate.Hash, cancellation, 268435456L);
                var expected = loaded.NodeCount;
                proxies.AddRange(found.Select(p => p with
                {
                    SectorPath = candidate.Path,
                    SectorHash = candidate.Hash,
                    ExpectedNodes = expected,
                }));
            }
        }
        // Neighbouring sectors share coarser parents, so one proxy can be found from several
        // groups. Keeping one per sector hash and data index stops it getting two corrections.
        return Plan(deleted, proxies.DistinctBy(p => (p.SectorHash, p.NodeIndex))).ToImmutableArray();
    }

    private static readonly Regex SectorName =
        new(@"^(?<prefix>.*exterior_)(?<x>-?\d+)_(?<y>-?\d+)_(?<z>-?\d+)_(?<l>\d+)(?<suffix>.*)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Each level up halves x and y (floored) and raises the level by one. Only sectors present in the index
    // are returned, the own sector first.
    private const int MaxLevelsUp = 3;

    /// <summary>
    /// Only paths of the form exterior_x_y_z_level yield candidates; for any other path no proxy is
    /// searched. Example: exterior_-3_5_0_1 tries itself, then -2_2_0_2, -1_1_0_3 and -1_0_0_4. z
    /// and the suffix are kept, and each path is looked up by its FNV-1a 64 hash.
    /// </summary>
    private static IEnumerable<(string Path, ulong Hash)> CandidateSectors(string sectorPath, GameArchiveIndex index)
    {
        var match = SectorName.Match(sectorPath);
        if (!match.Success) yield break;
        var x = int.Parse(match.Groups["x"].Value);
        var y = int.Parse(match.Groups["y"].Value);
        var level = int.Parse(match.Groups["l"].Value);
        for (var up = 0; up <= MaxLevelsUp; up++)
        {
            var divisor = 1 << up;
            // Flooring through double sends negative coordinates down: -3 over 2 gives -2, where
            // integer division would give -1.
            var path = $"{match.Groups["prefix"].Value}{(int)Math.Floor((double)x / divisor)}_{(int)Math.Floor((double)y / divisor)}" +
                       $"_{match.Groups["z"].Value}_{level + up}{match.Groups["suffix"].Value}";
            var hash = FNV1A64HashAlgorithm.HashString(path);
            if (index.Find(hash) != null)
                yield return (path, hash);
        }
    }

    /// <summary>
    /// Keeps data entries with a nonzero wanted QuestPrefabRefHash whose chunk type name ends in
    /// ProxyMeshNode and exposes NbNodesUnderProxy, read by reflection. The stored NodeIndex is the
    /// data entry index i.
    /// </summary>
    private static List<ProxyNode> ProxiesIn(worldStreamingSector sector, HashSet<ulong> wanted)
    {
        var data = (worldNodeDataBuffer)sector.NodeData.Buffer.Data;
        var result = new List<ProxyNode>();
        for (var i = 0; i < data.Count; i++)
        {
            var prefabHash = (ulong)data[i].QuestPrefabRefHash;
            if (prefabHash == 0 || !wanted.Contains(prefabHash)) continue;
            var chunk = sector.Nodes[(ushort)data[i].NodeIndex].Chunk;
            if (chunk == null || !chunk.GetType().Name.EndsWith("ProxyMeshNode", StringComparison.Ordinal)) continue;
            var under = chunk.GetType().GetProperty("NbNodesUnderProxy")?.GetValue(chunk);
            if (under == null) continue;
            // The sector fields are filled in by the caller.
            result.Add(new ProxyNode(string.Empty, 0, 0, i, chunk.GetType().Name, prefabHash,
                under switch { CUInt32 value => (int)(uint)value, _ => Convert.ToInt32(under) }));
        }
        return result;
    }
}
