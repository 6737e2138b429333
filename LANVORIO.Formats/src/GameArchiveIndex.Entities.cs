/*
 * Answers entity, rig, door and foliage queries by resolving an archive entry from its hash,
 * extracting it, parsing it with CR2WReader and disposing the parsed file before returning. Rig
 * bone tables and foliage populations are read once per hash and kept in concurrent per-hash
 * caches, so failures are remembered as null too. Door settings start from fallback values and are
 * overwritten field by field from a world node's instance-data package. Per-sector foliage lookups
 * ask the game archives first and fall back to populations embedded in that sector.
 */
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Numerics;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using DotRecast.Core;
using DotRecast.Recast;
using LANVORIO.Core;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.CR2W.JSON;
using WolvenKit.RED4.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex : IDisposable
{
    /// <summary>Model-space bone transforms accumulated down the parent chain, keyed by
    /// bone name. <c>Rotation</c> is only the heading about Z (X is forward); a value is
    /// <see langword="null"/> for a bone whose parent is a bone other than the first.</summary>
    private Dictionary<string, PlacementTransform?> RigBones(ulong hash) => _rigBones.GetOrAdd(
        hash, static (h, @this) => new Lazy<Dictionary<string, PlacementTransform?>>(() =>
        {
            // A missing entry yields null, and the Lazy keeps that null, so later calls for this
            // hash get null without reading again, despite the non-nullable return type.
            if (@this.EntryOrNull(h) is not { } entry)
                return null!;
            using var stream = @this.ExtractEntry(entry);
            using var reader = new CR2WReader(stream);
            if (reader.ReadFile(out var file) != 0 || file is null)
                return null!;
            using (file)
            {
                // Names and transforms must have equal counts so that index i addresses the same
                // bone in both lists.
                if (file.RootChunk is not animRig rig ||
                    rig.BoneNames.Count != rig.BoneTransforms.Count)
                    return null!;

                // The arrays hold each bone's accumulated model-space position and rotation and
                // are filled in bone order, so a parent's slot is ready only if its index is
                // lower.
                int count = rig.BoneNames.Count;
                var poses = new Vector3[count];
                var rotations = new Quaternion[count];
                var world = new Dictionary<string, PlacementTransform?>(StringComparer.Ordinal);
                for (int i = 0; i < count; i++)
                {
                    var qs = rig.BoneTransforms[i];
                    var rotation = Normalize(new Quaternion(
                        (float)qs.Rotation.I, (float)qs.Rotation.J,
                        (float)qs.Rotation.K, (float)qs.Rotation.R));
                    // The local translation is expressed in the parent's frame, so only the parent
                    // rotation turns it.
                    var translation =
                        new Vector3((float)qs.Translation.X, (float)qs.Translation.Y, (float)qs.Translation.Z);
                    // A bone with no entry in the parent list gets -1 and is treated as a root.
                    int parent = i < rig.BoneParentIndexes.Count ? (short)rig.BoneParentIndexes[i] : -1;
                    // A parent at a later index, at its own index or negative falls through to the
                    // root branch, where the local transform is used as model space unchanged.
                    if (parent >= 0 && parent < i)
                    {
                        // Example: a parent at (1,0,0) turned 90° about Z with a child local
                        // offset (1,0,0) puts the child at (1,1,0).
                        poses[i] = poses[parent] + Vector3.Transform(translation, rotations[parent]);
                        // The product applies the local rotation first and then the parent's,
                        // keeping rotations[i] relative to the model root.
                        rotations[i] = rotations[parent] * rotation;
                    }
                    else
                    {
                        poses[i] = translation;
                        rotations[i] = rotation;
                    }
                    // The heading is the rotated forward axis projected on XY; for example, an
                    // axis of (0,1,0) gives a yaw of π/2. Pitch and roll are dropped from the
                    // stored rotation.
                    var axis = Vector3.Transform(Vector3.UnitX, rotations[i]);
                    float yaw = MathF.Atan2(axis.Y, axis.X);
                    // Only bones whose parent index is above 0 fold to null; roots and direct
                    // children of bone 0 keep their flattened transform.
                    bool folds = parent > 0;
                    var flat = new PlacementTransform(poses[i],
                        Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yaw), Vector3.One);
                    // TryAdd keeps the first bone when names repeat, and a name with no text is
                    // stored under the empty key.
                    world.TryAdd(rig.BoneNames[i].ToString() ?? "",
                        folds ? (PlacementTransform?)null : flat);
                }
                return world;
            }
        }, isThreadSafe: true), this).Value;

    /// <summary>
    /// A zero hash or a hash with no archive entry gives no reference. The path falls back to the
    /// entry's file name, and an empty, null or "None" appearance becomes "default".
    /// </summary>
    private MeshReference? MeshRef(ResourcePath path, string appearance)
    {
        ulong hash = path.GetRedHash();
        var entry = hash == 0 ? null : EntryOrNull(hash);
        if (entry == null) return null;

        return new MeshReference(
            hash,
            path.GetResolvedText() ?? entry.FileName,
            appearance is null or "" or "None" ? "default" : appearance);
    }

    /// <summary>Reads one entity and every mesh its components make, each at its own template placement.
    /// <paramref name="surfaced"/> asks for the textured scene instead of canonical UVs and materials.</summary>
    public async Task<MeshAsset> ReadEntityMeshAsync(
        ulong template, string appearance, bool surfaced, int surfaceSize = 512, CancellationToken cancellation = default)
    {
        // Resolution runs on the thread pool, and a null result is raised as FileNotFoundException
        // rather than returning an empty mesh.
        var visual = await Task.Run(() => ResolveEntity(template, appearance), cancellation).ConfigureAwait(false)
            ?? throw new FileNotFoundException("The entity template could not be read.");
        // All parts are read concurrently. A part whose read fails is dropped from the merge, but
        // cancellation still propagates and aborts the whole call.
        var meshed = (await Task.WhenAll(visual.Parts.Select(async part =>
        {
            try
            {
                var asset = surfaced
                    ? await ReadSurfacedMeshAsync(part.Mesh.Hash, surfaceSize, cancellation, part.Mesh.Appearance).ConfigureAwait(false)
                    : await ReadMeshConcurrentAsync(part.Mesh.Hash, cancellation).ConfigureAwait(false);
                // The cast to a nullable tuple lets the catch return null, and OfType then removes
                // those nulls.
                return ((MeshAsset, PlacementTransform, string)?)(asset, part.Local, part.Mesh.Appearance);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
        })).ConfigureAwait(false)).OfType<(MeshAsset, PlacementTransform, string)>().ToArray();
        // The merged asset is named by the template's indexed path, or by the decimal hash when
        // the template is not found.
        return MeshMerge.Merge(Find(template)?.Path ?? template.ToString(), meshed);
    }

    /// <summary>
    /// Quaternions with a squared length under 1e-8 become identity instead of being normalised
    /// through a near-zero divide.
    /// </summary>
    internal static Quaternion Normalize(Quaternion q)
        => q.LengthSquared() < 1e-8f ? Quaternion.Identity : Quaternion.Normalize(q);

    /// A placed entity authors its door on the node itself: the entity propagates its Door
    /// into the node's instance data, so the placement often is the only place the setup
    /// survives.
    internal static DoorSettings ApplyEntity(DoorSettings door, Door entity)
    {
        // The copy keeps the assignments below from altering the caller's settings.
        var result = door with { };
        var opening = entity.DoorOpeningType.ToString();
        // The entity's opening type is taken only when it is non-empty and is one of the known
        // openings; otherwise the fallback stays.
        result.Opening = opening is { Length: > 0 } && DoorSettings.Openings.Contains(opening)
            ? opening : door.Opening;
        // A negative delay keeps the fallback, while zero is accepted as a real delay.
        result.CloseDelay = (float)entity.AutomaticCloseDelay >= 0 ? (float)entity.AutomaticCloseDelay : door.CloseDelay;
        return result;
    }

    /// Door_Setup is what the game creates; `door` carries the fallback values.
    internal static DoorSettings ApplySetup(DoorSettings door, DoorSetup? setup)
    {
        if (setup is null) return door;
        var type = setup.DoorType.ToString();
        var state = setup.InitialDoorState.ToString();
        // The type and state are taken only when listed, and the speed only when positive. Both
        // booleans always come from the setup.
        return door with
        {
            DoorType = DoorSettings.Types.Contains(type) ? type : door.DoorType,
            InitialState = DoorSettings.States.Contains(state) ? state : door.InitialState,
            ClosesAutomatically = setup.AutomaticallyClosesItself,
            OpeningSpeed = (float)setup.OpeningSpeed > 0 ? (float)setup.OpeningSpeed : door.OpeningSpeed,
            PlayerCanToggleLock = setup.CanPlayerToggleLockState
        };
    }

    public static DoorSettings ApplyInstanceData(DoorSettings door, worldEntityNode node)
    {
        // Decorative doors, and nodes whose instance data is not a package, come back unchanged.
        if (door.Decorative || node.InstanceData?.Chunk?.Buffer?.Data is not RedPackage package) return door;
        // Chunks apply in package order, so when two chunks of the same kind appear, the later one
        // wins for the fields it sets.
        foreach (var chunk in package.Chunks)
            switch (chunk)
            {
                // A controller counts only when its persistent state chunk is a DoorControllerPS.
                case DoorController { PersistentState.Chunk: DoorControllerPS state }:
                    door = ApplySetup(door, state.DoorProperties);
                    break;
                case Door entity:
                    door = ApplyEntity(door, entity);
                    break;
            }
        return door;
    }

    public IReadOnlyList<(string Path, ulong Hash, bool Surfaced, bool Dedicated, Vector3 Position, int Stances)>
        FoliageResources(ulong sectorHash)
    {
        // A missing sector throws FileNotFoundException and a failed parse throws
        // InvalidDataException. Parsing errors inside the file go to the tolerant handler instead
        // of stopping the read.
        var entry = EntryOrNull(sectorHash) ?? throw new FileNotFoundException();
        using var stream = ExtractEntry(entry);
        using var reader = new CR2WReader(stream);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file) != 0 || file is null) throw new InvalidDataException();

        var found = new List<(string, ulong, bool, bool, Vector3, int)>();
        using (file)
        {
            // The cast requires a streaming-sector root; any other root throws
            // InvalidCastException.
            var sector = (worldStreamingSector)file.RootChunk;
            if (sector.NodeData.Buffer.Data is not worldNodeDataBuffer nodeData) return found;
            // These are the hashes of the embedded files that hold compiled foliage, used below to
            // flag resources the sector carries itself.
            var dedicated = file.EmbeddedFiles
                .Where(e => e.Content is worldFoliageCompiledResource)
                .Select(e => e.FileName.GetRedHash())
                .ToHashSet();
            // One tuple is added per placement, so a foliage node placed twice is listed twice.
            // The third value is whether the archives index the resource, and the fourth is
            // whether the sector embeds it.
            foreach (var placement in nodeData)
                if (sector.Nodes[placement.NodeIndex].Chunk is worldFoliageNode node)
                {
                    var hash = node.FoliageResource.DepotPath.GetRedHash();
                    // An unresolved depot path is reported as the decimal hash.
                    found.Add((node.FoliageResource.DepotPath.GetResolvedText() ?? hash.ToString(),
                        hash, EntryOrNull(hash) != null, dedicated.Contains(hash),
                        new(placement.Position.X, placement.Position.Y, placement.Position.Z),
                        (int)node.PopulationSpanInfo.StancesCount));
                }
        }
        return found;
    }

    public IReadOnlyList<(string Mesh, Vector3 Position, int Stances, float StreamingDistance)>
        FoliageNodes(ulong sectorHash)
    {
        var entry = EntryOrNull(sectorHash) ?? throw new FileNotFoundException();
        using var stream = ExtractEntry(entry);
        using var reader = new CR2WReader(stream);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file) != 0 || file is null) throw new InvalidDataException();

        var found = new List<(string, Vector3, int, float)>();
        using (file)
        {
            var sector = (worldStreamingSector)file.RootChunk;
            if (sector.NodeData.Buffer.Data is not worldNodeDataBuffer nodeData) return found;
            // Each foliage placement gives its mesh file name without folder or extension, or "?"
            // when the mesh path does not resolve.
            foreach (var placement in nodeData)
                if (sector.Nodes[placement.NodeIndex].Chunk is worldFoliageNode node)
                    found.Add((Path.GetFileNameWithoutExtension(node.Mesh.DepotPath.GetResolvedText() ?? "?"),
                        new Vector3(placement.Position.X, placement.Position.Y, placement.Position.Z),
                        (int)node.PopulationSpanInfo.StancesCount, (float)node.StreamingDistance));
        }
        return found;
    }

    /// <summary>
    /// Lists the entries whose file name holds no backslash, largest first, each with the file name
    /// of the archive that holds it.
    /// </summary>
    public IReadOnlyList<(ulong Key, string Name, string Archive, uint Size)> UnnamedEntries()
        => _entries.Values
            .Where(e => !e.FileName.Contains('\\'))
            .OrderByDescending(e => e.Size)
            .Select(e => (e.Key, e.FileName, Path.GetFileName(e.Archive.ArchiveAbsolutePath), e.Size))
            .ToArray();

    /// <summary>
    /// As an iterator, this method reads nothing until enumeration starts and keeps the stream and
    /// file open until enumeration ends or the enumerator is disposed. Embedded files with no
    /// content are shown as "NULL".
    /// </summary>
    public IEnumerable<string> EmbeddedResources(ulong hash)
    {
        if (EntryOrNull(hash) is not { } entry) yield break;
        using var stream = ExtractEntry(entry);
        using var reader = new CR2WReader(stream);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file) != 0 || file is null) yield break;
        using (file)
            foreach (var embedded in file.EmbeddedFiles)
                yield return $"{embedded.FileName} = {embedded.Content?.GetType().Name ?? "NULL"}";
    }

    /// <summary>
    /// Every outcome is a label: "(missing)" for no entry, "(unreadable)" for a failed parse, and
    /// the exception type name in parentheses for anything that throws.
    /// </summary>
    public string RootTypeOf(ulong hash)
    {
        var entry = EntryOrNull(hash);
        if (entry == null) return "(missing)";
        try
        {
            using var stream = ExtractEntry(entry);
            using var reader = new CR2WReader(stream);
            reader.ParsingError += SectorReader.TolerateSectorParsingError;
            return reader.ReadFile(out var file) == 0 && file is { } f
                ? TypeLabel(f) : "(unreadable)";
        }
        catch (Exception ex) { return "(" + ex.GetType().Name + ")"; }
    }

    /// <summary>JSON of the unnamed ResourcePath foliage references, up to
    /// <paramref name="limit"/>: how we recognised them, and the bundle there is.</summary>
    public IEnumerable<string> InspectFoliage(ulong sectorHash, int limit = 3)
    {
        if (EntryOrNull(sectorHash) is not { } entry) yield break;
        using var stream = ExtractEntry(entry);
        using var reader = new CR2WReader(stream);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file) != 0 || file is null) yield break;

        using (file)
        {
            var sector = (worldStreamingSector)file.RootChunk;
            if (sector.NodeData.Buffer.Data is not worldNodeDataBuffer nodeData) yield break;
            foreach (var placement in nodeData)
            {
                if (sector.Nodes[placement.NodeIndex].Chunk is not worldFoliageNode node) continue;
                // Only foliage nodes whose mesh path does not resolve to text are dumped.
                if (node.Mesh.DepotPath.GetResolvedText() is { Length: > 0 }) continue;
                var nodeJson = WolvenKit.RED4.CR2W.Dump.Dump(node.FoliageResource, JsonSerializerOptions);
                var resourceJson = WolvenKit.RED4.CR2W.Dump.Dump(node.Mesh.Chunk, JsonSerializerOptions);
                // This keeps the first 1500 characters. Example: a 4000-character dump is cut to
                // 1500, and the suffix range then spans all of those; an 800-character dump is
                // returned whole.
                yield return (nodeJson.Length > 1500 ? nodeJson[..1500] : nodeJson)[^Math.Min(1500, nodeJson.Length)..];
                // The resource dump is cut to 2500 characters, and the ellipsis is appended even
                // when nothing was cut.
                yield return resourceJson[..Math.Min(2500, resourceJson.Length)] + "…";
                // Each dumped node counts against the limit. A limit of zero or less never reaches
                // zero here, so every matching node is dumped.
                if (--limit == 0) break;
            }
        }
    }

    /// <summary>The stance lists (instance positions) a population carries, keyed by
    /// the <c>ResourcePath</c> hash a region names it by. Cached, and <c>null</c> where
    /// a populated mesh names a population the build does not ship.</summary>
    internal FoliageStance[]? FoliageStances(ulong hash)
    {
        // A zero hash returns null without touching the cache.
        if (hash == 0) return null;
        return _foliage.GetOrAdd(hash, static (h, @this) =>
        {
            // The listed exception types cache null, so a failing population is not read again.
            // Any other exception propagates and leaves nothing cached.
            try { return @this.ReadFoliagePopulation(h)?.Stances; }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
                or IOException or InvalidCastException) { return null; }
        }, this);
    }

    /// <summary>Lookup for one sector's instances that consults that sector's own
    /// embedded populations after the game's archives: an instance names its
    /// population by hash. Embedded files are looked up only when some instance
    /// carries a key the game does not answer for.</summary>
    internal Func<ulong, FoliageStance[]?> FoliageOf(CR2WFile sector)
    {
        // The sector cache is created lazily on the first miss and is captured by this one lookup,
        // so each sector gets its own.
        Dictionary<ulong, FoliageStance[]?>? carried = null;
        return hash =>
        {
            // A null from the archives covers both a missing population and one that failed to
            // read, and either case falls back to the sector.
            if (FoliageStances(hash) is { } owned) return owned;
            if (hash == 0) return null;
            carried ??= new Dictionary<ulong, FoliageStance[]?>();
            if (!carried.TryGetValue(hash, out var stances))
                carried[hash] = stances = FoliagePopulation.Carried(sector, hash)?.Stances;
            return stances;
        };
    }

    internal FoliagePopulation? ReadFoliagePopulation(ulong hash)
    {
        if (EntryOrNull(hash) is not { } entry) return null;
        using var stream = ExtractEntry(entry);
        using var reader = new CR2WReader(stream);
        // An entry that fails to parse gives null, the same as an absent entry.
        if (reader.ReadFile(out var file) != 0 || file is null) return null;
        using (file) return FoliagePopulation.Of(file.RootChunk);
    }

    internal ulong FoliageTemplate(ulong preferred)
    {
        // The preferred template is used when it is non-zero and indexed. Otherwise the first
        // .cfoliage entry by ordinal file name is used, or 0 when there is none.
        if (preferred != 0 && EntryOrNull(preferred) != null) return preferred;
        return _entries.Values
            .Where(e => e.Extension.Equals(".cfoliage", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.FileName, StringComparer.Ordinal)
            .FirstOrDefault()?.Key ?? 0;
    }

    public string GameDirectory { get; }

    public int ArchiveCount => _archives.Count;

    public bool IncludeExpansion { get; }

    public bool ExpansionIndexed { get; private set; }
}
