using System.Text.Json;
using System.Text.Json.Nodes;

namespace LANVORIO.Export;

/// <summary>An MCP client the server can be registered with.</summary>
public enum McpClientKind
{
    /// <summary>
    /// Each member names one client that can be registered with the server.
    /// </summary>
    ClaudeCode,
    ClaudeDesktop,
    Codex,
    Cursor,
    VsCode,
}

/// <summary>The state of a single client's configuration.</summary>
public enum McpRegistration
{
    /// <summary>
    /// These describe how a client's configuration stands relative to the server.
    /// </summary>
    NotInstalled,
    NotRegistered,
    Registered,
    Outdated,
}
