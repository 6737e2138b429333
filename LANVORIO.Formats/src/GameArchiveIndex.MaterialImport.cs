using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.MeshEditing;
using WolvenKit.Common.FNV1A;
using WolvenKit.Modkit.RED4.Tools;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

/// <summary>The project's game: every archive loaded once, resources found by hash.</summary>
public sealed partial class GameArchiveIndex : IDisposable
{
    /// <summary>Per appearance, the material of each part that has geometry, in stream
    /// order; a custom mesh's one appearance is "default". Null for meshes this cannot
    /// be read for.</summary>
    public IReadOnlyDictionary<string, string[]>? PartSlots(ulong meshHash) => _partSlots.GetOrAdd(meshHash, hash =>
    {
        // Results are cached per hash; a custom entry wins over an archive entry with the same
        // hash.
        var custom = CustomInfo(hash);
        // A custom mesh is read from the custom library, not the archives; a submesh whose
        // material index is past the list gets a material named "Default" and its index is clamped
        // into range, so an empty material list yields index 0.
        if (custom != null && Custom is CustomMeshes.CustomMeshLibrary library)
        {
            var custom_mesh = library.Geometry(custom);
            return new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                ["default"] = custom_mesh.Submeshes.Select(submesh
                    => CustomMeshes.CustomMeshCooker.SlotName(
                        submesh.Material < custom.Materials.Length ? custom.Materials[submesh.Material]
                            : new CustomMaterial("Default"), Math.Clamp(submesh.Material, 0, Math.Max(0, custom.Materials.Length - 1)))).ToArray()
            };
        }
        if (!_entries.TryGetValue(hash, out var entry)) return null;
        try
        {
            using var data = ExtractEntry(entry);
            using var reader = new CR2WReader(data);
            // Sector parsing errors are tolerated so a mesh with a damaged buffer can still give
            // its materials.
            reader.ParsingError += SectorReader.TolerateSectorParsingError;
            if (reader.ReadFile(out var file) != EFileReadErrorCodes.NoError || file is null) return null;
            using var _ = file;
            if (file.RootChunk is not CMesh root || root.RenderResourceBlob?.Chunk is not rendRenderMeshBlob blob) return null;
            var info = MeshTools.GetMeshesinfo(blob, root, "");
            using var buffer = new MemoryStream(blob.RenderBuffer.Buffer.GetBytes());
            var raw = MeshTools.ContainRawMesh(buffer, info, false, ulong.MaxValue, false, "");
            // Parts with no positions or no indices are dropped here, so each appearance's slot
            // list can be shorter than raw and indexes stay in stream order of the kept parts
            // only.
            var keep = Enumerable.Range(0, raw.Count).Where(i => raw[i].positions is { Length: > 0 } && raw[i].indices is { Length: > 0 }).ToArray();
            var result = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (var appearance in root.Appearances.Select(a => a.Chunk).OfType<meshMeshAppearance>())
            {
                // An appearance listing fewer chunk materials than the raw mesh has parts is
                // skipped, since keep could then index past its list.
                if (appearance.ChunkMaterials.Count >= raw.Count)
                    // Parts without positions or indices sit out: no slot describes them.
                    result.TryAdd(appearance.Name.ToString() ?? "default", keep.Select(i => appearance.ChunkMaterials[i].ToString() ?? "").ToArray());
            }
            return result;
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or InvalidCastException or ArgumentException) { return null; }
    });

    /// <summary>The material behind one mesh slot, named and imported so the Materials
    /// tool's own Build applies it to anything: an external one as its file, a local one
    /// as an inline material instance.</summary>
    public ImportedMaterial ImportSlotMaterial(ulong meshHash, string slot, bool editable = true)
    {
        // When the hash names no known path, the 16-digit hex of the hash stands in for it in
        // messages and sources.
        string path = Find(meshHash)?.Path ?? meshHash.ToString("x16");
        if (CustomInfo(meshHash) is { } custom)
        {
            var (found, _) = custom.Materials
                .Select((m, i) => (m, i)).FirstOrDefault(x => CustomMeshes.CustomMeshCooker.SlotName(x.m, x.i) == slot);
            if (found == null) throw new InvalidDataException($"No slot {slot} on {path}.");
            // Textures of a custom mesh live beside its files, not in the archive:
            // they are edited as what they are in its own Materials, not imported
            // from the bank.
            if (found.TextureFiles().Any())
                throw new InvalidDataException("This custom mesh's textures are in its own folder: edit its materials in Custom ▸ Materials, or remake the material in the bank.");
            // Skipped is 0 because a custom material is taken whole, with only its name changed to
            // the slot.
            return new ImportedMaterial(found with { Name = slot }, $"{path} · {slot}", 0);
        }
        if (!_entries.TryGetValue(meshHash, out var entry)) throw new FileNotFoundException("Unknown mesh: " + path);
        using var data = ExtractEntry(entry);
        using var reader = new CR2WReader(data);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file) != EFileReadErrorCodes.NoError || file is null) throw new InvalidDataException("Unreadable mesh: " + path);
        using var _ = file;
        if (file.RootChunk is not CMesh mesh) throw new InvalidDataException("Not a mesh: " + path);
        var material = mesh.MaterialEntries.FirstOrDefault(e => e.Name.ToString() == slot)
            ?? throw new InvalidDataException($"No slot {slot} on {path}.");
        string source = path + " · " + slot;
        int index = material.Index;
        if (!material.IsLocalInstance)
        {
            // An index past the external list leaves a default path, whose empty resolved text
            // fails the check below.
            var external = index < mesh.ExternalMaterials.Count ? mesh.ExternalMaterials[index].DepotPath : default;
            if (external.GetResolvedText() is not { Length: > 0 } depot)
                throw new InvalidDataException("Slot " + slot + " refers to a material the archives do not name.");
            var imported = ImportMaterialFile(depot, editable);
            // The imported material takes the slot's name so it applies where the slot is, and its
            // source names the mesh and slot.
            return imported with { Material = imported.Material with { Name = slot }, Source = source };
        }
        // A local index is looked up in the buffer first, then the plain instances, then the
        // preload instances; the first list long enough wins.
        var instance = (index < mesh.LocalMaterialBuffer.Materials.Count ? mesh.LocalMaterialBuffer.Materials[index]
                : index < mesh.LocalMaterialInstances.Count ? mesh.LocalMaterialInstances[index].Chunk
                : index < mesh.PreloadLocalMaterialInstances.Count ? mesh.PreloadLocalMaterialInstances[index].Chunk : null) as CMaterialInstance
            ?? throw new InvalidDataException("Slot " + slot + " has no material instance.");
        return new ImportedMaterial(Instance(slot, instance, out int skipped), source, skipped);
    }

    /// <summary>An original game material file imported by its depot path: an editable
    /// .mi as its own instance, anything else as a reference to the game's file.</summary>
    public ImportedMaterial ImportMaterialFile(string path, bool editable = true)
    {
        // Depot paths hash with backslashes, so forward slashes are turned round before hashing;
        // "a/b.mi" and "a\\b.mi" find the same entry.
        string depot = path.Trim().Replace('/', '\\');
        ulong hash = FNV1A64HashAlgorithm.HashString(depot);
        if (!_entries.ContainsKey(hash)) throw new FileNotFoundException("Not in the game's archives: " + depot);
        string name = System.IO.Path.GetFileNameWithoutExtension(depot);
        // A non-editable import, or any file but .mi, stays a reference to the game's own file
        // instead of being copied.
        if (!editable || !depot.EndsWith(".mi", StringComparison.OrdinalIgnoreCase))
            return new ImportedMaterial(new CustomMaterial(name) { Kind = CustomMaterialKind.GameFile, GameMaterial = depot }, depot, 0);
        int skipped = 0;
        // Skipped is written inside the callback, so it holds the count only when the root is a
        // material instance.
        return new ImportedMaterial(WithResource(hash, f => (f.RootChunk as CMaterialInstance) is { } instance
            ? Instance(name, instance, out skipped) : null) ?? throw new InvalidDataException("Not a material instance: " + depot), depot, skipped);
    }

    private static CustomMaterial Instance(string name, CMaterialInstance instance, out int skipped)
    {
        // An instance with no resolvable base material cannot be rebuilt, so it is refused rather
        // than imported bare.
        string baseMaterial = instance.BaseMaterial.DepotPath.GetResolvedText() ?? "";
        if (string.IsNullOrEmpty(baseMaterial)) throw new InvalidDataException("This material's base material is not named in the archives.");
        return new CustomMaterial(name) { Kind = CustomMaterialKind.Instance, BaseMaterial = baseMaterial, Parameters = CustomMeshes.MaterialInstances.Parameters(instance, out skipped) };
    }

    /// <summary>Game files whose depot path contains the text, shortest first.</summary>
    public IEnumerable<string> MaterialFiles(string text, int limit = 60) =>
        _entries.Values.Select(e => e.FileName).OfType<string>()
            .Where(p => (p.EndsWith(".mi", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".mt", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".remt", StringComparison.OrdinalIgnoreCase))
                && p.Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Length).Take(limit);

    /// <summary>The parameter set a material instance inherits: its base material's
    /// parameters (the instance file lists only the differing values), base first then
    /// down the chain, each parameter once. Empty when the base cannot be read.</summary>
    public IReadOnlyList<MaterialParameter> BaseParameters(string path)
    {
        // Unlike the import paths, slashes are not turned round here, so the path must already use
        // backslashes.
        ulong hash = FNV1A64HashAlgorithm.HashString(path.Trim());
        var result = new List<MaterialParameter>();
        try { WithResource(hash, file =>
        {
            switch (file.RootChunk)
            {
                // For an instance, the chain's own values come first, so they shadow the template
                // defaults appended after them.
                case CMaterialInstance:
                    // The chain's resolved values, in name order, as shared parameters.
                    if (ExternalChain(hash) is var chain && chain is { })
                        foreach (var (name, value) in chain.Values.OrderBy(p => p.Key, StringComparer.Ordinal))
                            if (CustomMeshes.MaterialInstances.Parameter(name, value) is { } parameter) result.Add(parameter);
                    // Then the template's own defaults for every parameter not yet listed.
                    if (chain?.Template.Length > 0)
                        result.AddRange(BaseParameters(chain.Template).Where(p => result.All(q => q.Name != p.Name)));
                    break;
                case CMaterialTemplate template:
                    foreach (var group in template.Parameters) foreach (var parameter in group)
                    {
                        // Parameters with no name or of a kind TemplateDefault does not map are
                        // left out.
                        if (parameter.Chunk is { } p && TemplateDefault(p) is { } value) result.Add(value);
                    }
                    break;
            }
            return file;
        }); } catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or InvalidCastException) { }
        return result;
    }

    /// <summary>One template parameter as a stored value, by its kind and reset value.</summary>
    private static MaterialParameter? TemplateDefault(CMaterialParameter parameter)
    {
        string name = parameter.ParameterName.ToString() ?? "";
        if (name.Length == 0) return null;
        return parameter switch
        {
            CMaterialParameterScalar p => new MaterialParameter(name, MaterialParameterType.Scalar) { Numbers = [p.Scalar] },
            CMaterialParameterColor p => new MaterialParameter(name, MaterialParameterType.Color) { Numbers = [p.Color.Red, p.Color.Green, p.Color.Blue, p.Color.Alpha] },
            CMaterialParameterVector p => new MaterialParameter(name, MaterialParameterType.Vector) { Numbers = [p.Vector.X, p.Vector.Y, p.Vector.Z, p.Vector.W] },
            CMaterialParameterTexture p => new MaterialParameter(name, MaterialParameterType.Texture) { Text = p.Texture.DepotPath.GetResolvedText() ?? "", ResourceType = "ITexture" },
            CMaterialParameterMultilayerSetup p => new MaterialParameter(name, MaterialParameterType.Texture) { Text = p.Setup.DepotPath.GetResolvedText() ?? "", ResourceType = "Multilayer_Setup" },
            CMaterialParameterMultilayerMask p => new MaterialParameter(name, MaterialParameterType.Texture) { Text = p.Mask.DepotPath.GetResolvedText() ?? "", ResourceType = "Multilayer_Mask" },
            CMaterialParameterCube p => new MaterialParameter(name, MaterialParameterType.Texture) { Text = p.Texture.DepotPath.GetResolvedText() ?? "", ResourceType = "ITexture" },
            _ => null,
        };
    }

    /// <summary>How a material shows in the viewport, classified from its chain; null
    /// when the chain cannot be read.</summary>
    public SurfaceMaterial? MaterialSurface(CustomMaterial material, string key, Func<string, string, string> texture)
    {
        try
        {
            // A game-file material is resolved from the archives by its path; any other material
            // is built and its chain read from the result.
            var chain = material.Kind == CustomMaterialKind.GameFile && material.GameMaterial is { } game ? GameMaterialChain(game)
                : Chain(CustomMeshes.MaterialInstances.Build(material, texture));
            // Masks are not applied when classifying for the viewport.
            return chain is null ? null : Classify(chain, key, cutUnmasked: false);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or InvalidCastException or ArgumentException)
        {
            return null;
        }
    }

    private MaterialChain? GameMaterialChain(string path)
    {
        string depot = path.Trim().Replace('/', '\\');
        ulong hash = FNV1A64HashAlgorithm.HashString(depot);
        // A file that is not an .mi has no instance values, so its chain is just its lowercased
        // path with an empty value set.
        return !depot.EndsWith(".mi", StringComparison.OrdinalIgnoreCase)
            ? new MaterialChain(depot.ToLowerInvariant(), new Dictionary<string, IRedType>())
            : ExternalChain(hash);
    }

    /// <summary>A mesh's package with its appearance materials redirected: <paramref name="slots"/>
    /// maps a slot name to a depot path (an external .mi/.mt loads in place of the slot's own).</summary>
    public byte[] MeshVariant(ulong meshHash, IReadOnlyDictionary<string, string> slots)
    {
        if (!_entries.TryGetValue(meshHash, out var entry)) throw new FileNotFoundException("Not in the game's archives: " + meshHash.ToString("x16"));
        using var data = ExtractEntry(entry);
        // The whole package is copied out and rewritten, so the archive entry itself is never
        // changed.
        return MaterialVariants.Write(data.ToArray(), slots);
    }

    /// <summary>The game mesh as the mesh editor's document, each part flagged one-sided
    /// as the mesh's own render data marks it.</summary>
    public EditableSource ReadEditableMesh(ulong hash, bool allLods = false, CancellationToken cancellation = default)
    {
        // Custom meshes are not in the entries, so they are refused here even when the custom
        // library knows them.
        if (!_entries.TryGetValue(hash, out var entry)) throw new FileNotFoundException("Only meshes of the game can be edited in place (custom meshes are edited in their own model).");
        using var data = ExtractEntry(entry, cancellation);
        using var reader = new CR2WReader(data);
        // Unlike the slot reads, sector errors are not tolerated here, since a damaged mesh cannot
        // be edited faithfully.
        if (reader.ReadFile(out var file) != EFileReadErrorCodes.NoError || file is null) throw new InvalidDataException("The mesh could not be read.");
        using var _ = file;
        if (file.RootChunk is not CMesh root) throw new NotSupportedException("This resource is not a mesh.");
        var (mesh, chunkCount, appearances, surfaceParts) = EditableMeshReader.Read(root, allLods, cancellation);
        // Each part takes the one-sided flag of its chunk.
        if (root.RenderResourceBlob?.Chunk is rendRenderMeshBlob blob)
        {
            bool[] oneSided = ChunkOneSided(root, blob);
            // A part whose chunk lies past the flag list is two-sided.
            foreach (var part in mesh.Parts) part.OneSided = part.Chunk < oneSided.Length && oneSided[part.Chunk];
        }
        // The object type is cast through the render enum to fit a byte.
        mesh.ObjectType = (byte)(Enums.ERenderObjectType)root.ObjectType;
        // Without a file name the hash in decimal stands in as the name; the SHA-1 is kept as hex
        // with the source.
        return new EditableSource(mesh, entry.FileName ?? $"{hash}.mesh", Convert.ToHexString(entry.SHA1Hash),
            chunkCount, appearances, surfaceParts);
    }

    /// <summary>
    /// The path is hashed as given, with no trimming or slash change.
    /// </summary>
    public bool Contains(string depotPath) => _entries.ContainsKey(FNV1A64HashAlgorithm.HashString(depotPath));

    /// <summary>A resource's bytes, found by its depot path, or null when the game's
    /// archives do not name it.</summary>
    public byte[]? ReadBytes(string depotPath)
    {
        // Null means only that the path's hash is not in the archives, not that extraction failed.
        if (!_entries.TryGetValue(FNV1A64HashAlgorithm.HashString(depotPath), out var entry)) return null;
        using var data = ExtractEntry(entry);
        return data.ToArray();
    }
}
