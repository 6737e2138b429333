using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using LANVORIO.Core;
using LANVORIO.Render;

namespace LANVORIO.Studio.Viewport;

/// <summary>
/// Garbage-collection pauses, read from the runtime's own record of its last collection of each kind
/// and passed on to the frame profile.
/// </summary>
internal static class GcPauses
{
    /// <summary>Each kind of collection keeps its own last-seen index, so a collection only one of them ran is not missed.</summary>
    internal sealed class Kind
    {
        public Kind(GCKind kind, string name) { Value = kind; Name = name; }
        public GCKind Value { get; }
        public string Name { get; }
        /// <summary>
        /// -1 never equals a real index, not even 0, so the first Check always stores the current
        /// index.
        /// </summary>
        public long LastIndex = -1;
        public int Count;
        public double TotalMs;
        public double MaxMs;
    }

    public static readonly Kind Ephemeral = new(GCKind.Ephemeral, "gc.eph");
    public static readonly Kind Background = new(GCKind.Background, "gc.bg");
    public static readonly Kind Blocking = new(GCKind.FullBlocking, "gc.full");
    public static readonly Kind[] All = [Ephemeral, Background, Blocking];

    /// <summary>-1 until the first poll: a collection already counted before anyone looked is reported once, not on every tick.</summary>
    private static int _collections = -1;

    /// <summary>
    /// Called once a tick. Reads the runtime's own record of its last collection, so the pause the session
    /// profiler attributes to that tick is a count it was shown rather than a guess made afterwards from
    /// allocation byte averages.
    /// </summary>
    public static void Poll()
    {
        // Every collection raises the generation-0 count; checking it first is cheaper than reading the
        // memory info on every tick to find out nothing ran.
        int collections = GC.CollectionCount(0);
        if (collections == _collections) return;
        // GC.CollectionCount is never negative, so the first Poll always gets here and only sets
        // up each kind's LastIndex.
        bool first = _collections < 0;
        _collections = collections;
        Check(Ephemeral, first);
        Check(Background, first);
        Check(Blocking, first);
    }

    private static void Check(Kind kind, bool first)
    {
        GCMemoryInfo info = GC.GetGCMemoryInfo(kind.Value);
        // No new collection of this kind has run since the last look.
        if (info.Index == kind.LastIndex) return;
        kind.LastIndex = info.Index;
        // The first one already recorded may be from before this process was looking; counting it would
        // attach a stale pause to whatever this tick happens to be.
        // Index 0: no collection of this kind has run yet.
        if (first || info.Index == 0) return;
        double ms = 0;
        // A background collection can report more than one pause, so the pauses are summed into
        // one figure.
        foreach (TimeSpan pause in info.PauseDurations) ms += pause.TotalMilliseconds;
        kind.Count++;
        kind.TotalMs += ms;
        kind.MaxMs = Math.Max(kind.MaxMs, ms);
        Session.FrameProfile.Record(kind.Name, ms);
        // A full blocking collection also records the memory load, threshold and heap size it ended at.
        if (kind == Blocking && info.TotalAvailableMemoryBytes > 0)
        {
            Session.FrameProfile.Record("gc.full.load%", 100.0 * info.MemoryLoadBytes / info.TotalAvailableMemoryBytes);
            Session.FrameProfile.Record("gc.full.high%", 100.0 * info.HighMemoryLoadThresholdBytes / info.TotalAvailableMemoryBytes);
            // 1048576 is 2^20 bytes, so this records mebibytes.
            Session.FrameProfile.Record("gc.full.heapMB", info.HeapSizeBytes / 1048576.0);
            Session.FrameProfile.Record("gc.full.compacted", info.Compacted ? 1 : 0);
        }
    }
}

/// <summary>
/// Entity markers as small icons: a lit pip for a light, two nested waves for a sound, a
/// clap spark for an effect, a door, a box for an entity, a rect for a decal. Each glyph takes
/// its colour from the item itself.
/// </summary>
internal static class MarkerIcons
{
    private static readonly Vector4 Backdrop = new(0.07f, 0.08f, 0.1f, 0.8f);
    private static readonly Vector4 Rim = new(1f, 1f, 1f, 0.35f);
    private static readonly Vector4 Selection = new(1f, 0.78f, 0.18f, 1f);
    private static readonly Vector4 Grey = new(0.62f, 0.64f, 0.68f, 1f);
    private static readonly Vector4 Authored = new(0.3f, 0.85f, 1f, 0.95f);

    /// <summary>Draws one icon centred at the marker, always on top of the view. The rim says which of three states the item is in.</summary>
    public static void Draw(ImGuiNET.ImDrawListPtr draw, Session.StudioSession.MarkerIcon icon)
    {
        float r = icon.Radius;
        float alpha = icon.Alpha;
        // Every colour is multiplied by the icon's alpha, so the whole icon fades together.
        uint U(Vector4 v) { Vector4 c = v; c.W *= alpha; return ImGuiNET.ImGui.ColorConvertFloat4ToU32(c); }
        Vector2 p = icon.Screen;
        draw.AddCircleFilled(p, r + 2, U(Backdrop), 24);
        // Selected takes the rim over authored, and authored over plain. Either one draws the rim
        // 2 px wide instead of 1.
        draw.AddCircle(p, r + 2, U(icon.Selected ? Selection : icon.Authored ? Authored : Rim), 24, icon.Selected || icon.Authored ? 2f : 1f);

        Vector4 c = icon.Color;
        switch (icon.Kind)
        {
            case "Light":
            {
                // Scale a muted colour up to full brightness so the glyph always reads as lit.
                float max = MathF.Max(c.X, MathF.Max(c.Y, c.Z));
                // The colour is divided by its largest channel, so (0.2, 0.1, 0.05) becomes (1,
                // 0.5, 0.25). A near-black light gets a warm white instead.
                Vector4 lit = max > 0.01f ? new Vector4(c.X / max, c.Y / max, c.Z / max, 1f) : new Vector4(1f, 0.95f, 0.8f, 1f);
                Vector4 hot = lit;
                Vector2 bulb = p + new Vector2(0, -r * 0.16f);
                for (int i = 0; i < 5; i++)
                {
                    // The rays run from 1.1π to 1.9π. With ImGui's y-down screen space, that fans
                    // five rays over the top of the bulb.
                    float a = MathF.PI * (1.1f + i * 0.2f);
                    Vector2 d = new(MathF.Cos(a), MathF.Sin(a));
                    draw.AddLine(bulb + d * r * 0.62f, bulb + d * r * 0.86f, U(hot), 1.4f);
                }
                draw.AddCircleFilled(bulb, r * 0.44f, U(lit), 16);
                draw.AddRectFilled(p + new Vector2(-r * 0.2f, r * 0.26f), p + new Vector2(r * 0.2f, r * 0.52f), U(Grey), 1.5f);
                break;
            }
            case "Sound":
                draw.AddRectFilled(p + new Vector2(-r * 0.58f, -r * 0.2f), p + new Vector2(-r * 0.3f, r * 0.2f), U(c));
                draw.AddQuadFilled(p + new Vector2(-r * 0.3f, -r * 0.2f), p + new Vector2(r * 0.02f, -r * 0.5f), p + new Vector2(r * 0.02f, r * 0.5f), p + new Vector2(-r * 0.3f, r * 0.2f), U(c));
                draw.PathArcTo(p + new Vector2(r * 0.02f, 0), r * 0.32f, -0.85f, 0.85f, 8);
                draw.PathStroke(U(c), 0, 1.4f);
                draw.PathArcTo(p + new Vector2(r * 0.02f, 0), r * 0.6f, -0.85f, 0.85f, 10);
                draw.PathStroke(U(c), 0, 1.4f);
                break;
            case "Effect":
                // A four-point star: the clap spark.
                draw.AddQuadFilled(p + new Vector2(0, -r * 0.78f), p + new Vector2(r * 0.17f, 0), p + new Vector2(0, r * 0.78f), p + new Vector2(-r * 0.17f, 0), U(c));
                draw.AddQuadFilled(p + new Vector2(-r * 0.78f, 0), p + new Vector2(0, -r * 0.17f), p + new Vector2(r * 0.78f, 0), p + new Vector2(0, r * 0.17f), U(c));
                draw.AddCircleFilled(p + new Vector2(r * 0.45f, -r * 0.45f), r * 0.13f, U(c), 8);
                break;
            case "Door":
                draw.AddRect(p + new Vector2(-r * 0.38f, -r * 0.62f), p + new Vector2(r * 0.38f, r * 0.62f), U(c), 1.5f, 0, 1.6f);
                draw.AddCircleFilled(p + new Vector2(r * 0.18f, r * 0.05f), r * 0.1f, U(c), 8);
                break;
            case "Entity":
                // A small box, the usual stand-in for a spawnable entity or a dynamic.
                draw.AddQuad(p + new Vector2(-r * 0.45f, -r * 0.2f), p + new Vector2(0f, -r * 0.48f), p + new Vector2(r * 0.45f, -r * 0.2f), p + new Vector2(0f, r * 0.08f), U(c), 1.4f);
                draw.AddLine(p + new Vector2(-r * 0.45f, -r * 0.2f), p + new Vector2(-r * 0.45f, r * 0.32f), U(c), 1.4f);
                draw.AddLine(p + new Vector2(r * 0.45f, -r * 0.2f), p + new Vector2(r * 0.45f, r * 0.32f), U(c), 1.4f);
                draw.AddLine(p + new Vector2(0f, r * 0.08f), p + new Vector2(0f, r * 0.6f), U(c), 1.4f);
                draw.AddLine(p + new Vector2(-r * 0.45f, r * 0.32f), p + new Vector2(0f, r * 0.6f), U(c), 1.4f);
                draw.AddLine(p + new Vector2(r * 0.45f, r * 0.32f), p + new Vector2(0f, r * 0.6f), U(c), 1.4f);
                break;
            case "Decal":
                draw.AddRect(p - new Vector2(r * 0.5f), p + new Vector2(r * 0.5f), U(c), 1.5f, 0, 1.4f);
                draw.AddTriangleFilled(p + new Vector2(r * 0.5f, -r * 0.5f), p + new Vector2(r * 0.5f, r * 0.1f), p + new Vector2(-r * 0.1f, -r * 0.5f), U(c));
                break;
            default:
                // Any kind not matched above, case-sensitively, is drawn as a plain dot.
                draw.AddCircleFilled(p, r * 0.35f, U(c), 12);
                break;
        }
        // A grey underline marks an item that cannot be edited.
        if (!icon.Editable)
            draw.AddLine(p + new Vector2(-r * 0.7f, r * 0.75f), p + new Vector2(r * 0.7f, r * 0.75f), U(Grey), 2f);
    }
}

/// <summary>
/// Offscreen material ball renders for the material editor, queued and rendered in short slices on a
/// timer so the UI thread is never held up for long by the renderer.
/// </summary>
internal sealed class MaterialPreviews : IDisposable
{
    private sealed class Request(object owner, SurfaceMaterial material, int size, float yaw, float pitch, Action<WriteableBitmap, bool> done)
    {
        public object Owner { get; } = owner;
        public SurfaceMaterial Material { get; } = material;
        public int Size { get; } = size;
        public float Yaw { get; set; } = yaw;
        public float Pitch { get; set; } = pitch;
        public float Distance { get; set; } = 2.9f;
        public float Light { get; set; }
        public Action<WriteableBitmap, bool> Done { get; } = done;
        public WriteableBitmap? Bitmap;
        public int Attempts;
        public bool Keep;
    }

    private D3DRenderer? _renderer;
    private readonly DispatcherQueueTimer _timer;
    private readonly List<Request> _queue = [];
    /// <summary>
    /// These are bitmaps in memory, keyed by material key and pixel size. They are checked before
    /// the cache files.
    /// </summary>
    private readonly Dictionary<(string key, int size), WriteableBitmap> _kept = [];
    private readonly string _folder = Path.Combine(Session.StudioSettings.StateDirectory, "Cache", "Spheres-v1");
    const float DefaultYaw = 0.6f, DefaultPitch = 0.35f;

    public MaterialPreviews(DispatcherQueue queue)
    {
        _timer = queue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(25);
        UiDispatch.OnTick(_timer, Step);
    }

    private IMaterialSource? _source;

    /// <summary>Where the ball's materials come from; handed on to the renderer when it exists.</summary>
    public IMaterialSource? Source
    {
        get => _source;
        set
        {
            _source = value;
            // Materials built from the previous source would otherwise be reused.
            if (_renderer is not null) { _renderer.MaterialSource = value; _renderer.ResetMaterials(); }
        }
    }

    /// <summary>The ball as it was last rendered, read back from its file, from memory before that: a material that has been shown once need not be shown again.</summary>
    public WriteableBitmap? Kept(SurfaceMaterial material, int size)
    {
        if (_kept.TryGetValue((material.Key, size), out WriteableBitmap? remembered)) return remembered;
        string file = KeptFile(material.Key, size);
        if (!File.Exists(file)) return null;
        try
        {
            var image = Formats.CustomMeshes.TextureFiles.Load(file);   // the file holds RGBA, the bitmap takes BGRA
            // A file of another size is ignored rather than scaled.
            if (image.Width != size || image.Height != size) return null;
            byte[] bgra = image.Pixels;
            byte[] rgba = new byte[bgra.Length];
            // Channels 0 and 2 are swapped and alpha is forced opaque, so bytes (10, 20, 30, x)
            // become (30, 20, 10, 255).
            for (int i = 0; i < bgra.Length; i += 4)
            {
                rgba[i] = bgra[i + 2]; rgba[i + 1] = bgra[i + 1]; rgba[i + 2] = bgra[i]; rgba[i + 3] = 255;
            }
            WriteableBitmap bitmap = new(size, size);
            using (Stream stream = bitmap.PixelBuffer.AsStream()) stream.Write(rgba);
            bitmap.Invalidate();
            return _kept[(material.Key, size)] = bitmap;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>One per material and size, named by a 64-bit hash of the material key.</summary>
    private string KeptFile(string key, int size) => Path.Combine(_folder, $"{Core.CustomMeshInfo.Fnv1a64(key):x16}-{size}.png");

    /// <summary>Remembers a ball the sphere was actually drawn on and writes it to the cache folder.</summary>
    private void Keep(Request request, byte[] bgra)
    {
        // A material with no key is shown but never remembered.
        if (request.Bitmap is null || request.Material.Key.Length == 0) return;
        _kept[(request.Material.Key, request.Size)] = request.Bitmap;
        string file = KeptFile(request.Material.Key, request.Size);
        int size = request.Size;
        // The converted copy is made here on the calling thread, so the background write never
        // touches the buffer it was given.
        byte[] rgba = new byte[bgra.Length];
        for (int i = 0; i < bgra.Length; i += 4) { rgba[i] = bgra[i + 2]; rgba[i + 1] = bgra[i + 1]; rgba[i + 2] = bgra[i]; rgba[i + 3] = 255; }
        Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(_folder);
                // Writing to a uniquely named temp file and then moving it means a reader never
                // sees a half-written PNG. Two writes of the same ball also do not collide.
                string temp = file + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
                Formats.CustomMeshes.TextureFiles.SavePng(new Formats.CustomMeshes.RgbaImage(size, size, rgba), temp);
                File.Move(temp, file, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        });
    }

    /// <summary>
    /// Queue a render of <paramref name="material"/> on a <c>size</c>-pixel square; <paramref name="done"/> gets
    /// the finished frame on the UI thread along with whether the sphere was drawn onto it (false when it could
    /// not yet be drawn, in which case the render is tried again later).
    /// </summary>
    public void Enqueue(object owner, SurfaceMaterial material, int size, Action<WriteableBitmap, bool> done, float yaw = 0.6f, float pitch = 0.35f)
    {
        // Only balls at the default camera are cached, since a cached image carries no yaw or
        // pitch. The parameter defaults equal the constants, so the exact float comparison matches
        // them.
        bool keep = yaw == DefaultYaw && pitch == DefaultPitch;
        if (keep && Kept(material, size) is { } kept) { done(kept, true); return; }
        _queue.Add(new Request(owner, material, size, yaw, pitch, done) { Keep = keep });
        if (!_timer.IsRunning) _timer.Start();
    }

    public void Cancel(object owner) => _queue.RemoveAll(r => r.Owner == owner);

    /// <summary>Renders right now on the current thread with this exact camera, jumping the queue; a render that could not be drawn goes to the front of the queue.</summary>
    public WriteableBitmap? RenderNow(object owner, SurfaceMaterial material, int size, float yaw, float pitch, Action<WriteableBitmap, bool> done, float distance = 2.9f, float light = 0f)
    {
        Cancel(owner);
        Request request = new(owner, material, size, yaw, pitch, done) { Distance = distance, Light = light };
        if (!Render(request))
        {
            _queue.Insert(0, request);
            if (!_timer.IsRunning) _timer.Start();
        }
        return request.Bitmap;
    }

    private void Step()
    {
        if (_queue.Count == 0) { _timer.Stop(); return; }
        var budget = System.Diagnostics.Stopwatch.StartNew();
        // The guard caps one tick at one pass over the queue, so a request put back at the end is
        // not retried in the same tick.
        int guard = _queue.Count;
        // 12 ms of rendering is the most any 25 ms tick spends, which leaves the UI thread the
        // rest.
        while (guard-- > 0 && _queue.Count > 0 && budget.ElapsedMilliseconds < 12)
        {
            Request request = _queue[0];
            _queue.RemoveAt(0);
            bool drawn;
            try { drawn = Render(request); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { drawn = true; }
            // A ball whose sphere could not be drawn yet is asked again, up to a limit.
            if (!drawn && ++request.Attempts < 500) _queue.Add(request);
        }
    }

    private bool Render(Request request)
    {
        if (_source is null) return true;   // a sphere with nothing to show gives up at once, or it asks on forever and the queue never empties
        if (_renderer is null)
        {
            // The renderer is created at the first request's size. Every request then resizes it
            // to its own size.
            _renderer = D3DRenderer.ForComposition(request.Size, request.Size, 4);
            _renderer.MaterialSource = _source;
            _renderer.Atmosphere = false;
        }
        _renderer.ResizeScene(request.Size, request.Size);
        bool drawn = _renderer.RenderMaterialBall(request.Material, request.Yaw, request.Pitch, request.Distance, request.Light);
        var (pixels, width, height) = _renderer.Capture(true);
        // Opaque: the panel behind is the studio's own surface, not the environment,
        // and a transparent corner reads as the wrong colour.
        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        // The bitmap is only replaced when the size changes, so a retried request keeps writing
        // into the same one.
        if (request.Bitmap is null || request.Bitmap.PixelWidth != width)
            request.Bitmap = new WriteableBitmap(width, height);
        using (Stream stream = request.Bitmap.PixelBuffer.AsStream())
            stream.Write(pixels);
        request.Bitmap.Invalidate();
        // Only a real sphere at the default camera is cached, so a blank frame is never kept.
        if (drawn && request.Keep) Keep(request, pixels);
        request.Done(request.Bitmap, drawn);
        return drawn;
    }

    public void Dispose()
    {
        _timer.Stop();
        _queue.Clear();
        _renderer?.Dispose();
    }
}
