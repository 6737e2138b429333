namespace LANVORIO.Studio.Session;

using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Render;

internal sealed partial class StudioSession
{
    /// <summary>
    /// Yields every piece of one elevator: a fixed frame and a moving cabin, both with floor -1,
    /// then a panel and an optional landing door per floor. Piece ids follow
    /// "prefix+id:kind:floor"; AddElevatorInstances looks for ":cabin:" in them. The method is
    /// lazy, so each enumeration rebuilds the pieces from the current definition.
    /// </summary>
    private IEnumerable<ElevatorPiece> ElevatorPieces(ElevatorDefinition e)
    {
        var type = e.TypeInfo;
        var style = ElevatorTypes.Style(type, e.CabinAppearance);
        var cabin = DoorVisual(type.Template, e.CabinAppearance);
        if (cabin is not null)
        {
            var moving = cabin.Parts.Where(p => p.Moving).ToImmutableArray();
            var fixedParts = cabin.Parts.Where(p => !p.Moving).ToImmutableArray();
            if (!fixedParts.IsEmpty)
            {
                // The frame stays at the start floor, clamped to a valid index, while the cabin
                // below follows ShownFloor.
                yield return new ElevatorPiece(
                    $"{ElevatorPrefix}{e.Id}:frame:-1", -1, fixedParts,
                    ElevatorLayout.Cabin(e, Math.Clamp(e.StartFloor, 0, e.Floors.Length - 1)));
            }
            if (!moving.IsEmpty)
            {
                yield return new ElevatorPiece(
                    $"{ElevatorPrefix}{e.Id}:cabin:-1", -1, moving, ElevatorLayout.Cabin(e, ShownFloor(e)));
            }
        }

        // Floor panels and landing doors, one copy per stop (the doors only on the levels that have one).
        var panel = DoorVisual(@"base\gameplay\devices\elevators\terminals\elevator_floor_terminal_1.ent",
            ElevatorTypes.PanelAppearance(style));
        var landingDoor = type.HasLandingDoor
            ? DoorVisual(type.LandingDoor, ElevatorTypes.LandingDoorLook(type, style))
            : null;
        for (var i = 0; i < e.Floors.Length; i++)
        {
            if (panel is not null)
            {
                yield return new ElevatorPiece(
                    $"{ElevatorPrefix}{e.Id}:panel:{i}", i, panel.Parts, ElevatorLayout.Panel(e, i));
            }
            // LandingDoor returns null for floors without a door.
            if (landingDoor is not null && ElevatorLayout.LandingDoor(e, i) is { } leaves)
            {
                yield return new ElevatorPiece($"{ElevatorPrefix}{e.Id}:door:{i}", i, landingDoor.Parts, leaves);
            }
        }
    }

    private IEnumerable<ScenePlacement> ElevatorMeshes()
    {
        foreach (var e in Elevators.Values)
        {
            foreach (var piece in ElevatorPieces(e))
            {
                for (var i = 0; i < piece.Parts.Length; i++)
                {
                    // One placement per part, with id "pieceId#partIndex".
                    yield return new ScenePlacement(
                        $"{piece.Id}#{i}", e.Name, piece.Parts[i].Mesh, piece.Transform.Apply(piece.Parts[i].Local));
                }
            }
        }
    }

    private IEnumerable<EntityPart> ElevatorSurfaceParts()
    {
        var eye = Coordinates.ViewToGame(Camera.Eye);
        foreach (var e in Elevators.Values)
        {
            var bounds = ElevatorLayout.Bounds(e);
            // Clamping the eye into the box gives the box's nearest point, so this is the distance
            // to the box (0 when inside). Elevators farther than 120 m (14400 squared) contribute
            // no surface parts.
            if (Vector3.DistanceSquared(Vector3.Clamp(eye, bounds.Min, bounds.Max), eye) > 120f * 120f)
            {
                continue;
            }
            foreach (var piece in ElevatorPieces(e))
            {
                foreach (var part in piece.Parts)
                {
                    yield return part;
                }
            }
        }
    }

    /// <summary>Adds the pieces of every shown elevator, highlighting the selected one (or its selected floor).</summary>
    private void AddElevatorInstances(List<RenderPlacement> instances)
    {
        foreach (var committed in Elevators.Values)
        {
            if (!IsShown(committed.Id))
            {
                continue;
            }
            var e = ElevatorById(committed.Id) ?? committed;
            var selected = e.Id == SelectedElevatorId;
            foreach (var piece in ElevatorPieces(e))
            {
                // With no floor selected, the whole selected elevator is highlighted. With a floor
                // selected, only that floor's panel and door plus the cabin are highlighted. The
                // frame also has floor -1, so it is not highlighted then.
                AddInstance(instances, piece.Id, null, piece.Transform,
                    selected && (SelectedElevatorFloor < 0 || piece.Floor == SelectedElevatorFloor ||
                                 piece.Id.Contains(":cabin:", StringComparison.Ordinal)),
                    default, piece.Parts);
            }
        }
    }

    /// <summary>Keep <see cref="SelectedElevatorId"/> valid as elevators come and go.</summary>
    private void UpdateElevators()
    {
        // The selected elevator was removed: selection, preview and floor are cleared, and the
        // floor check below is skipped.
        if (SelectedElevatorId is not null && !Elevators.ContainsKey(SelectedElevatorId))
        {
            SelectedElevatorId = null;
            SelectedElevatorFloor = -1;
            _elevatorPreview = null;
            ElevatorVersion++;
            _sceneDirty = true;
            return;
        }
        // Floors shrank under the selected floor index, so the selection falls back to the whole
        // elevator.
        if (SelectedElevator is { } e && SelectedElevatorFloor >= e.Floors.Length)
        {
            SelectedElevatorFloor = -1;
            ElevatorVersion++;
        }
    }

    /// <summary>Selecting an elevator, or one of its floors, or deselecting with <c>null</c>.</summary>
    public void SelectElevator(string? id, int floor = -1)
    {
        // An unknown id is treated as deselecting.
        if (id is not null && !Elevators.ContainsKey(id))
        {
            id = null;
        }
        var e = id is not null ? Elevators[id] : null;
        SelectedElevatorId = id;
        _elevatorPreview = null;
        SelectedElevatorFloor = e is not null && floor >= 0 && floor < e.Floors.Length ? floor : -1;
        // Selecting an elevator clears road and element selection; deselecting leaves them as they
        // are.
        if (id is not null)
        {
            if (SelectedRoadId is not null)
            {
                SelectRoad(null);
            }
            if (_selection.Count > 0)
            {
                Select(null);
            }
        }
        _sceneDirty = true;
        ElevatorVersion++;
    }

    /// <summary>Selecting one floor of the elevator already selected, to adjust it in the Inspector.</summary>
    public void SelectElevatorFloor(int floor)
    {
        if (SelectedElevator is not { } e)
        {
            return;
        }
        SelectedElevatorFloor = floor >= 0 && floor < e.Floors.Length ? floor : -1;
        _sceneDirty = true;
        ElevatorVersion++;
    }

    /// <summary>Click on a floor's label (or on the handle of one of the selected elevator's floors).</summary>
    public (string Id, int Floor)? ElevatorFloorAt(Vector2 pixel, Vector2 viewport)
    {
        // Labels take priority over floor handles. Rectangle edges count as hits.
        foreach (var (id, floor, first, second) in ElevatorLabelRects)
        {
            if (pixel.X >= first.X && pixel.X <= second.X && pixel.Y >= first.Y && pixel.Y <= second.Y)
            {
                return (id, floor);
            }
        }
        if (SelectedElevator is not { } e || _renderer.RenderedWorldCamera is not { } camera)
        {
            return null;
        }
        (string Id, int Floor)? best = null;
        // Only handles within 14 pixels count, and the nearest wins; with strict <, ties keep the
        // lower floor index.
        var bestDistance = 14f;
        for (var i = 0; i < e.Floors.Length; i++)
        {
            if (Project(FloorHandle(e, i), camera, viewport) is not { } p)
            {
                continue;
            }
            // Handles that do not project onto the viewport are skipped above.
            if (Vector2.Distance(p, pixel) < bestDistance)
            {
                best = (e.Id, i);
                bestDistance = Vector2.Distance(p, pixel);
            }
        }
        return best;
    }

    /// <summary>Where the floor handle of an elevator's level is, in world coordinates (at its doors).</summary>
    private static Vector3 FloorHandle(ElevatorDefinition e, int floor) =>
        ElevatorLayout.World(e, new Vector3(e.TypeInfo.DoorCenter, e.TypeInfo.FrontY - 0.06f, e.Floors[floor].Height + 0.05f));

    /// <summary>The names of the levels of the selected elevator (at its doors) and, in elevator mode, of the
    /// other elevators nearby (above them).</summary>
    public IReadOnlyList<ElevatorLabel> ElevatorLabels(Vector2 viewport)
    {
        // The same list instance is cleared and returned each call, so a previous result changes
        // on the next call.
        _elevatorLabels.Clear();
        if (_renderer.RenderedWorldCamera is not { } camera || Elevators.Count == 0)
        {
            return _elevatorLabels;
        }
        var eye = Coordinates.ViewToGame(Camera.Eye);
        foreach (var committed in Elevators.Values)
        {
            if (!IsShown(committed.Id))
            {
                continue;
            }
            var e = ElevatorById(committed.Id) ?? committed;
            var type = e.TypeInfo;
            if (e.Id == SelectedElevatorId)
            {
                for (var i = e.Floors.Length - 1; i >= 0; i--)
                {
                    if (Project(ElevatorLayout.World(e, new Vector3(
                            type.Max.X + 0.06f + 0.3f,
                            type.FrontY, e.Floors[i].Height + 0.15f)), camera, viewport) is
                        { } corner)
                    {
                        _elevatorLabels.Add(new ElevatorLabel(
                            corner, $"{i}  {e.Floors[i].Name}", FloorHeightText(e, i) +
                            (i == e.StartFloor ? Loc.T(" · cabin waits here") : ""), e.Id, i,
                            i == SelectedElevatorFloor, false));
                    }
                }
            }
            else if (ElevatorMode)
            {
                // Other elevators are labelled 0.5 above their top, only within ElevatorLabelRange of
                // the eye, with floor -1.
                var top = ElevatorLayout.Extent(e).Top;
                var centre = ElevatorLayout.World(e, new Vector3(0, 0, top + 0.5f));
                if (Vector3.Distance(centre, eye) >= ElevatorLabelRange)
                {
                    continue;
                }
                if (Project(centre, camera, viewport) is { } p)
                {
                    _elevatorLabels.Add(new ElevatorLabel(p, e.Name, Loc.F("{0} floors", e.Floors.Length), e.Id, -1, false, true));
                }
            }
        }
        return _elevatorLabels;
    }

    /// <summary>Arms the tool to put one more elevator, or disarms it with <c>null</c>.</summary>
    public void ArmElevator(ElevatorStamp? stamp)
    {
        ArmedElevator = stamp;
        _elevatorGhost = null;
        ElevatorVersion++;
        Status = stamp is null ? "" : Loc.F("Click on the ground where the {0} goes: its doors face you. Esc to stop.",
            stamp.Type.Name.ToLowerInvariant());
    }

    /// <summary>Where a new elevator's doors would face the camera from, for the ghost.</summary>
    public void UpdateElevatorGhost(Vector2? pixel, Vector2 viewport)
    {
        var previous = _elevatorGhost;
        _elevatorGhost = null;
        if (ArmedElevator is not null && pixel is { } p)
        {
            var point = ElevatorGroundPoint(p, viewport);
            _elevatorGhost = (point, FacingCameraYaw(point));
        }
        // Tuple equality is by value, so the scene is only redrawn when the ghost actually
        // changed.
        if (_elevatorGhost != previous)
        {
            _sceneDirty = true;
        }
    }

    /// <summary>
    /// Adds an elevator with two floors (or the given ones) and selects it. Returns its identifier, or
    /// <c>null</c> when it was not applied.
    /// </summary>
    public string? CreateElevator(Vector3 point, ElevatorType type, string appearance = "", float? yaw = null,
        IReadOnlyList<ElevatorFloor>? floors = null, string? name = null)
    {
        string? id = null;
        var displayName = name?.Trim();
        // Defaults to floors at 0 and 4 m. Given floors replace them only when there are at least
        // two.
        var def = new ElevatorDefinition(EditorDocument.NewElevatorId(),
            displayName is { Length: > 0 } ? displayName : UniqueElevatorName(type.Name), type.Key, point,
            yaw ?? FacingCameraYaw(point),
            [new ElevatorFloor(0, ElevatorDefinition.DefaultFloorName(0)),
                new ElevatorFloor(4f, ElevatorDefinition.DefaultFloorName(1))])
        {
            // The type's default appearance is stored as an empty string.
            Appearance = appearance == type.DefaultAppearance ? "" : appearance
        };
        if (floors is { Count: >= 2 })
        {
            def = def.WithFloors(floors);
        }
        // id is set only inside the lambda, so it is non-null once Apply reports success.
        if (!Apply(() => id = Document.AddElevator(def)))
        {
            return null;
        }
        SelectElevator(id!);
        _nextPlan = 0;
        return id;
    }

    /// <summary>Which kind of elevator an authored element is, its cabin having been placed from one.</summary>
    public static ElevatorType? CabinTypeOf(AuthoredElement? element) =>
        element?.Properties.Kind is ElementKind.Door or ElementKind.InteractiveDoor
            ? ElevatorTypes.FindByTemplate(element.Properties.Resource)
            : null;

    /// <summary>
    /// Replaces a placed elevator cabin with a working elevator of two floors. <b>Returns the new elevator's
    /// identifier</b>, or <c>null</c> when nothing is converted.
    /// </summary>
    public string? ConvertToElevator(string elementId)
    {
        if (!Elements.TryGetValue(elementId, out var element) || CabinTypeOf(element) is not { } type)
        {
            return null;
        }
        string? id = null;
        if (!Apply(() => id = Document.ReplaceElementWithElevator(elementId, ElevatorTypes.FromCabin(
                EditorDocument.NewElevatorId(), UniqueElevatorName(type.Name), type, element.Transform,
                element.Properties.Appearance))))
        {
            return null;
        }
        SelectElevator(id!);
        _nextPlan = 0;
        Status = Loc.T("It is now a working elevator with two floors. Click on each level of the building where it " +
                       "stops (Elevators tool, 9), or set the floors in the Inspector.");
        return id;
    }

    /// <summary>"A name", then "A name 2", "A name 3"… until one is free.</summary>
    private string UniqueElevatorName(string name)
    {
        // Names compare case-insensitively: with "Lift" taken, "lift" becomes "lift 2". The loop
        // ends because the set is finite.
        var taken = Elevators.Values.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name))
        {
            return name;
        }
        for (var n = 2; ; n++)
        {
            if (!taken.Contains($"{name} {n}"))
            {
                return $"{name} {n}";
            }
        }
    }

    /// <summary>The camera's heading, in 15° steps: a fresh elevator is seen from the front.</summary>
    private float FacingCameraYaw(Vector3 point)
    {
        var toward = Coordinates.ViewToGame(Camera.Eye);
        var direction = new Vector2(toward.X - point.X, toward.Y - point.Y);
        // Below 1 cm of horizontal distance the heading is meaningless, so yaw 0 is used.
        if (direction.LengthSquared() < 1e-4f)
        {
            return 0;
        }
        // atan2(x, -y) gives 0° when the camera lies toward -Y of the point, and 90° toward +X.
        // The result is rounded to 15°: 37° / 15 = 2.47, which rounds to 2, giving 30°.
        return MathF.Round(MathF.Atan2(direction.X, -direction.Y) * 180 / MathF.PI / 15) * 15;
    }

    /// <summary>Where a click over the world falls on the ground, in game meters (elevators don't block it).</summary>
    public Vector3 ElevatorGroundPoint(Vector2 pixel, Vector2 viewport)
    {
        if (_renderer.RenderedWorldCamera is { } camera)
        {
            var ray = ScenePicking.ViewRay(pixel, viewport, camera.View, camera.Projection);
            // The view ray is relative to the camera origin; adding it gives world coordinates.
            var worldRay = new Ray3(ray.Origin + camera.Origin, ray.Direction);
            // Pieces whose ids start with ElevatorPrefix are ignored so elevators never block the
            // ground pick; the cast reaches 1500 at most.
            if (Grid.Raycast(worldRay, 1500f, null, ElevatorPrefix) is { } distance)
            {
                return Coordinates.ViewToGame(worldRay.Origin + worldRay.Direction * distance);
            }
        }
        // With no rendered camera or no hit, the point 20 ahead of the eye is used.
        return Coordinates.ViewToGame(Camera.Eye + Camera.Forward * 20);
    }

    /// <summary>A click with the Elevators tool: places an armed elevator, selects, or adds a floor.</summary>
    public void ElevatorClick(Vector2 pixel, Vector2 viewport)
    {
        if (ArmedElevator is { } stamp)
        {
            // A failed placement keeps the tool armed; a successful one disarms it, so each arming
            // places one elevator.
            if (CreateElevator(ElevatorGroundPoint(pixel, viewport), stamp.Type, stamp.Appearance) is null)
            {
                return;
            }
            ArmedElevator = null;
            _elevatorGhost = null;
            ElevatorVersion++;
            Status = Loc.T("Elevator placed with two floors. Click on each level of the building where it should " +
                "stop (a floor is added at that height), or set the floors in the Inspector.");
            return;
        }

        // A floor label or handle selects that floor; another elevator is selected; elsewhere near the selected
        // elevator a floor is added at the pointed height, and farther away it is deselected.
        if (ElevatorFloorAt(pixel, viewport) is { } hit)
        {
            SelectElevator(hit.Id, hit.Floor);
            return;
        }
        var picked = HitTest(pixel, viewport);
        if (ElevatorIdOf(picked) is { } clicked)
        {
            SelectElevator(clicked, ElevatorFloorOf(picked));
            return;
        }
        if (SelectedElevator is { } selected)
        {
            var point = ElevatorGroundPoint(pixel, viewport);
            // Horizontal distance only: beyond 30 m from the selected elevator the click
            // deselects, and nearer it adds a floor at the clicked height.
            if (Vector2.Distance(new Vector2(point.X, point.Y), new Vector2(selected.Position.X, selected.Position.Y))
                > 30f)
            {
                SelectElevator(null);
                Status = Loc.T("Click a level of the building near the elevator to add a floor there; farther away, " +
                    "the elevator is deselected.");
            }
            else
            {
                AddElevatorFloorAt(point.Z, null);
            }
            return;
        }
        Status = Loc.T("Choose an elevator type in Add ▸ Elevators, then click on the ground. Click an elevator to " +
            "edit it.");
    }

    /// <summary>Applies the edited definition as one undoable step.</summary>
    private bool CommitElevator(ElevatorDefinition e, string name)
    {
        _elevatorPreview = null;
        var ok = Apply(() => Document.UpdateElevator(e, name));
        // The version is bumped and the scene dirtied even when Apply fails, so views drop the
        // discarded preview.
        ElevatorVersion++;
        _sceneDirty = true;
        return ok;
    }

    /// <summary>Applies a change to the selected elevator.</summary>
    private bool EditElevator(Func<ElevatorDefinition, ElevatorDefinition> change, string name)
    {
        // The change is applied to the committed definition, not the preview.
        return SelectedElevatorId is { } id && Elevators.TryGetValue(id, out var current)
            && CommitElevator(change(current), name);
    }

    /// <summary>
    /// Adds a floor to the selected elevator at a world height, or selects the floor that is already near it.
    /// </summary>
    public bool AddElevatorFloorAt(float worldZ, string? name = null)
    {
        if (SelectedElevatorId is not { } id || !Elevators.TryGetValue(id, out var e))
        {
            return false;
        }
        // Height is relative to the elevator's base and snapped to 5 cm. For example, worldZ
        // 107.83 with base Z 100 gives 7.83 / 0.05 = 156.6, which rounds to 157, so the height is
        // 7.85.
        var height = MathF.Round((worldZ - e.Position.Z) / 0.05f) * 0.05f;
        var nearest = 0;
        for (var i = 1; i < e.Floors.Length; i++)
        {
            if (MathF.Abs(e.Floors[i].Height - height) < MathF.Abs(e.Floors[nearest].Height - height))
            {
                nearest = i;
            }
        }
        var distance = MathF.Abs(e.Floors[nearest].Height - height);
        // A click within 2.5 m of an existing floor selects that floor instead of adding one,
        // which keeps floors at least 2.5 m apart. It returns false because nothing was added.
        if (distance < ElevatorDefinition.MinFloorGap)
        {
            SelectElevatorFloor(nearest);
            Status = distance >= 0.3f
                ? Loc.F("“{0}” is {1:0.0} m from there (floors are at least {2:0.0} m apart): selected, drag its " +
                    "gizmo to adjust it.", e.Floors[nearest].Name, distance, ElevatorDefinition.MinFloorGap)
                : Loc.F("“{0}” is already there: selected.", e.Floors[nearest].Name);
            return false;
        }
        // New floors are refused once the count reaches ElevatorDefinition.MaxFloors.
        if (e.Floors.Length >= ElevatorDefinition.MaxFloors)
        {
            Status = Loc.F("An elevator serves {0} floors at most.", ElevatorDefinition.MaxFloors);
            return false;
        }
        var floors = e.Floors.Add(new ElevatorFloor(height,
            name?.Trim() is { Length: > 0 } trimmed ? trimmed : Loc.T("Floor 1")));
        // WithFloors may reorder the floors; index maps old positions to new ones, so index[^1] is
        // where the appended floor ended up.
        var edited = e.WithFloors(floors, e.StartFloor, out var index);
        if (!CommitElevator(edited, Loc.T("Add floor")))
        {
            return false;
        }
        SelectedElevatorFloor = index[^1];
        Status = Loc.F("“{0}” added, {1}. Click another level for more.", edited.Floors[index[^1]].Name,
            FloorHeightText(edited, index[^1]));
        return true;
    }

    /// <summary>A level above the topmost or below the lowest one, as far as the neighbouring levels are apart.</summary>
    public void AddElevatorFloor(bool above)
    {
        if (SelectedElevator is not { } e)
        {
            return;
        }
        // The new gap copies the outermost gap on that side, but is at least 2.5 m so
        // AddElevatorFloorAt does not snap to the existing floor. For example, top floors at 4 and
        // 7.5 put the new one at 11. With fewer than two floors the gap is 4 m.
        var difference = e.Floors.Length >= 2
            ? above ? e.Floors[^1].Height - e.Floors[^2].Height : e.Floors[1].Height - e.Floors[0].Height
            : 4f;
        difference = Math.Max(difference, ElevatorDefinition.MinFloorGap);
        AddElevatorFloorAt(e.Position.Z + (above ? e.Floors[^1].Height + difference : e.Floors[0].Height - difference));
    }

    /// <summary>Changes a floor's height (with the gizmo or the Inspector), name, or whether it opens.</summary>
    public void SetElevatorFloor(int index, float? height = null, string? name = null, bool? door = null)
    {
        if (SelectedElevatorId is not { } id || !Elevators.TryGetValue(id, out var e) ||
            index < 0 || index >= e.Floors.Length)
        {
            return;
        }
        var current = e.Floors[index];
        var floor = current with
        {
            Height = height ?? current.Height,
            Name = name is { } n && n.Trim() is { Length: > 0 } stripped ? stripped : current.Name,
            Door = door ?? current.Door
        };
        // An edit that changes nothing creates no undo step.
        if (floor == current)
        {
            return;
        }
        var edited = e.WithFloors(e.Floors.SetItem(index, floor), e.StartFloor, out var indexMap);
        // The undo label follows the first given argument: height, then name, then door.
        if (CommitElevator(edited, height is not null ? Loc.T("Move floor")
            : name is not null ? Loc.T("Rename floor") : Loc.T("Floor door")))
        {
            // Moving a floor can reorder it; indexMap keeps the same floor selected.
            SelectedElevatorFloor = indexMap[index];
        }
    }

    /// <summary>Removes a level, if two remain.</summary>
    public void RemoveElevatorFloor(int index)
    {
        if (SelectedElevatorId is not { } id || !Elevators.TryGetValue(id, out var e) ||
            index < 0 || index >= e.Floors.Length)
        {
            return;
        }
        // An elevator always keeps at least two floors.
        if (e.Floors.Length <= 2)
        {
            Status = Loc.T("An elevator needs two floors: delete the elevator instead.");
            return;
        }
        // Removing the start floor moves the start to floor 0. Removing a floor below it shifts
        // the start down, e.g. start 3 with floor 1 removed becomes 2.
        var startFloor = e.StartFloor == index ? 0 : e.StartFloor > index ? e.StartFloor - 1 : e.StartFloor;
        if (CommitElevator(e.WithFloors(e.Floors.RemoveAt(index), startFloor), Loc.T("Delete floor")))
        {
            SelectedElevatorFloor = -1;
            // e is the definition before the edit, so this index still names the removed floor.
            Status = Loc.F("“{0}” removed.", e.Floors[index].Name);
        }
    }
}
