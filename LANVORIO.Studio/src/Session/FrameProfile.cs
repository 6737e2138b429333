using System.Linq;
using System.Numerics;

namespace LANVORIO.Studio.Session;

// Where the time of each frame goes. Every stage's milliseconds are summed per frame and overall, and a frame that
// runs at least HitchMilliseconds is kept with its stages. It also keeps the collector's pauses and gen 2 collections
// since the previous frame, the time neither the frame nor the shell accounts for, and the position at that moment.

internal static class FrameProfile
{
    // Frames at least this long are captured in detail.
    public static double HitchMilliseconds { get; set; } = 25;
    private static readonly Dictionary<string, Stage> Stages = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, double> Frame = new(StringComparer.Ordinal);
    private static readonly List<Hitch> Long = [];
    private static readonly List<float> Intervals = [];
    /// <summary>
    /// The collector baselines are taken when the class initialises, so the first frame's deltas
    /// cover everything since then.
    /// </summary>
    private static TimeSpan _pauses = GC.GetTotalPauseDuration();
    private static double _background;
    private static int _oldest = GC.CollectionCount(2);
    private const int MaximumHitches = 4_000;                  // the ones to read closely enough to explain
    private const int MaximumIntervals = 2_000_000;            // every gap, for the distribution over a soak

    /// <summary>Stages that total or count others; a hitch's culprit is never one of these.</summary>
    private static readonly HashSet<string> Totals = new(StringComparer.Ordinal) { "frame", "interval", "tick", "scene",
        "plan", "attach", "publish", "gcPause", "gc.paused", "gc.eph", "gc.bg", "gc.full", "gc.background", "gc.gen2", "alloc.all", "alloc.ui",
        "pub.mb", "slots.mb", "slots.repack", "slots.fresh.k", "pub.n.sectors", "pub.n.dirty", "pub.n.redrawn", "pub.n.groups",
        "pub.n.sets", "pub.n.rest", "att.n.whole", "world.n.gone", "gc.full.load%", "gc.full.high%", "gc.full.heapMB",
        "gc.full.compacted", "gpu.scene", "gpu.frame", "cullpar" };

    private sealed class Stage { public double Sum; public double Max; public int Count; }
    public sealed record Hitch(double At, double IntervalMs, KeyValuePair<string, double>[] Stages, float[] Position, string Note);

    public static void Record(string name, double milliseconds)
    {
        // The first record of a name creates its entry.
        if (!Stages.TryGetValue(name, out var stage)) Stages[name] = stage = new();
        stage.Sum += milliseconds;
        stage.Count++;
        if (milliseconds > stage.Max) stage.Max = milliseconds;
        // A stage recorded more than once in one frame is summed for that frame.
        Frame[name] = Frame.GetValueOrDefault(name) + milliseconds;
    }

    public static object Snapshot(bool reset)
    {
        var snapshot = Stages.OrderBy(s => s.Key, StringComparer.Ordinal).ToDictionary(s => s.Key,
            s => new { avg = s.Value.Count == 0 ? 0 : Math.Round(s.Value.Sum / s.Value.Count, 2), max = Math.Round(s.Value.Max, 1), n = s.Value.Count });
        // Only the stage averages are cleared; hitches and intervals keep their own reset.
        if (reset) Stages.Clear();
        return snapshot;
    }

    public static void CloseFrame(double at, double intervalMs, Vector3 position, Func<string> note)
    {
        var pauses = GC.GetTotalPauseDuration();
        // Baselines move on every frame, even one that is not captured, so a hitch sees only what
        // happened since the frame before it.
        var paused = (pauses - _pauses).TotalMilliseconds; _pauses = pauses;
        var background = GcWatch.BackgroundMilliseconds; var onBackground = background - _background; _background = background;
        var oldest = GC.CollectionCount(2); var collections = oldest - _oldest; _oldest = oldest;
        // Intervals of zero or less, or of a minute or more, reach neither the distribution nor
        // the hitches.
        if (intervalMs > 0 && intervalMs < 60_000)
        {
            // Past the cap, later intervals are dropped and the distribution covers only the
            // earliest ones.
            if (Intervals.Count < MaximumIntervals) Intervals.Add((float)intervalMs);
            // At the cap, later hitches are not captured but still count in the intervals.
            if (intervalMs >= HitchMilliseconds && Long.Count < MaximumHitches)
            {
                Frame["gc.paused"] = paused;
                Frame["gc.background"] = Math.Max(0, onBackground);
                Frame["gc.gen2"] = collections;
                // plan.choose ran inside plan; its children inside attach and publish - the parents keep what is left
                Frame["plan.set"] = Math.Max(0, Of("plan") - Of("plan.choose"));
                Frame["attach.sectors"] = Math.Max(0, Of("attach") - Of("att.assets") - Of("att.bend") - Of("att.setworld"));
                Frame["publish.other"] = Math.Max(0, Of("publish") - Of("pub.build") - Of("pub.groups"));
                Frame["tick.other"] = Math.Max(0, Of("tick") - Of("plan") - Of("advance") - Of("attach") - Of("publish"));
                Frame["scene.other"] = Math.Max(0, Of("scene") - Of("cull") - Of("submit"));
                // The part of the interval that neither the frame nor the shell accounts for
                Frame["outside"] = Math.Max(0, intervalMs - Frame.GetValueOrDefault("frame") - Frame.GetValueOrDefault("shell"));
                Long.Add(new(Math.Round(at, 3), Math.Round(intervalMs, 1),
                    Frame.Where(s => s.Value >= 0.3).OrderByDescending(s => s.Value).Select(s => KeyValuePair.Create(s.Key, Math.Round(s.Value, 1))).ToArray(),
                    [float.Round(position.X, 1), float.Round(position.Y, 1), float.Round(position.Z, 1)], note()));
            }
        }
        // Cleared on every frame, captured or not, so stage times never carry into the next frame.
        Frame.Clear();
        double Of(string name) => Frame.GetValueOrDefault(name);
    }

    public static object Hitches(bool reset, int take)
    {
        var sorted = Intervals.Order().ToArray();
        // Nearest rank: with 1,000 intervals, p95 reads index 949 and p999 reads index 998.
        double Quantile(double p) => sorted.Length == 0 ? 0 : Math.Round(sorted[(int)Math.Min(sorted.Length - 1, Math.Ceiling(p * sorted.Length) - 1)], 2);
        // The search may land on any equal value, so the loop steps past the rest; only intervals
        // strictly longer than ms count. For [10, 25, 25, 30], Above(25) is 1.
        int Above(double ms) { var i = Array.BinarySearch(sorted, (float)ms); if (i < 0) i = ~i; while (i < sorted.Length && sorted[i] <= ms) i++; return sorted.Length - i; }
        var summary = new { intervals = sorted.Length, totalSeconds = Math.Round(sorted.Sum(v => (double)v) / 1000, 2),
            threshold = HitchMilliseconds, mean = Quantile(0.5), p95 = Quantile(0.95), p99 = Quantile(0.99), p999 = Quantile(0.999), worst = sorted.Length == 0 ? 0 : Math.Round(sorted[^1], 1),
            // how many intervals run longer than each frame rate allows
            above = new { hz60 = Above(16.7), hz40 = Above(25), hz30 = Above(33.4), hz20 = Above(50), hz10 = Above(100), hz4 = Above(250), hz2 = Above(500) },
            stalled = Math.Round(sorted.Where(v => v >= HitchMilliseconds).Sum(v => v - Quantile(0.5)), 0), captured = Long.Count,
            detail = Long.OrderByDescending(h => h.IntervalMs).Take(take).Select(h => new { at = h.At, ms = h.IntervalMs, where = h.Position, note = h.Note, stages = h.Stages.ToDictionary(s => s.Key, s => s.Value) }).ToArray(),
            log = Long.Select(h => new object[] { h.At, h.IntervalMs, Culprit(h) }).ToArray() };
        // The collector baselines are not reset.
        if (reset) { Long.Clear(); Intervals.Clear(); }
        return summary;
    }

    // The collector when its pause covers half the interval, otherwise the largest stage that is not a total
    private static string Culprit(Hitch h)
    {
        // A missing gc.paused reads as 0. With a 40 ms interval, a 20 ms pause names the
        // collector.
        if (h.Stages.FirstOrDefault(s => s.Key == "gc.paused").Value >= h.IntervalMs * 0.5) return "gc";
        // Stages are stored largest first, so the first name that is not a total is the largest
        // one.
        foreach (var (name, _) in h.Stages) if (!Totals.Contains(name)) return name;
        // If every stage is a total, the largest is used; it is empty when no stage reached 0.3
        // ms.
        return h.Stages.Length == 0 ? "" : h.Stages[0].Key;
    }
}
