using System.Collections.Immutable;
using System.IO.Pipes;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Microsoft.UI.Dispatching;

namespace LANVORIO.Studio;

// The AI-harness hook. One JSON command per line on a named pipe, one JSON reply line back. It
// runs ON the dispatcher thread, so a command touches the session and the window exactly as the user
// would, and can never race a drag or a resize.
sealed partial class Automation : IDisposable
{
    // The client tag the command arrived from; "script" when a command never said who it is.
    private string _client = "script";
    private readonly Dictionary<string, IReadOnlyList<ArchiveResource>> _resourcesByExtension = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly object _materialTrialOwner = new();

    public Automation(string name, MainWindow window, BridgeActivity activity)
    {
        _window = window;
        _activity = activity;
        _name = name;
        // One command in flight at a time, which is also how the user has it: clicks queue on the
        // UI thread anyway. Concurrency would only ever interleave two edits nobody asked to mix.
        // The whole loop survives a shared mount: an IOException on one connection never kills the
        // thread, and when the NAME is taken the app runs on with the bridge off rather than
        // refusing to open.
        Task.Run(
            async () =>
            {
                for (; !_stop.IsCancellationRequested; )
                {
                    NamedPipeServerStream pipe;
                    try
                    {
                        // A single instance, visible only to the current user. A second window
                        // gets the exception below instead.
                        pipe = new NamedPipeServerStream(
                            name,
                            PipeDirection.InOut,
                            1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly
                        );
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // The name is taken, almost always by a second window: keep the app open,
                        // quietly, and say so in the status bar rather than vanishing.
                        _activity.SetState(BridgeActivity.BridgeState.Waiting, name);
                        try
                        {
                            // The three-second retry stops as soon as the bridge is disposed.
                            await Task.Delay(3_000, _stop.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        continue;
                    }
                    _activity.SetState(BridgeActivity.BridgeState.Listening, name);
                    try
                    {
                        // The reader and writer leave the pipe open because this using owns it and
                        // closes it after the reply.
                        using (pipe)
                        {
                            await pipe.WaitForConnectionAsync(_stop.Token);
                            using var reader = new StreamReader(pipe, leaveOpen: true);
                            using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                            // Exactly one command line per connection. A client that closes
                            // without sending gets no reply, and the pipe is replaced on the next
                            // pass.
                            var line = await reader.ReadLineAsync(_stop.Token);
                            if (line is null)
                                continue;
                            // RunContinuationsAsynchronously keeps the pipe-side await from
                            // resuming inline on the dispatcher thread when SetResult runs, so
                            // writing the reply never blocks the UI thread.
                            var completion = new TaskCompletionSource<string>(
                                TaskCreationOptions.RunContinuationsAsynchronously
                            );
                            _window.DispatcherQueue.TryEnqueue(async () =>
                            {
                                var clock = System.Diagnostics.Stopwatch.StartNew();
                                var op = "?";
                                var client = "script";
                                try
                                {
                                    var cmd = JsonDocument.Parse(line).RootElement;
                                    if (cmd.TryGetProperty("op", out var o) && o.ValueKind == JsonValueKind.String)
                                        op = o.GetString()!;
                                    if (
                                        cmd.TryGetProperty("client", out var cl)
                                        && cl.ValueKind == JsonValueKind.String
                                    )
                                        client = cl.GetString()!;
                                    // This is set before Execute runs, so handlers can read the
                                    // current client tag.
                                    _client = client;
                                    _window.Controller?.Ai.Begin(client, op);
                                    // A visible run holds the window at the front rather than
                                    // letting it drop behind whatever is on top. The guard
                                    // restores the user's arrangement when the run ends.
                                    var controller = _window.Controller;
                                    // The controller is captured once, so the same one that took
                                    // the hold releases it, even if the window's controller
                                    // changes during the await.
                                    controller?.HoldKeeper();
                                    object result;
                                    try
                                    {
                                        result = await Execute(cmd);
                                    }
                                    finally
                                    {
                                        controller?.ReleaseKeeper();
                                        _window.Controller?.Ai.End(op);
                                    }
                                    var reply = JsonSerializer.Serialize(result, Options);
                                    string? error = null;
                                    // Failure is read off the serialized text, so this only
                                    // catches replies whose first property is "ok" set to false
                                    // and written without indentation. The Options used above must
                                    // keep that shape. A reply that opens with another property is
                                    // recorded as a success.
                                    if (reply.StartsWith("{\"ok\":false", StringComparison.Ordinal))
                                        try
                                        {
                                            error = JsonDocument.Parse(reply).RootElement.TryGetProperty(
                                                "error",
                                                out var e
                                            )
                                                ? e.ToString()
                                                : "failed";
                                        }
                                        catch (JsonException)
                                        {
                                            error = "failed";
                                        }
                                    // Each command is recorded once here with its timing. Thrown
                                    // failures are recorded in the catch below instead.
                                    _activity.Record(client, op, clock.Elapsed.TotalMilliseconds, error is null, error);
                                    if (error is null)
                                        try
                                        {
                                            // Only successful commands are narrated.
                                            ShowEdit(op, cmd, reply);
                                        }
                                        catch (Exception ex) when (
                                            ex is JsonException
                                            || ex is InvalidOperationException
                                            || ex is KeyNotFoundException
                                        )
                                        {
                                            // A narration the reply could not be walked: the edit itself
                                            // is already done, on the next frame it would not be worth
                                            // failing over.
                                        }
                                    completion.SetResult(reply);
                                }
                                catch (Exception ex)
                                {
                                    _activity.Record(
                                        client,
                                        op,
                                        clock.Elapsed.TotalMilliseconds,
                                        false,
                                        ex.Message
                                    );
                                    // The thrown message becomes the error field of an ok false
                                    // reply, so the client always gets one line.
                                    completion.SetResult(
                                        JsonSerializer.Serialize(new { ok = false, error = ex.Message })
                                    );
                                }
                            });
                            await writer.WriteLineAsync(await completion.Task);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (IOException) { }
                }
                // This is reached only after cancellation.
                _activity.SetState(BridgeActivity.BridgeState.Stopped, name);
            }
        );
    }

    /// <summary>Stops the pipe loop and closes what the bridge opened: the preview renderer and a splash preview.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        _previewRenderer?.Dispose();
        _previewRenderer = null;
        _splash?.Close();
        _splash = null;
    }

    // Comments, light lists and interior details travel as ONE JSON element with the same fields in
    // both places, so a spawned child and an edit have exactly one parser.
    private static ElementProperties ElementFromJson(JsonElement j, ElementProperties p)
    {
        // A flag answers only when it is a JSON true or false.
        bool? Flag(JsonElement o, string name) =>
            o.TryGetProperty(name, out var v)
            && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? v.GetBoolean()
                : null;
        // Case is ignored, but an unknown name throws, and the command's catch turns that into an
        // error reply.
        if (Str(j, "light_type") is { } lt)
            p = p with { LightType = Enum.Parse<LightKind>(lt, true) };
        // A color given without any "temperature" property writes -1 into Temperature, so an older
        // temperature does not outlive the new color. Temperature is read after color, so when
        // both are given the temperature value wins.
        if (j.TryGetProperty("color", out var c) && c.ValueKind == JsonValueKind.Array)
            p = p with
            {
                Color = V3(c),
                Temperature = j.TryGetProperty("temperature", out _) ? p.Temperature : -1f,
            };
        if (OptFloat(j, "temperature") is { } temperature)
            p = p with { Temperature = temperature };
        if (OptFloat(j, "intensity") is { } intensity)
            p = p with { Intensity = intensity };
        if (OptFloat(j, "radius") is { } radius)
            p = p with { Radius = radius };
        if (OptFloat(j, "inner_angle") is { } inner)
            p = p with { InnerAngle = inner };
        if (OptFloat(j, "outer_angle") is { } outer)
            p = p with { OuterAngle = outer };
        if (j.TryGetProperty("shadows", out var sh) && sh.ValueKind is JsonValueKind.True or JsonValueKind.False)
            p = p with { Shadows = sh.GetBoolean() };
        // The backslash is the archive path separator; take the slash spelling on the way in.
        if (Str(j, "resource") is { } resource)
            p = p with { Resource = resource.Replace('/', '\\') };
        if (Str(j, "appearance") is { } appearance)
            p = p with { Appearance = appearance };
        if (OptFloat(j, "alpha") is { } alpha)
            p = p with { Alpha = alpha };
        if (Str(j, "occluder_type") is { } occluderType)
            p = p with { OccluderType = occluderType };
        // GetInt32 throws when the number is not a whole Int32, for example 1.5.
        if (j.TryGetProperty("autohide", out var ah) && ah.ValueKind == JsonValueKind.Number)
            p = p with { AutohideScale = ah.GetInt32() };
        if (j.TryGetProperty("door", out var dr) && dr.ValueKind == JsonValueKind.Object)
        {
            // A door edit starts from the current door or the defaults, and only the fields named
            // change.
            var d = p.Door ?? new DoorSettings();
            if (Str(dr, "type") is { } dt)
                d = d with { DoorType = dt };
            if (Str(dr, "state") is { } ds)
                d = d with { InitialState = ds };
            if (Str(dr, "opening") is { } dop)
                d = d with { Opening = dop };
            if (OptFloat(dr, "close_delay") is { } cd)
                d = d with { CloseDelay = cd };
            if (dr.TryGetProperty("auto_close", out var ac)
                && ac.ValueKind is JsonValueKind.True or JsonValueKind.False)
                d = d with { ClosesAutomatically = ac.GetBoolean() };
            if (OptFloat(dr, "speed") is { } spd)
                d = d with { OpeningSpeed = spd };
            if (dr.TryGetProperty("player_can_toggle_lock", out var pl)
                && pl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                d = d with { PlayerCanToggleLock = pl.GetBoolean() };
            p = p with { Door = d };
        }
        // Interior fields are ignored on elements of any other kind.
        if (p.Kind == ElementKind.Interior)
        {
            var i = p.Interior ?? new InteriorSettings();
            // The flags may sit flat on the element or inside an "interior" object, and the fog
            // density may too.
            var io = j.TryGetProperty("interior", out var iobj) && iobj.ValueKind == JsonValueKind.Object
                ? iobj
                : j;
            if (Flag(io, "sound") is { } isound)
                i = i with { Sound = isound };
            if (Str(io, "preset") is { } ipreset)
                i = i with { Preset = InteriorPresetId(ipreset) };
            if (Str(io, "room_tone") is { } itone)
                i = i with { RoomTone = itone.Trim() };
            if (Str(io, "reverb") is { } ireverb)
                i = i with { Reverb = ireverb.Trim() };
            if (OptFloat(io, "isolation") is { } iiso)
                i = i with { Isolation = iiso };
            if (io.TryGetProperty("priority", out var ipri) && ipri.ValueKind == JsonValueKind.Number)
                i = i with { Priority = ipri.GetInt32() };
            if (Flag(io, "air") is { } iair)
                i = i with { Air = iair };
            if (OptFloat(io, "fog_density") is { } idens)
                i = i with { FogDensity = idens };
            // With a nested "interior" object the flag is looked up inside it; flat, a boolean
            // "interior" is the flag. Either way "interior" beats "interior_flag".
            if (Flag(io, "interior") is { } iinterior)
                i = i with { Interior = iinterior };
            else if (Flag(io, "interior_flag") is { } iflag)
                i = i with { Interior = iflag };
            p = p with { Interior = i };
        }
        // Sound fields change only an element that already has audio; none is created here.
        if (p.Audio is { } a)
        {
            if (OptFloat(j, "volume") is { } v)
                a = a with { Volume = v };
            if (OptFloat(j, "min_distance") is { } md)
                a = a with { MinDistance = md };
            // "playback" is the whole waiting question: "interval" (or "repeat") waits between
            // plays. Anything else is the loop the engine started with.
            if (Str(j, "playback") is { } pb)
                a = a with { Playback = pb.ToLowerInvariant() is "interval" or "repeat"
                    ? SoundPlayback.Interval
                    : SoundPlayback.Loop };
            // The waiting, as TWO numbers: give them as a "pause" the sound goes interval.
            if (j.TryGetProperty("pause", out var pb2)
                && pb2.ValueKind == JsonValueKind.Array
                && pb2.GetArrayLength() == 2)
            {
                // This comes after "playback", so a two-number pause forces Interval whatever
                // playback said. Each entry must be a JSON number or GetSingle throws.
                a = a with { IntervalMin = pb2[0].GetSingle(), IntervalMax = pb2[1].GetSingle(),
                    Playback = SoundPlayback.Interval };
            }
            if (j.TryGetProperty("synced", out var sy)
                && sy.ValueKind is JsonValueKind.True or JsonValueKind.False)
                a = a with { Synced = sy.GetBoolean() };
            p = p with { Audio = a };
        }
        return p;
    }

    // One collision shape as parameter lists give it. The preset and material passed in are the
    // defaults, so a shape that names neither takes its collision's.
    private static CollisionShape ShapeFromJson(
        JsonElement j,
        string preset,
        string material,
        bool turned = true
    )
    {
        // "kind" is required; a missing one throws.
        var kind = Enum.Parse<CollisionShapeKind>(j.GetProperty("kind").GetString()!, true);
        var offset = OptV3(j, "offset") ?? Vector3.Zero;
        // A single shape given flat on the collision takes no rotation of its own: the listed
        // rotation is the collision's, and taking it here would turn the shape twice.
        var rotation = turned ? Rotation(j, "rotation") ?? Quaternion.Identity : Quaternion.Identity;
        // Box sizes are full extents and are stored halved: the default size of 1 becomes 0.5. A
        // sphere keeps its radius in X. A capsule keeps radius in X and half its length in Y: the
        // defaults give 0.4 and 0.6.
        var shape = kind switch
        {
            CollisionShapeKind.Box => new CollisionShape(
                kind,
                offset,
                rotation,
                (OptV3(j, "size") ?? Vector3.One) / 2f
            ),
            CollisionShapeKind.Sphere => new CollisionShape(
                kind,
                offset,
                rotation,
                new Vector3(Float(j, "radius", 0.5f), 0f, 0f)
            ),
            CollisionShapeKind.Capsule => new CollisionShape(
                kind,
                offset,
                // "axis" names the axis the capsule stands on in ITS OWN space, and the shape's
                // rotation turns it along with the capsule.
                (Str(j, "axis") ?? "z") switch
                {
                    "x" => rotation,
                    "y" => rotation * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2f),
                    _ => rotation * Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2f),
                },
                new Vector3(Float(j, "radius", 0.4f), Float(j, "length", 1.2f) / 2f, 0f)
            ),
            _ => throw new InvalidDataException("Collision shapes added by hand are box, sphere or capsule."),
        };
        return shape with
        {
            Preset = Str(j, "preset") ?? preset,
            Material = Str(j, "material") ?? material,
        };
    }

    // Collision solids as parameter lists give them: "items" is an array of { "shapes": [ { "kind":
    // "box|sphere|capsule", "offset": [x,y,z], "size"|"radius"|"length": ... } ], "position": [x,y,z],
    // "rotation": [x,y,z], "preset": ..., "material": "default.physmat", "name": ..., "attach_to":
    // objectId }, added as one undo step. EditCollision below rewrites a PROJECT collision in place, by id.
    private object AddCollisions(StudioSession s, JsonElement c)
    {
        var items = c.GetProperty("items").EnumerateArray().ToArray();
        // The call must add from 1 to MaximumBatch collisions, all as one undo step.
        if (items.Length == 0 || items.Length > MaximumBatch)
            throw new InvalidDataException($"Add 1 to {MaximumBatch} collisions per call.");
        var collisions = BuildCollisions(items);
        // Selection defaults to on. A "select" that is not a boolean throws, and a null result
        // surfaces the session's error.
        var issues = s.AddBatch([], [], collisions, items.Length == 1 ? "Add collision" : $"Add {items.Length} collisions",
            !c.TryGetProperty("select", out var sel) || sel.GetBoolean())
            ?? throw new InvalidOperationException(s.Error);
        return new { ok = true, added = issues, presets = CollisionPresets.Presets };
    }

    // Build collision values from parameter lists: shared between spawning (above) and editing.
    private static List<AuthoredCollision> BuildCollisions(JsonElement[] items)
    {
        var collisions = new List<AuthoredCollision>();
        foreach (var x in items)
        {
            // The defaults here are "World Static" and "concrete.physmat", applied to every shape
            // that names neither.
            var preset = Str(x, "preset") ?? "World Static";
            var material = Str(x, "material") ?? "concrete.physmat";
            // "shapes" may hold SEVERAL simple shapes (a crate, a flight of steps): they become ONE
            // collision and so move, save and delete as one thing. A single shape still travels
            // flat on the item.
            var shapes = x.TryGetProperty("shapes", out var listed)
                ? listed.EnumerateArray().Select(j => ShapeFromJson(j, preset, material)).ToImmutableArray()
                : ImmutableCollectionsMarshal.AsImmutableArray([ShapeFromJson(x, preset, material, turned: false)]);
            // "position" is required.
            var position = V3(x.GetProperty("position"));
            var transform = new PlacementTransform(position,
                Rotation(x, "rotation") ?? Quaternion.Identity,
                Scale(x) is { } sc ? sc : Vector3.One);
            collisions.Add(
                new AuthoredCollision(
                    AuthoredCollision.NewId(),
                    Str(x, "name") ?? "Collision",
                    transform,
                    shapes
                )
                {
                    AttachedTo = Str(x, "attach_to"),
                });
        }
        return collisions;
    }

    private object EditCollision(StudioSession s, JsonElement c)
    {
        var id = c.GetProperty("id").GetString()!;
        var cur = s.Document.Project.Changes.Collisions.GetValueOrDefault(id)
            ?? throw new InvalidOperationException("Not a project collision: " + id + " (game collision: collision_game make_editable first).");
        // Shape defaults come from the first existing shape.
        var preset = Str(c, "preset") ?? cur.Shapes[0].Preset;
        var material = Str(c, "material") ?? cur.Shapes[0].Material;
        // Listed shapes replace the whole set. Without them, existing shapes are only retagged
        // where a preset or material is given.
        var shapes = c.TryGetProperty("shapes", out var s2)
            ? s2.EnumerateArray().Select(x => ShapeFromJson(x, preset, material)).ToImmutableArray()
            : cur.Shapes.Select(x => x with
            {
                Preset = Str(c, "preset") ?? x.Preset,
                Material = Str(c, "material") ?? x.Material,
            }).ToImmutableArray();
        var updated = cur with
        {
            Shapes = shapes,
            Name = Str(c, "name") ?? cur.Name,
            AttachedTo = c.TryGetProperty("attach_to", out var at) ? at.GetString() : cur.AttachedTo,
        };
        var ok = s.UpdateCollision(updated, "Edit collision");
        // The error is read straight after the update it describes.
        var error = s.Error;
        // The edited collision as it now stands, when it is still in the scene.
        var shapesOut = s.Document.TryGetObject(id) is { } so
            ? Info(s, so, true)
            : null;
        return new { ok, error, shapes = shapesOut };
    }
    private object Transform(StudioSession s, JsonElement c)
    {
        var edits = new Dictionary<string, PlacementTransform>(StringComparer.Ordinal);
        void Apply(string id, PlacementTransform t)
        {
            edits[id] = t;
        }
        if (c.TryGetProperty("items", out var items))
            foreach (var item in items.EnumerateArray())
            {
                var idSpec = item.GetProperty("id");
                var id = idSpec.GetString()!;
                // Each item starts from the document transform, not from an earlier edit in this
                // call, so a repeated id keeps only its last item.
                var o = s.Document.TryGetObject(id) ?? throw new InvalidOperationException("No such object: " + id);
                var t = o.Transform;
                // Verb first, then modifiers: a pure offset names only "offset", a pure rotate only
                // "rotation", a pure scale only "scale".
                if (OptV3(item, "position") is { } p) t = t with { Position = p };
                if (OptV3(item, "offset") is { } off) t = t with { Position = t.Position + off };
                if (Rotation(item, "rotation") is { } r) t = t with { Rotation = r };
                // The yaw is multiplied on the left, so it spins about world Z on top of any
                // absolute rotation set just above.
                if (OptFloat(item, "rotate_yaw") is { } yawD)
                    t = t with
                    {
                        Rotation = Quaternion.Normalize(new EulerAngles(yawD, 0, 0).ToQuaternion() * t.Rotation),
                    };
                if (Scale(item) is { } sc) t = t with { Scale = sc };
                Apply(id, t);
            }
        // Group modifiers: pivot-relative rotate about world Z and scale about the pivot
        // (default rotate_yaw 0, scale_factor 1 = unchanged); offset lands last.
        var groupIds = Ids(c, "ids").ToArray();
        if (groupIds.Length != 0)
        {
            var set = groupIds.Select(s.Document.TryGetObject).OfType<ScenePlacement>().ToArray();
            // Ids that name nothing are dropped, and the floor of 1 keeps the centroid from
            // dividing by zero.
            var count = Math.Max(1, set.Length);
            var pivot =
                OptV3(c, "pivot") ?? set.Aggregate(Vector3.Zero, (a, o) => a + o.Transform.Position) / count;
            var offset = OptV3(c, "offset") ?? Vector3.Zero;
            var yaw = OptFloat(c, "rotate_yaw") ?? 0f;
            var factor = OptFloat(c, "scale_factor") ?? 1f;
            var quat = new EulerAngles(yaw, 0, 0).ToQuaternion();
            foreach (var o in set)
            {
                // The group also starts from the document transform, so an id named both in
                // "items" and "ids" keeps only the group result.
                var t = o.Transform;
                // The offset is added after rotation and scaling, so it is never scaled. For
                // example, objects at x 0 and 4 give a pivot at x 2; with scale_factor 2 they end
                // at x -2 and 6.
                var rel = Vector3.Transform(t.Position - pivot, quat) * factor;
                Apply(
                    o.Id,
                    t with
                    {
                        Position = pivot + rel + offset,
                        Rotation = yaw != 0 ? Quaternion.Normalize(quat * t.Rotation) : t.Rotation,
                        Scale = t.Scale * factor,
                    }
                );
            }
        }
        // Snap onto the highest thing below each listed object, its own footprint left out.
        if (c.TryGetProperty("snap_to_ground", out var snap) && snap.GetBoolean())
        {
            // Every edited object is left out of the probe, so a snapped group never lands on
            // itself or on another member that is also moving.
            var exclude = edits.Keys.ToHashSet(StringComparer.Ordinal);
            // This is a snapshot, because Apply rewrites entries of the dictionary being walked.
            foreach (var (id, t) in edits.ToArray())
            {
                var obj = s.Document.TryGetObject(id)!;
                // Put the FOOTPRINT's own floor wherever the object is, then find what is below
                // THAT point.
                var floorBelow = s.GameBounds(obj) is { } gb ? gb.Min.Z - obj.Transform.Position.Z : 0f;
                var anchor = s.GroundBelow(t.Position with { Z = t.Position.Z + floorBelow }, 1.5f, exclude: exclude);
                if (anchor is { } hit)
                    Apply(id, t with { Position = t.Position with { Z = hit.Z - floorBelow } });
            }
        }
        // When the batch is not applied in full, count reports 0. The listed placements are read
        // back from the document and capped at 40.
        var all = s.TransformBatch(edits);
        return new
        {
            all,
            count = all ? edits.Count : 0,
            error = s.Error,
            placed = edits
                .Keys.Take(40)
                .Select(s.Document.TryGetObject)
                .OfType<ScenePlacement>()
                .Select(o => new
                {
                    id = o.Id,
                    pos = A(o.Transform.Position),
                    rot = Euler(o.Transform.Rotation),
                    scale = A(o.Transform.Scale),
                })
                .ToArray(),
        };
    }
}
