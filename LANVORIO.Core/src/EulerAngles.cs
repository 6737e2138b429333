/*
 * Converts degree Euler angles to a quaternion and back, reading pitch, yaw and roll from the
 * matrix of the normalized quaternion.
 */
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>Euler angles in degrees, applied yaw (Z) then pitch (X) then roll (Y).</summary>
public readonly record struct EulerAngles(float Yaw, float Pitch, float Roll)
{
    public Quaternion ToQuaternion()
    {
        static float Rad(float d) => d * MathF.PI / 180f;
        var qYaw = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, Rad(Yaw));
        var qPitch = Quaternion.CreateFromAxisAngle(Vector3.UnitX, Rad(Pitch));
        var qRoll = Quaternion.CreateFromAxisAngle(Vector3.UnitY, Rad(Roll));
        // Concatenate applies its first argument first, so roll turns first, then pitch, then yaw.
        return Quaternion.Normalize(Quaternion.Concatenate(Quaternion.Concatenate(qRoll, qPitch), qYaw));
    }

    public static EulerAngles FromQuaternion(Quaternion q)
    {
        // Snaps results under 0.0001° to exactly 0.
        static float Deg(float r) => MathF.Abs(r * 180f / MathF.PI) < 0.0001f ? 0f : r * 180f / MathF.PI;
        var m = Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(q));
        // The clamp keeps Asin defined when rounding pushes M23 just past ±1.
        var pitch = MathF.Asin(Math.Clamp(m.M23, -1f, 1f));
        // Near ±90° pitch, yaw and roll share one axis, so roll is fixed at 0 and yaw read from
        // M11 and M12.
        var yaw = MathF.Abs(m.M23) < 0.99999f ? MathF.Atan2(-m.M21, m.M22) : MathF.Atan2(m.M12, m.M11);
        var roll = MathF.Abs(m.M23) < 0.99999f ? MathF.Atan2(-m.M13, m.M33) : 0f;
        return new EulerAngles(Deg(yaw), Deg(pitch), Deg(roll));
    }
}
