namespace LANVORIO.Export;

/// <summary>An MCP-capable tool Studio can register the server with.</summary>
public enum McpClientKind
{
    /// <summary>
    /// Declaration order sets the order of rows in the Inspect survey.
    /// </summary>
    ClaudeCode,
    ClaudeDesktop,
    Codex,
    Cursor,
    VsCode,
    /// <summary>Any other client, which takes the generic JSON entry pasted by hand.</summary>
    GenericJson,
}

/// <summary>
/// Order runs from least to most set up, with OtherPath last.
/// </summary>
public enum McpRegistration
{
    /// <summary>The client's config folder does not exist: the tool is not installed.</summary>
    NotInstalled,
    /// <summary>Installed, but the server is not registered.</summary>
    NotRegistered,
    /// <summary>
    /// Registered and pointing at this Studio's server.
    /// </summary>
    Registered,
    /// <summary>Registered, but pointing somewhere other than this Studio's server.</summary>
    OtherPath,
}

/// <summary>The server program, where this Studio's copy lives, and whether the install copy is behind.</summary>
public sealed record McpServerFiles(string? Bundled, string Stable, bool StableExists, bool Stale, DateTime? StableWritten, long StableBytes);

/// <summary>One client's registration as the hub reads it. <see cref="CanRegister"/> is false when
/// installed but with no usable command (Claude Code without its CLI on PATH).</summary>
public sealed record McpClientState(
    McpClientKind Kind,
    string Name,
    McpRegistration Registration,
    string ConfigPath,
    string? RegisteredCommand,
    bool CanRegister,
    string Snippet,
    string RestartHint);
