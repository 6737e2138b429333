namespace LANVORIO.Studio;

/// <summary>
/// What the automation bridge has done: its pipe state and a log of the commands it answered.
/// Written from the pipe thread and read from the UI thread, so every member locks.
/// </summary>
internal sealed class BridgeActivity
{
    public enum BridgeState { Off, Waiting, Listening, Stopped }

    /// <summary>One answered command.</summary>
    public sealed record Entry(DateTime Time, string Client, string Op, double Milliseconds, bool Ok, string? Error)
    {
        public bool IsPoll => IsPollOp(Op);
    }

    private const int MaximumEntries = 1000;
    private readonly object _gate = new();
    private readonly LinkedList<Entry> _entries = new();
    private readonly Dictionary<string, DateTime> _clients = new(StringComparer.Ordinal);

    public BridgeState State { get; private set; } = BridgeState.Off;
    public string Pipe { get; private set; } = Automation.DefaultPipe;
    public DateTime Started { get; private set; } = DateTime.Now;
    public int Requests { get; private set; }
    public int Errors { get; private set; }
    /// <summary>Changes whenever anything here changes, so a view redraws only then.</summary>
    public int Version { get; private set; }

    /// <summary>Status reads an agent repeats while it waits; they do no work of their own.</summary>
    public static bool IsPollOp(string op) =>
        op is "status" or "api.status" or "api.wait" or "streaming-idle" or "route-status"
        || op.EndsWith(".status", StringComparison.Ordinal) || op.EndsWith(".state", StringComparison.Ordinal);

    public void SetState(BridgeState state, string pipe)
    {
        lock (_gate)
        {
            if (state == BridgeState.Listening && State != BridgeState.Listening)
            {
                Started = DateTime.Now;
            }
            State = state;
            Pipe = pipe;
            Version++;
        }
    }

    public void Record(string client, string op, double milliseconds, bool ok, string? error)
    {
        lock (_gate)
        {
            DateTime now = DateTime.Now;
            _entries.AddFirst(new Entry(now, client, op, milliseconds, ok, ok ? null : error));
            if (_entries.Count > MaximumEntries)
            {
                _entries.RemoveLast();
            }
            _clients[client] = now;
            Requests++;
            if (!ok)
            {
                Errors++;
            }
            Version++;
        }
    }

    /// <summary>The newest entry, or null when there is none (status checks skipped unless asked).</summary>
    public Entry? Last(bool includePolls)
    {
        lock (_gate)
        {
            return _entries.FirstOrDefault(e => includePolls || !e.IsPoll);
        }
    }

    /// <summary>Every kept entry, newest first.</summary>
    public Entry[] Entries()
    {
        lock (_gate)
        {
            return [.. _entries];
        }
    }

    /// <summary>Each client seen, with the time of its latest command.</summary>
    public (string Client, DateTime At)[] Clients()
    {
        lock (_gate)
        {
            return [.. _clients.Select(c => (c.Key, c.Value))];
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            _clients.Clear();
            Requests = 0;
            Errors = 0;
            Started = DateTime.Now;
            Version++;
        }
    }
}
