using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

/// <summary>
/// How the next crash gets a minidump, with nothing installed:
/// <list type="bullet">
/// <item>the unclean-exit marker below is the always-on tripwire, so the
/// previous session always ends with a report no matter what killed it;</item>
/// <item>LocalDumps registration (<see cref="EnableDumps"/>, elevated once,
/// applies from the next start) is the realistic path for the memory/VRAM
/// kills that the exception hook can never see.</item>
/// </list>
/// </summary>
internal static partial class CrashReport
{
    /// <summary>
    /// Holds "pid timestamp" of the session that wrote it.
    /// </summary>
    private static string Marker => Path.Combine(StudioSettings.StateDirectory, "session-running.txt");
    public static string ReportPath => Path.Combine(StudioSettings.StateDirectory, "last-crash-windows.txt");
    public static string DumpFolder => Path.Combine(StudioSettings.StateDirectory, "CrashDumps");

    public static bool PreviousExitUnclean { get; private set; }

    public static void Begin()
    {
        try
        {
            // A marker left behind and not held by another running instance means the last session
            // never reached End.
            if(File.Exists(Marker) && !OwnedByLiveInstance(File.ReadAllText(Marker)))
            {
                PreviousExitUnclean = true;
                // Windows stamps the crash a few seconds after we last wrote;
                // a minute of margin each way still pins it to this session.
                DateTime since = File.GetLastWriteTimeUtc(Marker).AddMinutes(-1);
                // Read before this method returns rather than in the background task. If this
                // session appends its own start line first, the search in PreviousRun would land
                // on that line.
                string? previousRun = PreviousRun();
                // Runs in the background because the wevtutil wait can take up to 20 s.
                _ = Task.Run(() => Collect(since, previousRun));
            }
            // Overwriting claims the marker for this process; End deletes only a marker that
            // carries this pid.
            File.WriteAllText(Marker, $"{Environment.ProcessId} {DateTime.UtcNow:O}");
        }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException) { }
    }

    public static void End()
    {
        try
        {
            // The trailing space stops pid 12 from matching a marker that starts with "123 ".
            if(File.Exists(Marker) && File.ReadAllText(Marker).StartsWith($"{Environment.ProcessId} ", StringComparison.Ordinal))
                File.Delete(Marker);
        }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException) { }
    }

    // Two live instances must not adopt each other's session: a marker that
    // belongs to another running instance is not an unclean exit.
    private static bool OwnedByLiveInstance(string marker)
    {
        // An unreadable marker or this process's own pid (reused from the crashed session) counts
        // as not live.
        if(!int.TryParse(marker.Split(' ')[0], out int pid) || pid == Environment.ProcessId) return false;
        try
        {
            using Process process = Process.GetProcessById(pid);
            // A pid reused by some other program does not count as a live instance.
            return process.ProcessName.Equals("LANVORIO.Studio", StringComparison.OrdinalIgnoreCase);
        }
        catch(ArgumentException) { return false; }
        catch(InvalidOperationException) { return false; }
    }

    /// Reads the last 512 KB of exceptions.log and, from the last start
    /// onwards, shows the start and graphics lines, the last 40 UI actions
    /// and up to 24 KB of the records themselves.
    private static string? PreviousRun()
    {
        string path = Path.Combine(StudioSettings.StateDirectory, "exceptions.log");
        if(!File.Exists(path)) return null;
        string text;
        using(FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // The first line after the seek may be partial.
            if(stream.Length > 512 * 1024) stream.Seek(-512 * 1024, SeekOrigin.End);
            using System.IO.StreamReader reader = new(stream, UTF8Encoding.UTF8);
            text = reader.ReadToEnd();
        }
        // With no start line in the window, the whole tail is used.
        int start = text.LastIndexOf("=== LANVORIO Studio started", StringComparison.Ordinal);
        if(start >= 0) text = text[start..];
        string[] records = text.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        string[] tail = records.Where(l => l.StartsWith("=== ", StringComparison.Ordinal)
            || l.StartsWith("Graphics:", StringComparison.Ordinal)).Take(2).ToArray();
        string[] recent = records.Where(l => l.StartsWith("UI: ", StringComparison.Ordinal)
            || l.Contains(" UI: ", StringComparison.Ordinal)).TakeLast(40).ToArray();
        // Keeps the last 24576 characters with a leading ellipsis.
        string clipped = text.Length > 24 * 1024 ? "…" + text[^(24 * 1024)..] : text;
        StringBuilder builder = new();
        foreach(string line in tail) builder.AppendLine(line);
        builder.AppendLine();
        builder.AppendLine(recent.Length == 0 ? "Last actions: (none recorded)" : "Last actions:");
        foreach(string line in recent) builder.AppendLine("  " + line);
        builder.AppendLine();
        builder.AppendLine("Last records:");
        builder.AppendLine(clipped);
        return builder.ToString();
    }

    /// <summary>
    /// wevtutil's text output starts each event with "Event[n]" at the start of a line. Text before
    /// the first event splits off as its own chunk and is dropped by the name filter.
    /// </summary>
    [GeneratedRegex("(?m)^Event\\[\\d+\\]")]
    private static partial Regex EventStart();

    private static void Collect(DateTime sinceUtc, string? previousRun)
    {
        StringBuilder report = new();
        report.AppendLine($"LANVORIO Studio closed unexpectedly before {DateTime.Now:yyyy-MM-dd HH:mm} (local time).");
        report.AppendLine($"Windows reports about LANVORIO.Studio.exe since {sinceUtc.ToLocalTime():yyyy-MM-dd HH:mm} (their \"Date\" is local time despite its Z):");
        report.AppendLine();
        try
        {
            string query = "*[System[(Provider[@Name='Application Error'] or Provider[@Name='.NET Runtime'] " +
                "or Provider[@Name='Windows Error Reporting'] or Provider[@Name='Application Hang'])" +
                $" and TimeCreated[@SystemTime>='{sinceUtc:yyyy-MM-ddTHH:mm:ss.fffZ}']]]";
            // /rd:true gives newest first and /c:60 caps the count. /uni:true writes UTF-16, which
            // is why the output is decoded as Unicode.
            ProcessStartInfo startInfo = new("wevtutil.exe", $"qe Application /q:\"{query}\" /f:text /rd:true /c:60 /uni:true")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.Unicode
            };
            using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("wevtutil did not start.");
            // Reading starts before the wait so a full pipe cannot stall wevtutil until the
            // timeout.
            Task<string> read = process.StandardOutput.ReadToEndAsync();
            // After 20 s the process is killed, and the read returns whatever was written so far.
            if(!process.WaitForExit(20_000)) { try { process.Kill(); } catch(InvalidOperationException) { } }
            // The query filters by provider and time; only events whose text
            // mentions LANVORIO.Studio are kept.
            string[] events = EventStart().Split(read.Result).Where(e => e.Contains("LANVORIO.Studio", StringComparison.OrdinalIgnoreCase)).Select(e => e.Trim()).ToArray();
            report.AppendLine(events.Length == 0 ? "(Windows recorded nothing about it.)" : string.Join(Environment.NewLine + Environment.NewLine, events));
        }
        catch(Exception exception)
        {
            report.AppendLine("Could not read the Windows event log: " + exception.Message);
        }
        report.AppendLine();
        try
        {
            FileInfo[] dumps = Directory.Exists(DumpFolder)
                ? new DirectoryInfo(DumpFolder).GetFiles("*.dmp").Where(f => f.LastWriteTimeUtc >= sinceUtc)
                    .OrderByDescending(f => f.LastWriteTimeUtc).ToArray() : [];
            report.AppendLine(dumps.Length != 0
                ? "Crash dumps (send the newest with this file):" + Environment.NewLine +
                  string.Join(Environment.NewLine, dumps.Select(d => $"  {d.FullName} ({d.Length / 1024 / 1024} MB)"))
                : DumpsEnabled() ? "No crash dump was saved." : "Crash dumps are off (Help ▸ Record crash dumps turns them on for the next time).");
        }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException) { }
        if(previousRun is not null)
        {
            report.AppendLine();
            report.AppendLine("What LANVORIO recorded during that run (exceptions.log):");
            report.AppendLine(previousRun);
        }
        try { File.WriteAllText(ReportPath, report.ToString()); }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException) { }
    }

    private const string LocalDumpsKey = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\LANVORIO.Studio.exe";

    public static bool DumpsEnabled()
    {
        // Only a string DumpFolder value counts as enabled.
        try { using RegistryKey? key = Registry.LocalMachine.OpenSubKey(LocalDumpsKey); return key?.GetValue("DumpFolder") is string; }
        catch(Exception exception) when(exception is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return false; }
    }

    // The registration lives under HKLM, so enabling it is an elevated one-off
    // (UAC prompt via `runas`); afterwards any user's crashes get dumped.
    public static bool EnableDumps()
    {
        // Created first so the folder exists when Windows writes a dump into it.
        Directory.CreateDirectory(DumpFolder);
        string key = @"HKLM\SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\LANVORIO.Studio.exe";
        // DumpType 0 means custom: CustomDumpFlags is the raw MiniDumpWriteDump MINIDUMP_TYPE.
        string command = string.Join(" && ", [
                $"reg add \"{key}\" /v DumpFolder /t REG_EXPAND_SZ /d \"{DumpFolder}\" /f",
                $"reg add \"{key}\" /v DumpType /t REG_DWORD /d 0 /f",
                $"reg add \"{key}\" /v CustomDumpFlags /t REG_DWORD /d {6501} /f",
                $"reg add \"{key}\" /v DumpCount /t REG_DWORD /d 5 /f"]);
        try
        {
            // Declining the UAC prompt throws Win32Exception, which returns false.
            ProcessStartInfo info = new("cmd.exe", "/c " + command) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using Process? process = Process.Start(info);
            process?.WaitForExit(30_000);
            // The registry is checked again, so true means the values are actually present.
            return DumpsEnabled();
        }
        catch(System.ComponentModel.Win32Exception) { return false; }
    }
}
