using System.Numerics;
using LANVORIO.Core.Navigation;
using LANVORIO.Formats.Navigation;
using Xunit;

namespace LANVORIO.Tests.Formats;

public class NavigationMeshingTests
{
    private static readonly NavAgentSettings Walker = NavAgentSettings.Human with { Radius = 0 };

    [Fact]
    public void FloorsStayWhereTheAgentFitsAndGoUnderLowCeilings()
    {
        // A floor at 0.6 m, and a slab 1 m above its first two metres: too low to walk under, walkable on top.
        var like = new NavFloorGrid(new NavRect(0, 0, 40, 40), 0, 0, 0, 2);
        Vector3[] vertices = [new(-1, -1, 0.6f), new(5, -1, 0.6f), new(5, 5, 0.6f), new(-1, 5, 0.6f),
                              new(0, -1, 1.6f), new(2, -1, 1.6f), new(2, 5, 1.6f), new(0, 5, 1.6f)];
        var geometry = new NavGeometry(vertices, [0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7],
            [NavArea.Pavement, NavArea.Pavement, NavArea.Road, NavArea.Road]);

        var floors = new RecastMesher().Generate(like, geometry, Walker, 0, 2);

        // The result grid starts two cells before the input, so cell i sits at index i + 2.
        Assert.Equal([new NavFloor(floors.Step(0.6f), NavArea.Pavement)], floors.At(32, 12));
        Assert.Equal([new NavFloor(floors.Step(1.6f), NavArea.Road)], floors.At(12, 12));
    }

    [Fact]
    public void FloorGridBecomesTrianglesOnItsFloors()
    {
        var floors = new NavFloorGrid(new NavRect(0, 0, 10, 6), 0, 0, 0, 2);
        for (int y = 0; y < 6; y++)
            for (int x = 0; x < 10; x++)
                floors.Add(x, y, x < 5 ? 4 : 5, x < 5 ? NavArea.Pavement : NavArea.Road);

        var mesh = new RecastMesher().Mesh(floors, Walker);

        float covered = 0;
        foreach (var (a, b, c, area) in mesh.Triangles)
        {
            var (pa, pb, pc) = (mesh.Vertices[a], mesh.Vertices[b], mesh.Vertices[c]);
            // Each triangle lies on one floor and carries that floor's area.
            Assert.True(pa.Up == pb.Up && pb.Up == pc.Up);
            Assert.Equal(pa.Up == 4 ? NavArea.Pavement : NavArea.Road, area);
            covered += MathF.Abs((pb.X - pa.X) * (pc.Y - pa.Y) - (pc.X - pa.X) * (pb.Y - pa.Y)) / 2;
        }
        Assert.Equal(60f, covered, 3);
    }
}
