/*
 * Record of part, vertex and triangle counts, error figures and topology match against a
 * reference.
 */
namespace LANVORIO.Formats;

public sealed record ReferenceComparison(
    string Reference,
    int Parts,
    int Vertices,
    int Triangles,
    float MaxPositionError,
    float BoundsError,
    bool TopologyMatches);
