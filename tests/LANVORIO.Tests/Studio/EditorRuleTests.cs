/*
 * Each test starts a fresh studio harness, adds crates at a fixed spot, and drives the view with
 * simulated pointer, button and key input before reading the session document. DragXArrow is
 * shared by the snap and undo tests. It switches to the Move tool and renders a frame, then
 * presses on the selection's X arrow and moves in four equal steps before releasing, so one drag
 * spans several pointer moves. The streaming test moves the camera with bookmarks instead and
 * waits until the set of resident sectors settles.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Windows.System;
using Xunit;
using Install = LANVORIO.Stubs.GameInstall;

namespace LANVORIO.Tests.Studio;

/// <summary>The rules the object and streaming jobs rest on: picking, grid snap, undo grouping and the streaming range.</summary>
[Collection("Studio")]
public sealed class EditorRuleTests
{
    /// <summary>
    /// Expected positions in these tests are written as Spot plus an offset.
    /// </summary>
    private static readonly Vector3 Spot = new(-8, 20, 0);

    [Fact]
    public async Task AClickPicksTheDrawnObjectUnderItAndNothingThroughTheSkyOrAHiddenOrLockedObject()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        string id = await studio.AddCrateAsync(Spot);
        // This point is half a unit above the crate's base, which puts it on the crate; clearing
        // the selection first means the click itself has to do the picking.
        var onCrate = studio.PixelOf(Spot + new Vector3(0, 0, 0.5f));
        s.Select(null);

        Assert.Equal(id, studio.Click(onCrate));
        // A point 4 pixels below the top edge, halfway across, hits nothing and must pick nothing.
        Assert.Null(studio.Click(new Vector2(studio.View.ViewportPixels.X / 2, 4)));

        s.Select(id);
        // A locked crate must not be picked; after UnlockAll, the same pixel picks it again.
        s.ToggleLockSelected();
        Assert.NotEqual(id, studio.Click(onCrate));
        s.UnlockAll();
        Assert.Equal(id, studio.Click(onCrate));

        s.HideSelected();
        // Frames are rendered after hiding and before the click, so the picking test runs against
        // the updated drawing.
        studio.Frames();
        Assert.NotEqual(id, studio.Click(onCrate));
    }

    /// <summary>
    /// Snap must apply when exactly one of snap and Ctrl is on; the case with both on is not
    /// covered.
    /// </summary>
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, false)]
    [InlineData(false, true)]
    public async Task AGizmoMoveKeepsToTheGridWhileSnapIsOnOrCtrlIsHeld(bool snap, bool control)
    {
        using var studio = await StudioHarness.StartAsync();
        var v = studio.View;
        studio.Session.Settings.Snap = snap;
        studio.Session.Settings.TranslateSnap = 0.5f;
        string id = await studio.AddCrateAsync(Spot);

        DragXArrow(studio, 37, control);

        float moved = studio.Session.Document.GetObject(id).Transform.Position.X - Spot.X;
        Assert.True(moved > 0.5f, $"moved {moved}");
        // The move is measured in grid steps of 0.5, and offGrid is how far it is from a whole
        // step: 1.5 gives 3.0 and 0, while 1.62 gives 3.24 and 0.24.
        float offGrid = MathF.Abs(moved / 0.5f - MathF.Round(moved / 0.5f));
        // The unsnapped case relies on a 37-pixel drag not ending on a whole 0.5 step.
        if (snap != control) Assert.True(offGrid < 1e-3f, $"moved {moved}");
        else Assert.True(offGrid > 1e-3f, $"moved {moved}");
    }

    [Fact]
    public async Task AGizmoDragAndAMoveOfSeveralObjectsAreOneUndoStepEach()
    {
        using var studio = await StudioHarness.StartAsync();
        var (s, v) = (studio.Session, studio.View);
        string first = await studio.AddCrateAsync(Spot);
        string second = await studio.AddCrateAsync(Spot + new Vector3(0, 3, 0));

        // A drag through several pointer moves.
        DragXArrow(studio, 60, false);
        Assert.NotEqual(Spot.X, s.Document.GetObject(second).Transform.Position.X);
        s.Undo();
        Assert.Equal(Spot + new Vector3(0, 3, 0), s.Document.GetObject(second).Transform.Position);

        // Both crates by G X 3.
        s.SelectMany([first, second]);
        // X and 3 limit the move to the X axis and type its distance, and Enter confirms it.
        v.Tool = EditorTool.Select;
        Assert.True(v.BeginModal(ModalKind.Move, simulated: true));
        foreach (var key in new[] { VirtualKey.X, VirtualKey.Number3, VirtualKey.Enter })
            v.KeyDown(key, false, false, false);
        Assert.Equal(Spot + new Vector3(3, 0, 0), s.Document.GetObject(first).Transform.Position);
        Assert.Equal(Spot + new Vector3(3, 3, 0), s.Document.GetObject(second).Transform.Position);
        // One undo must put both crates back, so a move of several objects is a single step.
        s.Undo();
        Assert.Equal(Spot, s.Document.GetObject(first).Transform.Position);
        Assert.Equal(Spot + new Vector3(0, 3, 0), s.Document.GetObject(second).Transform.Position);

        // What is left to undo is the two adds.
        s.Undo();
        // The undo removed only the second crate and left the first, so each add is its own step
        // and they undo newest first.
        Assert.Null(s.Document.TryGetObject(second));
        Assert.NotNull(s.Document.TryGetObject(first));
    }

    [Fact]
    public async Task TheViewDistanceDecidesWhichSectorsAreResidentAndLeavingEvictsThem()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        // West of the plaza: the plaza 46 m away, the shop 94 m, the street 174 m.
        s.GoTo(new CameraBookmark("West", -110, 0, 8, 0, 0));
        string[] near = [Install.PlazaSector, Install.ShopSector];
        // UntilAsync waits until the condition holds; at the starting view distance, the street at
        // 174 m is left out.
        await studio.UntilAsync(() => Resident(s).SetEquals(near));

        s.SetViewDistance(ViewDistance.Far);
        await studio.UntilAsync(() => Resident(s).SetEquals([.. near, Install.StreetSector]));

        s.SetViewDistance(ViewDistance.Medium);
        await studio.UntilAsync(() => Resident(s).SetEquals(near));

        // From 700 units west, every sector must be evicted, not just left unloaded.
        s.GoTo(new CameraBookmark("Away", -700, 0, 8, 0, 0));
        await studio.UntilAsync(() => Resident(s).Count == 0);
        // Placements whose ids start with "s:" must also be gone from what the renderer draws.
        Assert.DoesNotContain(studio.View.Renderer.DrawnPlacements, p => p.Id.StartsWith("s:"));
    }

    /// <summary>
    /// The resident sectors are reduced to a set of resource paths, so comparisons ignore order.
    /// </summary>
    private static HashSet<string> Resident(StudioSession s) => s.Document.ResidentSectors.Values.Select(r => r.Resource.Path).ToHashSet();

    /// <summary>Drags the selection's Move gizmo by its X arrow, <paramref name="pixels"/> along it in a few steps.</summary>
    private static void DragXArrow(StudioHarness studio, float pixels, bool control)
    {
        var v = studio.View;
        v.Tool = EditorTool.Move;
        // A frame is rendered before XArrow, so the Move gizmo has been drawn for the current
        // selection.
        studio.Frames(1);
        var (grip, along) = studio.XArrow(studio.Session.Selected!.Transform.Position);
        v.SimulatePointer(grip);
        v.SimulateButton(down: true);
        // The last step is exactly pixels along the arrow, because step 4 gives pixels * 4 / 4.
        for (int step = 1; step <= 4; step++)
            v.SimulatePointer(grip + along * pixels * step / 4, control: control);
        // Ctrl is passed on release too, so the button-up sees the same modifier as the drag.
        v.SimulateButton(down: false, control: control);
    }
}
