using System.Diagnostics;
using System.Numerics;
using Microsoft.UI.Xaml.Media;
using LANVORIO.Core;
using LANVORIO.Core.Fx;
using LANVORIO.Formats;
using LANVORIO.Render;
using Vortice.DXGI;
using WinRT.Interop;

namespace LANVORIO.Studio.Viewport;

/// <summary>
/// Plays one particle system or effect (.particles / .effect) on its own swap-chain panel.
/// </summary>
internal sealed class EffectPreview : IDisposable
{
    private readonly Microsoft.UI.Xaml.Controls.SwapChainPanel _panel;
    private readonly D3DRenderer _renderer;
    private readonly GameArchiveIndex _index;
    private FxPlayback? _playback;
    private CancellationTokenSource? _loading;

    private readonly SceneCamera _camera = new() { Pitch = 0.12f, Yaw = 0.6f };
    /// <summary>
    /// Keyed by emitter instance and frame index, so it is valid only for one run of one playback.
    /// Restart and Show clear it.
    /// </summary>
    private readonly Dictionary<(FxEmitterInstance Emitter, int Frame), ParticleBatch> _cache = [];
    private readonly List<ParticleBatch> _batches = [];
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private bool _dragging;
    private Windows.Foundation.Point _last;
    private double _lastTime;

    /// <summary>Spin around the vertical axis (rad/s) while not dragging or paused.</summary>
    public float Spin { get; set; } = 0.15f;
    /// <summary>Divides the framing distance: 1 = the whole reach in view, 2 = twice as close.</summary>
    public float Closeness { get; set; } = 1;
    public bool Paused { get; set; }
    /// <summary>The file last asked to be shown.</summary>
    public string Path { get; private set; } = "";
    public string Info { get; private set; } = "";
    public int Particles { get; private set; }
    public bool Failed { get; private set; }
    /// <summary>Drawable emitters and all emitters of the systems shown.</summary>
    public (int Shown, int Total) Emitters { get; private set; }
    /// <summary>Called with each sound event the playback fires.</summary>
    public Action<string>? Sound { get; set; }

    public event Action? InfoChanged;
    /// <summary>Fired after each frame has been presented.</summary>
    public event Action? Presented;

    public EffectPreview(Microsoft.UI.Xaml.Controls.SwapChainPanel panel, GameArchiveIndex index)
    {
        _panel = panel;
        _index = index;
        _renderer = D3DRenderer.ForComposition(
            Math.Max(1, (int)panel.ActualWidth), Math.Max(1, (int)panel.ActualHeight), 4);
        _renderer.MaterialSource = new ArchiveMaterialSource(index);
        _renderer.ParticleMeshSource = async hash => index.Find(hash) is null
            ? null
            : await index.ReadMeshConcurrentAsync(hash);
        // A renderer with no device (the stand-in) has no swap chain to show.
        if (_renderer.SwapChain is { } chain) SwapChainPanels.Set(_panel, chain.NativePointer);

        _panel.PointerPressed += (_, e) =>
        {
            // CapturePointer can fail, and then no drag starts.
            _dragging = _panel.CapturePointer(e.Pointer);
            _last = e.GetCurrentPoint(_panel).Position;
        };
        _panel.PointerMoved += (_, e) =>
        {
            if (!_dragging) return;
            var p = e.GetCurrentPoint(_panel).Position;
            // 0.01 rad per pixel. Dragging right orbits the other way, so the scene appears to
            // follow the pointer.
            _camera.Orbit(-(float)(p.X - _last.X) * 0.01f, (float)(p.Y - _last.Y) * 0.01f);
            _last = p;
        };
        _panel.PointerReleased += (_, e) =>
        {
            _dragging = false;
            _panel.ReleasePointerCapture(e.Pointer);
        };
        _panel.PointerWheelChanged += (_, e) =>
            _camera.Zoom(e.GetCurrentPoint(_panel).Properties.MouseWheelDelta / 120f);

        CompositionTarget.Rendering += OnRendering;
    }

    public bool Active { get; set; }

    /// <summary>Plays a .particles/.effect file, framing the camera on what it reaches.</summary>
    public async void Show(string path)
    {
        _loading?.Cancel();
        // The local token is checked after the await, since _loading may already belong to a newer
        // Show.
        var cancel = _loading = new CancellationTokenSource();
        Path = path;
        // The previous file stops drawing at once instead of playing on while this one loads.
        _playback = null;
        Effect = null;
        SystemShown = null;
        Emitters = default;
        _cache.Clear();
        _batches.Clear();
        _renderer.Particles = [];
        Info = Loc.F("Loading {0}…", System.IO.Path.GetFileName(path));
        InfoChanged?.Invoke();

        try
        {
            var index = _index;
            var (effect, system, bounds) = await Task.Run(() =>
            {
                FxEffect? fx = null;
                FxSystem? sys = null;
                if (path.EndsWith(".effect", StringComparison.OrdinalIgnoreCase))
                {
                    fx = index.ReadEffect(path);
                    // Warm the archive's particle-system cache up front, so the synchronous reads on the
                    // playback's rendering path almost always find them already read.
                    if (fx is not null)
                        foreach (var ps in fx.Particles) index.ReadParticleSystem(ps.System);
                }
                else
                {
                    sys = index.ReadParticleSystem(path);
                }
                var pb = fx is not null
                    ? new FxPlayback(fx, p => index.ReadParticleSystem(p), 7u) { Replay = false }
                    : sys is not null ? new FxPlayback(sys, 7u) { Replay = false } : null;
                // Reach steps its own throwaway playback (seed 7, no replay) to the end, so the
                // one that is shown later starts from its first frame.
                return (fx, sys, pb is null ? default : Reach(pb));
            }, cancel.Token);
            // A newer file may have been asked for while this one was read: throw this one away.
            if (cancel.IsCancellationRequested) return;

            Effect = effect;
            SystemShown = system;
            List<FxSystem> shown = effect is not null
                ? effect.Particles.Select(p => index.ReadParticleSystem(p.System)).OfType<FxSystem>().ToList()
                : system is not null ? [system] : [];
            Emitters = (shown.Sum(s => s.Emitters.Count(e => e.Drawable)), shown.Sum(s => s.Emitters.Length));
            if (effect is null && system is null)
            {
                Info = Loc.T("No preview: it could not be read.");
                InfoChanged?.Invoke();
                return;
            }

            // A fresh playback is made because the one Reach stepped is already at its end.
            _playback = effect is not null
                ? new FxPlayback(effect, p => index.ReadParticleSystem(p), 3u)
                : new FxPlayback(system!, 3u);
            var (lo, hi) = bounds;
            // Nothing visible was sampled, so a 2 × 2 × 2 box standing on the origin is framed
            // instead.
            if (hi.X < lo.X) { lo = new Vector3(-1, 0, -1); hi = new Vector3(1, 2, 1); }
            _camera.Frame(new Bounds3(lo, hi));
            // Zoomed past the box, so the effect fills a sensible part of the preview.
            _camera.Distance = Math.Clamp(
                (hi - lo).X * 1.9f / Math.Max(0.25f, Closeness), 0.6f, 400f);

            Info = Describe(effect, system, index);
            InfoChanged?.Invoke();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Info = Loc.F("No preview: {0}", ex.Message);
            InfoChanged?.Invoke();
        }
    }

    /// <summary>The effect on screen, if there is one.</summary>
    public FxEffect? Effect { get; private set; }
    public FxSystem? SystemShown { get; private set; }

    /// <summary>Where the particles reach as the effect plays out: an estimate.</summary>
    private static (Vector3 Low, Vector3 High) Reach(FxPlayback playback)
    {
        // Every position the simulation actually produced, weighted by size and opacity: the visible core of
        // the picture, not its faintest few trailing particles.
        var samples = new List<(Vector3 At, float Weight, float Size)>();
        var eye = new Vector3(0, -30, 2);
        for (var step = 0; step < 150; step++)
        {
            playback.Step(1f / 30f, Matrix4x4.Identity, eye, null);
            // Only every third of the 150 steps (5 s at 30 fps) is sampled, which gives 50
            // snapshots.
            if (step % 3 != 0) continue;
            foreach (var instance in playback.Systems)
                foreach (var emitter in instance.Emitters)
                {
                    if (!emitter.Emitter.Drawable) continue;
                    for (var i = 0; i < emitter.Count; i++)
                    {
                        ref var p = ref emitter.Particles[i];
                        var world = Matrix4x4.Identity;
                        var view = Coordinates.GameToView(emitter.WorldPosition(ref p, ref world));
                        // The larger of the two sprite sides, capped at 40, so one huge sprite
                        // cannot dominate the weights.
                        var span = MathF.Min(MathF.Max(MathF.Abs(p.Size.X), MathF.Abs(p.Size.Y)), 40);
                        // A stray particle flung far away (a bad spiral velocity) would stretch the
                        // camera to it; cut even a still sprite that strayed far, not just a moving one.
                        if (!float.IsFinite(view.X + view.Y + view.Z) || view.Length() > 500 || span <= 0)
                            continue;
                        // The weight is size squared times opacity, with opacity clamped to
                        // 0.05–1. Example: span 2 at alpha 0.5 weighs 2, so faint particles still
                        // count a little.
                        samples.Add((view, span * span * Math.Clamp(p.Alpha, 0.05f, 1), span));
                    }
                }
        }
        if (samples.Count == 0) return (new Vector3(float.MaxValue), new Vector3(float.MinValue));

        var total = samples.Sum(s => s.Weight);
        var centre = Vector3.Zero;
        float reach = 0;
        foreach (var s in samples)
        {
            centre += s.At * (s.Weight / total);
            reach += s.Size * (s.Weight / total);
        }
        // The weighted spread of those positions around the centre gives the extent.
        float extent = 0;
        foreach (var s in samples)
            extent += Vector3.DistanceSquared(s.At, centre) * (s.Weight / total);
        // The radius is 1.6 weighted standard deviations plus the weighted mean size, never below
        // 0.25. Example: a spread of 3 and a mean size of 1 give 5.8.
        var radius = MathF.Max(MathF.Sqrt(extent) * 1.6f + reach, 0.25f);
        return (centre - new Vector3(radius), centre + new Vector3(radius));
    }

    /// <summary>What is shown, in one line.</summary>
    private static string Describe(FxEffect? effect, FxSystem? system, GameArchiveIndex index)
    {
        if (system is not null)
            return Loc.F("Particle system · {0}{1}", FxBatches.Coverage(system),
                system.OneShot ? Loc.T(" · plays once (shown again and again)") : Loc.T(" · loops"));
        var list = effect!.Particles.Select(p => index.ReadParticleSystem(p.System))
                                    .OfType<FxSystem>().ToList();
        var total = list.Sum(s => s.Emitters.Length);
        var drawn = list.Sum(s => s.Emitters.Count(e => e.Drawable));
        return Loc.F("Effect · {0:0.#} s{1} · {2} particle systems, {3} of {4} emitters shown{5}{6}{7}",
            effect.Length, effect.Loop is not null ? Loc.T(", loops") : "",
            effect.Particles.Length, drawn, total,
            effect.Sounds.Length > 0
                ? Loc.F(" · sounds: {0}", string.Join(", ", effect.Sounds.Select(s => s.Event).Distinct().Take(4)))
                : "",
            effect.Lights.Length > 0 ? Loc.F(" · {0} lights", effect.Lights.Length) : "",
            effect.Skipped.Length > 0 ? Loc.F(" · not shown: {0}", string.Join(", ", effect.Skipped)) : "");
    }

    public void Restart()
    {
        _playback?.Restart();
        _cache.Clear();   // frame indices belong to the previous run
    }

    /// <summary>Forgets what is shown and stops drawing, before a document that has no effect opens.</summary>
    public void Clear()
    {
        // A file's read may still be finishing on the threadpool: without this, when it lands it would
        // show that file again over the world model behind this unrelated document.
        _loading?.Cancel();
        _playback = null;
        Effect = null;
        SystemShown = null;
        Emitters = default;
        Path = "";
        _cache.Clear();
        _batches.Clear();
        _renderer.Particles = [];
        Info = "";
        InfoChanged?.Invoke();
    }

    private void OnRendering(object sender, object e)
    {
        try { Frame(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Fail(ex); }
    }

    private void Frame()
    {
        // A partial failure in Present must not stop this handler: it would be re-entered on the next
        // composition tick, stall the UI thread and flood the log, one line every few milliseconds.
        if (Failed) return;
        // Wall-clock delta, capped so a stall does not jump the particles far ahead.
        var now = _clock.Elapsed.TotalSeconds;
        // Time is taken before the Active check, so a preview that was hidden does not resume with
        // a long gap. Each step is at most 0.1 s anyway.
        var delta = (float)Math.Min(0.1, now - _lastTime);
        _lastTime = now;
        if (!Active || _panel.ActualWidth < 2 || _panel.ActualHeight < 2) return;

        // The swap chain follows the panel's size in physical pixels and is scaled back by the
        // composition scale.
        var scaleX = _panel.CompositionScaleX;
        var scaleY = _panel.CompositionScaleY;
        // Rounding up keeps a fractional pixel from being cut off the edge.
        var width = (int)Math.Ceiling(_panel.ActualWidth * scaleX);
        var height = (int)Math.Ceiling(_panel.ActualHeight * scaleY);
        try
        {
        if (width != _renderer.Width || height != _renderer.Height)
        {
            _renderer.Resize(width, height);
            // Not every swap chain exposes IDXGISwapChain2, so without it no scale transform is
            // set. Example: a scale of 1.5 makes a 400-wide panel 600 pixels, drawn back at 1/1.5.
            using var sized = _renderer.SwapChain?.QueryInterfaceOrNull<IDXGISwapChain2>();
            if (sized is not null)
                sized.MatrixTransform = new Matrix3x2(1f / scaleX, 0, 0, 1f / scaleY, 0, 0);
        }

        if (!_dragging && !Paused) _camera.Orbit(delta * Spin, 0);

        _batches.Clear();
        var drawn = 0;
        if (_playback is { } playback)
        {
            if (!Paused)
                playback.Step(delta, Matrix4x4.Identity, Coordinates.ViewToGame(_camera.Eye), Sound);
            // Batches are collected even while paused, so frozen particles stay on screen. The
            // card shows one effect, so no budget holds any of its emitters back.
            FxBatches.Collect(playback, _cache, Matrix4x4.Identity, _batches, ref drawn, int.MaxValue);
        }
        Particles = drawn;
        _renderer.Particles = _batches;

        _renderer.ResizeScene(width, height);
        _renderer.RenderScene(_camera, cube: 1, visibility: []);
        _renderer.PresentSceneAsBackground();
        _renderer.Present();
        Presented?.Invoke();
        }
        catch (SharpGen.Runtime.SharpGenException) when (_renderer.RemovedReason() is null)
        { }
    }

    private void Fail(Exception ex)
    {
        // This runs only once: later frames return early, and the handler is removed so it is not
        // re-entered on every tick.
        if (Failed) return;
        Failed = true;
        Active = false;
        CompositionTarget.Rendering -= OnRendering;
        SwapChainPanels.Detach(_panel);
        App.TraceLine("Effect preview stopped: " + (_renderer.RemovedReason() ?? (ex.GetType().Name + ": " + ex.Message)));
        App.WriteCrash(ex);
        Info = Loc.T("No preview: the 3D preview stopped (see exceptions.log).");
        // Fail runs inside the rendering handler's catch, so a throwing subscriber must not escape
        // from here.
        try { InfoChanged?.Invoke(); }
        catch (Exception innerEx) when (innerEx is not OutOfMemoryException) { App.WriteCrash(innerEx); }
    }

    /// <summary>What is on screen as pixels, for the review screenshots.</summary>
    public (byte[] Bgra, int Width, int Height)? Capture()
    {
        // Any failure gives null instead of an exception.
        try { return _renderer.Capture(true); } catch (Exception) { return null; }
    }

    /// <summary>A diagnostic snapshot: which file, how many particles drawn, the note, the swap-chain.</summary>
    public object Diagnostic() => new
    {
        File = Path,
        Particles,
        Note = Info,
        Stopped = Failed,
        Swap = _renderer.ParticleDiagnostic(),
    };
    public void Dispose()
    {
        // Unhooking before disposing keeps a frame from running on a disposed renderer.
        CompositionTarget.Rendering -= OnRendering;
        _loading?.Cancel();
        SwapChainPanels.Detach(_panel);
        _renderer.Dispose();
    }
}
