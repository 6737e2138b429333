/*
 * Builds the anonymous objects that the automation interface serialises to report on a studio
 * session: placements, element properties, collision shapes, asset facts, project summaries,
 * elevators and roads. Info calls ElementJson and ShapeJson for its detail fields, and Summary
 * calls Roads for its road list. Vectors and angles are passed through A, R and Euler before
 * output. The helpers at the end (V3, OptV3, Float, OptFloat, Int) read request fields for the
 * editing helpers such as EditElevatorSettings and RoadGroundOption. Depending on the helper, a
 * missing or wrongly typed field yields a default, yields null, or throws.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Render;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using LANVORIO.Studio.Session;
using WinRT.Interop;

namespace LANVORIO.Studio;

sealed partial class Automation : IDisposable
{
    /// <summary>Everything a placement is: identity, kind, origin, mesh and its appearance, transform and links.</summary>
    object Info(StudioSession s, ScenePlacement o, bool detail)
    {
        // GameBounds can be null; in that case both bounds and streaming.range in the result are
        // null.
        var b = s.GameBounds(o);
        var p = o.ElementProperties;
        // The mesh path falls back in order: the placement's own mesh, then the element's
        // resource, then the original game entity's template. An empty resource string is skipped
        // just like a missing one.
        var mesh = o.Mesh?.Path ?? (p?.Resource is { Length: > 0 } r ? r : o.Original?.Entity?.Template);
        // Appearance falls back in the same order as the mesh path, and empty strings are skipped
        // the same way.
        var appearance = o.Mesh?.Appearance ?? (p?.Appearance is { Length: > 0 } a2 ? a2 : o.Original?.Entity?.Appearance);
        // Fields that carry detail are null unless detail is set, with one exception: diagnostic
        // is reported for any placement that cannot be edited, even without detail.
        // nearHideDistance appears only when it is positive. Collision shapes take their disabled
        // flags from the project's modified record for this id.
        return new
        {
            id               = o.Id,
            name             = o.Name,
            kind             = StudioSession.KindOf(o),
            origin           = o.Original is null ? "project" : "game",
            nodeType         = o.Original?.Source.NodeType,            // worldEntityNode, reflectionProbeNode, ...
            mesh,
            appearance,
            position         = A(o.Transform.Position),
            rotation         = Euler(o.Transform.Rotation),
            scale            = A(o.Transform.Scale),
            bounds           = b is { } bb ? new { min = A(bb.Min), max = A(bb.Max), size = A(bb.Size) } : null,
            canEdit          = o.CanEdit,
            // Deliberately absent where it is false, so callers can test for presence.
            deleted          = o.Deleted ? (bool?)true : null,
            diagnostic       = o.CanEdit && !detail ? null : o.Diagnostic,
            nearHideDistance = detail && o.Original?.NearHideDistance is > 0 ? o.Original.NearHideDistance : (float?)null,
            element          = detail && p is not null ? ElementJson(p) : null,
            collision        = detail && o.IsCollision ? o.CollisionShapes.Select((x, i) => ShapeJson(x, i,
                                   s.Document.Project.Changes.Modified.GetValueOrDefault(o.Id)?.DisabledShapes)).ToArray() : null,
            collisionAttachedTo = o.AuthoredCollision?.AttachedTo,
            occluder         = detail ? o.Occluder : null,
            // For a placement the level author added: its streaming distance and the range
            // its bounds need. Null for game and project placements.
            streaming        = detail && o.Added is { } ad
                                   ? new { distance = ad.StreamingDistance, range = b is { } sb
                                         ? (float?)WorldResourceWriter.StreamingRange(sb, o.Transform.Position) : null }
                                   : null,
            // The collision, occluders and attachments that refer to it.
            links            = detail ? new { collision = s.Document.CollisionOf(o.Id), occluders = s.Document.OccludersOf(o.Id),
                attached = s.Document.AttachedCollisions(o.Id), linked = s.Document.LinkedTo(o.Id) } : null,
            // The game placements an authored piece stands in for.
            replaces         = (o.Element?.Replaces ?? o.Added?.Replaces ?? o.AuthoredCollision?.Replaces) is { IsDefaultOrEmpty: false } rp ? (ImmutableArray<string>?)rp : null,
        };
    }

    /// <summary>
    /// Each kind-gated field is filled only for the kinds it applies to and is null otherwise. For
    /// example, a spot light gets lightType "spot", color, temperature, intensity, radius, both
    /// angles and shadows, while a decal gets only color and alpha among those fields. The audio,
    /// door and interior blocks appear whenever they are present, whatever the kind. When an
    /// interior has sound on, heard reports the tone and reverb from InteriorNodes.Heard.
    /// </summary>
    static object ElementJson(ElementProperties p) => new
    {
        kind = p.Kind.ToString().ToLowerInvariant(), lightType = p.Kind == ElementKind.Light ? p.LightType.ToString().ToLowerInvariant() : null,
        color = p.Kind is ElementKind.Light or ElementKind.Decal ? new[] { R(p.Color.X), R(p.Color.Y), R(p.Color.Z) } : null,
        temperature = p.Kind == ElementKind.Light ? p.Temperature : (float?)null,
        intensity = p.Kind == ElementKind.Light ? p.Intensity : (float?)null,
        radius = p.Kind is ElementKind.Light or ElementKind.Audio or ElementKind.Interior ? p.Radius : (float?)null,
        audio = p.Audio is { } au ? new { sound = au.Sound, volume = au.Volume, minDistance = au.MinDistance,
            playback = au.Playback.ToString().ToLowerInvariant(), interval = new[] { au.IntervalMin, au.IntervalMax }, synced = au.Synced } : null,
        innerAngle = p.Kind == ElementKind.Light && p.LightType == LightKind.Spot ? p.InnerAngle : (float?)null,
        outerAngle = p.Kind == ElementKind.Light && p.LightType == LightKind.Spot ? p.OuterAngle : (float?)null,
        // Only a light casts shadows.
        shadows = p.Kind == ElementKind.Light ? p.Shadows : (bool?)null,
        resource = p.Resource is { Length: > 0 } res ? res : null,
        appearance = p.Appearance is { Length: > 0 } app ? app : null,
        alpha = p.Kind == ElementKind.Decal ? p.Alpha : (float?)null,
        occluderType = p.Kind == ElementKind.Occluder ? p.OccluderType : null,
        autohideScale = p.Kind == ElementKind.Occluder ? p.AutohideScale : (int?)null,
        door = p.Door is { } d ? new { doorType = d.DoorType, initialState = d.InitialState, opening = d.Opening,
            closeDelay = d.CloseDelay, closesAutomatically = d.ClosesAutomatically, openingSpeed = d.OpeningSpeed,
            playerCanToggleLock = d.PlayerCanToggleLock } : null,
        interior = p.Interior is { } ii ? new { sound = ii.Sound, preset = ii.Preset, roomTone = ii.RoomTone,
            reverb = ii.Reverb, isolation = ii.Isolation, priority = ii.Priority, air = ii.Air,
            fogDensity = ii.FogDensity, interior = ii.Interior,
            heard = ii.Sound ? new { tone = InteriorNodes.Heard(ii).Tone, reverb = InteriorNodes.Heard(ii).Reverb } : null } : null,
    };

    /// <summary>
    /// Size holds half-extents, so a box with Size (1, 2, 0.5) reports size (2, 4, 1). A sphere or
    /// cylinder takes its radius from Size.X, and a cylinder's length is twice Size.Y. disabled is
    /// true only when this index is in the list; otherwise it is null, so it is absent in the same
    /// way as deleted in Info.
    /// </summary>
    static object ShapeJson(CollisionShape x, int index, ImmutableArray<int>? disabled) => new
    {
        index,    // What DisabledShapes refers to.
        kind = x.Kind.ToString().ToLowerInvariant(),
        size = x.Kind == CollisionShapeKind.Box ? A(x.Size * 2) : null,
        radius = x.Kind is CollisionShapeKind.Sphere or CollisionShapeKind.Cylinder ? R(x.Size.X) : (float?)null,
        length = x.Kind == CollisionShapeKind.Cylinder ? R(x.Size.Y * 2) : (float?)null,
        position = A(x.Position),
        rotation = Euler(x.Rotation),
        preset = x.Preset,
        material = x.Material,
        disabled = disabled is { IsDefaultOrEmpty: false } ds && ds.Contains(index) ? (bool?)true : null,
    };

    /// <summary>
    /// Size and center are derived from the bounds, so min (0, 0, 0) and max (2, 4, 6) give size
    /// (2, 4, 6) and center (1, 2, 3). At most 40 appearances are listed, and an empty entity class
    /// is reported as null.
    /// </summary>
    static object Facts(StudioSession.AssetFacts f) => new
    {
        path = f.Path, kind = f.Kind, min = A(f.Min), max = A(f.Max), size = A(f.Max - f.Min),
        center = A((f.Min + f.Max) / 2),
        appearances = f.Appearances.Take(40).ToArray(),
        defaultAppearance = f.DefaultAppearance, parts = f.Parts, triangles = f.Triangles,
        entityClass = f.EntityClass.Length > 0 ? f.EntityClass : null,
        // Present only for a door.
        door = f.Door is { } d ? new { doorType = d.DoorType, initialState = d.InitialState, opening = d.Opening } : null,
    };

    /// <summary>
    /// What the project holds: counts first, then up to <paramref name="limit"/> of each kind of authored piece.
    /// </summary>
    object Summary(StudioSession s, int limit)
    {
        // The counts cover whole collections, while the lists below are cut to limit. The hidden
        // and locked counts come from the outliner's flagged entries with locked false and true
        // respectively.
        var ch = s.Document.Project.Changes;
        // Take(limit) applies to each list separately, so with limit 5 the result can hold up to
        // 20 entries across added, elements, collision and roads.
        return new
        {
            project = s.Document.Project.Id, name = s.Document.Project.Name, path = s.ProjectPath,
            dirty = s.Document.IsDirty,
            counts = new { added = ch.Added.Count, elements = ch.Elements.Count,
                           collision = ch.Collisions.Count, roads = ch.Roads.Count,
                           hidden = ch.Outliner.Flagged(locked: false).Count,
                           locked = ch.Outliner.Flagged(locked: true).Count },
            added = ch.Added.Values.Take(limit).Select(o => new { id = o.Id, name = o.Name,
                mesh = o.Mesh.Path, position = A(o.Transform.Position) }).ToArray(),
            elements    = ch.Elements.Values.Take(limit).Select(e => new { id = e.Id, name = e.Name,
                mesh = e.Properties.Resource, position = A(e.Transform.Position) }).ToArray(),
            collision   = ch.Collisions.Values.Take(limit).Select(c => new { id = c.Id, name = c.Name,
                shapes = c.Shapes.Length, position = A(c.Transform.Position), attachedTo = c.AttachedTo }).ToArray(),
            roads       = Roads(s).Take(limit).ToArray(),
        };
    }

    /// <summary>Applies the elevator fields present in <paramref name="c"/>.</summary>
    static void EditElevatorSettings(StudioSession s, JsonElement c)
    {
        // The first five settings are applied only when the request also carries an id. Their
        // setters run in the order written, so a request with both position and name sets the
        // position first.
        if (Str(c, "type") is { } t && c.TryGetProperty("id", out _)) s.SetElevatorType(t);
        if (Str(c, "appearance") is { } appearance && c.TryGetProperty("id", out _)) s.SetElevatorAppearance(appearance);
        if (c.TryGetProperty("yaw", out var y) && c.TryGetProperty("id", out _)) s.SetElevatorYaw(y.GetSingle());
        if (c.TryGetProperty("position", out var at) && c.TryGetProperty("id", out _)) s.SetElevatorPosition(V3(at));
        if (Str(c, "name") is { } n && c.TryGetProperty("id", out _)) s.RenameElevator(n);
        // Speed, start floor, panel side and shaft are applied whether or not an id is present.
        if (c.TryGetProperty("speed", out var sp)) s.SetElevatorSpeed(sp.GetSingle());
        if (c.TryGetProperty("start_floor", out var f)) s.SetElevatorStartFloor(f.GetInt32());
        if (c.TryGetProperty("panel_on_left", out var pn)) s.SetElevatorPanelSide(pn.GetBoolean());
        if (c.TryGetProperty("shaft", out var sh)) s.SetElevatorShaft(sh.GetBoolean());
    }

    /// <summary>Floors from c, each a height or an object; null when absent.</summary>
    static IReadOnlyList<ElevatorFloor>? ElevatorFloors(JsonElement c) =>
        c.TryGetProperty("floors", out var f)
            ? f.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.Number
                ? new ElevatorFloor(e.GetSingle(), "Floor 1")
                : new ElevatorFloor(e.GetProperty("height").GetSingle(), Str(e, "name") ?? "Floor 1")
                  { Door = !e.TryGetProperty("door", out var d) || d.GetBoolean() }).ToList()
            : null;

    /// <summary>Every elevator, or only the one with the given id; positions and floor heights in metres.</summary>
    static object[] Elevators(StudioSession s, string? only = null) =>
        s.Elevators.Values.Where(e => only is null || e.Id == only).Select(e => (object)new
    {
        // stick is the offset from the elevator's position to the point that ElevatorLayout.World
        // gives for the local point (0, -1, 0). Each floor's z is the elevator's Z plus the floor
        // height, so at Z 10 a floor at height 3.5 reports z 13.5. A floor's door is reported only
        // when the elevator type has a landing door.
        id = e.Id, name = e.Name, type = e.Type, appearance = e.CabinAppearance,
        position = A(e.Position), yaw = R(e.Yaw), stick = A(LANVORIO.Core.ElevatorLayout.World(e, new System.Numerics.Vector3(0, -1, 0)) - e.Position),
        speed = e.Speed, startFloor = e.StartFloor, panelOnLeft = e.PanelOnLeft, shaft = e.Shaft,
        floors = e.Floors.Select((f, i) => new { floor = i, height = R(f.Height), z = R(e.Position.Z + f.Height), name = f.Name,
            door = f.Door && e.TypeInfo.HasLandingDoor }).ToArray(),
        bounds = new { min = A(LANVORIO.Core.ElevatorLayout.Bounds(e).Min), max = A(LANVORIO.Core.ElevatorLayout.Bounds(e).Max) },
    }).ToArray();

    /// <summary>Whether the ground option in c is off, the default geometry, or overridden.</summary>
    static RoadGround? RoadGroundOption(JsonElement c)
    {
        // A missing terrain field, or true, gives the default ground: slope 33, margin 1.5, with
        // plants cleared.
        if (!c.TryGetProperty("terrain", out var t) || t.ValueKind == JsonValueKind.True) return new RoadGround(33, 1.5f, true);
        // false or null turns the ground off, and the caller receives null.
        if (t.ValueKind is JsonValueKind.False or JsonValueKind.Null) return null;
        // Any other non-object value, such as a number, string or array, is rejected. Fields
        // missing from an object fall back to the same defaults as above, and the result then
        // passes through Validated.
        if (t.ValueKind != JsonValueKind.Object) throw new ArgumentException("terrain: true, false or {slope, margin, clear_plants}");
        return new RoadGround(OptFloat(t, "slope") ?? 33, OptFloat(t, "margin") ?? 1.5f,
            !t.TryGetProperty("clear_plants", out var cp) || cp.GetBoolean()).Validated();
    }

    /// <summary>
    /// Each road reports its template path, banking, segment count, points, ground and overpass,
    /// plus how many junctions have at least one arm on it. A junction with two arms on the same
    /// road counts only once.
    /// </summary>
    static IEnumerable<RoadInfo> Roads(StudioSession s) => s.Roads.Values.Select(r => new RoadInfo(r.Id, r.Name, r.Template.Path,
        r.Banking, s.RoadSegmentCount(r.Id), r.Points.Select(A).ToArray(), r.Ground, r.Overpass,
        // Junctions with an arm on this road.
        s.Junctions.Junctions.Count(j => j.Arms.Any(a => a.RoadId == r.Id))));

    // ---- helpers ------------------------------------------------------------------

    static Vector3 V3(JsonElement e) => e is { ValueKind: JsonValueKind.Array } a && a.GetArrayLength() >= 2
        ? new(a[0].GetSingle(), a[1].GetSingle(), a.GetArrayLength() > 2 ? a[2].GetSingle() : 0)
        : throw new InvalidDataException("Expected [x, y, z] in metres.");

    /// <summary>
    /// Returns null when the key is missing or is not an array, but an array shorter than two still
    /// throws from V3. A two-element array gets z 0, so [1, 2] gives (1, 2, 0).
    /// </summary>
    static Vector3? OptV3(JsonElement c, string key) => c.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Array ? V3(e) : null;

    /// <summary>
    /// A NaN fallback means the field is required: a missing or non-number field then throws.
    /// Otherwise the fallback is returned, so Float(c, "speed", 2) yields 2 when speed is absent.
    /// As a result, NaN itself can never act as a default.
    /// </summary>
    static float Float(JsonElement c, string key, float fallback = float.NaN) =>
        c.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetSingle()
            : !float.IsNaN(fallback) ? fallback : throw new InvalidDataException("Missing number: " + key);

    /// <summary>
    /// Returns null for a missing field or a non-number one; a string holding digits is not parsed.
    /// </summary>
    static float? OptFloat(JsonElement c, string key) =>
        c.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetSingle() : null;

    /// <summary>
    /// Only a missing or non-number field falls back. A number with a fraction, or one outside the
    /// int range, makes GetInt32 throw instead.
    /// </summary>
    static int Int(JsonElement c, string key, int fallback) =>
        c.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : fallback;
}
