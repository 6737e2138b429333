namespace LANVORIO.Export;

/// <summary>What an Open77 publish wrote: the resource folder and name, its new version, the
/// required mod the package is preloaded as, the package with its SHA-256 and size (empty for a
/// sounds-only resource), the package entries, whether the resource was created, and what the
/// server configuration around it still needs.</summary>
public sealed record Open77ResourceReport(
    string ResourceDirectory,
    string ResourceName,
    string Version,
    string RequiredMod,
    string PackagePath,
    string Sha256,
    long PackageBytes,
    IReadOnlyList<string> PackageEntries,
    bool Created,
    IReadOnlyList<string> ServerNotes)
{
    /// <summary>The custom sound emitters the resource plays.</summary>
    public int Sounds { get; init; }

    /// <summary>The sound files published in the resource, relative to it.</summary>
    public string[] SoundFiles { get; init; } = [];
}
