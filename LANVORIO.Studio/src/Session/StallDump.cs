using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace LANVORIO.Studio.Session;

/// <summary>
/// A watchdog for the UI thread, on when the command line asks for it with <c>--stall-dumps</c>: a background
/// thread pings the UI dispatcher every second, and when a ping goes unanswered for <see cref="StallSeconds"/>
/// it writes a dump of the process with the runtime's own <c>createdump</c> tool into the state folder's
/// StallDumps, once per stall, and traces the stall.
/// </summary>
internal static class StallDump
{
    private const double StallSeconds = 8;
    private static Thread? _watch;
    private static long _answeredAt = Environment.TickCount64;

    public static void StartIfRequested()
    {
        if (!App.Arguments.Contains("--stall-dumps") || _watch is not null)
            return;
        // Called from App's constructor, on the UI thread, whose dispatcher the pings go through.
        DispatcherQueue queue = DispatcherQueue.GetForCurrentThread();
        _watch = new Thread(() => Watch(queue)) { IsBackground = true, Name = "Stall watchdog" };
        _watch.Start();
    }

    private static void Watch(DispatcherQueue queue)
    {
        bool dumped = false;
        while (true)
        {
            Thread.Sleep(1000);
            queue.TryEnqueue(() => Volatile.Write(ref _answeredAt, Environment.TickCount64));
            double stalled = (Environment.TickCount64 - Volatile.Read(ref _answeredAt)) / 1000.0;
            if (stalled < StallSeconds)
            {
                dumped = false;
                continue;
            }
            if (dumped)
                continue;
            dumped = true;
            App.TraceLine($"{DateTime.Now:HH:mm:ss.fff} UI thread stalled for {stalled:0} s; dump: {Write() ?? "not written"}");
        }
    }

    /// <summary>Writes the dump and returns its path, or null when the tool is missing or fails.</summary>
    private static string? Write()
    {
        string tool = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), OperatingSystem.IsWindows() ? "createdump.exe" : "createdump");
        if (!File.Exists(tool))
            return null;
        string folder = Path.Combine(StudioSettings.StateDirectory, "StallDumps");
        string path = Path.Combine(folder, $"stall-{DateTime.Now:yyyyMMdd-HHmmss}.dmp");
        try
        {
            Directory.CreateDirectory(folder);
            using Process? process = Process.Start(new ProcessStartInfo(tool, $"--withheap -f \"{path}\" {Environment.ProcessId}")
                { UseShellExecute = false, CreateNoWindow = true });
            return process is not null && process.WaitForExit(120_000) && process.ExitCode == 0 ? path : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}
