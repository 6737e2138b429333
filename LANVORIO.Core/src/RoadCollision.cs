/*
 * Builds box collision that follows a bent road mesh's surface. Shapes gets the triangles from
 * Triangles, then treats each pair of consecutive frames as one segment with a local basis: x
 * across, along the chord, and z up. It keeps the triangles near that segment. It then measures
 * the surface height of each column across the road by casting rays down through Hit at three
 * points along the chord. Runs of neighbouring columns that stay within Tolerance become one box,
 * and its material depends on how high it stands above the segment's lowest column.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>
/// Turns a bent road's real geometry into collision: read the mesh and cover it
/// with boxes whose tops follow its surface, rather than laying out a few generous
/// slabs. Crests, dips and the blister of a curve are the ordinary case, and a slab
/// measured at two points simply does not dip where the road does.
///
/// Columns are merged into one box while their heights stay within a tolerance of
/// each other, and split wherever the surface steps by more than that.
/// </summary>
public static class RoadCollision
{
    /// <summary>
    /// Step is the column width across the road and Thickness the box depth. Tolerance is both the
    /// merge tolerance and the shortest chord kept. Probe is how far above the segment rays start,
    /// and hits beyond twice that are ignored.
    /// </summary>
    private const float Step = 0.5f, Thickness = 0.5f, Tolerance = 0.05f, Probe = 8f;
    private const float Overlap = 0.03f;     // boxes abut, so a wheel straddling the seam between two sections never reports open air

    public static ImmutableArray<CollisionShape> Shapes(MeshAsset bent, IReadOnlyList<Matrix4x4> frames)
    {
        var triangles = Triangles(bent);
        // A mesh with no triangles, or fewer than two frames, gives no shapes.
        if (triangles.Length == 0 || frames.Count < 2) return ImmutableArray<CollisionShape>.Empty;
        var shapes = ImmutableArray.CreateBuilder<CollisionShape>();
        for (var segment = 0; segment + 1 < frames.Count; segment++)
        {
            var p0 = frames[segment].Translation;
            var chord = frames[segment + 1].Translation - p0;
            var chordLength = chord.Length();
            if (chordLength < Tolerance) continue;

            var along = chord / chordLength;
            // Averages both frames' first rows, then removes the part lying along the chord, so x
            // ends up perpendicular to the chord.
            var across = Row(frames[segment], 0) + Row(frames[segment + 1], 0);
            across -= along * Vector3.Dot(across, along);
            if (across.LengthSquared() < 1e-8f) continue;
            var x = Vector3.Normalize(across);
            var z = Vector3.Cross(x, along);
            // Negating both keeps cross(x, along) equal to z while making z point toward world +Z.
            if (z.Z < 0f) { x = -x; z = -z; }

            // Each end's own width direction, turned to agree with x; Box uses it to shear the
            // along-extent of each box at the two ends.
            var x0 = Width(frames[segment], x);
            var x1 = Width(frames[segment + 1], x);
            var p1 = frames[segment + 1].Translation;

            var near = new List<Triangle>();
            var wMin = float.MaxValue;
            var wMax = float.MinValue;
            foreach (var t in triangles)
            {
                var da = Vector3.Dot(t.A - p0, along);
                var db = Vector3.Dot(t.B - p0, along);
                var dc = Vector3.Dot(t.C - p0, along);
                // Keeps triangles whose along-projection overlaps the chord widened by 1 on each
                // side; their across-extent sets wMin and wMax.
                if (MathF.Max(da, MathF.Max(db, dc)) < -1f || MathF.Min(da, MathF.Min(db, dc)) > chordLength + 1f) continue;
                near.Add(t);
                foreach (var v in new[] { t.A, t.B, t.C })
                {
                    var w = Vector3.Dot(v - p0, x);
                    wMin = MathF.Min(wMin, w);
                    wMax = MathF.Max(wMax, w);
                }
            }
            if (near.Count == 0 || wMax - wMin < Step) continue;

            // Returns the highest hit of the three probes as a height along z relative to p0, or
            // null if none hit. w is capped at wMax - Tolerance so the last column's centre, which
            // can lie past the mesh edge, still samples inside.
            float? Surface(float w)
            {
                var top = MathF.Min(w, wMax - Tolerance);
                float? best = null;
                foreach (var fraction in Rows)
                {
                    var hit = Hit(near, p0 + along * (chordLength * fraction) + x * top + z * Probe, -z);
                    if (hit is { } h && h < Probe * 2f) best = MathF.Max(best ?? float.MinValue, Probe - h);
                }
                return best;
            }

            // For example, a span of 3.2 gives ceil(6.4) = 7 columns with centres at 0.25, 0.75 …
            // 3.25 from wMin; the last one is capped to 3.15.
            var steps = (int)MathF.Ceiling((wMax - wMin) / Step);
            var columns = new float?[steps];
            for (var s = 0; s < steps; s++) columns[s] = Surface(wMin + (s + 0.5f) * Step);
            var lowest = columns.Where(h => h is not null).Select(h => h!.Value).DefaultIfEmpty(0f).Min();
            // The matrix rows are x, along and z, so the box's local X, Y and Z extents lie across
            // the road, along it and up.
            var rotation = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
                x.X, x.Y, x.Z, 0f, along.X, along.Y, along.Z, 0f, z.X, z.Y, z.Z, 0f, 0f, 0f, 0f, 1f)));

            // run is the first column of the open run, or -1 if none is open. The loop runs to
            // steps inclusive so that a final null closes the last run.
            var run = -1;
            var high = 0f;
            var low = 0f;
            for (var s = 0; s <= steps; s++)
            {
                var h = s < steps ? columns[s] : null;
                // A column joins the run only if it is within Tolerance of both high and low, so a
                // run's spread never exceeds Tolerance. The column that closes a run then starts
                // the next one.
                if (run >= 0 && (h is null || MathF.Abs(h.Value - low) > Tolerance || MathF.Abs(h.Value - high) > Tolerance))
                {
                    Box(run, s - 1, high);
                    run = -1;
                }
                if (h is not null && run < 0) { run = s; high = low = h.Value; continue; }
                if (h is not null) { high = MathF.Max(high, h.Value); low = MathF.Min(low, h.Value); }
            }

            void Box(int first, int last, float top)
            {
                var u0 = wMin + first * Step;
                var u1 = MathF.Min(wMin + (last + 1) * Step, wMax);
                // The along-extent spans both ends' sheared edges at u0 and u1, widened by
                // Overlap.
                var s0 = MathF.Min(Vector3.Dot(x0 * u0, along), Vector3.Dot(x0 * u1, along)) - Overlap;
                var s1 = MathF.Max(Vector3.Dot(p1 + x1 * u0 - p0, along), Vector3.Dot(p1 + x1 * u1 - p0, along)) + Overlap;
                if (u1 - u0 < 0.02f || s1 - s0 < 0.02f) return;
                // The centre sits Thickness/2 below top, so the box's upper face lies on the
                // column height. Boxes more than 0.08 above the lowest column get concrete, all
                // others asphalt.
                var position = p0 + along * ((s0 + s1) / 2f) + x * ((u0 + u1) / 2f) + z * (top - Thickness / 2f);
                shapes.Add(new CollisionShape(CollisionShapeKind.Box, position, rotation,
                    new Vector3((u1 - u0) / 2f, (s1 - s0) / 2f, Thickness / 2f))
                    { Material = top > lowest + 0.08f ? "concrete.physmat" : "asphalt.physmat" });
            }
        }
        return shapes.ToImmutable();
    }

    private readonly record struct Triangle(Vector3 A, Vector3 B, Vector3 C);

    private static Triangle[] Triangles(MeshAsset mesh)
    {
        if (mesh.Parts.Length == 0) return Array.Empty<Triangle>();
        // One LOD's worth of triangles: the finest level present, plus parts
        // shown at every level.
        var best = mesh.Parts.Min(p => p.LodMask == 0 ? uint.MaxValue : p.LodMask & ~p.LodMask + 1);
        var list = new List<Triangle>();
        // best is the smallest lowest-set bit among the masks, with mask 0 treated as max. For
        // example, masks 0b0110 and 0b1100 give best 0b0010, which excludes the 0b1100 part.
        foreach (var part in mesh.Parts.Where(p => p.LodMask == 0 || (p.LodMask & best) != 0))
        {
            // Indices are read in triples, and an incomplete trailing triple is ignored.
            for (var i = 0; i + 2 < part.Indices.Length; i += 3)
                list.Add(new Triangle(
                    Coordinates.ViewToGame(part.Vertices[(int)part.Indices[i]].Position),
                    Coordinates.ViewToGame(part.Vertices[(int)part.Indices[i + 1]].Position),
                    Coordinates.ViewToGame(part.Vertices[(int)part.Indices[i + 2]].Position)));
        }
        return list.ToArray();
    }

    /// <summary>
    /// Fractions along the chord where each column is probed.
    /// </summary>
    private static readonly float[] Rows = { 0.15f, 0.5f, 0.85f };

    /// <summary>The nearest triangle hit along a ray, Möller–Trumbore.</summary>
    private static float? Hit(List<Triangle> triangles, Vector3 origin, Vector3 direction)
    {
        float? nearest = null;
        foreach (var t in triangles)
        {
            var edge1 = t.B - t.A;
            var edge2 = t.C - t.A;
            var p = Vector3.Cross(direction, edge2);
            var det = Vector3.Dot(edge1, p);
            // Rays nearly parallel to the triangle's plane are skipped. Taking the absolute value
            // of det keeps hits from either face.
            if (MathF.Abs(det) < 1e-9f) continue;
            var inverse = 1 / det;
            var offset = origin - t.A;
            var u = Vector3.Dot(offset, p) * inverse;
            if (u < 0 || u > 1) continue;
            var q = Vector3.Cross(offset, edge1);
            var v = Vector3.Dot(direction, q) * inverse;
            if (v < 0 || u + v > 1) continue;
            var distance = Vector3.Dot(edge2, q) * inverse;
            // Only hits in front of the origin count; the distance is in multiples of direction's
            // length.
            if (distance > 0 && (nearest is null || distance < nearest)) nearest = distance;
        }
        return nearest;
    }

    private static Vector3 Width(Matrix4x4 frame, Vector3 along)
    {
        var width = Row(frame, 0);
        // A degenerate row falls back to the given direction itself.
        if (width.LengthSquared() < 1e-10f) return along;
        width = Vector3.Normalize(width);
        return Vector3.Dot(width, along) < 0 ? -width : width;
    }

    /// <summary>
    /// Any row index other than 0 or 1 returns the third row.
    /// </summary>
    private static Vector3 Row(Matrix4x4 m, int row) => row switch
    {
        0 => new Vector3(m.M11, m.M12, m.M13),
        1 => new Vector3(m.M21, m.M22, m.M23),
        _ => new Vector3(m.M31, m.M32, m.M33),
    };
}
