using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>UI-agnostic integration host for the editor's game, file, renderer, and export operations.</summary>
internal sealed partial class StudioSession : IDisposable
{
    /// <summary>Object picking against the renderer's WORLD camera frame. Returns the placement id, or null.</summary>
    public string? Pick(Vector2 pixel, Vector2 viewport, bool additive = false, bool decals = false)
    {
        // The navigation layer selects zones only, so a click there never changes the placement,
        // road or elevator selection.
        if (Layer == EditLayer.Navigation)
        {
            SelectNavZone(PickNavZone(pixel, viewport));
            return SelectedNavZoneId;
        }
        // The interiors layer: pick a single inspectable leaf, not the aggregate; additive mode
        // composes a multi-selection.
        if (Layer == EditLayer.Interior)
        {
            var hit = PickInterior(pixel, viewport);
            // Any road selection is dropped first, so a road spline and a layer item are never
            // selected together.
            if (SelectedRoadId is not null) SelectRoad(null, -1);
            if (additive)
            {
                if (hit is not null) ToggleSelect(hit);
            }
            else Select(hit);
            return hit;
        }
        // Other support layers own their domain.
        if (Layer != EditLayer.Scene)
        {
            // Collision picks only collision shapes. Every other support layer tries occluders
            // first and then falls back to ordinary placements.
            string? layerHit = Layer == EditLayer.Collision
                ? PickCollision(pixel, viewport)
                : PickOccluder(pixel, viewport) ?? HitTest(pixel, viewport);
            if (SelectedRoadId is not null) SelectRoad(null, -1);
            if (additive)
            {
                if (layerHit is not null) ToggleSelect(layerHit);
            }
            else Select(layerHit);
            return layerHit;
        }
        // Precedence is an icon, then a decal (only in decal mode), then the nearest mesh. The
        // decals flag reaches HitTest as its lights argument.
        var iconHit = IconAt(pixel)?.Id;
        string? picked = iconHit ?? (decals ? DecalAt(pixel, viewport) : null) ?? HitTest(pixel, viewport, decals);
        // A decal belongs to its road: selecting it selects the whole spline.
        // Roads are handled before the ordinary and elevator placement selection.
        if (RoadIdOf(picked) is { } road)
        {
            SelectRoad(road, -1);
            return picked;
        }
        if (SelectedRoadId is not null) SelectRoad(null, -1);
        // Elevator handling is skipped in additive mode. A floor panel hit by ElevatorFloorAt wins
        // over the elevator that owns the picked object.
        if (!additive && (ElevatorFloorAt(pixel, viewport) ?? (ElevatorIdOf(picked) is { } owner
            ? (owner, ElevatorFloorOf(picked))
            : ((string, int)?)null)) is { } elevatorHit)
        {
            // An elevator is both an aggregate and selectable floors: picking any of its
            // pieces selects the floor under that piece (or the one bearing the clicked
            // panel), never an unrelated ordinary placement.
            SelectElevator(elevatorHit.Id, elevatorHit.Floor); return picked;
        }
        // Leaving an elevator clears its floor selection before an ordinary placement is selected.
        if (SelectedElevatorId is not null && !additive) SelectElevator(null);
        if (additive) { if (picked is not null) ToggleSelect(picked); }
        else Select(picked);
        return picked;
    }

    /// <summary>Whether a click sees intersecting FRONTS instead of faces: only in surface mode (textured, not wireframe) — the same mode the view drew, so hit and image agree.</summary>
    internal bool PickFronts => _renderer.GameFaces && !_renderer.Wireframe;

    /// <summary>Every visible placement the click ray crosses, nearest first with its triangle
    /// distance.</summary>
    public IEnumerable<(string Id, string Mesh, float Distance)> HitAll(Vector2 pixel, Vector2 viewport)
    {
        // Until the renderer has drawn a world frame there is no camera to cast from, so the
        // sequence is empty.
        if (_renderer.RenderedWorldCamera is not { } frame) yield break;
        var ray = ScenePicking.ViewRay(pixel, viewport, frame.View, frame.Projection);
        var hits = new List<(string Id, string Mesh, float Distance)>();
        foreach (var drawn in _renderer.DrawnPlacements)
        {
            // Skip placements whose cached asset differs from the mesh that was drawn;
            // intersecting it would test geometry the user cannot see.
            if (!_assets.TryGetValue(drawn.MeshHash, out var asset) || asset.SourceHash != drawn.MeshFingerprint) continue;
            if (ScenePicking.Intersect(ray, asset, drawn.RelativeModel, drawn.LodMask, PickFronts) is { } distance)
                hits.Add((drawn.Id, asset.ResourcePath, distance));
        }
        foreach (var hit in hits.OrderBy(h => h.Distance)) yield return hit;
    }

    /// <summary>The id of the nearest unlocked placement under the pointer, or null.</summary>
    public string? HitTest(Vector2 pixel, Vector2 viewport, bool lights = false)
    {
        if (_renderer.RenderedWorldCamera is not { } frame) return null;
        var ray = ScenePicking.ViewRay(pixel, viewport, frame.View, frame.Projection);
        var locked = LockedIds;
        // The Count check avoids a set lookup per candidate when nothing is locked.
        return NearestDrawn(ray, frame, item => locked.Count == 0 || !locked.Contains(item.Id), lights) is { } hit
            ? hit.Placement.Id
            : null;
    }

    internal System.Nullable<(DrawnPlacement Placement, float Distance)> NearestDrawn(
        Ray3 ray, CameraFrame frame, Func<DrawnPlacement, bool>? accept = null, bool lights = false)
    {
        // In lit shading, light-gradient meshes are see-through for clicks unless the caller asks
        // for lights.
        bool through = !lights && _renderer.Shading == SceneShading.Lit;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        int count = _renderer.VisibleCount;
        _pickBoxes.Clear();
        for (int index = 0; index < count; index++)
        {
            var box = _renderer.VisibleBounds(index);
            // An all-zero box marks an item with no usable bounds. It is queued with entry
            // distance 0, so it always reaches the exact test.
            if (box.Extents == System.Numerics.Vector3.Zero && box.Center == System.Numerics.Vector3.Zero)
            {
                _pickBoxes.Add((index, 0f));      // culled out (lights, occluders) — always exact
                continue;
            }
            // Boxes are shifted into the camera frame the ray lives in.
            if (ScenePicking.Enter(ray, box.Center - frame.Origin, box.Extents) is { } entry)
                _pickBoxes.Add((index, entry));
        }
        FrameProfile.Record("pick.boxes", stopwatch.Elapsed.TotalMilliseconds);
        stopwatch.Restart();
        int candidates = 0;
        // Picking uses the same faces the viewport draws.
        bool fronts = PickFronts;
        var nearest = ScenePicking.Nearest(_pickBoxes, index =>
        {
            if (_renderer.VisibleAt(index) is not { } drawn) return null;
            if (accept is not null && !accept(drawn)) return null;
            if (through && LightGradient.IsMesh(drawn.MeshHash)) return null;
            if (!_assets.TryGetValue(drawn.MeshHash, out var asset) || asset.SourceHash != drawn.MeshFingerprint) return null;
            // Counts only the candidates that reach the triangle test, for the "pick.tests"
            // profile entry.
            candidates++;
            return ScenePicking.Intersect(ray, asset, drawn.RelativeModel, drawn.LodMask, fronts);
        });
        FrameProfile.Record("pick.exact", stopwatch.Elapsed.TotalMilliseconds);
        FrameProfile.Record("pick.tests", candidates);
        // A hit beyond the draw distance is not visible, so it is rejected. A DrawDistance of 0
        // means there is no limit.
        if (nearest is { } found && _renderer.DrawDistance > 0 && found.Item2 > _renderer.DrawDistance)
            return default((DrawnPlacement, float)?);
        // Nearest returns an index, so the placement is fetched again. A slot that is now empty
        // yields null.
        return nearest is { } n && _renderer.VisibleAt(n.Item1) is { } drawn2 ? (drawn2, n.Item2) : default((DrawnPlacement, float)?);
    }

    /// <summary>The point a drag or a new placement lands at: the triangle under the pointer, or the ground beneath it, or a point in front of the camera.</summary>
    public Vector3 PlacementPoint(Vector2 pixel, Vector2 viewport)
    {
        if (_renderer.RenderedWorldCamera is { } frame)
        {
            var local = ScenePicking.ViewRay(pixel, viewport, frame.View, frame.Projection);
            // The view ray is camera-relative; adding the frame origin moves it into the world
            // space the grid is cast in.
            var ray = new Ray3(local.Origin + frame.Origin, local.Direction);
            // The cast reaches at most 400, or less when the draw distance is shorter. For
            // example, DrawDistance 250 gives 250, and 0 gives 400.
            float limit = _renderer.DrawDistance > 0 ? MathF.Min(400, _renderer.DrawDistance) : 400;
            if (Grid.Raycast(ray, limit, null, null, PickFronts) is { } t)
                return Coordinates.ViewToGame(ray.Origin + ray.Direction * t);
        }
        // With no frame or no hit, the point lands 8 units in front of the eye.
        return Coordinates.ViewToGame(Camera.Eye + Camera.Forward * 8);
    }

    public void NewProject()
    {
        // Unsaved edits go to the recovery file before the document is replaced.
        TryAutosave();
        // Keep the game's world loaded across a New project: the catalog belongs to the game,
        // not to the project, so resetting the empty document must not force a re-scan or
        // require walking the hundreds of sectors again.
        var resident = Document.ResidentSectors.Values.ToArray();
        Document = new EditorDocument(ProjectData.Create(Loc.T("Untitled world")));
        // Sectors carried over are attached as not committed, the same way BuildDocument attaches
        // them.
        foreach (var sector in resident) Document.Attach(sector, committed: false);
        ProjectPath = null; Select(null); _sceneDirty = true;
        Error = "";
        ResetNavigationProject();
        Status = Loc.T("New world project. Edits are stored separately from the game files.");
    }
    public void SaveProject(string path)
    {
        // The document is marked saved and the path adopted only after the write succeeds. A
        // throwing write leaves both unchanged.
        ProjectStorage.WriteAtomic(path, Document.Project); Document.MarkSaved(); ProjectPath = Path.GetFullPath(path);
        Settings.RememberProject(ProjectPath, Document.Project.Name);
        Status = Loc.F("Project saved: {0}", Path.GetFileName(path));
    }
    public async Task OpenProjectAsync(string path)
    {
        // A second open while busy is ignored without setting Error.
        if (Busy) return; Busy = true; Error = "";
        try
        {
            // The file is read on the thread pool. Only the document swap in ShowProjectAsync runs
            // on the caller's context.
            var project = await Task.Run(() => ProjectStorage.Read(path));
            await ShowProjectAsync(project, Path.GetFullPath(path));
            // ProjectPath was set by ShowProjectAsync through ReplaceDocument.
            Settings.RememberProject(ProjectPath, project.Name);
            Status = Loc.F("Project opened: {0}", Path.GetFileName(path));
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Error = error.Message; }
        finally { Busy = false; }
    }
    public async Task<bool> OpenProjectDataAsync(ProjectData project, string status)
    {
        if (Busy) return false;
        Busy = true;
        Error = "";
        try
        {
            await ShowProjectAsync(project, null);
            Status = status;
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception error) { Error = error.Message; return false; }
        finally { Busy = false; }
    }

    private async Task ShowProjectAsync(ProjectData project, string? path)
    {
        // Restoring sectors or added objects needs the archive index. This check runs before the
        // autosave and before any state changes.
        if (Index is null && (project.Sources.Count != 0 || project.Changes.Added.Count != 0))
            throw new InvalidOperationException("Open the game's archives before reopening this world project.");
        TryAutosave();
        var restored = new List<SectorSnapshot>();
        foreach (var source in project.Sources.Values.Where(s => !Document.ResidentSectors.ContainsKey(s.Hash)))
        {
            Status = Loc.F("Restoring sector {0}", source.Path);
            // Index cannot be null here: a non-empty Sources list already passed the check above.
            restored.Add(await Index!.LoadSectorAsync(source.Hash, _shutdown.Token));
        }
        var document = BuildDocument(project);
        // Sectors freshly loaded for this project are committed. Ones already resident stay
        // uncommitted.
        foreach (var sector in restored) document.Attach(sector, committed: true);
        // A project that has just been opened is not dirty, so autosave leaves it alone.
        document.MarkSaved();
        ReplaceDocument(document, path);
        // Centre the camera on the project's own content so a reopened world is seen, not found
        // ten kilometres away at the world origin.
        var positions = project.Changes.Added.Values.Select(a => a.Transform.Position)
            .Concat(project.Changes.Modified.Values.Select(m => m.Transform?.Position).OfType<Vector3>())
            .ToArray();
        if (positions.Length != 0)
        {
            // The centre is the plain mean of the positions. Points (0,0,0) and (10,0,0) give
            // (5,0,0), framed in a box extending 20 each way.
            var centre = positions.Aggregate(Vector3.Zero, (a, b) => a + b) / positions.Length;
            Camera.Frame(new Bounds3(Coordinates.GameToView(centre) - new Vector3(20), Coordinates.GameToView(centre) + new Vector3(20)));
        }
    }

    public EditorDocument BuildDocument(ProjectData project)
    {
        var document = new EditorDocument(project);
        // A project file references sectors by hash but does not carry the payloads; the
        // already-resident sectors are the source of truth.
        foreach (var sector in Document.ResidentSectors.Values)
            document.Attach(sector, committed: false);
        return document;
    }

    public void ReplaceDocument(EditorDocument document, string? path)
    { Document = document; ProjectPath = path; Select(null); _sceneDirty = true; _nextPlan = 0; _previews = null;
      _elevatorPreview = null; ElevatorVersion++;
      ResetNavigationProject(); _streamRevision = -1; }

    public async Task RestoreSourcesAsync(IEnumerable<ulong> hashes)
    {
        if (Index is not { } index) return;
        var document = Document;
        // One source at a time: each is a full per-candidate decode, and holding ALL of them
        // concurrently on the thread pool starves the UI dispatcher.
        foreach (var hash in hashes.Distinct().Where(h => !document.ResidentSectors.ContainsKey(h)).ToArray())
        {
            try
            {
                var restored = await index.LoadSectorAsync(hash, _shutdown.Token);
                // While the load was awaited, the document may have been replaced or the sector
                // attached by another caller. Either way the result is dropped.
                if (!ReferenceEquals(document, Document) || document.ResidentSectors.ContainsKey(hash)) continue;
                document.Attach(restored, committed: true);
                _sceneDirty = true;
            }
            catch (OperationCanceledException) { break; }   // closing the project cancelled the poll
            catch (Exception error) when (error is IOException or InvalidDataException or KeyNotFoundException or InvalidOperationException)
            { Error = Loc.F("A sector of the project could not be loaded: {0}", error.Message); }
        }
    }

    // Session orchestration behind the WinUI command workspace: project files,
    // autosave/recovery, export, and the mod-lifecycle operations start here.
    public string RecoveryDirectory => Path.Combine(StudioSettings.StateDirectory, "Recovery");
    private void AutosaveIfNeeded(double now)
    {
        // At most one attempt per 30 units of now, and none while busy. The timestamp moves even
        // when the write fails, so a failing disk is not retried on every call.
        if (now - _lastAutosave < 30 || Busy) return;
        _lastAutosave = now; TryAutosave();
    }
    public void TryAutosave()
    {
        // Each project has one recovery file, named by its id, and later autosaves overwrite it.
        if (!Document.IsDirty) return;
        try { ProjectStorage.WriteAtomic(Path.Combine(RecoveryDirectory, $"{Document.Project.Id:N}.lanvorio.json"), Document.Project); }
        catch (Exception error) { Error = Loc.F("Autosave failed: {0}", error.Message); }
    }
    public void CancelExport() => _exportCancel?.Cancel();
    public bool LastExportCancelled { get; private set; }

    /// <summary>Echoes the export's stage and file phases into the window's Status while the session is busy.</summary>
    private IProgress<string> ExportStatus() => new Progress<string>(message =>
    {
        // Messages that arrive after Busy clears are dropped, so late progress cannot overwrite
        // the final status.
        if (Busy) SetStatus(message);
    });

    public async Task<ExportResult?> ExportAsync(string folder, IProgress<ExportProgress>? stages = null,
                                                  ExportTracker? tracker = null)
    {
        if (Busy || Index is null) { Error = Loc.T("Open the game and wait for the current operation to finish."); return null; }
        // A project whose only content is custom sounds has nothing for this export to carry.
        if (!HasWorldChanges && CustomSoundCount > 0)
        {
            Error = Loc.T("This project only has custom sounds: Open77 plays them, so they are exported with File ▸ Export for Open77 (an ArchiveXL mod cannot carry new sounds).");
            return null;
        }
        int collision;
        // This edits the document before exporting. A failure is reported but does not stop the
        // export; it then runs with a count of 0.
        try { collision = Document.DeleteOrphanCollision(); if (collision > 0) _sceneDirty = true; }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException) { Error = error.Message; collision = 0; }
        Busy = true; Error = ""; LastExportCancelled = false;
        // The linked token lets both CancelExport and shutdown stop the export. The finally block
        // clears the field again.
        using var cancel = _exportCancel = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        try
        {
            // A tracker passed in from the Open77 chain already carries its extra units, so it is
            // not re-planned.
            tracker ??= ModExporter.Plan(Document.Project, Index, stages, ExportStatus());
            var result = await ModExporter.ExportAsync(Document.Project, Index, folder,
                null, cancel.Token, tracker);
            LastExportDirectory = result.Directory;
            int sounds = CustomSoundCount;
            string removed = collision > 0 ? Loc.F(" · the collision of deleted meshes was added ({0} actor{1}, Ctrl+Z to undo)",
                                                    collision, collision == 1 ? "" : "s") : "";
            string soundNote = sounds > 0 ? Loc.F(" · {0} custom sound{1} Open77-only (not in this mod)",
                                                  sounds, sounds == 1 ? Loc.T(" is") : Loc.T("s are")) : "";
            // Separate notes omit the " · " prefix that the status line uses.
            LastExportNotes = [.. new[] { removed, soundNote }.Where(n => n.Length > 0).Select(n => n.TrimStart(' ', '·'))];
            Status = Loc.F("Exported {0} moves, {1} deletions and {2} additions to {3}{4}{5}",
                result.Manifest.Transformed, result.Manifest.Deleted, result.Manifest.Added, result.Directory, removed, soundNote);
            return result;
        }
        catch (OperationCanceledException) { LastExportCancelled = true; if (!_shutdown.IsCancellationRequested) Status = Loc.T("Export cancelled"); return null; }
        catch (Exception error) { Error = error.Message; Status = Loc.T("Export failed"); return null; }
        finally { _exportCancel = null; Busy = false; }
    }

    /// <summary>Exports the project and packages it as an Open77 resource.
    /// When the custom sounds are the whole project (no world changes), the exporter
    /// writes the sound resource on its own.</summary>
    public async Task<Open77ResourceReport?> ExportOpen77Async(string resourceFolder,
        IProgress<ExportProgress>? stages = null)
    {
        // Trimming the trailing separator makes a path like "res\my-res\" yield "my-res" rather
        // than an empty name.
        if (!Open77ResourceExporter.IsResourceName(Path.GetFileName(Path.GetFullPath(resourceFolder).TrimEnd(Path.DirectorySeparatorChar))))
        {
            Error = Loc.F("Open77 resource folders are named in lowercase letters, digits, _ or - (the folder name is the resource name): \"{0}\".", Path.GetFileName(resourceFolder));
            return null;
        }
        Open77SoundSet sounds;
        try { sounds = SoundsForOpen77(); }
        catch (InvalidDataException error) { Error = error.Message; Status = Loc.T("Open77 export failed"); return null; }
        string staging = Path.Combine(StudioSettings.StateDirectory, "Open77Exports");
        ExportResult? export = null;
        // The geometry export runs when there are world changes, or when there are no sounds at
        // all. A sound-only project skips it.
        var plans = HasWorldChanges || sounds.IsEmpty;
        // One bar drives the whole chain: the packaging units are added to the same plan the
        // export tallies.
        var tracker = plans && Index is not null
            ? ModExporter.Plan(Document.Project, Index, stages, ExportStatus())
            : new ExportTracker(stages, ExportStatus());
        // The packaging unit has weight 1.5 in the same plan the export fills.
        tracker.Append("open77", "Packaging the Open77 resource", 1.5);
        if (plans)
        {
            // The project's geometry export runs first.
            var baseExport = await ExportAsync(staging, stages, tracker);
            // ExportAsync has already set Error and Status.
            if (baseExport is null) return null;
            export = baseExport;
        }
        try
        {
            tracker.Begin("open77", 0, Path.GetFileName(resourceFolder));
            var report = await Task.Run(() => export is not null
                ? Open77ResourceExporter.Write(export, resourceFolder, sounds)
                : Open77ResourceExporter.WriteSoundsOnly(resourceFolder, sounds, Document.Project.Name, Document.Project.Id));
            tracker.Next();
            // Keyed by the project id in "N" format, the same key Open77ResourceFolder reads.
            Settings.Open77Resources[Document.Project.Id.ToString("N")] = report.ResourceDirectory;
            Settings.Save();
            Status = export is null
                ? Loc.F("Open77 resource {0} {1}: {2} custom sound{3}, nothing to preload. Restart the server (new scripts need it).",
                    report.ResourceName, report.Version, report.Sounds, report.Sounds == 1 ? "" : "s")
                : Loc.F("Open77 resource {0} {1}: {2} ({3:N0} bytes){4}. Restart the server, then launch the game from the launcher.",
                    report.ResourceName, report.Version, report.PackagePath, report.PackageBytes,
                    report.Sounds > 0 ? Loc.F(", {0} custom sound{1}", report.Sounds, report.Sounds == 1 ? "" : "s") : "");
            Error = "";
            // Old captures are pruned only after a successful write, and the current one is kept.
            if (export is not null) PruneStaging(staging, export.Directory);
            return report;
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Error = error.Message;
            Status = Loc.T("Open77 export failed");
            return null;
        }
    }

    /// <summary>Deletes all but the five most recent staging captures. They are internal throwaway (never a deliverable) and one exists per differently named project, so without this the staging folder grows without bound.</summary>
    private static void PruneStaging(string staging, string keep)
    {
        try
        {
            // The five newest by creation time survive. The current capture is never deleted even
            // if it is older. Failures are ignored.
            foreach (var old in new DirectoryInfo(staging).EnumerateDirectories("lanvorio-*")
                         .OrderByDescending(d => d.CreationTimeUtc).Skip(5))
                if (!string.Equals(old.FullName, keep, StringComparison.OrdinalIgnoreCase))
                    old.Delete(true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The Open77 resource folder remembered for this project, so the dialog reopens where it was exported.</summary>
    public string? Open77ResourceFolder =>
        Settings.Open77Resources.GetValueOrDefault(Document.Project.Id.ToString("N"));

    /// <summary>Writes a community World Builder file for the project, or null (with
    /// `Error`) when there is nothing to export or the game is not open. Custom meshes are
    /// refused up front.</summary>
    public WorldBuilderReport? ExportWorldBuilder(string folder)
    {
        if (Index is null) { Error = Loc.T("Open the game first."); return null; }
        // The first added placement that uses a custom mesh refuses the whole export.
        var refusal = Document.Project.Changes.Added.Values.FirstOrDefault(p => CustomMeshes.Has(p.Mesh.Hash));
        if (refusal is not null)
        {
            Error = Loc.F("\"{0}\" is a custom mesh: World Builder cannot carry it. Export an ArchiveXL mod or an Open77 resource instead.", refusal.Name);
            return null;
        }
        int sounds = CustomSoundCount;
        try
        {
            var index = Index;
            // Only meshes the index can find count as existing game meshes.
            var report = WorldBuilderExporter.Write(Document.Project, folder, index.GameDirectory, m => index.Find(m.Hash) is not null);
            Status = Loc.F("World Builder file written: {0} ({1} objects{2}{3}", report.JsonPath, report.ExportedNodes,
                (report.SkippedTransforms + report.SkippedDeletions) > 0
                    ? Loc.F(", {0} vanilla edits not representable)", report.SkippedTransforms + report.SkippedDeletions) : ")",
                sounds > 0 ? Loc.F(" · {0} custom sound{1} Open77-only (not included)", sounds, sounds == 1 ? Loc.T(" is") : Loc.T("s are")) : "");
            Error = "";
            return report;
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Error = error.Message;
            return null;
        }
    }
    public async Task<IReadOnlyList<string>> ValidateAsync()
    {
        if (Index is null) return ["Open the game first."];
        var fresh = new Dictionary<ulong, SectorSnapshot>();
        foreach (var source in Document.Project.Sources.Values)
            fresh[source.Hash] = await Index.LoadSectorAsync(source.Hash, _shutdown.Token);
        return ExportPreparation.Validate(Document.Project, fresh);
    }
    public async Task InstallLastExportAsync()
    {
        // Returns silently while busy, without the game index, or when nothing has been exported
        // yet.
        if (Busy || Index is null || LastExportDirectory is null) return;
        Busy = true; Error = ""; Status = Loc.T("Revalidating the export before installation...");
        try
        {
            var receipt = await ModInstallation.InstallAsync(LastExportDirectory, Index,
                Path.Combine(StudioSettings.StateDirectory, "InstalledMods"), _shutdown.Token);
            Status = Loc.F("Mod installed. Start the game to see your changes. Receipt: {0}", receipt);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Error = error.Message; }
        finally { Busy = false; }
    }

    /// <summary>Removes a previously installed LANVORIO mod by its receipt, using the verified-receipt
    /// installer.</summary>
    public void RemoveMod(string receipt)
    {
        // Uninstall runs synchronously, and not during another operation.
        if (Index is null || Busy) { Error = Loc.T("Wait for the game archives to be indexed."); return; }
        try
        {
            ModInstallation.Uninstall(receipt, Index.GameDirectory);
            Status = Loc.T("Removed the verified files of this LANVORIO mod."); Error = "";
        }
        catch (Exception error) { Error = error.Message; }
    }

    public bool ShutdownRequested => _shutdown.IsCancellationRequested;
}
