using System.Collections.Immutable;

namespace LANVORIO.Core;

/// <summary>A reusable material in the project's material library: a <see
/// cref="CustomMaterial"/> with the metadata a library needs.</summary>
public sealed record MaterialAsset(string Id, string Name, CustomMaterial Material)
{
    /// <summary>A grouping label for the library tree.</summary>
    public string Category { get; init; } = "";

    /// <summary>Free tags for the material.</summary>
    public ImmutableArray<string> Tags { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>Where the material came from, or <c>""</c> when that is not set.</summary>
    public string Source { get; init; } = "";

    /// <summary>When it was created and when it last changed.</summary>
    public DateTimeOffset Created { get; init; }
    /// <summary>
    /// Set by whoever creates or edits the asset; the record itself never fills either time in, so
    /// both stay at their default until then.
    /// </summary>
    public DateTimeOffset Modified { get; init; }

    /// <summary>
    /// Starts at 1 for a new asset; nothing here raises it, so a caller bumps it with a "with" copy
    /// on each change.
    /// </summary>
    public int Version { get; init; } = 1;

    /// <summary>A fresh <see cref="CustomMeshPaths"/>-style file id, safe as a folder name.</summary>
    public static string NewId(string name) => CustomMeshPaths.NewId(name, "material");

    /// <summary>True for an id that is safe as a file name (the same test as a custom mesh's
    /// id).</summary>
    public static bool IsValidId(string id) => CustomMeshPaths.IsValidId(id);
}
