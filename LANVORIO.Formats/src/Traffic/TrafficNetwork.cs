/*
 * Builds an in-memory vehicle lane network and edits the lane proximity data kept beside it. Load
 * reads three traffic resources, and FromResources matches their per-lane shapes and connections
 * by lane index into TrafficLaneState records. The constructor then files each lane's widened 2d
 * bounds into 64-unit grid cells and maps identities to indices, which Near, IndexOf and TwinOf
 * query. TrafficSpatialData parses the spatial file into identities, lane groups and an untouched
 * tail, can add a lane to groups, and writes the same layout back.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Text;
using LANVORIO.Core;
using WolvenKit.RED4.Archive.CR2W;

namespace LANVORIO.Formats.Traffic;

/// <summary>The game's vehicle lanes with their connections, indexed on a grid for nearby lookups.</summary>
public sealed class TrafficNetwork
{
    public const string Folder = @"base\worlds\03_night_city\sectors\_generated\traffic\";
    public const string PersistentPath = @"base\worlds\03_night_city\sectors\_generated\traffic\all.traffic_persistent";
    public const string PolygonsPath = @"base\worlds\03_night_city\sectors\_generated\traffic\all.lane_polygons";
    public const string ConnectionsPath = @"base\worlds\03_night_city\sectors\_generated\traffic\all.lane_connections";
    public const string SpatialPath = @"base\worlds\03_night_city\sectors\_generated\traffic\all.spatial_representation";

    /// <summary>
    /// Side of a square grid cell in world units. A lane is filed under every cell its widened
    /// bounds touch.
    /// </summary>
    public const float CellSize = 64;

    /// <summary>
    /// Maps cell coordinates to the indices of lanes whose bounds overlap that cell, so a lane
    /// spanning several cells appears in each bucket.
    /// </summary>
    private readonly Dictionary<(int X, int Y), List<int>> _grid = [];
    private readonly Dictionary<TrafficLaneId, int> _byId = [];

    public TrafficNetwork(IReadOnlyList<TrafficLaneState> lanes, IReadOnlyList<TrafficLaneId> ids)
    {
        // Lanes and ids are parallel lists, so index i must name the same lane in both.
        if (lanes.Count != ids.Count) throw new ArgumentException("One identity per lane.");
        Lanes = [.. lanes];
        Ids = [.. ids];
        Bounds = new (Vector2, Vector2)[Lanes.Length];
        for (var i = 0; i < Lanes.Length; i++)
        {
            Bounds[i] = Flat(Lanes[i].Outline, Lanes[i].Width);
            foreach (var cell in Cells(Bounds[i].Min, Bounds[i].Max))
            {
                if (!_grid.TryGetValue(cell, out var bucket)) _grid[cell] = bucket = [];
                bucket.Add(i);
            }
            _byId.TryAdd(Ids[i], i);   // the first lane with an identity keeps it
        }
    }

    public ImmutableArray<TrafficLaneState> Lanes { get; }
    public ImmutableArray<TrafficLaneId> Ids { get; }
    public (Vector2 Min, Vector2 Max)[] Bounds { get; }
    public int Count => Lanes.Length;

    /// <summary>
    /// Returns -1 for an unknown identity. For a duplicated identity, the lowest index wins.
    /// </summary>
    public int IndexOf(TrafficLaneId id) => _byId.GetValueOrDefault(id, -1);

    /// <summary>The index of the lane's twin, or -1.</summary>
    public int TwinOf(int index) => index < 0 || index >= Ids.Length ? -1 : IndexOf(Ids[index].Twin());

    /// <summary>
    /// Results come lazily in bucket order, not sorted by distance, and the centre's Z is ignored.
    /// </summary>
    public IEnumerable<int> Near(Vector3 center, float radius)
    {
        var c = new Vector2(center.X, center.Y);
        var min = c - new Vector2(radius);
        var max = c + new Vector2(radius);
        // Without this set, a lane listed in several touched cells would be yielded once per cell.
        var seen = new HashSet<int>();
        // Candidates come from every cell the query square touches. They are kept only when their
        // bounding box lies within radius of the centre, so it is the box, not the outline, that
        // must be near.
        foreach (var cell in Cells(min, max))
            if (_grid.TryGetValue(cell, out var bucket))
                foreach (var i in bucket)
                    if (seen.Add(i) && Distance(Bounds[i], c) <= radius) yield return i;
    }

    /// <summary>Distance from a point to the nearest part of a 2d box — 0 when the box holds the point.</summary>
    public static float Distance((Vector2 Min, Vector2 Max) box, Vector2 point) =>
        Vector2.Max(Vector2.Max(box.Min - point, point - box.Max), Vector2.Zero).Length();

    /// <summary>The 2d bounds of a lane's points, widened by half its width.</summary>
    public static (Vector2 Min, Vector2 Max) Flat(IReadOnlyList<Vector3> points, float width)
    {
        // Starting from the extreme float values lets the first point set both corners.
        var min = new Vector2(float.MaxValue);
        var max = new Vector2(float.MinValue);
        foreach (var p in points)
        {
            min = Vector2.Min(min, new Vector2(p.X, p.Y));
            max = Vector2.Max(max, new Vector2(p.X, p.Y));
        }
        // Half the width is added on each side, so a lane from (0,0) to (10,0) of width 4 gets
        // bounds (-2,-2) to (12,2).
        var half = new Vector2(width / 2);
        return (min - half, max + half);
    }

    private static IEnumerable<(int X, int Y)> Cells(Vector2 min, Vector2 max)
    {
        // Floor rather than truncation keeps negative coordinates in the right cell: -10 / 64
        // floors to -1, while 130 / 64 floors to 2.
        int x0 = (int)MathF.Floor(min.X / CellSize), y0 = (int)MathF.Floor(min.Y / CellSize);
        int x1 = (int)MathF.Floor(max.X / CellSize), y1 = (int)MathF.Floor(max.Y / CellSize);
        // Boxes covering more than 40,000 cells are cut to the 200×200 cells from the minimum
        // corner. The long product keeps the count itself from overflowing.
        if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > 40_000) { x1 = x0 + 199; y1 = y0 + 199; }
        for (var x = x0; x <= x1; x++)
            for (var y = y0; y <= y1; y++) yield return (x, y);
    }

    /// <summary>Reads the lanes, their shapes and their connections from the game's files.</summary>
    public static TrafficNetwork Load(GameArchiveIndex index, CancellationToken cancellation = default)
    {
        // Each of the three resources is required, and a missing one throws with its path.
        using var persistent = index.ReadFile(PersistentPath) ?? throw new FileNotFoundException("The game's traffic lanes are missing: " + PersistentPath);
        using var polygons = index.ReadFile(PolygonsPath) ?? throw new FileNotFoundException("Missing " + PolygonsPath);
        using var connections = index.ReadFile(ConnectionsPath) ?? throw new FileNotFoundException("Missing " + ConnectionsPath);
        cancellation.ThrowIfCancellationRequested();
        // These explicit casts throw InvalidCastException if a root chunk is of another type.
        var lanes = (WolvenKit.RED4.Types.worldTrafficPersistentResource)persistent.RootChunk;
        var shapes = (WolvenKit.RED4.Types.worldTrafficPersistentLanePolygonResource)polygons.RootChunk;
        var links = (WolvenKit.RED4.Types.worldTrafficPersistentLaneConnectionsResource)connections.RootChunk;
        return FromResources(lanes, shapes, links);
    }

    public static TrafficNetwork FromResources(
        WolvenKit.RED4.Types.worldTrafficPersistentResource persistent,
        WolvenKit.RED4.Types.worldTrafficPersistentLanePolygonResource polygons,
        WolvenKit.RED4.Types.worldTrafficPersistentLaneConnectionsResource connections)
    {
        // The persistent resource fixes the lane count and order, and shapes and connections are
        // matched to it by their stored index.
        var names = persistent.Data.Lanes;
        var count = names.Count;
        // Shapes and connections, indexed by lane.
        var shapes = new IReadOnlyList<Vector3>?[count];
        foreach (var shape in polygons.Data)
        {
            // Entries whose index is past the lane count are dropped, and a repeated index keeps
            // the last entry.
            var index = (ushort)shape.Index;
            if (index < count)
                shapes[index] = shape.Value.Outline.Select(v => new Vector3((float)v.X, (float)v.Y, (float)v.Z)).ToArray();
        }
        var links = new WolvenKit.RED4.Types.worldTrafficPersistentLaneConnections?[count];
        foreach (var entry in connections.Data)
        {
            var index = (ushort)entry.Index;
            if (index < count) links[index] = entry.Value;
        }
        var states = new TrafficLaneState[count];
        var ids = new TrafficLaneId[count];
        for (var i = 0; i < count; i++)
        {
            var lane = names[i];
            ids[i] = new TrafficLaneId((ulong)lane.NodeRefHash, (ushort)lane.LaneNumber, (ushort)lane.SeqNumber, (bool)lane.IsReversed);
            // An outline with fewer than two points, or none at all, is replaced so every lane
            // still has a line for its bounds.
            var outline = shapes[i] is { Count: >= 2 } shape ? shape : Placeholder(lane);
            var link = links[i];
            // A lane with no connections entry gets empty Out and In lists.
            states[i] = new TrafficLaneState(
                [.. outline], (float)lane.Width, (byte)lane.MaxSpeed, (TrafficLaneFlags)(ushort)lane.Flags)
            {
                Out = link == null ? [] : [.. link.Outlanes.Select(l => new TrafficLink(TrafficKeys.Game((ushort)l.LaneIndex))
                {
                    ExitPosition = (float)l.ThisLaneExitPosition,
                    EntryPosition = (float)l.NextLaneEntryPosition,
                    Probability = (byte)l.ExitProbabilityCompressed,
                    Sharp = (bool)l.IsSharpAngle,
                })],
                In = link == null ? [] : [.. link.InLanes.Select(l => TrafficKeys.Game((ushort)l.LaneIndex))],
            };
        }
        return new TrafficNetwork(states, ids);
    }

    // A lane without a usable shape gets a straight line of its length.
    private static Vector3[] Placeholder(WolvenKit.RED4.Types.worldTrafficLanePersistent lane) =>
        [Vector3.Zero, new(Math.Max(0.1f, (float)lane.Length), 0, 0)];
}

/// <summary>The proximity structure beside the lane names, kept whole so writing it out is exact.</summary>
public sealed class TrafficSpatialData
{
    /// <summary>
    /// Each identity is paired with the lane index stored for it, in file order.
    /// </summary>
    public List<(TrafficLaneId Id, int Lane)> Identities { get; } = [];

    /// <summary>Groups of lane indices, each with the value stored after it.</summary>
    public List<(List<ushort> Lanes, int FarCount)> Groups { get; } = [];

    /// <summary>Everything after the groups, kept whole.</summary>
    public byte[] Rest { get; set; } = [];

    public static TrafficSpatialData Parse(byte[] data)
    {
        var result = new TrafficSpatialData();
        using var stream = new MemoryStream(data);
        using var reader = new BinaryReader(stream);
        var count = reader.ReadInt32();
        // Each identity record is 15 bytes (8 node, 2 lane, 2 sequence, 1 reversed, 2 index) after
        // the 4-byte count. The long product stops a huge count from overflowing the check.
        if (count < 0 || 4 + 15L * count > data.Length)
            throw new InvalidDataException("Unexpected traffic spatial data.");
        for (var i = 0; i < count; i++)
        {
            var node = reader.ReadUInt64();
            var lane = reader.ReadUInt16();
            var sequence = reader.ReadUInt16();
            var reversed = reader.ReadByte() != 0;
            var index = reader.ReadUInt16();
            result.Identities.Add((new TrafficLaneId(node, lane, sequence, reversed), index));
        }
        // Group counts and sizes are VLQ-encoded and bounded, so absurd values throw
        // InvalidDataException instead of driving huge allocations.
        var groupCount = ReadVlq(reader);
        if (groupCount < 0 || groupCount > 1_000_000) throw new InvalidDataException("Unexpected traffic spatial groups.");
        for (var i = 0; i < groupCount; i++)
        {
            var inGroup = ReadVlq(reader);
            if (inGroup < 0 || inGroup > 65_536) throw new InvalidDataException("Unexpected traffic spatial group size.");
            var lanes = new List<ushort>(inGroup);
            for (var j = 0; j < inGroup; j++) lanes.Add(reader.ReadUInt16());
            var far = reader.ReadInt32();
            result.Groups.Add((lanes, far));
        }
        // The remaining bytes are kept verbatim so Write can emit them unchanged.
        result.Rest = reader.ReadBytes((int)(data.Length - reader.BaseStream.Position));
        return result;
    }

    /// <summary>
    /// Writes the fields in the same order and widths that Parse reads them.
    /// </summary>
    public byte[] Write()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(Identities.Count);
        foreach (var (id, lane) in Identities)
        {
            writer.Write(id.Node);
            writer.Write(id.Lane);
            writer.Write(id.Sequence);
            writer.Write((byte)(id.Reversed ? 1 : 0));
            // checked throws OverflowException for a lane index above 65,535, which the 2-byte
            // field cannot hold.
            writer.Write(checked((ushort)lane));
        }
        WriteVlq(writer, Groups.Count);
        foreach (var (lanes, far) in Groups)
        {
            WriteVlq(writer, lanes.Count);
            foreach (var l in lanes) writer.Write(l);
            writer.Write(far);
        }
        writer.Write(Rest);
        return stream.ToArray();
    }

    /// <summary>Adds a lane to every group that holds one of its neighbours, keeping each group sorted.</summary>
    public void JoinGroupsOf(int lane, IReadOnlyCollection<int> neighbours)
    {
        // With no neighbours, no group can match, so nothing changes.
        if (neighbours.Count == 0) return;
        var others = neighbours.Select(n => (ushort)n).ToHashSet();
        // The lane must fit in a ushort, and larger values throw OverflowException.
        var added = checked((ushort)lane);
        foreach (var (lanes, _) in Groups)
        {
            if (!lanes.Any(others.Contains)) continue;
            // BinarySearch needs the group already sorted, and a lane already present is not added
            // twice. For example, searching [3, 7, 9] for 5 returns ~1, so 5 is inserted at 1,
            // giving [3, 5, 7, 9].
            var at = lanes.BinarySearch(added);
            if (at < 0) lanes.Insert(~at, added);
        }
    }

    /// <summary>The first byte holds the sign in its top bit, a continuation flag in the next and six value bits;
    /// each further byte holds seven value bits and a continuation flag in its top bit.</summary>
    internal static int ReadVlq(BinaryReader reader)
    {
        var b = reader.ReadByte();
        var negative = (b & 0x80) != 0;
        // For example, bytes 0x64 0x01 decode as follows: the low six bits of 0x64 give 36, bit
        // 0x40 asks for more, and the next byte adds 1 << 6 = 64, giving 100.
        int value = b & 0x3F;
        var shift = 6;
        var more = (b & 0x40) != 0;
        while (more)
        {
            b = reader.ReadByte();
            value |= (b & 0x7F) << shift;
            shift += 7;
            more = (b & 0x80) != 0;
        }
        // The sign bit applies to the whole magnitude, so the single byte 0x85 reads as -5.
        return negative ? -value : value;
    }

    internal static void WriteVlq(BinaryWriter writer, int value)
    {
        var negative = value < 0;
        // Widening to long before Math.Abs lets int.MinValue give its magnitude 2,147,483,648
        // instead of throwing.
        var v = (uint)Math.Abs((long)value);
        var b = (byte)(v & 0x3F);
        if (negative) b |= 0x80;
        v >>= 6;
        // The continuation flag is set only while bits remain, so 0 is the one byte 0x00 and 100
        // is 0x64 0x01.
        if (v != 0) b |= 0x40;
        writer.Write(b);
        while (v != 0)
        {
            b = (byte)(v & 0x7F);
            v >>= 7;
            if (v != 0) b |= 0x80;
            writer.Write(b);
        }
    }
}
