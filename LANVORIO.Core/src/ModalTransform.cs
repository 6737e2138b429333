using System;
using System.Numerics;

namespace LANVORIO.Core;

public sealed class ModalTransform
{
    private Vector2 _pointerStart, _pointer, _anglePointer;
    private float _angle;
    private Vector3 _lastMove;

    public ModalKind Kind { get; private set; }
    public int Axis { get; private set; } = -1;
    public bool Plane { get; private set; }
    public bool Local { get; private set; }
    public Matrix4x4 Start { get; }
    public Vector3 GameDelta { get; private set; }
    public float Degrees { get; private set; }
    public Vector2? PivotOnScreen { get; private set; }
    public Vector2 Pointer => _pointer;
    public string Typed { get; private set; } = "";
    public float Factor { get; private set; } = 1;

    public ModalTransform(ModalKind kind, Matrix4x4 pivot, Vector2 pointer)
    {
        Kind = kind;
        Start = pivot;
        _pointerStart = _pointer = _anglePointer = pointer;
    }

    public void SetKind(ModalKind kind)
    {
        if (kind == Kind) return;
        Kind = kind;
        Typed = "";
        // Re-anchors the drag at the current pointer so switching mode does not carry over the old
        // mode's offset.
        _pointerStart = _anglePointer = _pointer;
        _angle = 0;
        _lastMove = default;
        Axis = -1;
        Plane = Local = false;
    }

    public void PressAxis(int axis, bool plane)
    {
        if (axis is < 0 or > 2) return;
        bool same = Axis == axis && Plane == plane;
        if (Kind == ModalKind.Scale)
        {
            // Scale keeps ONE local axis/plane (Blender: X scales X only,
            // Shift+X the other two). Repress toggles back to uniform.
            if (same) { Axis = -1; Plane = false; }
            else { Axis = axis; Plane = plane; }
            Local = Axis >= 0;
        }
        else if (!same) { Axis = axis; Plane = plane; Local = false; }
        else if (!Local) Local = true;
        else { Axis = -1; Local = Plane = false; }
        _lastMove = default;
    }

    public bool Type(char c)
    {
        // A comma becomes a decimal point, so both separators type the same value, which
        // TypedValue parses with the invariant culture.
        if (c == ',') c = '.';
        // Minus toggles the sign at the front wherever it is typed; it never counts toward the
        // digit limit.
        if (c == '-') { Typed = Typed.StartsWith('-') ? Typed[1..] : "-" + Typed; return true; }
        if (c == '.' ? Typed.Contains('.') : c is < '0' or > '9') return false;
        // At most nine characters besides the sign, so a typed value stays well within float
        // range.
        if (Typed.TrimStart('-').Length >= 9) return false;
        Typed += c; return true;
    }
    public bool Backspace()
    {
        if (Typed.Length == 0) return false;
        Typed = Typed[..^1]; return true;
    }
    /// <summary>
    /// A lone "-", "." or "-." reads as zero rather than as no value, so the typed mode stays
    /// active; an empty string or a non-finite parse gives null.
    /// </summary>
    public float? TypedValue => Typed.Length > 0 &&
        float.TryParse(Typed is "-" or "." or "-." ? "0" : Typed,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float v) && float.IsFinite(v) ? v : null;

    /// <summary>
    /// Axis 1 maps to minus Z and axis 2 to Y, so index order matches the game's axes rather than
    /// the view space's.
    /// </summary>
    public static Vector3 GameAxis(int axis) => axis switch
    {
        0 => Vector3.UnitX, 1 => -Vector3.UnitZ, _ => Vector3.UnitY
    };

    /// <summary>
    /// A start matrix that collapses the axis (length squared under 1e-12) falls back to the world
    /// axis, so Normalize never divides by zero.
    /// </summary>
    public Vector3 Direction(int axis) =>
        Local || Kind == ModalKind.Scale
            ? Vector3.TransformNormal(GameAxis(axis), Start) is var v && v.LengthSquared() > 1e-12f
                ? Vector3.Normalize(v) : GameAxis(axis)
            : GameAxis(axis);

    public Matrix4x4 Update(CameraFrame frame, Vector2 viewport, Vector2 delta,
        bool precise = false, float? step = null)
    {
        // Precise mode scales pointer motion by a tenth; the accumulated pointer, not the raw one,
        // drives every mode.
        _pointer += delta * (precise ? .1f : 1);
        Vector3 pivot = Start.Translation - frame.Origin;
        Matrix4x4 projection = frame.ViewProjection;
        // The angle only accrues while the pointer stays more than two pixels from the anchor:
        // the angle per pixel grows as 1/|p-anchor|, so tiny radii make sensitivity explode.
        Vector2? onScreen = Project(pivot, projection, viewport);
        PivotOnScreen = onScreen;
        Vector2 anchor = onScreen ?? viewport / 2, before = _anglePointer - anchor, after = _pointer - anchor;
        if (before.LengthSquared() > 4 && after.LengthSquared() > 4)
            _angle += ScreenAngle(before, after);
        // The angle pointer always advances, even inside the dead zone, so a pass near the anchor
        // adds no jump afterwards.
        _anglePointer = _pointer;
        return Kind switch
        {
            ModalKind.Rotate => Rotated(frame, viewport, pivot, projection, anchor, step),
            ModalKind.Scale => Scaled(anchor, step),
            _ => Moved(frame, viewport, pivot, step)
        };
    }

    private Matrix4x4 Moved(CameraFrame frame, Vector2 viewport, Vector3 pivot, float? step)
    {
        Vector3 movement;
        if (TypedValue is float distance)
        {
            // A typed distance on a plane constraint goes along the first axis of that plane: X
            // for the Y or Z planes, Y for the X plane.
            int axis = Axis < 0 ? 0 : !Plane ? Axis : Axis == 0 ? 1 : 0;
            movement = Direction(axis) * distance;
        }
        else
        {
            Ray3 startRay = ScenePicking.ViewRay(_pointerStart, viewport, frame.View, frame.Projection);
            Ray3 currentRay = ScenePicking.ViewRay(_pointer, viewport, frame.View, frame.Projection);
            if (Axis >= 0 && !Plane)
            {
                // Blender moves along the constraint axis only, never across it, however shallowly the
                // axis meets the view; a ray grazing the line must not throw that component away.
                Vector3 axis = Direction(Axis);
                // When either ray runs nearly parallel to the axis, the previous movement is kept
                // instead of dropping to zero.
                movement = Along(currentRay, pivot, axis) is { } c && Along(startRay, pivot, axis) is { } s
                    ? axis * Snapped(c - s, step) : _lastMove;
            }
            else
            {
                // A free grab moves on the plane facing the view; a plane constraint on the plane normal to its axis.
                Vector3 normal = Axis >= 0 ? Direction(Axis) : ScenePicking.ViewRay(viewport / 2, viewport, frame.View, frame.Projection).Direction;
                Vector3? moved = OnPlane(currentRay, pivot, normal) is { } current &&
                    OnPlane(startRay, pivot, normal) is { } start
                    ? current - start : null;
                // Blender snaps the TravelVec on each axis before applying the world matrix, so a
                // free or 2D grab stays on the grid instead of only one component walking onto it.
                if (moved is { } m && step is > 0 and var s && !Local)
                    moved = new Vector3(MathF.Round(m.X / s) * s, MathF.Round(m.Y / s) * s, MathF.Round(m.Z / s) * s);
                movement = moved ?? _lastMove;
            }
        }
        // Remembering the result lets the next frame hold position when the ray intersections
        // fail.
        _lastMove = movement;
        GameDelta = Coordinates.ViewToGame(movement);
        Matrix4x4 result = Start;
        result.Translation += movement;
        return result;
    }

    private Matrix4x4 Rotated(CameraFrame frame, Vector2 viewport, Vector3 pivot,
        Matrix4x4 viewProjection, Vector2 anchor, float? step)
    {
        Ray3 view = ScenePicking.ViewRay(viewport / 2, viewport, frame.View, frame.Projection);
        Vector3 viewDirection = view.Direction;
        Vector3 axis = Axis >= 0 ? Direction(Axis) : -viewDirection;
        float radians;
        if (TypedValue is float degrees) radians = degrees * MathF.PI / 180;
        else
        {
            // The tangent length is 5% of the camera distance, at least 0.05, so its projected tip
            // stays measurable at any zoom.
            radians = _angle * ScreenSense(axis, viewDirection, pivot, MathF.Max(.05f, (pivot - view.Origin).Length() * .05f),
                viewProjection, viewport, anchor);
            // Snapping to a 15 degree step: 0.3 rad is 17.2 degrees and rounds to 15.
            if (step is > 0 and var s) { float angle = s * MathF.PI / 180; radians = MathF.Round(radians / angle) * angle; }
        }
        Degrees = radians * 180 / MathF.PI;
        // The rotation turns the object about its own origin, applied after its start transform.
        Vector3 origin = Start.Translation;
        return Start * Matrix4x4.CreateTranslation(-origin) * Matrix4x4.CreateFromAxisAngle(axis, radians) *
            Matrix4x4.CreateTranslation(origin);
    }

    private Matrix4x4 Scaled(Vector2 anchor, float? step)
    {
        float value;
        if (TypedValue is float typed) value = MathF.Abs(typed);
        else
        {
            // The reach has a floor of 30 pixels: starting 10 pixels from the anchor and moving to
            // 40 gives 1 + 30/30 = 2, not 1 + 30/10 = 4.
            float reach = MathF.Max((_pointerStart - anchor).Length(), 30);
            value = 1 + ((_pointer - anchor).Length() - (_pointerStart - anchor).Length()) / reach;
            if (step is > 0 and var s) value = MathF.Round(value / s) * s;
        }
        // Non-finite factors fall back to 1 and all factors clamp to 0.01 to 1000, so the scale
        // matrix never becomes singular.
        Factor = value = Math.Clamp(float.IsFinite(value) ? value : 1, .01f, 1000);
        // The factor scales the object LOCALLY on its own axes (scale multiplies in
        // local space, then the start matrix carries it).
        Vector3 scale = Vector3.One;
        // Selected axes get the factor: a single axis alone, or the two others for a plane; axis 1
        // writes Z and axis 2 writes Y to match GameAxis.
        for (int axis = 0; axis < 3; axis++)
            if (Axis < 0 || (axis == Axis) != Plane)
                scale = axis switch { 0 => scale with { X = value }, 1 => scale with { Z = value }, _ => scale with { Y = value } };
        // Scale is applied before Start, so it acts along the object's own axes.
        return Matrix4x4.CreateScale(scale) * Start;
    }

    static float Snapped(float value, float? step) =>
        step is > 0 and var s ? MathF.Round(value / s) * s : value;
    static float ScreenAngle(Vector2 from, Vector2 to) => MathF.Atan2(from.X * to.Y - from.Y * to.X, Vector2.Dot(from, to));
    static float ScreenSense(Vector3 axis, Vector3 forward, Vector3 pivot, float reach, Matrix4x4 viewProjection, Vector2 viewport, Vector2 anchor)
    {
        Vector3 tangent = Vector3.Cross(axis, forward);
        // When the axis is parallel to the view, a fallback cross product with Y, or with X if the
        // axis is near Y, keeps the tangent non-zero.
        if (tangent.LengthSquared() < 1e-6f) tangent = Vector3.Cross(axis, MathF.Abs(axis.Y) < .9f ? Vector3.UnitY : Vector3.UnitX);
        tangent = Vector3.Normalize(tangent) * reach;
        Vector3 step = Vector3.Transform(tangent, Matrix4x4.CreateFromAxisAngle(axis, .05f));
        // The sense follows where the TIP of a small tangent moves on screen as it turns about the axis.
        if (Project(pivot + tangent, viewProjection, viewport) is { } a && Project(pivot + step, viewProjection, viewport) is { } b)
        {
            float cross = ScreenAngle(a - anchor, b - anchor);
            if (MathF.Abs(cross) > 1e-5f) return MathF.Sign(cross);
        }
        // Degenerate projection (axis along the view): fall back to the rotation sense an observer
        // looking down this axis would measure, so a type-in value can never read positive where a
        // drag of the same ring turned negative.
        return Vector3.Dot(axis, forward) > 0 ? 1 : -1;
    }

    public static Vector2? Project(Vector3 relative, Matrix4x4 viewProjection, Vector2 viewport)
    {
        // Keep the homogeneous w so points behind the camera can be REJECTED rather than projected
        // through a negative divide.
        Vector4 h = Vector4.Transform(new Vector4(relative, 1), viewProjection);
        // A w at or below 1e-4 also rejects points on the camera plane, where the divide would
        // blow up.
        if (h.W <= 1e-4f) return null;
        return new((h.X / h.W * .5f + .5f) * viewport.X, (.5f - h.Y / h.W * .5f) * viewport.Y);
    }

    static Vector3? OnPlane(Ray3 ray, Vector3 point, Vector3 normal)
    {
        float denom = Vector3.Dot(ray.Direction, normal);
        // A near-horizon ray divides into a garbage depth; dragging stops, never teleports.
        if (MathF.Abs(denom) < .02f) return null;
        float t = Vector3.Dot(point - ray.Origin, normal) / denom;
        // Only hits in front of the ray origin and closer than 20000 units count.
        return t > 0 && t < 20000 ? ray.Origin + ray.Direction * t : null;
    }
    static float? Along(Ray3 ray, Vector3 point, Vector3 axis)
    {
        // Closest point of the axis line to the mouse ray (Blender's
        // isect_ray_ray_v3 on the axis through the grab center).
        float a = Vector3.Dot(axis, ray.Direction), b = 1f - a * a;
        // b is the squared sine between axis and ray; under 0.001 they are almost parallel and the
        // closest point is unstable.
        if (b < .001f) return null;
        Vector3 w = point - ray.Origin;
        float t = (a * Vector3.Dot(ray.Direction, w) - Vector3.Dot(axis, w)) / b;
        return float.IsFinite(t) && MathF.Abs(t) < 20000 ? t : null;
    }
}
