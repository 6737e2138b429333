using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>
/// Collision authoring: the game's collision actors and the project's own collision, drawn on the
/// Collision layer (or everywhere with ShowCollision) within CollisionRange, coloured by preset.
/// The selection is drawn on top, the shape under the cursor is outlined; shapes are picked by the
/// ray, boxed in by the marquee, added, fitted to objects, made editable and edited.
/// </summary>
internal sealed partial class StudioSession
{
    /// <summary>One collision actor as the layer shows it: where it stands, its shapes and which of
    /// them are switched off.</summary>
    private sealed record CollisionItem(string Id, PlacementTransform Transform, ImmutableArray<CollisionShape> Shapes,
        ulong CookedSector, ImmutableArray<int> Disabled);

    private Task<(List<DebugLine>, List<DebugTriangle>, bool)>? _collisionBuild;
    private (int X, int Y, int Z, long Revision, long Selection, long Assets, float Range, bool Game, bool Project, int Heading, long Display) _collisionKey;
    private (int X, int Y, int Z, long Revision, long Selection, long Assets, float Range, bool Game, bool Project, int Heading, long Display) _collisionBuildKey;

    /// <summary>The collision actors within CollisionRange of the eye: the game's as the project
    /// edits them (deleted ones left out) and the project's, each behind its own toggle; hidden
    /// objects are left out.</summary>
    private List<CollisionItem> CollisionItems(Vector3 eye)
    {
        var items = new List<CollisionItem>();
        var range2 = CollisionRange * CollisionRange;
        var modified = Document.Project.Changes.Modified;
        if (ShowGameCollision)
            foreach (var sector in Document.ResidentSectors.Values)
                foreach (var actor in sector.CollisionActors)
                {
                    // The actor's own pose decides the cheap distance test; an edit moves it after.
                    if (Vector3.DistanceSquared(actor.Transform.Position, eye) > range2 * 4) continue;
                    var placement = sector.CollisionPlacement(actor);
                    // An edit made against another version of the node is not applied.
                    var edit = modified.GetValueOrDefault(placement.Id) is { } e && e.Source == placement.Source ? e : null;
                    var transform = edit?.Transform ?? actor.Transform;
                    if (edit?.Deleted == true || Vector3.DistanceSquared(transform.Position, eye) > range2 || !IsShown(placement.Id)) continue;
                    items.Add(new(placement.Id, transform, actor.Shapes, actor.CookedSector, edit?.DisabledShapes ?? []));
                }
        if (ShowProjectCollision)
            foreach (var collision in Document.Project.Changes.Collisions.Values)
                if (Vector3.DistanceSquared(collision.Transform.Position, eye) <= range2 && IsShown(collision.Id))
                    items.Add(new(collision.Id, collision.Transform, collision.Shapes, collision.CookedSector, []));
        return items;
    }

    /// <summary>A selected or hovered collision object as the layer shows it, at its planned pose
    /// while a move is previewed.</summary>
    private CollisionItem ItemOf(ScenePlacement o)
    {
        var transform = _previews?.TryGetValue(o.Id, out var planned) == true ? planned : o.Transform;
        var disabled = o.Original is null ? [] : Document.Project.Changes.Modified.GetValueOrDefault(o.Id)?.DisabledShapes ?? [];
        return new(o.Id, transform, o.CollisionShapes,
            o.AuthoredCollision?.CookedSector ?? o.Original?.Collision?.CookedSector ?? 0, disabled);
    }

    private void BuildCollisionOverlay()
    {
        // The Collision layer always shows collision; a zero range hides it everywhere.
        var show = (ShowCollision || Layer == EditLayer.Collision) && CollisionRange > 0;
        if (!show)
        {
            // Clearing the key forces a rebuild as soon as the overlay is shown again.
            _collisionKey = default;
            _collisionCapped = false;
            _renderer.SetStaticXray(0, null, 0, true);
            _renderer.SetStaticFill(1, null, 0);
            return;
        }
        var eye = Coordinates.ViewToGame(Camera.Eye);
        // The eye is quantised to 2 m cells, as for the occluders.
        var wanted = (X: (int)MathF.Floor(eye.X / 2), Y: (int)MathF.Floor(eye.Y / 2), Z: (int)MathF.Floor(eye.Z / 2),
            // Road meshes built since come in with the assets.
            Revision: Document.Revision, Selection: SelectionVersion, Assets: _assetsVersion, Range: CollisionRange, Game: ShowGameCollision,
            Project: ShowProjectCollision, Heading: Heading(_collisionCapped), Display: LayerDisplayVersion);
        if (_collisionBuild is { IsCompleted: true } finished)
        {
            _collisionBuild = null;
            if (finished.IsCompletedSuccessfully)
            {
                // The list built in the background becomes the one the renderer holds; the one it
                // held is kept to build into next time.
                _collisionSpare = _collisionLines;
                (_collisionLines, _collisionFills, _collisionCapped) = finished.Result;
                // The cap is known only now; the key takes the heading it makes, so a finished
                // build does not start another.
                _collisionKey = _collisionBuildKey;
                _collisionKey.Heading = Heading(_collisionCapped);
                _renderer.SetStaticXray(0, _collisionLines, ++_xrayVersion, CollisionXray);
                _renderer.SetStaticFill(1, _collisionFills, ++_fillVersion);
            }
        }
        if (wanted != _collisionKey && _collisionBuild is null)
        {
            // The actors are gathered here, on the UI thread; their geometry is cooked off it.
            var heading = Coordinates.ViewToGame(Camera.Eye + Camera.Forward) - eye;
            var items = CollisionItems(eye).Where(i => !_selectionSet.Contains(i.Id))
                .Select(i => (Rank: Rank(i.Transform.Position, eye, heading), Item: i)).ToList();
            // The project's roads bring collision of their own: boxes over each bent segment.
            var roads = new List<(Vector3 Place, MeshAsset Mesh, ImmutableArray<Matrix4x4> Frames)>();
            if (ShowProjectCollision)
                foreach (var road in _roadMeshes.Values)
                    if (road is { Road.IsCable: false })
                        foreach (var (_, mesh, place, frames) in road.Segments)
                            if (Vector3.DistanceSquared(place, eye) <= CollisionRange * CollisionRange) roads.Add((place, mesh, frames));
            var hidden = HiddenCollisionPresets.ToHashSet(StringComparer.Ordinal);
            var faded = FadeUnselected && Layer == EditLayer.Collision && _selectionSet.Count > 0;
            var lines = _collisionSpare;
            _collisionBuildKey = wanted;
            _collisionBuild = Task.Run<(List<DebugLine>, List<DebugTriangle>, bool)>(() =>
            {
                lines.Clear();
                var fills = new List<DebugTriangle>();
                var (alpha, dim) = faded ? (FadedAlpha, 0.30f) : (FillAlpha, 0.9f);
                // The nearest actors in view come first, so a capped overlay keeps them.
                items.Sort((a, b) => a.Rank.CompareTo(b.Rank));
                foreach (var (_, item) in items)
                {
                    if (lines.Count >= MaximumCollisionLines) return (lines, fills, true);
                    AddCollisionActor(lines, fills, item.Transform, item.Shapes, item.CookedSector, null, item.Disabled, alpha, dim, eye, hidden);
                }
                foreach (var (place, mesh, frames) in roads)
                {
                    if (lines.Count >= MaximumCollisionLines) return (lines, fills, true);
                    // Worked out once per bent mesh and kept with it.
                    var shapes = RoadShapeCache.GetValue(mesh, m => new RoadShapeSet(RoadCollision.Shapes(m, frames))).Shapes;
                    AddCollisionActor(lines, fills, PlacementTransform.Identity with { Position = place }, shapes, 0, ProjectCollision, [], alpha, dim, eye, hidden);
                }
                return (lines, fills, false);
            });
        }
        // The selection goes on top, filled and brighter, and the shape a click would select is
        // outlined.
        foreach (var selected in CachedSelection())
            if (!selected.Deleted && selected.IsCollision) AddCollisionItem(ItemOf(selected), SelectedCollision, SelectedAlpha, eye);
        if (Layer == EditLayer.Collision && _hoverShape is { } hover && !_selectionSet.Contains(hover)
            && Document.TryGetObject(hover) is { Deleted: false, IsCollision: true } nominee)
            AddCollisionItem(ItemOf(nominee), HoverOutline, HoverAlpha, eye);
    }

    private void AddCollisionItem(CollisionItem item, Vector4 color, float alpha, Vector3 eye) =>
        AddCollisionActor(_renderer.OverlayLines, _renderer.OverlayFills, item.Transform, item.Shapes, item.CookedSector,
            color, item.Disabled, alpha, 1f, eye);

    /// <summary>What a click on the Collision layer selects: the nearest collision shape the ray
    /// crosses, among those the layer shows (shapes of hidden presets aside).</summary>
    public string? PickCollision(Vector2 pixel, Vector2 viewport)
    {
        if (GameRay(pixel, viewport) is not { } ray || !(CollisionRange > 0)) return null;
        string? best = null;
        var nearest = float.PositiveInfinity;
        foreach (var item in CollisionItems(ray.Origin))
        {
            if (IsLocked(item.Id)) continue;
            var actor = item.Transform.GameMatrix;
            foreach (var shape in item.Shapes)
            {
                if (HiddenCollisionPresets.Count > 0 && HiddenCollisionPresets.Contains(PresetOf(shape))) continue;
                if (ShapeGeometry(shape, item.CookedSector) is not { } mesh) continue;
                var model = Matrix4x4.CreateFromQuaternion(shape.Rotation) * Matrix4x4.CreateTranslation(shape.Position) * actor;
                if (ShapeHit(ray, mesh, model) is { } distance && distance < nearest) (nearest, best) = (distance, item.Id);
            }
        }
        return best;
    }

    /// <summary>Where a game-space ray first crosses a shape's triangles (either face), in ray
    /// lengths; null when it misses.</summary>
    private static float? ShapeHit(Ray3 ray, ShapeMesh mesh, Matrix4x4 model)
    {
        if (!Matrix4x4.Invert(model, out var inverse)) return null;
        // In the shape's own frame; the direction is left unnormalised so distances stay the ray's.
        var origin = Vector3.Transform(ray.Origin, inverse);
        var direction = Vector3.TransformNormal(ray.Direction, inverse);
        float? best = null;
        for (var i = 0; i + 2 < mesh.Triangles.Length; i += 3)
        {
            var t = MeshSelection.Intersect(origin, direction, mesh.Vertices[mesh.Triangles[i]],
                mesh.Vertices[mesh.Triangles[i + 1]], mesh.Vertices[mesh.Triangles[i + 2]]);
            if (t is not null && (best is null || t < best)) best = t;
        }
        return best;
    }

    /// <summary>Rectangle selection on the Collision layer: every shown collision actor within
    /// CollisionRange whose position projects inside the rectangle.</summary>
    private List<string> CollisionInRectangle(Vector2 min, Vector2 max, CameraFrame frame, Vector2 viewport) =>
        CollisionItems(Coordinates.ViewToGame(Camera.Eye))
            .Where(i => Project(i.Transform.Position, frame, viewport) is { } pixel
                && pixel.X >= min.X && pixel.Y >= min.Y && pixel.X <= max.X && pixel.Y <= max.Y)
            .Select(i => i.Id)
            .ToList();

    /// <summary>Adds a free-standing box, sphere or capsule collision of a metre or two, resting on
    /// the given game position, and selects it.</summary>
    public string? AddCollisionAt(CollisionShapeKind kind, Vector3 gamePosition)
    {
        // Size is the half-extents; a capsule lies along its X axis, with radius X and half-length Y.
        Vector3? size = kind switch
        {
            CollisionShapeKind.Box => new Vector3(1f, 1f, 1f),
            CollisionShapeKind.Sphere => new Vector3(1f, 0f, 0f),
            CollisionShapeKind.Capsule => new Vector3(0.5f, 1f, 0f),
            _ => null,
        };
        if (size is not { } half)
        {
            Error = Loc.T("Add a box, a sphere or a capsule: mesh collision comes from the game (make it editable).");
            return null;
        }
        // The shape rests on the point: lifted by its own half height.
        var lift = kind == CollisionShapeKind.Box ? half.Z : half.X;
        var names = Document.Project.Changes.Collisions.Values.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var collision = new AuthoredCollision(AuthoredCollision.NewId(), UniqueName(Loc.F("{0} collision", kind), names),
            PlacementTransform.Identity with { Position = gamePosition + new Vector3(0, 0, lift) },
            [new CollisionShape(kind, Vector3.Zero, Quaternion.Identity, half)]);
        string? id = null;
        if (Apply(() => id = Document.AddCollision(collision, Loc.T("Add collision"))))
        {
            Select(id);
            Status = Loc.F("{0} added: move and scale it to what should stop the player.", collision.Name);
        }
        return id;
    }

    /// <summary>Gives every selected mesh a box collision that fits its model, attached to it, as
    /// one undo step; the new collisions become the selection. Returns how many were made.</summary>
    public int FitCollisionToSelection()
    {
        var names = Document.Project.Changes.Collisions.Values.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var collisions = new List<AuthoredCollision>();
        foreach (var o in EditableSelection(Loc.T("fitted")))
        {
            if (o.IsCollision || o.Mesh is not { } mesh || !_assets.TryGetValue(MeshKeyFor(o.Id, mesh), out var asset)) continue;
            // The model's box in its own game axes: view corners turned back to game space.
            var local = GameBox(asset.Bounds);
            // A flat model still gets a box a few centimetres thick.
            var half = Vector3.Max(local.Size / 2, new Vector3(0.02f));
            collisions.Add(new AuthoredCollision(AuthoredCollision.NewId(), UniqueName(Loc.F("{0} collision", o.Name), names),
                o.Transform, [CollisionShape.Box(half, local.Center)]) { AttachedTo = o.Id });
        }
        if (collisions.Count == 0)
        {
            Status = Loc.T("Select the meshes to fit collision to (their models must be loaded).");
            return 0;
        }
        if (AddBatch([], [], collisions, collisions.Count == 1 ? Loc.T("Fit collision") : Loc.F("Fit {0} collisions", collisions.Count)) is null)
            return 0;
        Status = Loc.F("{0} collision box{1} fitted: each is attached to its mesh.", collisions.Count, collisions.Count == 1 ? "" : "es");
        return collisions.Count;
    }

    /// <summary>Turns a game collision actor into a project collision that replaces it (the shapes
    /// it has switched off are left out) and selects it; a project collision is already editable.
    /// Returns the editable collision's id, or null.</summary>
    public string? MakeCollisionEditable(string id)
    {
        var scene = Document.TryGetObject(id);
        if (scene?.AuthoredCollision is not null) return id;
        if (scene?.Original is not { IsCollisionActor: true, Collision: { } actor })
        {
            Error = Loc.T("Only a collision can be made editable.");
            return null;
        }
        var disabled = Document.Project.Changes.Modified.GetValueOrDefault(id)?.DisabledShapes ?? [];
        var shapes = scene.CollisionShapes.Where((_, i) => disabled.IsDefault || !disabled.Contains(i)).ToImmutableArray();
        var names = Document.Project.Changes.Collisions.Values.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var collision = new AuthoredCollision(AuthoredCollision.NewId(), UniqueName(scene.Name ?? Loc.T("Collision"), names), scene.Transform, shapes)
        {
            CookedSector = shapes.Any(s => s.IsMesh) ? actor.CookedSector : 0,
            AttachedTo = Document.LinkedTo(id),
        };
        string? created = null;
        if (!Apply(() => created = Document.ReplaceWithCollision(id, collision))) return null;
        Select(created);
        Status = Loc.T("The game collision is now a project collision that replaces it (Ctrl+Z restores the original).");
        return created;
    }

    /// <summary>Switches one shape of a game collision actor off or back on; the exported mod
    /// leaves the disabled ones out.</summary>
    public void SetCollisionShapeEnabled(string id, int index, bool enabled)
    {
        if (Apply(() => Document.SetShapeEnabled(id, index, enabled)))
            Status = enabled ? Loc.F("Shape {0} is on again.", index + 1) : Loc.F("Shape {0} is off: the game leaves it out.", index + 1);
    }

    /// <summary>Replaces a project collision with its edited version, as one undo step.</summary>
    public bool UpdateCollision(AuthoredCollision collision, string name) =>
        Apply(() => Document.UpdateCollision(collision, Loc.T(name)));
}
