/*
 * PublishInstances runs every frame and sends the renderer a fresh list of group sets only when
 * the document, the preview state or the scene flags moved. When the scene changed, it reconciles
 * which meshes are drawable, collects the sectors touched by terrain, edits, selection, hiding and
 * door surfaces, drops their cached renders, and rebuilds missing or stale ones in parallel
 * through BuildSector. The list it sends holds one set per cached sector render unless an
 * isolation set is active, then one throttled "rest" set for edits, additions, elements and
 * isolated objects, then a per-frame overlay for the selection, roads and elevators. The list is
 * double-buffered between _published and _publishSpare. AddBendedAssets separately keeps one
 * deformed mesh per bent placement in _assets under a BendedKey, starting background deforms and
 * folding finished ones in.
 */
using System.Diagnostics;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>
/// Builds the working set (scene minus selection minus edits) and hands the renderer one group per mesh.
/// </summary>
internal sealed partial class StudioSession
{
    /// <summary>The app calls this every frame to keep the window drawn. False when the world
    /// was drawn already and nothing about it changed since, i.e. there is genuinely nothing to do.</summary>
    private bool PublishInstances()
    {
        // All four must hold to skip; checking _previewWasActive forces one more publish after
        // previews end, so the overlay goes back from preview transforms to real ones.
        if (!_sceneDirty && _publishedRevision == Document.Revision && _previews is null && !_previewWasActive)
        {
            return false;
        }
        // Remembered for the next frame's early-exit test above.
        _previewWasActive = _previews is not null;
        // Baseline for the "pub.mb" figure recorded after the renderer is fed.
        var allocatedBefore = GC.GetAllocatedBytesForCurrentThread();
        // Only this flag leads to sector rebuilding; without it, only the rest set (if never
        // built) and the overlay are produced.
        var sceneChanged = _sceneDirty || _publishedRevision != Document.Revision;
        var edits = Document.Project.Changes.Modified;

        if (sceneChanged)
        {
            // The drawable-mesh reconciliation below runs only when the asset version moved since
            // the last publish.
            if (_assetsVersion != _publishedAssetsVersion)
            {
                HashSet<ulong> gone;
                HashSet<ulong> cameUp;
                // Full recompute: gone is every published hash no longer in _assets, and cameUp is
                // gone plus every current hash DrawsAnew accepts. Example: published {A,B}, assets
                // {B,C}, DrawsAnew(C) true gives gone {A} and cameUp {A,C}.
                if (_drawableWhole)
                {
                    var drawable = _assets.Keys.ToHashSet();
                    gone = _publishedDrawable.Where(h => !drawable.Contains(h)).ToHashSet();
                    cameUp = new HashSet<ulong>(gone);
                    cameUp.UnionWith(drawable.Where(h => DrawsAnew(h)));
                    _publishedDrawable = drawable;
                }
                else
                {
                    gone = new HashSet<ulong>();
                    cameUp = new HashSet<ulong>();
                    // Incremental path: Remove and Add return false for hashes already in the
                    // wanted state, so duplicates and flips that undid themselves count for
                    // nothing.
                    foreach (var h in _drawableGone)
                    {
                        if (!_assets.ContainsKey(h) && _publishedDrawable.Remove(h))
                        {
                            gone.Add(h);
                            cameUp.Add(h);
                        }
                    }
                    foreach (var h in _drawableCame)
                    {
                        if (_assets.ContainsKey(h) && _publishedDrawable.Add(h))
                        {
                            cameUp.Add(h);
                        }
                    }
                }
                // The pending change lists are consumed here so the same changes are not applied
                // on a later publish.
                _drawableWhole = false;
                _drawableCame.Clear();
                _drawableGone.Clear();

                // Cached groups for vanished meshes are dropped so a later regroup cannot hand out
                // a group whose mesh is gone.
                if (gone.Count != 0)
                {
                    foreach (var rendered in _sectorRender.Values)
                    {
                        foreach (var h in gone)
                        {
                            rendered.Groups.Remove(h);
                        }
                    }
                }

                // The old version is kept so that only sectors already grouped against it can be
                // moved forward without regrouping.
                var revision = _drawableVersion;
                _publishedAssetsVersion = _assetsVersion;

                if (cameUp.Count != 0)
                {
                    _drawableVersion++;
                    foreach (var rendered in _sectorRender.Values)
                    {
                        // A sector already behind is regrouped anyway at publish time, so nothing
                        // is gained by checking it.
                        if (rendered.DrawnVersion != revision)
                        {
                            continue;
                        }

                        // A sector's groups that did not change keep their version too, and so
                        // look as though they were grouped against this set.
                        var meshIntersect = false;
                        foreach (var mesh in rendered.ByMesh.Keys)
                        {
                            if (cameUp.Contains(mesh))
                            {
                                meshIntersect = true;
                                break;
                            }
                        }

                        if (!meshIntersect)
                        {
                            rendered.DrawnVersion = _drawableVersion;
                        }
                    }
                }
            }

            // Sector hashes whose cached render must be thrown away and rebuilt this publish;
            // pending terrain changes are consumed first.
            var dirtySectors = new HashSet<ulong>();
            dirtySectors.UnionWith(_terrainDirtySectors);
            _terrainDirtySectors.Clear();
            // A new edits dictionary object is the signal that something changed; the same
            // reference means no edit moved.
            if (!ReferenceEquals(edits, _publishedEdits))
            {
                // Only what an edit actually changed: what reverted itself is not one any more.
                var previousEdits = _publishedEdits as IReadOnlyDictionary<string, PlacementEdit>;
                foreach (var (id, edit) in edits)
                {
                    // An id edited before keeps its sector clean when the edit object is
                    // identical, or when deletion state is unchanged and the placement is present
                    // without a marker, since such edits are drawn from the rest set.
                    if (previousEdits is not null && previousEdits.TryGetValue(id, out var was))
                    {
                        if (ReferenceEquals(was, edit))
                        {
                            continue;
                        }

                        // A marker's visual is read from the edit; what it emits is not, so an edit
                        // that changed what was emitted also changed how the marker draws.
                        if (was.Deleted == edit.Deleted)
                        {
                            var present = Document.PlacementOf(id);
                            if (present is not null && present.Marker is null)
                            {
                                continue;
                            }
                        }
                    }
                    // Reached for new edits, deletion flips, marker placements and ids with no
                    // present placement.
                    dirtySectors.Add(edit.Source.Sector.Hash);
                }

                // An id that left the edits was reverted, so its original sector must redraw it as
                // it was.
                if (previousEdits is not null)
                {
                    foreach (var (id, previous) in previousEdits)
                    {
                        if (!edits.ContainsKey(id))
                        {
                            dirtySectors.Add(previous.Source.Sector.Hash);
                        }
                    }
                }
            }

            // Both previously and newly selected ids dirty their sectors, as selected objects are
            // drawn in the overlay; ids with no sector are skipped.
            if (!_renderedSelection.SetEquals(_selectionSet))
            {
                foreach (var id in _renderedSelection.Concat(_selectionSet))
                {
                    var sectorId = SectorOf(id);
                    if (sectorId is { } hash)
                    {
                        dirtySectors.Add(hash);
                    }
                }
                // Copied so that later changes to _selectionSet still compare unequal here.
                _renderedSelection = _selectionSet.ToHashSet();
            }

            // Referenced twice below; taken once, and put back only if it stays.
            var hiddenNow = HiddenIds;
            // Only ids present in exactly one of the old and new hidden sets mark their sectors.
            if (!ReferenceEquals(hiddenNow, _publishedHidden))
            {
                foreach (var id in hiddenNow)
                {
                    if (!_publishedHidden.Contains(id))
                    {
                        var sectorId = SectorOf(id);
                        if (sectorId is { } hash)
                        {
                            dirtySectors.Add(hash);
                        }
                    }
                }
                foreach (var id in _publishedHidden)
                {
                    if (!hiddenNow.Contains(id))
                    {
                        var sectorId = SectorOf(id);
                        if (sectorId is { } hash)
                        {
                            dirtySectors.Add(hash);
                        }
                    }
                }
                _publishedHidden = hiddenNow;
            }

            // Toggling placeholders drops every cached render, so every resident sector is rebuilt
            // below.
            if (_publishedPlaceholders != _showPlaceholders)
            {
                _sectorRender.Clear();
            }

            // Sectors showing a fresh door surface are either queued for gradual rebuild or
            // dropped at once, depending on _doorRebuildNarrow.
            if (_doorSurfacesBuilt != _doorSurfacesVersion)
            {
                var fresh = _doorSurfacesFresh;
                foreach (var (sectorId, _) in _sectorRender
                    .Where(pair => WearsFreshSurface(pair.Value.Sector))
                    .ToArray())
                {
                    if (_doorRebuildNarrow)
                    {
                        _doorRebuildQueue.Add(sectorId);
                    }
                    else
                    {
                        _sectorRender.Remove(sectorId);
                    }
                }

                fresh.Clear();
                _doorSurfacesBuilt = _doorSurfacesVersion;
            }

            // At most three cached renders are dropped per publish; queued ids that are not cached
            // leave the queue without counting. Example: four cached ids queued leaves one for a
            // later publish.
            if (_doorRebuildQueue.Count != 0)
            {
                var done = 0;
                foreach (var sectorId in _doorRebuildQueue.ToArray())
                {
                    _doorRebuildQueue.Remove(sectorId);
                    if (_sectorRender.Remove(sectorId) && ++done >= 3)
                    {
                        break;
                    }
                }
            }

            // Keys are copied first because the dictionary is modified in the loop.
            foreach (var sectorId in _sectorRender.Keys.Where(id => dirtySectors.Contains(id)).ToArray())
            {
                _sectorRender.Remove(sectorId);
            }

            var sw = Stopwatch.StartNew();
            var toBuild = new List<(ulong id, SectorSnapshot sector)>();
            // A resident sector is rebuilt when it has no cached render, its snapshot object was
            // replaced, or it is dirty.
            foreach (var (id, sector) in Document.ResidentSectors)
            {
                if (!_sectorRender.TryGetValue(id, out var current) || !ReferenceEquals(current.Sector, sector) || dirtySectors.Contains(id))
                {
                    toBuild.Add((id, sector));
                }
            }

            var built = new SectorRender[toBuild.Count];
            // Each worker writes only its own slot; the dictionary is updated serially afterwards.
            // Passing the previous render lets BuildSector carry unchanged arrays and groups over.
            UiParallel.For(toBuild.Count, index => built[index] =
                BuildSector(toBuild[index].sector, edits, hiddenNow, _sectorRender.GetValueOrDefault(toBuild[index].id)), 0);
            for (var slot = 0; slot < built.Length; slot++)
            {
                _sectorRender[toBuild[slot].id] = built[slot];
            }
            FrameProfile.Record("pub.build", sw.Elapsed.TotalMilliseconds);
            if (toBuild.Count != 0)
            {
                FrameProfile.Record("pub.n.sectors", toBuild.Count);
            }
            if (dirtySectors.Count != 0)
            {
                FrameProfile.Record("pub.n.dirty", dirtySectors.Count);
            }

            // Kept for the reference comparison of edits on the next publish.
            _publishedEdits = edits;
            _publishedPlaceholders = _showPlaceholders;
        }

        // Holds the snapshot the renderer was published from, and is swapped rather than cleared so
        // no per-frame list is allocated and no render's array is recopied into a new list.
        var next = _publishSpare;
        // The spare list is the one handed to the renderer two publishes ago, so clearing it
        // leaves the renderer's current list untouched.
        next.Clear();
        var isolated = _isolated;
        var redrawn = 0;
        var regrouped = 0;
        var regrouping = 0;
        // While an isolation set is active no sector sets are sent; isolated objects are drawn
        // through the rest set instead.
        if (isolated is null)
        {
            foreach (var rendered in _sectorRender.Values)
            {
                // Regrouping happens only for renders behind the drawable version; meshes not in
                // _assets are left out and existing groups are reused from Groups.
                if (rendered.DrawnVersion != _drawableVersion)
                {
                    // Regrouping replaces the Items arrays, which is what invalidates a set.
                    var groups = new List<RenderGroup>(rendered.ByMesh.Count);
                    foreach (var (mesh, placements) in rendered.ByMesh)
                    {
                        if (!_assets.ContainsKey(mesh))
                        {
                            continue;
                        }
                        if (!rendered.Groups.TryGetValue(mesh, out var group))
                        {
                            rendered.Groups[mesh] = group = new RenderGroup(placements);
                            regrouped++;
                        }

                        groups.Add(group);
                    }

                    // Clearing Set forces the set to be rebuilt just below from the new Drawn
                    // array.
                    rendered.Drawn = groups.ToArray();
                    rendered.DrawnVersion = _drawableVersion;
                    rendered.Set = null;
                    redrawn++;
                }

                // The set is rebuilt when missing or when the placeholder choice differs; the
                // placeholder group is created once and appended last.
                var withPlaceholders = _showPlaceholders && rendered.Placeholders.Length != 0;
                if (rendered.Set is null || rendered.SetPlaceholders != withPlaceholders)
                {
                    regrouping++;
                    rendered.Set = new RenderGroupSet(withPlaceholders
                        ? [.. rendered.Drawn,
                           rendered.PlaceholderGroup ??= new RenderGroup(rendered.Placeholders)]
                        : rendered.Drawn);
                    rendered.SetPlaceholders = withPlaceholders;
                }

                next.Add(rendered.Set);
            }
        }

        // The part of the scene that is the same frame after frame, grouped once and then handed
        // back as found.
        var restChanged = _restGroup is null || (sceneChanged
            && (!_restThrottle || _restDirty || !ReferenceEquals(Document.Project.Changes, _restChanges) || _now >= _restBuiltAt + 0.5));
        if (sceneChanged && !restChanged)
        {
            // Marks that a scene change was left out of the rest set by the throttle.
            _restStale = true;
        }

        if (restChanged)
        {
            _restDirty = false;
            _restStale = false;
            _restBuiltAt = _now;
            _restChanges = Document.Project.Changes;
            FrameProfile.Record("pub.n.rest", 1);
            var rest = new List<RenderPlacement>();
            // Isolated ids that are edited, selected or hidden are drawn elsewhere or not at all;
            // occluder nodes and markers without entity parts are skipped.
            if (isolated is not null)
            {
                foreach (var id in isolated)
                {
                    if (edits.ContainsKey(id) || _selectionSet.Contains(id) || !IsShown(id))
                    {
                        continue;
                    }
                    var source = Document.TryGetObject(id)?.Original;
                    if (source is not null && !source.OccluderNode)
                    {
                        if (source.Marker is not null && source.EntityParts.IsDefaultOrEmpty)
                        {
                            continue;
                        }

                        AddInstance(rest, id, source.Mesh, source.Transform, false, source.InstanceOffsets, source.EntityParts);
                    }
                }
            }

            // Deleted, selected, hidden and non-resident edits are skipped; the edit's transform
            // overrides the placement's own when set.
            foreach (var (id, edit) in edits)
            {
                if (edit.Deleted || _selectionSet.Contains(id) || !IsShown(id) || !Document.ResidentSectors.ContainsKey(edit.Source.Sector.Hash))
                {
                    continue;
                }
                var present = Document.PlacementOf(id);
                if (present is not null && !present.OccluderNode)
                {
                    if (present.Marker is not null && present.EntityParts.IsDefaultOrEmpty)
                    {
                        continue;
                    }

                    AddInstance(rest, id, present.Mesh, edit.Transform ?? present.Transform,
                        false, present.InstanceOffsets, present.EntityParts);
                }
            }

            // Added objects carry no instance offsets or entity parts.
            foreach (var added in Document.Project.Changes.Added.Values)
            {
                if (!_selectionSet.Contains(added.Id) && IsShown(added.Id))
                {
                    AddInstance(rest, added.Id, added.Mesh, added.Transform, false, default, default);
                }
            }

            foreach (var element in Document.Project.Changes.Elements.Values)
            {
                // Of the elements, only doors and entities are drawn here, and only when they
                // yield parts.
                if (element.Properties.Kind is ElementKind.Door or ElementKind.Entity
                    && !_selectionSet.Contains(element.Id) && IsShown(element.Id))
                {
                    // Elements are drawn with no mesh, through their parts alone.
                    var parts = ElementParts(element);
                    if (!parts.IsDefaultOrEmpty)
                    {
                        AddInstance(rest, element.Id,
                            null, element.Transform, false, default, parts);
                    }
                }
            }

            // A new group and set are made only on rebuild; otherwise the same _restSet object is
            // sent again.
            _restGroup = new RenderGroup([.. rest]);
            _restSet = new RenderGroupSet([_restGroup]);
        }

        next.Add(_restSet);

        // The overlay is rebuilt on every publish, as previews can move the selection each frame.
        var overlay = new List<RenderPlacement>();
        foreach (var present in CachedSelection())
        {
            if (present.Deleted || !IsShown(present.Id))
            {
                continue;
            }
            if (present.Original?.OccluderNode == true)
            {
                continue;
            }

            if (present.Original is not null)
            {
                if (present.Original.Marker is not null && present.Original.EntityParts.IsDefaultOrEmpty)
                {
                    continue;
                }
            }
            else if (present.Element is { } element)
            {
                var parts = ElementParts(element);
                if (parts.IsDefaultOrEmpty)
                {
                    continue;
                }
            }

            // A preview transform replaces the real one when present; the flag passed is false
            // only for MeshEditId.
            AddInstance(overlay, present.Id, present.Mesh, _previews is not null && _previews.TryGetValue(present.Id, out var preview) ? preview : present.Transform,
                present.Id != MeshEditId, present.Original?.InstanceOffsets ?? default,
                present.Original?.EntityParts ?? (present.Element is { } owner ? ElementParts(owner) : default));
        }
        AddRoadInstances(overlay);
        AddElevatorInstances(overlay);
        // The overlay set is added last to the list.
        next.Add(new RenderGroupSet([new RenderGroup([.. overlay])]));

        if (redrawn != 0)
        {
            FrameProfile.Record("pub.n.redrawn", redrawn);
        }
        if (regrouped != 0)
        {
            FrameProfile.Record("pub.n.groups", regrouped);
        }
        if (regrouping != 0)
        {
            FrameProfile.Record("pub.n.sets", regrouping);
        }

        var swSend = Stopwatch.StartNew();
        _renderer.SetWorldSets(next);
        PublishDecals(sceneChanged);
        FrameProfile.Record("pub.groups", swSend.Elapsed.TotalMilliseconds);
        FrameProfile.Record("pub.mb", (GC.GetAllocatedBytesForCurrentThread() - allocatedBefore) / 1048576.0);
        // Swap: the list just sent becomes _published and the previous one becomes the spare
        // cleared on the next publish.
        _publishSpare = _published;
        _published = next;
        if (sceneChanged)
        {
            // A scene change also marks the grid for redraw.
            _gridDirty = true;
        }
        _sceneDirty = false;
        // Recorded for the early-exit test on the next frame.
        _publishedRevision = Document.Revision;
        if (sceneChanged)
        {
            // SceneRevision and SceneChanged advance only for scene changes, not for overlay-only
            // publishes.
            SceneRevision++;
            SceneChanged?.Invoke();
        }
        return true;
    }

    private static ulong BendedKey(string id)
    {
        // FNV-1a, stable across runs: the keys are what an asset set is cached against.
        var hash = 0xCBF29CE484222325UL;
        foreach (var character in id)
        {
            // Each UTF-16 character is XORed in whole, not byte by byte, so results differ from
            // byte-wise FNV over an encoded string.
            hash ^= character;
            hash *= 0x100000001B3UL;
        }
        // Every key has bit 63 set, whatever the id.
        return hash | 1UL << 63;
    }

    /// <summary>
    /// Draws each placement whose mesh is a cable or a road with the mesh bent along its own centerline.
    /// </summary>
    private bool AddBendedAssets()
    {
        var changed = false;
        // Cached bent-placement lists for sectors no longer streamed are dropped first.
        foreach (var sectorId in _bendedBySector.Keys.Where(k => !_streamer.Sectors.ContainsKey(k)).ToArray())
        {
            _bendedBySector.Remove(sectorId);
        }

        var live = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (hash, sector) in _streamer.Sectors)
        {
            if (!_bendedBySector.TryGetValue(hash, out var bent))
            {
                // Each sector's placements with a deformation and a mesh are filtered once and
                // cached by sector hash.
                _bendedBySector[hash] = bent = sector.Placements
                    .Where(p => !p.Deformation.IsDefaultOrEmpty && p.Mesh is not null)
                    .ToArray();
            }

            foreach (var placement in bent)
            {
                // A placement whose mesh asset is not loaded is not marked live, so its bent
                // result is removed at the end.
                if (!_assets.TryGetValue(placement.Mesh.Hash, out var asset))
                {
                    continue;
                }

                live.Add(placement.Id);
                var key = BendedKey(placement.Id);
                _renderer.AliasSurface(key, placement.Mesh.Hash);
                // Three cases: a finished deform for the current source hash is put into _assets
                // once, tracked by _bendedInAssets; a pending one is harvested when complete;
                // anything else starts a new deform.
                if (_bended.TryGetValue(placement.Id, out var done) && done.Item1 == asset.SourceHash)
                {
                    if (_bendedInAssets.Add(placement.Id))
                    {
                        _assets[key] = done.Item2;
                        changed = true;
                    }
                }
                else if (_bending.TryGetValue(placement.Id, out var pending) && pending.Item1 == asset.SourceHash)
                {
                    if (pending.Item2.IsCompleted)
                    {
                        _bending.Remove(placement.Id);
                        var result = pending.Item2.Result;
                        // A null result stores nothing and the pending entry is already gone.
                        if (result is not null)
                        {
                            _bended[placement.Id] = (asset.SourceHash, result);
                            _assets[key] = result;
                            _bendedInAssets.Add(placement.Id);
                            changed = true;
                        }
                    }
                }
                else
                {
                    // Locals are captured so the task reads only these values, not the placement;
                    // _bendArrived is set whether the deform succeeded or not.
                    var frames = placement.Deformation;
                    var name = placement.Name;
                    var source = asset;
                    _bending[placement.Id] = (asset.SourceHash, Task.Run(() =>
                    {
                        try
                        {
                            // Cable meshes are bent with CableBending at scale 1; every other mesh
                            // goes to RoadBending along the axis taken from its resource path.
                            return CableBending.IsCable(source.ResourcePath)
                                ? CableBending.Deform(source, frames, name, 1f)
                                : RoadBending.Deform(source, frames, name, RoadBending.AxisOf(source.ResourcePath));
                        }
                        catch (Exception error) when (error is ArgumentException or InvalidDataException)
                        {
                            return null;
                        }
                        finally
                        {
                            _bendArrived = true;
                        }
                    }));
                }
            }
        }

        // Results and pending tasks for placements not seen live this call are forgotten.
        foreach (var id in _bended.Keys.Where(k => !live.Contains(k)).ToArray())
        {
            _bended.Remove(id);
        }
        foreach (var id in _bending.Keys.Where(k => !live.Contains(k)).ToArray())
        {
            _bending.Remove(id);
        }
        // Bent keys leaving _assets count as a change just like ones entering it.
        foreach (var id in _bendedInAssets.Where(k => !live.Contains(k)).ToArray())
        {
            _bendedInAssets.Remove(id);
            _assets.Remove(BendedKey(id));
            changed = true;
        }
        // True when _assets gained or lost a bent mesh during this call.
        return changed;
    }
}
