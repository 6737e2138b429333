using System.Numerics;
using System.Text;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Formats.CustomDecals;
using LANVORIO.Formats.CustomMeshes;
using LANVORIO.Formats.GameAudio;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

/// <summary>The bridge's shared readers and reports: what the commands' handlers call to find
/// what a request names, to describe what they found, and to capture the windows.</summary>
internal sealed partial class Automation
{
    // ---- windows and captures ------------------------------------------------------

    /// <summary>This process's visible top-level windows, front first: the main window and the
    /// popups WinUI opens as windows of their own (menus, flyouts, tooltips).</summary>
    private static List<(IntPtr Handle, string Class, Rect Rect)> VisibleWindows()
    {
        var found = new List<(IntPtr, string, Rect)>();
        var self = (uint)Environment.ProcessId;
        for (var handle = FindWindowExW(IntPtr.Zero, IntPtr.Zero, null, null); handle != IntPtr.Zero;
             handle = FindWindowExW(IntPtr.Zero, handle, null, null))
        {
            GetWindowThreadProcessId(handle, out var process);
            if (process != self || !IsWindowVisible(handle) || !GetWindowRect(handle, out var rect)) continue;
            var name = new StringBuilder(256);
            GetClassNameW(handle, name, name.Capacity);
            found.Add((handle, name.ToString(), rect));
        }
        return found;
    }

    private static object[] ProcessWindows() => VisibleWindows().Select(w => (object)new
    {
        handle = w.Handle.ToInt64(), @class = w.Class,
        x = w.Rect.Left, y = w.Rect.Top, width = w.Rect.Right - w.Rect.Left, height = w.Rect.Bottom - w.Rect.Top,
    }).ToArray();

    /// <summary>The window as it shows on screen, saved to <paramref name="path"/> (PNG, or JPEG
    /// for any other extension). Returns the full path.</summary>
    private static string Capture(Microsoft.UI.Xaml.Window window, string path)
    {
        var handle = WinRT.Interop.WindowNative.GetWindowHandle(window);
        if (!GetWindowRect(handle, out var rect)) throw new InvalidOperationException("The window has no size on screen.");
        using var bitmap = Print(handle, rect);
        return Save(bitmap, path);
    }

    /// <summary>The main window with every popup of this process drawn over it where it stands on
    /// screen, so an open menu or flyout is in the picture.</summary>
    private static string CapturePopups(Microsoft.UI.Xaml.Window window, string path)
    {
        var main = WinRT.Interop.WindowNative.GetWindowHandle(window);
        var windows = VisibleWindows();
        if (windows.Count == 0) throw new InvalidOperationException("No window of the Studio is on screen.");
        int left = windows.Min(w => w.Rect.Left), top = windows.Min(w => w.Rect.Top);
        using var canvas = new System.Drawing.Bitmap(Math.Max(1, windows.Max(w => w.Rect.Right) - left),
            Math.Max(1, windows.Max(w => w.Rect.Bottom) - top), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(canvas))
        {
            // The main window goes first, then the popups back to front.
            foreach (var (handle, _, rect) in windows.OrderBy(w => w.Handle == main ? 0 : 1).ThenByDescending(windows.IndexOf))
            {
                using var shot = Print(handle, rect);
                graphics.DrawImage(shot, rect.Left - left, rect.Top - top);
            }
        }
        return Save(canvas, path);
    }

    private static System.Drawing.Bitmap Print(IntPtr handle, Rect rect)
    {
        var bitmap = new System.Drawing.Bitmap(Math.Max(1, rect.Right - rect.Left), Math.Max(1, rect.Bottom - rect.Top),
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = System.Drawing.Graphics.FromImage(bitmap);
        var dc = graphics.GetHdc();
        // PW_RENDERFULLCONTENT: the composition content (the viewport's swap chain) is drawn too.
        try { PrintWindow(handle, dc, 2); }
        finally { graphics.ReleaseHdc(dc); }
        return bitmap;
    }

    private static string Save(System.Drawing.Bitmap bitmap, string path)
    {
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        bitmap.Save(path, path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
        return path;
    }

    // ---- memory --------------------------------------------------------------------

    /// <summary>The last collection of this kind: its number, generation, pauses and the heap it left.</summary>
    private static object GcInfo(GCKind kind)
    {
        var info = GC.GetGCMemoryInfo(kind);
        return new
        {
            index = info.Index, generation = info.Generation, compacted = info.Compacted, concurrent = info.Concurrent,
            pausesMs = info.PauseDurations.ToArray().Select(p => p.TotalMilliseconds).ToArray(),
            pausePercent = info.PauseTimePercentage,
            heapMB = info.HeapSizeBytes >> 20, promotedMB = info.PromotedBytes >> 20, fragmentedMB = info.FragmentedBytes >> 20,
        };
    }

    /// <summary>The managed heap now: its size, what is committed and fragmented, and each generation.</summary>
    private static object HeapInfo()
    {
        var info = GC.GetGCMemoryInfo();
        return new
        {
            heapMB = info.HeapSizeBytes >> 20, committedMB = info.TotalCommittedBytes >> 20,
            fragmentedMB = info.FragmentedBytes >> 20, loadMB = info.MemoryLoadBytes >> 20,
            allocatedMB = GC.GetTotalAllocatedBytes() >> 20,
            generations = info.GenerationInfo.ToArray().Select((g, i) => new
            {
                generation = i, sizeMB = g.SizeAfterBytes >> 20, fragmentedMB = g.FragmentationAfterBytes >> 20,
            }).ToArray(),
        };
    }

    // ---- scene objects -------------------------------------------------------------

    /// <summary>One object as the "objects" list shows it; a game node's instance, placement and
    /// sector come from its source, the project's own objects have none (-1 and 0).</summary>
    private static ObjectInfo Describe(ScenePlacement p) => new(
        p.Id, p.Name ?? "", p.CanEdit, p.Deleted, p.SourceMismatch,
        p.Original?.Source.InstanceIndex ?? -1, p.Original?.Source.ExpectedInstances ?? 0,
        p.Original?.Source.PlacementIndex ?? -1, p.Original?.Source.Sector.Hash ?? 0,
        p.Mesh?.Path ?? "", A(p.Transform.Position));

    /// <summary>An entity part's mesh and what the renderer holds for it: the textured copy the
    /// session builds for door parts when there is one, else the plain mesh.</summary>
    private object DescribeSurface(EntityPart part)
    {
        var renderer = (_window.Controller ?? throw new InvalidOperationException("Viewport not ready.")).Renderer;
        return new
        {
            path = part.Mesh.Path, appearance = part.Mesh.Appearance, position = A(part.Local.Position),
            diagnostic = renderer.SurfaceDiagnostic(StudioSession.SurfacedKey(part.Mesh.Hash, part.Mesh.Appearance), part.Mesh.Appearance)
                ?? renderer.SurfaceDiagnostic(part.Mesh.Hash, part.Mesh.Appearance),
        };
    }

    /// <summary>A proxy object: who owns it, the quest prefab it stands for, and its mesh.</summary>
    private static object ProxySummary(ScenePlacement p) => new
    {
        id = p.Id, name = p.Name, deleted = p.Deleted,
        owner = p.Original?.ProxyOwner.ToString("x16"), quest = p.Original?.QuestPrefabRef.ToString("x16"),
        mesh = Path.GetFileName(p.Mesh?.Path), position = A(p.Transform.Position),
    };

    private static readonly Vector3[] BoxCorners =
        [.. from x in new[] { -1f, 1f } from y in new[] { -1f, 1f } from z in new[] { -1f, 1f } select new Vector3(x, y, z)];

    /// <summary>A game collision actor's outline in game space: the corners of each of its shapes'
    /// boxes (an actor without shapes is its position).</summary>
    private static Vector3[] Outline(CollisionActorRecord actor) => actor.Shapes.IsDefaultOrEmpty
        ? [actor.Transform.Position]
        : [.. actor.Shapes.SelectMany(shape => BoxCorners.Select(k =>
            Vector3.Transform(shape.Position + Vector3.Transform(k * shape.HalfExtents, shape.Rotation), actor.Transform.GameMatrix)))];

    /// <summary>The road tool as the road commands leave it.</summary>
    private static object RoadState(StudioSession s, bool ok) => new
    {
        ok, status = s.Status, error = s.Error,
        drawing = s.RoadDrawing, selected = s.SelectedRoadId, point = s.SelectedRoadPoint,
        template = s.RoadTemplate?.Path, undo = s.Document.UndoName,
        roads = Roads(s).ToArray(),
    };

    /// <summary>What the VFX browser's hover card shows: the effect under the pointer and how its preview drew.</summary>
    private Task<object?> FxHover() => Task.FromResult<object?>(_window.EffectHover is { } preview
        ? (object)new { ok = true, shown = true, path = preview.Path, info = preview.Info, particles = preview.Particles, failed = preview.Failed, diagnostic = preview.Diagnostic() }
        : new { ok = true, shown = false });

    // ---- request readers -----------------------------------------------------------

    /// <summary>[r, g, b] or [r, g, b, a] (alpha 1 when left out); anything else reads as absent.</summary>
    private static Vector4? OptColor(JsonElement c, string key) =>
        c.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Array && e.GetArrayLength() >= 3
            ? new Vector4(e[0].GetSingle(), e[1].GetSingle(), e[2].GetSingle(), e.GetArrayLength() > 3 ? e[3].GetSingle() : 1f)
            : null;

    /// <summary>The traffic lane a request names by "key".</summary>
    private static string Lane(JsonElement c) => Str(c, "key") ?? throw new ArgumentException("key is required (api.traffic.query lists the lanes).");

    private static TrafficLaneState Required(StudioSession s, string key) =>
        s.Lane(key) ?? throw new KeyNotFoundException($"No traffic lane {key}.");

    /// <summary>The game sound event a request names.</summary>
    private static GameSoundEvent GameEvent(GameSounds sounds, JsonElement c)
    {
        var name = Str(c, "name") ?? throw new ArgumentException("name is required (api.gamesounds.search finds them).");
        return sounds.Find(name) ?? throw new KeyNotFoundException($"The game has no sound event {name}.");
    }

    // ---- custom decals -------------------------------------------------------------

    /// <summary>The decal a request names: by "id", else by "name".</summary>
    private static CustomDecalInfo Target(CustomDecalLibrary library, JsonElement c)
    {
        var key = Str(c, "id") ?? Str(c, "name") ?? throw new ArgumentException("id is required (api.decals.list names the decals).");
        return library.Resolve(key) ?? throw new KeyNotFoundException($"No custom decal {key}.");
    }

    private static object DecalInfo(StudioSession s, CustomDecalInfo d) => new
    {
        id = d.Id, name = d.Name, material = d.MaterialPath, width = d.Width, height = d.Height, has_alpha = d.HasAlpha,
        size = d.Size, scale = A(d.PlacedScale), emissive = d.Emissive, emissive_ev = d.EmissiveEV,
        warnings = d.Warnings, placed = s.CustomDecalUses(d.Id),
    };

    // ---- custom meshes -------------------------------------------------------------

    /// <summary>The custom mesh a request names by "id" or by its "asset" path.</summary>
    private static CustomMeshInfo FindCustomMesh(CustomMeshLibrary library, JsonElement c)
    {
        var key = Str(c, "id") ?? Str(c, "asset") ?? throw new ArgumentException("id is required (api.custom.list names the meshes).");
        return library.Get(key)
            ?? library.List().FirstOrDefault(m => m.MeshPath.Equals(key.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"No custom mesh {key}.");
    }

    private static object CustomInfo(StudioSession s, CustomMeshInfo info) => new
    {
        id = info.Id, name = info.Name, asset = info.MeshPath, version = info.Version,
        vertices = info.Vertices, triangles = info.Triangles, submeshes = info.Submeshes, size = A(info.Bounds.Size),
        import = new { scale = info.Import.Scale, up_axis = info.Import.UpAxis.ToString(), pivot = info.Import.Pivot.ToString(), yaw = info.Import.Yaw },
        materials = info.Materials.Select((m, i) => new { index = i, name = m.Name, material = MaterialJson(m) }).ToArray(),
        warnings = info.Warnings, credits = info.Credits, placed = s.CustomMeshUses(info.Hash),
    };

    private static PreparedSource PrepareCustomSource(CustomMeshLibrary library, JsonElement c) =>
        library.Prepare(Str(c, "path") ?? throw new ArgumentException("path is required: a 3D model (glTF, GLB, OBJ) or a zip holding one."));

    private static ModelAnalysis AnalyzeCustomSource(CustomMeshLibrary library, PreparedSource source) => library.Analyze(source);

    private static ModelAnalysis AnalyzeCustomMesh(CustomMeshLibrary library, CustomMeshInfo info) => library.AnalyzeSource(info.Id);

    /// <summary>What the model declares, with the request's up axis, scale (or "height": the
    /// metres the model's height along its up axis is scaled to), pivot, yaw, materials and
    /// texture size.</summary>
    private static CustomImportSettings ImportSettings(JsonElement c, CustomImportSettings detected, Bounds3 bounds)
    {
        var up = Str(c, "up_axis") is { } axis ? Enum.Parse<CustomUpAxis>(axis, true) : detected.UpAxis;
        var tall = up == CustomUpAxis.Z ? bounds.Size.Z : bounds.Size.Y;
        return detected with
        {
            UpAxis = up,
            Scale = OptFloat(c, "height") is { } height && tall > 0 ? height / tall : OptFloat(c, "scale") ?? detected.Scale,
            Pivot = Str(c, "pivot") is { } pivot ? Enum.Parse<CustomPivot>(pivot, true) : detected.Pivot,
            Yaw = OptFloat(c, "yaw") ?? detected.Yaw,
            ImportMaterials = B(c, "materials") ?? detected.ImportMaterials,
            MaxTextureSize = Int(c, "max_texture_size", detected.MaxTextureSize),
        };
    }

    private static CustomMeshInfo ImportCustomMesh(CustomMeshLibrary library, PreparedSource source, CustomImportSettings settings) =>
        library.Import(source, source.Name, settings);

    /// <summary>Imports the copied source again with the settings the mesh was imported with; an
    /// entry that never kept its settings takes what the source's analysis detects.</summary>
    private static CustomMeshInfo ReimportCustomMesh(CustomMeshLibrary library, CustomMeshInfo info, ModelAnalysis analysis) =>
        library.Reimport(info.Id, info.Import == new CustomImportSettings() ? analysis.Detected : info.Import);

    private IReadOnlyList<CookedFile> CookCustomMesh(CustomMeshLibrary library, CustomMeshInfo info) =>
        library.Cook(info, _window.Controller?.Session.Index ?? throw new InvalidOperationException("Open the game first."));

    /// <summary>A material texture argument: absent keeps <paramref name="current"/>, null or ""
    /// clears it, an image file is copied into the mesh's textures, and the name of one already
    /// there is taken as it is.</summary>
    private string? TextureArg(JsonElement c, CustomMeshInfo info, string key, string? current)
    {
        if (!c.TryGetProperty(key, out var value)) return current;
        if (value.ValueKind == JsonValueKind.Null || value.GetString() is not { Length: > 0 } text) return null;
        var library = (_window.Controller ?? throw new InvalidOperationException("Viewport not ready.")).Session.CustomMeshes;
        if (File.Exists(text)) return library.AddTexture(info.Id, text);
        return File.Exists(Path.Combine(library.TexturesFolder(info.Id), text)) ? text
            : throw new FileNotFoundException($"No texture {text}: give an image file, or the name of one of this mesh's textures.");
    }
}
