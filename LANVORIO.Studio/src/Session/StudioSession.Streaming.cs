/*
 * Keeps a background neighbourhood streamer in step with the editor camera and hands its loaded
 * sectors and meshes to the document and the renderer. Changing the view distance saves the
 * setting and restarts streaming. Stopping chains onto any earlier stop and resets all asset state
 * to a lone cube at key 0. Each UI tick may re-plan the desired sectors, advances the streamer,
 * and on a throttled schedule publishes sector evictions and attachments and mesh changes. Mesh
 * changes go out either as a diff or as a full set, and the tick then drives the other subsystems.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>Editor state for one open project, with no dependence on a live game.</summary>
internal sealed partial class StudioSession : IDisposable
{
    /// <summary>
    /// Near uses NearViewRange, Far uses 250 and any other value 120; all three ask for 2048
    /// sectors.
    /// </summary>
    private static (float Range, int Sectors) Preset(ViewDistance distance) => distance switch
    {
        ViewDistance.Near => (NearViewRange, 2048),
        ViewDistance.Far => (250, 2048),
        _ => (120, 2048)
    };

    public void SetViewDistance(ViewDistance distance)
    {
        // Returns early only when nothing changed and a streamer is running, so picking the same
        // distance while stopped still starts streaming.
        if (distance == Distance && _streamer is not null) { return; }
        Distance = distance;
        Settings.ViewDistance = distance;
        Settings.Save();
        // The restart is not awaited; it is skipped while there is no index or while Busy.
        if (Index is not null && !Busy) { _ = RestartStreamingAsync(); }
    }

    private async Task RestartStreamingAsync()
    {
        // Waits for every earlier streamer to finish stopping before the new one is created.
        await StopStreamingAsync();
        StartStreaming();
    }

    private void StartStreaming()
    {
        // Does nothing without an index and spatial data, or while a streamer already exists.
        if (Index is null || Spatial is null || _streamer is not null) { return; }
        var budgets = MachineBudgets(Preset(Distance).Sectors);
        // The GPU budget is reduced by the CPU bytes of asset 0, the cube put there by
        // StopStreamingAsync, and both budgets lose a fixed 589824 bytes.
        budgets = budgets with
        {
            GpuBytes = budgets.GpuBytes - _assets[0].CpuBytes - 589824,
            CpuBytes = budgets.CpuBytes - 589824
        };
        var cache = Path.Combine(StudioSettings.StateDirectory, "Cache");
        // Worker count is ProcessorCount / 3 clamped to 2..8: 12 cores gives 4, and 3 cores gives
        // 1, raised to 2.
        _source = new CachedStreamingSource(Index,
            Path.Combine(cache, "Meshes-v1"), DiskCacheBudget(cache),
            Path.Combine(cache, "Sectors-v1"), true,
            Math.Clamp(Environment.ProcessorCount / 3, 2, 8));
        _streamer = new NeighborhoodStreamer(_source, budgets);
        _streamer.SetVariants(Variants);
        // A revision of -1 can never match, so the first tick publishes, and a plan time of 0
        // makes the first plan due at once.
        _streamRevision = -1;
        _nextPlan = 0;
    }

    private StreamingBudgets MachineBudgets(int sectors)
    {
        // GPU gets half the dedicated video memory within 1–8 GiB and CPU a fifth of available
        // memory within 3–6 GiB. Far adds up to 1 GiB, capped at a quarter of memory unless
        // already above it. With 16 GiB, CPU is 3.2 GiB, and Far gives min(4.2, max(3.2, 4)) = 4
        // GiB.
        var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        var gpu = Math.Clamp((long)(_renderer.DedicatedVideoMemory / 2), 1L << 30, 8L << 30);
        var cpu = Math.Clamp(memory / 5, 3L << 30, 6L << 30);
        if (Distance == ViewDistance.Far) { cpu = Math.Min(cpu + (1L << 30), Math.Max(cpu, memory / 4)); }
        // Jobs are ProcessorCount minus 4, clamped to 4..24.
        var jobs = Math.Clamp(Environment.ProcessorCount - 4, 4, 24);
        return new StreamingBudgets(cpu, gpu, 512L << 20, 96L << 20, 96L << 20,
            64L << 20, sectors, 2048, jobs);
    }

    private static long DiskCacheBudget(string folder)
    {
        // Takes 15% of the drive's free space, dividing before multiplying, within 4–24 GiB; 100
        // GiB free gives 15 GiB. Path or access failures fall back to 4 GiB.
        try { return Math.Clamp(new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace / 100 * 15, 4L << 30, 24L << 30); }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException) { return 4L << 30; }
    }

    private Task StopStreamingAsync()
    {
        // With nothing running it returns the pending stop task, so callers can still await
        // earlier stops.
        if (_streamer is null) { return _streamStop; }
        var streamer = _streamer;
        _streamer = null;
        _source = null;
        // Each stop is joined with the earlier ones, and the fields are nulled first so Tick stops
        // using this streamer at once.
        _streamStop = Task.WhenAll(_streamStop, streamer.StopAsync());
        foreach (var hash in _streamedSectors) { Document.Evict(hash); }
        _streamedSectors.Clear();
        _assets.Clear();
        _assetErrors.Clear();
        // Key 0 must always hold the cube, since StartStreaming reads its size.
        _assets[0] = SyntheticMesh.Cube();
        _bendedInAssets.Clear();
        _bending.Clear();
        _meshRevision = -1;
        _roadMeshes.Clear();
        _roadsDirty = true;
        // Each preview is marked stale and emptied before the map is cleared.
        foreach (var preview in _terrainPreviews.Values) { preview.Generation = -1; preview.Asset = null; }
        _terrainPreviews.Clear();
        TerrainSurfaces.Clear();
        SetWorldAssets();
        _sceneDirty = true;
        return _streamStop;
    }

    /// <summary>
    /// Each timing is the duration in milliseconds of that stage on its most recent run.
    /// </summary>
    public double PlanMilliseconds { get; private set; }
    public double AdvanceMilliseconds { get; private set; }
    public double AttachMilliseconds { get; private set; }
    public double PublishMilliseconds { get; private set; }

    /// <summary>Must be called on the UI thread.</summary>
    public void Tick(double now)
    {
        _now = now;
        TrackVelocity(now);
        var stage = Stopwatch.StartNew();
        if (_streamer is not null && !_shutdown.IsCancellationRequested)
        {
            var camera = Coordinates.ViewToGame(Camera.Eye);
            // Moving at least 6 units since the last plan counts; squared distances avoid a square
            // root.
            var playerMoved = Vector3.DistanceSquared(camera, _plannedAt) >= 6 * 6;
            var added = Document.Project.Changes.Added;
            // Authoring is detected by comparing the current change collections and versions with
            // those kept at the last plan.
            var authored = added != _plannedAdded || !ReferenceEquals(Document.Project.Changes.Elements, _plannedElements)
                || _doorVisualsVersion != _plannedDoorVisuals || !ReferenceEquals(Document.Project.Changes.Elevators, _plannedElevators);
            var holding = Hold is not LoadingHold.Follow;
            // While holding, it re-plans on edits, on a hold change or 2 s past due. While
            // following, movement also counts, but only once due. Since _nextPlan is now + 0.25,
            // movement re-plans at most every 0.25 s, and every 2.25 s at the latest.
            if (holding ? authored || _holdChanged || now >= _nextPlan + 2 : (playerMoved && now >= _nextPlan) || authored || now >= _nextPlan + 2)
            {
                var (range, sectors) = Preset(Distance);
                var choose = Stopwatch.StartNew();
                // Holding reuses the held sector set rather than choosing around the camera.
                var runtime = _held;
                if (!holding)
                {
                    // The loaded sector keys are passed in so the choice can take into account
                    // what is already resident.
                    runtime = NeighborhoodPolicy.ChooseRuntime(Spatial, camera, range, sectors,
                        _streamer.Sectors.Keys.ToHashSet());
                    // The lead is 1.5 s of travel, capped at LookAheadRange.
                    var lead = _velocity * 1.5f;
                    if (lead.Length() > LookAheadRange) { lead = Vector3.Normalize(lead) * LookAheadRange; }
                    // Above 4 units/s with room left, sectors around the lead point are added.
                    // DistinctBy keeps the first copy, so sectors near the camera win, and Take
                    // caps the total at the preset count.
                    if (_velocity.Length() > 4 && runtime.Length < sectors)
                    {
                        runtime = runtime.Concat(NeighborhoodPolicy.ChooseRuntime(Spatial, camera + lead, range, sectors))
                            .DistinctBy(d => d.Sector.Hash).Take(sectors).ToImmutableArray();
                    }
                }
                _lastDesired = runtime;
                _holdChanged = false;
                FrameProfile.Record("plan.choose", choose.Elapsed.TotalMilliseconds);
                // The centre is HoldCentre while holding, and the placements are authored objects
                // plus door and elevator meshes.
                _streamer.SetDesired(runtime, holding ? HoldCentre : camera, [.. added.Values.Select(a => new ScenePlacement(a.Id, a.Name, a.Mesh, a.Transform)), .. DoorElementMeshes(), .. ElevatorMeshes()]);
                _plannedAt = camera;
                _plannedAdded = added;
                _plannedElements = Document.Project.Changes.Elements;
                _plannedDoorVisuals = _doorVisualsVersion;
                _plannedElevators = Document.Project.Changes.Elevators;
                _nextPlan = now + .25;
                PlanMilliseconds = stage.Elapsed.TotalMilliseconds;
                FrameProfile.Record("plan", PlanMilliseconds);
            }

            stage.Restart();
            // Runs every tick, whether or not a new plan was made.
            _streamer.Advance();
            AdvanceMilliseconds = stage.Elapsed.TotalMilliseconds;
            FrameProfile.Record("advance", AdvanceMilliseconds);
            RequestDoorSurfaces(now);
            if (_doorRebuildQueue.Count > 0 && now >= _nextDoorRebuild)
            {
                // _restDirty is saved and put back, so it ends as it was before _sceneDirty is
                // set.
                var wasRest = _restDirty;
                _sceneDirty = true;
                _restDirty = wasRest;
                _nextDoorRebuild = now + .1;
            }
            if (now >= _nextPressureCheck)
            {
                _nextPressureCheck = now + 1;
                // Checked once a second, and only when pressure eviction is enabled and system
                // memory load is at least 88%.
                _streamer.MemoryPressure = _evictUnderPressure && SystemMemory.Load() >= .88;
            }
            if (_streamer.Revision != _streamRevision || _bendArrived)
            {
                if (now >= _nextPublish)
                {
                    stage.Restart();
                    _bendArrived = false;
                    var evicted = 0; var waiting = 0;
                    // ToArray takes a copy because the set is changed in the loop. With a budget,
                    // at most AttachSectors go per publish, and the rest count as waiting.
                    foreach (var hash in _streamedSectors.Where(h => !_streamer.Sectors.ContainsKey(h)).ToArray())
                    {
                        if (_attachBudget && evicted >= AttachSectors) { waiting++; continue; }
                        Document.Evict(hash);
                        _streamedSectors.Remove(hash);
                        evicted++;
                    }
                    var attached = 0;
                    var placements = 0;
                    var attachWaiting = 0;
                    foreach (var (hash, snapshot) in _streamer.Sectors)
                    {
                        // A sector is attached again if the document no longer holds it, even
                        // though it is already marked as streamed.
                        if (_streamedSectors.Contains(hash) && Document.ResidentSectors.ContainsKey(hash)) { continue; }
                        // The attached > 0 test lets at least one sector through each publish,
                        // even when it alone exceeds the placement budget.
                        if (_attachBudget && attached > 0 && (attached >= AttachSectors || placements >= AttachPlacements)) { attachWaiting++; continue; }
                        _streamedSectors.Add(hash);
                        Document.Attach(snapshot, false);
                        attached++;
                        placements += snapshot.Placements.Length;
                    }
                    _attachWaiting = attachWaiting;
                    var attachStage = Stopwatch.StartNew();
                    var assetsChanged = _streamer.MeshRevision != _meshRevision;
                    var assetsWholeRebuild = false;
                    if (assetsChanged)
                    {
                        // A full rebuild happens when diffing is switched off, 20 s after the last
                        // full rebuild, or when the diff finds a hash whose asset changed. In that
                        // last case any entries the diff already added are cleared anyway.
                        assetsWholeRebuild = !PerfSwitches.On("asset-diff") || now >= _assetsWholeAt + 20 || !SyncStreamedAssets();
                        if (assetsWholeRebuild)
                        {
                            FrameProfile.Record("att.n.whole", 1);
                            _assets.Clear();
                            _assets[0] = SyntheticMesh.Cube();
                            _bendedInAssets.Clear();
                            _streamedAssets.Clear();
                            foreach (var (hash, asset) in _streamer.DrawableMeshes) { _assets.Add(hash, asset); _streamedAssets.Add(hash); }
                            _assetsWholeAt = now;
                        }
                        _meshRevision = _streamer.MeshRevision;
                    }
                    FrameProfile.Record("att.assets", attachStage.Elapsed.TotalMilliseconds);
                    attachStage.Restart();
                    // Each single | still runs every Add method, where || would stop at the first
                    // true result.
                    var changed = AddBendedAssets() | AddRoadAssets() | AddDoorSurfaceAssets() | AddTerrainAssets() | AddEditedAssets() | AddDressedAssets();
                    FrameProfile.Record("att.bend", attachStage.Elapsed.TotalMilliseconds);
                    attachStage.Restart();
                    // The delta path is used only when streamed meshes alone changed and the diff
                    // succeeded.
                    if (_worldDelta && assetsChanged && !assetsWholeRebuild && !changed) { SetWorldAssetsDelta(); }
                    else if (assetsChanged || changed) { SetWorldAssets(); }
                    var wasRest = _restDirty;
                    _sceneDirty = true;
                    _restDirty = wasRest;
                    FrameProfile.Record("att.setworld", attachStage.Elapsed.TotalMilliseconds);
                    // While sectors are still waiting, the revision is set to -1, so another
                    // publish follows after 0.03 s rather than 0.2 s.
                    _streamRevision = attachWaiting + waiting > 0 ? -1 : _streamer.Revision;
                    _nextPublish = now + (attachWaiting + waiting > 0 ? .03 : .2);
                    AttachMilliseconds = stage.Elapsed.TotalMilliseconds;
                    FrameProfile.Record("attach", AttachMilliseconds);
                }
            }
            // The error map is rebuilt only when the count changes, keeping mesh errors only.
            if (_streamer.Errors.Count != _assetErrorCount)
            {
                _assetErrors.Clear();
                foreach (var (key, error) in _streamer.Errors)
                {
                    if (key.Mesh) { _assetErrors[key.Hash] = error; }
                }
                _assetErrorCount = _streamer.Errors.Count;
            }
        }
        // These run every tick, with or without a streamer.
        LineUpPending();
        UpdateHold(now);
        AutoPreflight(now);
        UpdateRoadAssets(now);
        UpdateTerrain(now);
        UpdateNavigation(now);
        UpdateElevators();
        UpdateMeshEdits();
        UpdateMaterialDressing();
        // A stale rest is rebuilt no sooner than 0.5 s after its last build.
        if (_restStale && now >= _restBuiltAt + .5) { _restStale = false; _sceneDirty = true; }
        stage.Restart();
        if (PublishInstances()) { PublishMilliseconds = stage.Elapsed.TotalMilliseconds; FrameProfile.Record("publish", PublishMilliseconds); }
        BuildOverlays();
        AutosaveIfNeeded(now);
    }

    private void TrackVelocity(double now)
    {
        var view = Camera.Eye;
        var position = Coordinates.ViewToGame(view);
        // Velocity is the camera's.
        // A far or late sample is a jump rather than motion.
        if (!double.IsNaN(_velocityTime) && now > _velocityTime)
        {
            var dt = (float)(now - _velocityTime);
            var moved = position - _velocityPosition;
            // The velocity is reset on a jump longer than JumpDistance or on a gap over 0.5 s.
            if (moved.Length() > JumpDistance || dt > .5f) { _velocity = Vector3.Zero; }
            else { _velocity = Vector3.Lerp(_velocity, moved / dt, 1 - MathF.Exp(-dt / .3f)); }
        }
        _velocityPosition = position;
        _velocityTime = now;
    }

    /// <summary>
    /// Sends the whole asset map and clears the per-asset change lists, since a full set replaces
    /// them.
    /// </summary>
    private void SetWorldAssets()
    {
        _renderer.SetWorld(_assets);
        _assetsVersion++;
        _drawableWhole = true;
        _drawableCame.Clear();
        _drawableGone.Clear();
    }

    /// <summary>Hands the renderer only the assets the last diff added or removed.</summary>
    private void SetWorldAssetsDelta()
    {
        // Returns early when the last diff changed nothing.
        if (_assetsAdded.Count == 0 && _assetsRemoved.Count == 0) { return; }
        _renderer.UpdateWorld(_assets, _assetsRemoved, _assetsAdded);
        _assetsVersion++;
        // The change lists build up across calls until the next full set clears them.
        _drawableCame.AddRange(_assetsAdded);
        _drawableGone.AddRange(_assetsRemoved);
    }

    /// <summary>False when a meshHash carries a different asset than the diff assumes.</summary>
    private bool SyncStreamedAssets()
    {
        var now = _streamer!.DrawableMeshes;
        // The two hash sets take turns: the spare is filled with the current hashes and then
        // swapped in, so no set is allocated.
        var next = _streamedSpare; next.Clear(); _assetsAdded.Clear(); _assetsRemoved.Clear();
        foreach (var (hash, asset) in now)
        {
            next.Add(hash);
            // A hash already present with another asset instance aborts the diff, which forces a
            // full rebuild.
            if (_assets.TryGetValue(hash, out var have)) { if (!ReferenceEquals(have, asset)) { return false; } continue; }
            _assets.Add(hash, asset);
            _assetsAdded.Add(hash);
        }
        foreach (var hash in _streamedAssets)
        {
            if (next.Contains(hash)) { continue; }
            // A hash is reported removed only if it was still in the asset map.
            if (_assets.Remove(hash)) { _assetsRemoved.Add(hash); }
        }
        _streamedSpare = _streamedAssets;
        _streamedAssets = next;
        return true;
    }

    private static ulong? SectorOf(string? id)
        => id?.Length > 19 && id[0] == 's' && id[1] == ':'
            && ulong.TryParse(id.AsSpan(2, 16), System.Globalization.NumberStyles.HexNumber, null, out var hash)
            ? hash : null;

}
