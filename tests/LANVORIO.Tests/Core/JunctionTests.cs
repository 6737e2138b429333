/*
 * Finds junctions where roads cross at the same height, then checks how they cut the roads and how
 * the junction mesh splits into the asphalt, sidewalk and curb material slots.
 */
using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using Xunit;

namespace LANVORIO.Tests.Core;

public class JunctionTests
{
    // A carriageway of 4 m each side with a 0.2 m curb and 2 m sidewalks beyond it.
    private static readonly RoadProfile Street = new(4, 4, 6, 6, 0.2f);

    /// <summary>
    /// Each road is a straight line of three points, with its midpoint in the middle, and all roads
    /// share one profile.
    /// </summary>
    private static JunctionRoad Road(string id, Vector3 from, Vector3 to) =>
        new(id, [from, (from + to) / 2, to], Street);

    [Fact]
    public void CrossingRoadsMakeOneJunctionPavedInAllThreeSlots()
    {
        var plan = RoadJunctions.Find([
            Road("r:east", new(-50, 0, 0), new(50, 0, 0)),
            Road("r:north", new(0, -50, 0), new(0, 50, 0))]);

        var junction = Assert.Single(plan.Junctions);
        Assert.Equal(4, junction.Arms.Length);
        Assert.Equal(0f, Vector2.Distance(new(junction.Center.X, junction.Center.Y), Vector2.Zero), 1);
        // Each road is cut where the junction takes its place, around its middle.
        var (a, b) = Assert.Single(plan.GapsOf("r:east"));
        // Gap ends are distances along the road from its start at x = -50, so the crossing sits at
        // 50, and the gap reaches at least 6 m, the profile's outer edge, past it on each side.
        Assert.InRange(50f, a + 6f, b - 6f);

        var mesh = RoadJunctions.Mesh(junction);
        foreach (var slot in new[] { mesh.Asphalt, mesh.Sidewalk, mesh.Curb })
        {
            Assert.NotEmpty(slot);
            // Each slot is a list of triangle indices, so its length is a multiple of 3.
            Assert.Equal(0, slot.Count % 3);
        }
        Assert.All(mesh.Asphalt, i => Assert.Equal(0f, mesh.Positions[(int)i].Z, 3));
        // Sidewalks sit at the 0.2 m curb height and asphalt sits at 0.
        Assert.All(mesh.Sidewalk, i => Assert.Equal(0.2f, mesh.Positions[(int)i].Z, 3));
        Assert.Equal("asphalt", RoadJunctions.Materials[0].Material);
        Assert.Equal(RoadJunctions.Materials[2].setup, JunctionStyle.Default.Curb.Setup);
    }

    [Fact]
    public void RoadPassingOverAnotherMakesNoJunction()
    {
        var plan = RoadJunctions.Find([
            Road("r:east", new(-50, 0, 0), new(50, 0, 0)),
            Road("r:bridge", new(0, -50, 8), new(0, 50, 8))]);

        // Roads 8 m apart in height do not meet, so neither road is cut.
        Assert.Empty(plan.Junctions);
        Assert.Empty(plan.GapsOf("r:east"));
    }
}
