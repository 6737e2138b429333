/*
 * Runs the cache worker in-process against the synthetic install, with a scratch state directory,
 * and expects exit code 0. It then inspects what the worker left under Cache: one catalog file,
 * one file for each of the three sectors, and a converted mesh for each of the four meshes those
 * sectors place. Each mesh is looked up by the index's provenance for its resource hash.
 */
using LANVORIO.Formats;
using LANVORIO.Studio;
using LANVORIO.Tests.GameInstall;
using Xunit;
using Install = LANVORIO.Stubs.GameInstall;

namespace LANVORIO.Tests.Studio;

[Collection("Studio")]
public sealed class CacheWorkerTests
{
    [Fact]
    public async Task WorkerCachesTheCatalogEverySectorAndEveryMeshTheyPlace()
    {
        var state = TestGame.Scratch();

        Assert.Equal(0, CacheWorker.Run(["--cache-worker", "--game", TestGame.Directory, "--state-dir", state]));

        var cache = Path.Combine(state, "Cache");
        Assert.Single(Directory.GetFiles(Path.Combine(cache, "Catalog-v1")));
        Assert.Equal(3, Directory.GetFiles(Path.Combine(cache, "Sectors-v1")).Length);
        using var index = await TestGame.OpenAsync();
        var meshes = new ConvertedMeshCache(Path.Combine(cache, "Meshes-v1"));
        Assert.All([Install.CrateMesh, Install.PillarMesh, Install.KioskMesh, Install.DoorMesh],
            mesh => Assert.True(meshes.Contains(index.Provenance(GameArchiveIndex.ResourceHash(mesh)))));
    }
}
