using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Export;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>The roads as drawn meshes: each road's template bent along it piece by piece, the way
/// the export lays it, and the junctions where roads meet.</summary>
internal sealed partial class StudioSession
{
    /// <summary>The roads the meshes were last built from, and how many sectors were resident then
    /// (the game's pieces the junctions join come with them).</summary>
    private List<RoadDefinition> _roadsBuilt = [];
    private int _roadsBuiltResident = -1;
    private double _nextRoadAssets;
    private long _roadGeneration;

    /// <summary>The roads as they are drawn: the project's, each with its uncommitted shape while it
    /// is being edited, and the ghost of one being drawn in place of the road it extends.</summary>
    private IEnumerable<RoadDefinition> DrawnRoads(RoadDefinition? ghost)
    {
        foreach (var id in Roads.Keys)
            if (id != ghost?.Id && RoadById(id) is { } road) yield return road;
        if (ghost is not null) yield return ghost;
    }

    /// <summary>How many pieces of its template the road is drawn with; 0 until the template is in.</summary>
    public int RoadSegmentCount(string roadId) => _roadMeshes.GetValueOrDefault(roadId)?.Segments.Length ?? 0;

    /// <summary>Reads a road template's mesh and the street textures its junctions are baked with,
    /// once, in the background; the roads are rebuilt when it arrives. A template that cannot be
    /// read keeps its reason in <see cref="RoadTemplateError"/>.</summary>
    private async void LoadRoadTemplate(MeshReference template)
    {
        var hash = template.Hash;
        if (_roadTemplates.ContainsKey(hash) || _roadTemplateErrors.ContainsKey(hash) || Index is not { } index
            || !_roadTemplateLoading.Add(hash)) return;
        try
        {
            // Road pieces carry a rig, so the mesh is read as the prop renderer reads skinned ones.
            var mesh = await index.ReadMeshConcurrentAsync(hash, _shutdown.Token);
            _roadStyles[hash] = JunctionStyle.Of(await Task.Run(() => index.StreetLayers(hash)));
            _roadTemplates[hash] = mesh;
            _roadsDirty = true;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            _roadTemplateErrors[hash] = e.Message;
        }
        catch (OperationCanceledException) { }
        finally { _roadTemplateLoading.Remove(hash); }
    }

    /// <summary>Rebuilds what changed of the road meshes: a road is bent anew when its record, its
    /// template or its junction gaps change, and the junctions are planned again whenever a road
    /// or the resident sectors change.</summary>
    private void UpdateRoadAssets(double now)
    {
        var drawn = DrawnRoads(_roadGhost).ToList();
        if (!_roadsDirty && Document.ResidentSectors.Count == _roadsBuiltResident
            && drawn.Count == _roadsBuilt.Count && drawn.Zip(_roadsBuilt).All(p => ReferenceEquals(p.First, p.Second))) return;
        // A road under a drag, or the ghost of one being drawn, changes every frame: it is rebuilt
        // ten times a second at most.
        if ((_roadPreview is not null || _roadGhost is not null) && now < _nextRoadAssets) return;
        _nextRoadAssets = now + 0.1;
        _roadsDirty = false;
        _roadsBuilt = drawn;
        _roadsBuiltResident = Document.ResidentSectors.Count;
        foreach (var road in drawn)
            if (!_roadTemplates.ContainsKey(road.Template.Hash)) LoadRoadTemplate(road.Template);
        Junctions = PlanJunctions(drawn);
        var changed = UpdateJunctionMeshes(Junctions, ++_roadGeneration);
        var live = new HashSet<string>(StringComparer.Ordinal);
        foreach (var road in drawn)
        {
            if (!_roadTemplates.TryGetValue(road.Template.Hash, out var template)) continue;
            live.Add(road.Id);
            // Only a road that joins others is cut where a junction takes its place.
            var gaps = road.Joins ? Junctions.GapsOf(road.Id) : [];
            if (_roadMeshes.GetValueOrDefault(road.Id) is { } built && ReferenceEquals(built.Road, road) && built.Gaps.SequenceEqual(gaps)) continue;
            changed |= RemoveRoadMeshes(road.Id);
            try
            {
                var meshes = BendRoad(road, template, gaps);
                _roadMeshes[road.Id] = meshes;
                foreach (var (key, mesh, _, _) in meshes.Segments) _assets[key] = mesh;
                changed = true;
            }
            catch (Exception e) when (e is ArgumentException or InvalidDataException) { Error = Loc.F("{0}: {1}", road.Name, e.Message); }
        }
        foreach (var id in _roadMeshes.Keys.Where(id => !live.Contains(id)).ToArray()) changed |= RemoveRoadMeshes(id);
        if (!changed) return;
        _gridDirty = true;
        SetWorldAssets();
        _sceneDirty = true;
    }

    /// <summary>The road's template laid along it in pieces, each bent onto its stretch of the road
    /// and keyed by its placement id, as the export lays them.</summary>
    private static RoadMeshes BendRoad(RoadDefinition road, MeshAsset template, ImmutableArray<(float, float)> gaps)
    {
        var axis = road.IsCable ? RoadBending.Axis.X : RoadBending.AxisOf(template.ResourcePath);
        var segments = ModExporter.Segments(road, template, axis, gaps).Select(segment =>
            (BendedKey(RoadPrefix + segment.Id),
             road.IsCable ? CableBending.Deform(template, segment.Frames, road.Name) : RoadBending.Deform(template, segment.Frames, road.Name, axis),
             segment.Origin, segment.Frames)).ToArray();
        return new RoadMeshes(road, gaps, segments);
    }

    /// <summary>Takes a road's pieces out of the assets; whether it had any.</summary>
    private bool RemoveRoadMeshes(string roadId)
    {
        if (!_roadMeshes.Remove(roadId, out var meshes) || meshes is null) return false;
        foreach (var (key, _, _, _) in meshes.Segments) _assets.Remove(key);
        return true;
    }

    /// <summary>Puts the road pieces and junctions back into assets that were rebuilt from the
    /// streamer; whether any was missing.</summary>
    private bool AddRoadAssets()
    {
        var changed = AddJunctionAssets();
        foreach (var meshes in _roadMeshes.Values)
            foreach (var (key, mesh, _, _) in meshes!.Segments)
                if (!_assets.ContainsKey(key)) { _assets[key] = mesh; changed = true; }
        return changed;
    }

    /// <summary>Every shown road's pieces, each at its origin (the selected road's marked), and the
    /// junctions between them.</summary>
    private void AddRoadInstances(List<RenderPlacement> instances)
    {
        foreach (var (id, meshes) in _roadMeshes)
        {
            if (meshes is null || !IsShown(id)) continue;
            for (int i = 0; i < meshes.Segments.Length; i++)
            {
                var (key, _, origin, _) = meshes.Segments[i];
                instances.Add(new(RoadPrefix + id + ":" + i, key, Matrix4x4.CreateTranslation(Coordinates.GameToView(origin)),
                    id == SelectedRoadId, false, 0, null, 0x1004A5A6AUL, 0, false));
            }
        }
        AddJunctionInstances(instances);
    }

    /// <summary>Looks at the whole road from above its middle, far enough to take it all in.</summary>
    public void FrameRoad(RoadDefinition road)
    {
        var half = RoadTemplateHalfWidth(road.Template) ?? 3f;
        var bounds = Bounds3.From(RoadSpline.Sample(road.Points, 1f).Select(Coordinates.GameToView));
        Camera.Frame(new Bounds3(bounds.Min - new Vector3(half), bounds.Max + new Vector3(half)));
        _nextPlan = 0;
    }
}
