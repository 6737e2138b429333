using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace LANVORIO.Studio.Viewport;

/// <summary>Pointer, wheel and keys: the camera's navigation and the current tool's clicks and drags.</summary>
internal sealed partial class ViewportController
{
    /// <summary>A press turns into a drag once the pointer has moved this far, in pixels.</summary>
    private const float DragThreshold = 4f;
    /// <summary>Radians the view turns per pixel of a right-button drag.</summary>
    private const float LookRate = 0.0035f;
    /// <summary>Metres the view slides per pixel of a middle-button drag, per metre a second of fly speed.</summary>
    private const float PanRate = 0.004f;
    /// <summary>Walking keeps the eye this high over the ground, and climbs steps up to the second figure.</summary>
    private const float EyeHeight = 1.7f, StepHeight = 0.5f;

    private enum Button { Left, Right, Middle }

    /// <summary>What a press started, until its button is released.</summary>
    private enum Gesture { None, Look, Pan, Select, Marquee, Click, Gizmo, RoadDrag, TrafficDrag, Terrain, Cut }

    private EditorTool _tool;
    private Gesture _gesture;
    private Button _button;
    private Vector2 _press;
    private bool _moved;
    /// <summary>Where the pointer is over the view, in pixels; null while it is off the view.</summary>
    private Vector2? _pointer;
    private bool _hoverStale;
    private bool _shift, _control, _alt;
    private readonly HashSet<VirtualKey> _held = [];

    /// <summary>The tool the pointer works with. Changing it drops whatever the old tool had in hand.</summary>
    public EditorTool Tool
    {
        get => _tool;
        set
        {
            if (value == _tool) return;
            CancelInteraction();
            if (_tool == EditorTool.Note) Session.CancelNote();
            _tool = value;
            Session.TerrainMode = value == EditorTool.Terrain;
            Session.TrafficMode = value == EditorTool.Traffic;
            Session.ElevatorMode = value == EditorTool.Elevator;
            Session.ElementsMode = value == EditorTool.Element;
            _hoverStale = true;
        }
    }

    /// <summary>What a Place-tool click puts down at a pixel (true when Alt places it freely, not lined up); null when nothing is armed.</summary>
    public Action<Vector2, bool>? Placing { get; set; }

    public NavigationMode Navigation
    {
        get => Session.Settings.Navigation;
        set => Session.Settings.Navigation = value;
    }

    /// <summary>Metres a second the camera flies or walks at.</summary>
    public float FlySpeed
    {
        get => Session.Settings.FlySpeed;
        set => Session.Settings.FlySpeed = Math.Clamp(value, 0.5f, 2000f);
    }

    // ── the panel's events: the user's own input, which an agent holding the view keeps out ──

    private Vector2 Pixel(PointerPoint point) =>
        new((float)(point.Position.X * _panel!.CompositionScaleX), (float)(point.Position.Y * _panel.CompositionScaleY));

    private void Modifiers(VirtualKeyModifiers keys) =>
        (_shift, _control, _alt) = (keys.HasFlag(VirtualKeyModifiers.Shift), keys.HasFlag(VirtualKeyModifiers.Control), keys.HasFlag(VirtualKeyModifiers.Menu));

    private void OnPointer(object sender, PointerRoutedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(_panel);
        Vector2 pixel = Pixel(point);
        Modifiers(e.KeyModifiers);
        e.Handled = true;
        var kind = point.Properties.PointerUpdateKind;
        if (Ai.Locked)
        {
            // Only the pill's button reaches past the agent's hold.
            _pointer = pixel;
            if (kind == PointerUpdateKind.LeftButtonPressed && Ai.TakeBackHit(pixel))
            {
                Ai.Release("user");
                Session.Status = Loc.T("You have the view back.");
            }
            return;
        }
        switch (kind)
        {
            case PointerUpdateKind.LeftButtonPressed: Press(pixel, Button.Left, e); break;
            case PointerUpdateKind.RightButtonPressed: Press(pixel, Button.Right, e); break;
            case PointerUpdateKind.MiddleButtonPressed: Press(pixel, Button.Middle, e); break;
            case PointerUpdateKind.LeftButtonReleased: Release(pixel, Button.Left); break;
            case PointerUpdateKind.RightButtonReleased: Release(pixel, Button.Right); break;
            case PointerUpdateKind.MiddleButtonReleased: Release(pixel, Button.Middle); break;
            default: PointerMove(pixel); break;
        }
        // The panel holds the pointer while a button is down, so a drag carries on outside it.
        if (!point.Properties.IsLeftButtonPressed && !point.Properties.IsRightButtonPressed && !point.Properties.IsMiddleButtonPressed)
            _panel!.ReleasePointerCaptures();
    }

    private void Press(Vector2 pixel, Button button, PointerRoutedEventArgs e)
    {
        _panel!.CapturePointer(e.Pointer);
        PointerDown(pixel, button);
    }

    private void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        // A drag goes on outside the view; only a free pointer leaving clears the hover.
        if (_gesture == Gesture.None && !Ai.Locked) PointerMove(null);
    }

    private void OnPointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (_gesture != Gesture.None) CancelInteraction();
    }

    private void OnPointerWheel(object sender, PointerRoutedEventArgs e)
    {
        e.Handled = true;
        if (!Ai.Locked) Wheel(e.GetCurrentPoint(_panel).Properties.MouseWheelDelta, e.KeyModifiers.HasFlag(VirtualKeyModifiers.Control));
    }

    // ── the bridge's input: the same paths as the panel's, past the agent's hold ──

    /// <summary>Moves the pointer to a pixel of the view, or off it with null, as the mouse would.</summary>
    public void SimulatePointer(Vector2? pixel, bool shift = false, bool control = false)
    {
        (_shift, _control, _alt) = (shift, control, false);
        PointerMove(pixel);
    }

    /// <summary>Presses or releases the left button where the pointer is (the view's centre when it is off the view).</summary>
    public void SimulateButton(bool down, bool shift = false, bool control = false, bool alt = false)
    {
        (_shift, _control, _alt) = (shift, control, alt);
        Vector2 at = _pointer ?? ViewportPixels / 2;
        if (down) PointerDown(at, Button.Left);
        else Release(at, Button.Left);
    }

    /// <summary>The left button with the terrain tool: true when the press began a stroke (there was terrain under the pointer).</summary>
    public bool SimulateTerrainButton(bool down, bool alt)
    {
        SimulateButton(down, alt: alt);
        return !down || _gesture == Gesture.Terrain;
    }

    // ── the gestures ──

    private void PointerDown(Vector2 pixel, Button button)
    {
        _pointer = pixel;
        if (_transform is not null && _modal)
        {
            // Blender's way: the left button keeps the transform, the right one drops it.
            if (button == Button.Left) ConfirmModal();
            else if (button == Button.Right) CancelModal();
            return;
        }
        // A second button during a gesture is left out of it.
        if (_gesture != Gesture.None) return;
        (_button, _press, _moved) = (button, pixel, false);
        _gesture = button switch
        {
            Button.Right => Gesture.Look,
            Button.Middle => Gesture.Pan,
            _ => LeftPress(pixel),
        };
    }

    private Gesture LeftPress(Vector2 pixel)
    {
        Vector2 view = ViewportPixels;
        if (Session.MeshEditing)
        {
            if (Session.MeshTool == MeshEditTool.Cut) return Session.BeginMeshCut(pixel, view) ? Gesture.Cut : Gesture.None;
            return BeginGizmoDrag(pixel) ? Gesture.Gizmo : Gesture.Select;
        }
        switch (Tool)
        {
            case EditorTool.Terrain:
                return Session.BeginTerrainStroke(_alt) ? Gesture.Terrain : Gesture.None;
            case EditorTool.Road:
                // A handle or the line of the selected road drags; anything else waits to be a click.
                return Session.BeginRoadDrag(pixel, view) ? Gesture.RoadDrag : Gesture.Click;
            case EditorTool.Traffic or EditorTool.Note or EditorTool.Elevator:
                return Gesture.Click;
            case EditorTool.Move or EditorTool.Rotate or EditorTool.Scale:
                return BeginGizmoDrag(pixel) ? Gesture.Gizmo : Gesture.Select;
            default:
                return Gesture.Select;
        }
    }

    private void PointerMove(Vector2? pixel)
    {
        Vector2? before = _pointer;
        _pointer = pixel;
        _hoverStale = true;
        if (pixel is not { } at) return;
        if (_transform is not null && _modal)
        {
            if (!_modalSimulated) ModalPointer(at);
            return;
        }
        if (_gesture == Gesture.None) return;
        Vector2 delta = before is { } from ? at - from : Vector2.Zero;
        Vector2 view = ViewportPixels;
        if (!_moved && Vector2.Distance(at, _press) >= DragThreshold)
        {
            _moved = true;
            if (_gesture == Gesture.Select) _gesture = Gesture.Marquee;
            // A traffic drag grabs what was under the press, not where the pointer got to.
            else if (_gesture == Gesture.Click && Tool == EditorTool.Traffic && Session.BeginTrafficDrag(_press, view)) _gesture = Gesture.TrafficDrag;
        }
        switch (_gesture)
        {
            case Gesture.Look:
                Session.Camera.Yaw -= delta.X * LookRate;
                Session.Camera.Pitch = Math.Clamp(Session.Camera.Pitch + delta.Y * LookRate, -1.55f, 1.55f);
                break;
            case Gesture.Pan:
            {
                var (right, up) = Sides();
                Session.Camera.SetEye(Session.Camera.Eye + (-right * delta.X + up * delta.Y) * FlySpeed * PanRate);
                break;
            }
            case Gesture.Gizmo: TransformPointer(delta); break;
            case Gesture.RoadDrag: Session.UpdateRoadDrag(at, view, _control); break;
            case Gesture.TrafficDrag: Session.UpdateTrafficDrag(at, view, _shift); break;
            case Gesture.Cut: Session.UpdateMeshCut(at, view); break;
        }
    }

    private void Release(Vector2 pixel, Button button)
    {
        _pointer = pixel;
        if (_gesture == Gesture.None || button != _button) return;
        Gesture gesture = _gesture;
        _gesture = Gesture.None;
        Vector2 view = ViewportPixels;
        switch (gesture)
        {
            case Gesture.Look:
                // Keys still held after the look would otherwise stay down for good.
                _held.Clear();
                break;
            case Gesture.Gizmo: EndTransform(commit: true); break;
            case Gesture.RoadDrag: Session.EndRoadDrag(_moved); break;
            case Gesture.TrafficDrag: Session.EndTrafficDrag(); break;
            case Gesture.Cut: Session.EndMeshCut(); break;
            case Gesture.Terrain: Session.EndTerrainStroke(); break;
            case Gesture.Marquee:
                if (Session.MeshEditing) Session.MeshEditRectangle(_press, pixel, view, _shift, _control);
                else Session.SelectInRectangle(_press, pixel, view, _shift || _control);
                break;
            case Gesture.Select: Click(pixel, view); break;
            case Gesture.Click: ToolClick(pixel, view); break;
        }
        _hoverStale = true;
    }

    /// <summary>A click with the selecting tools: edit-mode picking, placing what is armed, or picking.</summary>
    private void Click(Vector2 pixel, Vector2 view)
    {
        if (Session.MeshEditing) Session.MeshEditClick(pixel, view, _shift, _control);
        else if (Tool == EditorTool.Place && Placing is { } place) place(pixel, _alt);
        else if (Tool == EditorTool.Element && Session.ArmedElement is not null) Session.PlaceElement(pixel, view);
        else Session.Pick(pixel, view, additive: _shift || _control, decals: _alt);
    }

    private void ToolClick(Vector2 pixel, Vector2 view)
    {
        switch (Tool)
        {
            case EditorTool.Road: Session.RoadClick(pixel, view, _shift, _control); break;
            case EditorTool.Traffic when !_moved: Session.TrafficClick(pixel, view, _control, _alt); break;
            case EditorTool.Elevator when !_moved: Session.ElevatorClick(pixel, view); break;
            // A drag with the notes tool spans a box note from the press to the release.
            case EditorTool.Note when _moved: Session.NoteDrag(_press, pixel, view); break;
            case EditorTool.Note: Session.NoteClick(pixel, view, _shift); break;
        }
    }

    /// <summary>Per frame: the hover of the current tool follows the pointer, and a terrain stroke goes on under it.</summary>
    private void FollowPointer(float step)
    {
        // Hover is worked out once a frame, however many moves came in, and not while a drag or a transform owns the pointer.
        if (_hoverStale && _transform is null && _gesture is Gesture.None or Gesture.Terrain)
        {
            _hoverStale = false;
            Hover(_pointer, ViewportPixels);
        }
        if (_gesture == Gesture.Terrain) Session.TerrainStrokeTick(step, false);
    }

    private void Hover(Vector2? at, Vector2 view)
    {
        if (Session.MeshEditing) Session.UpdateMeshEditHover(at, view);
        else switch (Tool)
        {
            case EditorTool.Road:
                Session.UpdateRoadHover(at, view, _shift, _control);
                if (!Session.RoadDrawing) Session.UpdateRoadPickHover(at, view);
                break;
            case EditorTool.Traffic: Session.UpdateTrafficHover(at, view); break;
            case EditorTool.Terrain: Session.UpdateTerrainHover(at, view); break;
            case EditorTool.Note: Session.UpdateNoteHover(at, view); break;
            case EditorTool.Elevator:
                Session.UpdateElevatorGhost(at, view);
                Session.UpdateHover(at, view);
                break;
            default: Session.UpdateHover(at, view); break;
        }
        GizmoHot = at is { } p ? HandleAt(p)?.Name : null;
    }

    /// <summary>The wheel changes the fly speed, a notch a quarter; with Ctrl it zooms the field of view instead.</summary>
    public void Wheel(int delta, bool control)
    {
        float notches = delta / 120f;
        if (control)
            Session.Camera.FieldOfView = Session.Settings.FieldOfView = Math.Clamp(Session.Camera.FieldOfView - notches * 5f, 10f, 120f);
        else
            FlySpeed *= MathF.Pow(1.25f, notches);
    }

    /// <summary>
    /// A key for the view, as the window gets it: the running transform's keys, flying keys while
    /// the right button looks around, and the current tool's Enter, Escape and Backspace. False
    /// leaves the key to the window's own shortcuts.
    /// </summary>
    public bool KeyDown(VirtualKey key, bool shift, bool control, bool alt)
    {
        (_shift, _control, _alt) = (shift, control, alt);
        if (Ai.Locked) return false;
        if (Modal is not null) return ModalKey(key, shift);
        if (_gesture == Gesture.Look && key is VirtualKey.W or VirtualKey.A or VirtualKey.S or VirtualKey.D or VirtualKey.Q or VirtualKey.E)
        {
            _held.Add(key);
            return true;
        }
        return key switch
        {
            VirtualKey.Enter => FinishTool(),
            VirtualKey.Escape => CancelTool(),
            VirtualKey.Back => BackTool(),
            _ => false,
        };
    }

    public void KeyUp(VirtualKey key, bool shift, bool control, bool alt)
    {
        (_shift, _control, _alt) = (shift, control, alt);
        _held.Remove(key);
    }

    private bool FinishTool()
    {
        switch (Tool)
        {
            case EditorTool.Road when Session.RoadDrawing: Session.FinishRoadDrawing(); return true;
            case EditorTool.Traffic when Session.TrafficDrawing: Session.FinishTrafficDrawing(); return true;
            case EditorTool.Note: return Session.FinishNote();
            default: return false;
        }
    }

    /// <summary>Escape drops what is in hand: a drag, a drawing, a draft or an armed placement.</summary>
    private bool CancelTool()
    {
        if (_gesture != Gesture.None || _transform is not null) { CancelInteraction(); return true; }
        switch (Tool)
        {
            case EditorTool.Road when Session.RoadDrawing: Session.FinishRoadDrawing(); return true;
            case EditorTool.Traffic when Session.TrafficDrawing: Session.CancelTrafficDrawing(); return true;
            case EditorTool.Traffic when Session.TrafficLinking is not null: Session.CancelLinking(); return true;
            case EditorTool.Note: return Session.CancelNote();
            case EditorTool.Elevator when Session.ArmedElevator is not null: Session.ArmElevator(null); return true;
            case EditorTool.Element when Session.ArmedElement is not null: Session.ArmElement(null); return true;
            case EditorTool.Place when Placing is not null: Placing = null; return true;
            default: return false;
        }
    }

    private bool BackTool()
    {
        switch (Tool)
        {
            case EditorTool.Road when Session.RoadDrawing: Session.RoadBackspace(); return true;
            case EditorTool.Traffic when Session.TrafficDrawing: Session.TrafficBackspace(); return true;
            case EditorTool.Note: Session.NoteBackspace(); return true;
            default: return false;
        }
    }

    /// <summary>Drops the drag or transform in progress without applying it.</summary>
    private void CancelInteraction()
    {
        if (_transform is not null) EndTransform(commit: false);
        switch (_gesture)
        {
            case Gesture.RoadDrag: Session.CancelRoadDrag(); break;
            case Gesture.TrafficDrag: Session.CancelTrafficDrag(); break;
            case Gesture.Cut: Session.CancelMeshCut(); break;
            case Gesture.Terrain: Session.EndTerrainStroke(); break;
        }
        _gesture = Gesture.None;
        _held.Clear();
    }

    /// <summary>The view's right and up, in view space.</summary>
    private (Vector3 Right, Vector3 Up) Sides()
    {
        Vector3 forward = Session.Camera.Forward;
        Vector3 right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitY));
        return (right, Vector3.Cross(right, forward));
    }

    /// <summary>
    /// The camera's own motion for the frame: a route flies it; else the keys held while the right
    /// button looks around move it, flying freely or walking on the ground.
    /// </summary>
    private void Navigate(float step)
    {
        if (Route is { Done: false } route)
        {
            route.Advance(Session, step);
            return;
        }
        if (_gesture != Gesture.Look || _held.Count == 0) return;
        bool walking = Navigation == NavigationMode.Walk;
        Vector3 forward = Session.Camera.Forward;
        if (walking) forward = Vector3.Normalize(forward with { Y = 0 } + new Vector3(0, 0, 1e-6f));
        var (right, _) = Sides();
        Vector3 move = Vector3.Zero;
        if (_held.Contains(VirtualKey.W)) move += forward;
        if (_held.Contains(VirtualKey.S)) move -= forward;
        if (_held.Contains(VirtualKey.D)) move += right;
        if (_held.Contains(VirtualKey.A)) move -= right;
        if (!walking && _held.Contains(VirtualKey.E)) move += Vector3.UnitY;
        if (!walking && _held.Contains(VirtualKey.Q)) move -= Vector3.UnitY;
        if (move == Vector3.Zero) return;
        // Shift runs at four times the speed, Ctrl creeps at a quarter.
        float speed = FlySpeed * (_shift ? 4f : 1f) * (_control ? 0.25f : 1f);
        Vector3 eye = Session.Camera.Eye + Vector3.Normalize(move) * speed * step;
        // Walking keeps the eye over the surface under it, up steps and down slopes.
        if (walking && Session.Grid.Ground(eye - new Vector3(0, EyeHeight, 0), StepHeight, 100f) is { } ground)
            eye.Y = ground + EyeHeight;
        Session.Camera.SetEye(eye);
    }
}
