/*
 * Applies recorded edit operations to a mesh made of parts, working either on a clone built from a
 * source mesh or in place one operation at a time. The public entry point dispatches each
 * operation by its runtime type to a private routine, and every routine mutates the part's
 * position, normal, UV and index lists directly. Most routines first turn the operation's
 * selection into per-part face or vertex indices. Several then unshare the chosen faces' vertices
 * before editing, and adjacency for normals, extrusion and subdivision is keyed on quantised
 * positions rather than vertex indices. Operations take effect strictly in sequence, each reading
 * the previous one's output, and removed triangles leave their vertices in place, unreferenced.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core.MeshEditing;

/// <summary>The operation set consumed by the browser's box and move tools. Deterministic:
/// identical <see cref="MeshEditOp"/> sequences produce identical meshes, which is what makes
/// client prediction sound and lets the transcript be a compact log of recipes.</summary>
/// <remarks>CPU vertex arithmetic stays in <see cref="float"/>: a recipe is logged and
/// re-run identically on a host that may predict on a different GPU stack, and when one recipe
/// feeds the next (a deform inside a subdivide inside a cut) any precision difference would
/// compound.</remarks>
public static class MeshEditor
{
    /// <summary>
    /// Tolerance, in box-local units, for treating a vertex as lying on one of the cut box's
    /// planes. A vertex 5e-6 from a plane counts as on it, so it goes into both the piece beyond
    /// that plane and the piece that carries on to the next plane.
    /// </summary>
    private const float PlaneEpsilon = 1e-5f;

    /// <summary>
    /// Each operation is applied in sequence order to the mesh returned by source.Clone(), so op N
    /// sees the result of ops 0..N-1; that mesh is what is returned.
    /// </summary>
    public static EditableMesh Apply(EditableMesh source, IEnumerable<MeshEditOp> ops)
    {
        // Every operation below mutates its mesh argument, so the sequence runs against this clone
        // rather than against source.
        EditableMesh mesh = source.Clone();
        foreach (MeshEditOp op in ops)
        {
            Apply(mesh, op);
        }

        return mesh;
    }

    /// <summary>
    /// Dispatch is by pattern match on the runtime type. An operation type with no case here, or a
    /// null op, matches nothing and leaves the mesh unchanged.
    /// </summary>
    public static void Apply(EditableMesh mesh, MeshEditOp op)
    {
        switch (op)
        {
            case CutBoxOp cut:
                CutBox(mesh, cut);
                break;
            case TransformVerticesOp transform:
                TransformVertices(mesh, transform);
                break;
            case DeleteFacesOp delete:
                DeleteFaces(mesh, delete.Faces);
                break;
            case ExtrudeFacesOp extrude:
                Extrude(mesh, extrude);
                break;
            case SubdivideFacesOp subdivide:
                Subdivide(mesh, subdivide.Faces);
                break;
            case FlipFacesOp flip:
                Flip(mesh, flip.Faces);
                break;
            case NormalsOp normals:
                Normals(mesh, normals);
                break;
            case UvProjectOp project:
                UvProject(mesh, project);
                break;
            case UvTransformOp uvTransform:
                UvTransform(mesh, uvTransform);
                break;
            case UvMoveOp uvMove:
                UvMove(mesh, uvMove);
                break;
            case MoveFacesToPartOp move:
                MoveFacesToPart(mesh, move);
                break;
            case AddTrianglesOp add:
                AddTriangles(mesh, add);
                break;
            case TwoSidedOp twoSided:
                TwoSided(mesh, twoSided);
                break;
        }
    }

    /// <summary>The node's face selection in <paramref name="part"/>, accepting each face at most
    /// once even when the payload repeats it — a duplicate must not run an operation twice.</summary>
    internal static SortedSet<int> FacesOf(
        EditableMesh mesh, ImmutableArray<PartIndices> selection, int part)
    {
        // The sorted order matters: callers iterate these faces while appending vertex copies, so
        // a fixed iteration order gives identical vertex numbering on every host.
        var faces = new SortedSet<int>();
        // A part index past the end, or a default selection array, yields an empty set, and every
        // caller then skips the part.
        if (selection.IsDefault || part >= mesh.Parts.Count)
        {
            return faces;
        }

        // Indices are checked against the triangle count, not the index-list length. Negative or
        // too-large face numbers are silently dropped.
        int triangles = mesh.Parts[part].TriangleCount;
        foreach (PartIndices entry in selection)
        {
            if (entry.Part != part || entry.Indices.IsDefault)
            {
                continue;
            }

            foreach (int index in entry.Indices)
            {
                if (index >= 0 && index < triangles)
                {
                    faces.Add(index);
                }
            }
        }

        return faces;
    }

    /// <summary>
    /// Same filtering as FacesOf, but the indices are vertex numbers bounded by the part's vertex
    /// count. The hash set removes duplicates, so a repeated vertex is never transformed or shifted
    /// twice; its unspecified order is harmless because callers update each vertex independently.
    /// </summary>
    internal static HashSet<int> VerticesOf(
        EditableMesh mesh, ImmutableArray<PartIndices> selection, int part)
    {
        var vertices = new HashSet<int>();
        if (selection.IsDefault || part >= mesh.Parts.Count)
        {
            return vertices;
        }

        int count = mesh.Parts[part].VertexCount;
        foreach (PartIndices entry in selection)
        {
            if (entry.Part != part || entry.Indices.IsDefault)
            {
                continue;
            }

            foreach (int index in entry.Indices)
            {
                if (index >= 0 && index < count)
                {
                    vertices.Add(index);
                }
            }
        }

        return vertices;
    }

    /// <summary>Gives the chosen faces their own vertices so no other face follows; returns the
    /// copies as the new selection. Welded geometry is shared by definition, and any edit that
    /// must not reach the neighbour has to stop being shared first.</summary>
    internal static HashSet<int> Isolate(EditablePart part, SortedSet<int> faces)
    {
        var selected = new HashSet<int>();
        // First pass: mark every vertex used by at least one unselected face. Only these need
        // copies; a vertex used solely by selected faces is already private to the selection and
        // is edited in place.
        for (int face = 0; face < part.TriangleCount; face++)
        {
            if (!faces.Contains(face))
            {
                selected.Add(part.Indices[face * 3]);
                selected.Add(part.Indices[face * 3 + 1]);
                selected.Add(part.Indices[face * 3 + 2]);
            }
        }

        // Copies are shared through this map, so selected faces stay welded to each other and only
        // the link to unselected faces is cut. Example: if selected faces 2 and 3 and unselected
        // face 7 all use vertex 5, one copy (say 20) is made, faces 2 and 3 both point at 20, and
        // face 7 keeps 5.
        var copies = new Dictionary<int, int>();
        var result = new HashSet<int>();
        foreach (int face in faces)
        {
            for (int corner = 0; corner < 3; corner++)
            {
                int index = part.Indices[face * 3 + corner];
                if (selected.Contains(index))
                {
                    if (!copies.TryGetValue(index, out int copy))
                    {
                        copies[index] = copy = part.AddCopy(index);
                    }

                    // The index list is rewritten in place; from here on the selected face refers
                    // to the copy, and the copy is what goes into the result.
                    part.Indices[face * 3 + corner] = index = copy;
                }

                result.Add(index);
            }
        }

        return result;
    }

    /// <summary>Adjacency identity: a quantised position, never an index. Two hosts must never
    /// disagree about which faces are neighbours.</summary>
    internal static (long, long, long) Weld(Vector3 p) =>
        (
            (long)MathF.Round(p.X * 1000f),
            (long)MathF.Round(p.Y * 1000f),
            (long)MathF.Round(p.Z * 1000f));

    /// <summary>
    /// Removes the surface inside an oriented box from every part and, on request, lines the
    /// opening with jamb quads. Each part's vertices are moved into box-local space. Every triangle
    /// is then either kept whole or clipped against the six box planes in turn: the pieces beyond
    /// each plane are re-triangulated into the new index list, and whatever survives all six planes
    /// lies inside the box and is dropped.
    /// </summary>
    private static void CutBox(EditableMesh mesh, CutBoxOp op)
    {
        // The mesh is transformed into the box's local space and cut there.
        Quaternion rotation = Quaternion.Normalize(
            op.Rotation.LengthSquared() > 0f ? op.Rotation : Quaternion.Identity);
        // The conjugate is the inverse only for a unit quaternion, which is why the rotation is
        // normalised first; a zero rotation is replaced by identity to avoid normalising zero.
        Quaternion inverse = Quaternion.Conjugate(rotation);
        Vector3 half = Vector3.Abs(op.HalfSize);
        // Negative extents are folded by Abs, but any zero extent makes the box empty, so nothing
        // is cut.
        if (half.X <= 0f || half.Y <= 0f || half.Z <= 0f)
        {
            return;
        }

        // Signed distance from u to plane 0..5, which are the +X, -X, +Y, -Y, +Z and -Z faces,
        // positive on the box's side. With half.X = 1 and u.X = 1.5, plane 0 gives -0.5 (past the
        // face) and plane 1 gives 2.5.
        float Along(Vector3 u, int plane) => plane switch
        {
            0 => half.X - u.X,
            1 => half.X + u.X,
            2 => half.Y - u.Y,
            3 => half.Y + u.Y,
            4 => half.Z - u.Z,
            _ => half.Z + u.Z,
        };

        // Removed surface per part, to pick the part that receives the jambs.
        var removedArea = new double[mesh.Parts.Count];
        // Running min and max of removed geometry in box-local space, pooled over all parts. They
        // start at ±infinity so the first removed vertex sets both.
        var bounds = new Vector3(float.PositiveInfinity);
        var top = new Vector3(float.NegativeInfinity);

        for (int partIndex = 0; partIndex < mesh.Parts.Count; partIndex++)
        {
            EditablePart part = mesh.Parts[partIndex];
            var local = new List<Vector3>(part.VertexCount);
            foreach (Vector3 p in part.Positions)
            {
                local.Add(Vector3.Transform(p - op.Center, inverse));
            }

            // Keyed by the sorted vertex pair and the plane, so two triangles sharing an edge get
            // the same crossing vertex and no crack opens between them.
            var cache = new Dictionary<(int, int, int), int>(); // edge × plane → new vertex
            int Crossing(int a, int b, int plane)
            {
                (int low, int high) = (Math.Min(a, b), Math.Max(a, b));
                // A cache hit returns the existing crossing vertex.
                if (cache.TryGetValue((low, high, plane), out int hit))
                {
                    return hit;
                }

                // Evaluating from the lower index to the higher gives the same t whichever
                // direction a triangle walks the edge.
                float da = Along(local[low], plane);
                float db = Along(local[high], plane);
                // Only called for strictly opposite sides, so da - db is never zero. Example: da =
                // -1, db = 1 gives t = 0.5, the edge midpoint. The clamp keeps float rounding from
                // stepping past either end.
                float t = Math.Clamp(da / (da - db), 0f, 1f);
                int vertex = part.AddLerp(low, high, t);
                // local grows with each interpolated vertex so that later planes can evaluate
                // Along on crossing vertices too.
                local.Add(Vector3.Lerp(local[low], local[high], t));
                cache[(low, high, plane)] = vertex;
                return vertex;
            }

            // The part's triangles are rebuilt into this list, which replaces part.Indices only
            // after every triangle is processed, so the loop below reads the original faces
            // throughout.
            var indices = new List<int>(part.Indices.Count);
            var polygon = new List<int>(8);
            var keep = new List<int>(8);
            var discard = new List<int>(8);
            // Captured before clipping; crossings add vertices but no indices to part.Indices
            // until the swap at the end.
            int triangles = part.TriangleCount;

            for (int triangle = 0; triangle < triangles; triangle++)
            {
                int a = part.Indices[triangle * 3];
                int b = part.Indices[triangle * 3 + 1];
                int c = part.Indices[triangle * 3 + 2];

                // True when all three corners sit at or past a single face plane. Such a triangle
                // cannot reach into the box, so it is copied unchanged; a triangle resting on the
                // box's outer face within PlaneEpsilon also qualifies.
                bool inside = false;
                for (int plane = 0; plane < 6 && !inside; plane++)
                {
                    inside = Along(local[a], plane) <= PlaneEpsilon &&
                             Along(local[b], plane) <= PlaneEpsilon &&
                             Along(local[c], plane) <= PlaneEpsilon;
                }

                if (inside)
                {
                    indices.Add(a);
                    indices.Add(b);
                    indices.Add(c);
                    continue;
                }

                // Clip against each half-space in turn, keeping what lies outside the box. What
                // remains inside is removed and contributes area and bounds.
                polygon.Clear();
                // A triangle that reaches the box starts as a three-vertex polygon and is clipped
                // one plane at a time.
                polygon.Add(a);
                polygon.Add(b);
                polygon.Add(c);
                for (int plane = 0; plane < 6 && polygon.Count >= 3; plane++)
                {
                    keep.Clear();
                    discard.Clear();
                    for (int i = 0; i < polygon.Count; i++)
                    {
                        int from = polygon[i];
                        int to = polygon[(i + 1) % polygon.Count];
                        float dFrom = Along(local[from], plane);
                        float dTo = Along(local[to], plane);
                        // Three-way classification: 1 on the box side beyond the tolerance, -1
                        // past the plane, 0 on it.
                        int sideFrom = dFrom > PlaneEpsilon ? 1 : dFrom < -PlaneEpsilon ? -1 : 0;
                        int sideTo = dTo > PlaneEpsilon ? 1 : dTo < -PlaneEpsilon ? -1 : 0;
                        // The list named keep collects the box-side part and carries on to the
                        // next plane; discard collects the part at or past the plane. An on-plane
                        // vertex goes into both lists, so the two pieces share it.
                        if (sideFrom >= 0)
                        {
                            keep.Add(from);
                        }

                        if (sideFrom <= 0)
                        {
                            discard.Add(from);
                        }

                        // An edge whose ends lie strictly on opposite sides gets a crossing
                        // vertex, appended to both pieces in walk order so each polygon keeps the
                        // triangle's winding.
                        if (sideFrom * sideTo < 0)
                        {
                            int crossing = Crossing(from, to, plane);
                            keep.Add(crossing);
                            discard.Add(crossing);
                        }
                    }

                    // The piece past this plane is final and is fanned into the output now. The
                    // swap that follows makes the box-side piece the polygon clipped against the
                    // next plane and reuses the old list as scratch.
                    Fan(part, discard, indices);
                    (polygon, keep) = (keep, polygon);
                }

                // Fewer than three vertices means the triangle was used up by earlier planes and
                // nothing of it lies inside the box.
                if (polygon.Count < 3)
                {
                    continue;
                }

                // The polygon is planar, so the sum of fan cross products halves to its area.
                for (int i = 1; i + 1 < polygon.Count; i++)
                {
                    // Uses the original positions rather than box-local ones. Rotation and
                    // translation keep lengths, so the area is the same in either space.
                    removedArea[partIndex] += Vector3.Cross(
                        part.Positions[polygon[i]] - part.Positions[polygon[0]],
                        part.Positions[polygon[i + 1]] - part.Positions[polygon[0]]).Length() / 2f;
                }

                // The removed polygon's box-local vertices widen the shared bounds that size the
                // jambs.
                foreach (int index in polygon)
                {
                    bounds = Vector3.Min(bounds, local[index]);
                    top = Vector3.Max(top, local[index]);
                }
            }

            part.Indices = indices;
        }

        // Bounds that are still infinite mean no triangle in any part had anything inside the box,
        // so there is no opening to line.
        if (op.Jambs && float.IsFinite(bounds.X))
        {
            AddJambs(mesh, op.Center, rotation, half, removedArea, bounds, top);
        }
    }

    /// <summary>
    /// Fans the polygon from its first vertex. Triangles with a repeated index, or with a cross
    /// product shorter than about 1e-7, are skipped; such slivers come from on-plane vertices that
    /// appear in both clip pieces.
    /// </summary>
    private static void Fan(EditablePart part, List<int> polygon, List<int> indices)
    {
        for (int i = 1; i + 1 < polygon.Count; i++)
        {
            int a = polygon[0];
            int b = polygon[i];
            int c = polygon[i + 1];
            if (a == b || b == c || a == c)
            {
                continue;
            }

            Vector3 cross = Vector3.Cross(
                part.Positions[b] - part.Positions[a], part.Positions[c] - part.Positions[a]);
            if (cross.LengthSquared() < 1e-14f)
            {
                continue;
            }

            indices.Add(a);
            indices.Add(b);
            indices.Add(c);
        }
    }

    /// <summary>Material faces for the cut's visible jambs: one quad per cut side that carves
    /// into the part, spanning the removed depth, textured at the part's own texel density so
    /// they read as material rather than as geometry.</summary>
    private static void AddJambs(
        EditableMesh mesh, Vector3 center, Quaternion rotation, Vector3 half,
        double[] removedArea, Vector3 min, Vector3 max)
    {
        // A negligible depth is either an artifact of overlapping cuts or a drag too small to
        // have meant anything, so it gets no jambs.
        if (max.Z - min.Z < 0.01f)
        {
            // Depth is measured along the box's local Z between the removed geometry's lowest and
            // highest points.
            return;
        }

        // The jambs go to the part that lost the most area; ties keep the lowest part index.
        int part = 0;
        for (int i = 1; i < removedArea.Length; i++)
        {
            if (removedArea[i] > removedArea[part])
            {
                part = i;
            }
        }

        // Every part lost zero area, for example when only degenerate slivers were inside the box,
        // so nothing receives jambs.
        if (removedArea[part] <= 0)
        {
            return;
        }

        EditablePart target = mesh.Parts[part];
        // Vertices the kept triangles still reference; the jambs read their UVs from the nearest.
        int[] kept = target.Indices.Distinct().ToArray();
        int winding = target.WindingSign();
        float density = target.TexelDensity();

        // Builds one jamb wall from edge a→b (box-local, Z ignored) swept from min.Z to max.Z.
        // Corners 0 and 1 are the min-Z pair and corners 2 and 3 the max-Z pair, each placed in
        // world space by the box rotation and centre.
        void Side(bool present, Vector3 a, Vector3 b, Vector3 normal)
        {
            if (!present)
            {
                return;
            }

            Vector3 u = World(Vector3.Normalize(b - a));
            Vector3 outward = World(normal);
            float length = Vector3.Distance(a, b);
            float depth = max.Z - min.Z;
            Vector3[] q =
            [
                center + Vector3.Transform(new Vector3(a.X, a.Y, min.Z), rotation),
                center + Vector3.Transform(new Vector3(b.X, b.Y, min.Z), rotation),
                center + Vector3.Transform(new Vector3(b.X, b.Y, max.Z), rotation),
                center + Vector3.Transform(new Vector3(a.X, a.Y, max.Z), rotation),
            ];

            // Inherit UVs from the kept vertices nearest to the bottom or the top edge,
            // whichever pair lies closer.
            (int a0, float dA) = Nearest(q[0]);
            (int a1, float dB) = Nearest(q[1]);
            (int b1, float dD) = Nearest(q[3]);
            (int b0, float dC) = Nearest(q[2]);
            // Compares the summed distances of the min-Z corner pair with those of the max-Z pair,
            // and takes the reference UVs from whichever pair lies nearer the surviving surface.
            bool top = dA + dB <= dD + dC;
            int ia = top ? a0 : b1;
            int ib = top ? a1 : b0;

            // Nearest returns -1 when the part has no kept vertices; the fallback then spans
            // length * density along U from the origin.
            Vector2 ref0 = ia >= 0 ? target.Uv0[ia] : Vector2.Zero;
            Vector2 ref1 = ib >= 0 ? target.Uv0[ib] : new Vector2(length * density, 0f);
            // Coincident reference UVs would make span zero and the Normalize below yield NaN, so
            // ref1 is pushed out along U by the edge's texel length.
            if (Vector2.DistanceSquared(ref0, ref1) < 1e-12f)
            {
                ref1 = ref0 + new Vector2(length * density, 0f);
            }

            Vector2 span = ref1 - ref0;
            // rise is span turned 90° counter-clockwise and scaled to the wall depth in texels.
            // Example: ref0 = (0,0), ref1 = (2,0), depth 0.5, density 4 gives rise (0,2).
            Vector2 rise = Vector2.Normalize(new Vector2(-span.Y, span.X)) * (depth * density);
            // The reference pair is placed on the corners nearest the surface it came from, and
            // the far corners get the rise, so the texture continues from the existing UVs.
            Vector2[] uv = top
                ? [ref0, ref1, ref1 + rise, ref0 + rise]
                : [ref0 + rise, ref1 + rise, ref1, ref0];
            int[] source = [ia, ib, ib, ia];

            int[] vertex = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // Each corner is appended with the wall normal, the edge direction as tangent, its
                // UV and the matched kept vertex (or -1).
                vertex[i] = target.AddVertex(q[i], outward, u, uv[i], source[i]);
            }

            AddQuad(target, vertex, outward, winding);
        }

        Vector3 World(Vector3 v) => Vector3.Transform(v, rotation);

        (int Face, float Distance) Nearest(Vector3 p)
        {
            int best = -1;
            float distance = float.MaxValue;
            foreach (int face in kept)
            {
                // The loop variable holds a vertex index taken from kept, not a face number.
                float d = Vector3.DistanceSquared(target.Positions[face], p);
                if (d < distance)
                {
                    distance = d;
                    best = face;
                }
            }

            // Squared distances are compared and the root is taken once. With no kept vertices the
            // result is (-1, sqrt(float.MaxValue)).
            return (best, MathF.Sqrt(distance));
        }

        // A wall is built only where the removed region reaches that X or Y side of the box within
        // 0.001, and it spans the removed extent along the other axis. Each normal points back
        // toward the box's centre line, so the jamb faces into the opening; the Z faces get no
        // walls.
        Side(max.X >= half.X - 0.001f, new Vector3(half.X, min.Y, 0), new Vector3(half.X, max.Y, 0), -Vector3.UnitX);
        Side(min.X <= -half.X + 0.001f, new Vector3(-half.X, max.Y, 0), new Vector3(-half.X, min.Y, 0), Vector3.UnitX);
        Side(max.Y >= half.Y - 0.001f, new Vector3(max.X, half.Y, 0), new Vector3(min.X, half.Y, 0), -Vector3.UnitY);
        Side(min.Y <= -half.Y + 0.001f, new Vector3(min.X, -half.Y, 0), new Vector3(max.X, -half.Y, 0), Vector3.UnitY);
    }

    /// <summary>Appends two triangles in whichever order matches the part's winding, so the
    /// new surface faces the same way the part's own sheet does in game.</summary>
    private static void AddQuad(EditablePart part, int[] v, Vector3 normal, int winding)
    {
        // Winding test on the quad's first triangle v0, v1, v2. Example: with winding -1 and a
        // cross product pointing along the normal, the dot times winding is negative, so the
        // reversed order (0,2,1),(0,3,2) is used.
        Vector3 cross = Vector3.Cross(
            part.Positions[v[1]] - part.Positions[v[0]],
            part.Positions[v[2]] - part.Positions[v[0]]);
        if (Vector3.Dot(cross, normal) * winding < 0f)
        {
            part.Indices.AddRange([v[0], v[2], v[1], v[0], v[3], v[2]]);
        }
        else
        {
            part.Indices.AddRange([v[0], v[1], v[2], v[0], v[2], v[3]]);
        }
    }

    /// <summary>
    /// Moves the selected vertices by the matrix in every part and updates their shading frames.
    /// Shared vertices are not isolated, so every face using a selected vertex deforms with it.
    /// </summary>
    private static void TransformVertices(EditableMesh mesh, TransformVerticesOp op)
    {
        Matrix4x4 matrix = op.Matrix;
        // Clearing M41..M43 removes the translation row, which must not act on directions.
        Matrix4x4 linear = matrix with { M41 = 0f, M42 = 0f, M43 = 0f };
        // Normals use the inverse transpose so they stay perpendicular under non-uniform scale.
        // Example: scaling X by 2 turns the normal (1,1,0) into (0.5,1,0) before normalising. A
        // singular matrix falls back to the plain linear part.
        Matrix4x4 normalMatrix = Matrix4x4.Invert(linear, out Matrix4x4 inverse)
            ? Matrix4x4.Transpose(inverse)
            : linear;

        for (int partIndex = 0; partIndex < mesh.Parts.Count; partIndex++)
        {
            EditablePart part = mesh.Parts[partIndex];
            foreach (int vertex in VerticesOf(mesh, op.Vertices, partIndex))
            {
                // Vector3.Transform applies the full matrix, translation included, to the
                // position.
                part.Positions[vertex] = Vector3.Transform(part.Positions[vertex], matrix);
                // SafeNormalize is given the previous normal as fallback, so a direction collapsed
                // by the matrix leaves the old normal in place.
                part.Normals[vertex] = EditablePart.SafeNormalize(
                    Vector3.TransformNormal(part.Normals[vertex], normalMatrix), part.Normals[vertex]);
                if (part.Tangents is { } tangents)
                {
                    Vector4 tangent = tangents[vertex];
                    // Tangents lie in the surface, so they take the linear part rather than the
                    // normal matrix. W, the handedness, is carried over unchanged.
                    Vector3 direction = EditablePart.SafeNormalize(
                        Vector3.TransformNormal(new Vector3(tangent.X, tangent.Y, tangent.Z), linear),
                        new Vector3(tangent.X, tangent.Y, tangent.Z));
                    tangents[vertex] = new Vector4(direction, tangent.W);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds each affected part's index list without the selected triangles. Parts with no
    /// selection keep their list, and vertices are never removed.
    /// </summary>
    private static void DeleteFaces(EditableMesh mesh, ImmutableArray<PartIndices> selection)
    {
        for (int partIndex = 0; partIndex < mesh.Parts.Count; partIndex++)
        {
            SortedSet<int> faces = FacesOf(mesh, selection, partIndex);
            if (faces.Count == 0)
            {
                continue;
            }

            EditablePart part = mesh.Parts[partIndex];
            var indices = new List<int>(part.Indices.Count);
            for (int face = 0; face < part.TriangleCount; face++)
            {
                if (faces.Contains(face))
                {
                    continue;
                }

                indices.Add(part.Indices[face * 3]);
                indices.Add(part.Indices[face * 3 + 1]);
                indices.Add(part.Indices[face * 3 + 2]);
            }

            part.Indices = indices;
        }
    }

    /// <summary>
    /// Reverses the selected faces and their shading. Isolating first keeps unselected neighbours'
    /// normals untouched.
    /// </summary>
    private static void Flip(EditableMesh mesh, ImmutableArray<PartIndices> selection)
    {
        for (int partIndex = 0; partIndex < mesh.Parts.Count; partIndex++)
        {
            SortedSet<int> faces = FacesOf(mesh, selection, partIndex);
            if (faces.Count == 0)
            {
                continue;
            }

            EditablePart part = mesh.Parts[partIndex];
            HashSet<int> fresh = Isolate(part, faces);

            // In this order, so no triangle winds one way while shading the other.
            foreach (int vertex in fresh)
            {
                // fresh is a set, so each vertex is negated exactly once even when several
                // selected faces share it.
                part.Normals[vertex] = -part.Normals[vertex];
                if (part.Tangents is { } tangents)
                {
                    tangents[vertex] = tangents[vertex] with { W = -tangents[vertex].W };
                }
            }

            // Swapping corners 1 and 2 reverses each face's winding to match the negated normals.
            foreach (int face in faces)
            {
                (part.Indices[face * 3 + 1], part.Indices[face * 3 + 2]) =
                    (part.Indices[face * 3 + 2], part.Indices[face * 3 + 1]);
            }
        }
    }

    /// <summary>
    /// Adds a back face behind each selected triangle, or behind every triangle when All is set;
    /// the front faces are left as they are.
    /// </summary>
    private static void TwoSided(EditableMesh mesh, TwoSidedOp op)
    {
        for (int partIndex = 0; partIndex < mesh.Parts.Count; partIndex++)
        {
            EditablePart part = mesh.Parts[partIndex];
            // Both forms are built before any triangle is appended, so the back faces added below
            // never select themselves.
            SortedSet<int> faces = op.All
                ? new SortedSet<int>(Enumerable.Range(0, part.TriangleCount))
                : FacesOf(mesh, op.Faces, partIndex);
            if (faces.Count == 0)
            {
                continue;
            }

            var backs = new Dictionary<int, int>();
            // One mirrored copy per original vertex, with negated normal and tangent handedness.
            // The map keeps back faces welded exactly where the front faces are.
            int Back(int v)
            {
                if (!backs.TryGetValue(v, out int copy))
                {
                    copy = part.AddCopy(v);
                    part.Normals[copy] = -part.Normals[copy];
                    if (part.Tangents is { } tangents)
                    {
                        tangents[copy] = tangents[copy] with { W = -tangents[copy].W };
                    }

                    backs[v] = copy;
                }

                return copy;
            }

            foreach (int face in faces)
            {
                int a = Back(part.Indices[face * 3]);
                int b = Back(part.Indices[face * 3 + 1]);
                int d = Back(part.Indices[face * 3 + 2]);
                // Corners are appended as a, c, b (stored in a, d, b), reversing the winding
                // relative to the front face.
                part.Indices.Add(a);
                part.Indices.Add(d);
                part.Indices.Add(b);
            }
        }
    }

    /// <summary>
    /// Recomputes normals on the selected faces, either flat or smoothed across the selection.
    /// </summary>
    private static void Normals(EditableMesh mesh, NormalsOp op)
    {
        for (int partIndex = 0; partIndex < mesh.Parts.Count; partIndex++)
        {
            SortedSet<int> faces = FacesOf(mesh, op.Faces, partIndex);
            if (faces.Count == 0)
            {
                continue;
            }

            EditablePart part = mesh.Parts[partIndex];
            // FaceCross is multiplied by this sign so computed normals follow the part's own
            // winding convention.
            int winding = part.WindingSign();

            if (!op.Smooth)
            {
                // Flat path: every corner of every selected face gets its own fresh vertex, even
                // corners shared only with other selected faces, so no two faces share a normal.
                // Degenerate faces fall back to UnitY.
                foreach (int face in faces)
                {
                    Vector3 normal = EditablePart.SafeNormalize(part.FaceCross(face) * winding, Vector3.UnitY);
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int vertex = part.AddCopy(part.Indices[face * 3 + corner]);
                        part.Normals[vertex] = normal;
                        part.Indices[face * 3 + corner] = vertex;
                    }
                }

                continue;
            }

            // Averaging is by position, never by shared index: welded geometry hands one vertex
            // to faces at different creases, and averaging over indices would bend both.
            var accumulated = new Dictionary<(long, long, long), Vector3>();
            // Unnormalised cross products are summed, so larger faces weigh more, since the cross
            // length is twice the triangle area. Only selected faces contribute, so unselected
            // neighbours do not bend the result.
            foreach (int face in faces)
            {
                Vector3 cross = part.FaceCross(face) * winding;
                for (int corner = 0; corner < 3; corner++)
                {
                    // Weld rounds each coordinate to thousandths; (0.0004, 0, 0) and (0, 0, 0)
                    // both key to (0, 0, 0) and therefore share a normal.
                    var key = Weld(part.Positions[part.Indices[face * 3 + corner]]);
                    accumulated[key] = accumulated.GetValueOrDefault(key) + cross;
                }
            }

            // Isolation after accumulation lets the new normals land on the selection's own
            // vertices without altering neighbours that shared them.
            foreach (int vertex in Isolate(part, faces))
            {
                if (accumulated.TryGetValue(Weld(part.Positions[vertex]), out Vector3 normal))
                {
                    part.Normals[vertex] = EditablePart.SafeNormalize(normal, part.Normals[vertex]);
                }
            }
        }
    }

    /// <summary>
    /// Lifts the selected faces by Distance and stitches a side sheet along the selection's
    /// outline. A zero distance does nothing; a negative one pushes the faces against their
    /// normals.
    /// </summary>
    private static void Extrude(EditableMesh mesh, ExtrudeFacesOp op)
    {
        if (op.Distance == 0f)
        {
            return;
        }

        for (int partIndex = 0; partIndex < mesh.Parts.Count; partIndex++)
        {
            SortedSet<int> faces = FacesOf(mesh, op.Faces, partIndex);
            if (faces.Count == 0)
            {
                continue;
            }

            EditablePart part = mesh.Parts[partIndex];
            int winding = part.WindingSign();
            float density = part.TexelDensity();

            // Which edges the selection uses only once are its boundary; those – and only those –
            // receive a sheet. A welded neighbour keeps its corner, so lifting one face's own
            // vertices would tear the surface rather than extrude it.
            var uses = new Dictionary<((long, long, long), (long, long, long)), int>();
            // An edge shared by two selected faces is counted twice and is interior; a count of 1
            // marks the boundary.
            foreach (int face in faces)
            {
                for (int k = 0; k < 3; k++)
                {
                    var key = EdgeKey(Weld(part.Positions[part.Indices[face * 3 + k]]),
                        Weld(part.Positions[part.Indices[face * 3 + (k + 1) % 3]]));
                    uses[key] = uses.GetValueOrDefault(key) + 1;
                }
            }

            // Unit face normals are summed per welded position, so a corner shared by faces facing
            // different ways moves along their average.
            var average = new Dictionary<(long, long, long), Vector3>();
            foreach (int face in faces)
            {
                Vector3 normal = EditablePart.SafeNormalize(part.FaceCross(face) * winding, Vector3.UnitY);
                for (int k = 0; k < 3; k++)
                {
                    var key = Weld(part.Positions[part.Indices[face * 3 + k]]);
                    average[key] = average.GetValueOrDefault(key) + normal;
                }
            }

            Vector3? pull = null;
            // A direction shorter than 1e-6 is ignored and the averaged normals are used instead.
            if (op.Direction is { } requested && requested.LengthSquared() > 1e-12f)
            {
                pull = Vector3.Normalize(requested);
            }

            // After this loop each entry holds the final offset, normalised direction times
            // Distance.
            foreach (var key in average.Keys.ToArray())
            {
                average[key] = (pull ?? EditablePart.SafeNormalize(average[key], Vector3.UnitY)) * op.Distance;
            }

            var copies = new Dictionary<int, int>();
            var boundary = new List<(int A, int B, int Face)>();
            // Boundary edges are collected while the faces still reference the original vertices;
            // those originals become the sheet's base.
            foreach (int face in faces)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = part.Indices[face * 3 + k];
                    int b = part.Indices[face * 3 + (k + 1) % 3];
                    if (uses[EdgeKey(Weld(part.Positions[a]), Weld(part.Positions[b]))] == 1)
                    {
                        boundary.Add((a, b, face));
                    }
                }
            }

            // Face centres are captured before the faces are remapped to their lifted copies, so
            // the outward test below measures the unmoved face.
            var fallback = faces.ToDictionary(f => f, part.FaceCenter);

            // Each lifted copy moves by the offset of its welded position, so welded corners
            // stay together.
            foreach (int face in faces)
            {
                for (int k = 0; k < 3; k++)
                {
                    int vertex = part.Indices[face * 3 + k];
                    // Each original vertex is copied once and moved by the offset of its welded
                    // position. Selected faces switch to the copies while unselected neighbours
                    // keep the originals, which the sheets then bridge.
                    if (!copies.TryGetValue(vertex, out int copy))
                    {
                        copy = part.AddCopy(vertex);
                        part.Positions[copy] += average[Weld(part.Positions[vertex])];
                        copies[vertex] = copy;
                    }

                    part.Indices[face * 3 + k] = copy;
                }
            }

            foreach ((int a, int b, int face) in boundary)
            {
                Vector3 pa = part.Positions[a];
                Vector3 pb = part.Positions[b];
                // The sheet's drop is taken from a's lift alone.
                Vector3 la = part.Positions[copies[a]] - pa;

                // Outward is away from the rest of the face, within its plane.
                Vector3 outward = (pa + pb) / 2f - fallback[face];
                Vector3 fnormal = EditablePart.SafeNormalize(
                    part.FaceCross(face) * winding, Vector3.UnitY);
                // Removing the normal component leaves the direction within the face's plane, from
                // the face centre toward the edge midpoint; it is flipped for negative distances.
                outward -= fnormal * Vector3.Dot(outward, fnormal);
                Vector3 outn = EditablePart.SafeNormalize(outward, Vector3.UnitX) * MathF.Sign(op.Distance);
                Vector3 edge = EditablePart.SafeNormalize(pb - pa, Vector3.UnitX);
                // Texel lengths are measured in the part's own density. Example: an edge of length
                // 2 at density 0.5 spans 1 in U, and a lift of 0.5 gives a drop of 0.25 in V.
                float length = Vector3.Distance(pa, pb) * density;
                float drop = la.Length() * density;

                Vector2 uvA = part.Uv0[a];
                Vector2 uvB = uvA + new Vector2(length, 0f);
                var uvs = new[]
                {
                    uvA, uvB,
                    uvB + new Vector2(0f, drop),
                    uvA + new Vector2(0f, drop),
                };

                var source = new[] { a, b, b, a };
                var q = new[]
                {
                    pa, pb, part.Positions[copies[b]], part.Positions[copies[a]],
                };

                int[] v = new int[4];
                for (int i = 0; i < 4; i++)
                {
                    v[i] = part.AddVertex(q[i], outn, edge, uvs[i], source[i]);
                }

                // AddQuad picks the triangle order so the sheet faces along outn under the part's
                // winding.
                AddQuad(part, v, outn, winding);
            }
        }
    }

    /// <summary>Each selected face splits into four at its edge midpoints. Any other face that
    /// shares a split edge is split along it too, so no gaps open; each midpoint is created once
    /// per vertex pair and shared.</summary>
    private static void Subdivide(EditableMesh mesh, ImmutableArray<PartIndices> selection)
    {
        for (int partIndex = 0; partIndex < mesh.Parts.Count; partIndex++)
        {
            SortedSet<int> faces = FacesOf(mesh, selection, partIndex);
            if (faces.Count == 0)
            {
                continue;
            }

            EditablePart part = mesh.Parts[partIndex];

            // Split edges are keyed by welded position, so a face that shares an edge only by
            // position, through different vertex indices, is still split along it.
            var split = new HashSet<((long, long, long), (long, long, long))>();
            foreach (int face in faces)
            {
                for (int k = 0; k < 3; k++)
                {
                    split.Add(EdgeKey(
                        Weld(part.Positions[part.Indices[face * 3 + k]]),
                        Weld(part.Positions[part.Indices[face * 3 + (k + 1) % 3]])));
                }
            }

            // Midpoints are cached per index pair. Two faces that touch an edge through different
            // indices therefore each get their own midpoint vertex at the same position.
            var middles = new Dictionary<(int, int), int>();
            int Middle(int a, int b)
            {
                (int low, int high) = (Math.Min(a, b), Math.Max(a, b));
                if (!middles.TryGetValue((low, high), out int m))
                {
                    middles[(low, high)] = m = part.AddLerp(low, high, 0.5f);
                }

                return m;
            }

            var indices = new List<int>(part.Indices.Count * 2);
            // Every triangle of the part is visited, not only the selected ones, so neighbours
            // crossing a split edge are cut as well.
            for (int face = 0; face < part.TriangleCount; face++)
            {
                var v = new[] { part.Indices[face * 3], part.Indices[face * 3 + 1], part.Indices[face * 3 + 2] };
                var m = new int[3];
                // m[k] holds the midpoint of edge v[k]→v[k+1], or -1 when that edge is not split;
                // crossed counts the split edges.
                int crossed = 0;
                for (int k = 0; k < 3; k++)
                {
                    bool s = split.Contains(EdgeKey(
                        Weld(part.Positions[v[k]]), Weld(part.Positions[v[(k + 1) % 3]])));
                    m[k] = s ? Middle(v[k], v[(k + 1) % 3]) : -1;
                    crossed += s ? 1 : 0;
                }

                switch (crossed)
                {
                    case 0:
                        indices.AddRange(v);
                        break;
                    case 3:
                        // Three corner triangles plus the centre triangle of midpoints, all in the
                        // original winding.
                        indices.AddRange([v[0], m[0], m[2], m[0], v[1], m[1], m[2], m[1], v[2], m[0], m[1], m[2]]);
                        break;
                    case 1:
                    {
                        // Split along the one crossed edge into two triangles of the same winding.
                        int k0 = Array.FindIndex(m, x => x >= 0);
                        int p = v[k0];
                        int q = v[(k0 + 1) % 3];
                        int r = v[(k0 + 2) % 3];
                        int mk = m[k0];
                        indices.AddRange([p, mk, r, mk, q, r]);
                        break;
                    }
                    default:
                    {
                        // Two edges split: k0 is the unsplit edge p→q, m1 lies on q→r and m2 on
                        // r→p. The output is the corner (m1, r, m2) and the quad p, q, m1, m2 as
                        // two triangles, all winding as p, q, r did.
                        int k0 = Array.FindIndex(m, x => x < 0);
                        int p = v[k0];
                        int q = v[(k0 + 1) % 3];
                        int r = v[(k0 + 2) % 3];
                        int m1 = m[(k0 + 1) % 3];
                        int m2 = m[(k0 + 2) % 3];
                        indices.AddRange([m1, r, m2, p, q, m1, p, m1, m2]);
                        break;
                    }
                }
            }

            // Both the selected faces and their split neighbours are replaced at once; the new
            // list keeps the original triangle order.
            part.Indices = indices;
        }
    }

    /// <summary><see cref="Weld"/>-keyed segment identity, order-normalised, shared by the
    /// extrude and subdivide operations so the two can never disagree about which edges two
    /// faces have in common.</summary>
    internal static ((long, long, long), (long, long, long)) EdgeKey(
        (long, long, long) a, (long, long, long) b) =>
        (a, b).CompareTo((b, a)) <= 0 ? (a, b) : (b, a);

    /// <summary>
    /// Channel 0 is Uv0; any other value selects Uv1, which is created as a copy of Uv0 the first
    /// time it is needed.
    /// </summary>
    private static List<Vector2> Channel(EditablePart part, int channel)
    {
        if (channel == 0)
        {
            return part.Uv0;
        }

        part.Uv1 ??= [.. part.Uv0];
        return part.Uv1;
    }

    /// <summary>
    /// Planar UV projection onto the selected faces' isolated vertices.
    /// </summary>
    private static void UvProject(EditableMesh mesh, UvProjectOp op)
    {
        for (int partIndex = 0; partIndex < mesh.Parts.Count; partIndex++)
        {
            SortedSet<int> faces = FacesOf(mesh, op.Faces, partIndex);
            if (faces.Count == 0)
            {
                continue;
            }

            EditablePart part = mesh.Parts[partIndex];

            // UV belongs to a face-corner, not the welded point, so a selection never drags its
            // neighbours along: isolate the chosen faces first.
            HashSet<int> vertices = Isolate(part, faces);
            List<Vector2> uv = Channel(part, op.Channel);
            foreach (int vertex in vertices)
            {
                // The axes are used as given, not normalised. Example: origin at zero, AxisU
                // (1,0,0), Scale (2,2), Offset (0.5,0): a vertex at x = 3 gets u = 6.5.
                Vector3 d = part.Positions[vertex] - op.Origin;
                uv[vertex] = new Vector2(
                    Vector3.Dot(d, op.AxisU) * op.Scale.X,
                    Vector3.Dot(d, op.AxisV) * op.Scale.Y) + op.Offset;
            }
        }
    }

    /// <summary>
    /// Applies op.Matrix to the UVs of the selected faces, isolated first so neighbours keep
    /// theirs.
    /// </summary>
    private static void UvTransform(EditableMesh mesh, UvTransformOp op)
    {
        for (int partIndex = 0; partIndex < mesh.Parts.Count; partIndex++)
        {
            SortedSet<int> faces = FacesOf(mesh, op.Faces, partIndex);
            if (faces.Count == 0)
            {
                continue;
            }

            EditablePart part = mesh.Parts[partIndex];
            HashSet<int> vertices = Isolate(part, faces);
            List<Vector2> uv = Channel(part, op.Channel);
            foreach (int vertex in vertices)
            {
                uv[vertex] = Vector2.Transform(uv[vertex], op.Matrix);
            }
        }
    }

    /// <summary>
    /// Shifts UVs by vertex without isolating, so every face using a selected vertex moves with it.
    /// </summary>
    private static void UvMove(EditableMesh mesh, UvMoveOp op)
    {
        for (int partIndex = 0; partIndex < mesh.Parts.Count; partIndex++)
        {
            // Channel is resolved for every part, including parts with no selected vertex, so a
            // nonzero channel gives every part a Uv1 list.
            List<Vector2> uv = Channel(mesh.Parts[partIndex], op.Channel);
            foreach (int vertex in VerticesOf(mesh, op.Vertices, partIndex))
            {
                uv[vertex] += op.Delta;
            }
        }
    }

    /// <summary>Moves whole triangles wholesale, copying each moved triangle's three vertices
    /// (position, normal, uv, colour, tangent) into newly appended target vertices and rewriting
    /// the source part's index list to drop them. Source vertices left with no referencing
    /// triangle stay in the part as unreferenced vertices (the same convention <see cref="DeleteFaces"/>
    /// and <see cref="Extrude"/> tolerate). This is a straight copy with no transform applied.</summary>
    private static void MoveFacesToPart(EditableMesh mesh, MoveFacesToPartOp op)
    {
        // An out-of-range target makes the whole operation a no-op.
        if (op.Target < 0 || op.Target >= mesh.Parts.Count)
        {
            return;
        }

        EditablePart target = mesh.Parts[op.Target];

        for (int source = 0; source < mesh.Parts.Count; source++)
        {
            // Faces selected in the target itself are skipped, since moving them there would only
            // duplicate them.
            if (source == op.Target)
            {
                continue;
            }

            SortedSet<int> faces = FacesOf(mesh, op.Faces, source);
            if (faces.Count == 0)
            {
                continue;
            }

            EditablePart part = mesh.Parts[source];
            var copies = new Dictionary<int, int>();
            // Copies are cached per source part, so triangles moved together stay welded to each
            // other in the target.
            int Copy(int v)
            {
                if (copies.TryGetValue(v, out int copy))
                {
                    return copy;
                }

                target.Positions.Add(part.Positions[v]);
                target.Normals.Add(part.Normals[v]);
                // Optional lists grow only when the target has them, keeping it self-consistent.
                // Missing source data is filled with a tangent of (1,0,0,1), Uv0 for Uv1, or
                // white.
                target.Tangents?.Add(part.Tangents?[v] ?? new Vector4(1f, 0f, 0f, 1f));
                target.Uv0.Add(part.Uv0[v]);
                target.Uv1?.Add(part.Uv1?[v] ?? part.Uv0[v]);
                target.Colors?.Add(part.Colors?[v] ?? Vector4.One);
                // The new index is the last position slot, which the parallel lists share.
                return copies[v] = target.Positions.Count - 1;
            }

            foreach (int face in faces)
            {
                target.Indices.AddRange(
                    [Copy(part.Indices[face * 3]), Copy(part.Indices[face * 3 + 1]), Copy(part.Indices[face * 3 + 2])]);
            }

            // The source part keeps its other triangles in their original order.
            var indices = new List<int>(part.Indices.Count);
            for (int face = 0; face < part.TriangleCount; face++)
            {
                if (!faces.Contains(face))
                {
                    indices.AddRange([part.Indices[face * 3], part.Indices[face * 3 + 1], part.Indices[face * 3 + 2]]);
                }
            }

            part.Indices = indices;
        }
    }

    /// <summary>Appends new triangles wholesale, triplet by triplet (corners 0–2 define triangle one,
    /// 3–5 triangle two, and so on). Normal and winding: a non-degenerate explicit
    /// <see cref="AddTrianglesOp.Facing"/> normal is used as given; otherwise the cross product's
    /// direction is taken, signed by the part's existing <see cref="EditablePart.WindingSign"/> so the
    /// new triangle agrees with what it joins rather than arriving as a dark hole. Every appended
    /// vertex is a fresh copy, never welded to anything.</summary>
    private static void AddTriangles(EditableMesh mesh, AddTrianglesOp op)
    {
        if (op.Part < 0 || op.Part >= mesh.Parts.Count || op.Corners.IsDefault)
        {
            return;
        }

        EditablePart part = mesh.Parts[op.Part];
        // An empty part has no winding or density of its own, so 1 is used for both.
        int winding = part.Indices.Count > 0 ? part.WindingSign() : 1;
        float density = part.Indices.Count > 0 ? part.TexelDensity() : 1f;

        // A trailing one or two corners that do not complete a triangle are ignored.
        for (int t = 0; t + 2 < op.Corners.Length; t += 3)
        {
            Vector3 p0 = op.Corners[t];
            Vector3 p1 = op.Corners[t + 1];
            Vector3 p2 = op.Corners[t + 2];
            Vector3 cross = Vector3.Cross(p1 - p0, p2 - p0);
            // A cross product shorter than about 1e-7 marks a degenerate triangle, which is
            // skipped.
            if (cross.LengthSquared() < 1e-14f)
            {
                continue;
            }

            Vector3 normal = op.Facing is { } f && f.LengthSquared() > 0f
                ? Vector3.Normalize(f)
                : Vector3.Normalize(cross) * winding;
            // Tangent is UnitY × normal, falling back to UnitX when the normal is nearly ±Y.
            // Example: corners (0,0,0), (1,0,0), (0,0,1) give cross (0,-1,0) and, with winding 1,
            // normal (0,-1,0); the tangent falls back to UnitX and the binormal is (0,0,1).
            Vector3 tangent = Vector3.Cross(Vector3.UnitY, normal);
            tangent = tangent.LengthSquared() < 1e-6f ? Vector3.UnitX : Vector3.Normalize(tangent);
            Vector3 binormal = Vector3.Cross(normal, tangent);

            // UVs are the world position projected onto the tangent and binormal, scaled to the
            // part's texel density.
            Vector2 Uv(Vector3 p) =>
                new Vector2(Vector3.Dot(p, tangent), Vector3.Dot(p, binormal)) * density;

            int[] v =
            [
                part.AddVertex(p0, normal, tangent, Uv(p0), -1),
                part.AddVertex(p1, normal, tangent, Uv(p1), -1),
                part.AddVertex(p2, normal, tangent, Uv(p2), -1),
            ];
            // For the example above, the dot of cross and normal is 1, so the corners keep their
            // given order; a negative product swaps the last two.
            bool agrees = Vector3.Dot(cross, normal) * winding >= 0f;
            part.Indices.AddRange(agrees ? [v[0], v[1], v[2]] : new[] { v[0], v[2], v[1] });
        }
    }
}
