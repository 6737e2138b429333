using System.Numerics;
using LANVORIO.Core.Navigation;
using Xunit;
using static LANVORIO.Tests.Core.NavigationTests;
using Install = LANVORIO.Stubs.GameInstall;

namespace LANVORIO.Tests.Studio;

[Collection("Studio")]
public sealed class NavigationJobTests
{
    /// <summary>The place in the install's navigation tile (0, 0, 32.4 m square on the origin) the zones go to.</summary>
    private static readonly Vector3 Spot = new(16, 16, 0);

    /// <summary>The people's tile at the origin as the project now has it: the baked one, or the game's.</summary>
    private static async Task<(NavTile Current, bool Project)> TileAsync(StudioHarness studio)
    {
        var (_, current, _, project) = Assert.Single(await studio.Session.NavigationTilesAsync(Install.NavBlock.Agent, 0, 0));
        return (current, project);
    }

    private static Task SettledAsync(StudioHarness studio) =>
        studio.UntilAsync(() => studio.Session.NavigationSettled, 30);

    [Fact]
    public async Task AZoneAddedHasItsTilesBakedAndARebuildBakesThemAgain()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;

        var id = s.AddNavZoneAt(NavZoneKind.Rebuild, Spot);

        Assert.NotNull(id);
        Assert.Equal(id, s.SelectedNavZoneId);
        Assert.Equal(NavZoneKind.Rebuild, s.Document.NavZones[id].Kind);
        await SettledAsync(studio);
        Assert.Null(s.NavigationError);
        var (baked, project) = await TileAsync(studio);
        Assert.True(project);
        Assert.NotNull(AreaAt(baked, new(Spot.X, Spot.Y)));

        Assert.True(s.RebuildNavigation() > 0);
        Assert.False(s.NavigationSettled);
        await SettledAsync(studio);
        Assert.Null(s.NavigationError);
        Assert.True((await TileAsync(studio)).Project);
    }

    [Fact]
    public async Task TheZonesKindDecidesWhatTheFloorUnderItBecomes()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var before = (await TileAsync(studio)).Current;
        Assert.Equal(NavArea.Regular, AreaAt(before, new(Spot.X, Spot.Y)));
        Vector2 outside = new(28, 4);

        // A kind of ground (cover, as a new one is): the floor inside takes the zone's area, the floor beside it stays
        // as it was.
        var id = s.AddNavZoneAt(NavZoneKind.Area, Spot)!;
        Assert.Equal(NavArea.Cover, s.Document.NavZones[id].Area);
        await SettledAsync(studio);
        var (tile, project) = await TileAsync(studio);
        Assert.True(project);
        Assert.Equal(NavArea.Cover, AreaAt(tile, new(Spot.X, Spot.Y)));
        Assert.Equal(NavArea.Regular, AreaAt(tile, outside));

        // Blocked: the floor inside is gone.
        Assert.True(s.UpdateNavZone(s.Document.NavZones[id] with { Kind = NavZoneKind.Block }));
        await SettledAsync(studio);
        tile = (await TileAsync(studio)).Current;
        Assert.Null(AreaAt(tile, new(Spot.X, Spot.Y)));
        Assert.Equal(NavArea.Regular, AreaAt(tile, outside));

        // The zone gone, the game's own tile is back.
        Assert.True(s.DeleteNavZones([id]));
        await SettledAsync(studio);
        Assert.False((await TileAsync(studio)).Project);
    }
}
