/*
 * Round-trips each Formats job through packed archives. A test writes data with the project's own
 * cookers and exporters and packs it into an expansion archive inside the test install. It then
 * opens a fresh index and checks that the reader sees what was written. Folder, ImportSquare and
 * Near supply work folders, a small custom mesh, and a transform comparison with tolerance.
 */
using System.Text;
using LANVORIO.Core;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Core.Navigation;
using LANVORIO.Core.Terrain;
using LANVORIO.Formats;
using LANVORIO.Formats.CustomDecals;
using LANVORIO.Formats.CustomMeshes;
using LANVORIO.Formats.CustomSounds;
using LANVORIO.Formats.Import;
using LANVORIO.Formats.MeshEditing;
using LANVORIO.Formats.Navigation;
using LANVORIO.Formats.Terrain;
using LANVORIO.Formats.Traffic;
using LANVORIO.Tests.GameInstall;
using NAudio.Wave;
using SharpGLTF.Schema2;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;
using Xunit;
using Install = LANVORIO.Stubs.GameInstall;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Tests.Formats;

/// <summary>Each Formats job on data the test writes through the project's own writers.</summary>
public sealed class FormatsJobTests : IDisposable
{
    /// <summary>
    /// A fresh temporary root for each test instance, deleted with everything in it by Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lanvorio-formats-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>The test install's index with the expansion, where the tests pack the archives they read back
    /// (the install's own tests open it without).</summary>
    private static Task<GameArchiveIndex> OpenAsync() => TestGame.OpenAsync(expansion: true);

    /// <summary>
    /// Creates archive/pc/ep1 in the test install and returns an archive path there. An index
    /// opened with the expansion reads whatever is packed to that path, so each test picks its own
    /// name.
    /// </summary>
    private static string Expansion(string name) =>
        Path.Combine(Directory.CreateDirectory(Path.Combine(TestGame.Directory, "archive", "pc", "ep1")).FullName, $"ep1_{name}.archive");

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>A one-metre square from a small glTF, imported into a custom mesh library.</summary>
    private async Task<(CustomMeshLibrary Library, CustomMeshInfo Info)> ImportSquare()
    {
        var model = ModelRoot.CreateModel();
        var mesh = model.CreateMesh("square");
        // The four corners of a one-metre square in the XZ plane, split into two triangles along
        // the 0 to 2 diagonal.
        mesh.CreatePrimitive()
            .WithVertexAccessor("POSITION", new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 1), new Vector3(0, 0, 1) })
            .WithIndicesAccessor(PrimitiveType.TRIANGLES, new[] { 0, 1, 2, 0, 2, 3 });
        model.UseScene(0).CreateNode("square").Mesh = mesh;
        var source = Path.Combine(Folder("model"), "square.glb");
        model.SaveGLB(source);
        var library = new CustomMeshLibrary(Folder("meshes"));
        return (library, library.Import(library.Prepare(source), "square", new CustomImportSettings()));
    }

    /// <summary>
    /// Rotations compare by the absolute dot product, because q and -q are the same rotation.
    /// </summary>
    private static bool Near(PlacementTransform a, PlacementTransform b) =>
        Vector3.Distance(a.Position, b.Position) < 1e-4f && Vector3.Distance(a.Scale, b.Scale) < 1e-4f && MathF.Abs(Quaternion.Dot(a.Rotation, b.Rotation)) > 0.9999f;

    [Fact]
    public async Task ImportedMeshIsCookedAndReadBack()
    {
        var (library, info) = await ImportSquare();
        // Packing happens with one index and reading with a second one opened afterwards, so the
        // read goes through the archive on disk.
        using (var game = await OpenAsync())
            await game.PackFilesAsync(library.Cook(info, game), Folder("raw"), Expansion("mesh"));

        using var index = await OpenAsync();
        var mesh = await index.LoadMeshAsync(info.Hash);

        var part = Assert.Single(mesh.Parts);
        // Six indices are the square's two triangles.
        Assert.Equal(6, part.Indices.Length);
        // The library's own LoadMesh is the reference for bounds and vertex positions.
        var shown = library.LoadMesh(info.Hash, 0, default);
        Assert.Equal(shown.Bounds, mesh.Bounds);
        // Positions compare as sets, so reordered or repeated vertices from cooking still pass.
        Assert.Equal(shown.Parts[0].Vertices.Select(v => v.Position).ToHashSet(), part.Vertices.Select(v => v.Position).ToHashSet());
    }

    [Fact]
    public async Task AuthoredSectorIsReadBackWithItsPlacements()
    {
        var project = Guid.NewGuid();
        var (library, info) = await ImportSquare();
        var mesh = new MeshReference(info.Hash, info.MeshPath);
        // B is turned one radian about Z and doubled in scale, so both rotation and scale must
        // survive the sector.
        AuthoredPlacement[] objects =
        [
            new("a", "Square A", mesh, new PlacementTransform(new Vector3(10, 20, 5), Quaternion.Identity, Vector3.One)),
            new("b", "Square B", mesh, new PlacementTransform(new Vector3(-4, 8, 1), Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 1), new Vector3(2))),
        ];
        // The cooked custom mesh files are packed into the same archive as the sector.
        using (var game = await OpenAsync())
            await game.PackAuthoredWorldAsync(project, objects, new Dictionary<ulong, ExportMeshInfo>(), Folder("raw"), Expansion("sector"),
                customFiles: library.Cook(info, game));

        using var index = await OpenAsync();
        // The authored sector sits at the project namespace plus \world\authored.streamingsector
        // and is looked up by that path's hash.
        var sector = await index.LoadSectorAsync(GameArchiveIndex.ResourceHash(WorldResourceWriter.Namespace(project) + @"\world\authored.streamingsector"));

        Assert.Equal(["Square A", "Square B"], sector.Placements.Select(p => p.Name));
        // Both come back as static mesh placements of the square.
        Assert.All(sector.Placements, p => Assert.Equal((mesh.Hash, PlacementSupport.StaticMesh), (p.Mesh!.Hash, p.Support)));
        // Transforms are compared pair by pair with Near's tolerance.
        Assert.Equal(objects.Select(o => o.Transform), sector.Placements.Select(p => p.Transform), Near);
    }

    [Fact]
    public async Task ProjectMaterialIsCookedAndReadBack()
    {
        var project = Guid.NewGuid();
        var store = new MaterialStore(Folder("materials"));
        // 8 by 8 opaque red: 64 pixels of four bytes each.
        var red = store.AddTexture(new RgbaImage(8, 8, [.. Enumerable.Range(0, 64).SelectMany(_ => new byte[] { 255, 0, 0, 255 })]));
        var material = new ProjectMaterial(ProjectMaterial.NewId(), "Red", new CustomMaterial("Red") { BaseColorTexture = red, Roughness = 0.25f });
        var files = ProjectMaterialCooker.Cook(project, material, store);
        string instance = MaterialPaths.Instance(project, material), texture = MaterialPaths.Texture(project, material, "d");
        // Cook yields the material instance first and then its texture.
        Assert.Equal([instance, texture], files.Select(f => f.Path));
        using (var game = await OpenAsync())
            await game.PackFilesAsync(files, Folder("raw"), Expansion("material"));

        using var index = await OpenAsync();
        var imported = index.ImportMaterialFile(instance).Material;
        // The base colour texture comes back as the BaseColor parameter naming the texture path,
        // and the roughness of 0.25 comes back as RoughnessBias.
        Assert.Equal(texture, imported.Parameters.Single(p => p.Name == "BaseColor").Text);
        Assert.Equal(0.25f, imported.Parameters.Single(p => p.Name == "RoughnessBias").Numbers[0], 3);
        var read = await index.ReadTextureAsync(GameArchiveIndex.ResourceHash(texture), 64);
        Assert.Equal((8, 8), (read!.Width, read.Height));
    }

    [Fact]
    public async Task SculptedTerrainIsExportedAndReadBack()
    {
        var centre = Install.Cell.Centre;
        IReadOnlyDictionary<string, TerrainCellData> committed;
        float before;
        using (var game = await OpenAsync())
        {
            var sculptor = new TerrainSculptor(new ArchiveTerrainSource(game));
            sculptor.Load([Install.Cell]);
            // The height is read before sculpting, so the later check is relative to the install's
            // own terrain.
            before = sculptor.HeightAt(centre)!.Value;
            // A raise of strength 2 at the cell centre, which the read-back expects to find 2
            // higher.
            sculptor.BeginStroke(new TerrainBrush(TerrainBrushKind.Raise, Radius: 8, Strength: 2), centre);
            sculptor.Stamp(centre);
            // The committed cells become the dictionary that TerrainExporter takes.
            committed = sculptor.EndStroke().ToDictionary(c => c.Key, c => c.Value!);
            var export = await TerrainExporter.BuildAsync(game, Guid.NewGuid(), committed);
            Assert.Equal(1, export.Summary.SculptedCells);
            await game.PackFilesAsync(export.Files, Folder("raw"), Expansion("terrain"));
        }

        using var index = await OpenAsync();
        var read = new TerrainSculptor(new ArchiveTerrainSource(index));
        read.Load([Install.Cell]);
        // A fresh sculptor over the new index reads the exported cell; precision 1 compares to one
        // decimal place.
        Assert.Equal(before + 2, read.HeightAt(centre)!.Value, 1);
    }

    [Fact]
    public async Task EditedNavigationTileIsExportedAndReadBack()
    {
        var (agent, x, y) = Install.NavBlock;
        using (var game = await OpenAsync())
        {
            // The block holds exactly one tile in the install.
            var tile = Assert.Single(GameNavigation.Read(game, agent, x, y).Tiles);
            // Every vertex is lifted by one unit on Z.
            tile.Tile.Vertices = [.. tile.Tile.Vertices.Select(v => v + Vector3.UnitZ)];
            // Edits are keyed by the string form of the tile key.
            var export = NavigationExporter.Build(game, new Dictionary<string, NavTileData> { [tile.Key.ToString()] = NavTileData.From(tile.Tile, "test") });
            // One tile is written and none is skipped.
            Assert.Equal((1, 0), (export.Tiles, export.Skipped.Count));
            await game.PackFilesAsync(export.Files, Folder("raw"), Expansion("navigation"));
        }

        using var index = await OpenAsync();
        // The original opens without the expansion, so it still shows the unedited tile to compare
        // with.
        using var original = await TestGame.OpenAsync();
        var read = Assert.Single(GameNavigation.Read(index, agent, x, y).Tiles).Tile;
        Assert.Equal(Assert.Single(GameNavigation.Read(original, agent, x, y).Tiles).Tile.Vertices.Select(v => v + Vector3.UnitZ), read.Vertices);
    }

    [Fact]
    public async Task NavigationTileWithAnUnsetBufferIndexIsSkipped()
    {
        var (agent, x, y) = Install.NavBlock;
        // SectorPath(0, 0, 0) is the navigation sector whose file holds the block's tile data.
        var path = GameNavigation.SectorPath(0, 0, 0);
        using (var game = await OpenAsync())
        {
            using var file = game.ReadFile(path)!;
            // Adds a tile record at the front whose buffer index is uint.MaxValue.
            GameNavigation.Find(file, GameNavigation.ResourcePath(agent, x, y))!.TilesData.Insert(0, new worldNavigationTileData { BufferIndex = uint.MaxValue });
            using var stream = new MemoryStream();
            using (var writer = new CR2WWriter(stream, Encoding.UTF8, true)) writer.WriteFile(file);
            await game.PackFilesAsync([new CookedFile(path, stream.ToArray())], Folder("raw"), Expansion("navunset"));
        }
        // The altered archive is deleted afterwards so later tests that open the expansion do not
        // read this sector.
        try
        {
            using var index = await OpenAsync();
            // Only one tile comes back, so the record with the unset index is passed over, and
            // exporting the remaining tile still writes it.
            var tile = Assert.Single(GameNavigation.Read(index, agent, x, y).Tiles);
            var export = NavigationExporter.Build(index, new Dictionary<string, NavTileData> { [tile.Key.ToString()] = NavTileData.From(tile.Tile, "test") });
            Assert.Equal(1, export.Tiles);
        }
        finally { File.Delete(Expansion("navunset")); }
    }

    [Fact]
    public async Task TwoDoorsOfOneTemplateKeepTheirOwnSettings()
    {
        using var game = await OpenAsync();
        var template = game.ReadEntityTemplate(GameArchiveIndex.ResourceHash(Install.DoorTemplate))!;
        worldEntityNode a = new(), b = new();
        // Both nodes are set up from the same template with different opening types and initial
        // states.
        ElementNodes.ApplyDoor(a, new DoorSettings { Opening = "HINGED", InitialState = "LOCKED" }, template);
        ElementNodes.ApplyDoor(b, new DoorSettings { Opening = "GATE", InitialState = "OPENED" }, template);
        // The node's instance data holds a package; the door's opening type and its controller's
        // initial state are read out of it.
        RedPackage Package(worldEntityNode n) => (RedPackage)n.InstanceData.Chunk.Buffer.Data;
        (Enums.EDoorOpeningType, Enums.EDoorStatus) Setup(worldEntityNode n) => (Package(n).Chunks.OfType<Door>().Single().DoorOpeningType,
            ((DoorControllerPS)Package(n).Chunks.OfType<DoorController>().Single().PersistentState.Chunk).DoorProperties.InitialDoorState);
        Assert.Equal((Enums.EDoorOpeningType.HINGED, Enums.EDoorStatus.LOCKED), Setup(a));
        Assert.Equal((Enums.EDoorOpeningType.GATE, Enums.EDoorStatus.OPENED), Setup(b));
        // The template keeps its own sliding type, so the settings went into each node's package
        // and not into the shared template.
        Assert.Equal(Enums.EDoorOpeningType.SLIDING_HORIZONTALLY, (Enums.EDoorOpeningType)((Door)template.Entity.Chunk).DoorOpeningType);
    }

    [Fact]
    public async Task EditedTrafficIsExportedAndReadBack()
    {
        TrafficLaneState moved;
        using (var game = await OpenAsync())
        {
            // Lanes and Ids share indices, so Ids[0] is the game id of Lanes[0].
            var network = TrafficNetwork.Load(game);
            // The game's forward flag set on the moved lane is one of those the export keeps.
            moved = network.Lanes[0] with { Outline = [.. network.Lanes[0].Outline.Select(p => p + new Vector3(0, 2, 0))],
                Flags = (TrafficLaneFlags)(ushort)Enums.TrafficLaneFlags.IsMovingForward };
            var lane = TrafficKeys.NewLane();
            // A new lane copied from lane 0, with a straight 30-unit outline along Y and no links
            // in or out.
            var created = network.Lanes[0] with { Outline = [new(0, 0, 0), new(0, 30, 0)], Out = [], In = [] };
            // Lane 0 is moved, lane 1 is deleted and the new lane is added, each keyed by its lane
            // key.
            var (files, summary) = TrafficExporter.Build(game, new Dictionary<string, TrafficLaneEdit>
            {
                [TrafficKeys.Game(0)] = new(TrafficKeys.Game(0), moved) { Game = network.Ids[0] },
                [TrafficKeys.Game(1)] = new(TrafficKeys.Game(1), network.Lanes[1]) { Game = network.Ids[1], Deleted = true },
                [lane] = new(lane, created),
            });
            Assert.Equal(new TrafficExportSummary(1, 1, 1, 3), summary);
            await game.PackFilesAsync(files, Folder("raw"), Expansion("traffic"));
        }

        using var index = await OpenAsync();
        var read = TrafficNetwork.Load(index);
        // Three lanes come back. The deleted one is still there but flagged IsMarkedForDelete, and
        // the new one is last.
        Assert.Equal(3, read.Count);
        Assert.Equal(moved.Outline, read.Lanes[0].Outline, (a, b) => Vector3.Distance(a, b) < 1e-3f);
        Assert.Equal(Enums.TrafficLaneFlags.IsMovingForward, (Enums.TrafficLaneFlags)(ushort)read.Lanes[0].Flags);
        Assert.Equal(Enums.TrafficLaneFlags.IsMarkedForDelete, (Enums.TrafficLaneFlags)(ushort)read.Lanes[1].Flags);
        Assert.Equal([new(0, 0, 0), new(0, 30, 0)], read.Lanes[2].Outline, (a, b) => Vector3.Distance(a, b) < 1e-3f);
    }

    [Fact]
    public void CustomSoundIsImportedIntoTheLibrary()
    {
        var source = Path.Combine(Folder("audio"), "door_chime.wav");
        // At 22050 Hz, 16-bit stereo takes 88200 bytes a second, so the 44100 zero bytes written
        // last half a second.
        using (var writer = new WaveFileWriter(source, new WaveFormat(22050, 16, 2)))
            writer.Write(new byte[22050 * 4 / 2], 0, 22050 * 4 / 2);
        var library = new CustomSoundLibrary(Folder("sounds"));

        var info = library.Import(source);

        // The duration, rate and channel count come from the file, and it is reported as not
        // converted.
        Assert.Equal((0.5, 22050, 2, false), (info.Duration, info.SampleRate, info.Channels, info.Converted));
        Assert.True(File.Exists(library.FilePath(info)));
        // A second library over the same directory lists the sound, so the import was stored on
        // disk.
        Assert.Equal(info.Id, Assert.Single(new CustomSoundLibrary(library.Directory).List()).Id);
    }

    [Fact]
    public async Task WorldBuilderProjectIsImportedWithItsGroupFile()
    {
        var folder = Folder("builder");
        // The project file names one group, whose objects are read from objects/street.json beside
        // it.
        File.WriteAllText(Path.Combine(folder, "plaza.json"), """{ "name": "Plaza", "groups": ["street"] }""");
        File.WriteAllText(Path.Combine(Folder("builder/objects"), "street.json"), """
            { "name": "street", "childs": [ { "name": "lamp", "spawnable": { "modulePath": "mesh/mesh", "spawnData": "base\\lamp.mesh",
                "position": { "x": 1, "y": 2, "z": 3, "w": 1 }, "rotation": { "roll": 0, "pitch": 0, "yaw": 0 } } } ] }
            """);
        using var index = await OpenAsync();

        var import = WorldImportFiles.Read(index, Path.Combine(folder, "plaza.json"));

        Assert.Equal(("World Builder project", "Plaza"), (import.Format, import.Name));
        var lamp = Assert.Single(import.Objects);
        // The lamp's mesh path and position come through from its spawn data.
        Assert.Equal(("base\\lamp.mesh", new Vector3(1, 2, 3)), (lamp.Resource, lamp.Transform.Position));
    }

    [Fact]
    public async Task SectorWithAnUnknownNodeClassStillLoads()
    {
        var project = Guid.NewGuid();
        var mesh = new MeshReference(1, @"base\props\crate.mesh");
        var world = WorldResourceWriter.Build(project, [
            new("a", "A", mesh, new PlacementTransform(Vector3.Zero, Quaternion.Identity, Vector3.One)),
            new("b", "B", mesh, new PlacementTransform(Vector3.One, Quaternion.Identity, Vector3.One))], new Dictionary<ulong, ExportMeshInfo>());
        var sector = world.Resources[0];
        // Writes the sector as text so its node class name can be edited as a string.
        var text = Encoding.UTF8.GetString(CustomCr2w.Write(sector.File.RootChunk));
        // Renames the class of the first mesh node to one the reader does not know.
        int first = text.IndexOf(".worldMeshNode\"", StringComparison.Ordinal);
        var corrupt = Encoding.UTF8.GetBytes(text[..first] + ".worldFutureNode\"" + text[(first + ".worldMeshNode\"".Length)..]);
        using (var game = await OpenAsync())
            await game.PackFilesAsync([new CookedFile(sector.Path, corrupt)], Folder("raw"), Expansion("corrupt"));

        using var index = await OpenAsync();
        var read = await index.LoadSectorAsync(GameArchiveIndex.ResourceHash(sector.Path));

        // The sector still loads with only B, so the renamed node was A's, and a diagnostic
        // reports the missing node.
        Assert.Equal("B", Assert.Single(read.Placements).Name);
        Assert.Contains(read.Diagnostics, d => d.Contains("missing node", StringComparison.Ordinal));
    }

    [Fact]
    public async Task ArchiveXlFileWithoutItsArchiveSaysWhereTheSectorsAre()
    {
        var file = Path.Combine(Folder("mod"), "plaza.archive.xl");
        // The .xl lists one streaming block, but no archive sits next to it.
        File.WriteAllText(file, "streaming:\n  blocks:\n    - mod\\plaza.streamingblock\n");
        using var index = await OpenAsync();

        var import = WorldImportFiles.Read(index, file);

        // No objects are imported; a note says the sectors are not beside the file.
        Assert.Empty(import.Objects);
        Assert.Contains(import.Notes, n => n.Contains("not beside it", StringComparison.Ordinal));
    }

    [Fact]
    public async Task EditedGameMeshIsCookedAndReadBack()
    {
        const string edited = @"lanvorio\edited\crate_a.mesh";
        using (var game = await OpenAsync())
        {
            // Reads the crate mesh in editable form.
            var source = game.ReadEditableMesh(GameArchiveIndex.ResourceHash(Install.CrateMesh));
            // Deletes faces 0 and 1 of part 0.
            var mesh = MeshEditor.Apply(source.Mesh, [new DeleteFacesOp([new PartIndices(0, [0, 1])])]);
            var bytes = EditedMeshCooker.Cook(game, source.Path, mesh, Folder("work"), "test");
            await game.PackFilesAsync([new CookedFile(edited, bytes)], Folder("raw"), Expansion("edited"));
        }

        using var index = await OpenAsync();
        var read = await index.LoadMeshAsync(GameArchiveIndex.ResourceHash(edited));
        // Ten triangles remain in the single part after the two faces are deleted.
        Assert.Equal(10, Assert.Single(read.Parts).Indices.Length / 3);
    }

    [Fact]
    public async Task ProjectPackageCarriesItsCustomMeshToAnotherLibrary()
    {
        var (library, info) = await ImportSquare();
        var document = new EditorDocument(ProjectData.Create("Shared"));
        document.Add(new MeshReference(info.Hash, info.MeshPath), new PlacementTransform(Vector3.Zero, Quaternion.Identity, Vector3.One), "Square");

        // Packing takes the mesh and sound libraries; unpacking into a second pair installs the
        // custom mesh there.
        var package = ProjectPackage.Pack(document.Project, library, new CustomSoundLibrary(Folder("sounds")));
        var other = new CustomMeshLibrary(Folder("other"));
        var (project, installed) = ProjectPackage.Unpack(package, other, new CustomSoundLibrary(Folder("other-sounds")));

        // The mesh keeps its id, hash and path in the other library, so the project's reference
        // still points at it.
        Assert.Equal([info.Id], installed.Meshes);
        Assert.Equal(info.Hash, other.Get(info.Id)!.Hash);
        Assert.Equal(info.MeshPath, Assert.Single(project.Changes.Added.Values).Mesh.Path);
    }

    [Fact]
    public async Task CustomDecalIsTrimmedCookedAndReadBack()
    {
        var png = Path.Combine(Folder("pictures"), "arrow.png");
        using (var picture = new Image<Rgba32>(32, 16))
        {
            // Yellow fills x 8 to 23 and y 4 to 11 of a 32 by 16 picture, and the border stays
            // transparent.
            for (int y = 4; y < 12; y++)
                for (int x = 8; x < 24; x++) picture[x, y] = new Rgba32(255, 255, 0, 255);
            picture.SaveAsPng(png);
        }
        var decals = new CustomDecalLibrary(Folder("decals"));
        // Trimming cuts the picture down to the 16 by 8 opaque block.
        var info = decals.ImportPng(png, trim: true);
        Assert.Equal((16, 8), (info.Width, info.Height));
        using (var game = await OpenAsync())
            await game.PackFilesAsync(decals.Cook(info), Folder("raw"), Expansion("decal"));

        using var index = await OpenAsync();
        // The decal material is found by the hash of its library path, and its diffuse must be the
        // cooked texture.
        var material = index.ReadDecal(GameArchiveIndex.ResourceHash(CustomDecalPaths.Material(info.Id)));

        Assert.Equal(GameArchiveIndex.ResourceHash(CustomDecalPaths.Texture(info.Id)), material!.Diffuse);
        var texture = await index.ReadTextureAsync(material.Diffuse, 64);
        Assert.Equal((16, 8), (texture!.Width, texture.Height));
    }

    [Fact]
    public async Task DecalTakesWhatItsTemplatesBaseMaterialHandsDown()
    {
        using var index = await TestGame.OpenAsync();
        var material = index.ReadDecal(GameArchiveIndex.ResourceHash(Install.TiledDecalMaterial));
        // The install's tiled decal material reads back with tiling 4 and colour 0.5.
        Assert.Equal(4f, material!.Tiling);
        Assert.Equal(new Vector3(0.5f), material.Color);
    }

    [Fact]
    public async Task SectorOfAnArchiveGoneSinceIndexingIsReportedMissing()
    {
        var mesh = new MeshReference(1, @"base\props\crate.mesh");
        var project = Guid.NewGuid();
        var archive = Expansion("gone");
        using (var game = await OpenAsync())
            await game.PackAuthoredWorldAsync(project, [new("a", "A", mesh, new PlacementTransform(Vector3.Zero, Quaternion.Identity, Vector3.One))],
                new Dictionary<ulong, ExportMeshInfo>(), Folder("raw"), archive);
        // The index is opened while the archive exists, then the file is deleted, so the sector is
        // indexed but its archive is gone.
        using var index = await OpenAsync();
        File.Delete(archive);

        // Loading the indexed sector throws FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => index.LoadSectorAsync(GameArchiveIndex.ResourceHash(WorldResourceWriter.Namespace(project) + @"\world\authored.streamingsector")));
    }
}
