/*
 * Handles automation requests for the outliner, the camera, screenshots and pixel picking, each
 * reading loosely typed options from a JsonElement and acting on a StudioSession. Outliner
 * resolves an optional target folder, applies one action and returns a snapshot of all folders and
 * items. Screenshot runs ApplyCamera, clears the selection for the capture, waits for the
 * viewport, downscales the RGBA capture, can draw numbered labels by projecting object centres
 * through the rendered camera, and saves a PNG or JPEG. PickPixel turns an image pixel back into a
 * viewport ray and raycasts. Str, Ids and Rotation return null or empty when a key is missing or
 * has the wrong JSON kind.
 */
using System.Numerics;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

/// <summary>
/// Drives the same session the panels drive; actions return structured results so a caller never has to parse log text.
/// </summary>
internal sealed partial class Automation : IDisposable
{
    /// <summary>
    /// Resolves the folder, runs one action, throws if it reports failure, and then returns the
    /// same snapshot for every action, "list" included.
    /// </summary>
    private static object Outliner(StudioSession s, JsonElement c)
    {
        var action = Str(c, "action") ?? "list";
        var ids = Ids(c, "ids").ToList();
        // Ids with the "f:" prefix are folders and the rest are objects; both lists keep the
        // request's order.
        var objects = ids.Where(id => !id.StartsWith("f:", StringComparison.Ordinal)).ToList();
        var folders = ids.Where(id => id.StartsWith("f:", StringComparison.Ordinal)).ToList();
        var where = Str(c, "folder");
        string? folder = string.IsNullOrEmpty(where) ? null : where;
        // A folder given as a path is matched against PathOf with " / " turned into "/", ignoring
        // case and outer slashes: "/Props/Trees/" matches "Props / Trees". An unknown path throws
        // before anything changes, and an empty or missing folder becomes null.
        if (folder != null && !folder.StartsWith("f:", StringComparison.Ordinal))
        {
            folder = s.Outliner.Folders.Values.FirstOrDefault(x =>
                string.Equals(s.Outliner.PathOf(x.Id).Replace(" / ", "/"), folder.Trim('/'), StringComparison.OrdinalIgnoreCase))?.Id
                ?? throw new InvalidOperationException($"No folder {folder}.");
        }

        bool ok = true;
        string? created = null;
        switch (action)
        {
            case "new_folder":
                created = s.NewFolder(Str(c, "name") ?? "Folder", folder, objects, folders);
                ok = created != null;
                if (ok && Str(c, "color") is { } tint) ok = s.SetColor([], [created!], tint);
                break;
            case "move":
                ok = s.MoveInto(objects, folders, folder, Str(c, "before"));
                break;
            case "rename":
                // Rename needs exactly one id; any other count sets ok to false and the call
                // throws.
                ok = ids.Count == 1 && s.Rename(ids[0], Str(c, "name") ?? "");
                break;
            case "color":
                ok = s.SetColor(objects, folders, Str(c, "color"));
                break;
            case "delete_folder":
                ok = ids.Count == 1 && s.DeleteFolder(ids[0],
                    c.TryGetProperty("with_contents", out var wc) && wc.ValueKind == JsonValueKind.True);
                break;
            case "active":
                s.ActiveFolder = folder;
                // Sets the active folder, which is null when no folder was given, and increments
                // OutlinerVersion.
                s.OutlinerVersion++;
                break;
            case "list": break;
            default: throw new ArgumentException($"Unknown outliner action {action}");
        }
        // The session's Error text is preferred when it is non-empty.
        if (!ok) throw new InvalidOperationException(s.Error.Length > 0 ? s.Error : "The outliner change failed.");

        var model = s.Outliner;
        // The limit caps only the items array; total_items still counts every item and folders are
        // never capped. A number that does not fit an int makes GetInt32 throw.
        int limit = c.TryGetProperty("limit", out var l2) && l2.ValueKind == JsonValueKind.Number ? l2.GetInt32() : 500;
        var items = s.OutlinerItems();
        return new
        {
            ok = true,
            created,
            active_folder = s.ActiveFolder,
            folders = model.Folders.Values.OrderBy(x => model.PathOf(x.Id), StringComparer.OrdinalIgnoreCase).Select(x => new
            {
                id = x.Id,
                name = x.Name,
                path = model.PathOf(x.Id),
                parent = x.Parent,
                color = x.Color,
                objects = s.ObjectsIn(x.Id).Count,
            }).ToArray(),
            total_items = items.Count,
            items = items.Take(limit).Select(i => new
            {
                id = i.Id,
                name = i.Name,
                kind = i.Kind.ToString(),
                folder = model.FolderOf(i.Id),
                color = model.EntryOf(i.Id).Color,
                hidden = model.EntryOf(i.Id).Hidden ? true : (bool?)null,
            }).ToArray(),
        };
    }

    // ---- helpers ----

    private static string? Str(JsonElement c, string key) =>
        c.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static IEnumerable<string> Ids(JsonElement c, string key)
    {
        if (!c.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Array) return [];
        // A null element is dropped, but a non-string element such as a number makes GetString
        // throw.
        return v.EnumerateArray().Select(x => x.GetString()).Where(x => x != null)!;
    }

    /// <summary>Accepts a yaw number, [x,y,z,w], [yaw,pitch,roll], or {yaw,pitch,roll} degrees.</summary>
    private static Quaternion? Rotation(JsonElement c, string key = "rotation")
    {
        // Without the key, a top-level numeric yaw is used, and otherwise the result is null.
        if (!c.TryGetProperty(key, out var r))
        {
            // A bare `yaw` is accepted too.
            return OptFloat(c, "yaw") is { } yaw ? new EulerAngles(yaw, 0, 0).ToQuaternion() : null;
        }
        // A number is yaw only; four numbers are a quaternion, normalized; three are yaw, pitch,
        // roll; an object's missing parts default to 0. Any other kind or array length, such as
        // two numbers, gives null.
        return r.ValueKind switch
        {
            JsonValueKind.Number => new EulerAngles(r.GetSingle(), 0, 0).ToQuaternion(),
            JsonValueKind.Array when r.GetArrayLength() == 4 => Quaternion.Normalize(new Quaternion(r[0].GetSingle(), r[1].GetSingle(), r[2].GetSingle(), r[3].GetSingle())),
            JsonValueKind.Array when r.GetArrayLength() == 3 => new EulerAngles(r[0].GetSingle(), r[1].GetSingle(), r[2].GetSingle()).ToQuaternion(),
            JsonValueKind.Object => new EulerAngles(OptFloat(r, "yaw") ?? 0, OptFloat(r, "pitch") ?? 0, OptFloat(r, "roll") ?? 0).ToQuaternion(),
            _ => null,
        };
    }

    /// <summary>A number scales uniformly; an array/object scales per axis.</summary>
    private static Vector3? Scale(JsonElement c)
    {
        if (!c.TryGetProperty("scale", out var s)) return null;
        // A number gives a uniform vector, so 2 becomes (2,2,2).
        return s.ValueKind == JsonValueKind.Number ? new Vector3(s.GetSingle()) : V3(s);
    }

    /// <summary>
    /// The radius defaults to 30 and an empty kinds set becomes null. Text is split into lowercase
    /// words. The two flags after the text are true for source "all" or "game" and for "all" or
    /// "project", so any other source value sets both false. A non-boolean include_deleted makes
    /// GetBoolean throw.
    /// </summary>
    private static StudioSession.RegionQuery Region(StudioSession s, JsonElement c) => new(
        OptV3(c, "center"), Float(c, "radius", 30f), OptV3(c, "min"), OptV3(c, "max"),
        Ids(c, "kinds").Select(k => k.ToLowerInvariant()).ToHashSet() is { Count: > 0 } k1 ? k1 : null,
        (Str(c, "text") ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries),
        (Str(c, "source") ?? "all") is "all" or "game", (Str(c, "source") ?? "all") is "all" or "project",
        c.TryGetProperty("include_deleted", out var dl) && dl.GetBoolean(), false);

    /// <summary>Start of the range in a sorted id array where ids begin with the given prefix.</summary>
    private static int LowerBound(string[] sorted, string prefix)
    {
        // Binary search for the first entry not less than the prefix under ordinal ignore-case
        // order; the array must be sorted the same way. For ["a","b1","b2","c"] and prefix "b" it
        // returns 1, for an empty array 0, and when every entry is smaller it returns Length.
        int lo = 0, hi = sorted.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (string.Compare(sorted[mid], prefix, StringComparison.OrdinalIgnoreCase) < 0) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    private static void ApplyCamera(StudioSession s, JsonElement c)
    {
        // The current game-space pose supplies every value the request leaves out.
        var (pos, head, pitch, _) = s.CameraGame();
        // The field of view is set first because the framing distance below reads it.
        if (OptFloat(c, "fov") is { } f) s.Camera.FieldOfView = f;
        // A look-at shot: an explicit point or a set of frame ids — distance defaults to framing them.
        var target = OptV3(c, "position");
        float? heading = OptFloat(c, "heading");
        float? pitchOpt = OptFloat(c, "pitch");
        float distance = Float(c, "distance", 12f);
        Vector3? lookAt = OptV3(c, "look_at");
        if (c.TryGetProperty("frame_ids", out var frameIds) && frameIds.ValueKind == JsonValueKind.Array)
        {
            var boxes = frameIds.EnumerateArray()
                .Select(x => s.Document.TryGetObject(x.GetString())).OfType<ScenePlacement>()
                .Select(o => s.GameBounds(o) is { } b ? b : new Bounds3(o.Transform.Position - Vector3.One, o.Transform.Position + Vector3.One))
                .ToArray();
            if (boxes.Length > 0)
            {
                var all = new Bounds3(boxes.Aggregate(boxes[0].Min, (a, b) => Vector3.Min(a, b.Min)), boxes.Aggregate(boxes[0].Max, (a, b) => Vector3.Max(a, b.Max)));
                lookAt = all.Center;
                // The distance is 2.4 times the union's radius, scaled by tan 22.5° over tan of
                // half the field of view, which is in degrees, with a floor of 3. Radius 5 at 45°
                // gives 12, and the same radius at 90° gives about 4.97, so the floor does not
                // apply.
                distance = Math.Max(3, all.Radius * 2.4f * MathF.Tan(MathF.PI / 8) / MathF.Tan(s.Camera.FieldOfView * MathF.PI / 360));
            }
        }
        // Framed ids override look_at. After the eye is placed, heading and pitch are always
        // recomputed to face the point, so any heading or pitch in the request only places the
        // eye.
        if (lookAt is { } at)
        {
            if (target is null)
            {
                // Pitch defaults to the current pitch, capped at -15°. The eye is set distance
                // back along (-sin h·cos p, cos h·cos p, sin p): heading 0, pitch -30 and distance
                // 12 put it at the point plus (0, -10.39, 6).
                float h = (heading ?? head) * MathF.PI / 180, p = (pitchOpt ?? Math.Min(pitch, -15)) * MathF.PI / 180;
                target = at - new Vector3(-MathF.Sin(h) * MathF.Cos(p), MathF.Cos(h) * MathF.Cos(p), MathF.Sin(p)) * distance;
            }
            (heading, pitchOpt) = StudioSession.HeadingTowards(target.Value, at);
        }
        // The pose is set only when position, heading or pitch resolved; a fov-only request
        // changes just the field of view.
        if (target.HasValue || heading.HasValue || pitchOpt.HasValue)
        {
            s.SetCameraGame(target ?? pos, heading ?? head, pitchOpt ?? pitch);
        }
    }

    /// <summary>
    /// Captures the viewport to a file and returns the saved size, the source size, the idle flag,
    /// the camera and the labels placed.
    /// </summary>
    private async Task<object> Screenshot(StudioSession s, Viewport.ViewportController v, JsonElement c)
    {
        // The pose is recorded so a move of more than 0.5 in position or 0.03 in yaw or pitch can
        // be reported to the viewport.
        var before = (s.Camera.Eye, s.Camera.Yaw, s.Camera.Pitch);
        ApplyCamera(s, c);
        if (Vector3.Distance(before.Eye, s.Camera.Eye) > 0.5f || MathF.Abs(before.Yaw - s.Camera.Yaw) > 0.03f || MathF.Abs(before.Pitch - s.Camera.Pitch) > 0.03f)
        {
            // Let the viewport know the camera moved before capturing.
            v.Ai.CameraMoved();
        }
        // Deselect for the shot so gizmos don't leak into the imagery — unless the caller wants them (`show_selection`).
        var selection = c.TryGetProperty("show_selection", out var ss) && ss.GetBoolean() ? [] : s.SelectedIds.ToArray();
        // The saved selection is restored in the finally block, even if waiting or capturing
        // throws.
        if (selection.Length > 0) s.Select(null);
        bool idle;
        (byte[] rgba, int W, int H) shot;
        try
        {
            // With wait set to false the idle state is only checked; otherwise the call waits up
            // to timeout_ms, 20000 by default, and the result goes into idle.
            idle = c.TryGetProperty("wait", out var w) && !w.GetBoolean()
                ? IsIdle(s, v)
                : await WaitIdle(v, Int(c, "timeout_ms", 20000));
            // Let in-flight image compositions land before capturing.
            await Task.Delay(120);
            shot = v.Renderer.Capture(true);
            v.Ai.Shutter();
        }
        finally
        {
            if (selection.Length > 0) s.SelectMany(selection);
        }

        // Path is required, since GetProperty throws without it; a relative path resolves against
        // the current directory.
        var path = Path.GetFullPath(c.GetProperty("path").GetString()!);
        // The width defaults to 1280 and is clamped to 160–3840.
        int maxW = Math.Clamp(Int(c, "max_width", 1280), 160, 3840);
        // Optional numbered labels: a marker at each listed object that lands in shot, or at named objects near the camera (`labels`).
        // Numbers are 1-based.
        var labels = new List<Label>();
        // When label_ids is present it wins, even if empty. Otherwise labels true takes named
        // objects found within 150 of the camera, up to 4000 results.
        var labelIds = c.TryGetProperty("label_ids", out var explicitLabels) ? Ids(c, "label_ids").ToList()
            : c.TryGetProperty("labels", out var wantLabels) && wantLabels.GetBoolean()
                ? s.QueryRegion(new StudioSession.RegionQuery(LANVORIO.Core.Coordinates.ViewToGame(s.Camera.Eye), 150, null, null, null, [], true, true, false, false), 4000).Found
                    .Where(o => !string.IsNullOrEmpty(o.Name)).Select(o => o.Id).ToList()
                : new List<string>();
        // Without a rendered camera, no labels are drawn.
        var frame = v.Renderer.RenderedWorldCamera;
        using var bitmap = new System.Drawing.Bitmap(shot.W, shot.H, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        var lockData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, shot.W, shot.H),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        try
        {
            // Rows are copied one by one because the bitmap stride can be wider than W*4 bytes.
            for (int y = 0; y < shot.H; y++)
                System.Runtime.InteropServices.Marshal.Copy(shot.rgba, y * shot.W * 4, lockData.Scan0 + y * lockData.Stride, shot.W * 4);
        }
        finally { bitmap.UnlockBits(lockData); }

        // The image is only ever shrunk: 1920×1080 with max 1280 scales by 2/3 to 1280×720.
        float scale = Math.Min(1, (float)maxW / shot.W);
        int W = Math.Max(1, (int)(shot.W * scale)), H = Math.Max(1, (int)(shot.H * scale));
        using var small = new System.Drawing.Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var gfx = System.Drawing.Graphics.FromImage(small))
        {
            gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            gfx.DrawImage(bitmap, 0, 0, W, H);
            if (frame != null && labelIds.Count > 0)
            {
                // Project each labelled object's centre into the downscaled shot so the numbers sit on the rendered imagery.
                var projection = frame.Value.View * frame.Value.Projection;
                using var font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold);
                using var back = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(200, 20, 24, 32));
                using var ink = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 255, 214, 64));
                foreach (var id in labelIds)
                {
                    // At most 60 labels are placed.
                    if (labels.Count >= 60) break; // Budgeted — a labelled shot wants clarity over exhaustiveness.
                    var o = s.Document.TryGetObject(id);
                    if (o is null || o.Deleted) continue;
                    var b = s.GameBounds(o);
                    // The point is taken relative to the frame origin, as in PickPixel.
                    var world = LANVORIO.Core.Coordinates.GameToView(b?.Center ?? o.Transform.Position) - frame.Value.Origin;
                    var clip = Vector4.Transform(new Vector4(world, 1), projection);
                    // Points whose clip w is at most 0.05 are skipped, since their division below
                    // would be unstable or mirrored.
                    if (clip.W <= 0.05f) continue;
                    // Clip space maps to image pixels with y flipped, so x/w = 0 lands at W/2.
                    float x = (clip.X / clip.W + 1) / 2 * W, y = (1 - clip.Y / clip.W) / 2 * H;
                    if (x < 0 || y < 0 || x >= W || y >= H) continue;
                    // Numbers count only placed labels, so skipped ids leave no gaps.
                    int number = labels.Count + 1;
                    string text = number.ToString();
                    var size = gfx.MeasureString(text, font);
                    gfx.FillEllipse(back, x - size.Width / 2 - 3, y - size.Height / 2 - 1, size.Width + 6, size.Height + 2);
                    gfx.DrawString(text, font, ink, x - size.Width / 2, y - size.Height / 2);
                    labels.Add(new Label(number, id, o.Name, (int)x, (int)y));
                }
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Any other extension is saved as JPEG, with quality defaulting to 85 and clamped to
        // 30–100.
        if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) small.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        else
        {
            var jpeg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using var parms = new System.Drawing.Imaging.EncoderParameters(1);
            parms.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Clamp(Int(c, "quality", 85), 30, 100));
            small.Save(path, jpeg, parms);
        }

        return new { ok = true, path, width = W, height = H, source = new { width = shot.W, height = shot.H },
                     idle, camera = CameraInfo(s), labels };
    }

    /// <summary>Image pixel → the object and the game-space point under it.</summary>
    private static (string Id, Vector3 Point)? PickPixel(StudioSession s, Viewport.ViewportController v, Vector2 pixel, Vector2 image)
    {
        // Without a rendered camera frame there is nothing to pick.
        if (v.Renderer.RenderedWorldCamera is not { } frame) return null;
        var viewport = v.ViewportPixels;
        // The image pixel is scaled to viewport pixels: (640,360) in a 1280×720 image on a
        // 1920×1080 viewport becomes (960,540).
        var ray = LANVORIO.Core.ScenePicking.ViewRay(new Vector2(pixel.X * viewport.X / image.X, pixel.Y * viewport.Y / image.Y), viewport, frame.View, frame.Projection);
        var origin = LANVORIO.Core.Coordinates.ViewToGame(ray.Origin + frame.Origin);
        var direction = LANVORIO.Core.Coordinates.ViewToGame(ray.Direction);
        // Objects hidden up close (a near-hide distance beyond the hit) are skipped so the pick lands on what is actually visible.
        var skipped = new HashSet<string>(StringComparer.Ordinal);
        // Up to 16 hits can be skipped before giving up; each raycast reaches 2000.
        for (int step = 0; step < 16; step++)
        {
            if (s.RaycastGame(origin, direction, 2000, skipped, s.PickFronts) is not { } hit) return null;
            var original = s.Document.TryGetObject(hit.Object)?.Original;
            var placement = original is { NearHideDistance: > 0 } ? original : null;
            // A hit is kept when its object has no near-hide distance or lies beyond it; the point
            // is measured along the normalized direction.
            if (placement is null || hit.Metres > placement.NearHideDistance)
                return (hit.Object, origin + Vector3.Normalize(direction) * hit.Metres);
            skipped.Add(hit.Object);
        }
        return null;
    }
}
