namespace LANVORIO.Studio.Viewport;

/// <summary>
/// One shape holds both the frame-interval and the CPU-frame figures of a RouteReport.
/// </summary>
public sealed record FrameStatistics(
    int Frames,
    double Seconds,
    double MeanMs,
    double P50Ms,
    double P95Ms,
    double P99Ms,
    double MaxMs,
    int Over33Ms,
    int Over50Ms,
    int Over100Ms);

/// <summary>
/// The last five parameters are optional; an omitted figure reads as null or zero, the same as a
/// measured zero.
/// </summary>
public sealed record RouteReport(
    FrameStatistics FrameIntervals,
    FrameStatistics CpuFrame,
    double DistanceMeters,
    long PeakPrivateBytes,
    long PeakManagedBytes,
    long PeakMeshGpuBytes,
    long PeakStreamingCpuBytes,
    int PeakPendingMeshes,
    int PeakDeferredMeshes,
    int PeakResidentSectors,
    long CacheHits,
    double GcPauseMs,
    int Gen2Collections,
    int PeakVisible,
    string Adapter,
    int ViewportWidth,
    int ViewportHeight,
    GcBreakdown? Gc = null,
    double AllocatedMegabytes = 0,
    long PeakCommittedBytes = 0,
    double PeakMemoryLoadPercent = 0,
    object? Allocations = null);

/// <summary>The garbage-collection pauses of a route, per kind of collection, as GcPauses counts them.</summary>
public sealed record GcBreakdown(
    int Ephemeral,
    double EphemeralMs,
    int Background,
    double BackgroundMs,
    int Blocking,
    double BlockingMs,
    double MaxPauseMs);
