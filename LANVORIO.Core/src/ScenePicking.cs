using System.Numerics;
using LANVORIO.Core.MeshEditing;

namespace LANVORIO.Core;

/// <summary>A pick or view ray.</summary>
public readonly record struct Ray3(Vector3 Origin, Vector3 Direction);

/// <summary>Turns the pointer into a view ray and tests rays against meshes and boxes.</summary>
public static class ScenePicking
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

    /// <summary>Distance along the ray to the nearest triangle of the mesh placed by
    /// <paramref name="model"/>, or null on a miss.</summary>
    public static float? Intersect(Ray3 ray, MeshAsset mesh, Matrix4x4 model, uint lodMask = 0, bool fronts = false) =>
        IntersectPart(ray, mesh, model, lodMask, fronts)?.Distance;

    /// <summary>
    /// The nearest hit and the index of its part in <see cref="MeshAsset.Parts"/>. Only parts of
    /// the drawn LOD tier count (a mask of 0 takes every part, as does a part with mask 0). With
    /// <paramref name="fronts"/>, one-sided parts are hit only from the side their normals face,
    /// as the game draws them; otherwise every face is two-sided.
    /// </summary>
    public static (float Distance, int Part)? IntersectPart(Ray3 ray, MeshAsset mesh, Matrix4x4 model, uint lodMask = 0, bool fronts = false)
    {
        // A singular model has no inverse and nothing to hit.
        if (!Matrix4x4.Invert(model, out var inverse)) return null;
        // The ray goes into mesh space; TransformNormal leaves the direction unnormalised, so t is
        // still measured along the ray as given.
        var origin = Vector3.Transform(ray.Origin, inverse);
        var direction = Vector3.TransformNormal(ray.Direction, inverse);
        // The bounds reject most misses before any triangle is read.
        if (Enter(new(origin, direction), mesh.Bounds.Center, mesh.Bounds.Size * 0.5f) is null) return null;
        (float, int)? best = null;
        for (int p = 0; p < mesh.Parts.Length; p++)
        {
            var part = mesh.Parts[p];
            if (lodMask != 0 && part.LodMask != 0 && (part.LodMask & lodMask) == 0) continue;
            bool culled = fronts && part.OneSided;
            var vertices = part.Vertices;
            for (int i = 0; i + 2 < part.Indices.Length; i += 3)
            {
                MeshVertex a = vertices[part.Indices[i]], b = vertices[part.Indices[i + 1]], c = vertices[part.Indices[i + 2]];
                if (MeshSelection.Intersect(origin, direction, a.Position, b.Position, c.Position) is not { } t
                    || best is { } found && t >= found.Item1) continue;
                if (culled)
                {
                    // The face's front is where its vertex normals point; with no normals the
                    // winding decides. Normals and directions keep the sign of their dot product
                    // through the inverse model.
                    var normal = a.Normal + b.Normal + c.Normal;
                    if (normal.LengthSquared() < 1e-12f) normal = Vector3.Cross(b.Position - a.Position, c.Position - a.Position);
                    if (Vector3.Dot(normal, direction) >= 0f) continue;
                }
                best = (t, p);
            }
        }
        return best;
    }

    /// <summary>Where the ray enters the box given by centre and half extents: 0 from inside, null
    /// when it misses or the box lies behind.</summary>
    public static float? Enter(Ray3 ray, Vector3 centre, Vector3 extents)
    {
        Vector3 min = centre - extents, max = centre + extents;
        float start = 0f, end = float.PositiveInfinity;
        for (int axis = 0; axis < 3; axis++)
        {
            float origin = ray.Origin[axis], direction = ray.Direction[axis];
            // Parallel to a slab: inside it on this axis or a miss.
            if (MathF.Abs(direction) < 1e-12f)
            {
                if (origin < min[axis] || origin > max[axis]) return null;
                continue;
            }
            float t0 = (min[axis] - origin) / direction, t1 = (max[axis] - origin) / direction;
            start = MathF.Max(start, MathF.Min(t0, t1));
            end = MathF.Min(end, MathF.Max(t0, t1));
            if (end < start) return null;
        }
        return start;
    }

    /// <summary>
    /// The nearest exact hit among boxes given as (item, entry distance): boxes are visited
    /// nearest entry first, and once a box is entered beyond the best hit so far the rest are
    /// skipped. <paramref name="exact"/> returns an item's hit distance or null. Sorts the list.
    /// </summary>
    public static (int, float)? Nearest(List<(int, float)> boxes, Func<int, float?> exact)
    {
        boxes.Sort(static (x, y) => x.Item2.CompareTo(y.Item2));
        (int, float)? best = null;
        foreach (var (item, entry) in boxes)
        {
            if (best is { } found && entry > found.Item2) break;
            if (exact(item) is { } distance && (best is null || distance < best.Value.Item2)) best = (item, distance);
        }
        return best;
    }
}
