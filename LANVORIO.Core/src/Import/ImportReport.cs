using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core.Import;

/// <summary>
/// What an import actually did: how much it added, how much editing it
/// carried over or left out, and which shapes it skipped.
/// </summary>
public sealed record ImportReport(string Format, string Name)
{
    /// <summary>
    /// Static geometry added; with the six counts below it sums into Added.
    /// </summary>
    public int Meshes { get; init; }

    /// <summary>Dynamic props from the entity catalogue.</summary>
    public int Entities { get; init; }
    public int Lights { get; init; }
    public int Decals { get; init; }
    public int Effects { get; init; }
    public int Collisions { get; init; }
    public int Occluders { get; init; }

    /// <summary>Geometry the import removed.</summary>
    public int Deleted { get; init; }

    /// <summary>Geometry the import moved.</summary>
    public int Moved { get; init; }

    /// <summary>Edits to things that already exist in the game, left out of the import.</summary>
    public int EditsLeftOut { get; init; }

    /// <summary>Resources the import could not find, and how many uses of each were left out.</summary>
    public ImmutableSortedDictionary<string, int> MissingResources { get; init; } =
        ImmutableSortedDictionary<string, int>.Empty;

    /// <summary>Shapes the importer has no rule for, and how many were left out.</summary>
    public ImmutableSortedDictionary<string, int> Skipped { get; init; } =
        ImmutableSortedDictionary<string, int>.Empty;

    /// <summary>How a non-fatal problem was handled.</summary>
    public ImmutableArray<string> Notes { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>What the importer created in the scene.</summary>
    public ImmutableArray<string> Created { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>Where the imported content is centred, when known.</summary>
    public Vector3? Centre { get; init; }

    /// <summary>Everything the import added.</summary>
    public int Added => Meshes + Entities + Lights + Decals + Effects + Collisions + Occluders;

    /// <summary>
    /// Counts uses left out for missing resources only; shapes in Skipped and EditsLeftOut are not
    /// included.
    /// </summary>
    public int LeftOut => MissingResources.Values.Sum();

    /// <summary>
    /// Only added, deleted and moved geometry count; a report with only notes, skips or left-out
    /// edits still reads as empty.
    /// </summary>
    public bool Empty => Added == 0 && Deleted == 0 && Moved == 0;
}
