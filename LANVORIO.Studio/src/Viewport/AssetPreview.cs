using System.Diagnostics;
using System.IO;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Render;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Vortice.DXGI;

namespace LANVORIO.Studio.Viewport;

/// <summary>A small turntable that shows a clicked mesh over the browser tree.
/// One control, one device, one mesh; the previous one is dropped.</summary>
internal sealed class AssetPreview : IDisposable
{
    private readonly SwapChainPanel _panel;
    private readonly D3DRenderer _renderer;
    private readonly SceneCamera _camera = new() { Pitch = 0.35f };
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private MeshAsset? _mesh;
    private CancellationTokenSource? _loading;
    private bool _dragging;
    private Windows.Foundation.Point _last;
    private double _lastTime;
    private bool _announce;

    /// <summary>On while the card is open — otherwise no frames and no spin.</summary>
    public bool Active { get; set; }
    /// <summary>Let Show load the surfaced (textured) mesh where the path allows it.</summary>
    public bool Surfaces { get; set; }

    /// <summary>The line under the small view: size, parts and what the load produced.</summary>
    public string Info { get; private set; } = "";
    /// <summary>Radians per second — slow enough to read, fast enough to show that the mesh is 3D.</summary>
    public float Spin { get; set; } = 0.35f;
    public event Action? InfoChanged;
    /// <summary>Set once a frame has failed; the card then stays stopped.</summary>
    public bool Failed { get; private set; }

    public AssetPreview(SwapChainPanel panel)
    {
        _panel = panel;
        // ActualWidth and ActualHeight are 0 before layout, so the size is clamped to 1; the first
        // frame resizes to the real size.
        _renderer = D3DRenderer.ForComposition(Math.Max(1, (int)panel.ActualWidth),
            Math.Max(1, (int)panel.ActualHeight), 4);
        Attach();

        panel.PointerPressed += (_, e) =>
        {
            // Moves orbit only when capture succeeded, so a failed capture never starts a drag.
            _dragging = panel.CapturePointer(e.Pointer);
            _last = e.GetCurrentPoint(panel).Position;
        };
        panel.PointerMoved += (_, e) =>
        {
            if (!_dragging)
            {
                return;
            }
            var p = e.GetCurrentPoint(panel).Position;
            // 0.01 rad per DIP moved: a 100 DIP drag turns the view by 1 rad.
            _camera.Orbit((float)-(p.X - _last.X) * 0.01f, (float)(p.Y - _last.Y) * 0.01f);
            _last = p;
        };
        panel.PointerReleased += (_, e) =>
        {
            _dragging = false;
            panel.ReleasePointerCapture(e.Pointer);
        };
        panel.PointerWheelChanged += (_, e) =>
        {
            // One standard wheel notch is 120, so each notch zooms by 1.
            _camera.Zoom(e.GetCurrentPoint(panel).Properties.MouseWheelDelta / 120f);
        };
        CompositionTarget.Rendering += OnRendering;
    }

    // A renderer with no device (the stand-in) has no swap chain to show.
    private void Attach()
    {
        if (_renderer.SwapChain is { } chain) SwapChainPanels.Set(_panel, chain.NativePointer);
    }

    public async void Show(GameArchiveIndex index, ArchiveResource resource)
    {
        _loading?.Cancel();
        // The local keeps this call's own token, because _loading may already hold a newer call's
        // source by the time the awaits finish.
        var cancel = _loading = new CancellationTokenSource();
        Info = Loc.F("Loading {0}…", Path.GetFileName(resource.Path));
        InfoChanged?.Invoke();
        try
        {
            // The surfaced read is used only when Surfaces is on and the mesh is not a road piece
            // (pieces bend along X or Y); every other case takes the plain read.
            var mesh = Surfaces && !RoadBending.IsRoadPiece(resource.Path)
                ? await index.ReadSurfacedMeshAsync(resource.Hash, cancellation: cancel.Token)
                : await index.ReadMeshConcurrentAsync(resource.Hash, cancel.Token);
            // A newer Show, ShowItem or Clear cancels this token, and the read can still complete
            // afterwards; returning here keeps a stale mesh from replacing the newer one.
            if (cancel.IsCancellationRequested)
            {
                return;
            }
            _mesh = mesh;
            _renderer.SetMesh(mesh);
            _camera.Frame(mesh.Bounds);
            // Sets the distance from the framed radius: a radius of 5 puts the camera 10.5 away.
            _camera.Distance = _camera.Radius * 2.1f;
            Info = Loc.F("{0:N0} triangles · {1} submeshes · LODs {2} · {3:F1} × {4:F1} × {5:F1} m{6}",
                mesh.TriangleCount, mesh.Parts.Length, string.Join(",", mesh.LodMasks),
                mesh.Bounds.Size.X, mesh.Bounds.Size.Z, mesh.Bounds.Size.Y,
                mesh.PartTextures == null ? "" : Loc.F(" · {0} textured parts",
                    mesh.PartTextures.Count(s => s != null)));
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // The old mesh is dropped so it is not left on screen beside the error.
            _mesh = null;
            _renderer.SetMesh(null);
            Info = Loc.F("No preview: {0}", ex.Message);
        }
        // Reached on success or failure; a cancelled load has already returned and leaves Info to
        // the call that replaced it.
        InfoChanged?.Invoke();
    }

    /// <summary>The mesh on the card, if any.</summary>
    public MeshAsset? Mesh => _mesh;

    /// <summary>Shows an item on the card: a quick box first (when asked), then the textured read
    /// at the given surface size replaces it.</summary>
    public async void ShowItem(GameArchiveIndex index, ArchiveResource resource, bool entity,
        string? appearance, int surfaceSize = 1024, bool quick = true,
        float? yaw = null, float? pitch = null)
    {
        // Present applies this pitch when it fits a fresh view, so it is stored before any await.
        _nextPitch = pitch ?? 0.35f;
        if (yaw != null)
        {
            _camera.Yaw = yaw.Value;
        }
        if (pitch != null)
        {
            _camera.Pitch = pitch.Value;
        }
        _loading?.Cancel();
        var cancel = _loading = new CancellationTokenSource();
        Info = Loc.F("Loading {0}…", Path.GetFileNameWithoutExtension(resource.Path));
        InfoChanged?.Invoke();
        var shown = false;
        try
        {
            if (quick)
            {
                var box = entity
                    ? await index.ReadEntityMeshAsync(resource.Hash, appearance, false, cancellation: cancel.Token)
                    : await index.ReadMeshConcurrentAsync(resource.Hash, cancel.Token);
                if (cancel.IsCancellationRequested)
                {
                    return;
                }
                Present(box, false, false);
                shown = true;
            }
            var mesh = entity
                ? await index.ReadEntityMeshAsync(resource.Hash, appearance, true, surfaceSize, cancel.Token)
                : await index.ReadSurfacedMeshAsync(resource.Hash, surfaceSize, cancellation: cancel.Token);
            if (cancel.IsCancellationRequested)
            {
                return;
            }
            // Once the box is shown, only a textured result replaces it; an untextured one leaves
            // the box and its view as they are.
            if (!shown || mesh.PartTextures != null)
            {
                // Passing shown as keepCamera keeps any orbit or zoom the user applied to the box.
                Present(mesh, shown, mesh.PartTextures != null);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (!shown && !cancel.IsCancellationRequested)
        {
            _mesh = null;
            _renderer.SetMesh(null);
            Info = Loc.F("No preview: {0}", ex.Message);
            InfoChanged?.Invoke();
        }
        catch
        {
            // The textured pass failed or was superseded; keep what is on screen.
        }
    }

    /// <summary>Drops the mesh and clears the info line.</summary>
    public void Clear()
    {
        // Cancelling first stops a pending load from putting a mesh back after the clear.
        _loading?.Cancel();
        _mesh = null;
        _renderer.SetMesh(null);
        Info = "";
        InfoChanged?.Invoke();
    }

    /// <summary>One mesh on the card — the box first, then the textured read replaces it (keeps the view).</summary>
    private void Present(MeshAsset mesh, bool keepCamera, bool textured)
    {
        _mesh = mesh;
        _renderer.SetMesh(mesh);
        if (!keepCamera)
        {
            _camera.Pitch = _nextPitch;
            _camera.Fit(mesh.Bounds, (float)Math.Max(0.2, _panel.ActualWidth / Math.Max(1, _panel.ActualHeight)));
        }
        Info = Loc.F("{0:N0} triangles · {1} parts · {2:F2} × {3:F2} × {4:F2} m{5}", mesh.TriangleCount,
            mesh.Parts.Length, mesh.Bounds.Size.X, mesh.Bounds.Size.Z, mesh.Bounds.Size.Y,
            textured ? Loc.T(" · textured") : "");
        InfoChanged?.Invoke();
        _announce = true;
    }

    /// <summary>Fires once after a newly presented mesh has been drawn.</summary>
    public event Action? Presented;

    private void OnRendering(object? sender, object e)
    {
        try
        {
            Frame();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // This handler runs every frame, so a failure would repeat; stop the card instead.
            Fail(ex);
        }
    }

    private void Frame()
    {
        if (Failed)
        {
            return;
        }
        // The clock advances even while inactive, so the first frame back does not jump.
        var now = _clock.Elapsed.TotalSeconds;
        // The step is capped at 0.1 s, so after a stall the spin advances at most 0.1 × 0.35 =
        // 0.035 rad.
        var dt = (float)Math.Min(0.1, now - _lastTime);
        _lastTime = now;
        // A collapsed panel has no surface worth drawing; the clock above still advances.
        if (!Active || _panel.ActualWidth < 2 || _panel.ActualHeight < 2)
        {
            return;
        }
        var scale = _panel.CompositionScaleX;
        var scaleY = _panel.CompositionScaleY;
        // Buffer size is in pixels: a 300 DIP panel at scale 1.5 gets a 450-pixel buffer.
        var width = (int)Math.Ceiling(_panel.ActualWidth * scale);
        var height = (int)Math.Ceiling(_panel.ActualHeight * scaleY);
        // A SharpGen error while the device is removed is not caught here; it reaches OnRendering,
        // which stops the card.
        try
        {
            if (width != _renderer.Width || height != _renderer.Height)
            {
                _renderer.Resize(width, height);
                // The panel shows the buffer in DIPs; scale it back by the composition scale.
                using var matrix = _renderer.SwapChain?.QueryInterfaceOrNull<IDXGISwapChain2>();
                matrix?.MatrixTransform = new Matrix3x2(1 / scale, 0, 0, 1 / scaleY, 0, 0);
            }
            if (!_dragging && _mesh != null)
            {
                _camera.Orbit(dt * Spin, 0);
            }
            _renderer.ResizeScene(width, height);
            var selected = Array.Empty<bool>();
            // The mesh's first LOD mask; 1 when there is no mesh.
            var mask = _mesh?.LodMasks.FirstOrDefault() ?? 1;
            _renderer.RenderScene(_camera, mask, selected);
            _renderer.PresentSceneAsBackground();
            _renderer.Present();
            // Raised only after Present has drawn the frame. Only Present sets _announce, so a
            // mesh loaded through Show never raises Presented.
            if (_announce && _mesh != null)
            {
                _announce = false; // exactly once per mesh
                Presented?.Invoke();
            }
        }
        catch (SharpGen.Runtime.SharpGenException) when (_renderer.RemovedReason() == null)
        {
            // A SharpGen failure on a live device (a bad resize): skip the frame, the next one may be fine.
        }
    }

    /// <summary>A frame failed: stop the card once, log the cause and tell the UI.</summary>
    private void Fail(Exception ex)
    {
        if (Failed)
        {
            return;
        }
        Failed = true;
        Active = false;
        // Unsubscribing ends the per-frame calls; the Failed check in Frame covers a frame that is
        // already queued.
        CompositionTarget.Rendering -= OnRendering;
        SwapChainPanels.Detach(_panel);
        App.TraceLine("Asset preview stopped: " + (_renderer.RemovedReason() ?? ex.GetType().Name + ": " + ex.Message));
        App.WriteCrash(ex);
        Info = Loc.T("No preview: the 3D preview stopped (see exceptions.log).");
        // Fail runs inside the frame handler, so an error from a listener is logged here instead
        // of escaping it.
        try
        {
            InfoChanged?.Invoke();
        }
        catch (Exception inner) when (inner is not OutOfMemoryException)
        {
            App.WriteCrash(inner);
        }
    }

    public void Dispose()
    {
        // The handler is removed before the renderer is disposed, so no frame draws with a
        // disposed renderer.
        CompositionTarget.Rendering -= OnRendering;
        _loading?.Cancel();
        SwapChainPanels.Detach(_panel);
        _renderer.Dispose();
    }

    /// <summary>The pitch the next fitted view starts at.</summary>
    private float _nextPitch = 0.35f;
}
