using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace LANVORIO.Mcp;

/// <summary>
/// The MCP server AI clients start (stdio). Each tool call becomes one command line on the
/// Studio's automation pipe, and the Studio's one-line JSON reply is the tool's result.
/// Switches: <c>--pipe NAME</c> (the Studio's bridge pipe), <c>--attach-only</c> (never starts a
/// Studio), <c>--log FILE</c> (one line per command and per failure).
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        string? Value(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        // The same defaults as the Studio: Automation.DefaultPipe, and the log McpDiagnostics reads.
        var bridge = new StudioBridge(
            Value("--pipe") ?? "lanvorio-studio",
            args.Contains("--attach-only"),
            Value("--log") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVORIO", "mcp.log"));

        var options = new McpServerOptions
        {
            ServerInfo = new Implementation { Name = "lanvorio", Version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1.0.0" },
            ServerInstructions = "Drives a running LANVORIO Studio: studio_status first, then studio with any bridge command.",
            ToolCollection =
            [
                McpServerTool.Create(
                    [Description("The Studio's state: status line, game loaded, camera, selection, frame rate, streaming (the bridge's api.status).")]
                    (McpServer server, CancellationToken cancellation) => bridge.SendAsync(Client(server), "api.status", null, cancellation),
                    new McpServerToolCreateOptions { Name = "studio_status", ReadOnly = true }),
                McpServerTool.Create(
                    [Description("Runs one Studio bridge command: command is its op (api.camera, api.query, api.place, api.screenshot, api.project.save, …), params its JSON parameters. The reply is the Studio's JSON answer.")]
                    (McpServer server, [Description("The bridge op, for example api.query.")] string command,
                        [Description("The op's parameters as a JSON object.")] JsonElement? @params = null, CancellationToken cancellation = default)
                        => bridge.SendAsync(Client(server), command, @params, cancellation),
                    new McpServerToolCreateOptions { Name = "studio" }),
                McpServerTool.Create(
                    [Description("Remote control of the Studio's AI agents window: state, page (Overview, Connect, Activity, Diagnostics), diagnostics (runs the checks), close.")]
                    (McpServer server, [Description("state, page, diagnostics or close.")] string action,
                        [Description("The page, for action page.")] string? page = null, CancellationToken cancellation = default)
                        => action == "close"
                            ? bridge.SendAsync(Client(server), "mcp-window-close", null, cancellation)
                            : bridge.SendAsync(Client(server), "mcp-window", JsonSerializer.SerializeToElement(new { action, page }), cancellation),
                    new McpServerToolCreateOptions { Name = "lanvorio_gui" }),
            ],
        };
        await using var server = McpServer.Create(new StdioServerTransport(options), options);
        await server.RunAsync();
        return 0;
    }

    /// <summary>The client tag the bridge records: the AI client's own name and version.</summary>
    private static string Client(McpServer server)
        => server.ClientInfo is { } info ? $"{info.Name} {info.Version}".Trim() : "mcp";
}

/// <summary>The Studio's automation pipe as the tools use it: one JSON line out, one back.</summary>
internal sealed class StudioBridge(string pipe, bool attachOnly, string logPath)
{
    private readonly object _logGate = new();
    private bool _started;

    public async Task<CallToolResult> SendAsync(string client, string op, JsonElement? parameters, CancellationToken cancellation)
    {
        var request = parameters is { ValueKind: JsonValueKind.Object } p ? JsonObject.Create(p)!.DeepClone().AsObject() : new JsonObject();
        request["op"] = op;
        request["client"] = client;
        var watch = Stopwatch.StartNew();
        try
        {
            var reply = await ExchangeAsync(request.ToJsonString(), cancellation);
            // The bridge answers {"ok":false,"error":…} when a command fails.
            var failed = JsonNode.Parse(reply) is JsonObject answer && answer["ok"] is JsonValue ok
                && ok.TryGetValue(out bool value) && !value;
            Log($"{client} {op} {(failed ? "failed" : "ok")} in {watch.ElapsedMilliseconds} ms");
            return Result(reply, failed);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            Log($"{client} {op} failed: {ex.Message}");
            return Result(ex.Message, true);
        }
    }

    private async Task<string> ExchangeAsync(string line, CancellationToken cancellation)
    {
        await using var stream = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // A Studio that runs but is busy with another client's command holds the one pipe
        // instance: wait for it. With none running the wait is short, unless one is started here.
        var running = StudioRunning();
        if (!running && !attachOnly && StartStudio()) running = true;
        try { await stream.ConnectAsync(running ? 120_000 : 2_000, cancellation); }
        catch (TimeoutException)
        {
            throw new TimeoutException(running
                ? $"The LANVORIO Studio did not answer on pipe \"{pipe}\" (busy with a long command, or its AI bridge is off)."
                : $"No LANVORIO Studio is listening on pipe \"{pipe}\": open the Studio (its AI bridge on) and try again.");
        }
        var utf8 = new UTF8Encoding(false);
        using var writer = new StreamWriter(stream, utf8, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(stream, utf8, leaveOpen: true);
        await writer.WriteLineAsync(line.AsMemory(), cancellation);
        return await reader.ReadLineAsync(cancellation)
            ?? throw new IOException("The Studio closed the pipe without answering.");
    }

    private bool StudioRunning() => _started || Process.GetProcessesByName("LANVORIO.Studio").Length > 0;

    /// <summary>Starts the Studio that sits beside this program, once.</summary>
    private bool StartStudio()
    {
        var studio = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "LANVORIO.Studio.exe" : "LANVORIO.Studio");
        if (!File.Exists(studio)) return false;
        Log($"starting {studio}");
        using var process = Process.Start(new ProcessStartInfo(studio) { UseShellExecute = false });
        return _started = process is not null;
    }

    private static CallToolResult Result(string text, bool failed)
        => new() { Content = [new TextContentBlock { Text = text }], IsError = failed };

    private void Log(string text)
    {
        lock (_logGate)
        {
            // The log is a convenience: a folder or file that cannot be written never fails a command.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath))!);
                File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
