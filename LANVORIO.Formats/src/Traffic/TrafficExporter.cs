/*
 * Reads the game's four generated traffic CR2W files from the archive index, applies the editor's
 * lane edits to their root chunks in place, serializes them back, then reads each result again to
 * check its lane count against the summary. Apply first checks that the three lane-indexed files
 * agree and that every edit of a game lane still names the same lane. It then appends created
 * lanes copied from a template lane, rewrites each edited lane's flags, geometry and connections,
 * removes deleted lanes from all connection lists, and extends the spatial grid. Created keys are
 * mapped to their future indices before anything is written, so connections may name lanes
 * appended in the same pass.
 */
using System.IO;
using System.Text;
using LANVORIO.Core;
using LANVORIO.Formats.CustomMeshes;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Types;
// The lane flags written here are the game file's own, not the editor's.
using TrafficLaneFlags = WolvenKit.RED4.Types.Enums.TrafficLaneFlags;

namespace LANVORIO.Formats.Traffic;

/// <summary>
/// Writes the editor's traffic lanes into the game's generated traffic data.
/// </summary>
/// <remarks>
/// Lanes live in three parallel CR2W files (persistent / lane_polygons / lane_connections),
/// all indexed by lane index, plus a spatial representation file. Deleted lanes keep their
/// indices and are marked for deletion (their connections are cleared), and created lanes are
/// appended at the end.
/// </remarks>
public static class TrafficExporter
{
    /// <summary>
    /// Build reads each path from the game index and packs the written result under the same path,
    /// so the edited files take the place of the game's.
    /// </summary>
    private const string PersistentPath =
        @"base\worlds\03_night_city\sectors\_generated\traffic\all.traffic_persistent";
    private const string PolygonsPath =
        @"base\worlds\03_night_city\sectors\_generated\traffic\all.lane_polygons";
    private const string ConnectionsPath =
        @"base\worlds\03_night_city\sectors\_generated\traffic\all.lane_connections";
    private const string SpatialPath =
        @"base\worlds\03_night_city\sectors\_generated\traffic\all.spatial_representation";

    /// <summary>
    /// Produces the four edited traffic files from the game's, for packing into the project's
    /// archive.
    /// </summary>
    public static (IReadOnlyList<CookedFile> Files, TrafficExportSummary Summary) Build(
        GameArchiveIndex index,
        IReadOnlyDictionary<string, TrafficLaneEdit> edits)
    {
        // Read throws if any file is absent, so nothing is applied unless all four load.
        var persistent = Read(index, PersistentPath);
        var polygons = Read(index, PolygonsPath);
        var connections = Read(index, ConnectionsPath);
        var spatialFile = Read(index, SpatialPath);

        // The root chunks are cast directly, so a file with another root type throws here. Apply
        // mutates these chunks in place, which is why writing the CR2WFile objects below carries
        // the edits.
        var summary = Apply(
            (worldTrafficPersistentResource)persistent.RootChunk,
            (worldTrafficPersistentLanePolygonResource)polygons.RootChunk,
            (worldTrafficPersistentLaneConnectionsResource)connections.RootChunk,
            (worldTrafficPersistentSpatialResource)spatialFile.RootChunk,
            edits);

        var files = new List<CookedFile>
        {
            new(PersistentPath, Write(persistent)),
            new(PolygonsPath, Write(polygons)),
            new(ConnectionsPath, Write(connections)),
            new(SpatialPath, Write(spatialFile)),
        };

        // Verify what gets packed: every file reads back into the same number of lanes.
        foreach (var file in files)
        {
            // The check works on the serialized bytes rather than the in-memory objects, so it
            // also covers what the writer produced.
            using var cr2w = CustomCr2w.Read(file.Bytes);
            // For the spatial file, the count is the first four bytes of its buffer read as an
            // Int32. Any other root type gives -1, which always fails the comparison.
            var lanes = cr2w.RootChunk switch
            {
                worldTrafficPersistentResource p => p.Data.Lanes.Count,
                worldTrafficPersistentLanePolygonResource p => p.Data.Count,
                worldTrafficPersistentLaneConnectionsResource p => p.Data.Count,
                worldTrafficPersistentSpatialResource s => System.BitConverter.ToInt32((byte[])s.Buffer, 0),
                _ => -1,
            };
            // Total is the lane count after created lanes were appended, for example 102 for 100
            // game lanes plus 2 created.
            if (lanes != summary.Total)
            {
                throw new InvalidDataException(
                    $"{Path.GetFileName(file.Path)} holds {lanes} lanes after writing, {summary.Total} expected.");
            }
        }

        return (files, summary);
    }

    /// <summary>
    /// A null from ReadFile becomes a FileNotFoundException naming the missing path.
    /// </summary>
    private static CR2WFile Read(GameArchiveIndex index, string path) =>
        index.ReadFile(path) ?? throw new FileNotFoundException(
            "The game's traffic data is missing: " + path);

    private static byte[] Write(CR2WFile file)
    {
        using var stream = new MemoryStream();
        // With leaveOpen set, disposing the writer at the end of the inner block does not close
        // the stream, so ToArray can still read it afterwards.
        using (var writer = new WolvenKit.RED4.Archive.IO.CR2WWriter(
                   stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.WriteFile(file);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// 64-bit FNV-1a of <c>lanvorio:traffic:</c> + key, used as the node hash of created lanes.
    /// </summary>
    public static ulong NodeHash(string key)
    {
        const ulong FnvOffset = 14695981039346656037UL;
        const ulong FnvPrime = 1099511628211UL;

        ulong hash = FnvOffset;
        var text = "lanvorio:traffic:" + key;
        // Each UTF-16 char is XORed in as one value, not split into bytes. The same key always
        // gives the same hash, so a created lane keeps its node hash across exports.
        for (var i = 0; i < text.Length; i++)
        {
            hash ^= text[i];
            hash *= FnvPrime;
        }
        return hash;
    }

    /// <summary>
    /// Mutates all four chunks in place. Spatial may be null, and then the grid step is skipped.
    /// Example: 100 game lanes, two created lanes, and three edits of game lanes, one of them
    /// deleted, give Moved 2, Deleted 1, Created 2, Total 102.
    /// </summary>
    public static TrafficExportSummary Apply(
        worldTrafficPersistentResource persistent,
        worldTrafficPersistentLanePolygonResource polygons,
        worldTrafficPersistentLaneConnectionsResource connections,
        worldTrafficPersistentSpatialResource spatial,
        IReadOnlyDictionary<string, TrafficLaneEdit> edits)
    {
        var lanes = persistent.Data.Lanes;
        var baseCount = lanes.Count;
        if (polygons.Data.Count != baseCount || connections.Data.Count != baseCount)
        {
            throw new InvalidDataException("The game's traffic files do not hold the same lanes.");
        }
        for (var i = 0; i < baseCount; i++)
        {
            // Because every entry's Index equals its position, position i in the polygon and
            // connection arrays can be used as lane i throughout.
            if (polygons.Data[i].Index != i || connections.Data[i].Index != i)
            {
                throw new InvalidDataException("Unexpected traffic lane order.");
            }
        }

        // Every edit that refers to a game lane must name the one we have now.
        foreach (var edit in edits.Values.Where(e => !e.IsCreated))
        {
            var index = TrafficKeys.GameIndex(edit.Key);
            // Rejects an edit whose index is out of range, that has no recorded identity, or whose
            // recorded identity differs from the lane now at that index.
            if (index < 0 || index >= baseCount || edit.Game is not { } expected || Id(lanes[index]) != expected)
            {
                throw new InvalidDataException(
                    "Traffic lane " + edit.Key + " no longer matches the game's data (game update?). " +
                    "Revert it and edit it again.");
            }
        }

        // Created lanes go in after the base ones, in key order for deterministic output.
        var created = edits.Values
            .Where(e => e.IsCreated)
            .OrderBy(e => e.Key, StringComparer.Ordinal)
            .ToList();
        // Lane indices are stored as ushort. For example, 65000 game lanes plus 600 created would
        // be rejected here, before anything is appended.
        if (baseCount + created.Count > 65535)
        {
            throw new InvalidDataException("Too many traffic lanes for the game's 16-bit indices.");
        }

        // With 100 game lanes and created keys "a" and "b" in ordinal order, "a" maps to 100 and
        // "b" to 101.
        var indexOf = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < created.Count; i++)
        {
            indexOf[created[i].Key] = baseCount + i;
        }
        // A key with a non-negative game index resolves to that index. Otherwise the created-lane
        // map is used, and an unknown key gives -1.
        int Resolve(string key) =>
            TrafficKeys.GameIndex(key) is { } game && game >= 0 ? game :
                indexOf.GetValueOrDefault(key, -1);

        // The set includes created lanes that are also deleted. Keys that do not resolve are
        // dropped.
        var deleted = edits.Values
            .Where(e => e.Deleted)
            .Select(e => Resolve(e.Key))
            .Where(i => i >= 0)
            .ToHashSet();

        // Append the created lanes first, so the connection writes below see them alongside
        // the originals.
        foreach (var edit in created)
        {
            // DeepCopy keeps the new lane from sharing nested arrays with its template. The fields
            // it inherits, such as crowd fragments and road materials, are reshaped by WriteLane
            // later.
            var template = (worldTrafficLanePersistent)TemplateFor(edit.State, lanes, baseCount).DeepCopy();
            var id = new TrafficLaneId(NodeHash(edit.Key), 0, 0, false);
            template.NodeRefHash = id.Node;
            template.LaneNumber = id.Lane;
            template.SeqNumber = id.Sequence;
            template.IsReversed = id.Reversed;
            // A lane without outgoing connections is a dead end from its start.
            template.DeadEndStart = edit.State.Out.IsDefaultOrEmpty ? 0f : float.PositiveInfinity;
            lanes.Add(template);
            // The polygon and connection entries get the new lane's index, which keeps index equal
            // to position. Their contents are filled in by the edit loop, because every created
            // lane is also an edit.
            polygons.Data.Add(new worldTrafficPersistentLanePolygonResource_Data
            {
                Index = (ushort)(lanes.Count - 1),
                Value = new worldTrafficLanePolygonRepresentation(),
            });
            connections.Data.Add(new worldTrafficPersistentLaneConnectionsResource_Data
            {
                Index = (ushort)(lanes.Count - 1),
                Value = new worldTrafficPersistentLaneConnections(),
            });
        }

        // Every edit is processed, including deleted and created ones. Game keys were
        // range-checked above, and created keys are in the map.
        foreach (var edit in edits.Values)
        {
            var i = Resolve(edit.Key);
            var lane = lanes[i];
            var state = edit.State;
            // An old length of 0 makes WriteLane use a scale of 0. A created lane's inherited
            // positions are then collapsed, not scaled from the template's length.
            var oldLength = edit.IsCreated ? 0f : (float)lane.Length;
            WriteLane(lane, state, edit.Deleted, oldLength);

            var polygon = polygons.Data[i].Value;
            polygon.Outline = new CArray<Vector3>(state.Outline.Select(p => new Vector3
            { X = p.X, Y = p.Y, Z = p.Z }).ToList());
            polygon.Polygon = new CArray<Vector2>(TrafficGeometry.Polygon(state.Outline, state.Width)
                .Select(p => new Vector2 { X = p.X, Y = p.Y }).ToList());

            var connection = connections.Data[i].Value;
            var length = TrafficGeometry.Length(state.Outline);
            // Targets that don't resolve or are deleted are dropped. The exit position is kept
            // within the lane, so an exit of 120 on a 100-long lane becomes 100, and a negative
            // entry position becomes 0.
            connection.Outlanes = new CArray<worldTrafficConnectivityOutLane>(
                edit.Deleted
                    ? new List<worldTrafficConnectivityOutLane>()
                    : state.Out.Select(l => new { L = l, Index = Resolve(l.Lane) })
                        .Where(x => x.Index >= 0 && !deleted.Contains(x.Index))
                        .Select(x => new worldTrafficConnectivityOutLane
                        {
                            LaneIndex = (ushort)x.Index,
                            ExitProbabilityCompressed = x.L.Probability,
                            IsSharpAngle = x.L.Sharp,
                            ThisLaneExitPosition = Math.Clamp(x.L.ExitPosition, 0, length),
                            NextLaneEntryPosition = Math.Max(0, x.L.EntryPosition),
                        })
                        .ToList());
            connection.InLanes = new CArray<worldTrafficConnectivityInLane>(
                edit.Deleted
                    ? new List<worldTrafficConnectivityInLane>()
                    : state.In.Select(Resolve).Where(p => p >= 0 && !deleted.Contains(p))
                        .Select(p => new worldTrafficConnectivityInLane { LaneIndex = (ushort)p })
                        .ToList());
        }

        // Deleted lanes are removed from every remaining lane's connections.
        if (deleted.Count > 0)
        {
            // The sweep also covers lanes that were not edited, since they may still point at a
            // deleted lane. Indices are never shifted, so no renumbering is needed.
            foreach (var entry in connections.Data)
            {
                var c = entry.Value;
                if (c.Outlanes.Any(l => deleted.Contains(l.LaneIndex)))
                {
                    c.Outlanes = new CArray<worldTrafficConnectivityOutLane>(
                        c.Outlanes.Where(l => !deleted.Contains(l.LaneIndex)).ToList());
                }
                if (c.InLanes.Any(l => deleted.Contains(l.LaneIndex)))
                {
                    c.InLanes = new CArray<worldTrafficConnectivityInLane>(
                        c.InLanes.Where(l => !deleted.Contains(l.LaneIndex)).ToList());
                }
            }
        }

        if (spatial is not null && created.Count > 0)
        {
            var grid = TrafficSpatialData.Parse(spatial.Buffer);
            // The grid must hold exactly one identity per game lane before created lanes are added
            // after them.
            if (grid.Identities.Count != baseCount)
            {
                throw new InvalidDataException("The traffic spatial data does not match the lanes.");
            }
            foreach (var edit in created)
            {
                var i = Resolve(edit.Key);
                // Identities are appended in the same order the lanes were, so the grid's
                // positions line up with lane indices.
                grid.Identities.Add((Id(lanes[i]), i));
                // Grouped with the game lanes it connects to.
                var related = edit.State.Out.Select(l => Resolve(l.Lane))
                    .Concat(edit.State.In.Select(Resolve))
                    .Where(n => n >= 0 && n < baseCount)
                    .ToList();
                // Only game lanes count as related, so a created lane linked only to other created
                // lanes joins no existing group.
                grid.JoinGroupsOf(i, related);
                // The group index is the position of the group added on the next line.
                lanes[i].NeighborGroupIndex = (ushort)spatial.NeighborGroups.Count;
                // Each created lane gets a neighbour group holding just itself.
                spatial.NeighborGroups.Add(new CArray<CUInt16> { (ushort)i });
            }
            // The buffer is rewritten only when lanes were created; otherwise the game's buffer is
            // kept unchanged.
            spatial.Buffer = grid.Write();
        }

        return new TrafficExportSummary(
            edits.Values.Count(e => !e.IsCreated && !e.Deleted),
            deleted.Count(i => i < baseCount),
            created.Count,
            lanes.Count);
    }

    /// <summary>
    /// Builds the lane identity that validates edits against the game's lanes and registers created
    /// lanes in the spatial grid.
    /// </summary>
    public static TrafficLaneId Id(worldTrafficLanePersistent lane) =>
        new((ulong)lane.NodeRefHash, (ushort)lane.LaneNumber, (ushort)lane.SeqNumber, (bool)lane.IsReversed);

    // --- Writing --------------------------------------------------------------------------

    private static worldTrafficLanePersistent TemplateFor(
        TrafficLaneState state, CArray<worldTrafficLanePersistent> lanes, int baseCount)
    {
        // A created lane is a copy of an existing one: preferring a linked lane of the same
        // kind, then any linked lane, then any lane of the kind, then the first lane.
        var kind = (TrafficLaneFlags)(ushort)state.Flags & (TrafficLaneFlags.IsTwoWays | TrafficLaneFlags.HasTrafficLights);
        // Only game-lane neighbours count, because created keys give no game index here. If kind
        // is 0, any neighbour passes the first test, since every lane's flags masked with 0 equal
        // 0.
        var neighbours = state.Out.Select(l => TrafficKeys.GameIndex(l.Lane))
            .Concat(state.In.Select(TrafficKeys.GameIndex))
            .Where(i => i >= 0 && i < baseCount)
            .ToList();
        foreach (var i in neighbours)
        {
            if (((TrafficLaneFlags)(ushort)lanes[i].Flags & kind) == kind)
            {
                return lanes[i];
            }
        }
        if (neighbours.Count > 0)
        {
            return lanes[neighbours[0]];
        }

        for (var i = 0; i < baseCount; i++)
        {
            // When kind is 0, this loop matches nothing and the first lane is used.
            if (((TrafficLaneFlags)(ushort)lanes[i].Flags & kind) == kind && kind != 0)
            {
                return lanes[i];
            }
        }
        return lanes[0];
    }

    private static void WriteLane(
        worldTrafficLanePersistent lane, TrafficLaneState state, bool deleted, float oldLength)
    {
        // Only these three flags come from the editor's state. Every other flag on the lane is
        // cleared, apart from the delete mark set for deleted lanes.
        var preserved = TrafficLaneFlags.IsTwoWays | TrafficLaneFlags.HasTrafficLights |
                        TrafficLaneFlags.IsMovingForward;
        var flags = ((TrafficLaneFlags)(ushort)state.Flags & preserved) |
                    (deleted ? TrafficLaneFlags.IsMarkedForDelete : 0);

        var length = TrafficGeometry.Length(state.Outline);
        // An old length of 50 and a new length of 75 give a scale of 1.5. An old length of 0.001
        // or less gives 0.
        var scale = oldLength > 0.001f ? length / oldLength : 0f;
        lane.Flags = (ushort)flags;
        lane.MaxSpeed = state.MaxSpeed;
        lane.Width = state.Width;
        lane.Length = length;
        lane.Area = length * state.Width;
        lane.AccumulatedLengths = new CArray<CFloat>(
            TrafficGeometry.Accumulated(state.Outline).Select(a => (CFloat)a).ToList());

        // A finite dead-end position is scaled with the lane and kept within it.
        if (float.IsFinite(lane.DeadEndStart))
        {
            // With scale 1.5, a dead end at 40 moves to 60, still within the length of 75. With
            // scale 0 it goes to 0. An infinite value is left as it is.
            lane.DeadEndStart = (CFloat)Math.Clamp(
                scale > 0 ? lane.DeadEndStart * scale : 0f, 0, length);
        }

        // Crowd fragments and road material spans are positions along the lane: scaled with
        // its length when there is an old length to scale from, collapsed to the first entry
        // otherwise, and clamped to the lane's end in any case.
        var fragments = lane.CrowdCreationInfo.ConnectedFragments;
        if (scale <= 0 && fragments.Count > 1)
        {
            lane.CrowdCreationInfo.ConnectedFragments =
                fragments = new CArray<worldTrafficLaneCrowdFragment> { fragments[0] };
        }
        foreach (var fragment in fragments)
        {
            // With scale 0, the single remaining fragment spans the whole lane, from 0 to its
            // length.
            fragment.LaneX1 = (CFloat)(scale > 0 ? Math.Min(fragment.LaneX1 * scale, length) : 0f);
            fragment.LaneX2 = (CFloat)(scale > 0 ? Math.Min(fragment.LaneX2 * scale, length) : length);
        }
        var spans = lane.RoadMaterials;
        if (scale <= 0 && spans.Count > 1)
        {
            lane.RoadMaterials = spans = new CArray<worldRoadMaterialInfo> { spans[0] };
        }
        foreach (var span in spans)
        {
            // With scale 1.5, an offset of 20 becomes 30. With scale 0, the one remaining span
            // starts at 0.
            span.StartOffset = (CFloat)(scale > 0 ? Math.Min(span.StartOffset * scale, length) : 0);
        }
    }
}

/// <summary>
/// Moved counts edited game lanes that are not deleted, and Deleted counts only game lanes. Created
/// includes lanes that are created and deleted at once. Total is the final lane count, which Build
/// checks in every written file.
/// </summary>
public readonly record struct TrafficExportSummary(
    int Moved,
    int Deleted,
    int Created,
    int Total);
