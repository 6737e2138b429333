using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LANVORIO.Export;

namespace LANVORIO.Studio;

/// <summary>
/// Everything the Help page shows about the AI integration: whether the bridge answers,
/// whether this build carries a current server, whether the AI clients are registered to
/// it, and what the server has been failing at. Pure measurements and one bounded round
/// trip through the same pipe the agents use; nothing is changed, nothing is sent into the
/// game.
/// </summary>
internal static class McpDiagnostics
{
    public enum Level { Ok, Warning, Error, Info }

    public sealed record Check(string Title, Level Level, string Detail);

    /// <summary>What the page knows when it runs the checks: the bridge, the game, the
    /// server files and the AI clients.</summary>
    public sealed record Context(BridgeActivity Bridge, bool BridgeRunning, string Pipe,
        bool GameLoaded, string ProjectName, McpServerFiles Server,
        IReadOnlyList<McpClientState> Clients);

    /// <summary>
    /// This is per user, so each Windows account reads its own log.
    /// </summary>
    public static string LogPath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LANVORIO", "mcp.log");

    /// <summary>Everything, top to bottom. The round trip is the one part that talks to the
    /// running server, and it times out rather than hanging: a busy Studio must not make the
    /// page an unusable page.</summary>
    public static async Task<List<Check>> RunAsync(Context c, CancellationToken cancellation)
    {
        var checks = new List<Check>();

        if (!c.BridgeRunning)
            checks.Add(new Check(Loc.T("AI bridge"), Level.Error,
                Loc.T("Off: agents cannot reach this Studio. Start it on the Overview page.")));
        else if (c.Bridge.State == BridgeActivity.BridgeState.Waiting)
            checks.Add(new Check(Loc.T("AI bridge"), Level.Warning,
                Loc.F("Waiting: another LANVORIO Studio holds the pipe \"{0}\". Agents talk to that one; close it to use this one.", c.Pipe)));
        else
        {
            var (answers, how) = await PingAsync(c.Pipe, cancellation);
            checks.Add(new Check(Loc.T("AI bridge"), answers ? Level.Ok : Level.Error,
                answers
                    ? Loc.F("Listening on pipe \"{0}\" and answering ({1}).", c.Pipe, how)
                    : Loc.F("Pipe \"{0}\" does not answer: {1}", c.Pipe, how)));
        }

        checks.Add(c.GameLoaded
            ? new Check(Loc.T("Game"), Level.Ok, Loc.F("Loaded. Project: {0}.", c.ProjectName))
            : new Check(Loc.T("Game"), Level.Warning,
                Loc.T("Not loaded yet: agents' commands wait until it is (choose the installation if Studio asks).")));

        var server = c.Server;
        if (!server.StableExists)
        {
            checks.Add(new Check(Loc.T("Server program"), Level.Error,
                Loc.F("Not found at {0}. {1}", server.Stable, server.Bundled == null
                    ? Loc.T("This build has no LANVORIO.Mcp.exe either.")
                    : Loc.T("Use “Install / update” on the Overview page."))));
        }
        else
        {
            checks.Add(new Check(Loc.T("Server program"), server.Stale ? Level.Warning : Level.Ok,
                Loc.F("{0} ({1} MB, {2:yyyy-MM-dd HH:mm}){3}", server.Stable, server.StableBytes / 1048576,
                    server.StableWritten, server.Stale
                        ? Loc.T(". This Studio build carries a newer one: update it.")
                        : ".")));
        }

        // The round trip needs a listening bridge. With the bridge off or waiting it is reported
        // as skipped, and not at all without a server file.
        if (server.StableExists && c.BridgeRunning && c.Bridge.State == BridgeActivity.BridgeState.Listening)
            checks.AddRange(await SelfTestAsync(server.Stable, c.Pipe, cancellation));
        else if (server.StableExists)
            checks.Add(new Check(Loc.T("Round trip"), Level.Info, Loc.T("Skipped: the bridge is not listening.")));

        var connected = c.Clients.Where(x => x.Registration == McpRegistration.Registered)
            .Select(x => x.Name).ToArray();
        var other = c.Clients.Where(x => x.Registration == McpRegistration.OtherPath).ToArray();
        if (other.Length > 0)
            checks.Add(new Check(Loc.T("AI clients"), Level.Warning,
                string.Join(" ", other.Select(o => Loc.F("{0} runs another program ({1}): register it again.", o.Name, o.RegisteredCommand)))));
        if (connected.Length > 0)
            checks.Add(new Check(Loc.T("AI clients"), Level.Ok, Loc.F("Connected: {0}.", string.Join(", ", connected))));
        else if (other.Length == 0)
            checks.Add(new Check(Loc.T("AI clients"), Level.Warning,
                Loc.T("No AI client is connected yet: see “Connect an AI”.")));

        // More than one Studio is not a fault (it is exactly what two pipe instances are
        // for), but the agent holds one session with one program: it is worth knowing.
        var studios = Process.GetProcessesByName("LANVORIO.Studio").Length;
        if (studios > 1)
            checks.Add(new Check(Loc.T("Other Studios"), Level.Warning,
                Loc.F("{0} LANVORIO Studio windows are running: agents talk to the one holding \"{1}\" (the first opened).", studios, c.Pipe)));

        var log = ReadLog(400);
        // The leading space is part of the match, and ordinal comparison keeps it case-sensitive.
        var faults = log.Count(l => l.Contains(" failed", StringComparison.Ordinal));
        checks.Add(log.Count == 0
            ? new Check(Loc.T("Server log"), Level.Info, Loc.T("Empty: no agent has used the server yet on this PC."))
            : new Check(Loc.T("Server log"), faults > 0 ? Level.Warning : Level.Ok,
                faults > 0
                    ? Loc.F("{0} failure(s) in the last {1} lines (see below).", faults, log.Count)
                    : Loc.F("No failure in the last {0} lines.", log.Count)));

        return checks;
    }

    /// <summary>Connect and ask for the status. A pipe created by another account is
    /// refused (CurrentUserOnly), which surfaces here as what it is.</summary>
    private static async Task<(bool ok, string how)> PingAsync(string pipe, CancellationToken cancellation)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            await using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // A timeout here throws TimeoutException, reported separately from a slow reply.
            await client.ConnectAsync(15000, cancellation);
            // Without a byte-order mark, the first byte the bridge reads is the request's "{".
            // AutoFlush sends the line before the read begins.
            using var writer = new StreamWriter(client, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(client, new UTF8Encoding(false), leaveOpen: true);
            await writer.WriteLineAsync("{\"op\":\"api.status\",\"client\":\"diagnostics\"}");
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The reply has its own 8 s limit, on top of the connect wait.
            limit.CancelAfter(8000);
            var line = await reader.ReadLineAsync(limit.Token);
            // Only a reply with "ok": true counts. Any other reply is shown raw as the reason.
            return line != null && IsOk(line)
                ? (true, Loc.F("{0} ms", watch.ElapsedMilliseconds))
                : (false, line ?? Loc.T("no reply"));
        }
        catch (TimeoutException) { return (false, Loc.T("no connection within 15 s (Studio busy with a long command, or frozen)")); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException) { return (false, ex.Message); }
    }

    /// <summary>True only for a JSON reply whose "ok" is the boolean true.</summary>
    private static bool IsOk(string line)
    {
        try { return JsonNode.Parse(line)?["ok"]?.GetValue<bool>() ?? false; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return false; }
    }

    /// <summary>Spawn the real agent program with --attach-only (same behaviour and pipe
    /// as what an AI client launches, but without claiming the pipe the running Studio
    /// holds, and with a log of its own), handshake as the agent would, and count the tools.
    /// Three steps, reported in the order a failure would be most instructive.</summary>
    private static async Task<List<Check>> SelfTestAsync(string exe, string pipe, CancellationToken cancellation)
    {
        var checks = new List<Check>();
        // A separate log keeps self-test traffic out of mcp.log, whose failure count is reported
        // below.
        var selfTestLog = Path.Combine(Path.GetTempPath(), "lanvorio-mcp-selftest.log");
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true
        };
        foreach (var argument in new[] { "--attach-only", "--pipe", pipe, "--log", selfTestLog })
            psi.ArgumentList.Add(argument);

        Process? process = null;
        var watch = Stopwatch.StartNew();
        try
        {
            process = Process.Start(psi) ?? throw new InvalidOperationException("Could not start the server.");
            // Stderr is drained from the start, so the server never stalls on a full error pipe
            // while stdin and stdout are in use; ErrorTailAsync reads this task later.
            var errors = process.StandardError.ReadToEndAsync(cancellation);

            async Task<JsonObject?> Exchange(int id, string method, JsonObject parameters, int timeoutMs)
            {
                await process.StandardInput.WriteLineAsync(new JsonObject
                {
                    ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters
                }.ToJsonString());
                await process.StandardInput.FlushAsync(cancellation);
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                limit.CancelAfter(timeoutMs);
                // Lines whose id differs, or that have none (notifications, log output), are
                // skipped. End of output (the server exited) gives null. Running past timeoutMs
                // throws OperationCanceledException, which is reported as a "Server starts" error.
                while (await process.StandardOutput.ReadLineAsync(limit.Token) is { } raw)
                    if (JsonNode.Parse(raw) is JsonObject message && message["id"]?.GetValue<int>() == id)
                        return message;
                return null;
            }

            var init = await Exchange(1, "initialize", new JsonObject
            {
                ["protocolVersion"] = "2025-06-18",
                ["capabilities"] = new JsonObject(),
                ["clientInfo"] = new JsonObject { ["name"] = "lanvorio-diagnostics", ["version"] = "1" }
            }, 15000);
            // Without serverInfo the later steps could only time out, so the test stops after this
            // one check.
            if (init?["result"]?["serverInfo"] is not JsonObject info)
            {
                checks.Add(new Check(Loc.T("Server starts"), Level.Error,
                    Loc.F("It did not answer the MCP handshake. {0}", await ErrorTailAsync(errors))));
                return checks;
            }
            // This notification has no id, so no reply is awaited. The handshake must finish with
            // it before tools/list is sent.
            await process.StandardInput.WriteLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");

            var tools = await Exchange(2, "tools/list", new JsonObject(), 10000);
            var toolCount = (tools?["result"]?["tools"] as JsonArray)?.Count ?? 0;
            checks.Add(new Check(Loc.T("Server starts"), toolCount > 0 ? Level.Ok : Level.Error,
                Loc.F("{0} {1} answered in {2} ms with {3} tools (protocol {4}).",
                    info["name"], info["version"], watch.ElapsedMilliseconds, toolCount,
                    init["result"]?["protocolVersion"])));

            // Restarted so the round-trip time excludes server startup and the tool listing.
            watch.Restart();
            var call = await Exchange(3, "tools/call", new JsonObject
            {
                ["name"] = "studio_status", ["arguments"] = new JsonObject()
            }, 30000);
            var result = call?["result"];
            var text = (result?["content"] as JsonArray)?.OfType<JsonObject>().Select(x => x["text"]?.ToString())
                .FirstOrDefault(t => t != null) ?? "";
            // An error reply or a timeout leaves result null and counts as failed, like isError
            // true. The shown text prefers the first text content, then the error message.
            var failed = result == null || (result["isError"]?.GetValue<bool>() ?? false);
            checks.Add(new Check(Loc.T("Round trip"), failed ? Level.Error : Level.Ok,
                failed ? Loc.F("studio_status failed: {0}", text.Length > 0 ? text : (call?["error"]?["message"]?.ToString() ?? Loc.T("no reply")))
                       : Loc.F("studio_status reached this Studio through the pipe in {0} ms.", watch.ElapsedMilliseconds)));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException or JsonException)
        {
            checks.Add(new Check(Loc.T("Server starts"), Level.Error, ex.Message));
        }
        finally
        {
            if (process != null)
            {
                // Closing stdin ends the server's input so it can exit by itself. Only if it is
                // still running after 3 s is its whole process tree killed.
                try { process.StandardInput.Close(); } catch (Exception) { }
                try { if (!process.WaitForExit(3000)) process.Kill(true); } catch (Exception) { }
                process.Dispose();
            }
        }
        return checks;
    }

    /// <summary>The end of what the server wrote to its error output, waiting at most two
    /// seconds for it.</summary>
    internal static async Task<string> ErrorTailAsync(Task<string> errors)
    {
        try
        {
            // Stderr only completes when the server closes it. If that has not happened within 2
            // s, or reading failed, the tail is empty.
            var text = await errors.WaitAsync(TimeSpan.FromSeconds(2));
            // Keeps the last 300 characters: 1,000 characters of output become "…" plus the final
            // 300.
            return text.Length > 300 ? "…" + text.Substring(text.Length - 300) : text;
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>The tail of mcp.log; the server writes one line per command and one per
    /// failure, so reading only the end keeps this page free regardless of how large the file grew.</summary>
    public static List<string> ReadLog(int lines)
    {
        try
        {
            if (!File.Exists(LogPath)) return new List<string>();
            // ReadWrite and Delete sharing let the server keep writing to, or remove, the log
            // while it is being read.
            using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Reads only about the last 220 bytes per wanted line. For 400 lines that is the last
            // 88,000 bytes. If lines run longer, fewer than the requested number come back.
            var back = Math.Max(0, stream.Length - lines * 220L);
            stream.Seek(back, SeekOrigin.Begin);
            var all = new StreamReader(stream).ReadToEnd()
                .Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
            if (back > 0 && all.Count > 0) all.RemoveAt(0); // the line the seek cut in two
            // Returns at most the last lines entries.
            return all.Count <= lines ? all : all.Slice(all.Count - lines, lines);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new List<string>();
        }
    }

    /// <summary>Every running server, with whose it is when that is discoverable. A process
    /// that cannot be opened still gets its row, without start time or path.</summary>
    public static List<ServerProcess> RunningServers()
    {
        var parents = Snapshot();
        var servers = new List<ServerProcess>();
        foreach (var process in Process.GetProcessesByName("LANVORIO.Mcp"))
        {
            // Each Process from GetProcessesByName holds a handle and is disposed here.
            using (process)
            {
                DateTime? started = null;
                var path = "";
                // Opening another account's or an elevated process throws. Both values sit in one
                // try, so a failure on StartTime also leaves the path empty.
                try { started = process.StartTime; path = process.MainModule?.FileName ?? ""; }
                catch (Exception) { }
                // Clients start the server program itself (its path is the registered command),
                // so the parent is the client that owns it.
                var by = parents.TryGetValue(process.Id, out var up) && parents.TryGetValue(up.Parent, out var owner)
                    ? Loc.F("{0} (pid {1})", owner.Name, up.Parent)
                    : Loc.T("unknown");
                servers.Add(new ServerProcess(process.Id, started, by, path));
            }
        }
        return servers;
    }

    /// <summary>What Windows reports about parent processes: process id to parent id and
    /// executable name.</summary>
    private static Dictionary<int, (int Parent, string Name)> Snapshot()
    {
        var map = new Dictionary<int, (int, string)>();
        // Takes one snapshot of the process list, which the Process32 calls below walk.
        var snapshot = CreateToolhelp32Snapshot(2, 0);
        // A failed snapshot gives an empty map, so every server's owner shows as "unknown".
        if (snapshot == -1) return map;
        try
        {
            // Size must be set before the first call or Windows rejects the entry.
            var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            if (Process32FirstW(snapshot, ref entry))
                do map[(int)entry.ProcessId] = ((int)entry.ParentProcessId, entry.ExeFile);
                while (Process32NextW(snapshot, ref entry));
        }
        finally
        {
            CloseHandle(snapshot);
        }
        return map;
    }

    /// <summary>
    /// Stop one server. The id is re-checked against its name before the kill: nothing in
    /// these rows is trusted to still be current.
    /// </summary>
    public static void Stop(int id)
    {
        // This throws if no process has this id any more.
        using var process = Process.GetProcessById(id);
        // The id may now belong to another program, so only a process still named LANVORIO.Mcp is
        // killed. ProcessName carries no .exe extension.
        if (!process.ProcessName.Equals("LANVORIO.Mcp", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Not an LANVORIO MCP server.");
        // True ends the server's child processes as well.
        process.Kill(true);
    }

    public sealed record ServerProcess(int Id, DateTime? Started, string Parent, string Path);

    /// <summary>
    /// Field order and sizes must match the native PROCESSENTRY32W. A mismatch makes Size wrong and
    /// misreads every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size, Usage, ProcessId;
        public IntPtr DefaultHeapId;
        public uint ModuleId, Threads, ParentProcessId;
        public int PriorityBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
