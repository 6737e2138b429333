// Part of the WolvenKit stand-in: what a base material hands down to its instances. The base material is the CR2W file
// at the reference's depot path, read from the archives the reader opened; its properties are the values it sets.
using WolvenKit.RED4.Archive.IO;

namespace WolvenKit.RED4.Types;

public static class MaterialReferences
{
    extension(CResourceReference<IMaterial> reference)
    {
        /// <summary>The parameters the referenced material sets; none when the archives do not hold it.</summary>
        public IEnumerable<MaterialProperty> Properties =>
            ArchiveReader.Resolve(reference.DepotPath) is CMaterialInstance material
                ? [.. material.Values.Select(pair => new MaterialProperty(pair.Key, pair.Value))]
                : [];
    }
}

/// <summary>A parameter a base material sets, named by <see cref="ToString"/>.</summary>
public sealed class MaterialProperty(CName name, IRedType value)
{
    /// <summary>The value an instance of the base material takes: the one the last of the instance and the further
    /// instances of its chain sets, else the base material's own.</summary>
    public IRedType GetValueToInherit(CMaterialInstance instance, CMaterialInstance[] chain) =>
        new[] { instance }.Concat(chain).SelectMany(material => material.Values).LastOrDefault(pair => pair.Key.Equals(name))?.Value ?? value;

    public override string ToString() => name;
}
