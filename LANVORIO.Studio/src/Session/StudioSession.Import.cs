using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Numerics; using System.Threading.Tasks;
using LANVORIO.Core; using LANVORIO.Core.Import; using LANVORIO.Formats; using LANVORIO.Formats.Import; using LANVORIO.Studio;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    public bool Importing { get; private set; }
    public ImportReport? LastImport { get; private set; }
    /// <summary>Read a .bnd world folder off the game disk off-thread and import it. Null when no game is open.</summary>
    public async Task<ImportReport?> ImportWorldAsync(string path, bool select = true)
    {
        // The index is captured once, so the whole import reads from the same game even if Index
        // changes mid-await.
        var index = Index;
        if (index == null) { Error = Loc.T("Open the game first."); return null; }
        // This guards against a second import while one is running; the flag is set before the
        // first await, so a second call can't slip past it.
        if (Importing) { Error = Loc.T("An import is already running."); return null; }
        Importing = true; Error = "";
        // Trimming the separator first gives the folder name for "…\world\" too; otherwise
        // GetFileName would return an empty string.
        Status = Loc.F("Reading {0}…", Path.GetFileName(Path.TrimEndingDirectorySeparator(path)));
        try
        {
            // Disk reading runs off-thread; applying resumes after the await.
            var loaded = await Task.Run(() => WorldImportFiles.Read(index, path));
            return await ImportWorldAsync(loaded, select);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException or System.Text.Json.JsonException
            or InvalidOperationException or FormatException or ArgumentException or KeyNotFoundException or InvalidCastException or OverflowException or IndexOutOfRangeException)
        {
            Error = Loc.F("Import failed: {0}", exception.Message);
            return null;
        }
        finally { Importing = false; }
    }

    /// <summary>Whether the project's interior zones keep their own operative overlay on top of the world. Their
    /// volumes are edited from the Interior layer, selectable there, and clickable anywhere for the bulb flash.</summary>
    public bool ShowInteriors { get; set; } = true;
    /// <summary>
    /// The unit box is lifted half a unit in z before the zone's matrix; PickInterior tests the
    /// ±0.5 box through the inverse of this same matrix, so both must change together.
    /// </summary>
    private static Matrix4x4 InteriorModel(PlacementTransform zone) => Matrix4x4.CreateTranslation(0f, 0f, 0.5f) * zone.GameMatrix;
    private bool InteriorsShown => Layer == EditLayer.Interior || ShowInteriors;

    /// <summary>The project's interior zones exactly as they sit in the scene — the very list element ids and
    /// [node] items, whatever swaps or moves them. Backs the Interior layer: pick, select, move, resize, turn, set
    /// how it sounds (what the game does with it when spotted, verbatim_interiors.txt).</summary>
    public IEnumerable<AuthoredElement> InteriorZones { get { _ = ElementList; return _interiorList; } }

    /// <summary>Drops a new zone at a world (game) point, with the project's defaults: ONE undo step, and it comes out
    /// SELECTED with the size tool active, so you grow it straight over the room.</summary>
    public string? AddInteriorZoneAt(Vector3 point, InteriorSettings? settings = null, Vector3? size = null)
    {
        // Without an explicit size the zone takes DefaultInteriorSize; its settings default to a
        // fresh InteriorSettings.
        var element = new AuthoredElement(AuthoredElement.NewId(), UniqueName(Loc.T("Interior zone")), new ElementProperties(ElementKind.InteriorZone) { Interior = settings ?? new() },
            PlacementTransform.Identity with { Position = point, Scale = size ?? DefaultInteriorSize });
        string? id = null;
        // id is set only inside the applied change; if Apply fails, it stays null and nothing is
        // selected.
        if (Apply(() => id = Document.AddElement(element))) { Select(id); ElementVersion++; Status = Loc.F("{0} added: size it to the room with the Scale tool (4), then choose how it sounds in the Inspector.", element.Name); }
        return id;
    }

    /// <summary>A zone around the selected objects: the box of their meshes, a little wider and taller. Null when
    /// nothing with a loaded mesh is selected.</summary>
    public string? AddInteriorZoneAroundSelection(InteriorSettings? settings = null)
    {
        // Starting from infinities lets the first corner set both bounds.
        var min = new Vector3(float.PositiveInfinity); var max = new Vector3(float.NegativeInfinity);
        foreach (var s in SelectedObjects())
        {
            if (s.Deleted || s.Mesh == null || !_assets.TryGetValue(MeshKeyFor(s.Id, s.Mesh), out var asset)) continue;
            var relative = s.Transform.ViewMatrix;       // mesh bounds span the spot, relative to its pivot
            // Bits 0, 1 and 2 of the corner pick min or max on X, Y and Z, so all eight corners go
            // through the rotation and the box stays enclosing.
            for (var corner = 0; corner < 8; corner++)
            {
                var point = Coordinates.ViewToGame(Vector3.Transform(new Vector3(
                    (corner & 1) == 0 ? asset.Bounds.Min.X : asset.Bounds.Max.X, (corner & 2) == 0 ? asset.Bounds.Min.Y : asset.Bounds.Max.Y,
                    (corner & 4) == 0 ? asset.Bounds.Min.Z : asset.Bounds.Max.Z), relative));
                min = Vector3.Min(min, point); max = Vector3.Max(max, point);
            }
        }
        // This is also true while min and max are still infinities, so an empty or mesh-less
        // selection lands here.
        if (!(max.X > min.X)) { Status = Loc.T("Select the walls or the floor of the room first: the zone takes their box."); return null; }
        // The group's own box, a little wider so the walls' outer faces sit IN it (the game rejects a spot
        // poking through a zone's top or corner) and taller so the floor and lintel line up under it: the
        // Scale tool polishes from there.
        var size = Vector3.Max(max - min + new Vector3(0.6f, 0.6f, 0.3f), new Vector3(0.2f));
        // Starting 0.15 below the lowest point, the extra 0.3 of height leaves 0.15 above the top
        // too.
        return AddInteriorZoneAt(new Vector3((min.X + max.X) / 2f, (min.Y + max.Y) / 2f, min.Z - 0.15f), settings, size);
    }

    /// <summary>Plain English for a pick: the zone's size and what the game will do with it when you walk into it.</summary>
    public static string DescribeInterior(InteriorSettings s, Vector3 size)
    {
        var flags = new List<string>();
        // Isolation is a fraction: 0.8 shows as "80 %".
        if (s.Sound) flags.Add(Loc.F("sound ({0}, city shut out at {1:0} %)", Formats.InteriorNodes.Heard(s).Reverb.Replace("revb_", ""), s.Isolation * 100f));
        if (s.Air) flags.Add(Loc.F("own air (fog {0:0.###})", s.FogDensity));
        if (s.Interior) flags.Add(Loc.T("interior"));
        // Abs because a scale can be negative after a mirror.
        return Loc.F("{0:0.#} × {1:0.#} × {2:0.#} m · {3}",
            MathF.Abs(size.X), MathF.Abs(size.Y), MathF.Abs(size.Z), string.Join(" · ", flags));
    }

    /// <summary>The zone volumes drawn as outlined translucent boxes: selected is orange, hovered light blue, others
    /// green. In the Interior layer with a selection, the unselected ones fade so they don't hide the world.</summary>
    private void BuildInteriorOverlay()
    {
        var eye = Coordinates.ViewToGame(Camera.Eye);
        // Squared distances avoid a square root per zone.
        var maximumDistance2 = InteriorRange * InteriorRange;
        var shown = InteriorsShown;
        var dimOthers = FadeUnselected && Layer == EditLayer.Interior && _selectionSet.Count > 0;
        foreach (var candidate in InteriorZones)
        {
            var selected = _selectionSet.Contains(candidate.Id);
            // Selected zones always draw, hidden or not.
            if (!selected && (!shown || !IsShown(candidate.Id))) continue;
            // While dragging, the box walks with the pointer (StartedDrag gave the zones into the previews).
            var zone = selected && _previews != null && _previews.TryGetValue(candidate.Id, out var live) ? live : candidate.Transform;
            // The range only culls unselected zones.
            if (!selected && Vector3.DistanceSquared(zone.Position, eye) > maximumDistance2) continue;
            var hovered = Layer == EditLayer.Interior && _hoverShape == candidate.Id && !selected;
            var lineColour = selected ? SelectedCollision : hovered ? HoverOutline : Dimmed(InteriorColor, dimOthers ? 0.35f : 0.95f);
            // For example, selected gives 0.3 × 0.76 = 0.228.
            var alpha = selected ? 0.300f * 0.76f : hovered ? 0.240f * 0.80f : dimOthers ? FadedAlpha : 0.150f * 0.80f;
            AddShape(_renderer.OverlayLines, _renderer.OverlayFills, InteriorBox, InteriorModel(zone), lineColour, selected ? SelectedCollision : InteriorColor, alpha, eye);
        }
    }

    /// <summary>The zone under a pixel: a ray against every (visible) box; inside one wins the smallest, otherwise
    /// the point opens the nearest; null only in sky.</summary>
    public string? PickInterior(Vector2 pixel, Vector2 viewport)
    {
        if (_renderer.RenderedWorldCamera is not { } frame) return null;
        var ray = ScenePicking.ViewRay(pixel, viewport, frame.View, frame.Projection);
        // The ray comes back from view-relative to game space, adding frame.Origin first.
        var origin = Coordinates.ViewToGame(ray.Origin + frame.Origin);
        var direction = Vector3.Normalize(Coordinates.ViewToGame(ray.Direction));
        var maximumDistance2 = InteriorRange * InteriorRange;
        string? inside = null, nearest = null;
        var bestDistance = float.PositiveInfinity; var bestVolume = float.PositiveInfinity;
        foreach (var candidate in InteriorZones)
        {
            if (!IsShown(candidate.Id)) continue;
            // The range is measured to the zone's position, not to the hit point.
            if (Vector3.DistanceSquared(candidate.Transform.Position, origin) > maximumDistance2) continue;
            // A zone with a zero scale can't be inverted and is never picked.
            if (!Matrix4x4.Invert(InteriorModel(candidate.Transform), out var inverse)) continue;
            var o = Vector3.Transform(origin, inverse); var d = Vector3.TransformNormal(direction, inverse);
            var entry = float.NegativeInfinity; var exit = float.PositiveInfinity; var parallel = false;
            for (var axis = 0; axis < 3 && !parallel; axis++)
            {
                var center = axis == 0 ? o.X : axis == 1 ? o.Y : o.Z; var ray1 = axis == 0 ? d.X : axis == 1 ? d.Y : d.Z;
                // A ray parallel to a slab misses if it starts outside that slab; otherwise that
                // axis doesn't limit it.
                if (MathF.Abs(ray1) < 1e-9f) { parallel = MathF.Abs(center) > .5f; continue; }
                // The direction is normalised in game space, so t is a distance in game units,
                // even in local space.
                var t1 = (-.5f - center) / ray1; var t2 = (.5f - center) / ray1;
                entry = MathF.Max(entry, MathF.Min(t1, t2)); exit = MathF.Min(exit, MathF.Max(t1, t2));
            }
            // This rejects a miss, or a box that lies wholly behind the origin.
            if (parallel || exit < MathF.Max(entry, 0f)) continue;   // behind the camera: ignored
            // A positive entry means the origin is outside and the box is ahead; the nearest such
            // box wins.
            if (entry > 0f) { if (entry < bestDistance) { bestDistance = entry; nearest = candidate.Id; } }
            else { var abs = Vector3.Abs(candidate.Transform.Scale); var volume = abs.X * abs.Y * abs.Z; if (volume < bestVolume) { bestVolume = volume; inside = candidate.Id; } }
        }
        // Being inside any zone beats a nearer box that is only ahead.
        return inside ?? nearest;
    }
}
