/*
 * Drives the Studio session end to end through imports and exports, and each test starts its own
 * harness. Custom meshes, sounds and decals are written into the harness's state folder, imported
 * through the session's custom stores, and then placed as document objects. World Builder files
 * are written either by the session or by WorldBuilderExporter, then read back into a project. Mod
 * export is checked through validation, install into the test game's folder and removal by its
 * receipt, and separate tests show export returning null with a non-empty s.Error. Sharing the
 * "Studio" xUnit collection keeps these tests from running in parallel with the rest of that
 * collection.
 */
using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Export;
using LANVORIO.Studio.Session;
using LANVORIO.Tests.GameInstall;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using Install = LANVORIO.Stubs.GameInstall;

namespace LANVORIO.Tests.Studio;

[Collection("Studio")]
public sealed class ImportExportJobTests
{
    [Fact]
    public async Task AnImported3DModelIsPlacedAndDrawn()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var model = Path.Combine(studio.State, "block.obj");
        // The OBJ text is a square base at z=0 with an apex at (0,0,2): four side faces plus two
        // base triangles make the six triangles the analysis must count.
        File.WriteAllText(model, "v -1 -1 0\nv 1 -1 0\nv 1 1 0\nv -1 1 0\nv 0 0 2\nf 1 2 5\nf 2 3 5\nf 3 4 5\nf 4 1 5\nf 1 3 2\nf 1 4 3\n");

        // As the window's import does: read, analyse, import with the detected settings.
        var source = await Task.Run(() => s.CustomMeshes.Prepare(model));
        var analysis = await Task.Run(() => s.CustomMeshes.Analyze(source));
        Assert.Equal(6, analysis.Triangles);
        // The returned info carries an Id, which is matched against List(), and a Hash, which Find
        // uses below to look up the mesh resource to place.
        var info = await Task.Run(() => s.CustomMeshes.Import(source, "Block", analysis.Detected, null));
        Assert.Contains(s.CustomMeshes.List(), m => m.Id == info.Id && m.Name == "Block");

        // Placed from the Add panel's Custom category and framed, it streams in like a game mesh.
        s.AddMesh(s.CustomMeshes.Find(info.Hash)!, new Vector3(2, -12, 0));
        // AddMesh leaves the new object selected, so SelectedId is its id, and the object takes
        // the imported name "Block".
        var placed = Assert.IsType<string>(s.SelectedId);
        Assert.Equal("Block", s.Document.TryGetObject(placed)!.Name);
        s.FrameSelection();
        // The mesh streams in after AddMesh returns, so the test waits for it to be drawn instead
        // of asserting at once.
        await studio.UntilAsync(() => studio.Drawn(placed));
    }

    [Fact]
    public async Task AnImportedSoundIsListedAndPlaced()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var wave = Path.Combine(studio.State, "door_bell.wav");
        // 48000 bytes of 16-bit mono at 48 kHz is 24000 samples, which is 0.5 s, the duration
        // expected from the listing.
        using (var writer = new NAudio.Wave.WaveFileWriter(wave, new NAudio.Wave.WaveFormat(48000, 16, 1)))
            writer.Write(new byte[48000], 0, 48000);

        var info = await Task.Run(() => s.CustomSounds.Import(wave));

        // Assert.Single requires the import to be the store's only sound.
        var listed = Assert.Single(s.CustomSounds.List());
        Assert.Equal((info.Id, 0.5), (listed.Id, listed.Duration));
        // SoundStamp turns the imported info into an element to place; the placed object's audio
        // names the sound by its Id, and CustomSoundUses counts that one placement.
        var placed = s.AddElementAt(StudioSession.SoundStamp(info), new Vector3(0, -10, 1));
        Assert.NotNull(placed);
        Assert.Equal(info.Id, s.Document.TryGetObject(placed!)!.ElementProperties!.Audio!.Sound);
        Assert.Equal(1, s.CustomSoundUses(info.Id));
    }

    [Fact]
    public async Task AnImportedDecalIsPlacedOnTheGround()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var png = Path.Combine(studio.State, "arrow_mark.png");
        // A transparent 32×32 image with only rows 8 to 23 painted opaque yellow; trimming cuts
        // the blank rows to leave 32×16, and the name comes out as "Arrow mark" from the file
        // name.
        using (var picture = new Image<Rgba32>(32, 32))
        {
            for (int y = 8; y < 24; y++)
                for (int x = 0; x < 32; x++) picture[x, y] = new Rgba32(255, 255, 0, 255);
            picture.SaveAsPng(png);
        }

        var info = await Task.Run(() => s.CustomDecals.ImportPng(png, trim: true));

        Assert.Equal(("Arrow mark", 32, 16), (info.Name, info.Width, info.Height));
        var placed = s.AddElementAt(StudioSession.DecalStamp(info), new Vector3(0, -10, 0), Vector3.UnitZ);
        var decal = s.Document.TryGetObject(placed!)!;
        // The decal element's Resource is the import's MaterialPath, and ByMaterialPath maps that
        // path back to the same custom decal.
        Assert.Equal(info.MaterialPath, decal.ElementProperties!.Resource);
        Assert.Equal(info.Id, s.CustomDecals.ByMaterialPath(decal.ElementProperties.Resource)?.Id);
    }

    [Fact]
    public async Task AWorldBuilderFileIsImportedAsOneUndoStep()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        // The crate is looked up in the game index by its hashed path, then placed twice, 2 units
        // apart along X.
        var crate = s.Index!.Find(LANVORIO.Formats.GameArchiveIndex.ResourceHash(Install.CrateMesh))!;
        s.AddMesh(crate, new Vector3(10, -20, 0));
        s.AddMesh(crate, new Vector3(12, -20, 0));
        // The project's own World Builder export writes the file (outside the game); a new project reads it back.
        var folder = Directory.CreateTempSubdirectory("lanvorio-worldbuilder-");
        var report = s.ExportWorldBuilder(folder.FullName);
        // ExportWorldBuilder returns null on failure and leaves the reason in s.Error, which the
        // assertion shows as its message.
        Assert.True(report is not null, s.Error);
        s.NewProject();
        // The new project's object count is the baseline that Undo must restore.
        var before = s.Document.Objects().Count();

        var imported = await s.ImportWorldAsync(report.JsonPath);
        folder.Delete(true);

        Assert.True(imported is not null, s.Error);
        Assert.Equal((2, 0), (imported.Meshes, imported.LeftOut));
        // The added set is a dictionary, so sorting by X pairs each import with its expected
        // position.
        var added = s.Document.Project.Changes.Added.Values.OrderBy(a => a.Transform.Position.X).ToArray();
        Assert.Equal([new Vector3(10, -20, 0), new Vector3(12, -20, 0)], added.Select(a => a.Transform.Position));
        Assert.All(added, a => Assert.Equal(Install.CrateMesh, a.Mesh.Path));
        // The imported objects become the selection.
        Assert.Equal(added.Select(a => a.Id).Order(), s.SelectedIds.Order());
        // One Undo clears both additions and brings the count back to the baseline.
        s.Undo();
        Assert.Empty(s.Document.Project.Changes.Added);
        Assert.Equal(before, s.Document.Objects().Count());
    }

    [Fact]
    public async Task TheModIsValidatedExportedInstalledAndRemoved()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var crate = s.Index!.Find(LANVORIO.Formats.GameArchiveIndex.ResourceHash(Install.CrateMesh))!;
        s.AddMesh(crate, new Vector3(6, -12, 0));
        Assert.Empty(await s.ValidateAsync());

        var export = await s.ExportAsync(Path.Combine(studio.State, "export"));
        Assert.True(export is not null, s.Error);
        Assert.Equal(1, export.Manifest.Added);

        // The mod folder must not exist before install, so its files existing afterwards can only
        // come from InstallLastExportAsync.
        var mod = Path.Combine(TestGame.Directory, "archive", "pc", "mod");
        Assert.False(Directory.Exists(mod));
        await s.InstallLastExportAsync();
        Assert.Equal("", s.Error);
        // Only manifest files under archive/pc/mod/ are installed, and each must exist at its
        // relative path inside the game folder.
        var installed = export.Manifest.Files.Where(f => f.RelativePath.StartsWith("archive/pc/mod/", StringComparison.Ordinal)).ToArray();
        Assert.NotEmpty(installed);
        Assert.All(installed, f => Assert.True(File.Exists(Path.Combine(TestGame.Directory, f.RelativePath))));

        // The receipt the window's Remove reads.
        var receipt = Path.Combine(StudioSettings.StateDirectory, "InstalledMods", $"{s.Document.Project.Id:N}.json");
        // The receipt is named by the project Id in "N" format; removing the mod deletes both the
        // mod folder and the receipt.
        s.RemoveMod(receipt);
        Assert.Equal("", s.Error);
        Assert.False(Directory.Exists(mod));
        Assert.False(File.Exists(receipt));
    }

    [Fact]
    public async Task AWorldFileNamingWhatTheGameLacksImportsTheRestAndSaysWhatWasLeftOut()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        // Written by the project's own exporter: one mesh as another tool spells it (forward slashes, other case), one the game lacks.
        AuthoredPlacement Placed(string path, float x) => new(EditorDocument.NewObjectId(), Path.GetFileName(path),
            new MeshReference(CustomMeshInfo.Fnv1a64(path), path, "default"), PlacementTransform.Identity with { Position = new(x, -20, 0) });
        var project = ProjectData.Create("Elsewhere") with
        {
            Changes = ChangeSet.Empty with
            {
                Added = new[] { Placed("Base/Environment/Props/CRATE_A.mesh", 10), Placed(@"base\environment\props\gone.mesh", 12) }
                    .ToImmutableDictionary(p => p.Id),
            },
        };
        var folder = Directory.CreateTempSubdirectory("lanvorio-worldbuilder-");
        // The exporter is given the test game's directory, and the returned JsonPath is what the
        // session imports.
        var file = WorldBuilderExporter.Write(project, folder.FullName, TestGame.Directory).JsonPath;

        var imported = await s.ImportWorldAsync(file);
        folder.Delete(true);

        Assert.True(imported is not null, s.Error);
        Assert.Equal(1, imported.Meshes);
        // The unresolved path is reported under its original spelling, Meshes counts only the one
        // that resolved, and that crate is stored under the install's own spelling.
        Assert.Equal(@"base\environment\props\gone.mesh", Assert.Single(imported.MissingResources).Key);
        Assert.Equal(Install.CrateMesh, Assert.Single(s.Document.Project.Changes.Added.Values).Mesh.Path);
    }

    [Fact]
    public async Task AProjectMadeAgainstOtherSectorsIsReportedAndNotExported()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        // A game object (Original not null) is moved 1 unit along X, so the project holds a change
        // against that object's sector.
        var crate = s.Document.Objects().First(o => o.Original is not null && o.Mesh?.Path == Install.CrateMesh);
        Assert.True(s.TransformBatch(new Dictionary<string, PlacementTransform> { [crate.Id] = crate.Transform with { Position = crate.Transform.Position + Vector3.UnitX } }));
        // The project as it reads after a game patch changed the crate's sector.
        var sector = Assert.Single(s.Document.Project.Sources);
        var stale = s.Document.Project with { Sources = s.Document.Project.Sources.SetItem(sector.Key, sector.Value with { Fingerprint = "before the patch" }) };
        var path = Path.Combine(studio.State, "stale.lanvorio.json");
        ProjectStorage.WriteAtomic(path, stale);
        await s.OpenProjectAsync(path);
        // Opening still succeeds with an empty error, and the stale fingerprint shows up only in
        // validation.
        Assert.Equal("", s.Error);

        Assert.Equal(["Source fingerprint changed: " + sector.Value.Path], await s.ValidateAsync());
        var folder = Path.Combine(studio.State, "export");
        // Export returns null and sets an error, and the export folder is left either absent or
        // empty.
        Assert.Null(await s.ExportAsync(folder));
        Assert.NotEqual("", s.Error);
        Assert.False(Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any());
    }

    [Fact]
    public async Task AProjectOfOnlyCustomSoundsIsNotExportedAsAnArchiveXlMod()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var wave = Path.Combine(studio.State, "hum.wav");
        using (var writer = new NAudio.Wave.WaveFileWriter(wave, new NAudio.Wave.WaveFormat(48000, 16, 1)))
            writer.Write(new byte[9600], 0, 9600);
        s.AddElementAt(StudioSession.SoundStamp(s.CustomSounds.Import(wave)), new Vector3(0, -10, 1));

        // When the project holds only a custom sound, export refuses with an error mentioning
        // "Open77" and LastExportDirectory stays null, so nothing is left for install.
        Assert.Null(await s.ExportAsync(Path.Combine(studio.State, "export")));
        Assert.Contains("Open77", s.Error);
        Assert.Null(s.LastExportDirectory);
    }
}
