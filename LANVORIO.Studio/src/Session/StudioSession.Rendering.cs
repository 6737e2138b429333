using System; using System.Collections.Generic; using System.Linq; using System.Numerics; using System.Threading.Tasks;
using LANVORIO.Core; using LANVORIO.Render; using LANVORIO.Studio; using LANVORIO.Studio.Viewport;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    public bool ElementsMode { get; set; }
    public IReadOnlyList<StudioSession.MarkerIcon> Icons => _icons;
    /// <summary>
    /// Clamped on read, so a stored value outside 10..500 never reaches the range test.
    /// </summary>
    private float IconRange => Math.Clamp(Settings.IconRange, 10f, 500f);
    // Level project icons (its element shapes) + their range; the game's own icons keep theirs above.
    public bool ShowProjectIcons { get => Settings.ShowProjectIcons; set => Settings.ShowProjectIcons = value; }
    /// <summary>
    /// Clamped both ways, so even a stored value edited by hand reads back within 2..1000.
    /// </summary>
    public float ProjectIconRange { get => Math.Clamp(Settings.ProjectIconRange, 2f, 1000f); set => Settings.ProjectIconRange = Math.Clamp(value, 2f, 1000f); }
    public bool ShowDoorIcons { get => Settings.ShowDoorIcons; set => Settings.ShowDoorIcons = value; }
    /// <summary>Project the visible (loaded and in range) markers for drawing. Cheap enough to redo per frame (a
    /// few thousand loaded markers ×a few cameras); priorities mirror the marker dialog's <c>fZ</c>.</summary>
    public void UpdateIcons(CameraFrame frame, System.Numerics.Vector2 viewport)
    {
        // Cleared before the layer check, so outside the World layer the list stays empty and
        // IconAt finds nothing.
        _icons.Clear();
        PollDoorVisuals();
        if (Layer != StudioSession.EditLayer.Scene) return;
        AddElementIcons(frame, viewport);     // the loaded project's own icons (any dialog play)
        // Project icons and markers keep the priority they have in the plugin's icon list (so normal markers win
        // over doors): markers pass normal ones, project-only mode doors, elements-only mode neither.
        if (ShowMarkers || ShowDoorIcons || ElementsMode) AddGameIcons(frame, viewport);
        // Farthest first: drawn in this order, near icons land on top.
        _icons.Sort((a, b) => b.Depth.CompareTo(a.Depth));               // near ones stay visible and click first
        // Because the list is sorted farthest first, trimming from the start drops the farthest
        // icons over the cap.
        if (_icons.Count > MaximumIcons) _icons.RemoveRange(0, _icons.Count - MaximumIcons);
    }

    /// <summary>The game's own icons (m_hIconBitmaps) and authored element shapes through the same dialog gates as the
    /// in-game Edit.</summary>
    private void AddGameIcons(CameraFrame frame, System.Numerics.Vector2 viewport)
    {
        var eye = Camera.Eye;
        foreach (var render in _sectorRender.Values)
        foreach (var entry in render.Markers)
        {
            // Collision markers and markers outside the isolated set stay out of the scene entirely.
            if (entry.Marker.Kind == "Collision" || (_isolated != null && !_isolated.Contains(entry.Id))) continue;
            var isDoor = entry.Marker.Kind == "Door";
            if (!ElementsMode) { if (!(isDoor ? ShowDoorIcons : ShowMarkers)) continue; }
            var selected = _selectionSet.Contains(entry.Id);
            // A selected marker being dragged shows its icon at the preview position, not the
            // stored one.
            var position = selected && _previews != null && _previews.TryGetValue(entry.Id, out var g) ? Coordinates.GameToView(g.Position) : entry.Position;
            // Small icons (decals, … — `CoreObjectControllerMesh::ShowInEditDialog`) keep their own legibility range.
            var range = entry.Marker.Kind == "Decal" ? Math.Min(DecalIconRange, IconRange * 0.6f) : IconRange;   // deferred dof_spot ring (`fSmallmarkerrange`)
            var d = Vector3.Distance(position, eye);
            // Selected markers ignore the range, so they never vanish while selected.
            if (d > range && !selected) continue;
            var projected = ProjectView(position, frame, viewport);
            // A 20-pixel margin keeps icons that are half off the edge.
            if (projected is not { } p || p.X < -20 || p.Y < -20 || p.X > viewport.X + 20 || p.Y > viewport.Y + 20) continue;
            // With range 100: d 70 gives 1, d 85 gives 0.5, d 100 gives 0.
            var fade = selected ? 1f : Math.Clamp((range - d) / (range * 0.3f), 0f, 1f);   // fadeout band at 70-100 %
            // Within 12 units an icon grows by 20 %, e.g. 10 to 12 pixels.
            var radius = (entry.Marker.Kind == "Decal" ? 7f : 10f) * (d < 12f ? 1.2f : 1f);   // `fcameracloseup` (+20 %)
            _icons.Add(new MarkerIcon(entry.Id, p, radius, entry.Marker.Color, entry.Marker.Kind, selected, entry.Editable, fade, d));
        }
    }

    /// <summary>View-projection of a view-space point (z-up, +v toward top); null behind the camera.</summary>
    private static Vector2? ProjectView(Vector3 view, CameraFrame frame, Vector2 viewport)
    {
        // Points are taken relative to frame.Origin, the same space the camera matrices use.
        var q = Vector4.Transform(new Vector4(view - frame.Origin, 1f), frame.ViewProjection);
        // A W near or below zero is behind or at the eye plane, where dividing would throw the
        // point far off screen.
        if (q.W <= 0.05f) return null;
        // NDC -1..1 maps to 0..viewport, with Y flipped so +1 is the top row.
        return new Vector2((q.X / q.W * 0.5f + 0.5f) * viewport.X, (0.5f - q.Y / q.W * 0.5f) * viewport.Y);
    }

    /// <summary>The icon under the pixel, preferring the ones on top (higher priority or closer).</summary>
    public MarkerIcon? IconAt(System.Numerics.Vector2 pixel)
    {
        MarkerIcon? best = null;
        foreach (var icon in _icons)
        {
            // A 3-pixel slack around the drawn radius.
            if (Vector2.Distance(icon.Screen, pixel) > icon.Radius + 3f) continue;
            // Smaller depth wins, and on a tie the earlier icon stays.
            if (best != null && icon.Depth >= best.Value.Depth) continue;
            // The lock is tested after the depth test but before taking the icon, so a locked icon
            // in front never shadows a pickable one behind it.
            if (IsLocked(icon.Id)) continue;   // locked marker: its icon neither hovers nor opens the dialog
            best = icon;
        }
        return best;
    }

    /// <summary>Rubber-band selection: everything visible whose projected bounds overlap the dragged
    /// rectangle, the front most occluder plus its overlapping neighbours (filtered through the camera frustum
    /// already). Additive when asked: shift-drag merges with the current selection.</summary>
    public int SelectInRectangle(System.Numerics.Vector2 a, System.Numerics.Vector2 b, System.Numerics.Vector2 viewport, bool additive)
    {
        // There is no rendered camera yet, so nothing changes, not even the status.
        if (_renderer.RenderedWorldCamera is not { } frame) return 0;
        var min = Vector2.Min(a, b); var max = Vector2.Max(a, b);
        // Navigation has no rectangle selection; the selection and status stay as they are.
        if (Layer == StudioSession.EditLayer.Navigation) return 0;
        if (Layer == StudioSession.EditLayer.Interior)       // the zone volumes inside the rectangle
        {
            var zones = InteriorsInRectangle(min, max, frame, viewport);
            SelectMany(additive ? _selection.Concat(zones).ToArray() : zones);
            Status = zones.Count == 0 ? Loc.T("No interior zone in the rectangle.")
                : Loc.F("{0} interior zone{1} selected · Move/Rotate/Scale tools, Del, Ctrl+D", _selection.Count, _selection.Count == 1 ? "" : "s");
            return zones.Count;
        }
        if (Layer != StudioSession.EditLayer.Scene) // collision/fx hit shapes inside the rectangle
        {
            var hits = Layer == StudioSession.EditLayer.Collision ? CollisionInRectangle(min, max, frame, viewport) : OccludersInRectangle(min, max, frame, viewport);
            // Clearing the road keeps the box selection and the road selection exclusive.
            if (SelectedRoadId != null) SelectRoad(null); // boxes and roads never merge into one list
            SelectMany(additive ? _selection.Concat(hits).ToArray() : hits);
            Status = hits.Count == 0 ? Loc.F("No {0} in the rectangle.", Layer == StudioSession.EditLayer.Collision ? Loc.T("collision") : Loc.T("occluder"))
                : Loc.F("{0} {1} object{2} selected · Move/Rotate tools, Del, Ctrl+D", _selection.Count, Layer == StudioSession.EditLayer.Collision ? Loc.T("collision") : Loc.T("occluder"), _selection.Count == 1 ? "" : "s");
            return hits.Count;
        }
        // The rectangle only picks live, unlocked, un-isolated, nearest-per-id placements; the per-object projection
        // (the front-occluder cluster filter, which needs the loaded meshes) then runs in parallel over the survivors.
        var occluders = new MarqueeOccluders(_renderer.DrawnPlacements, _assets, frame, viewport, min, max, PickFronts);
        // The eye comes from the inverted view, in the same relative space as RelativeModel, so
        // the distances below compare like with like.
        Matrix4x4.Invert(frame.View, out var cameraModel);
        var eye = cameraModel.Translation;
        // One entry per id: the nearest drawn instance of that placement.
        var best = new Dictionary<string, (int Index, float Distance)>(StringComparer.Ordinal);
        for (var i = 0; i < occluders.Count; i++)
        {
            var placement = occluders.Item(i);
            if (placement.Id.StartsWith(RoadPrefix, StringComparison.Ordinal)) continue;
            var center = Vector3.Transform(occluders.Mesh(i).Bounds.Center, placement.RelativeModel);
            if (ProjectRelative(center, frame, viewport) is not { } projected || !occluders.Inside(projected)) continue;
            var distance = Vector3.Distance(center, eye);
            if (distance > MarqueeRange) continue;
            // A later instance replaces the stored one only when it is strictly closer.
            if (!best.TryGetValue(placement.Id, out var current) || distance < current.Distance) best[placement.Id] = (i, distance);
        }
        var icons = _icons.Where(occluders.Inside).ToArray();          // small icons join the rectangle too, …
        var placementList = best.ToArray();                            // … the placements stay unsorted, …
        var visiblePlacements = new bool[placementList.Length];
        var visibleIcons = new bool[icons.Length];
        // Each iteration writes only its own slot, so the arrays need no lock.
        Parallel.For(0, placementList.Length, i => visiblePlacements[i] = occluders.IsExposed(placementList[i].Value.Index));
        Parallel.For(0, icons.Length, i => visibleIcons[i] = occluders.IconIsExposed(icons[i]));
        var hidden = new HashSet<string>(StringComparer.Ordinal);
        var filtered = 0;
        for (var i = 0; i < placementList.Length; i++)
        {
            // The set collects the exposed ids; the others count toward the "hidden behind others"
            // note.
            if (visiblePlacements[i]) hidden.Add(placementList[i].Key); else filtered++;
        }
        for (var i = 0; i < icons.Length; i++)
        {
            if (visibleIcons[i]) hidden.Add(icons[i].Id); else filtered++;
        }
        // Locked ids leave after counting, so they show in neither the filtered nor the read-only
        // count.
        hidden.RemoveWhere(IsLocked);                                  // … icon selection too
        var accepted = 0;
        var ids = new List<string>();
        foreach (var id in hidden)
        {
            var scene = Document.TryGetObject(id);
            // Ids not found in the document, read-only ones and deleted ones all count as
            // read-only skipped.
            if (scene != null && scene.CanEdit && !scene.Deleted) ids.Add(id); else accepted++;
        }
        if (SelectedRoadId != null) SelectRoad(null);
        SelectMany(additive ? _selection.Concat(ids).ToArray() : ids);
        var readOnly = accepted > 0 ? Loc.F(" · {0} read-only skipped", accepted) : "";
        var filteredNote = filtered > 0 ? Loc.F(" · {0} hidden behind others ignored", filtered) : "";
        Status = ids.Count == 0
            ? (accepted > 0 ? Loc.F("Nothing editable in the rectangle ({0} read-only objects).", accepted) : Loc.T("Nothing visible in the rectangle.")) + (filtered > 0 ? Loc.F(" {0} hidden objects ignored.", filtered) : "")
            : Loc.F("{0} object{1} selected{2} · Move/Rotate tools, Del, Ctrl+D", _selection.Count, _selection.Count == 1 ? "" : "s", readOnly + filteredNote);
        return ids.Count;
    }

    /// <summary>View-space point → view projection (same space the camera matrices draw in).</summary>
    private static System.Numerics.Vector2? ProjectRelative(System.Numerics.Vector3 relative, CameraFrame frame, System.Numerics.Vector2 viewport)
    {
        var projected = System.Numerics.Vector4.Transform(new System.Numerics.Vector4(relative, 1f), frame.ViewProjection);
        // This threshold is looser than ProjectView's 0.05, so points closer to the eye plane
        // still project here.
        if (projected.W <= 0.0001f) return null;
        return new System.Numerics.Vector2((projected.X / projected.W * 0.5f + 0.5f) * viewport.X, (0.5f - projected.Y / projected.W * 0.5f) * viewport.Y);
    }

}
