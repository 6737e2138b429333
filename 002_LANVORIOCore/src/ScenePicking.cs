using System.Numerics;

namespace LANVORIO.Core;

/// <summary>A pick or view ray.</summary>
public readonly record struct Ray3(Vector3 Origin, Vector3 Direction);

/// <summary>Turns the pointer into a view ray and tests rays against meshes and boxes.</summary>
public static partial class ScenePicking
{
    /// <summary>The ray from the camera through a pointer position (pixels, origin top left), in the
    /// space the view matrix maps from.</summary>
    public static Ray3 ViewRay(Vector2 pointer, Vector2 viewport, Matrix4x4 view, Matrix4x4 projection)
    {
        Matrix4x4.Invert(view, out var camera);
        Matrix4x4.Invert(view * projection, out var inverse);
        var ndc = new Vector2(pointer.X / viewport.X * 2f - 1f, 1f - pointer.Y / viewport.Y * 2f);
        var h = Vector4.Transform(new Vector4(ndc, 0.5f, 1f), inverse);
        var through = new Vector3(h.X, h.Y, h.Z) / h.W;
        return new(camera.Translation, Vector3.Normalize(through - camera.Translation));
    }
}
