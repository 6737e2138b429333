using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Collab;
using LANVORIO.Core;
using LANVORIO.Core.Navigation;
using LANVORIO.Core.Terrain;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Formats.Navigation;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>What the studio currently has open.</summary>
internal sealed partial class StudioSession : IDisposable
{
    /// <summary>Makes navigation zones from what the project itself says it has
    /// changed: its collision, what it has moved, its roads and the terrain --
    /// grouped where they are close.</summary>
    public int AddNavZonesForChanges()
    {
        var changes = Document.Project.Changes;
        var boxes = new List<(Vector3 Minimum, Vector3 Maximum)>();

        // A collision whose bounds cannot be read adds no box instead of failing the whole call.
        // Boxes it added before throwing stay in the list.
        void Add(PlacementTransform transform, ImmutableArray<CollisionShape> shapes, ulong cooked)
        {
            try
            {
                foreach (var box in ActorBounds(transform, shapes, cooked)) boxes.Add(box);
            }
            catch (InvalidDataException) { return; }
            catch (ArgumentOutOfRangeException) { return; }
        }

        foreach (var collision in changes.Collisions.Values) Add(collision.Transform, collision.Shapes, collision.CookedSector);
        foreach (var (identifier, edit) in changes.Modified)
        {
            if (edit.Source.NodeType != "worldCollisionNode") continue;
            if (Document.TryGetObject(identifier) is not { Original: { Collision: { } collision } original }) continue;
            // Both places it stood: around the old one stops the old ground from
            // being standable once it has gone.
            Add(original.Transform, collision.Shapes, collision.CookedSector);
            // A deleted collision counts only where it used to stand.
            if (edit.Deleted) continue;
            if (edit.Transform is { } moved) Add(moved, collision.Shapes, collision.CookedSector);
        }

        // What the project has grown over the ground: the collisions of its road
        // meshes, placed where each segment stands.
        foreach (var entry in _roadMeshes.Values)
        {
            if (entry.Road.IsCable) continue;
            foreach (var (_, mesh, place, instances) in entry.Segments)
                Add(PlacementTransform.Identity with { Position = place }, RoadCollision.Shapes(mesh, instances), 0);
        }

        // Where terrain has been painted.
        foreach (var cell in changes.Terrain.Values)
        {
            TerrainCellEdit edit;
            try { edit = cell.Read(); }
            catch (Exception error) when (error is FormatException or InvalidDataException or EndOfStreamException) { continue; }
            var minimum = edit.Cell.Minimum;
            // The range starts inverted, so a cell with nothing painted leaves low.X above high.X
            // and adds no box.
            var low = new Vector3(float.MaxValue);
            var high = new Vector3(float.MinValue);
            // The height grid is 257 by 257 samples, 0.5 apart, spanning 128 units from the cell's
            // minimum. Only samples whose magnitude exceeds PaintedHeight count as painted.
            if (edit.Height is { } heights)
                for (var y = 0; y < 257; y++)
                for (var x = 0; x < 257; x++)
                    if (MathF.Abs(heights[TerrainBase.Index(x, y)]) > PaintedHeight)
                    {
                        Ground(minimum.X + x * 0.5f, minimum.Y + y * 0.5f, ref low, ref high);
                    }
            // The hole mask is 128 by 128, one unit per entry. Each hole adds both opposite
            // corners of its unit square.
            if (edit.Holes is { } holes)
                for (var y = 0; y < 128; y++)
                for (var x = 0; x < 128; x++)
                    if (holes[y * 128 + x])
                    {
                        Ground(minimum.X + x, minimum.Y + y, ref low, ref high);
                        Ground(minimum.X + x + 1f, minimum.Y + y + 1f, ref low, ref high);
                    }
            if (low.X <= high.X) boxes.Add((low, high));
        }
        for (var i = 0; i < boxes.Count; i++)
            boxes[i] = (boxes[i].Minimum - new Vector3(2.5f, 2.5f, 1.2f), boxes[i].Maximum + new Vector3(2.5f, 2.5f, 2.5f));
        // Each merge restarts the scan, because the grown box may now overlap one that was already
        // passed. The break matters because RemoveAt shifts the later indices. The test is
        // inclusive, so boxes that only touch still merge. Each merge removes one box, so the loop
        // always ends.
        for (var merged = true; merged;)
        {
            merged = false;
            for (var i = 0; i < boxes.Count && !merged; i++)
                for (var j = i + 1; j < boxes.Count; j++)
                    if (boxes[i].Minimum.X <= boxes[j].Maximum.X && boxes[j].Minimum.X <= boxes[i].Maximum.X
                        && boxes[i].Minimum.Y <= boxes[j].Maximum.Y && boxes[j].Minimum.Y <= boxes[i].Maximum.Y
                        && boxes[i].Minimum.Z <= boxes[j].Maximum.Z && boxes[j].Minimum.Z <= boxes[i].Maximum.Z)
                    {
                        boxes[i] = (Vector3.Min(boxes[i].Minimum, boxes[j].Minimum), Vector3.Max(boxes[i].Maximum, boxes[j].Maximum));
                        boxes.RemoveAt(j);
                        merged = true;
                        break;
                    }
        }
        // Rebuild zones already covering both agents: a change inside one of them
        // needs no zone of its own.
        var rebuilt = Document.NavZones.Values.Where(z => z.Kind == NavZoneKind.Rebuild && z.Agents == (NavAgents.Human | NavAgents.Vehicle)).ToArray();
        var zones = new List<NavZone>();
        // Numbering continues from the zone count: with 3 zones, the first new one is "Rebuilt
        // navigation 4".
        var limit = Document.NavZones.Count;
        // Containment is tested on the box's extents only. At most 128 uncovered boxes become
        // zones.
        foreach (var box in boxes.Where(b => !rebuilt.Any(z => z.Bottom <= b.Minimum.Z && z.Top >= b.Maximum.Z && z.Left <= b.Minimum.X && z.Right >= b.Maximum.X
            && z.Far <= b.Minimum.Y && z.Near >= b.Maximum.Y)).Take(128))
            zones.Add(new NavZone(NavZone.NewId(), Loc.F("Rebuilt navigation {0}", ++limit), NavZoneKind.Rebuild, (box.Minimum + box.Maximum) / 2f, box.Maximum - box.Minimum, 0f));
        if (zones.Count == 0)
        {
            Status = Loc.T(boxes.Count == 0 ? "Nothing in this project changes what characters stand on or bump into: no zone is needed." : "Every changed place is already inside a rebuild zone.");
            return 0;
        }
        IReadOnlyList<string> ids = [];
        // If Apply fails, ids stays empty and 0 is returned.
        if (Apply(() => ids = Document.AddNavZones(zones, Loc.T("Add navigation zones"))))
        {
            NavZoneVersion++;
            Status = Loc.F("{0} rebuild zone{1} added around what the project changed; their navigation is being worked out.", ids.Count, ids.Count == 1 ? "" : "s");
        }
        return ids.Count;
    }

    /// <summary>Where the selected navigation zone's box is, for the gizmo.</summary>
    public Matrix4x4? NavZoneGizmo()
    {
        if (SelectedNavZone is not { } zone) return null;
        return new PlacementTransform(zone.Position, System.Numerics.Quaternion.CreateFromAxisAngle(Vector3.UnitZ, zone.Yaw * MathF.PI / 180f), zone.Size).ViewMatrix;
    }

    /// <summary>Drags the gizmo's reading of the selected zone's position onto a
    /// preview of the zone: nothing is rebuilt while the drag is going.</summary>
    public void PreviewNavZoneGizmo(Matrix4x4 view)
    {
        if (SelectedNavZoneId is not { } id || !Document.NavZones.TryGetValue(id, out var zone)) return;
        PlacementTransform transform;
        try { transform = PlacementTransform.FromViewMatrix(view); }
        catch (InvalidDataException) { return; }
        var q = transform.Rotation;
        // This is yaw about Z in degrees, the inverse of the rotation built in NavZoneGizmo.
        var yaw = MathF.Atan2(2f * (q.W * q.Z + q.X * q.Y), 1f - 2f * (q.Y * q.Y + q.Z * q.Z)) * 180f / MathF.PI;
        // A mirrored gizmo's negative scale still gives a positive size. A zone that fails
        // validation leaves the previous preview in place.
        try { _navZonePreview = (zone with { Position = transform.Position, Size = System.Numerics.Vector3.Abs(transform.Scale), Yaw = yaw }).Validated(); }
        catch (InvalidDataException) { }
    }

    public void CommitNavZonePreview()
    {
        var zone = _navZonePreview;
        if (zone is null) return;
        _navZonePreview = null;
        // The whole drag becomes one change.
        UpdateNavZone(zone, Loc.T("Move navigation zone"));
    }

    /// <summary>Whether navigation is still being worked out in the background.</summary>
    public bool NavigationBusy => _navBake is not null;
    /// <summary>Whether the project already agrees with what is worked out from
    /// its zones, so that nothing further would change the game when it exports.</summary>
    public bool NavigationSettled => _navBake is null && _navPending.IsEmpty && _navChecked == (Document.Revision, Volatile.Read(ref _navVersion), _navForceVersion);

    /// <summary>The navigation of one tile: what is there now, the game's own
    /// underneath it, and whether the project has its own version of it.</summary>
    public async Task<IReadOnlyList<(NavTileKey Key, NavTile Current, NavTile? Vanilla, bool Project)>> NavigationTilesAsync(NavAgent agent, int x, int y)
    {
        if (Index is not { } index) throw new InvalidOperationException("Open the game first.");
        var blockX = NavTile.Block(x);
        var blockY = NavTile.Block(y);
        if (!_navBlocks.TryGetValue((agent, blockX, blockY), out var block))
        {
            var generation = Volatile.Read(ref _navGeneration);
            block = await Task.Run(() => GameNavigation.Read(index, agent, blockX, blockY));
            if (Volatile.Read(ref _navGeneration) == generation)
                _navBlocks[(agent, blockX, blockY)] = block;
            // The new version makes UpdateNavigation check again now that this block is available.
            // The atomic increment pairs with the Volatile.Read there.
            Interlocked.Increment(ref _navVersion);
        }
        // Every version the game's block holds at this tile's place, aligned with
        // the project's own. A tile the game does not ship at all still reports
        // the project's version, against nothing.
        var tiles = Document.NavTiles;
        var result = new List<(NavTileKey, NavTile, NavTile?, bool)>();
        foreach (var tile in block.Tiles)
        {
            if (tile.Key.X != x || tile.Key.Y != y) continue;
            if (tiles.TryGetValue(tile.Key.ToString(), out var edited)) result.Add((tile.Key, Decoded(edited), tile.Tile, true));
            else result.Add((tile.Key, tile.Tile, tile.Tile, false));
        }
        // A tile the game does not ship is keyed at layer 0.
        var project = new NavTileKey(agent, x, y, 0);
        if (result.Count == 0 && tiles.TryGetValue(project.ToString(), out var only)) result.Add((project, Decoded(only), null, true));
        return result;
    }
    /// <summary>Navigation tiles still being worked out.</summary>
    public int NavigationWaiting { get; private set; }
    /// <summary>The last reason a rebuild could not finish this session, for saying so.</summary>
    public string? NavigationError { get; private set; }
    /// <summary>Changed once per finished rebuild, so what shows navigation can be
    /// redrawn when it changes rather than every frame.</summary>
    public long NavigationBakeVersion { get; private set; }

    /// <summary>Every navigation tile the zones cover, with the game's own tile
    /// there where it has one, and the block it is in. Null when one of the
    /// blocks has not been read yet.</summary>
    private List<(NavTileKey Key, NavBlockTile? Base, NavBlock Block)>? NavigationKeys(IEnumerable<NavZone> zones)
    {
        // Tiles are keyed by their string form, so a tile covered by several zones, or by both
        // agents' passes, appears once.
        var seen = new Dictionary<string, (NavTileKey, NavBlockTile?, NavBlock)>(StringComparer.Ordinal);
        var ok = true;
        foreach (var zone in zones)
            foreach (var agent in new[] { NavAgent.Human, NavAgent.Vehicle })
                if (zone.For(agent))
                    foreach (var (x, y) in zone.Tiles())
                    {
                        if (NavBlockAt(agent, NavTile.Block(x), NavTile.Block(y)) is not { } block) { ok = false; continue; }
                        var found = false;
                        foreach (var tile in block.Tiles)
                            if (tile.Key.X == x && tile.Key.Y == y) { seen[tile.Key.ToString()] = (tile.Key, tile, block); found = true; }
                        // A place with no game tile gets a layer-0 key and no base tile.
                        if (!found) seen[new NavTileKey(agent, x, y, 0).ToString()] = (new NavTileKey(agent, x, y, 0), null, block);
                    }
        return ok ? [.. seen.Values] : null;
    }

    /// <summary>Has the tiles of one navigation zone, or of all of them, rebuilt
    /// on the next check even where nothing about them has changed.</summary>
    public int RebuildNavigation(string? zoneId = null)
    {
        var zones = zoneId is null ? Document.NavZones.Values.ToArray() : Document.NavZones.TryGetValue(zoneId, out var one) ? [one] : [];
        var keys = NavigationKeys(zones);
        if (keys is null) { Status = Loc.T("The game's navigation is still being read here: try again in a moment."); return 0; }
        foreach (var (key, _, _) in keys)
        {
            // The tile is dropped from the unchanged record too, so the signature match at the
            // check cannot skip it.
            _navForced.Add(key.ToString());
            _navUnchanged.Remove(key.ToString());
        }
        // Bumping this changes the triple that UpdateNavigation compares, so it checks again even
        // when the document is unchanged.
        _navForceVersion++;
        Status = keys.Count == 0 ? Loc.T("No navigation zone to rebuild: add one first.") : Loc.F("Rebuilding the navigation of {0} tile{1}...", keys.Count, keys.Count == 1 ? "" : "s");
        return keys.Count;
    }

    // Checks whether the project's navigation tiles still agree with the zones
    // they come from and, when they do not, rebuilds the ones that differ in the
    // background. A finished rebuild's tiles are adopted as one undo step.
    private void UpdateNavigation(double now)
    {
        if (_navBake is { IsCompleted: true } finished)
        {
            _navBake = null;
            if (finished.IsCompletedSuccessfully)
            {
                var result = finished.Result;
                // These are recorded so a later pass can skip tiles whose bake matched their
                // signature without becoming project tiles.
                foreach (var (key, kept) in result.Unchanged) _navUnchanged[key] = kept;
                // All the finished tiles go in through a single Apply, so they form one undo step.
                // Nothing is adopted while the document is read-only.
                if (result.Tiles.Count > 0 && !Document.ReadOnly) Apply(() => Document.SetNavTiles(result.Tiles));
                NavigationError = result.Errors.Count > 0 ? result.Errors[0] : null;
                foreach (var error in result.Errors) NavigationErrors.Enqueue(error);
                if (result.Errors.Count > 0) Status = Loc.F("Navigation: {0}", result.Errors[0]);
                else if (result.Rebuilt > 0) Status = Loc.F("Navigation updated: {0} tile{1} in {2:0.0} s.", result.Rebuilt, result.Rebuilt == 1 ? "" : "s", result.Seconds);
                NavigationBakeVersion++;
            }
            else { NavigationError = finished.Exception?.GetBaseException().Message; if (NavigationError is { } reason) Status = Loc.F("Navigation: {0}", reason); }
            // Resetting makes the next call run the check again, whether the bake succeeded or
            // failed.
            _navChecked = (-1, -1, -1);
        }
        // Only one bake runs at a time, and none runs without an open game or while the document
        // is read-only.
        if (_navBake is not null || Index is not { } index || Document.ReadOnly) return;
        var seen = (Document.Revision, Volatile.Read(ref _navVersion), _navForceVersion);
        if (seen == _navChecked) return;
        var zones = Document.NavZones.Values.ToArray();
        var tiles = Document.NavTiles;
        // With no zones and no project tiles there is nothing to compare, so the state counts as
        // checked.
        if (zones.Length == 0 && tiles.Count == 0) { _navChecked = seen; NavigationWaiting = 0; return; }
        // While any block is still unread, _navChecked stays as it was, so the next frame tries
        // again.
        if (NavigationKeys(zones) is not { } needed) return;
        _navChecked = seen;
        // The project's tiles that no zone covers any more go back to the game's own.
        var restore = new Dictionary<string, NavTileData?>(StringComparer.Ordinal);
        // Every tile some zone still covers.
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        var jobs = new List<NavJob>();
        foreach (var (key, baseBlock, stored) in needed)
        {
            var id = key.ToString();
            wanted.Add(id);
            var forZones = NavZones.For(zones, key.Agent, key.X, key.Y);
            // A tile whose project version, or else what the last pass left
            // unchanged, carries the zones' signature is up to date, unless a
            // rebuild was asked for.
            var signature = NavZones.Signature(forZones);
            // A tile with a project version is compared by its stored signature. A tile without
            // one is compared by what the last bake left unchanged.
            if (!_navForced.Contains(id)
                && (tiles.TryGetValue(id, out var existing) ? existing.Source == signature
                    : _navUnchanged.GetValueOrDefault(id) == signature)) continue;
            // The height range to bake: the game's parts there, or the zones with
            // room above and below.
            var lowest = stored.Parts.IsEmpty ? MathF.Floor(forZones.Min(z => z.Bottom)) - 20 : stored.Parts.Min(p => p.Centre.Z - p.HalfHeight);
            var highest = stored.Parts.IsEmpty ? MathF.Ceiling(forZones.Max(z => z.Top)) + 20 : stored.Parts.Max(p => p.Centre.Z + p.HalfHeight);
            jobs.Add(new NavJob(key, baseBlock?.Tile, lowest, highest, forZones, signature));
        }
        foreach (var key in tiles.Keys)
        {
            if (wanted.Contains(key)) continue;
            restore[key] = null;
        }
        // Unchanged records for tiles no zone covers are dropped, so they cannot match later by
        // mistake.
        foreach (var key in _navUnchanged.Keys.Where(k => !wanted.Contains(k)).ToArray()) _navUnchanged.Remove(key);
        // Forced rebuilds are used up once their jobs have been made.
        _navForced.Clear();
        NavigationWaiting = jobs.Count;
        // Tiles no zone covers are restored even when there is nothing to bake.
        if (restore.Count > 0) Apply(() => Document.SetNavTiles(restore));
        if (jobs.Count == 0) return;
        var changes = Document.Project.Changes;
        // Everything the bake reads is gathered here, before Task.Run, so the background work uses
        // values taken at this moment.
        var roads = _roadMeshes.Values.Where(r => !r.Road.IsCable)
            .SelectMany(r => r.Segments.Select(s => (s.Offset, RoadCollision.Shapes(s.Mesh, s.Transforms)))).ToArray();
        var shapes = Terrain?.Shapes.ToArray() ?? [];
        var source = _source!;
        var spatial = Spatial;
        var cancellation = _shutdown.Token;
        _navBake = Task.Run(() => BakeNavigation(jobs, index, source, spatial, changes, roads, shapes, cancellation));
    }

}
