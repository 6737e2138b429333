using System.Numerics;
using LANVORIO.Core.Terrain;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Xunit;
using static LANVORIO.Tests.Studio.StudioHarness;
using Install = LANVORIO.Stubs.GameInstall;

namespace LANVORIO.Tests.Studio;

[Collection("Studio")]
public sealed class TerrainJobTests
{
    /// <summary>A Studio on the install looking down on the terrain cell, with a crate of the project standing on the
    /// ground at <paramref name="crate"/>; its id.</summary>
    private static async Task<(StudioHarness Studio, string Crate)> GroundWithCrateAsync(Vector3 crate)
    {
        var studio = await StudioHarness.StartAsync();
        await studio.LookDownOnTheGroundAsync();
        return (studio, await studio.AddCrateAsync(crate));
    }

    private static float Height(StudioHarness studio, string id) => studio.Session.Document.GetObject(id).Transform.Position.Z;

    [Fact]
    public async Task StrokeRaisesTheGroundAndTheObjectOnItFollows()
    {
        var (studio, crate) = await GroundWithCrateAsync(Ground(40, 40));
        using var _ = studio;
        var s = studio.Session;
        Assert.True(s.TerrainObjectsFollow);
        s.TerrainBrush = new TerrainBrush(TerrainBrushKind.Raise, 8f, 3f, 0.35f);
        studio.View.Tool = EditorTool.Terrain;

        // The pointer is put beside the crate until the ground under it is read (as the bridge's drag does), then the
        // brush is held down there.
        var at = studio.PixelOf(Ground(41, 40));
        await studio.UntilAsync(() => { studio.View.SimulatePointer(at); return s.TerrainCursor is not null; });
        Assert.True(studio.View.SimulateTerrainButton(true, false));
        studio.Frames(20);
        Assert.True(studio.View.SimulateTerrainButton(false, false));

        var raised = s.Terrain!.HeightAt(new Vector2(40, 40))!.Value - Ground(40, 40).Z;
        Assert.True(raised > 0.05f, $"raised {raised}");
        Assert.Equal(1, s.LastTerrainFollowers);
        Assert.Equal(Ground(40, 40).Z + raised, Height(studio, crate), 0.05f);
        Assert.Equal(1, s.TerrainSummary().Edited);
        // The cell is drawn with its sculpted preview.
        await studio.UntilAsync(() => s.TerrainSurfaces.ContainsKey(StudioSession.TerrainMeshHash(Install.Cell)));

        // Ground and crate come back together: the stroke is one undo step.
        s.Undo();
        Assert.Equal(Ground(40, 40).Z, Height(studio, crate), 0.01f);
        Assert.Equal(0, s.TerrainSummary().Total);
    }

    [Fact]
    public async Task OnlyObjectsOnMovedGroundFollowAndOnlyWhenFollowingIsOn()
    {
        var (studio, crate) = await GroundWithCrateAsync(Ground(40, 40));
        using var _ = studio;
        var s = studio.Session;
        var raise = new TerrainBrush(TerrainBrushKind.Raise, 4f, 3f, 0.35f);
        s.Terrain!.ReadCell(Install.Cell);

        // A stroke far from the crate leaves it where it stands.
        Assert.True(s.TerrainStroke(raise, [new(80, 80)], 1f) > 0);
        Assert.Equal(0, s.LastTerrainFollowers);
        Assert.Equal(Ground(40, 40).Z, Height(studio, crate), 0.01f);

        // Under the crate, with following off, the ground rises alone.
        s.TerrainObjectsFollow = false;
        Assert.True(s.TerrainStroke(raise, [new(40, 40)], 1f) > 0);
        Assert.Equal(0, s.LastTerrainFollowers);
        Assert.Equal(Ground(40, 40).Z, Height(studio, crate), 0.01f);
        Assert.True(s.Terrain.HeightAt(new Vector2(40, 40)) > Ground(40, 40).Z + 0.05f);
    }

    [Fact]
    public async Task AHoleIsDrilledOnlyWhereTheHoleBrushWent()
    {
        var (studio, _) = await GroundWithCrateAsync(Ground(40, 40));
        using var __ = studio;
        var s = studio.Session;
        s.Terrain!.ReadCell(Install.Cell);

        s.TerrainStroke(new TerrainBrush(TerrainBrushKind.Raise, 4f, 3f, 0.35f), [new(80, 80)], 1f);
        Assert.Equal((1, 1, 0), (s.TerrainSummary().Total, s.TerrainSummary().Edited, s.TerrainSummary().Holes));

        s.TerrainStroke(new TerrainBrush(TerrainBrushKind.Hole, 2f, 1f, 1f), [new(20, 20)], 1f);
        Assert.Equal(1, s.TerrainSummary().Holes);
        Assert.True(s.Terrain.IsHole(new Vector2(20, 20)));
        Assert.False(s.Terrain.IsHole(new Vector2(80, 80)));
        // A ray straight down through the hole finds no ground there; beside it, it does.
        Assert.Null(s.Terrain.Raycast(new(20.5f, 20.5f, 30), -Vector3.UnitZ, 100));
        Assert.NotNull(s.Terrain.Raycast(new(30, 30, 30), -Vector3.UnitZ, 100));
    }
}
