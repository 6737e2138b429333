/*
 * Exercises the Traffic tool end to end. Each test starts a studio looking down on the terrain,
 * waits for the game's lanes to load and draws lanes by clicking ground points and pressing Enter.
 * It then inspects lane outlines, twins, links and the undo history. Draw returns the key of the
 * lane the session selects when drawing finishes, and every later call uses that key. Lanes drawn
 * both ways get a twin with the reversed outline, and deletes and point edits are checked to keep
 * twins and link positions in step.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio.Viewport;
using Windows.System;
using Xunit;
using static LANVORIO.Tests.Studio.StudioHarness;

namespace LANVORIO.Tests.Studio;

[Collection("Studio")]
public sealed class TrafficJobTests
{
    /// <summary>A Studio on the install looking down on the terrain cell, with the Traffic tool on and the game's lanes in.</summary>
    private static async Task<StudioHarness> TrafficAsync()
    {
        var studio = await StudioHarness.StartAsync();
        await studio.LookDownOnTheGroundAsync();
        studio.View.Tool = EditorTool.Traffic;
        // Both conditions are needed: Traffic can still be null while loading, and the delete test
        // reads game lanes through it.
        await studio.UntilAsync(() => !studio.Session.TrafficLoading && studio.Session.Traffic is not null);
        return studio;
    }

    /// <summary>Draws a lane through the points with the Traffic tool, finished with Enter; its key.</summary>
    private static string Draw(StudioHarness studio, params Vector3[] points)
    {
        // Each click adds one outline point while drawing is started, as the three-click,
        // three-point test below shows.
        studio.Session.StartTrafficDrawing();
        foreach (var point in points) studio.Click(point);
        // KeyDown returns true when the view handles Enter; after that, drawing must be over and
        // the new lane selected.
        Assert.True(studio.View.KeyDown(VirtualKey.Enter, false, false, false));
        Assert.False(studio.Session.TrafficDrawing);
        return Assert.IsType<string>(studio.Session.SelectedLane);
    }

    [Fact]
    public async Task LaneDrawnBothWaysGetsItsTwinInOneStep()
    {
        using var studio = await TrafficAsync();
        var s = studio.Session;
        s.TrafficDraw = s.TrafficDraw with { BothWays = true };

        // Three clicks give a three-point outline, and the middle point at y 34 bends it.
        var key = Draw(studio, Ground(10, 30), Ground(30, 34), Ground(50, 30));

        var lane = s.Lane(key)!;
        Assert.Equal(3, lane.Outline.Length);
        // Ground points are picked through pixels, so positions are compared within half a metre.
        Assert.Equal(10, lane.Outline[0].X, 0.5f);
        Assert.Equal(50, lane.Outline[^1].X, 0.5f);
        var twin = Assert.IsType<string>(s.TwinOf(key));
        // Twinning goes both ways: each lane names the other.
        Assert.Equal(key, s.TwinOf(twin));
        Assert.Equal(lane.Outline.Reverse(), s.Lane(twin)!.Outline);
        Assert.True(lane.Flags.HasFlag(TrafficLaneFlags.TwoWayLanes));
        // Both lanes come from one undo step named Draw lanes, so a single Undo removes the pair.
        Assert.Equal("Draw lanes", s.Document.UndoName);
        s.Undo();
        Assert.Null(s.Lane(key));
        Assert.Null(s.Lane(twin));
    }

    [Fact]
    public async Task ADrawnLaneIsExported()
    {
        using var studio = await TrafficAsync();
        var s = studio.Session;
        Draw(studio, Ground(10, 30), Ground(50, 30));

        var export = await s.ExportAsync(Path.Combine(studio.State, "export"));

        // If the export is null, the test fails with the session's error as the message.
        Assert.True(export is not null, s.Error);
        // The manifest must list at least one file ending in .archive.
        Assert.Contains(export.Manifest.Files, f => f.RelativePath.EndsWith(".archive", StringComparison.Ordinal));
    }

    [Fact]
    public async Task LanesAreLinkedByClickingTheLaneToLeadInto()
    {
        using var studio = await TrafficAsync();
        var s = studio.Session;
        var into = Draw(studio, Ground(40, 30), Ground(60, 30));
        var from = Draw(studio, Ground(10, 30), Ground(30, 30));
        // The lanes the overlay shows are the ones a click picks.
        await studio.UntilAsync(() => s.TrafficLaneAt(studio.PixelOf(Ground(41, 30)), studio.View.ViewportPixels) == into);

        // With incoming false, the link runs out from the selected lane, which is `from` (the last
        // lane drawn), into the lane that is clicked.
        s.StartLinking(incoming: false);
        studio.Click(Ground(41, 30));

        // Linking ends after the one click.
        Assert.Null(s.TrafficLinking);
        var link = Assert.Single(s.Lane(from)!.Out);
        Assert.Equal(into, link.Lane);
        Assert.Equal(0f, link.EntryPosition);
        // The link enters `into` at position 0 and leaves `from` at its full length, which is its
        // end.
        Assert.Equal(s.Lane(from)!.Length, link.ExitPosition, 0.01f);
        // The link is recorded on both lanes: Out on the source and In on the target.
        Assert.Contains(from, s.Lane(into)!.In);
    }

    [Fact]
    public async Task LaneDrawnFromAnotherLanesEndSnapsOntoItAndIsLinked()
    {
        using var studio = await TrafficAsync();
        var s = studio.Session;
        var first = Draw(studio, Ground(10, 30), Ground(30, 30));

        // The click lands a metre short of the first lane's end: the point is put on the end.
        var next = Draw(studio, Ground(29, 30.5f), Ground(50, 40));

        // Snapping copies the exact end point, so the two points are equal without a tolerance,
        // and drawing from an end also links the two lanes.
        Assert.Equal(s.Lane(first)!.Outline[^1], s.Lane(next)!.Outline[0]);
        Assert.Equal(next, Assert.Single(s.Lane(first)!.Out).Lane);
        Assert.Equal(first, Assert.Single(s.Lane(next)!.In));
    }

    [Fact]
    public async Task DeletingBothWaysTakesTheTwinAndGameLanesAreOnlyDisabled()
    {
        using var studio = await TrafficAsync();
        var s = studio.Session;
        s.TrafficDraw = s.TrafficDraw with { BothWays = true };
        var key = Draw(studio, Ground(10, 30), Ground(50, 30));
        var twin = s.TwinOf(key)!;

        // With bothWays false, only the given lane is removed; the Undo after this restores it
        // before the both-ways delete.
        s.DeleteLane(key, bothWays: false);
        Assert.Null(s.Lane(key));
        Assert.NotNull(s.Lane(twin));
        s.Undo();
        s.DeleteLane(key, bothWays: true);
        Assert.Null(s.Lane(key));
        Assert.Null(s.Lane(twin));

        // The game's own lanes stay in its file: deleted both ways, the pair is disabled.
        string game = TrafficKeys.Game(0), gameTwin = TrafficKeys.Game(1);
        Assert.Equal(gameTwin, s.TwinOf(game));
        s.DeleteLane(game, bothWays: true);
        // Game lanes can still be looked up by key, but they are marked deleted and their links
        // are cleared.
        Assert.True(s.IsLaneDeleted(game));
        Assert.True(s.IsLaneDeleted(gameTwin));
        Assert.Empty(s.Lane(game)!.Out);
        Assert.Empty(s.Lane(gameTwin)!.In);
    }

    [Fact]
    public async Task MovingAPointOfATwoWayLaneKeepsItsTwinsExitAtItsEnd()
    {
        using var studio = await TrafficAsync();
        var s = studio.Session;
        var other = Draw(studio, Ground(5, 20), Ground(0, 10));
        s.TrafficDraw = s.TrafficDraw with { BothWays = true };
        var key = Draw(studio, Ground(10, 30), Ground(30, 34), Ground(50, 30));
        var twin = s.TwinOf(key)!;
        // The twin's outgoing link to `other` starts at the twin's end; if linking fails, the
        // status text becomes the assertion message.
        Assert.True(s.LinkLanes(twin, other), s.Status);

        s.SelectLane(key);
        // Moving point 1 from y 34 to 44 lengthens both lanes, so the twin's link exit must follow
        // to the new length.
        s.SetLanePoint(1, Ground(30, 44));

        Assert.Equal(s.Lane(twin)!.Length, Assert.Single(s.Lane(twin)!.Out).ExitPosition, 0.01f);
    }
}
