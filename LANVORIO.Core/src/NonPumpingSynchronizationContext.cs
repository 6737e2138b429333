/*
 * Wraps an existing synchronization context. Posted and sent callbacks and operation tracking
 * still go to the inner context, but blocking waits skip the inner context's wait and call Win32
 * WaitForMultipleObjectsEx directly, which does not dispatch window messages.
 * InstallOnCurrentThread puts the wrapper in place of the thread's current context, and Waits
 * counts the waits the wrapper serves.
 */
using System;
using System.Threading;

namespace LANVORIO.Core;

public sealed partial class NonPumpingSynchronizationContext : SynchronizationContext
{

    readonly SynchronizationContext _inner;
    public NonPumpingSynchronizationContext(SynchronizationContext inner)
    {
        _inner = inner;
        // Without this flag the runtime does not route blocking waits through the Wait override
        // below.
        SetWaitNotificationRequired();
    }

    public static void InstallOnCurrentThread()
    {
        // Returning early keeps the context from being wrapped twice.
        if (Current is NonPumpingSynchronizationContext)
            return;

        var original = Current;
        // A thread with no context is left unchanged, since there would be nothing to forward
        // callbacks to.
        if (original is not null)
            SetSynchronizationContext(new NonPumpingSynchronizationContext(original));
    }

    public override void Post(SendOrPostCallback d, object? state) => _inner.Post(d, state);
    public override void Send(SendOrPostCallback d, object? state) => _inner.Send(d, state);
    public override void OperationStarted() => _inner.OperationStarted();
    public override void OperationCompleted() => _inner.OperationCompleted();

    /// <summary>
    /// The copy is wrapped too, so a captured or copied context keeps the same wait behavior.
    /// </summary>
    public override SynchronizationContext CreateCopy() => new NonPumpingSynchronizationContext(_inner.CreateCopy());


    /// <summary>
    /// Static, so it totals waits across every instance on every thread.
    /// </summary>
    public static int Waits { get; private set; }

    public override int Wait(nint[] waitHandles, bool waitAll, int millisecondsTimeout)
    {
        Waits++;
        // Returns the Win32 wait result, such as the index of the signaled handle or the timeout
        // code; a timeout of -1 casts to uint.MaxValue, which is an infinite wait.
        return (int)WaitForMultipleObjectsEx((uint)waitHandles.Length, waitHandles, waitAll, (uint)millisecondsTimeout, false);
    }

    [System.Runtime.InteropServices.LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial uint WaitForMultipleObjectsEx(
        uint count,
        nint[] handles,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] bool waitAll,
        uint milliseconds,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] bool alertable);
}
