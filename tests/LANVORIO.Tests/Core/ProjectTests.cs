/*
 * Covers project storage on disk, outliner folders and material definitions.
 * ProjectStorage.WriteAtomic writes a project and keeps the file it replaces as .bak, and Read
 * refuses an oversized file. The outliner is an immutable value whose methods return new
 * outliners; Validated throws on bad data and Repaired fixes it. Material validation clamps values
 * and refuses duplicate parameters, and a variant key depends on slot materials but not on their
 * order.
 */
using System.Collections.Immutable;
using LANVORIO.Core;
using Xunit;

namespace LANVORIO.Tests.Core;

public class ProjectTests
{
    [Fact]
    public void ProjectStorageWritesAndReadsAProjectBack()
    {
        // A folder of its own under the temp path, deleted in finally even if an assertion fails.
        string folder = Path.Combine(Path.GetTempPath(), "lanvorio-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            string path = Path.Combine(folder, "project.json");
            var project = ProjectData.Create("Plaza");
            ProjectStorage.WriteAtomic(path, project);
            // Writing the same path again moves the first save aside.
            ProjectStorage.WriteAtomic(path, project with { Name = "Plaza 2" });
            Assert.Equal((project.Id, "Plaza 2"), (ProjectStorage.Read(path).Id, ProjectStorage.Read(path).Name));
            // The second save kept the first as .bak.
            Assert.Equal("Plaza", ProjectStorage.Read(path + ".bak").Name);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void ProjectStorageRefusesATooLargeFile()
    {
        string path = Path.GetTempFileName();
        try
        {
            // Makes a file of 64 MiB plus one byte, on which Read must throw.
            using (var stream = File.OpenWrite(path)) stream.SetLength(64L * 1024 * 1024 + 1);
            Assert.Throws<InvalidDataException>(() => ProjectStorage.Read(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void OutlinerAddsFoldersAndMovesObjectsIntoThem()
    {
        // f:b is nested under f:a and carries a colour.
        var outliner = ProjectOutliner.Empty.AddFolder("f:a", "Street", null).AddFolder("f:b", "Lamps", "f:a", "#FF8800");
        outliner = outliner.MoveObjects(["o:1", "o:2"], "f:b").Validated();
        Assert.Equal("f:b", outliner.FolderOf("o:1"));
        // PathOf joins folder names from the root down with " / ".
        Assert.Equal("Street / Lamps", outliner.PathOf("f:b"));
        // Subtree includes the folder itself, and Order sorts the ids before they are compared.
        Assert.Equal(["f:a", "f:b"], outliner.Subtree("f:a").Order().ToArray());
        // Moving into an unknown folder throws, and so does adding a folder id a second time.
        Assert.Throws<InvalidOperationException>(() => outliner.MoveObjects(["o:1"], "f:missing"));
        Assert.Throws<InvalidOperationException>(() => outliner.AddFolder("f:a", "Again", null));
    }

    [Fact]
    public void OutlinerValidationRefusesACircleThatRepairBreaks()
    {
        var circle = ProjectOutliner.Empty with
        {
            Folders = ImmutableDictionary<string, OutlinerFolder>.Empty
                .Add("f:a", new OutlinerFolder("f:a", "A") { Parent = "f:b" })
                .Add("f:b", new OutlinerFolder("f:b", "B") { Parent = "f:a" }),
        };
        Assert.Throws<InvalidDataException>(() => circle.Validated());
        // Repaired breaks the loop by clearing at least one parent, and its result then passes
        // Validated.
        Assert.Contains(circle.Repaired().Validated().Folders.Values, f => f.Parent is null);
    }

    [Fact]
    public void MaterialValidationRefusesAParameterSetTwice()
    {
        var rough = new MaterialParameter("Roughness", MaterialParameterType.Float) { Numbers = [0.5f] };
        var material = new CustomMaterial("paint") { Kind = CustomMaterialKind.Instance, BaseMaterial = @"base\metal.mt", Roughness = 3, Parameters = [rough] };
        // A roughness of 3 comes back as 1.
        Assert.Equal(1f, MaterialDefinitions.Validated(material).Roughness);
        Assert.Throws<InvalidDataException>(() => MaterialDefinitions.Validated(material with { Parameters = [rough, rough] }));
        // An Instance material must have a BaseMaterial.
        Assert.Throws<InvalidDataException>(() => MaterialDefinitions.Validated(material with { BaseMaterial = null }));
    }

    [Fact]
    public void PaintVariantKeyDoesNotDependOnSlotOrder()
    {
        var mesh = new MeshReference(1, @"base\Car Body-01.mesh");
        SlotMaterial body = new("body", "m:1"), glass = new("glass", "m:2");
        string key = MaterialPaths.VariantKey(mesh, [body, glass]);
        Assert.Equal(key, MaterialPaths.VariantKey(mesh, [glass, body]));
        // Swapping the slots keeps the key, while changing one slot's material changes it.
        Assert.NotEqual(key, MaterialPaths.VariantKey(mesh, [body, glass with { Material = "m:3" }]));
    }
}
