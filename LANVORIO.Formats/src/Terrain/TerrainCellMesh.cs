/*
 * Reads terrain cell geometry out of a mesh's render blob and writes edited geometry back into it.
 * Read turns each chunk's 16-bit quantized vertices into positions using the header's quantization
 * scale and offset. It finds each chunk's 16-bit indices at the index buffer offset plus that
 * chunk's teOffset. Write works out a new quantization, packs every chunk's vertices into one
 * 256-byte-aligned vertex region followed by the index region, and gives each chunk a copy of the
 * first existing descriptor. It then refreshes bounding boxes, topology, materials and per-axis
 * surface area on the mesh, and both paths call Check to reject other position or index formats.
 */
using System.Buffers.Binary;
using System.IO;
using WolvenKit.RED4.Types;
using static WolvenKit.RED4.Types.Enums;
using Vector3 = System.Numerics.Vector3;
using Vector4 = WolvenKit.RED4.Types.Vector4;

namespace LANVORIO.Formats.Terrain;

/// <summary>
/// The geometry of one terrain cell, read from and written back to the <c>rendRenderMeshBlob</c>
/// its mesh carries.
/// </summary>
public sealed class TerrainCellMesh
{
    /// <summary>
    /// Each chunk's indices address that chunk's own Positions array, not a cell-wide vertex list.
    /// </summary>
    public required ChunkGeometry[] Chunks { get; init; }

    public IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> Triangles()
    {
        foreach (var chunk in Chunks)
        {
            // The t + 2 bound drops trailing indices that do not form a full triangle; 7 indices
            // yield two triangles.
            for (var t = 0; t + 2 < chunk.Indices.Length; t += 3)
                yield return (
                    chunk.Positions[chunk.Indices[t]],
                    chunk.Positions[chunk.Indices[t + 1]],
                    chunk.Positions[chunk.Indices[t + 2]]);
        }
    }

    public static TerrainCellMesh Read(CMesh mesh)
    {
        var blob = Blob(mesh);
        var header = blob.Header;
        var buffer = blob.RenderBuffer.Buffer.GetBytes();

        var scale = new Vector3(
            (float)header.QuantizationScale.X,
            (float)header.QuantizationScale.Y,
            (float)header.QuantizationScale.Z);
        var origin = new Vector3(
            (float)header.QuantizationOffset.X,
            (float)header.QuantizationOffset.Y,
            (float)header.QuantizationOffset.Z);

        var chunks = new ChunkGeometry[header.RenderChunkInfos.Count];
        for (var c = 0; c < chunks.Length; c++)
        {
            var info = header.RenderChunkInfos[c];
            Check(info);

            // Vertices are 8 bytes each, starting at the first stream's byte offset; only the
            // first three shorts (X, Y, Z) are read and the fourth is skipped.
            var vertexBase = (int)(uint)info.ChunkVertices.ByteOffsets[0];
            var positions = new Vector3[(ushort)info.NumVertices];
            for (var v = 0; v < positions.Length; v++)
            {
                var at = vertexBase + v * 8;
                var q = buffer.AsSpan(at);
                // A stored 16383 unpacks to about 0.5, so with a scale of 100 and an origin of 10
                // that coordinate becomes about 60.
                positions[v] = origin + scale * new Vector3(
                    Unpack(BinaryPrimitives.ReadInt16LittleEndian(q)),
                    Unpack(BinaryPrimitives.ReadInt16LittleEndian(q[2..])),
                    Unpack(BinaryPrimitives.ReadInt16LittleEndian(q[4..])));
            }

            // chunkIndices.teOffset is measured from the start of the index buffer, not from
            // the start of this chunk's vertices.
            var indexBase = (int)(header.IndexBufferOffset + info.ChunkIndices.TeOffset);
            var indices = new ushort[(uint)info.NumIndices];
            for (var i = 0; i < indices.Length; i++)
                indices[i] = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(indexBase + i * sizeof(ushort)));

            chunks[c] = new ChunkGeometry(positions, indices);
        }

        return new TerrainCellMesh { Chunks = chunks };
    }

    /// <summary>
    /// Rewrites the index and vertex buffers and the metadata that describes them:
    /// per-chunk offsets, quantization, bounding boxes, and the topology/material arrays.
    /// The vertex layout and index element width are left untouched.
    /// </summary>
    public static void Write(CMesh mesh, IReadOnlyList<ChunkGeometry> chunks)
    {
        // The first descriptor is the template for every chunk, so an empty list would leave
        // nothing to describe.
        if (chunks.Count == 0)
            throw new ArgumentException("A terrain cell needs at least one chunk.");

        var blob = Blob(mesh);
        var header = blob.Header;
        // Every new descriptor is a deep copy of this one, so its vertex layout and index type
        // apply to all chunks; Check confirms they match the format Write packs.
        var template = header.RenderChunkInfos[0];
        Check(template);

        var lowerBound = new Vector3(float.MaxValue);
        var upperBound = new Vector3(float.MinValue);
        foreach (var chunk in chunks)
        {
            // The limit follows from 16-bit indices and the ushort NumVertices field; rejecting
            // empty chunks also guarantees the bounds below end up finite.
            if (chunk.Positions.Length > 65535 || chunk.Positions.Length == 0)
                throw new ArgumentException("A terrain chunk holds 1 to 65,535 vertices.");

            foreach (var p in chunk.Positions)
            {
                lowerBound = Vector3.Min(lowerBound, p);
                upperBound = Vector3.Max(upperBound, p);
            }
        }

        // Offset and scale map every position into [-1, 1]; the 0.001 floor keeps a flat axis,
        // such as a level Z, from dividing by zero.
        var offset = (lowerBound + upperBound) / 2;
        var scale = Vector3.Max(
            (upperBound - lowerBound) / 2, new Vector3(0.001f));

        // The cell is centred at zero horizontally, with a half-width of at least 64 on each
        // horizontal axis.
        offset.X = 0;
        offset.Y = 0;
        // With the offset at zero, X spanning -30..50 gives a scale of 64, while -100..20 gives
        // 100.
        scale.X = Math.Max(64, MathF.Max(MathF.Abs(lowerBound.X), MathF.Abs(upperBound.X)));
        scale.Y = Math.Max(64, MathF.Max(MathF.Abs(lowerBound.Y), MathF.Abs(upperBound.Y)));

        var chunkVertexCount = chunks.Sum(c => c.Positions.Length);
        var chunkIndexCount = chunks.Sum(c => c.Indices.Length);
        var vertexByteCount = chunkVertexCount * 8;

        // Padding rounds the vertex region up to a multiple of 256: 100 vertices take 800 bytes
        // and pad to 1024, which becomes IndexBufferOffset, while VertexBufferSize keeps the
        // unpadded 800.
        var vertexBufferSize = (vertexByteCount + 255) / 256 * 256;
        var indexBufferSize = chunkIndexCount * sizeof(ushort);
        var buffer = new byte[vertexBufferSize + indexBufferSize];

        var vertexAt = 0;
        var indexAt = 0;
        var descriptors = new CArray<rendChunk>();
        var boxes = new List<Box>();
        foreach (var chunk in chunks)
        {
            var chunkLo = new Vector3(float.MaxValue);
            var chunkHi = new Vector3(float.MinValue);

            for (var v = 0; v < chunk.Positions.Length; v++)
            {
                var p = chunk.Positions[v];
                chunkLo = Vector3.Min(chunkLo, p);
                chunkHi = Vector3.Max(chunkHi, p);

                var q = (p - offset) / scale;
                var at = vertexAt + v * 8;
                var destination = buffer.AsSpan(at);
                BinaryPrimitives.WriteInt16LittleEndian(destination, Pack(q.X));
                BinaryPrimitives.WriteInt16LittleEndian(destination[2..], Pack(q.Y));
                BinaryPrimitives.WriteInt16LittleEndian(destination[4..], Pack(q.Z));
                // The fourth component is written as short.MaxValue, which reads back as 1.0 once
                // normalized.
                BinaryPrimitives.WriteInt16LittleEndian(destination[6..], short.MaxValue);
            }

            // Indices are copied unchanged because each chunk's vertices get their own byte
            // offset, so chunk-local indices stay valid.
            for (var i = 0; i < chunk.Indices.Length; i++)
                BinaryPrimitives.WriteUInt16LittleEndian(
                    buffer.AsSpan(vertexBufferSize + indexAt + i * sizeof(ushort)), chunk.Indices[i]);

            var info = (rendChunk)template.DeepCopy();
            info.ChunkVertices.ByteOffsets[0] = (uint)vertexAt;

            // `teOffset` is measured from the start of the index buffer.
            info.ChunkIndices.TeOffset = (uint)indexAt;
            info.NumVertices = (ushort)chunk.Positions.Length;
            info.NumIndices = (uint)chunk.Indices.Length;

            descriptors.Add(info);
            boxes.Add(Box(chunkLo, chunkHi));

            // The cursors advance by whole chunks, so each chunk's data sits directly after the
            // previous chunk's in its region.
            vertexAt += chunk.Positions.Length * 8;
            indexAt += chunk.Indices.Length * sizeof(ushort);
        }

        // The new buffer keeps the flags of the buffer it replaces.
        var previousFlags = blob.RenderBuffer.Buffer.Flags;
        blob.RenderBuffer = new DataBuffer(buffer);
        blob.RenderBuffer.Buffer.Flags = previousFlags;

        header.RenderChunkInfos = descriptors;

        // One empty topology entry per chunk keeps this array's length equal to the descriptor
        // count.
        var topology = new CArray<rendTopologyData>();
        for (var c = 0; c < chunks.Count; c++)
            topology.Add(new rendTopologyData());
        header.Topology = topology;

        // Scale carries W = 0 and offset carries W = 1, so a W-aware transform treats the offset
        // as a point.
        header.QuantizationScale = new Vector4 { X = scale.X, Y = scale.Y, Z = scale.Z, W = 0 };
        header.QuantizationOffset = new Vector4 { X = offset.X, Y = offset.Y, Z = offset.Z, W = 1 };

        header.VertexBufferSize = (uint)vertexByteCount;
        header.IndexBufferOffset = (uint)vertexBufferSize;
        header.IndexBufferSize = (uint)indexBufferSize;

        // The mesh box uses the true position bounds, not the widened horizontal quantization
        // range.
        mesh.BoundingBox = Box(lowerBound, upperBound);

        foreach (var parameter in mesh.Parameters)
        {
            // Each terrain parameter gets its own new array of the per-chunk boxes, in the same
            // order as the descriptors.
            if (parameter.Chunk is meshMeshParamTerrain terrain)
            {
                var boundingBoxes = new CArray<Box>();
                foreach (var box in boxes)
                    boundingBoxes.Add(box);
                terrain.ChunkBoundingBoxes = boundingBoxes;
            }
        }

        foreach (var appearance in mesh.Appearances)
        {
            if (appearance.Chunk is not meshMeshAppearance a)
                continue;

            // Every chunk reuses the appearance's first material, or "Terrain_material" when the
            // appearance lists none.
            var material = a.ChunkMaterials.Count > 0 ? a.ChunkMaterials[0] : (CName)"Terrain_material";
            var materials = new CArray<CName>();
            for (var c = 0; c < chunks.Count; c++)
                materials.Add(material);
            a.ChunkMaterials = materials;
        }

        // Half the summed cross-product magnitude per triangle, per axis.
        var surface = Vector3.Zero;
        foreach (var chunk in chunks)
        {
            for (var t = 0; t + 2 < chunk.Indices.Length; t += 3)
            {
                var a = chunk.Positions[chunk.Indices[t]];
                // Triangle (0,0,0), (2,0,0), (0,2,0) has cross product (0,0,4), so it adds 2 to Z
                // and nothing to X or Y.
                surface += Vector3.Abs(Vector3.Cross(
                    chunk.Positions[chunk.Indices[t + 1]] - a,
                    chunk.Positions[chunk.Indices[t + 2]] - a)) / 2;
            }
        }

        mesh.SurfaceAreaPerAxis = new WolvenKit.RED4.Types.Vector3
        {
            X = surface.X,
            Y = surface.Y,
            Z = surface.Z,
        };

    }

    /// <summary>
    /// Both corners carry W = 1.
    /// </summary>
    private static Box Box(Vector3 min, Vector3 max) => new()
    {
        Min = new Vector4 { X = min.X, Y = min.Y, Z = min.Z, W = 1 },
        Max = new Vector4 { X = max.X, Y = max.Y, Z = max.Z, W = 1 },
    };

    /// <summary>
    /// A mesh with no render blob, or one of another type, throws InvalidDataException.
    /// </summary>
    private static rendRenderMeshBlob Blob(CMesh mesh) =>
        mesh.RenderResourceBlob?.Chunk as rendRenderMeshBlob
        ?? throw new InvalidDataException("The terrain cell has no render blob.");

    private static void Check(rendChunk chunk)
    {
        // Only the first layout element is checked, and it must be the position.
        var position = chunk.ChunkVertices.VertexLayout.Elements[0];
        if (position.Usage != GpuWrapApiVertexPackingePackingUsage.VPU_Position ||
            position.Type != GpuWrapApiVertexPackingePackingType.VPT_Short4_norm)
            throw new NotSupportedException("The terrain cell's positions are not 16-bit normalized.");

        if (chunk.ChunkIndices.Pe != GpuWrapApieIndexBufferChunkType.IBCT_Uint16)
            throw new NotSupportedException("The terrain cell's indices are not 16-bit.");
    }

    /// <summary>
    /// -32768 divided by 32767 falls just below -1, so the result is clamped to -1.
    /// </summary>
    private static float Unpack(short value) => Math.Max(value / (float)short.MaxValue, -1);
    /// <summary>
    /// The range is clamped to ±32767 so it stays symmetric; 0.5 scales to 16383.5, which rounds to
    /// 16384.
    /// </summary>
    private static short Pack(float value) => (short)Math.Clamp(
        MathF.Round(value * short.MaxValue), short.MinValue + 1, short.MaxValue);

    public sealed record ChunkGeometry(Vector3[] Positions, ushort[] Indices);
}
