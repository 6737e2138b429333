/*
 * Builds a cube spanning -1 to 1 on each axis from six quads, one per face direction. Faces share
 * no vertices, so each corner carries its face's flat normal, giving 24 vertices and 36 indices in
 * one part with LOD mask 1.
 */
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>A single cube. Answers "did the renderer, camera, and shaders work?" with no
/// game data and no parsing - the smallest possible input for the viewer.</summary>
public static class SyntheticMesh
{
    public static MeshAsset Cube()
    {
        var vertices = new List<MeshVertex>();
        var indices = new List<uint>();
        void Quad(Vector3 center, Vector3 uAxis, Vector3 vAxis)
        {
            var normal = Vector3.Cross(uAxis, vAxis);
            var start = (uint)vertices.Count;
            foreach (var corner in new[] { center - uAxis - vAxis, center + uAxis - vAxis, center + uAxis + vAxis, center - uAxis + vAxis })
                vertices.Add(new MeshVertex(corner, normal));
            indices.AddRange([start, start + 1, start + 2, start, start + 2, start + 3]);
        }
        foreach (var axis in new[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ })
        {
            // The second axis only has to avoid being parallel to the face axis. For example, +X
            // uses Y, which gives perp Z and normal Y×Z = X, pointing outward.
            var ortho = MathF.Abs(axis.Y) > 0.5f ? Vector3.UnitX : Vector3.UnitY;
            var perp = Vector3.Cross(axis, ortho);
            Quad(axis, ortho, perp);
        }
        return new MeshAsset(
            "Synthetic / cube",
            "synthetic-v1",
            [new MeshPart("Cube", 1, [.. vertices], [.. indices])],
            new Bounds3(new Vector3(-1f), new Vector3(1f)),
            "Generated in code",
            0);
    }
}
