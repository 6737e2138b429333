using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core.MeshEditing;

/// <summary>
/// Selections of faces and vertices, grouped by part.
/// </summary>
public static class MeshSelection
{
    /// <summary>
    /// Duplicates are dropped and both parts and indices come out ascending, so equal selections
    /// always have the same form and serialize to the same bytes.
    /// </summary>
    public static ImmutableArray<PartIndices> Group(IEnumerable<(int Part, int Index)> items)
        => items.Distinct().GroupBy(i => i.Part).OrderBy(g => g.Key)
            .Select(g => new PartIndices(g.Key, g.Select(i => i.Index).Order().ToArray().ToImmutableArray()))
            .ToArray().ToImmutableArray();

    /// <summary>
    /// What a selection names, flattened. An undefined group contributes nothing.
    /// </summary>
    public static IEnumerable<(int Part, int Index)> Flatten(ImmutableArray<PartIndices> selection)
    {
        // An undefined selection yields nothing rather than throwing.
        if (selection.IsDefault) yield break;
        foreach (var s in selection)
        {
            if (s.Indices.IsDefault) continue;
            foreach (var i in s.Indices) yield return (s.Part, i);
        }
    }

    public static int Count(ImmutableArray<PartIndices> selection)
        => selection.IsDefault ? 0 : selection.Sum(s => s.Indices.IsDefault ? 0 : s.Indices.Length);

    /// <summary>Faces whose centre is inside an oriented box given on the mesh's own coordinates.</summary>
    public static ImmutableArray<PartIndices> FacesInBox(EditableMesh mesh, Vector3 center, Quaternion rotation, Vector3 half)
    {
        // The conjugate of a unit quaternion is its inverse; normalizing first keeps an
        // unnormalized rotation from scaling points.
        var inv = Quaternion.Conjugate(Quaternion.Normalize(rotation));
        var hits = new List<(int Part, int Index)>();
        for (int p = 0; p < mesh.Parts.Count; p++)
            for (int f = 0; f < mesh.Parts[p].TriangleCount; f++)
            {
                // Rotating the offset into the box's frame and taking absolute values turns the
                // oriented test into three comparisons against the half size.
                var local = Vector3.Abs(Vector3.Transform(mesh.Parts[p].FaceCenter(f) - center, inv));
                if (local.X <= half.X && local.Y <= half.Y && local.Z <= half.Z) hits.Add((p, f));
            }
        return Group(hits);
    }

    /// <summary>
    /// Every used vertex whose position is inside the oriented box.
    /// </summary>
    public static ImmutableArray<PartIndices> VerticesInBox(EditableMesh mesh, Vector3 center, Quaternion rotation, Vector3 half)
    {
        var inv = Quaternion.Conjugate(Quaternion.Normalize(rotation));
        var hits = new List<(int Part, int Index)>();
        for (int p = 0; p < mesh.Parts.Count; p++)
            foreach (int v in UsedVertices(mesh.Parts[p]))
            {
                var local = Vector3.Abs(Vector3.Transform(mesh.Parts[p].Positions[v] - center, inv));
                if (local.X <= half.X && local.Y <= half.Y && local.Z <= half.Z) hits.Add((p, v));
            }
        return Group(hits);
    }

    /// <summary>
    /// Faces whose outward normal lies within <paramref name="maxDegrees"/> of a direction,
    /// in any part. Optionally only among the given faces.
    /// </summary>
    public static ImmutableArray<PartIndices> FacesFacing(EditableMesh mesh, Vector3 direction, float maxDegrees,
        ImmutableArray<PartIndices> among = default)
    {
        var dir = Vector3.Normalize(direction);
        // The angle is compared as a cosine: 90 degrees gives 0, so every face turned less than a
        // right angle from the direction passes.
        float cos = MathF.Cos(maxDegrees * MathF.PI / 180f);
        var hits = new List<(int Part, int Index)>();
        var candidates = among.IsDefault ? AllFaces(mesh) : Flatten(among);
        foreach (var (p, f) in candidates)
        {
            var part = mesh.Parts[p];
            // Indices past the part's faces are skipped; negative indices are not checked here.
            if (f >= part.TriangleCount) continue;
            // The winding sign makes the normal point outward whichever winding the part uses.
            var n = part.FaceCross(f) * part.WindingSign();
            // A degenerate triangle has no normal and is never selected.
            if (n.LengthSquared() <= 0) continue;
            if (Vector3.Dot(Vector3.Normalize(n), dir) >= cos) hits.Add((p, f));
        }
        return Group(hits);
    }

    public static IEnumerable<(int Part, int Index)> AllFaces(EditableMesh mesh)
    {
        for (int p = 0; p < mesh.Parts.Count; p++)
            for (int f = 0; f < mesh.Parts[p].TriangleCount; f++)
                yield return (p, f);
    }

    /// <summary>
    /// Every vertex a face names, once, in the part's own order.
    /// </summary>
    public static IEnumerable<int> UsedVertices(EditablePart part)
    {
        // Keeps the first occurrence only, so the order follows the index buffer.
        var seen = new HashSet<int>();
        foreach (int v in part.Indices) if (seen.Add(v)) yield return v;
    }

    /// <summary>
    /// Where a ray meets any triangle of any part, nearest first. No spatial index.
    /// </summary>
    public static (int Part, int Face, float Distance)? Raycast(EditableMesh mesh, Vector3 origin, Vector3 direction)
    {
        (int, int, float)? best = null;
        for (int p = 0; p < mesh.Parts.Count; p++)
        {
            var part = mesh.Parts[p];
            for (int f = 0; f < part.TriangleCount; f++)
            {
                var (a, b, c) = part.Triangle(f);
                var t = Intersect(origin, direction, part.Positions[a], part.Positions[b], part.Positions[c]);
                // Strictly nearer wins, so on a tie the first part and face in order are kept.
                if (t is { } dist && (best is null || dist < best.Value.Item3)) best = (p, f, dist);
            }
        }
        return best;
    }

    /// <summary>
    /// Möller–Trumbore, two-sided, rays only (t&gt;=0).
    /// </summary>
    public static float? Intersect(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c)
    {
        var e1 = b - a; var e2 = c - a;
        var pvec = Vector3.Cross(direction, e2);
        float det = Vector3.Dot(e1, pvec);
        // A ray parallel to the triangle's plane gives a determinant near zero; it is treated as a
        // miss, and the sign is not tested, so both sides are hit.
        if (MathF.Abs(det) < 1e-12f) return null;
        var tvec = origin - a;
        float u = Vector3.Dot(tvec, pvec) / det;
        // u and v are barycentric coordinates; both must be non-negative with a sum of at most 1
        // to lie inside.
        if (u < 0f || u > 1f) return null;
        var qvec = Vector3.Cross(tvec, e1);
        float v = Vector3.Dot(direction, qvec) / det;
        if (v < 0f || u + v > 1f) return null;
        float t = Vector3.Dot(e2, qvec) / det;
        // Hits behind the origin are refused; an origin on the triangle gives t of 0.
        return t >= 0f ? t : null;
    }

    /// <summary>
    /// Faces you can reach from the seeds by sharing an edge. The shared edge is joined
    /// by welded position, within the seed's part.
    /// </summary>
    public static ImmutableArray<PartIndices> Linked(EditableMesh mesh, ImmutableArray<PartIndices> seeds)
        => Grow(mesh, seeds, static (_, _, _) => true);

    /// <summary>
    /// Like <see cref="Linked"/>, but never crosses to a face that differs by more
    /// than <paramref name="maxDegrees"/> in orientation from its seed or whose centre is more than
    /// <paramref name="maxDistance"/> off the seed's plane. That is what keeps a selection to one
    /// surface of a smooth mesh, where every edge would otherwise bridge everything.
    /// </summary>
    public static ImmutableArray<PartIndices> Coplanar(EditableMesh mesh, ImmutableArray<PartIndices> seeds,
        float maxDegrees = 2f, float maxDistance = 0.01f)
    {
        float cos = MathF.Cos(maxDegrees * MathF.PI / 180f);
        return Grow(mesh, seeds, (part, seed, f) =>
        {
            var a = Vector3.Normalize(part.FaceCross(seed));
            var bc = part.FaceCross(f);
            // A face too small to have a normal is accepted, so slivers do not break a surface
            // apart.
            if (bc.LengthSquared() < 1e-14f) return true;
            var b = Vector3.Normalize(bc);
            // Each candidate is measured against the start face, not the face it was reached from,
            // so a gentle curve cannot drift far from the seed.
            return Vector3.Dot(a, b) >= cos
                && MathF.Abs(Vector3.Dot(part.FaceCenter(f) - part.FaceCenter(seed), a)) <= maxDistance;
        });
    }

    private static ImmutableArray<PartIndices> Grow(EditableMesh mesh, ImmutableArray<PartIndices> seeds,
        Func<EditablePart, int, int, bool> accept)
    {
        var hits = new List<(int Part, int Index)>();
        foreach (var seed in seeds.IsDefault ? ImmutableArray<PartIndices>.Empty : seeds)
        {
            // Seeds naming a part out of range are skipped; growth never leaves a seed's part.
            if (seed.Part < 0 || seed.Part >= mesh.Parts.Count) continue;
            var part = mesh.Parts[seed.Part];
            // Edge -> the faces on it, by welded positions in ascending order.
            var index = new Dictionary<(ValueTuple<long, long, long> A, ValueTuple<long, long, long> B), List<int>>();
            for (int f = 0; f < part.TriangleCount; f++)
                foreach (var e in Edges(part, f))
                {
                    if (!index.TryGetValue(e, out var faces)) index[e] = faces = new List<int>();
                    faces.Add(f);
                }
            // One done set per seed group: a face reached from an earlier start is not grown
            // again, and a later start already reached is skipped.
            var done = new HashSet<int>();
            foreach (int start in seed.Indices)
            {
                // Out-of-range or repeated starts are skipped; the start is added whatever accept
                // would say.
                if (start < 0 || start >= part.TriangleCount || !done.Add(start)) continue;
                var queue = new Queue<int>();
                queue.Enqueue(start);
                hits.Add((seed.Part, start));
                while (queue.TryDequeue(out int f))
                    foreach (var e in Edges(part, f))
                        foreach (int g in index[e])
                        {
                            if (done.Contains(g) || !accept(part, start, g)) continue;
                            done.Add(g);
                            hits.Add((seed.Part, g));
                            queue.Enqueue(g);
                        }
            }
        }
        return Group(hits);
    }

    private static IEnumerable<((long, long, long) A, (long, long, long) B)> Edges(EditablePart part, int f)
    {
        for (int k = 0; k < 3; k++)
        {
            var p = MeshEditor.Weld(part.Positions[part.Indices[f * 3 + k]]);
            var q = MeshEditor.Weld(part.Positions[part.Indices[f * 3 + (k + 1) % 3]]);
            // Endpoints are ordered so both windings of an edge produce one key.
            yield return p.CompareTo(q) <= 0 ? (p, q) : (q, p);
        }
    }

    /// <summary>
    /// Every vertex a selection of faces uses, in the parts they are in, once each.
    /// </summary>
    public static ImmutableArray<PartIndices> VerticesOfFaces(EditableMesh mesh, ImmutableArray<PartIndices> faces)
    {
        var hits = new List<(int Part, int Index)>();
        foreach (var (p, f) in Flatten(faces))
        {
            // Out-of-range faces are skipped; negative indices are not checked.
            if (p >= mesh.Parts.Count || f >= mesh.Parts[p].TriangleCount) continue;
            var (a, b, c) = mesh.Parts[p].Triangle(f);
            hits.Add((p, a)); hits.Add((p, b)); hits.Add((p, c));
        }
        return Group(hits);
    }

    /// <summary>
    /// Every vertex that is in a selection, and every other vertex that is at the same
    /// spot in another part.
    /// </summary>
    public static ImmutableArray<PartIndices> Coincident(EditableMesh mesh, ImmutableArray<PartIndices> vertices)
    {
        // A welded key matches vertices at the same spot across every part, including the selected
        // part itself.
        var spots = new HashSet<(long, long, long)>();
        foreach (var (p, v) in Flatten(vertices))
        {
            if (p >= mesh.Parts.Count || v >= mesh.Parts[p].VertexCount) continue;
            spots.Add(MeshEditor.Weld(mesh.Parts[p].Positions[v]));
        }
        var hits = new List<(int Part, int Index)>();
        for (int p = 0; p < mesh.Parts.Count; p++)
            foreach (int v in UsedVertices(mesh.Parts[p]))
                if (spots.Contains(MeshEditor.Weld(mesh.Parts[p].Positions[v]))) hits.Add((p, v));
        return Group(hits);
    }

    /// <summary>
    /// Where a selection of vertices is, all parts together. Nothing for a selection
    /// that names nothing in range.
    /// </summary>
    public static Vector3? Center(EditableMesh mesh, ImmutableArray<PartIndices> vertices)
    {
        var sum = Vector3.Zero;
        int count = 0;
        foreach (var (p, v) in Flatten(vertices))
        {
            if (p >= mesh.Parts.Count || v >= mesh.Parts[p].VertexCount) continue;
            sum += mesh.Parts[p].Positions[v];
            count++;
        }
        // Unweighted mean of the named positions; a vertex named twice counts twice.
        return count > 0 ? sum / count : null;
    }
}
