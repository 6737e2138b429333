/*
 * Reads archive entries as CR2W files and derives render and world data from them: whether mesh
 * chunks and custom materials draw one side only, a sector's terrain collision nodes, a terrain
 * cell's embedded textures, and foliage placements inside a ground rectangle. Sidedness runs from
 * a chunk's appearance slot to its material entry, then through a material chain to a template
 * whose technique passes' cull mode and front winding decide. Template answers are cached in
 * _templateTwoSided, and slot answers are cached for one call. The sector readers deep-copy the
 * nodes they keep, because each parsed file is disposed before the method returns.
 */
using System.Numerics;
using Quaternion = System.Numerics.Quaternion;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;
using LANVORIO.Formats.Terrain;
using WolvenKit.Common;
using WolvenKit.Common.FNV1A;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex : IDisposable
{
    /// <summary>
    /// Looks the entry up by depot path and returns null when no bytes are found or the parse
    /// fails. The caller owns the returned file and must dispose it.
    /// </summary>
    public CR2WFile? ReadFile(string depotPath)
    {
        byte[]? bytes = ReadBytes(depotPath);
        if (bytes is null)
        {
            return null;
        }

        using var stream = new MemoryStream(bytes);
        using var reader = new CR2WReader(stream);
        // The reader reports success with a status of 0. Any other status discards the partly read
        // file.
        return reader.ReadFile(out CR2WFile file) == 0 ? file : null;
    }

    /// <summary>
    /// Every logical path that ends in one of <paramref name="extensions"/>
    /// (compared case-insensitively). A lazily enumerated view.
    /// </summary>
    public IEnumerable<string> PathsWithExtension(params string[] extensions) =>
        _entries.Values
            .Where(e => extensions.Any(x => e.Extension.Equals(x, StringComparison.OrdinalIgnoreCase)) &&
                        !string.IsNullOrEmpty(e.FileName))
            .Select(e => e.FileName!);

    /// <summary>Which sides a pass paints, given the cull mode and front winding it is
    /// drawn with. <c>CULL_None</c> paints both sides.</summary>
    public static (bool Front, bool Back) Windings(string cull, string frontWinding) => cull switch
    {
        "CULL_None" => (true, true),
        _ => (frontWinding != "FRONTFACE_CCW") == (cull == "CULL_Front") ? (false, true) : (true, false),
    };

    /// <summary>Whether any color pass of a game material draws its back. Passes of
    /// other stages are not counted.</summary>
    public static bool DrawsBothSides(IEnumerable<(string Stage, string Cull, string Winding)> passes) =>
        passes.Aggregate(false, (seen, p) => seen | (ColorStages.Contains(p.Stage) && Windings(p.Cull, p.Winding).Back));

    /// <summary>A material <i>template</i> (<c>.mt</c>) only names shaders; whether its
    /// geometry is printed from both sides comes from the draw state of its passes.
    /// The answer is cached per template.</summary>
    private bool TemplateTwoSided(string template)
    {
        // SlotTemplate and CustomOneSided return "" when no template resolves. That case is
        // answered here without reading anything or touching the cache.
        if (template.Length == 0)
        {
            return false;
        }
        // The answer is stored under the template path, including a false that came from a failed
        // read, so later calls never read that template again.
        return _templateTwoSided.GetOrAdd(template, path =>
        {
            try
            {
                // The resource is found by the FNV-1a 64 hash of its path. A root that is not a
                // CMaterialTemplate makes the lambda yield null, and a null stage name becomes "".
                var passes = WithResource(FNV1A64HashAlgorithm.HashString(path), file =>
                    (file.RootChunk as CMaterialTemplate)?.Techniques
                    .SelectMany(t => t.Passes)
                    .Select(p => (p.StagePassNameRegular.ToString() ?? "", p.RasterizerMode.CullMode.ToString(), p.RasterizerMode.FrontWinding.ToString()))
                    .ToList());
                // DrawsBothSides is true when any color-stage pass paints its back. For example,
                // CULL_Front with FRONTFACE_CCW gives (true != true) == true, which is false, so
                // Windings returns (true, false) and that pass does not count.
                return passes is not null && DrawsBothSides(passes);
            }
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or IOException or InvalidCastException)
            {
                // A template that cannot be read or cast counts as single-sided.
                return false;
            }
        });
    }

    /// <summary>
    /// Resolves a material slot name to its template path, or "" when the slot, its material or its
    /// chain is missing.
    /// </summary>
    private string SlotTemplate(CMesh mesh, string name)
    {
        // The first entry with a matching name wins, so a duplicate name never reaches a later
        // entry.
        var entry = mesh.MaterialEntries.FirstOrDefault(e => e.Name.ToString() == name);
        if (entry is null)
        {
            return "";
        }
        // The index is read as unsigned 16 bits before any bounds check.
        int index = (ushort)entry.Index;
        if (!entry.IsLocalInstance)
        {
            // An out-of-range external index passes hash 0 to ExternalChain. A null chain or
            // template yields "".
            return ExternalChain(index < mesh.ExternalMaterials.Count
                ? mesh.ExternalMaterials[index].DepotPath.GetRedHash()
                : 0)?.Template ?? "";
        }

        // The three local lists are tried in this order, and the first list long enough for the
        // index is used. If that element is not a CMaterialInstance, the cast gives null even when
        // a later list would have held one.
        var instance = (index < mesh.LocalMaterialBuffer.Materials.Count
            ? mesh.LocalMaterialBuffer.Materials[index]
            : index < mesh.LocalMaterialInstances.Count
                ? mesh.LocalMaterialInstances[index].Chunk
                : index < mesh.PreloadLocalMaterialInstances.Count
                    ? (IMaterial?)mesh.PreloadLocalMaterialInstances[index].Chunk
                    : null) as CMaterialInstance;
        return Chain(instance)?.Template ?? "";
    }

    /// <summary>Whether a custom mesh's material renders single-sided. An explicitly
    /// double-sided material never does; otherwise the template its kind maps to
    /// decides. A material that cannot be read counts as single-sided.</summary>
    internal bool CustomOneSided(CustomMaterial material)
    {
        // An explicit double-sided flag overrides every template.
        if (material.DoubleSided)
        {
            return false;
        }
        try
        {
            // Emissive materials use a fixed glass template. The two game-material kinds use the
            // template of the named material's chain. Any other kind, or a game kind with an empty
            // name, falls through to the metal_base.remt path.
            string template = material.Kind switch
            {
                CustomMaterialKind.Emissive => @"base\materials\glass.mt",
                CustomMaterialKind.GameMaterial when !string.IsNullOrEmpty(material.GameMaterial)
                    => GameMaterialChain(material.GameMaterial)?.Template ?? "",
                CustomMaterialKind.TintedGameMaterial when !string.IsNullOrEmpty(material.BaseMaterial)
                    => GameMaterialChain(material.BaseMaterial)?.Template ?? "",
                _ => @"engine\materials\metal_base.remt",
            };
            return !TemplateTwoSided(template);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or IOException or InvalidCastException or ArgumentException)
        {
            // This catch also accepts ArgumentException, so an unreadable material counts as
            // one-sided.
            return true;
        }
    }

    /// <summary>Does each chunk get rendered single-sided? None for any of the blob's
    /// chunks that is flagged two-sided.</summary>
    internal bool[] ChunkOneSided(CMesh mesh, rendRenderMeshBlob blob)
    {
        // There is one result per render chunk, and each entry defaults to false, meaning
        // two-sided.
        var infos = blob.Header.RenderChunkInfos;
        var oneSided = new bool[infos.Count];
        // Only the first meshMeshAppearance is consulted. Chunk i takes the material name at index
        // i of its ChunkMaterials.
        var appearance = mesh.Appearances.Select(a => a.Chunk).OfType<meshMeshAppearance>().FirstOrDefault()?.ChunkMaterials;
        // Chunks that share a slot name resolve their template only once per call.
        var slots = new Dictionary<string, bool>(StringComparer.Ordinal);
        for (int i = 0; i < oneSided.Length; i++)
        {
            // A chunk flagged MCF_IsTwoSided keeps false and is never looked up.
            if (((Enums.EMeshChunkFlags)infos[i].RenderMask).HasFlag(Enums.EMeshChunkFlags.MCF_IsTwoSided))
            {
                continue;
            }
            // A missing appearance or a chunk beyond its list uses the "" slot. That name normally
            // finds no entry, yields template "" and so becomes one-sided.
            string slot = appearance is not null && i < appearance.Count ? appearance[i].ToString() ?? "" : "";
            if (!slots.TryGetValue(slot, out bool twoSided))
            {
                try
                {
                    twoSided = TemplateTwoSided(SlotTemplate(mesh, slot));
                }
                catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or IOException or InvalidCastException)
                {
                    // A failed lookup counts as not two-sided and is cached for the remaining
                    // chunks with that slot.
                    twoSided = false;
                }
                slots[slot] = twoSided;
            }
            oneSided[i] = !twoSided;
        }
        return oneSided;
    }

    public IReadOnlyList<TerrainCollision> TerrainCollisions(ulong sectorHash)
    {
        // An unknown sector hash yields an empty list rather than an error.
        FileEntry? entry = EntryOrNull(sectorHash);
        if (entry is null)
        {
            return [];
        }
        using var stream = ExtractEntry(entry);
        using var reader = new CR2WReader(stream);
        // The sector handler lets parsing continue past errors it tolerates instead of aborting
        // the read.
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out CR2WFile? file) != 0 || file is null)
        {
            return [];
        }
        // The file is disposed when this block ends, which is why each kept node is deep-copied
        // below.
        using (file)
        {
        if (file.RootChunk is not worldStreamingSector sector || sector.NodeData.Buffer.Data is not worldNodeDataBuffer nodeData)
        {
            return [];
        }
        var result = new List<TerrainCollision>();
        for (int i = 0; i < nodeData.Count; i++)
        {
            worldNodeData entryRecord = nodeData[i];
            // The record's node index is read as 16 bits and bounds-checked. Records pointing at
            // any other node type are skipped.
            if ((ushort)entryRecord.NodeIndex >= sector.Nodes.Count ||
                sector.Nodes[(ushort)entryRecord.NodeIndex].Chunk is not worldTerrainCollisionNode node)
            {
                continue;
            }
            // Without a file name, the sector is named by its hash as 16 uppercase hex digits. The
            // value i is the record's position in the node data.
            if (TerrainCollisionReader.FromNode(sectorHash, entry.FileName ?? sectorHash.ToString("X16"), i, entryRecord, node) is { } collision)
            {
                // Own the inline-variant deep copies so the read file can close.
                result.Add(collision with { ExpectedNodes = nodeData.Count, Node = (worldTerrainCollisionNode)((RedBaseClass)node).DeepCopy() });
            }
        }
        return result;
        }
    }

    /// <summary>
    /// Parses the mesh at the cell's path. The caller disposes the result.
    /// </summary>
    public CR2WFile? ReadTerrainCell(TerrainCell cell) => ReadFile(cell.MeshPath);

    /// <remarks>The cell's multilayer mask, global normal and base color, read from the
    /// textures embedded in its mesh.</remarks>
    public (MaskData? Mask, TextureData? Normal, TextureData? Albedo) ReadTerrainCellTextures(TerrainCell cell)
    {
        // The mesh file is disposed on return. Only the decoded copies of its textures escape.
        using var file = ReadTerrainCell(cell);
        if (file?.RootChunk is not CMesh mesh)
        {
            return (null, null, null);
        }
        // Returns the depot-path hash of the first reference value with this key across the
        // preload local instances, or 0 when there is none.
        ulong Named(string key) => mesh.PreloadLocalMaterialInstances.Select(t => t.Chunk).OfType<CMaterialInstance>()
            .SelectMany(u => u.Values).Where(v => v.Key == (CName)key && v.Value is IRedRef)
            .Select(w => ((IRedRef)w.Value).DepotPath.GetRedHash()).FirstOrDefault();
        ulong baseColor = Named("BaseColor"), globalNormal = Named("GlobalNormal");
        MaskData? maskData = null;
        TextureData? normal = null, albedo = null;
        foreach (var embedded in file.EmbeddedFiles)
        {
            ulong embeddedHash = embedded.FileName.GetRedHash();
            // Every embedded multilayer mask is decoded whatever its name. A later mask replaces
            // an earlier one.
            if (embedded.Content is Multilayer_Mask multilayer &&
                multilayer.RenderResourceBlob.RenderResourceBlobPC?.Chunk is rendRenderMultilayerMaskBlob blob)
            {
                var layers = MultilayerMaskCodec.Decode(blob);
                // Span is fixed at 1 for a cell's own mask.
                maskData = TerrainTextures.Mask(new TerrainPaintLayers
                {
                    Width = layers.Width,
                    Height = layers.Height,
                    Span = 1,
                    Layers = layers.Layers,
                });
                continue;
            }
            // Only bitmaps whose name hash matches one of the two referenced textures are decoded.
            if (embedded.Content is not CBitmapTexture bitmap ||
                (embeddedHash != baseColor && embeddedHash != globalNormal))
            {
                continue;
            }
            // A bitmap the decoder rejects leaves that slot null.
            var image = CustomMeshes.XbmReader.Decode(bitmap);
            if (image is null)
            {
                continue;
            }
            // Both textures are converted with srgb set to false.
            var data = TerrainTextures.Rgba8(image.Width, image.Height, image.Pixels, srgb: false);
            // If both references name the same texture, it is returned as the normal.
            if (embeddedHash == globalNormal)
            {
                normal = data;
            }
            else
            {
                albedo = data;
            }
        }
        return (maskData, normal, albedo);
    }

    private async Task<StreamingDescriptor[]> ExteriorDescriptorsAsync(CancellationToken cancellation)
    {
        // The world list is filtered to exterior descriptors once, and the array is reused
        // afterward.
        _exteriorDescriptors ??= (await WorldDescriptorsAsync(cancellation).ConfigureAwait(false)).Where(d => d.Category == "Exterior").ToArray();
        return _exteriorDescriptors;
    }

    private async Task<StreamingDescriptor[]> WorldDescriptorsAsync(CancellationToken cancellation)
    {
        if (_worldDescriptors is not null)
        {
            return _worldDescriptors;
        }
        // The world is chosen by a case-insensitive match on its path suffix.
        var world = Worlds.FirstOrDefault(w => w.Path.EndsWith("\\03_night_city.streamingworld", StringComparison.OrdinalIgnoreCase));
        if (world is null)
        {
            // A missing world is not cached, so each later call searches again.
            return [];
        }
        var catalog = await LoadWorldCatalogAsync(world.Hash, null, cancellation).ConfigureAwait(false);
        // Only descriptors with valid bounds and a resolved sector are kept, and the result is
        // cached for all later calls.
        _worldDescriptors = catalog.Descriptors.Where(d => d.HasValidBounds && d.Sector.Resolved).ToArray();
        return _worldDescriptors;
    }

    /// <summary>
    /// The foliage placements whose positions fall inside a ground-space rectangle,
    /// read from every world sector whose bounds overlap it.
    /// </summary>
    public async Task<IReadOnlyList<FoliagePlacement>> FindFoliageAsync(Vector2 minimum, Vector2 maximum, CancellationToken cancellation = default)
    {
        var descriptors = await WorldDescriptorsAsync(cancellation).ConfigureAwait(false);
        var result = new List<FoliagePlacement>();
        // Foliage resources are read once per call.
        var populations = new Dictionary<ulong, FoliagePopulation?>();
        // The overlap test is inclusive on X and Y and ignores Z. Bounds with Min.X 10 still match
        // a rectangle whose maximum X is 10. Descriptors that share a sector are reduced to a
        // single read.
        foreach (var reference in descriptors
            .Where(d => d.GameBounds.Min.X <= maximum.X && d.GameBounds.Max.X >= minimum.X &&
                        d.GameBounds.Min.Y <= maximum.Y && d.GameBounds.Max.Y >= minimum.Y)
            .Select(d => d.Sector)
            .DistinctBy(s => s.Hash))
        {
            // Cancellation is checked once per sector, so a single sector is always read to
            // completion.
            cancellation.ThrowIfCancellationRequested();
            FileEntry? entry = EntryOrNull(reference.Hash);
            if (entry is null)
            {
                continue;
            }
            // Sector files are opened with the same tolerant parsing as TerrainCollisions.
            using var stream = ExtractEntry(entry);
            using var reader = new CR2WReader(stream);
            reader.ParsingError += SectorReader.TolerateSectorParsingError;
            if (reader.ReadFile(out CR2WFile? file) != 0 || file is null)
            {
                continue;
            }
            using (file)
            {
            if (file.RootChunk is not worldStreamingSector sector || sector.NodeData.Buffer.Data is not worldNodeDataBuffer nodeData)
            {
                continue;
            }
            // Populations carried inside this sector file, read once per sector.
            Dictionary<ulong, FoliagePopulation?>? auxiliary = null;
            for (int i = 0; i < nodeData.Count; i++)
            {
                worldNodeData entryRecord = nodeData[i];
                if ((ushort)entryRecord.NodeIndex >= sector.Nodes.Count ||
                    sector.Nodes[(ushort)entryRecord.NodeIndex].Chunk is not worldFoliageNode node)
                {
                    continue;
                }
                Vector3 position = new((float)entryRecord.Position.X, (float)entryRecord.Position.Y, (float)entryRecord.Position.Z);
                // This second test is also inclusive and applies to each placement's own position,
                // not to the sector bounds.
                if (position.X < minimum.X || position.X > maximum.X || position.Y < minimum.Y || position.Y > maximum.Y)
                {
                    continue;
                }
                ulong hash = node.FoliageResource.DepotPath.GetRedHash();
                // A null result is cached as well, so an unreadable resource is not retried within
                // this call.
                if (!populations.TryGetValue(hash, out FoliagePopulation? population))
                {
                    populations[hash] = population = ReadFoliageResource(hash);
                }
                // A resource that cannot be read from the archive may be carried by the sector file itself.
                if (population is null && hash != 0)
                {
                    // The per-sector cache is created only when an archive read has failed, and it
                    // is dropped with the sector file.
                    auxiliary ??= new();
                    if (!auxiliary.TryGetValue(hash, out population))
                    {
                        auxiliary[hash] = population = FoliagePopulation.Carried(file, hash);
                    }
                }
                if (population is { } pop)
                {
                    var span = node.PopulationSpanInfo;
                    int stancesBegin = (int)span.StancesBegin, stancesCount = (int)span.StancesCount;
                    int cketBegin = (int)span.CketBegin, cketCount = (int)span.CketCount;
                    // Records with no stances, a negative stance start, or a stance or bucket
                    // range that runs past the population's arrays are skipped.
                    if (stancesCount == 0 || stancesBegin < 0 || stancesBegin + stancesCount > pop.Stances.Length || cketBegin + cketCount > pop.Buckets.Length)
                    {
                        continue;
                    }
                    // The orientation's I, J, K and R become the quaternion's X, Y, Z and W, then
                    // the quaternion is normalized.
                    var placement = new PlacementTransform(
                        position,
                        Quaternion.Normalize(new Quaternion(
                            (float)entryRecord.Orientation.I, (float)entryRecord.Orientation.J,
                            (float)entryRecord.Orientation.K, (float)entryRecord.Orientation.R)),
                        new Vector3((float)entryRecord.Scale.X, (float)entryRecord.Scale.Y, (float)entryRecord.Scale.Z));
                    // Own the data: the read file is dropped.
                    result.Add(new FoliagePlacement(
                        entry.FileName ?? reference.Path, nodeData.Count, i, placement,
                        (worldFoliageNode)((RedBaseClass)node).DeepCopy(),
                        pop.Stances.AsSpan(stancesBegin, stancesCount).ToArray(),
                        pop.Buckets.AsSpan(cketBegin, cketCount).ToArray(), hash));
                }
            }
            }
        }
        return result;
    }

    /// <summary>Extract and parse one archive entry.</summary>
    internal CR2WFile? ReadFile(ulong hash)
    {
        // This is the hash-keyed counterpart of ReadFile(string), and the caller again disposes
        // the result.
        FileEntry? entry = EntryOrNull(hash);
        if (entry is null)
        {
            return null;
        }
        using var stream = ExtractEntry(entry);
        using var reader = new CR2WReader(stream);
        return reader.ReadFile(out CR2WFile file) == 0 ? file : null;
    }

    /// <summary>
    /// Read and parse failures become null, which makes FindFoliageAsync look for the population
    /// inside the sector file instead.
    /// </summary>
    private FoliagePopulation? ReadFoliageResource(ulong hash)
    {
        try
        {
            return ReadFoliagePopulation(hash);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or IOException or InvalidCastException)
        {
            return null;
        }
    }
}
