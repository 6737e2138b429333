/*
 * Drives a started studio harness through project round trips: placing meshes, then saving and
 * reopening them; recovering from an autosave; and stepping through undo and redo. Each test reads
 * the session's selected id right after an add, because that id is the only handle the later
 * lookups use. Each test ends by waiting until the harness reports the object drawn, so the checks
 * cover the view as well as the document.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats;
using Install = LANVORIO.Stubs.GameInstall;
using LANVORIO.Studio.Session;
using Xunit;

namespace LANVORIO.Tests.Studio;

[Collection("Studio")]
public sealed class ProjectJobTests
{
    [Fact]
    public async Task ANewProjectWithPlacedObjectsIsSavedAndOpenedBack()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        s.NewProject();
        var crate = await Catalogued(s, Install.CrateMesh);
        s.AddMesh(crate, new Vector3(2, -4, 0));
        // The id is read right after each AddMesh, because the next add moves the selection to the
        // new object.
        string first = s.SelectedId!;
        s.AddMesh(crate, new Vector3(-2, -4, 0));
        string second = s.SelectedId!;
        var path = Path.Combine(studio.State, "plaza.lanvorio");
        s.SaveProject(path);
        // Saving must clear the dirty flag; the NewProject below then empties the document so that
        // only the reopen can bring both objects back.
        Assert.False(s.Document.IsDirty);

        s.NewProject();
        // This proves the first object is really gone before the open, so the lookups after it can
        // only pass if the file was read.
        Assert.Null(s.Document.TryGetObject(first));
        await s.OpenProjectAsync(path);

        // An empty Error string means the open reported no failure, and ProjectPath then names the
        // saved file.
        Assert.Equal("", s.Error);
        Assert.Equal(path, s.ProjectPath);
        Assert.Equal(new Vector3(2, -4, 0), s.Document.GetObject(first).Transform.Position);
        Assert.Equal(new Vector3(-2, -4, 0), s.Document.GetObject(second).Transform.Position);
        Assert.Equal(Install.CrateMesh, s.Document.GetObject(second).Mesh?.Path);
        // Waiting on the renderer as well means a reopened object must reach the view, not only
        // the document.
        await studio.UntilAsync(() => studio.Drawn(first) && studio.Drawn(second));
    }

    [Fact]
    public async Task UnsavedWorkIsRecoveredFromTheAutosave()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        s.AddMesh(await Catalogued(s, Install.PillarMesh), new Vector3(6, -2, 0));
        string placed = s.SelectedId!;
        s.TryAutosave();
        // A new project stands in for the studio closing: the unsaved object is gone from the view.
        s.NewProject();
        Assert.Null(s.Document.TryGetObject(placed));

        // As File ▸ Recover lists them: the recovery folder's autosaves, newest first.
        var newest = new DirectoryInfo(s.RecoveryDirectory).GetFiles("*.lanvorio.json").OrderByDescending(f => f.LastWriteTime).First();
        // ProjectStorage.Read loads the newest autosave and OpenProjectDataAsync opens it under
        // the given name; if it returns false, the session's error becomes the assertion message.
        Assert.True(await s.OpenProjectDataAsync(ProjectStorage.Read(newest.FullName), "Recovered"), s.Error);

        Assert.Equal(new Vector3(6, -2, 0), s.Document.GetObject(placed).Transform.Position);
        // Data opened from a recovery file leaves ProjectPath null, so it is not tied to any file.
        Assert.Null(s.ProjectPath);
        await studio.UntilAsync(() => studio.Drawn(placed));
    }

    [Fact]
    public async Task UndoTakesBackEachStepAndRedoPutsItBack()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        s.AddMesh(await Catalogued(s, Install.CrateMesh), new Vector3(-8, 20, 0));
        string id = s.SelectedId!;
        var start = s.Document.GetObject(id).Transform;
        // The history now holds two steps, the add and then the move; `with` copies the transform
        // and changes only its position.
        s.SetTransform(start with { Position = new Vector3(-6, 20, 0) });

        s.Undo();
        Assert.Equal(new Vector3(-8, 20, 0), s.Document.GetObject(id).Transform.Position);
        s.Undo();
        Assert.Null(s.Document.TryGetObject(id));
        // After both undos the history is empty, and the two redos below replay the add and then
        // the move, in that order.
        Assert.False(s.Document.CanUndo);
        s.Redo();
        Assert.Equal(new Vector3(-8, 20, 0), s.Document.GetObject(id).Transform.Position);
        s.Redo();
        Assert.Equal(new Vector3(-6, 20, 0), s.Document.GetObject(id).Transform.Position);
        Assert.False(s.Document.CanRedo);
        await studio.UntilAsync(() => studio.Drawn(id));
    }

    /// <summary>A mesh of the install as the Add panel lists it.</summary>
    private static async Task<ArchiveResource> Catalogued(StudioSession s, string path) =>
        (await s.AssetCatalog()).First(i => !i.IsEntity && i.Resource.Path == path).Resource;
}
