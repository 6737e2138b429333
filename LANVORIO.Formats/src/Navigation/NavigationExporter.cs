/*
 * Writes edited navigation tiles back into the game's sector files. Build reads each block once
 * per agent and block position, finds the part that already holds each tile, and groups the
 * changes by sector and then by resource. Each sector is then read fresh from the index.
 * Covering-only tiles with stored entries are dropped, others get their buffer replaced, new tiles
 * are appended, and the Z bounds are widened. The sector is then written and read back by Verify
 * before it joins the outputs. Replaced, removed and appended counts return with the problem list.
 */
using LANVORIO.Core.Navigation;
using LANVORIO.Formats.CustomMeshes;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats.Navigation;

/// <summary>
/// Builds navigation export from already-read tile data.
/// </summary>
public static class NavigationExporter
{
    public static NavigationExport Build(
        GameArchiveIndex index,
        IReadOnlyDictionary<string, NavTileData> tiles,
        CancellationToken cancellation = default)
    {
        List<string> problems = [];
        // Buffers are keyed by sector path. Each entry holds the parsed key, the holding resource,
        // the stored data index (-1 when the game has no such tile), the parsed tile, its raw
        // bytes and the holding part's centre Z.
        Dictionary<string, List<(NavTileKey Key, string Resource, int Index, NavTile Tile, byte[] Bytes, float Center)>> buffers =
            new(StringComparer.OrdinalIgnoreCase);
        // A block is read from the game once per agent and block coordinate, however many tiles
        // fall inside it.
        Dictionary<(NavAgent Agent, int X, int Y), NavBlock> blocks = [];

        // Tiles go in ordinal path order, so problems and buffer lists fill in the same order on
        // every run.
        foreach ((string path, NavTileData data) in tiles.OrderBy(static t => t.Key, StringComparer.Ordinal))
        {
            cancellation.ThrowIfCancellationRequested();
            NavTileKey key = NavTileKey.Parse(path);
            (int blockX, int blockY) = key.Block;
            if (!blocks.TryGetValue((key.Agent, blockX, blockY), out NavBlock? existing))
            {
                blocks[(key.Agent, blockX, blockY)] = existing = GameNavigation.Read(index, key.Agent, blockX, blockY);
            }

            byte[] bytes = data.Bytes();
            NavTile made = NavTile.Read(bytes);
            NavBlockPart? holding = null;
            int dataIndex = -1;
            // The scan does not stop at a match, so if a key appears in several parts, the last
            // one wins.
            foreach (NavBlockPart part in existing.Parts)
            {
                foreach (NavBlockTile block in part.Tiles)
                {
                    if (block.Key == key)
                    {
                        holding = part;
                        dataIndex = block.DataIndex;
                    }
                }
            }

            if (holding is null)
            {
                // A block with no parts cannot take the tile, so it is recorded as a problem and
                // skipped.
                if (existing.Parts.IsEmpty)
                {
                    problems.Add($"tile {key.X}; {key.Y} ({(key.Agent == NavAgent.Vehicle ? "vehicles" : "people")}): the game has no navigation there to add it to");
                    continue;
                }

                // A new tile with no ground is dropped without a problem being recorded.
                if (made.GroundCount == 0)
                {
                    //It is only covering, and there is none to cover.
                    continue;
                }

                // A new tile goes into the block's first part with dataIndex still -1, which later
                // marks it for appending.
                holding = existing.Parts[0];
            }

            if (!buffers.TryGetValue(holding.SectorPath, out List<(NavTileKey, string, int, NavTile, byte[], float)>? list))
            {
                buffers[holding.SectorPath] = list = [];
            }
            // The part's centre Z is kept so that Cover can measure the tile's levels against it.
            list.Add((key, holding.ResourcePath, dataIndex, made, bytes, holding.Centre.Z));
        }

        var outputs = new List<CookedFile>();
        int added = 0;
        int covering = 0;
        int removed = 0;
        foreach ((string path, List<(NavTileKey Key, string Resource, int Index, NavTile Tile, byte[] Bytes, float Center)> changes) in
                 buffers.OrderBy(static s => s.Key, StringComparer.OrdinalIgnoreCase))
        {
            cancellation.ThrowIfCancellationRequested();
            // A sector that has gone from the index stops the whole export instead of being
            // skipped.
            using var sector = index.ReadFile(path)
                ?? throw new InvalidDataException($"The navigation sector is no longer in the game: {path}");

            var writes = new List<(string Resource, int X, int Y, byte[] Bytes)>();
            foreach (IGrouping<string, (NavTileKey Key, string Resource, int Index, NavTile Tile, byte[] Bytes, float Center)> group
                     in changes.GroupBy(static c => c.Resource, StringComparer.OrdinalIgnoreCase))
            {
                worldNavigationTileResource resource = GameNavigation.Find(sector, group.Key)
                    ?? throw new InvalidDataException($"The navigation resource is no longer in its sector: {group.Key}");
                List<int> vanish = [];
                foreach ((NavTileKey Key, string Resource, int Index, NavTile Tile, byte[] Bytes, float Center) change in group)
                {
                    bool covered = change.Tile.GroundCount == 0;
                    if (change.Index >= 0)
                    {
                        worldNavigationTileData place = resource.TilesData[change.Index];
                        // The stored index must still point at the same coordinates, or the game
                        // data has moved since the block was read.
                        if (place.TileX != change.Key.X || place.TileY != change.Key.Y)
                        {
                            throw new InvalidDataException($"The game's navigation changed: tile {change.Key.X}; {change.Key.Y} is not where it was.");
                        }

                        // Only tiles the game already stores can be removed; a new covering-only
                        // tile never reaches here, because it was dropped earlier.
                        if (covered)
                        {
                            // A covering has a level on either side, and in a block otherwise
                            // cut away from one of those levels it is not navigation at all. It
                            // is so much wrong navigation, left in the game for nothing.
                            vanish.Add(change.Index);
                            removed++;
                            continue;
                        }

                        // The buffer is replaced in place, so the data entry keeps its BufferIndex
                        // and no other entry shifts.
                        resource.TileBuffers[(int)place.BufferIndex] = new(change.Bytes);
                        writes.Add((group.Key, change.Key.X, change.Key.Y, change.Bytes));
                        added++;
                    }
                    else
                    {
                        // The buffer is added first, so Count - 1 is its index. TileIndex comes
                        // from Place, for example tile (7, 3) gives (7-5)*5+3 = 13 if blocks are
                        // five tiles wide.
                        resource.TileBuffers.Add(new(change.Bytes));
                        resource.TilesData.Add(new worldNavigationTileData
                        {
                            TileX = change.Key.X,
                            TileY = change.Key.Y,
                            TileIndex = (uint)Place(change.Key.X, change.Key.Y),
                            BufferIndex = (uint)(resource.TileBuffers.Count - 1),
                            AgentSize = change.Key.Agent == NavAgent.Vehicle
                                ? Enums.NavGenAgentSize.NGAS_Large
                                : Enums.NavGenAgentSize.NGAS_Human,
                            TileRef = (ulong)long.MaxValue,
                        });
                        writes.Add((group.Key, change.Key.X, change.Key.Y, change.Bytes));
                        covering++;
                    }

                    // Replaced and appended tiles both widen the bounds; removed tiles skip this
                    // through the continue.
                    Cover(resource, change.Tile, change.Center);
                }

                // Dropping the tiles would leave the buffers behind, every one holding a car's
                // ground: the game reads this tile by tile, but follows the buffer's offset and
                // size regardless, wandering for the length of a car's run into what is not there.
                foreach (int entry in vanish.OrderByDescending(static i => i))
                {
                    // Entries are removed from the highest index down, so each removal leaves the
                    // indices still queued unchanged.
                    int spare = (int)resource.TilesData[entry].BufferIndex;
                    resource.TilesData.RemoveAt(entry);
                    // A buffer is removed only when no remaining entry shares it. Every higher
                    // BufferIndex then drops by one: removing buffer 2 of 4 makes entries at 3
                    // point at 2.
                    if (!resource.TilesData.Any(t => (uint)t.BufferIndex == spare))
                    {
                        resource.TileBuffers.RemoveAt(spare);
                        foreach (worldNavigationTileData remaining in resource.TilesData)
                        {
                            if ((uint)remaining.BufferIndex > spare)
                            {
                                remaining.BufferIndex = (uint)remaining.BufferIndex - 1u;
                            }
                        }
                    }
                }
            }

            using var stream = new MemoryStream();
            // The writer is disposed before ToArray, with the stream left open, so the bytes are
            // taken after writing ends.
            using (var writer = new CR2WWriter(stream, System.Text.Encoding.UTF8, true))
            {
                writer.WriteFile(sector);
            }

            byte[] bytes = stream.ToArray();
            // Verify throws on any mismatch, so a sector that fails never reaches the outputs.
            Verify(path, bytes, writes);
            outputs.Add(new CookedFile(path, bytes));
        }

        // The counters are passed as replaced, removed and then appended.
        return new NavigationExport(outputs, added, removed, covering, problems);
    }

    /// <summary>
    /// Where a tile lies inside its block, for the game as well as ours: a 5x5 grid.
    /// </summary>
    public static int Place(int tileX, int tileY)
        => (tileX - NavTile.Block(tileX) * NavTile.PerBlock) * NavTile.PerBlock + tileY - NavTile.Block(tileY) * NavTile.PerBlock;

    /// <summary>
    /// Widens the bounds over a covering's level. Those stand beside the tile, not on it, and
    /// the game finds tiles from their bounds: without this they can never be asked for, and a
    /// covering made is a covering there is no way to choose.
    /// </summary>
    private static void Cover(worldNavigationTileResource resource, NavTile tile, float center)
    {
        // A tile with no vertices has no Z extent to measure, so the bounds stay as they are.
        if (tile.Vertices.Length == 0)
        {
            return;
        }

        var box = resource.LocalBoundingBox;
        // The current reach is the larger absolute Z of the box, measured from the resource's
        // local origin.
        float quads = MathF.Max(MathF.Abs(box.Max.Z), MathF.Abs(box.Min.Z));
        // The tile's reach is its furthest distance above or below the part's centre. For example,
        // with centre 10 and a tile spanning Z 4 to 13, the reach is max(3, 6) = 6.
        float levels = MathF.Max(tile.Maximum.Z - center, center - tile.Minimum.Z);
        // The bounds only grow. A tolerance of 0.001 avoids a rewrite when the reach barely
        // differs.
        if (levels <= quads + 0.001f)
        {
            return;
        }

        // The box becomes symmetric about zero, so a reach of 6 gives bounds of -6 to 6.
        box.Min.Z = -levels;
        box.Max.Z = levels;
    }

    /// <summary>
    /// Opens the sector back up and finds every tile written in it.
    /// </summary>
    private static void Verify(string path, byte[] bytes, List<(string Resource, int X, int Y, byte[] Bytes)> expected)
    {
        using var stream = new MemoryStream(bytes);
        using var reader = new CR2WReader(stream);
        // A read error code or a null file both count as failure.
        if (reader.ReadFile(out CR2WFile? read, true) != EFileReadErrorCodes.NoError || read is null)
        {
            throw new InvalidDataException($"The navigation sector written does not read back: {path}");
        }

        using CR2WFile sector = read;
        // The root must be a streaming sector that still has nodes, or the write is taken to have
        // lost them.
        if (sector.RootChunk is not worldStreamingSector written || written.Nodes.Count == 0)
        {
            throw new InvalidDataException($"The navigation sector written lost its nodes: {path}");
        }

        foreach ((string resourcePath, int x, int y, byte[] want) in expected)
        {
            worldNavigationTileResource resource = GameNavigation.Find(sector, resourcePath)
                ?? throw new InvalidDataException($"The navigation sector written lost a resource: {resourcePath}");

            bool found = false;
            foreach (worldNavigationTileData spot in resource.TilesData)
            {
                // The buffer index is range-checked before indexing. Any entry at these
                // coordinates whose buffer matches byte for byte is accepted.
                if (spot.TileX == x && spot.TileY == y && (uint)spot.BufferIndex < (uint)resource.TileBuffers.Count
                    && resource.TileBuffers[(int)spot.BufferIndex].Buffer.GetBytes().AsSpan().SequenceEqual(want))
                {
                    found = true;
                }
            }

            if (!found)
            {
                throw new InvalidDataException($"The navigation sector written does not hold tile {x}; {y} as made: {path}");
            }
        }
    }
}
