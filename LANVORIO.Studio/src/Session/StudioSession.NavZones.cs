/*
 * Shows the game's navigation around the camera with the project's edited tiles laid over it, and
 * lets the user place, select, edit and delete navigation zones as boxes. BuildNavigationOverlay
 * gathers the tiles on the calling thread and hands them to NavigationGeometry on a background
 * task. The finished lines, fills and tile list are adopted together on a later call, so the lines
 * already on screen stay until then. _navShown is the tile list that was last drawn, and
 * NavigationHit tests rays against it. Zone edits go through Apply on the Document, and
 * NavZoneVersion is bumped on selection or zone changes.
 */
using System;
using System.Numerics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using LANVORIO.Core;
using LANVORIO.Core.Navigation;
using LANVORIO.Formats.Navigation;
using LANVORIO.Render;
using LANVORIO.Collab;
using LANVORIO.Collab.Client;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession : IDisposable
{
    /// <summary>The navigation tiles of one agent around the point: the
    /// game's tiles, with the project's version where it has one, and the
    /// tiles only the project contains.
    /// Tiles only the project contains are included in full: without them an
    /// area drawn over the ground is invisible, because the tile only exists
    /// to carry that area.</summary>
    private List<NavShown> NavigationTilesAround(Vector3 eye, float range, NavAgent agent)
    {
        // The range is a square in X and Y here. NavigationGeometry later trims it to the actual
        // distance from the eye.
        var shown = new List<NavShown>();
        var edits = Document.NavTiles;
        var (x0, y0) = NavTile.At(eye.X - range, eye.Y - range);
        var (x1, y1) = NavTile.At(eye.X + range, eye.Y + range);
        // Collects the string key of every game tile that was shown, so the second loop can tell
        // which edits belong to tiles the game never had.
        var shownKeys = new HashSet<string>(StringComparer.Ordinal);
        // Only the blocks around the point have any tiles to look at.
        for (int blockY = NavTile.Block(y0); blockY <= NavTile.Block(y1); blockY++)
            for (int blockX = NavTile.Block(x0); blockX <= NavTile.Block(x1); blockX++)
            {
                // A null block contributes no tiles.
                var nav = NavBlockAt(agent, blockX, blockY);
                if (nav == null) continue;
                foreach (var navTile in nav.Tiles)
                    if (navTile.Key.X >= x0 && navTile.Key.X <= x1 && navTile.Key.Y >= y0 && navTile.Key.Y <= y1)
                    {
                        // The string form is the key used in Document.NavTiles, so it is both the
                        // lookup key and the entry added to shownKeys.
                        var key = navTile.Key.ToString();
                        shownKeys.Add(key);
                        // A project edit replaces the game's tile and is flagged as changed.
                        if (edits.TryGetValue(key, out var edited))
                            shown.Add(new NavShown(navTile.Key, Decoded(edited), true));
                        else
                            shown.Add(new NavShown(navTile.Key, navTile.Tile, false));
                    }
            }
        // Tiles the game never knew about: the ones only the project contains.
        foreach (var (id, data) in edits)
            if (!shownKeys.Contains(id))
            {
                // Blocks come per agent, but edits do not, so project-only tiles must be filtered
                // by agent as well as by the tile square.
                var key = NavTileKey.Parse(id);
                if (key.Agent == agent && key.X >= x0 && key.X <= x1 && key.Y >= y0 && key.Y <= y1)
                    shown.Add(new NavShown(key, Decoded(data), true));
            }
        return shown;
    }

    /// <summary>Rebuild what is drawn, keeping the rest while it happens: the
    /// expensive work goes to a task, and until it is ready the lines in hand
    /// stay on screen.</summary>
    private void BuildNavigationOverlay()
    {
        bool want = ShowNavigation || Layer == EditLayer.Navigation;
        if (!want)
        {
            // Cleared once, when something was drawn or built.
            if (_navigationDrawn || _navigationKey != default((int, int, long, int, float, NavAgent, bool, long)))
            {
                _navigationDrawn = false;
                _navigationKey = default;
                _navShown = [];
                // Slot 3 is the slot this overlay uses in every SetStaticXray and SetStaticFill
                // call.
                _renderer.SetStaticXray(3, null, 0, true);
                _renderer.SetStaticFill(3, null, 0);
                NavigationStats = default;
            }
            return;
        }
        var eye = Coordinates.ViewToGame(Camera.Eye);
        // The eye is quantised to 8-unit cells. For example, eye.X from 16 to 23.99 gives cell 2,
        // and -0.5 gives -1, so small moves do not trigger a rebuild. Document revision, tile
        // version, range, agent and display version also force a rebuild when they change.
        var key = (
            (int)MathF.Floor(eye.X / 8f),
            (int)MathF.Floor(eye.Y / 8f),
            Document.Revision,
            Volatile.Read(ref _navVersion),
            NavigationRange, NavigationAgent, want, NavigationDisplayVersion);
        // Finish what is in flight first — an eye that moves bumps the key
        // every frame, and without this the result would never be kept.
        if (_navigationBuild is { IsCompleted: true } done)
        {
            // The task is cleared before checking success. A faulted build is dropped, the old
            // lines stay, and the unchanged _navigationKey makes the next call start another
            // build.
            _navigationBuild = null;
            if (done.IsCompletedSuccessfully)
            {
                var (lines, fills) = done.Result;
                _navigationLines = lines;
                _navigationFills = fills;
                // The key stored is the one the build was made for. If the eye moved meanwhile,
                // the check below starts a fresh build in this same call.
                _navigationKey = _navigationBuildKey;
                // _navShown switches together with the drawn lines, so NavigationHit always tests
                // exactly the tiles on screen.
                _navShown = _navBuilding;
                // The version counters increase so the renderer takes the new lists.
                _renderer.SetStaticXray(3, _navigationLines, ++_xrayVersion, NavigationXray);
                _renderer.SetStaticFill(3, _navigationFills, ++_fillVersion);
                _navigationDrawn = true;
                // Stores the number of tiles, the total ground polygons and the number of changed
                // tiles.
                NavigationStats = (
                    _navShown.Length,
                    _navShown.Sum(s => s.Tile.GroundCount),
                    _navShown.Count(s => s.Changed));
            }
        }
        // Only one build runs at a time.
        if (key != _navigationKey && _navigationBuild == null)
        {
            // The tile list and settings are copied on this thread, so the task reads no session
            // or Document state.
            var tiles = NavigationTilesAround(eye, NavigationRange, NavigationAgent).ToArray();
            bool triangles = ShowNavigationTriangles;
            var range = NavigationRange;   // captured for the closure: the effective value
            _navigationBuildKey = key;
            _navBuilding = tiles;
            _navigationBuild = Task.Run(() => NavigationGeometry(tiles, eye, range, triangles));
        }
        // Zones are drawn on every call, whatever the state of the tile build.
        DrawNavZones(eye);
    }

    /// <summary>
    /// Being static, this method touches only its arguments and static members, which is what lets
    /// it run on a pool thread.
    /// </summary>
    private static (List<DebugLine>, List<DebugTriangle>) NavigationGeometry(
        NavShown[] tiles, Vector3 eye, float range, bool triangles)
    {
        var lines = new List<DebugLine>();
        var fills = new List<DebugTriangle>();
        // Tiles nearest the eye come first, so the line budget is spent on them. Distance is
        // measured to a point 16.2 past each tile's minimum corner.
        foreach (var shown in tiles.OrderBy(t => Vector2.DistanceSquared(
            new Vector2(eye.X, eye.Y), new Vector2(t.Tile.Minimum.X + 16.2f, t.Tile.Minimum.Y + 16.2f))))
        {
            var tile = shown.Tile;
            // Only the tiles within range of the point.
            float gap = MathF.Max(MathF.Max(tile.Minimum.X - eye.X, eye.X - tile.Maximum.X), 0);
            float gapY = MathF.Max(MathF.Max(tile.Minimum.Y - eye.Y, eye.Y - tile.Maximum.Y), 0);
            if (gap * gap + gapY * gapY > range * range) continue;
            var shape = Shape(tile);
            // The translucent ground always goes on: it is what keeps an
            // area painted over the ground visible; the budget only limits
            // the lines.
            fills.AddRange(shape.Fills);
            // An outline is added only if all of it fits under the budget. Links are added
            // regardless, and inner triangles only while the total stays under 300000 lines.
            if (lines.Count + shape.Outline.Length < MaximumNavigationLines)
                lines.AddRange(shape.Outline);
            lines.AddRange(shape.Links);
            if (triangles && lines.Count + shape.Inner.Length < 300000)
                lines.AddRange(shape.Inner);
            // A rectangle marks the tiles the project changed.
            if (shown.Changed)
            {
                // The marker sits at the tile's average vertex height plus NavigationLift, or at
                // the eye's height when the tile has no vertices.
                float top = tile.Vertices.Length > 0
                    ? tile.Vertices.Average(v => v.Z) + NavigationLift : eye.Z;
                var corners = new[]
                {
                    new Vector3(tile.Minimum.X, tile.Minimum.Y, top),
                    new Vector3(tile.Maximum.X, tile.Minimum.Y, top),
                    new Vector3(tile.Maximum.X, tile.Maximum.Y, top),
                    new Vector3(tile.Minimum.X, tile.Maximum.Y, top),
                };
                var color = new Vector4(1, 0.6f, 0.15f, .9f);
                // The modulo closes the rectangle: edge 3 runs from corner 3 back to corner 0.
                for (int index = 0; index < 4; index++)
                    lines.Add(new DebugLine(Coordinates.GameToView(corners[index]),
                        Coordinates.GameToView(corners[(index + 1) % 4]), color));
            }
        }
        return (lines, fills);
    }

    public string? SelectedNavZoneId { get; private set; }
    /// <summary>
    /// While a drag preview of the selected zone exists it is returned instead of the stored zone.
    /// A missing id gives null.
    /// </summary>
    public NavZone? SelectedNavZone => SelectedNavZoneId is not { } id ? null
        : _navZonePreview is { } preview && preview.Id == id
            ? preview : Document.NavZones.GetValueOrDefault(id);
    public long NavZoneVersion { get; private set; }

    public void SelectNavZone(string? id)
    {
        // An unknown id counts as clearing the selection. An unchanged selection returns early, so
        // the version only bumps on a real change, and the preview is cleared.
        if (id != null && !Document.NavZones.ContainsKey(id)) id = null;
        if (SelectedNavZoneId == id) return;
        SelectedNavZoneId = id;
        _navZonePreview = null;
        NavZoneVersion++;
    }

    /// <summary>The eight corners of a zone.</summary>
    private static Vector3[] ZoneCorners(NavZone zone)
    {
        // Bit 0 picks the X side, bit 1 the Y side and bit 2 the Z side. For example, index 5
        // (binary 101) gives +X, -Y, +Z in zone-local space before ToWorld.
        var corners = new Vector3[8];
        for (int index = 0; index < 8; index++)
            corners[index] = zone.ToWorld(new Vector3(
                (index & 1) == 0 ? -zone.Size.X / 2 : zone.Size.X / 2,
                (index & 2) == 0 ? -zone.Size.Y / 2 : zone.Size.Y / 2,
                (index & 4) == 0 ? -zone.Size.Z / 2 : zone.Size.Z / 2));
        return corners;
    }

    /// <summary>Navigation zones in the viewport — x-ray over the level, and
    /// the selected or hovered box over everything, so a box that sits
    /// behind a surface can still be worked on.</summary>
    private void DrawNavZones(Vector3 eye)
    {
        // Drops a selection whose zone is no longer in the document.
        if (SelectedNavZoneId is { } selected && !Document.NavZones.ContainsKey(selected))
            SelectNavZone(null);
        // This is a squared distance. For example, range 100 allows zones within 300 units,
        // because 90000 is compared against the squared 3D distance.
        float limit = (NavigationRange + 200) * (NavigationRange + 200);
        foreach (var stored in Document.NavZones.Values)
        {
            // A zone being dragged is drawn at its preview position.
            var zone = _navZonePreview is { } dragged && dragged.Id == stored.Id ? dragged : stored;
            if (Vector3.DistanceSquared(zone.Position, eye) > limit) continue;
            bool isSelected = zone.Id == SelectedNavZoneId;
            bool isHover = zone.Id == _hoverNavZone;
            var color = NavZoneColor(zone.Kind);
            var corners = ZoneCorners(zone);
            var viewCorners = corners.Select(Coordinates.GameToView).ToArray();
            var outline = isSelected ? SelectedCollision : isHover ? HoverOutline : color;
            // The selected or hovered box goes to the overlay so it shows through surfaces. Other
            // boxes go to the x-ray list.
            var target = isSelected || isHover ? _renderer.OverlayLines : _renderer.XrayLines;
            for (int edge = 0; edge + 1 < BoxEdges.Length; edge += 2)
                target.Add(new DebugLine(viewCorners[BoxEdges[edge]], viewCorners[BoxEdges[edge + 1]], outline));
            // Faces are left out while the eye is inside the box, and only its edges are drawn.
            if (!zone.Contains(eye))
            {
                float alpha = isSelected ? .22f : isHover ? .18f : .1f;
                for (int face = 0; face + 2 < BoxFaces.Length; face += 3)
                    _renderer.OverlayFills.Add(new DebugTriangle(viewCorners[BoxFaces[face]], viewCorners[BoxFaces[face + 1]],
                        viewCorners[BoxFaces[face + 2]],
                        Shaded(color, corners[BoxFaces[face]], corners[BoxFaces[face + 1]], corners[BoxFaces[face + 2]], alpha)));
            }
        }
    }

    public string? PickNavZone(Vector2 pixel, Vector2 viewport)
    {
        if (GameRay(pixel, viewport) is not var (origin, direction)) return null;
        string? found = null;
        float best = float.PositiveInfinity;
        foreach (var zone in Document.NavZones.Values)
        {
            // The ray is moved into zone-local space, so RayBox can test an axis-aligned box of
            // half the zone's size. The direction is taken as the difference of two transformed
            // points, so no translation enters it.
            var local = zone.ToLocal(origin);
            var localDirection = zone.ToLocal(origin + direction) - local;
            // The smallest fraction wins, so the nearest zone along the ray is picked.
            if (RayBox(local, localDirection, zone.Size / 2) is { } fraction && fraction < best)
            { best = fraction; found = zone.Id; }
        }
        return found;
    }

    private void UpdateNavigationHover(Vector2? pixel, Vector2 viewport)
    {
        // Cleared first, so every early return leaves nothing hovered.
        _hoverNavZone = null;
        HoverLabel = null;
        if (pixel is not { } point || GameRay(point, viewport) is not var (origin, direction)) return;
        // Navigation zones first — they are what the Navigation tab is for —
        // then the tile itself.
        if (PickNavZone(point, viewport) is { } id && Document.NavZones.TryGetValue(id, out var zone))
        {
            _hoverNavZone = id;
            HoverLabel = zone.Name + " · " + NavZoneKindName(zone.Kind);
        }
        else if (NavigationHit(origin, direction) is var (tile, area, hit, changed))
            HoverLabel = Loc.F("{0} · {1} · tile {2}; {3}{4}", NavAreaName(area),
                NavigationAgent == NavAgent.Vehicle ? Loc.T("vehicles") : Loc.T("people"),
                tile.X, tile.Y, changed ? Loc.T(" · changed by the project") : "");
    }

    /// <summary>
    /// Any other kind falls back to the generic ground label.
    /// </summary>
    public static string NavZoneKindName(NavZoneKind kind) => kind switch
    {
        NavZoneKind.Rebuild => Loc.T("Rebuild from collision"),
        NavZoneKind.Block => Loc.T("No navigation"),
        NavZoneKind.Cover => Loc.T("Walkable floor"),
        _ => Loc.T("Kind of ground"),
    };

    /// <summary>Where a ray through the level enters the ground people walk
    /// on — the navigation as it will run, the project's tiles over the
    /// game's. Empty space above, beside and under the ground does not
    /// count.</summary>
    public (NavTileKey tile, NavArea area, Vector3 point, bool changed)? NavigationHit(Vector3 origin, Vector3 direction)
    {
        (NavTileKey, NavArea, Vector3, bool)? result = null;
        float best = float.PositiveInfinity;
        static bool Inside(Vector3 t, NavTile tile) => t.X >= tile.Minimum.X && t.X <= tile.Maximum.X
            && t.Y >= tile.Minimum.Y && t.Y <= tile.Maximum.Y;
        foreach (var item in _navShown)
        {
            var tile = item.Tile;
            var box = tile.Maximum - tile.Minimum;
            // This is a cheap pre-test against the tile bounds, padded by 0.5 on each axis. A tile
            // is kept if the ray hits that box or the origin lies within the tile's X/Y footprint.
            if (RayBox(origin - (tile.Minimum + tile.Maximum) / 2, direction, box / 2 + new Vector3(.5f)) is null
                && !Inside(origin, tile)) continue;
            // Only the first GroundCount polygons are tested.
            for (int index = 0; index < tile.GroundCount; index++)
            {
                // Ray against each ground triangle.
                var poly = tile.Polys[index];
                var c = tile.Vertices[poly.A];
                var ab = tile.Vertices[poly.B] - c;
                var ac = tile.Vertices[poly.C] - c;
                // Möller–Trumbore ray-triangle test. A near-zero det means the ray runs parallel
                // to the triangle, u and v are barycentric coordinates, and t is the distance
                // along the ray, kept only in front of the origin.
                var pq = Vector3.Cross(direction, ac);
                float det = Vector3.Dot(ab, pq);
                if (MathF.Abs(det) < 1e-9f) continue;
                var tvec = origin - c;
                float u = Vector3.Dot(tvec, pq) / det;
                if (u < 0 || u > 1) continue;
                var qvec = Vector3.Cross(tvec, ab);
                float v = Vector3.Dot(direction, qvec) / det;
                if (v < 0 || u + v > 1) continue;
                float t = Vector3.Dot(ac, qvec) / det;
                if (t > 0 && t < best)
                { best = t; result = (item.Key, poly.Area, origin + direction * t, item.Changed); }
            }
        }
        return result;
    }

    public string? AddNavZoneAt(NavZoneKind kind, Vector3 gamePosition)
    {
        var zone = NewNavZoneAt(kind, gamePosition);
        string? added = null;
        // added is set inside the Apply closure, so the zone is selected and the status shown only
        // when Apply succeeds.
        if (Apply(() => added = Document.AddNavZone(zone, "Add navigation zone")))
        {
            SelectNavZone(added);
            Status = Loc.F("{0} added: move, turn and resize the box with the gizmo (2 / 3 / 4); the navigation follows.", zone.Name);
        }
        return added;
    }

    /// <summary>A zone of a kind, resting on the ground where it is placed.
    /// Nothing is stored: drop-in needs a box that is there at once to be
    /// taken on, and a cancelled drag must leave no trace.</summary>
    public NavZone NewNavZoneAt(NavZoneKind kind, Vector3 gamePosition)
    {
        // The box centre is raised by half the height minus the footprint. For example, Block
        // (height 3, footprint .9) gives a centre at Z + 0.6 and a bottom at Z - 0.9; Cover, with
        // footprint 0, rests its bottom on the point.
        Vector3 size = kind switch
        {
            NavZoneKind.Rebuild => new Vector3(12, 12, 6),
            NavZoneKind.Block => new Vector3(4, 4, 3),
            NavZoneKind.Cover => new Vector3(4, 4, 2.4f),
            _ => new Vector3(6, 6, 3),
        };
        float footprint = kind == NavZoneKind.Cover ? 0 : .9f;   // the shelf spots' 0.9 m
        string baseName = kind switch
        {
            NavZoneKind.Rebuild => Loc.T("Rebuilt navigation"),
            NavZoneKind.Block => Loc.T("Blocked navigation"),
            NavZoneKind.Cover => Loc.T("Walkable floor"),
            _ => Loc.T("Kind of ground"),
        };
        // Names are compared ignoring case, and numbering starts at 2. For example, with two
        // taken, the next is "Blocked navigation 3".
        var taken = Document.NavZones.Values.Select(z => z.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string name = baseName;
        int index = 2;
        while (taken.Contains(name)) name = $"{baseName} {index++}";
        // Cover zones get the Normal area and every other kind gets Cover.
        return new NavZone(NavZone.NewId(), name, kind,
            gamePosition + new Vector3(0, 0, size.Z / 2 - footprint), size, 0)
        { Area = kind == NavZoneKind.Cover ? NavArea.Normal : NavArea.Cover };
    }

    public string? AddNavZone(NavZone zone)
    {
        string? added = null;
        // Same as AddNavZoneAt, but with a zone the caller built and no status message.
        if (Apply(() => added = Document.AddNavZone(zone, "Add navigation zone"))) SelectNavZone(added);
        return added;
    }

    public bool UpdateNavZone(NavZone zone, string? name = null)
    {
        name ??= Loc.T("Edit navigation zone");
        // A zone that fails validation sets Error and changes nothing. The validated copy is the
        // one applied.
        try { zone = zone.Validated(); }
        catch (InvalidDataException error) { Error = error.Message; return false; }
        bool changed = Apply(() => Document.UpdateNavZone(zone, name));
        if (changed) NavZoneVersion++;
        return changed;
    }

    public bool DeleteNavZones(IEnumerable<string> ids)
    {
        // Ids that are not in the document are ignored. If none remain, nothing is applied and the
        // result is false.
        var exists = ids.Where(Document.NavZones.ContainsKey).ToArray();
        if (exists.Length == 0) return false;
        bool changed = Apply(() => Document.RemoveNavZones(exists,
            exists.Length == 1 ? Loc.T("Delete navigation zone") : Loc.T("Delete navigation zones")));
        if (changed)
        {
            // Deleting the selected zone also clears the selection, which bumps the version once
            // more.
            if (SelectedNavZoneId is { } selected && exists.Contains(selected)) SelectNavZone(null);
            NavZoneVersion++;
            Status = Loc.T("Navigation zone deleted: the game's navigation is back where nothing else changes it.");
        }
        return changed;
    }

    public void FrameNavZone(string id)
    {
        if (!Document.NavZones.TryGetValue(id, out var zone)) return;
        // The camera frames the zone's eight corners in view coordinates.
        Camera.Frame(Bounds3.From(ZoneCorners(zone).Select(Coordinates.GameToView)));
        _nextPlan = 0;
    }

}
