using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>
/// Editor state on top of the loaded document and the camera. The renderer, the input, the toolbar
/// and the inspector all talk to this class instead of poking at each other.
/// </summary>
internal sealed partial class StudioSession : IDisposable
{
    /// <summary>
    /// Copies the loaded objects with these ids into a library piece, turning the selection into a
    /// prefab to place elsewhere. <paramref name="pivot"/> is already in game coordinates, with z
    /// the height; left out, it is the centre of the footprints at their lowest height.
    /// </summary>
    public (Prefab Prefab, List<string> Skipped) CapturePrefab(IEnumerable<string> ids, string name, Vector3? pivot)
    {
        // Duplicate ids are captured once, and ids that don't resolve to a live placement are
        // dropped before anything else is checked.
        var placements = ids.Distinct().Select(Document.TryGetObject).OfType<ScenePlacement>()
                            .Where(o => !o.Deleted).ToList();
        if (placements.Count == 0)
        {
            throw new InvalidOperationException("Nothing to capture: none of these objects is loaded.");
        }

        // The default pivot is the mean x and y of the positions, taken at the lowest z. Positions
        // (0,0,2) and (4,2,5) give (2,1,2).
        var at = pivot ?? new Vector3(placements.Average(o => o.Transform.Position.X),
                                      placements.Average(o => o.Transform.Position.Y),
                                      placements.Min(o => o.Transform.Position.Z));
        Matrix4x4.Invert(Matrix4x4.CreateTranslation(at), out var inverse);

        var items = new List<PrefabItem>();
        var skipped = new List<string>();
        foreach (var o in placements)
        {
            // The object's matrix followed by the inverse pivot translation gives its transform
            // relative to the pivot, which is what lets the pivot land on the placement point.
            var local = PlacementTransform.FromGameMatrix(o.Transform.GameMatrix * inverse);
            if (o.IsCollision)
            {
                // Disabled shapes are left out: the prefab is the state the designer is placing.
                var shapes = o.CollisionShapes;
                var off = Document.Project.Changes.Modified.GetValueOrDefault(o.Id)?.DisabledShapes;
                // Disabled indices count into the original's shape list, so they apply only when
                // there is an original, and they filter by position.
                if (o.Original is not null && off is { IsDefaultOrEmpty: false } disabled)
                {
                    shapes = shapes.Where((_, i) => !disabled.Contains(i)).ToImmutableArray();
                }

                // When every shape is disabled, the object is skipped rather than captured empty.
                if (shapes.IsDefaultOrEmpty)
                {
                    skipped.Add(Loc.F("{0} (no shape)", o.Id));
                    continue;
                }

                // The authored sector comes first, then the original's, then 0; it is kept only
                // when some shape is a mesh.
                var sector = o.AuthoredCollision?.CookedSector ?? o.Original?.Collision?.CookedSector ?? 0;
                items.Add(new PrefabItem("collision", o.Name, local)
                {
                    Shapes = shapes,
                    CookedSector = shapes.Any(s => s.IsMesh) ? sector : 0
                });
            }
            else if (o.ElementProperties is { } p)
            {
                // A sound emitter is a child node of its game node: copying it about on its own
                // strands it, so it stays with its parent.
                if (p.Kind == ElementKind.SoundEmitter)
                {
                    skipped.Add(Loc.F("{0} (sound emitters stay with their game node)", o.Id));
                    continue;
                }

                items.Add(new PrefabItem("element", o.Name, local) { Element = p });
            }
            else if (o.Original?.Entity is { } entity)
            {
                items.Add(new PrefabItem("element", o.Name, local)
                {
                    Element = ElementProperties.Preset(entity.IsDoor ? ElementKind.Door : ElementKind.Entity) with
                    {
                        Resource = entity.Template,
                        Appearance = entity.Appearance,
                        Door = entity.Door
                    }
                });
            }
            else if (o.Mesh is not null)
            {
                // Occluder state and overridden materials travel with the mesh.
                items.Add(new PrefabItem("mesh", o.Name, local)
                {
                    Mesh = o.Mesh,
                    Occluder = o.Added?.Occluder,
                    Materials = o.Added?.Materials is { IsDefaultOrEmpty: false } m ? m : ImmutableArray<SlotMaterial>.Empty
                });
            }
            else
            {
                skipped.Add($"{o.Id} ({KindOf(o)})");
            }
        }

        // Reached when every object was skipped; in that case the skipped list is not returned.
        if (items.Count == 0)
        {
            throw new InvalidOperationException("Nothing in this selection can be part of a prefab.");
        }

        // The project materials the items name, carried along with the prefab.
        var materials = items.SelectMany(i => i.Materials).Select(s => s.Material).Distinct(StringComparer.Ordinal)
                             .Select(id => Document.Materials.GetValueOrDefault(id)).OfType<ProjectMaterial>().ToImmutableArray();
        return (new Prefab(1, name, items.ToImmutableArray()) { Materials = materials }, skipped);
    }

    /// <summary>
    /// Places a copy of a library piece at a transform (its pivot goes there): a new document
    /// operation, so ctrl+Z removes it. <paramref name="select"/> selects the added objects.
    /// </summary>
    public IReadOnlyList<string> PlacePrefab(Prefab prefab, PlacementTransform at, bool select = true)
    {
        return PlacePrefabs(prefab, [at], Loc.F("Place prefab {0}", prefab.Name), select);
    }

    /// <summary>
    /// Places one copy of the prefab per transform in a single document operation: ctrl+Z takes
    /// the whole series back. Element and collision names are made unique over the session's own.
    /// </summary>
    public IReadOnlyList<string> PlacePrefabs(Prefab prefab, IReadOnlyList<PlacementTransform> places,
        string undoName, bool select = true)
    {
        var added = new List<AuthoredPlacement>();
        var elements = new List<AuthoredElement>();
        var collisions = new List<AuthoredCollision>();
        // A default ImmutableArray cannot be enumerated, so it becomes an empty one.
        var materials = prefab.Materials.IsDefault ? ImmutableArray<ProjectMaterial>.Empty : prefab.Materials;
        // Taken already, so a copy of the very element being copied comes out as "<name> 2".
        var named = Elements.Values.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var collisionNamed = Document.Project.Changes.Collisions.Values.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Appends " 2", " 3" and so on until the name is free (ignoring case), then reserves it,
        // so copies within one batch differ too. With "Lamp" and "Lamp 2" taken, the next is "Lamp
        // 3".
        string Unique(string name, HashSet<string> used)
        {
            var n = name;
            for (var i = 2; used.Contains(n); i++)
            {
                n = $"{name} {i}";
            }

            used.Add(n);
            return n;
        }

        foreach (var at in places)
        {
            foreach (var item in prefab.Items)
            {
                var t = at.Apply(item.Transform);
                switch (item.Kind)
                {
                    // An item that fails these guards throws before AddBatch, so one bad item
                    // aborts the whole series and nothing is added.
                    case "mesh" when item.Mesh is { } reference:
                        added.Add(new AuthoredPlacement(
                            EditorDocument.NewObjectId(), item.Name, reference, t)
                        {
                            Occluder = item.Occluder,
                            // Kept only where it still makes a difference once placed.
                            Materials = CompactOverrides(item.Materials)
                        });
                        break;
                    case "element" when item.Element is { } element:
                        elements.Add(new AuthoredElement(AuthoredElement.NewId(), Unique(item.Name, named), element, t));
                        break;
                    case "collision" when !item.Shapes.IsDefaultOrEmpty:
                        collisions.Add(new AuthoredCollision(
                            AuthoredCollision.NewId(), Unique(item.Name, collisionNamed), t, item.Shapes)
                        {
                            CookedSector = item.CookedSector
                        });
                        break;
                    default:
                        throw new InvalidDataException("Unknown prefab item: " + item.Kind);
                }
            }
        }

        // Materials travel with the pieces that name them.
        return AddBatch(added, elements, collisions, undoName, select, materials);
    }

    /// <summary>
    /// Applies one change to a road's parameters (road by id), as one undo step.
    /// </summary>
    public bool EditRoad(string id, Func<RoadDefinition, RoadDefinition> change, string name)
    {
        if (!Roads.TryGetValue(id, out var previous))
        {
            Error = Loc.F("No such road: {0}", id);
            return false;
        }

        var moved = change(previous);
        // An equal definition commits nothing and makes no undo step, but it still counts as
        // success.
        if (moved == previous)
        {
            return true;
        }

        CommitRoad(moved, name);
        // CommitRoad reports failure through Error, so success is read from it.
        return Error.Length == 0;
    }

    /// <summary>Sets the camera from game coordinates: the way placements and the outliner see them.</summary>
    public void SetCameraGame(Vector3 eye, float headingDegrees, float pitchDegrees)
    {
        Camera.Yaw = headingDegrees * MathF.PI / 180f;
        // Pitch is clamped short of ±90° so the camera never looks straight up or down. The sign
        // flips because positive game pitch is negative camera pitch; CameraGame flips it back, so
        // pitch reads back clamped.
        Camera.Pitch = -Math.Clamp(pitchDegrees, -89.5f, 89.5f) * MathF.PI / 180f;
        Camera.SetEye(Coordinates.GameToView(eye));
        _nextPlan = 0;
    }

    /// <summary>The camera in game coordinates: where it is, its heading and pitch, and where it looks.</summary>
    public (Vector3 At, float Heading, float Pitch, Vector3 Forward) CameraGame()
    {
        var forward = Coordinates.ViewToGame(Camera.Forward);
        return (Coordinates.ViewToGame(Camera.Eye), Camera.Yaw * 180f / MathF.PI,
            -Camera.Pitch * 180f / MathF.PI, forward);
    }

    /// <summary>Heading and pitch towards a point, in the game's degrees.</summary>
    public static (float Heading, float Pitch) HeadingTowards(Vector3 from, Vector3 to)
    {
        var direction = to - from;
        // Normalising a near-zero vector would give NaN, so a target on top of the source yields a
        // level heading of 0.
        if (direction.LengthSquared() < 1e-8f)
        {
            return (0, 0);
        }

        direction = Vector3.Normalize(direction);
        // Heading 0 looks along +y and grows towards -x: a target along -x gives 90, along +x
        // gives -90. The clamp keeps Asin from NaN when rounding pushes z just past 1. A direction
        // of (0,1,1) gives a pitch of 45.
        return (MathF.Atan2(-direction.X, direction.Y) * 180f / MathF.PI,
            MathF.Asin(Math.Clamp(direction.Z, -1, 1)) * 180f / MathF.PI);
    }

    /// <summary>The pivot of the gizmo for two and more objects: the centre of the selection, or the first one.</summary>
    public PivotMode Pivot { get; set; }

    /// <summary>The union of the selection's bounds, in view space; refreshed with the selection, not every frame.</summary>
    private Bounds3? SelectionViewBounds()
    {
        // Either a selection change or a document edit changes the key, and the bounds are then
        // recomputed.
        var key = SelectionVersion * 1_000_003 + Document.Revision;
        if (_selectionBounds is { } cached && cached.Item1 == key)
        {
            return cached.Item2;
        }

        var game = GroupBounds(_selection);
        Bounds3? view = game is not { } gb ? null : ToView(gb);
        _selectionBounds = (key, view);
        return view;
    }

    private static Bounds3 ToView(Bounds3 game)
    {
        // The conversion can reorder or flip axes, so the converted corners are sorted again into
        // a min and a max per axis.
        var a = Coordinates.GameToView(game.Min);
        var b = Coordinates.GameToView(game.Max);
        return new Bounds3(Vector3.Min(a, b), Vector3.Max(a, b));
    }

    /// <summary>
    /// The gizmo of the selection under drag: the origin of the single object, or the centre the
    /// user chose when there are two or more (Blender's Pivot Point). With <paramref name="local"/>
    /// the frame takes the lead object's rotation.
    /// </summary>
    public Matrix4x4? GizmoPivot(bool local)
    {
        if (Selected is not { } lead)
        {
            return null;
        }

        // During a drag, the previewed transform stands in for the lead's stored one.
        var origin = Preview ?? lead.Transform;
        var viewMatrix = origin.ViewMatrix;
        // A single object, the Origin mode or missing bounds all use the lead's full matrix,
        // rotation included, whatever local says.
        if (Pivot == PivotMode.Active || _selection.Count < 2 || SelectionViewBounds() is not { } bounds)
        {
            return viewMatrix;
        }

        var frame = Matrix4x4.Identity;
        // When the matrix cannot be decomposed, the frame stays world-aligned.
        if (local && Matrix4x4.Decompose(viewMatrix, out _, out var rotation, out _))
        {
            frame = Matrix4x4.CreateFromQuaternion(rotation);
        }

        return frame * Matrix4x4.CreateTranslation(bounds.Center);
    }

    /// <summary>
    /// Previews the group moving between two gizmo matrices: each object is dragged by the same
    /// delta around the shared centre, or turned around its own origin ("Individual origins"),
    /// keeping the relative positions and orientations.
    /// </summary>
    public void PreviewPivot(Matrix4x4 start, Matrix4x4 now)
    {
        try
        {
            _previews = PivotTransforms(start, now, Pivot == PivotMode.Individual);
        }
        catch (InvalidDataException ex)
        {
            Error = ex.Message;
        }
    }

    private Dictionary<string, PlacementTransform> PivotTransforms(Matrix4x4 start, Matrix4x4 now, bool individual)
    {
        var moved = new Dictionary<string, PlacementTransform>();
        // A singular start matrix cannot be inverted, so no object is moved.
        if (!Matrix4x4.Invert(start, out var inverse))
        {
            return moved;
        }

        // With row-vector matrices this takes a point out of the start frame and into the current
        // one, so every object it is applied to moves rigidly about the gizmo.
        var delta = inverse * now;
        Matrix4x4.Decompose(start, out var startScale, out _, out _);
        Matrix4x4.Decompose(now, out var nowScale, out _, out _);
        // This is the gizmo's scale ratio per axis, used by the fallback below. The start scale is
        // floored at 1e-6 so that zero cannot divide; a start scale of 2 dragged to 3 gives 1.5.
        var scaling = new Vector3(nowScale.X / Math.Max(startScale.X, 1e-6f),
            nowScale.Y / Math.Max(startScale.Y, 1e-6f),
            nowScale.Z / Math.Max(startScale.Z, 1e-6f));
        var shift = now.Translation - start.Translation;
        foreach (var o in SelectedObjects())
        {
            // Objects that can't be edited, are deleted or are locked get no preview entry.
            if (!o.CanEdit || o.Deleted || IsLocked(o.Id))
            {
                continue;
            }

            var view = o.Transform.ViewMatrix;
            Matrix4x4 result;
            if (individual)
            {
                // The gizmo frame is moved onto each object's own origin, so rotation and scale
                // act about that origin while the translation is the gizmo's shared shift.
                var from = start;
                from.Translation = view.Translation;
                var to = now;
                to.Translation = view.Translation + shift;
                Matrix4x4.Invert(from, out var fromInverse);
                result = view * fromInverse * to;
            }
            else
            {
                result = view * delta;
            }

            try
            {
                moved[o.Id] = PlacementTransform.FromViewMatrix(result);
            }
            catch (InvalidDataException)
            {
                // Not a storable transform: keep the rotation, take the new position and the scale change.
                var position = PlacementTransform.FromViewMatrix(Matrix4x4.CreateTranslation(result.Translation)).Position;
                moved[o.Id] = o.Transform with { Position = position, Scale = o.Transform.Scale * scaling };
            }
        }

        return moved;
    }

    /// <summary>
    /// Lines up the selected objects along one axis, on a min, middle or max edge, keeping the
    /// other two axes in place.
    /// The last object selected is the reference, and it stays still; the others move along
    /// <paramref name="axis"/> (0=x, 1=y, 2=z) so that their own bounds' <paramref name="edge"/>
    /// sits where the reference's sits. One undo step for all of them.
    /// </summary>
    public void AlignSelection(int axis, AlignEdge edge)
    {
        if (Selected is not { } lead || GameBounds(lead) is not { } target)
        {
            Status = Loc.T("Select the objects, the one to align to last.");
            return;
        }

        // The reference is excluded by identity, so it never moves.
        var movable = EditableSelection(Loc.T("aligned")).Where(o => !ReferenceEquals(o, lead)).ToArray();
        if (movable.Length == 0)
        {
            Status = Loc.T("Select at least two objects: the others line up with the last one selected.");
            return;
        }

        float Edge(Bounds3 b) => edge switch
        {
            AlignEdge.Min => Get(b.Min, axis),
            AlignEdge.Max => Get(b.Max, axis),
            _ => Get(b.Center, axis)
        };

        var moves = new Dictionary<string, PlacementTransform>();
        foreach (var o in movable)
        {
            if (GameBounds(o) is not { } b)
            {
                continue;
            }

            // A target max x of 10 and an object max x of 7 give a shift of +3 along x.
            var delta = Edge(target) - Edge(b);
            // Objects already within tolerance are left out, so an aligned selection makes no undo
            // step.
            if (MathF.Abs(delta) < 1e-5f)
            {
                continue;
            }

            moves[o.Id] = o.Transform with { Position = o.Transform.Position + Axis(axis) * delta };
        }

        if (moves.Count == 0)
        {
            Status = Loc.T("Already aligned.");
            return;
        }

        if (Apply(() => Document.TransformMany(moves)))
        {
            Status = Loc.F("Aligned {0} object{1} ({2} {3}) with {4}.",
                moves.Count, moves.Count == 1 ? "" : "s", "XYZ"[axis], edge.ToString().ToLowerInvariant(), DisplayName(lead));
        }
    }

    /// <summary>
    /// Spaces the selected objects evenly along one axis, between the outermost two, which stay
    /// still. The objects keep their order along the axis; what is computed is where each one's
    /// near edge goes so that the gaps between their bounds are all the same (gap between bounds,
    /// not between centres, because the objects have different sizes).
    /// </summary>
    public void DistributeSelection(int axis)
    {
        // Objects without bounds are dropped before the count of three is checked.
        var ordered = EditableSelection(Loc.T("distributed"))
            .Select(o => (o, b: GameBounds(o)))
            .Where(x => x.b.HasValue)
            .Select(x => (x.o, b: x.b!.Value))
            .OrderBy(x => Get(x.b.Min, axis))
            .ToArray();
        if (ordered.Length < 3)
        {
            Status = Loc.T("Select at least three objects to distribute.");
            return;
        }

        // The span from the first near edge to the last far edge, minus the objects' own sizes, is
        // shared over the gaps. Bounds [0,2], [3,4] and [8,10] give (10 - 5) / 2 = 2.5, so the
        // middle one moves to start at 4.5. When the sizes add up to more than the span, the gap
        // is negative and the objects overlap evenly.
        var total = Get(ordered[^1].b.Max, axis) - Get(ordered[0].b.Min, axis);
        var sizes = ordered.Sum(x => Get(x.b.Size, axis));
        var gap = (total - sizes) / (ordered.Length - 1);

        var moves = new Dictionary<string, PlacementTransform>();
        // This is the cursor for the next near edge. Each middle object is placed there, and the
        // cursor then moves past it plus the gap; the first and last objects never move.
        var at = Get(ordered[0].b.Max, axis) + gap;
        for (var i = 1; i < ordered.Length - 1; i++)
        {
            var (o, b) = ordered[i];
            var delta = at - Get(b.Min, axis);
            if (MathF.Abs(delta) > 1e-5f)
            {
                moves[o.Id] = o.Transform with { Position = o.Transform.Position + Axis(axis) * delta };
            }

            at += Get(b.Size, axis) + gap;
        }

        if (moves.Count == 0)
        {
            Status = Loc.T("Already evenly spaced.");
            return;
        }

        if (Apply(() => Document.TransformMany(moves)))
        {
            Status = Loc.F("Distributed {0} objects along {1}: {2:0.###} m between them.", ordered.Length, "XYZ"[axis], gap);
        }
    }

    /// <summary>
    /// 0 is x, 1 is y, and any other value is z.
    /// </summary>
    private static float Get(Vector3 v, int axis) => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };
    private static Vector3 Axis(int axis) => axis switch { 0 => Vector3.UnitX, 1 => Vector3.UnitY, _ => Vector3.UnitZ };

    /// <summary>
    /// "Duplicate in series": repeats each selected object <paramref name="count"/> times, each
    /// copy moved by <paramref name="offset"/> (cumulative) around the selection's common pivot
    /// and turned by <paramref name="yawStep"/> around it. All the copies are one document
    /// operation, like a paste, so ctrl+Z takes the whole series back.
    /// </summary>
    public IReadOnlyList<string> DuplicateSeries(int count, Vector3 offset, float yawStep)
    {
        var objects = EditableSelection(Loc.T("copied")).ToArray();
        if (objects.Length == 0)
        {
            Status = Loc.T("Select what to repeat first.");
            // Returns null, not an empty list, when nothing is placed.
            return null;
        }

        if (count is < 1 or > 500)
        {
            Error = Loc.T("Between 1 and 500 copies.");
            return null;
        }

        try
        {
            // The selection is captured as a prefab around its common pivot and placed once per
            // step, each step moved and turned a little further. The copies go into the folder
            // the selection is filed in.
            var pivot = GroupPivot(objects);
            var (prefab, skipped) = CapturePrefab(objects.Select(o => o.Id), "Series", pivot);
            // Copies count from 1, so the original is not repeated. With count 3, offset (2,0,0)
            // and a yaw step of 90, copies sit at the pivot plus 2, 4 and 6 along x, turned 90,
            // 180 and 270 degrees about the vertical axis through the pivot.
            var places = Enumerable.Range(1, count).Select(i => new PlacementTransform(pivot + offset * i,
                    Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yawStep * i * MathF.PI / 180f), Vector3.One))
                .ToArray();
            var folder = Outliner.FolderOf(SelectedId ?? objects[0].Id);
            var into = Document.DefaultFolder;
            // The default folder is switched only while placing, and the finally block restores it
            // even when placing throws.
            Document.DefaultFolder = folder;
            IReadOnlyList<string> added;
            try
            {
                added = PlacePrefabs(prefab, places, Loc.F("Duplicate in series ×{0}", count));
            }
            finally
            {
                Document.DefaultFolder = into;
            }

            if (added is not null)
            {
                Status = Loc.F("{0} cop{1} made ({2} objects){3}", count, count == 1 ? "y" : "ies",
                    added.Count, skipped.Count == 0 ? "." : Loc.F("; {0} left out.", skipped.Count));
            }

            return added;
        }
        catch (InvalidOperationException ex)
        {
            Error = ex.Message;
            return null;
        }
    }

    /// <summary>The size of the current selection's bounds in game coordinates, for the "series" gizmo's positions.</summary>
    public Vector3? SelectionSize()
    {
        return GroupBounds(_selection) is { } b ? b.Size : null;
    }
}
