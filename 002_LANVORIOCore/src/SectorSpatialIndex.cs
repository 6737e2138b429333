using System.Numerics;

namespace LANVORIO.Core;

/// <summary>Streaming descriptors indexed by their game bounds.</summary>
public sealed class SectorSpatialIndex
{
    public readonly record struct Result(IReadOnlyList<StreamingDescriptor> Candidates);

    public SectorSpatialIndex(IEnumerable<StreamingDescriptor> descriptors) => throw new NotImplementedException();

    public int Count => throw new NotImplementedException();

    public Result Query(Vector3 position, float radius, int maximum, Func<StreamingDescriptor, bool>? supports = null) =>
        throw new NotImplementedException();

    public static double DistanceSquared(Vector3 point, Bounds3 bounds) => throw new NotImplementedException();
}
