using System.Runtime.ExceptionServices;

namespace LANVORIO.Core;

/// <summary>
/// Frame-thread data parallelism. The calling thread is a worker: it drains items itself
/// until none remain, then waits out in-flight items, so a loop never STARTS more
/// concurrency than it is given. With `frame-crew` on, a loop borrows a persistent crew of
/// helper threads; a loop arriving while another loop holds the crew uses the thread pool.
/// </summary>
public static class UiParallel
{
    // Disabling returns EXACTLY the pre-`frame-crew` path (ThreadPool queueing).
    private static readonly bool OwnHelpers = PerfSwitches.On("frame-crew");

    // The crew is core-SCALED, not a tuned count: half the cores minus one, kept between 1
    // and 11 helpers. Asleep helpers cost nothing.
    private static readonly Lazy<Crew> Helpers = new(() => new Crew(Math.Clamp(Environment.ProcessorCount / 2 - 1, 1, 11)));

    public static void For(int count, Action<int> body, int maximumDegree = 0)
    {
        // Nothing to run: no helper is woken or queued and no exception can be raised.
        if (count <= 0) return;
        // A single item runs inline on the caller; an exception from it propagates directly
        // instead of through Error.
        if (count == 1) { body(0); return; }
        int cap = maximumDegree > 0 ? maximumDegree : Environment.ProcessorCount;
        // The caller is one of the workers, so helpers is one less than the degree. Example: count
        // 100 on 16 cores gives 15 helpers; count 3 gives 2.
        int helpers = Math.Min(count, cap) - 1;
        var state = new LoopState(count, body);

        if (OwnHelpers && Interlocked.CompareExchange(ref _busy, 1, 0) == 0)
        {
            // The crew serves one loop at a time. A loop arriving while another loop holds
            // the crew falls through to the plain ThreadPool path below.
            try
            {
                // The request is capped at the crew size, so a crew loop can run at lower degree
                // than the ThreadPool path would.
                Helpers.Value.Offer(state, helpers);
                state.Run();
                var spin = new SpinWait();
                while (Volatile.Read(in state.InFlight) > 0) spin.SpinOnce(-1);
            }
            finally
            {
                // Withdraw clears the offered state so a late-waking helper finds nothing; a
                // helper that already read it only claims past the end and returns.
                Helpers.Value.Withdraw();
                Volatile.Write(ref _busy, 0);
            }
            // The error is rethrown only after the crew is released, keeping its original stack
            // trace.
            if (state.Error is { } crewError) ExceptionDispatchInfo.Throw(crewError);
            return;
        }

        for (int i = 0; i < helpers; i++)
            ThreadPool.UnsafeQueueUserWorkItem(static s => s.Run(), state, false);
        state.Run();
        var wait = new SpinWait();
        while (Volatile.Read(in state.InFlight) > 0) wait.SpinOnce(-1);
        if (state.Error is { } error) ExceptionDispatchInfo.Throw(error);
    }

    // 1 while a loop holds the crew; taken with an Interlocked CAS.
    private static int _busy;

    private sealed class LoopState
    {
        private readonly int _count;
        private readonly Action<int> _body;
        private int _next;
        public int InFlight;
        public Exception? Error;
        // Helper admissions left for this loop; set by Crew.Offer before the loop is published.
        public int Slots;

        public LoopState(int count, Action<int> body)
        {
            _count = count;
            _body = body;
            _next = -1;
        }

        public void Run()
        {
            while (true)
            {
                // InFlight is raised before the item is claimed, so the caller's wait cannot see
                // zero between a helper's claim and its body starting.
                Interlocked.Increment(ref InFlight);
                int item = Interlocked.Increment(ref _next);
                // Claims past the end give back their InFlight count and leave; _next keeps
                // climbing, which is harmless because every value at or above _count means done.
                if (item >= _count) { Interlocked.Decrement(ref InFlight); return; }
                try { _body(item); }
                catch (Exception ex)
                {
                    // Only the first exception is kept; later ones are dropped.
                    Interlocked.CompareExchange(ref Error, ex, null);
                    // Pushing _next to _count makes every worker's next claim fail, stopping new
                    // items while in-flight ones finish.
                    Volatile.Write(ref _next, _count);
                }
                finally { Interlocked.Decrement(ref InFlight); }
            }
        }
    }

    // Persistent helpers behind one handoff: Offer wakes up to the requested number of
    // sleepers with a SemaphoreSlim release (a helper that finds nothing left returns to
    // sleep at once), and the caller drains its own loop.
    private sealed class Crew
    {
        private readonly SemaphoreSlim _signal = new(0);
        private volatile LoopState? _current;
        private readonly int _size;

        public Crew(int size)
        {
            _size = size;
            // Background helpers at above-normal priority, named by index.
            for (int i = 0; i < size; i++)
                new Thread(Work) { IsBackground = true, Name = $"LANVORIO frame helper {i + 1}",
                    Priority = ThreadPriority.AboveNormal }.Start();
        }

        public void Offer(LoopState state, int helpers)
        {
            // Releases beyond the sleeping helpers stay as semaphore count; a helper woken by one
            // later runs whatever loop is current only if that loop has an admission left.
            int release = Math.Min(helpers, _size);
            state.Slots = release;
            _current = state;
            if (release > 0) _signal.Release(release);
        }

        public void Withdraw() => _current = null;

        private void Work()
        {
            // No SpinWait before the block: helpers sleep on the semaphore until a loop is offered.
            while (true)
            {
                _signal.Wait();
                // The read is volatile, so a helper sees the state set in Offer or null after
                // Withdraw.
                var state = _current;
                if (state != null && Interlocked.Decrement(ref state.Slots) >= 0) state.Run();
            }
        }
    }
}
