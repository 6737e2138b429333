using System.Diagnostics;

namespace LANVORIO.Studio.Session;

/// <summary>Adds up the pauses of background garbage collections, which the frame profile
/// reports apart from the blocking ones, and keeps the collections it sees for the profile.</summary>
internal static class GcWatch
{
    /// <summary>One collection seen: its number, kind and generation, its pause, and when it was
    /// seen (milliseconds since the watch started).</summary>
    public readonly record struct Pause(long Index, string Kind, int Generation, double Milliseconds, double At);

    static readonly GCKind[] Kinds = [GCKind.Ephemeral, GCKind.FullBlocking, GCKind.Background];
    static readonly long[] _lastIndex = [-1, -1, -1];
    static readonly (int Count, double Milliseconds)[] _totals = new (int, double)[3];
    static readonly List<Pause> _pauses = [];
    static readonly Stopwatch _clock = Stopwatch.StartNew();
    static double _background, _since;
    static Timer? _timer;

    /// <summary>Pause time of the background collections seen since <see cref="Start"/>.</summary>
    public static double BackgroundMilliseconds { get { Sample(); return Volatile.Read(ref _background); } }

    public static void Start() => _timer ??= new Timer(_ => Sample(), null, 0, 250);

    /// <summary>How many collections of each kind were seen, and their pauses, since the last reset.</summary>
    public static object Summary(bool reset)
    {
        Sample();
        lock (typeof(GcWatch))
        {
            object summary = new
            {
                seconds = (_clock.Elapsed.TotalMilliseconds - _since) / 1000,
                ephemeral = new { count = _totals[0].Count, milliseconds = _totals[0].Milliseconds },
                fullBlocking = new { count = _totals[1].Count, milliseconds = _totals[1].Milliseconds },
                background = new { count = _totals[2].Count, milliseconds = _totals[2].Milliseconds },
            };
            if (reset) { Array.Clear(_totals); _since = _clock.Elapsed.TotalMilliseconds; }
            return summary;
        }
    }

    /// <summary>The longest pauses seen since the last reset, longest first.</summary>
    public static Pause[] LongestPauses(bool reset, int count)
    {
        Sample();
        lock (typeof(GcWatch))
        {
            var longest = _pauses.OrderByDescending(p => p.Milliseconds).Take(count).ToArray();
            if (reset) _pauses.Clear();
            return longest;
        }
    }

    static void Sample()
    {
        lock (typeof(GcWatch))
        {
            // The runtime keeps the last collection of each kind; one not seen before is counted once.
            for (var k = 0; k < Kinds.Length; k++)
            {
                var info = GC.GetGCMemoryInfo(Kinds[k]);
                if (info.Index == _lastIndex[k]) continue;
                _lastIndex[k] = info.Index;
                double paused = 0;
                foreach (var pause in info.PauseDurations) paused += pause.TotalMilliseconds;
                if (Kinds[k] == GCKind.Background) Volatile.Write(ref _background, _background + paused);
                // Before the first collection of a kind the runtime reports index 0: nothing to count.
                if (info.Index == 0) continue;
                _totals[k] = (_totals[k].Count + 1, _totals[k].Milliseconds + paused);
                _pauses.Add(new(info.Index, Kinds[k].ToString(), info.Generation, paused, _clock.Elapsed.TotalMilliseconds));
                // Past 256 pauses only the 128 longest stay.
                if (_pauses.Count > 256)
                {
                    _pauses.Sort((a, b) => b.Milliseconds.CompareTo(a.Milliseconds));
                    _pauses.RemoveRange(128, _pauses.Count - 128);
                }
            }
        }
    }
}
