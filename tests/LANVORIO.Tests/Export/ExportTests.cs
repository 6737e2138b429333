/*
 * Runs the mod export end to end against the test install. It writes the archive, its .xl
 * companion and a manifest, and refuses stale or cancelled exports without leaving files. It
 * installs into and uninstalls from a game folder, and checks the other outputs: an Open77 sound
 * resource, a World Builder file and an MCP client config. Game and Project build inputs through
 * the editor's own document and libraries, and Read pulls one file out of a written archive so the
 * tests can parse what was exported.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json.Nodes;
using LANVORIO.Core;
using LANVORIO.Core.Navigation;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Formats.CustomMeshes;
using LANVORIO.Formats.CustomSounds;
using LANVORIO.Formats.Import;
using SharpGLTF.Schema2;
using WolvenKit.Common.Services;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Types;
using LANVORIO.Tests.GameInstall;
using Xunit;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Tests.Export;

public sealed class ExportTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lanvorio-export-").FullName;

    /// <summary>
    /// Deletes the root recursively, and with it every folder the test made.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates the named folder under the root if it is not there yet and returns its full path.
    /// </summary>
    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>The test install's index, with a custom mesh in the library it serves them from,
    /// imported from a one-triangle model and cooked from one of the game's. Named a cable, it serves
    /// as a road's template.</summary>
    private async Task<(GameArchiveIndex Index, CustomMeshInfo Cable)> Game()
    {
        // A single thin triangle, 0.2 wide and 8 long along Z, saved as binary glTF for the
        // library to import.
        var model = ModelRoot.CreateModel();
        var mesh = model.CreateMesh("piece");
        mesh.CreatePrimitive()
            .WithVertexAccessor("POSITION", new[] { new Vector3(-0.1f, 0, 0), new Vector3(0.1f, 0, 0), new Vector3(0, 0, 8) })
            .WithIndicesAccessor(PrimitiveType.TRIANGLES, new[] { 0, 1, 2 });
        model.UseScene(0).CreateNode("piece").Mesh = mesh;
        var source = Path.Combine(Folder("model"), "cable_piece.glb");
        model.SaveGLB(source);
        var library = new CustomMeshLibrary(Folder("meshes"));
        // Import takes the prepared source and returns the mesh info; the road later uses its Hash
        // and Id.
        var info = library.Import(library.Prepare(source), "cable piece", new CustomImportSettings());
        // The library is set before BuildAsync, so the built index serves the custom mesh
        // alongside the install's resources.
        var index = new GameArchiveIndex(TestGame.Directory) { Custom = library };
        await index.BuildAsync();
        return (index, info);
    }

    /// <summary>
    /// The kiosk is referenced by the hash of its path together with the path, the pairing that the
    /// read-back compares on.
    /// </summary>
    private static readonly MeshReference Kiosk = new(GameArchiveIndex.ResourceHash(LANVORIO.Stubs.GameInstall.KioskMesh), LANVORIO.Stubs.GameInstall.KioskMesh);

    /// <summary>A game mesh added and an interior zone; with <paramref name="cable"/>, a cable road
    /// laid with it and a navigation zone.</summary>
    private static ProjectData Project(CustomMeshInfo? cable = null)
    {
        var document = new EditorDocument(ProjectData.Create("Test world"));
        // The kiosk goes at (10, 20, 5), the point the round-trip test looks for after reading the
        // sector back.
        document.Add(Kiosk, new PlacementTransform(new Vector3(10, 20, 5), Quaternion.Identity, Vector3.One), "Kiosk");
        document.AddElement(new AuthoredElement(AuthoredElement.NewId(), "Hall", ElementProperties.Preset(ElementKind.Interior),
            new PlacementTransform(new Vector3(0, 0, 0), Quaternion.Identity, new Vector3(4, 4, 3))));
        // Without a cable the project holds just the kiosk and the interior element, which is what
        // the install, cancel and World Builder tests export.
        if (cable is null) return document.Project;
        // The road's template is the custom mesh, addressed by its hash and library path. Its two
        // points run 40 along Y at height 6.
        document.AddRoad(new RoadDefinition(EditorDocument.NewRoadId(), "Line", new MeshReference(cable.Hash, CustomMeshPaths.Mesh(cable.Id)),
            [new Vector3(0, 0, 6), new Vector3(0, 40, 6)]));
        document.AddNavZone(new NavZone(NavZone.NewId(), "Yard", NavZoneKind.Walkable, new Vector3(0, 10, 0), new Vector3(6, 6, 3), 0), "Yard");
        return document.Project;
    }

    private static CR2WFile Read(Archive archive, ulong key)
    {
        var bytes = new MemoryStream();
        // Copies the file out of the archive by its key. The stream is rewound before parsing
        // because writing left it at the end.
        archive.CopyFileToStream(bytes, key, true);
        bytes.Position = 0;
        // A parse error fails the test here, not later as a null file.
        Assert.Equal(EFileReadErrorCodes.NoError, new CR2WReader(bytes).ReadFile(out var file));
        return file!;
    }

    [Fact]
    public async Task ExportsTheProjectAndReadsItBack()
    {
        var (index, cable) = await Game();
        var project = Project(cable);

        var result = await ModExporter.ExportAsync(project, index, Folder("out"));

        var manifest = ModExporter.ReadManifest(result.Directory);
        // One added mesh, one road and one element, matching what Project put in.
        Assert.Equal((1, 1, 1), (manifest.Added, manifest.Roads, manifest.Elements));
        Assert.Equal(1, manifest.RoadSegments);   // a cable spans its whole road
        // Exactly one archive is listed. Its recorded SHA-256 must match the file on disk, and its
        // .xl companion must be listed too.
        var archivePath = Assert.Single(manifest.Files, f => f.RelativePath.EndsWith(".archive", StringComparison.Ordinal));
        var full = Path.Combine(result.Directory, archivePath.RelativePath);
        Assert.Equal(ModExporter.HashFile(full), archivePath.Sha256);
        Assert.Contains(manifest.Files, f => f.RelativePath == archivePath.RelativePath + ".xl");

        // Reading the archive back with WolvenKit's reader shows it is well formed. The cable's
        // hash among its keys shows the custom mesh was packed into it.
        Assert.Equal(EFileReadErrorCodes.NoError, new ArchiveReader().ReadArchive(full, new HashService(), out var archive));
        Assert.Contains(cable.Hash, archive!.Files.Keys);
        var sector = archive.Files.Values.Single(f => f.Extension == ".streamingsector");
        using var file = Read(archive, sector.Key);
        // Converts the exported sector with the index as resolver and callbacks that return null,
        // then looks for the kiosk within 0.01 of where it was placed.
        var snapshot = SectorReader.Convert((worldStreamingSector)file.RootChunk!, new ResourceIdentity(sector.Key, sector.FileName, ""),
            index.Find, default, int.MaxValue, _ => null, _ => null, (_, _) => null);
        Assert.Contains(snapshot.Placements, p => p.Mesh?.Hash == Kiosk.Hash && Vector3.Distance(p.Transform.Position, new Vector3(10, 20, 5)) < 0.01f);
    }

    /// <summary>A project that deletes one of the game's pillars from the street sector.</summary>
    private static async Task<(ProjectData Project, SourcePlacement Pillar)> StreetEdit(GameArchiveIndex index)
    {
        var street = await index.LoadSectorAsync(GameArchiveIndex.ResourceHash(LANVORIO.Stubs.GameInstall.StreetSector));
        var document = new EditorDocument(ProjectData.Create("Street edits"));
        // The sector is attached before the delete so the pillar's id belongs to the document, and
        // removing it counts as deleting a game node.
        document.Attach(street, committed: true);
        var pillar = street.Placements.First(p => p.Mesh?.Path == LANVORIO.Stubs.GameInstall.PillarMesh);
        document.DeleteMany([pillar.Id]);
        return (document.Project, pillar);
    }

    [Fact]
    public async Task DeletesAGameNodeThroughArchiveXl()
    {
        using var index = await TestGame.OpenAsync();
        var (project, pillar) = await StreetEdit(index);

        var result = await ModExporter.ExportAsync(project, index, Folder("out"));

        Assert.Equal(1, result.Manifest.Deleted);
        var xl = Assert.Single(result.Manifest.Files, f => f.RelativePath.EndsWith(".xl", StringComparison.Ordinal));
        // The .xl is parsed as JSON; its streaming.sectors array must hold one entry, for the
        // street sector.
        var sector = JsonNode.Parse(File.ReadAllText(Path.Combine(result.Directory, xl.RelativePath)))!["streaming"]!["sectors"]!.AsArray().Single()!;
        Assert.Equal(LANVORIO.Stubs.GameInstall.StreetSector, (string?)sector["path"]);
        // The deletion names the pillar by its placement index inside the source sector.
        Assert.Equal(pillar.Source.PlacementIndex, (int?)sector["nodeDeletions"]!.AsArray().Single()!["index"]);
    }

    [Fact]
    public async Task ASectorTheGameChangedIsRefused()
    {
        using var index = await TestGame.OpenAsync();
        var (project, _) = await StreetEdit(index);
        // Replaces the fingerprint of the single source with "stale", so the recorded sector no
        // longer matches the one the game holds.
        var stale = project with { Sources = project.Sources.SetItem(project.Sources.Keys.Single(), project.Sources.Values.Single() with { Fingerprint = "stale" }) };
        var folder = Folder("out");

        await Assert.ThrowsAsync<InvalidDataException>(() => ModExporter.ExportAsync(stale, index, folder));

        // The refusal happens before anything is written, so the output folder stays empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

    private sealed class CancelAt(string key, CancellationTokenSource cancel) : IProgress<ExportProgress>
    {
        /// <summary>
        /// Cancels the token as soon as a progress report reaches the stage with the given key,
        /// which stops the export partway.
        /// </summary>
        public void Report(ExportProgress value) { if (value.Stage?.Key == key) cancel.Cancel(); }
    }

    [Fact]
    public async Task ACancelledExportLeavesNothing()
    {
        using var index = await TestGame.OpenAsync();
        var project = Project();
        using var cancel = new CancellationTokenSource();
        // Plan builds the progress tracker for this project. Passing it to ExportAsync lets
        // CancelAt see the stage reports and cancel at "world".
        var tracker = ModExporter.Plan(project, index, new CancelAt("world", cancel), new Progress<string>());
        var folder = Folder("out");

        // ThrowsAnyAsync also accepts derived exceptions such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ModExporter.ExportAsync(project, index, folder, null, cancel.Token, tracker));

        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

    [Fact]
    public async Task InstallThenUninstallLeavesTheGameAsItWas()
    {
        using var index = await TestGame.OpenAsync();
        var result = await ModExporter.ExportAsync(Project(), index, Folder("out"));
        // An index over a new empty folder gives a game directory to install into. One base
        // archive is written there so the test has existing content that must survive.
        var game = new GameArchiveIndex(Folder("game"));
        var gameFile = Path.Combine(game.GameDirectory, "archive", "pc", "content", "basegame_1.archive");
        Directory.CreateDirectory(Path.GetDirectoryName(gameFile)!);
        File.WriteAllText(gameFile, "the game");
        // Lists every entry before installing, to compare with the listing after uninstalling.
        var before = Directory.GetFileSystemEntries(game.GameDirectory, "*", SearchOption.AllDirectories);

        var receipt = await ModInstallation.InstallAsync(result.Directory, game, Folder("receipts"), default);

        // Only files under archive/pc/mod/ go into the game, and each must arrive with the hash
        // the manifest records.
        var installed = result.Manifest.Files.Where(f => f.RelativePath.StartsWith("archive/pc/mod/", StringComparison.Ordinal)).ToArray();
        Assert.Equal(2, installed.Length);   // the archive and its .xl
        foreach (var file in installed)
            Assert.Equal(file.Sha256, ModExporter.HashFile(Path.Combine(game.GameDirectory, file.RelativePath)));
        // Uninstall removes what the receipt lists, restoring the exact listing, and then deletes
        // the receipt itself.
        ModInstallation.Uninstall(receipt, game.GameDirectory);
        Assert.Equal(before, Directory.GetFileSystemEntries(game.GameDirectory, "*", SearchOption.AllDirectories));
        Assert.False(File.Exists(receipt));
    }

    [Fact]
    public async Task AnotherModsFileIsNotOverwritten()
    {
        using var index = await TestGame.OpenAsync();
        var result = await ModExporter.ExportAsync(Project(), index, Folder("out"));
        var game = new GameArchiveIndex(Folder("game"));
        // Another file already sits at the path the exported archive would take.
        var taken = Path.Combine(game.GameDirectory, result.Manifest.Files.First(f => f.RelativePath.EndsWith(".archive", StringComparison.Ordinal)).RelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(taken)!);
        File.WriteAllText(taken, "another mod");

        // The clash throws IOException.
        await Assert.ThrowsAsync<IOException>(() => ModInstallation.InstallAsync(result.Directory, game, Folder("receipts"), default));

        // The folder still holds only the file that was there, so neither the archive nor its .xl
        // was written into it, and that file's text is unchanged.
        Assert.Equal([Path.GetFileName(taken)], Directory.GetFiles(Path.GetDirectoryName(taken)!).Select(Path.GetFileName));
        Assert.Equal("another mod", File.ReadAllText(taken));
    }

    [Fact]
    public void PublishesAnOpen77ResourceOfSounds()
    {
        var wave = Path.Combine(Folder("audio"), "bell.wav");
        // 48000 zero bytes at 16-bit mono 48 kHz are 24000 samples of silence, half a second.
        using (var writer = new NAudio.Wave.WaveFileWriter(wave, new NAudio.Wave.WaveFormat(48000, 16, 1)))
            writer.Write(new byte[48000], 0, 48000);
        var sounds = new CustomSoundLibrary(Folder("sounds"));
        var sound = sounds.Import(wave, "Bell");
        // The project carries one sound element that points at the imported sound by id, and
        // Collect gathers it for the resource.
        var project = ProjectData.Create("Bells") with
        {
            Changes = ChangeSet.Empty with
            {
                Elements = ImmutableDictionary<string, AuthoredElement>.Empty.Add("e:bell", new AuthoredElement("e:bell", "Bell",
                    ElementProperties.Preset(ElementKind.Sound) with { Audio = new SoundSettings { Sound = sound.Id } },
                    PlacementTransform.Identity)),
            },
        };
        var resource = Path.Combine(Folder("resources"), "bells");

        var report = Open77ResourceExporter.WriteSoundsOnly(resource, Open77Sounds.Collect(project, sounds), project.Name, project.Id);

        Assert.Equal(("bells", "1.0.0", 1), (report.ResourceName, report.Version, report.Sounds));
        // The sound is copied byte for byte into the resource, and open77.lua declares the
        // resource by name.
        Assert.Equal(File.ReadAllBytes(wave), File.ReadAllBytes(Path.Combine(resource, report.SoundFiles.Single())));
        Assert.Contains("resource \"bells\"", File.ReadAllText(Path.Combine(resource, "open77.lua")));
    }

    [Fact]
    public async Task TheWorldBuilderFileReadsBackThroughTheImport()
    {
        using var index = await TestGame.OpenAsync();
        var project = Project();

        // Writes the World Builder file and reads it back through the import, to check that the
        // added mesh survives with its position.
        var report = WorldBuilderExporter.Write(project, Folder("wb"), index.GameDirectory);
        var imported = WorldImportFiles.Read(index, report.JsonPath);

        var added = project.Changes.Added.Values.Single();
        // The import gives resource paths, so each is hashed before comparing it with the mesh
        // hash.
        Assert.Contains(imported.Objects, o => GameArchiveIndex.ResourceHash(o.Resource) == added.Mesh.Hash
            && Vector3.Distance(o.Transform.Position, added.Transform.Position) < 0.01f);
    }

    [Fact]
    public void RegistersAnMcpClientInItsConfigFile()
    {
        // Home and appdata folders under the root keep the config inside the test's own folders.
        var environment = new McpEnvironment(Folder("home"), Folder("appdata"));
        var server = Path.Combine(_root, "LANVORIO.Mcp.exe");
        var config = McpClientSetup.ConfigPath(McpClientKind.Cursor, environment);
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // A config that already lists another server checks that registering keeps entries it did
        // not write.
        File.WriteAllText(config, """{ "mcpServers": { "other": { "command": "x" } } }""");

        McpClientSetup.Register(McpClientKind.Cursor, environment, server);

        Assert.Equal(McpRegistration.Registered, McpClientSetup.Inspect(McpClientKind.Cursor, environment, server).Registration);
        // After registering, the other server's entry is still in the file.
        Assert.Contains("\"other\"", File.ReadAllText(config));
        // Unregister needs only the client kind and environment; afterwards Inspect reports
        // NotRegistered.
        McpClientSetup.Unregister(McpClientKind.Cursor, environment);
        Assert.Equal(McpRegistration.NotRegistered, McpClientSetup.Inspect(McpClientKind.Cursor, environment, server).Registration);
    }
}
