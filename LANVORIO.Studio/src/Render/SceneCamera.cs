using System.Numerics;
using LANVORIO.Core;

namespace LANVORIO.Render;

/// <summary>
/// The viewport camera, in view space (<see cref="Coordinates.GameToView"/>: Y up). Yaw 0 and
/// pitch 0 look along -Z; yaw turns towards -X and a positive pitch looks down. Orbiting keeps
/// the target and moves the eye around it; flying keeps the eye while the camera turns.
/// </summary>
public sealed class SceneCamera
{
    const float Near = 0.05f, Far = 20000f;
    Vector3 _target;
    float _yaw, _pitch;
    bool _flying;

    public float Yaw { get => _yaw; set => Turn(value, _pitch); }
    public float Pitch { get => _pitch; set => Turn(_yaw, value); }
    /// <summary>Vertical field of view, degrees.</summary>
    public float FieldOfView { get; set; } = 45f;
    /// <summary>From the eye to the target.</summary>
    public float Distance { get; set; } = 10f;
    /// <summary>The radius of what was framed last.</summary>
    public float Radius { get; private set; } = 1f;

    /// <summary>Rotation from camera axes to view space.</summary>
    Matrix4x4 Rotation => Matrix4x4.CreateRotationX(-_pitch) * Matrix4x4.CreateRotationY(_yaw);
    public Vector3 Forward => Vector3.Transform(-Vector3.UnitZ, Rotation);
    public Vector3 Eye => _target - Forward * Distance;

    /// <summary>The view matrix with the eye at the origin, as <see cref="CameraFrame"/> holds it.</summary>
    public Matrix4x4 View => Matrix4x4.Transpose(Rotation);

    public Matrix4x4 Projection(float aspect) =>
        Matrix4x4.CreatePerspectiveFieldOfView(FieldOfView * MathF.PI / 180f, aspect, Near, Far);

    public void SetFlying(bool flying) => _flying = flying;

    public void SetEye(Vector3 eye) => _target = eye + Forward * Distance;

    void Turn(float yaw, float pitch)
    {
        var eye = Eye;
        (_yaw, _pitch) = (yaw, pitch);
        if (_flying) SetEye(eye);
    }

    /// <summary>Turns around the target; the pitch stops short of straight up and down.</summary>
    public void Orbit(float yaw, float pitch)
    {
        var target = _target;
        (_yaw, _pitch) = (_yaw + yaw, Math.Clamp(_pitch + pitch, -1.55f, 1.55f));
        _target = target;
    }

    /// <summary>Positive steps move towards the target, each by 15 %.</summary>
    public void Zoom(float steps) => Distance = MathF.Max(0.01f, Distance * MathF.Pow(0.85f, steps));

    /// <summary>Looks at the middle of the box from where its bounding sphere fills the view.</summary>
    public void Frame(Bounds3 bounds)
    {
        Radius = bounds.Radius;
        Distance = Radius / MathF.Sin(FieldOfView * MathF.PI / 360f);
        _target = bounds.Center;
    }

    /// <summary>
    /// Frames the box at the given aspect, with <paramref name="margin"/> to spare: by its bounding
    /// sphere, which stays in view as the camera orbits, or else by its corners as seen now.
    /// </summary>
    public void Fit(Bounds3 bounds, float aspect, bool sphere = true, float margin = 1.1f)
    {
        Frame(bounds);
        float tanY = MathF.Tan(FieldOfView * MathF.PI / 360f), tanX = tanY * aspect;
        if (sphere)
        {
            Distance = Radius * margin / MathF.Sin(MathF.Atan(MathF.Min(tanX, tanY)));
            return;
        }
        var rotation = Rotation;
        Vector3 right = Vector3.Transform(Vector3.UnitX, rotation), up = Vector3.Transform(Vector3.UnitY, rotation), forward = Forward;
        float distance = 0;
        for (int corner = 0; corner < 8; corner++)
        {
            var offset = new Vector3((corner & 1) == 0 ? bounds.Min.X : bounds.Max.X, (corner & 2) == 0 ? bounds.Min.Y : bounds.Max.Y,
                (corner & 4) == 0 ? bounds.Min.Z : bounds.Max.Z) - bounds.Center;
            // The corner's depth is the distance plus its offset along the view; it must be deep
            // enough for its sideways and upward offsets to fall inside the view.
            float depth = Vector3.Dot(offset, forward);
            distance = MathF.Max(distance, MathF.Max(MathF.Abs(Vector3.Dot(offset, right)) * margin / tanX,
                MathF.Abs(Vector3.Dot(offset, up)) * margin / tanY) - depth);
        }
        Distance = MathF.Max(distance, Near * 2);
    }
}
