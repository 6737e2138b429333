/*
 * Reads single archive resources and turns them into diagnostic text or small typed records. It
 * covers material alpha settings, texture containers, template passes and defaults, mesh object
 * type, and per-sector decal and node surveys. Each sector survey extracts the entry, parses it as
 * CR2W with the tolerant sector parsing-error handler, and walks the node-data placements, looking
 * up each node by index. Full sector loads share one path, LoadSector; the async wrapper queues on
 * the _worker semaphore and the concurrent wrapper does not. The world catalog is cached under a
 * key built from the world entry's SHA1 and a SHA256 over every block's SHA1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LANVORIO.Core;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex : IDisposable
{
    /// <summary>
    /// Returns an empty string when no material entry has this exact name; otherwise one line like
    /// "mask on chain-mask off threshold 0.5 default -".
    /// </summary>
    string AlphaNote(WolvenKit.RED4.Types.CMesh mesh, string name, string template)
    {
        var e = mesh.MaterialEntries.FirstOrDefault(entry => entry.Name.ToString() == name);
        if (e is null) return "";
        // The entry index is taken as an unsigned 16-bit value before it is used as a slot into
        // any material list.
        int slot = (ushort)e.Index;
        WolvenKit.RED4.Types.CMaterialInstance self = null;
        MaterialChain c;
        if (e.IsLocalInstance)
        {
            // A local slot is looked up first in LocalMaterialBuffer, then LocalMaterialInstances,
            // then PreloadLocalMaterialInstances, using the first list long enough to hold the
            // slot; if none is, self stays null.
            self = slot < mesh.LocalMaterialBuffer.Materials.Count ? mesh.LocalMaterialBuffer.Materials[slot] as CMaterialInstance
                : slot < mesh.LocalMaterialInstances.Count ? mesh.LocalMaterialInstances[slot].Chunk as CMaterialInstance
                : slot < mesh.PreloadLocalMaterialInstances.Count ? mesh.PreloadLocalMaterialInstances[slot].Chunk as CMaterialInstance : null;
            c = Chain(self, 0);
        }
        else
        {
            // An external slot beyond ExternalMaterials passes hash 0 instead of indexing out of
            // range.
            c = ExternalChain(slot < mesh.ExternalMaterials.Count
                ? (ulong)mesh.ExternalMaterials[slot].DepotPath.GetRedHash() : 0, 0);
        }
        // The chain's own threshold is shown only when it is stored as a CFloat, formatted with up
        // to three decimals, so 0.33333 becomes "0.333"; any other case prints "-".
        string own = c?.Values.TryGetValue("AlphaThreshold", out var o) == true && o is CFloat f
            ? ((float)f).ToString("0.###", CultureInfo.InvariantCulture) : "-";
        string def = TemplateDefaults(template).TryGetValue("AlphaThreshold", out var d) && d is CFloat df
            ? ((float)df).ToString("0.###", CultureInfo.InvariantCulture) : "-";
        // Mask reads "?" whenever self is null, which includes every external material, because
        // only a local instance carries its own EnableMask.
        return $"mask {(self is null ? "?" : self.EnableMask ? "on" : "off")} chain-mask {(c?.Masked == true ? "on" : "off")} threshold {own} default {def}";
    }

    public string DescribeTexture(ulong hash)
    {
        // Prints what the container really is so the next miss names the truth instead of a symptom.
        string path = TexturePath(hash) ?? "(not in the archives)";
        try
        {
            // WithResource yielding null becomes "unreadable", and any exception becomes its type
            // name and message, so a bad hash always returns one line and never throws.
            return WithResource(hash, file =>
            {
                if (file.RootChunk is not CBitmapTexture t)
                    return $"{hash:x16} {path}: a {file.RootChunk.GetType().Name}, not a texture";
                // Blob details come only from a rendRenderTextureBlobPC chunk; the pitch is the
                // first mip's row pitch, or 0 when the header lists no mips.
                string blob = t.RenderTextureResource.RenderResourceBlobPC.Chunk is rendRenderTextureBlobPC pc
                    ? $"{pc.Header.SizeInfo.Width}x{pc.Header.SizeInfo.Height} mips {pc.Header.MipMapInfo.Count} type {pc.Header.TextureInfo.Type} " +
                      $"slices {pc.Header.TextureInfo.SliceCount} data {pc.TextureData.Buffer.GetBytes().Length} " +
                      $"pitch {(pc.Header.MipMapInfo.Count > 0 ? (uint)pc.Header.MipMapInfo[0].Layout.RowPitch : 0u)}"
                    : "no PC blob (" + (t.RenderTextureResource.RenderResourceBlobPC.Chunk?.GetType().Name ?? "none") + ")";
                // The loader part of the line reads REFUSED when TextureMips returns null.
                var mips = TextureMips(t, 1024);
                return $"{hash:x16} {path}: {(uint)t.Width}x{(uint)t.Height} {t.Setup.Compression} {t.Setup.RawFormat} gamma {t.Setup.IsGamma} group {t.Setup.Group} streamable {t.Setup.IsStreamable} | {blob} | loader: {(mips is null ? "REFUSED" : $"{mips.Width}x{mips.Height} {mips.Encoding} {mips.Mips.Length} mips")}";
            }) ?? $"{hash:x16} {path}: unreadable";
        }
        catch (Exception failure) { return $"{hash:x16} {path}: {failure.GetType().Name} {failure.Message}"; }
    }

    /// <summary>
    /// Yields one tuple per pass across all techniques in order; the cull text is CullMode alone
    /// for FRONTFACE_CW, else CullMode plus "/" and the winding. Non-templates and unreadable files
    /// give an empty list.
    /// </summary>
    public IReadOnlyList<(string Pass, string Cull)> TemplatePasses(ulong hash) =>
        WithResource(hash, file => file.RootChunk is CMaterialTemplate mt
            ? mt.Techniques.SelectMany(t => t.Passes).Select(p =>
                (p.StagePassNameRegular.ToString() ?? "", p.RasterizerMode.CullMode + (p.RasterizerMode.FrontWinding.ToString() == "FRONTFACE_CW" ? "" : "/" + p.RasterizerMode.FrontWinding))).ToList() : null) ?? new();

    /// <summary>Every material template in the catalogs, by path.</summary>
    public IEnumerable<(string Template, ulong Hash)> MaterialTemplates() =>
        _entries.Values.Where(e => e.FileName is { Length: > 0 } && (e.Extension.Equals(".mt", StringComparison.OrdinalIgnoreCase) || e.Extension.Equals(".remt", StringComparison.OrdinalIgnoreCase)))
            .Select(e => (e.FileName, e.Key)).OrderBy(e => e.FileName, StringComparer.OrdinalIgnoreCase);

    /// <summary>Every decal's material and authored attributes in one sector, for the evidence stream.</summary>
    public IReadOnlyList<(string Material, string Template, string[] Params, Vector3 Scale, bool Flip, float FadeDistance, Vector3 At)> DecalSurvey(ulong sectorHash)
    {
        // An unknown hash throws FileNotFoundException, and a failed CR2W read throws
        // InvalidDataException.
        var sector = EntryOrNull(sectorHash) ?? throw new FileNotFoundException();
        using var stream = ExtractEntry(sector); using var reader = new WolvenKit.RED4.Archive.IO.CR2WReader(stream);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out WolvenKit.RED4.Archive.CR2W.CR2WFile file, true) != EFileReadErrorCodes.NoError || file is null) throw new InvalidDataException();
        using var _ = file;
        var root = (WolvenKit.RED4.Types.worldStreamingSector)file.RootChunk;
        var detail = root.NodeData.Buffer.Data as worldNodeDataBuffer;
        var rows = new List<(string, string, string[], Vector3, bool, float, Vector3)>();
        if (detail != null) foreach (var placement in detail)
        {
            // Placements pointing at anything other than a static decal node are skipped, so rows
            // follow placement order, not node order.
            if (root.Nodes[(ushort)placement.NodeIndex].Chunk is not worldStaticDecalNode node) continue;
            var material = ExternalChain(node.Material.DepotPath.GetRedHash(), 0);
            // Params holds only the parameter names found on the resolved material chain, and is
            // empty when the chain cannot be resolved; Flip is true if either flip flag is set.
            rows.Add((node.Material.DepotPath.GetResolvedText() ?? "", material?.Template ?? "",
                material is null ? [] : material.Values.Keys.ToArray(),
                new Vector3((float)placement.Scale.X, (float)placement.Scale.Y, (float)placement.Scale.Z),
                node.HorizontalFlip || node.VerticalFlip, node.AutoHideDistance,
                new Vector3((float)placement.Position.X, (float)placement.Position.Y, (float)placement.Position.Z)));
        }
        return rows;
    }

    /// <summary>How many of each node kind a sector holds.</summary>
    public IReadOnlyDictionary<string, int> NodeCensus(ulong sectorHash)
    {
        // Same extract-and-parse steps as the decal survey, with the same exceptions for an
        // unknown or unreadable sector.
        var sector = EntryOrNull(sectorHash) ?? throw new FileNotFoundException();
        using var stream = ExtractEntry(sector); using var reader = new WolvenKit.RED4.Archive.IO.CR2WReader(stream);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out WolvenKit.RED4.Archive.CR2W.CR2WFile file, true) != EFileReadErrorCodes.NoError || file is null) throw new InvalidDataException();
        using var _ = file;
        var root = (WolvenKit.RED4.Types.worldStreamingSector)file.RootChunk;
        var census = new Dictionary<string, int>(StringComparer.Ordinal);
        // A sector without a node-data buffer yields an empty census.
        if (root.NodeData.Buffer.Data is not worldNodeDataBuffer detail) return census;
        foreach (var placement in detail)
        {
            // Counts placements, not nodes, so a node referenced by three placements adds 3; a
            // placement whose node chunk is null counts under "(empty)".
            var name = root.Nodes[(ushort)placement.NodeIndex].Chunk?.GetType().Name ?? "(empty)";
            census[name] = census.GetValueOrDefault(name) + 1;
        }
        return census;
    }

    /// <summary>A template's defaults as authored, named and as WolvenKit prints them.</summary>
    public IEnumerable<string> DumpTemplateParameters(string template)
    {
        // The template name is trimmed and lower-cased before lookup, and lines come out sorted by
        // parameter name with ordinal order.
        foreach (var (key, value) in TemplateDefaults(template.Trim().ToLowerInvariant()).OrderBy(p => p.Key, StringComparer.Ordinal))
            yield return key + " = " + (value switch
            {
                CFloat f => ((float)f).ToString(CultureInfo.InvariantCulture),
                CColor color => $"color {color.Red},{color.Green},{color.Blue},{color.Alpha}",
                Vector4 v => FormattableString.Invariant($"vec4 {(float)v.X},{(float)v.Y},{(float)v.Z},{(float)v.W}"),
                IRedRef refer => "ref " + (refer.DepotPath.GetResolvedText() is { } p ? p : refer.DepotPath.GetRedHash().ToString("x16")) +
                    (refer.DepotPath.GetRedHash() != 0 && EntryOrNull(refer.DepotPath.GetRedHash()) is null ? "  (not in the archives)" : ""),
                _ => value.GetType().Name + " " + value,
            });
    }

    /// <summary>A mesh's object type, as WolvenKit's enum prints it.</summary>
    public string MeshObjectType(ulong hash)
    {
        try
        {
            // Never throws: non-meshes, unreadable files and exceptions all come back as
            // parenthesised text.
            return WithResource(hash, file => file.RootChunk is CMesh mesh ? mesh.ObjectType.ToString() : "(not a mesh)") ?? "(unreadable)";
        }
        catch (Exception failure) { return "(" + failure.GetType().Name + ")"; }
    }

    /// <summary>The facing test's inputs as one distribution per sector.</summary>
    public IReadOnlyList<(bool EnableNormalThreshold, float NormalThreshold, bool Stretch, float Alpha, string Mode, string Surface, string File)> DecalFacingSurvey(ulong sectorHash)
    {
        // Uses the same sector read as DecalSurvey and keeps one row per static decal placement;
        // File is only the material's file name, without its folder.
        var sector = EntryOrNull(sectorHash) ?? throw new FileNotFoundException();
        using var stream = ExtractEntry(sector); using var reader = new WolvenKit.RED4.Archive.IO.CR2WReader(stream);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out WolvenKit.RED4.Archive.CR2W.CR2WFile file, true) != EFileReadErrorCodes.NoError || file is null) throw new InvalidDataException();
        using var _ = file;
        var root = (WolvenKit.RED4.Types.worldStreamingSector)file.RootChunk;
        var detail = root.NodeData.Buffer.Data as worldNodeDataBuffer;
        var rows = new List<(bool, float, bool, float, string, string, string)>();
        if (detail != null) foreach (var placement in detail)
        {
            if (root.Nodes[(ushort)placement.NodeIndex].Chunk is not worldStaticDecalNode node) continue;
            rows.Add((node.EnableNormalTreshold, node.NormalThreshold, node.IsStretchingEnabled, node.Alpha,
                node.DecalRenderMode.ToString(), node.SurfaceType.ToString(), Path.GetFileName(node.Material.DepotPath.GetResolvedText() ?? "")));
        }
        return rows;
    }

    /// <summary>A mesh's road rig as a small typed summary, so the readback runs without retaining the CMesh.</summary>
    public RoadRig ReadRoadRig(ulong meshHash)
    {
        // Returns null instead of throwing for an unknown hash, a failed read, or a root that is
        // not a CMesh; unlike the sector reads, no tolerant parsing-error handler is attached
        // here.
        var entry = EntryOrNull(meshHash); if (entry is null) return null;
        using var stream = ExtractEntry(entry); using var reader = new WolvenKit.RED4.Archive.IO.CR2WReader(stream);
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null) return null;
        using var _ = file;
        return file.RootChunk is CMesh mesh ? RoadRig.Of(mesh) : null;
    }

    /// <summary>
    /// The default budget is 268,435,456 bytes (256 MiB); if the wait is cancelled it throws before
    /// the semaphore is held, so only an acquired slot is released in finally.
    /// </summary>
    public async Task<SectorSnapshot> LoadSectorAsync(ulong hash, CancellationToken cancellation = default, long maximumSourceBytes = 268_435_456L)
    {
        await _worker.WaitAsync(cancellation);
        try { return await Task.Run(() => LoadSector(hash, cancellation, maximumSourceBytes), cancellation); }
        finally { _worker.Release(); }
    }

    /// <summary>
    /// Skips the _worker semaphore, so several loads can run at once.
    /// </summary>
    public Task<SectorSnapshot> ReadSectorConcurrentAsync(ulong hash, CancellationToken cancellation = default, long maximumSourceBytes = 268_435_456L)
        => Task.Run(() => LoadSector(hash, cancellation, maximumSourceBytes), cancellation);

    SectorSnapshot LoadSector(ulong hash, CancellationToken cancellation, long maximumSourceBytes)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!_entries.TryGetValue(hash, out var entry)) throw new FileNotFoundException($"Unknown sector {hash}.");
        // The size check uses the catalog's recorded size, so an oversized sector is rejected
        // before any bytes are extracted.
        if ((long)entry.Size > maximumSourceBytes) throw new NotSupportedException("Sector exceeds the configured source resource budget.");
        using var memory = ExtractEntry(entry, cancellation);
        // The digest covers exactly Length bytes, because GetBuffer can return a larger backing
        // array; the checked cast throws OverflowException above int.MaxValue. Reading the buffer
        // does not move the stream position the reader starts from.
        var digest = Convert.ToHexString(SHA256.HashData(memory.GetBuffer().AsSpan(0, checked((int)memory.Length))));
        using var reader = new CR2WReader(memory);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        var result = reader.ReadFile(out var file, true);
        if (result != EFileReadErrorCodes.NoError || file is null) throw new InvalidDataException($"Sector CR2W read failed: {result}");
        using var _ = file;
        if (file.RootChunk is not worldStreamingSector sector) throw new InvalidDataException("Resource is not a streaming sector.");
        // The provenance passed on carries the hash, catalog file name and SHA256 digest; the
        // parsed file is disposed once Convert returns.
        return SectorReader.Convert(sector, new(hash, entry.FileName, digest), Find, cancellation, 100000, FoliageOf(file), BendedTemplate, ResolveEntity);
    }

    /// <summary>Path, archive, sha1 and size of an entry, or the fallback path when it is not in the archives.</summary>
    public ResourceProvenance Provenance(ulong hash, string fallbackPath = null)
    {
        // A missing entry gets the fallback path or the decimal hash plus ".bin" (hash 255 gives
        // "255.bin"), with no archive or SHA1 and size 0.
        if (!_entries.TryGetValue(hash, out var e)) return new ResourceProvenance(hash, fallbackPath ?? $"{hash}.bin", null, null, 0);
        // Only the archive's file name is kept, not its full path.
        return new ResourceProvenance(hash, e.FileName, Path.GetFileName(e.Archive.ArchiveAbsolutePath), Convert.ToHexString(e.SHA1Hash), (long)e.Size);
    }

    /// <summary>The world catalog, reused from the cache while the world and block entries are unchanged.</summary>
    public async Task<StreamingCatalog> LoadWorldCatalogCachedAsync(ulong worldHash, SnapshotCache cache, IProgress<string> progress = null, CancellationToken cancellation = default)
    {
        var world=Provenance(worldHash);
        // The key combines the world hash as 16 hex digits, the world SHA1 or "", and a SHA256
        // over the comma-joined block SHA1s, where a block missing from the index contributes an
        // empty item. Any change to the world entry or to a block's SHA1 gives a new key.
        string key=SnapshotCache.Key("catalog",world.Hash.ToString("x16"),world.EntrySha1??"",Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join(',',Blocks.Select(b=>Provenance(b.Hash).EntrySha1))))));
        progress?.Report("Reading cached Night City streaming catalog...");
        // The cache read runs on the thread pool, and a cached catalog is reused only when its
        // SchemaVersion is 1; anything else, including a miss, falls through to a full load.
        if(await Task.Run(()=>cache.Read<StreamingCatalog>(key),cancellation).ConfigureAwait(false) is {SchemaVersion:1} reusable) return reusable;
        var catalog=await LoadWorldCatalogAsync(worldHash,progress,cancellation).ConfigureAwait(false);
        // The freshly built catalog is stored under the same key, so the next call with unchanged
        // entries reuses it.
        cache.Store(key,catalog);
        return catalog;
    }
}
