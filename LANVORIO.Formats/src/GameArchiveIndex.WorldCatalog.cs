/*
 * Builds a catalog of a streaming world and its blocks from archive entries, reads single
 * streaming sectors, and bakes multilayer mesh materials into RGBA surface textures.
 * LoadWorldCatalogAsync reads the world through ReadCatalogResource, then reads each referenced
 * block the same way; a failed block is recorded as an issue string and the load goes on.
 * BakeSurfaces picks an appearance and finds local material instances that carry a multilayer
 * setup and mask. It reaches BakeMultilayer through Surface and TryBake; BakeMultilayer composites
 * the layers using ReadMasks, Template (passed as a callback) and LayerColor. Baked surfaces and
 * decoded layer colours sit in concurrent caches with byte budgets; a cache is cleared in full
 * once its budget is exceeded.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using WolvenKit.Common;
using WolvenKit.Core.Interfaces;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;
using CP77.Common.Image;
using LANVORIO.Core;

namespace LANVORIO.Formats;

using Red = WolvenKit.RED4.Types;
using Vector3 = System.Numerics.Vector3;

public sealed partial class GameArchiveIndex : IDisposable
{
    /// <summary>
    /// Holds _worker for the whole load and releases it in the finally, even on cancellation or
    /// failure; the parsing runs on the thread pool. Only world-level failures and cancellation
    /// escape; block problems become issues. Example: references A, B, A give two snapshots and one
    /// "Duplicate" issue.
    /// </summary>
    public async Task<StreamingCatalog> LoadWorldCatalogAsync(
        ulong worldHash, IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        await _worker.WaitAsync(cancellation);
        try
        {
            return await Task.Run(() =>
            {
                StreamingWorldSnapshot world;
                // The world file is disposed as soon as conversion finishes; a root that is not a
                // streaming world throws out of the task.
                using (var worldFile = ReadCatalogResource(worldHash, cancellation, out var worldIdentity))
                    world = worldFile.RootChunk is worldStreamingWorld streamingWorld
                        ? StreamingCatalogReader.ConvertWorld(
                            streamingWorld, worldIdentity, Provenance(worldHash), Provenance)
                        : throw new InvalidDataException("Resource is not a streaming world.");

                var snapshots = ImmutableArray.CreateBuilder<StreamingBlockSnapshot>();
                var issues = ImmutableArray.CreateBuilder<string>();
                var seen = new HashSet<ulong>();
                foreach (var reference in world.BlockReferences)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // The hash is recorded before the Resolved check, so a repeat of an unresolved
                    // reference is reported as a duplicate, not as missing again.
                    if (!seen.Add(reference.Hash))
                        issues.Add("Duplicate block reference: " + reference.Path);
                    else if (!reference.Resolved)
                        issues.Add("Block missing from archive profile: " + reference.Path);
                    else
                    {
                        // seen.Count also counts unresolved hashes, while the total includes
                        // duplicates, so the reported counter can skip numbers and may never reach
                        // the total.
                        progress?.Report($"Reading streaming block {seen.Count}/{world.BlockReferences.Length}: {reference.Path}");
                        try
                        {
                            using var file = ReadCatalogResource(reference.Hash, cancellation, out var identity);
                            if (file.RootChunk is not worldStreamingBlock block)
                                throw new InvalidDataException("Resource is not a streaming block.");
                            snapshots.Add(StreamingCatalogReader.ConvertBlock(
                                block, identity, reference, Provenance, cancellation));
                        }
                        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or IOException)
                        {
                            issues.Add($"{reference.Path}: {exception.Message}");
                        }
                    }
                }
                return new StreamingCatalog(
                    1, "vanilla-content-v1", world, snapshots.ToImmutable(), issues.ToImmutable());
            }, cancellation);
        }
        finally { _worker.Release(); }
    }

    /// <summary>
    /// Strict reader: any message logged while parsing counts as failure. The caller owns and must
    /// dispose the returned file. The cap is 256 &lt;&lt; 20 = 268,435,456 bytes. The identity hash
    /// is SHA-256 over the extracted bytes as uppercase hex; the span is cut to Length because
    /// GetBuffer can return a larger array.
    /// </summary>
    CR2WFile ReadCatalogResource(ulong hash, CancellationToken cancellation, out ResourceIdentity identity)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!_entries.TryGetValue(hash, out var entry)) throw new FileNotFoundException($"Unknown resource {hash}.");
        if (entry.Size > 256 << 20) throw new NotSupportedException("Streaming metadata exceeds the 256 MiB resource limit.");
        using var stream = ExtractEntry(entry, cancellation);
        cancellation.ThrowIfCancellationRequested();
        identity = new ResourceIdentity(hash, entry.FileName, Convert.ToHexString(
            SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length)))));
        var issues = new CatalogReadLog();
        using var reader = new CR2WReader(stream) { LoggerService = issues };
        var result = reader.ReadFile(out var file, true);
        if (result != EFileReadErrorCodes.NoError || file == null || issues.Issues.Count != 0)
        {
            // A partially read file is disposed before throwing so nothing leaks to the caller.
            file?.Dispose();
            throw new InvalidDataException(
                $"Streaming metadata CR2W read failed: {result}. {string.Join("; ", issues.Issues)}");
        }
        return file;
    }

    /// <summary>
    /// Lenient counterpart of ReadCatalogResource: an unknown hash, a read error or a non-sector
    /// root returns null, and parsing errors go to the tolerant handler. The file is disposed once
    /// read returns, so read must copy out whatever it keeps.
    /// </summary>
    public T? ReadStreamingSector<T>(ulong sectorHash, Func<worldStreamingSector, T> read) where T : class
    {
        var entry = EntryOrNull(sectorHash);
        if (entry == null) return null;
        using var stream = ExtractEntry(entry);
        using var reader = new CR2WReader(stream);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        var result = reader.ReadFile(out var file, true);
        if (result != EFileReadErrorCodes.NoError || file == null) return null;
        using (file) return file.RootChunk is worldStreamingSector sector ? read(sector) : null;
    }

    // Pick the material set the scene/entity actually uses (vehicles carry many alternative appearances and
    // the exporter bakes the FIRST, which can be the wrong livery). Names surface in SurfaceErrors.
    IReadOnlyList<SurfaceTexture?>? BakeSurfaces(CMesh mesh, List<int> kept, int size, CancellationToken cancellation, string appearanceName = "default")
    {
        // Fallback order is the requested name, then "default", then the first appearance; a mesh
        // with no appearances yields null.
        var apps = mesh.Appearances.Select(a => a.Chunk).OfType<meshMeshAppearance>().ToArray();
        var app = apps.FirstOrDefault(a => a.Name.ToString() == appearanceName)
            ?? apps.FirstOrDefault(a => a.Name.ToString() == "default")
            ?? apps.FirstOrDefault();
        if (app == null) return null;
        var result = new SurfaceTexture?[kept.Count];
        var any = false;
        // result is indexed by position in kept, while kept holds chunk indices into
        // ChunkMaterials. Example: kept [0, 3] with two chunk materials skips index 3, leaving
        // result[1] null.
        for (var subMesh = 0; subMesh < kept.Count; subMesh++)
        {
            if (kept[subMesh] >= app.ChunkMaterials.Count) continue;
            var slot = app.ChunkMaterials[kept[subMesh]].ToString() ?? "";
            var entry = mesh.MaterialEntries.FirstOrDefault(e => e.Name.ToString() == slot);
            if (entry == null || !(bool)entry.IsLocalInstance) continue;   // external → real game material, keep placeholder
            int i = (ushort)entry.Index;
            // The same index is checked against the local buffer, then local instances, then
            // preload instances; the first list long enough wins. Example: buffer 2, instances 5,
            // index 3 picks LocalMaterialInstances[3].
            var material = i < mesh.LocalMaterialBuffer.Materials.Count ? (IMaterial?)mesh.LocalMaterialBuffer.Materials[i]
                : i < mesh.LocalMaterialInstances.Count ? mesh.LocalMaterialInstances[i].Chunk
                : i < mesh.PreloadLocalMaterialInstances.Count ? mesh.PreloadLocalMaterialInstances[i].Chunk
                : null;
            if (material is not CMaterialInstance instance) continue;
            ulong setupHash = 0, maskHash = 0;
            foreach (var pair in instance.Values)
            {
                if (pair.Value is not IRedRef r) continue;
                var key = pair.Key.ToString() ?? "";
                if (key == "MultilayerSetup") setupHash = r.DepotPath.GetRedHash();
                else if (key == "MultilayerMask") maskHash = r.DepotPath.GetRedHash();
            }
            // A zero hash means that reference was never found on this instance.
            if (setupHash == 0 || maskHash == 0) continue;                 // simple (basematerial/glass) → placeholder
            // The key includes size, so the same setup and mask pair is cached separately per
            // resolution.
            result[subMesh] = Surface($"ml:{setupHash:x16}:{maskHash:x16}:{size}", setupHash, maskHash, size, cancellation);
            any |= result[subMesh] != null;
        }
        // Null instead of an all-null list tells callers that nothing was baked.
        return any ? result : null;
    }

    /// <summary>
    /// Lists every local multilayer material regardless of appearance, so repeats are possible. An
    /// unreadable or non-mesh resource gives an empty list.
    /// </summary>
    public IReadOnlyList<StreetLayer> StreetLayers(ulong meshHash)
        => WithResource(meshHash, file =>
        {
            if (file.RootChunk is not CMesh mesh) return null;
            var layers = new List<StreetLayer>();
            foreach (var entry in mesh.MaterialEntries.Where(e => (bool)e.IsLocalInstance))
            {
                int index = (ushort)entry.Index;
                var material = index < mesh.LocalMaterialBuffer.Materials.Count ? (IMaterial?)mesh.LocalMaterialBuffer.Materials[index]
                    : index < mesh.LocalMaterialInstances.Count ? mesh.LocalMaterialInstances[index].Chunk
                    : index < mesh.PreloadLocalMaterialInstances.Count ? mesh.PreloadLocalMaterialInstances[index].Chunk
                    : null;
                if (material is not CMaterialInstance instance) continue;
                string? setup = null, mask = null;
                foreach (var pair in instance.Values)
                    if (pair.Value is IRedRef reference)
                    {
                        var key = pair.Key.ToString() ?? "";
                        if (key == "MultilayerSetup") setup = reference.DepotPath.GetResolvedText();
                        else if (key == "MultilayerMask") mask = reference.DepotPath.GetResolvedText();
                    }
                if (!string.IsNullOrEmpty(setup) && !string.IsNullOrEmpty(mask))
                    layers.Add(new StreetLayer(setup, mask));
            }
            return layers;
        }) ?? [];

    /// <summary>
    /// The bake runs outside any lock, so two threads may bake one key at once; GetOrAdd keeps
    /// whichever is stored first. Every miss is charged size*size*4 bytes, including failed (null)
    /// bakes, which are cached too. Example: size 1024 charges 4,194,304 bytes. On overflow the
    /// whole cache and its counter reset, then the new entry is added.
    /// </summary>
    SurfaceTexture? Surface(string key, ulong setup, ulong mask, int size, CancellationToken cancellation)
    {
        if (_surfaces.TryGetValue(key, out var cached)) return cached;
        var surface = TryBake(key, setup, mask, size, cancellation);
        if (Interlocked.Add(ref _surfaceBytes, (long)size * size * 4) > SurfaceCacheBytes)
        {
            _surfaces.Clear();
            Interlocked.Exchange(ref _surfaceBytes, 0);
        }
        return _surfaces.GetOrAdd(key, surface);
    }

    /// <summary>
    /// Charged 12 bytes per pixel for the three floats in each Vector3; a null image costs nothing
    /// but is still cached.
    /// </summary>
    LinearImage? LayerColor(ulong hash)
    {
        if (_layerColors.TryGetValue(hash, out var cached)) return cached;
        var image = DecodeLayerColor(hash);
        if (Interlocked.Add(ref _layerBytes, (image?.Pixels.Length ?? 0) * 12L) > LayerCacheBytes)
        {
            _layerColors.Clear();
            Interlocked.Exchange(ref _layerBytes, 0);
        }
        return _layerColors.GetOrAdd(hash, image);
    }

    /// <summary>
    /// Once cancellation is requested, exceptions propagate. Any other failure is queued to
    /// SurfaceErrors with its key and returns null.
    /// </summary>
    SurfaceTexture? TryBake(string key, ulong setupHash, ulong maskHash, int size, CancellationToken cancellation)
    {
        try { return BakeMultilayer(key, setupHash, maskHash, size, cancellation); }
        catch (Exception exception) when (!cancellation.IsCancellationRequested)
        {
            SurfaceErrors.Enqueue($"{key}: {exception.GetType().Name}: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Both the mask and the setup must be readable or this throws. Layers composite in order over
    /// a base colour, up to whichever of the mask or layer count is smaller.
    /// </summary>
    public SurfaceTexture? BakeMultilayer(string key, ulong setupHash, ulong maskHash, int size, CancellationToken cancellation = default)
    {
        var masks = WithResource(maskHash, file => file.RootChunk is Multilayer_Mask mask ? ReadMasks(mask, size) : null) ?? throw new InvalidDataException("Unreadable multilayer mask.");
        var layers = WithResource(setupHash, file => file.RootChunk is Multilayer_Setup setup ? NativeRenderTransform.ResolveSetup(Unknown, setup.Layers, Template) : null) ?? throw new InvalidDataException("Unreadable multilayer setup.");
        cancellation.ThrowIfCancellationRequested();
        var resolvedLayers = layers.ToArray();
        var rgba = new byte[size * size * 4];
        // Each row writes only its own slice of rgba, so no locking is needed; LayerColor is
        // called from many threads at once.
        Parallel.For(0, size, new ParallelOptions { CancellationToken = cancellation }, y =>
        {
            var row = y * size * 4;
            for (var x = 0; x < size; x++)
            {
                var color = new Vector3(25f/255f, 29f/255f, 31f/255f);
                for (var i = 0; i < Math.Min(masks.Length, resolvedLayers.Length); i++)
                {
                    var layer = resolvedLayers[i];
                    // The mask is sampled at pixel centres: x=0 with size 4 gives 0.125.
                    var strength = masks[i].Sample((x + .5f) / size, (y + .5f) / size);
                    if (strength <= 0f) continue;
                    var texture = LayerColor(layer.ColorHash);
                    // Dividing by size-1 maps the last column to the full tiling factor. The
                    // double modulo wraps negatives into [0,1): -0.25 % 1 is -0.25, plus 1 gives
                    // 0.75. The y coordinate is flipped so the top row maps to v near 1.
                    var tileX = ((x / (float)Math.Max(1, size - 1) * layer.TilingFactor - layer.LocalOffset.X/160f) % 1 + 1) % 1;
                    var tileY = (((size - 1 - y) / (float)Math.Max(1, size - 1) * layer.TilingFactor + layer.LocalOffset.Y/120f) % 1 + 1) % 1;
                    // With no decodable texture the layer's flat colour is used.
                    var sample = texture?.Sample(tileX, tileY) ?? new Vector3(layer.Color.R/255f, layer.Color.G/255f, layer.Color.B/255f);
                    // The blend weight is the mask strength times Color.Ba.X clamped to [0,1]. The
                    // scaled sample is clamped before blending.
                    color = Vector3.Lerp(color, Vector3.Clamp(sample * layer.ColorScale, Vector3.Zero, Vector3.One), Math.Clamp(strength * layer.Color.Ba.X, 0, 1));
                }
                rgba[row] = Encode(color.X); rgba[row + 1] = Encode(color.Y); rgba[row + 2] = Encode(color.Z); rgba[row + 3] = 255;
                row += 4;
            }
        });
        return new SurfaceTexture(key, size, size, rgba);
    }

    /// <summary>
    /// Clamps, applies a 1/2.2 power, and rounds via +0.5. Example: 0.5 becomes 0.7297*255 ≈ 186.1,
    /// then 186.
    /// </summary>
    static byte Encode(float linear) => (byte)Math.Clamp(MathF.Pow(Math.Clamp(linear, 0, 1), 1f / 2.2f) * 255f + .5f, 0, 255);

    /// <summary>
    /// A zero hash returns null without caching. A throw or a non-template root caches null for
    /// good. A non-positive tiling becomes 1. Overrides with fewer than three components are
    /// skipped, and a later name overwrites an earlier one.
    /// </summary>
    LayerTemplate? Template(ulong hash)
    {
        if (hash == 0) return null;
        return _layerTemplates.GetOrAdd(hash, h => { try { return WithResource(h, file =>
        {
            if (file.RootChunk is not Multilayer_LayerTemplate template) return null;
            var overrides = new Dictionary<string, Vector3>(StringComparer.Ordinal);
            foreach (var o in template.Overrides.ColorScale)
                if (o.V.Count >= 3) overrides[o.N.ToString() ?? ""] = new((float)o.V[0],(float)o.V[1],(float)o.V[2]);
            var tiling = (float)template.TilingMultiplier;
            return new LayerTemplate(template.ColorTexture.DepotPath.GetRedHash(), tiling > 0 ? tiling : 1f, overrides);
        }); } catch (Exception) { return null; } });
    }

    /// <summary>
    /// Any failure returns null, so LayerColor falls back to the layer's flat colour.
    /// </summary>
    LinearImage? DecodeLayerColor(ulong hash)
    {
        try { return WithResource(hash, file =>
        {
            if (file.RootChunk is not Red.CBitmapTexture texture) return null;
            var decoded = DecodeBitmap(texture, LayerTextureSize);
            if (decoded is not var (width, height, rgba)) return null;
            // Textures stored with the gamma bit are decoded to linear.
            var isGamma = (bool)texture.Setup.IsGamma;
            var pixels = new Vector3[width * height];
            for (var i = 0; i < pixels.Length; i++)
            {
                var value = new Vector3(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2]) / 255f;
                // Example: byte 128 gives 0.502, raised to 2.2 is about 0.2195.
                pixels[i] = isGamma
                    ? new Vector3(MathF.Pow(value.X, 2.2f), MathF.Pow(value.Y, 2.2f), MathF.Pow(value.Z, 2.2f))
                    : value;
            }
            return new LinearImage(width, height, pixels);
        }); } catch (Exception) { return null; }
    }

    /// <summary>
    /// The output is capped at target per axis and never upsampled. The BC4 atlas decodes to one
    /// byte per texel. The tile table holds tilesX*tilesY fine entries followed by low-resolution
    /// entries. Example: 1024x512 with tile 32 gives tilesX 32 and lowOffset 512.
    /// </summary>
    static MaskImage[] ReadMasks(Multilayer_Mask mask, int target)
    {
        static uint DivCeil(uint l, uint r) => (l + r - 1) / r;
        if (mask.RenderResourceBlob.RenderResourceBlobPC.Chunk is not rendRenderMultilayerMaskBlobPC blob) throw new InvalidDataException("No mask blob.");
        var header = blob.Header;
        var atlasWidth = (uint)header.AtlasWidth;
        var atlasHeight = (uint)header.AtlasHeight;
        var maskWidth = (uint)header.MaskWidth;
        var maskHeight = (uint)header.MaskHeight;
        var tileSize = (uint)header.MaskTileSize;
        if (tileSize == 0 || maskWidth == 0 || maskHeight == 0) throw new InvalidDataException("Empty mask.");
        var atlas = new byte[atlasWidth * atlasHeight];
        if (!BlockCompression.DecodeBC(blob.AtlasData.Buffer.GetBytes(), ref atlas, atlasWidth, atlasHeight, BlockCompression.BlockCompressionType.BC4))
            throw new InvalidDataException("Mask atlas decompression failed.");
        var tiles = MemoryMarshal.Cast<byte, uint>(blob.TilesData.Buffer.GetBytes()).ToArray();
        var tilesX = DivCeil(maskWidth, tileSize);
        var lowOffset = tilesX * DivCeil(maskHeight, tileSize);
        // A low width of zero or above maskWidth gives scale 1; otherwise 1024 wide with low 256
        // gives scale 4 and lowTilesX ceil(256/32) = 8.
        var scale = (uint)header.MaskWidthLow == 0 || maskWidth < (uint)header.MaskWidthLow ? 1u : (uint)(maskWidth / header.MaskWidthLow);
        var lowTilesX = DivCeil(maskWidth / scale, tileSize);
        var width = (int)Math.Min(maskWidth, (uint)target);
        var height = (int)Math.Min(maskHeight, (uint)target);
        return Enumerable.Range(0, (int)(uint)header.NumLayers).Select(l =>
        {
            var values = new byte[width * height];
            Parallel.For(0, height, y =>
            {
                // Nearest-neighbour downsampling: maskHeight 2048 to height 512 maps y=3 to fineY
                // 12.
                var fineY = (uint)(y * (int)maskHeight / height);
                for (var x = 0; x < width; x++)
                {
                    var fineX = (uint)(x * (int)maskWidth / width);
                    uint offset;
                    var lowY = fineY / scale;
                    var lowX = fineX / scale;
                    // Inner texels use the fine tile entry with its top two bits masked off.
                    // Points on the last row or column use the low-resolution entry as stored.
                    if (fineX < maskWidth - 1 && fineY < maskHeight - 1 && lowY < maskHeight - 1 && lowX < maskWidth - 1)
                    {
                        var tile = (fineX / tileSize) + tilesX * (fineY / tileSize);
                        offset = (fineX % tileSize) + tileSize * ((fineY % tileSize) + tileSize * (tiles[tile] & 0x3FFFFFFF));
                    }
                    else
                    {
                        var tile = (lowX / tileSize) + lowTilesX * (lowY / tileSize);
                        offset = (lowX % tileSize) + tileSize * ((lowY % tileSize) + tileSize * tiles[lowOffset + tile]);
                    }
                    // Each atlas offset spans NumLayers bytes, and l picks this layer's byte
                    // within it.
                    offset *= (uint)header.NumLayers;
                    // An out-of-range offset stops this row, leaving its remaining texels at zero.
                    if (offset >= atlasWidth * atlasHeight) break;
                    values[x + y * width] = atlas[offset + (uint)l];
                }
            });
            return new MaskImage(width, height, values);
        }).ToArray();
    }
}
