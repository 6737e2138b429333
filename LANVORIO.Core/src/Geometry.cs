/*
 * Describes triangle meshes as named parts with vertex, index and optional UV arrays, and computes
 * axis-aligned bounds over points. Bounds3.From and MeshPart.Validate reject empty or non-finite
 * data with InvalidDataException, and CpuBytes estimates array memory.
 */
using System.Numerics;
using System.Text.Json.Serialization;

namespace LANVORIO.Core;

public readonly record struct MeshVertex(Vector3 Position, Vector3 Normal);

public readonly record struct Bounds3(Vector3 Min, Vector3 Max)
{
    /// <summary>
    /// Halving each end before adding keeps large coordinates from overflowing to infinity in the
    /// sum.
    /// </summary>
    [JsonIgnore] public Vector3 Center => Min * 0.5f + Max * 0.5f;
    [JsonIgnore] public Vector3 Size => Max - Min;
    /// <summary>
    /// Half the box diagonal, floored at 0.01 so a single-point box still gets a positive radius.
    /// </summary>
    [JsonIgnore] public float Radius => MathF.Max(Size.Length() * 0.5f, 0.01f);

    public static Bounds3 From(IEnumerable<Vector3> points)
    {
        // Starting at opposite infinities lets the first point set both ends.
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        foreach (var p in points)
        {
            if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z))
                throw new InvalidDataException("Mesh contains non-finite coordinates.");
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        // Min stays infinite only if the loop saw no point.
        if (!float.IsFinite(min.X)) throw new InvalidDataException("Mesh has no vertices.");
        return new Bounds3(min, max);
    }
}

public sealed record MeshPart(
    string Name,
    uint LodMask,
    MeshVertex[] Vertices,
    uint[] Indices)
{
    public System.Numerics.Vector2[]? Uv { get; init; }
    public bool OneSided { get; init; }

    /// <summary>
    /// 24 bytes per vertex (two Vector3), 4 per index, 8 per UV; e.g. 100 vertices and 300 indices
    /// without UVs give 3600.
    /// </summary>
    public long CpuBytes => Vertices.Length * 24L + Indices.Length * 4L + (Uv?.Length ?? 0) * 8L;

    public void Validate()
    {
        if (Vertices.Length == 0 || Indices.Length == 0 || Indices.Length % 3 != 0)
            throw new InvalidDataException("Invalid triangle data in " + Name + ".");
        uint n = (uint)Vertices.Length;
        foreach (uint i in Indices) if (i >= n) throw new InvalidDataException("Index outside vertex buffer in " + Name + ".");
        foreach (var v in Vertices)
        {
            if (!float.IsFinite(v.Normal.X) || !float.IsFinite(v.Normal.Y) || !float.IsFinite(v.Normal.Z))
                throw new InvalidDataException("Non-finite normal in " + Name + ".");
            if (!float.IsFinite(v.Position.X) || !float.IsFinite(v.Position.Y) || !float.IsFinite(v.Position.Z))
                throw new InvalidDataException("Non-finite position in " + Name + ".");
        }
    }
}
