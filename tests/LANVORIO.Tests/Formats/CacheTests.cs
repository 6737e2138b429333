/*
 * Checks the two disk caches. The converted mesh cache must round-trip a mesh and throw away an
 * entry whose bytes were damaged. The texture cache must keep textures and masks under separate
 * keys, so neither can be read as the other. Each test works in a uniquely named temp directory,
 * which Dispose removes if it was created.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats;
using Xunit;

namespace LANVORIO.Tests.Formats;

public class CacheTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "lanvorio-cache-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task MeshCacheServesWhatItStoredAndDropsADamagedEntry()
    {
        var cache = new ConvertedMeshCache(_directory);
        // Initialized has to complete before anything is stored or read.
        await cache.Initialized;
        var source = new ResourceProvenance(7, @"base\box.mesh", "basegame.archive", new string('A', 40), 100);
        var mesh = new MeshAsset(@"base\box.mesh", "sha", [new MeshPart("box", 1, [new MeshVertex(Vector3.One, Vector3.UnitZ)], [0, 0, 0]) { OneSided = true }],
            new Bounds3(Vector3.Zero, Vector3.One), "basegame.archive", 1) { ObjectType = MeshAsset.RoadObject };

        // Stores under the provenance, then reads back with the same provenance to get the entry.
        await cache.StoreAsync(source, mesh);
        var read = await cache.ReadAsync(source, 1 << 20);

        Assert.NotNull(read);
        Assert.Equal(mesh.Parts[0].Vertices, read.Parts[0].Vertices);
        Assert.Equal(mesh.Parts[0].Indices, read.Parts[0].Indices);
        // The OneSided flag and the road object type come back as well as the geometry.
        Assert.True(read.Parts[0].OneSided);
        Assert.Equal(MeshAsset.RoadObject, read.ObjectType);

        var file = Directory.GetFiles(cache.Directory, "*.meshcache").Single();
        var bytes = File.ReadAllBytes(file);
        // XOR with 0xFF flips all bits of the byte 40 from the end, so the stored content surely
        // changes.
        bytes[^40] ^= 0xFF;
        File.WriteAllBytes(file, bytes);
        // The damaged entry reads as a miss, is counted in CorruptEntries, and its file is
        // deleted.
        Assert.Null(await cache.ReadAsync(source, 1 << 20));
        Assert.Equal(1, cache.CorruptEntries);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void TextureCacheKeepsTexturesAndMasksApart()
    {
        var cache = new TextureDiskCache(_directory, 0);
        // The two keys differ only in the mask flag.
        string texture = TextureDiskCache.Key(9, new string('B', 40), 256, false), mask = TextureDiskCache.Key(9, new string('B', 40), 256, true);
        // Two mips: 16 bytes for 2 by 2 RGBA8 and 4 bytes for 1 by 1.
        cache.Store(texture, new TextureData(2, 2, TextureEncoding.Rgba8, true, [new byte[16], new byte[4]], [8, 4]));
        // The 12 bytes fill 2 by 2 pixels of 3 bytes each, numbered 0 to 11 so the order can be
        // checked.
        cache.Store(mask, new MaskData(2, 2, 3, [.. Enumerable.Range(0, 12).Select(i => (byte)i)]));

        var readTexture = cache.ReadTexture(texture);
        Assert.Equal((2, 2, true, 2), (readTexture!.Width, readTexture.Height, readTexture.Srgb, readTexture.Mips.Length));
        Assert.Equal(Enumerable.Range(0, 12).Select(i => (byte)i), cache.ReadMask(mask)!.Pixels);
        // Reading a key as the wrong kind returns null.
        Assert.Null(cache.ReadMask(texture));
        Assert.Null(cache.ReadTexture(mask));
    }
}
