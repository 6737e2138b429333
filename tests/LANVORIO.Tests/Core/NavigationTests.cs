using System.Numerics;
using LANVORIO.Core.Navigation;
using Xunit;

namespace LANVORIO.Tests.Core;

public class NavigationTests
{
    // Tile (0, 0) as two flat triangles, wound as the tile format keeps them.
    private static NavTile FlatTile() => NavTileBuilder.Build(0, 0, NavAgentSettings.Human, 0f, 1f,
        [new(0, 0, 0), new(NavTile.Size, 0, 0), new(NavTile.Size, NavTile.Size, 0), new(0, NavTile.Size, 0)],
        [new(0, 3, 2, NavArea.Regular), new(0, 2, 1, NavArea.Road)], []);

    [Fact]
    public void TileSurvivesWriteAndRead()
    {
        var tile = FlatTile();
        var read = NavTile.Read(tile.Write());

        Assert.Equal(tile.Vertices, read.Vertices);
        Assert.Equal(tile.Polys, read.Polys);
        Assert.Equal(tile.GroundCount, read.GroundCount);
        Assert.Equal(tile.Maximum, read.Maximum);
    }

    [Fact]
    public void CorruptTileIsRefused()
    {
        var bytes = FlatTile().Write();
        Assert.Throws<InvalidDataException>(() => NavTile.Read(bytes.AsSpan(0, bytes.Length - 4)));
        bytes[0] ^= 0xff;
        Assert.False(NavTile.IsTile(bytes));
        Assert.Throws<InvalidDataException>(() => NavTile.Read(bytes));
    }

    /// <summary>Meshes each floor cell as its own quad; no mesher of the program lives in Core.</summary>
    private sealed class CellMesher : INavMesher
    {
        public NavPatchMesh Mesh(NavFloorGrid floors, NavAgentSettings agent)
        {
            var mesh = new NavPatchMesh([], []);
            for (var j = 0; j < floors.Rect.Height; j++)
                for (var i = 0; i < floors.Rect.Width; i++)
                    foreach (var floor in floors.At(i, j))
                    {
                        var at = mesh.Vertices.Count;
                        mesh.Vertices.AddRange([(i, j, floor.Step), (i + 1, j, floor.Step), (i + 1, j + 1, floor.Step), (i, j + 1, floor.Step)]);
                        mesh.Triangles.Add((at, at + 1, at + 2, floor.Area));
                        mesh.Triangles.Add((at, at + 2, at + 3, floor.Area));
                    }
            return mesh;
        }

        public NavFloorGrid Generate(NavFloorGrid like, NavGeometry geometry, NavAgentSettings agent, float bottom, float top)
            => throw new InvalidOperationException("A block zone rebuilds nothing.");
    }

    private static bool Covers(NavTile tile, Vector2 p) => tile.Polys.Take(tile.GroundCount).Any(poly =>
    {
        Vector2 Flat(int v) => new(tile.Vertices[v].X, tile.Vertices[v].Y);
        float Side(Vector2 a, Vector2 b) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
        var (a, b, c) = (Flat(poly.A), Flat(poly.B), Flat(poly.C));
        var (s0, s1, s2) = (Side(a, b), Side(b, c), Side(c, a));
        return s0 <= 0 && s1 <= 0 && s2 <= 0 || s0 >= 0 && s1 >= 0 && s2 >= 0;
    });

    [Fact]
    public void BlockZoneCutsAHoleAndTheMeshAroundItStays()
    {
        var zone = new NavZone(NavZone.NewId(), "No entry", NavZoneKind.Block, new(16, 16, 0), new(4, 4, 4), 0);
        var patched = NavPatcher.Patch(new NavPatchInput(0, 0, NavAgentSettings.Human, FlatTile(), 0f, 1f, [zone]),
            new CellMesher(), (_, _) => throw new InvalidOperationException("A block zone needs no collision."));

        Assert.NotNull(patched);
        Assert.False(Covers(patched, new(16, 16)));
        Assert.True(Covers(patched, new(16, 13.9f)));
        Assert.True(Covers(patched, new(5, 5)));
        Assert.True(Covers(patched, new(30, 2)));
    }
}
