/*
 * Turns a static mesh resource into an EditableMesh. Read rejects meshes that have no render blob
 * or any nonzero bone weight, then unpacks the raw vertex buffer into per-submesh containers. It
 * keeps only containers that have both positions and indices, and by default only those at the
 * lowest LOD among them. Missing normals are rebuilt by Recalculate, and UVs go through Editor.
 * The returned index map relates each source chunk to its geometry-bearing part, including chunks
 * whose LOD was skipped.
 */
using System.Numerics;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using LANVORIO.Core.MeshEditing;
using WolvenKit.Modkit.RED4.GeneralStructs;
using WolvenKit.Modkit.RED4.Tools;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

public static class EditableMeshReader
{
    /// <summary>
    /// Pulls a *.mesh apart into something we can edit. Returns the editable geometry, the number
    /// of source chunks, the appearance names and, per source chunk, its index among the chunks
    /// that hold geometry (-1 for empty chunks).
    /// </summary>
    public static (EditableMesh Mesh, int ChunkCount, string[] Appearances, int[] PartBySourceChunk) Read(
        CMesh mesh, bool allLods = false, CancellationToken cancellation = default)
    {
        if (mesh.RenderResourceBlob?.Chunk is not rendRenderMeshBlob blob)
        {
            throw new NotSupportedException("This mesh has no static geometry.");
        }
        var info = MeshTools.GetMeshesinfo(blob, mesh, "");

        // Any bone weights mean the mesh is skinned.
        if (info.weightCounts.Any(w => w != 0))
        {
            throw new NotSupportedException("Skinned meshes (characters, clothes, animated props) cannot be edited in place.");
        }

        using var mem = new MemoryStream(blob.RenderBuffer.Buffer.GetBytes());
        var containers = MeshTools.ContainRawMesh(mem, info, false, ulong.MaxValue, false, "");

        // Default LOD = lowest LOD number among submeshes that have geometry.
        var defaultLod = containers
            .Where(r => r.positions?.Length > 0 && r.indices?.Length > 0)
            .Select(r => r.lod)
            .DefaultIfEmpty(1u)
            .Min();

        var result = new EditableMesh();
        var partIndex = new int[containers.Count];
        int part = 0;
        for (var i = 0; i < containers.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            var r = containers[i];
            // -1 stays for chunks that lack positions or indices.
            partIndex[i] = -1;
            if (r.positions is not { Length: > 0 } || r.indices is not { Length: > 0 })
                continue;

            // The part counter advances for every chunk with geometry before the LOD filter. For
            // example, geometry chunks at LODs 1, 2, 1 get indices 0, 1, 2, but only parts 0 and 2
            // are added when allLods is false.
            partIndex[i] = part++;
            if (!allLods && r.lod != defaultLod)
                continue;

            var n = r.positions.Length;
            // Chunk keeps the source container index. Normals are recalculated when their count
            // differs from the vertex count. Missing UV0 becomes zeros, while missing tangents,
            // UV1 and colors stay null. LodMask is 1 unless allLods is set.
            result.Parts.Add(new EditablePart
            {
                Name = r.name ?? $"submesh_{i:00}",
                Chunk = i,
                LodMask = allLods ? r.lod : 1,
                Positions = [.. r.positions],
                Normals = r.normals?.Length == n
                    ? r.normals.Select(v => EditablePart.Unit(v)).ToList()
                    : Recalculate(r.positions, r.indices),
                Tangents = r.tangents?.Length == n ? [.. r.tangents] : null,
                // Texture coordinates are flipped vertically for editing.
                Uv0 = r.texCoords0?.Length == n
                    ? r.texCoords0.Select((Func<Vector2, Vector2>)Editor).ToList()
                    : Enumerable.Repeat(Vector2.Zero, n).ToList(),
                Uv1 = r.texCoords1?.Length == n
                    ? r.texCoords1.Select((Func<Vector2, Vector2>)Editor).ToList()
                    : null,
                Colors = r.colors0?.Length == n ? [.. r.colors0] : null,
                Indices = [.. r.indices.Select(i => (int)i)],
            });
        }
        // Reached when no container had geometry at the chosen LOD or any LOD.
        if (result.Parts.Count == 0)
        {
            throw new NotSupportedException("The mesh has no triangles to edit.");
        }

        // Only appearance chunks of type meshMeshAppearance are listed, so the array may be
        // shorter than mesh.Appearances.
        var appearances = mesh.Appearances.Select(a => a.Chunk).OfType<meshMeshAppearance>()
            .Select(a => a.Name.ToString() ?? "default").ToArray();
        return (result, containers.Count, appearances, partIndex);
    }

    /// <summary>
    /// Maps v to 1 - v, so 0.25 becomes 0.75. Applying it twice restores the original value.
    /// </summary>
    private static Vector2 Editor(Vector2 raw) => new(raw.X, 1f - raw.Y);

    /// <summary>Area-weighted smooth normals from the triangle list.</summary>
    private static List<Vector3> Recalculate(Vector3[] positions, uint[] indices)
    {
        var sums = new Vector3[positions.Length];
        // The t + 2 test drops trailing indices that do not form a whole triangle. The cross
        // product's length is twice the triangle's area, which weights larger faces more. Vertices
        // used by no triangle keep a zero sum.
        for (var t = 0; t + 2 < indices.Length; t += 3)
        {
            var a = positions[indices[t]];
            var cross = Vector3.Cross(positions[indices[t + 1]] - a, positions[indices[t + 2]] - a);
            sums[indices[t]] += cross;
            sums[indices[t + 1]] += cross;
            sums[indices[t + 2]] += cross;
        }
        return sums.Select(s => EditablePart.Unit(s)).ToList();
    }
}
