using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;

namespace LANVORIO.Studio.Session;

/// <summary>The install of <see cref="XamlCollections"/>: XAML's requests reach the reference
/// tracker host the .NET runtime handed XAML's tracker manager; its disconnect slot is taken over
/// so a request is held for <see cref="Serve"/> instead of run at once.</summary>
internal static partial class XamlCollections
{
    /// <summary>The host's own DisconnectUnusedReferenceSources, which a suspending app still gets.</summary>
    private static nint _disconnect;

    /// <summary>Finds the host among the manager's first fields (the one object there that answers
    /// to the host's interface as itself) and gives it a copy of its table with the disconnect slot
    /// replaced. Returns the state to report.</summary>
    private static unsafe string TryInstall(DependencyObject element)
    {
        nint unknown = WinRT.MarshalInspectable<object>.FromManaged(element), tracker = 0, manager = 0;
        try
        {
            if (unknown == 0 || Marshal.QueryInterface(unknown, in TrackerIid, out tracker) != 0) return "no reference tracker";
            var getManager = (delegate* unmanaged[Stdcall]<nint, nint*, int>)(*(nint**)tracker)[ManagerOfTrackerSlot];
            if (getManager(tracker, &manager) != 0 || manager == 0) return "no tracker manager";
            for (var field = 1; field < 32 && Readable(manager + field * sizeof(nint), sizeof(nint)); field++)
            {
                var candidate = ((nint*)manager)[field];
                // The candidate's table and its first entry are checked before anything is called.
                if (candidate == 0 || !Readable(candidate, sizeof(nint)) || !Readable(*(nint*)candidate, HostSlots * sizeof(nint))
                    || !Executable(**(nint**)candidate)) continue;
                if (Marshal.QueryInterface(candidate, in HostIid, out var host) != 0) continue;
                Marshal.Release(host);
                if (host != candidate) continue;
                // The table the host had may be shared by other objects, so it is copied, not patched.
                var table = (nint*)NativeMemory.Alloc(HostSlots, (nuint)sizeof(nint));
                for (var slot = 0; slot < HostSlots; slot++) table[slot] = (*(nint**)candidate)[slot];
                _disconnect = table[DisconnectSlot];
                table[DisconnectSlot] = (nint)(delegate* unmanaged[Stdcall]<nint, uint, int>)&Disconnect;
                *(nint**)candidate = table;
                _host = (nint*)candidate;
                return "installed";
            }
            return "host not found";
        }
        finally
        {
            if (manager != 0) Marshal.Release(manager);
            if (tracker != 0) Marshal.Release(tracker);
            if (unknown != 0) Marshal.Release(unknown);
        }
    }

    /// <summary>XAML asking for a full blocking collection: counted, and held until a calm moment,
    /// unless the app is suspending.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe int Disconnect(nint host, uint flags)
    {
        Interlocked.Increment(ref _requests);
        if ((flags & Suspend) != 0) return ((delegate* unmanaged[Stdcall]<nint, uint, int>)_disconnect)(host, flags);
        // The oldest-generation count at the first waiting request: a collection past it settles them.
        if (Interlocked.Exchange(ref _pending, 1) == 0) Volatile.Write(ref _oldestAtRequest, GC.CollectionCount(2));
        return 0;
    }

    /// <summary>Whether an address lies in committed executable memory.</summary>
    private static unsafe bool Executable(nint address) =>
        VirtualQuery(address, out var region, (nuint)sizeof(MemoryInformation)) != 0
        && region.State == 0x1000 /* MEM_COMMIT */ && (region.Protect & 0xF0) != 0 /* PAGE_EXECUTE* */;
}
