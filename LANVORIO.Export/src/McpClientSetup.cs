namespace LANVORIO.Export;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>Update and register the MCP server program for AI clients.</summary>
public static class McpClientSetup
{
    public const string ServerName = "lanvorio";

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    static readonly JsonDocumentOptions Lenient = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <summary>The stable path and the running program's copy a rebuild should replace.</summary>
    public static McpServerFiles Locate(string studioDirectory, string? overridePath = null)
    {
        var bundled = overridePath is not null && File.Exists(overridePath)
            ? Path.GetFullPath(overridePath)
            : File.Exists(Path.Combine(studioDirectory, "LANVORIO.Mcp.exe"))
                ? Path.Combine(studioDirectory, "LANVORIO.Mcp.exe") : null;

        // Under an artifacts folder that holds studio previews, clients launch the copy in artifacts/mcp.
        var stable = (string?)null;
        // Walks up from the studio folder, so a preview nested anywhere under artifacts still
        // shares the one artifacts/mcp copy.
        for (var d = new DirectoryInfo(studioDirectory); d is not null; d = d.Parent)
        {
            if (!d.Name.Equals("artifacts", StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(Path.Combine(d.FullName, "studio-previews"))) continue;
            stable = Path.Combine(d.FullName, "mcp", "LANVORIO.Mcp.exe");
            break;
        }
        // Outside an artifacts tree, clients launch the bundled program in place, so it never
        // counts as stale.
        stable ??= bundled ?? Path.Combine(studioDirectory, "LANVORIO.Mcp.exe");

        var path = new FileInfo(stable);
        // Size plus write time stands in for content: a rebuild that keeps both the same is not
        // seen as stale. A missing bundled copy or a stable path equal to it is never stale.
        var stale = bundled is not null
            && !string.Equals(bundled, stable, StringComparison.OrdinalIgnoreCase)
            && (!path.Exists || path.Length != new FileInfo(bundled).Length
                || path.LastWriteTimeUtc != File.GetLastWriteTimeUtc(bundled));
        return new McpServerFiles(
            bundled,
            stable,
            path.Exists,
            stale,
            path.Exists ? path.LastWriteTime : null,
            path.Exists ? path.Length : 0);
    }

    /// <summary>Copy this build's server program over the one AI clients launch.</summary>
    public static void Update(McpServerFiles files)
    {
        if (files.Bundled is null)
            throw new FileNotFoundException("This Studio build has no LANVORIO.Mcp.exe next to it.");
        Directory.CreateDirectory(Path.GetDirectoryName(files.Stable)!);
        // File.Copy keeps the source's write time, which lets Locate report the copy as current
        // afterwards.
        try { File.Copy(files.Bundled, files.Stable, overwrite: true); }
        catch (IOException e)
        {
            // A client that is running the server holds the exe open, so the overwrite fails with
            // an IOException.
            throw new IOException("The server program is in use by an AI client: stop the running " +
                "servers (or close the clients) and update again.", e);
        }
    }

    // --- clients -------------------------------------------------------------------------

    /// <summary>Read-only survey of every known client's registration, for the hub pane.</summary>
    public static IReadOnlyList<McpClientState> Inspect(McpEnvironment env, string server)
        => Enum.GetValues<McpClientKind>().Select(k => Inspect(k, env, server)).ToArray();

    public static McpClientState Inspect(McpClientKind kind, McpEnvironment env, string server)
    {
        var path = ConfigPath(kind, env);
        bool installed;
        string? command;
        var usable = true;
        switch (kind)
        {
            case McpClientKind.ClaudeCode:
            {
                var cli = env.FindCommand("claude");
                // A config file alone counts as installed, so manual entries are still reported
                // when the CLI is missing.
                installed = cli is not null || File.Exists(path);
                command = JsonCommand(path, "mcpServers");
                usable = cli is not null; // manual edits are read but the `mcp add/remove` path needs the CLI
                break;
            }
            case McpClientKind.Codex:
                installed = Directory.Exists(Path.GetDirectoryName(path)!) || env.FindCommand("codex") is not null;
                command = TomlCommand(path);
                break;
            case McpClientKind.VsCode:
                installed = Directory.Exists(Path.GetDirectoryName(path)!);
                command = JsonCommand(path, "servers");
                break;
            case McpClientKind.GenericJson:
                // Any client can take the entry by hand; there is no config of its own to read or write.
                installed = true;
                command = null;
                usable = false;
                break;
            default:
                installed = Directory.Exists(Path.GetDirectoryName(path)!);
                command = JsonCommand(path, "mcpServers");
                break;
        }

        // Any command that resolves to a different full path, including an empty one, counts as
        // OtherPath.
        var registration = command is not null ? SamePath(command, server) ? McpRegistration.Registered : McpRegistration.OtherPath
            : installed ? McpRegistration.NotRegistered : McpRegistration.NotInstalled;
        return new McpClientState(kind, DisplayName(kind), registration, path, command, installed && usable,
            Snippet(kind, server), RestartHint(kind));
    }

    public static string DisplayName(McpClientKind kind) => kind switch
    {
        McpClientKind.ClaudeCode => "Claude Code",
        McpClientKind.ClaudeDesktop => "Claude Desktop",
        McpClientKind.Codex => "Codex",
        McpClientKind.Cursor => "Cursor",
        McpClientKind.GenericJson => "Other clients",
        _ => "VS Code (Copilot)",
    };

    static string RestartHint(McpClientKind kind) => kind switch
    {
        McpClientKind.ClaudeCode => "Start a new Claude Code session (or /mcp) to load it.",
        McpClientKind.Codex => "Start a new Codex session to load it.",
        McpClientKind.ClaudeDesktop => "Quit Claude Desktop from the tray and open it again.",
        McpClientKind.Cursor => "Reload Cursor (or toggle the server in Settings ▸ MCP).",
        _ => "Reload VS Code, then start the server from the MCP list.",
    };

    /// <summary>Where each client keeps user-level (all projects) MCP servers.</summary>
    public static string ConfigPath(McpClientKind kind, McpEnvironment env) => kind switch
    {
        McpClientKind.ClaudeCode => Path.Combine(env.Home, ".claude.json"),
        McpClientKind.ClaudeDesktop => Path.Combine(env.AppData, "Claude", "claude_desktop_config.json"),
        McpClientKind.Codex => Path.Combine(env.Home, ".codex", "config.toml"),
        McpClientKind.Cursor => Path.Combine(env.Home, ".cursor", "mcp.json"),
        _ => Path.Combine(env.AppData, "Code", "User", "mcp.json"),
    };

    /// <summary>The exact text, for "copy" — and the preview on the setup screen.</summary>
    public static string Snippet(McpClientKind kind, string server) => kind switch
    {
        McpClientKind.ClaudeCode => $"claude mcp add --scope user {ServerName} -- \"{server}\"",
        McpClientKind.Codex => TomlBlock(server),
        // The shape VS Code expects in its user-level mcp.json.
        McpClientKind.VsCode => new JsonObject
        {
            ["servers"] = new JsonObject { [ServerName] = new JsonObject { ["type"] = "stdio", ["command"] = server } },
        }.ToJsonString(Indented),
        _ => GenericJson(server), // Claude Desktop, Cursor
    };

    public static string GenericJson(string server) => new JsonObject
    {
        ["mcpServers"] = new JsonObject
        {
            [ServerName] = new JsonObject { ["command"] = server, ["args"] = new JsonArray() },
        },
    }.ToJsonString(Indented);

    static string TomlBlock(string server) => $"""
        [mcp_servers.{ServerName}]
        command = '{server}'
        startup_timeout_sec = 60
        tool_timeout_sec = 1800

        """;

    static bool SamePath(string a, string b)
    {
        // Quotes are trimmed because a command may be stored quoted; an unparsable path counts as
        // a different one.
        try { return string.Equals(Path.GetFullPath(a.Trim('"')), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch (ArgumentException) { return false; }
    }

    // --- register / unregister -----------------------------------------------------------

    public static string Register(McpClientKind kind, McpEnvironment env, string server)
    {
        var path = ConfigPath(kind, env);
        switch (kind)
        {
            case McpClientKind.ClaudeCode:
            {
                var cli = env.FindCommand("claude") ?? throw new InvalidOperationException(
                    $"The claude command was not found. Install Claude Code, or paste: {Snippet(kind, server)}");
                // Replace rather than duplicate: drop any earlier (possibly stale) registration first.
                env.Run(cli, ["mcp", "remove", ServerName, "--scope", "user"]);
                var (code, output) = env.Run(cli, ["mcp", "add", "--scope", "user", ServerName, "--", server]);
                if (code != 0) throw new InvalidOperationException($"claude mcp add failed ({code}): {output}");
                return "Registered for your user with claude mcp add.";
            }
            case McpClientKind.Codex:
            {
                var text = File.Exists(path) ? File.ReadAllText(path) : "";
                WriteText(path, SetTomlBlock(text, server));
                return $"[mcp_servers.lanvorio] written to {path}.";
            }
            default:
            {
                var section = kind == McpClientKind.VsCode ? "servers" : "mcpServers";
                var doc = ReadJson(path) ?? new JsonObject();
                // A section that is missing or not an object is replaced with an empty one; the
                // rest of the document is kept.
                if (doc[section] is not JsonObject servers) doc[section] = servers = [];
                servers[ServerName] = kind == McpClientKind.VsCode
                    ? new JsonObject { ["type"] = "stdio", ["command"] = server }
                    : new JsonObject { ["command"] = server, ["args"] = new JsonArray() };
                WriteText(path, doc.ToJsonString(Indented) + Environment.NewLine);
                return $"\"{ServerName}\" written to {path}.";
            }
        }
    }

    public static string Unregister(McpClientKind kind, McpEnvironment env)
    {
        var path = ConfigPath(kind, env);
        switch (kind)
        {
            case McpClientKind.ClaudeCode:
            {
                var cli = env.FindCommand("claude") ?? throw new InvalidOperationException("The claude command was not found.");
                var (code, output) = env.Run(cli, ["mcp", "remove", ServerName, "--scope", "user"]);
                // A remove that fails only because nothing was registered is treated as success,
                // so Unregister can be repeated.
                if (code != 0 && !output.Contains("No MCP server", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"claude mcp remove failed ({code}): {output}");
                return "Removed with claude mcp remove.";
            }
            case McpClientKind.Codex:
            {
                if (!File.Exists(path)) return "Nothing to remove.";
                WriteText(path, RemoveTomlBlock(File.ReadAllText(path)));
                return $"[mcp_servers.lanvorio] removed from {path}.";
            }
            default:
            {
                var section = kind == McpClientKind.VsCode ? "servers" : "mcpServers";
                var doc = ReadJson(path);
                // Nothing is written, and so no backup is made, when there is no entry to remove.
                if (doc?[section] is not JsonObject servers || !servers.Remove(ServerName))
                    return "Nothing to remove.";
                WriteText(path, doc.ToJsonString(Indented) + Environment.NewLine);
                return $"\"{ServerName}\" removed from {path}.";
            }
        }
    }

    // --- reading user config -------------------------------------------------------------

    /// <summary>The JSON object in the file, or null when it does not exist. A file that exists
    /// but is not a JSON object is the user's to keep: it is refused rather than overwritten.</summary>
    static JsonObject? ReadJson(string path)
    {
        if (!File.Exists(path)) return null;
        var text = File.ReadAllText(path);
        // A blank file is treated as an empty object so it can be filled in rather than refused.
        if (string.IsNullOrWhiteSpace(text)) return [];
        return JsonNode.Parse(text, documentOptions: Lenient) as JsonObject
            ?? throw new InvalidDataException($"{path} is not a JSON object.");
    }

    static string? JsonCommand(string path, string key)
    {
        // An unreadable or malformed config reads as unregistered, so the survey never throws.
        try { return ReadJson(path)?[key]?[ServerName]?["command"]?.ToString(); }
        catch (Exception e) when (e is JsonException or InvalidDataException or IOException or UnauthorizedAccessException) { return null; }
    }

    // --- writing user config -------------------------------------------------------------

    /// <summary>Atomic write with a one-deep backup of whatever was there before. The old file is
    /// the user's, so a mistaken edit is always undoable.</summary>
    static void WriteText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Only the last version is kept; a second write overwrites the backup with the first
        // write's result.
        if (File.Exists(path)) File.Copy(path, path + ".lanvorio-backup", overwrite: true);
        var temp = path + ".lanvorio-tmp";
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        // The move replaces the target in one step, so a failed write leaves the old file and a
        // stray .lanvorio-tmp behind.
        File.Move(temp, path, overwrite: true);
    }

    // --- TOML: Codex's config.toml is a small known text, handled as text ------------------

    static readonly Regex TomlHeader = new(@"^\s*\[\[?\s*([^\]]+?)\s*\]\]?\s*(#.*)?$", RegexOptions.Compiled);

    /// <summary>Half-open line range of the lanvorio table in <paramref name="lines"/>, or null.</summary>
    static (int From, int To)? TomlRange(string[] lines)
    {
        int from = -1;
        for (var i = 0; i < lines.Length; i++)
        {
            var header = TomlHeader.Match(lines[i]);
            if (!header.Success) continue;
            // Spaces and double quotes are dropped so [mcp_servers."lanvorio"] and [ mcp_servers.lanvorio
            // ] match the same table.
            var name = header.Groups[1].Value.Replace(" ", "").Replace("\"", "");
            var mine = name == "mcp_servers.lanvorio" || name.StartsWith("mcp_servers.lanvorio.", StringComparison.Ordinal);
            // The range ends at the first header that is not ours; a later lanvorio header after that
            // is not included.
            if (from < 0 && mine) from = i;
            else if (from >= 0 && !mine) return (from, i);
        }
        return from < 0 ? null : (from, lines.Length);
    }

    /// <summary>The <c>command</c> Codex would actually launch, or null when there is no entry.</summary>
    public static string? TomlCommand(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var lines = File.ReadAllLines(path);
            // A table header with no command line yields an empty string, not null, so the caller
            // sees an entry that points nowhere rather than no entry.
            if (TomlRange(lines) is not var (from, to)) return null;
            foreach (var line in lines[from..to])
            {
                var m = Regex.Match(line, @"^\s*command\s*=\s*(?:'([^']*)'|""((?:[^""\\]|\\.)*)"")");
                // A literal single-quoted value is taken as written; an empty one falls through to
                // group 2, which is then empty and unescapes to an empty string.
                if (m.Success) return m.Groups[1].Success && m.Groups[1].Length > 0
                    ? m.Groups[1].Value : Regex.Unescape(m.Groups[2].Value);
            }
            return "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Replace the lanvorio table with a fresh one, keeping the rest of the file byte-for-byte.</summary>
    public static string SetTomlBlock(string text, string server)
    {
        var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        // The range covers the lanvorio table and any mcp_servers.lanvorio.* subtables, so a subtable such
        // as env stays attached to the replaced entry.
        if (TomlRange([.. lines]) is var (from, to))
        {
            // Replace in place when the command line is there, so unrelated fields survive.
            for (var i = from; i < to; i++)
                if (Regex.IsMatch(lines[i], @"^\s*command\s*=")) { lines[i] = $"command = '{server}'"; return string.Join(newline, lines); }
            // With no command line the new one goes straight under the header, which is always the
            // first line of the range.
            lines.Insert(from + 1, $"command = '{server}'");
            return string.Join(newline, lines);
        }
        // Trailing blank lines are trimmed so the appended block is separated by exactly one blank
        // line; an empty file gets the block alone.
        var trimmed = string.Join(newline, lines).TrimEnd();
        // The block literal uses \n, so it is converted to the file's own line ending to avoid
        // mixing CRLF and LF.
        return (trimmed.Length == 0 ? "" : trimmed + newline + newline) + TomlBlock(server).Replace("\n", newline);
    }

    public static string RemoveTomlBlock(string text)
    {
        var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        // Text with no lanvorio table comes back unchanged, so unregistering twice leaves the file as
        // it is.
        if (TomlRange([.. lines]) is not var (from, to)) return text;
        lines.RemoveRange(from, to - from);
        // Collapses the pair of blank lines left where the table was cut out; from > 0 keeps a
        // leading blank line, and the bound check stops at the end of the file.
        while (from < lines.Count && from > 0 && lines[from].Trim().Length == 0 && lines[from - 1].Trim().Length == 0)
            lines.RemoveAt(from);
        return string.Join(newline, lines);
    }
}
