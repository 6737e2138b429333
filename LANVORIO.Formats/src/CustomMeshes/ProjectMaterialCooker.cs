/*
 * Cooks one project material into game files. Each of the material's own textures is found in the
 * material store, fitted to a power-of-two size by TextureFiles.Fit, passed through its Prepare
 * step and encoded by XbmWriter. The material instance is then built so that it points at those
 * same per-channel texture paths, and CustomCr2w serializes it. The instance file goes first in
 * the returned list, ahead of the textures.
 */
using LANVORIO.Core;
using LANVORIO.Formats.CustomMeshes;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats.CustomMeshes;

/// <summary>
/// Turns a project's authored <see cref="ProjectMaterial"/> into the game's .mt +
/// per-channel .xbm files.
/// </summary>
public static class ProjectMaterialCooker
{
    /// <summary>
    /// Largest texture side the cooker writes.
    /// </summary>
    public const int MaxTextureSize = 2048;

    public static IReadOnlyList<CookedFile> Cook(
        Guid project, ProjectMaterial material, MaterialStore? store, CancellationToken cancellation = default)
    {
        var files = new List<CookedFile>();
        foreach (var texture in MaterialInstances.OwnTextures(material.Material))
        {
            cancellation.ThrowIfCancellationRequested();
            var source = store?.TexturePath(texture.File);
            // A null store and a store without the file both stop the cook with
            // FileNotFoundException, so a partial list is never returned.
            if (source is null)
                throw new FileNotFoundException(
                    $"Material \"{material.Name}\": its texture {texture.File} is not in this computer's material store (Materials\\textures).");
            var image = texture.Prepare(TextureFiles.Fit(TextureFiles.Load(source), MaxTextureSize));
            files.Add(new CookedFile(MaterialPaths.Texture(project, material, texture.Channel),
                XbmWriter.Write(image, texture.Kind(image))));
        }

        var instance = MaterialInstances.Build(material.Material,
            (channel, _) => MaterialPaths.Texture(project, material, channel));
        files.Insert(0, new CookedFile(MaterialPaths.Instance(project, material), CustomCr2w.Write(instance)));
        return files;
    }
}
