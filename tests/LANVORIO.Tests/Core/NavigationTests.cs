/*
 * Tests navigation tiles: builds a flat tile of two triangles, writes it and reads it back, checks
 * that corrupt bytes are refused, and patches the tile with a block zone. NavPatcher.Patch takes a
 * mesher and a collision callback. Here the mesher quads each floor cell and throws from Generate,
 * and the callback also throws, so the block-zone patch must succeed without calling either one.
 * AreaAt then reads the patched ground back at chosen points.
 */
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

        // Vertices, polygons, ground count and maximum all survive the round trip unchanged.
        Assert.Equal(tile.Vertices, read.Vertices);
        Assert.Equal(tile.Polys, read.Polys);
        Assert.Equal(tile.GroundCount, read.GroundCount);
        Assert.Equal(tile.Maximum, read.Maximum);
    }

    [Fact]
    public void CorruptTileIsRefused()
    {
        var bytes = FlatTile().Write();
        // Dropping the last 4 bytes makes Read throw.
        Assert.Throws<InvalidDataException>(() => NavTile.Read(bytes.AsSpan(0, bytes.Length - 4)));
        // Flipping the first byte makes IsTile false, and Read refuses those bytes as well.
        bytes[0] ^= 0xff;
        Assert.False(NavTile.IsTile(bytes));
        Assert.Throws<InvalidDataException>(() => NavTile.Read(bytes));
    }

    /// <summary>Meshes each floor cell as its own quad; no mesher of the program lives in Core.</summary>
    private sealed class CellMesher : INavMesher
    {
        /// <summary>
        /// Vertices are cell corners (i, j) at the floor's Step height. Each floor on a cell adds 4
        /// vertices and two triangles, 0-1-2 and 0-2-3, with that floor's area, so a cell with
        /// several floors gets several quads.
        /// </summary>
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

    /// <summary>The kind of ground of the tile's floor at a point; null where there is none.</summary>
    internal static NavArea? AreaAt(NavTile tile, Vector2 p)
    {
        // Only the first GroundCount polygons are tested.
        for (int i = 0; i < tile.GroundCount; i++)
        {
            var poly = tile.Polys[i];
            Vector2 a = new(tile.Vertices[poly.A].X, tile.Vertices[poly.A].Y), b = new(tile.Vertices[poly.B].X, tile.Vertices[poly.B].Y),
                c = new(tile.Vertices[poly.C].X, tile.Vertices[poly.C].Y);
            // Twice the signed area of u, v, w, which is positive on one side of uv and negative
            // on the other.
            static float Side(Vector2 u, Vector2 v, Vector2 w) => (v.X - u.X) * (w.Y - u.Y) - (w.X - u.X) * (v.Y - u.Y);
            float ab = Side(a, b, p), bc = Side(b, c, p), ca = Side(c, a, p);
            // The point is inside when all three signs agree, for either winding; a point on an
            // edge counts as inside.
            if ((ab >= 0 && bc >= 0 && ca >= 0) || (ab <= 0 && bc <= 0 && ca <= 0)) return poly.Area;
        }
        return null;
    }

    [Fact]
    public void BlockZoneCutsAHoleAndTheMeshAroundItStays()
    {
        // The zone is centred at (16, 16) with a size of 4 by 4 by 4.
        var zone = new NavZone(NavZone.NewId(), "No entry", NavZoneKind.Block, new(16, 16, 0), new(4, 4, 4), 0);
        var patched = NavPatcher.Patch(new NavPatchInput(0, 0, NavAgentSettings.Human, FlatTile(), 0f, 1f, [zone]),
            new CellMesher(), (_, _) => throw new InvalidOperationException("A block zone needs no collision."));

        Assert.NotNull(patched);
        // The zone's centre has no ground.
        Assert.Null(AreaAt(patched, new(16, 16)));
        // A point 2.1 m from the centre keeps its ground, as do points far from the zone.
        Assert.NotNull(AreaAt(patched, new(16, 13.9f)));
        Assert.NotNull(AreaAt(patched, new(5, 5)));
        Assert.NotNull(AreaAt(patched, new(30, 2)));
    }
}
