/*
 * EditablePart keeps one part's vertex attributes in parallel lists, with a flat index list
 * holding three vertex indices per triangle. AddCopy, AddLerp and AddVertex append to Positions,
 * Normals and Uv0 and to each optional list that is present, so every list stays the same length
 * as Positions. EditableMesh groups parts and deep-clones them. Its Bounds reads only vertices the
 * index lists reference, and ToAsset compacts each part into a MeshPart for the asset.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core.MeshEditing;

/// <summary>One material part of editable geometry, held in growable
/// per-vertex lists.</summary>
public sealed class EditablePart
{
    public string Name = "";
    public uint LodMask = 1;
    public List<Vector3> Positions = new();
    public List<Vector3> Normals = new();
    public List<Vector2> Uv0 = new();
    public List<int> Indices = new();
    public int Chunk;
    /// <summary>Carried through to the runtime part's one-sided flag.</summary>
    public bool OneSided;
    /// <summary>Optional per-vertex tangents: direction in xyz, an extra
    /// channel in w that new vertices inherit from their source vertex.</summary>
    public List<Vector4>? Tangents;
    /// <summary>Optional second UV set.</summary>
    public List<Vector2>? Uv1;
    /// <summary>Optional per-vertex colors.</summary>
    public List<Vector4>? Colors;

    public int VertexCount => Positions.Count;
    /// <summary>
    /// Integer division, so one or two trailing indices that do not make a full triangle are not
    /// counted.
    /// </summary>
    public int TriangleCount => Indices.Count / 3;

    /// <summary>
    /// Every list is copied into a new list and null optional lists stay null, so edits to the
    /// clone leave this part's lists untouched.
    /// </summary>
    public EditablePart Clone() => new()
    {
        Name = Name, Chunk = Chunk, LodMask = LodMask, OneSided = OneSided,
        Positions = [.. Positions], Normals = [.. Normals],
        Tangents = Tangents is null ? null : [.. Tangents],
        Uv0 = [.. Uv0], Uv1 = Uv1 is null ? null : [.. Uv1],
        Colors = Colors is null ? null : [.. Colors],
        Indices = [.. Indices],
    };

    /// <summary>Adds a vertex that duplicates an existing one's attributes.</summary>
    public int AddCopy(int v)
    {
        Positions.Add(Positions[v]);
        Normals.Add(Normals[v]);
        // An optional list is extended only when it exists; a missing list stays null rather than
        // falling out of step.
        Tangents?.Add(Tangents![v]);
        Uv0.Add(Uv0[v]);
        Uv1?.Add(Uv1![v]);
        Colors?.Add(Colors![v]);
        return Positions.Count - 1;
    }

    /// <summary>Adds a vertex lerped between two existing ones.</summary>
    public int AddLerp(int a, int b, float t)
    {
        Positions.Add(Vector3.Lerp(Positions[a], Positions[b], t));
        // An interpolated normal can cancel out, as with opposite normals at t = 0.5, so it falls
        // back to vertex a's normal.
        Normals.Add(SafeNormalize(Vector3.Lerp(Normals[a], Normals[b], t), Normals[a]));
        if (Tangents is not null)
        {
            var ta = Tangents[a]; var tb = Tangents[b];
            var xyz = SafeNormalize(Vector3.Lerp(new Vector3(ta.X, ta.Y, ta.Z), new Vector3(tb.X, tb.Y, tb.Z), t),
                new Vector3(ta.X, ta.Y, ta.Z));
            // The w channel is taken from vertex a, not interpolated.
            Tangents.Add(new Vector4(xyz, ta.W));
        }
        Uv0.Add(Vector2.Lerp(Uv0[a], Uv0[b], t));
        Uv1?.Add(Vector2.Lerp(Uv1![a], Uv1[b], t));
        Colors?.Add(Vector4.Lerp(Colors![a], Colors[b], t));
        return Positions.Count - 1;
    }

    /// <summary>Appends a complete new vertex. Attribute sets stay aligned —
    /// positions are mandatory, the rest inherit from <paramref name="model"/>
    /// (or defaults) when present at all.</summary>
    public int AddVertex(Vector3 position, Vector3 normal, Vector3 tangent, Vector2 uv, int model = -1)
    {
        Positions.Add(position);
        Normals.Add(normal);
        // With no model (-1), the tangent w is 1, Uv1 repeats the given uv and the color is
        // Vector4.One.
        Tangents?.Add(new Vector4(tangent, model >= 0 ? Tangents![model].W : 1f));
        Uv0.Add(uv);
        Uv1?.Add(model >= 0 ? Uv1![model] : uv);
        Colors?.Add(model >= 0 ? Colors![model] : Vector4.One);
        return Positions.Count - 1;
    }

    /// <summary>
    /// Face f reads indices 3f to 3f+2, so face 2 reads Indices[6], [7] and [8].
    /// </summary>
    public (int A, int B, int C) Triangle(int face) =>
        (Indices[face * 3], Indices[face * 3 + 1], Indices[face * 3 + 2]);

    public Vector3 FaceCross(int face)
    {
        var (a, b, c) = Triangle(face);
        // The length is twice the triangle's area, and the direction follows the a→b→c winding.
        return Vector3.Cross(Positions[b] - Positions[a], Positions[c] - Positions[a]);
    }

    public Vector3 FaceCenter(int face)
    {
        var (a, b, c) = Triangle(face);
        return (Positions[a] + Positions[b] + Positions[c]) / 3f;
    }

    /// <summary>+1 when average face winding agrees with the stored normals, −1 otherwise.</summary>
    public int WindingSign()
    {
        double sum = 0;
        for (var f = 0; f < TriangleCount; f++)
        {
            var (a, b, c) = Triangle(f);
            // Cross length grows with area, so larger faces weigh more in the vote against the
            // summed vertex normals.
            sum += Vector3.Dot(FaceCross(f), Normals[a] + Normals[b] + Normals[c]);
        }

        // A part with no triangles sums to zero and reports +1.
        return sum < 0 ? -1 : 1;
    }

    /// <summary>Sqrt-area texel density: √(Σ|cross(uvE1,uvE2)| / Σ|cross(posE1,posE2)|).</summary>
    public float TexelDensity()
    {
        double uvArea = 0, worldArea = 0;
        for (var f = 0; f < TriangleCount; f++)
        {
            var (a, b, c) = Triangle(f);
            // Both sums are doubled areas, so the factor of two cancels in the ratio. For example,
            // uvArea 0.04 over worldArea 4 gives √0.01 = 0.1.
            worldArea += FaceCross(f).Length();
            var e1 = Uv0[b] - Uv0[a];
            var e2 = Uv0[c] - Uv0[a];
            uvArea += Math.Abs(e1.X * e2.Y - e1.Y * e2.X);
        }

        // Returns 1 when either total area is effectively zero.
        return worldArea > 1e-9 && uvArea > 1e-12 ? (float)Math.Sqrt(uvArea / worldArea) : 1f;
    }

    /// <summary>
    /// A non-finite component or a near-zero length both yield UnitY.
    /// </summary>
    public static Vector3 Unit(Vector3 v)
        => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z)
            ? SafeNormalize(v, Vector3.UnitY) : Vector3.UnitY;

    internal static Vector3 SafeNormalize(Vector3 v, Vector3 fallback)
    {
        var len = v.Length();
        return len > 1e-12f ? v / len : fallback;
    }
}

/// <summary>The editable geometry of one mesh asset.</summary>
public sealed class EditableMesh
{
    public List<EditablePart> Parts = new();
    /// <summary>Whole-model object type, carried through to the asset unchanged.</summary>
    public byte ObjectType;

    public EditableMesh Clone() => new()
    {
        Parts = [.. Parts.Select(p => p.Clone())],
        ObjectType = ObjectType,
    };

    /// <summary>
    /// These sums include vertices that no triangle references.
    /// </summary>
    public int VertexCount => Parts.Sum(p => p.VertexCount);
    public int TriangleCount => Parts.Sum(p => p.TriangleCount);

    public Bounds3 Bounds
    {
        get
        {
            // Only indexed vertices are visited, so unreferenced vertices do not widen the box.
            var min = new Vector3(float.PositiveInfinity);
            var max = new Vector3(float.NegativeInfinity);
            foreach (var p in Parts)
                foreach (var i in p.Indices)
                {
                    min = Vector3.Min(min, p.Positions[i]);
                    max = Vector3.Max(max, p.Positions[i]);
                }
            // When no part has any index, min stays infinite and a zero box at the origin is
            // returned.
            return float.IsFinite(min.X) ? new Bounds3(min, max) : new Bounds3(Vector3.Zero, Vector3.Zero);
        }
    }

    /// <summary>Converts back to the relocatable runtime representation, dropping
    /// vertices no triangle references.</summary>
    public MeshAsset ToAsset(string resourcePath, string sourceHash)
    {
        var outParts = new List<MeshPart>();
        foreach (var part in Parts)
        {
            if (part.TriangleCount == 0) continue;
            // remap maps an old vertex index to its compact index, with -1 meaning not yet
            // emitted. Vertices are emitted in order of first use: indices [5, 2, 5] become
            // vertices 5 and 2 and indices [0, 1, 0].
            var remap = new int[part.VertexCount];
            Array.Fill(remap, -1);
            var vertices = new List<MeshVertex>();
            var uv = new List<Vector2>();
            var indices = new uint[part.Indices.Count];
            for (var i = 0; i < indices.Length; i++)
            {
                var v = part.Indices[i];
                if (remap[v] < 0)
                {
                    remap[v] = vertices.Count;
                    // Only position, normal and Uv0 are written out; tangents, Uv1, colors and
                    // Chunk are not carried into the asset.
                    vertices.Add(new MeshVertex(part.Positions[v], part.Normals[v]));
                    uv.Add(part.Uv0[v]);
                }
                indices[i] = (uint)remap[v];
            }
            outParts.Add(new MeshPart(part.Name, part.LodMask, vertices.ToArray(), indices)
            {
                Uv = uv.ToArray(),
                OneSided = part.OneSided,
            });
        }
        // With no triangles anywhere, a single zero-size triangle part named "empty" is added so
        // the asset always has a part.
        if (outParts.Count == 0)
            outParts.Add(new MeshPart("empty", 1,
                [new(Vector3.Zero, Vector3.UnitY), new(Vector3.Zero, Vector3.UnitY), new(Vector3.Zero, Vector3.UnitY)],
                [0, 1, 2]));
        var bounds = Bounds;
        // Only a box whose min and max are equal in all three axes is padded, by 0.01 on each
        // side; a box that is flat in one axis is kept as is.
        if (bounds.Min == bounds.Max)   // degenerate bounds: keep a non-empty box
            bounds = new Bounds3(bounds.Min - new Vector3(0.01f), bounds.Max + new Vector3(0.01f));
        return new MeshAsset(resourcePath, sourceHash, outParts.ToArray(), bounds, "LANVORIO mesh edit")
        {
            ObjectType = ObjectType,
        };
    }
}

/// <summary>A set of face indices within one part.</summary>
public readonly record struct PartIndices(int Part, ImmutableArray<int> Indices);
