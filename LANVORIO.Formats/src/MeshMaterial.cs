using LANVORIO.Core;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

/// <summary>
/// One slot's surface as recorded in a mesh: its material, the template it came from, and how many parts use it.
/// </summary>
public sealed record MeshMaterialInfo(string Slot, SurfaceMaterial Material, string Template, int Parts);

/// <summary>A source asking the archive profile, for assets already inside the game.</summary>
public sealed class ArchiveMaterialSource(GameArchiveIndex index) : IMaterialSource
{
    /// <summary>
    /// Each member forwards unchanged to the index, so behaviour and errors are those of
    /// GameArchiveIndex.
    /// </summary>
    public Task<MeshSurface> ReadSurfaceAsync(ulong mesh, CancellationToken cancellation) =>
        index.ReadSurfaceAsync(mesh, cancellation);

    public Task<TextureData> ReadTextureAsync(ulong texture, int maximumSize, CancellationToken cancellation) =>
        index.ReadTextureAsync(texture, maximumSize, cancellation);

    public Task<MaskData> ReadMaskAsync(ulong mask, int maximumSize, CancellationToken cancellation) =>
        index.ReadMaskAsync(mask, maximumSize, cancellation);

    public Task<DecalMaterial> ReadDecalAsync(ulong material, CancellationToken cancellation) =>
        index.ReadDecalAsync(material, cancellation);
}
