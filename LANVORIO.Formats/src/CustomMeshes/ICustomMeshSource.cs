using LANVORIO.Core;

namespace LANVORIO.Formats.CustomMeshes;

/// <summary>Meshes the game's archives do not hold, which the index consults for hashes it lacks.</summary>
public interface ICustomMeshSource
{
    bool Has(ulong hash);

    ArchiveResource? Find(ulong hash);

    MeshAsset LoadMesh(ulong hash, int surfaces, CancellationToken cancellation, Func<CustomMaterial, bool>? oneSided = null);
}
