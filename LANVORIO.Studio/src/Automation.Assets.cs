/*
 * Handles automation commands about game assets. It renders a preview image of an archived mesh or
 * entity to a file, searches the asset library or the game archives by extension, and turns JSON
 * items into elements added to the session. Each command reads its arguments through the shared
 * Str, Int and Float helpers and returns an anonymous object with an ok flag. Preview reuses one
 * renderer held in _previewRenderer across calls, and SearchAssets caches the resource lists it
 * pulls per extension in _resourcesByExtension, so repeated requests skip the archive scan.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using LANVORIO.Render;
using LANVORIO.Core;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

internal sealed partial class Automation : IDisposable
{
    /// <summary>
    /// Looks the asset up by the FNV-1a 64 hash of its path. It loads an entity mesh for .ent paths
    /// and a surfaced mesh otherwise, renders one frame and saves the capture. If the mesh has no
    /// parts it returns ok false without rendering.
    /// </summary>
    private async Task<object> Preview(StudioSession s, System.Text.Json.JsonElement c)
    {
        GameArchiveIndex index = s.Index ?? throw new InvalidOperationException("Open the game first.");
        string asset = c.GetProperty("asset").GetString()!;
        // The index is keyed by hash, so the path must match exactly; an asset that isn't found
        // throws before any mesh is loaded.
        ulong hash = WolvenKit.Common.FNV1A.FNV1A64HashAlgorithm.HashString(asset);
        if (index.Find(hash) is null)
            throw new FileNotFoundException("Not in the game archives: " + asset);
        // An empty appearance goes to the entity reader unchanged, while the mesh reader gets
        // "default" in its place.
        string appearance = Str(c, "appearance") ?? "";
        var mesh = asset.EndsWith(".ent", StringComparison.OrdinalIgnoreCase)
            ? await index.ReadEntityMeshAsync(hash, appearance, true, MaximumRays)
            : await index.ReadSurfacedMeshAsync(hash, MaximumRays, appearance: appearance.Length > 0 ? appearance : "default");
        if (mesh.Parts.Length == 0)
            return new { ok = false, error = "This asset has nothing to draw." };

        // Both sizes are clamped to 64..1024, so a width of 2000 becomes 1024 and a height of 10
        // becomes 64.
        int width = Math.Clamp(Int(c, "width", MaximumRays), 64, 1024);
        int height = Math.Clamp(Int(c, "height", 384), 64, 1024);
        // The renderer is created on the first preview and afterwards only resized for each later
        // call.
        _previewRenderer ??= D3DRenderer.ForComposition(width, height, 4);
        _previewRenderer.ResizeScene(width, height);
        _previewRenderer.SetMesh(mesh);
        // Angles arrive in degrees and are converted to radians; the defaults are 35 degrees of
        // yaw and 22 of pitch.
        var camera = new SceneCamera { Yaw = Float(c, "view_yaw", 35f) * MathF.PI / 180f, Pitch = Float(c, "view_pitch", 22f) * MathF.PI / 180f };
        // The camera frames the mesh bounds at the output aspect ratio, for example 512 by 384
        // gives 1.333.
        camera.Fit(mesh.Bounds, (float)width / height, false, 1.08f);
        // Renders with the mesh's first LOD mask, or 1 when the mesh lists none.
        _previewRenderer.RenderScene(camera, mesh.LodMasks.FirstOrDefault(1u), []);
        (byte[] pixels, int outW, int outH) = _previewRenderer.Capture(true);
        // The renderer outlives the frame, so the model is not left bound to it.
        _previewRenderer.SetMesh(null);

        string path = Path.GetFullPath(c.GetProperty("path").GetString()!);
        // The capture buffer is packed at outW*4 bytes per row, but the bitmap's stride can be
        // wider, so rows are copied one at a time.
        using var bitmap = new System.Drawing.Bitmap(outW, outH, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, outW, outH), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        // UnlockBits sits in finally so the bitmap is released even if a copy throws.
        try
        {
            for (int y = 0; y < outH; y++)
                Marshal.Copy(pixels, y * outW * 4, data.Scan0 + y * data.Stride, outW * 4);
        }
        finally { bitmap.UnlockBits(data); }
        // The destination folder is created first so Save also works for a folder that doesn't
        // exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Any extension other than .png, including none, is written as JPEG.
        bitmap.Save(path, path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
        // The size of the model's box in game space.
        var box = StudioSession.GameBox(mesh.Bounds);
        return new { ok = true, path, width = outW, height = outH, gizmo = A(box.Size) };
    }

    /// <summary>Searches the asset library by name. Doors, entities and meshes can be
    /// asked for separately, and some resource kinds are found by their extension.</summary>
    private async Task<object> SearchAssets(StudioSession s, System.Text.Json.JsonElement c)
    {
        GameArchiveIndex index = s.Index ?? throw new InvalidOperationException("Open the game first.");
        string query = Str(c, "query") ?? "";
        // Kind is lowercased so it matches case-insensitively; an unrecognised kind falls through
        // to an unfiltered catalog search.
        string kind = (Str(c, "kind") ?? "any").ToLowerInvariant();
        // Returns between 1 and 300 results, 30 by default.
        int limit = Math.Clamp(Int(c, "limit", 30), 1, 300);
        // Forward slashes become backslashes so the folder can be prefix-matched against archive
        // paths.
        string? folder = Str(c, "folder")?.Replace('/', '\\');
        string? category = Str(c, "category");

        // Particles, effects, materials and multilayer setups aren't meshes or
        // entities, so they're searched by extension in the game archives.
        string? extension = kind switch
        {
            "particle" => ".particle",
            "effect" => ".effect",
            "decal" or "material" => ".mi",
            "mlsetup" => ".mlsetup",
            _ => null,
        };
        if (extension is not null)
        {
            // The first request for an extension scans the archives on a worker thread, and the
            // list is cached for later calls.
            if (!_resourcesByExtension.TryGetValue(extension, out var pool))
                _resourcesByExtension[extension] = pool = await Task.Run(() => index.ResourcesWithExtension([extension]));
            // The query is split on spaces, and every term must appear somewhere in the path.
            string[] terms = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var rows = pool
                .Where(r => folder is null || r.Path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                .Where(r => terms.All(t => r.Path.Contains(t, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(r => terms.Length == 0 ? 0 : terms.Count(t => Path.GetFileName(r.Path).Contains(t, StringComparison.OrdinalIgnoreCase)) * -1)
                .ThenBy(r => r.Path.Length)
                .Take(limit)
                .Select(r => new { path = r.Path, name = Path.GetFileNameWithoutExtension(r.Path), kind })
                .ToArray();
            // Total is the number of rows after the limit, not the number of matches.
            return new { ok = true, total = rows.Length, results = rows };
        }

        IEnumerable<LibraryItem> items = await s.AssetCatalog();
        switch (kind)
        {
            case "mesh" or "prop": items = items.Where(i => !i.IsEntity); break;
            case "entity": items = items.Where(i => i.IsEntity); break;
            // Doors are entities whose Category is exactly "Doors", compared case-sensitively.
            case "door": items = items.Where(i => i.IsEntity && i.Category == "Doors"); break;
        }
        if (category is not null) items = items.Where(i => i.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
        if (folder is not null) items = items.Where(i => i.Resource.Path.StartsWith(folder, StringComparison.OrdinalIgnoreCase));
        // Favorites are read from the library store on every call that asks for them.
        if (c.TryGetProperty("favorites", out var fav) && fav.GetBoolean())
        {
            var favorites = LibraryStore.Load().Favorites.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            items = items.Where(i => favorites.Contains(i.Resource.Path));
        }
        var found = LibraryCatalog.Search(items, query, limit);
        return new
        {
            ok = true,
            total = found.Count,
            // Which groups exist, so an agent can narrow by "Vehicles" or
            // "Characters" instead of paging through all of them.
            categories = LibraryCatalog.Categories.Select(x => x.Title).ToArray(),
            results = found.Select(i => new
            {
                path = i.Resource.Path,
                name = i.Name,
                kind = i.IsEntity ? i.Category == "Doors" ? "door" : "entity" : "mesh",
                category = i.Category,
            }).ToArray(),
        };
    }

    /// <summary>The lowest Z of a box after it is scaled and rotated; 0 when that isn't finite.</summary>
    private static float LowestPoint(Vector3 min, Vector3 max, Quaternion rotation, Vector3 scale)
    {
        float lowest = float.PositiveInfinity;
        for (int corner = 0; corner < 8; corner++)
        {
            var point = new Vector3(
                (corner & 1) == 0 ? min.X : max.X,
                (corner & 2) == 0 ? min.Y : max.Y,
                (corner & 4) == 0 ? min.Z : max.Z) * scale;
            lowest = Math.Min(lowest, Vector3.Transform(point, rotation).Z);
        }
        return float.IsFinite(lowest) ? lowest : 0f;
    }

    /// <summary>Adds elements in one history entry. <c>"select"</c> (default yes)
    /// says whether the new ones take the selection.</summary>
    private object AddElements(StudioSession s, System.Text.Json.JsonElement c)
    {
        var items = c.GetProperty("items").EnumerateArray().ToArray();
        // A batch must hold between 1 and MaximumBatch items.
        if (items.Length == 0 || items.Length > MaximumBatch)
            throw new InvalidDataException($"Add 1 to {MaximumBatch} elements per call.");
        // All items are built before any is added, so one bad item throws and nothing is placed.
        var built = BuildElements(s, items);
        // The whole batch becomes one history entry; select is true unless given as false. A null
        // result from AddBatch is raised as an exception carrying s.Error.
        var placed = s.AddBatch([], built, [], items.Length == 1 ? "Add element" : $"Add {items.Length} elements",
            select: !c.TryGetProperty("select", out var sel) || sel.GetBoolean())
            ?? throw new InvalidOperationException(s.Error);
        return new { ok = true, ids = placed };
    }

    /// <summary>Builds elements from JSON items. Sounds are matched by name against the
    /// emitters loaded around the camera.</summary>
    private static List<AuthoredElement> BuildElements(StudioSession s, System.Text.Json.JsonElement[] items)
    {
        var built = new List<AuthoredElement>();
        // Sound templates are loaded only when at least one item is a sound.
        IReadOnlyList<(string Name, SourcePlacement Template)> sounds =
            items.Any(i => (Str(i, "kind") ?? "").Equals("sound", StringComparison.OrdinalIgnoreCase))
                ? s.SoundTemplates()
                : [];
        foreach (var item in items)
        {
            // The kind is parsed ignoring case; an unknown kind throws.
            var kind = Enum.Parse<ElementKind>(item.GetProperty("kind").GetString()!, true);
            var light = Str(item, "light_type") is { } lt ? Enum.Parse<LightKind>(lt, true) : default;
            ElementProperties props = ElementProperties.Preset(kind, light);
            SourceAnchor? source = null;
            if (kind == ElementKind.Sound)
            {
                // The name of an emitter loaded around the camera.
                string wanted = Str(item, "sound") ?? throw new InvalidDataException("A sound needs \"sound\": the name of an emitter loaded around the camera (list_sounds).");
                // An exact name match is tried first, then a substring match; in both cases the
                // first match in list order wins.
                var from = sounds.FirstOrDefault(x => x.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase));
                if (from.Template is null) from = sounds.FirstOrDefault(x => x.Name.Contains(wanted, StringComparison.OrdinalIgnoreCase));
                if (from.Template is null) throw new InvalidDataException($"No loaded sound emitter named {wanted} (list_sounds).");
                // The emitter's properties replace the preset entirely.
                props = from.Template.Element;
                // The emitter it was taken from stays with the element as its template.
                source = from.Template.Source;
            }
            if (kind == ElementKind.CustomSound)
            {
                string wanted = Str(item, "sound") ?? throw new InvalidDataException("A custom sound needs \"sound\": the id or name of a sound in the custom sound library (custom_sounds).");
                // Looks the sound up by id first, then by exact name ignoring case.
                CustomSoundInfo info = s.CustomSounds.Get(wanted)
                    ?? s.CustomSounds.List().FirstOrDefault(x => x.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException($"No custom sound {wanted} in the library (custom_sounds).");
                props = StudioSession.SoundStamp(info).Properties;
            }
            if (kind == ElementKind.Occluder && item.TryGetProperty("plane", out var flat) && flat.GetBoolean())
                props = props with { Resource = ElementProperties.PlaneOccluder };
            // A custom decal from the bank, named by "decal", sets the material.
            if (kind == ElementKind.Decal && Str(item, "decal") is { } bankName)
            {
                var info = s.CustomDecals.Resolve(bankName)
                    ?? throw new InvalidDataException($"No custom decal {bankName} in the bank (custom_decals).");
                props = props with { Resource = info.MaterialPath };
            }
            // JSON properties are applied over the preset, read from a nested "properties" object
            // when one is present and otherwise from the item itself.
            props = ElementFromJson(item.TryGetProperty("properties", out var p) ? p : item, props);
            // This check runs after the JSON overrides because those may have changed the decal's
            // resource.
            if (kind == ElementKind.Decal && CustomDecalPaths.IsCustom(props.Resource)
                && s.CustomDecals.ByMaterialPath(props.Resource) is null)
                throw new InvalidDataException($"No custom decal at {props.Resource} (custom_decals lists the bank).");
            // An area light without a rotation is tipped a quarter turn about X.
            Vector3 position = V3(item.GetProperty("position"));
            Quaternion rotation = Rotation(item, "rotation") ?? (kind == ElementKind.Light && props.LightType == LightKind.Area
                ? Quaternion.CreateFromAxisAngle(Vector3.UnitX, -MathF.PI / 2) : Quaternion.Identity);
            // A custom decal without a scale takes the one stored with it in the bank.
            Vector3 scale = Scale(item) ?? (kind == ElementKind.Decal
                ? s.CustomDecals.ByMaterialPath(props.Resource)?.PlacedScale ?? new Vector3(1, 1, 0.2f)
                : Vector3.One);
            // An interior zone takes its extent from "size", then the scale, then the default size.
            if (kind == ElementKind.Interior)
                scale = item.TryGetProperty("size", out var sz) ? V3(sz) : Scale(item) ?? StudioSession.DefaultInteriorSize;
            // Default names follow the kind, for example an Area light becomes "Area light".
            string name = Str(item, "name") ?? (kind == ElementKind.Interior ? "Interior zone" : kind == ElementKind.Light ? $"{props.LightType} light" : kind.ToString());
            // Each element gets a fresh id; Template is set only for sounds.
            built.Add(new AuthoredElement(AuthoredElement.NewId(), name, props, new PlacementTransform(position, rotation, scale)) { Template = source });
        }
        return built;
    }

    /// <summary>An interior preset id from a name, a short word, or the raw preset id.</summary>
    private static string InteriorPresetId(string text)
    {
        // Normalises the text, so " Room Medium" becomes "room_medium".
        string wanted = text.Trim().ToLowerInvariant().Replace(' ', '_');
        // Empty text or "none" means no preset.
        if (wanted is "" or "none") return "";
        if (InteriorSettings.Presets.Any(p => p.Name == wanted)) return wanted;
        // The text is next tried with the preset prefix, so "room_medium" resolves if that
        // prefixed id is a preset. After that come the short words, whose targets are not checked
        // against the preset list.
        string? word = InteriorSettings.Presets.Select(p => p.Name).FirstOrDefault(id => id == "amb_area_int_default_" + wanted)
            ?? wanted switch
            {
                "room" => "amb_area_int_default_room_medium",
                "office" => "amb_area_int_default_office_medium",
                "corridor" => "amb_area_int_default_corridors",
                "stairs" or "stairwell" => "amb_area_int_default_staircase",
                "lift" => "amb_area_int_default_elevator",
                _ => null,
            };
        return word ?? wanted; // An unknown id is kept as written.
    }
}
