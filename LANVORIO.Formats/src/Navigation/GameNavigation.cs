using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Vector3 = System.Numerics.Vector3;
using LANVORIO.Core.Navigation;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats.Navigation;

/// <summary>One tile the game itself carved, decoded from a packed navmesh resource.</summary>
public sealed record NavBlockTile(NavTileKey Key, int DataIndex, NavTile Tile, bool HasVariants);

/// <summary>One navigation node of one base sector: the pieces of a block that live in it.</summary>
public sealed record NavBlockPart(
    string SectorPath,
    string ResourcePath,
    int NodeIndex,
    Vector3 Centre,
    float HalfHeight,
    ImmutableArray<NavBlockTile> Tiles);

/// <summary>A meshblock as the game built it: the tiles of every part that overlaps it.</summary>
public sealed record NavBlock(NavAgent Agent, int X, int Y, ImmutableArray<NavBlockPart> Parts)
{
    public IEnumerable<NavBlockTile> Tiles => Parts.SelectMany(p => p.Tiles);
    public bool IsEmpty => Parts.IsEmpty;
}

/// <summary>
/// Reads the navmesh the game ships: packed navmesh resources carved per base sector.
///
/// Base worlds carry no authored .navigation containers. Without this the only navmesh
/// available is a third-party overlay, which is not free to share.
/// The data is in the game's packages, so we read it the way the game does: a sector that owns a
/// navigation node carries an embedded .navmesh resource beside it, named after the meshblock and
/// agent the node covers.
///
/// Tile bounds are world coordinates (sector-local AABBs translated by the carving node's
/// position).
/// </summary>
public static class GameNavigation
{
    public const string SectorFolder = "base\\worlds\\03_night_city\\_compiled\\default\\";
    public const string ResourceFolder = "base\\worlds\\03_night_city\\sectors\\_generated\\navigation\\resources\\";

    /// <summary>Base sectors are 256 world units; tiles overhang blocks, so a block spans parts.</summary>
    public const float SectorSize = 256f;

    /// <summary>The z slots tried for a block, -2..3.</summary>
    private const int LowestSector = -2, HighestSector = 3;

    /// <summary>Game path of the navmesh resource for one meshblock and agent.</summary>
    public static string ResourcePath(NavAgent agent, int blockX, int blockY) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{ResourceFolder}navigation_{blockX}_{blockY}_{(int)agent}.navmesh");

    /// <summary>Game path of a mounted base sector.</summary>
    public static string SectorPath(int x, int y, int z) =>
        string.Create(CultureInfo.InvariantCulture, $"{SectorFolder}navigation_{x}_{y}_{z}_3.streamingsector");

    /// <summary>
    /// The sectors that might carve one block. 162-unit meshblocks straddle the 256-unit sectors,
    /// so the sector under the block's centre is tried at each z slot.
    /// </summary>
    public static IEnumerable<string> SectorCandidates(int blockX, int blockY)
    {
        // The block's centre in world units is blockX * 162 + 81; for block 3 that is 567, and 567
        // / 256 floors to sector 2.
        var x = System.Math.Floor((blockX * NavTile.BlockSize + 81f) / SectorSize);
        var y = System.Math.Floor((blockY * NavTile.BlockSize + 81f) / SectorSize);
        // Every z slot from -2 to 3 is tried, because the block's height does not say which one
        // carves it.
        for (var z = LowestSector; z <= HighestSector; z++)
            yield return SectorPath((int)x, (int)y, z);
    }

    /// <summary>Reads a meshblock's parts and their tiles from the game's packages.</summary>
    public static NavBlock Read(GameArchiveIndex index, NavAgent agent, int blockX, int blockY)
    {
        var resourcePath = ResourcePath(agent, blockX, blockY);
        var parts = ImmutableArray.CreateBuilder<NavBlockPart>();
        var slots = new Dictionary<(int x, int y), int>();

        foreach (var sectorPath in SectorCandidates(blockX, blockY))
        {
            // Sectors missing from the packages are skipped, so a block with no sectors reads as
            // an empty block, not as an error.
            if (!index.Contains(sectorPath)) continue;
            using var file = index.ReadFile(sectorPath);
            if (file is null) continue;

            if (Part(file, sectorPath, resourcePath, agent, slots) is { } part)
                parts.Add(part);
        }

        return new NavBlock(agent, blockX, blockY, parts.ToImmutable());
    }

    /// <summary>
    /// One sector's share of a block. The carving node is the node whose navigation tile resource
    /// names this meshblock and agent; its own position places the tiles in world space.
    /// </summary>
    private static NavBlockPart? Part(
        CR2WFile file, string sectorPath, string resourcePath, NavAgent agent, Dictionary<(int, int), int> slots)
    {
        // A file whose root is not a streaming sector, or that has no resource for this block and
        // agent, contributes no part.
        if (file.RootChunk is not worldStreamingSector sector) return null;

        var resource = Find(file, resourcePath);
        if (resource is null) return null;

        // When no node names the resource, the index is -1, which casts to 65535 as a ushort in
        // the lookup below.
        var node = NodeOf(sector, resourcePath);
        var centre = Vector3.Zero;
        // When no node data entry matches the carving node, the part keeps a zero centre.
        if (sector.NodeData.Buffer.Data is worldNodeDataBuffer nodeData &&
            nodeData.FirstOrDefault(s => (ushort)s.NodeIndex == node) is { } placed)
            centre = new Vector3(placed.Position.X, placed.Position.Y, placed.Position.Z);

        var tiles = ImmutableArray.CreateBuilder<NavBlockTile>(resource.TilesData.Count);
        for (var i = 0; i < resource.TilesData.Count; i++)
        {
            var entry = resource.TilesData[i];
            // The unsigned index is cast to int and compared unsigned below, so an out-of-range
            // value fails the bound check rather than indexing.
            var buffer = (int)(uint)entry.BufferIndex;
            // Entries that point past the buffer list are dropped, but the index i of each kept
            // entry is still its position in TilesData.
            if ((uint)buffer >= (uint)resource.TileBuffers.Count) continue;

            var bytes = resource.TileBuffers[buffer].Buffer.GetBytes();
            // Buffers that are not tiles are skipped rather than failing the whole part.
            if (!NavTile.IsTile(bytes)) continue;
            var tile = NavTile.Read(bytes);

            // Slots are shared across every part of the block, so a tile coordinate carved by two
            // sectors gets slots 0, 1 and so on in the order sectors are read, keeping tile keys
            // distinct.
            var key = (tile.X, tile.Y);
            // A coordinate not seen yet starts at slot 0.
            var tileIndex = slots.GetValueOrDefault(key);
            slots[key] = tileIndex + 1;

            tiles.Add(new NavBlockTile(new NavTileKey(agent, tile.X, tile.Y, tileIndex), i, tile,
                entry.AllVariantIDs.Count > 0 || entry.ActiveVariantIDs.Count > 0));
        }

        // The resource's bounding box top, in Z, is stored as the half height.
        return new NavBlockPart(sectorPath, resourcePath, node, centre, resource.LocalBoundingBox.Max.Z, tiles.ToImmutable());
    }

    /// <summary>The embedded navigation tile resource a game navmesh path names, if present.</summary>
    public static worldNavigationTileResource? Find(CR2WFile file, string resourcePath)
    {
        // The first embedded resource with a matching name wins; names are compared ignoring case.
        foreach (var embedded in file.EmbeddedFiles)
            if (embedded.Content is worldNavigationTileResource found &&
                string.Equals((string)embedded.FileName, resourcePath, System.StringComparison.OrdinalIgnoreCase))
                return found;
        return null;
    }

    /// <summary>The node whose navigation tile resource names this path, by node index.</summary>
    private static int NodeOf(worldStreamingSector sector, string resourcePath)
    {
        for (var i = 0; i < sector.Nodes.Count; i++)
            if (sector.Nodes[i].Chunk is worldNavigationNode node &&
                string.Equals(node.NavigationTileResource.DepotPath.GetResolvedText(), resourcePath,
                    System.StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }
}
