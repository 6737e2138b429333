/*
 * Covers the editing actions on objects: placing, gizmo and modal-key transforms, duplicate,
 * delete, copy and paste, hiding, locking, isolation, renaming and outliner folders. Each test
 * calls the session and view as the interface would, then checks the document and the renderer's
 * drawn placements. Visibility is read from the drawn placements only after frames have run, so
 * the tests step frames or wait with UntilAsync before checking it.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Windows.System;
using Xunit;
using Install = LANVORIO.Stubs.GameInstall;

namespace LANVORIO.Tests.Studio;

/// <summary>The object jobs of the Add panel, the viewport, the Edit menu and the outliner. The objects stand north of
/// the camera, in its view, clear of the install's own.</summary>
[Collection("Studio")]
public sealed class ObjectJobTests
{
    /// <summary>
    /// The starting position whose offsets the move tests assert.
    /// </summary>
    private static readonly Vector3 Spot = new(-8, 20, 0);

    [Fact]
    public async Task TheAddPanelPlacesAMeshOfTheInstallWhereTheViewLooks()
    {
        using var studio = await StudioHarness.StartAsync();
        var (s, v) = (studio.Session, studio.View);
        // As OnAddPlace does with the mesh chosen in the Props list.
        var crate = (await s.AssetCatalog()).First(i => !i.IsEntity && i.Resource.Path == Install.CrateMesh);
        // PlacementPoint at the centre pixel gives the point the view is aimed at; once drawn,
        // that point must project back to within a pixel of the centre.
        var point = s.PlacementPoint(v.ViewportPixels / 2, v.ViewportPixels);
        s.AddMesh(crate.Resource, point, lineUp: true);

        var added = Assert.Single(s.Document.Project.Changes.Added.Values);
        Assert.Equal(added.Id, s.SelectedId);
        Assert.Equal(Install.CrateMesh, added.Mesh.Path);
        Assert.Equal(point, added.Transform.Position);
        await studio.UntilAsync(() => studio.Drawn(added.Id));
        Assert.True(Vector2.Distance(studio.PixelOf(point), v.ViewportPixels / 2) < 1);
    }

    [Fact]
    public async Task DraggingTheMoveGizmosXArrowMovesTheObjectAlongX()
    {
        using var studio = await StudioHarness.StartAsync();
        var v = studio.View;
        string id = await studio.AddCrateAsync(Spot);
        v.Tool = EditorTool.Move;
        studio.Frames(1);
        // XArrow gives a screen point on the gizmo's X handle and the screen direction along it;
        // hovering for one frame makes "x" the hot handle before the press.
        var (grip, along) = studio.XArrow(Spot);
        v.SimulatePointer(grip);
        studio.Frames(1);
        Assert.Equal("x", v.GizmoHot);

        v.SimulateButton(down: true);
        // The drag covers 40 pixels in two moves; only X may change, ending 1 to 5 units past
        // Spot, with Y and Z checked to 3 decimals.
        v.SimulatePointer(grip + along * 20);
        v.SimulatePointer(grip + along * 40);
        v.SimulateButton(down: false);

        var moved = studio.Session.Document.GetObject(id).Transform.Position;
        Assert.InRange(moved.X, Spot.X + 1, Spot.X + 5);
        Assert.Equal(Spot.Y, moved.Y, 3);
        Assert.Equal(Spot.Z, moved.Z, 3);
    }

    [Fact]
    public async Task TheModalKeysMoveAndScaleBytheTypedAmount()
    {
        using var studio = await StudioHarness.StartAsync();
        var v = studio.View;
        string id = await studio.AddCrateAsync(Spot);

        // G X 2.5, kept with the left button's ConfirmModal.
        Assert.True(v.BeginModal(ModalKind.Move, simulated: true));
        // The keys X, 2, decimal point and 5 type the X axis and the amount 2.5.
        foreach (var key in new[] { VirtualKey.X, VirtualKey.Number2, VirtualKey.Decimal, VirtualKey.Number5 })
            Assert.True(v.KeyDown(key, false, false, false));
        v.ConfirmModal();
        Assert.Equal(Spot + new Vector3(2.5f, 0, 0), studio.Session.Document.GetObject(id).Transform.Position);

        // S 2, kept with Enter.
        Assert.True(v.BeginModal(ModalKind.Scale, simulated: true));
        v.KeyDown(VirtualKey.Number2, false, false, false);
        v.KeyDown(VirtualKey.Enter, false, false, false);
        Assert.Null(v.Modal);
        var transform = studio.Session.Document.GetObject(id).Transform;
        Assert.Equal(new Vector3(2), transform.Scale);
        Assert.Equal(Spot + new Vector3(2.5f, 0, 0), transform.Position);
    }

    [Fact]
    public async Task DuplicateCopiesTheSelectionInPlaceAndSelectsTheCopy()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        string id = await studio.AddCrateAsync(Spot);

        // The copy keeps the same transform under a new id and becomes the only selected object.
        s.DuplicateSelected();

        string copy = Assert.Single(s.SelectedIds);
        Assert.NotEqual(id, copy);
        Assert.Equal(s.Document.GetObject(id).Transform, s.Document.GetObject(copy).Transform);
        Assert.Equal(Install.CrateMesh, s.Document.GetObject(copy).Mesh?.Path);
        await studio.UntilAsync(() => studio.Drawn(copy) && studio.Drawn(id));
    }

    [Fact]
    public async Task DeleteRemovesAnAddedObjectAndTakesAGameObjectOutOfTheWorld()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        string added = await studio.AddCrateAsync(Spot);
        // The shop's crate, which the camera sees.
        string game = s.Document.Objects().Single(o => o.Original is not null && o.Transform.Position == new Vector3(6, 30, 0)).Id;
        await studio.UntilAsync(() => studio.Drawn(game));

        s.SelectMany([added, game]);
        s.DeleteSelected();

        Assert.Empty(s.SelectedIds);
        Assert.Null(s.Document.TryGetObject(added));
        // The added object is removed outright, while the game object stays in the document
        // flagged Deleted.
        Assert.True(s.Document.GetObject(game).Deleted);
        studio.Frames();
        Assert.False(studio.Drawn(added) || studio.Drawn(game));
    }

    [Fact]
    public async Task CopiedObjectsArePastedWhereTheyWereOrAtAPoint()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        string id = await studio.AddCrateAsync(Spot);

        // CopySelection produces clipboard text; ParseClipboard returns null for text not in that
        // format, such as "crate".
        var content = StudioSession.ParseClipboard(s.CopySelection());
        Assert.NotNull(content);
        // A null point pastes at the original positions and a given point pastes there; the last
        // paste becomes the selection.
        string inPlace = Assert.Single(s.Paste(content, null)!);
        string there = Assert.Single(s.Paste(content, new Vector3(-4, 22, 0))!);

        Assert.Equal(there, s.SelectedId);
        Assert.Equal(Spot, s.Document.GetObject(inPlace).Transform.Position);
        Assert.Equal(new Vector3(-4, 22, 0), s.Document.GetObject(there).Transform.Position);
        Assert.Equal(Install.CrateMesh, s.Document.GetObject(there).Mesh?.Path);
        Assert.Null(StudioSession.ParseClipboard("crate"));
        await studio.UntilAsync(() => studio.Drawn(there) && studio.Drawn(inPlace) && studio.Drawn(id));
    }

    [Fact]
    public async Task HiddenObjectsLeaveTheViewUntilRevealed()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        string id = await studio.AddCrateAsync(Spot);

        // Hiding also clears the selection.
        s.HideSelected();
        studio.Frames();
        Assert.False(studio.Drawn(id));
        Assert.Empty(s.SelectedIds);
        Assert.False(s.IsShown(id));

        s.RevealAll();
        await studio.UntilAsync(() => studio.Drawn(id));
    }

    [Fact]
    public async Task ALockedObjectIsNotMovedOrDeletedUntilUnlocked()
    {
        using var studio = await StudioHarness.StartAsync();
        var (s, v) = (studio.Session, studio.View);
        string id = await studio.AddCrateAsync(Spot);

        s.ToggleLockSelected();
        Assert.True(s.IsLocked(id));
        // While the object is locked, both SetTransform and DeleteSelected leave it untouched.
        s.SetTransform(s.Document.GetObject(id).Transform with { Position = Spot + Vector3.UnitX });
        s.DeleteSelected();
        Assert.Equal(Spot, s.Document.GetObject(id).Transform.Position);

        s.UnlockAll();
        Assert.False(s.IsLocked(id));
        s.SetTransform(s.Document.GetObject(id).Transform with { Position = Spot + Vector3.UnitX });
        Assert.Equal(Spot + Vector3.UnitX, s.Document.GetObject(id).Transform.Position);
    }

    [Fact]
    public async Task IsolationShowsOnlyTheSelectionUntilItEnds()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        string id = await studio.AddCrateAsync(Spot);
        // The ids drawn before isolation, other than the crate; there must be at least one.
        var others = studio.View.Renderer.DrawnPlacements.Select(p => p.Id).Where(o => o != id).ToHashSet();
        Assert.NotEmpty(others);

        s.ToggleIsolation();
        studio.Frames();
        // The distinct drawn ids must be exactly the crate's.
        Assert.Equal([id], studio.View.Renderer.DrawnPlacements.Select(p => p.Id).Distinct());

        s.ToggleIsolation();
        await studio.UntilAsync(() => others.All(o => studio.Drawn(o)));
        Assert.Null(s.Isolated);
    }

    [Fact]
    public async Task RenamingAnObjectShowsTheNameInTheOutliner()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        string id = await studio.AddCrateAsync(Spot);

        Assert.True(s.Rename(id, "Crate by the door"));
        // A blank name is refused and the earlier name stays.
        Assert.False(s.Rename(id, "  "));

        Assert.Equal("Crate by the door", s.Document.GetObject(id).Name);
        Assert.Equal("Crate by the door", s.OutlinerItems().Single(i => i.Id == id).Name);
    }

    [Fact]
    public async Task FoldersInTheOutlinerHoldTheObjectsMovedIntoThem()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        string first = await studio.AddCrateAsync(Spot);
        string second = await studio.AddCrateAsync(Spot + new Vector3(2, 0, 0));

        // As the outliner's New folder does: the selection goes into it.
        s.SelectMany([first, second]);
        // NewFolder with a null parent moves the listed selection into the new folder and returns
        // its id.
        string props = s.NewFolder("Props", null, [.. s.SelectedIds])!;
        Assert.Equal(props, s.Outliner.FolderOf(first));
        Assert.Equal(props, s.Outliner.FolderOf(second));

        // A folder inside it, and one crate dropped into that.
        string inner = s.NewFolder("Crates", props)!;
        Assert.True(s.MoveInto([second], [], inner));
        Assert.Equal(inner, s.Outliner.FolderOf(second));
        Assert.Equal(props, s.Outliner.FolderOf(first));
        Assert.Contains(inner, s.Outliner.Subtree(props));
        // An unknown folder id makes MoveInto return false.
        Assert.False(s.MoveInto([first], [], "f:unknown"));

        // Hiding the folder hides what it holds.
        Assert.True(s.SetHidden([], [props], true));
        Assert.False(s.IsShown(first) || s.IsShown(second));
    }
}
