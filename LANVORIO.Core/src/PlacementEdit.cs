/*
 * Describes one edit to a placement: an optional new transform, a deletion flag and disabled shape
 * indices.
 */
using System.Collections.Immutable;
namespace LANVORIO.Core;

public sealed record PlacementEdit(SourceAnchor Source, PlacementTransform? Transform = null, bool Deleted = false)
{
  public ImmutableArray<int> DisabledShapes { get; init; } = [];
}
