namespace LANVORIO.Studio.Session;

/// <summary>Adds up the pauses of background garbage collections, which the frame profile
/// reports apart from the blocking ones.</summary>
internal static class GcWatch
{
    static double _background;
    static long _lastIndex = -1;
    static Timer? _timer;

    /// <summary>Pause time of the background collections seen since <see cref="Start"/>.</summary>
    public static double BackgroundMilliseconds { get { Sample(); return Volatile.Read(ref _background); } }

    public static void Start() => _timer ??= new Timer(_ => Sample(), null, 0, 250);

    static void Sample()
    {
        lock (typeof(GcWatch))
        {
            var info = GC.GetGCMemoryInfo(GCKind.Background);
            if (info.Index == _lastIndex) return;
            _lastIndex = info.Index;
            double paused = 0;
            foreach (var pause in info.PauseDurations) paused += pause.TotalMilliseconds;
            Volatile.Write(ref _background, _background + paused);
        }
    }
}
