using System.Diagnostics.Tracing;

namespace LANVORIO.Studio.Session;

/// <summary>
/// Which types the process allocates most, sampled from the runtime's own allocation ticks (one event per
/// ~100 KB allocated). Runs only when the command line asks for it with <c>--trace-allocations</c>, since
/// listening costs a little on every tick; the bridge's <c>profile</c> reads it.
/// </summary>
internal static class AllocationTrace
{
    private static Listener? _listener;
    private static long _allocatedAtReset = GC.GetTotalAllocatedBytes();
    private static DateTime _resetAt = DateTime.UtcNow;

    public static void StartIfRequested()
    {
        if (App.Arguments.Contains("--trace-allocations"))
            _listener ??= new Listener();
    }

    /// <summary>Bytes allocated since the last reset, their rate, and (when tracing) the top sampled types.</summary>
    public static object Snapshot(bool reset)
    {
        long allocated = GC.GetTotalAllocatedBytes();
        double seconds = Math.Max(0.001, (DateTime.UtcNow - _resetAt).TotalSeconds);
        var top = _listener?.Top(reset) ?? [];
        var snapshot = new
        {
            tracing = _listener is not null,
            megabytes = Math.Round((allocated - _allocatedAtReset) / 1048576.0, 1),
            megabytesPerSecond = Math.Round((allocated - _allocatedAtReset) / 1048576.0 / seconds, 2),
            types = top.Select(t => new { type = t.Type, megabytes = Math.Round(t.Bytes / 1048576.0, 1), samples = t.Samples }).ToArray(),
        };
        if (reset)
        {
            _allocatedAtReset = allocated;
            _resetAt = DateTime.UtcNow;
        }
        return snapshot;
    }

    /// <summary>Listens to the runtime's GC keyword at verbose level, where the AllocationTick events are.</summary>
    private sealed class Listener : EventListener
    {
        private readonly Dictionary<string, (long Bytes, int Samples)> _types = new(StringComparer.Ordinal);

        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "Microsoft-Windows-DotNETRuntime")
                EnableEvents(source, EventLevel.Verbose, (EventKeywords)0x1);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            if (e.EventName?.StartsWith("GCAllocationTick", StringComparison.Ordinal) != true || e.Payload is null)
                return;
            int typeAt = e.PayloadNames?.IndexOf("TypeName") ?? -1;
            int amountAt = e.PayloadNames?.IndexOf("AllocationAmount64") ?? -1;
            string type = typeAt >= 0 ? e.Payload[typeAt] as string ?? "?" : "?";
            long bytes = amountAt >= 0 ? Convert.ToInt64(e.Payload[amountAt]) : 0;
            lock (_types)
            {
                var (sum, samples) = _types.GetValueOrDefault(type);
                _types[type] = (sum + bytes, samples + 1);
            }
        }

        public (string Type, long Bytes, int Samples)[] Top(bool reset)
        {
            lock (_types)
            {
                var top = _types.OrderByDescending(t => t.Value.Bytes).Take(20)
                    .Select(t => (t.Key, t.Value.Bytes, t.Value.Samples)).ToArray();
                if (reset) _types.Clear();
                return top;
            }
        }
    }
}
