using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats;

namespace LANVORIO.Studio.Session;

/// <summary>What the scene and the game's archives answer when asked: objects in a region, rays and
/// ground probes through what is drawn, the facts of an asset, the asset lists, and where points show
/// on screen.</summary>
internal sealed partial class StudioSession
{
    private (GameArchiveIndex Index, Task<List<LibraryItem>> Items)? _assetCatalog;
    private (GameArchiveIndex Index, Task<string[]> Paths)? _allAssetPaths;

    /// <summary>The scene's objects in a box (when both corners are given) or a sphere, that match
    /// the query, nearest to its centre first: how many there are, and the first
    /// <paramref name="limit"/> of them.</summary>
    public (int Total, List<ScenePlacement> Found) QueryRegion(RegionQuery query, int limit)
    {
        // The centre is the one given, else the box's middle, else the camera.
        var centre = query.Center ?? (query.Min is { } lo && query.Max is { } hi ? (lo + hi) / 2 : Coordinates.ViewToGame(Camera.Eye));
        var radius2 = query.Radius * query.Radius;
        bool Contains(Vector3 p) => query.Min is { } min && query.Max is { } max
            ? p.X >= min.X && p.Y >= min.Y && p.Z >= min.Z && p.X <= max.X && p.Y <= max.Y && p.Z <= max.Z
            : Vector3.DistanceSquared(p, centre) <= radius2;
        bool Matches(ScenePlacement o)
        {
            if (query.EditableOnly && !o.CanEdit) return false;
            // A placement without an original is the project's own.
            if (o.Original is null ? !query.Project : !query.Game) return false;
            if (query.Kinds is { Count: > 0 } kinds && !kinds.Contains(KindOf(o))) return false;
            if (query.Terms.Length == 0) return true;
            // The terms come lower-cased; every one must appear in the name, resource or node type.
            var text = (o.Name + " " + (o.Mesh?.Path ?? o.ElementProperties?.Resource ?? "") + " " + o.Original?.Source.NodeType).ToLowerInvariant();
            return query.Terms.All(text.Contains);
        }
        var found = Document.Objects(query.IncludeDeleted).Where(o => Contains(o.Transform.Position) && Matches(o)).ToList();
        found.Sort((a, b) => Vector3.DistanceSquared(a.Transform.Position, centre).CompareTo(Vector3.DistanceSquared(b.Transform.Position, centre)));
        return (found.Count, found.Take(Math.Max(0, limit)).ToList());
    }

    /// <summary>The first drawn surface a game-space ray meets within <paramref name="maximum"/>
    /// metres, and the object it belongs to; the objects in <paramref name="ignore"/> are passed
    /// through. Only what has streamed in and is drawn can be hit.</summary>
    public (float Metres, string Object)? RaycastGame(Vector3 origin, Vector3 direction, float maximum,
        IReadOnlySet<string>? ignore = null, bool fronts = false)
    {
        if (!(direction.LengthSquared() > 1e-12f)) return null;
        var ray = new Ray3(Coordinates.GameToView(origin), Vector3.Normalize(Coordinates.GameToView(direction)));
        return Grid.Hit(ray, maximum, id => ignore is not null && ignore.Contains(id), fronts) is { } hit ? (hit.Distance, hit.Id) : null;
    }

    /// <summary>The height of the first drawn surface straight below a game point: the probe starts
    /// <paramref name="above"/> over it and reaches <paramref name="depth"/> under it.</summary>
    public (float Z, string Id)? GroundBelow(Vector3 point, float above = 0f, float depth = 2000f, IReadOnlySet<string>? exclude = null)
    {
        var start = point + new Vector3(0, 0, above);
        return RaycastGame(start, -Vector3.UnitZ, above + depth, exclude) is { } hit ? (start.Z - hit.Metres, hit.Object) : null;
    }

    /// <summary>What a mesh or an entity template of the game is: its box in its own game axes, its
    /// appearances, parts and triangles, and an entity's class and door. Read once per path and
    /// appearance.</summary>
    public Task<AssetFacts> AssetFactsAsync(string path, string appearance)
    {
        var key = (path.Replace('/', '\\').ToLowerInvariant(), appearance ?? "");
        // A failed read is tried again on the next call.
        if (!_assetFacts.TryGetValue(key, out var facts) || facts.IsFaulted || facts.IsCanceled)
            _assetFacts[key] = facts = ReadAssetFactsAsync(key.Item1, key.Item2);
        return facts;
    }

    private async Task<AssetFacts> ReadAssetFactsAsync(string path, string appearance)
    {
        var index = Index ?? throw new InvalidOperationException(Loc.T("Open the game first."));
        var resource = index.Find(PathHash(path)) ?? throw new FileNotFoundException(Loc.F("Not in the game archives: {0}", path));
        var cancellation = _shutdown.Token;
        if (resource.Path.EndsWith(".ent", StringComparison.OrdinalIgnoreCase))
        {
            var visual = await Task.Run(() => index.ResolveEntity(resource.Hash, appearance), cancellation)
                ?? throw new InvalidDataException(Loc.F("{0} cannot be read as an entity template.", resource.Path));
            var corners = new List<Vector3>();
            var (parts, triangles) = (0, 0);
            foreach (var part in visual.Parts)
            {
                var mesh = await index.ReadMeshConcurrentAsync(part.Mesh.Hash, cancellation);
                var model = part.Local.GameMatrix;
                corners.AddRange(GameCorners(mesh.Bounds).Select(c => Vector3.Transform(c, model)));
                parts++;
                triangles += NearestTriangles(mesh);
            }
            var box = corners.Count > 0 ? Bounds3.From(corners) : new Bounds3(Vector3.Zero, Vector3.Zero);
            return new AssetFacts(resource.Path, visual.Door is not null ? "door" : "entity", box.Min, box.Max, visual.Appearances,
                visual.Appearance, parts, triangles, visual.EntityClass, visual.Door);
        }
        if (!resource.Path.EndsWith(".mesh", StringComparison.OrdinalIgnoreCase) && !resource.Path.EndsWith(".w2mesh", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Loc.F("{0} is not a mesh or an entity template.", resource.Path));
        var asset = await index.ReadMeshConcurrentAsync(resource.Hash, cancellation);
        var bounds = GameBox(asset.Bounds);
        // A mesh's appearances, when its materials can be read; every mesh has its default one.
        ImmutableArray<string> appearances;
        try { appearances = [.. index.DescribeMaterials(resource.Hash).Appearances.Select(a => a.Name)]; }
        catch (Exception e) when (e is InvalidDataException or IOException or NotSupportedException) { appearances = []; }
        var nearest = asset.LodMasks.FirstOrDefault();
        return new AssetFacts(resource.Path, "mesh", bounds.Min, bounds.Max, appearances,
            appearances.FirstOrDefault() ?? "default", asset.Parts.Count(p => nearest == 0 || (p.LodMask & nearest) != 0),
            NearestTriangles(asset), "", null);

        // The triangles of the nearest level of detail, the one drawn up close.
        static int NearestTriangles(MeshAsset mesh) =>
            mesh.LodMasks.FirstOrDefault() is var lod and not 0
                ? mesh.Parts.Where(p => (p.LodMask & lod) != 0).Sum(p => p.Indices.Length / 3) : mesh.TriangleCount;
    }

    /// <summary>The eight corners of a view-space box, in game axes.</summary>
    private static IEnumerable<Vector3> GameCorners(Bounds3 view) => WorldResourceWriter.Corners(view).Select(Coordinates.ViewToGame);

    /// <summary>A view-space box in game axes.</summary>
    public static Bounds3 GameBox(Bounds3 view) => Bounds3.From(GameCorners(view));

    /// <summary>The Add panel's catalogue of the game's meshes and entities, built once per game.</summary>
    public Task<List<LibraryItem>> AssetCatalog()
    {
        var index = Index ?? throw new InvalidOperationException(Loc.T("Open the game first."));
        if (_assetCatalog is not { } known || known.Index != index || known.Items.IsFaulted)
            _assetCatalog = known = (index, Task.Run(() => LibraryCatalog.Build(index)));
        return known.Items;
    }

    /// <summary>Every named path of the game's archives, sorted without regard to case; listed once per game.</summary>
    public Task<string[]> AllAssetPaths()
    {
        var index = Index ?? throw new InvalidOperationException(Loc.T("Open the game first."));
        if (_allAssetPaths is not { } known || known.Index != index || known.Paths.IsFaulted)
            _allAssetPaths = known = (index, Task.Run(() => index.AllPaths().Order(StringComparer.OrdinalIgnoreCase).ToArray()));
        return known.Paths;
    }

    /// <summary>Where a game-space point shows in the frame drawn last; null behind the camera or
    /// before the first frame.</summary>
    public Vector2? ProjectToScreen(Vector3 game, Vector2 viewport) =>
        _renderer.RenderedWorldCamera is { } frame ? Project(game, frame, viewport) : null;

    /// <summary>Where a game-space point shows on the renderer's own surface.</summary>
    public Vector2? ScreenOf(Vector3 game) => ProjectToScreen(game, new Vector2(_renderer.Width, _renderer.Height));

    /// <summary>Looks down on game points from above, along the current heading, from far enough
    /// back that a sphere of at least <paramref name="radius"/> around them fills the view.</summary>
    private void FrameFromAbove(IReadOnlyList<Vector3> points, string name, float radius = 8f)
    {
        if (points.Count == 0) return;
        var box = Bounds3.From(points);
        var reach = MathF.Max(radius, box.Size.Length() / 2);
        var distance = reach / MathF.Sin(Camera.FieldOfView * MathF.PI / 360f);
        // 55° down: a plan of the place that still shows the height of what stands there.
        const float Pitch = -55f;
        var heading = CameraGame().Heading * MathF.PI / 180f;
        var down = Pitch * MathF.PI / 180f;
        // Heading 0 looks along +y and turns towards -x, as HeadingTowards reads it.
        var forward = new Vector3(-MathF.Sin(heading) * MathF.Cos(down), MathF.Cos(heading) * MathF.Cos(down), MathF.Sin(down));
        SetCameraGame(box.Center - forward * distance, heading * 180f / MathF.PI, Pitch);
        Status = Loc.F("Looking down on {0}.", name);
    }

    /// <summary>Grows a box by the ground at a game point: the terrain there as the project edits
    /// it, and as the game had it.</summary>
    private void Ground(float x, float y, ref Vector3 low, ref Vector3 high)
    {
        var at = new Vector2(x, y);
        if (Terrain?.HeightAt(at) is not { } edited) return;
        foreach (var z in new[] { edited, edited - Terrain.CommittedDeltaAt(at) })
        {
            low = Vector3.Min(low, new Vector3(x, y, z));
            high = Vector3.Max(high, new Vector3(x, y, z));
        }
    }
}
