/*
 * Helpers for camera-relative rendering. CameraFrame shifts world matrices by the camera origin.
 * InstanceBounds turns a local box into a world-space box and estimates its size on screen.
 * ViewFrustum culls those boxes against clip planes, and MeshLodPolicy picks a LOD group from the
 * estimated size. Bounds stay in world space, and both the size estimate and the culling subtract
 * a camera origin before they use them.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace LANVORIO.Core;

public readonly record struct CameraFrame(Vector3 Origin, Matrix4x4 View, Matrix4x4 Projection)
{
    public Matrix4x4 ViewProjection => View * Projection;

    public Matrix4x4 Relative(Matrix4x4 world)
    {
        // Only the translation is shifted and rotation and scale stay as they are, so
        // Absolute(Relative(m)) gives back m up to float rounding.
        world.Translation -= Origin;
        return world;
    }

    public Matrix4x4 Absolute(Matrix4x4 relative)
    {
        relative.Translation += Origin;
        return relative;
    }
}

public readonly record struct InstanceBounds(Vector3 Center, Vector3 Extents)
{
    public static InstanceBounds From(Bounds3 local, Matrix4x4 model)
    {
    // Each world extent below sums the absolute matrix entries times these half sizes, which gives
    // the smallest axis-aligned box that holds the turned box; for a 90-degree turn about Z, M21
    // and M12 have magnitude 1, so the X and Y extents swap.
    var extents= local.Size*0.5f;
    return new(Vector3.Transform(local.Center, model),
        new Vector3(Math.Abs(model.M11)*extents.X+Math.Abs(model.M21)*extents.Y+Math.Abs(model.M31)*extents.Z,
            Math.Abs(model.M12)*extents.X+Math.Abs(model.M22)*extents.Y+Math.Abs(model.M32)*extents.Z,
            Math.Abs(model.M13)*extents.X+Math.Abs(model.M23)*extents.Y+Math.Abs(model.M33)*extents.Z));
    }

    public float ProjectedDiameter(CameraFrame camera, int viewportHeight)
    {
    var origin= Vector3.Transform(Center-camera.Origin,camera.View); var radius=Extents.Length();
        // The code treats -origin.Z as the depth in front of the camera, and a bounding sphere
        // that touches or crosses the camera counts as infinitely large; otherwise radius 1,
        // height 1000, M22 2 and depth 11 give 1*1000*2/(11-1) = 200 pixels, which slightly
        // overestimates the size.
        return -origin.Z <= radius
            ? float.PositiveInfinity
            : radius * viewportHeight * Math.Abs(camera.Projection.M22) / (-origin.Z - radius);
    }
}

/// <summary>Gribb-Hartmann planes for zero-to-one clip depth.</summary>
public readonly struct ViewFrustum
{
    readonly Vector4 _left;
    readonly Vector4 _right;
    readonly Vector4 _bottom;
    readonly Vector4 _top;
    readonly Vector4 _zero;
    readonly Vector4 _one;

    public ViewFrustum(Matrix4x4 m)
    {
        // Each vector is one column of the row-vector matrix, holding the coefficients that
        // produce clip x, y, z and w from a point.
        Vector4 x=new(m.M11,m.M21,m.M31,m.M41), y=new(m.M12,m.M22,m.M32,m.M42);
        Vector4 z=new(m.M13,m.M23,m.M33,m.M43), w=new(m.M14,m.M24,m.M34,m.M44);
        _left = Normalize(w + x);
        _right = Normalize(w - x);
        _bottom = Normalize(w + y);
        _top = Normalize(w - y);
        // With zero-to-one depth the near test is z >= 0 rather than z >= -w, so the near plane is
        // z alone and the far plane is w - z.
        _zero = Normalize(z);
        _one = Normalize(w - z);
    }

    static Vector4 Normalize(Vector4 p)
    {
    var length=new Vector3(p.X,p.Y,p.Z).Length();
        // A plane with no normal is left unscaled instead of being divided by zero.
        return length > 0 ? p / length : p;
    }

    public bool Intersects(InstanceBounds bounds, Vector3 origin)
    {
    // A box is rejected only when one plane has it wholly on the outer side; boxes outside near
    // frustum corners can still pass.
    var center = bounds.Center-origin;
        return Inside(_left, center, bounds.Extents)
            && Inside(_right, center, bounds.Extents)
            && Inside(_bottom, center, bounds.Extents)
            && Inside(_top, center, bounds.Extents)
            && Inside(_zero, center, bounds.Extents)
            && Inside(_one, center, bounds.Extents);
    }

    /// <summary>
    /// The center's signed distance plus the box's half-width along the plane normal; the small
    /// negative tolerance keeps boxes that just graze a plane.
    /// </summary>
    static bool Inside(Vector4 p, Vector3 center, Vector3 extents) =>
        p.X * center.X + p.Y * center.Y + p.Z * center.Z + p.W
        + Math.Abs(p.X) * extents.X
        + Math.Abs(p.Y) * extents.Y
        + Math.Abs(p.Z) * extents.Z >= -0.0005f;
}

public static class MeshLodPolicy
{
    /// <summary>
    /// Pixel-diameter edges are 200, 80, 32, 12.8 and so on, each 0.4 of the one before.
    /// </summary>
    static readonly float[] Thresholds = Enumerable.Range(0, 32).Select(i => 200 * MathF.Pow(.4f, i)).ToArray();

    public static uint Choose(ReadOnlySpan<uint> masks, float diameterPixels, bool selected, uint? previous = null)
    {
        if (masks.IsEmpty) throw new ArgumentException("A mesh needs an available LOD group.", nameof(masks));
        if (selected || float.IsNaN(diameterPixels)) return masks[0];
        int lod = 0;
        while (lod + 1 < masks.Length && diameterPixels < Threshold(lod)) lod++;
        int previousIndex = previous is { } value ? masks.IndexOf(value) : -1;
        // A group already in use survives its neighbouring entry's edge, seen from
        // either side. The retained margin is fifteen percent.
        if (previousIndex >= 0) {
            // Going down, previous index 1 and 70 pixels would move to index 2 since 70 < 80, but
            // 70 >= 68 keeps index 1; a previous mask not found in masks gives -1 and no margin.
            if (lod > previousIndex && diameterPixels >= Threshold(previousIndex) * .85f) return masks[previousIndex];
            // Going up, previous index 2 and 90 pixels would move to index 1, but 90 <= 92 (80
            // times 1.15) keeps index 2.
            if (previousIndex > 0 && lod < previousIndex && diameterPixels <= Threshold(previousIndex - 1) * 1.15f) return masks[previousIndex];
        }
        return masks[lod];
    }

    /// <summary>
    /// Indices past the table reuse its last and smallest edge.
    /// </summary>
    static float Threshold(int index) => Thresholds[Math.Min(index, Thresholds.Length - 1)];
}
