/*
 * Helpers for the editing session. It defines the records for asset facts, prefabs and region
 * queries, gives unique names and medians, and hashes paths. It also draws overlay markers and
 * triangle fills into the renderer's overlay lists, and builds road connection points. Terrain
 * following proposes new transforms: it writes only height-shifted positions into a caller-owned
 * map and leaves the scene itself unchanged.
 */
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
        /// <summary>
        /// A prefab built without Materials gets an empty array, not a default ImmutableArray, so
        /// enumerating it is always valid.
        /// </summary>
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
        // The suffix is added to the trimmed, cut base, so a suffixed result can be longer than
        // 180 characters.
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
    /// <summary>
    /// Hashes the path string with WolvenKit's 64-bit FNV-1a, exactly as given, with no trimming or
    /// case change here.
    /// </summary>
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
    /// <summary>
    /// Maps a local point to world space through the model matrix, translation included.
    /// </summary>
    private static Vector3 V(Vector3 local, Matrix4x4 model) => Vector3.Transform(local, model);
    /// <summary>
    /// Grows 0.006 per unit of camera distance (100 units gives 0.6), never below 0.01.
    /// </summary>
    private float MarkerSize(Vector3 view) => MathF.Max(0.01f, Vector3.Distance(view, Camera.Eye) * 0.006f);
    /// <summary>
    /// Draws a three-axis cross centred on the world point, with each arm reaching r to either
    /// side. At 100 units from the camera, r is 0.6, so each line is 1.2 long and the marker keeps
    /// about the same size on screen.
    /// </summary>
    private void Point(Vector3 local, Vector4 color, Matrix4x4 model)
    {
        var p = V(local, model);
        var r = MarkerSize(p);
        _renderer.OverlayLines.Add(new(p - Vector3.UnitX * r, p + Vector3.UnitX * r, color));
        _renderer.OverlayLines.Add(new(p - Vector3.UnitY * r, p + Vector3.UnitY * r, color));
        _renderer.OverlayLines.Add(new(p - Vector3.UnitZ * r, p + Vector3.UnitZ * r, color));
    }
    /// <summary>
    /// Precondition: MeshEditResult is set. A part or triangle index past the end returns without
    /// drawing anything.
    /// </summary>
    private void Fill(int p, int f, Vector4 color, Matrix4x4 model)
    {
        var mesh = MeshEditResult!;
        if (p >= mesh.Parts.Count || f >= mesh.Parts[p].TriangleCount)
            return;
        var (i0, i1, i2) = mesh.Parts[p].Triangle(f);
        _renderer.OverlayFills.Add(new(
            V(mesh.Parts[p].Positions[i0], model),
            V(mesh.Parts[p].Positions[i1], model),
            V(mesh.Parts[p].Positions[i2], model),
            color));
    }
    /// <summary>
    /// An id with no object gives the origin rather than failing.
    /// </summary>
    private Vector3 ObjectPosition(string id) => Document.TryGetObject(id)?.Transform.Position ?? Vector3.Zero;

    private Vector3 TargetPosition(string id) => Document.TryGetObject(id)?.Transform.Position ?? Vector3.Zero;
    /// <summary>
    /// Gives a point on a circle of the given radius about the origin, with t in radians. Plane 0
    /// is XZ, plane 1 is XY and any other value is YZ. For example, t = 0 in plane 0 gives (radius,
    /// 0, 0).
    /// </summary>
    private static Vector3 Ring(float t, int plane, float radius) => plane switch
    {
        0 => new Vector3(MathF.Cos(t), 0, MathF.Sin(t)),
        1 => new Vector3(MathF.Cos(t), MathF.Sin(t), 0),
        _ => new Vector3(0, MathF.Cos(t), MathF.Sin(t)),
    } * radius;

    /// <summary>
    /// The points from RoadGeometry.Connect are copied first and p is placed last. The result is
    /// therefore one longer than the links and always ends at p, even when Connect returns none.
    /// </summary>
    private static Vector3[] Round(Vector3 anchor, Vector3 p, Vector3? leave, Vector3? arrive, Vector3? behind, float radius)
    {
        var links = RoadGeometry.Connect(anchor, leave, p, arrive, radius, behind);
        var pts = new Vector3[1 + links.Length]; links.AsSpan().CopyTo(pts);
        pts[links.Length] = p;
        return pts;
    }
    /// <summary>
    /// Requires at least one deformation entry.
    /// </summary>
    internal static Vector3 StartPoint(SourcePlacement p) => Vector3.Transform(p.Deformation[0].Translation, p.Transform.GameMatrix);
    /// <summary>
    /// Takes the last deformation entry into game space. Like StartPoint, it needs at least one
    /// entry.
    /// </summary>
    internal static Vector3 EndPoint(SourcePlacement p) => Vector3.Transform(p.Deformation[^1].Translation, p.Transform.GameMatrix);
    /// <summary>
    /// Only X and Y pick the cell, so height has no effect on membership.
    /// </summary>
    private static bool InCells(Vector3 p, HashSet<TerrainCell> cells) => cells.Contains(TerrainCell.At(new(p.X, p.Y)));
    private void FollowTerrain(ScenePlacement item, TerrainSculptor sculptor, Dictionary<string, PlacementTransform> moved)
    {
        // Items that cannot be edited, and deleted, collision and occluder items, are never moved.
        // Foliage, terrain mesh, terrain collision and road proxy nodes are never moved either.
        if (!item.CanEdit || item.Deleted || item.IsCollision || item.Original?.OccluderNode == true ||
            item.Original?.Source.NodeType is "worldFoliageNode" or "worldTerrainMeshNode"
                or "worldTerrainCollisionNode" or "worldRoadProxyMeshNode")
            return;
        var transform = item.Transform;
        var sample = transform.Position;
        if (GameBounds(item) is { } source)
        {
            // Objects wider than MaximumFollowWidth are left alone; the rest are sampled at the bottom
            // centre of their bounds.
            if (MathF.Max(source.Max.X - source.Min.X, source.Max.Y - source.Min.Y) > MaximumFollowWidth)
                return;
            // Bounds from (0,0,5) to (4,2,8) give the sample point (2,1,5).
            sample = new((source.Min.X + source.Max.X) / 2, (source.Min.Y + source.Max.Y) / 2, source.Min.Z);
        }
        // Only height changes; a null delta leaves the object out of moved.
        if (TerrainFollow.GroundMoved(sculptor, sculptor.CommittedDeltaAt, sample, 1.5f, 0.75f)
            is { } delta)
            moved[item.Id] = transform with { Position = transform.Position + new Vector3(0, 0, delta) };
    }
}
