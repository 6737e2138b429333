/*
 * Answers JSON automation commands for the project's sounds and its traffic lanes, and supplies
 * the small readers that pull brush settings, points, flags, textures and optional values out of a
 * command's JsonElement. Sounds and TrafficOp each switch on the op string, read parameters
 * through those readers, act through the StudioSession or the window, and return an anonymous
 * object carrying an ok flag. An op that neither switch knows ends in ArgumentException. TrafficOp
 * first starts the traffic index and waits for it, so every traffic command sees either a built
 * index or an error.
 */
namespace LANVORIO.Studio;

using System.Collections.Immutable;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Formats.Traffic;
using LANVORIO.Studio.Session;

internal sealed partial class Automation : IDisposable
{
    // -------------------------------------------------------------------
    // Sounds (Cyberpunk): the project's audio files, listed, imported,
    // renamed, deleted and previewed; `state` reads what plays right now.
    // -------------------------------------------------------------------

    private async Task<object> Sounds(StudioSession s, string op, JsonElement c)
    {
        // The library is read once here, while the Sound helper reads s.CustomSounds on each call.
        // A missing id raises ArgumentException and an unknown id raises KeyNotFoundException; the
        // rename, delete and preview cases look the sound up before they act on it.
        var library = s.CustomSounds;
        // The sound the command names by "id".
        CustomSoundInfo Sound(StudioSession s) => s.CustomSounds.Get(Str(c, "id") ?? throw new ArgumentException("id is required (api.sounds.list names the sounds)."))
            ?? throw new KeyNotFoundException($"No sound {Str(c, "id")}.");
        switch (op)
        {
            case "api.sounds.list":
                // Each listed item is reshaped by SoundInfo, and the reply also carries the
                // library's directory.
                return new { ok = true, directory = library.Directory, sounds = library.List().Select(i => SoundInfo(s, i)).ToArray() };
            case "api.sounds.import":
            {
                string path = Str(c, "path") ?? throw new ArgumentException("path is required.");
                // Decoding a whole track takes time; keep the UI thread free.
                var info = await Task.Run(() => library.Import(path));
                // The window is told after every change to the library (import, rename, delete),
                // but not after preview, state or hear.
                _window.CustomSoundsChanged();
                return new
                {
                    ok = true, sound = SoundInfo(s, info),
                    place = "Place it with api.elements.add: kind customsound, sound = its id.",
                };
            }
            case "api.sounds.rename":
            {
                var info = library.Rename(Sound(s).Id, Str(c, "name") ?? throw new ArgumentException("name is required."));
                _window.CustomSoundsChanged();
                return new { ok = true, sound = SoundInfo(s, info) };
            }
            case "api.sounds.delete":
            {
                var info = Sound(s);
                // The info is taken before deletion, so its Id can still be returned once the
                // sound is gone.
                library.Delete(info.Id);
                _window.CustomSoundsChanged();
                return new { ok = true, id = info.Id };
            }
            case "api.sounds.preview":
                // {"stop": true} clears the preview by passing null. GetBoolean throws when "stop"
                // is present but is not a JSON boolean.
                if (c.TryGetProperty("stop", out var stop) && stop.GetBoolean())
                {
                    _window.PreviewSound(null);
                    return new { ok = true };
                }
                _window.PreviewSound(Sound(s));
                return new { ok = true };
            case "api.sounds.state":
            {
                var (title, track, ambience) = _window.AudioState();
                return new { ok = true, title, track, ambience };
            }
            case "api.sounds.hear":
                // Hearing turns on when "on" is absent. {} switches it on and {"on": false}
                // switches it off.
                _window.SetHearSounds(!c.TryGetProperty("on", out var on) || on.GetBoolean());
                return new { ok = true };
            case "api.sounds.open77":
            {
                // Everything the Sounds tab's open77 section offers: the published
                // files, the manifest block, and the client and server parts.
                var set = s.SoundsForOpen77();
                // The manifest is an empty string for an empty set, and server is null unless at
                // least one emitter is synced. The client part is built in every case.
                return new
                {
                    ok = true, files = set.Files.Select(f => f.PublishedPath).ToArray(),
                    emitters = set.Emitters.Count, synced = set.Synced,
                    manifest = set.IsEmpty ? "" : Open77Sounds.ManifestBlock(set),
                    client = Open77Sounds.Client(set, s.Document.Project.Name),
                    server = set.Synced > 0 ? Open77Sounds.Server(set, s.Document.Project.Name) : null,
                };
            }
        }
        throw new ArgumentException("Unknown command " + op);
    }

    // -------------------------------------------------------------------
    // Terrain tools (Cyberpunk): brush settings and stroke points read from
    // the JSON command.
    // -------------------------------------------------------------------

    private static Vector2[] Points2(JsonElement c, string name)
    {
        // A missing or non-array property gives an empty array, not null. Each element must be an
        // array of at least two numbers, and extra values are ignored, so [[10, 20, 5]] yields
        // (10, 20). A short pair throws instead of being skipped.
        if (!c.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Array)
            return Array.Empty<Vector2>();
        return p.EnumerateArray().Select(e =>
        {
            if (e.ValueKind != JsonValueKind.Array || e.GetArrayLength() < 2)
                throw new ArgumentException(name + ": [x, y] pairs in game space");
            return new Vector2(e[0].GetSingle(), e[1].GetSingle());
        }).ToArray();
    }

    /// <summary>
    /// Merges a JSON brush spec into the window's brush. Every property the spec
    /// omits keeps its current value. <c>brush</c> accepts the editor's tool
    /// names as aliases: dig=Lower, cut=Hole, plants=ClearPlants.
    /// </summary>
    private static TerrainBrush BrushFrom(JsonElement c, TerrainBrush current)
    {
        // The merge starts from the current brush, and each `with` makes a changed copy, so the
        // caller's brush is left as it was.
        var b = current;
        // Choosing a kind resets Erase to false, but an explicit "erase" read later still
        // overrides it. Names that are not aliases go to Enum.Parse, which ignores case and throws
        // on an unknown name.
        if (Str(c, "brush") is { } brush)
        {
            b = b with
            {
                Kind = brush.ToLowerInvariant() switch
                {
                    "dig" => TerrainBrushKind.Lower,
                    "mountains" => TerrainBrushKind.Add,
                    "cut" => TerrainBrushKind.Hole,
                    "terraces" => TerrainBrushKind.Terrace,
                    "erosion" => TerrainBrushKind.Erode,
                    "clear_plants" or "plants" => TerrainBrushKind.ClearPlants,
                    _ => Enum.Parse<TerrainBrushKind>(brush, true),
                },
                Erase = false,
            };
        }
        if (OptFloat(c, "radius") is { } rad) b = b with { Radius = rad };
        if (OptFloat(c, "strength") is { } str) b = b with { Strength = str };
        if (OptFloat(c, "hardness") is { } hard) b = b with { Hardness = hard };
        // layer and seed go through GetInt32, which throws on a non-integer. A JSON null level
        // clears TargetHeight instead of keeping it.
        if (c.TryGetProperty("layer", out var layer)) b = b with { Layer = layer.GetInt32() };
        if (c.TryGetProperty("level", out var level))
            b = b with { TargetHeight = level.ValueKind == JsonValueKind.Null ? null : level.GetSingle() };
        if (OptFloat(c, "feature_size") is { } scale) b = b with { NoiseScale = scale };
        if (c.TryGetProperty("seed", out var seed)) b = b with { Seed = seed.GetInt32() };
        if (c.TryGetProperty("erase", out var erase)) b = b with { Erase = erase.GetBoolean() };
        if (OptFloat(c, "slope") is { } slope) b = b with { PaintSlope = slope };
        // Both feature_size and step write NoiseScale. step is applied later, so {"feature_size":
        // 8, "step": 2} leaves NoiseScale at 2.
        if (OptFloat(c, "step") is { } step) b = b with { NoiseScale = step };
        return b.Validated();
    }

    /// <summary>
    /// The keys match what BrushFrom reads, except that the kind goes out as "kind" instead of
    /// "brush" and "step" is never emitted.
    /// </summary>
    private static object BrushJson(TerrainBrush b) => new
    {
        kind = b.Kind.ToString(), radius = b.Radius, strength = b.Strength,
        hardness = b.Hardness, layer = b.Layer, level = b.TargetHeight,
        feature_size = b.NoiseScale, seed = b.Seed, erase = b.Erase, slope = b.PaintSlope,
    };

    // -------------------------------------------------------------------
    // Traffic lanes (Cyberpunk): the game's traffic lanes as named lanes you
    // can query, select, read, edit, link, delete, revert and draw, with an
    // overlay that can be shown over the game.
    // -------------------------------------------------------------------

    private async Task<object> TrafficOp(StudioSession s, string op, JsonElement c)
    {
        // The wait polls every 50 ms for at most 600 rounds, about 30 seconds. Running out of time
        // raises nothing by itself: a Traffic that is still null then throws, with the recorded
        // error or a hint to open the game.
        s.EnsureTraffic();
        // the index is built off-thread after the map lands; commands wait for it.
        for (int wait = 0; wait < 30_000 / 50 && s.TrafficLoading; wait++)
            await Task.Delay(50);
        var t = s.Traffic ?? throw new InvalidOperationException(
            "Traffic lanes unavailable: " + (s.TrafficError.Length > 0 ? s.TrafficError : "open the game first."));
        switch (op)
        {
            case "api.traffic.status":
                return new
                {
                    ok = true, count = t.Count, edits = s.TrafficEditCount, shown = s.TrafficShown,
                    range = s.TrafficRange, selected = s.SelectedLane, point = s.SelectedLanePoint,
                };
            case "api.traffic.query":
            {
                // Defaults are the camera eye converted to game coordinates, a 40 radius and a
                // limit of 100 lanes.
                var center = OptV3(c, "center") ?? Coordinates.ViewToGame(s.Camera.Eye);
                float radius = OptFloat(c, "radius") ?? 40f;
                int limit = Int(c, "limit", 100);
                string? kind = Str(c, "kind");
                // Keys that resolve to no lane are dropped. The kind filter is an exact string
                // match on LaneKind. Lanes are ordered by their distance to the outline polyline
                // before the limit is applied, so the nearest ones survive.
                var lanes = s.LanesNear(center, radius)
                    .Select(key => (key, lane: s.Lane(key)))
                    .Where(x => x.lane is not null)
                    .Where(x => kind is null || StudioSession.LaneKind(x.lane!.Flags) == kind)
                    .OrderBy(x => DistanceTo(x.lane!.Outline, center))
                    .Take(limit).ToList();
                return new { ok = true, count = lanes.Count, lanes = lanes.Select(x => LaneJson(s, x.key, x.lane!, false)).ToArray() };
            }
            case "api.traffic.lane":
            {
                string key = Lane(c); var lane = Required(s, key);
                return new { ok = true, lane = LaneJson(s, key, lane, true) };
            }
            case "api.traffic.select":
            {
                // The key may be null and the point defaults to -1. The reply reports the
                // session's selection afterwards, not the values that were requested.
                s.SelectLane(Str(c, "key"), Int(c, "point", -1));
                return new { ok = true, selected = s.SelectedLane };
            }
            case "api.traffic.edit":
            {
                string key = Lane(c); Required(s, key);
                // Speed is clamped to 1..255 before the byte cast, which truncates: 300 becomes
                // 255, 0 becomes 1 and 15.7 becomes 15. both_ways defaults to true here, but to
                // false in delete and create. Absent points, width or flags are passed as null.
                bool ok = s.EditLane(key, PointsFrom(c), OptFloat(c, "width"),
                    c.TryGetProperty("speed", out var sp) ? (byte?)Math.Clamp(sp.GetDouble(), 1, 255) : null,
                    FlagsFrom(c), !c.TryGetProperty("both_ways", out var bw) || bw.GetBoolean());
                // The lane is looked up again after the edit, so the reply shows its new state.
                // error holds s.Error only when the edit failed.
                return new { ok, error = ok ? "" : s.Error, lane = LaneJson(s, key, Required(s, key), true) };
            }
            case "api.traffic.link":
            {
                string from = Str(c, "from") ?? throw new ArgumentException("from is required.");
                string to = Str(c, "to") ?? throw new ArgumentException("to is required.");
                return new
                {
                    ok = s.LinkLanes(from, to, null, null, OptFloat(c, "entry")), status = s.Status,
                    from = LaneJson(s, from, Required(s, from), false), to = LaneJson(s, to, Required(s, to), false),
                };
            }
            case "api.traffic.unlink":
            {
                string from = Str(c, "from") ?? throw new ArgumentException("from is required.");
                string to = Str(c, "to") ?? throw new ArgumentException("to is required.");
                return new { ok = s.UnlinkLanes(from, to) };
            }
            case "api.traffic.delete":
            {
                string key = Lane(c); Required(s, key);
                // Deleting affects the reverse direction only when both_ways is true. existed and
                // deleted are reported separately, since a deleted lane can still resolve.
                s.DeleteLane(key, c.TryGetProperty("both_ways", out var bw) && bw.GetBoolean());
                return new { ok = true, status = s.Status, existed = s.Lane(key) is not null, deleted = s.IsLaneDeleted(key) };
            }
            case "api.traffic.revert":
            {
                string key = Lane(c);
                // Revert does not require the lane to exist. edited tells whether any edit is left
                // on the key afterwards.
                s.RevertLane(key);
                return new { ok = true, edited = s.LaneEdit(key) is not null };
            }
            case "api.traffic.create":
            {
                var points = PointsFrom(c) ?? throw new ArgumentException("points are required: [[x,y,z], …] in the direction of travel.");
                string kind = (Str(c, "kind") ?? "road").ToLowerInvariant();
                // road lanes are wider and faster than the pedestrian ones
                var baseFlags = kind switch { "pavement" => TrafficLaneFlags.Pavement, "crosswalk" => TrafficLaneFlags.Crosswalk,
                    "highway" => TrafficLaneFlags.Road | TrafficLaneFlags.Highway, "intersection" => TrafficLaneFlags.Road | TrafficLaneFlags.Intersection,
                    _ => TrafficLaneFlags.Road };
                // walk comes from the kind's flags, not from an explicit "flags" value. A
                // "highway" lane given "Pavement" flags therefore still defaults to width 3.5 and
                // speed 15.
                bool walk = (baseFlags & TrafficLaneFlags.Pedestrian) != 0;
                var settings = new StudioSession.TrafficDrawSettings(
                    FlagsFrom(c) ?? baseFlags, OptFloat(c, "width") ?? (walk ? 3f : 3.5f),
                    (byte)Math.Clamp(OptFloat(c, "speed") ?? (walk ? 1 : 15), 1f, 255f),
                    c.TryGetProperty("both_ways", out var bw) && bw.GetBoolean(),
                    !c.TryGetProperty("auto_connect", out var ac) || ac.GetBoolean());
                // A null key means creation failed, and the reply then carries s.Error in place of
                // a lane.
                string? key = s.CreateLane([.. points], settings, Str(c, "name"));
                return key is null
                    ? new { ok = false, error = s.Error }
                    : new { ok = true, status = s.Status, lane = LaneJson(s, key, Required(s, key), true) };
            }
            case "api.traffic.along_road":
            {
                // An omitted road falls back to the selected editor road. The defaults are one
                // lane each way, width 3.5 and speed 15, and ok means at least one lane was made.
                string road = Str(c, "road") ?? s.SelectedRoadId
                    ?? throw new ArgumentException("road (an editor road id) is required.");
                int lanes = s.CreateLanesAlongRoad(road, Int(c, "forward", 1), Int(c, "backward", 1),
                    OptFloat(c, "width") ?? 3.5f, (byte)Math.Clamp(OptFloat(c, "speed") ?? 15f, 1f, 255f));
                return new { ok = lanes > 0, lanes, status = s.Status, error = s.Error };
            }
            case "api.traffic.show":
            {
                // Both "on" and "range" are optional. With neither present, the command only
                // reports the current overlay state.
                if (c.TryGetProperty("on", out var on))
                    s.ShowTrafficOverlay = on.GetBoolean();
                if (OptFloat(c, "range") is { } range) s.TrafficRange = range;
                return new { ok = true, shown = s.TrafficShown, range = s.TrafficRange };
            }
        }
        throw new ArgumentException("Unknown command " + op);
    }

    /// <summary>
    /// Each segment is projected onto, with u clamped to 0..1, and a near-zero segment uses its
    /// start point. For the segment (0,0,0)-(10,0,0), p=(5,3,0) gives u=0.5 and distance 3, while
    /// p=(-4,3,0) clamps u to 0 and gives distance 5. An outline of fewer than two points returns
    /// float.MaxValue, which sorts that lane last.
    /// </summary>
    private static float DistanceTo(ImmutableArray<Vector3> outline, Vector3 p)
    {
        float best = float.MaxValue;
        for (int i = 0; i + 1 < outline.Length; i++)
        {
            var a = outline[i];
            var e = outline[i + 1] - a;
            float u = e.LengthSquared() < 1e-8f ? 0
                : Math.Clamp(Vector3.Dot(p - a, e) / e.LengthSquared(), 0, 1);
            best = Math.Min(best, Vector3.Distance(a + e * u, p));
        }
        return best;
    }

    /// <summary>Compact-but-informative lane report: the endpoints and a vertex count
    /// suffice; the full outline ships only when detail is requested.</summary>
    private static object LaneJson(StudioSession s, string key, TrafficLaneState lane, bool detail)
    {
        // F passes each coordinate through R into a three-element array.
        float[] F(System.Numerics.Vector3 p) => [R(p.X), R(p.Y), R(p.Z)];
        return new
        {
            key, kind = StudioSession.LaneKind(lane.Flags), flags = lane.Flags.ToString(),
            width = lane.Width, speed = lane.MaxSpeed, length = float.Round(lane.Length, 2),
            outline = detail ? lane.Outline.Select(F).ToArray() : null, points = lane.Outline.Length,
            start = F(lane.Outline[0]), end = F(lane.Outline[^1]),
            @out = lane.Out.Select(l => detail ? (object)new { lane = l.Lane, exit = l.ExitPosition, entry = l.EntryPosition, sharp = l.Sharp } : l.Lane).ToArray(),
            into = lane.In.ToArray(), twin = s.TwinOf(key),
            edited = s.LaneEdit(key) is not null, deleted = s.IsLaneDeleted(key),
        };
    }

    /// <summary>lane.flags as a u16: a JSON number, or named traffic flags ("Road,
    /// Intersection" or a string array).</summary>
    private static TrafficLaneFlags? FlagsFrom(JsonElement c)
    {
        // An absent property gives null, so callers keep their own default: create falls back to
        // the kind's flags and edit passes null. GetUInt16 throws for a number outside 0..65535.
        if (!c.TryGetProperty("flags", out var f)) return null;
        if (f.ValueKind == JsonValueKind.Number) return (TrafficLaneFlags)f.GetUInt16();
        var flags = TrafficLaneFlags.None;
        // Names from an array or a comma-separated string are trimmed, parsed case-insensitively
        // and OR'd together. "Road, Intersection" gives Road | Intersection, and an empty string
        // gives None.
        foreach (var name in f.ValueKind == JsonValueKind.Array
            ? f.EnumerateArray().Select(e => e.GetString()!)
            : f.GetString()!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            flags |= Enum.Parse<TrafficLaneFlags>(name, true);
        return flags;
    }

    /// <summary>
    /// A missing or non-array property gives null. Each element goes through V3, and the new array
    /// is wrapped as an ImmutableArray without a second copy.
    /// </summary>
    private static System.Collections.Immutable.ImmutableArray<System.Numerics.Vector3>? PointsFrom(JsonElement c)
        => !c.TryGetProperty("points", out var p) || p.ValueKind != JsonValueKind.Array ? null
            : ImmutableCollectionsMarshal.AsImmutableArray(p.EnumerateArray().Select(V3).ToArray());

    // -------------------------------------------------------------------
    private readonly record struct RayHit(float Distance, Vector3 Point, string Id, Vector3? Normal);

    /// <summary>
    /// Fields are serialized, NaN and Infinity may appear as named literals, and properties that
    /// are null are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        IncludeFields = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>An optional boolean field: absent or not a boolean reads as null (keep current).</summary>
    internal static bool? B(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;
    /// <summary>A command's parameters together with the session they act on.</summary>
    private struct Req
    {
        /// <summary>
        /// The command's JSON, read by V and Tex.
        /// </summary>
        public JsonElement c;
        /// <summary>
        /// The session; Tex uses it to add textures and to read the error when adding fails.
        /// </summary>
        public StudioSession s;
    }
    /// <summary>
    /// Gives all elements of the array as floats, or null when the property is missing or not an
    /// array. A non-numeric element throws.
    /// </summary>
    private static float[]? V(string key, ref Req a) =>
        a.c.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.Array
            ? [.. p.EnumerateArray().Select(x => x.GetSingle())] : null;
    /// <summary>
    /// Absent gives null, meaning keep the current value, while JSON null or "" gives "", meaning
    /// clear. A known texture name passes through unchanged; any other string is added through
    /// AddMaterialTexture, and a null result throws InvalidDataException carrying s.Error.
    /// </summary>
    private static string? Tex(string key, ref Req a) => a.c.TryGetProperty(key, out var p)
        ? p.ValueKind == JsonValueKind.Null ? "" : p.GetString() is { } s
            ? s.Length == 0 || MaterialStore.IsTextureName(s) ? s
            : a.s.AddMaterialTexture(s) ?? throw new InvalidDataException(a.s.Error) : ""
        : null;
    /// <summary>
    /// Null keeps the current value, "" clears it to null, and any other string replaces it. Paired
    /// with Tex, an absent key keeps the old texture and a JSON null removes it.
    /// </summary>
    internal static string? Keep(string? value, string? current) => value is null ? current : value.Length == 0 ? null : value;
    /// <summary>
    /// Needs at least two elements and ignores any beyond them. Anything else gives null, whereas
    /// Points2 throws on a short pair.
    /// </summary>
    internal static Vector2? Pair(JsonElement c, string name) =>
        c.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array && p.GetArrayLength() >= 2
            ? new Vector2(p[0].GetSingle(), p[1].GetSingle()) : null;
}
