using System.Diagnostics;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

/// Every 20 s (first after 5 s) the trace gets the process's memory, handles,
/// threads and GC state, plus, whenever it changes, the set of loaded modules
/// known to hook into the process and any d3d11/dxgi loaded from outside the
/// Windows folder.
internal static class Heartbeat
{
    private static readonly Stopwatch Uptime = Stopwatch.StartNew();
    private static Timer? _timer;
    private static string _hooks = "";

    // Overlays, capture tools and audio suites known to inject into processes;
    // any loaded module whose name contains one of these is reported.
    private static readonly string[] HookModules =
    [
        "rtss", "nvspcap", "nvcamera", "nvoverlay", "discordhook", "gameoverlayrenderer",
        "graphics-hook", "overwolf", "ow-graphics", "xsplit", "reshade", "fraps", "bdcam",
        "action_x64", "medal", "nahimic", "sonicsuite", "eosoverlay", "uplay_r", "igo64",
        "razer"
    ];

    public static void Start()
    {
        // ??= means repeated Start calls keep a single timer. The static field also keeps the
        // timer from being collected.
        _timer ??= new Timer(_ => Beat(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20));
    }

    private static void Beat()
    {
        try
        {
            using Process process = Process.GetCurrentProcess();
            // The module list is logged only when it changes, so a steady run adds just the
            // heartbeat line.
            if(Hooks(process) is { } hooks && hooks != _hooks)
            {
                _hooks = hooks;
                App.TraceLine($"{DateTime.Now:HH:mm:ss.fff} Injected modules: {(hooks.Length == 0 ? "none known" : hooks)}");
            }
            GCMemoryInfo memory = GC.GetGCMemoryInfo();
            // >> 20 converts bytes to MiB rounded down, so 1610612736 becomes 1536.
            App.TraceLine($"{DateTime.Now:HH:mm:ss.fff} Heartbeat: up {Uptime.Elapsed:hh\\:mm\\:ss}, private {process.PrivateMemorySize64 >> 20} MB, working set {process.WorkingSet64 >> 20} MB, " +
                $"managed {GC.GetTotalMemory(false) >> 20} MB, memory load {(memory.TotalAvailableMemoryBytes == 0 ? 0L : 100L * memory.MemoryLoadBytes / memory.TotalAvailableMemoryBytes)} %, " +
                $"GC {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}, threads {process.Threads.Count}, handles {process.HandleCount}");
        }
        catch(Exception exception) when(exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
    }

    private static string Hooks(Process process)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Sorted, case-insensitive, so the joined string changes only when the set of modules
        // does.
        SortedSet<string> found = new(StringComparer.OrdinalIgnoreCase);
        foreach(ProcessModule module in process.Modules)
        {
            // Lowercased because the HookModules entries are lowercase and the match is ordinal.
            string name = module.ModuleName.ToLowerInvariant();
            string path = module.FileName;
            bool windowsCopy = path.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
            // && binds tighter than ||, so d3d11/dxgi are reported only when loaded from outside
            // the Windows folder.
            if((name is "dxgi.dll" or "d3d11.dll") && !windowsCopy || HookModules.Any(h => name.Contains(h, StringComparison.Ordinal)))
                found.Add(path);
        }
        return string.Join(", ", found);
    }
}
