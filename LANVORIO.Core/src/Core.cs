/*
 * Declares immutable positional records that carry named variant data and streaming counters; as
 * records, two instances whose field values are all equal compare equal.
 */
namespace LANVORIO.Core;

public sealed record VariantContent(string Name, int Range, Bounds3 Box, int Objects);

public sealed record NearbyVariant(string Name, int Objects, float Distance);

/// <summary>
/// Holds one snapshot of streaming counters; byte sizes and job totals are long, so they can hold
/// values beyond the range of int.
/// </summary>
public sealed record StreamingMetrics(
    long Revision,
    long Generation,
    int DesiredSectors,
    int ResidentSectors,
    int PendingSectors,
    int PendingMeshes,
    int DeferredMeshes,
    int ActiveWorkers,
    long SectorBytes,
    long MeshBytes,
    long WorkerReservedBytes,
    long GpuReservedBytes,
    int CachedMeshes,
    long CompletedJobs,
    long CancelledJobs,
    long RejectedStaleResults,
    long EvictedMeshes,
    int Diagnostics);
