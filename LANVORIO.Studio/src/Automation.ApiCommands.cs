/*
 * Runs named automation commands against the editing session behind a viewport and turns each
 * result into an anonymous object ready to be serialised as JSON. Execute takes the session from
 * the viewport once. A switch on the operation string then either hands the request to a helper
 * elsewhere in this partial class or does the work inline: it reads optional fields from the
 * request, calls session methods and reports the session's Status and Error. Several edits select
 * their target first and then call a session method that acts on the selection, so that order must
 * be kept. Whole families that share a prefix are forwarded to their own handlers, and an unknown
 * name throws ArgumentException.
 */
using System.Collections.Immutable;
using System.IO;
using System.Numerics;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Render;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using WolvenKit.Common.FNV1A;

namespace LANVORIO.Studio;

internal sealed partial class Automation : IDisposable
{
    /// <summary>Runs one API command against the viewport's session and returns the JSON-ready answer.</summary>
    internal async Task<object> Execute(ViewportController v, string op, JsonElement c)
    {
        // Every branch works through this one session reference taken from the viewport.
        var s = v.Session;
        switch (op)
        {
            case "api.status":
                return Status(s, v);

            case "api.camera":
            {
                // Eye, yaw and pitch are captured before the request's camera fields are applied,
                // so the size of the change can be measured afterwards.
                var before = (s.Camera.Eye, s.Camera.Yaw, s.Camera.Pitch);
                ApplyCamera(s, c);
                // The AI presence is told only about real moves: the eye must shift more than 0.5
                // units, or yaw or pitch must change by more than 0.03 in the camera's own units.
                // For example, a 0.4 shift with no turn is ignored.
                if (Vector3.Distance(before.Eye, s.Camera.Eye) > 0.5f
                    || MathF.Abs(before.Yaw - s.Camera.Yaw) > 0.03f
                    || MathF.Abs(before.Pitch - s.Camera.Pitch) > 0.03f)
                {
                    v.Ai.CameraMoved();
                }
                // With wait set, the reply is held until WaitIdle returns, with a 20000 ms timeout
                // by default. wait must be a JSON boolean, or GetBoolean throws.
                if (c.TryGetProperty("wait", out var wait) && wait.GetBoolean())
                    await WaitIdle(v, Int(c, "timeout_ms", 20000));
                return new { ok = true, camera = CameraInfo(s) };
            }

            case "api.wait":
            {
                // The result of WaitIdle is returned together with the current streaming state
                // rather than treated as an error.
                var idle = await WaitIdle(v, Int(c, "timeout_ms", 20000));
                return new { ok = true, idle, streaming = Streaming(s, v) };
            }

            case "api.screenshot":
                return await Screenshot(s, v, c);

            case "api.pick":
            {
                // A missing x or y becomes NaN, and the image size defaults to the viewport's
                // pixel size. PickPixel gets both, so a point read off an image of another size is
                // passed along with that size.
                var hit = PickPixel(s, v,
                    new Vector2(Float(c, "x", float.NaN), Float(c, "y", float.NaN)),
                    new Vector2(Float(c, "image_width", v.ViewportPixels.X), Float(c, "image_height", v.ViewportPixels.Y)));
                // The reticle is drawn only when the pick hit something and show is requested. It
                // is labelled with the object's name, or "here" when the object is unknown or has
                // an empty name.
                if (hit is { } shown && Show(c))
                {
                    var label = s.Document.TryGetObject(shown.Id)?.Name;
                    v.Ai.Reticle(shown.Point, label != null && label.Length > 0 ? label : "here", 5.0);
                }
                // A miss still returns ok true with every hit field null, so callers must test hit
                // rather than ok.
                if (hit is not { } found)
                    return new { ok = true, hit = false, id = (string?)null, position = (float[]?)null, @object = (object?)null };
                // The hit id may match no document object. In that case id and position are still
                // returned and object is null.
                var picked = s.Document.TryGetObject(found.Id);
                return new { ok = true, hit = true, id = (string?)found.Id, position = (float[]?)A(found.Point), @object = picked != null ? Info(s, picked, false) : null };
            }

            case "api.raycast":
                return Raycast(s, v, c);
            case "api.ground":
                return Ground(s, v, c);
            case "api.measure":
                return Measure(s, v, c);
            case "api.measure.space":
                return MeasureSpace(s, v, c);
            case "api.annotate":
                return Annotate(s, v, c);
            case "api.control":
                return Control(v, c);
            case "api.say":
                return Say(c);

            case "api.query":
            {
                var region = Region(s, c);
                // limit defaults to 100 and is clamped to 1..MaximumBatch. total counts every
                // match, while found holds at most limit of them.
                var limit = Math.Clamp(Int(c, "limit", 100), 1, MaximumBatch);
                var (total, found) = s.QueryRegion(region, limit);
                // With show, the queried region and the returned objects are highlighted in cyan.
                if (Show(c))
                    ShowRegion(v, region, found, AiPresence.Cyan);
                return new { ok = true, total, returned = found.Count, objects = found.Select(o => Info(s, o, false)).ToArray() };
            }

            case "api.object":
            {
                // Ids from the ids array come first, then the single id field, with duplicates
                // kept. An unknown id yields null at its position, so the answers line up with the
                // request.
                var ids = Ids(c, "ids")
                    .Concat(c.TryGetProperty("id", out var one) ? [one.GetString()!] : Array.Empty<string>())
                    .ToArray();
                return new { ok = true, objects = ids.Select(id => s.Document.TryGetObject(id) is { } o ? Info(s, o, true) : null).ToArray() };
            }

            case "api.select":
            {
                var chosen = Ids(c, "ids").ToArray();
                // Ids missing from the document are dropped before selecting, so the reported
                // selection can be shorter than the request.
                s.SelectMany(chosen.Where(id => s.Document.TryGetObject(id) != null));
                // frame must be a JSON boolean. When true, the view frames the new selection.
                if (c.TryGetProperty("frame", out var frame) && frame.GetBoolean())
                    s.FrameSelection();
                return new { ok = true, selected = (object)s.SelectedIds };
            }

            case "api.selection":
                // Reports every selected object with full detail (the last argument to Info is
                // true).
                return new { ok = true, selected = (object)s.SelectedObjects().Select(o => Info(s, o, true)).ToArray() };

            case "api.undo":
            case "api.redo":
            {
                // steps defaults to 1 and is clamped to 1..100. The loop stops as soon as the
                // history runs out, so five requested undos with only two available report steps
                // 2.
                var steps = Math.Clamp(Int(c, "steps", 1), 1, 100);
                var done = 0;
                while (done < steps && (op == "api.undo" ? s.Document.CanUndo : s.Document.CanRedo))
                {
                    if (op == "api.undo")
                        s.Undo();
                    else
                        s.Redo();
                    done++;
                }
                // The reply includes the name of the next undo step and both availability flags,
                // so a caller can decide whether to continue.
                return new { ok = true, steps = done, undo = s.Document.UndoName, can_undo = s.Document.CanUndo, can_redo = s.Document.CanRedo };
            }

            case "api.assets.search":
                return await SearchAssets(s, c);

            case "api.assets.info":
            {
                // Paths from paths and path are merged, de-duplicated case-insensitively, and
                // capped at 64 per call.
                var paths = Ids(c, "paths")
                    .Concat(c.TryGetProperty("path", out var single) ? [single.GetString()!] : Array.Empty<string>())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(64)
                    .ToArray();
                // A missing appearance is passed as an empty string.
                var appearance = Str(c, "appearance") ?? "";
                var assets = new List<object>();
                foreach (var path in paths)
                {
                    // Each path is looked up on its own. Any failure except cancellation becomes
                    // an entry holding the path and its message, so one bad path does not sink the
                    // batch, while cancellation still propagates.
                    try
                    {
                        assets.Add(Facts(await s.AssetFactsAsync(path, appearance)));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        assets.Add(new { path, error = ex.Message });
                    }
                }
                return new { ok = true, assets };
            }

            case "api.assets.preview":
                return await Preview(s, c);

            case "api.assets.folder":
            {
                // The lookup below relies on this array being sorted so that every path under a
                // prefix sits in one run starting at LowerBound.
                var all = await s.AllAssetPaths();
                // The folder is trimmed, slashes become backslashes and trailing separators are
                // removed, so " a/b/ " becomes "a\b". The prefix then adds one backslash, and an
                // empty folder means the root.
                var folder = (Str(c, "folder") ?? "").Trim().Replace('/', '\\').TrimEnd('\\');
                var prefix = folder.Length == 0 ? "" : folder + "\\";
                var extension = Str(c, "extension");
                var limit = Math.Clamp(Int(c, "limit", 200), 1, MaximumBatch);
                var folders = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var files = new List<string>();
                var fileCount = 0;
                // The scan starts at the first entry not below the prefix (or at 0 for the root)
                // and stops at the first path that no longer starts with it. Only that folder's
                // subtree is visited.
                for (var i = prefix.Length == 0 ? 0 : LowerBound(all, prefix);
                     i < all.Length && all[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
                     i++)
                {
                    // For deeper paths only the next folder name is counted, so each immediate
                    // subfolder maps to the number of files anywhere beneath it. For example,
                    // prefix a\ with a\b\c.x and a\b\d\e.x gives b → 2.
                    var rest = all[i].Substring(prefix.Length);
                    var slash = rest.IndexOf('\\');
                    if (slash >= 0)
                    {
                        var sub = rest.Substring(0, slash);
                        folders[sub] = folders.GetValueOrDefault(sub) + 1;
                    }
                    else if (extension == null || rest.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    {
                        fileCount++;
                        if (files.Count < limit)
                            files.Add(all[i]);
                    }
                }
                // Each subfolder's path is built from the normalised prefix, so it can be passed
                // straight back as folder.
                return new
                {
                    ok = true,
                    folder,
                    folders = folders.Select(f => new { name = f.Key, path = prefix + f.Key, count = f.Value }).ToArray(),
                    files,
                    total_files = fileCount,
                };
            }

            case "api.assets.sounds":
                // Lists the Text of each sound template the session offers, together with a note
                // on how to place one.
                return new
                {
                    ok = true,
                    note = "Sound emitters are copied from the ones loaded around the camera; place them with add_elements kind sound and this name.",
                    names = s.SoundTemplates().Select(t => t.Text).ToArray(),
                };

            case "api.place":
                return await Place(s, c);

            case "api.elements.add":
                return AddElements(s, c);

            case "api.elements.edit":
            {
                // id must be given. An unknown id, or an object without element properties,
                // throws, and the message lists the accepted element kinds.
                var id = c.GetProperty("id").GetString();
                var element = (s.Document.TryGetObject(id) ?? throw new InvalidOperationException("No such object: " + id)).ElementProperties
                              ?? throw new InvalidOperationException("Not an element (light, effect, sound, decal, door, entity, occluder): " + id);
                // Properties may be nested under properties or written at the top level of the
                // command. ElementFromJson receives the current element as its base.
                element = ElementFromJson(c.TryGetProperty("properties", out var properties) ? properties : c, element);
                // UpdateSelectedElement acts on the selection, so the object must be selected
                // first.
                s.Select(id);
                var ok = s.UpdateSelectedElement(element, "Edit element");
                // A new name is applied only after the update succeeded, and again through the
                // selection.
                if (ok)
                {
                    var name = Str(c, "name");
                    if (name != null)
                        s.RenameSelectedElement(name);
                }
                // These are read after the update because the selected id can change. replaced is
                // true when the session now selects a different id from the one given, and the
                // reply returns that id.
                var error = s.Error;
                var selectedId = s.SelectedId;
                var replaced = s.SelectedId != id;
                var selected = s.Selected;
                return new { ok, error, id = selectedId, replaced, @object = selected != null ? Info(s, selected, true) : null };
            }

            case "api.collisions.add":
                return AddCollisions(s, c);

            case "api.collisions.edit":
                return EditCollision(s, c);

            case "api.collisions.fit":
            {
                // Fitting acts on the selection made from ids. fitted is the count the session
                // reports, and ok is true only when it is above zero.
                var ids = Ids(c, "ids").ToArray();
                s.SelectMany(ids);
                var fitted = s.FitCollisionToSelection();
                // A preset is applied only after a successful fit. It is written to every shape of
                // each selected id that has a non-null collision in the project's changes, with
                // one UpdateCollision labelled "Collision preset" per collision.
                if (fitted > 0)
                {
                    var preset = Str(c, "preset");
                    if (preset != null)
                    {
                        foreach (var id in s.SelectedIds.ToArray())
                        {
                            if (s.Document.Project.Changes.Collisions.TryGetValue(id, out var collision) && collision != null)
                            {
                                s.UpdateCollision(collision with
                                {
                                    Shapes = collision.Shapes.Select(shape => shape with { Preset = preset }).ToImmutableArray(),
                                }, "Collision preset");
                            }
                        }
                    }
                }
                return new { ok = fitted > 0, selected = s.SelectedIds, status = s.Status, error = s.Error };
            }

            case "api.occlusion.mesh":
            {
                var id = c.GetProperty("id").GetString();
                // type defaults to "Default" and autohide to 255.
                var occluder = new MeshOccluder(Str(c, "type") ?? "Default", Int(c, "autohide", 255));
                string? created = null;
                // SetOccluder runs inside ApplyDocument and its returned id is captured. replaced
                // is true when that id differs from the given one, and created stays null if the
                // action never ran.
                var ok = s.ApplyDocument(() => created = s.Document.SetOccluder(id, occluder));
                return new { ok, id = created, replaced = created != id, error = s.Error };
            }

            case "api.streaming":
            {
                var ids = Ids(c, "ids").ToArray();
                // Only a numeric distance is used. A missing or non-number value passes null to
                // every object.
                float? distance = c.TryGetProperty("distance", out var given) && given.ValueKind == JsonValueKind.Number
                    ? given.GetSingle()
                    : null;
                var changed = 0;
                // All ids are changed inside one ApplyDocument call. changed counts only the ids
                // for which SetStreamingDistance returned true.
                var ok = s.ApplyDocument(() =>
                {
                    foreach (var id in ids)
                    {
                        if (s.Document.SetStreamingDistance(id, distance))
                            changed++;
                    }
                });
                // The distance reported is the one ValidStreamingDistance derives from the input,
                // and it is reported only when ok. Ids that are not scene placements are left out
                // of objects.
                return new
                {
                    ok,
                    changed,
                    distance = ok ? EditorDocument.ValidStreamingDistance(distance) : null,
                    error = s.Error,
                    objects = ids.Select(id => s.Document.TryGetObject(id)).OfType<ScenePlacement>().Select(o => Info(s, o, false)).ToArray(),
                };
            }

            case "api.occlusion.expand":
                // ok is true when expanding the instanced occluder returned a positive count. The
                // reply then lists the session's current selection.
                return new { ok = s.ExpandInstancedOccluder(c.GetProperty("id").GetString()) > 0, ids = s.SelectedIds, error = s.Error };

            case "api.transform":
                return Transform(s, c);

            case "api.delete":
            {
                var ids = Ids(c, "ids").ToArray();
                // Bounds are gathered before deletion, while the objects still exist, and only
                // when show is set. ShowRemoved runs only if the delete succeeded.
                var bounds = Show(c) ? BoundsOf(s, ids) : Array.Empty<Bounds3>();
                var ok = s.DeleteBatch(ids);
                if (ok)
                    ShowRemoved(v, bounds);
                return new
                {
                    ok,
                    deleted = ok ? ids.Length : 0,
                    error = s.Error,
                    note = "Collision and occluders placed exactly at deleted meshes go with them; game objects are hidden by the exported mod, project objects are removed.",
                };
            }

            case "api.clear_area":
            {
                // Clearing is restricted to editable objects, and the query returns at most 20000
                // of them.
                var region = Region(s, c) with { EditableOnly = true };
                var (total, found) = s.QueryRegion(region, 20000);
                // dry_run must be a JSON boolean. When true, nothing is deleted.
                var dryRun = c.TryGetProperty("dry_run", out var dry) && dry.GetBoolean();
                // With show, a dry run highlights the matching objects in amber, while a real
                // clear marks only the region in red with an empty object list.
                if (Show(c))
                    ShowRegion(v, region, dryRun ? found : new List<ScenePlacement>(), dryRun ? AiPresence.Amber : AiPresence.Red);
                if (dryRun)
                {
                    // The dry-run sample holds up to 40 objects. Its resource is the mesh path,
                    // falling back to the element's resource, or null.
                    return new
                    {
                        ok = true,
                        dry_run = true,
                        would_delete = total,
                        sample = found.Take(40).Select(o => new
                        {
                            id = o.Id,
                            name = o.Name,
                            kind = StudioSession.KindOf(o),
                            resource = o.Mesh?.Path ?? o.ElementProperties?.Resource,
                        }).ToArray(),
                    };
                }
                // As with api.delete, bounds are taken before DeleteBatch removes the found
                // objects.
                var bounds = Show(c) ? BoundsOf(s, found.Select(o => o.Id)) : Array.Empty<Bounds3>();
                var ok = s.DeleteBatch(found.Select(o => o.Id));
                if (ok)
                    ShowRemoved(v, bounds);
                return new { ok, deleted = ok ? total : 0, error = s.Error };
            }

            case "api.duplicate":
            {
                // DuplicateBatch returns null on failure. The session error, or "Nothing to
                // duplicate." when the error is empty, is thrown.
                var copies = s.DuplicateBatch(Ids(c, "ids"))
                             ?? throw new InvalidOperationException(s.Error.Length > 0 ? s.Error : "Nothing to duplicate.");
                // A non-zero offset moves the copies in one TransformBatch that keeps rotation and
                // scale. A copy at (10,0,0) with offset (0,5,0) ends at (10,5,0). Copies that are
                // not scene placements are not moved.
                if (OptV3(c, "offset") is { } offset && offset != Vector3.Zero)
                {
                    s.TransformBatch(copies
                        .Select(id => s.Document.TryGetObject(id))
                        .OfType<ScenePlacement>()
                        .ToDictionary(o => o.Id, o => o.Transform with { Position = o.Transform.Position + offset }));
                }
                // The copies become the selection whether or not they were offset.
                s.SelectMany(copies);
                return new { ok = true, ids = copies, error = s.Error };
            }

            case "api.prefab.capture":
            {
                // name defaults to "Prefab" and pivot is optional. The prefab and the list of
                // skipped items come back as CapturePrefab returned them.
                var (prefab, skipped) = s.CapturePrefab(Ids(c, "ids"), Str(c, "name") ?? "Prefab", OptV3(c, "pivot"));
                return new { ok = true, prefab, skipped };
            }

            case "api.prefab.place":
            {
                // The prefab is given inline as JSON and deserialised with the shared Options. A
                // JSON null throws InvalidDataException.
                var prefab = JsonSerializer.Deserialize<StudioSession.Prefab>(c.GetProperty("prefab"), Options)
                             ?? throw new InvalidDataException("Empty prefab.");
                // rotation defaults to identity, and scale is always one.
                var at = new PlacementTransform(V3(c.GetProperty("position")), Rotation(c, "rotation") ?? Quaternion.Identity, Vector3.One);
                // With ground set, only Z is replaced by the height GroundBelow finds, called with
                // 2 and 60. When nothing is found, the given position stays.
                if (c.TryGetProperty("ground", out var ground) && ground.GetBoolean()
                    && s.GroundBelow(at.Position, 2f, 60f, null) is { } below)
                {
                    var position = at.Position;
                    position.Z = below.Z;
                    at = at with { Position = position };
                }
                // The reply returns the placed ids and the final position, including any ground
                // adjustment.
                var placed = s.PlacePrefab(prefab, at, true) ?? throw new InvalidOperationException(s.Error);
                return new { ok = true, ids = placed, position = A(at.Position) };
            }

            case "api.roads.types":
            {
                // Road types are loaded once on a worker thread and kept in the static
                // s_roadTypes, so later calls from any session reuse them.
                s_roadTypes ??= await Task.Run(() => RoadTemplateItem.Load(s));
                // Every space-separated term must appear, case-insensitively, in the name or
                // resource path, so "dirt two" needs both words. An empty query matches all.
                var terms = (Str(c, "query") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Preview-only types are left out unless include_preview_only is true. Results are
                // ordered by Rank and capped by limit (40 by default, clamped to 1..400).
                var exportable = !c.TryGetProperty("include_preview_only", out var previewOnly) || !previewOnly.GetBoolean();
                var types = s_roadTypes
                    .Where(t => (!exportable || t.Exportable)
                                && terms.All(term => t.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                                                     || t.Resource.Path.Contains(term, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(t => t.Rank)
                    .Take(Math.Clamp(Int(c, "limit", 40), 1, 400))
                    .Select(t => new { path = t.Resource.Path, name = t.Name, family = t.Family, detail = t.Detail, textured = t.Textured })
                    .ToArray();
                return new { ok = true, types };
            }

            case "api.roads.list":
                return new { ok = true, roads = Roads(s) };

            case "api.roads.create":
            {
                var type = c.GetProperty("type").GetString();
                // The type is a resource path hashed with FNV-1a 64 and looked up in the index. A
                // missing index or an unknown hash throws FileNotFoundException.
                var resource = s.Index?.Find(FNV1A64HashAlgorithm.HashString(type))
                               ?? throw new FileNotFoundException("Unknown road type " + type + " (use road_types).");
                // The session's road template is set before CreateRoad is called, and it stays set
                // afterwards.
                s.RoadTemplate = new MeshReference(resource.Hash, resource.Path, "default");
                var points = c.GetProperty("points").EnumerateArray().Select<JsonElement, Vector3>(V3).ToArray();
                // The last argument is true only when the command has no terrain field at all.
                // CreateRoad returning null throws with the session error.
                var id = s.CreateRoad(points, Str(c, "name"), RoadGroundOption(c), !c.TryGetProperty("terrain", out _))
                         ?? throw new InvalidOperationException(s.Error);
                // Overpass and banking are applied after creation as separate edits. A banking of
                // 0 is skipped.
                if (c.TryGetProperty("overpass", out var overpass) && overpass.GetBoolean())
                    s.EditRoad(id, r => r with { Overpass = true }, "Make the road an overpass");
                var bank = Float(c, "banking", 0f);
                if (bank != 0f)
                    s.EditRoad(id, r => r with { Banking = bank }, "Bank road");
                // Snapping acts on the selected road, so the road is selected first with -1 as its
                // second argument.
                if (c.TryGetProperty("snap_to_ground", out var snap) && snap.GetBoolean())
                {
                    s.SelectRoad(id, -1);
                    s.SnapRoadToGround();
                }
                // ok reflects whether the session error is empty after all steps. Only this road's
                // entry from Roads is returned.
                return new { ok = s.Error.Length == 0, id, error = s.Error, roads = Roads(s).Where(r => r.id == id).ToArray() };
            }

            case "api.roads.edit":
            {
                var id = c.GetProperty("id").GetString();
                // Each field that is present becomes its own EditRoad step with its own label,
                // applied in the order written here.
                if (c.TryGetProperty("points", out var pointList))
                {
                    var points = pointList.EnumerateArray().Select<JsonElement, Vector3>(V3).ToImmutableArray();
                    s.EditRoad(id, r => r with { Points = points }, "Edit road points");
                }
                if (c.TryGetProperty("banking", out var banking))
                    s.EditRoad(id, r => r with { Banking = banking.GetSingle() }, "Bank road");
                var name = Str(c, "name");
                if (name != null)
                    s.EditRoad(id, r => r with { Name = name }, "Rename road");
                var type = Str(c, "type");
                if (type != null)
                {
                    var resource = s.Index?.Find(FNV1A64HashAlgorithm.HashString(type))
                                   ?? throw new FileNotFoundException("Unknown road type " + type);
                    s.EditRoad(id, r => r with { Template = new MeshReference(resource.Hash, resource.Path, "default") }, "Change road type");
                }
                // Whether terrain is present decides if the ground option is edited. A null option
                // leaves the terrain under the road untouched, as the label shows.
                if (c.TryGetProperty("terrain", out _))
                {
                    var ground = RoadGroundOption(c);
                    s.EditRoad(id, r => r with { Ground = ground },
                        ground == null ? "Leave the terrain under the road" : "Shape the terrain under the road");
                }
                if (c.TryGetProperty("overpass", out var overpass))
                {
                    var value = overpass.GetBoolean();
                    s.EditRoad(id, r => r with { Overpass = value },
                        value ? "Make the road an overpass" : "Let the road meet others at junctions");
                }
                // The action runs after the field edits. Each action first selects this road
                // because the session methods act on the selected road, and an unrecognised action
                // throws.
                switch (Str(c, "action"))
                {
                    case null:
                        break;
                    case "reverse":
                        s.SelectRoad(id, -1);
                        s.ReverseRoad();
                        break;
                    case "snap_to_ground":
                        s.SelectRoad(id, -1);
                        s.SnapRoadToGround();
                        break;
                    case "smooth_profile":
                        s.SelectRoad(id, -1);
                        s.SmoothRoadProfile();
                        break;
                    case "even_grade":
                        s.SelectRoad(id, -1);
                        s.EvenRoadGrade();
                        break;
                    case "rebuild_game_roads":
                        s.SelectRoad(id, -1);
                        // Rebuilding at junctions is awaited on the window, not the session.
                        await _window.RebuildGameRoadsAtJunctions();
                        break;
                    case "delete":
                        s.SelectRoad(id, -1);
                        s.DeleteSelectedRoad();
                        break;
                    default:
                        throw new ArgumentException("Unknown road action (reverse, snap_to_ground, smooth_profile, even_grade, rebuild_game_roads, delete).");
                }
                return new { ok = s.Error.Length == 0, error = s.Error, roads = Roads(s).Where(r => r.id == id).ToArray() };
            }

            case "api.roads.rebuild":
                // The object named by id is selected and rebuilt as a road. The reply uses the
                // session's selected road id, which may differ from the given id.
                s.Select(c.GetProperty("id").GetString());
                s.RebuildSelectedAsRoad();
                return new
                {
                    ok = s.Error.Length == 0,
                    error = s.Error,
                    id = s.SelectedRoadId,
                    roads = Roads(s).Where(r => r.id == s.SelectedRoadId).ToArray(),
                };

            case "api.elevators.types":
            {
                // With a type, the reply describes that one type's appearances, read from the
                // template's asset facts. The type's own default appearance wins over the
                // template's when it is non-empty.
                var typeName = Str(c, "type");
                if (typeName != null)
                {
                    var type = ElevatorTypes.Find(typeName)
                               ?? throw new ArgumentException("Unknown elevator type " + typeName + " (use elevator_types).");
                    var facts = await s.AssetFactsAsync(type.Template, "");
                    return new
                    {
                        ok = true,
                        type = type.Key,
                        default_appearance = type.DefaultAppearance.Length > 0 ? type.DefaultAppearance : facts.DefaultAppearance,
                        appearances = facts.Appearances.Select(a => new { name = a, label = ElevatorTypes.AppearanceLabel(a) }).ToArray(),
                    };
                }
                // Without a type, the offered types are listed. size is the rounded width and
                // depth of each type's bounds, e.g. Min.X −1 and Max.X 1.5 give 2.5.
                return new
                {
                    ok = true,
                    floor_height = 2.5f,
                    max_floors = ElevatorDefinition.MaxFloors,
                    types = ElevatorTypes.Offered.Select(t => new
                    {
                        key = t.Key,
                        name = t.Name,
                        description = t.Description,
                        landing_door = t.HasLandingDoor,
                        enclosed = t.Enclosed,
                        size = new[] { R(t.Max.X - t.Min.X), R(t.Max.Y - t.Min.Y) },
                        door_width = t.DoorWidth,
                        default_appearance = t.DefaultAppearance,
                    }).ToArray(),
                };
            }

            case "api.elevators.list":
                return new { ok = true, elevators = Elevators(s, null) };

            case "api.elevators.create":
            {
                // type defaults to "common". An unknown key throws.
                var type = ElevatorTypes.Find(Str(c, "type") ?? "common")
                           ?? throw new ArgumentException("Unknown elevator type (use elevator_types).");
                var position = V3(c.GetProperty("position"));
                // With ground set, only Z moves to the ground height found below, using the same 2
                // and 60 arguments as prefab placement.
                if (c.TryGetProperty("ground", out var ground) && ground.GetBoolean()
                    && s.GroundBelow(position, 2f, 60f, null) is { } below)
                {
                    position.Z = below.Z;
                }
                // yaw is optional. A null id from CreateElevator throws with the session error.
                var id = s.CreateElevator(position, type, Str(c, "appearance") ?? "",
                             c.TryGetProperty("yaw", out var yaw) ? (float?)yaw.GetSingle() : null,
                             ElevatorFloors(c), Str(c, "name"))
                         ?? throw new InvalidOperationException(s.Error);
                // Settings are applied after creation, on the new elevator.
                EditElevatorSettings(s, c);
                return new { ok = s.Error.Length == 0, id, error = s.Error, elevators = Elevators(s, id) };
            }

            case "api.elevators.edit":
            {
                var id = c.GetProperty("id").GetString();
                // The id is checked before selecting, because every edit below acts on the
                // selected elevator.
                if (!s.Elevators.ContainsKey(id))
                    throw new ArgumentException("Unknown elevator " + id + " (use list_elevators).");
                s.SelectElevator(id, -1);
                // Floor edits run in a fixed order: replace, add, edit one, remove. Indices in
                // floor and remove_floor refer to the list as it stands after the earlier steps.
                var floors = ElevatorFloors(c);
                if (floors != null)
                    s.ReplaceElevatorFloors(floors);
                if (c.TryGetProperty("add_floors_at", out var addAt))
                {
                    foreach (var height in addAt.EnumerateArray())
                        s.AddElevatorFloorAt(height.GetSingle(), null);
                }
                if (c.TryGetProperty("floor", out var floor))
                {
                    s.SetElevatorFloor(Int(floor, "index", -1),
                        floor.TryGetProperty("height", out var floorHeight) ? (float?)floorHeight.GetSingle() : null,
                        Str(floor, "name"),
                        floor.TryGetProperty("door", out var door) ? (bool?)door.GetBoolean() : null);
                }
                if (c.TryGetProperty("remove_floor", out var remove))
                    s.RemoveElevatorFloor(remove.GetInt32());
                EditElevatorSettings(s, c);
                // duplicate and delete return their own replies at once. snap_to_ground and no
                // action fall through to the general reply.
                switch (Str(c, "action"))
                {
                    case "snap_to_ground":
                        s.SnapElevatorToGround();
                        break;
                    case "duplicate":
                    {
                        var copy = s.DuplicateSelectedElevator();
                        return new { ok = copy != null, id = copy, error = s.Error, elevators = Elevators(s, copy) };
                    }
                    case "delete":
                        s.DeleteSelectedElevator();
                        return new { ok = s.Error.Length == 0, error = s.Error, id };
                    case null:
                        break;
                    default:
                        throw new ArgumentException("Unknown elevator action (snap_to_ground, duplicate, delete).");
                }
                return new { ok = s.Error.Length == 0, error = s.Error, status = s.Status, elevators = Elevators(s, id) };
            }

            case "api.collisions.game":
            {
                var id = c.GetProperty("id").GetString();
                // action is required. The shape index defaults to 0, and an unknown action throws.
                switch (c.GetProperty("action").GetString())
                {
                    case "disable_shape":
                        s.SetCollisionShapeEnabled(id, Int(c, "shape", 0), false);
                        break;
                    case "enable_shape":
                        s.SetCollisionShapeEnabled(id, Int(c, "shape", 0), true);
                        break;
                    case "make_editable":
                    {
                        // make_editable returns straight away with the id the session produced, or
                        // null on failure.
                        var editable = s.MakeCollisionEditable(id);
                        return new { ok = editable != null, id = editable, error = s.Error };
                    }
                    default:
                        throw new ArgumentException("Unknown action (disable_shape, enable_shape, make_editable).");
                }
                // For the shape toggles, ok comes from the session error and the object is reread
                // after the change.
                var ok = s.Error.Length == 0;
                var error = s.Error;
                var found = s.Document.TryGetObject(id);
                return new { ok, error, @object = found != null ? Info(s, found, true) : null };
            }

            case "api.view":
            {
                var layer = Str(c, "layer");
                // "interiors" maps to Interior. Any other name is parsed case-insensitively as an
                // edit layer, and an unknown name throws.
                if (layer != null)
                    _window.SetLayer(Enum.Parse<StudioSession.EditLayer>(layer.Equals("interiors", StringComparison.OrdinalIgnoreCase) ? "Interior" : layer, true));
                if (c.TryGetProperty("collision_range", out var range))
                    _window.SetCollisionRange(range.GetSingle());
                if (c.TryGetProperty("show_collision", out var showCollision))
                    s.ShowCollision = showCollision.GetBoolean();
                if (c.TryGetProperty("show_occluders", out var showOccluders))
                    s.ShowOccluders = showOccluders.GetBoolean();
                var shading = Str(c, "shading");
                // Shading names are parsed case-insensitively. The reply lists every valid name in
                // shadings.
                if (shading != null)
                    v.Renderer.Shading = Enum.Parse<SceneShading>(shading, true);
                if (c.TryGetProperty("night", out var night))
                    v.Renderer.NightPreview = night.GetBoolean();
                if (c.TryGetProperty("game_faces", out var gameFaces))
                    v.Renderer.GameFaces = gameFaces.GetBoolean();
                if (c.TryGetProperty("decals", out var decals))
                    v.Renderer.ShowDecals = decals.GetBoolean();
                if (c.TryGetProperty("distant_city", out var distantCity))
                    s.DistantCity = distantCity.GetBoolean();
                if (c.TryGetProperty("icons", out var icons))
                    s.ShowMarkers = icons.GetBoolean();
                // An array selects exactly those variants. "all" selects every variant. "default",
                // an empty string or null restores the default. Any other string selects that one
                // name.
                if (c.TryGetProperty("variants", out var variants))
                {
                    s.SetVariants(variants.ValueKind == JsonValueKind.Array
                        ? VariantSelection.Of(false, variants.EnumerateArray().Select(n => n.GetString()!))
                        : variants.GetString() switch
                        {
                            "all" => VariantSelection.Of(true, Array.Empty<string>()),
                            "default" or "" or null => VariantSelection.Default,
                            var name => VariantSelection.Of(false, [name]),
                        });
                }
                // The reply reports the resulting view state. nearby lists up to 60 variants
                // within 150 of the view that are not already chosen, with rounded distances.
                return new
                {
                    ok = true,
                    layer = s.Layer.ToString(),
                    shading = v.Renderer.Shading.ToString(),
                    night = v.Renderer.NightPreview,
                    game_faces = v.Renderer.GameFaces,
                    decals = v.Renderer.ShowDecals,
                    show_collision = s.ShowCollision,
                    show_occluders = s.ShowOccluders,
                    shadings = Enum.GetNames<SceneShading>(),
                    variants = new
                    {
                        all = s.Variants.All,
                        names = s.Variants.Names.Order(StringComparer.OrdinalIgnoreCase).ToArray(),
                        nearby = s.NearbyVariants(150f)
                            .Where(n => !s.Variants.Names.Contains(n.Name))
                            .Take(60)
                            .Select(n => new { name = n.Name, objects = n.Objects, distance = R(n.Distance) })
                            .ToArray(),
                    },
                };
            }

            case "api.bookmarks":
                // Bookmarks store radians. Yaw is reported in degrees and pitch in degrees with
                // its sign flipped, so a pitch of 0.1 becomes about −5.73 before rounding.
                return new
                {
                    ok = true,
                    bookmarks = s.Settings.Bookmarks.Select(b => new
                    {
                        name = b.Name,
                        position = A(new Vector3(b.X, b.Y, b.Z)),
                        yaw = R(b.Yaw * 180f / MathF.PI),
                        pitch = R(-b.Pitch * 180f / MathF.PI),
                    }).ToArray(),
                };

            case "api.project":
                // limit defaults to 200 and is passed to Summary.
                return new { ok = true, project = Summary(s, Int(c, "limit", 200)) };

            case "api.project.new":
            {
                // The new project is renamed only when a name is given, and the summary is limited
                // to 20.
                s.NewProject();
                var name = Str(c, "name");
                if (name != null)
                    s.Document.Rename(name);
                return new { ok = true, project = Summary(s, 20) };
            }

            case "api.project.open":
                // Opening reports failure through the session error, which is turned into an
                // exception here.
                await s.OpenProjectAsync(c.GetProperty("path").GetString());
                if (s.Error.Length > 0)
                    throw new InvalidOperationException(s.Error);
                return new { ok = true, project = Summary(s, 50) };

            case "api.project.save":
            {
                // path falls back to the session's project path. A project never saved and given
                // no path throws.
                var path = Str(c, "path") ?? s.ProjectPath
                           ?? throw new InvalidOperationException("This project has never been saved: give a path (…\\name.lanvorio).");
                var name = Str(c, "name");
                if (name != null)
                    s.Document.Rename(name);
                s.SaveProject(path);
                // The returned path is reread from the session after saving.
                return new { ok = true, path = s.ProjectPath };
            }

            case "api.outliner":
                return Outliner(s, c);

            // Prefix families are tested in this order, and none of these prefixes matches the
            // api.project cases below, so those are still reached.
            case var custom when custom.StartsWith("api.custom.", StringComparison.Ordinal):
                return await CustomMeshCommand(custom, c, s);
            case var sounds when sounds.StartsWith("api.sounds.", StringComparison.Ordinal):
                return await Sounds(s, sounds, c);
            case var gameSounds when gameSounds.StartsWith("api.gamesounds.", StringComparison.Ordinal):
                return await GameSound(gameSounds, c, s);
            case var fx when fx.StartsWith("api.fx.", StringComparison.Ordinal):
                return await FxApi(s, fx, c);
            case var decalOp when decalOp.StartsWith("api.decals.", StringComparison.Ordinal):
                return await DecalsCommand(decalOp, c, s);
            case var traffic when traffic.StartsWith("api.traffic.", StringComparison.Ordinal):
                return await TrafficOp(s, traffic, c);
            case var terrain when terrain.StartsWith("api.terrain.", StringComparison.Ordinal):
                return await TerrainOp(terrain, c, s, v);
            case var nav when nav.StartsWith("api.nav.", StringComparison.Ordinal):
                return await Nav(s, nav, c);
            case var materials when materials.StartsWith("api.materials.", StringComparison.Ordinal):
                return await Materials(s, materials, c);
            case var notes when notes.StartsWith("api.notes.", StringComparison.Ordinal):
                return Notes(s, notes, c);
            case var meshEdit when meshEdit.StartsWith("api.meshedit.", StringComparison.Ordinal):
                return await MeshEdit(s, v, meshEdit, c);

            case "api.project.rename":
                // name is required and the summary is passed 0.
                s.Document.Rename(c.GetProperty("name").GetString());
                return new { ok = true, project = Summary(s, 0) };

            case "api.project.validate":
            {
                // valid is true only when validation found no problems. Problems are returned
                // either way with ok true.
                var problems = await s.ValidateAsync();
                return new { ok = true, valid = problems.Count == 0, problems };
            }

            case "api.project.import":
            {
                var path = c.GetProperty("path").GetString();
                // select defaults to true unless given as false. A null report throws the session
                // error, or "Import failed." when the error is empty.
                var report = await s.ImportWorldAsync(path, !c.TryGetProperty("select", out var select) || select.GetBoolean())
                             ?? throw new InvalidOperationException(s.Error.Length > 0 ? s.Error : "Import failed.");
                // missing_resources is capped at 60 entries, and created is capped by limit (200
                // by default).
                return new
                {
                    ok = true,
                    format = report.Format,
                    name = report.Name,
                    added = report.Added,
                    counts = new
                    {
                        meshes = report.Meshes,
                        entities = report.Entities,
                        lights = report.Lights,
                        decals = report.Decals,
                        effects = report.Effects,
                        collisions = report.Collisions,
                        occluders = report.Occluders,
                    },
                    edits = new { deleted = report.Deleted, moved = report.Moved, left_out = report.EditsLeftOut },
                    missing_resources = report.MissingResources.Select(m => new { resource = m.Key, count = m.Value }).Take(60).ToArray(),
                    left_out = report.LeftOut,
                    skipped = report.Skipped.Select(k => new { kind = k.Key, count = k.Value }).ToArray(),
                    notes = report.Notes.ToArray(),
                    centre = report.Centre is { } centre ? A(centre) : null,
                    created = report.Created.Take(Int(c, "limit", 200)).ToArray(),
                    undo = s.Document.UndoName,
                };
            }

            case "api.project.export":
            {
                // format defaults to archivexl and is compared in lower case.
                var format = (Str(c, "format") ?? "archivexl").ToLowerInvariant();
                var path = c.GetProperty("path").GetString();
                switch (format)
                {
                    case "archivexl":
                    {
                        // Each exporter returns null on failure, and that becomes an exception
                        // carrying the session error or a fixed message.
                        var result = await s.ExportAsync(path, null, null)
                                     ?? throw new InvalidOperationException(s.Error.Length > 0 ? s.Error : "Export failed.");
                        return new
                        {
                            ok = true,
                            format,
                            directory = result.Directory,
                            manifest = result.ManifestPath,
                            note = "Copy the archive/pc/mod folder of the export into the game folder (ArchiveXL 1.27.1 required).",
                        };
                    }
                    case "open77":
                    {
                        var report = await s.ExportOpen77Async(path, null)
                                     ?? throw new InvalidOperationException(s.Error.Length > 0 ? s.Error : "Open77 export failed.");
                        return new { ok = true, format, report };
                    }
                    case "worldbuilder":
                    {
                        var report = s.ExportWorldBuilder(path) ?? throw new InvalidOperationException(s.Error);
                        return new { ok = true, format, report };
                    }
                    default:
                        throw new ArgumentException("format: archivexl, open77 or worldbuilder.");
                }
            }

            // Any name matching no case or prefix above throws.
            default:
                throw new ArgumentException("Unknown command " + op);
        }
    }
}
