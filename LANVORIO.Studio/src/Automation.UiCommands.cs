/*
 * Turns one JSON automation command into calls on the studio window, its viewport controller and
 * the session that controller holds, and returns an anonymous object that becomes the reply.
 * Execute reads "op", hands every name starting with "api." to a separate overload, and otherwise
 * picks a case from one large switch. Required parameters are read with GetProperty, so a missing
 * one throws, while optional ones go through TryGetProperty or the Str and Int helpers with
 * defaults. Many editing cases call a session method and then build ok from the session's Error
 * and Status, so the reply reflects whatever those hold right after that call. Pointer-driven
 * cases move the viewport's simulated pointer first, and some wait with Task.Delay before reading
 * hover state, so the order pointer, pause, read matters.
 */
using ImGuiNET;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using LANVORIO.Core;
using LANVORIO.Export;
using LANVORIO.Render;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using System.Collections.Immutable;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.System;
using WinRT;

namespace LANVORIO.Studio;

internal sealed partial class Automation
{
    /// <summary>
    /// Runs one automation command named by "op" and returns an anonymous object that becomes the
    /// JSON report. Commands that only `break` fall through to a bare { ok = true }. Unknown ops
    /// and failed lookups throw instead of returning ok = false.
    /// </summary>
    private async Task<object> Execute(JsonElement o)
    {
        // Every command needs the viewport, "status" included, so nothing can be queried before
        // the controller exists.
        ViewportController v = _window.Controller ?? throw new InvalidOperationException("Viewport not ready.");
        // The session is taken from the controller, not from the window, so every case below reads
        // and changes the one session that controller holds. Selection, Status and Error left by
        // one command are still there when the next command runs, which is why several cases
        // select an object first and then act on the selection.
        LANVORIO.Studio.Session.StudioSession s = v.Session;
        // "op" is required: a missing key throws from GetProperty, and a JSON null gives a null
        // string that fails on the StartsWith below.
        string operation = o.GetProperty("op").GetString();
        // The "api." family is routed away before any local helper or switch case runs. The match
        // is ordinal, so the prefix is case-sensitive.
        if (operation.StartsWith("api.", StringComparison.Ordinal))
            return await Execute(v, operation, o);

        // Reads a required number as double and narrows it to float. A missing key or a non-number
        // throws.
        float Dbl(string name) => (float)o.GetProperty(name).GetDouble();
        // Each element must be an array whose first three entries are numbers; any further entries
        // are ignored.
        System.Numerics.Vector3[] Points(string name) => o.GetProperty(name).EnumerateArray()
            .Select(p => new System.Numerics.Vector3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle())).ToArray();
        // Passes the currently selected elevator floor as the fallback, so floor actions without
        // "floor" act on the selected one.
        int FloorIndex() => Int(o, "floor", s.SelectedElevatorFloor);
        // Reads the required "position" array as three numbers. A missing key throws from
        // GetProperty, and an array with fewer than three entries throws when it is indexed. Only
        // the elevator "create" and "move" actions use it.
        System.Numerics.Vector3 PositionArg()
        {
            JsonElement p = o.GetProperty("position");
            return new System.Numerics.Vector3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle());
        }

        // Each case either returns its own report or breaks out to the shared { ok = true } at the
        // end. A name that matches no case reaches the default branch and throws, so a typo in
        // "op" never passes silently.
        switch (operation)
        {
            // A read-only snapshot: nothing here changes the session, the viewport or the window,
            // so it can be polled as often as needed while other commands run.
            case "status":
            {
                // The camera is reported in game coordinates, not view space.
                System.Numerics.Vector3 r = Coordinates.ViewToGame(s.Camera.Eye);
                // hasGame is true once the session has an archive index. committedMB shifts the
                // managed byte count right by 20, so 3,145,728 bytes reports 3 and anything under
                // one mebibyte reports 0. The cpuMs block mixes session timings (plan, advance,
                // attach, publish) with viewport timings (navigate through present).
                return new
                {
                    ok = true,
                    status = s.Status,
                    error = s.Error,
                    busy = s.Busy,
                    hasGame = s.Index != null,
                    fps = v.FramesPerSecond,
                    frameMs = v.FrameMilliseconds,
                    camera = new[] { r.X, r.Y, r.Z }, yaw = s.Camera.Yaw, pitch = s.Camera.Pitch, fov = s.Camera.FieldOfView,
                    alwaysLogos = App.SplashState,
                    logos = App.SplashLogos,
                    selected = s.SelectedId,
                    tool = v.Tool.ToString(),
                    navigation = v.Navigation.ToString(),
                    visible = v.Renderer.VisiblePlacements,
                    drawCalls = v.Renderer.DrawCalls,
                    lightGradients = v.Renderer.LightGradientDraws,
                    pendingUploads = v.Renderer.PendingWorldUploads,
                    stream = s.StreamMetrics,
                    objects = s.Document.Objects().Count(),
                    gizmo = new { active = v.GizmoActive, vertices = v.OverlayVertices, hot = v.GizmoHot },
                    memory = new
                    {
                        pausedMs = System.GC.GetTotalPauseDuration().TotalMilliseconds,
                        gen0 = System.GC.CollectionCount(0),
                        gen1 = System.GC.CollectionCount(1),
                        gen2 = System.GC.CollectionCount(2),
                        committedMB = System.GC.GetTotalMemory(false) >> 20,
                        peakFrameMs = v.MaxFrameMilliseconds
                    },
                    dirty = s.Document.IsDirty,
                    cacheHits = s.CacheHits,
                    cpuMs = new { plan = s.PlanMilliseconds, advance = s.AdvanceMilliseconds, attach = s.AttachMilliseconds, publish = s.PublishMilliseconds, navigate = v.NavigateMilliseconds, tick = v.TickMilliseconds, upload = v.UploadMilliseconds, scene = v.SceneMilliseconds, overlay = v.OverlayMilliseconds, present = v.PresentMilliseconds }
                };
            }

            // "path" is required. The open is awaited, so the reply is sent only after the
            // window's OpenGame task has completed.
            case "open-game":
                await _window.OpenGame(o.GetProperty("path").GetString());
                break;

            case "goto":
            {
                // The field of view is set before the move. Omitted yaw and pitch keep the current
                // camera orientation.
                if (o.TryGetProperty("fov", out JsonElement jf)) s.Camera.FieldOfView = jf.GetSingle();
                // x, y and z are required and each is read as a double then narrowed to float by
                // Dbl. If one of them is missing the command throws here, after the field of view
                // above has already changed. The bookmark is always labelled "Automation".
                s.GoTo(new CameraBookmark("Automation", Dbl("x"), Dbl("y"), Dbl("z"),
                    o.TryGetProperty("yaw", out JsonElement jy) ? jy.GetSingle() : s.Camera.Yaw,
                    o.TryGetProperty("pitch", out JsonElement jp) ? jp.GetSingle() : s.Camera.Pitch));
                break;
            }

            case "wheel":
            {
                // "delta" is a required integer and "ctrl" is off unless sent as true. The field
                // of view and fly speed are read after the wheel step, so the reply shows their
                // values once the step has been applied.
                v.Wheel(o.GetProperty("delta").GetInt32(), o.TryGetProperty("ctrl", out JsonElement jc) && jc.GetBoolean());
                return new { ok = true, fov = s.Camera.FieldOfView, flySpeed = v.FlySpeed };
            }

            case "tab":
                // "name" is required and is passed to the window as sent; the window decides which
                // tab it matches.
                _window.ShowTab(o.GetProperty("name").GetString());
                break;

            case "menus":
            {
                // Starts true so that a command that only closes, or that sends neither "close"
                // nor "open", still reports ok.
                bool handled = true;
                // "close" takes precedence over "open". ok is false only when opening a named menu
                // fails.
                if (o.TryGetProperty("close", out JsonElement jx) && jx.GetBoolean()) await _window.OpenMenuAsync(null, null);
                else if (Str(o, "open") is string name) handled = await _window.OpenMenuAsync(name, Str(o, "sub"));
                // The menu tree is returned on every call to this case. ProcessWindows runs only
                // when "windows" is sent as true, so the window list is null by default and costs
                // nothing.
                return new { ok = handled, menus = _window.MenuTree(), windows = o.TryGetProperty("windows", out JsonElement jv) && jv.GetBoolean() ? ProcessWindows() : null };
            }

            case "add-category":
                // "name" is required; the same window call is used below by "custom-ui" with the
                // fixed names "Custom" and "Sound".
                _window.ShowAddCategory(o.GetProperty("name").GetString());
                break;

            // Both "section" and "search" are optional and reach the window as null when absent.
            case "shortcuts": _window.ShowShortcutsForAutomation(Str(o, "section"), Str(o, "search")); break;

            case "import-dialog":
                // "path" is required and preview is fixed to true here. The call is not awaited,
                // so the reply comes back without waiting on it.
                _window.ImportWorld(o.GetProperty("path").GetString(), preview: true);
                break;

            case "radial":
            {
                // The whole reply comes from the window. "action" defaults to "state", and "at" is
                // read as its first two numbers only when present, otherwise null is passed.
                return _window.RadialAutomation(Str(o, "action") ?? "state",
                    o.TryGetProperty("at", out JsonElement ja) ? new[] { ja[0].GetDouble(), ja[1].GetDouble() } : null,
                    Str(o, "category"), Str(o, "item"));
            }

            case "material-picker":
            {
                // "index" is required; "query" and "filter" are optional strings. The window
                // returns a row, and a negative row means the picker found nothing to act on.
                int row = _window.OpenMaterialPicker(o.GetProperty("index").GetInt32(),
                    Str(o, "query"), Str(o, "filter"));
                // A choice is attempted only when the picker found a row. Otherwise "chose" is
                // null and ok is false.
                string chose = row >= 0 && o.TryGetProperty("choose", out JsonElement jh)
                    ? _window.ChooseInMaterialPicker(jh.GetInt32()) : null;
                // Example: a picker that returns row 3 with "choose": 1 reports ok true, row 3 and
                // whatever ChooseInMaterialPicker returned. A row of -1 reports ok false and chose
                // null without calling it.
                return new { ok = row >= 0, row, chose };
            }

            case "inspector-scroll":
            {
                // Without "offset" the inspector is scrolled to 0, which is the same value a
                // caller would send to return to the top.
                _window.ScrollInspector(o.TryGetProperty("offset", out JsonElement jso) ? jso.GetDouble() : 0);
                break;
            }

            case "account":
                // "action" defaults to "state", and the awaited window result is returned as the
                // reply unchanged.
                return await _window.AccountUi(Str(o, "action") ?? "state");

            case "collab":
                // The whole request object, not just selected fields, is handed to the window,
                // which reads its own parameters from it.
                return await _window.CollabUi(o);

            case "cloud":
            {
                // A non-empty "project" must be a valid GUID, or Guid.Parse throws.
                return await _window.CloudUi(Str(o, "action") ?? "state", Str(o, "note"),
                    Str(o, "project") is string cp ? Guid.Parse(cp) : null,
                    o.TryGetProperty("version", out JsonElement cv) ? cv.GetInt32() : null);
            }

            case "toolbar":
                // "vertical" is required and must be a JSON boolean, or GetBoolean throws.
                _window.SetToolbarVertical(o.GetProperty("vertical").GetBoolean());
                break;

            case "tool":
                // Case-insensitive enum parsing; an unrecognised name throws.
                _window.SetTool(Enum.Parse<EditorTool>(o.GetProperty("name").GetString(), true));
                break;

            case "navigation":
                // Parsed the same way as "tool": case-insensitive, and an unknown name throws from
                // Enum.Parse.
                _window.SetNavigation(Enum.Parse<NavigationMode>(o.GetProperty("name").GetString(), true));
                break;

            case "preflight":
            {
                // The presence of "city" alone starts whole-city preparation, whatever its value.
                if (o.TryGetProperty("city", out _)) s.PrepareWholeCity();
                // Setting "enabled" writes the session settings directly; both "city" and
                // "enabled" can be sent in one command, and city preparation runs first.
                if (o.TryGetProperty("enabled", out JsonElement jen))
                {
                    s.Settings.Preflight = jen.GetBoolean();
                    // Disabling also stops a running pass; enabling does not start one here.
                    if (!s.Settings.Preflight) s.Preflight.Stop();
                }
                // The report reads the preflight state after the changes above, so a command with
                // only "enabled": false returns the stopped state.
                return new
                {
                    ok = true,
                    running = s.Preflight.Running,
                    completed = s.Preflight.Completed,
                    phase = s.Preflight.Phase,
                    sectors = s.Preflight.SectorsDone,
                    total = s.Preflight.SectorsTotal,
                    meshes = s.Preflight.MeshesSeen,
                    converted = s.Preflight.MeshesConverted,
                    error = s.Preflight.Error,
                    center = new[] { s.Preflight.Center.X, s.Preflight.Center.Y, s.Preflight.Center.Z },
                    radius = s.Preflight.Radius
                };
            }

            case "profile":
                // Each "keep" check is separate, but all test the same key: without "keep", the
                // allocation trace, frame profile, GC counters and longest-pause list are all
                // reset after being read, and with "keep" present (any value) none are. extract is
                // null until a game index exists. The longest-pause list is capped at 12 entries.
                return new
                {
                    ok = true,
                    fps = v.FramesPerSecond,
                    visible = v.Renderer.VisiblePlacements,
                    drawCalls = v.Renderer.DrawCalls,
                    uploads = v.Renderer.PendingWorldUploads,
                    stream = s.StreamMetrics,
                    allocation = AllocationTrace.Snapshot(reset: !o.TryGetProperty("keep", out _)),
                    frames = FrameProfile.Snapshot(reset: !o.TryGetProperty("keep", out _)),
                    sourceTiming = s.SourceTimings,
                    extract = s.Index is { } extractIndex
                        ? new { waitMs = extractIndex.ExtractTime.TotalMilliseconds, serviceMs = extractIndex.ExtractWaitTime.TotalMilliseconds }
                        : null,
                    gc = new
                    {
                        gen0 = System.GC.CollectionCount(0),
                        gen1 = System.GC.CollectionCount(1),
                        gen2 = System.GC.CollectionCount(2),
                        nonConcurrent = GcInfo(System.GCKind.Any),
                        fullBlocking = GcInfo(System.GCKind.FullBlocking),
                        background = GcInfo(System.GCKind.Background),
                        counters = GcWatch.Summary(reset: !o.TryGetProperty("keep", out _)),
                        xaml = new { state = XamlCollections.State, requests = XamlCollections.Requests, collections = XamlCollections.Collections },
                        longest = GcWatch.LongestPauses(!o.TryGetProperty("keep", out _), 12),
                        input = new { installed = QuietInput.Installed, droppedRepeats = QuietInput.DroppedRepeats },
                        heap = HeapInfo()
                    }
                };

            case "hits":
                // x and y are a viewport pixel. Every hit HitAll returns is kept in its order,
                // then the list is cut to the first 30 entries.
                return new
                {
                    ok = true,
                    items = s.HitAll(new System.Numerics.Vector2(Dbl("x"), Dbl("y")), v.ViewportPixels)
                        .Take(30).Select(h => new { id = h.Id, mesh = h.Mesh, dist = h.Distance }).ToArray()
                };

            // Clicks a screen pixel through the picker and selects the result, as a left click
            // would. "additive" mimics Ctrl-click.
            case "pick":
            {
                string picked = s.Pick(new System.Numerics.Vector2(Dbl("x"), Dbl("y")), v.ViewportPixels,
                    additive: o.TryGetProperty("additive", out JsonElement ja) && ja.GetBoolean(),
                    decals: o.TryGetProperty("decals", out JsonElement jd) && jd.GetBoolean());
                // selectedIds is read after Pick, so it includes any objects the click added or
                // replaced.
                return new { ok = true, picked, selectedIds = s.SelectedIds };
            }

            case "traffic-click":
            {
                // Both modifiers default to off. The session decides from them whether the click
                // selects, extends a drawing or something else; the reply reads all lane and
                // drawing fields afterwards.
                s.TrafficClick(new System.Numerics.Vector2(Dbl("x"), Dbl("y")), v.ViewportPixels,
                    control: o.TryGetProperty("control", out JsonElement jtc) && jtc.GetBoolean(),
                    alt: o.TryGetProperty("alt", out JsonElement jta) && jta.GetBoolean());
                // drawPoints is the count of points in the lane being drawn, not the points
                // themselves.
                return new { ok = true, selectedLane = s.SelectedLane, selectedPoint = s.SelectedLanePoint,
                    drawing = s.TrafficDrawing, drawPoints = s.TrafficDrawPoints.Count,
                    status = s.Status, error = s.Error };
            }

            case "traffic-draw":
                // Only starts drawing mode; points come from later "traffic-click" or
                // "traffic-drag" commands and the lane is made by "traffic-finish".
                s.StartTrafficDrawing();
                return new { ok = true };
            case "traffic-drag":
            {
                // Every path point is previewed in order, then one commit applies the result. ok
                // reflects the session error after that commit.
                foreach (JsonElement jp in o.GetProperty("path").EnumerateArray())
                    s.PreviewLanePoint(new System.Numerics.Vector3(jp[0].GetSingle(), jp[1].GetSingle(), jp[2].GetSingle()));
                // Every entry in "path" must be an array whose first three entries are numbers;
                // the commit runs once after all previews, so one undo step covers the whole drag.
                s.CommitLanePreview();
                return new { ok = s.Error.Length == 0, error = s.Error, undo = s.Document.UndoName };
            }
            case "traffic-finish":
                // lane is whatever FinishTrafficDrawing returns, reported as is; status is read
                // after it.
                return new { ok = true, lane = s.FinishTrafficDrawing(), status = s.Status };

            case "traffic-drag-begin":
                // Moves the simulated pointer to the same pixel before the drag starts, so the
                // viewport's pointer state matches the drag.
                v.SimulatePointer(new System.Numerics.Vector2(Dbl("x"), Dbl("y")));
                // The pixel is read again for the drag itself, so pointer and drag see the same
                // coordinates. ok is the return value of BeginTrafficDrag, and lane and point are
                // read after it.
                return new { ok = s.BeginTrafficDrag(new System.Numerics.Vector2(Dbl("x"),
                        Dbl("y")), v.ViewportPixels),
                    lane = s.SelectedLane, point = s.SelectedLanePoint };
            case "traffic-drag-move":
            {
                // Moves the simulated pointer to the same pixel the drag update receives, the same
                // pairing "traffic-drag-begin" uses.
                v.SimulatePointer(new System.Numerics.Vector2(Dbl("x"), Dbl("y")));
                // "shift" is off unless sent as true. The hover label in the reply is read right
                // after the update, with no pause.
                s.UpdateTrafficDrag(new System.Numerics.Vector2(Dbl("x"), Dbl("y")),
                    v.ViewportPixels, o.TryGetProperty("shift", out JsonElement jdsh) && jdsh.GetBoolean());
                return new { ok = true, hover = s.HoverLabel };
            }
            case "traffic-drag-end":
                // Ends the drag begun by "traffic-drag-begin"; the reply is built from the session
                // state left by EndTrafficDrag.
                s.EndTrafficDrag();
                // selectedState reports only the counts of outgoing and incoming links of the
                // selected lane, or null when no lane state is selected.
                return new { ok = s.Error.Length == 0, status = s.Status, error = s.Error,
                    undo = s.Document.UndoName, lane = s.SelectedLane,
                    selectedState = s.SelectedLaneState is { } sls
                        ? new { outCount = sls.Out.Length, inCount = sls.In.Length } : null };

            case "traffic-screen":
            {
                // An explicit "lane" wins; otherwise the selected lane is used. If no lane state
                // is found, ok is false and every array is null.
                string tsLane = o.TryGetProperty("lane", out JsonElement jtl) ? jtl.GetString()
                    : s.SelectedLane ?? "";
                // Looks up the lane by key; an empty key, used when nothing is selected, goes
                // through the same lookup.
                TrafficLaneState tsState = s.Lane(tsLane);
                // pixels projects each outline point through the session's ScreenOf, and points
                // holds the same outline unprojected, so index i in both arrays is the same point.
                // roads lists the lanes this one links out to and preds the lanes linking in.
                return new { ok = tsState != null, lane = tsLane,
                    pixels = tsState == null ? null : tsState.Outline.Select(s.ScreenOf).ToArray(),
                    points = tsState == null ? null : tsState.Outline.Select(p => new[] { p.X, p.Y, p.Z }).ToArray(),
                    roads = tsState == null ? null : tsState.Out.Select(l => l.Lane).ToArray(),
                    preds = tsState == null ? null : tsState.In.ToArray() };
            }

            case "traffic-hover":
            {
                // Without "x" the pointer is set to null instead of a point, and "y" is not read.
                v.SimulatePointer(o.TryGetProperty("x", out _)
                    ? new System.Numerics.Vector2(Dbl("x"), Dbl("y")) : null);
                // The fixed pause lets the viewport update its hover fields from the simulated
                // pointer before they are read.
                await Task.Delay(150);
                // Every field is read from the session's hover state after the pause; kind is the
                // enum name as text.
                return new { ok = true,
                    kind = s.TrafficHovered.Kind.ToString(), lane = s.TrafficHovered.Lane,
                    point = s.TrafficHovered.Point, target = s.TrafficHovered.Target,
                    label = s.HoverLabel };
            }

            case "traffic-at":
                // Lane and point are found by two separate lookups at the same pixel, so each can
                // be null independently of the other.
                return new { ok = true,
                    lane = s.TrafficLaneAt(new System.Numerics.Vector2(Dbl("x"),
                        Dbl("y")), v.ViewportPixels), point = s.TrafficPointAt(
                        new System.Numerics.Vector2(Dbl("x"),
                            Dbl("y")), v.ViewportPixels) };

            case "select-many":
                // "ids" is a required array; each element is read with GetString, and the session
                // receives the whole sequence at once.
                s.SelectMany(o.GetProperty("ids").EnumerateArray().Select(e => e.GetString()));
                return new { ok = true, selectedIds = s.SelectedIds };

            case "drop":
                // ok is false when the drop leaves a session error; status and error come back
                // with the reply either way.
                s.DropSelectedToGround();
                return new { ok = s.Error.Length == 0, status = s.Status, error = s.Error };

            // ids is read after duplication, so it lists the selection the duplicate left behind.
            case "duplicate-selection": s.DuplicateSelected(); return new { ok = s.Error.Length == 0, ids = s.SelectedIds, error = s.Error };
            // Unlike "delete" further down, a failure here is reported as ok false instead of
            // thrown.
            case "delete-selection": s.DeleteSelected(); return new { ok = s.Error.Length == 0, error = s.Error };

            case "move-selection":
            {
                // Throws when nothing is selected. "move-selected" below does the same move but
                // silently reports ok.
                var objectTransform = s.Selected ?? throw new InvalidOperationException("Nothing selected.");
                // dx, dy and dz are an offset added to the current position, not an absolute
                // position.
                s.SetTransform(objectTransform.Transform with { Position = objectTransform.Transform.Position + new System.Numerics.Vector3(Dbl("dx"), Dbl("dy"), Dbl("dz")) });
                // Failures inside SetTransform come back as ok false with the session error, not
                // as an exception.
                return new { ok = s.Error.Length == 0, error = s.Error };
            }

            case "select":
                // "id" is required and is handed to the session as sent; the reply is the shared {
                // ok = true }, whatever Select did with it.
                s.Select(o.GetProperty("id").GetString());
                break;

            // Works on the current selection; the reply is the plain { ok = true }.
            case "frame-selection": s.FrameSelection(); break;

            case "move-selected":
            {
                // With nothing selected this breaks out and reports plain ok without moving
                // anything.
                if (s.Selected is not { } selected) break;
                // Moves only the primary selected object, taking dx, dy and dz as required
                // offsets, as "move-selection" does.
                s.SetTransform(selected.Transform with { Position = selected.Transform.Position + new System.Numerics.Vector3(Dbl("dx"), Dbl("dy"), Dbl("dz")) });
                break;
            }

            case "objects":
            {
                // The camera eye is converted to game coordinates so distances below compare like
                // with like against placement positions.
                System.Numerics.Vector3 eyeGame = Coordinates.ViewToGame(s.Camera.Eye);
                // Defaults to 40 entries per list.
                int take = o.TryGetProperty("take", out JsonElement it) ? it.GetInt32() : 40;
                // Removed objects are included and hidden ones excluded. The list is ordered by
                // distance from the camera in game coordinates and capped at 4000 before Describe
                // runs.
                IEnumerable<ObjectInfo> all = s.Document.Objects(includeRemoved: true)
                    .Where(x => !s.HiddenIds.Contains(x.Id))
                    .OrderBy(x => (x.Transform.Position - eyeGame).Length()).Take(4000).Select(Describe).ToArray();
                // resident counts objects without the removed ones, while the lists come from the
                // candidate set that includes them. Both lists draw from the same at most 4000
                // nearest candidates, and "take" caps each list on its own, so with take 40 a
                // reply can hold up to 80 entries.
                return new
                {
                    ok = true,
                    resident = s.Document.Objects().Count(),
                    editable = all.Where(x => x.canEdit).Take(take).ToArray(),
                    instanced = all.Where(x => x.canEdit && x.instance >= 0 && x.instances > 1).Take(take).ToArray()
                };
            }

            case "object":
            {
                string oid = o.GetProperty("id").GetString();
                // Searches every object, removed ones included, by exact id match.
                ScenePlacement placement = s.Document.Objects(includeRemoved: true).FirstOrDefault(x => x.Id == oid);
                // An unknown id is not an error here: the reply has ok true, found false and info
                // null.
                return new { ok = true, found = placement != null, info = placement == null ? null : Describe(placement) };
            }

            case "transform":
            {
                // "id" is required; GetObject is called with it before any field is read from the
                // request.
                string oid = o.GetProperty("id").GetString();
                // The object is looked up before anything is selected. Only the fields that are
                // sent are replaced.
                LANVORIO.Core.PlacementTransform transform = s.Document.GetObject(oid).Transform;
                // "position" replaces the whole position; its first three entries must be numbers.
                if (o.TryGetProperty("position", out JsonElement jpos))
                    transform = transform with { Position = new System.Numerics.Vector3(jpos[0].GetSingle(), jpos[1].GetSingle(), jpos[2].GetSingle()) };
                // The rotation is rebuilt from yaw alone with the other two angles set to 0, so
                // any earlier tilt of the object is dropped when "yaw" is sent.
                if (o.TryGetProperty("yaw", out JsonElement jyaw))
                    transform = transform with { Rotation = new LANVORIO.Core.EulerAngles(jyaw.GetSingle(), 0f, 0f).ToQuaternion() };
                // SetTransform takes no id and works on the selection, so the object is selected
                // first.
                s.Select(oid);
                s.SetTransform(transform);
                // Here a session error becomes an exception, unlike the commands that report ok =
                // false.
                if (s.Error.Length > 0) throw new InvalidOperationException(s.Error);
                // A successful transform falls through to the plain { ok = true }.
                break;
            }

            case "duplicate":
                s.Select(o.GetProperty("id").GetString());
                // Selects then duplicates, so the previous selection is lost, as with "transform"
                // and "delete".
                s.DuplicateSelected();
                // Reports the id selected after duplication, not the source id.
                return new { ok = s.Error.Length == 0, id = s.SelectedId, error = s.Error };

            case "delete":
                s.Select(o.GetProperty("id").GetString());
                // Works through the selection like "delete-selection", but a session error becomes
                // an exception rather than ok false.
                s.DeleteSelected();
                if (s.Error.Length > 0) throw new InvalidOperationException(s.Error);
                break;

            // Undo and redo act on the session's history and always reply with the plain report;
            // "project" exposes canUndo and canRedo to check beforehand.
            case "undo": s.Undo(); break;
            case "redo": s.Redo(); break;

            case "add-mesh":
            {
                string path = o.GetProperty("path").GetString();
                // Matches the exact path. With no game loaded it also throws
                // FileNotFoundException.
                LANVORIO.Formats.ArchiveResource mesh = s.Index?.Meshes.FirstOrDefault(m => m.Path == path)
                    ?? throw new FileNotFoundException(path);
                // "position" is required and read as three numbers; "lineUp" is off unless sent as
                // true.
                JsonElement at = o.GetProperty("position");
                s.AddMesh(mesh, new System.Numerics.Vector3(at[0].GetSingle(), at[1].GetSingle(), at[2].GetSingle()),
                    o.TryGetProperty("lineUp", out JsonElement ul) && ul.GetBoolean());
                // id is the selected id after AddMesh, which is how a caller learns the new
                // object's id.
                return new { ok = s.Error.Length == 0, id = s.SelectedId, error = s.Error, status = s.Status };
            }

            case "preferences":
            {
                // Each preference is optional and applied through the window only when present.
                if (o.TryGetProperty("blenderKeys", out JsonElement jbk))
                    _window.SetBlenderKeys(jbk.GetBoolean());
                if (o.TryGetProperty("alignPlaced", out JsonElement jal))
                    _window.SetAlignPlaced(jal.GetBoolean());
                // Runs after "blenderKeys", so "forget" wins when both are sent and the cleared
                // choice is saved.
                if (o.TryGetProperty("forget", out JsonElement jrf) && jrf.GetBoolean())
                {
                    // Clearing BlenderKeys to null and saving makes the choice unanswered again.
                    s.Settings.BlenderKeys = null;
                    s.Settings.Save();
                }
                // The reply reads the settings after every change above, so it shows the combined
                // result.
                return new { ok = true, blenderKeys = s.Settings.BlenderKeys,
                    alignPlaced = s.Settings.AlignPlaced, status = s.Status };
            }

            case "modal":
            {
                // An answer is handled on its own and returns at once. A JSON null answer is
                // passed on as null, not false.
                if (o.TryGetProperty("answer", out JsonElement jans))
                {
                    // A non-null, non-boolean answer makes GetBoolean throw.
                    bool? yes = jans.ValueKind == JsonValueKind.Null ? null : jans.GetBoolean();
                    // keys is read after the answer is handled, so it shows the stored choice that
                    // answer produced.
                    return new { ok = _window.BlenderQuestion(yes), keys = s.Settings.BlenderKeys };
                }
                bool keyHandled = false;
                // The steps run in this fixed order whatever the JSON key order is: press, start,
                // axis, key, type, drag, confirm, cancel. One command can therefore start,
                // constrain, type and confirm a transform.
                if (o.TryGetProperty("press", out JsonElement jpk))
                    keyHandled = _window.OnBlenderKey(Enum.Parse<VirtualKey>(jpk.GetString(), true), ctrl: false);
                // A failed start ends the command here, before any axis, key, typing or confirm is
                // applied.
                if (o.TryGetProperty("start", out JsonElement jst) && !v.BeginModal(Enum.Parse<ModalKind>(jst.GetString(), true), true))
                    return new { ok = false, error = "Nothing a transform key can act on: select an editable object (Select, Move, Rotate or Scale tool)." };
                if (o.TryGetProperty("axis", out JsonElement jax))
                {
                    // Only the first character counts, case-insensitively: x gives 0, y gives 1, z
                    // gives 2, and any other letter gives -1. An empty string throws.
                    int axis = "xyz".IndexOf(char.ToLowerInvariant(jax.GetString()![0]));
                    // The null-conditional calls make axis, typing and drag do nothing when no
                    // modal transform is running.
                    v.Modal?.PressAxis(axis, plane: o.TryGetProperty("plane", out JsonElement jpl) && jpl.GetBoolean());
                }
                // ModalKey is called directly, not through the null-conditional, so a key is sent
                // to the viewport even when no modal transform is running.
                if (o.TryGetProperty("key", out JsonElement jkk))
                    v.ModalKey(Enum.Parse<VirtualKey>(jkk.GetString(), true), shift: o.TryGetProperty("shift", out JsonElement jsh) && jsh.GetBoolean());
                // Each character of "type" goes to the modal one at a time, in string order; a
                // JSON null string would throw on the loop.
                if (o.TryGetProperty("type", out JsonElement jty))
                    foreach (char ch in jty.GetString()!)
                        v.Modal?.Type(ch);
                // "drag" is read as its first two numbers and given to the viewport's simulated
                // modal pointer.
                if (o.TryGetProperty("drag", out JsonElement jdr))
                    v.SimulateModalPointer(new System.Numerics.Vector2(jdr[0].GetSingle(), jdr[1].GetSingle()));
                // confirm is checked before cancel, so when both are true the confirm runs first
                // and cancel then acts on whatever is left.
                if (o.TryGetProperty("confirm", out JsonElement jcf) && jcf.GetBoolean()) v.ConfirmModal();
                if (o.TryGetProperty("cancel", out JsonElement jcn) && jcn.GetBoolean()) v.CancelModal();
                // Read after every step, so the reply shows the modal state that remains; after a
                // confirm or cancel it may be null.
                ModalTransform m = v.Modal;
                // questionOpen calls BlenderQuestion with null, the same argument a JSON null
                // answer sends above. With no modal running the report falls back to axis -1,
                // plane and local false, typed "", degrees 0 and factor 1, and displacement null.
                return new { ok = true, keyHandled, questionOpen = _window.BlenderQuestion(null),
                    active = m != null, kind = m?.Kind.ToString(), axis = m?.Axis ?? -1,
                    plane = m?.Plane ?? false, local = m?.Local ?? false, typed = m?.Typed ?? "",
                    displacement = m == null ? null : new[] { m.GameDelta.X, m.GameDelta.Y, m.GameDelta.Z },
                    degrees = m?.Degrees ?? 0f, factor = m?.Factor ?? 1f,
                    status = s.Status, error = s.Error };
            }

            case "loading":
            {
                if (o.TryGetProperty("mode", out JsonElement jld))
                {
                    // A JSON null mode gives a null string, which matches no case and takes the
                    // default reply.
                    string mode = jld.GetString();
                    // An unknown mode returns ok = false instead of throwing.
                    switch (mode)
                    {
                        case "follow": s.FollowCamera(); break;
                        case "keep":
                            if (!s.KeepLoaded()) return new { ok = false, error = s.Status };
                            break;
                        // The radius defaults to the saved hold radius.
                        case "area": if (!s.HoldArea(o.TryGetProperty("radius", out JsonElement jrd) ? jrd.GetSingle() : s.Settings.HoldRadius)) return new { ok = false, error = s.Status }; break;
                        default: return new { ok = false, error = "mode: follow, keep or area (with radius)" };
                    }
                }
                // mode is the session's Hold enum name lowercased, so the names line up with the
                // accepted modes. sectors and desired fall back to 0 when there are no stream
                // metrics yet.
                return new { ok = true, mode = s.Hold.ToString().ToLowerInvariant(), radius = s.HoldRadius,
                    centre = new[] { s.HoldCentre.X, s.HoldCentre.Y, s.HoldCentre.Z },
                    held = s.HeldSectors, leftOut = s.HoldLeftOut, loading = s.HoldLoading, outside = s.HoldOutside,
                    sectors = s.StreamMetrics?.ResidentSectors ?? 0, desired = s.StreamMetrics?.DesiredSectors ?? 0,
                    status = s.Status };
            }

            case "project":
                // The whole project object goes into the reply, along with whether it has unsaved
                // changes and whether undo and redo are possible.
                return new { ok = true, project = s.Document.Project, dirty = s.Document.IsDirty,
                    path = s.ProjectPath, canUndo = s.Document.CanUndo, canRedo = s.Document.CanRedo };

            // Replaces the current project in the session; the reply is the plain { ok = true }.
            case "new-project": s.NewProject(); break;
            // "path" is required. A failed save is not checked here, so the reply is the plain {
            // ok = true }; "project" or "status" shows the outcome.
            case "save-project": s.SaveProject(o.GetProperty("path").GetString()); break;
            // An open failure reported through the session error becomes an exception.
            case "open-project": await s.OpenProjectAsync(o.GetProperty("path").GetString()); if (s.Error.Length > 0) throw new InvalidOperationException(s.Error); break;

            case "validate":
            {
                // The validation is awaited; clean is true only when the problem list is empty.
                IReadOnlyList<string> problems = await s.ValidateAsync();
                return new { ok = true, clean = problems.Count == 0, problems };
            }

            case "export":
            {
                // With "window", the export is handed to the window and the command returns at
                // once, so the report holds no result.
                if (o.TryGetProperty("window", out JsonElement jexw) && jexw.GetBoolean())
                {
                    _window.ExportWithWindow(o.GetProperty("path").GetString());
                    return new { ok = true };
                }
                // "path" is required in both branches. The export is awaited, so the reply arrives
                // after it finishes.
                ExportResult exported = await s.ExportAsync(o.GetProperty("path").GetString());
                // A null result is an export failure. The session error is used when there is one,
                // a generic message otherwise.
                if (exported == null) throw new InvalidOperationException(s.Error.Length > 0 ? s.Error : "Export failed.");
                // Reports the export's directory, manifest path and manifest content.
                return new { ok = true, directory = exported.Directory, manifest = exported.ManifestPath, summary = exported.Manifest };
            }

            case "asset-search":
            {
                // "text" is required; "select" defaults to -1.
                _window.SearchAssets(o.GetProperty("text").GetString(), o.TryGetProperty("select", out JsonElement jsel) ? jsel.GetInt32() : -1);
                return new { ok = true };
            }

            case "asset-select":
                // "index" is required and must be an integer.
                _window.SelectAsset(o.GetProperty("index").GetInt32());
                return new { ok = true };

            case "overlays":
            {
                // Every overlay key is optional and only the ones present change; the rest keep
                // their current values.
                if (o.TryGetProperty("sectors", out JsonElement js)) s.ShowSectorBounds = js.GetBoolean();
                if (o.TryGetProperty("selection", out JsonElement jb)) s.ShowSelectionBounds = jb.GetBoolean();
                if (o.TryGetProperty("distant", out JsonElement jDistant)) s.DistantCity = jDistant.GetBoolean();
                if (o.TryGetProperty("markers", out JsonElement jMarkers)) s.ShowMarkers = jMarkers.GetBoolean();
                if (o.TryGetProperty("doorIcons", out JsonElement jDoor)) s.ShowDoorIcons = jDoor.GetBoolean();
                // The draw distance goes through the window rather than straight to the renderer;
                // the reply then reads the renderer's value.
                if (o.TryGetProperty("drawDistance", out JsonElement jGeom)) _window.SetDrawDistance(jGeom.GetSingle());
                // If "projectIcons" is present, the || short-circuits and "projectIconRange" is
                // read again on the next line. If only the range is sent, jIcons is still default,
                // its ValueKind is Undefined, and null is passed for visibility.
                if (o.TryGetProperty("projectIcons", out JsonElement jIcons) || o.TryGetProperty("projectIconRange", out JsonElement jNear))
                    _window.SetProjectIcons(jIcons.ValueKind == JsonValueKind.Undefined ? null : jIcons.GetBoolean(),
                        o.TryGetProperty("projectIconRange", out JsonElement jr) ? jr.GetSingle() : null);
                if (o.TryGetProperty("iconRange", out JsonElement jGlyph)) s.Settings.IconRange = jGlyph.GetSingle();
                if (o.TryGetProperty("collision", out JsonElement jc)) s.ShowCollision = jc.GetBoolean();
                // Parsed case-insensitively; an unknown shading name throws before the later keys
                // are read.
                if (o.TryGetProperty("shading", out JsonElement jShade))
                    v.Renderer.Shading = Enum.Parse<SceneShading>(jShade.GetString(), true);
                if (o.TryGetProperty("night", out JsonElement jN)) v.Renderer.NightPreview = jN.GetBoolean();
                // The line counts are read after the changes, so they show the overlay state these
                // settings produce.
                return new { ok = true, scene = v.Renderer.SceneLines.Count, overlay = v.Renderer.OverlayLines.Count, drawDistance = v.Renderer.DrawDistance };
            }

            case "material-view":
            {
                // "index" defaults to 0, the first tile.
                return new { ok = true, opened = _window.OpenMaterialTile(o.TryGetProperty("index", out JsonElement jmvi) ? jmvi.GetInt32() : 0) };
            }

            case "materials":
            {
                // SetMaterials is called only when at least one of the three keys is present. An
                // absent "on" keeps the current state, taken as enabled when MaterialRange is
                // above zero.
                if (o.TryGetProperty("on", out _) || o.TryGetProperty("range", out _) || o.TryGetProperty("textures", out _))
                    _window.SetMaterials(o.TryGetProperty("on", out JsonElement jon)
                            ? jon.GetBoolean() : v.Renderer.MaterialRange > 0,
                        o.TryGetProperty("range", out JsonElement jran) ? jran.GetSingle() : null,
                        o.TryGetProperty("textures", out JsonElement jtb) ? jtb.GetInt32() : null);
                // The byte counts are shifted right by 20 to give mebibytes, so 524,288,000
                // texture bytes report 500. videoMemoryMB is null when the renderer returns no
                // video memory figure.
                return new
                {
                    ok = true,
                    shading = v.Renderer.Shading.ToString(),
                    range = v.Renderer.MaterialRange,
                    textures = v.Renderer.TextureLimit,
                    surfaces = v.Renderer.SurfaceCount,
                    decoded = v.Renderer.TextureCount,
                    decodedMB = v.Renderer.TextureBytes >> 20,
                    budgetMB = v.Renderer.TextureBudget >> 20,
                    budgetNowMB = v.Renderer.TextureBudgetNow >> 20,
                    videoMemoryMB = v.Renderer.VideoMemory() is { } vm ? new { free = vm.Free >> 20, total = vm.Total >> 20 } : null,
                    loaded = v.Renderer.MaterialLoads,
                    drawn = v.Renderer.MaterialDraws,
                    boundsHit = v.Renderer.MaterialBindsSkipped,
                    doors = new { textured = s.TexturedDoorMeshes,
                        waiting = s.PendingDoorSurfaces + s.QueuedDoorSectors,
                        instances = s.TexturedDoorInstances },
                    drawCalls = v.Renderer.DrawCalls,
                    drawThreads = v.Renderer.DrawThreads,
                    fps = v.FramesPerSecond
                };
            }

            case "surface":
            {
                // "id" is required; TryGetObject is used so an unknown id gives a clear
                // KeyNotFoundException.
                ScenePlacement placement = s.Document.TryGetObject(o.GetProperty("id").GetString())
                    ?? throw new KeyNotFoundException("No such object.");
                // Entity parts take precedence over the mesh. IsDefaultOrEmpty also covers an
                // uninitialised immutable array.
                ImmutableArray<EntityPart>? entityParts = placement.Original?.EntityParts;
                if (entityParts.HasValue && !entityParts.Value.IsDefaultOrEmpty)
                    return new { ok = true, derived = entityParts.Value.Select(DescribeSurface).ToArray() };
                // Reached only when the object has no entity parts.
                MeshReference mesh = placement.Mesh;
                // Objects with neither entity parts nor a mesh report ok = false instead of
                // throwing.
                if (mesh == null) return new { ok = false, error = "The object has no mesh." };
                // The diagnostic is keyed by the session's mesh key for this placement and mesh,
                // with the mesh appearance; the cast to object lets the renderer's result go into
                // the anonymous type as is.
                return new { ok = true,
                    path = mesh.Path, appearance = mesh.Appearance,
                    diagnostic = (object)v.Renderer.SurfaceDiagnostic(s.MeshKeyFor(placement.Id, mesh), mesh.Appearance) };
            }

            case "rename-title":
            {
                // "name" is optional and null is passed when absent; the window's result is the
                // reply.
                return _window.RenameFromTitle(o.TryGetProperty("name", out JsonElement jrn) ? jrn.GetString() : null);
            }

            case "home":
            {
                // "action" defaults to "state", and the window builds the whole reply.
                return _window.HomeUi(o.TryGetProperty("action", out JsonElement jha) ? jha.GetString() : "state");
            }

            case "layer":
            {
                // "name" is required and is applied before the optional settings, so range and
                // visibility changes land on the new layer.
                _window.SetLayer(Enum.Parse<StudioSession.EditLayer>(o.GetProperty("name").GetString(), true));
                // The collision range goes through the window, while the occluder settings below
                // are written straight to the session.
                if (o.TryGetProperty("range", out JsonElement jcr)) _window.SetCollisionRange(jcr.GetSingle());
                if (o.TryGetProperty("occluderRange", out JsonElement jor)) s.OccluderRange = jor.GetSingle();
                if (o.TryGetProperty("maxOccluder", out JsonElement jmo)) s.MaxOccluderSize = jmo.GetSingle();
                if (o.TryGetProperty("xray", out JsonElement jxr)) s.LayerXray = jxr.GetBoolean();
                if (o.TryGetProperty("fade", out JsonElement jfd)) s.FadeUnselected = jfd.GetBoolean();
                if (o.TryGetProperty("dim", out JsonElement jdm)) s.DimWorld = jdm.GetBoolean();
                if (o.TryGetProperty("game", out JsonElement jgm)) s.ShowGameCollision = jgm.GetBoolean();
                if (o.TryGetProperty("project", out JsonElement jpc)) s.ShowProjectCollision = jpc.GetBoolean();
                if (o.TryGetProperty("hidden", out JsonElement jhd))
                {
                    // The layer was set above, so "hidden" goes to the occluder types when that
                    // layer is Occlusion and to the collision presets otherwise. The set is
                    // replaced outright, and an empty array clears it.
                    HashSet<string> hidden = s.Layer == StudioSession.EditLayer.Occlusion
                        ? s.HiddenOccluderTypes : s.HiddenCollisionPresets;
                    hidden.Clear();
                    foreach (JsonElement h in jhd.EnumerateArray()) hidden.Add(h.GetString());
                }
                // The version is bumped once, after every setting above has been applied, so
                // anything keyed on it sees the finished state.
                s.LayerDisplayVersion++;
                // The panel refresh runs after the version bump, so it sees every setting applied.
                _window.RefreshLayerPanel();
                return new { ok = true, layer = s.Layer.ToString(), collisionRange = s.CollisionRange,
                    occluderRange = s.OccluderRange, collisionCapped = s.CollisionCapped, occluderCapped = s.OccluderCapped };
            }

            case "collision":
            {
                // Distances in both lists below are measured from this game-space eye position.
                System.Numerics.Vector3 eyeGame = Coordinates.ViewToGame(s.Camera.Eye);
                // Game collision actors are ordered by their nearest outline vertex to the camera.
                // Five are returned unless "take" says otherwise.
                var gameShapes = s.Document.ResidentSectors.Values
                    .SelectMany(sector => sector.CollisionActors.Select(a => (sector, a)))
                    .OrderBy(x => Outline(x.a).Min(p => (p - eyeGame).Length()))
                    .Take(o.TryGetProperty("take", out JsonElement jt) ? jt.GetInt32() : 5)
                    .Select(x => new { sector = x.sector.Resource.Path, id = x.sector.CollisionPlacement(x.a).Id,
                        distance = Outline(x.a).Min(p => (p - eyeGame).Length()),
                        outline = Outline(x.a).Select(p => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{p.X:0.##} {p.Y:0.##} {p.Z:0.##}")).ToArray() })
                    .ToArray();
                // An instanced occluder is placed at its first instance offset applied to its
                // transform; otherwise its own position is used. "occluderTake" defaults to 0, so
                // this list is empty unless a count is sent: {"occluderTake": 5} returns the five
                // nearest.
                var occluders = s.Document.ResidentSectors.Values
                    .SelectMany(sector => sector.Placements.Where(p => p.OccluderNode))
                    .Select(p => (placement: p, position: p.InstanceOffsets.IsDefaultOrEmpty
                        ? p.Transform.Position : p.Transform.Apply(p.InstanceOffsets[0]).Position))
                    .OrderBy(x => (x.position - eyeGame).Length())
                    .Take(o.TryGetProperty("occluderTake", out JsonElement jot) ? jot.GetInt32() : 0)
                    .Select(x => new { id = x.placement.Id, name = x.placement.Name, mesh = Path.GetFileName(x.placement.Mesh?.Path),
                        instances = x.placement.InstanceOffsets.IsDefaultOrEmpty ? 1 : x.placement.InstanceOffsets.Length,
                        distance = (x.position - eyeGame).Length() })
                    .ToArray();
                // Read once so every field of the selected block comes from the same object; with
                // nothing selected the whole block is null.
                ScenePlacement s1 = s.Selected;
                // gameActors and gameOccluders count across every resident sector, while
                // gameShapes and occluders above are only the nearest few.
                return new
                {
                    ok = true,
                    layer = s.Layer.ToString(),
                    status = s.Status,
                    error = s.Error,
                    gameActors = s.Document.ResidentSectors.Values.Sum(x => x.CollisionActors.Length),
                    projectCollisions = s.Document.Project.Changes.Collisions.Count,
                    gameShapes,
                    occluders,
                    xrayLines = v.Renderer.XrayLines.Count + v.Renderer.StaticXrayCount,
                    overlayLines = v.Renderer.OverlayLines.Count,
                    gameOccluders = s.Document.ResidentSectors.Values.Sum(x => x.Placements.Count(p => p.OccluderNode)),
                    selected = s1 == null ? null : new { id = s1.Id, name = s1.Name, collision = s1.IsCollision,
                        shapes = s1.CollisionShapes.Select(x => new { kind = x.Kind.ToString(), preset = x.Preset,
                            material = x.Material, size = new[] { x.Size.X, x.Size.Y, x.Size.Z } }).ToArray(),
                        occluder = s1.Occluder,
                        elementKind = s1.ElementProperties?.Kind.ToString(),
                        position = new[] { s1.Transform.Position.X, s1.Transform.Position.Y, s1.Transform.Position.Z },
                        collisions = s.Document.CollisionOf(s1.Id),
                        occluders = s.Document.OccludersOf(s1.Id),
                        disabled = s.Document.Project.Changes.Modified.GetValueOrDefault(s1.Id)?.DisabledShapes },
                };
            }
            case "hover":
                // As in "traffic-hover", leaving out "x" passes null so the simulated pointer is
                // removed.
                v.SimulatePointer(o.TryGetProperty("x", out _) ? new System.Numerics.Vector2(Dbl("x"), Dbl("y")) : null);
                // The hover label is read after a 300 ms pause so that the pointer update can take
                // effect.
                await Task.Delay(300);
                return new { ok = true, hover = s.HoverLabel };

            case "collision-scroll":
                // "offset" is required here, unlike "inspector-scroll", which defaults to 0.
                _window.ScrollCollisionPanel(o.GetProperty("offset").GetDouble());
                break;

            case "collision-do":
            {
                // "action" is required; it picks one of the cases below.
                string ca = o.GetProperty("action").GetString();
                // Defaults to a point 6 units along the camera's forward direction. It is computed
                // in view space and then converted to game coordinates.
                System.Numerics.Vector3 at = o.TryGetProperty("position", out JsonElement jp)
                    ? new System.Numerics.Vector3(jp[0].GetSingle(), jp[1].GetSingle(), jp[2].GetSingle())
                    : Coordinates.ViewToGame(s.Camera.Eye + s.Camera.Forward * 6);
                // Every action reports through the shared reply after the switch, so a failed
                // action shows up as ok false with the session error, unless it throws.
                switch (ca)
                {
                    // A non-additive pick with no decal preference, so it replaces the selection.
                    case "pick": s.Pick(new System.Numerics.Vector2(Dbl("x"), Dbl("y")), v.ViewportPixels, false, false); break;
                    // "kind" is required and parsed case-insensitively; the shape is added at the
                    // position worked out above.
                    case "add": s.AddCollisionAt(Enum.Parse<CollisionShapeKind>(o.GetProperty("kind").GetString(), true), at); break;
                    case "fit": s.FitCollisionToSelection(); break;
                    // "editable", "shape" and "expand" quietly do nothing when no object is
                    // selected.
                    case "editable": if (s.SelectedId is { } eId) s.MakeCollisionEditable(eId); break;
                    // "index" and "enabled" are both required, but only read when an object is
                    // selected.
                    case "shape": if (s.SelectedId is { } shid) s.SetCollisionShapeEnabled(shid, o.GetProperty("index").GetInt32(), o.GetProperty("enabled").GetBoolean()); break;
                    case "resize":
                        // "index" must be inside the authored shape list; out-of-range values
                        // throw from the immutable array.
                        if (s.Selected?.AuthoredCollision is { } cr)
                            s.UpdateCollision(cr with { Shapes = cr.Shapes.SetItem(o.GetProperty("index").GetInt32(),
                                cr.Shapes[o.GetProperty("index").GetInt32()] with { Size = new System.Numerics.Vector3(Dbl("sx"), Dbl("sy"), Dbl("sz")) }) }, "Resize collision shape");
                        break;
                    case "preset":
                        // Writes the same "value" preset into every authored shape; without a
                        // selected object that has authored collision this does nothing.
                        if (s.Selected?.AuthoredCollision is { } cc)
                            s.UpdateCollision(cc with { Shapes = cc.Shapes.Select(shape => shape with { Preset = o.GetProperty("value").GetString() }).ToImmutableArray() }, "Change collision preset");
                        break;
                    case "occluder":
                        // Adds an occluder at the same default position as "add"; "plane" is off
                        // unless sent as true.
                        s.AddOccluderAt(o.TryGetProperty("plane", out JsonElement jpln) && jpln.GetBoolean(), at);
                        break;
                    case "mesh-occluder":
                        // "value" is required and goes into the occluder together with the fixed
                        // second argument 255.
                        s.SetMeshOccluder(new LANVORIO.Core.MeshOccluder(o.GetProperty("value").GetString(), 255));
                        break;
                    case "expand": if (s.SelectedId is { } eoId) s.ExpandInstancedOccluder(eoId); break;
                    // Unknown collision actions throw instead of reporting ok = false.
                    default: throw new ArgumentException("Unknown collision action " + ca);
                }
                // ids is capped at the first 20 selected; count is the project's total collision
                // entries after the action.
                return new { ok = s.Error.Length == 0, status = s.Status, error = s.Error,
                    ids = s.SelectedIds.Take(20).ToArray(), count = s.Document.Project.Changes.Collisions.Count, undo = s.Document.UndoName };
            }

            case "export-open77":
            {
                // As with "export", "window" hands the work to the window and returns at once with
                // no report.
                if (o.TryGetProperty("window", out JsonElement jexo) && jexo.GetBoolean())
                {
                    _window.ExportOpen77WithWindow(o.GetProperty("path").GetString());
                    return new { ok = true };
                }
                // The Open77 export is awaited, and the whole report object becomes part of the
                // reply.
                Open77ResourceReport report = await s.ExportOpen77Async(o.GetProperty("path").GetString());
                // Same rule as "export": a null report throws, with the session error when one is
                // set.
                if (report == null) throw new InvalidOperationException(s.Error.Length > 0 ? s.Error : "Open77 export failed.");
                return new { ok = true, report };
            }

            case "export-worldbuilder":
            {
                // Unlike the two exports above, this call is not awaited and has no "window"
                // option.
                LANVORIO.Export.WorldBuilderReport worldBuilder = s.ExportWorldBuilder(o.GetProperty("path").GetString());
                // Runs synchronously, and a null report throws with whatever the session error
                // holds.
                if (worldBuilder == null) throw new InvalidOperationException(s.Error);
                return new { ok = true, report = worldBuilder };
            }

            case "route-start":
            {
                // "points" is required; each entry must be an array whose first three entries are
                // numbers.
                System.Numerics.Vector3[] rp = o.GetProperty("points").EnumerateArray()
                    .Select(p => new System.Numerics.Vector3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle())).ToArray();
                // Replaces any route in progress. Only "speed" and "points" are required.
                v.Route = new RouteProfiler(rp, Dbl("speed"),
                    o.TryGetProperty("sweep", out JsonElement jss) ? jss.GetSingle() : 0f,
                    o.TryGetProperty("period", out JsonElement jsp) ? jsp.GetSingle() : 6f,
                    o.TryGetProperty("pitch", out JsonElement jsq) ? jsq.GetSingle() : 0.25f);
                // Only starts the route; "route-status" reports progress and, once done, the
                // result.
                return new { ok = true };
            }

            case "hitches":
            {
                // The threshold is clamped to at least 1 ms: 0.5 becomes 1, 25 stays 25. The new
                // value is in place before the hitch list below is read.
                if (o.TryGetProperty("threshold", out JsonElement jht))
                    FrameProfile.HitchMilliseconds = Math.Max(1, jht.GetDouble());
                // One "reset" flag clears both the hitch frames and the present log.
                bool hReset = o.TryGetProperty("reset", out JsonElement jhr) && jhr.GetBoolean();
                // "take" defaults to 40 hitch frames.
                return new
                {
                    ok = true,
                    frames = FrameProfile.Hitches(hReset, o.TryGetProperty("take", out JsonElement jhv) ? jhv.GetInt32() : 40),
                    spells = PresentLog.Report(hReset),
                    keeper = new { on = v.KeeperOn, frames = v.KeptFrames, spells = v.KeptSpells }
                };
            }

            case "route-status":
            {
                // done is true when there is no route or the route has finished, and progress
                // falls back to 1 when there is none. The report is built only for a finished
                // route, using the current viewport size in whole pixels.
                return new
                {
                    ok = true,
                    done = v.Route is not { Done: false },
                    progress = v.Route?.Progress ?? 1,
                    report = v.Route is { Done: true } rr
                        ? rr.Report(v.Renderer, s, (int)v.ViewportPixels.X, (int)v.ViewportPixels.Y)
                        : null
                };
            }

            case "streamer":
                // Returns the session's streamer inspection with the plan and advance CPU timings.
                return new { ok = true, worker = s.StreamerInspection, cpuMs = new {
                    plan = s.PlanMilliseconds, advance = s.AdvanceMilliseconds } };

            case "streaming-idle":
            {
                // Read once so every check below uses the same metrics object.
                StreamingMetrics m = s.StreamMetrics;
                // idle needs metrics and all four counters at zero; before any metrics exist it
                // reports false.
                return new
                {
                    ok = true,
                    idle = m != null && m.PendingSectors == 0 && m.PendingMeshes == 0
                        && m.ActiveWorkers == 0 && v.Renderer.PendingWorldUploads == 0,
                    metrics = m
                };
            }

            case "road-template":
            {
                // "text" is required and "select" defaults to 0; the window's chosen template is
                // returned as type.
                object chosen = await _window.ChooseRoadTemplate(o.GetProperty("text").GetString(), o.TryGetProperty("select", out JsonElement rti) ? rti.GetInt32() : 0);
                return new { ok = true, type = chosen };
            }

            case "road-create":
            {
                // "points" is required as [x, y, z] entries. ok in the road report is true only
                // when CreateRoad returned a road id.
                string road = s.CreateRoad(Points("points"), null, null, true);
                return RoadState(s, road != null);
            }

            case "road-draw":
                // The road tool commands from here on share one report built by RoadState; they
                // pass true, so they do not signal failure through that argument.
                s.StartRoadDrawing(); return RoadState(s, true);

            case "road-continue":
                s.ContinueRoadDrawing(); return RoadState(s, true);

            case "road-finish":
                s.FinishRoadDrawing(); return RoadState(s, true);

            case "road-click":
            {
                // Shift and ctrl are off unless sent as true; the session decides what the click
                // does with them.
                s.RoadClick(new System.Numerics.Vector2(Dbl("x"), Dbl("y")), v.ViewportPixels,
                    o.TryGetProperty("shift", out JsonElement rs) && rs.GetBoolean(),
                    o.TryGetProperty("ctrl", out JsonElement rc) && rc.GetBoolean());
                return RoadState(s, true);
            }

            case "road-hover":
            {
                // x and y are required; the same pixel feeds both the pointer and the road hover
                // below.
                System.Numerics.Vector2 rhp = new(Dbl("x"), Dbl("y"));
                bool rhsh = o.TryGetProperty("shift", out JsonElement rhs2) && rhs2.GetBoolean();
                bool rhct = o.TryGetProperty("ctrl", out JsonElement rhc2) && rhc2.GetBoolean();
                // The simulated pointer and the session hover get the same pixel and modifiers, so
                // the viewport and the road tool agree.
                v.SimulatePointer(rhp, shift: rhsh, control: rhct);
                s.UpdateRoadHover(rhp, v.ViewportPixels, shift: rhsh, control: rhct);
                // Waits 400 ms unless "wait_ms" is given, before the hover state is read.
                await Task.Delay(Int(o, "wait_ms", 400));
                StudioSession.RoadCursor cursor = s.RoadHover;
                var insert = s.RoadInsertHover is { } ih
                    ? new { index = ih.Segment, point = new[] { ih.At.X, ih.At.Y, ih.At.Z } } : null;
                var hover = cursor == null ? null : new
                {
                    point = new[] { cursor.Point.X, cursor.Point.Y, cursor.Point.Z },
                    length = cursor.Length,
                    grade = cursor.Grade,
                    radius = cursor.Radius,
                    halfWidth = cursor.HalfWidth,
                    snap = cursor.Snap?.Label,
                    snapRoad = cursor.Snap?.RoadId,
                    angled = cursor.Angled,
                    level = cursor.Level,
                };
                // Handle positions are computed for the current viewport size.
                var handles = s.RoadHandles(v.ViewportPixels)
                    .Select(h => new { index = h.Index, x = h.Position.X, y = h.Position.Y }).ToArray();
                // Built only on request. It takes snap targets within 400 of the camera's game
                // position, projects them, keeps those on screen (edges included) and returns the
                // first 12.
                var ends = o.TryGetProperty("ends", out JsonElement rhe) && rhe.GetBoolean()
                    ? s.SnapTargetsNear(s.CameraGame().At, 400f)
                        .Select(t => (target: t, screen: s.ProjectToScreen(t.Point, v.ViewportPixels)))
                        .Where(e => e.screen is { } px && px.X >= 0 && px.Y >= 0
                            && px.X <= v.ViewportPixels.X && px.Y <= v.ViewportPixels.Y)
                        .Take(12)
                        .Select(e => new { label = e.target.Label, road = e.target.RoadId,
                            x = e.screen.Value.X, y = e.screen.Value.Y,
                            point = new[] { e.target.Point.X, e.target.Point.Y, e.target.Point.Z } })
                        .ToArray()
                    : null;
                // The road report is nested under road, alongside the hover details gathered
                // above.
                return new { ok = true, handle = s.RoadHoverHandle, insert, hover, ghostPoints = s.RoadGhostPoints,
                    handles, ends, road = RoadState(s, true) };
            }

            case "road-backspace":
                // Removes a step of the road being drawn in the session; the report shows the
                // result.
                s.RoadBackspace(); return RoadState(s, true);

            case "road-drag":
            {
                // "from" and "to" are required pixel pairs; only their first two entries are read.
                JsonElement rfr = o.GetProperty("from"), rto = o.GetProperty("to");
                System.Numerics.Vector2 ra = new(rfr[0].GetSingle(), rfr[1].GetSingle());
                System.Numerics.Vector2 rb = new(rto[0].GetSingle(), rto[1].GetSingle());
                // A miss returns ok = false without starting a drag.
                if (!s.BeginRoadDrag(ra, v.ViewportPixels)) return new { ok = false, error = "Nothing to drag under that pixel." };
                // The drag moves only when the two pixels are more than 3 apart. Otherwise it
                // begins and ends with no update, and EndRoadDrag is told that nothing moved.
                bool rend = System.Numerics.Vector2.Distance(ra, rb) > 3;
                // The drag is split into eight even steps that end exactly on "to". Example: from
                // (100,100) to (180,100) moves through x 110, 120, … 180, with a 20 ms pause after
                // each, about 160 ms in all. "ctrl" is read again on each step.
                if (rend)
                    for (int ri = 1; ri <= 8; ri++)
                    {
                        s.UpdateRoadDrag(System.Numerics.Vector2.Lerp(ra, rb, ri / 8f), v.ViewportPixels,
                            o.TryGetProperty("ctrl", out JsonElement rctd) && rctd.GetBoolean());
                        await Task.Delay(20);
                    }
                // rend tells EndRoadDrag whether any update ran.
                s.EndRoadDrag(rend);
                return RoadState(s, true);
            }

            case "road-select":
            {
                // "id" is required; "point" defaults to -1.
                s.SelectRoad(o.GetProperty("id").GetString(),
                    o.TryGetProperty("point", out JsonElement rpi) ? rpi.GetInt32() : -1);
                return RoadState(s, true);
            }

            case "road-point":
            {
                JsonElement rp = o.GetProperty("position");
                var position = new System.Numerics.Vector3(rp[0].GetSingle(), rp[1].GetSingle(), rp[2].GetSingle());
                // "index" is required and selected before the edit; SetRoadPoint is then given the
                // session's SelectedRoadPoint, not the raw index.
                s.SelectRoadPoint(o.GetProperty("index").GetInt32());
                // The presence of "preview" alone, whatever its value, previews instead of
                // committing.
                if (o.TryGetProperty("preview", out _)) s.PreviewRoadPoint(position);
                else s.SetRoadPoint(s.SelectedRoadPoint, position);
                return RoadState(s, true);
            }

            case "road-edit":
            {
                // "action" is required; every action below works on the selected road or drawing
                // and ends in the shared road report.
                switch (o.GetProperty("action").GetString())
                {
                    case "insert": s.InsertRoadPoint(); break;
                    case "delete-point": s.DeleteRoadPoint(); break;
                    case "reverse": s.ReverseRoad(); break;
                    case "snap": s.SnapRoadToGround(); break;
                    case "banking": s.SetRoadBanking(Dbl("value")); break;
                    case "rename": s.RenameRoad(o.GetProperty("value").GetString()); break;
                    case "delete": s.DeleteSelectedRoad(); break;
                    case "rebuild": s.RebuildSelectedAsRoad(); break;
                    case "commit": s.CommitRoadPreview(); break;
                    case "apply-type":
                        // Re-applies the template already chosen to the selected road; without a
                        // chosen template this does nothing.
                        if (s.RoadTemplate is { } applyTemplate) s.SetRoadTemplate(applyTemplate);
                        break;
                    case "frame":
                        // Frames the camera on the selected road; with none selected nothing
                        // moves.
                        if (s.SelectedRoad is { } framed) s.FrameRoad(framed);
                        break;
                    case "smooth": s.SmoothRoadProfile(); break;
                    case "even-grade": s.EvenRoadGrade(); break;
                    case "overpass":
                        // The overpass is switched on unless "value" is sent as false.
                        s.SetRoadOverpass(!o.TryGetProperty("value", out JsonElement ov) || ov.GetBoolean());
                        break;
                    // Ground shaping is on unless "on" is false. Slope defaults to 33, margin to
                    // 1.5 and plant clearing to true. Off passes null.
                    case "ground": s.SetRoadGround(!o.TryGetProperty("on", out JsonElement go) || go.GetBoolean()
                        ? new RoadGround(o.TryGetProperty("slope", out JsonElement gs1) ? gs1.GetSingle() : 33,
                            o.TryGetProperty("margin", out JsonElement gm1) ? gm1.GetSingle() : 1.5f,
                            !o.TryGetProperty("clear_plants", out JsonElement gp1) || gp1.GetBoolean())
                        : null); break;
                    // An unknown action throws rather than returning the road report.
                    default: throw new ArgumentException("Unknown road action");
                }
                return RoadState(s, true);
            }

            case "roads":
                // Returns the road report without changing anything.
                return RoadState(s, true);

            case "road-game-roads":
                // placements is filled only when "x" is sent; then "y" is required and "radius"
                // defaults to 30.
                return new
                {
                    ok = true,
                    roads = s.GameRoadsAround().ToArray(),
                    placements = o.TryGetProperty("x", out _) ? s.GamePiecesNear(new System.Numerics.Vector2(Dbl("x"), Dbl("y")),
                        Float(o, "radius", 30)).ToArray() : null,
                };

            case "road-join-game":
            {
                // Selects the road with no point selected before rebuilding.
                if (Str(o, "id") is { } jid) s.SelectRoad(jid, -1);
                // The rebuild is awaited; rebuilt is the count the window returns.
                int jrebuilt = await _window.RebuildGameRoadsAtJunctions();
                return new { ok = true, rebuilt = jrebuilt, road = RoadState(s, true) };
            }

            case "elevator-type":
                // "type" is required and "appearance" optional; the window's chosen type is
                // reported back.
                return new { ok = true, type = _window.ChooseElevatorType(o.GetProperty("type").GetString(), Str(o, "appearance")) };

            case "elevator":
            {
                // "action" defaults to "state", which only reports.
                string ea = Str(o, "action") ?? "state";
                // An "id" is selected before the action runs, so every action below applies to
                // that elevator. A missing "floor" passes -1.
                if (Str(o, "id") is { } eid) s.SelectElevator(eid, o.TryGetProperty("floor", out JsonElement ef) ? ef.GetInt32() : -1);
                switch (ea)
                {
                    case "create":
                    {
                        // "create" throws on an unknown type, while "arm" below falls back to the
                        // default type.
                        LANVORIO.Core.ElevatorType etype = LANVORIO.Core.ElevatorTypes.Find(Str(o, "type") ?? "common")
                            ?? throw new ArgumentException("Unknown elevator type.");
                        // Each height gets the default floor name for its index. Without
                        // "heights", null is passed.
                        List<LANVORIO.Core.ElevatorFloor> heights = o.TryGetProperty("heights", out JsonElement ehs)
                            ? ehs.EnumerateArray().Select((h, i) => new LANVORIO.Core.ElevatorFloor(h.GetSingle(), LANVORIO.Core.ElevatorDefinition.DefaultFloorName(i))).ToList() : null;
                        // "appearance" defaults to "", "yaw" to null and "name" to null when
                        // absent.
                        s.CreateElevator(PositionArg(), etype, Str(o, "appearance") ?? "",
                            o.TryGetProperty("yaw", out JsonElement ey) ? ey.GetSingle() : null, heights, Str(o, "name"));
                        break;
                    }

                    case "convert":
                        // "element" is optional and passed as null when absent.
                        s.ConvertToElevator(Str(o, "element"));
                        break;

                    case "arm":
                        // Unlike "create", an unknown or missing type falls back to the default
                        // type instead of throwing.
                        s.ArmElevator(new LANVORIO.Studio.Session.StudioSession.ElevatorStamp(
                            LANVORIO.Core.ElevatorTypes.Find(Str(o, "type") ?? "common") ?? LANVORIO.Core.ElevatorTypes.Default,
                            Str(o, "appearance") ?? ""));
                        break;

                    case "click":
                        // x and y are required pixel coordinates.
                        s.ElevatorClick(new System.Numerics.Vector2(Dbl("x"), Dbl("y")), v.ViewportPixels);
                        break;

                    case "select-floor":
                        s.SelectElevatorFloor(FloorIndex());
                        break;

                    case "add-floor-at":
                        // "z" is required; "name" is optional.
                        s.AddElevatorFloorAt(Dbl("z"), Str(o, "name"));
                        break;

                    case "add-above": s.AddElevatorFloor(above: true); break;
                    case "add-below": s.AddElevatorFloor(above: false); break;

                    case "floor":
                    {
                        // Absent "height" and "door" pass null, and "name" passes null, for the
                        // session to handle.
                        s.SetElevatorFloor(FloorIndex(),
                            o.TryGetProperty("height", out JsonElement efh) ? efh.GetSingle() : null,
                            Str(o, "name"),
                            o.TryGetProperty("door", out JsonElement efd) ? efd.GetBoolean() : null);
                        break;
                    }

                    case "remove-floor":
                        s.RemoveElevatorFloor(FloorIndex());
                        break;

                    // "count" and "spacing" are both required.
                    case "floors": s.SetElevatorFloors(o.GetProperty("count").GetInt32(), Dbl("spacing")); break;
                    case "type": s.SetElevatorType(Str(o, "type")); break;
                    case "look": s.SetElevatorAppearance(Str(o, "appearance")); break;
                    case "speed": s.SetElevatorSpeed(Dbl("value")); break;
                    case "start": s.SetElevatorStartFloor(o.GetProperty("value").GetInt32()); break;
                    case "panel-left": s.SetElevatorPanelSide(o.GetProperty("value").GetBoolean()); break;
                    case "shaft": s.SetElevatorShaft(o.GetProperty("value").GetBoolean()); break;
                    case "yaw": s.SetElevatorYaw(Dbl("value")); break;
                    case "move": s.SetElevatorPosition(PositionArg()); break;
                    case "rename": s.RenameElevator(Str(o, "name")); break;
                    case "duplicate": s.DuplicateSelectedElevator(); break;
                    case "ground": s.SnapElevatorToGround(); break;
                    case "remove": s.DeleteSelectedElevator(); break;
                    case "frame":
                    {
                        // With no elevator selected, nothing is framed and the reply still
                        // reports.
                        LANVORIO.Core.ElevatorDefinition framed = s.SelectedElevator;
                        if (framed != null) s.FrameElevator(framed);
                        break;
                    }
                    case "goto-floor": s.GoToElevatorFloor(FloorIndex()); break;
                    case "deselect": s.SelectElevator(null, -1); break;
                    // "state" changes nothing and only returns the report.
                    case "state": break;
                    // An unknown action throws before the report is built.
                    default:
                        throw new ArgumentException("Unknown elevator action");
                }
                // ok is false whenever the session error is set. Positions and floor heights are
                // rounded to two decimals, so 12.3456 reports 12.35. placing names the armed
                // elevator's type key, or null when none is armed.
                return new
                {
                    ok = s.Error.Length == 0, error = s.Error, status = s.Status,
                    selected = s.SelectedElevatorId, selectedFloor = s.SelectedElevatorFloor,
                    placing = s.ArmedElevator?.Type.Key,
                    undo = s.Document.UndoName,
                    elevators = s.Elevators.Values.Select(e => new
                    {
                        id = e.Id, name = e.Name, type = e.Type, appearance = e.CabinAppearance,
                        position = new[] { MathF.Round(e.Position.X, 2), MathF.Round(e.Position.Y, 2), MathF.Round(e.Position.Z, 2) },
                        yaw = e.Yaw, speed = e.Speed, startFloor = e.StartFloor,
                        panelOnLeft = e.PanelOnLeft, shaft = e.Shaft,
                        floors = e.Floors.Select(f => new { height = MathF.Round(f.Height, 2), name = f.Name, door = f.Door }).ToArray()
                    }).ToArray()
                };
            }

            case "doors":
            {
                System.Numerics.Vector3 eyeAt = LANVORIO.Core.Coordinates.ViewToGame(s.Camera.Eye);
                // Inside these lambdas "o" is the placement, not the request. The Take argument
                // below sits outside any lambda and still reads "take" from the request.
                var resident = s.Document.Objects()
                    .Where(o => o.Original?.Entity is { IsDoor: true })
                    .OrderBy(o => (o.Transform.Position - eyeAt).Length()).Take(Int(o, "take", 15))
                    .Select(o => new { id = o.Id, name = o.Name, editable = o.CanEdit,
                        template = o.Original.Entity.Template, appearance = o.Original.Entity.Appearance,
                        door = o.Original.Entity.Door, parts = o.Original.EntityParts.Length,
                        position = new[] { o.Transform.Position.X, o.Transform.Position.Y, o.Transform.Position.Z },
                        questPrefab = o.Original.QuestPrefabRef != 0 }).ToArray();
                // Counts every object that has an entity, door or not, and reports that count as
                // "resident".
                int doorEntities = s.Document.Objects().Count(o => o.Original?.Entity != null);
                // Takes the first three "worldEntityNode" placements in the order Objects yields
                // them, with no distance sort.
                var unclassified = s.Document.Objects()
                    .Where(o => o.Original?.Source.NodeType == "worldEntityNode").Take(3)
                    .Select(o => new { id = o.Id, diagnostic = o.Diagnostic,
                        colliders = o.Original.Entity != null, parts = o.Original.EntityParts.Length })
                    .ToArray();
                // doors comes from the list above, capped by "take", which defaults to 15.
                return new
                {
                    ok = true,
                    resident = doorEntities,
                    textured = s.TexturedDoorMeshes,
                    entityPlaceholders = s.Document.Objects().Count(o => o.Original?.Source.NodeType == "worldEntityNode"),
                    unclassified,
                    doors = resident,
                };
            }

            case "proxies":
            {
                System.Numerics.Vector3 eyeAt = LANVORIO.Core.Coordinates.ViewToGame(s.Camera.Eye);
                // Removed objects are included here; the counts and the nearest lists below leave
                // them out. "take" defaults to 10.
                var taken = s.Document.Objects(includeRemoved: true)
                    .Where(o => o.Original is { ProxyOwner: not 0 })
                    .OrderBy(o => (o.Transform.Position - eyeAt).Length())
                    .Take(Int(o, "take", 10))
                    .Select(ProxySummary).ToArray();
                // These 16-digit hex ids are lowercase and zero-padded, so 255 prints as
                // "00000000000000ff".
                var nearest = s.Document.Objects()
                    .Where(o => o.Original?.Source?.NodeType is "worldEntityNode" or "worldDeviceNode")
                    .OrderBy(o => (o.Transform.Position - eyeAt).Length())
                    .Take(12)
                    .Select(o => new { id = o.Id, name = o.Name, template = o.Original.Entity?.Template,
                        source = o.Original.Source.PlacementId.ToString("x16"), refp = o.Original.QuestPrefabRef.ToString("x16"),
                        appearance = o.Original.Entity?.Appearance,
                        position = new[] { o.Transform.Position.X, o.Transform.Position.Y, o.Transform.Position.Z } })
                    .ToArray();
                // Each entry is the proxy owner and quest reference as hex with the mesh file
                // name; a missing mesh path gives null, which concatenates as empty text.
                var headless = s.Document.Objects()
                    .Where(o => o.Original is { ProxyOwner: not 0 }).OrderBy(o => (o.Transform.Position - eyeAt).Length()).Take(6)
                    .Select(o => o.Original.ProxyOwner.ToString("x16") + " quest " + o.Original.QuestPrefabRef.ToString("x16")
                        + " " + Path.GetFileName(o.Mesh?.Path)).ToArray();
                // Both counts leave removed objects out; questPrefabs counts only editable objects
                // with a quest reference.
                return new { ok = true,
                    nearestOccluderProxies = headless, nearest,
                    occluderProxies = s.Document.Objects().Count(o => o.Original is { ProxyOwner: not 0 }),
                    questPrefabs = s.Document.Objects().Count(o => o.Original is { QuestPrefabRef: not 0 } && o.CanEdit),
                    taken };
            }

            case "element-arm":
            {
                // "kind" is required and parsed case-insensitively into an element kind.
                string ekind = o.GetProperty("kind").GetString();
                LANVORIO.Core.ElementKind eak = Enum.Parse<LANVORIO.Core.ElementKind>(ekind, true);
                // "light" is parsed only when present; otherwise the preset gets the light kind's
                // default value.
                LANVORIO.Core.ElementProperties template = LANVORIO.Core.ElementProperties.Preset(eak,
                    o.TryGetProperty("light", out JsonElement eal) ? Enum.Parse<LANVORIO.Core.LightKind>(eal.GetString(), true) : default);
                // Applied before the sound-emitter check, so it is lost for sound emitters.
                if (o.TryGetProperty("resource", out JsonElement ear)) template = template with { Resource = ear.GetString() };
                // Stays null for every kind except sound emitters.
                LANVORIO.Core.SourceAnchor easrc = null;
                // A sound emitter ignores the preset, the light kind and any "resource" set above.
                // The whole template and its source anchor come from the first loaded sound
                // template.
                if (eak == LANVORIO.Core.ElementKind.SoundEmitter)
                {
                    // FirstOrDefault on an empty tuple sequence yields the default tuple, whose
                    // Item2 is null. That null is what the next check catches.
                    var sound = s.SoundTemplates().FirstOrDefault();
                    if (sound.Source == null) throw new InvalidOperationException("No sound emitter loaded.");
                    template = sound.Source.Element;
                    easrc = sound.Source.Source;
                }
                // Without "name" the stamp is named after the element kind, such as its enum name.
                s.ArmElement(new LANVORIO.Studio.Session.StudioSession.ElementStamp(
                    o.TryGetProperty("name", out JsonElement ean) ? ean.GetString() : eak.ToString(), template, easrc));
                return new { ok = true, status = s.Status };
            }

            case "element-place":
            {
                // x and y are required pixels. The element armed by "element-arm" is placed there.
                string id = s.PlaceElement(new System.Numerics.Vector2(Dbl("x"), Dbl("y")),
                    v.ViewportPixels);
                // ok depends only on PlaceElement returning an id.
                return new { ok = id != null, id, error = s.Error, status = s.Status };
            }

            case "element-edit":
            {
                // Starts from the selected element's current properties, so every field not sent
                // keeps its value.
                LANVORIO.Core.ElementProperties ep = s.SelectedElementProperties
                    ?? throw new InvalidOperationException("No element selected.");
                if (o.TryGetProperty("intensity", out JsonElement eei)) ep = ep with { Intensity = eei.GetSingle() };
                if (o.TryGetProperty("radius", out JsonElement eer)) ep = ep with { Radius = eer.GetSingle() };
                if (o.TryGetProperty("temperature", out JsonElement eet)) ep = ep with { Temperature = eet.GetSingle() };
                // Setting a color also writes Temperature = -1, and this runs after "temperature",
                // so a command sending both ends with Temperature -1.
                if (o.TryGetProperty("color", out JsonElement eec))
                    ep = ep with { Color = new System.Numerics.Vector3(eec[0].GetSingle(), eec[1].GetSingle(), eec[2].GetSingle()), Temperature = -1 };
                // An unknown light type throws before any change is applied.
                if (o.TryGetProperty("type", out JsonElement etp)) ep = ep with { LightType = Enum.Parse<LANVORIO.Core.LightKind>(etp.GetString(), true) };
                if (o.TryGetProperty("resource", out JsonElement erp)) ep = ep with { Resource = erp.GetString() };
                if (o.TryGetProperty("alpha", out JsonElement eap)) ep = ep with { Alpha = eap.GetSingle() };
                if (o.TryGetProperty("occluderType", out JsonElement eoy)) ep = ep with { OccluderType = eoy.GetString() };
                if (o.TryGetProperty("autohide", out JsonElement eah)) ep = ep with { AutohideScale = eah.GetInt32() };
                if (o.TryGetProperty("appearance", out JsonElement eav)) ep = ep with { Appearance = eav.GetString() };
                if (o.TryGetProperty("door", out JsonElement eds))
                {
                    // Starts from the element's current door settings, or fresh defaults when it
                    // has none. Only the fields present in "door" change.
                    LANVORIO.Core.DoorSettings doorSettings = ep.Door ?? new LANVORIO.Core.DoorSettings();
                    if (eds.TryGetProperty("type", out JsonElement edt)) doorSettings = doorSettings with { DoorType = edt.GetString() };
                    if (eds.TryGetProperty("state", out JsonElement est)) doorSettings = doorSettings with { InitialState = est.GetString() };
                    if (eds.TryGetProperty("opening", out JsonElement edo)) doorSettings = doorSettings with { Opening = edo.GetString() };
                    if (eds.TryGetProperty("delay", out JsonElement edl)) doorSettings = doorSettings with { CloseDelay = edl.GetSingle() };
                    if (eds.TryGetProperty("autoClose", out JsonElement eda)) doorSettings = doorSettings with { ClosesAutomatically = eda.GetBoolean() };
                    ep = ep with { Door = doorSettings };
                }
                // All edits reach the session in one update named "Edit element"; properties in
                // the reply are read after it.
                bool done = s.UpdateSelectedElement(ep, "Edit element");
                return new { ok = done, error = s.Error, element = s.SelectedId, properties = s.SelectedElementProperties };
            }

            case "elements":
                // covers is the count of objects the element replaces; sounds lists the text of
                // the first ten sound templates.
                return new
                {
                    ok = true, selected = s.SelectedId, selectedProperties = s.SelectedElementProperties,
                    elements = s.Elements.Values.Select(e => new
                    {
                        id = e.Id, name = e.Name, properties = e.Properties,
                        position = new[] { e.Transform.Position.X, e.Transform.Position.Y, e.Transform.Position.Z },
                        replaces = e.Template?.ObjectId, covers = e.Replaces.Length
                    }).ToArray(),
                    sounds = s.SoundTemplates().Take(10).Select(t => t.Text).ToArray(),
                };

            case "marquee":
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // Only the selection call is timed. The report lists at most 50 ids, and "total"
                // gives the full count.
                int picked = s.SelectInRectangle(new System.Numerics.Vector2(Dbl("x0"), Dbl("y0")),
                    new System.Numerics.Vector2(Dbl("x1"), Dbl("y1")), v.ViewportPixels,
                    o.TryGetProperty("additive", out JsonElement mad) && mad.GetBoolean());
                // Read right after the selection call, so building the reply is not timed.
                long ms = watch.ElapsedMilliseconds;
                return new
                {
                    ok = true, selected = picked, ms, status = s.Status,
                    ids = s.SelectedIds.Take(50).ToArray(), total = s.SelectedIds.Count
                };
            }

            case "icons":
            {
                // state is the icon count; items are the ten with the smallest depth.
                return new
                {
                    ok = true,
                    state = s.Icons.Count,
                    authored = s.Icons.Count(i => i.Authored),
                    projectVisible = s.ShowProjectIcons,
                    range = s.ProjectIconRange,
                    byKind = s.Icons.GroupBy(i => i.Kind).ToDictionary(g => g.Key, g => g.Count()),
                    items = s.Icons.OrderBy(i => i.Depth).Take(10).Select(i => new
                    {
                        id = i.Id, kind = i.Kind, x = i.Screen.X, y = i.Screen.Y, depth = i.Depth,
                        editable = i.Editable
                    }).ToArray()
                };
            }

            case "screenshot":
            {
                string which = o.TryGetProperty("window", out JsonElement jsw) ? jsw.GetString() : null;
                // "popups" is captured separately. Any other or missing name falls through to the
                // main window below.
                if (which == "popups")
                    return new { ok = true, path = CapturePopups(_window, o.GetProperty("path").GetString()) };
                // A named window that is not open throws instead of falling back to the main
                // window.
                Microsoft.UI.Xaml.Window target = which switch
                {
                    "library" => _window.Library ?? throw new InvalidOperationException("The library is not open."),
                    "mcp" => _window.McpWindow ?? throw new InvalidOperationException("The AI agents window is not open."),
                    "splash" => _splash ?? throw new InvalidOperationException("No splash preview: send {\"op\":\"splash\"} first."),
                    _ => _window,
                };
                // "path" is required; the reply holds what Capture returns for it.
                return new { ok = true, path = Capture(target, o.GetProperty("path").GetString()) };
            }

            case "splash":
            {
                // Closing clears the field even when no splash existed.
                if (o.TryGetProperty("close", out JsonElement jsc) && jsc.GetBoolean())
                {
                    _splash?.Close();
                    _splash = null;
                    break;
                }
                // An existing splash preview is reused. Closing it clears the field so the next
                // call creates a new one.
                _splash ??= new SplashWindow();
                // The preview is shown off screen, ready for a later "screenshot" with window
                // "splash".
                _splash.ShowOffscreen();
                break;
            }

            case "library":
            {
                // Throws with the session status when the library cannot be opened.
                LibraryWindow library = _window.OpenLibrary() ?? throw new InvalidOperationException(s.Status);
                // "value" and "index" are optional; index defaults to -1.
                if (o.TryGetProperty("action", out JsonElement jla))
                    library.Automate(jla.GetString(),
                        o.TryGetProperty("value", out JsonElement jlv) ? jlv.GetString() : null,
                        o.TryGetProperty("index", out JsonElement jli) ? jli.GetInt32() : -1);
                // The optional wait lets the library settle before its state is read.
                if (o.TryGetProperty("wait", out JsonElement jlw))
                    await Task.Delay(jlw.GetInt32());
                // The library's own state object is the reply.
                return library.State();
            }

            case "library-close":
                // Closes the library if open; with none open this does nothing.
                _window.Library?.Close();
                break;

            case "agent-feed":
                // The window builds the whole reply.
                return _window.FeedState();

            case "simulate-device-lost":
                // Goes through the viewport's device-lost path with the reason "simulated".
                v.LoseDevice("simulated", null);
                // Waits 500 ms before reporting whether the device counts as lost.
                await Task.Delay(500);
                return new { ok = true, deviceLost = v.DeviceLost, error = s.Error };

            case "mcp-window":
            {
                // Opens or reuses the window through OpenMcpWindow, then awaits its Ui call;
                // "action" defaults to "state".
                return await _window.OpenMcpWindow(null).Ui(
                    o.TryGetProperty("action", out JsonElement jma) ? jma.GetString() : "state",
                    o.TryGetProperty("page", out JsonElement jmp) ? jmp.GetString() : null);
            }

            case "mcp-window-close":
                // With the window not open this does nothing.
                _window.McpWindow?.Close();
                break;

            case "credits":
            {
                // The page is the requested one, else the page already shown, else "about".
                string page = o.TryGetProperty("page", out JsonElement jcp) ? jcp.GetString() : _window.Credits?.Page ?? "about";
                // Opening runs even when the credits window is already open, with the page chosen
                // above.
                var credits = _window.OpenCredits(page);
                // A JSON null filter becomes an empty string.
                if (o.TryGetProperty("filter", out JsonElement jcf))
                    credits.Filter(jcf.GetString() ?? "");
                // A component that cannot be selected throws.
                if (o.TryGetProperty("select", out JsonElement jcs) && !credits.Select(jcs.GetString() ?? ""))
                    throw new InvalidOperationException("No component named \"" + jcs.GetString() + "\".");
                // Waits 400 ms unless "wait" is given.
                await Task.Delay(o.TryGetProperty("wait", out JsonElement jcw) ? jcw.GetInt32() : 400);
                // The credits window's own state is the reply.
                return credits.State();
            }

            case "credits-close":
                // Closes the credits window through the window.
                _window.CloseCredits();
                break;

            case "bridge-cycle":
            {
                // "ms" defaults to MaximumBatch, and the window's result is the reply.
                return _window.CycleBridge(o.TryGetProperty("ms", out JsonElement jbm) ? jbm.GetInt32() : MaximumBatch);
            }

            case "entity-mesh":
            {
                // Needs a loaded game; without an index this throws.
                LANVORIO.Formats.GameArchiveIndex ix = s.Index
                    ?? throw new InvalidOperationException("No game.");
                // "path" is required and is hashed as sent, with no normalising.
                string mp = o.GetProperty("path").GetString();
                // Looks the resource up by the FNV-1a 64-bit hash of the path exactly as sent.
                LANVORIO.Formats.ArchiveResource res = ix.Find(WolvenKit.Common.FNV1A.FNV1A64HashAlgorithm.HashString(mp))
                    ?? throw new InvalidOperationException("Not found: " + mp);
                // Defaults to 256. For .ent files a size of 0 or less also turns the capture flag
                // off.
                int capturePx = o.TryGetProperty("size", out JsonElement jz) ? jz.GetInt32() : 256;
                // The ".ent" suffix is matched case-insensitively; entity files go through the
                // appearance-aware reader with "appearance" defaulting to "", and all other paths
                // through the surfaced mesh reader with the fixed appearance "default".
                MeshAsset mesh = mp.EndsWith(".ent", StringComparison.OrdinalIgnoreCase)
                    ? await ix.ReadEntityMeshAsync(res.Hash, o.TryGetProperty("appearance", out JsonElement ja) ? ja.GetString() : "", capturePx > 0, capturePx)
                    : await ix.ReadSurfacedMeshAsync(res.Hash, capturePx, default, "default");
                // textured counts parts with a texture; lods lists each distinct LOD mask once;
                // recentErrors holds the last six surface errors the index recorded.
                return new
                {
                    ok = true, parts = mesh.Parts.Length,
                    textured = mesh.PartTextures?.Count(t => t != null) ?? 0,
                    lods = mesh.Parts.Select(p => p.LodMask).Distinct().ToArray(),
                    appearances = mesh.AppearanceColors?.Keys.ToArray(),
                    recentErrors = ix.SurfaceErrors.TakeLast(6).ToArray()
                };
            }

            case "outliner-ui":
            {
                // "action" is required; the other fields are optional and pass null or false when
                // absent.
                return _window.OutlinerUi(o.GetProperty("action").GetString(),
                    o.TryGetProperty("key", out JsonElement jok) ? jok.GetString() : null,
                    o.TryGetProperty("text", out JsonElement jotx) ? jotx.GetString() : null,
                    o.TryGetProperty("ctrl", out JsonElement joc) && joc.GetBoolean(),
                    o.TryGetProperty("shift", out JsonElement jos) && jos.GetBoolean(),
                    o.TryGetProperty("keys", out JsonElement joks) ? joks.EnumerateArray().Select(k => k.GetString()).ToArray() : null);
            }

            case "rename-selection":
                // Starts a rename of the selection through the window; the reply is plain.
                _window.RenameSelection();
                break;

            case "custom-ui":
            {
                // Unknown custom-ui actions match no case and still report ok = true.
                switch (o.GetProperty("action").GetString())
                {
                    case "import-dialog":
                        // The import is started and not awaited, so the command returns before the
                        // import finishes.
                        _ = _window.ImportModelsAsync([o.GetProperty("path").GetString()], null, true);
                        break;
                    case "materials":
                        // "id" is required; an unknown id opens nothing.
                        CustomMeshInfo info = s.CustomMeshes.Get(o.GetProperty("id").GetString());
                        if (info != null) _window.OpenCustomMaterials(info);
                        break;
                    case "show":
                        _window.ShowAddCategory("Custom");
                        // Selects the custom item by "id" only when it is sent.
                        if (o.TryGetProperty("id", out JsonElement jci)) _window.SelectCustom(jci.GetString());
                        break;
                    case "sounds":
                        _window.ShowAddCategory("Sound");
                        // Selects the sound by "id" when sent, passing false as the second
                        // argument.
                        if (o.TryGetProperty("id", out JsonElement jsi)) _window.SelectSound(jsi.GetString(), false);
                        break;
                }
                break;
            }

            case "dialog-close":
                // Closes dialogs through the window; the reply is plain.
                _window.CloseDialogs();
                break;

            case "export-cancel":
                // Asks the session to cancel a running export.
                s.CancelExport();
                break;

            case "edit":
            {
                // "action" is required; actions that do not return their own reply share the
                // report after the switch.
                string editAction = o.GetProperty("action").GetString();
                switch (editAction)
                {
                    case "prefabs":
                        // Lists the prefab library's directory and contents without changing
                        // anything.
                        return new { ok = true, directory = PrefabLibrary.Directory, prefabs = PrefabLibrary.List() };
                    case "snap-point":
                    {
                        // Snaps within 30 pixels of the given screen point. "selected" is off
                        // unless it is sent as true.
                        var snap = s.SnapPoint(new System.Numerics.Vector2(o.GetProperty("x").GetSingle(), o.GetProperty("y").GetSingle()),
                            v.ViewportPixels, o.TryGetProperty("selected", out JsonElement jes) && jes.GetBoolean(), 30f);
                        // The snap point comes back in view space and is reported in game
                        // coordinates.
                        System.Numerics.Vector3? gamePoint = snap is { } hit ? Coordinates.ViewToGame(hit.Point) : null;
                        // exact is null when nothing was found; point is null too.
                        return new { ok = true, found = snap.HasValue, exact = snap?.Exact,
                            point = gamePoint is { } gp ? new[] { gp.X, gp.Y, gp.Z } : null };
                    }
                    case "snap-move":
                    {
                        // SnapMove runs between BeginObjectSnap and EndObjectSnap, and the snap
                        // session is closed before the report is built.
                        s.BeginObjectSnap();
                        JsonElement move = o.GetProperty("move");
                        // The threshold defaults to 0.3 when omitted.
                        System.Numerics.Vector3 moved = s.SnapMove(new System.Numerics.Vector3(move[0].GetSingle(), move[1].GetSingle(), move[2].GetSingle()),
                            o.TryGetProperty("threshold", out JsonElement jeth) ? jeth.GetSingle() : 0.3f);
                        s.EndObjectSnap();
                        return new { ok = true, move = new[] { moved.X, moved.Y, moved.Z } };
                    }
                    case "copy":
                        // text is the clipboard text CopySelection returns for the current
                        // selection.
                        return new { ok = true, text = s.CopySelection(), status = s.Status };
                    case "paste":
                    {
                        // "text" is required, and text that ParseClipboard rejects throws.
                        StudioSession.ClipboardContent content = StudioSession.ParseClipboard(o.GetProperty("text").GetString())
                            ?? throw new InvalidDataException("Not LANVORIO clipboard text.");
                        // "at" is optional, and null lets the session choose the paste position.
                        System.Numerics.Vector3? pasteAt = o.TryGetProperty("at", out JsonElement jpa)
                            ? new System.Numerics.Vector3(jpa[0].GetSingle(), jpa[1].GetSingle(), jpa[2].GetSingle()) : null;
                        IReadOnlyList<string> pasted = s.Paste(content, pasteAt);
                        // ok is false when Paste returns null; ids lists the pasted objects.
                        return new { ok = pasted != null, ids = pasted, error = s.Error };
                    }
                    // These five actions work on the current selection or on all hidden or locked
                    // objects; the shared report shows the counts afterwards.
                    case "hide": s.HideSelected(); break;
                    case "isolate": s.ToggleIsolation(); break;
                    case "reveal": s.RevealAll(); break;
                    case "lock": s.ToggleLockSelected(); break;
                    case "unlock": s.UnlockAll(); break;
                    case "align":
                        // "axis" is a required integer and "edge" a required case-insensitive
                        // AlignEdge name.
                        s.AlignSelection(o.GetProperty("axis").GetInt32(),
                            Enum.Parse<StudioSession.AlignEdge>(o.GetProperty("edge").GetString(), true));
                        break;
                    case "distribute":
                        s.DistributeSelection(o.GetProperty("axis").GetInt32());
                        break;
                    case "series":
                    {
                        JsonElement offset = o.GetProperty("offset");
                        // "count" and "offset" are required; "turn" defaults to 0.
                        IReadOnlyList<string> copies = s.DuplicateSeries(o.GetProperty("count").GetInt32(),
                            new System.Numerics.Vector3(offset[0].GetSingle(), offset[1].GetSingle(), offset[2].GetSingle()),
                            o.TryGetProperty("turn", out JsonElement jtu) ? jtu.GetSingle() : 0f);
                        // ok is false when DuplicateSeries returns null.
                        return new { ok = copies != null, ids = copies, status = s.Status, error = s.Error };
                    }
                    case "pivot":
                        // "mode" is required and parsed case-insensitively; an unknown mode
                        // throws.
                        s.Pivot = Enum.Parse<PivotMode>(o.GetProperty("mode").GetString(), true);
                        break;
                    case "pivot-preview":
                    {
                        // "local" is off unless sent as true; with nothing selected GizmoPivot
                        // gives null and this throws.
                        System.Numerics.Matrix4x4 pivot = s.GizmoPivot(o.TryGetProperty("local", out JsonElement jlo) && jlo.GetBoolean())
                            ?? throw new InvalidOperationException("Nothing selected.");
                        // Rotates the pivot in place: strip the translation, post-multiply a world
                        // Y rotation, then restore the translation. System.Numerics uses row
                        // vectors, so the Y turn applies after the pivot's own rotation. A yaw of
                        // 90 becomes π/2 radians.
                        System.Numerics.Matrix4x4 turned = pivot;
                        turned.Translation = System.Numerics.Vector3.Zero;
                        // "yaw" is required, in degrees.
                        turned = turned * System.Numerics.Matrix4x4.CreateRotationY(o.GetProperty("yaw").GetSingle() * MathF.PI / 180f);
                        turned.Translation = pivot.Translation;
                        // The preview is committed at once, so this applies the turn rather than
                        // only showing it.
                        s.PreviewPivot(pivot, turned);
                        s.CommitPreview();
                        break;
                    }
                    case "save-prefab":
                        // "name" is required; the save is awaited before the report is built.
                        await _window.SavePrefab(o.GetProperty("name").GetString());
                        break;
                    default:
                        // An unknown edit action throws instead of returning the shared report.
                        throw new ArgumentException("Unknown edit action " + editAction);
                }
                // Shared report for edit actions that do not return their own.
                return new { ok = s.Error.Length == 0, status = s.Status, error = s.Error,
                    selected = s.SelectedIds, hidden = s.HiddenIds.Count, locked = s.LockedIds.Count,
                    isolated = s.Isolated?.Count };
            }

            case "recent":
            {
                // Opens the named recent project when "open" is sent; the list is read afterwards.
                if (o.TryGetProperty("open", out JsonElement joj)) _window.OpenRecent(joj.GetString());
                return new { ok = true, projects = s.Settings.RecentProjects, project = s.ProjectPath,
                    menu = _window.RecentMenuEntries() };
            }

            case "decals":
            {
                // Each decal setting is optional; the diagnostic and viewport size are read after
                // the changes.
                if (o.TryGetProperty("show", out JsonElement jds)) v.Renderer.ShowDecals = jds.GetBoolean();
                if (o.TryGetProperty("range", out JsonElement jdr)) v.Renderer.DecalRange = jdr.GetSingle();
                if (o.TryGetProperty("debug", out JsonElement jdd)) v.Renderer.DecalDebug = jdd.GetInt32();
                // materials is filled only when requested: the string "all" passes false, any
                // other value passes true. Example: "materials": "all" gives false, "materials":
                // true gives true.
                return new { ok = true, state = v.Renderer.DecalDiagnostic(),
                    viewport = new[] { v.ViewportPixels.X, v.ViewportPixels.Y },
                    materials = o.TryGetProperty("materials", out JsonElement jdm)
                        ? v.Renderer.DecalMaterialStates(jdm.ValueKind != JsonValueKind.String || jdm.GetString() != "all") : null };
            }

            case "variants":
                // Variant names are sorted case-insensitively.
                return new { ok = true, active = s.Variants.All, names = s.Variants.Names.Order(StringComparer.OrdinalIgnoreCase).ToArray(),
                    menu = _window.VariantMenuEntries() };

            case "quit":
                // Requests the close and then returns the plain reply, so the reply is built
                // before the window has closed.
                _window.RequestClose();
                break;

            default:
                // Names not matched above, including "api." names that never reach this switch,
                // throw here.
                throw new ArgumentException("Unknown command " + operation);
        }

        // Reached only by commands that break instead of returning their own report.
        return new { ok = true };
    }
}
