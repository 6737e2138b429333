// Stand-in for the WolvenKit mod kit (mesh tools, glTF import, services and logger). It does not read the game's
// meshes: render buffers use the stand-in's own layout, which a rendChunk describes:
// - ChunkVertices.ByteOffsets[0]: positions, four signed 16-bit values each (x, y, z, w), normalized to [-1, 1] and
//   mapped by the header's QuantizationOffset + QuantizationScale * value;
// - ByteOffsets[1..5] (0 = absent): normals (3 floats), tangents (4 floats), UV0 (2 floats), UV1 (2 floats), colours (4 floats);
// - indices: 16-bit, at the header's IndexBufferOffset + ChunkIndices.TeOffset, NumIndices of them;
// - a chunk's LOD is the lowest set bit of its LodMask, counted from 1.
// The buffers are in the game's axes (Z up); the mesh tools hand positions, normals and tangents in glTF's (Y up: the
// game's (x, y, z) is (x, z, -y)), and the writer takes them back.
// The glTF import takes the meshes of the file's nodes in order, one chunk per primitive, flips V of the first UV set
// and swaps the first two corners of each triangle; the glTF export does the reverse for positions and triangles.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using SharpGLTF.Schema2;
using WolvenKit.Common.Model.Arguments;
using WolvenKit.Common.Services;
using WolvenKit.Core.Interfaces;
using WolvenKit.Core.Services;
using WolvenKit.Modkit.RED4.GeneralStructs;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.CR2W;
using WolvenKit.RED4.Types;
using static WolvenKit.RED4.Types.Enums;
using RedVector4 = WolvenKit.RED4.Types.Vector4;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace WolvenKit.Core.Interfaces
{
    public enum LoggerVerbosity { }

    /// <summary>
    /// Only Warning and the two Error overloads exist here. WolvenKit's logger interface declares
    /// more, such as Info and Success, so code that calls those will not build against this stub.
    /// </summary>
    public interface ILoggerService
    {
        void Warning(string s);
        void Error(string s);
        void Error(Exception exception);
    }
}

namespace WolvenKit.Core.Services
{
    public class HookService { }
}

namespace WolvenKit.RED4.CR2W
{
    /// <summary>
    /// The three arguments are taken and dropped, and the class has no members. In WolvenKit this
    /// service reads CR2W files; here it only lets ModTools be constructed.
    /// </summary>
    public class Red4ParserService(HashService hashService, ILoggerService loggerService, HookService hookService) { }
}

namespace WolvenKit.Common.Model.Arguments
{
    public class GltfImportArgs
    {
        public bool FillEmpty { get; set; }
        public bool ImportGarmentSupport { get; set; }
        public bool ImportMaterials { get; set; }
        public bool OverrideMeshNameWithNodeName { get; set; }
    }
}

namespace WolvenKit.Modkit.RED4.GeneralStructs
{
    /// <summary>Per chunk: vertex, index and weight counts and the LOD.</summary>
    public class MeshesInfo
    {
        public uint[] vertCounts = [];
        public uint[] indCounts = [];
        public uint[] weightCounts = [];
        public uint[] LODLvl = [];
        internal rendRenderMeshBlobHeader Header;
    }

    public class RawMeshContainer
    {
        public string name;
        public uint lod;
        public Vector3[] positions;
        public Vector3[] normals;
        public Vector4[] tangents;
        public Vector2[] texCoords0;
        public Vector2[] texCoords1;
        public Vector4[] colors0;
        public uint[] indices;
    }
}

namespace WolvenKit.Modkit.RED4.Tools
{
    public static class MeshTools
    {
        private static readonly int[] Strides = [8, 12, 16, 8, 8, 16];

        public static MeshesInfo GetMeshesinfo(rendRenderMeshBlob blob, CMesh mesh, string path = "")
        {
            var chunks = blob.Header.RenderChunkInfos;
            // weightCounts comes back all zero and path is ignored here, whereas WolvenKit reads
            // each chunk's skinning weight counts from the mesh's own vertex layout.
            return new MeshesInfo
            {
                Header = blob.Header,
                vertCounts = [.. chunks.Select(c => (uint)(ushort)c.NumVertices)],
                indCounts = [.. chunks.Select(c => (uint)c.NumIndices)],
                weightCounts = new uint[chunks.Count],
                LODLvl = [.. chunks.Select(c => Lod(c.LodMask))],
            };
        }

        public static List<RawMeshContainer> ContainRawMesh(Stream stream, MeshesInfo info, bool lod0Only, ulong chunkMask = ulong.MaxValue, bool mergeMeshes = false, string name = "")
        {
            var bytes = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(bytes);
            var buffer = bytes.ToArray();
            var header = info.Header;
            var scale = new Vector3(header.QuantizationScale.X, header.QuantizationScale.Y, header.QuantizationScale.Z);
            var offset = new Vector3(header.QuantizationOffset.X, header.QuantizationOffset.Y, header.QuantizationOffset.Z);
            List<RawMeshContainer> result = [];
            for (int c = 0; c < header.RenderChunkInfos.Count; c++)
            {
                var chunk = header.RenderChunkInfos[c];
                var lod = Lod(chunk.LodMask);
                if ((lod0Only && lod != 1) || (c < 64 && (chunkMask & (1ul << c)) == 0)) continue;
                int count = (ushort)chunk.NumVertices;
                var at = chunk.ChunkVertices.ByteOffsets.Select(o => (int)(uint)o).ToArray();
                int Stream(int k) => k < at.Length && (k == 0 || at[k] != 0) ? at[k] : -1;
                float F(int position) => BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(position));
                float S(int position) => Math.Max(BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(position)) / (float)short.MaxValue, -1);
                T[] Read<T>(int k, Func<int, T> element) => Stream(k) is var start and >= 0 ? [.. Enumerable.Range(0, count).Select(v => element(start + v * Strides[k]))] : null;
                var indexAt = (int)(header.IndexBufferOffset + chunk.ChunkIndices.TeOffset);
                // mergeMeshes and name are ignored, and every container's name stays null.
                // WolvenKit's version can merge the chunks into one container and gives the
                // containers names.
                result.Add(new RawMeshContainer
                {
                    lod = lod,
                    positions = Read(0, p => ToGltf(offset + scale * new Vector3(S(p), S(p + 2), S(p + 4)))),
                    normals = Read(1, p => ToGltf(new Vector3(F(p), F(p + 4), F(p + 8)))),
                    tangents = Read(2, p => new Vector4(ToGltf(new Vector3(F(p), F(p + 4), F(p + 8))), F(p + 12))),
                    texCoords0 = Read(3, p => new Vector2(F(p), F(p + 4))),
                    texCoords1 = Read(4, p => new Vector2(F(p), F(p + 4))),
                    colors0 = Read(5, p => new Vector4(F(p), F(p + 4), F(p + 8), F(p + 12))),
                    indices = [.. Enumerable.Range(0, (int)(uint)chunk.NumIndices).Select(i => (uint)BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(indexAt + i * 2)))],
                });
            }
            return result;
        }

        /// <summary>The mesh's chunks with geometry as glTF meshes of one primitive each (positions and triangles).</summary>
        public static ModelRoot GetModel(CR2WFile file)
        {
            // Only positions and triangle indices go into the model here, whereas WolvenKit's glTF
            // export also writes normals and texture coordinates.
            if (file.RootChunk is not CMesh mesh || mesh.RenderResourceBlob?.Chunk is not rendRenderMeshBlob blob) return null;
            var raw = ContainRawMesh(new MemoryStream(blob.RenderBuffer.Buffer.GetBytes()), GetMeshesinfo(blob, mesh), false);
            var model = ModelRoot.CreateModel();
            var scene = model.UseScene("scene");
            for (int i = 0; i < raw.Count; i++)
            {
                if (raw[i].positions is not { Length: > 0 } positions || raw[i].indices is not { Length: > 0 } indices) continue;
                var gltfMesh = model.CreateMesh($"submesh_{i:00}");
                var primitive = gltfMesh.CreatePrimitive();
                var vertices = model.CreateAccessor();
                vertices.SetVertexData(model.UseBufferView(positions.SelectMany(p => BitConverter.GetBytes(p.X).Concat(BitConverter.GetBytes(p.Y)).Concat(BitConverter.GetBytes(p.Z))).ToArray()),
                    0, positions.Length, new SharpGLTF.Memory.AttributeFormat(DimensionType.VEC3, EncodingType.FLOAT, false));
                primitive.SetVertexAccessor("POSITION", vertices);
                var corners = Swap(indices);
                var triangles = model.CreateAccessor();
                triangles.SetIndexData(model.UseBufferView(corners.SelectMany(BitConverter.GetBytes).ToArray()), 0, corners.Length, IndexEncodingType.UNSIGNED_INT);
                primitive.SetIndexAccessor(triangles);
                scene.CreateNode(gltfMesh.Name).Mesh = gltfMesh;
            }
            return model;
        }

        private static Vector3 ToGltf(Vector3 game) => new(game.X, game.Z, -game.Y);

        private static Vector3 ToGame(Vector3 gltf) => new(gltf.X, -gltf.Z, gltf.Y);

        internal static uint Lod(CUInt8 mask) => mask == 0 ? 1u : (uint)System.Numerics.BitOperations.TrailingZeroCount((uint)(byte)mask) + 1;

        /// <summary>Swaps the first two corners of every whole triangle.</summary>
        internal static uint[] Swap(uint[] indices)
        {
            var result = (uint[])indices.Clone();
            for (int t = 0; t + 2 < result.Length; t += 3) (result[t], result[t + 1]) = (result[t + 1], result[t]);
            return result;
        }

        /// <summary>Writes the pieces into the blob's render buffer in the stand-in's layout.</summary>
        internal static void Write(CMesh mesh, rendRenderMeshBlob blob, IReadOnlyList<RawMeshContainer> pieces)
        {
            var low = new Vector3(float.MaxValue);
            var high = new Vector3(float.MinValue);
            foreach (var p in pieces.SelectMany(p => p.positions).Select(ToGame)) { low = Vector3.Min(low, p); high = Vector3.Max(high, p); }
            if (pieces.All(p => p.positions.Length == 0)) low = high = Vector3.Zero;
            var offset = (low + high) / 2;
            var scale = Vector3.Max((high - low) / 2, new Vector3(0.001f));
            var vertices = new MemoryStream();
            var indices = new MemoryStream();
            var header = blob.Header;
            var old = header.RenderChunkInfos;
            var chunks = new CArray<rendChunk>();
            for (int i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                if (piece.positions.Length > ushort.MaxValue) throw new InvalidDataException($"Piece {i} has more than 65,535 vertices.");
                var chunk = i < old.Count ? (rendChunk)old[i].DeepCopy() : new rendChunk { LodMask = 1 };
                var offsets = new CStatic<CUInt32>();
                offsets.Add((uint)vertices.Length);
                foreach (var p in piece.positions)
                {
                    var q = (ToGame(p) - offset) / scale;
                    foreach (var v in new[] { q.X, q.Y, q.Z, 1f }) vertices.Write(BitConverter.GetBytes((short)Math.Clamp(MathF.Round(v * short.MaxValue), -short.MaxValue, short.MaxValue)));
                }
                void Floats<T>(T[] items, Func<T, float[]> parts)
                {
                    offsets.Add(items is { Length: > 0 } && items.Length == piece.positions.Length ? (uint)vertices.Length : 0u);
                    if (offsets[^1] == 0) return;
                    foreach (var item in items) foreach (var f in parts(item)) vertices.Write(BitConverter.GetBytes(f));
                }
                Floats(piece.normals, n => { var g = ToGame(n); return [g.X, g.Y, g.Z]; });
                Floats(piece.tangents, t => { var g = ToGame(new Vector3(t.X, t.Y, t.Z)); return [g.X, g.Y, g.Z, t.W]; });
                Floats(piece.texCoords0, t => [t.X, t.Y]);
                Floats(piece.texCoords1, t => [t.X, t.Y]);
                Floats(piece.colors0, c => [c.X, c.Y, c.Z, c.W]);
                chunk.ChunkVertices.ByteOffsets = offsets;
                chunk.ChunkVertices.VertexLayout.Elements = [new GpuWrapApiVertexPackingPackingElement { Usage = GpuWrapApiVertexPackingePackingUsage.VPU_Position, Type = GpuWrapApiVertexPackingePackingType.VPT_Short4_norm }];
                chunk.ChunkIndices.TeOffset = (uint)indices.Length;
                chunk.ChunkIndices.Pe = GpuWrapApieIndexBufferChunkType.IBCT_Uint16;
                foreach (var index in piece.indices) indices.Write(BitConverter.GetBytes((ushort)index));
                chunk.NumVertices = (ushort)piece.positions.Length;
                chunk.NumIndices = (uint)piece.indices.Length;
                chunks.Add(chunk);
            }
            var vertexBytes = (int)vertices.Length;
            var padded = (vertexBytes + 255) / 256 * 256;
            vertices.SetLength(padded);
            vertices.Position = padded;
            vertices.Write(indices.ToArray());
            var flags = blob.RenderBuffer.Buffer.Flags;
            blob.RenderBuffer = new DataBuffer(vertices.ToArray());
            blob.RenderBuffer.Buffer.Flags = flags;
            header.RenderChunkInfos = chunks;
            header.VertexBufferSize = (uint)vertexBytes;
            header.IndexBufferOffset = (uint)padded;
            header.IndexBufferSize = (uint)indices.Length;
            header.QuantizationScale = new RedVector4 { X = scale.X, Y = scale.Y, Z = scale.Z, W = 0 };
            header.QuantizationOffset = new RedVector4 { X = offset.X, Y = offset.Y, Z = offset.Z, W = 1 };
            mesh.BoundingBox = new Box
            {
                Min = new RedVector4 { X = low.X, Y = low.Y, Z = low.Z, W = 1 },
                Max = new RedVector4 { X = high.X, Y = high.Y, Z = high.Z, W = 1 },
            };
        }
    }
}

namespace WolvenKit.Modkit.RED4
{
    /// <summary>
    /// Only loggerService and hashService are used. The progress service, parser service, archive
    /// manager and hook service are accepted and ignored.
    /// </summary>
    public class ModTools(ILoggerService loggerService, object progressService, HashService hashService, Red4ParserService parserService, object archiveManager, HookService hookService)
    {
        /// <summary>Replaces the geometry of the CMesh in <paramref name="cr2w"/> with the glTF file's meshes and writes the file back in place.</summary>
        public bool ImportMesh(FileInfo gltf, Stream cr2w, GltfImportArgs args)
        {
            try
            {
                cr2w.Position = 0;
                using var reader = new CR2WReader(cr2w);
                if (reader.ReadFile(out var file) != EFileReadErrorCodes.NoError || file.RootChunk is not CMesh mesh
                    || mesh.RenderResourceBlob?.Chunk is not rendRenderMeshBlob blob)
                {
                    loggerService?.Error("The target is not a mesh with render data.");
                    return false;
                }
                // Of the import arguments, only OverrideMeshNameWithNodeName is read. FillEmpty,
                // ImportGarmentSupport and ImportMaterials change nothing here, unlike in
                // WolvenKit, where ImportMaterials, for one, brings in the glTF's materials.
                var model = ModelRoot.Load(gltf.FullName);
                List<RawMeshContainer> pieces = [];
                foreach (var node in model.LogicalNodes.Where(n => n.Mesh != null))
                    foreach (var primitive in node.Mesh.Primitives)
                        pieces.Add(new RawMeshContainer
                        {
                            name = args.OverrideMeshNameWithNodeName ? node.Name : node.Mesh.Name,
                            positions = [.. primitive.GetVertexAccessor("POSITION").AsVector3Array()],
                            normals = primitive.GetVertexAccessor("NORMAL")?.AsVector3Array().ToArray(),
                            tangents = primitive.GetVertexAccessor("TANGENT")?.AsVector4Array().ToArray(),
                            texCoords0 = primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array().Select(t => new Vector2(t.X, 1 - t.Y)).ToArray(),
                            texCoords1 = primitive.GetVertexAccessor("TEXCOORD_1")?.AsVector2Array().ToArray(),
                            colors0 = primitive.GetVertexAccessor("COLOR_0")?.AsColorArray().ToArray(),
                            indices = Tools.MeshTools.Swap([.. primitive.GetIndices()]),
                        });
                Tools.MeshTools.Write(mesh, blob, pieces);
                cr2w.SetLength(0);
                using (var writer = new CR2WWriter(cr2w, null, true)) writer.WriteFile(file);
                cr2w.Position = 0;
                return true;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or InvalidOperationException)
            {
                loggerService?.Error(exception);
                return false;
            }
        }

        /// <summary>Packs every file under <paramref name="raw"/> into <c>name.archive</c> in <paramref name="output"/>, keyed by the hash of its
        /// depot path (its path under <paramref name="raw"/>); the opened archive, or null on failure.</summary>
        public Archive Pack(DirectoryInfo raw, DirectoryInfo output, string name)
        {
            try
            {
                output.Create();
                var path = Path.Combine(output.FullName, name + ".archive");
                // The archive written here is a zip with one entry per file, named by the path
                // hash in 16 hex digits and carrying the depot path as the entry comment.
                // WolvenKit instead writes the game's own archive format, which is not a zip.
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                    foreach (var file in raw.EnumerateFiles("*", SearchOption.AllDirectories).OrderBy(f => f.FullName, StringComparer.Ordinal))
                    {
                        var depot = Path.GetRelativePath(raw.FullName, file.FullName).Replace(Path.DirectorySeparatorChar, '\\').ToLowerInvariant();
                        var entry = zip.CreateEntry(new ResourcePath(depot).GetRedHash().ToString("x16"));
                        entry.Comment = depot;
                        using var content = entry.Open();
                        using var source = file.OpenRead();
                        source.CopyTo(content);
                    }
                return new ArchiveReader().ReadArchive(path, hashService, out var archive) == EFileReadErrorCodes.NoError ? archive : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                loggerService?.Error(exception);
                return null;
            }
        }
    }
}
