/*
 * Runs the decal automation commands against the session's custom decal library, choosing the
 * branch by the op string and returning an anonymous result object. Import, replace and cook run
 * on the thread pool through Task.Run. Import, update, rename, replace and delete then call
 * CustomDecalsChanged on the window. Cook and select do not call it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using LANVORIO.Core;
using LANVORIO.Formats.CustomDecals;
using LANVORIO.Formats.CustomMeshes;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

internal sealed partial class Automation
{
    private async Task<object> DecalsCommand(string op, JsonElement c, StudioSession s)
    {
        CustomDecalLibrary library = s.CustomDecals;
        switch (op)
        {
            case "api.decals.list":
                return new
                {
                    ok = true,
                    directory = library.Directory,
                    decals = library.List().Select((CustomDecalInfo d) => DecalInfo(s, d)).ToArray(),
                };
            case "api.decals.import":
            {
                string raw = Str(c, "path") ?? throw new ArgumentException("path is required.");
                // Trim is on by default, and only a JSON false turns it off. A value such as
                // "trim": 0 still trims.
                bool trim = !(c.TryGetProperty("trim", out JsonElement t) && t.ValueKind == JsonValueKind.False);
                CustomDecalInfo info = await Task.Run(() => library.ImportPng(raw, trim));
                // Only a JSON true applies emissive settings, and they need a second Save after
                // the import. Without emissive_ev, the EV that came with the import is kept.
                if (c.TryGetProperty("emissive", out JsonElement em) && em.ValueKind == JsonValueKind.True)
                    info = library.Save(info with { Emissive = true, EmissiveEV = OptFloat(c, "emissive_ev") ?? info.EmissiveEV });
                _window.CustomDecalsChanged(info.Id);
                return new
                {
                    ok = true,
                    decal = DecalInfo(s, info),
                    hint = "Place it with add_elements: kind decal, decal = its id (scale defaults to its own size; rotation {pitch: 90, yaw} stands it on a wall).",
                };
            }
            case "api.decals.update":
            {
                CustomDecalInfo info = Target(library, c);
                // `new_name` is the rename spelling; `name` is taken here.
                CustomDecalInfo next = info with
                {
                    Name = c.TryGetProperty("id", out _) && Str(c, "name") is { Length: > 0 } nm ? nm : info.Name,
                    Size = OptFloat(c, "size") ?? info.Size,
                    Emissive = c.TryGetProperty("emissive", out JsonElement em) && em.ValueKind is JsonValueKind.True or JsonValueKind.False
                        ? em.GetBoolean() : info.Emissive,
                    EmissiveEV = OptFloat(c, "emissive_ev") ?? info.EmissiveEV,
                };
                // The name changes only when the request has an id property and a non-empty name.
                // Emissive is overridden only by a JSON true or false. Record equality skips the
                // Save when nothing differs, for example when the sent size equals the stored
                // size.
                if (next != info) next = library.Save(next);
                // The window is notified even when nothing was saved.
                _window.CustomDecalsChanged(info.Id);
                return new { ok = true, decal = DecalInfo(s, next) };
            }
            case "api.decals.rename":
            {
                CustomDecalInfo info = library.Rename(Target(library, c).Id,
                    Str(c, "new_name") ?? Str(c, "name") ?? throw new ArgumentException("name is required."));
                _window.CustomDecalsChanged(info.Id);
                return new { ok = true, decal = DecalInfo(s, info) };
            }
            case "api.decals.replace":
            {
                CustomDecalInfo info = Target(library, c);
                string raw = Str(c, "path") ?? throw new ArgumentException("path is required.");
                bool trim = !(c.TryGetProperty("trim", out JsonElement t) && t.ValueKind == JsonValueKind.False);
                CustomDecalInfo replaced = await Task.Run(() => library.ReplaceImage(info.Id, raw, trim));
                _window.CustomDecalsChanged(info.Id);
                return new { ok = true, decal = DecalInfo(s, replaced) };
            }
            case "api.decals.delete":
            {
                CustomDecalInfo info = Target(library, c);
                library.Delete(info.Id);
                // The id captured before the delete is what the notification and the result use.
                _window.CustomDecalsChanged(info.Id);
                return new { ok = true, decal_id = info.Id };
            }
            case "api.decals.cook":
            {
                CustomDecalInfo info = Target(library, c);
                IReadOnlyList<CookedFile> files = await Task.Run(() => library.Cook(info));
                // Only each cooked file's path and byte count are returned, not the bytes.
                return new { ok = true, assets = files.Select(f => new { path = f.Path, size = f.Bytes.Length }).ToArray() };
            }
            case "api.decals.select":
            {
                CustomDecalInfo info = Target(library, c);
                // The Decal add category is shown before the decal is selected in it.
                _window.ShowAddCategory("Decal");
                _window.SelectDecal(info.Id, fromOperation: true);
                return new { ok = true };
            }
            default:
                // An op with no matching case throws instead of returning a result.
                throw new ArgumentException($"Unknown command {op}");
        }
    }
}
