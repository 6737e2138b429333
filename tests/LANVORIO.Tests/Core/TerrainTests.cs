/*
 * Exercises TerrainSculptor on one cell of flat ground, with a raise brush stroke and a road shape
 * that levels a corridor. FlatGround gives every loaded cell zero heights, full coverage and one
 * paint layer. Loaded loads the single origin cell that the strokes and shapes then work on.
 */
using System.Numerics;
using LANVORIO.Core.Terrain;
using Xunit;

namespace LANVORIO.Tests.Core;

public class TerrainTests
{
    // The cell whose south-west corner is the world origin.
    private static readonly TerrainCell Cell = new(TerrainCell.Origin, TerrainCell.Origin);

    /// <summary>Flat ground at height 0 over every cell.</summary>
    private sealed class FlatGround : ITerrainSource
    {
        /// <summary>
        /// Every height is zero because the float array keeps its default values, and coverage is
        /// true over all 128 by 128 samples.
        /// </summary>
        public TerrainBase Read(TerrainCell cell, CancellationToken cancellation = default) => new()
        {
            Cell = cell,
            Visual = new float[TerrainBase.Samples * TerrainBase.Samples],
            Covered = Enumerable.Repeat(true, 128 * 128).ToArray(),
            UvSpan = TerrainCell.Size,
            Paint = new TerrainPaintLayers { Width = 8, Height = 8, Span = TerrainCell.Size, Layers = [new byte[64]] },
            LayerNames = ["ground"],
        };
    }

    private static TerrainSculptor Loaded()
    {
        var sculptor = new TerrainSculptor(new FlatGround());
        sculptor.Load([Cell]);
        return sculptor;
    }

    [Fact]
    public void RaiseStrokeLiftsTheGroundAndCommitsTheCell()
    {
        var sculptor = Loaded();
        var centre = new Vector2(64, 64);
        // A stroke runs BeginStroke, Stamp, EndStroke in that order. EndStroke hands back the
        // committed cell data, keyed by the cell's string form.
        sculptor.BeginStroke(new TerrainBrush(TerrainBrushKind.Raise, Radius: 4, Strength: 1), centre);
        sculptor.Stamp(centre);
        var committed = sculptor.EndStroke();

        // The centre rises by the full strength of 1. The point (64, 80) lies 16 away, outside the
        // radius of 4, so it stays at 0.
        Assert.Equal(1f, sculptor.HeightAt(centre)!.Value, 3);
        Assert.Equal(0f, sculptor.HeightAt(new Vector2(64, 80))!.Value, 3);
        Assert.NotNull(Assert.Single(committed, c => c.Key == Cell.ToString()).Value);
    }

    [Fact]
    public void RoadShapeFlattensTheCorridorBattersItsSidesAndClearsPlants()
    {
        var sculptor = Loaded();
        // The road runs along y = 64 at height 3 from x 20 to 108 with a half-width of 4. So (64,
        // 67) still lies on the strip, and (64, 70), 6 off the line, falls on the sloped side.
        var road = new TerrainShape("r:road", [new(20, 64, 3), new(108, 64, 3)], HalfWidth: 4, Slope: 33, Margin: 1.5f, ClearPlants: true);
        sculptor.SetShapes([road]);

        // The strip sits just under the line, the batter falls from it, and the far ground is untouched.
        Assert.Equal(3f - TerrainShaping.Sink, sculptor.HeightAt(new Vector2(64, 64))!.Value, 3);
        Assert.Equal(3f - TerrainShaping.Sink, sculptor.HeightAt(new Vector2(64, 67))!.Value, 3);
        var batter = sculptor.HeightAt(new Vector2(64, 70))!.Value;
        // The side slopes from the strip down to the untouched ground, so its height falls between
        // the two.
        Assert.InRange(batter, 0.5f, 2.5f);
        Assert.Equal(0f, sculptor.HeightAt(new Vector2(64, 110))!.Value, 3);
        // Plants are cleared on the strip but not out on ground the shape never reaches.
        Assert.True(sculptor.PlantsCleared(new Vector2(64, 64)));
        Assert.False(sculptor.PlantsCleared(new Vector2(64, 110)));

        // Dropping the shape gives the ground back.
        sculptor.SetShapes([]);
        // With the shape list empty, the centre is back at 0 and the sculptor reports no effective
        // data for the cell.
        Assert.Equal(0f, sculptor.HeightAt(new Vector2(64, 64))!.Value, 3);
        Assert.Null(sculptor.Effective(Cell));
    }
}
