/*
 * Checks how sectors are picked for streaming around a position: nearby sectors by distance with a
 * cap on their number, and distant sectors by whether their bounds contain the position. Each test
 * builds a SectorSpatialIndex from cube-shaped descriptors made by Sector and compares the chosen
 * hashes in order.
 */
using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using Xunit;

namespace LANVORIO.Tests.Core;

public class StreamingTests
{
    /// <summary>
    /// Builds a descriptor whose bounds are a cube reaching half in every direction from centre.
    /// With resolved false the archive name is null, which is how these tests make a sector that
    /// Choose leaves out.
    /// </summary>
    static StreamingDescriptor Sector(ulong hash, Vector3 centre, float half, byte level = 0, string category = "Exterior", bool resolved = true) =>
        new(1, (int)hash, new ResourceProvenance(hash, $"sector{hash}.streamingsector", resolved ? "basegame.archive" : null, null, 0),
            new Bounds3(centre - new Vector3(half), centre + new Vector3(half)), level, category, new StreamingBlockIndex(0, "Base"), 0, 1, []);

    [Fact]
    public void ChooseTakesTheNearestSupportedSectorsWithinTheRadius()
    {
        var spatial = new SectorSpatialIndex([
            Sector(1, new(10, 0, 0), 4), Sector(2, new(30, 0, 0), 4), Sector(3, new(60, 0, 0), 4),
            Sector(4, new(-12, 0, 0), 4, category: "Quest"), Sector(5, new(0, 12, 0), 4, resolved: false),
            Sector(6, new(0, -40, 0), 4, level: 1), Sector(7, new(500, 0, 0), 4)]);
        // Sector 4 (category Quest) and sector 5 (unresolved) are dropped, while the level 1
        // sector 6 is kept. The rest come nearest first: 1, 2, 6, then 3, and the cap of 3 cuts 3
        // and 7.
        var chosen = NeighborhoodPolicy.Choose(spatial, Vector3.Zero, 100, 3);
        Assert.Equal([1ul, 2, 6], chosen.Select(d => d.Sector.Hash));
        // With a radius of 10 only sector 1 is left.
        Assert.Equal([1ul], NeighborhoodPolicy.Choose(spatial, Vector3.Zero, 10, 3).Select(d => d.Sector.Hash));
    }

    [Fact]
    public void ChooseDistantTakesTheSectorsThatContainThePosition()
    {
        var spatial = new SectorSpatialIndex([
            Sector(1, new(0, 0, 0), 500, level: 2), Sector(2, new(2000, 0, 0), 500, level: 2),
            Sector(3, new(100, 0, 0), 1000, level: 3), Sector(4, new(0, 0, 0), 4, level: 0)]);
        // At x = 50, sector 1 (-500 to 500) and sector 3 (-900 to 1100) contain the point. Sector
        // 2 starts at 1500, and sector 4 spans only -4 to 4.
        Assert.Equal([1ul, 3], NeighborhoodPolicy.ChooseDistant(spatial, new(50, 0, 0), 4).Select(d => d.Sector.Hash));
        Assert.Equal(0, SectorSpatialIndex.DistanceSquared(new(1, 1, 1), new Bounds3(Vector3.Zero, new(2, 2, 2))));
        // The point lies 3 past the box on X (5 against 2) and 4 below it on Y, with Z inside,
        // giving 9 + 16.
        Assert.Equal(9 + 16, SectorSpatialIndex.DistanceSquared(new(5, -4, 1), new Bounds3(Vector3.Zero, new(2, 2, 2))));
    }
}
