using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Win32;
using LANVORIO.Core;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Render;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Foundation;

namespace LANVORIO.Studio;

/// <summary>Loopback control and screenshot surface.</summary>
sealed partial class Automation : IDisposable
{
    // ===== Spatial perception ==================================================
    // Measuring and annotating commands: they read the scene and draw the answer
    // on the viewport. They never edit the document.

    /// <summary>A ring of rays round a point, one every 360/N degrees, cast against
    /// the game's collision. Reports the distance to the first hit on each heading,
    /// the floor and ceiling straight below and above, the span across each pair of
    /// opposite rays, and the headings that hit nothing within range. When shown,
    /// each ray is drawn with its hit, together with the footprint of the ring.</summary>
    private static object MeasureSpace(StudioSession s, ViewportController v, JsonElement c)
    {
        var position   = c.GetProperty("position");
        // A two-number position goes to PointOn with height, 1.2 by default. Any other form goes
        // to PointOn with 0.
        var stand      = position.ValueKind == JsonValueKind.Array && position.GetArrayLength() == 2
            ? PointOn(s, position, Float(c, "height", 1.2f)) : PointOn(s, position, 0f);
        // Between 4 and 72 rays. Fewer than 4 leaves no opposite pairs, and more only adds rays.
        var n          = Math.Clamp(Int(c, "directions", 16), 4, 72);
        var max        = Math.Clamp(Float(c, "max_distance", 40f), 1f, 500f);
        var first      = Float(c, "heading", 0f);
        var ignore     = Ids(c, "ignore").ToHashSet(StringComparer.Ordinal);
        var show       = Show(c);
        var hold       = Math.Max(0f, Float(c, "duration", 20f));
        var distances  = new float?[n];
        var points     = new Vector3[n];
        var rays       = new object[n];
        for (var i = 0; i < n; i++)
        {
            // Headings step evenly from the first one. For example, first = 10 and n = 16 give 10,
            // 32.5, 55, and so on up to 347.5.
            var heading   = (first + i * 360f / n) % 360f;
            var direction = Direction(heading);
            var hit       = s.RaycastGame(stand, direction, max, ignore);
            distances[i]  = hit?.Metres;
            // A miss ends at max_distance, so every entry in points is filled and the footprint
            // stays closed.
            points[i]     = stand + direction * (hit?.Metres ?? max);
            rays[i]       = new { heading = R(heading), metres = hit is null ? (float?)null : R(hit.Value.Metres),
                                  end = hit is null ? null : A(points[i]), hit = hit?.Object };
            if (show)
                // The distance labels are only drawn when the ring is small enough to read.
                v.Ai.Ray(stand, points[i], hit is not null, default,
                        n <= 16 && hit is not null ? Metres(hit.Value.Metres) : null, i * 0.035, hold);
        }
        // Ceiling/floor: up and down the vertical, so the numbers a person asks
        // about ("can I stand here", "how much headroom do I have") have answers.
        var up   = s.RaycastGame(stand, Vector3.UnitZ, 200f, ignore);
        var down = s.RaycastGame(stand, -Vector3.UnitZ, 200f, ignore);
        // Z is up, so the floor is the stand height minus the downward distance. For example, z
        // 1.2 with a hit 1.2 m below gives a floor of 0.
        var floor   = down is null ? (float?)null : stand.Z - down.Value.Metres;
        var ceiling = up is null ? (float?)null : stand.Z + up.Value.Metres;
        // The span across a heading is its ray plus the opposite one.
        float? Across(int i) => distances[i] + distances[i + n / 2];
        // The narrowest of the opposite pairs is the number a person steps through.
        var pairs = Enumerable.Range(0, n / 2)
            .Select(i => (heading: (first + i * 360f / n) % 360f, across: Across(i)))
            .Where(p => p.across is not null).ToArray();
        // When no opposite pair hit on both sides, this stays default. Every later read of
        // narrowest is guarded by pairs.Length.
        var narrowest = pairs.Length == 0 ? default : pairs.MinBy(p => p.across);
        // Width and depth exist only when n is a multiple of 4, so that index n/4 falls exactly 90
        // degrees after the first heading. For example, with n = 16, index 4 is first + 90 and
        // index 0 is first + 0; each is summed with its opposite ray.
        var deep     = n % 4 == 0 ? Across(0) : null;
        var wide     = n % 4 == 0 ? Across(n / 4) : null;
        var open     = Enumerable.Range(0, n).Where(i => distances[i] is null).Select(i => R((first + i * 360f / n) % 360f)).ToArray();
        if (show)
        {
            // The label is width × depth when both are known, otherwise the narrowest span,
            // otherwise "open space". Height is appended only when both vertical rays hit.
            v.Ai.Footprint(stand, points,
                (deep is not null && wide is not null ? $"{wide:0.0} × {deep:0.0} m" : pairs.Length == 0 ? "open space" : $"narrowest {narrowest.across:0.0} m")
                + (up is null || down is null ? "" : $"  ·  height {ceiling!.Value - floor!.Value:0.00} m"),
                n * 0.035 + 0.25, hold);
            // The null-forgiving reads below are only reached when both vertical rays hit.
            if (up is not null && down is not null)
                // Ceiling above, floor below: the vertical bracket of the headroom.
                v.Ai.Measure(new[] { stand with { Z = floor!.Value }, stand with { Z = ceiling!.Value } }, new[] { "height " + Metres(ceiling.Value - floor.Value) }, null, false, false, AiPresence.Green, hold);
            else if (down is not null)
                // No ceiling is itself the answer (open air): say where the ground
                // was found rather than drawing a dangling line.
                v.Ai.Probe(stand, stand with { Z = floor!.Value }, true, $"floor z {floor.Value:0.00}", n * 0.035, hold);
        }
        return new
        {
            ok = true,
            position    = A(stand),
            floor       = floor is null ? null : new { z = R(floor.Value), metres = R(stand.Z - floor.Value), hit = down?.Object },
            ceiling     = ceiling is null ? null : new { z = R(ceiling.Value), metres = R(ceiling.Value - stand.Z), hit = up?.Object },
            height      = floor is null || ceiling is null ? (float?)null : R(ceiling.Value - floor.Value),
            width       = wide is null ? (float?)null : R(wide.Value),
            depth       = deep is null ? (float?)null : R(deep.Value),
            narrowest   = pairs.Length != 0 ? new { metres = R(narrowest.across.Value), heading = R(narrowest.heading) } : null,
            open_headings = open,
            note        = "headings: 0 = +Y (north), 90 = -X (west), counter-clockwise; widths add opposite rays; open_headings found nothing within max_distance (doorways, open air).",
            rays
        };
    }

    /// <summary>Free-form annotation: anything the agent identifies can be shown.
    /// Objects are outlined by their bounds; everything else is placed at the
    /// caller's points. <c>duration</c> sets how long items stay, for the whole
    /// command or for a single item.</summary>
    private static object Annotate(StudioSession s, ViewportController v, JsonElement c)
    {
        // Clearing happens before the new items are drawn, so a single command can replace the
        // annotations.
        var cleared = Flag(c, "clear") ? v.Ai.ClearAnnotations() : 0;
        var hold    = Math.Max(0f, Float(c, "duration", 30f));
        var done    = 0;
        // Only the first 300 items are read. A missing or non-array items list only clears.
        if (c.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray().Take(300))
            {
                var kind  = (Str(item, "type") ?? Str(item, "kind") ?? "point").ToLowerInvariant();
                var text  = Str(item, "text") ?? Str(item, "label");
                // An item's own numeric duration overrides the command's. Negatives become 0.
                var stays = item.TryGetProperty("duration", out var own) && own.ValueKind == JsonValueKind.Number
                    ? Math.Max(0, own.GetDouble()) : hold;
                // Pins default to amber and every other kind to cyan.
                var color = ColorOf(item, kind is "point" or "pin"
                    ? AiPresence.Amber : AiPresence.Cyan);
                switch (kind)
                {
                    case "point" or "pin":
                        v.Ai.Pin(PointOn(s, item.GetProperty("position")), text, color, stays);
                        break;
                    case "label" or "text":
                        v.Ai.Tag(PointOn(s, item.GetProperty("position")), text ?? "", color, stays);
                        break;
                    case "arrow":
                        v.Ai.Arrow(PointOn(s, item.GetProperty("from")), PointOn(s, item.GetProperty("to")), text, color, stays);
                        break;
                    case "line" or "path":
                    {
                        var points = item.GetProperty("points").EnumerateArray().Select(p => PointOn(s, p)).ToArray();
                        // Throwing aborts the command. Items drawn before this one stay on screen,
                        // but no count is returned.
                        if (points.Length < 2) throw new InvalidDataException("A line needs two points at least.");
                        v.Ai.Path(points, Flag(item, "closed"), text, color, stays);
                        break;
                    }
                    case "measure":
                    {
                        // The line between every pair of consecutive points, with its
                        // true length, so a distance asserted in the transcript is a
                        // distance that is on screen.
                        var points = item.GetProperty("points").EnumerateArray().Select(p => PointOn(s, p)).ToArray();
                        if (points.Length < 2) throw new InvalidDataException("A measure needs two points at least.");

                        // A closed measure of three or more points also labels the
                        // edge from the last point back to the first.
                        var closing = Flag(item, "closed") && points.Length >= 3;
                        // Open: one edge fewer than the points. Closed: as many edges as points,
                        // and the modulo sends the last edge back to point 0. For example, 3
                        // closed points give the edges 0–1, 1–2 and 2–0.
                        var edges   = closing ? points.Length : points.Length - 1;
                        var labels  = Enumerable.Range(0, edges).Select(i =>
                            $"{Vector3.Distance(points[i], points[(i + 1) % points.Length]):0.00} m").ToArray();
                        v.Ai.Measured(points, labels, text, closing, color, stays);
                        break;
                    }
                    case "box":
                    {
                        Bounds3 box;
                        // Min and Max accept corners given in either order. min/max wins over
                        // center/size.
                        if (OptV3(item, "min") is { } lo && OptV3(item, "max") is { } hi)
                            box = new Bounds3(Vector3.Min(lo, hi), Vector3.Max(lo, hi));
                        else if (OptV3(item, "center") is { } mid)
                        {
                            // With no size this is a 1 m cube.
                            var extent = Size(item);
                            box = new Bounds3(mid - extent / 2, mid + extent / 2);
                        }
                        else throw new InvalidDataException("A box needs min and max, or center and size.");
                        v.Ai.Box(box, text, color, stays);
                        break;
                    }
                    case "sphere" or "circle":
                        v.Ai.Globe(PointOn(s, item.GetProperty("center")), Float(item, "radius", 1f), text, color, stays);
                        break;
                    case "objects":
                        // Only the first box that has bounds carries the text. Ids without bounds
                        // are skipped silently.
                        var first = true;
                        foreach (var id in Ids(item, "ids").Take(200))
                            if (s.GroupBounds([id]) is { } box)
                            {
                                v.Ai.Box(box, first ? text : null, color, stays);
                                first = false;
                            }
                        break;
                    default:
                        throw new InvalidDataException($"Unknown annotation type {kind} (point, label, arrow, line, measure, box, sphere, objects).");
                }
                // This counts items, not shapes. An objects item counts once, even when it draws
                // no box.
                done++;
            }
        return new { ok = true, added = done, cleared, total = v.Ai.Count };
    }

    /// <summary>A number (uniform) or three.</summary>
    private static Vector3 Size(JsonElement item)
    {
        if (!item.TryGetProperty("size", out var value)) return Vector3.One;
        return value.ValueKind == JsonValueKind.Number ? new Vector3(value.GetSingle()) : V3(value);
    }

    /// <summary>A colour as three 0..1 numbers, or a small set of names — enough to
    /// tell a measurement from a boundary, which is all the caller needs to say.</summary>
    private static Vector4 ColorOf(JsonElement item, Vector4 fallback)
    {
        if (!item.TryGetProperty("color", out var value)) return fallback;
        // At least three numbers are read, and alpha is always 1. A fourth number is ignored.
        if (value.ValueKind == JsonValueKind.Array && value.GetArrayLength() >= 3)
            return new Vector4(value[0].GetSingle(), value[1].GetSingle(), value[2].GetSingle(), 1);
        // A #rrggbb hex string is accepted as well as the names.
        var name = value.GetString()?.Trim().ToLowerInvariant() ?? "";
        // Exactly "#" plus six hex digits. For example, "#ff8000" gives 1, 128/255 ≈ 0.502, 0. A
        // name not listed below falls back to the caller's colour.
        if (name.StartsWith('#') && name.Length == 7
                && int.TryParse(name[1..], NumberStyles.HexNumber, null, out var hex))
            return new Vector4(((hex >> 16) & 0xFF) / 255f, ((hex >> 8) & 0xFF) / 255f, (hex & 0xFF) / 255f, 1);
        return name switch
        {
            "cyan" or "blue" => AiPresence.Cyan, "violet" or "purple" => AiPresence.Violet,
            "orange" or "yellow" or "amber" => AiPresence.Amber, "green" => AiPresence.Green,
            "red" => AiPresence.Red, "white" => AiPresence.White, _ => fallback,
        };
    }

    /// <summary>The queried region, plus a bracket on the first 120 objects the
    /// query found, so a wide net reads as counted rather than painted.</summary>
    private static void ShowRegion(ViewportController v, StudioSession.RegionQuery q,
                                   IEnumerable<ScenePlacement> found, Vector4 color)
    {
        // Box bounds win over a sphere when both are set. Corners may come in either order.
        if (q.Min is { } lo && q.Max is { } hi)
            v.Ai.Region(Vector3.Min(lo, hi), Vector3.Max(lo, hi), color, 3.5);
        else if (q.Center is { } at)
            v.Ai.Sphere(at, q.Radius, color, 3.5);
        var index = 0;
        // Brackets stagger 0.012 s apart. The 120th starts at 0.25 + 119 × 0.012 ≈ 1.68 s.
        foreach (var placement in found.Take(120))
            if (v.Session.GameBounds(placement) is { } box)
                v.Ai.Brackets(box, color, 0.25 + index++ * 0.012, 3.5);
    }

    private static Bounds3[] BoundsOf(StudioSession s, IEnumerable<string> ids)
        => ids.Take(300).Select(id => s.Document.TryGetObject(id))
              .OfType<ScenePlacement>().Select(s.GameBounds).OfType<Bounds3>().ToArray();

    private static void ShowRemoved(ViewportController v, Bounds3[] boxes)
    {
        // The start delay stops growing at 0.8 s, reached at the 41st box (i = 40). Boxes after
        // that flash together.
        for (var i = 0; i < boxes.Length; i++)
            v.Ai.Flash(boxes[i], AiPresence.Red, true, Math.Min(0.8, i * 0.02), 2.4);
    }

    /// <summary>A short green (created) or cyan (changed) flash on the objects an
    /// API mutation touched.</summary>
    private void ShowEdit(string op, JsonElement command, string reply)
    {
        // Without a viewport, or when show is off, the edit is not marked.
        if (_window.Controller is not { } v || !Show(command)) return;
        Vector4 color;
        var ids = new List<string>();
        switch (op)
        {
            case "api.place" or "api.elements.add" or "api.prefab.place" or "api.duplicate"
              or "api.collisions.add" or "api.collisions.fit" or "api.occlusion.expand":
                color = AiPresence.Green;
                // Created ids exist only in the reply. Each listed field is read, and entries that
                // are not strings are skipped.
                using (var doc = JsonDocument.Parse(reply))
                    foreach (var name in new[] { "ids", "created", "element_ids", "collision_ids" })
                        if (doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array)
                            ids.AddRange(value.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                                .Select(x => x.GetString()!));
                break;
            case "api.transform":
                color = AiPresence.Cyan;
                // Transforms report no ids, so they come from the command's ids and its items.
                ids.AddRange(Ids(command, "ids"));
                if (command.TryGetProperty("items", out var transforms) && transforms.ValueKind == JsonValueKind.Array)
                    ids.AddRange(transforms.EnumerateArray().Select(x => Str(x, "id")).OfType<string>());
                break;
            case "api.occlusion.mesh" or "api.elements.edit" or "api.collisions.edit" or "api.collisions.game":
                color = AiPresence.Cyan;
                if (Str(command, "id") is { } one) ids.Add(one);
                break;
            default: return;
        }
        var shown = 0;
        // Ordinal Distinct makes an id listed under two reply fields flash once. At most 300 are
        // shown.
        foreach (var id in ((IEnumerable<string>)ids).Distinct(StringComparer.Ordinal).Take(300))
            if (v.Session.Document.TryGetObject(id) is { } placement)
            {
                // An object without game bounds still flashes, as a 0.6 m cube centred on its
                // position.
                var bounds = v.Session.GameBounds(placement)
                    ?? new Bounds3(placement.Transform.Position - new Vector3(0.3f),
                                   placement.Transform.Position + new Vector3(0.3f));
                // The delay caps at 1.0 s, so from the 35th shown object onwards flashes start
                // together. shown only grows for objects that are found.
                v.Ai.Flash(bounds, color, false, Math.Min(1.0, shown++ * 0.03), 2.4);
            }
    }

    /// <summary>
    /// Three decimals, so a metre value keeps millimetres.
    /// </summary>
    private static float R(float v) => MathF.Round(v, 3);

    private static float[] A(Vector3 v) => new[] { R(v.X), R(v.Y), R(v.Z) };

    private static object Euler(Quaternion q)
    {
        var angles = EulerAngles.FromQuaternion(q);
        return new { yaw = MathF.Round(angles.Yaw, 2), pitch = MathF.Round(angles.Pitch, 2), roll = MathF.Round(angles.Roll, 2) };
    }

    private object Status(StudioSession s, ViewportController v)
        => new
        {
            ok = true,
            game = s.Index?.GameDirectory,
            indexed = s.Index is not null,
            busy = s.Busy,
            status = s.Status,
            error = s.Error,
            project = new
            {
                id = s.Document.Project.Id,
                name = s.Document.Project.Name,
                path = s.ProjectPath,
                dirty = s.Document.IsDirty,
                undo = s.Document.UndoName,
                can_undo = s.Document.CanUndo,
                can_redo = s.Document.CanRedo
            },
            camera = CameraInfo(s),
            selected = s.SelectedIds.Take(50).ToArray(),
            selected_count = s.SelectedIds.Count,
            layer = s.Layer.ToString(),
            streaming = Streaming(s, v),
            viewport = new { width = (int)v.ViewportPixels.X, height = (int)v.ViewportPixels.Y, fps = Math.Round(v.FramesPerSecond, 1) },
            ai = v.Ai.State()
        };

    private static object CameraInfo(StudioSession s)
    {
        var (position, yaw, pitch, forward) = s.CameraGame();
        return new
        {
            position = A(position),
            yaw = MathF.Round(yaw, 2),
            pitch = MathF.Round(pitch, 2),
            forward = A(forward),
            fov = MathF.Round(s.Camera.FieldOfView, 1)
        };
    }

    private static object Streaming(StudioSession s, ViewportController v)
    {
        var metrics = s.StreamMetrics;
        return new
        {
            idle = IsIdle(s, v),
            resident_sectors = metrics?.ResidentSectors ?? 0,
            pending_sectors = metrics?.PendingSectors ?? 0,
            pending_meshes = metrics?.PendingMeshes ?? 0,
            pending_uploads = v.Renderer.PendingWorldUploads
        };
    }

    private static bool IsIdle(StudioSession s, ViewportController v)
    {
        var metrics = s.StreamMetrics;
        // Missing metrics count as busy, not idle, so WaitIdle returns false on timeout when no
        // metrics appear, even though Streaming reports zero pending counts.
        return metrics is not null && metrics.PendingSectors == 0 && metrics.PendingMeshes == 0
            && metrics.ActiveWorkers == 0 && v.Renderer.PendingWorldUploads == 0;
    }

    /// <summary>Waits until streaming has been idle for three checks in a row, or
    /// the timeout has passed.</summary>
    private static async Task<bool> WaitIdle(ViewportController v, int timeoutMs)
    {
        var timer = Stopwatch.StartNew();
        var quiet = 0;
        // The first check is always 150 ms after the call. Because the timeout is only tested
        // after this delay, a timeout of zero or less still waits that long before returning
        // false.
        await Task.Delay(150);
        while (timer.ElapsedMilliseconds < timeoutMs)
        {
            if (IsIdle(v.Session, v))
            {
                // Any busy check resets the count. The earliest success is about 350 ms after the
                // call: the 150 ms lead-in plus two 100 ms gaps.
                if (++quiet >= 3) return true;
            }
            else quiet = 0;
            await Task.Delay(100);
        }
        return false;
    }
}
