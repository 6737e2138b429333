using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Windows.System;
using Xunit;
using static LANVORIO.Tests.Studio.StudioHarness;

namespace LANVORIO.Tests.Studio;

[Collection("Studio")]
public sealed class RoadJobTests
{
    /// <summary>A Studio on the install, looking down on the terrain cell once its ground is drawn, with the Road
    /// tool on and the install's road piece the type new roads are drawn with (as the Add panel's road list sets it).</summary>
    private static async Task<StudioHarness> RoadsAsync()
    {
        var studio = await StudioHarness.StartAsync();
        var type = Assert.Single(RoadTemplateItem.Load(studio.Session), t => t.Exportable);
        studio.Session.RoadTemplate = new MeshReference(type.Resource.Hash, type.Resource.Path, "default");
        await studio.LookDownOnTheGroundAsync();
        studio.View.Tool = EditorTool.Road;
        return studio;
    }

    /// <summary>Draws a new road through the points with the Road tool, finished with Enter; its id.</summary>
    private static string Draw(StudioHarness studio, params Vector3[] points)
    {
        studio.Session.StartRoadDrawing();
        foreach (var point in points) studio.Click(point);
        Assert.True(studio.View.KeyDown(VirtualKey.Enter, false, false, false));
        Assert.False(studio.Session.RoadDrawing);
        return Assert.IsType<string>(studio.Session.SelectedRoadId);
    }

    private static bool Drawn(StudioHarness studio, string prefix) =>
        studio.View.Renderer.DrawnPlacements.Any(p => p.Id.StartsWith(prefix, StringComparison.Ordinal));

    [Fact]
    public async Task RoadDrawnWithPointsIsLaidWithItsPiece()
    {
        using var studio = await RoadsAsync();

        var id = Draw(studio, Ground(10, 20), Ground(35, 24), Ground(60, 20));

        var road = studio.Session.Roads[id];
        Assert.Equal(3, road.Points.Length);
        Assert.Equal(Ground(10, 20), road.Points[0], Near);
        Assert.Equal(Ground(60, 20), road.Points[^1], Near);
        await studio.UntilAsync(() => Drawn(studio, StudioSession.RoadPrefix + id + ":"));
        // The 10 m piece is laid end to end along the 50 m road.
        Assert.InRange(studio.Session.RoadSegmentCount(id), 4, 6);
    }

    [Fact]
    public async Task RoadsCrossingMeetInAJunctionThatIsDrawn()
    {
        using var studio = await RoadsAsync();

        var east = Draw(studio, Ground(10, 30), Ground(60, 30));
        var north = Draw(studio, Ground(35, 8), Ground(35, 52));

        await studio.UntilAsync(() => studio.Session.Junctions.Junctions.Length == 1 && Drawn(studio, StudioSession.JunctionPrefix));
        var junction = studio.Session.Junctions.Junctions[0];
        Assert.Equal(new Vector2(35, 30), new Vector2(junction.Center.X, junction.Center.Y), (a, b) => Vector2.Distance(a, b) <= 1f);
        // Both roads are cut where the junction takes their place.
        Assert.Single(studio.Session.Junctions.GapsOf(east));
        Assert.Single(studio.Session.Junctions.GapsOf(north));
    }

    [Fact]
    public async Task LanesAlongTheRoadRunEachWayBesideIt()
    {
        using var studio = await RoadsAsync();
        var id = Draw(studio, Ground(10, 40), Ground(60, 40));
        await studio.UntilAsync(() => !studio.Session.TrafficLoading && studio.Session.Traffic is not null);

        Assert.Equal(2, studio.Session.CreateLanesAlongRoad(id, 1, 1, 3.5f, 15));

        var lanes = studio.Session.TrafficEdits.Values.Where(e => e.IsCreated).Select(e => e.State).ToList();
        Assert.Equal(2, lanes.Count);
        // The forward lane keeps to the right of the eastbound road, the other runs back on the left.
        var forward = Assert.Single(lanes, l => l.Outline[0].X < l.Outline[^1].X);
        var back = Assert.Single(lanes, l => l.Outline[0].X > l.Outline[^1].X);
        Assert.All(forward.Outline, p => Assert.Equal(40 - 1.75f, p.Y, 0.2f));
        Assert.All(back.Outline, p => Assert.Equal(40 + 1.75f, p.Y, 0.2f));
    }

    [Fact]
    public async Task DraggingARoadPointIsOneUndoStep()
    {
        using var studio = await RoadsAsync();
        var id = Draw(studio, Ground(10, 20), Ground(35, 24), Ground(60, 20));
        var before = studio.Session.Roads[id];

        // The middle point's handle is pressed and dragged north in several moves.
        studio.View.SimulatePointer(studio.PixelOf(before.Points[1]));
        studio.Frames(1);
        studio.View.SimulateButton(true);
        foreach (var y in new[] { 26f, 29f, 32f })
        {
            studio.View.SimulatePointer(studio.PixelOf(Ground(35, y)));
            studio.Frames(1);
        }
        studio.View.SimulateButton(false);

        var moved = studio.Session.Roads[id];
        Assert.Equal(3, moved.Points.Length);
        Assert.Equal(32, moved.Points[1].Y, 0.5f);
        Assert.Equal(before.Points[0], moved.Points[0]);
        Assert.Equal("Move road point", studio.Session.Document.UndoName);
        studio.Session.Undo();
        Assert.Equal(before.Points, studio.Session.Roads[id].Points);
        Assert.Equal("Add road point", studio.Session.Document.UndoName);
    }

    [Fact]
    public async Task BackspaceTakesBackTheRoadTheStrokeCreated()
    {
        using var studio = await RoadsAsync();
        studio.Session.StartRoadDrawing();
        studio.Click(Ground(10, 20));
        studio.Click(Ground(35, 24));
        var id = Assert.Single(studio.Session.Roads.Keys);

        // Down to its two points the road goes, and the stroke starts again from its first point.
        Assert.True(studio.View.KeyDown(VirtualKey.Back, false, false, false));
        Assert.Empty(studio.Session.Roads);
        Assert.True(studio.Session.RoadDrawing);
        studio.Click(Ground(60, 20));
        var road = Assert.Single(studio.Session.Roads.Values);
        Assert.NotEqual(id, road.Id);
        Assert.Equal(Ground(10, 20), road.Points[0], Near);
        Assert.Equal(Ground(60, 20), road.Points[^1], Near);
    }

    /// <summary>Points within half a metre of each other, as clicks land.</summary>
    private static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) <= 0.5f;
}
