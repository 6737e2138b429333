/*
 * Declares async readers that load mesh surfaces, textures, masks, decal materials, world sectors
 * and meshes by a 64-bit key. The int and long limits cap the size or bytes read, and every call
 * takes a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LANVORIO.Core;

public interface IMaterialSource
{
    Task<MeshSurface> ReadSurfaceAsync(ulong mesh, CancellationToken cancellation);

    Task<TextureData> ReadTextureAsync(ulong texture, int maximumSize, CancellationToken cancellation);

    Task<MaskData> ReadMaskAsync(ulong mask, int maximumSize, CancellationToken cancellation);

    Task<DecalMaterial> ReadDecalAsync(ulong material, CancellationToken cancellation);
}

public interface IStreamingSource
{
    Task<SectorSnapshot> ReadSectorAsync(ulong hash, long maximumSourceBytes, CancellationToken cancellation);

    Task<MeshAsset> ReadMeshAsync(ulong hash, long maximumMeshBytes, long maximumSourceBytes, CancellationToken cancellation);
}
