/*
 * Builds the editor's per-frame visuals for authored elements and doors: screen icons, selection
 * overlay lines, spot-light cones, door opening gizmos and night-preview lights. Door and entity
 * meshes are resolved on background tasks cached per template and appearance. PollDoorVisuals
 * notices finished lookups and marks the scene dirty. Textured "surfaced" door meshes follow a
 * second pipeline: RequestDoorSurfaces queues reads for nearby door parts, and
 * AddDoorSurfaceAssets registers finished reads under a SurfacedKey. DoorPartKey then switches a
 * part to that key once it is ready. The file ends with helpers that parse elevator ids and floors
 * out of placement ids.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using LANVORIO.Core;
using LANVORIO.Core.Fx;
using LANVORIO.Formats;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession : IDisposable
{
    /// <summary>
    /// Trigger, speaker, emitter-component and interior elements all share the "Sound" icon; any
    /// kind not listed falls back to "Effect".
    /// </summary>
    private static string IconKind(ElementKind kind) => kind switch
    {
        ElementKind.Light => "Light",
        ElementKind.Trigger or ElementKind.SpeakerEmitter or ElementKind.EmitterComponent or ElementKind.Interior => "Sound",
        ElementKind.Decal => "Decal",
        ElementKind.Door => "Door",
        ElementKind.WorldEntity => "Entity",
        _ => "Effect",
    };

    private void AddElementIcons(CameraFrame frame, Vector2 viewport)
    {
        Vector3 eye = Camera.Eye;
        // With project icons and elements mode both off, only selected elements get an icon.
        bool all = this.ShowProjectIcons || this.ElementsMode;
        float range = this.ProjectIconRange;
        foreach (AuthoredElement element in this.ElementList)
        {
            // Elements of kind Other and hidden elements never get an icon, even when selected.
            if (element.Properties.Kind == ElementKind.Other || !this.IsShown(element.Id)) continue;
            bool selected = this._selectionSet.Contains(element.Id);
            if (!all && !selected) continue;
            // The live drag preview replaces the stored transform only for selected elements.
            PlacementTransform transform = selected && this._previews is not null && this._previews.TryGetValue(element.Id, out PlacementTransform preview)
                ? preview : element.Transform;
            // An interior's icon sits at local (0, 0, 0.5) carried through its game matrix, half a
            // unit along its local Z from its origin, rather than at its position.
            Vector3 world = Coordinates.GameToView(element.Properties.Kind == ElementKind.Interior
                ? Vector3.Transform(new Vector3(0, 0, 0.5f), transform.GameMatrix)
                : transform.Position);
            float distance = Vector3.Distance(world, eye);
            // The range cull applies only to unselected elements, so a selected one keeps its icon
            // at any distance.
            if (distance > range && !selected) continue;
            switch (ProjectView(world, frame, viewport))
            {
                // The case matches only when the projection gives a point inside the viewport
                // widened by 20 pixels on every side, so icons just off-screen are still drawn and
                // slide out smoothly.
                case { X: var sx, Y: var sy } screen when sx >= -20 && sy >= -20 && sx <= viewport.X + 20 && sy <= viewport.Y + 20:
                    ElementProperties properties = element.Properties;
                    Vector4 color = properties.Kind switch
                    {
                        ElementKind.Light => new Vector4(properties.DisplayColor, 1f),
                        ElementKind.SpeakerEmitter => new Vector4(0.35f, 0.75f, 1f, 1f),
                        ElementKind.Decal => new Vector4(0.78f, 0.82f, 0.58f, 1f),
                        ElementKind.EmitterComponent => IsMissingSound(properties)
                            ? new Vector4(1f, 0.32f, 0.30f, 1f) : CustomSoundColor,
                        ElementKind.Door => DoorIconColor(properties.Door),
                        ElementKind.WorldEntity => new Vector4(0.55f, 0.85f, 0.75f, 1f),
                        ElementKind.Interior => InteriorColor,
                        _ => new Vector4(1f, 0.45f, 0.85f, 1f),
                    };
                    // Unselected icons fade over the last 30% of the range: with range 100,
                    // anything nearer than 70 is fully opaque, and distance 85 gives (100 - 85) /
                    // 30 = 0.5.
                    float fade = selected ? 1 : Math.Clamp((range - distance) / (range * 0.3f), 0, 1);
                    // Icons closer than 12 units are drawn at size 12; all others at 10.5.
                    this._icons.Add(new MarkerIcon(element.Id, screen, distance < 12 ? 12 : 10.5f, color,
                        IconKind(properties.Kind), selected, true, fade, distance)
                    { Authored = true });
                    break;
            }
        }
    }

    private void BuildElementOverlay()
    {
        // The overlay is skipped when nothing is selected or more than 64 placements are, which
        // bounds the number of lines built per frame.
        if (this._selection.Count is > 64 or 0) return;
        foreach (ScenePlacement placement in CachedSelection())
        {
            ElementProperties? properties = placement.ElementProperties;
            if (properties is null || placement.Deleted) continue;
            PlacementTransform transform = this._previews is not null && this._previews.TryGetValue(placement.Id, out PlacementTransform preview) ? preview : placement.Transform;
            Vector3 at = Coordinates.GameToView(transform.Position);
            Vector4 debug = new(properties.DisplayColor, 0.8f);
            if (properties.Kind == ElementKind.Decal)
                D3DRenderer.AddBox(this._renderer.OverlayLines, new Bounds3(new Vector3(-0.5f), new Vector3(0.5f)), transform.ViewMatrix, debug with { W = 1 });
            else if (properties.Kind == ElementKind.EmitterComponent)
            {
                // An emitter component gets its outer radius ring, plus a fainter ring at the
                // audio minimum distance when that is above 0.05.
                AddRadius(this._renderer.OverlayLines, at, new DebugMarker("Sound", CustomSoundColor with { W = 0.8f }, properties.Radius));
                SoundSettings? audio = properties.Audio;
                if (audio is not null && audio.MinDistance > 0.05f)
                    AddRadius(this._renderer.OverlayLines, at, new DebugMarker("Sound", new Vector4(CustomSoundColor.X, CustomSoundColor.Y, CustomSoundColor.Z, 0.45f), audio.MinDistance));
            }
            else if (properties.Kind is ElementKind.Light or ElementKind.SpeakerEmitter)
            {
                // Lights and speakers only get a radius ring when the placement has an authored
                // element behind it.
                if (placement.Element is not null)
                    AddRadius(this._renderer.OverlayLines, at, new DebugMarker(IconKind(properties.Kind), debug, properties.Radius));
            // This spot-light block sits inside the light/speaker branch, so the Kind check here
            // also limits it to lights.
            if (properties is { Kind: ElementKind.Light, LightType: LightKind.Spot })
            {
                Matrix4x4 rotation = Matrix4x4.CreateFromQuaternion(transform.Rotation);
                Vector3 axis = Vector3.TransformNormal(Vector3.UnitY, rotation);
                Vector3 side = Vector3.TransformNormal(Vector3.UnitX, rotation);
                Vector3 other = Vector3.Cross(axis, side);
                // OuterAngle is turned from degrees into radians and halved, giving the cone's
                // half-angle: an outer angle of 60 gives π/6.
                float angle = properties.OuterAngle * MathF.PI / 360;
                // The cone lines are capped at 30 units, so a very large radius does not draw
                // lines across the scene.
                float sweep = Math.Min(properties.Radius, 30);
                // Twelve rays, 30 degrees apart around the light's local Y axis, each tilted from
                // the axis by the half-angle, outline the cone.
                for (int i = 0; i < 12; i++)
                {
                    float a = i * MathF.PI * 2 / 12;
                    Vector3 direction = Vector3.Normalize(axis * MathF.Cos(angle)
                        + (side * MathF.Cos(a) + other * MathF.Sin(a)) * MathF.Sin(angle));
                    this._renderer.OverlayLines.Add(new DebugLine(at,
                        Coordinates.GameToView(transform.Position + direction * sweep), debug));
                }
            }
            }
        }
    }

    /// <summary>
    /// A missing or decorative door is grey. Otherwise the colour follows InitialState, and any
    /// state string not listed gets the near-white default.
    /// </summary>
    public static Vector4 DoorIconColor(DoorSettings? door) =>
        door is null || door.Decorative ? new Vector4(0.62f, 0.64f, 0.7f, 1)
        : door.InitialState switch
        {
            "LOCKED" => new Vector4(1f, 0.62f, 0.2f, 1),
            "SEALED" => new Vector4(1f, 0.32f, 0.30f, 1),
            "OPENED" => new Vector4(0.4f, 0.9f, 0.5f, 1),
            _ => new Vector4(0.88f, 0.9f, 0.95f, 1),
        };

    /// <param name="wait">Waits for a lookup still running: a placed door takes its template's settings even when it
    /// is the first of its kind.</param>
    public EntityVisual? DoorVisual(string template, string appearance, bool wait = false)
    {
        // The index is read once into a local so the background lambda captures a fixed value.
        GameArchiveIndex? index = this.Index;
        if (index is null || template.Length == 0) return null;
        (string, string) key = (template, appearance);
        // Each (template, appearance) pair starts at most one resolve task; later calls reuse the
        // cached task. A task that faults stays cached, so that pair keeps returning null.
        if (!this._doorVisuals.TryGetValue(key, out Task<EntityVisual?>? task))
        {
            ulong hash = WolvenKit.Common.FNV1A.FNV1A64HashAlgorithm.HashString(template);
            this._doorVisuals[key] = task = Task.Run(() => index.ResolveEntity(hash, appearance));
            // The pending counter lets PollDoorVisuals detect completions cheaply; it rises only
            // when a new task is created.
            this._doorVisualsPending++;
        }
        // Blocks the calling thread until the lookup finishes; without wait, a lookup still
        // running gives null and the caller retries on a later frame.
        if (wait) Task.WaitAny(task);
        return task.IsCompletedSuccessfully ? task.Result : null;
    }

    private void PollDoorVisuals()
    {
        if (this._doorVisualsPending == 0) return;
        // Recounts the unfinished tasks. If the number has not changed since the last poll,
        // nothing finished and no rebuild is needed. For example, 3 pending with one just done
        // gives 2, which triggers the update.
        int pending = this._doorVisuals.Values.Count(t => !t.IsCompleted);
        if (pending == this._doorVisualsPending) return;
        this._doorVisualsPending = pending;
        this._doorVisualsVersion++;
        this._sceneDirty = true;
        this.ElementVersion++;
    }

    private ImmutableArray<EntityPart> ElementParts(AuthoredElement element)
    {
        // Only doors and world entities resolve entity parts; every other kind, or an unresolved
        // lookup, returns a default array that callers test with IsDefaultOrEmpty.
        if (element.Properties.Kind is ElementKind.Door or ElementKind.WorldEntity)
        {
            EntityVisual? visual = this.DoorVisual(element.Properties.Resource, element.Properties.Appearance);
            if (visual is not null) return visual.Parts;
        }
        return default;
    }

    private IEnumerable<ScenePlacement> DoorElementMeshes()
    {
        foreach (AuthoredElement element in this.Elements.Values)
        {
            ImmutableArray<EntityPart> parts = this.ElementParts(element);
            if (parts.IsDefaultOrEmpty) continue;
            // Each entity part becomes its own placement with id "element#index", its local
            // transform composed onto the element's transform.
            for (int i = 0; i < parts.Length; i++)
                yield return new ScenePlacement($"{element.Id}#{i}", element.Name, parts[i].Mesh,
                    element.Transform.Apply(parts[i].Local));
        }
    }

    private void BuildDoorOverlay()
    {
        // Door gizmos are limited to selections of 1 to 32 placements.
        if (this._selection.Count is > 32 or 0) return;
        foreach (ScenePlacement placement in CachedSelection())
        {
            ElementProperties? properties = placement.ElementProperties;
            if (properties is not { Kind: ElementKind.Door, Door: { } door } || placement.Deleted) continue;
            // Parts come from the archive placement's entity when it has one, otherwise from the
            // owning authored element's resolved visual.
            ImmutableArray<EntityPart> parts = placement.Original?.EntityParts
                ?? (placement.Element is { } owner ? this.ElementParts(owner) : default);
            if (parts.IsDefaultOrEmpty) continue;
            PlacementTransform transform = this._previews is not null && this._previews.TryGetValue(placement.Id, out PlacementTransform preview) ? preview : placement.Transform;
            Vector4 color = DoorIconColor(door) with { W = 1 };
            // The local helpers draw in the door's game space, where X is width, Z is height and Y
            // is the swing depth. Each point is scaled, rotated and offset, then converted to view
            // space.
            Vector3 World(Vector3 local) => Coordinates.GameToView(
                transform.Position + Vector3.Transform(local * transform.Scale, transform.Rotation));
            void Line(Vector3 a, Vector3 b) => this._renderer.OverlayLines.Add(new DebugLine(World(a), World(b), color));
            void Arrow(Vector3 from, Vector3 to)
            {
                Line(from, to);
                Vector3 direction = Vector3.Normalize(to - from);
                // The arrowhead's side vector is perpendicular to the arrow and world Y; for an
                // arrow almost parallel to Y, the cross product is near zero, so UnitX is used
                // instead.
                Vector3 normal = Vector3.Cross(direction, Vector3.UnitY).LengthSquared() > 0.01f
                    ? Vector3.Normalize(Vector3.Cross(direction, Vector3.UnitY)) : Vector3.UnitX;
                Line(to, to - direction * 0.25f + normal * 0.15f);
                Line(to, to - direction * 0.25f - normal * 0.15f);
            }
            void Arc(Vector3 hinge, float radius, float from, float to)
            {
                // Each arc is drawn as 16 straight segments in the door's XY plane.
                for (int i = 0; i < 16; i++)
                {
                    float a = from + (to - from) * i / 16, b = from + (to - from) * (i + 1) / 16;
                    Line(hinge + new Vector3(MathF.Cos(a), MathF.Sin(a), 0) * radius,
                         hinge + new Vector3(MathF.Cos(b), MathF.Sin(b), 0) * radius);
                }
            }
            // The bounds start at ±infinity and only grow from parts whose mesh asset is already
            // loaded. If none is loaded, low stays infinite and the door is skipped at the finite
            // check below.
            Vector3 low = new(float.PositiveInfinity), high = new(float.NegativeInfinity);
            foreach (EntityPart part in parts)
                if (this._assets.TryGetValue(part.Mesh.Hash, out MeshAsset? asset))
                {
                    Bounds3 b = part.Local.TransformBounds(asset.Bounds);
                    Vector3 a = Coordinates.ViewToGame(b.Min), c = Coordinates.ViewToGame(b.Max);
                    low = Vector3.Min(low, Vector3.Min(a, c));
                    high = Vector3.Max(high, Vector3.Max(a, c));
                }
            if (!float.IsFinite(low.X)) continue;
            float width = high.X - low.X, top = low.Z + 0.05f, centreZ = (low.Z + high.Z) / 2;
            // A decorative door gets an X across its face instead of an opening gizmo.
            if (door.Decorative) { Line(new Vector3(low.X, 0, top), new Vector3(high.X, 0, high.Z)); Line(new Vector3(high.X, 0, top), new Vector3(low.X, 0, high.Z)); continue; }
            // Horizontal sliding points left past the door by 40% of its width, and vertical
            // sliding points up by 40% of its height. Hinged doors swing a quarter circle toward
            // +Y or −Y, a gate draws two half-width leaves, and any other opening shows a half
            // circle covering both sides.
            switch (door.Opening)
            {
                case "SLIDING_HORIZONTALLY": Arrow(new Vector3((low.X + high.X) / 2, 0, centreZ), new Vector3(low.X - width * 0.4f, 0, centreZ)); break;
                case "SLIDING_VERTICALLY": Arrow(new Vector3((low.X + high.X) / 2, 0, centreZ), new Vector3((low.X + high.X) / 2, 0, high.Z + (high.Z - low.Z) * 0.4f)); break;
                case "HINGED_SIDE_ONE": Arc(new Vector3(low.X, 0, top), width, 0, MathF.PI / 2); Line(new Vector3(low.X, 0, top), new Vector3(low.X, width, top)); break;
                case "HINGED_SIDE_TWO": Arc(new Vector3(low.X, 0, top), width, 0, -MathF.PI / 2); Line(new Vector3(low.X, 0, top), new Vector3(low.X, -width, top)); break;
                case "GATE": Arc(new Vector3(low.X, 0, top), width / 2, 0, MathF.PI / 2); Arc(new Vector3(high.X, 0, top), width / 2, MathF.PI, MathF.PI / 2); break;
                default: Arc(new Vector3(low.X, 0, top), width, -MathF.PI / 2, MathF.PI / 2); break;
            }
        }
    }

    // a surfaced copy is a distinct GPU instance, never the archive's own id
    internal static ulong SurfacedKey(ulong hash, string appearance)
    {
        // Mixes each appearance character in with an xor-then-multiply step and forces bit 61 on.
        // With an empty appearance, the result is just the hash with bit 61 set.
        ulong value = hash ^ (1UL << 61);
        foreach (char c in appearance) { value ^= c; value *= 0x100000001b3UL; }
        return value | (1UL << 61);
    }
    /// <summary>
    /// A part keeps its plain mesh hash until its surfaced asset has been registered, so rendering
    /// switches keys only once the textured mesh exists.
    /// </summary>
    private ulong DoorPartKey(MeshReference mesh) =>
        this._doorSurfacesReady.Contains((mesh.Hash, mesh.Appearance))
            ? SurfacedKey(mesh.Hash, mesh.Appearance) : mesh.Hash;

    public int TexturedDoorMeshes => this._doorSurfacesReady.Count;
    public int PendingDoorSurfaces => this._doorSurfaces.Values.Count(t => !t.IsCompleted);
    public int QueuedDoorSectors => this._doorRebuildQueue.Count;
    public int TexturedDoorInstances
    {
        get
        {
            // Rebuilds the surfaced key set on every read, then counts sector instances whose mesh
            // key is one of them.
            HashSet<ulong> surfaced = [.. this._doorSurfacesReady.Select(k => SurfacedKey(k.Item1, k.Item2))];
            int count = 0;
            foreach (SectorRender render in this._sectorRender.Values)
                foreach (var (mesh, instances) in render.ByMesh)
                    if (surfaced.Contains(mesh)) count += instances.Length;
            return count;
        }
    }

    private void RequestDoorSurfaces(double now)
    {
        // The scan runs at most once per unit of `now` and needs an archive index.
        if (now < this._nextDoorSurfaceScan || this.Index is not { } index) return;
        this._nextDoorSurfaceScan = now + 1;
        Vector3 eye = this.Camera.Eye;
        HashSet<(ulong Hash, string Look)> wanted = [];
        // Door markers within 60 units of the camera contribute their parts; the distance test
        // compares squared values to avoid a square root.
        foreach (SectorRender render in this._sectorRender.Values)
            foreach (MarkerEntry entry in render.Markers)
                if (entry.Marker.Kind == "Door" && Vector3.DistanceSquared(entry.Position, eye) < 60 * 60
                    && this.Document.TryGetObject(entry.Id)?.Original?.EntityParts is { IsDefaultOrEmpty: false } parts)
                    foreach (EntityPart part in parts) wanted.Add((part.Mesh.Hash, part.Mesh.Appearance));
        // Authored door and entity elements and elevator parts are always wanted, whatever their
        // distance.
        foreach (AuthoredElement element in this.Elements.Values)
        {
            ImmutableArray<EntityPart> elementParts = this.ElementParts(element);
            foreach (EntityPart part in elementParts.IsDefaultOrEmpty ? ImmutableArray<EntityPart>.Empty : elementParts)
                wanted.Add((part.Mesh.Hash, part.Mesh.Appearance));
        }
        foreach (EntityPart part in this.ElevatorSurfaceParts())
            wanted.Add((part.Mesh.Hash, part.Mesh.Appearance));
        foreach ((ulong hash, string look) in wanted)
        {
            // A key already in the table is never requested again, whether it succeeded, failed or
            // is still running.
            if (this._doorSurfaces.ContainsKey((hash, look))) continue;
            // backstop against a runaway scene
            if (this._doorSurfaces.Count > 600) continue;
            this._doorSurfaces[(hash, look)] = Task.Run<MeshAsset?>(async () =>
            {
                // A failed or cancelled read completes with null instead of faulting, and the
                // finally sets _bendArrived whatever the outcome.
                try { return await index.ReadSurfacedMeshAsync(hash, 512, this._shutdown.Token, look); }
                catch (Exception) { return null; }
                finally { this._bendArrived = true; }
            });
        }
    }

    private bool AddDoorSurfaceAssets()
    {
        bool added = false;
        foreach (var ((hash, look), task) in this._doorSurfaces)
        {
            // Only reads that finished with per-part textures are registered; null results stay in
            // the table and are skipped on every pass.
            if (!task.IsCompletedSuccessfully || task.Result is not { PartTextures: not null } asset) continue;
            ulong key = SurfacedKey(hash, look);
            if (this._assets.ContainsKey(key)) continue;
            // The asset is stored under the surfaced key, and its source hash is tagged with the
            // appearance so it differs from the plain mesh's.
            this._assets[key] = asset with { SourceHash = asset.SourceHash + "+surfaced:" + look };
            // The version bump and the fresh-set entry happen only the first time a pair becomes
            // ready; the return value still reports any asset newly added on this pass.
            if (this._doorSurfacesReady.Add((hash, look))) { this._doorSurfacesVersion++; this._doorSurfacesFresh.Add((hash, look)); }
            added = true;
        }
        return added;
    }

    public void UpdatePreviewLights()
    {
        // Preview lights are gathered only while night preview is on.
        if (!this._renderer.NightPreview) return;
        this._lightScratch.Clear();
        Vector3 eye = this.Camera.Eye;
        foreach (AuthoredElement light in this.Elements.Values)
            if (light.Properties.Kind == ElementKind.Light)
            {
                PlacementTransform transform = this._previews is not null && this._previews.TryGetValue(light.Id, out PlacementTransform preview) ? preview : light.Transform;
                AddPreviewLight(transform.Position, transform.Rotation, light.Properties);
            }
        foreach (SectorRender render in this._sectorRender.Values)
            foreach (MarkerEntry entry in render.Markers)
                if (entry.Properties is { Kind: ElementKind.Light } properties)
                {
                    // Sector markers store view-space positions, so they are converted back to
                    // game space before joining the authored lights. A live preview overrides both
                    // position and rotation.
                    Vector3 position = Coordinates.ViewToGame(entry.Position);
                    Quaternion rotation = entry.Rotation;
                    if (this._previews is not null && this._previews.TryGetValue(entry.Id, out PlacementTransform preview)) { position = preview.Position; rotation = preview.Rotation; }
                    AddPreviewLight(position, rotation, properties);
                }
        foreach (PlayingEffect effect in this._effects.Values)
            if (effect.Playback is { Lights: { Count: > 0 } lights } playback)
                foreach (FxLightState light in lights)
                {
                    Vector3 position = Coordinates.GameToView(effect.Position + Vector3.Transform(light.Offset, effect.Rotation));
                    float distance = Vector3.Distance(position, eye);
                    // Effect lights whose sphere edge lies more than 150 units from the camera are
                    // dropped.
                    if (distance - light.Radius > 150) continue;
                    // Effect lights are point lights: a cosine range of -1 to 1 covers all
                    // directions. Their colour is scaled by intensity / 45, so an intensity of 45
                    // leaves the colour unchanged.
                    this._lightScratch.Add((distance, new D3DRenderer.PreviewLight
                    {
                        Position = position, Radius = light.Radius,
                        Color = light.Color * (light.Intensity / 45),
                        Direction = Vector3.UnitY, CosOuter = -1, CosInner = 1,
                    }));
                }
        // Entries are sorted nearest first, and only the 256 closest are sent to the renderer.
        this._lightScratch.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        this._renderer.SetPreviewLights(this._lightScratch.Take(256).Select(l => l.Item2).ToArray());
    }

    public string? SelectedElevatorId { get; private set; }
    public long ElevatorVersion { get; private set; }
    public bool ElevatorMode { get; set; }
    public ElevatorStamp? ArmedElevator { get; private set; }
    public IReadOnlyDictionary<string, ElevatorDefinition> Elevators => this.Document.Elevators;
    public ElevatorDefinition? SelectedElevator => this.SelectedElevatorId is { } id ? this.ElevatorById(id) : null;
    // the editor's working copy wins over the committed one while it lasts
    private ElevatorDefinition? ElevatorById(string id) =>
        this._elevatorPreview?.Id == id ? this._elevatorPreview : this.Elevators.GetValueOrDefault(id);
    /// <summary>
    /// After the prefix, the id is split on ':' and its first two segments form the elevator id, so
    /// "a:b:3" gives "a:b". Fewer than two segments gives null.
    /// </summary>
    public static string? ElevatorIdOf(string? placementId)
    {
        if (placementId is null || !placementId.StartsWith(ElevatorPrefix, StringComparison.Ordinal)) return null;
        string[] parts = placementId[ElevatorPrefix.Length..].Split(':');
        return parts.Length < 2 ? null : $"{parts[0]}:{parts[1]}";
    }
    /// <summary>
    /// The floor is the integer after the last ':': "a:b:3" gives 3. A non-numeric tail or a
    /// non-elevator id gives -1.
    /// </summary>
    public static int ElevatorFloorOf(string? placementId) =>
        ElevatorIdOf(placementId) is null
        || !int.TryParse(placementId![(placementId.LastIndexOf(':') + 1)..], out int floor) ? -1 : floor;
    /// <summary>
    /// Shows the user's chosen floor only for the selected elevator and only when it is in range;
    /// otherwise it shows the start floor clamped into the floor list.
    /// </summary>
    private int ShownFloor(ElevatorDefinition e) =>
        e.Id == this.SelectedElevatorId && this.SelectedElevatorFloor is >= 0 and var f && f < e.Floors.Length
            ? f : Math.Clamp(e.StartFloor, 0, e.Floors.Length - 1);
    /// <summary>
    /// Floor 0 always reads "0.0 m"; other floors show their height with a plus sign and one
    /// decimal, such as "+4.5 m".
    /// </summary>
    public static string FloorHeightText(ElevatorDefinition e, int floor) =>
        floor == 0 ? "0.0 m" : $"+{e.Floors[floor].Height:0.0} m";
}
