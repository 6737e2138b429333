/*
 * Exposes the session's streaming diagnostics and view toggles, applies variant selections by
 * saving them and evicting sectors the streamer drops, and turns collision shapes and occluder
 * meshes into debug lines and shaded triangles. Collision shapes are placed through their own
 * rotation and offset and then the actor transform; occluder meshes are merged once per mesh asset
 * and cached. Hover picking runs against collision or occluders depending on the edit layer and
 * builds a text label for the hit item.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>Project state and streaming of the sectors near the camera.</summary>
internal sealed partial class StudioSession : IDisposable
{
    public StudioSettings Settings { get; }
    public GameArchiveIndex? Index { get; private set; }
    public StreamingCatalog? Catalog { get; private set; }
    public SectorSpatialIndex? Spatial { get; private set; }
    public string? ProjectPath { get; private set; }
    public bool Busy { get; private set; }
    public bool Indexing { get; private set; }
    public bool Streaming => _streamer is not null;
    public string? LastExportDirectory { get; private set; }
    public string? SelectedId { get; private set; }

    // Diagnostic views of the streaming state.
    public IReadOnlyDictionary<ulong, LANVORIO.Core.MeshAsset> Assets => _assets;
    public IReadOnlyDictionary<ulong, string> AssetErrors => _assetErrors;
    public LANVORIO.Core.StreamingMetrics? StreamMetrics
    {
        get
        {
            var m = _streamer?.Metrics;
            if (m is null) return null;
            // Sectors still waiting to attach are counted as pending, so metrics showing 4 pending
            // with 2 waiting report 6; the record copy leaves the streamer's own metrics
            // untouched.
            return _attachWaiting > 0 ? m with { PendingSectors = m.PendingSectors + _attachWaiting } : m;
        }
    }
    public object? StreamerInspection => _streamer?.Inspect();
    public LANVORIO.Core.StreamingBudgets? Budgets => _streamer?.Budgets;
    public long CacheHits => _source is null ? 0 : _source.CacheHits;
    public object? SourceTimings => _source?.Timings;
    /// <summary>
    /// Without a streamer, each read returns a fresh empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<(bool Mesh, ulong Hash), string> StreamErrors => _streamer?.Errors
        ?? new Dictionary<(bool, ulong), string>();

    /// <summary>Show placeholder nodes. Changing it marks the scene for a rebuild.</summary>
    public bool ShowPlaceholders
    {
        get => _showPlaceholders;
        // The scene is marked dirty on every assignment, even when the value is unchanged.
        set { _showPlaceholders = value; _sceneDirty = true; }
    }

    /// <summary>Any scene mutation must rebuild; setting it also marks the rest state dirty.</summary>
    private bool _sceneDirty { get => _sceneDirtyFlag; set { _sceneDirtyFlag = value; if (value) _restDirty = true; } }
    public ViewDistance Distance { get; private set; }

    // City-wide distance proxies; toggling forces a re-plan.
    public bool DistantCity
    {
        get => _distantCity;
        set
        {
            if (_distantCity == value) return;
            _distantCity = value;
            // Zeroing the schedule and setting a NaN position clear the record of the last plan.
            _nextPlan = 0;
            _plannedAt = new System.Numerics.Vector3(float.NaN);
            _renderer.ShowDistantProxies = value;
        }
    }

    /// <summary>Switch the optional-node working set and evict the streamed sectors the
    /// streamer no longer holds.</summary>
    public void SetVariants(VariantSelection selection)
    {
        // An identical selection returns before anything is saved or evicted.
        if (Variants.SameAs(selection)) return;
        Variants = selection;
        Settings.AllVariants = selection.All;
        // Names are sorted case-insensitively so the saved list has a stable order.
        Settings.ShownVariants = selection.Names.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        Settings.Save();
        // Settings are saved even without a streamer; eviction runs only when the streamer accepts
        // the change.
        if (_streamer is null || !_streamer.SetVariants(selection)) return;
        // The hashes are copied to an array first because the loop removes entries from the same
        // set.
        foreach (var hash in _streamedSectors
            .Where(h => !_streamer.Sectors.ContainsKey(h))
            .ToArray())
        {
            Document.Evict(hash);
            _streamedSectors.Remove(hash);
            _bendedBySector.Remove(hash);
        }
        // Marks the scene for rebuild, invalidates the recorded stream revision and lets planning
        // run on the next pass.
        _sceneDirty = true; _streamRevision = -1; _nextPlan = 0;
    }

    /// <summary>Nearby optional nodes around the camera.</summary>
    public IReadOnlyList<NearbyVariant> NearbyVariants(float radius = 150)
        => _streamer is null
            ? System.Array.Empty<NearbyVariant>()
            : NeighborhoodPolicy.Nearby(_streamer.OffByDefault, Coordinates.ViewToGame(Camera.Eye), radius);

    public event System.Action? SceneChanged;
    public long SceneRevision { get; private set; }

    /// <param name="fills">null draws the lines only.</param>
    private static void AddShape(List<DebugLine> lines, List<DebugTriangle>? fills, ShapeMesh mesh,
        Matrix4x4 model, Vector4 lineColor, Vector4 fillColor, float alpha, Vector3 eye)
    {
        // Vertices are transformed once into game space, and their bounds are gathered for the
        // inside-the-shape test below.
        var wm = new Vector3[mesh.Vertices.Length];
        var lo = new Vector3(float.MaxValue); var hi = new Vector3(float.MinValue);
        for (var i = 0; i < wm.Length; i++)
        {
            wm[i] = Vector3.Transform(mesh.Vertices[i], model);
            lo = Vector3.Min(lo, wm[i]); hi = Vector3.Max(hi, wm[i]);
        }
        // Edges are stored as index pairs; a trailing unpaired index is ignored.
        for (var i = 0; i + 1 < mesh.Edges.Length; i += 2)
            lines.Add(new DebugLine(Coordinates.GameToView(wm[mesh.Edges[i]]),
                Coordinates.GameToView(wm[mesh.Edges[i + 1]]), lineColor));

        // No fill when the eye is inside the shape's bounds; it would cover the whole view.
        if (fills is null || alpha <= 0) return;
        // The bounds are padded by 0.3 on each axis: for a box spanning 0 to 2 on X, an eye at 2.2
        // counts as inside, while one at 2.4 does not.
        var inside = eye.X > lo.X - .3f && eye.Y > lo.Y - .3f && eye.Z > lo.Z - .3f
            && eye.X < hi.X + .3f && eye.Y < hi.Y + .3f && eye.Z < hi.Z + .3f;
        if (inside) return;
        // Indices are read in triples, and each triangle gets its own shaded colour from its
        // corners.
        for (var i = 0; i + 2 < mesh.Triangles.Length; i += 3)
        {
            var a = wm[mesh.Triangles[i]]; var b = wm[mesh.Triangles[i + 1]]; var c = wm[mesh.Triangles[i + 2]];
            fills.Add(new DebugTriangle(Coordinates.GameToView(a), Coordinates.GameToView(b), Coordinates.GameToView(c),
                Shaded(fillColor, a, b, c, alpha)));
        }
    }

    /// <summary>
    /// An empty preset name falls back to "World Static", which matches what the hidden-preset
    /// filter tests against.
    /// </summary>
    internal static string PresetOf(LANVORIO.Core.CollisionShape shape)
        => shape.Preset.Length > 0 ? shape.Preset : "World Static";

    private void AddCollisionActor(List<DebugLine> lines, List<DebugTriangle> fills,
        PlacementTransform actor, System.Collections.Immutable.ImmutableArray<LANVORIO.Core.CollisionShape> shapes,
        ulong cookedSector, Vector4? color, System.Collections.Immutable.ImmutableArray<int> disabled,
        float alpha, float lineDim, Vector3 eye,
        System.Collections.Generic.IReadOnlySet<string>? hidden = null)
    {
        var actorM = actor.GameMatrix;
        for (var i = 0; i < shapes.Length; i++)
        {
            var shape = shapes[i];
            // Shapes of a hidden preset are skipped.
            if (hidden is not null && hidden.Count > 0 && hidden.Contains(PresetOf(shape))) continue;
            // Disabled entries are indices into this shape array; a default or empty array
            // disables nothing.
            var off = !disabled.IsDefaultOrEmpty && disabled.Contains(i);
            // The disabled tint wins over an explicit colour, which wins over the preset colour.
            var tint = off ? DisabledCollision : color ?? CollisionPresets.Color(shape.Preset);
            // With System.Numerics row vectors, the shape rotation applies first, then the shape
            // offset, then the actor transform.
            var local = Matrix4x4.CreateFromQuaternion(shape.Rotation) * Matrix4x4.CreateTranslation(shape.Position) * actorM;
            var geom = ShapeGeometry(shape, cookedSector);
            // Shapes with no geometry are drawn as three axis lines, each 0.5 long, crossing at
            // the shape origin.
            if (geom is null)
            {
                var p = Vector3.Transform(Vector3.Zero, local);
                foreach (var axis in new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ })
                    lines.Add(new DebugLine(Coordinates.GameToView(p - axis * 0.25f), Coordinates.GameToView(p + axis * 0.25f), tint));
            }
            else
            {
                // Disabled shapes get zero fill alpha, so only their outline is drawn; outlines
                // are dimmed by lineDim.
                AddShape(lines, fills, geom, local, Dimmed(tint, lineDim), tint, off ? 0 : alpha, eye);
            }
        }
    }

    private static ShapeMesh OccluderShape(LANVORIO.Core.MeshAsset mesh)
        => OccluderShapes.GetValue(mesh, m =>
        {
            // Uses the first LOD mask, or 1 when the mesh lists none, and merges only the parts
            // carrying exactly that mask.
            var lod = m.LodMasks.FirstOrDefault(1u);
            var positions = new List<Vector3>();
            var indices = new List<int>();
            foreach (var part in m.Parts.Where(p => p.LodMask == lod))
            {
                // Indices are shifted by the vertices already collected: if the first part has 4
                // vertices, index 0 of the second part becomes 4.
                var first = positions.Count;
                // Positions are converted into game space, the space that AddShape and
                // OccluderSize transform from.
                foreach (var v in part.Vertices) positions.Add(Coordinates.ViewToGame(v.Position));
                foreach (var i in part.Indices) indices.Add((int)i + first);
            }
            var pos = positions.ToArray();
            var tri = indices.ToArray();
            return new ShapeMesh(pos, tri, FeatureEdges(pos, tri));
        });

    /// <summary>
    /// Returns the largest side of the instance's game-space bounding box; extents of 3, 1 and 2
    /// give 3.
    /// </summary>
    private static float OccluderSize(ShapeMesh mesh, PlacementTransform instance)
    {
        var min = new Vector3(float.MaxValue); var max = new Vector3(float.MinValue);
        var matrix = instance.GameMatrix;
        foreach (var v in mesh.Vertices)
        {
            var p = Vector3.Transform(v, matrix);
            min = Vector3.Min(min, p); max = Vector3.Max(max, p);
        }
        var d = max - min;
        return MathF.Max(d.X, MathF.Max(d.Y, d.Z));
    }

    private void UpdateLayerHover(Vector2? pixel, Vector2 viewport)
    {
        // A null pixel clears the hover; otherwise the pick follows the active edit layer.
        var hit = pixel is { } p
            ? Layer == EditLayer.Collision ? PickCollision(p, viewport) : PickOccluder(p, viewport)
            : null;
        _hoverShape = hit;
        HoverLabel = hit is null ? null : Document.TryGetObject(hit) is { } item ? Describe(item) : null;
    }

    private string Describe(ScenePlacement item)
    {
        if (item.IsCollision)
        {
            var shapes = item.CollisionShapes;
            // Extra shapes are summarised as a count, so three shapes read "+ 2 shapes" and two
            // read "+ 1 shape".
            var shapeText = shapes.IsDefaultOrEmpty ? "" : ShapeText(shapes[0]) +
                (shapes.Length > 1 ? Loc.F(" + {0} shape{1}", shapes.Length - 1, shapes.Length == 2 ? "" : "s") : "");
            var preset = shapes.IsDefaultOrEmpty ? "" : shapes[0].Preset.Length > 0 ? shapes[0].Preset : Loc.T("default preset");
            // The ".physmat" suffix is stripped from the material for display.
            var material = shapes.IsDefaultOrEmpty ? "" : shapes[0].Material.Length > 0 ? shapes[0].Material.Replace(".physmat", "") : Loc.T("default material");
            return $"{(item.AuthoredCollision is not null ? Loc.T("Project collision") : Loc.T("Game collision"))} · {item.Name}\n{shapeText}\n{preset} · {material}";
        }
        var type = OccluderType(item);
        var mesh = OccluderMesh(OccluderMeshHash(item));
        // The label shows the largest size across instances; with no instances, DefaultIfEmpty
        // yields 0.
        var size = mesh is null ? "" : $" · {OccluderInstances(item).Select(i => OccluderSize(OccluderShape(mesh), i)).DefaultIfEmpty().Max():0.#} m";
        // One node can hold several boxes through its instance offsets; without offsets it counts
        // as one.
        var count = item.Original?.InstanceOffsets is { IsDefaultOrEmpty: false } ? item.Original.InstanceOffsets.Length : 1;
        return $"{(item.Element is not null ? Loc.T("Project occluder") : Loc.T("Game occluder"))} · {item.Name}\n{type}{size}" +
            (count > 1 ? Loc.F(" · {0} boxes in one node", count) : "");
    }

    /// <summary>
    /// Sizes are stored as half-extents and radii, so lengths are doubled; a capsule with X 0.5 and
    /// Y 1 reads "Ø 1 m × 3 m", since its length includes both caps.
    /// </summary>
    private static string ShapeText(LANVORIO.Core.CollisionShape shape) => shape.Kind switch
    {
        CollisionShapeKind.Box => Loc.F("Box {0:0.##} × {1:0.##} × {2:0.##} m", shape.Size.X * 2, shape.Size.Y * 2, shape.Size.Z * 2),
        CollisionShapeKind.Sphere => Loc.F("Sphere Ø {0:0.##} m", shape.Size.X * 2),
        CollisionShapeKind.Capsule => Loc.F("Capsule Ø {0:0.##} m × {1:0.##} m", shape.Size.X * 2, (shape.Size.Y + shape.Size.X) * 2),
        CollisionShapeKind.Convex => Loc.T("Convex mesh"),
        _ => Loc.T("Triangle mesh")
    };
}
