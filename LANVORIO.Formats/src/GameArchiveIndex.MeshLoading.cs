/*
 * Reads game resources out of mounted archives through shared read-only memory mappings, and turns
 * mesh resources into vertex and index parts with bounds, per-appearance colours, optional surface
 * textures and an object type. ExtractEntry is the extraction path that LoadMesh uses: it copies
 * an entry's bytes through the per-archive mapping that Mapping creates on first use. LoadMesh
 * then hashes those bytes, parses them as CR2W and decodes the render blob. Particle systems and
 * effects are parsed once and cached by depot path, and MeshSlots reports material slots for game
 * and custom meshes. Dispose releases the mappings before the archives and then clears every
 * index.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Numerics;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LANVORIO.Core;
using LANVORIO.Core.Fx;
using LANVORIO.Formats.CustomMeshes;
using WolvenKit.Modkit.RED4.Tools;
using WolvenKit.Modkit.RED4.GeneralStructs;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;
using CR2W = WolvenKit.RED4.Archive.CR2W.CR2WFile;

namespace LANVORIO.Formats;

/// <summary>The mounted game, its directory index, and its byte-exact mesh reader.</summary>
public sealed partial class GameArchiveIndex : IDisposable
{
    /// <summary>
    /// ExtractEntry takes no lock, so there is no wait to report; copy time accumulates in
    /// _extractTicks instead.
    /// </summary>
    public TimeSpan ExtractWaitTime => TimeSpan.Zero;

    /// <summary>
    /// GetOrAdd may build several Lazy wrappers when callers race, but only the stored wrapper's
    /// Value runs, so each archive gets at most one mapping. Capacity 0 maps the whole file. A
    /// buffer size of 1 leaves FileStream buffering out of the path. With leaveOpen false,
    /// disposing the mapping also closes its stream.
    /// </summary>
    private MemoryMappedFile Mapping(Archive archive) => _mappings.GetOrAdd(
        archive,
        static archive => new Lazy<MemoryMappedFile>(() => MemoryMappedFile.CreateFromFile(
            new FileStream(
                archive.ArchiveAbsolutePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                1,
                FileOptions.RandomAccess),
            null,
            0,
            MemoryMappedFileAccess.Read,
            HandleInheritability.None,
            leaveOpen: false))).Value;

    internal MemoryStream ExtractEntry(FileEntry entry, CancellationToken cancellation = default)
    {
        // Cancellation is checked once, before the copy; the copy itself does not observe the
        // token.
        cancellation.ThrowIfCancellationRequested();
        // A resource stalls for a whole second inside the mod's Extract while a city street is
        // dressing; mapping the immutable current archive removes that stream handle lock.
        var bytes = new MemoryStream(checked((int)entry.Size));
        // The elapsed time is in Stopwatch ticks rather than TimeSpan ticks, and Interlocked keeps
        // the sum exact when several threads extract at once.
        var start = Stopwatch.GetTimestamp();
        var archive = (Archive)entry.Archive;
        archive.CopyFileToStream(bytes, entry.Key, false, Mapping(archive));
        Interlocked.Add(ref _extractTicks, Stopwatch.GetTimestamp() - start);
        // The copy leaves the position at the end, so the stream is rewound for callers that read
        // it from the start.
        bytes.Position = 0;
        return bytes;
    }

    /// <summary>
    /// For each hash, the entry is extracted once through its own Extract under _extractGate,
    /// releasing the archive's file handle even on failure. It is then copied through the mapping
    /// with decompress false and true. Equal and Mismatched count only the false pass. FirstDump
    /// holds the first mismatch, or else a note that a true pass also matched.
    /// </summary>
    public (int Equal, int Mismatched, string FirstDump) CompareExtraction(IEnumerable<ulong> hashes)
    {
        int equal = 0, mismatched = 0;
        string first = null;
        foreach (var hash in hashes)
        {
            var entry = _entries[hash];
            using var reference = new MemoryStream();
            lock (_extractGate)
            {
                try { entry.Extract(reference); }
                finally { ((Archive)entry.Archive).ReleaseFileHandle(); }
            }
            foreach (var decompress in new[] { false, true })
            {
                using var mapped = new MemoryStream();
                ((Archive)entry.Archive).CopyFileToStream(mapped, hash, decompress,
                    Mapping((Archive)entry.Archive));
                // GetBuffer returns the whole backing array, which can be longer than the data, so
                // both spans are cut to Length before comparing.
                bool same = mapped.Length == reference.Length &&
                    mapped.GetBuffer().AsSpan(0, (int)mapped.Length)
                        .SequenceEqual(reference.GetBuffer().AsSpan(0, (int)reference.Length));
                if (!decompress)
                {
                    if (same) equal++;
                    else
                    {
                        mismatched++;
                        first ??= $"{entry.FileName} decompress=false ref={reference.Length} mapped={mapped.Length}";
                    }
                }
                else if (same && first == null)
                    first = entry.FileName + " also equal with decompress=true";
            }
        }
        return (equal, mismatched, first);
    }

    /// <summary>
    /// An unknown hash falls through to the custom mesh library. A game entry must first pass the
    /// source budget, then the skinning and decoded-size checks, before its buffers are decoded
    /// into parts.
    /// </summary>
    private MeshAsset LoadMesh(
        ulong hash,
        CancellationToken cancellation,
        long maximumCpuBytes,
        long maximumSourceBytes,
        bool allowSkinned = false,
        int surfaces = 0,
        string appearance = "default")
    {
        var timer = Stopwatch.StartNew();
        if (!_entries.TryGetValue(hash, out var entry))
        {
            // The comparison with true covers both a null Custom and a library that lacks the
            // hash.
            if (Custom?.Has(hash) != true)
                throw new FileNotFoundException($"Unknown resource hash: {hash}");
            return Custom.LoadMesh(hash, surfaces, cancellation,
                mat => CustomOneSided(mat));
        }
        if ((long)entry.Size > maximumSourceBytes)
            throw new NotSupportedException("Mesh exceeds the configured source resource budget.");
        using var source = ExtractEntry(entry, cancellation);
        // contentHash is the SHA-256 hex of the raw extracted bytes, so identical resources in
        // different archives share it.
        string contentHash = Convert.ToHexString(SHA256.HashData(
            source.GetBuffer().AsSpan(0, checked((int)source.Length))));
        source.Position = 0;
        using var reader = new CR2WReader(source);
        var result = reader.ReadFile(out CR2W file, true);
        if (result != EFileReadErrorCodes.NoError || file == null)
            throw new InvalidDataException($"CR2W read failed: {result}");

        using (file)
        {
            // A CMesh with no render blob can still come back as an occluder mesh; anything else
            // is rejected.
            if (file.RootChunk is not CMesh mesh
                || mesh.RenderResourceBlob?.Chunk is not rendRenderMeshBlob blob)
            {
                if (file.RootChunk is CMesh mats)
                {
                    var occluder = OccluderAsMesh(mats, entry.FileName, contentHash,
                        Path.GetFileName(entry.Archive.ArchiveAbsolutePath),
                        timer.Elapsed.TotalMilliseconds);
                    if (occluder != null) return occluder;
                }
                throw new NotSupportedException("Resource has no supported static mesh render buffer.");
            }
            var info = MeshTools.GetMeshesinfo(blob, mesh, "");
            // Any submesh with a nonzero weight count marks the mesh as skinned.
            if (!allowSkinned && info.weightCounts.Any(w => w != 0))
                throw new NotSupportedException("Skinned meshes are outside the static-mesh viewer's support.");
            checked
            {
                // The estimate charges 24 bytes per vertex (two Vector3s) and 4 per index: 10,000
                // vertices and 30,000 indices give 240,000 + 120,000 = 360,000 bytes, compared
                // with maximumCpuBytes.
                if (info.vertCounts.Sum(v => (long)v * 24) + info.indCounts.Sum(v => (long)v * 4) > maximumCpuBytes)
                    throw new NotSupportedException("Decoded mesh exceeds the configured CPU/GPU asset budget.");
            }
            using var stream = new MemoryStream(blob.RenderBuffer.Buffer.GetBytes());
            var rawMeshes = MeshTools.ContainRawMesh(stream, info, false, ulong.MaxValue, false, "");
            var parts = new List<MeshPart>();
            var keep = new List<int>();
            // One-sidedness is indexed by raw chunk position, so lookups below use i, not the
            // kept-part count, and guard against a shorter array.
            bool[] oneSided = ChunkOneSided(mesh, blob);
            for (int i = 0; i < rawMeshes.Count; i++)
            {
                RawMeshContainer raw = rawMeshes[i];
                cancellation.ThrowIfCancellationRequested();
                // Submeshes without positions or indices are dropped. keep records the raw index
                // of each surviving part so appearance chunk materials still line up with it.
                if (raw.positions is not { Length: > 0 } ||
                    raw.indices is not { Length: > 0 })
                    continue;
                keep.Add(i);
                // Normals from the file are used only when there is one per position; otherwise
                // they are rebuilt from the triangles.
                var normals = raw.normals?.Length == raw.positions.Length
                    ? raw.normals : RecalculateNormals(raw.positions, raw.indices);
                var vertices = LANVORIO.Core.GeometryArrays.Allocate<MeshVertex>(raw.positions.Length);
                bool terrain = IsTerrain(entry.FileName);
                for (int v = 0; v < vertices.Length; v++)
                {
                    var n = SafeNormal(normals[v]);
                    // Terrain normals are forced upward: (0,-1,0) becomes (0,1,0), while (0,1,0)
                    // is kept.
                    vertices[v] = new MeshVertex(raw.positions[v], terrain && n.Y < 0 ? -n : n);
                }
                var indices = LANVORIO.Core.GeometryArrays.Allocate<uint>(raw.indices.Length);
                raw.indices.AsSpan().CopyTo(indices);
                // The fallback name numbers kept parts, so names have no gaps where submeshes were
                // skipped.
                var part = new MeshPart(raw.name ?? $"Submesh {parts.Count}", raw.lod, vertices,
                    indices)
                {
                    Uv = surfaces > 0 && raw.texCoords0?.Length == raw.positions.Length
                        ? raw.texCoords0.Select(t => new Vector2(t.X, 1f - t.Y)).ToArray()
                        : null,
                    OneSided = i < oneSided.Length && oneSided[i]
                };
                part.Validate();
                parts.Add(part);
            }
            // This also covers a blob whose submeshes all lacked positions or indices.
            if (parts.Count == 0)
                throw new NotSupportedException("Mesh contains no drawable static triangles.");
            // Terrain colours come first, then junction-proxy colours, then the mesh's own
            // appearances. Terrain also overrides the object type with 1. UVs flip V, so (0.25,
            // 0.2) becomes (0.25, 0.8).
            return new MeshAsset(entry.FileName, contentHash,
                parts.ToArray(), MeshBounds(parts),
                Path.GetFileName(entry.Archive.ArchiveAbsolutePath), timer.Elapsed.TotalMilliseconds)
            {
                AppearanceColors = IsTerrain(entry.FileName)
                    ? TerrainColors(parts.Count)
                    : IsJunctionProxy(entry.FileName)
                        ? JunctionColors(parts.Count)
                        : AppearanceColors(mesh, keep, rawMeshes.Count, entry.FileName),
                PartTextures = surfaces > 0
                    ? BakeSurfaces(mesh, keep, surfaces, cancellation, appearance) : null,
                ObjectType = IsTerrain(entry.FileName) ? (byte)1
                    : (byte)(Enums.ERenderObjectType)mesh.ObjectType
            };
        }
    }

    /// <summary>
    /// Matching uses backslash-separated depot paths and ignores case.
    /// </summary>
    private static bool IsJunctionProxy(string path) =>
        path?.Contains("\\road_meshes\\i_roadintersection", StringComparison.OrdinalIgnoreCase) == true
        && path.EndsWith("\\prx.mesh", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A single "default" appearance gives every part the same fixed colour.
    /// </summary>
    private static Dictionary<string, Vector4[]> JunctionColors(int parts) =>
        new() { ["default"] = Enumerable.Repeat(new Vector4(0.11f, 0.11f, 0.12f, 1f), parts).ToArray() };

    /// <summary>
    /// A null path counts as non-terrain.
    /// </summary>
    private static bool IsTerrain(string path) => path?.Contains(
        "\\_global\\terrain\\", StringComparison.OrdinalIgnoreCase) ?? false;

    private static Dictionary<string, Vector4[]> TerrainColors(int parts) =>
        new() { ["default"] = Enumerable.Repeat(new Vector4(0.34f, 0.27f, 0.19f, 1f), parts).ToArray() };

    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public MaterialColors Colors => _colors ??= new MaterialColors(this);

    /// <summary>
    /// First resolves one colour per material name, then builds, for each appearance, one colour
    /// per kept part. Returns null when no appearance qualifies or when one of the listed
    /// exceptions is thrown.
    /// </summary>
    private Dictionary<string, Vector4[]> AppearanceColors(
        CMesh mesh, List<int> kept, int rawCount, string meshPath)
    {
        try
        {
            var named = new Dictionary<string, Vector4>(StringComparer.Ordinal);
            foreach (var entry in mesh.MaterialEntries)
            {
                string name = entry.Name.ToString() ?? "";
                int index = entry.Index;
                // A local entry's index is tried against LocalMaterialBuffer first, then
                // LocalMaterialInstances. With 2 buffer materials and 5 instances, index 3 picks
                // LocalMaterialInstances[3]. External entries have no instance.
                CMaterialInstance instance = entry.IsLocalInstance
                    ? (index < mesh.LocalMaterialBuffer.Materials.Count
                        ? mesh.LocalMaterialBuffer.Materials[index]
                        : index < mesh.LocalMaterialInstances.Count
                            ? mesh.LocalMaterialInstances[index].Chunk : null) as CMaterialInstance
                    : null;
                var colour = entry.IsLocalInstance
                    ? Colors.ForInstance(instance, 0)
                    : index < mesh.ExternalMaterials.Count
                        ? Colors.External(mesh.ExternalMaterials[index].DepotPath.GetRedHash(), 0) : null;
                // When no colour resolves, it is guessed from the material name, the base material
                // path or the external path, and the mesh path.
                colour ??= MaterialColors.GuessFromNames(name, instance?.BaseMaterial.DepotPath.GetResolvedText()
                    ?? (entry.IsLocalInstance || index >= mesh.ExternalMaterials.Count
                        ? null : mesh.ExternalMaterials[index].DepotPath.GetResolvedText()), meshPath);
                // An unresolved colour is stored as the zero vector, alpha included. When a name
                // repeats, the later entry overwrites the earlier one.
                named[name] = colour.HasValue ? new Vector4(colour.Value, 1) : default;
            }
            var result = new Dictionary<string, Vector4[]>(StringComparer.Ordinal);
            foreach (var appearance in mesh.Appearances.Select(a => a.Chunk)
                         .OfType<meshMeshAppearance>())
            {
                // Kept indices point into the raw submesh list, so an appearance with fewer chunk
                // materials than raw submeshes cannot be indexed and is skipped.
                if (appearance.ChunkMaterials.Count < rawCount) continue;
                var choices = new Vector4[kept.Count];
                for (int i = 0; i < kept.Count; i++)
                    choices[i] = named.GetValueOrDefault(appearance.ChunkMaterials[kept[i]].ToString() ?? "");
                // TryAdd keeps the first appearance of each name.
                result.TryAdd(appearance.Name.ToString() ?? "default", choices);
            }
            return result.Count == 0 ? null : result;
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException
            or InvalidCastException) { return null; }
    }

    /// <summary>
    /// The bounds start at plus and minus infinity. Every part has at least one vertex, so they end
    /// finite whenever the positions are finite.
    /// </summary>
    private static Bounds3 MeshBounds(List<MeshPart> parts)
    {
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        foreach (var part in parts)
            foreach (var vertex in part.Vertices)
            {
                min = Vector3.Min(min, vertex.Position);
                max = Vector3.Max(max, vertex.Position);
            }
        return new Bounds3(min, max);
    }

    /// <summary>
    /// Zero-length, near-zero or non-finite normals become +Y instead of producing NaN on
    /// normalisation.
    /// </summary>
    private static Vector3 SafeNormal(Vector3 v) =>
        float.IsFinite(v.LengthSquared()) && v.LengthSquared() > 1e-10f
            ? Vector3.Normalize(v)
            : Vector3.UnitY;

    /// <summary>
    /// Unnormalised cross products are summed, so larger triangles weigh more in each vertex
    /// normal. Leftover indices past a multiple of three are ignored. A vertex no triangle
    /// references stays zero, which SafeNormal turns into +Y.
    /// </summary>
    internal static Vector3[] RecalculateNormals(Vector3[] positions, uint[] indices)
    {
        var result = new Vector3[positions.Length];
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            uint a = indices[i], b = indices[i + 1], c = indices[i + 2];
            if (a >= positions.Length || b >= positions.Length || c >= positions.Length)
                throw new InvalidDataException("Invalid mesh index.");
            var normal = Vector3.Cross(positions[(int)b] - positions[(int)a],
                positions[(int)c] - positions[(int)a]);
            result[(int)a] += normal; result[(int)b] += normal; result[(int)c] += normal;
        }
        return result;
    }

    public void Dispose()
    {
        // Only mappings that were actually created are disposed, so Dispose never opens a file
        // just to close it.
        foreach (var mapping in _mappings.Values)
            if (mapping.IsValueCreated)
                mapping.Value.Dispose();
        _mappings.Clear();
        // Each mapping owns its own FileStream, so the archives are disposed separately.
        foreach (var archive in _archives) archive.Dispose();
        _archives.Clear();
        _entries.Clear();
        Meshes = [];
        Sectors = [];
        Blocks = [];
        Worlds = [];
        _worker.Dispose();
    }

    // Particle technology. Root chunks cache (including nulls), so an effect shared by a
    // thousand lampposts is parsed once.
    public FxSystem ReadParticleSystem(string depotPath) => _fx.GetOrAdd(
        "p|" + depotPath, _ =>
        {
            // Failures listed in the filter return null, and that null is cached like a result.
            try
            {
                using var file = ReadFile(depotPath);
                return file?.RootChunk is CParticleSystem particles
                    ? Formats.Fx.ParticleReader.ReadSystem(particles, depotPath, ReadMaterialInstance)
                    : null;
            }
            catch (Exception e) when (e is InvalidDataException or IOException
                or InvalidCastException or ArgumentException or NullReferenceException) { return null; }
        }) as FxSystem;

    /// <summary>
    /// The "e|" and "p|" prefixes keep an effect and a particle system with the same depot path
    /// apart in the shared _fx cache.
    /// </summary>
    public FxEffect ReadEffect(string depotPath) => _fx.GetOrAdd(
        "e|" + depotPath, _ =>
        {
            try
            {
                using var file = ReadFile(depotPath);
                if (file?.RootChunk is not worldEffect effect) return null;
                var read = Formats.Fx.ParticleReader.ReadEffect(effect, depotPath);
                // Each entry carries the system it plays, read through the same cache.
                foreach (var particles in read.Particles) particles.Particles = ReadParticleSystem(particles.System);
                return read;
            }
            catch (Exception e) when (e is InvalidDataException or IOException
                or InvalidCastException or ArgumentException or NullReferenceException) { return null; }
        }) as FxEffect;

    /// <summary>
    /// Serves as the material resolver handed to ParticleReader. It returns null for a non-material
    /// root, and swallows only InvalidDataException and IOException.
    /// </summary>
    private CMaterialInstance ReadMaterialInstance(string depotPath)
    {
        try
        {
            using var file = ReadFile(depotPath);
            return file?.RootChunk as CMaterialInstance;
        }
        catch (Exception e) when (e is InvalidDataException or IOException) { return null; }
    }

    public MaterialStore MaterialStore { get; set; }

    /// <summary>
    /// Custom meshes report each material with a count of 1. For game meshes, the requested
    /// appearance is used, then "default", then the first one. Each slot's count is how often its
    /// name appears among that appearance's chunk materials: [glass, metal, glass] gives glass 2.
    /// </summary>
    public IReadOnlyList<SlotInfo> MeshSlots(ulong meshHash, string appearance = null)
    {
        var custom = CustomInfo(meshHash);
        if (custom != null)
            return [.. custom.Materials.Select((m, i) => new SlotInfo(
                LANVORIO.Formats.CustomMeshes.CustomMeshCooker.SlotName(m, i),
                m.Kind == CustomMaterialKind.Game ? (m.GameMaterial ?? "") : m.Kind.ToString(),
                true, 1))];
        var meta = DescribeMaterials(meshHash);
        var look = meta.Appearances.FirstOrDefault(a => a.Name == appearance)
            ?? meta.Appearances.FirstOrDefault(a => a.Name == "default") ?? meta.Appearances.FirstOrDefault();
        return [.. meta.Slots.Select(s => new SlotInfo(
            s.Name, s.Local ? s.BaseMaterial : s.Reference, s.Local, look?.ChunkMaterials.Count(c => c == s.Name) ?? 1))];
    }

    /// <summary>
    /// Game entries take precedence, so a hash found in _entries never resolves to a custom mesh.
    /// </summary>
    private CustomMeshInfo CustomInfo(ulong meshHash) =>
        !_entries.ContainsKey(meshHash) && Custom is CustomMeshLibrary library ? library.ByHash(meshHash) : null;

    /// <summary>Runs the expensive mesh inspection off the caller, which for the UI is
    /// the STA view thread.</summary>
    public Task<IReadOnlyList<MeshMaterialInfo>> ReadSlotMaterialsAsync(
        ulong meshHash, string appearance, CancellationToken cancellation = default) =>
        Task.Run(() => MeshMaterials(meshHash, cancellation, appearance), cancellation);

}
