/*
 * Builds a loadable mod folder from a project in a series of weighted stages. Stages decides which
 * steps the project has work for; Plan turns that list into a tracker, and ExportAsync reuses the
 * same list to decide what runs. Each stage adds cooked files, prepared nodes, collisions and
 * deletions to shared lists. The world stage packs them into one archive, and the package stage
 * writes the .xl file, the project package and a hashed manifest. Everything is built in a staging
 * folder and moved into place only at the end, so a failed or cancelled export leaves any earlier
 * one untouched.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Core.Terrain;
using LANVORIO.Formats;
using LANVORIO.Formats.CustomDecals;
using LANVORIO.Formats.CustomMeshes;
using LANVORIO.Formats.CustomSounds;
using LANVORIO.Formats.MeshEditing;
using LANVORIO.Formats.Navigation;
using LANVORIO.Formats.Terrain;
using LANVORIO.Formats.Traffic;
using WolvenKit.RED4.Types;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Export;

/// <summary>
/// Turns a project into the mod the game loads: the authored world packed into one archive with
/// the files it needs (custom meshes, project materials, edited meshes, terrain, navigation,
/// traffic), the ArchiveXL file that edits the game's sectors, the project's own package and the
/// manifest of everything written. Each stage reports to the tracker; cancellation stops between
/// stages and leaves any earlier export of the project as it was.
/// </summary>
public static class ModExporter
{
    /// <summary>Where the game loads mods from, relative to its folder and to an export.</summary>
    public const string ModFolder = "archive/pc/mod";

    /// <summary>
    /// The manifest is written last and is left out of its own file list.
    /// </summary>
    public const string ManifestName = "lanvorio-manifest.json";

    public const string PackageName = "project.lanvorio";

    public const int SchemaVersion = 1;

    /// <summary>The stages this project's export runs, weighted by how long they take.</summary>
    public static ExportTracker Plan(ProjectData project, GameArchiveIndex index, IProgress<ExportProgress>? stages, IProgress<string>? status)
    {
        // The reporting channels may be null, as in the default plan ExportAsync makes when it is
        // given no tracker.
        var tracker = new ExportTracker(stages!, status!);
        foreach (var stage in Stages(project, index)) tracker.Plan(stage.Key, stage.Title, stage.Weight);
        return tracker;
    }

    /// <summary>The stages the project has work for, in the order they run.</summary>
    private static IEnumerable<ExportStage> Stages(ProjectData project, GameArchiveIndex index)
    {
        // The sources, world and package stages always run. The others appear only when the
        // project's changes give them work. Weights are relative, with meshes, terrain and world
        // counted three times a simple stage.
        var changes = project.Changes;
        yield return new("sources", "Checking the game's sectors", 1);
        // These three tests match the three branches of CookMeshes: a custom-library mesh, a mesh
        // edit, and worn project materials. A road whose template comes from the custom library
        // also needs cooking.
        if (changes.Added.Values.Any(p => index.IsCustom(p.Mesh.Hash) || p.MeshEdit is not null || !p.Materials.IsDefaultOrEmpty)
            || changes.Roads.Values.Any(r => index.IsCustom(r.Template.Hash)))
            yield return new("meshes", "Cooking meshes and materials", 3);
        if (changes.Elements.Count != 0 || changes.Elevators.Count != 0) yield return new("elements", "Building elements", 1);
        if (changes.Roads.Count != 0) yield return new("roads", "Bending roads", 1);
        // Roads with ground that are not cables need terrain even with no sculpted cells, because
        // their RoadGround shapes are passed to the terrain build.
        if (changes.Terrain.Count != 0 || changes.Roads.Values.Any(r => r.Ground is not null && !r.IsCable))
            yield return new("terrain", "Shaping the terrain", 3);
        if (changes.NavTiles.Count != 0) yield return new("navigation", "Writing navigation", 1);
        if (changes.Traffic.Count != 0) yield return new("traffic", "Writing traffic", 1);
        // Proxy corrections are computed only when some game node is deleted.
        if (changes.Modified.Values.Any(e => e.Deleted)) yield return new("proxies", "Correcting proxies", 1);
        yield return new("world", "Packing the world", 3);
        yield return new("package", "Writing the mod files", 0.5);
    }

    /// <summary>Exports the project into <c>lanvorio-&lt;name&gt;</c> under <paramref name="folder"/>,
    /// replacing an earlier export of the same name only once the new one is complete.</summary>
    public static async Task<ExportResult> ExportAsync(ProjectData project, GameArchiveIndex index, string folder,
        JunctionExportResult? junctions = null, CancellationToken cancellation = default, ExportTracker? tracker = null)
    {
        // With no tracker given, one is planned that reports nowhere.
        tracker ??= Plan(project, index, null, null);
        var changes = project.Changes;
        // Work is gated by this list, not by the tracker. It comes from the same Stages call Plan
        // uses, so for the same project and index the two agree.
        var needed = Stages(project, index).ToDictionary(s => s.Key);
        // A stage runs when the project has work for it, and reports when the tracker planned it.
        bool Stage(string key, int total)
        {
            // Checked at every stage boundary, before the stage is looked up, so cancellation is
            // also noticed before the stages that are skipped.
            cancellation.ThrowIfCancellationRequested();
            if (!needed.TryGetValue(key, out var stage)) return false;
            tracker.Begin(key, total);
            tracker.Text?.Report(stage.Title + "...");
            return true;
        }
        var slug = Slug(project.Name);
        var directory = Path.Combine(Path.GetFullPath(folder), "lanvorio-" + slug);
        // The staging folder sits next to the final directory, so the closing Directory.Move stays
        // within one parent folder. It is hidden by its leading dot, and made unique by eight
        // characters of a new GUID.
        var staging = Path.Combine(Path.GetFullPath(folder), ".lanvorio-export-" + Guid.NewGuid().ToString("N")[..8]);
        // Scratch space for raw packing input and cooked intermediates. It lives in the temp
        // folder and is always removed in the finally block.
        var work = Path.Combine(Path.GetTempPath(), "lanvorio-work-" + Guid.NewGuid().ToString("N"));
        // The archive goes under the game's mod folder path inside staging, with the separators
        // converted for the current platform.
        var archive = Path.Combine(staging, ModFolder.Replace('/', Path.DirectorySeparatorChar), $"lanvorio-{slug}.archive");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
            Directory.CreateDirectory(work);
            // Sources: the sectors the edits were made against, as the game holds them now.
            Stage("sources", project.Sources.Count);
            // Sectors are loaded by hash; a duplicate hash in Sources simply reloads and
            // overwrites the same entry.
            var fresh = new Dictionary<ulong, SectorSnapshot>();
            foreach (var source in project.Sources.Values)
            {
                cancellation.ThrowIfCancellationRequested();
                fresh[source.Hash] = await index.LoadSectorAsync(source.Hash, cancellation);
                tracker.Item(source.Path);
            }
            var problems = ExportPreparation.Validate(project, fresh);
            // Every validation problem is reported at once, one per line, before anything is
            // cooked.
            if (problems.Length != 0) throw new InvalidDataException(string.Join(Environment.NewLine, (IEnumerable<string>)problems));

            var files = new List<CookedFile>();
            var notes = new List<string>();
            // Keyed by placement id with ordinal comparison. CookMeshes may replace entries with
            // redirected mesh references, and later stages read those replaced entries.
            var objects = changes.Added.Values.ToDictionary(p => p.Id, StringComparer.Ordinal);

            // Meshes: custom meshes, worn project materials, paint variants and edited meshes.
            if (Stage("meshes", changes.Added.Count + changes.Roads.Count))
                await Task.Run(() => CookMeshes(project, index, objects, files, tracker, work, cancellation), cancellation);

            // Elements and elevators become nodes of the authored world.
            var elements = new List<(AuthoredElement, worldNode, entEntityTemplate)>();
            var prepared = new List<PreparedNode>();
            var collisions = changes.Collisions.Values.ToList();
            var extra = new List<GeneratedResource>();
            // Both stay null unless there are elevators. A null patches value also decides, at the
            // package stage, whether a failing ArchiveXlConfiguration.Build may be ignored.
            Dictionary<string, string>? patches = null;
            string? texts = null;
            if (Stage("elements", changes.Elements.Count + changes.Elevators.Count))
                (patches, texts) = BuildElements(project, index, elements, prepared, collisions, extra, tracker);

            // Roads: each road's template piece repeated along it, bent onto its spline.
            var roads = new List<AuthoredRoadSegment>();
            var shapes = new List<TerrainShape>();
            var templates = new Dictionary<ulong, MeshAsset>();
            if (Stage("roads", changes.Roads.Count))
                foreach (var road in changes.Roads.Values.OrderBy(r => r.Id, StringComparer.Ordinal))
                {
                    // Each road template mesh is loaded once. The world stage reads
                    // templates[road.Template.Hash] with no fallback, which holds only because
                    // this stage runs whenever there is any road.
                    var template = templates.GetValueOrDefault(road.Template.Hash)
                        ?? (templates[road.Template.Hash] = await index.LoadMeshAsync(road.Template.Hash, cancellation));
                    // Cables always bend along X. Road pieces take their axis from the template's
                    // path.
                    var axis = road.IsCable ? RoadBending.Axis.X : RoadBending.AxisOf(road.Template.Path);
                    roads.AddRange(Segments(road, template, axis, junctions?.Plan.GapsOf(road.Id) ?? []));
                    // Ground shapes are collected here for the terrain stage, which is why roads
                    // must run before terrain.
                    if (RoadGround.Of(road, RoadBending.HalfWidth(template, axis)) is { } shape) shapes.Add(shape);
                    tracker.Item(road.Name);
                }

            // Terrain: sculpted, painted and cut cells, the ground under the roads, and the
            // game's nodes they replace.
            var deletions = new List<ExtraNodeDeletion>();
            // Terrain has no item count; its progress goes through the tracker's message channel.
            if (Stage("terrain", 0))
            {
                var terrain = await TerrainExporter.BuildAsync(index, project.Id, changes.Terrain, tracker.Messages(), cancellation, shapes);
                files.AddRange(terrain.Files);
                prepared.AddRange(terrain.Nodes);
                deletions.AddRange(terrain.Deletions);
                notes.AddRange(terrain.Summary.Notes);
            }

            if (Stage("navigation", changes.NavTiles.Count))
            {
                var navigation = await Task.Run(() => NavigationExporter.Build(index, changes.NavTiles, cancellation), cancellation);
                files.AddRange(navigation.Files);
                notes.AddRange(navigation.Skipped.Select(s => "Navigation tile left out: " + s));
            }

            if (Stage("traffic", changes.Traffic.Count))
                files.AddRange((await Task.Run(() => TrafficExporter.Build(index, changes.Traffic), cancellation)).Files);

            var proxies = ImmutableArray<ProxyCorrection>.Empty;
            if (Stage("proxies", 0))
                proxies = await ProxyCorrections.ComputeAsync(project, index, cancellation);

            // Junction results are added whether or not any stage ran, so a project with junctions
            // but no roads still packs them.
            if (junctions is not null)
            {
                files.AddRange(junctions.Files);
                prepared.AddRange(junctions.Nodes);
                collisions.AddRange(junctions.Collisions);
            }

            // World: every authored piece and cooked file packed into the mod's archive.
            Stage("world", objects.Count);
            // Mesh info is keyed by the placement's current mesh hash, which CookMeshes may have
            // redirected. Bounds and source, though, come from the original mesh in
            // project.Changes.Added, because a newly cooked path is not a mesh the index holds.
            var meshes = new Dictionary<ulong, ExportMeshInfo>();
            foreach (var placement in objects.Values)
            {
                var original = changes.Added[placement.Id].Mesh;
                if (!meshes.ContainsKey(placement.Mesh.Hash))
                    meshes[placement.Mesh.Hash] = MeshInfo(placement.Mesh, templates.GetValueOrDefault(original.Hash)
                        ?? (templates[original.Hash] = await index.LoadMeshAsync(original.Hash, cancellation)));
                tracker.Item(placement.Name);
            }
            foreach (var road in changes.Roads.Values)
                meshes.TryAdd(road.Template.Hash, MeshInfo(road.Template, templates[road.Template.Hash]));
            var objectTemplates = TemplateNodes(index, objects.Values.Where(p => p.Template is not null).Select(p => (p.Id, p.Template!)));
            // There are three outcomes. Authored content gets a full world pack. Only cooked files
            // (traffic, navigation) get a plain file pack. With neither, the result is an empty
            // PackedWorld and no archive is written.
            var authored = objects.Count + elements.Count + roads.Count + collisions.Count + prepared.Count + extra.Count != 0;
            var packed = authored
                ? await index.PackAuthoredWorldAsync(project.Id, objects.Values.ToArray(), meshes, Path.Combine(work, "raw"), archive,
                    cancellation, roads, elements, collisions, objectTemplates, files, prepared, extra)
                : files.Count != 0
                    ? await index.PackFilesAsync(files, Path.Combine(work, "raw"), archive, cancellation)
                    : new PackedWorld([], [], []);

            // The ArchiveXL file, the project's package and the manifest.
            Stage("package", 0);
            // The streaming block's path, if packing produced one, is what the .xl file points the
            // game at.
            var block = packed.Resources.FirstOrDefault(r => r.Path.EndsWith(".streamingblock", StringComparison.OrdinalIgnoreCase))?.Path;
            string? xl;
            // A project that only replaces files (traffic, navigation) has nothing for ArchiveXL.
            try { xl = ArchiveXlConfiguration.Build(project, fresh, block, patches, texts, deletions, proxies); }
            catch (InvalidOperationException) when (block is null && patches is null) { xl = null; }
            // The .xl text is written as UTF-8 without a byte-order mark, next to the archive.
            if (xl is not null) await File.WriteAllTextAsync(archive + ".xl", xl, new UTF8Encoding(false), cancellation);
            // Without an archive and without an .xl file the mod would do nothing. Throwing here
            // leaves the staging folder to the finally block, and any earlier export stays in
            // place.
            if (!File.Exists(archive) && xl is null) throw new InvalidOperationException("The project has no exportable changes.");
            // When the index has no CustomMeshLibrary, an empty one in the work folder is used.
            // The sound library is always a fresh, empty one in the work folder, so the package
            // carries no sounds.
            await File.WriteAllBytesAsync(Path.Combine(staging, PackageName), await Task.Run(() => ProjectPackage.Pack(project,
                index.Custom as CustomMeshLibrary ?? new CustomMeshLibrary(Path.Combine(work, "meshes")),
                // A mod carries no new sounds (Open77 plays them), so its project copy holds none.
                new CustomSoundLibrary(Path.Combine(work, "sounds")), index.MaterialStore, index.Decals as CustomDecalLibrary), cancellation), cancellation);
            // This tells the user that custom sounds, skipped by BuildElements, are missing from
            // the mod.
            if (changes.Elements.Values.Any(IsCustomSound))
                notes.Add("Custom sounds are played by Open77 only: export for Open77 to carry them.");

            // Files(staging) hashes everything written so far. The counts come from the change
            // set: moved nodes are modified entries with a transform that are not deleted, and
            // elements add interiors to the nodes built.
            var manifest = new ExportManifest(
                SchemaVersion, project.Id, project.Name, DateTimeOffset.UtcNow,
                GameVersion(index.GameDirectory, v => v.FileVersion), GameVersion(index.GameDirectory, v => v.ProductVersion),
                project.ArchiveProfile, ArchiveXlConfiguration.TargetVersion, InstalledArchiveXl(index.GameDirectory),
                [.. fresh.Values.Select(s => s.Resource).OrderBy(r => r.Path, StringComparer.Ordinal)],
                [.. meshes.Values.OrderBy(m => m.Reference.Path, StringComparer.Ordinal)],
                changes.Modified.Values.Count(e => !e.Deleted && e.Transform is not null),
                changes.Modified.Values.Count(e => e.Deleted),
                changes.Added.Count,
                Files(staging), packed, false, [.. notes.Concat(packed.Diagnostics)],
                changes.Roads.Count, roads.Count, 0,
                elements.Count + changes.Elements.Values.Count(e => e.Properties.Kind == ElementKind.Interior),
                changes.Elements.Values.Sum(e => e.Replaces.IsDefault ? 0 : e.Replaces.Length),
                junctions?.Plan.Junctions.Length ?? 0);
            await File.WriteAllTextAsync(Path.Combine(staging, ManifestName), JsonSerializer.Serialize(manifest, ProjectStorage.JsonOptions), cancellation);

            // This is the last cancellation point. Past it, the earlier export is deleted and
            // staging is moved into its place.
            cancellation.ThrowIfCancellationRequested();
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
            Directory.Move(staging, directory);
            tracker.Next(string.Format("Exported to {0}", directory));
            return new ExportResult(directory, Path.Combine(directory, ManifestName), manifest);
        }
        finally
        {
            // After a successful move the staging path no longer exists, so only a failed or
            // cancelled export deletes anything here.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            if (Directory.Exists(work)) Directory.Delete(work, true);
        }
    }

    /// <summary>The SHA-256 of a file, as lowercase hex.</summary>
    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // The file is hashed as a stream, so large archives are not read into memory.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>The manifest an export wrote.</summary>
    public static ExportManifest ReadManifest(string exportDirectory) =>
        JsonSerializer.Deserialize<ExportManifest>(File.ReadAllText(Path.Combine(exportDirectory, ManifestName)), ProjectStorage.JsonOptions)
        ?? throw new InvalidDataException("The export has no manifest.");

    private static void CookMeshes(ProjectData project, GameArchiveIndex index, Dictionary<string, AuthoredPlacement> objects,
        List<CookedFile> files, ExportTracker tracker, string work, CancellationToken cancellation)
    {
        // Null when the index's custom source is not a CustomMeshLibrary; custom meshes are then
        // not cooked. The cooked set deduplicates by output path, ignoring case, so a mesh shared
        // by many placements is cooked once.
        var library = index.Custom as CustomMeshLibrary;
        var cooked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var materials = project.Changes.Materials;
        // Iterates a snapshot, because the loop writes redirected placements back into objects.
        foreach (var placement in objects.Values.ToArray())
        {
            cancellation.ThrowIfCancellationRequested();
            var mesh = placement.Mesh;
            // The branches are exclusive: a custom-library mesh wins over a mesh edit, which wins
            // over a paint variant.
            if (library is not null && library.Has(mesh.Hash))
            {
                if (cooked.Add(mesh.Path)) files.AddRange(library.Cook(mesh.Hash, index, tracker.Messages(), cancellation));
            }
            else if (placement.MeshEdit is { } edit)
            {
                MeshEdits.Validate(edit, mesh);
                // The edit decides whether all LODs are read. The result is cooked under a path
                // that MeshEdits.ExportPath derives from the project, the edit and the source
                // mesh.
                var source = index.ReadEditableMesh(mesh.Hash, edit.AllLods, cancellation);
                var path = MeshEdits.ExportPath(project.Id, edit, source.Path);
                if (cooked.Add(path))
                    files.Add(new CookedFile(path, EditedMeshCooker.Cook(index, source.Path,
                        MeshEditor.Apply(source.Mesh, MeshEdits.Ops(edit)), Path.Combine(work, "meshedit"), path)));
                // The placement is redirected to the cooked path's hash, keeping its appearance,
                // so the world stage references the new mesh.
                objects[placement.Id] = placement with { Mesh = new MeshReference(GameArchiveIndex.ResourceHash(path), path, mesh.Appearance) };
            }
            else if (!placement.Materials.IsDefaultOrEmpty)
            {
                // A paint variant: the game mesh with its slots pointed at the project's materials.
                var slots = placement.Materials.ToDictionary(s => s.Slot, s => MaterialPaths.Instance(project.Id,
                    materials.GetValueOrDefault(s.Material) ?? throw new InvalidDataException($"\"{placement.Name}\" wears a material the project no longer has: {s.Material}")));
                // The variant path depends on the project, the mesh and the worn materials, so
                // placements painted alike share one cooked file.
                var path = MaterialPaths.Variant(project.Id, mesh, placement.Materials);
                if (cooked.Add(path)) files.Add(new CookedFile(path, index.MeshVariant(mesh.Hash, slots)));
                objects[placement.Id] = placement with { Mesh = new MeshReference(GameArchiveIndex.ResourceHash(path), path, mesh.Appearance) };
            }
            tracker.Item(placement.Name);
        }
        // A road laid with a custom piece carries it too.
        foreach (var road in project.Changes.Roads.Values)
        {
            cancellation.ThrowIfCancellationRequested();
            // Road templates share the cooked set with placements, so a custom piece used by both
            // is cooked once.
            if (library is not null && library.Has(road.Template.Hash) && cooked.Add(road.Template.Path))
                files.AddRange(library.Cook(road.Template.Hash, index, tracker.Messages(), cancellation));
            tracker.Item(road.Name);
        }
        // Each project material that something wears, once.
        foreach (var id in objects.Values.SelectMany(p => p.Materials.IsDefault ? [] : p.Materials).Select(s => s.Material).Distinct().Order(StringComparer.Ordinal))
            if (materials.TryGetValue(id, out var material))
                files.AddRange(ProjectMaterialCooker.Cook(project.Id, material, index.MaterialStore, cancellation));
    }

    private static (Dictionary<string, string>? Patches, string? Texts) BuildElements(ProjectData project, GameArchiveIndex index,
        List<(AuthoredElement, worldNode, entEntityTemplate)> elements, List<PreparedNode> prepared, List<AuthoredCollision> collisions,
        List<GeneratedResource> extra, ExportTracker tracker)
    {
        // Template nodes are read for all elements at once, so each source sector is read once.
        var templates = TemplateNodes(index, project.Changes.Elements.Values.Where(e => e.Template is not null).Select(e => (e.Id, e.Template!)));
        foreach (var element in project.Changes.Elements.Values.OrderBy(e => e.Id, StringComparer.Ordinal))
        {
            var kind = element.Properties.Kind;
            // Custom sounds produce nothing in a mod but still count as a finished item.
            if (IsCustomSound(element)) { tracker.Item(element.Name); continue; }
            // Interiors become prepared nodes, not element tuples; this is why the manifest adds
            // interiors to elements.Count.
            if (kind == ElementKind.Interior) prepared.AddRange(InteriorNodes.Create(element));
            else
            {
                // An element with a template whose node could not be read aborts the export,
                // rather than placing a node without it.
                var template = element.Template is null ? null : templates.GetValueOrDefault(element.Id)
                    ?? throw new InvalidDataException($"Element \"{element.Name}\": its template node could not be read.");
                // An entity template is read only for .ent resources. It shapes the node only for
                // doors, but is kept in the tuple for every element.
                var entity = element.Properties.Resource.EndsWith(".ent", StringComparison.OrdinalIgnoreCase)
                    ? index.ReadEntityTemplate(GameArchiveIndex.ResourceHash(element.Properties.Resource)) : null;
                elements.Add((element, ElementNodes.Create(element, template, kind == ElementKind.Door ? entity : null), entity!));
            }
            tracker.Item(element.Name);
        }
        // Without elevators there are no device, state or text resources, so there is nothing to
        // patch.
        if (project.Changes.Elevators.Count == 0) return (null, null);

        var devices = new List<DeviceEntry>();
        var states = new List<PersistentEntry>();
        var texts = new List<(string, string)>();
        foreach (var elevator in project.Changes.Elevators.Values.OrderBy(e => e.Id, StringComparer.Ordinal))
        {
            // ElevatorNodes.Build resolves the entity templates it needs by path, through the
            // index.
            var built = ElevatorNodes.Build(project.Id, elevator, path => index.ReadEntityTemplate(GameArchiveIndex.ResourceHash(path))!);
            prepared.AddRange(built.Nodes);
            devices.AddRange(built.Devices);
            states.AddRange(built.States);
            collisions.Add(built.Shaft);
            if (!built.Texts.IsDefault) texts.AddRange(built.Texts.Select(t => (t.Locator, t.Text)));
            tracker.Item(elevator.Name);
        }
        // The project's devices and states are patched into the world's, so the game wires them.
        var patches = new Dictionary<string, string> { [ElevatorNodes.DevicesPath(project.Id)] = ElevatorNodes.WorldDevices };
        extra.Add(new GeneratedResource(ElevatorNodes.DevicesPath(project.Id), ElevatorNodes.DeviceResource(devices)));
        if (states.Count != 0)
        {
            extra.Add(new GeneratedResource(ElevatorNodes.StatesPath(project.Id), ElevatorNodes.StateResource(states)));
            patches[ElevatorNodes.StatesPath(project.Id)] = ElevatorNodes.WorldStates;
        }
        if (texts.Count == 0) return (patches, null);
        extra.Add(new GeneratedResource(ElevatorNodes.TextsPath(project.Id), ElevatorNodes.TextResource(texts)));
        // The second result is the texts resource's path, which is handed on to the ArchiveXL
        // configuration.
        return (patches, ElevatorNodes.TextsPath(project.Id));
    }

    /// <summary>A sound of the custom library: Open77 plays it, a mod cannot carry it.</summary>
    internal static bool IsCustomSound(AuthoredElement element) =>
        element.Properties.Kind == ElementKind.CustomSound || element.Properties.Kind == ElementKind.Sound && element.Properties.Audio is not null;

    /// <summary>The game nodes copies are made from, by the copy's id, each sector read once.</summary>
    private static Dictionary<string, worldNode> TemplateNodes(GameArchiveIndex index, IEnumerable<(string Id, SourceAnchor Anchor)> copies)
    {
        var nodes = new Dictionary<string, worldNode>(StringComparer.Ordinal);
        // Copies are grouped by source sector hash, so each sector is opened once for all its
        // copies.
        foreach (var sector in copies.GroupBy(c => c.Anchor.Sector.Hash))
            index.ReadStreamingSector(sector.Key, read =>
            {
                foreach (var (id, anchor) in sector)
                    if (anchor.NodeIndex >= 0 && anchor.NodeIndex < read.Nodes.Count && read.Nodes[anchor.NodeIndex].Chunk is { } node)
                        nodes[id] = node;
                return nodes;
            });
        return nodes;
    }

    private static ExportMeshInfo MeshInfo(MeshReference reference, MeshAsset asset) =>
        new(reference, asset.Bounds, asset.SourceHash, asset.SourceArchive);

    /// <summary>A road as pieces of its template laid end to end along its spline, each bent onto
    /// a frame a metre; pieces whose middle falls in a junction's gap are left out.</summary>
    public static IEnumerable<AuthoredRoadSegment> Segments(RoadDefinition road, MeshAsset template, RoadBending.Axis axis,
        ImmutableArray<(float a, float b)> gaps)
    {
        // The spline is sampled at 0.25 intervals, and the running sum of segment lengths gives
        // each sample's distance along the road.
        var line = RoadSpline.Sample(road.Points, 0.25f);
        var distance = new float[line.Length];
        for (var i = 1; i < line.Length; i++) distance[i] = distance[i - 1] + Vector3.Distance(line[i - 1], line[i]);
        // total is the arc length of the sampled line; a line of one point gives 0.
        var total = distance[^1];
        // A cable spans the whole road; a road piece repeats at its own length, stretched a little
        // so a whole number of pieces fills the road.
        var piece = road.IsCable ? total : MathF.Max(0.5f, RoadBending.Length(template, axis));
        var count = Math.Max(1, (int)MathF.Round(total / piece));
        var length = total / count;
        for (var s = 0; s < count; s++)
        {
            float from = s * length, middle = from + length / 2;
            // A piece is dropped when its middle falls inside a gap, ends included. Its index is
            // skipped too, so the ids of the remaining pieces keep their numbers.
            if (!gaps.IsDefault && gaps.Any(g => middle >= g.a && middle <= g.b)) continue;
            // Gives about one frame per unit of length and never fewer than three. For example, a
            // length of 4.6 gives 5 steps and 6 frames.
            var steps = Math.Max(2, (int)MathF.Ceiling(length));
            var origin = At(line, distance, from);
            var frames = ImmutableArray.CreateBuilder<Matrix4x4>(steps + 1);
            for (var k = 0; k <= steps; k++) frames.Add(Frame(line, distance, from + length * k / steps, origin, road.Banking));
            // The template is bent only to measure its bounds. Those bounds are converted to game
            // coordinates for the segment's box, and the frames themselves travel with the
            // segment.
            var bent = (road.IsCable ? CableBending.Deform(template, frames, road.Name) : RoadBending.Deform(template, frames, road.Name, axis)).Bounds;
            var box = Bounds3.From(WorldResourceWriter.Corners(bent).Select(Coordinates.ViewToGame));
            yield return new AuthoredRoadSegment($"{road.Id}:{s}", road.Name, road.Template, origin, frames.MoveToImmutable(), box)
            {
                Cable = road.IsCable,
                Length = length,
            };
        }
    }

    /// <summary>The frame at a distance along the line, relative to the piece's origin: across the
    /// road, along it and up, the cross-section turned by the road's banking.</summary>
    private static Matrix4x4 Frame(Vector3[] line, float[] distance, float at, Vector3 origin, float banking)
    {
        // The direction comes from points half a unit either side, clamped to the line's ends. A
        // degenerate span falls back to UnitY.
        var ahead = At(line, distance, MathF.Min(at + 0.5f, distance[^1])) - At(line, distance, MathF.Max(at - 0.5f, 0));
        var along = ahead.LengthSquared() > 1e-8f ? Vector3.Normalize(ahead) : Vector3.UnitY;
        // The across vector is perpendicular to the direction and to world Z. When the road runs
        // straight up, the cross product vanishes and UnitX is used.
        var across = Vector3.Cross(along, Vector3.UnitZ);
        across = across.LengthSquared() > 1e-8f ? Vector3.Normalize(across) : Vector3.UnitX;
        // Banking is in degrees and turns the cross-section about the road's direction.
        across = Vector3.Transform(across, Quaternion.CreateFromAxisAngle(along, banking * MathF.PI / 180f));
        var up = Vector3.Cross(across, along);
        var t = At(line, distance, at) - origin;
        // The rows are across, along, up and the translation, in System.Numerics' row-vector
        // layout.
        return new Matrix4x4(across.X, across.Y, across.Z, 0, along.X, along.Y, along.Z, 0, up.X, up.Y, up.Z, 0, t.X, t.Y, t.Z, 1);
    }

    private static Vector3 At(Vector3[] line, float[] distance, float at)
    {
        // A binary search over the cumulative distances: an exact hit returns that point.
        // Otherwise the complement gives the first point further along. For example, with
        // distances [0, 2, 5] and at 3.5 the index is 2, and the result lies halfway between
        // points 1 and 2.
        var i = Array.BinarySearch(distance, at);
        if (i >= 0) return line[i];
        i = ~i;
        if (i == 0) return line[0];
        if (i >= line.Length) return line[^1];
        // A zero span, from repeated points, returns the earlier point instead of dividing by
        // zero.
        var span = distance[i] - distance[i - 1];
        return Vector3.Lerp(line[i - 1], line[i], span <= 0 ? 0 : (at - distance[i - 1]) / span);
    }

    /// <summary>Every file of the export but the manifest, with its hash and size.</summary>
    private static PackageFile[] Files(string directory) =>
    [
        .. Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Select(f => (Path: f, Relative: Path.GetRelativePath(directory, f).Replace('\\', '/')))
            .Where(f => f.Relative != ManifestName)
            .OrderBy(f => f.Relative, StringComparer.Ordinal)
            .Select(f => new PackageFile(f.Relative, HashFile(f.Path), new FileInfo(f.Path).Length)),
    ];

    /// <summary>The version the game's executable carries, or "unknown".</summary>
    private static string GameVersion(string game, Func<FileVersionInfo, string?> field)
    {
        var bin = Path.Combine(game, "bin", "x64");
        if (!Directory.Exists(bin)) return "unknown";
        // The largest executable in bin/x64 is taken as the game. A missing folder, no executable
        // or an empty version field all give "unknown".
        var executable = new DirectoryInfo(bin).EnumerateFiles("*.exe").OrderByDescending(f => f.Length).FirstOrDefault();
        return executable is null ? "unknown" : field(FileVersionInfo.GetVersionInfo(executable.FullName)) is { Length: > 0 } v ? v : "unknown";
    }

    /// <summary>The ArchiveXL installed in the game, or "" when there is none.</summary>
    private static string InstalledArchiveXl(string game)
    {
        var plugin = Path.Combine(game, "red4ext", "plugins", "ArchiveXL", "ArchiveXL.dll");
        // An installed plugin without a product version reports "installed", keeping it distinct
        // from the empty string for none.
        return File.Exists(plugin) ? FileVersionInfo.GetVersionInfo(plugin).ProductVersion ?? "installed" : "";
    }

    /// <summary>"My World!" gives "my-world"; an empty result gives "world".</summary>
    private static string Slug(string name)
    {
        var builder = new StringBuilder();
        // Only ASCII letters and digits are kept. Any run of other characters becomes one hyphen,
        // but none at the start; for example, "Élan 2" gives "lan-2".
        foreach (var c in name.ToLowerInvariant())
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9') builder.Append(c);
            else if (builder.Length > 0 && builder[^1] != '-') builder.Append('-');
        var slug = builder.ToString().Trim('-');
        // Capped at 40 characters, then trimmed again in case the cut ends on a hyphen.
        return slug.Length == 0 ? "world" : slug[..Math.Min(slug.Length, 40)].TrimEnd('-');
    }
}
