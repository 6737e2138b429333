using System;

namespace LANVORIO.Core;

/// <param name="CpuBytes">Total CPU budget; must exceed the worker reservation</param>
/// <param name="MaximumMeshBytes">Must fit in the GPU budget and in the CPU budget left after the worker reservation</param>
public sealed record StreamingBudgets(
    long CpuBytes = 1024L << 20,
    long GpuBytes = 512L << 20,
    long WorkerReservationBytes = 384L << 20,
    long MaximumMeshBytes = 32L << 20,
    long MaximumSourceBytes = 32L << 20,
    long MaximumSectorBytes = 64L << 20,
    int MaximumSectors = 24,
    int MaximumPendingMeshes = 128,
    int MaximumWorkers = 1)
{
    /// <summary>Throws when any budget is out of range.</summary>
    public void Validate()
    {
        // All limits are checked in one pass, and the exception always names CpuBytes whichever
        // value failed.
        if (CpuBytes <= WorkerReservationBytes ||
            WorkerReservationBytes <= 0 ||
            GpuBytes <= 0 ||
            MaximumMeshBytes <= 0 ||
            MaximumMeshBytes > GpuBytes ||
            MaximumMeshBytes > CpuBytes - WorkerReservationBytes ||
            MaximumSourceBytes <= 0 ||
            MaximumSectorBytes <= 0 ||
            MaximumSectors is < 1 or > 4096 ||
            MaximumPendingMeshes is < 1 or > 4096 ||
            MaximumWorkers is < 1 or > 32)
            throw new ArgumentOutOfRangeException(nameof(CpuBytes), "Invalid streaming budgets.");
    }
}
