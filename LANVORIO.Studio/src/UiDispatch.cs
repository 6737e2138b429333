using System.Diagnostics;
using Microsoft.UI.Dispatching;

namespace LANVORIO.Studio;

/// <summary>
/// The UI thread's work between frames (timer ticks and posted actions) runs through here, so the
/// frame profile counts its time as the shell's instead of as time nothing accounts for.
/// </summary>
internal static class UiDispatch
{
    /// <summary>Runs <paramref name="action"/> on every tick of <paramref name="timer"/>.</summary>
    public static void OnTick(DispatcherQueueTimer timer, Action action) => timer.Tick += (_, _) => Timed(action);

    /// <summary>Queues <paramref name="action"/> on <paramref name="queue"/>; false when the queue is shutting down.</summary>
    public static bool Post(DispatcherQueue queue, DispatcherQueuePriority priority, Action action) =>
        queue.TryEnqueue(priority, () => Timed(action));

    private static void Timed(Action action)
    {
        long start = Stopwatch.GetTimestamp();
        action();
        Session.FrameProfile.Record("shell", Stopwatch.GetElapsedTime(start).TotalMilliseconds);
    }
}
