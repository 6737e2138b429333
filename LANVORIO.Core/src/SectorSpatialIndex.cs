using System.Numerics;

namespace LANVORIO.Core;

/// <summary>Streaming descriptors indexed by their game bounds.</summary>
public sealed class SectorSpatialIndex
{
    public readonly record struct Result(IReadOnlyList<StreamingDescriptor> Candidates);

    /// <summary>
    /// One run per level, sorted by Min.X, with the widest box of the run: sectors of one level
    /// have similar sizes, so a query only scans the run between X - radius - widest and
    /// X + radius.
    /// </summary>
    private readonly (StreamingDescriptor[] Sorted, float Widest)[] _levels;

    /// <summary>Descriptors without valid bounds have no place and are left out.</summary>
    public SectorSpatialIndex(IEnumerable<StreamingDescriptor> descriptors)
    {
        _levels = [.. descriptors.Where(d => d.HasValidBounds).GroupBy(d => d.Level).Select(g =>
        {
            var sorted = g.OrderBy(d => d.GameBounds.Min.X).ToArray();
            return (sorted, sorted.Max(d => d.GameBounds.Max.X - d.GameBounds.Min.X));
        })];
        Count = _levels.Sum(l => l.Sorted.Length);
    }

    public int Count { get; }

    /// <summary>
    /// The descriptors whose box is within <paramref name="radius"/> of the position (radius 0:
    /// the boxes that contain it) and that pass <paramref name="supports"/>, nearest first, at
    /// most <paramref name="maximum"/>.
    /// </summary>
    public Result Query(Vector3 position, float radius, int maximum, Func<StreamingDescriptor, bool>? supports = null)
    {
        radius = Math.Max(0, radius);
        double squared = (double)radius * radius;
        var found = new List<(StreamingDescriptor Descriptor, double Distance)>();
        foreach (var (sorted, widest) in _levels)
        {
            float from = position.X - radius - widest, to = position.X + radius;
            // The first box whose Min.X reaches the window.
            int low = 0, high = sorted.Length;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (sorted[middle].GameBounds.Min.X < from) low = middle + 1; else high = middle;
            }
            for (int i = low; i < sorted.Length && sorted[i].GameBounds.Min.X <= to; i++)
            {
                var d = sorted[i];
                double distance = DistanceSquared(position, d.GameBounds);
                if (distance <= squared && (supports is null || supports(d))) found.Add((d, distance));
            }
        }
        return new(found.OrderBy(f => f.Distance).ThenBy(f => f.Descriptor.Sector.Hash)
            .Take(Math.Max(0, maximum)).Select(f => f.Descriptor).ToArray());
    }

    /// <summary>Squared distance from a point to the nearest point of a box; 0 inside it.</summary>
    public static double DistanceSquared(Vector3 point, Bounds3 bounds)
    {
        double x = Math.Max(0, Math.Max(bounds.Min.X - point.X, point.X - bounds.Max.X));
        double y = Math.Max(0, Math.Max(bounds.Min.Y - point.Y, point.Y - bounds.Max.Y));
        double z = Math.Max(0, Math.Max(bounds.Min.Z - point.Z, point.Z - bounds.Max.Z));
        return x * x + y * y + z * z;
    }
}
