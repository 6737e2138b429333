using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using LANVORIO.Core;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Formats.GameAudio;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>Workspace-level journey of the Studio: the open city, the streaming of its sectors, the
/// latest render, hit-picking, editing and the undo history. It connects Core (document, picking,
/// exporters), Render (the D3D11 renderer) and the automation endpoint — while not knowing how any
/// of them draw or how windows work.</summary>
internal sealed partial class StudioSession : IDisposable
{
    /// <summary>
    /// Autosave runs first and the cancel comes only after it, so the autosave still reads a live
    /// Document under the lock.
    /// </summary>
    public async Task ShutdownAsync()
    {
        // Cancel background work and wait for it to stop only after saving the autosave (which
        // reads Document under the lock): modifications aren't lost or altered at the transition.
        TryAutosave();
        // The camera goes into Settings before Settings.Save; otherwise the saved file keeps the
        // previous position.
        Settings.Camera = CurrentView(Loc.T("Last position"));
        Settings.Save();
        _shutdown.Cancel();
        await StopStreamingAsync();
        // The lookback thread may still be building elements on a disposed index: wait for it before
        // freeing the archive's mapping from the UI thread (which is indispensable here).
        while (Busy)
            await Task.Delay(20);
    }

    /// <summary>
    /// Any ViewDistance other than Near or Far, including a default value, gets the 700 middle
    /// radius.
    /// </summary>
    private static float PreflightRadius(ViewDistance distance) => distance switch
    {
        ViewDistance.Near => 400, ViewDistance.Far => 1200, _ => 700
    };

    /// <summary>Background preparation of the disk cache with city blocks that haven't been built
    /// yet. The center follows the camera and only preflights are redone over built blocks, so it
    /// doesn't produce a traffic spike that the streaming has to compete with; it pauses while there's
    /// streaming or GPU-upload work or with little memory, and resumes on the next idle frame.</summary>
    private void AutoPreflight(double now)
    {
        if (Index is null || _streamer is null || Settings.Game is not { } game) return;
        if (Preflight.Completed)
        {
            var centre = Preflight.Center;
            if (!_preflightDone.Contains((centre, Preflight.Radius)))
            {
                _preflightDone.Add((centre, Preflight.Radius));
                // Any newly recorded completion ends whole-city mode, so the camera-following
                // logic takes over again on the next frame.
                _preflightWholeCity = false;
            }
        }
        // Completions are recorded before this check, so a run that finishes after preflight is
        // turned off still counts as covered.
        if (!Settings.Preflight) return;
        if (Hold != LoadingHold.Follow)
        {
            // A whole-city run is left alone while the camera is held. A camera-following run is
            // stopped, and its 5-second restart wait counts from now.
            if (Preflight.Running && !_preflightWholeCity) { Preflight.Stop(); _preflightStarted = now; }
            return;
        }
        // When the machine has little memory, preflighting — which keeps decoding — competes with
        // streaming too: the running one is stopped; at 93% of memory there's no need to cache
        // anything else in the background.
        var memLoad = MemoryLoad();
        // This check comes before the whole-city return, so above 93% memory even a whole-city run
        // is stopped.
        if (Preflight.Running && memLoad > 0.93) { Preflight.Stop(); _preflightStarted = now; return; }
        if (_preflightWholeCity) return;
        if (_streamer.HasActiveWork || _renderer.PendingWorldUploads > 0 || memLoad > 0.82)
        {
            _streamBusyAt = now; return;
        }
        if (now - _streamBusyAt < 2) return;
        // The context is where the camera is, not where it's going (streaming skips that too).
        var view = LANVORIO.Core.Coordinates.ViewToGame(Camera.Eye);
        var radius = PreflightRadius(Distance);
        if (Preflight.Running)
        {
            // A run is re-centered only when both conditions hold. With the Medium radius of 700,
            // the camera must be more than 420 away from the center, and the run must be older
            // than 10 seconds.
            if (Vector3.Distance(view, Preflight.Center) > radius * 0.6f && now - _preflightStarted > 10)
                StartPreflight(view, radius, now);
            return;
        }
        // A preflight that has already covered the area around the camera is not repeated on its own.
        if (_preflightDone.Any(d => Vector3.Distance(view, d.Center) + radius * 0.5f <= d.Radius)) return;
        // This wait also applies after a stop or a failed start, because both set
        // _preflightStarted.
        if (now - _preflightStarted < 5) return;
        StartPreflight(view, radius, now);
    }

    /// <summary>Share of the machine's memory in use, sampled at most once a second.</summary>
    private double MemoryLoad()
    {
        // Within one second of the last sample the cached value is returned. The clock is _now,
        // not the caller's time.
        if (_now - _memorySampled < 1) return _memoryLoad;
        _memorySampled = _now;
        return _memoryLoad = SystemMemory.Load();
    }

    private void StartPreflight(Vector3 center, float radius, double now)
    {
        var cache = Path.Combine(StudioSettings.StateDirectory, "Cache");
        try
        {
            // One worker per three logical processors, clamped to 2..8. For example, 12 processors
            // give 4, 4 processors give 1 raised to 2, and 32 give 10 capped at 8.
            Preflight.Start(Settings.Game!, StudioSettings.StateDirectory, center, radius,
                Math.Clamp(Environment.ProcessorCount / 3, 2, 8), DiskCacheBudget(cache));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            Error = Loc.F("Preflight: {0}", ex.Message);
        }
        // This is set even when the start failed, so the 5-second wait stops a retry on every
        // frame.
        _preflightStarted = now;
    }

    public void PrepareWholeCity()
    {
        if (Index is null || Settings.Game is null) return;
        // The flag is set before the start, so holding the camera, moving it, or streaming
        // pressure won't stop or re-center this run. Only memory above 93% or a recorded
        // completion ends it.
        _preflightWholeCity = true;
        StartPreflight(LANVORIO.Core.Coordinates.ViewToGame(Camera.Eye), 20000, _now);
        Status = Loc.T("Preparing the cache for the whole city in the background…");
    }

    public void Dispose()
    {
        Preflight.Dispose();
        Index?.Dispose();
        _shutdown.Dispose();
        GameSoundsReady?.Dispose();
    }

    /// <summary>A new custom mesh arrived on disk (exported or external edit): the streamer forgets
    /// it and the scene is planned again. Purging the sectors is left to the next plan.</summary>
    public void CustomMeshChanged(ulong hash)
    {
        _streamer?.Invalidate(hash);
        _sceneDirty = true;
        _nextPlan = 0;
    }

    public int CustomMeshUses(ulong hash) => Document.Project.Changes.Added.Values.Count(a => a.Mesh.Hash == hash);

    /// <summary>True when the reference points into the game's free space instead of into the game's
    /// own resources — which therefore never fall into the "external dependencies" bucket.</summary>
    public bool IsCustomMesh(ulong hash) => CustomMeshes.Has(hash);

    /// <summary>A new image in the content directory (exported or external edit): kill the renderer's decal material GPU 
    /// blob and come back to instances of this scene that use it, so that they're cloned with the new texture.</summary>
    public void CustomDecalChanged(string id)
    {
        // The renderer keys decal materials by the 64-bit FNV-1a hash of the material path.
        // Bumping ElementVersion makes the command bar and inspector re-read.
        _renderer.ForgetDecalMaterial(CustomMeshInfo.Fnv1a64(CustomDecalPaths.Material(id)));
        ElementVersion++;
    }

    /// <summary>
    /// Decal ids match without regard to case, the same as elsewhere for names.
    /// </summary>
    public int CustomDecalUses(string id) => Elements.Values.Count(e =>
        e.Properties.Kind == ElementKind.Decal && string.Equals(CustomDecalPaths.IdOf(e.Properties.Resource), id, StringComparison.OrdinalIgnoreCase));

    public CustomDecalInfo? CustomDecalOf(ElementProperties? p)
        => p is { Kind: ElementKind.Decal } ? CustomDecals.ByMaterialPath(p.Resource) : null;

    public bool IsMissingDecal(ElementProperties p)
        => p.Kind == ElementKind.Decal && CustomDecalPaths.IdOf(p.Resource) is { } id && CustomDecals.Get(id) is null;

    public string? PlaceDecalAt(CustomDecalInfo info, Vector2 pixel, Vector2 viewport)
    {
        var stamp = DecalStamp(info);
        return SurfaceUnder(pixel, viewport) is (var point, var normal)
            ? AddElementAt(stamp, point, normal)
            : AddElementAt(stamp, PlacementPoint(pixel, viewport));
    }

    public static ElementStamp DecalStamp(CustomDecalInfo info)
        => new(info.Name, ElementProperties.Preset(ElementKind.Decal) with { Resource = info.MaterialPath }, null) { Scale = info.PlacedScale };

    /// <summary>Decal from the game: the type, textures, aspect and the original's restrictions
    /// come from a game decal, not from the local decal's editor.</summary>
    private static RenderDecal GameDecal(SourcePlacement placement, DecalInfo info, PlacementTransform at, bool selected)
        => new(placement.Id, info.Material, at.BoxViewMatrix, placement.Element?.Alpha ?? 1f, placement.Element?.Color ?? Vector3.One,
            info.FlipHorizontal, info.FlipVertical, info.HideDistance, info.Order, selected, info.Stretch)
        {
            NormalThreshold = info.NormalThreshold, Objects = info.Objects, ObjectType = info.ObjectType
        };

    /// <summary>Element drawn on top of the original's anchor, with the anchor's aspect and restrictions: in effect, an
    /// edited decal occupies the place of the original — there's no other way to replace it in the game.</summary>
    private RenderDecal ElementDecal(AuthoredElement element, PlacementTransform at, bool selected)
    {
        // Only the first replaced placement serves as the anchor. When there is none, or it has no
        // decal, fixed defaults apply: hide distance from the scale, order 0, threshold 1, objects
        // 0.
        var anchor = element.Replaces.IsDefaultOrEmpty ? null : Document.PlacementOf(element.Replaces[0])?.Decal;
        return new(element.Id, GameArchiveIndex.ResourceHash(element.Properties.Resource), at.BoxViewMatrix,
            element.Properties.Alpha, element.Properties.Color, anchor?.FlipHorizontal ?? false, anchor?.FlipVertical ?? false,
            anchor?.HideDistance ?? DecalDistances.AutoHide(at.Scale), anchor?.Order ?? 0, selected, anchor?.Stretch ?? false)
        {
            NormalThreshold = anchor?.NormalThreshold ?? 1f, Objects = anchor?.Objects ?? 0, ObjectType = anchor?.ObjectType ?? 0
        };
    }

    public string? DecalAt(Vector2 pixel, Vector2 viewport)
    {
        // Picking matches what is drawn. With decals or game materials off, or before any world
        // frame has rendered, nothing can be picked.
        if (!_renderer.ShowDecals || !_renderer.GameMaterials || _renderer.RenderedWorldCamera is not { } camera) return null;
        var ray = ScenePicking.ViewRay(pixel, viewport, camera.View, camera.Projection);
        if (NearestDrawn(ray, camera) is not var (hit, t)) return null;
        // The ray is relative to the rendered frame's origin. Adding the origin puts the hit point
        // in the same space as the decal transforms and Camera.Eye.
        var point = ray.Origin + ray.Direction * t + camera.Origin;
        var eye = Camera.Eye;
        var range = _renderer.DecalRange;
        var locked = LockedIds;
        (string Id, int Order, float Area)? best = null;
        foreach (var group in _decalGroups)
            foreach (var d in group.Items)
            {
                // Third vector = thickness: plan decals are drawn as projectors, so take the center
                // whole and surface area (product of the two dimensions in the plane).
                var m = d.Transform;
                var center = m.Translation;
                var lenX = new Vector3(m.M11, m.M12, m.M13).Length();
                var lenY = new Vector3(m.M21, m.M22, m.M23).Length();
                var lenZ = new Vector3(m.M31, m.M32, m.M33).Length();
                // Half the sum of the axis lengths is never less than the half-diagonal. A 2 × 1 ×
                // 0.2 box gives 1.6, while its half-diagonal is about 1.13.
                var extent = (lenX + lenY + lenZ) * 0.5f;
                if (Vector3.DistanceSquared(point, center) > extent * extent) continue; // cheap rejection in the sector
                if (d.Objects == DecalObjects.Dynamic) continue; // never drawn in play (cutscenes): it doesn't enter into anyone's choice
                if (d.Objects == DecalObjects.StaticOnly && MeshAsset.IsDynamicObject(d.ObjectType)) continue;
                // Decals with a non-negative threshold are skipped when seen from behind. A small
                // 0.05 tolerance lets grazing angles through.
                if (d.NormalThreshold >= 0 && lenZ > 1e-5f
                    && Vector3.Dot(-ray.Direction, new Vector3(m.M31, m.M32, m.M33) / lenZ) < -0.05f) continue;
                // A HideDistance of zero or less means only the renderer's decal range limits
                // visibility.
                if (Vector3.Distance(eye, center) - extent > (d.HideDistance > 0 ? MathF.Min(range, d.HideDistance) : range)) continue;
                if (!Matrix4x4.Invert(m, out var inv)) continue;
                var local = Vector3.Transform(point, inv);
                // The unit box spans ±0.5 locally. The 2 cm depth tolerance is converted to local
                // units: at thickness 0.2 it adds 0.1, giving 0.6. The 1e-3 floor caps the
                // addition at 20.
                if (MathF.Abs(local.X) > 0.5f || MathF.Abs(local.Y) > 0.5f || MathF.Abs(local.Z) > 0.5f + 0.02f / MathF.Max(lenZ, 1e-3f)) continue;
                if (locked.Contains(d.Id)) continue;
                var area = lenX * lenY;
                // A higher Order wins. On a tie the smaller area wins, so a 1 m² decal beats a 4
                // m² one. On equal order and area the first one found stays.
                if (best is null || d.Order > best.Value.Order || d.Order == best.Value.Order && area < best.Value.Area)
                    best = (d.Id, d.Order, area);
            }
        return best?.Id;
    }

    /// <summary>Publishes the scene's decals in two levels. What rarely changes (elements at
    /// rest, everything from the world) is reconstructed only when the structure changes; over
    /// it falls the part that changes constantly (selection, transform preview), small, and only
    /// the latter leaves the version steady — so the renderer reconstitutes the group, not the table.</summary>
    private void PublishDecals(bool structural)
    {
        // The list is reused on every call. The order is world decals, then elements at rest, then
        // the selection.
        _decalGroups.Clear();
        // While isolating, the world's decals are left out.
        if (_isolated is null)
            foreach (var render in _sectorRender.Values)
                if (render.Decals is { } group) _decalGroups.Add(group);
        // Outside structural changes the same rest group object is published again, so the
        // renderer can keep its table.
        if (structural || _restDecals is null)
        {
            var anchored = new List<RenderDecal>();
            // Decal elements at rest: the selected ones are drawn with the moving part below.
            foreach (var element in Document.Project.Changes.Elements.Values)
                if (element.Properties.Kind == ElementKind.Decal && !_selectionSet.Contains(element.Id) && IsShown(element.Id))
                    anchored.Add(ElementDecal(element, element.Transform, false));
            _restDecals = new RenderDecalGroup([.. anchored]);
        }
        _decalGroups.Add(_restDecals);
        List<RenderDecal>? moving = null;
        foreach (var r in CachedSelection())
        {
            if (r.Deleted || !IsShown(r.Id)) continue; // the hidden one doesn't draw: no surprises when picking
            // While a transform is being previewed, the preview replaces the stored transform for
            // the selected decal.
            var transform = _previews is not null && _previews.TryGetValue(r.Id, out var preview) ? preview : r.Transform;
            if (r.Element is { Properties.Kind: ElementKind.Decal } element)
                (moving ??= []).Add(ElementDecal(element, transform, true));
            else if (r.Original is { Decal: { } game })
                (moving ??= []).Add(GameDecal(r.Original, game, transform, true));
        }
        // The moving group is added only when at least one selected decal survives the filters.
        if (moving is not null) _decalGroups.Add(new RenderDecalGroup([.. moving]));
        _renderer.SetDecals(_decalGroups);
    }

    // ----- screen drawing (authoring) -----
    // LANVORIO's "stamps" are elements of a certain type; each placement has its own undo entry.

    /// <summary>Type and default content of the element stamp that the Elements tool will use.</summary>
    public ElementStamp? ArmedElement { get; private set; }

    /// <summary>Version of the elements of this scene: the command bar and the inspector re-read it.</summary>
    public long ElementVersion { get; private set; }

    public void ArmElement(ElementStamp? stamp)
    {
        ArmedElement = stamp;
        ElementVersion++;
        Status = stamp is null ? "" : Loc.F("Click in the world to place {0}. Esc to stop.", stamp.Name);
    }

    public IReadOnlyDictionary<string, AuthoredElement> Elements => Document.Project.Changes.Elements;

    /// <summary>The elements seen every frame, as an array and ready: the broad phase asks for them
    /// every mouse move and the Elements panel, in every UI frame. Rebuilt only when the scene's map
    /// changes.</summary>
    private AuthoredElement[] ElementList
    {
        get
        {
            var map = Document.Project.Changes.Elements;
            // References are compared, not contents. A change is noticed only when the document
            // swaps in a new map, and _interiorList is rebuilt together with the list.
            if (!ReferenceEquals(map, _elementListOf))
            {
                _elementListOf = map;
                _elementList = map.Values.ToArray();
                _interiorList = _elementList.Where(e => e.Properties.Kind == ElementKind.Trigger).ToArray();
            }
            return _elementList;
        }
    }

    /// <summary>Properties of the selected element, for the Inspector's panel.</summary>
    public ElementProperties? SelectedElementProperties => Selected?.ElementProperties;

    /// <summary>Places a stamp of the armed element where the user clicked. A decal lies on the face
    /// under the click, oriented by it; the rest go to the placement point.</summary>
    public string? PlaceElement(Vector2 pixel, Vector2 viewport)
    {
        if (ArmedElement is not { } stamp) return null;
        // Only decals look for a surface, because other kinds ignore the normal.
        var surface = stamp.Properties.Kind == ElementKind.Decal ? SurfaceUnder(pixel, viewport) : null;
        var id = surface is var (point, normal) ? AddElementAt(stamp, point, normal) : AddElementAt(stamp, PlacementPoint(pixel, viewport));
        if (id is not null) Status = Loc.F("{0} placed. Click again for another, Esc to stop.", stamp.Name);
        return id;
    }

    /// <param name="normal">For a decal: the face of the surface under the click (null if it's in the open),
    /// which orients it — a mark is a thin piece, and stamped face-on it sinks into its own wall.</param>
    public string? AddElementAt(ElementStamp stamp, Vector3 point, Vector3? normal = null)
    {
        // A stamp whose resource is an elevator type's template brings the elevator back whole, with its floors.
        if (stamp.Template is null && stamp.Properties.Kind is ElementKind.Door or ElementKind.Entity
            && ElevatorTypes.FindByTemplate(stamp.Properties.Resource) is { } type)
        {
            var elevator = CreateElevator(point, type, stamp.Properties.Appearance);
            if (elevator is not null)
                Status = Loc.T("Elevator placed with two floors: click on each level of the building where it stops (Elevators tool, 9), or set the floors in the Inspector.");
            return elevator;
        }
        // A solid sits on top of what was clicked without reaching into it (well above the 8 cm of
        // collision separation); the rest are centered on the point.
        var lift = stamp.Properties.Kind switch
        {
            ElementKind.Light => 0.5f, ElementKind.Decal => 0.02f,
            ElementKind.Door or ElementKind.Entity => 0f, _ => ElementLift
        };
        // Without a template, a door or elevator takes the visual of its resource (and a door its settings).
        if (stamp.Properties.Kind is ElementKind.Door or ElementKind.Entity && stamp.Template is null
            && DoorVisual(stamp.Properties.Resource, stamp.Properties.Appearance, wait: true) is { } visual)
            stamp = stamp with { Properties = stamp.Properties with { Appearance = visual.Appearance, Door = stamp.Properties.Kind == ElementKind.Door ? visual.Door ?? stamp.Properties.Door : null } };
        // Decals are lifted along the normal. Everything else is lifted along game +Z.
        var onSurface = stamp.Properties.Kind == ElementKind.Decal;
        var transform = PlacementTransform.Identity with
        {
            Position = point + (onSurface && normal is { } n ? n * lift : new Vector3(0, 0, lift)),
            Rotation = stamp.Properties.LightType == LightKind.Rectangle && stamp.Properties.Kind == ElementKind.Light
                ? Quaternion.CreateFromAxisAngle(Vector3.UnitX, -MathF.PI / 2)
                : onSurface && normal is { } face
                    ? DecalRotation(face, LANVORIO.Core.Coordinates.ViewToGame(Camera.Forward))
                    : Quaternion.Identity,
            Scale = stamp.Scale
                ?? (stamp.Properties.Kind == ElementKind.Decal ? new(1, 1, DecalDepth) : Vector3.One)
        };
        string? id = null;
        if (Apply(() => id = Document.AddElement(new(AuthoredElement.NewId(), UniqueName(stamp.Name), stamp.Properties, transform) { Template = stamp.Template })))
        {
            Select(id);
            ElementVersion++;
            Status = Loc.F("{0} placed.", stamp.Name);
        }
        return id;
    }

    /// <summary>The face under the pixel and its game-space normal: three rays (at the pixel, three
    /// pixels to the right, three down) give the point and the surface's plane.</summary>
    private (Vector3 Point, Vector3 Normal)? SurfaceUnder(Vector2 pixel, Vector2 viewport)
    {
        CameraFrame frame;
        if (_renderer.RenderedWorldCamera is { } c) frame = c; else return null;
        (Vector3 Point, float T)? At(Vector2 p)
        {
            var ray = ScenePicking.ViewRay(p, viewport, frame.View, frame.Projection);
            return NearestDrawn(ray, frame) is var (_, t) ? (ray.Origin + ray.Direction * t + frame.Origin, t) : null;
        }
        // All three rays must hit, or there is no surface.
        if (At(pixel) is not var (point, distance) || At(pixel + new Vector2(3, 0)) is not var (right, _)
            || At(pixel + new Vector2(0, 3)) is not var (down, _))
            return null;
        // If the neighbors fell far away, the ray hit an edge and would go wrong in normal: a decal
        // thick in two meters on a slope would go up to the horizon.
        var reach = MathF.Max(0.05f, distance * 0.03f);
        if (Vector3.Distance(right, point) > reach || Vector3.Distance(down, point) > reach) return null;
        var normal = Vector3.Cross(right - point, down - point);
        // A near-zero cross product means the three hits are collinear, so no plane can be
        // derived.
        if (normal.LengthSquared() < 1e-14f) return null;
        normal = Vector3.Normalize(normal);
        // The ray travels from camera to surface: pointing towards the eye is against the surface.
        if (Vector3.Dot(normal, point - Camera.Eye) > 0) normal = -normal;
        return (LANVORIO.Core.Coordinates.ViewToGame(point), LANVORIO.Core.Coordinates.ViewToGame(normal));
    }

    /// <summary>Rotation (without roll) that brings a decal's local +Z — its thickness — over the
    /// surface's normal, keeping the vertical (or, on floors and ceilings, the view direction) as
    /// the local +Y: right side up like the original ones as often as the plane allows.</summary>
    internal static Quaternion DecalRotation(Vector3 normal, Vector3 viewForward)
    {
        var up = Vector3.Normalize(normal);
        // Normals with |Z| ≥ 0.9 (within about 25.8° of vertical) count as floor or ceiling and
        // take the view direction as reference.
        var reference = MathF.Abs(up.Z) < 0.9f ? Vector3.UnitZ : viewForward;
        var first = reference - up * Vector3.Dot(reference, up);
        // This handles looking straight along the normal, where the reference projects to nothing.
        // The Y axis projected onto the plane is used instead.
        if (first.LengthSquared() < 1e-6f) first = Vector3.UnitY - up * up.Y;
        first = Vector3.Normalize(first);
        // Because first × up = second, the rows (second, first, up) form a right-handed
        // orthonormal basis, as the rotation matrix needs.
        var second = Vector3.Cross(first, up);
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new(second.X, second.Y, second.Z, 0, first.X, first.Y, first.Z, 0, up.X, up.Y, up.Z, 0, 0, 0, 0, 1)));
    }

    private string UniqueName(string name)
    {
        // Names compare without regard to case. Numbering starts at 2: "Door", "Door 2", "Door 3",
        // and the first free number is used.
        var taken = Elements.Values.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name)) return name;
        var n = 2;
        while (taken.Contains($"{name} {n}")) n++;
        return $"{name} {n}";
    }

    /// <summary>Edits the selected element: it's undoable. A game element becomes a project element
    /// that replaces it.</summary>
    public bool UpdateSelectedElement(ElementProperties properties, string name = "Edit element")
    {
        name = Loc.T(name);
        if (Selected is not { ElementProperties: not null, CanEdit: true, Deleted: false } selected) return false;
        // Invalid properties become the on-screen error and nothing is applied.
        try { properties = properties.Validated(); }
        catch (InvalidDataException ex) { Error = ex.Message; return false; }
        // A scene's own element: edited in place. A game one: becomes a project element that
        // replaces it.
        var element = selected.Element;
        if (element is not null)
            return Apply(() => Document.UpdateElement(element with { Properties = properties }, name)) && UpdateRadius();
        string? created = null;
        // The replacement gets a new id but keeps the game element's name and transform.
        if (!Apply(() => created = Document.ReplaceGame(selected.Original!, new(AuthoredElement.NewId(), selected.Name, properties, selected.Transform))))
            return false;
        Select(created);
        Status = Loc.T("The game element is now a project element that replaces it (Ctrl+Z restores the original).");
        return UpdateRadius();
    }

    /// <summary>Renames the selected element (of those created here), without touching anything else —
    /// it's undoable. Doesn't touch a game element.</summary>
    public void RenameSelectedElement(string name)
    {
        // The name is trimmed. A blank name or the current name changes nothing and adds no undo
        // entry.
        if (Selected?.Element is not { } element || name.Trim().Length == 0 || name.Trim() == element.Name) return;
        Apply(() => Document.UpdateElement(element with { Name = name.Trim() }, Loc.T("Rename element")));
    }

    /// <summary>Sound templates of the scene: the editable sound sources, grouped by the name they
    /// share (the vocalizations get augmented names, like "vo_hf_02_05_42hz_{1_03}") and ordered.</summary>
    public IReadOnlyList<(string Text, SourcePlacement Source)> SoundTemplates() => Document.ResidentSectors.Values
        .SelectMany(s => s.Placements)
        .Where(p => p.Element is { Kind: ElementKind.Sound } && p.CanEdit)
        .GroupBy(p => SoundName(p.Name), StringComparer.OrdinalIgnoreCase)
        .Select(g => (g.Key, g.First()))
        .OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    private static string SoundName(string name)
    {
        var trimmed = name.Trim('{', '}');
        // One trailing "_digits" group is removed, plus a closing brace just before it. For
        // example, "door_loop_02" becomes "door_loop", and "a_1_2" becomes "a_1".
        return System.Text.RegularExpressions.Regex.Replace(trimmed, @"[}]?(_\d+)?$", "").Trim('{', '}');
    }
}
