/*
 * Runs LANVORIO.Mcp as a child process that exchanges JSON-RPC lines on stdin and stdout, while
 * the test stands in for the Studio by listening on a uniquely named pipe. RunAsync performs the
 * handshake, lists the tools and calls studio_status. ServeOnce answers a single request line on
 * the pipe and returns it, so the test can check what the server forwarded. The diagnostics test
 * reuses ServeOnce with a reply that is not JSON.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json.Nodes;
using LANVORIO.Export;
using LANVORIO.Studio;
using Xunit;

namespace LANVORIO.Tests.Studio;

/// <summary>LANVORIO.Mcp as an AI client starts it: MCP on stdio, tool calls forwarded to the Studio's pipe.</summary>
public sealed class McpServerTests
{
    [Fact]
    public async Task StudioStatusGoesThroughThePipeAndComesBackAsTheToolResult()
    {
        // A fresh GUID in the name keeps each test's pipe separate from any other.
        var pipe = "lanvorio-test-" + Guid.NewGuid().ToString("N");
        await using var studio = Listen(pipe);
        // ServeOnce is started before RunAsync so that the pipe is already waiting when the
        // forwarded tool call connects.
        var served = ServeOnce(studio, "{\"ok\":true,\"status\":\"Ready\",\"fps\":60}");

        var (tools, result) = await RunAsync(pipe);

        Assert.Contains("studio_status", tools);
        Assert.Contains("lanvorio_gui", tools);
        // The forwarded request is one JSON line; its client starts with the clientInfo name sent
        // during the handshake.
        var request = JsonNode.Parse(await served.WaitAsync(TimeSpan.FromSeconds(10)))!;
        Assert.Equal("api.status", (string?)request["op"]);
        Assert.StartsWith("lanvorio-test", (string?)request["client"]);
        Assert.False((bool?)result["isError"] ?? false);
        // The text of the first content item is the Studio's reply JSON, passed through unchanged.
        Assert.Equal("Ready", (string?)JsonNode.Parse((string)result["content"]![0]!["text"]!)!["status"]);
    }

    [Fact]
    public async Task WithNoStudioListeningTheToolAnswersAnErrorQuickly()
    {
        var watch = Stopwatch.StartNew();
        // No pipe has this name, so the call must come back as an error result within 20 s instead
        // of hanging.
        var (_, result) = await RunAsync("lanvorio-nobody-" + Guid.NewGuid().ToString("N"));

        Assert.True((bool?)result["isError"]);
        Assert.Contains("No LANVORIO Studio", (string?)result["content"]![0]!["text"]);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task TheDiagnosticsShowABridgeReplyThatIsNotJsonAsTheReason()
    {
        var pipe = "lanvorio-test-" + Guid.NewGuid().ToString("N");
        await using var studio = Listen(pipe);
        var served = ServeOnce(studio, "busy");
        var bridge = new BridgeActivity();
        // The bridge is marked Listening on the pipe, so the diagnostics go on to query it.
        bridge.SetState(BridgeActivity.BridgeState.Listening, pipe);

        var checks = await McpDiagnostics.RunAsync(new McpDiagnostics.Context(bridge, true, pipe, false, "",
            new McpServerFiles(null, Path.Combine(Path.GetTempPath(), pipe + ".exe"), false, false, null, 0), []), default);

        await served.WaitAsync(TimeSpan.FromSeconds(10));
        // The first check is an Error whose detail ends with the raw reply "busy".
        Assert.Equal((McpDiagnostics.Level.Error, true), (checks[0].Level, checks[0].Detail.EndsWith("busy")));
    }

    /// <summary>The Studio's end of the bridge pipe.</summary>
    private static NamedPipeServerStream Listen(string pipe) => new(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    /// <summary>Answers the first request line with <paramref name="reply"/>; the request's text.</summary>
    private static Task<string> ServeOnce(NamedPipeServerStream studio, string reply) => Task.Run(async () =>
    {
        // Reader and writer use leaveOpen so that disposing them leaves the pipe to the test's
        // await using; AutoFlush sends the reply immediately.
        await studio.WaitForConnectionAsync();
        using var reader = new StreamReader(studio, leaveOpen: true);
        using var writer = new StreamWriter(studio, leaveOpen: true) { AutoFlush = true };
        var request = await reader.ReadLineAsync();
        await writer.WriteLineAsync(reply);
        return request!;
    });

    /// <summary>Handshake, tools/list and tools/call studio_status; the tool names and the call's result.</summary>
    private static async Task<(string[] Tools, JsonNode Result)> RunAsync(string pipe)
    {
        // Falls back to dotnet on the PATH when DOTNET_HOST_PATH is unset.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        // Passing the arguments through ArgumentList means the paths need no quoting.
        foreach (var argument in new[] { "exec", Path.Combine(AppContext.BaseDirectory, "LANVORIO.Mcp.dll"),
            "--attach-only", "--pipe", pipe, "--log", Path.Combine(Path.GetTempPath(), pipe + ".log") })
            start.ArgumentList.Add(argument);
        using var server = Process.Start(start)!;
        // One 30 s budget covers every read made in this run.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            async Task<JsonNode> Send(int id, string method, JsonObject parameters)
            {
                await server.StandardInput.WriteLineAsync(new JsonObject
                    { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters }.ToJsonString());
                await server.StandardInput.FlushAsync();
                // Lines with another id or none are skipped until the matching response arrives;
                // if output ends first, the loop exits and Send throws.
                while (await server.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
                    if (JsonNode.Parse(line) is { } message && (int?)message["id"] == id) return message["result"]!;
                throw new EndOfStreamException("The server stopped answering.");
            }

            var init = await Send(1, "initialize", new JsonObject
            {
                ["protocolVersion"] = "2025-06-18", ["capabilities"] = new JsonObject(),
                ["clientInfo"] = new JsonObject { ["name"] = "lanvorio-test", ["version"] = "1" },
            });
            Assert.Equal("lanvorio", (string?)init["serverInfo"]!["name"]);
            // The notification has no id, so no answer is awaited for it.
            await server.StandardInput.WriteLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            var tools = (await Send(2, "tools/list", new JsonObject()))["tools"]!.AsArray().Select(t => (string)t!["name"]!).ToArray();
            var result = await Send(3, "tools/call", new JsonObject { ["name"] = "studio_status", ["arguments"] = new JsonObject() });
            return (tools, result);
        }
        finally
        {
            // Closing stdin lets the server finish; if it hasn't exited within 5 s, its whole
            // process tree is killed.
            server.StandardInput.Close();
            if (!server.WaitForExit(5000)) server.Kill(true);
        }
    }
}
