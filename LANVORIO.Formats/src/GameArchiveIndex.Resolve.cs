using System.Collections.Immutable;
using System.Globalization;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;
using LANVORIO.Formats.Terrain;
using WolvenKit.Common.FNV1A;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Types;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex : IDisposable
{
    /// <summary>Material chains deeper than this are taken as a loop and not followed.</summary>
    private const int MaximumChainDepth = 16;

    private static readonly System.Text.Json.JsonSerializerOptions JsonSerializerOptions = new() { WriteIndented = true };

    /// <summary>Where converted mesh surfaces are kept between runs.</summary>
    public SurfaceDiskCache? SurfaceCache { get; set; }

    /// <summary>
    /// A material instance's values merged down its base chain: an instance's own values shadow those of the
    /// materials it derives from, and the template is the definition at the bottom of the chain (lower-case
    /// depot path). Masked when any instance in the chain enables its mask.
    /// </summary>
    private MaterialChain? Chain(CMaterialInstance? instance, int depth = 0)
    {
        if (instance is null || depth > MaximumChainDepth) return null;
        var basePath = instance.BaseMaterial.DepotPath;
        var below = basePath.GetRedHash() == 0 ? null : ExternalChain(basePath.GetRedHash(), depth + 1);
        // A base outside the archives still names its template when the path is known.
        below ??= basePath.GetResolvedText() is { Length: > 0 } text && !text.EndsWith(".mi", StringComparison.OrdinalIgnoreCase)
            ? new MaterialChain(text.Replace('/', '\\').ToLowerInvariant(), new Dictionary<string, IRedType>())
            : new MaterialChain("", new Dictionary<string, IRedType>());
        var values = new Dictionary<string, IRedType>(below.Values, StringComparer.Ordinal);
        foreach (var pair in instance.Values)
            if (pair.Key.ToString() is { Length: > 0 } name && pair.Value is not null)
                values[name] = pair.Value;
        return new MaterialChain(below.Template, values) { Masked = below.Masked || instance.EnableMask };
    }

    /// <summary>The chain of a material file in the archives (.mi or .mt), read once per hash; null when the
    /// file is missing or is not a material.</summary>
    private MaterialChain? ExternalChain(ulong hash, int depth = 0)
    {
        if (hash == 0 || depth > MaximumChainDepth) return null;
        if (_materialChains.TryGetValue(hash, out var cached)) return cached;
        var chain = WithResource(hash, file => file.RootChunk switch
        {
            CMaterialInstance instance => Chain(instance, depth),
            IMaterialDefinition => new MaterialChain((TexturePath(hash) ?? "").ToLowerInvariant(), new Dictionary<string, IRedType>()),
            _ => null,
        });
        if (chain is not null) _materialChains[hash] = chain;
        return chain;
    }

    /// <summary>Multilayered templates draw from a layer setup and a mask rather than from textures.</summary>
    private static bool IsLayeredTemplate(string template) =>
        template.Contains("multilayered", StringComparison.OrdinalIgnoreCase)
        || template.Contains("mlsetup", StringComparison.OrdinalIgnoreCase);

    /// <summary>Templates that draw nothing in the game's view (<see cref="HiddenTemplates"/>).</summary>
    private static bool IsHiddenTemplate(string template) => HiddenTemplates.Any(template.Contains);

    /// <summary>How one material slot of a mesh shows in the viewport; <paramref name="mve"/> names where its
    /// material came from.</summary>
    private SurfaceMaterial? ViewedSlot(CMesh mesh, string slot, ulong meshHash, string fileName, out string mve)
    {
        mve = "";
        var entry = mesh.MaterialEntries.FirstOrDefault(e => e.Name.ToString() == slot);
        if (entry is null) return null;
        int index = (ushort)entry.Index;
        MaterialChain? chain;
        if (entry.IsLocalInstance)
        {
            var instance = (index < mesh.LocalMaterialBuffer.Materials.Count ? mesh.LocalMaterialBuffer.Materials[index]
                : index < mesh.LocalMaterialInstances.Count ? mesh.LocalMaterialInstances[index].Chunk
                : index < mesh.PreloadLocalMaterialInstances.Count ? mesh.PreloadLocalMaterialInstances[index].Chunk
                : null) as CMaterialInstance;
            chain = Chain(instance);
            mve = $"{Path.GetFileName(fileName.Replace('\\', '/'))} local {index}";
        }
        else
        {
            var path = index < mesh.ExternalMaterials.Count ? mesh.ExternalMaterials[index].DepotPath : default;
            chain = ExternalChain(path.GetRedHash());
            mve = path.GetResolvedText() ?? TexturePath(path.GetRedHash()) ?? $"external {index}";
        }
        if (chain is not null) mve += " -> " + chain.Template;
        return chain is null ? null : Classify(chain, $"{meshHash:x16}:{slot}");
    }

    /// <summary>The depot path of any resource, when the archives name it.</summary>
    private string? TexturePath(ulong hash) =>
        _entries.TryGetValue(hash, out var entry) && !string.IsNullOrEmpty(entry.FileName) ? entry.FileName : Find(hash)?.Path;

    /// <summary>Every named depot path in the archives.</summary>
    public IEnumerable<string> AllPaths() =>
        _entries.Values.Where(e => !string.IsNullOrEmpty(e.FileName)).Select(e => e.FileName);

    /// <summary>The resources of every given extension, sorted by path.</summary>
    public ArchiveResource[] ResourcesWithExtension(params string[] extensions) =>
        [.. extensions.SelectMany(ResourcesOfType).DistinctBy(r => r.Hash).OrderBy(r => r.Path, StringComparer.Ordinal)];

    /// <summary>Reads a resource whose root is a package of chunks and hands the package on; false when the
    /// path is missing or holds something else.</summary>
    private bool ForEachResource(string path, Action<RedPackage> work)
    {
        using var file = ReadFile(path);
        if (file?.RootChunk is not RedPackage package) return false;
        work(package);
        return true;
    }

    /// <summary>A sector that comes from an imported file rather than the archives, read as a snapshot; its
    /// identity is the given hash and path with the file's content digest.</summary>
    public SectorSnapshot ConvertForeignSector(CR2WFile document, worldStreamingSector sector, ulong hash, string path, string content) =>
        SectorReader.Convert(sector, new ResourceIdentity(hash, path, content), Find, default, 100000,
            FoliageOf(document), BendedTemplate, ResolveEntity);

    /// <summary>The terrain collision node whose height field covers the cell's centre, from the exterior
    /// sectors around it; a standard (axis-aligned) one is preferred. Null when none covers it.</summary>
    public async Task<TerrainCollision?> FindTerrainCollisionAsync(TerrainCell cell, CancellationToken cancellation = default)
    {
        var centre = cell.Centre;
        var descriptors = await ExteriorDescriptorsAsync(cancellation).ConfigureAwait(false);
        TerrainCollision? found = null;
        foreach (var sector in descriptors
            .Where(d => d.GameBounds.Min.X <= centre.X && d.GameBounds.Max.X >= centre.X
                     && d.GameBounds.Min.Y <= centre.Y && d.GameBounds.Max.Y >= centre.Y)
            .Select(d => d.Sector.Hash).Distinct())
        {
            cancellation.ThrowIfCancellationRequested();
            var collisions = _terrainCollisionSectors.GetOrAdd(sector, TerrainCollisions) ?? [];
            foreach (var collision in collisions)
            {
                if (collision.HeightAt(centre.X, centre.Y) is null) continue;
                if (collision.Standard) return collision;
                found ??= collision;
            }
        }
        return found;
    }

    /// <summary>A mesh's UV sets and vertex counts per part with the material every appearance gives each part;
    /// kept in <see cref="SurfaceCache"/> when one is set.</summary>
    public Task<MeshSurface> ReadSurfaceAsync(ulong mesh, CancellationToken cancellation = default) => Task.Run(() =>
    {
        string? key = SurfaceCache is not null && Provenance(mesh) is { EntrySha1.Length: 40 } source ? SurfaceDiskCache.Key(source, ArchiveSet()) : null;
        if (key is not null && SurfaceCache!.Read(key) is { } cached) return cached;
        var asset = LoadMesh(mesh, cancellation, 256L << 20, 256L << 20, true, 0, "default");
        var slots = PartSlots(mesh) ?? new Dictionary<string, string[]>();
        var viewed = WithResource(mesh, file => file.RootChunk is CMesh source
            ? slots.Values.SelectMany(s => s).Distinct(StringComparer.Ordinal).ToDictionary(s => s, s =>
            {
                try { return ViewedSlot(source, s, mesh, Find(mesh)?.Path ?? "", out _); }
                catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or InvalidCastException) { return null; }
            }, StringComparer.Ordinal)
            : null) ?? new Dictionary<string, SurfaceMaterial?>(StringComparer.Ordinal);
        var appearances = slots.ToDictionary(a => a.Key,
            a => a.Value.Select(s => viewed.GetValueOrDefault(s)!).ToArray(), StringComparer.Ordinal);
        if (appearances.Count == 0) appearances["default"] = new SurfaceMaterial[asset.Parts.Length];
        var surface = new MeshSurface(mesh,
            [.. asset.Parts.Select(p => p.Uv is { Length: > 0 } uv ? uv : null)],
            [.. asset.Parts.Select(p => p.Vertices.Length)],
            appearances);
        if (key is not null) SurfaceCache!.Store(key, surface);
        return surface;
    }, cancellation);

    /// <summary>The archives this index reads, by file name, so a cache entry follows the archive set.</summary>
    private string ArchiveSet() => string.Join(',', _archives.Select(a => Path.GetFileName(a.ArchiveAbsolutePath)).Order(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// What an entity template looks like: the mesh components of the template and of its chosen appearance,
    /// each at its local transform, the appearances it offers, its entity class and its door. The appearance
    /// falls back to the template's default, then to the first. Null when the template cannot be read.
    /// </summary>
    public EntityVisual? ResolveEntity(ulong template, string appearance)
    {
        var entity = ReadEntityTemplate(template);
        if (entity is null) return null;
        var names = entity.Appearances.Select(a => a.Name.ToString() ?? "").Where(n => n.Length > 0).ToImmutableArray();
        string wanted = appearance is null or "" or "default" or "None" ? entity.DefaultAppearance.ToString() ?? "" : appearance;
        var chosen = entity.Appearances.FirstOrDefault(a => a.Name.ToString() == wanted)
            ?? entity.Appearances.FirstOrDefault(a => a.Name.ToString() == entity.DefaultAppearance.ToString())
            ?? entity.Appearances.FirstOrDefault();

        var components = entity.Components.Select(c => c.Chunk).Where(c => c is not null).ToList();
        if (chosen is not null && ReadAppearance(chosen) is { } definition)
            components.AddRange(definition.Components.Select(c => c.Chunk).Where(c => c is not null));

        DoorSettings? door = null;
        if (entity.Entity.Chunk is Door doorEntity) door = ApplyEntity(new DoorSettings(), doorEntity);
        foreach (var controller in components.OfType<DoorController>())
            door = ApplySetup(door ?? new DoorSettings(), (controller.PersistentState.Chunk as DoorControllerPS)?.DoorProperties);

        var parts = ImmutableArray.CreateBuilder<EntityPart>();
        foreach (var component in components.OfType<entMeshComponent>())
        {
            if (MeshRef(component.Mesh.DepotPath, component.MeshAppearance.ToString() ?? "default") is not { } mesh) continue;
            var local = component.LocalTransform;
            var rotation = new Quaternion(local.Orientation.I, local.Orientation.J, local.Orientation.K, local.Orientation.R);
            var placement = new PlacementTransform(
                new Vector3(F(local.Position.X), F(local.Position.Y), F(local.Position.Z)),
                Normalize(rotation), Vector3.One);
            // A door's leaves are the components named for the door; its frame stays put.
            string name = component.Name.ToString() ?? "";
            bool moving = door is not null && name.Contains("door", StringComparison.OrdinalIgnoreCase)
                && !name.Contains("frame", StringComparison.OrdinalIgnoreCase);
            parts.Add(new EntityPart(mesh, placement) { Moving = moving });
        }
        return new EntityVisual(parts.ToImmutable(), chosen?.Name.ToString() ?? wanted, names,
            entity.Entity.Chunk?.GetType().Name ?? "", door!);
    }

    /// <summary>The appearance definition a template appearance points at, from its appearance resource.</summary>
    private appearanceAppearanceDefinition? ReadAppearance(entTemplateAppearance appearance)
    {
        string name = appearance.AppearanceName.ToString() is { Length: > 0 } own ? own : appearance.Name.ToString() ?? "";
        return WithResource(appearance.AppearanceResource.DepotPath.GetRedHash(), file =>
            (file.RootChunk as appearanceAppearanceResource)?.Appearances.Select(a => a.Chunk)
                .FirstOrDefault(a => a is not null && a.Name.ToString() == name));
    }

    private static void Tally(Dictionary<string, int> counts, string key) => Add(counts, key);

    /// <summary>The root class of a file, with how many files it embeds.</summary>
    private static string TypeLabel(CR2WFile file) =>
        (file.RootChunk?.GetType().Name ?? "(empty)") + (file.EmbeddedFiles.Count > 0 ? $" +{file.EmbeddedFiles.Count} embedded" : "");

    private static string DescribeMatrix(CMatrix m)
    {
        static string Row(WolvenKit.RED4.Types.Vector4 v) => string.Create(CultureInfo.InvariantCulture, $"{(float)v.X:0.###},{(float)v.Y:0.###},{(float)v.Z:0.###},{(float)v.W:0.###}");
        return $"[{Row(m.X)}|{Row(m.Y)}|{Row(m.Z)}|{Row(m.W)}]";
    }

    /// <summary>Count and range of a UV set, or "none".</summary>
    private static string Summarize(IEnumerable<(float X, float Y)>? values)
    {
        var list = values?.ToList();
        if (list is not { Count: > 0 }) return "none";
        return string.Create(CultureInfo.InvariantCulture,
            $"{list.Count} u {list.Min(v => v.X):0.###}..{list.Max(v => v.X):0.###} v {list.Min(v => v.Y):0.###}..{list.Max(v => v.Y):0.###}");
    }

    /// <summary>A RED vector's position part.</summary>
    private static Vector3 lr(WolvenKit.RED4.Types.Vector4 v) => V(v);

    /// <summary>An entity node's header line, then its template's appearances and parts.</summary>
    private IEnumerable<string> InspectEntity(string header)
    {
        yield return header;
        string[] words = header.Split(' ');
        if (words.Length < 2) yield break;
        var visual = ResolveEntity(FNV1A64HashAlgorithm.HashString(words[1]), "default");
        if (visual is null)
        {
            yield return "    (template unreadable)";
            yield break;
        }
        yield return $"    class {visual.EntityClass} appearance {visual.Appearance} of {visual.Appearances.Length}{(visual.Door is null ? "" : " door " + visual.Door.Opening)}";
        foreach (var part in visual.Parts)
            yield return string.Create(CultureInfo.InvariantCulture,
                $"    part {part.Mesh.Path} [{part.Mesh.Appearance}] at {part.Local.Position.X:0.##},{part.Local.Position.Y:0.##},{part.Local.Position.Z:0.##}{(part.Moving ? " moving" : "")}");
    }
}
