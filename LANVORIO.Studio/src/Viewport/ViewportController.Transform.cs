using System.Numerics;
using ImGuiNET;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using Windows.System;

namespace LANVORIO.Studio.Viewport;

/// <summary>
/// Moving, turning and scaling what is selected: by the gizmo's handles with the Move, Rotate and
/// Scale tools, or by Blender's G, R and S keys (the modal). Both run Core's
/// <see cref="ModalTransform"/> from the selection's pivot and preview each step in the session
/// until it is kept or dropped.
/// </summary>
internal sealed partial class ViewportController
{
    /// <summary>Gizmo sizes on screen, in pixels: an axis's length, and how near the pointer must come to an axis or the centre.</summary>
    private const float HandleLength = 90f, HandleReach = 8f, CentreReach = 12f;
    /// <summary>The scale steps snapping keeps to.</summary>
    private const float ScaleSnap = 0.1f;
    /// <summary>How near, in metres, a moved object's faces and corners catch on what is around it.</summary>
    private const float ObjectSnapThreshold = 0.3f;
    private const VirtualKey OemComma = (VirtualKey)188, OemMinus = (VirtualKey)189, OemPeriod = (VirtualKey)190;

    private static readonly string[] AxisNames = ["x", "y", "z"];
    private static readonly Vector4[] AxisColors = [new(0.95f, 0.3f, 0.32f, 1f), new(0.45f, 0.88f, 0.3f, 1f), new(0.3f, 0.55f, 1f, 1f)];
    private static readonly Vector4 HotColor = new(1f, 0.85f, 0.2f, 1f);

    /// <summary>A gizmo handle as last drawn: the axis it constrains (-1 free) and its line on screen (one point for the centre).</summary>
    private sealed record Handle(string Name, int Axis, Vector2[] Line);

    private readonly List<Handle> _handles = [];
    private ModalTransform? _transform;
    private Matrix4x4 _transformStart;
    private bool _modal, _modalSimulated, _objectSnap;
    private Vector2 _modalPointer;

    /// <summary>The G, R or S transform running, or null.</summary>
    public ModalTransform? Modal => _modal ? _transform : null;
    /// <summary>Whether the last frame drew the gizmo.</summary>
    public bool GizmoActive { get; private set; }
    /// <summary>The handle under the pointer or being dragged: x, y, z or free.</summary>
    public string? GizmoHot { get; private set; }

    /// <summary>
    /// Where the gizmo sits and what moves with it: the edited mesh's selection, the navigation
    /// zone, the elevator (or its floor), or the selected objects when they can be edited.
    /// </summary>
    private Matrix4x4? TransformTarget()
    {
        if (Session.MeshEditing) return Session.MeshSelectionCenter is { } centre ? Matrix4x4.CreateTranslation(centre) : null;
        if (Session.Layer == StudioSession.EditLayer.Navigation) return Session.NavZoneGizmo();
        if (Session.SelectedElevator is not null) return Session.ElevatorGizmo(Session.SelectedElevatorFloor >= 0);
        return Session.Selected is { CanEdit: true } ? Session.GizmoPivot(Session.Settings.LocalSpace) : null;
    }

    private bool StartTransform(ModalKind kind, int axis, Vector2 pointer)
    {
        if (TransformTarget() is not { } start) return false;
        _transformStart = start;
        _transform = new ModalTransform(kind, start, pointer);
        if (axis >= 0)
        {
            _transform.PressAxis(axis, plane: false);
            // Pressing the axis again makes Move and Rotate follow the object's own axes; Scale always does.
            if (Session.Settings.LocalSpace && kind != ModalKind.Scale) _transform.PressAxis(axis, plane: false);
        }
        OpenObjectSnap();
        return true;
    }

    /// <summary>Whole objects being moved catch on what is around them; edited meshes, zones and elevators keep their own rules.</summary>
    private void OpenObjectSnap()
    {
        if (_objectSnap || _transform is not { Kind: ModalKind.Move } || !Session.Settings.SnapObjects || Session.MeshEditing
            || Session.Layer == StudioSession.EditLayer.Navigation || Session.SelectedElevator is not null) return;
        Session.BeginObjectSnap();
        _objectSnap = true;
    }

    /// <summary>The pointer moved by <paramref name="delta"/> during a gizmo drag or the modal: the transform follows and is previewed.</summary>
    private void TransformPointer(Vector2 delta)
    {
        if (_transform is not { } transform || Renderer.RenderedWorldCamera is not { } frame) return;
        StudioSettings settings = Session.Settings;
        // Ctrl held flips the snap setting for the moment, as in Blender; Shift makes the pointer ten times finer.
        float? step = settings.Snap != _control
            ? transform.Kind switch { ModalKind.Move => settings.TranslateSnap, ModalKind.Rotate => settings.RotateSnap, _ => ScaleSnap }
            : null;
        Matrix4x4 now = transform.Update(frame, ViewportPixels, delta, _shift, step);
        if (_objectSnap && transform.Kind == ModalKind.Move && transform.TypedValue is null)
            now.Translation = _transformStart.Translation + Coordinates.GameToView(Session.SnapMove(transform.GameDelta, ObjectSnapThreshold));
        if (Session.MeshEditing)
        {
            Matrix4x4.Invert(_transformStart, out Matrix4x4 back);
            Session.MeshEditPreviewTransform(back * now);
        }
        else if (Session.Layer == StudioSession.EditLayer.Navigation) Session.PreviewNavZoneGizmo(now);
        else if (Session.SelectedElevator is not null) Session.PreviewElevatorGizmo(now, Session.SelectedElevatorFloor >= 0);
        else Session.PreviewPivot(_transformStart, now);
    }

    /// <summary>Ends the transform: its preview becomes one undoable edit, or is dropped.</summary>
    private void EndTransform(bool commit)
    {
        if (_transform is null) return;
        if (Session.MeshEditing)
        {
            if (commit) Session.MeshEditCommitTransform();
            else Session.MeshEditCancelPreview();
        }
        else if (Session.Layer == StudioSession.EditLayer.Navigation)
        {
            if (commit) Session.CommitNavZonePreview();
            else if (Session.SelectedNavZoneId is { } zone)
            {
                // Choosing the zone afresh drops its drag preview.
                Session.SelectNavZone(null);
                Session.SelectNavZone(zone);
            }
        }
        else if (Session.SelectedElevator is not null)
        {
            if (commit) Session.CommitElevatorPreview();
            else Session.CancelElevatorPreview();
        }
        else if (commit) Session.CommitPreview();
        else Session.CancelPreview();
        if (_objectSnap) Session.EndObjectSnap();
        (_transform, _modal, _objectSnap) = (null, false, false);
        GizmoHot = null;
    }

    private bool BeginGizmoDrag(Vector2 pixel)
    {
        if (HandleAt(pixel) is not { } handle) return false;
        ModalKind kind = Tool switch { EditorTool.Rotate => ModalKind.Rotate, EditorTool.Scale => ModalKind.Scale, _ => ModalKind.Move };
        if (!StartTransform(kind, handle.Axis, pixel)) return false;
        GizmoHot = handle.Name;
        return true;
    }

    // ── the G, R and S modal ──

    /// <summary>
    /// Starts moving (G), turning (R) or scaling (S) the selection from where the pointer is, or
    /// switches a running one to <paramref name="kind"/>. <paramref name="simulated"/>: only
    /// <see cref="SimulateModalPointer"/> moves it, not the mouse. False when there is nothing the
    /// keys can act on.
    /// </summary>
    public bool BeginModal(ModalKind kind, bool simulated)
    {
        if (Modal is { } running)
        {
            running.SetKind(kind);
            OpenObjectSnap();
            TransformPointer(Vector2.Zero);
            return true;
        }
        Vector2 at = _pointer ?? ViewportPixels / 2;
        if (_gesture != Gesture.None || _transform is not null
            || Tool is not (EditorTool.Select or EditorTool.Move or EditorTool.Rotate or EditorTool.Scale)
            || !StartTransform(kind, -1, at)) return false;
        (_modal, _modalSimulated, _modalPointer) = (true, simulated, at);
        return true;
    }

    private void ModalPointer(Vector2 pixel)
    {
        Vector2 delta = pixel - _modalPointer;
        _modalPointer = pixel;
        TransformPointer(delta);
    }

    /// <summary>Moves the modal's pointer to a pixel of the view, as the mouse would.</summary>
    public void SimulateModalPointer(Vector2 pixel)
    {
        if (Modal is not null) ModalPointer(pixel);
    }

    public void ConfirmModal()
    {
        if (Modal is not null) EndTransform(commit: true);
    }

    public void CancelModal()
    {
        if (Modal is not null) EndTransform(commit: false);
    }

    /// <summary>
    /// A key while the modal runs: X, Y, Z constrain (Shift: the plane across), G, R, S switch,
    /// digits type the amount, Backspace takes a digit back, Enter keeps and Escape drops.
    /// </summary>
    public bool ModalKey(VirtualKey key, bool shift)
    {
        if (Modal is not { } modal) return false;
        switch (key)
        {
            case VirtualKey.Enter: ConfirmModal(); return true;
            case VirtualKey.Escape: CancelModal(); return true;
            case VirtualKey.X or VirtualKey.Y or VirtualKey.Z: modal.PressAxis(key - VirtualKey.X, plane: shift); break;
            case VirtualKey.G: modal.SetKind(ModalKind.Move); OpenObjectSnap(); break;
            case VirtualKey.R: modal.SetKind(ModalKind.Rotate); break;
            case VirtualKey.S: modal.SetKind(ModalKind.Scale); break;
            case VirtualKey.Back: modal.Backspace(); break;
            default:
                if (Typed(key) is not { } typed || !modal.Type(typed)) return false;
                break;
        }
        TransformPointer(Vector2.Zero);
        return true;
    }

    private static char? Typed(VirtualKey key) => key switch
    {
        >= VirtualKey.Number0 and <= VirtualKey.Number9 => (char)('0' + (key - VirtualKey.Number0)),
        >= VirtualKey.NumberPad0 and <= VirtualKey.NumberPad9 => (char)('0' + (key - VirtualKey.NumberPad0)),
        VirtualKey.Subtract or OemMinus => '-',
        VirtualKey.Decimal or OemPeriod => '.',
        OemComma => ',',
        _ => null,
    };

    // ── the gizmo ──

    /// <summary>The handle nearest the pointer within its reach, from the gizmo the last frame drew.</summary>
    private Handle? HandleAt(Vector2 pixel)
    {
        Handle? best = null;
        float nearest = float.MaxValue;
        foreach (Handle handle in _handles)
        {
            float reach = handle.Line.Length == 1 ? CentreReach : HandleReach;
            float distance = DistanceTo(pixel, handle.Line) / reach;
            if (distance <= 1 && distance < nearest) (best, nearest) = (handle, distance);
        }
        return best;
    }

    private static float DistanceTo(Vector2 pixel, Vector2[] line)
    {
        float nearest = Vector2.Distance(pixel, line[0]);
        for (int i = 1; i < line.Length; i++)
        {
            Vector2 a = line[i - 1], ab = line[i] - a;
            float t = ab.LengthSquared() > 0 ? Math.Clamp(Vector2.Dot(pixel - a, ab) / ab.LengthSquared(), 0, 1) : 0;
            nearest = MathF.Min(nearest, Vector2.Distance(pixel, a + ab * t));
        }
        return nearest;
    }

    /// <summary>An axis of the gizmo in view space, the object's own when <paramref name="local"/>, as <see cref="ModalTransform.Direction"/> takes it.</summary>
    private static Vector3 AxisOf(int axis, Matrix4x4 start, bool local) =>
        local && Vector3.TransformNormal(ModalTransform.GameAxis(axis), start) is var turned && turned.LengthSquared() > 1e-12f
            ? Vector3.Normalize(turned) : ModalTransform.GameAxis(axis);

    /// <summary>
    /// The handles of the current tool at a fixed size on screen: arrows to move, rings to turn,
    /// boxed axes to scale, and the centre (the view's own ring when turning) for a free transform.
    /// </summary>
    private void DrawGizmo(ImDrawListPtr draw, CameraFrame frame, Vector2 size)
    {
        _handles.Clear();
        // Turning and scaling by keys measure from the pivot: a line to the pointer shows from where.
        if (Modal is { Kind: not ModalKind.Move, PivotOnScreen: { } anchor } modal)
            draw.AddLine(anchor, modal.Pointer, U(AiPresence.White with { W = 0.6f }), 1f);
        if (Tool is not (EditorTool.Move or EditorTool.Rotate or EditorTool.Scale) || Modal is not null || TransformTarget() is not { } start) return;
        Matrix4x4 viewProjection = frame.ViewProjection;
        Vector3 pivot = start.Translation - frame.Origin;
        float depth = Vector3.Dot(pivot, Session.Camera.Forward);
        if (depth <= 0.1f || ModalTransform.Project(pivot, viewProjection, size) is not { } centre) return;
        // Metres per pixel at the pivot's depth keep the gizmo the same size wherever it is.
        float length = HandleLength * 2 * depth * MathF.Tan(Session.Camera.FieldOfView * MathF.PI / 360) / size.Y;
        bool turning = Tool == EditorTool.Rotate, scaling = Tool == EditorTool.Scale;
        for (int axis = 0; axis < 3; axis++)
        {
            Vector3 direction = AxisOf(axis, start, scaling || Session.Settings.LocalSpace);
            // An axis starts clear of the centre, which is the free handle's.
            Vector3[] points = turning ? Ring(pivot, direction, length) : [pivot + direction * length * 0.25f, pivot + direction * length];
            Vector2[] line = points.Select(p => ModalTransform.Project(p, viewProjection, size)).OfType<Vector2>().ToArray();
            if (line.Length == points.Length) _handles.Add(new Handle(AxisNames[axis], axis, line));
        }
        _handles.Add(new Handle("free", -1, turning ? ScreenRing(centre, HandleLength * 1.2f) : [centre]));
        foreach (Handle handle in _handles)
        {
            uint color = U(handle.Name == GizmoHot ? HotColor : handle.Axis < 0 ? AiPresence.White : AxisColors[handle.Axis]);
            if (handle.Line.Length == 1)
            {
                draw.AddCircle(centre, 7f, color, 20, 2f);
                continue;
            }
            draw.AddPolyline(ref handle.Line[0], handle.Line.Length, color, ImDrawFlags.None, 2.5f);
            Vector2 tip = handle.Line[^1], along = tip - handle.Line[0];
            if (turning || along.LengthSquared() < 1) continue;
            along = Vector2.Normalize(along);
            Vector2 across = new(-along.Y, along.X);
            if (scaling) draw.AddRectFilled(tip - new Vector2(4.5f), tip + new Vector2(4.5f), color);
            else draw.AddTriangleFilled(tip + along * 10, tip + across * 5, tip - across * 5, color);
        }
        GizmoActive = true;
    }

    /// <summary>A circle of <paramref name="radius"/> about <paramref name="centre"/>, square to <paramref name="axis"/>; the last point closes it.</summary>
    private static Vector3[] Ring(Vector3 centre, Vector3 axis, float radius)
    {
        Vector3 u = Vector3.Normalize(Vector3.Cross(axis, MathF.Abs(axis.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX));
        Vector3 v = Vector3.Cross(axis, u);
        return Enumerable.Range(0, 49).Select(i => centre + (u * MathF.Cos(i * MathF.Tau / 48) + v * MathF.Sin(i * MathF.Tau / 48)) * radius).ToArray();
    }

    private static Vector2[] ScreenRing(Vector2 centre, float radius) =>
        Enumerable.Range(0, 49).Select(i => centre + new Vector2(MathF.Cos(i * MathF.Tau / 48), MathF.Sin(i * MathF.Tau / 48)) * radius).ToArray();
}
