/*
 * Immutable records describe a generated world: its block path, generated resources, authored
 * object placements, and road segments with mesh, origin, frame matrices and a deformed box.
 */
using System.Numerics;
using LANVORIO.Core;

namespace LANVORIO.Formats;

public sealed record AuthoredResourceLocation(
    string ObjectId,
    string SectorPath,
    int PlacementIndex,
    ulong PlacementId);

public sealed record GeneratedWorld(
    string BlockPath,
    GeneratedResource[] Resources,
    AuthoredResourceLocation[] Objects);

public sealed record AuthoredRoadSegment(
    string Id,
    string Name,
    MeshReference Mesh,
    Vector3 Origin,
    System.Collections.Immutable.ImmutableArray<Matrix4x4> Frames,
    Bounds3 DeformedBox)
{
    public bool Cable { get; init; }
    public float Length { get; init; }
    /// <summary>
    /// Nullable, so a segment can have no streaming distance; it stays null unless an initializer
    /// sets it.
    /// </summary>
    public float? StreamingDistance { get; init; }
}
