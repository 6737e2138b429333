using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using LANVORIO.Core;
using WolvenKit.Common.FNV1A;
using WolvenKit.Common.PhysX;
using WolvenKit.Common.RED4;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.Blob;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace LANVORIO.Formats;

// Indexes the game archives and pulls one entry at a time; sectors are read on demand and freed after use.
public sealed partial class GameArchiveIndex : IDisposable
{
    public const string GeometryCachePath = @"base\worlds\03_night_city\sectors\_generated\collisions\03_night_city.geometry_cache";
    private (physicsGeometryCache Root, CR2WFile Keeper, Dictionary<ulong, int> SectorIndex, int[] Offsets)? _geometryCache;
    private bool _geometryTried;
    private Dictionary<string, ArchiveResource>? _meshesByName;
    private Dictionary<string, ArchiveResource>? _meshesByKey;
    private long _extractTicks;
    private MaterialColors _colors;
    private StreamingDescriptor[] _exteriorDescriptors = [];
    private StreamingDescriptor[] _worldDescriptors = [];
    private string _archiveSet = "";
    private Dictionary<string, ulong>? _bakedProxyTextures;
    private const int LayerTextureSize = 512;
    private long _surfaceBytes, _layerBytes;
    private const long SurfaceCacheBytes = 384L << 20;
    private const long LayerCacheBytes = 512L << 20;

    public (int Tracked, int Missing, List<string> MissingPaths) CountBended(ulong sectorHash)
    {
        FileEntry entry = EntryOrNull(sectorHash) ?? throw new FileNotFoundException();
        using MemoryStream stream = ExtractEntry(entry);
        using CR2WReader reader = new(stream);
        // Sector parse errors are tolerated so that one odd node does not fail the whole count.
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out CR2WFile file, true) != EFileReadErrorCodes.NoError || file is null)
            return (0, 0, []);
        using CR2WFile keeper = file;
        worldStreamingSector root = (worldStreamingSector)file.RootChunk!;
        int tracked = 0, missing = 0;
        List<string> paths = [];
        foreach (CHandle<worldNode> handle in root.Nodes)
        {
            if (handle.Chunk is not worldBendedMeshNode bended)
                continue;
            // A mesh counts as missing when its depot path hash has no entry in the indexed
            // archives; the unresolved hash is reported when no path text is known.
            if (EntryOrNull(bended.Mesh.DepotPath.GetRedHash()) is null) { missing++; paths.Add(bended.Mesh.DepotPath.GetResolvedText() ?? bended.Mesh.DepotPath.GetRedHash().ToString()); }
            else tracked++;
        }
        return (tracked, missing, paths);
    }

#if STALE_DIAGNOSTICS // nothing calls it, and the rig and layer-blob readers it uses are in no file
    public IEnumerable<string> InspectMeshRig(ulong meshHash)
    {
        FileEntry entry = EntryOrNull(meshHash) ?? throw new FileNotFoundException("not in archive"); using MemoryStream stream = ExtractEntry(entry);
        MeshRigReport report = BundledMesh.ReadRig(stream.ToArray());
        yield return $"vertices {report.Vertices.Count} tris {report.Triangles.Count} weights {report.Weights.Count} bones {report.BoneNames.Count} rigidSections {report.RigidSections.Length} box {report.BoundsMax - report.BoundsMin}";
        for (int bone = 0; bone < report.BoneNames.Count; bone++)
        {
            Matrix4x4 child = report.BonesWorld[bone];
            // The root bone takes its head at the origin; every other bone's head is its parent's
            // world translation and its tail is its own.
            Vector3 head = bone > 0 ? new(report.BonesWorld[report.BoneParents[bone]].M41, report.BonesWorld[report.BoneParents[bone]].M42, report.BonesWorld[report.BoneParents[bone]].M43) : Vector3.Zero, tail = new(child.M41, child.M42, child.M43);
            yield return $"bone {bone} {report.BoneNames[bone]} parent {report.BoneParents[bone]} head ({head.X:0.###},{head.Y:0.###},{head.Z:0.###}) tail ({tail.X:0.###},{tail.Y:0.###},{tail.Z:0.###}) world {child.M43:0.###}";
        }
        float[] influence = new float[report.Vertices.Count];
        Dictionary<int, float> weightedBones = [];
        // Sums weights per vertex and per bone; a fully weighted vertex shows close to 1 in the
        // influence list.
        for (int i = 0; i < report.Weights.Count; i++) { (int vertex, int bone, float weight) = report.Weights[i]; influence[vertex] += weight; weightedBones[bone] = weightedBones.GetValueOrDefault(bone) + weight; }
        yield return string.Join(", ", influence.Select(x => $"{x:0.###}"));
        yield return "weighted bones: " + string.Join(", ", report.WeightedBoneIndexes.Select(i => $"{i}:{report.BoneNames[i]}:{weightedBones.GetValueOrDefault(i):0.###}"));
    }
#endif

    // Reads the persistent cable source nodes of a sector.
    public IReadOnlyList<CableFacts> CableSurvey(ulong sectorHash)
    {
        FileEntry entry = EntryOrNull(sectorHash) ?? throw new FileNotFoundException();
        using MemoryStream stream = ExtractEntry(entry);
        using CR2WReader reader = new(stream);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out CR2WFile file, true) != EFileReadErrorCodes.NoError || file is null)
            throw new InvalidDataException();
        List<CableFacts> facts = [];
        using CR2WFile keeper = file;
        worldStreamingSector root = (worldStreamingSector)file.RootChunk!;
        if (root.NodeData.Buffer.Data is not worldNodeDataBuffer nodeData) return facts;

        foreach (worldNodeData data in nodeData)
        {
            // Cables with fewer than two deformation frames are skipped, since length and tangents
            // need a neighbour.
            if (root.Nodes[(ushort)data.NodeIndex].Chunk is not worldCableMeshNode cable || cable.DeformationData.Count < 2)
                continue;
            var transforms = cable.DeformationData.Select(m => (X: lr(m.X), Y: lr(m.Y), Z: lr(m.Z), W: lr(m.W))).ToArray();
            float length = 0, orthogonality = 0, gravity = 0, span = 0, determinant = 0, matrixError = 0;
            for (int i = 0; i < transforms.Length; i++)
            {
                // A central difference inside the cable and a one-sided one at both ends, so the
                // first frame uses frames 0 and 1.
                Vector3 tangent = transforms[Math.Min(i + 1, transforms.Length - 1)].W - transforms[Math.Max(i - 1, 0)].W;
                if (i > 0) length += Vector3.Distance(transforms[i].W, transforms[i - 1].W);
                // The sum of the unit tangent and the unit X axis has length 0 when X points
                // against the tangent and 2 when it points along it; the largest value is kept.
                if (tangent.LengthSquared() > 1e-8f) orthogonality = Math.Max(orthogonality, (Vector3.Normalize(tangent) + Vector3.Normalize(transforms[i].X)).Length());
                gravity = Math.Max(gravity, Math.Abs(Vector3.Normalize(transforms[i].Z).Z));
                span = Math.Max(span, (transforms[i].Z - transforms[0].Z).Length());
                // Averages the triple product of the axes, which is near 1 for orthonormal
                // right-handed frames and negative for mirrored ones.
                determinant += Vector3.Dot(Vector3.Cross(transforms[i].X, transforms[i].Y), transforms[i].Z) / transforms.Length;
                matrixError = Math.Max(matrixError, Math.Max(Math.Abs(transforms[i].X.Length() - 1), Math.Max(Math.Abs(transforms[i].Y.Length() - 1), Math.Abs(transforms[i].Z.Length() - 1))));
            }
            Vector3 lo = transforms.Aggregate(new Vector3(float.MaxValue), (a, r) => Vector3.Min(a, r.W)), hi = transforms.Aggregate(new Vector3(float.MinValue), (a, r) => Vector3.Max(a, r.W));
            // The larger of the two corner gaps between the frame positions' bounds and the stored
            // deformed box.
            float boxError = Math.Max((lo - lr(cable.DeformedBox.Min)).Length(), (lr(cable.DeformedBox.Max) - hi).Length());
            // The placement counts as identity only when the rotation's real part is near 1 in
            // magnitude and every scale axis is within 0.0001 of 1.
            bool identity = Math.Abs((float)data.Orientation.R) > .9999f && Math.Abs((float)(data.Scale.X - 1)) < .0001f && Math.Abs((float)(data.Scale.Y - 1)) < .0001f && Math.Abs((float)(data.Scale.Z - 1)) < .0001f;
            ulong meshHash = cable.Mesh.DepotPath.GetRedHash();
            string id = cable.Mesh.DepotPath.GetResolvedText() ?? meshHash.ToString();
            facts.Add(new(id, EntryOrNull(meshHash) is not null, transforms.Length, (float)cable.CableLength, (float)cable.CableRadius, length, orthogonality, gravity, span, determinant, matrixError, identity,
                $"road={cable.IsBendedRoad} nav={cable.NavigationSetting.NavmeshImpact} shadows={cable.CastShadows}/{cable.CastLocalShadows} rain={cable.RemoveFromRainMap} version={cable.Version} zw={(float)cable.DeformationData[0].Z.W:0.##} ww={(float)cable.DeformationData[0].W.W:0.##}", boxError, (float)data.MaxStreamingDistance, (float)data.UkFloat1, (hi - lo).Length(), ((lo + hi) / 2).Length(), (int)root.Level));
        }
        return facts;
    }

#if STALE_DIAGNOSTICS // nothing calls it, and the rig and layer-blob readers it uses are in no file
    public IEnumerable<string> InspectBended(ulong sectorHash, int limit = 2)
    {
        foreach (BendedNodeInfo bended in ReadBended(sectorHash).Take(limit))
        {
            yield return $"node {bended.NodeIndex} {bended.Path} wpos {bended.Orientation} bounds {bended.BoundsMin}/{bended.BoundsMax}";
            foreach (Vector3 normal in new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ })
                yield return $"normal {normal} good4 {Vector4.Transform(new Vector4(normal, 0), bended.Deformation[0])} good16 {Vector3.Transform(normal, Matrix4x4.Transpose(bended.Deformation[0]))} current {Vector3.TransformNormal(normal, bended.LocalFromWorld * Matrix4x4.Transpose(bended.Deformation[0]) * bended.WorldFromLocal)}";
            // The layer blob is extracted once per bended node the loop reaches, not once per
            // call.
            MemoryStream layerBlob = ExtractEntry(EntryOrNull(WolvenKit.Common.FNV1A.FNV1A64HashAlgorithm.HashString(@"base\worlds\03_night_city\sectors\_compiled\03_night_city.layerblob")) ?? throw new FileNotFoundException());
            LayerBlob blob = new(layerBlob);
            foreach (ModelRef mesh in bended.Meshes.Keys)
            {
                var row = blob.Meshes[(int)mesh.BlobIndex];
                if (EntryOrNull(mesh.MeshHash) is not { } sectorEntry) continue;
                MemoryStream sectorData = ExtractEntry(sectorEntry);
                yield return $"blob {row.StreamingSector}/{sectorData.Length} offset {(long)row.Offset} size {(long)row.Size} destination {row.Destination} streamed {(long)sectorEntry.Size}";
                byte[] prefix = sectorData.ToArray();
                yield return $"blob first {BitConverter.ToString(prefix.AsSpan(0, Math.Min(80, prefix.Length)).ToArray()).Replace("-", "")}";
                yield return $"blob last {BitConverter.ToString(prefix.AsSpan(Math.Max(0, prefix.Length - 80)).ToArray()).Replace("-", "")}";
                // Checks whether the bytes at the blob row's offset match the start of the
                // streamed entry, comparing at most 80 bytes; it is false when fewer than offset
                // plus 80 bytes exist.
                yield return $"prefix match {prefix.Length >= (long)row.Offset + 80 && prefix.AsSpan((int)row.Offset, (int)Math.Min(80, row.Size)).SequenceEqual(prefix.AsSpan(0, Math.Min(80, prefix.Length)))}";
                using MemoryStream rigMemory = ExtractEntry(EntryOrNull(mesh.MeshHash) ?? throw new FileNotFoundException("mesh")); MeshRigReport rig = BundledMesh.ReadRig(rigMemory.ToArray(), mesh.InternalIndex);
                // The bounds start at zero rather than at the first point, so they always include
                // the origin.
                Vector3 lo = Vector3.Zero, hi = Vector3.Zero;
                foreach (Vector3 pos in rig.Vertices.Concat(new[] { mesh.DecodedMin, mesh.DecodedMax }))
                {
                    if (!float.IsFinite(pos.X)) throw new InvalidDataException("bad rig vertex");
                    lo = Vector3.Min(lo, pos); hi = Vector3.Max(hi, pos);
                }
                yield return $"owned rig local {mesh.DecodedMin - mesh.DecodedMax} world {bended.LocalFromWorld * bended.WordldSpaceDeformation * mesh.DecodedMin}/{bended.LocalFromWorld * bended.WordldSpaceDeformation * mesh.DecodedMax} vertices {rig.Vertices.Count} triangles {rig.Triangles.Count} weights {rig.Weights.Count} slots {rig.IndexBuffers.Count}/{rig.VertexBuffers.Count}/{rig.ChunkInfos.Count}/{rig.Appearances.Count} vertexLayout {rig.RenderVertexInfo.DataSize}x{rig.RenderVertexInfo.VertexCount}:{rig.RenderVertexInfo.LayoutIndex} streams {string.Join(",", rig.RenderVertexInfo.Sizes)} slotSizes {string.Join(",", rig.VertexBuffers.Select(v => $"{v.VertexSize}x{v.VertexCount}x{v.Unk3}"))} indexBytes {rig.ChunkIndexBufferSizes?.ToArray().Sum(x => (int)x.Value)} vertexBytes {rig.ChunkVertexBufferSizes?.ToArray().Sum(x => (int)x.Value)} maxRefit {(hi - lo).Length() - bended.Deformation.Max(m => (m.M34 - lo.Z) / Math.Max(.0001f, hi.Z - lo.Z)):0.###} boneBoxes {string.Join(",", rig.BoneBoundingBoxInfos.Select(x => $"{x.BoneIndex}:{x.Min}:{x.Max}:{x.Scale}"))}";
                yield return $"weighted bones: " + string.Join(", ", rig.WeightedBoneIndexes.Select(i => $"{i}:{rig.BoneNames[i]}"));
            }
            yield return $"limbs: {string.Join(", ", bended.Meshes.Values.Select(x => $"cluster {x.EdgeCluster} {x.Limb} {x.FloatChannels} {x.Role}"))}";
            foreach (IGrouping<string, ushort> group in bended.Limbs.GroupBy(x => bended.SpawnableSubNodes[x].Description.Roles.FirstOrDefault(y => y.Group == "Limb")?.Id ?? bended.SpawnableSubNodes[x].Description.Roles.FirstOrDefault()?.Id ?? "?"))
                yield return $"subnodes {group.Key}: " + string.Join(", ", group.Select(index => string.Join("/", bended.SpawnableSubNodes[index].Description.Roles.Select(x => x.Id)) + "@" + bended.SpawnableSubNodes[index].Positions[0] + "+" + bended.SpawnableSubNodes[index].Positions[^1]));
            HashSet<Vector3> subnodeTangents = bended.SpawnableSubNodes.Select(x => Vector3.Normalize(x.Tangents[0])).ToHashSet();
            Vector3 subnodeLo = bended.SpawnableSubNodes.SelectMany(x => x.Positions).Aggregate(new Vector3(float.MaxValue), Vector3.Min), subnodeHi = bended.SpawnableSubNodes.SelectMany(x => x.Positions).Aggregate(new Vector3(float.MinValue), Vector3.Max);
            yield return $"subnode tangents {subnodeTangents.Count} bounds {subnodeLo}/{subnodeHi} profile {string.Join(", ", bended.SpawnableSubNodes.SelectMany((x, i) => Enumerable.Range(1, x.Description.Definitions.Count - 1).Select(d => new { Start = x.DefinitionRanges[d], Definition = x.Description.Definitions[d], Position = x.Positions[x.DefinitionRanges[d]], Tangent = x.Tangents[x.DefinitionRanges[d]], Floats = $"{x.EmbeddedFloats[0][x.DefinitionRanges[d]]},{x.EmbeddedFloats[^1][x.DefinitionRanges[d]]}" })).GroupBy(x => x.Definition, StringComparer.Ordinal).Select(x => $"{x.Key}:{string.Join("+", x.Select(x => x.Position + "/" + x.Tangent + "/" + x.Floats))}"))}";
        }
    }
#endif

    // The sector's `worldBendedMeshNode`s with their placement from the node-data buffer.
    public List<BendedNodeInfo> ReadBended(ulong sectorHash)
    {
        List<BendedNodeInfo> result = [];
        FileEntry entry = EntryOrNull(sectorHash) ?? throw new FileNotFoundException();
        using MemoryStream stream = ExtractEntry(entry);
        using CR2WReader reader = new(stream);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out CR2WFile file, true) != EFileReadErrorCodes.NoError || file is null)
            return result;
        using CR2WFile keeper = file;
        worldStreamingSector root = (worldStreamingSector)file.RootChunk!;
        // The placement row is in the streamed node-data buffer, indexed by node: position, orientation, scale.
        foreach (worldNodeData row in (worldNodeDataBuffer)root.NodeData.Buffer.Data!)
        {
            if (root.Nodes[(ushort)row.NodeIndex].Chunk is not worldBendedMeshNode bended)
                continue;
            // Each deformation frame is copied row for row, so frame X becomes matrix row 1 and W
            // becomes row 4.
            Matrix4x4[] deformation = bended.DeformationData.Select(transform => new Matrix4x4((float)transform.X.X, (float)transform.X.Y, (float)transform.X.Z, (float)transform.X.W, (float)transform.Y.X, (float)transform.Y.Y, (float)transform.Y.Z, (float)transform.Y.W, (float)transform.Z.X, (float)transform.Z.Y, (float)transform.Z.Z, (float)transform.Z.W, (float)transform.W.X, (float)transform.W.Y, (float)transform.W.Z, (float)transform.W.W)).ToArray();
            result.Add(new((int)(ushort)row.NodeIndex,
                new((float)row.Position.X, (float)row.Position.Y, (float)row.Position.Z),
                new((float)row.Orientation.I, (float)row.Orientation.J, (float)row.Orientation.K, (float)row.Orientation.R),
                new((float)row.Scale.X, (float)row.Scale.Y, (float)row.Scale.Z),
                bended.Mesh.DepotPath.GetResolvedText() ?? "", bended.Mesh.DepotPath.GetRedHash(), deformation,
                new((float)bended.DeformedBox.Min.X, (float)bended.DeformedBox.Min.Y, (float)bended.DeformedBox.Min.Z),
                new((float)bended.DeformedBox.Max.X, (float)bended.DeformedBox.Max.Y, (float)bended.DeformedBox.Max.Z), bended.IsBendedRoad));
        }
        return result;
    }

    public CollisionMeshData? CollisionMesh(ulong sectorHash, ulong shapeHash)
    {
        // A missing group-specific mesh falls back to the global group.
        return CollisionGroup(sectorHash).TryGetValue(shapeHash, out CollisionMeshData? mesh) ? mesh : CollisionGroup(0)
            .GetValueOrDefault(shapeHash);
    }

    public bool CollisionMeshesAvailable => EntryOrNull(FNV1A64HashAlgorithm.HashString(GeometryCachePath)) is not null;

    // One lazy per-sector collision view over the indexed archive-level geometry cache.
    private IReadOnlyDictionary<ulong, CollisionMeshData> CollisionGroup(ulong sectorHash)
    {
        // A group is built only once per sector hash, and a failed or unknown sector also gets an
        // empty map, so lookups never retry.
        return _collisionGroups.GetOrAdd(sectorHash, hash =>
        {
            var cache = GeometryCache();
            if (cache is not (var root, _, var sectorIndex, var offsets)) return new Dictionary<ulong, CollisionMeshData>();
            try
            {
                RedBuffer buffer;
                int first;
                if (hash == 0)
                {
                    buffer = root.AlwaysLoadedSectorDDB.Buffer;
                    // The always-loaded group's starting key sits in the extra last slot of the
                    // offsets array, which GeometryCache fills after the per-sector slots.
                    first = offsets[^1];
                }
                else if (sectorIndex.TryGetValue(hash, out int entry))
                {
                    buffer = root.BufferTableSectors[entry].Buffer;
                    first = offsets[entry];
                }
                else return new Dictionary<ulong, CollisionMeshData>();
                List<PhysXMesh> meshes;
                // Buffer decoding is serialized on the same gate as the cache load, because the
                // groups run in parallel under the concurrent dictionary.
                lock (_geometryGate) meshes = GeometryCacheReader.ReadBuffer(buffer);
                Dictionary<ulong, CollisionMeshData> result = new(meshes.Count);
                // Meshes in a buffer pair with keys by position starting at the sector's entry
                // offset; a buffer that decodes to more meshes than keys remain stops at the end
                // of the key list instead of throwing.
                for (int i = 0; i < meshes.Count && first + i < root.SectorGeometries.Count; i++)
                {
                    physicsGeometryKey key = root.SectorGeometries[first + i];
                    ulong realHash = 0;
                    // The key's first eight bytes are assembled little-endian into the shape hash,
                    // so bytes 01 02 00 00 00 00 00 00 give 0x0201; results are keyed by this
                    // hash, not by list position.
                    for (int byteIndex = 0; byteIndex < 8; byteIndex++) realHash |= (ulong)(byte)key.Ta[byteIndex] << (byteIndex * 8);
                    CollisionMeshData? converted = ToCollisionMesh(meshes[i]);
                    if (converted != null) result[realHash] = converted;
                }
                return result;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // One malformed block must not end collision for the session
                CollisionErrors.Enqueue($"{hash:x16}: {exception.GetType().Name}: {exception.Message}");
                return new Dictionary<ulong, CollisionMeshData>();
            }
        });
    }

    // Loaded once and kept for the session; read under the lock.
    private (physicsGeometryCache Root, CR2WFile Keeper, Dictionary<ulong, int> SectorIndex, int[] Offsets)? GeometryCache()
    {
        lock (_geometryGate)
        {
            if (_geometryTried)
                return _geometryCache;
            // Set before the load starts, so a missing or unreadable cache is tried only once per
            // session and later calls return null at once.
            _geometryTried = true;
            try
            {
                FileEntry? entry = EntryOrNull(FNV1A64HashAlgorithm.HashString(GeometryCachePath));
                if (entry is null)
                    return null;
                CR2WFile file;
                if (new CR2WReader(ExtractEntry(entry)).ReadFile(out file, true) != EFileReadErrorCodes.NoError || file?.RootChunk is not physicsGeometryCache root)
                {
                    return null;
                }
                Dictionary<ulong, int> sectorIndex = [];
                // One slot more than there are sector buffers, so the always-loaded sector's entry
                // offset can sit at the end; with 3 buffers, slots 0 to 2 hold sector offsets and
                // slot 3 holds the always-loaded one.
                int[] offsets = new int[root.BufferTableSectors.Count + 1];
                // Stops at the shorter of the buffer table and the entry table, so a mismatched
                // cache leaves the extra buffers unindexed instead of reading past either list.
                for (int i = 0; i < root.BufferTableSectors.Count && i < root.SectorEntries.Count; i++)
                {
                    sectorIndex[(ulong)root.SectorEntries[i].SectorHash] = i;
                    // The offset is read as unsigned and then cast to int, so a value above
                    // int.MaxValue would come out negative.
                    offsets[i] = (int)(uint)root.SectorEntries[i].EntryOffset;
                }
                offsets[^1] = (int)(uint)root.AlwaysLoadedSector.EntryOffset;
                // The parsed file is stored next to its root so it is never disposed while the
                // root chunk is still in use.
                _geometryCache = (root, file!, sectorIndex, offsets);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                CollisionErrors.Enqueue($"geometry cache: {exception.Message}"); // one bad element must not end collision for the session or end the process
            }
            return _geometryCache;
        }
    }

    // How many meshes a buffer decodes to.
    private static int CountMeshes(RedBuffer buffer) =>
            GeometryCacheReader.ReadBuffer(buffer).Count;

    // Inspects the geometry-cache stream tables.
    public IEnumerable<string> GeometryCacheReport(int groups)
    {
        var cache = GeometryCache();
        if (cache is not (var root, _, _, _))
        {
            yield return "no geometry cache";
            foreach (string error in CollisionErrors) yield return error;
            yield break;
        }
        yield return $"buffers {root.BufferTableSectors.Count}, sector entries {root.SectorEntries.Count}, keys {root.SectorGeometries.Count}, cache entries {root.SectorCacheEntries.Count}";
        int cumulative = 0;
        // Shows at most the requested number of groups; the cumulative count is the mesh total of
        // the groups printed before each row.
        for (int index = 0; index < Math.Min(groups, root.BufferTableSectors.Count); index++)
        {
            physicsSectorEntry entry = root.SectorEntries[index];
            int meshes = CountMeshes(root.BufferTableSectors[index].Buffer);
            yield return $"[{index}] sector {(ulong)entry.SectorHash:x16} entryOffset {(uint)entry.EntryOffset} entrySize {(uint)entry.EntrySize} meshes {meshes} cumulative {cumulative} bytes {root.BufferTableSectors[index].Buffer.MemSize}";
            cumulative += meshes;
        }
    }

    // Triangle-BVH meshes and convex hulls become triangle lists; other kinds yield null.
    private static CollisionMeshData? ToCollisionMesh(PhysXMesh mesh)
    {
        if (mesh is BV4TriangleMesh triangleMesh)
        {
            Vector3[] positions = triangleMesh.Vertices.Select(v => new Vector3(v.X, v.Y, v.Z)).ToArray();
            int[] indexes = new int[triangleMesh.Triangles.Count * 3];
            for (int index = 0; index < triangleMesh.Triangles.Count; index++)
                for (int corner = 0; corner < 3; corner++) indexes[index * 3 + corner] = (int)triangleMesh.Triangles[index][corner];
            return new(positions, indexes, false);
        }
        if (mesh is ConvexMesh convexMesh)
        {
            var hull = convexMesh.HullData;
            Vector3[] positions = hull.HullVertices.Select(v => new Vector3(v.X, v.Y, v.Z)).ToArray();
            // Each hull polygon is fan-triangulated from its first vertex.
            List<int> indexes = [];
            foreach (var polygon in hull.Polygons)
            {
                // VRef8 is the polygon's start in the hull's byte-sized vertex index list; a
                // polygon with n vertices gives n minus 2 triangles, so a pentagon gives 3.
                int polygonStart = polygon.VRef8;
                for (int edge = 1; edge + 1 < polygon.NbVerts; edge++)
                {
                    // A polygon whose index run passes the end of the index data is cut short
                    // instead of throwing.
                    if (polygonStart + edge + 1 >= hull.VertexData8.Length) break;
                    indexes.Add(hull.VertexData8[polygonStart]);
                    indexes.Add(hull.VertexData8[polygonStart + edge]);
                    indexes.Add(hull.VertexData8[polygonStart + edge + 1]);
                }
            }
            // The final flag marks convex-hull output; triangle-BVH meshes pass false.
            return new(positions, indexes.ToArray(), true);
        }
        return null;
    }

    public Task<DecalMaterial> ReadDecalAsync(ulong hash, CancellationToken cancellation = default) =>
        Task.Run(() => ReadDecal(hash), cancellation);
}
