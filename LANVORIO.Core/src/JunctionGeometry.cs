using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>
/// A junction of road arms around a center point.
/// </summary>
public sealed record Junction(
    string Key,
    Vector3 Center,
    ImmutableArray<JunctionArm> Arms,
    float Radius)
{
    /// <summary>
    /// Defaults to empty so a junction built without beds never holds a default (uninitialized)
    /// ImmutableArray.
    /// </summary>
    public ImmutableArray<JunctionBed> Beds { get; init; } = ImmutableArray<JunctionBed>.Empty;
    public JunctionStyle Style { get; init; } = JunctionStyle.Default;
}

/// <summary>
/// Per-road gaps punched in road lines where they pass through a junction.
/// </summary>
public sealed record JunctionPlan(
    ImmutableArray<Junction> Junctions,
    ImmutableDictionary<string, ImmutableArray<(float a, float b)>> Gaps)
{
    /// <summary>
    /// Shared instance with no junctions and no gaps; GapsOf on it returns empty for any road.
    /// </summary>
    public static readonly JunctionPlan Empty =
        new(ImmutableArray<Junction>.Empty,
            ImmutableDictionary<string, ImmutableArray<(float, float)>>.Empty);

    /// <summary>
    /// Returns an empty array rather than throwing when the road has no entry, so callers can
    /// iterate without checking; a null roadId still throws from the dictionary lookup.
    /// </summary>
    public ImmutableArray<(float a, float b)> GapsOf(string roadId) =>
        Gaps.TryGetValue(roadId, out var g) ? g : ImmutableArray<(float, float)>.Empty;
}
