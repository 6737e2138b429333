using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Render;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace LANVORIO.Studio.Session;

/// <summary>
/// All the state of an open game, and the use cases on it. Create, read, modify; the face builds
/// nothing of it by hand.
/// </summary>
internal sealed partial class StudioSession : IDisposable
{
/// <summary>
/// The ids of the shown interior zones in range whose centre projects inside the screen rectangle.
/// </summary>
private List<string> InteriorsInRectangle(Vector2 min, Vector2 max, CameraFrame frame, Vector2 viewport)
{
    // Zones are compared in game space, so the eye is converted out of view space first.
    var eye = Coordinates.ViewToGame(Camera.Eye);
    // Squared, so the distance test needs no square root.
    var range2 = InteriorRange * InteriorRange;
    // A zone counts only if it is shown, in range, and its projected point falls inside the
    // rectangle, edges included. A zone that projects to nothing is left out.
    return [.. InteriorZones.Where(z => IsShown(z.Id) && Vector3.DistanceSquared(z.Transform.Position, eye) <= range2
                 && ProjectView(Coordinates.GameToView(
                       Vector3.Transform(new Vector3(0, 0, 0.5f), z.Transform.GameMatrix)), frame, viewport) is { } c
                 && c.X >= min.X && c.X <= max.X && c.Y >= min.Y && c.Y <= max.Y).Select(z => z.Id)];
}
    /// <summary>
    /// How many junction textures have been baked so far, over every style; -1 when no style has
    /// been asked for yet.
    /// </summary>
    public int JunctionTextureCount => _junctionTextures.Count == 0 ? -1
        : _junctionTextures.Values.Sum(t => t?.Count(x => x is not null) ?? 0);

    /// <summary>
    /// What a road of the game looks like as a city road: its full set of lanes, between its two
    /// kerbs, and the width it is surfaced over. Worked out once: a mesh of the game never
    /// changes, so it is never read twice.
    /// </summary>
    public RoadProfile? RoadProfileOf(MeshReference template)
    {
        // A hit returns the stored profile. A profile is stored only after it is worked out.
        if (_roadProfiles.TryGetValue(template.Hash, out var done)) return done;
        // An unknown template is not cached, so it is looked up again on every call.
        if (!_roadTemplates.TryGetValue(template.Hash, out var asset)) return null;
        var axis = RoadBending.AxisOf(asset.ResourcePath);
        RoadProfile profile;
        // A mesh the profile reader rejects still gets a flat profile, at least 0.5 wide either
        // side.
        try { profile = LANVORIO.Core.RoadProfile.Of(asset, axis); }
        catch (Exception e) when (e is ArgumentException or InvalidDataException)
        { profile = LANVORIO.Core.RoadProfile.Flat(MathF.Max(0.5f, RoadBending.HalfWidth(asset, axis))); }
        return _roadProfiles[template.Hash] = profile; // cached: this mesh never changes
    }

    /// <summary>
    /// The junctions between the project's joining roads and the game's own road pieces near them,
    /// leaving out the pieces the project already covers.
    /// </summary>
    private JunctionPlan PlanJunctions(IEnumerable<RoadDefinition> roads)
    {
        // Only roads that join take part. Others neither get junctions nor draw game pieces in.
        var defined = roads.Where(r => r.Joins).ToList();
        var lanes = new List<JunctionRoad>();
        foreach (var road in defined)
            if (RoadProfileOf(road.Template) is { } profile)
                lanes.Add(new(road.Id, road.Points, profile) { Style = _roadStyles.GetValueOrDefault(road.Template.Hash) });
        // Without a profiled road there is nothing to join, so the resident sectors are not swept.
        if (lanes.Count == 0) return JunctionPlan.Empty;
        // Pieces replaced by a project road or deleted in the project are excluded, compared
        // ordinally.
        var covered = Roads.Values.SelectMany(r => r.Replaces)
            .Concat(Document.Project.Changes.Modified.Where(p => p.Value.Deleted)
                    .Select(p => p.Key))
            .ToHashSet(StringComparer.Ordinal);
        lanes.AddRange(GameRoadPieces.Near(GameRoadPlacements(), defined, covered, RoadProfileOf, GameRoadReach));
        return RoadJunctions.Find(lanes);
    }

    /// <summary>
    /// The game's road pieces near the project's joining roads, summarised for diagnosis.
    /// </summary>
    public IEnumerable<object> GameRoadsAround()
    {
        var pieces = GameRoadPlacements();
        var project = new List<RoadDefinition>();
        project.AddRange(Roads.Values.Where(r => r.Joins));
        // The set is empty here, so replaced and deleted pieces are listed too.
        return GameRoadPieces.Near(pieces, project, new HashSet<string>(StringComparer.Ordinal), RoadProfileOf, GameRoadReach)
            .Select(r => new
            {
                kind = r.Id,
                vertices = r.Points.Length,
                length = MathF.Round(RoadSpline.Length(r.Points), 1),
                width = r.Profile.Outer,
                carriage = r.Profile.Carriage,
                from = new[] { r.Points[0].X, r.Points[0].Y },
                to = new[] { r.Points[^1].X, r.Points[^1].Y },
            });
    }

    /// <summary>
    /// Each deformed mesh placement with a point near the given spot, for diagnosing the stitching.
    /// </summary>
    public IEnumerable<object> GamePiecesNear(Vector2 at, float radius)
    {
        // Unlike GameRoadPlacements, this is not cached and keeps deformed meshes that are not
        // road pieces.
        var pieces = Document.ResidentSectors.Values.SelectMany(s => s.Placements)
            .Where(p => !p.Deformation.IsDefaultOrEmpty && p.Mesh is not null)
            .Select(p => (p, pts: GameRoadPieces.Line(p)))
            .Where(x => x.pts.Any(q => Vector2.Distance(new(q.X, q.Y), at) < radius));
        return pieces.Select(x => new
        {
            instance = x.p.Id,
            mesh = x.p.Mesh.Path,
            road = RoadBending.IsRoadPiece(x.p.Mesh.Path),
            width = RoadProfileOf(x.p.Mesh) is { } p ? p.Outer : -1,
            first = new float[] { x.pts[0].X, x.pts[0].Y, x.pts[0].Z },
            last = new float[] { x.pts[^1].X, x.pts[^1].Y, x.pts[^1].Z },
        });
    }

    private List<SourcePlacement> GameRoadPlacements()
    {
        // What is resident only changes when a sector arrives or leaves, and every edit bumps the
        // Revision as well, so the resident sectors are swept once per change, not every frame
        var key = (Document.Revision, Document.ResidentSectors.Count);
        // The cached list is shared by every caller until the key changes.
        if (key == _gameRoadPlacementsKey) return _gameRoadPlacements;
        _gameRoadPlacementsKey = key;
        return _gameRoadPlacements = Document.ResidentSectors.Values.SelectMany(s => s.Placements)
            .Where(p => !p.Deformation.IsDefaultOrEmpty && p.Mesh is not null
                && RoadBending.IsRoadPiece(p.Mesh.Path)).ToList();
    }

    /// <summary>
    /// A stable key per junction from one FNV-1a over the junction's key, with the two top bits
    /// set, so no junction changes its key when it is rebuilt.
    /// </summary>
    private static ulong JunctionKey(string key)
    {
        // 64-bit FNV-1a offset basis. Each UTF-16 char is mixed in whole, not byte by byte.
        ulong hash = 0xcbf29ce484222325UL;
        foreach (var c in JunctionPrefix + key)
        { hash ^= c; hash *= 0x100000001b3; }
        // The generation plays no part, so the same junction key always maps to the same asset
        // key.
        return hash |= 0x4000_0000_0000_0000 | 0x8000_0000_0000_0000;
    }

    /// <summary>
    /// Rebuilds the junction meshes from the plan, replacing the old ones in the assets; returns
    /// whether any asset was removed or added.
    /// </summary>
    private bool UpdateJunctionMeshes(JunctionPlan plan, long generation)
    {
        bool changed = false;
        // Every old junction is dropped, so this reports a change whenever any existed, even if
        // the plan is the same.
        foreach (var (key, _, _) in _junctionMeshes.Values)
        { _assets.Remove(key); changed = true; }
        _junctionMeshes.Clear();
        // Baking starts before the meshes are built. An unbaked style gives untextured parts now,
        // and the bake marks the roads dirty when it finishes.
        foreach (var style in plan.Junctions.Select(j => j.Style).Distinct()) EnsureJunctionTextures(style);
        foreach (var junction in plan.Junctions)
            try
            {
                var asset = JunctionAsset(junction, RoadJunctions.Mesh(junction), generation);
                var key = JunctionKey(junction.Key);
                _junctionMeshes[junction.Key] = (key, asset, junction.Center);
                _assets[key] = asset;
                changed = true;
            }
            catch (Exception e) when (e is ArgumentException or InvalidDataException) { Error = Loc.F("Junction: {0}", e.Message); }
        return changed;
    }

    /// <summary>
    /// One junction into an asset to draw and to raycast on: a part per surface (asphalt,
    /// sidewalk, kerb) bearing its road material and, once baked, its texture, placed relative
    /// to the junction's centre.
    /// </summary>
    private MeshAsset JunctionAsset(Junction junction, RoadJunctions.JunctionMesh mesh, long generation)
    {
        var parts = new List<MeshPart>();
        var textures = new List<SurfaceTexture>();
        // Null while the style is unbaked or still baking.
        var style = _junctionTextures.GetValueOrDefault(junction.Style);
        var groups = new[] { mesh.Asphalt, mesh.Sidewalk, mesh.Curb };
        for (int part = 0; part < groups.Length; part++)
        {
            // Empty surfaces add nothing, so parts and textures stay index-aligned with each other
            // but not with Materials.
            if (groups[part].Count == 0) continue;
            // New vertices per part, so each can bear its own Uv, and the indices follow
            var index = new Dictionary<uint, uint>();
            var vertices = new List<MeshVertex>();
            var uv = new List<Vector2>();
            var triangle = new uint[groups[part].Count];
            for (int i = 0; i < triangle.Length; i++)
            {
                var source = groups[part][i];
                if (!index.TryGetValue(source, out var destination))
                {
                    // Positions are relative to the centre. The instance translation adds the
                    // centre back.
                    index[source] = destination = (uint)vertices.Count;
                    vertices.Add(new(Coordinates.GameToView(mesh.Positions[(int)source] - junction.Center),
                        Coordinates.GameToView(mesh.Normals[(int)source])));
                    uv.Add(mesh.Uv[(int)source]);
                }
                triangle[i] = destination;
            }
            // The i + 2 bound leaves any trailing partial triangle untouched.
            for (int i = 0; i + 2 < triangle.Length; i += 3)
            { (triangle[i], triangle[i + 1]) = (triangle[i + 1], triangle[i]); } // flip the winding
            parts.Add(new(RoadJunctions.Materials[part].Material, 1, vertices.ToArray(), triangle) { Uv = uv.ToArray() });
            textures.Add(style?[part]);
        }
        var bounds = Bounds3.From(parts.SelectMany(p => p.Vertices).Select(v => v.Position));
        return new($"Junction · {junction.Arms.Length} roads", $"junction-{generation}", parts.ToArray(),
            bounds, "Generated in code")
        {
            PartTextures = textures.Any(t => t is not null) ? textures : null,
            // Flat tint, for what has no texture to read: unbaked, mid-way to load, or missing
            AppearanceColors = new Dictionary<string, Vector4[]>
            {
                ["default"] = parts.Select(p => p.Name == "asphalt"
                    ? new Vector4(0.24f, 0.24f, 0.25f, 1)
                    : new Vector4(0.52f, 0.51f, 0.50f, 1)).ToArray(),
            },
        };
    }

    /// <summary>
    /// The textures of one kind of junction, baked once in the background: a style is never
    /// baked twice.
    /// </summary>
    private async void EnsureJunctionTextures(JunctionStyle style)
    {
        // Without an index nothing can be baked, and nothing is recorded, so a later call tries
        // again.
        if (_junctionTextures.ContainsKey(style) || Index is not { } index) return;
        _junctionTextures[style] = null; // taken before the await: raised again, it is not joined twice
        try
        {
            // One 1024 bake per material slot, off the calling thread. A slot that fails yields
            // null while the others keep their textures.
            var textures = await Task.Run(() => Enumerable.Range(0, RoadJunctions.Materials.Length).Select(part =>
            {
                var layer = style[part];
                try
                {
                    return index.BakeMultilayer(
                        $"junction-{RoadJunctions.Materials[part].Material}-{PathHash(layer.Setup):x16}-{PathHash(layer.Mask):x16}",
                        PathHash(layer.Setup), PathHash(layer.Mask), 1024, _shutdown.Token);
                }
                catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException) { return null; }
            }).ToArray());
            _junctionTextures[style] = textures;
            // Makes the roads rebuild so the junctions pick up the new textures.
            _roadsDirty = true; 
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Adds the junctions missing from the assets; returning whether it added one, i.e. whether
    /// the view is to be re-uploaded.
    /// </summary>
    private bool AddJunctionAssets()
    {
        bool changed = false;
        // Puts back the same asset objects without rebuilding them.
        foreach (var (key, asset, _) in _junctionMeshes.Values)
            if (!_assets.ContainsKey(key)) { _assets[key] = asset; changed = true; }
        return changed;
    }

    /// <summary>
    /// All the junctions, each at its centre, as instances to draw.
    /// </summary>
    private void AddJunctionInstances(List<RenderPlacement> instances)
    {
        foreach (var (key, road) in _junctionMeshes)
        {
            var (meshKey, _, centre) = road;
            // The id carries the prefix, and the translation is the centre that the vertices were
            // made relative to.
            instances.Add(new(JunctionPrefix + key, meshKey,
                Matrix4x4.CreateTranslation(Coordinates.GameToView(centre)),
                false, false, 0, null, 0x1004A5A6AUL, 0, false));
        }
    }

    // Loading holds: following the camera, keeping what is loaded frozen, or holding an area.
    // The later two hand the streamer a fixed set of sectors, and nothing outside it loads.

    public LoadingHold Hold { get; private set; }

    public Vector3 HoldCentre { get; private set; }

    public float HoldRadius { get; private set; }

    public int HeldSectors => _held.Length;

    public int HoldLeftOut { get; private set; }

    public bool HoldLoading { get; private set; }

    public bool HoldOutside { get; private set; }

    /// <summary>
    /// Follow the camera again (the default): the streamer decides the bounds.
    /// </summary>
    public void FollowCamera()
    {
        // Already following: nothing is reset and no status is shown.
        if (Hold == LoadingHold.Follow) return;
        Hold = LoadingHold.Follow;
        _held = ImmutableArray<StreamingDescriptor>.Empty;
        HoldLeftOut = 0;
        HoldLoading = HoldOutside = false;
        // NaN never compares equal, so the next plan cannot be skipped as being at the same place.
        _nextPlan = 0; _plannedAt = new(float.NaN);
        Status = Loc.T("Loading follows the camera again.");
    }

    /// <summary>
    /// Freezes loading on what is loaded now: those sectors stay and nothing else loads.
    /// <see langword="false"/> when there is nothing loaded yet.
    /// </summary>
    public bool KeepLoaded()
    {
        if (_streamer is null) { Status = Loc.T("The world is not loaded yet."); return false; }
        // Only when following is the current set taken. From an area hold, that set and its centre
        // are kept as they are.
        if (Hold == LoadingHold.Follow)
        {
            if (_lastDesired.IsDefaultOrEmpty) { Status = Loc.T("The world is not loaded yet."); return false; }
            _held = _lastDesired;
            HoldCentre = Coordinates.ViewToGame(Camera.Eye);
        }
        Hold = LoadingHold.Keep;
        // Zero marks a hold that has no radius.
        HoldRadius = 0;
        HoldLeftOut = 0;
        // A frozen set is already loaded, so there is nothing to wait for.
        HoldLoading = false;
        _holdChanged = true;
        _nextHoldCheck = 0; // so the first check of what this found runs straight away
        Status = Loc.F("Loading frozen: the {0:N0} sectors loaded here stay and nothing else loads (World ▸ Loading to resume).", _held.Length);
        return true;
    }

    /// <summary>
    /// Loads the sectors within the radius of the camera, and nothing more: the streamer is handed
    /// this set alone, capped by the memory budget, until the hold is left.
    /// </summary>
    public bool HoldArea(float radius)
    {
        if (_streamer is null || Spatial is null) { Status = Loc.T("The world is not loaded yet."); return false; }
        // A non-finite radius falls back to DefaultHoldRadius. Any other radius is clamped.
        radius = float.IsFinite(radius) ? Math.Clamp(radius, MinHoldRadius, MaxHoldRadius) : DefaultHoldRadius;
        var centre = Coordinates.ViewToGame(Camera.Eye);
        var decided = NeighborhoodPolicy.ChooseArea(Spatial, centre, radius, int.MaxValue);
        // The memory budget still caps what is held; what is left out is counted and reported
        var cap = _streamer.Budgets.MaximumSectors;
        // Keeps the first cap entries in ChooseArea's order. For example, 1200 chosen with a cap
        // of 800 leaves 400 out.
        _held = decided.Length > cap ? decided[..cap] : decided;
        HoldLeftOut = decided.Length - _held.Length;
        Hold = LoadingHold.Area;
        HoldCentre = centre;
        HoldRadius = radius;
        HoldLoading = true; // released once the set has arrived in full, not before: see UpdateHold
        _holdChanged = true;
        _nextHoldCheck = 0;
        // The radius is remembered for the next session.
        Settings.HoldRadius = radius;
        Settings.Save();
        Status = Loc.F("Loading everything within {0:0} m of the camera ({1:N0} sectors); nothing else will load after that…",
            radius, _held.Length);
        return true;
    }

    /// <summary>
    /// Works out what a hold still is: whether the camera left what it was for (<see cref="HoldOutside"/>,
    /// shown next to it) and, while arriving, whether the set has all arrived.
    /// </summary>
    private void UpdateHold(double now)
    {
        if (Hold == LoadingHold.Follow || _streamer is null || now < _nextHoldCheck) return;
        // Checked at most every half second.
        _nextHoldCheck = now + 0.5;
        var eye = Coordinates.ViewToGame(Camera.Eye);
        // An empty set never counts as outside.
        bool nearby = _held.Length == 0; bool far = false;
        foreach (var d in _held)
        {
            // Only level 0 sectors decide where the hold is.
            if (d.Level != 0) continue;
            far = true;
            // Within 40 units of a held sector's bounds (1600 is 40 squared).
            if (SectorSpatialIndex.DistanceSquared(eye, d.GameBounds) <= 1600)
            { nearby = true; break; }
        }
        // Outside only if there was a level 0 sector and none was near.
        HoldOutside = far && !nearby;
        // While the new set has not yet been handed over, idle metrics would release the hold too
        // early.
        if (!HoldLoading || _holdChanged) return;
        var metrics = _streamer.Metrics;
        // Every stage must be idle, including the renderer's uploads below, before the set counts
        // as arrived.
        if (metrics.PendingSectors > 0 || metrics.PendingMeshes > 0 || metrics.DeferredMeshes > 0 || metrics.ActiveWorkers > 0) return;
        if (_renderer.PendingWorldUploads > 0) return;
        HoldLoading = false;
        // Budget errors are counted so a partial load is reported even when nothing was cut here.
        var budgeted = _streamer.Errors.Values.Count(e => e.Contains("budget", StringComparison.OrdinalIgnoreCase));
        Status = Loc.F("{0:0} m around this place are loaded ({1:N0} sectors): loading is frozen (World ▸ Loading to resume).",
                           HoldRadius, metrics.ResidentSectors)
                       + (HoldLeftOut > 0 || budgeted > 0
                           ? " " + Loc.T("Not everything fits in memory at this distance: the furthest parts were left out.") : "");
    }

    /// <summary>The project material bank; created in the state folder on first use.</summary>
    public MaterialStore MaterialBank
    {
        get
        {
            // Created once, so the Changed handler is attached only once.
            if (_materialBank is not null) return _materialBank;
            _materialBank = new MaterialStore(Path.Combine(StudioSettings.StateDirectory, "Materials"));
            _materialBank.Changed += () => MaterialVersion++;
            return _materialBank;
        }
    }

    /// <summary>
    /// Bumped whenever the material bank changes, so a listing of it is redone exactly when a
    /// material is added, changed or taken away.
    /// </summary>
    public long MaterialVersion { get; private set; }

    /// <summary>
    /// What a view resolves game meshes against: the game's materials, dressed with the project's
    /// material edits and bank. The cached dressed assets are dropped with it.
    /// </summary>
    private IMaterialSource DressedMaterials(IMaterialSource inner)
    {
        // Requires Index to be set.
        Index!.MaterialStore = MaterialBank;
        // The cached dressed assets were resolved against the previous source, so they are cleared
        // with it.
        _dressedAssets.Clear(); _dressedKeys.Clear();
        _dressedAdded = null;
        return _projectMaterials = new ProjectMaterialSource(inner, Index,
            key => _editedMaterials?.PartSlots(key, Index.PartSlots));
    }
}
