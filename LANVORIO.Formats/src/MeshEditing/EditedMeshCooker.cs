using LANVORIO.Core;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Formats.CustomMeshes;
using SharpGLTF.Schema2;
using WolvenKit.Common;
using WolvenKit.Common.Model.Arguments;
using WolvenKit.Common.Services;
using WolvenKit.Core.Interfaces;
using WolvenKit.Core.Services;
using WolvenKit.Modkit.RED4;
using WolvenKit.Modkit.RED4.Tools;
using WolvenKit.RED4.CR2W;
using WolvenKit.RED4.Types;
using Vec2 = System.Numerics.Vector2;
using Vec3 = System.Numerics.Vector3;
using Vec4 = System.Numerics.Vector4;

namespace LANVORIO.Formats.MeshEditing;

/// <summary>The seam between <see cref="EditableMesh"/> and the engine: rebuild each chunk from the edited geometry, keep the original's metadata, then cook and read it back. Never writes the game's own archives.</summary>
/// <remarks>ModTools.ImportMesh imports the .glb into the original's CR2W, and MeshTools.GetMeshesinfo with MeshTools.ContainRawMesh read the chunks back for verification.</remarks>
public static class EditedMeshCooker
{
    /// <summary>The cook format's version, mixed into the geometry hash.</summary>
    public const int Format = 2;

    /// <summary>Builds the custom .mesh for an edit.</summary>
    /// <param name="identity">Mixed into the GeometryHash so that each edit is its own mesh.</param>
    public static byte[] Cook(GameArchiveIndex index, string sourcePath, EditableMesh edited, string workDirectory, string identity)
    {
        // A part whose faces were all deleted gets no chunk.
        var parts = edited.Parts.Where(p => p.TriangleCount > 0).Select(Compact).ToList();
        // An empty list would otherwise produce a mesh with no render chunks.
        if (parts.Count == 0) throw new InvalidDataException("Every face of the mesh was deleted: delete the object instead.");

        using var original = index.ReadFile(sourcePath) ?? throw new FileNotFoundException("The edited mesh's original is not in the game's archives.", sourcePath);
        if (original.RootChunk is not CMesh mesh || mesh.RenderResourceBlob?.Chunk is not rendRenderMeshBlob blob) throw new InvalidDataException("The edited mesh's original has no render data.");

        var originals = blob.Header.RenderChunkInfos.ToArray();
        // The infos are copied first because the list is rebuilt in part order and part.Chunk
        // still indexes the old layout.
        blob.Header.RenderChunkInfos.Clear();
        foreach (var part in parts)
        {
            // A negative or out-of-range source chunk yields null, which picks the default mask
            // below.
            var source = part.Chunk >= 0 && part.Chunk < originals.Length ? originals[part.Chunk] : null;
            // Each chunk keeps its source chunk's render mask, or renders in scene and shadows when the source is unknown; only LOD 0 is written.
            blob.Header.RenderChunkInfos.Add(new rendChunk { RenderMask = source?.RenderMask ?? (CBitField<Enums.EMeshChunkFlags>)(Enums.EMeshChunkFlags.MCF_RenderInScene | Enums.EMeshChunkFlags.MCF_RenderInShadows), LodMask = 1 });
        }

        // Each kept part takes its source chunk's material; the chunk number is clamped so it cannot walk off the end of the array.
        foreach (var appearance in mesh.Appearances.Select(a => a.Chunk).OfType<meshMeshAppearance>())
        {
            var old = appearance.ChunkMaterials.ToArray();
            var materials = new CArray<CName>();
            // With no materials at all, every chunk is named "default". Otherwise an out-of-range
            // chunk reuses the nearest end of the list.
            foreach (var part in parts) materials.Add(old.Length == 0 ? (CName)"default" : old[Math.Clamp(part.Chunk, 0, old.Length - 1)]);
            appearance.ChunkMaterials = materials;
        }

        // Only LOD 0 is kept, matching the LodMask of 1 on every chunk.
        mesh.LodLevelInfo = [0f];
        blob.Header.RenderLODs = [0f];
        // The original's topology describes geometry that no longer exists.
        blob.Header.Topology.Clear();
        blob.Header.TopologyData.Clear();
        blob.Header.TopologyMetadata.Clear();
        blob.Header.OpacityMicromaps.Clear();

        // Garment, cloth and terrain parameters are bound to the original's vertices, so they are dropped.
        foreach (var parameter in mesh.Parameters.ToArray())
        {
            // Iterating a copy allows removal from the live list.
            if (parameter.Chunk is meshMeshParamGarmentSupport or meshMeshParamCloth or meshMeshParamCloth_Graphical or meshMeshParamTerrain) mesh.Parameters.Remove(parameter);
        }

        Directory.CreateDirectory(workDirectory);
        // A fresh name per cook keeps concurrent cooks in one work directory from overwriting each
        // other's glb.
        var glb = Path.Combine(workDirectory, $"edit-{Guid.NewGuid():N}.glb");
        try
        {
            WriteGlb(parts, glb);

            using var cr2w = new MemoryStream();
            cr2w.Write(CustomCr2w.Write(mesh));
            cr2w.Position = 0;

            // No game data files: only the CR2W reader and the glb importer are needed.
            var logger = new CookLogger();
            var hash = new HashService(false);
            var hook = new HookService();
            var tools = new ModTools(logger, null, hash, new Red4ParserService(hash, logger, hook), null, hook);
            // Materials are not imported, so the remapped ChunkMaterials above survive the import.
            var args = new GltfImportArgs { ImportMaterials = false, OverrideMeshNameWithNodeName = true, FillEmpty = false, ImportGarmentSupport = false };
            if (!tools.ImportMesh(new FileInfo(glb), cr2w, args)) throw new InvalidDataException("WolvenKit could not write the edited geometry." + (logger.Errors.Count > 0 ? " " + string.Join(" ", logger.Errors) : ""));

            // The importer rewrote the stream in place, so it is re-read to get the imported
            // geometry.
            using var updated = CustomCr2w.Read(cr2w.ToArray());
            if (updated.RootChunk is not CMesh result || result.RenderResourceBlob.Chunk is not rendRenderMeshBlob rewritten) throw new InvalidDataException("The edited mesh has no render data.");
            // The glb was written in part order, so the import must yield exactly one chunk per part.
            if (rewritten.Header.RenderChunkInfos.Count != parts.Count) throw new InvalidDataException($"The edited mesh has {rewritten.Header.RenderChunkInfos.Count} chunks for {parts.Count} parts.");
            // Set after import so the importer's own value does not replace it.
            result.SurfaceAreaPerAxis = SurfaceArea(parts);
            // The source path and the identity make each edit its own geometry.
            result.GeometryHash = CustomMeshInfo.Fnv1a64($"{sourcePath}|{identity}|{Format}");

            var bytes = CustomCr2w.Write(result);
            // Verification reads the final bytes, so anything the last write loses is caught
            // before returning.
            Verify(bytes, parts);
            return bytes;
        }
        finally
        {
            // Cleanup only: a file held open elsewhere must not fail a cook that already succeeded.
            try { File.Delete(glb); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Drops the vertices no triangle of the part uses and renumbers its indices.</summary>
    private static EditablePart Compact(EditablePart part)
    {
        // -1 marks a vertex that no triangle uses.
        var map = new int[part.VertexCount];
        Array.Fill(map, -1);
        var kept = new List<int>();
        foreach (var index in part.Indices)
        {
            // New numbers follow the order of first use in the index list, so the output is
            // deterministic. An index at or past VertexCount throws here.
            if (map[index] < 0) { map[index] = kept.Count; kept.Add(index); }
        }

        return new EditablePart
        {
            Name = part.Name,
            Chunk = part.Chunk,
            LodMask = 1,
            Positions = kept.Select(v => part.Positions[v]).ToList(),
            Normals = kept.Select(v => part.Normals[v]).ToList(),
            Tangents = part.Tangents is null ? null : kept.Select(v => part.Tangents[v]).ToList(),
            Uv0 = kept.Select(v => part.Uv0[v]).ToList(),
            Uv1 = part.Uv1 is null ? null : kept.Select(v => part.Uv1[v]).ToList(),
            Colors = part.Colors is null ? null : kept.Select(v => part.Colors[v]).ToList(),
            Indices = part.Indices.Select(v => map[v]).ToList(),
        };
    }

    internal static void WriteGlb(IReadOnlyList<EditablePart> parts, string path)
    {
        var model = ModelRoot.CreateModel();
        var scene = model.UseScene("scene");
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            // Zero-padded names keep lexical order equal to part order up to 10000 parts.
            // OverrideMeshNameWithNodeName takes chunk names from these node names.
            var name = $"piece_{i:0000}";
            var primitive = model.CreateMesh(name).CreatePrimitive()
                .WithVertexAccessor("POSITION", part.Positions.ToArray())
                .WithVertexAccessor("NORMAL", part.Normals.ToArray())
                .WithVertexAccessor("TANGENT", (part.Tangents ?? Tangents(part)).ToArray())
                .WithVertexAccessor("TEXCOORD_0", part.Uv0.ToArray());
            // Only the second UV set has its V flipped to 1 - V; the first set is written as
            // stored.
            if (part.Uv1 is not null) primitive.WithVertexAccessor("TEXCOORD_1", part.Uv1.Select(u => new Vec2(u.X, 1 - u.Y)).ToArray());
            // Colours are clamped into 0..1 per channel before export.
            if (part.Colors is not null) primitive.WithVertexAccessor("COLOR_0", part.Colors.Select(c => Vec4.Clamp(c, Vec4.Zero, Vec4.One)).ToArray());

            var indices = part.Indices.ToArray();
            // Swaps the first two corners of every triangle, which reverses its winding before
            // export. Trailing indices that do not make a whole triangle are left untouched.
            for (var corner = 0; corner + 2 < indices.Length; corner += 3) (indices[corner], indices[corner + 1]) = (indices[corner + 1], indices[corner]);
            primitive.WithIndicesAccessor(PrimitiveType.TRIANGLES, indices);
            // Mesh i is the one created in this iteration, since one mesh is created per part.
            scene.CreateNode(name).Mesh = model.LogicalMeshes[i];
        }
        model.SaveGLB(path);
    }

    private static List<Vec4> Tangents(EditablePart part)
    {
        var accumulated = new Vec3[part.VertexCount];
        for (var t = 0; t < part.TriangleCount; t++)
        {
            var (i0, i1, i2) = part.Triangle(t);
            var edge1 = part.Positions[i1] - part.Positions[i0];
            var edge2 = part.Positions[i2] - part.Positions[i0];
            var uv1 = part.Uv0[i1] - part.Uv0[i0];
            var uv2 = part.Uv0[i2] - part.Uv0[i0];
            var determinant = uv1.X * uv2.Y - uv2.X * uv1.Y;
            // A zero UV determinant (unmapped or collapsed UVs) falls back to the first edge, so a
            // tangent is still accumulated. The per-vertex pass orthogonalises it later.
            var tangent = MathF.Abs(determinant) > 1e-12f ? (edge1 * uv2.Y - edge2 * uv1.Y) / determinant : edge1;
            accumulated[i0] += tangent;
            accumulated[i1] += tangent;
            accumulated[i2] += tangent;
        }

        var result = new List<Vec4>(part.VertexCount);
        for (var v = 0; v < part.VertexCount; v++)
        {
            var normal = part.Normals[v];
            // Gram-Schmidt against the normal so a degenerate or unmapped vertex still yields a unit tangent.
            var orthogonal = accumulated[v] - normal * Vec3.Dot(normal, accumulated[v]);
            // The helper axis is Y unless the normal is nearly parallel to it, so the cross
            // product never collapses to zero.
            if (orthogonal.LengthSquared() < 1e-12f) orthogonal = Vec3.Cross(MathF.Abs(normal.Y) < 0.9f ? Vec3.UnitY : Vec3.UnitX, normal);
            // Handedness is always written as +1, and the result is unit length.
            result.Add(new Vec4(Vec3.Normalize(orthogonal), 1));
        }
        return result;
    }

    /// <remarks>Each axis sums the absolute components of half of every face's cross product, with the Y and Z sums exchanged.</remarks>
    private static Vector3 SurfaceArea(IEnumerable<EditablePart> parts)
    {
        double x = 0, half = 0, y = 0;
        foreach (var part in parts)
        {
            for (var t = 0; t < part.TriangleCount; t++)
            {
                var cross = part.FaceCross(t) * 0.5f;
                x += Math.Abs(cross.X);
                half += Math.Abs(cross.Z);
                y += Math.Abs(cross.Y);
            }
        }

        // Y receives the Z sum and Z the Y sum.
        return new Vector3 { X = (float)x, Y = (float)half, Z = (float)y };
    }

    /// <summary>Every written chunk must read back with its own geometry and a material for itself.</summary>
    private static void Verify(byte[] bytes, IReadOnlyList<EditablePart> parts)
    {
        using var file = CustomCr2w.Read(bytes);
        if (file.RootChunk is not CMesh mesh || mesh.RenderResourceBlob?.Chunk is not rendRenderMeshBlob blob) throw new InvalidDataException("The edited mesh cannot be read back.");

        var info = MeshTools.GetMeshesinfo(blob, mesh, string.Empty);
        using var data = new MemoryStream(blob.RenderBuffer.Buffer.GetBytes());
        var chunks = MeshTools.ContainRawMesh(data, info, false, ulong.MaxValue, false, string.Empty);
        if (chunks.Count != parts.Count) throw new InvalidDataException($"The edited mesh holds {chunks.Count} chunks instead of {parts.Count}.");

        for (var i = 0; i < chunks.Count; i++)
        {
            // A chunk read back without positions or indices counts as zero, which then fails the
            // check.
            var vertices = chunks[i].positions?.Length ?? 0;
            var indices = chunks[i].indices?.Length ?? 0;
            // A chunk may read back a few of its last triangles short, but never a vertex.
            if (!PartIntact(vertices, indices, parts[i].VertexCount, parts[i].Indices.Count)) throw new InvalidDataException($"Part {i} of the edited mesh lost geometry ({vertices} vertices and {indices} indices written, {parts[i].VertexCount} and {parts[i].Indices.Count} expected).");
        }

        foreach (var appearance in mesh.Appearances.Select(a => a.Chunk).OfType<meshMeshAppearance>())
        {
            // Every appearance must name exactly one material per chunk read back.
            if (appearance.ChunkMaterials.Count != chunks.Count) throw new InvalidDataException($"The appearance {appearance.Name} does not cover every chunk of the edited mesh.");
        }
    }

    /// <summary>A chunk counts as read back intact with every expected vertex, whole triangles and no more than its expected indices: the triangles lost may be no more than the larger of 0.5% of its triangles and the smaller of four triangles and 2% of them.</summary>
    internal static bool PartIntact(int vertices, int indices, int expectedVertices, int expectedIndices)
    {
        // Any vertex difference, a partial triangle or extra indices fails at once.
        if (vertices != expectedVertices || indices % 3 != 0 || indices > expectedIndices) return false;
        var lostTriangles = (expectedIndices - indices) / 3.0;
        var budgetTriangles = expectedIndices / 3.0;
        // With 900 expected indices (300 triangles) the budget is max(1.5, min(4, 6)) = 4
        // triangles. With 1000 triangles it is max(5, 4) = 5. With 10 triangles it is max(0.05,
        // 0.2) = 0.2, so no loss at all is tolerated.
        return lostTriangles <= Math.Max(budgetTriangles * 0.005, Math.Min(4, budgetTriangles * 0.02));
    }

    /// <remarks>Keeps WolvenKit's errors for the exception message and drops every other diagnostic.</remarks>
    private sealed class CookLogger : ILoggerService
    {
        public List<string> Errors { get; } = [];
        public LoggerVerbosity LoggerVerbosity { get; private set; }
        public void SetLoggerVerbosity(LoggerVerbosity verbosity) => LoggerVerbosity = verbosity;
        public void Info(string s) { }
        public void Warning(string s) { }
        public void Error(string s) => Errors.Add(s);
        public void Error(Exception exception) => Errors.Add(exception.Message);
        public void Success(string s) { }
        public void Debug(string s) { }
    }
}
