using System.Diagnostics;
using System.Numerics;
using ImGuiNET;
using LANVORIO.Core;
using LANVORIO.Render;
using LANVORIO.Studio.Session;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Vortice.DXGI;

namespace LANVORIO.Studio.Viewport;

/// <summary>
/// Owns the renderer and the session behind MainWindow's viewport panel: the frame loop, camera
/// navigation, and pointer and key input routed to the current tool.
/// </summary>
/// <remarks>
/// The panel attaches apart from construction: without one the controller and its session run
/// headless, and frames, input and size come through <see cref="RenderFrame"/>, the Simulate
/// calls, <see cref="KeyDown"/> and <see cref="Resize"/>, the same paths the panel's events take.
/// </remarks>
internal sealed partial class ViewportController : IDisposable
{
    /// <summary>The longest step a frame moves the camera and the effects by, so a stall does not jump them.</summary>
    private const double MaximumStep = 0.1;

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly ImGuiRenderer _overlay = new();
    private SwapChainPanel? _panel;
    private double _lastFrame = double.NaN;
    private double _countFrom;
    private int _counted;
    private double _slowest;
    private int _keeperHolds;
    private OverlappedPresenter? _raised;

    public ViewportController(StudioSettings settings)
    {
        // The size is unknown until the panel is laid out; the first Resize gives the real one.
        Renderer = D3DRenderer.ForComposition(1, 1, 4);
        Renderer.Shading = settings.Shading;
        Renderer.Atmosphere = settings.Atmosphere;
        Renderer.GameFaces = settings.GameFaces;
        Renderer.ShowDecals = settings.ShowDecals;
        Renderer.MaterialRange = settings.MaterialRange;
        Renderer.TextureLimit = settings.TextureLimit;
        Renderer.DrawDistance = settings.DrawDistance;
        Session = new StudioSession(Renderer, settings);
    }

    public StudioSession Session { get; }
    public D3DRenderer Renderer { get; }
    /// <summary>The agent's marks, notes and hold on the view, drawn over the scene.</summary>
    public AiPresence Ai { get; } = new();
    /// <summary>The view's size in pixels: the space every pointer position and pick is in.</summary>
    public Vector2 ViewportPixels => new(Renderer.Width, Renderer.Height);
    /// <summary>A scripted camera flight that measures the frames, or null.</summary>
    public RouteProfiler? Route { get; set; }
    public bool DeviceLost { get; private set; }

    public double FramesPerSecond { get; private set; }
    /// <summary>The CPU time of the last frame, and the longest over the last second.</summary>
    public double FrameMilliseconds { get; private set; }
    public double MaxFrameMilliseconds { get; private set; }
    public double NavigateMilliseconds { get; private set; }
    public double TickMilliseconds { get; private set; }
    public double UploadMilliseconds { get; private set; }
    public double SceneMilliseconds { get; private set; }
    public double OverlayMilliseconds { get; private set; }
    public double PresentMilliseconds { get; private set; }
    /// <summary>The vertices the last overlay (gizmo, icons, labels, the agent's marks) drew.</summary>
    public int OverlayVertices { get; private set; }

    /// <summary>Shows the view on <paramref name="panel"/> and takes its input, size and frames.</summary>
    public void Attach(SwapChainPanel panel)
    {
        _panel = panel;
        if (Renderer.SwapChain is { } chain) SwapChainPanels.Set(panel, chain.NativePointer);
        panel.SizeChanged += OnPanelChanged;
        panel.CompositionScaleChanged += OnPanelChanged;
        panel.PointerPressed += OnPointer;
        panel.PointerMoved += OnPointer;
        panel.PointerReleased += OnPointer;
        panel.PointerExited += OnPointerExited;
        panel.PointerCaptureLost += OnPointerCaptureLost;
        panel.PointerWheelChanged += OnPointerWheel;
        CompositionTarget.Rendering += OnRendering;
        FitPanel();
    }

    /// <summary>Lets go of the panel: no more frames or input from it.</summary>
    public void Detach()
    {
        if (_panel is not { } panel) return;
        CompositionTarget.Rendering -= OnRendering;
        panel.SizeChanged -= OnPanelChanged;
        panel.CompositionScaleChanged -= OnPanelChanged;
        panel.PointerPressed -= OnPointer;
        panel.PointerMoved -= OnPointer;
        panel.PointerReleased -= OnPointer;
        panel.PointerExited -= OnPointerExited;
        panel.PointerCaptureLost -= OnPointerCaptureLost;
        panel.PointerWheelChanged -= OnPointerWheel;
        SwapChainPanels.Detach(panel);
        _panel = null;
    }

    private void OnPanelChanged(object sender, object e) => FitPanel();

    private void FitPanel()
    {
        if (_panel is not { } panel) return;
        // The buffer is in pixels: a 400 DIP panel at 150 % is 600 pixels, shown back at 1/1.5.
        Resize((int)Math.Ceiling(panel.ActualWidth * panel.CompositionScaleX), (int)Math.Ceiling(panel.ActualHeight * panel.CompositionScaleY));
        using var scaled = Renderer.SwapChain?.QueryInterfaceOrNull<IDXGISwapChain2>();
        scaled?.MatrixTransform = new Matrix3x2(1 / panel.CompositionScaleX, 0, 0, 1 / panel.CompositionScaleY, 0, 0);
    }

    /// <summary>Sizes the view, in pixels; a collapsed panel keeps one pixel.</summary>
    public void Resize(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (width == Renderer.Width && height == Renderer.Height) return;
        Renderer.Resize(width, height);
        Renderer.ResizeScene(width, height);
    }

    private void OnRendering(object? sender, object e)
    {
        try { RenderFrame(); }
        catch (SharpGen.Runtime.SharpGenException ex) when (Renderer.RemovedReason() is { } reason) { LoseDevice(reason, ex); }
        // A failure on a live device (a bad resize) loses that frame only.
        catch (SharpGen.Runtime.SharpGenException) { }
    }

    /// <summary>
    /// One frame: the camera moves, the session ticks, what changed goes to the renderer, the
    /// scene and the overlay are drawn and presented; each stage's time is reported and profiled.
    /// </summary>
    internal void RenderFrame()
    {
        if (DeviceLost) return;
        double now = _clock.Elapsed.TotalSeconds;
        double interval = double.IsNaN(_lastFrame) ? 0 : (now - _lastFrame) * 1000;
        _lastFrame = now;
        float step = (float)Math.Min(interval / 1000, MaximumStep);
        var whole = Stopwatch.StartNew();
        var stage = Stopwatch.StartNew();

        Navigate(step);
        NavigateMilliseconds = Lap(stage, "navigate");
        FollowPointer(step);
        Session.Tick(now);
        GcPauses.Poll();
        XamlCollections.Serve(calm: !Session.Busy && Renderer.PendingWorldUploads == 0);
        TickMilliseconds = Lap(stage, "tick");
        Session.UpdateEffects(step, now);
        Session.UpdatePreviewLights();
        UploadMilliseconds = Lap(stage, "upload");
        Renderer.RenderScene(Session.Camera, 1, []);
        Renderer.PresentSceneAsBackground();
        SceneMilliseconds = Lap(stage, "scene");
        DrawOverlay(step);
        OverlayMilliseconds = Lap(stage, "overlay");
        Renderer.Present();
        PresentLog.Mark();
        PresentMilliseconds = Lap(stage, "present");

        FrameMilliseconds = whole.Elapsed.TotalMilliseconds;
        FrameProfile.Record("frame", FrameMilliseconds);
        if (KeeperOn) KeptFrames++;
        Route?.Sample(interval, FrameMilliseconds, Renderer, Session);
        _counted++;
        _slowest = Math.Max(_slowest, FrameMilliseconds);
        if (now - _countFrom >= 1)
        {
            FramesPerSecond = _counted / (now - _countFrom);
            MaxFrameMilliseconds = _slowest;
            (_counted, _slowest, _countFrom) = (0, 0, now);
        }
        FrameProfile.CloseFrame(now, interval, Coordinates.ViewToGame(Session.Camera.Eye), () => $"{Tool} {Session.Status}");
    }

    private static double Lap(Stopwatch stage, string name)
    {
        double ms = stage.Elapsed.TotalMilliseconds;
        FrameProfile.Record(name, ms);
        stage.Restart();
        return ms;
    }

    private void DrawOverlay(float step)
    {
        Vector2 size = ViewportPixels;
        ImDrawListPtr draw = _overlay.NewFrame(size, step);
        GizmoActive = false;
        if (Renderer.RenderedWorldCamera is { } frame)
        {
            Session.UpdateIcons(frame, size);
            foreach (var icon in Session.Icons) MarkerIcons.Draw(draw, icon);
            DrawElevatorLabels(draw, size);
            if (Tool == EditorTool.Road) DrawRoadHandles(draw, size);
            DrawGizmo(draw, frame, size);
            Ai.SetNoteMarks(Session.NoteMarks());
            Ai.DrawWorld(draw, frame, size);
        }
        DrawMarquee(draw);
        if (Session.HoverLabel is { Length: > 0 } label && _pointer is { } at && _gesture == Gesture.None && _transform is null)
            Caption(draw, at + new Vector2(16, 18), label, null, Ink);
        Ai.DrawScreen(draw, size, _pointer ?? default, _pointer is not null);
        OverlayVertices = _overlay.Render();
    }

    private static readonly Vector4 Ink = new(0.07f, 0.08f, 0.1f, 0.88f);
    private static readonly Vector4 Paper = new(0.92f, 0.94f, 0.97f, 1f);
    private static readonly Vector4 Faint = new(0.62f, 0.66f, 0.72f, 1f);
    private static uint U(Vector4 color) => ImGui.ColorConvertFloat4ToU32(color);

    /// <summary>A text box at <paramref name="at"/>: a line and an optional fainter one under it. Returns its corners.</summary>
    private static (Vector2 Min, Vector2 Max) Caption(ImDrawListPtr draw, Vector2 at, string text, string? detail, Vector4 fill)
    {
        Vector2 first = ImGui.CalcTextSize(text), second = detail is null ? default : ImGui.CalcTextSize(detail);
        Vector2 max = at + new Vector2(MathF.Max(first.X, second.X) + 12, first.Y + second.Y + (detail is null ? 6 : 9));
        draw.AddRectFilled(at, max, U(fill), 4);
        draw.AddText(at + new Vector2(6, 3), U(Paper), text);
        if (detail is not null) draw.AddText(at + new Vector2(6, 6 + first.Y), U(Faint), detail);
        return (at, max);
    }

    /// <summary>The elevator captions; their boxes go back to the session, which takes a click on one as that floor.</summary>
    private void DrawElevatorLabels(ImDrawListPtr draw, Vector2 size)
    {
        Session.ElevatorLabelRects.Clear();
        foreach (var label in Session.ElevatorLabels(size))
        {
            // An elevator's title stands centred over it; a floor's caption starts at its doors.
            Vector2 at = label.Title ? label.Screen - new Vector2(ImGui.CalcTextSize(label.Text).X / 2 + 6, 0) : label.Screen;
            var (min, max) = Caption(draw, at, label.Text, label.Detail, label.Selected ? new Vector4(0.55f, 0.36f, 0.08f, 0.92f) : Ink);
            Session.ElevatorLabelRects.Add((label.ElevatorId, label.Floor, min, max));
        }
    }

    private void DrawRoadHandles(ImDrawListPtr draw, Vector2 size)
    {
        foreach (var (position, _, selected, hovered, isolated) in Session.RoadHandles(size))
        {
            Vector4 color = selected ? AiPresence.Amber : hovered ? AiPresence.White : isolated ? Faint : AiPresence.Cyan;
            draw.AddCircleFilled(position, selected || hovered ? 6.5f : 5f, U(Ink), 16);
            draw.AddCircleFilled(position, selected || hovered ? 4.5f : 3.5f, U(color), 16);
        }
    }

    private void DrawMarquee(ImDrawListPtr draw)
    {
        if (_gesture != Gesture.Marquee || _pointer is not { } at) return;
        Vector2 min = Vector2.Min(_press, at), max = Vector2.Max(_press, at);
        draw.AddRectFilled(min, max, U(AiPresence.Cyan with { W = 0.08f }));
        draw.AddRect(min, max, U(AiPresence.Cyan with { W = 0.8f }), 0, ImDrawFlags.None, 1f);
    }

    /// <summary>
    /// The device went away: the view stops drawing and says so; the session and the project are
    /// untouched, so the work can still be saved.
    /// </summary>
    public void LoseDevice(string reason, Exception? ex)
    {
        if (DeviceLost) return;
        DeviceLost = true;
        CancelInteraction();
        Detach();
        Session.Error = Loc.F("The 3D view stopped ({0}). The project is safe: save it and restart the studio.", reason);
        App.TraceLine("Viewport device lost: " + reason + (ex is null ? "" : " · " + ex.GetType().Name + ": " + ex.Message));
        if (ex is not null) App.WriteCrash(ex);
    }

    /// <summary>An agent takes the view: what the user was doing in it stops, and the view answers only to the agent until it is given back.</summary>
    public void LockForAgent(string client, string? reason)
    {
        CancelInteraction();
        Ai.Lock(client, reason ?? "");
    }

    /// <summary>
    /// While an automation run holds it, a visible window stays in front, so what the run does
    /// stays on screen; the last release puts the window back as the user had it. Holds nest.
    /// </summary>
    public void HoldKeeper()
    {
        if (_keeperHolds++ > 0) return;
        KeptSpells++;
        if (_panel?.XamlRoot?.ContentIslandEnvironment is { } island
            && AppWindow.GetFromWindowId(island.AppWindowId) is { IsVisible: true, Presenter: OverlappedPresenter { IsAlwaysOnTop: false } presenter })
        {
            presenter.IsAlwaysOnTop = true;
            _raised = presenter;
        }
    }

    public void ReleaseKeeper()
    {
        if (_keeperHolds == 0 || --_keeperHolds > 0) return;
        _raised?.IsAlwaysOnTop = false;
        _raised = null;
    }

    /// <summary>Whether an automation run holds the window now.</summary>
    public bool KeeperOn => _keeperHolds > 0;
    /// <summary>Frames drawn while held, and how many holds there have been.</summary>
    public int KeptFrames { get; private set; }
    public int KeptSpells { get; private set; }

    public void Dispose()
    {
        CancelInteraction();
        _raised?.IsAlwaysOnTop = false;
        Detach();
        Session.Dispose();
        _overlay.Dispose();
        Renderer.Dispose();
    }
}
