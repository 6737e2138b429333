using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;
using WolvenKit.Common.FNV1A;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession : IDisposable
{
    public sealed record AssetFacts(
        string Path,
        string Kind,
        Vector3 Min,
        Vector3 Max,
        ImmutableArray<string> Appearances,
        string DefaultAppearance,
        int Parts,
        int Triangles,
        string? EntityClass,
        DoorSettings? Door);
    public sealed partial record Prefab(int Version, string Name, ImmutableArray<PrefabItem> Items)
    {
        public ImmutableArray<ProjectMaterial> Materials { get; init; } = ImmutableArray<ProjectMaterial>.Empty;
    }
    /// <summary>
    /// Adds the result to used. Blank names become "Object", and names are trimmed and cut to 180
    /// characters before any suffix, so "Wall" with "Wall" and "Wall 2" taken gives "Wall 3".
    /// </summary>
    internal static string UniqueName(string name, HashSet<string> used)
    {
        name = string.IsNullOrWhiteSpace(name) ? "Object" : name.Trim();
        if (name.Length > 180)
            name = name[..180];
        var result = name;
        var index = 2;
        while (!used.Add(result))
        {
            result = $"{name} {index}";
            index++;
        }
        return result;
    }
    internal static float Median(IEnumerable<float> values)
    {
        var sorted = values.Order().ToArray();
        // An even count returns the upper middle: [1,2,3,4] gives 3. Empty input throws.
        return sorted[sorted.Length / 2];
    }
    private RoadProfile? RoadProfileFor(MeshReference template)
    {
        if (RoadProfileOf(template) is { } profile)
            return profile;
        // Returns null after requesting the load; the profile is only available on a later call.
        LoadRoadTemplate(template);
        return default;
    }
    internal static ulong PathHash(string path) => FNV1A64HashAlgorithm.HashString(path);
    public sealed record RegionQuery(
        Vector3? Center,
        float Radius,
        Vector3? Min,
        Vector3? Max,
        IReadOnlySet<string> Kinds,
        string[] Terms,
        bool Game,
        bool Project,
        bool IncludeDeleted,
        bool EditableOnly);
    private Vector3 ToWorld(Vector3 local, ref OverlayContext a) => Vector3.Transform(local, a.model);
    /// <summary>
    /// Grows 0.006 per unit of camera distance (100 units gives 0.6), never below 0.01.
    /// </summary>
    private float MarkerSize(Vector3 view, ref OverlayContext a) => MathF.Max(0.01f, Vector3.Distance(view, Camera.Eye) * 0.006f);
    private void DrawCross(Vector3 local, Vector4 color, ref OverlayContext a)
    {
        var p = ToWorld(local, ref a);
        var r = MarkerSize(p, ref a);
        _renderer.OverlayLines.Add(new(p - Vector3.UnitX * r, p + Vector3.UnitX * r, color));
        _renderer.OverlayLines.Add(new(p - Vector3.UnitY * r, p + Vector3.UnitY * r, color));
        _renderer.OverlayLines.Add(new(p - Vector3.UnitZ * r, p + Vector3.UnitZ * r, color));
    }
    private void FillTriangle(int p, int f, Vector4 color, ref OverlayContext a)
    {
        if (p >= a.mesh.Parts.Count || f >= a.mesh.Parts[p].TriangleCount)
            return;
        var (i0, i1, i2) = a.mesh.Parts[p].Triangle(f);
        _renderer.OverlayFills.Add(new(
            ToWorld(a.mesh.Parts[p].Positions[i0], ref a),
            ToWorld(a.mesh.Parts[p].Positions[i1], ref a),
            ToWorld(a.mesh.Parts[p].Positions[i2], ref a),
            color));
    }
    private Vector3 CutPoint(float x, float y, float z, ref OverlayContext a) => ToWorld(a.cut.O + a.cut.U * x + a.cut.V * y + a.cut.W * z, ref a);
    private Vector3 ObjectPosition(string id) => Document.TryGetObject(id)?.Transform.Position ?? Vector3.Zero;

    private Vector3 TargetPosition(string id) => Document.TryGetObject(id)?.Transform.Position ?? Vector3.Zero;
    private static Vector3 RingPoint(float t, int plane, ref MarkerContext a) => plane switch
    {
        0 => new Vector3(MathF.Cos(t), 0, MathF.Sin(t)),
        1 => new Vector3(MathF.Cos(t), MathF.Sin(t), 0),
        _ => new Vector3(0, MathF.Cos(t), MathF.Sin(t)),
    } * a.marker.Radius;

    private bool SkipSnap(RoadSnapTarget t, ref RoadSnapContext a)
    {
        if (t.RoadId is not { } roadId)
            return false;
        if (roadId == a.excluded)
        {
            if (_roadDrag is { Start: false, Index: var index } && Roads.TryGetValue(roadId, out var road)
                && road.Points.Length > 2 && !IsLoop(road))
            {
                // Dragging an end point of an open road with more than two points may snap only to
                // that road's opposite end; a middle point never snaps to its own road.
                return !(index == road.Points.Length - 1 ? t.Start : index == 0 && !t.Start);
            }
            return true;
        }
        if (roadId == a.extending)
        {
            // When extending, only the road end away from the anchor is a target, and only when it
            // lies more than 1 unit from the anchor point.
            if (a.anchor is (var anchorPoint, _, _, var atStart, var atEnd) && (atEnd ? t.Start : atStart && !t.Start))
                return !(Vector3.Distance(t.Point, anchorPoint) > 1);
            return true;
        }
        return false;
    }
    private static Vector3[] LinkPoints(Vector3? leave, Vector3? behind, ref RoadLinkContext a)
    {
        var links = RoadGeometry.Connect(a.anchor.Point, leave, a.p, a.arrive, a.radius, behind);
        var i = 0;
        var pts = new Vector3[1 + links.Length]; links.AsSpan().CopyTo(pts.AsSpan(i, links.Length)); i += links.Length;
        pts[i] = a.p;
        return pts;
    }
    /// <summary>
    /// Requires at least one deformation entry.
    /// </summary>
    internal static Vector3 StartPoint(SourcePlacement p) => Vector3.Transform(p.Deformation[0].Translation, p.Transform.GameMatrix);
    internal static Vector3 EndPoint(SourcePlacement p) => Vector3.Transform(p.Deformation[^1].Translation, p.Transform.GameMatrix);
    private bool InCells(Vector3 p, ref TerrainFollowContext a) => a.cells.Contains(TerrainCell.At(new(p.X, p.Y)));
    private void FollowTerrain(ScenePlacement item, ref TerrainFollowContext a)
    {
        if (!item.CanEdit || item.Deleted || item.IsCollision || item.Original?.OccluderNode == true ||
            item.Original?.Source.NodeType is "worldFoliageNode" or "worldTerrainMeshNode"
                or "worldTerrainCollisionNode" or "worldRoadProxyMeshNode")
            return;
        var transform = item.Transform;
        var sample = transform.Position;
        if (GameBounds(item) is { } source)
        {
            // Objects wider than DecalIconRange are left alone; the rest are sampled at the bottom
            // centre of their bounds.
            if (MathF.Max(source.Max.X - source.Min.X, source.Max.Y - source.Min.Y) > DecalIconRange)
                return;
            sample = new((source.Min.X + source.Max.X) / 2, (source.Min.Y + source.Max.Y) / 2, source.Min.Z);
        }
        // Only height changes; a null delta leaves the object out of moved.
        if (TerrainFollow.GroundMoved(a.sculptor, a.sculptor.CommittedDeltaAt, sample, 1.5f, 0.75f)
            is { } delta)
            a.moved[item.Id] = transform with { Position = transform.Position + new Vector3(0, 0, delta) };
    }
}
