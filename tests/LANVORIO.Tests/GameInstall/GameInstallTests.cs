/*
 * Checks the archive readers against the synthetic install that TestGame opens, comparing each
 * result with the paths and counts the stub install declares. Each test opens its own index with
 * using, so the index is disposed when the test ends. The catalog and mesh tests give their caches
 * a fresh scratch directory, so hit counts start at zero and a repeated request must be served
 * from the cache. The sound test does not go through the index: it opens its reader on the install
 * directory itself.
 */
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Formats.GameAudio;
using LANVORIO.Formats.Navigation;
using LANVORIO.Formats.Terrain;
using LANVORIO.Formats.Traffic;
using Xunit;
using Install = LANVORIO.Stubs.GameInstall;

namespace LANVORIO.Tests.GameInstall;

/// <summary>The project's readers on the synthetic install: index, world catalog, sectors, meshes and sounds.</summary>
public sealed class GameInstallTests
{
    [Fact]
    public async Task IndexListsTheWorldItsSectorsAndMeshes()
    {
        using var index = await TestGame.OpenAsync();
        // Assert.Single fails unless the install lists exactly one world, and then hands that
        // world back so its path can be compared.
        Assert.Equal(Install.WorldPath, Assert.Single(index.Worlds).Path);
        Assert.Contains(index.Sectors, s => s.Path == Install.PlazaSector);
        Assert.Contains(index.Meshes, m => m.Path == Install.CrateMesh);
    }

    [Fact]
    public async Task CatalogHoldsTheBlocksAndSectorsAndIsReusedFromTheCache()
    {
        using var index = await TestGame.OpenAsync();
        var cache = new SnapshotCache(TestGame.Scratch());
        // The cache starts empty in a new scratch directory, so this first load cannot be a hit.
        var catalog = await index.LoadWorldCatalogCachedAsync(index.Worlds[0].Hash, cache);
        Assert.Empty(catalog.Diagnostics);
        Assert.Equal(2, catalog.Blocks.Length);
        // The comparison is ordered: the catalog must give plaza, street and shop in exactly that
        // sequence.
        Assert.Equal([Install.PlazaSector, Install.StreetSector, Install.ShopSector], catalog.Descriptors.Select(d => d.Sector.Path));
        Assert.All(catalog.Descriptors, d => Assert.True(NeighborhoodPolicy.SupportsRuntime(d)));
        // The same world hash is loaded again with the same cache, and only this call can count as
        // a hit, so Hits must be exactly 1.
        await index.LoadWorldCatalogCachedAsync(index.Worlds[0].Hash, cache);
        Assert.Equal(1, cache.Hits);
    }

    [Fact]
    public async Task SectorGivesItsPlacementsWithTheirMeshes()
    {
        using var index = await TestGame.OpenAsync();
        // The sector cache gets its own scratch directory, separate from the one passed as the
        // general cache directory.
        var source = new CachedStreamingSource(index, TestGame.Scratch(), sectorDirectory: TestGame.Scratch());
        var sector = await source.ReadSectorAsync(GameArchiveIndex.ResourceHash(Install.PlazaSector), 96L << 20, default);
        Assert.NotNull(sector);
        // Placements without a mesh, such as the decal and the entity, are filtered out first; the
        // crate is listed twice because two placements use it, and the order must match.
        Assert.Equal([Install.CrateMesh, Install.CrateMesh, Install.PillarMesh, Install.Cell.MeshPath],
            sector.Placements.Where(p => p.Mesh is not null).Select(p => p.Mesh!.Path));
        Assert.Contains(sector.Placements, p => p.Decal is not null);
        Assert.Single(sector.CollisionActors);
        // The kiosk must be the sector's only entity placement, and its appearance "red" must also
        // reach the one part's MeshReference along with the kiosk mesh's hash and path.
        var kiosk = Assert.Single(sector.Placements, p => p.Entity is not null);
        Assert.Equal("red", kiosk.Entity!.Appearance);
        Assert.Equal(new MeshReference(GameArchiveIndex.ResourceHash(Install.KioskMesh), Install.KioskMesh, "red"), Assert.Single(kiosk.EntityParts).Mesh);
    }

    [Fact]
    public async Task DoorDeviceResolvesToItsMovingLeafAndSetup()
    {
        using var index = await TestGame.OpenAsync();
        // Reads straight from the index, with no streaming source or cache in between.
        var sector = await index.LoadSectorAsync(GameArchiveIndex.ResourceHash(Install.ShopSector));
        var door = Assert.Single(sector.Placements, p => p.Entity is not null);
        Assert.Equal("AUTOMATIC", door.Entity!.Door.DoorType);
        Assert.True(Assert.Single(door.EntityParts).Moving);
    }

    [Fact]
    public async Task TerrainNavigationAndTrafficReadFromTheInstall()
    {
        using var index = await TestGame.OpenAsync();
        var ground = new ArchiveTerrainSource(index).Read(Install.Cell);
        Assert.NotNull(ground);
        // Assert.True is passed as a method group, so every entry in Covered must be true.
        Assert.All(ground.Covered, Assert.True);
        Assert.Equal(2, ground.LayerNames.Length);
        var block = GameNavigation.Read(index, Install.NavBlock.Agent, Install.NavBlock.X, Install.NavBlock.Y);
        Assert.Equal(2, Assert.Single(block.Tiles).Tile.GroundCount);
        var traffic = TrafficNetwork.Load(index);
        Assert.Equal(2, traffic.Count);
        // Of the network's two entries, entry 0 must report entry 1 as its twin.
        Assert.Equal(1, traffic.TwinOf(0));
    }

    [Fact]
    public async Task MeshIsWarmedIntoTheCacheOnce()
    {
        using var index = await TestGame.OpenAsync();
        var source = new CachedStreamingSource(index, TestGame.Scratch());
        var crate = GameArchiveIndex.ResourceHash(Install.CrateMesh);
        // The first warm converts the mesh and returns true; the second finds it already cached
        // and returns false.
        Assert.True(await source.WarmMeshAsync(crate, 96L << 20, default));
        Assert.False(await source.WarmMeshAsync(crate, 96L << 20, default));
        // 96L << 20 is 96 MiB and is passed in the same position as in the warm calls; across both
        // warms and this read, exactly one cache hit is counted.
        var mesh = await source.ReadMeshAsync(crate, long.MaxValue, 96L << 20, default);
        Assert.Equal(1, source.CacheHits);
        // Three indices make one triangle, so the crate's single part must hold 36 indices, or 12
        // triangles.
        Assert.Equal(12, Assert.Single(mesh.Parts).Indices.Length / 3);
    }

    [Fact]
    public void GameSoundsListTheEventsWithTheirTakes()
    {
        using var sounds = GameSounds.Open(TestGame.Directory);
        // The install's event names, each paired with its media count, must match the reader's
        // events and their variation counts, in the same order.
        Assert.Equal(Install.SoundEvents.Select(e => (e.Name, e.Media.Length)), sounds.Events.Select(e => (e.Name, e.Variations)));
        // Seeding Random with 1 makes the choice of take the same on every run.
        var plan = sounds.Plan(Install.SoundEvents[0].Name, new Random(1));
        Assert.NotNull(plan);
        // The plan must hold exactly one clip, and decoding that clip's media must give at least
        // one sample.
        Assert.True(sounds.Decode(Assert.Single(plan.Clips).Media).Samples.Length > 0);
    }
}
