using System.Diagnostics;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Render;
using LANVORIO.Studio.Session;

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

/// <summary>
/// A scripted flight for measuring the viewport: the camera goes along points in game coordinates
/// at a steady speed, looking down by <c>pitch</c> radians and swinging <c>sweep</c> radians to
/// either side every <c>period</c> seconds, while every frame's interval, CPU time and the
/// memory and streaming peaks are kept for the <see cref="RouteReport"/>.
/// </summary>
internal sealed class RouteProfiler
{
    private readonly Vector3[] _points;
    private readonly float _speed, _sweep, _period, _pitch, _length;
    private readonly List<double> _intervals = [], _cpu = [];
    private readonly Process _process = Process.GetCurrentProcess();
    private float _travelled;
    private double _seconds;
    private bool _started, _finished;
    private TimeSpan _paused;
    private int _gen2;
    private long _hits, _allocated;
    private (int Count, double Milliseconds)[] _kinds = [];
    private double _longestPause, _pausedSoFar;
    private long _private, _managed, _meshGpu, _streamingCpu, _committed;
    private int _pending, _deferred, _resident, _visible;
    private double _load;

    public RouteProfiler(Vector3[] points, float speed, float sweep, float period, float pitch)
    {
        (_points, _speed, _sweep, _period, _pitch) = (points, speed, sweep, period, pitch);
        for (int i = 1; i < points.Length; i++) _length += Vector3.Distance(points[i - 1], points[i]);
    }

    /// <summary>True once the camera has reached the last point.</summary>
    public bool Done { get; private set; }
    public double Progress => _length <= 0 ? 1 : Math.Min(1, _travelled / _length);

    /// <summary>Moves the camera <paramref name="seconds"/> further along the route.</summary>
    public void Advance(StudioSession session, float seconds)
    {
        if (!_started) Start(session);
        _seconds += seconds;
        _travelled = MathF.Min(_length, _travelled + _speed * seconds);
        Done = _travelled >= _length;
        if (_points.Length == 0) return;
        // The segment the distance travelled falls on, and how far along it.
        int segment = 1;
        float before = 0;
        while (segment < _points.Length - 1 && before + Vector3.Distance(_points[segment - 1], _points[segment]) < _travelled)
            before += Vector3.Distance(_points[segment - 1], _points[segment++]);
        Vector3 from = _points[Math.Max(0, segment - 1)], to = _points[Math.Min(segment, _points.Length - 1)];
        float span = Vector3.Distance(from, to);
        Vector3 at = span > 0 ? Vector3.Lerp(from, to, Math.Clamp((_travelled - before) / span, 0, 1)) : from;
        // Heading as the session reads it: 0 along +Y, growing towards -X.
        float heading = span > 0 ? MathF.Atan2(-(to.X - from.X), to.Y - from.Y) : session.Camera.Yaw;
        SceneCamera camera = session.Camera;
        camera.Yaw = heading + (_period > 0 ? _sweep * MathF.Sin((float)(_seconds / _period * Math.Tau)) : 0);
        camera.Pitch = _pitch;
        camera.SetEye(Coordinates.GameToView(at));
    }

    private void Start(StudioSession session)
    {
        _started = true;
        _paused = GC.GetTotalPauseDuration();
        _gen2 = GC.CollectionCount(2);
        _hits = session.CacheHits;
        _allocated = GC.GetTotalAllocatedBytes();
        _kinds = [.. GcPauses.All.Select(kind => (kind.Count, kind.TotalMs))];
    }

    /// <summary>After each frame of the route: its interval and CPU time, and the peaks so far.</summary>
    public void Sample(double intervalMs, double cpuMs, D3DRenderer renderer, StudioSession session)
    {
        // Frames before the first step and after the last are not the route's.
        if (!_started || _finished) return;
        _finished = Done;
        if (intervalMs > 0) _intervals.Add(intervalMs);
        _cpu.Add(cpuMs);
        // The longest pause is the most collection time one frame saw.
        double paused = (GC.GetTotalPauseDuration() - _paused).TotalMilliseconds;
        _longestPause = Math.Max(_longestPause, paused - _pausedSoFar);
        _pausedSoFar = paused;
        _process.Refresh();
        _private = Math.Max(_private, _process.PrivateMemorySize64);
        _managed = Math.Max(_managed, GC.GetTotalMemory(false));
        _committed = Math.Max(_committed, GC.GetGCMemoryInfo().TotalCommittedBytes);
        _load = Math.Max(_load, SystemMemory.Load() * 100);
        _visible = Math.Max(_visible, renderer.VisiblePlacements);
        if (session.StreamMetrics is { } metrics)
        {
            _meshGpu = Math.Max(_meshGpu, metrics.GpuReservedBytes);
            _streamingCpu = Math.Max(_streamingCpu, metrics.SectorBytes + metrics.MeshBytes);
            _pending = Math.Max(_pending, metrics.PendingMeshes);
            _deferred = Math.Max(_deferred, metrics.DeferredMeshes);
            _resident = Math.Max(_resident, metrics.ResidentSectors);
        }
    }

    public RouteReport Report(D3DRenderer renderer, StudioSession session, int width, int height)
    {
        (int Count, double Ms) Since(int index) => (GcPauses.All[index].Count - _kinds[index].Count, GcPauses.All[index].TotalMs - _kinds[index].Milliseconds);
        var (ephemeral, ephemeralMs) = Since(0);
        var (background, backgroundMs) = Since(1);
        var (blocking, blockingMs) = Since(2);
        return new RouteReport(Statistics(_intervals), Statistics(_cpu), _travelled, _private, _managed, _meshGpu, _streamingCpu,
            _pending, _deferred, _resident, session.CacheHits - _hits, (GC.GetTotalPauseDuration() - _paused).TotalMilliseconds,
            GC.CollectionCount(2) - _gen2, _visible, renderer.Adapter, width, height,
            new GcBreakdown(ephemeral, ephemeralMs, background, backgroundMs, blocking, blockingMs, _longestPause),
            (GC.GetTotalAllocatedBytes() - _allocated) / 1048576.0, _committed, _load);
    }

    private static FrameStatistics Statistics(List<double> milliseconds)
    {
        double[] sorted = [.. milliseconds.Order()];
        // Nearest rank: with 200 frames, p95 reads index 190.
        double At(double p) => sorted.Length == 0 ? 0 : sorted[Math.Min(sorted.Length - 1, (int)(p * sorted.Length))];
        return new FrameStatistics(sorted.Length, sorted.Sum() / 1000, sorted.Length == 0 ? 0 : sorted.Average(), At(0.5), At(0.95), At(0.99),
            sorted.Length == 0 ? 0 : sorted[^1], sorted.Count(ms => ms > 33), sorted.Count(ms => ms > 50), sorted.Count(ms => ms > 100));
    }
}
