using LANVORIO.Core;

namespace LANVORIO.Formats.CustomDecals;

/// <summary>Decals the game's archives do not hold, which the index consults for hashes it lacks.</summary>
public interface ICustomDecalSource
{
    ArchiveResource? Find(ulong hash);

    DecalMaterial? Material(ulong hash);

    TextureData? Texture(ulong hash, int maximumSize);
}
