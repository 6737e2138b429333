using System.IO.Pipes;
using System.Numerics;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Render;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;

namespace LANVORIO.Studio;

/// <summary>
/// A small newline-delimited JSON-RPC channel into the application, so an agent can drive the
/// studio: take screenshots, inspect and move the camera, read the scene, run the same actions
/// the UI runs. <c>lanvorio studio &lt;command&gt; [json-params]</c> at the prompt.
/// </summary>
internal sealed partial class Automation : IDisposable
{
    private const int MaximumRays = 512;
    private const int MaximumBatch = 2000;

    private D3DRenderer? _previewRenderer;
    private static List<RoadTemplateItem>? s_roadTypes;

    public const string DefaultPipe = "lanvorio-studio";

    private readonly MainWindow _window;
    private readonly BridgeActivity _activity;
    private readonly string _name;
    private SplashWindow? _splash;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern IntPtr FindWindowExW(IntPtr parent, IntPtr after, string? className, string? title);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern int GetClassNameW(IntPtr hWnd, System.Text.StringBuilder name, int count);

    /// <summary>
    /// Show defaults to on: the feature is for someone WATCHING the machine work.
    /// </summary>
    private static bool Show(JsonElement c)
        => !c.TryGetProperty("show", out var show) || show.ValueKind != JsonValueKind.False;

    private static bool Flag(JsonElement c, string key)
        => c.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>Metres at a precision that suits the size, kilometres from a thousand metres up.</summary>
    private static string Metres(float d)
        => MathF.Abs(d) < 10f ? $"{d:0.00} m"
        : MathF.Abs(d) < 1000f ? $"{d:0.0} m"
        : $"{d / 1000f:0.00} km";

    /// <summary>The heading (degrees, 0 = game north, 90 = east) a game-space direction points in.</summary>
    private static float Heading(Vector3 d) => (MathF.Atan2(-d.X, d.Y) * 180f / MathF.PI + 360f) % 360f;

    /// <summary>
    /// The inverse of Heading: Direction(90) is (-1, 0, 0), a flat unit vector.
    /// </summary>
    private static Vector3 Direction(float heading)
        => new(-MathF.Sin(heading * MathF.PI / 180f), MathF.Cos(heading * MathF.PI / 180f), 0f);

    private object Control(ViewportController v, JsonElement c)
    {
        // The view is taken unless "locked" is explicitly false, so a call with no parameters
        // takes control.
        var take = !c.TryGetProperty("locked", out var locked) || locked.ValueKind != JsonValueKind.False;
        if (take) v.LockForAgent(_client!, Str(c, "reason"));
        else { v.Ai.Release("agent"); v.Ai.Did("Gave the view back"); }
        v.Session.Status = take ? $"{v.Ai.Agent} has taken the view{(v.Ai.Reason == null ? "" : ": " + v.Ai.Reason)}." : $"{v.Ai.Agent} gave the view back.";
        return new { taken = take, state = v.Ai.State() };
    }

    // ── the assistant's voice, onto the panel's feed ──────────────

    private object Say(JsonElement c)
    {
        var clear = Flag(c, "clear");
        var replacing = c.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number;
        var text = Str(c, "text");
        // clear alone is a valid call: empty the feed and stop.
        if (clear && text == null && !replacing) return new { cleared = true, removed = _window.FeedClear(), unread = 0 };
        // Clearing together with new text empties the feed first, so the new message is the only
        // one left.
        if (clear) _window.FeedClear();

        var kind = Str(c, "kind")?.Trim().ToLowerInvariant();
        if (kind != null && !MainWindow.IsFeedKind(kind)) throw new InvalidDataException("kind: plan, doing, done, info, warning, error or question.");
        var status = Str(c, "status")?.Trim().ToLowerInvariant();
        if (status != null && status is not ("running" or "done" or "failed")) throw new InvalidDataException("status: running, done or failed.");
        var steps = c.TryGetProperty("steps", out var se) && se.ValueKind == JsonValueKind.Array
            ? se.EnumerateArray().Where(s => s.ValueKind == JsonValueKind.String).Select(s => s.GetString()!.Trim()).Where(s => s.Length > 0).ToArray() : null;
        var done = c.TryGetProperty("done_steps", out var de) && de.ValueKind == JsonValueKind.Array
            ? de.EnumerateArray().Where(s => s.ValueKind == JsonValueKind.Number).Select(s => s.GetInt32()).ToArray() : null;

        if (replacing)
        {
            var id = idEl.GetInt32();
            // False means the id has left the feed, for example after a clear. The agent is told
            // to post anew rather than have the call pass silently.
            if (!_window.FeedUpdate(id, kind, text, status, steps, done))
                throw new InvalidOperationException($"No message {id} in the feed any more (it left or was cleared): post a new one.");
            return new { posted = true, id, unread = _window.FeedCount };
        }
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("text: what to tell the user (one or two sentences).");
        var msg = _window.FeedPost(AiPresence.AgentName(_client!), kind ?? "info", text, steps ?? []);
        // a status or done steps given with the text: post, then apply them.
        if (done != null || status != null) _window.FeedUpdate(msg, null, null, status, null, done);
        return new { posted = true, id = msg, unread = _window.FeedCount };
    }

    // ── the same ray, for both the bench and the command line ─────────────────────

    private object Raycast(StudioSession s, ViewportController v, JsonElement c)
    {
        var ignore = Ids(c, "ignore").ToHashSet(StringComparer.Ordinal);
        var show = Show(c);
        var defaultMax = Float(c, "max_distance", 500f);

        if (c.TryGetProperty("rays", out var rs) && rs.ValueKind == JsonValueKind.Array)
        {
            var arr = rs.EnumerateArray().ToArray();
            if (arr.Length > MaximumRays) throw new InvalidDataException($"{arr.Length} rays: at most {MaximumRays} per call.");
            // Normals cost three extra rays per hit, so a batch reads them by default only when it
            // has 16 rays or fewer. Labels appear only with 12 rays or fewer.
            var each = c.TryGetProperty("normal", out var en) ? en.ValueKind == JsonValueKind.True : arr.Length <= 16;
            var report = new object[arr.Length]; var hit = 0;
            for (var k = 0; k < arr.Length; k++)
            {
                var (o, d) = RayOf(arr[k]);
                var r = Cast(s, v, o, d, arr[k].TryGetProperty("max_distance", out var m) ? m.GetSingle() : defaultMax,
                    ignore, each, show, arr.Length <= 12, Math.Min(1.4, k * 0.035));
                report[k] = r.Result;
                if (r.Hit) hit++;
            }
            return new { ok = true, rays = arr.Length, hit, results = report };
        }
        var (origin, direction) = RayOf(c);
        // A single ray reads its normal unless "normal" is false.
        var normals = !c.TryGetProperty("normal", out var n) || n.ValueKind != JsonValueKind.False;

        // One ray. Nothing under it: say so —
        // `hit: false` is an answer to a question, never a failure to give one.
        var shot = Cast(s, v, origin, direction, defaultMax, ignore, normals, show, true, 0);
        if (!shot.Hit) return new { ok = true, hit = false };
        var h = shot.Ray!.Value;
        return new
        {
            ok = true, hit = true, distance = R(h.Distance), point = A(h.Point),
            normal = h.Normal is { } nn ? A(nn) : null, id = h.Id,
            at = s.Document.TryGetObject(h.Id) is { } p ? Info(s, p, false) : null
        };
    }

    /// <summary>One ray out: an origin, and a direction or a point to aim at (straight down when neither is given).</summary>
    private static (Vector3 Origin, Vector3 Direction) RayOf(JsonElement c)
    {
        var origin = V3(c.GetProperty("origin"));
        var direction = c.TryGetProperty("direction", out var d) ? V3(d)
            : c.TryGetProperty("towards", out var t) ? V3(t) - origin : -Vector3.UnitZ;
        return (origin, direction);
    }

    private static (bool Hit, object Result, RayHit? Ray) Cast(StudioSession s, ViewportController v,
        Vector3 origin, Vector3 direction, float maximum, IReadOnlySet<string> ignore, bool normals, bool show, bool label, double delay)
    {
        // The direction is checked before Normalize, which would turn a zero or non-finite vector
        // into NaN. A towards point equal to the origin is caught here.
        if (!float.IsFinite(direction.LengthSquared()) || direction.LengthSquared() < 1e-12f)
            throw new InvalidDataException("A ray needs a direction (or a towards point away from its origin).");
        var unit = Vector3.Normalize(direction);
        if (s.RaycastGame(origin, unit, maximum, ignore) is not (var distance, var id))
        {
            // A miss is drawn at most 60 m long, however far the ray was allowed to reach.
            if (show) v.Ai.Ray(origin, origin + unit * MathF.Min(maximum, 60f), false, default, label ? "no hit" : null, delay, 8);
            return (false, new { hit = false }, null);
        }
        var point = origin + unit * distance;
        var normal = normals ? SurfaceNormal(s, origin, unit, distance, id, ignore) : null;
        if (show) v.Ai.Ray(origin, point, true, normal ?? default, label ? Metres(distance) : null, delay, 8);
        return (true, new { hit = true, distance = R(distance), point = A(point),
            normal = normal is { } nn ? A(nn) : null, id }, new RayHit(distance, point, id, normal));
    }

    /// <summary>
    /// The normal of what the beam struck, read off three rays around the hit — the hit distance
    /// is measured along the ASKED direction, which is not the surface normal.
    /// </summary>
    private static Vector3? SurfaceNormal(StudioSession s, Vector3 origin, Vector3 unit, float distance,
        string id, IReadOnlySet<string> ignore)
    {
        Vector3? Neighbour(Vector3 offset)
            => s.RaycastGame(origin + offset, unit, distance * 1.5f + 1f, ignore) is (var d, var nid) && nid == id
                ? origin + offset + unit * d : null;
        // A ray within about 25° of vertical (|Z| of 0.9 or more) is crossed with X instead of Z,
        // because crossing a near-vertical ray with Z gives a near-zero vector that cannot be
        // normalized.
        var side = Vector3.Normalize(Vector3.Cross(unit, MathF.Abs(unit.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX));
        var up = Vector3.Cross(unit, side);
        // Neighbour rays sit 0.4% of the hit distance to the side, held between 1 and 6 cm: at 5 m
        // that is 2 cm, and from 15 m on it is 6 cm.
        var offsetSize = Math.Clamp(distance * 0.004f, 0.01f, 0.06f);
        var center = origin + unit * distance;
        if (Neighbour(side * offsetSize) is not { } p1 || Neighbour(up * offsetSize) is not { } p2) return null;
        // A neighbour landing more than eight offsets from the centre struck another face of the
        // same object, and would tilt the normal.
        if (Vector3.Distance(p1, center) > offsetSize * 8 || Vector3.Distance(p2, center) > offsetSize * 8) return null;
        var n = Vector3.Cross(p1 - center, p2 - center);
        if (n.LengthSquared() < 1e-14f) return null;
        n = Vector3.Normalize(n);
        // The cross product's sign depends on the side and up order, so the normal is flipped to
        // face back along the ray, towards the origin.
        return Vector3.Dot(n, unit) > 0 ? -n : n;
    }

    /// <summary>
    /// Where the streamed surface is under each point: one plain descent per point; no hit says so.
    /// </summary>
    private static object Ground(StudioSession s, ViewportController v, JsonElement c)
    {
        var ignore = Ids(c, "ignore").ToHashSet(StringComparer.Ordinal);
        var probe = Float(c, "probe_above", 2f);
        var depth = Float(c, "max_depth", 600f);
        var points = c.GetProperty("points").EnumerateArray().ToArray();
        var show = Show(c);
        var label = points.Length <= 16;
        // At most about 600 to 1199 probes are drawn: 1800 points draw every third one. Every
        // point is still sampled and reported.
        var stride = Math.Max(1, points.Length / 600);
        // The whole batch of probes is staggered over points × 30 ms, held to 1.4 s; each probe's
        // delay is its share of that span.
        var step = Math.Min(1.4, points.Length * 0.03);
        // A two-value point is sampled from 300 m above the eye, with no probe lift and a 2000 m
        // reach, so it finds the top surface below that height.
        var ceiling = Coordinates.ViewToGame(s.Camera.Eye).Z + 300;
        var results = new object[points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            var p = points[i];
            // [x, y, z] where z is where sampling STARTS (probe above it), or [x, y] from high
            // above the eye.
            var three = p.GetArrayLength() >= 3;
            var point = three ? V3(p) : new Vector3(p[0].GetSingle(), p[1].GetSingle(), ceiling);
            var g = s.GroundBelow(point, three ? probe : 0, three ? depth : 2000, ignore);
            results[i] = g is { } hit ? new { x = R(point.X), y = R(point.Y), ground_z = R(hit.Z), id = hit.Id }
                : new { x = R(point.X), y = R(point.Y), ground_z = (float?)null, id = (string?)null };
            if (show && i % stride == 0)
            {
                var from = points.Length > 1 ? step * i / (points.Length - 1) : 0;
                if (g is { } h)
                {
                    var at = point with { Z = h.Z };
                    // The probe start (when the point has one) is the ceiling; the floor is the hit.
                    var top = MathF.Min(three ? point.Z + probe : h.Z + 6f, h.Z + 12f);
                    v.Ai.Probe(at with { Z = top }, at, true, label ? $"z {h.Z:0.00}" : null, from, 8);
                }
                else
                {
                    var at = point with { Z = three ? point.Z + probe : Coordinates.ViewToGame(s.Camera.Eye).Z };
                    v.Ai.Probe(at, at - new Vector3(0, 0, 6), false, label ? "no ground" : null, from, 8);
                }
            }
        }
        return new { ok = true, points = results };
    }

    // ── tape — the scene's rulers, asked for ─────────────────────────────────────

    /// <summary>
    /// A point in game space from JSON: [x, y, z], or [x, y] on the ground (the stream's
    /// surface, one ray down — what a click on the street means).
    /// </summary>
    private static Vector3 PointOn(StudioSession s, JsonElement p, float lift = 0)
    {
        if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() < 2) throw new InvalidDataException("Expected a point [x, y, z] (or [x, y] on the ground).");
        if (p.GetArrayLength() >= 3) return V3(p);
        // 300 m above the eye, as in Ground, so the descent starts over anything the camera can
        // see.
        var point = new Vector3(p[0].GetSingle(), p[1].GetSingle(), Coordinates.ViewToGame(s.Camera.Eye).Z + 300);
        // Null here means no loaded surface under the point. Only the streamed area around the
        // camera can be sampled.
        var g = s.GroundBelow(point) ?? throw new InvalidOperationException($"No loaded surface at ({point.X:0.##}, {point.Y:0.##}): move the camera there first.");
        return point with { Z = g.Z + lift };
    }

    /// <summary>
    /// A run of points (closed: perimeter and area too), or from and to — points or object ids,
    /// where a box on either end also gives the clearance between the boxes.
    /// </summary>
    private static object Measure(StudioSession s, ViewportController v, JsonElement c)
    {
        var show = Show(c);
        // A negative duration is taken as 0.
        double duration = Math.Max(0f, Float(c, "duration", 20f));

        if (c.TryGetProperty("points", out var ps) && ps.ValueKind == JsonValueKind.Array)
        {
            var points = ps.EnumerateArray().Select(p => PointOn(s, p)).ToArray();
            if (points.Length < 2) throw new InvalidDataException("A measure needs two points at least.");
            // "closed" is ignored with two points: a closed pair would just measure the same
            // segment twice.
            var closed = Flag(c, "closed") && points.Length >= 3;
            var count = closed ? points.Length : points.Length - 1;
            var segments = new object[count];
            var labels = new string[count];
            float length = 0, flat = 0;
            for (var i = 0; i < count; i++)
            {
                var a = points[i];
                // The wrap-around index gives the closing segment from the last point back to the
                // first when closed.
                var b = points[(i + 1) % points.Length];
                var d = b - a;
                var along = d.Length();
                var across = new Vector2(d.X, d.Y).Length();
                length += along;
                flat += across;
                labels[i] = Metres(along);
                segments[i] = new { from = A(a), to = A(b), length = R(along), flat = R(across), rise = R(d.Z), heading = R(Heading(d)) };
            }

            float? area = null;
            if (closed)
            {
                // The footprint's area, by the shoelace sum.
                var twice = 0f;
                for (var i = 0; i < points.Length; i++)
                {
                    var a = points[i];
                    var b = points[(i + 1) % points.Length];
                    // Only X and Y enter the sum, so the area is the flat footprint whatever the
                    // heights. The square (0,0), (10,0), (10,10), (0,10) gives twice = 200, so 100
                    // m².
                    twice += a.X * b.Y - b.X * a.Y;
                }
                // Abs makes the area the same whichever way the points wind.
                area = MathF.Abs(twice) / 2f;
            }

            if (count == 1)
            {
                var d = points[1] - points[0];
                var across = new Vector2(d.X, d.Y).Length();
                // The flat and height labels are drawn only when both parts exceed 5 cm. Otherwise
                // the one distance label says it all.
                var split = across > 0.05f && MathF.Abs(d.Z) > 0.05f;
                if (show) v.Ai.Measure(points, split ? new[] { Metres(d.Length()), "flat " + Metres(across), "height " + Metres(MathF.Abs(d.Z)) } : new[] { Metres(d.Length()) },
                    null, split, false, AiPresence.Cyan, duration);
                return new
                {
                    ok = true, from = A(points[0]), to = A(points[1]), distance = R(d.Length()), flat = R(across), rise = R(d.Z),
                    heading = R(Heading(d)), pitch = R(MathF.Atan2(d.Z, across) * 180f / MathF.PI),
                    grade = across > 0.0001f ? R(d.Z / across * 100f) : (float?)null
                };
            }

            if (show) v.Ai.Measure(points, labels, closed ? $"perimeter {Metres(length)}  ·  area {area:0.0} m²" : "total " + Metres(length),
                false, closed, AiPresence.Cyan, duration);
            return new
            {
                ok = true, length = R(length), flat = R(flat), closed,
                perimeter = closed ? R(length) : (float?)null,
                area = area is { } sum ? R(sum) : (float?)null,
                segments
            };
        }

        if (!c.TryGetProperty("from", out var fromEl)) throw new InvalidDataException("Give points, or from and to (points or object ids).");
        var (start, startBox, startName) = Endpoint(s, fromEl);
        if (!c.TryGetProperty("to", out var toEl)) throw new InvalidDataException("Give points, or from and to (points or object ids).");
        var (end, endBox, endName) = Endpoint(s, toEl);
        var run = end - start;
        var level = new Vector2(run.X, run.Y).Length();

        object? gap = null;
        if (startBox.HasValue || endBox.HasValue)
        {
            // A point end becomes a box of zero size, so the same per-axis test gives a
            // point-to-box gap.
            var first = startBox ?? new Bounds3(start, start);
            var second = endBox ?? new Bounds3(end, end);
            Vector3 near = default, far = default, clearance = default;
            var overlapping = true;
            for (var axis = 0; axis < 3; axis++)
            {
                float min1 = first.Min[axis], max1 = first.Max[axis];
                float min2 = second.Min[axis], max2 = second.Max[axis];
                // Boxes at X 0..2 and 5..7 are apart on X: the gap runs from 2 to 5, a clearance
                // of 3.
                if (max1 < min2)
                {
                    near[axis] = max1; far[axis] = min2; clearance[axis] = min2 - max1;
                    overlapping = false;
                }
                else if (max2 < min1)
                {
                    near[axis] = min1; far[axis] = max2; clearance[axis] = min1 - max2;
                    overlapping = false;
                }
                else
                {
                    // Overlapping on this axis: both ends meet in the middle of the shared span.
                    var middle = (MathF.Max(min1, min2) + MathF.Min(max1, max2)) / 2f;
                    near[axis] = far[axis] = middle;
                }
            }
            // The gap is the straight-line length of the per-axis clearances, so boxes apart by 3
            // on X and 4 on Y are 5 apart.
            var size = clearance.Length();
            gap = new { distance = R(size), x = R(clearance.X), y = R(clearance.Y), z = R(clearance.Z), from = A(near), to = A(far), overlapping };
            if (show)
            {
                if (startBox is { } sb) v.Ai.Brackets(sb, AiPresence.Violet, 0, duration);
                if (endBox is { } eb) v.Ai.Brackets(eb, AiPresence.Violet, 0.1, duration);
                if (!overlapping) v.Ai.Measure(new[] { near, far }, new[] { "gap " + Metres(size) }, null, false, false, AiPresence.Amber, duration);
                else v.Ai.Measure(new[] { start, end }, new[] { "overlapping" }, null, false, false, AiPresence.Red, duration);
            }
        }
        else if (show)
        {
            var split = level > 0.05f && MathF.Abs(run.Z) > 0.05f;
            v.Ai.Measure(new[] { start, end }, split ? new[] { Metres(run.Length()), "flat " + Metres(level), "height " + Metres(MathF.Abs(run.Z)) } : new[] { Metres(run.Length()) },
                null, split, false, AiPresence.Cyan, duration);
        }

        return new
        {
            ok = true,
            from = new { at = A(start), name = startName },
            to = new { at = A(end), name = endName },
            distance = R(run.Length()), flat = R(level), rise = R(run.Z), heading = R(Heading(run)),
            pitch = R(MathF.Atan2(run.Z, level) * 180f / MathF.PI),
            gap,
            note = gap == null ? null : "distance is between the centres (of the boxes); gap is the clearance between the boxes (0 on axes where they overlap)."
        };
    }

    /// <summary>
    /// One end of a measure: a point, or an object id — which resolves to the centre of its box
    /// (its position when it has none), and the box rides along so a gap can be read off the boxes.
    /// </summary>
    private static (Vector3 Point, Bounds3? Box, string? Label) Endpoint(StudioSession s, JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.String)
        {
            var id = e.GetString()!;
            var placement = s.Document.TryGetObject(id) ?? throw new InvalidOperationException("No object " + id + ".");
            var box = s.GameBounds(placement);
            // An object has no single point: the centre of its box stands in.
            return (box?.Center ?? placement.Transform.Position, box, placement.Name);
        }
        return (PointOn(s, e), null, null);
    }
}
