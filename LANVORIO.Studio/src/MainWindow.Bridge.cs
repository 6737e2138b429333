using LANVORIO.Studio.Viewport;
using Microsoft.UI.Xaml;

namespace LANVORIO.Studio;

/// <summary>The AI bridge (the automation pipe agents drive the Studio through) and the AI agents window.</summary>
public sealed partial class MainWindow
{
    private Automation? _automation;

    /// <summary>The bridge's pipe state and command log. It outlives a stop, so the AI agents
    /// window keeps the history across a restart of the bridge.</summary>
    internal BridgeActivity Bridge { get; } = new();

    internal bool BridgeRunning => _automation is not null;

    internal string BridgePipe => Automation.DefaultPipe;

    /// <summary>Whether a game installation is open, as the AI agents window's checks report it.</summary>
    internal bool GameLoaded => Controller?.Session.Index is not null;

    /// <summary>The open project's name.</summary>
    internal string ProjectName => Controller?.Session.Document.Project.Name ?? "";

    /// <summary>The AI agents window while it is open.</summary>
    internal McpWindow? McpWindow { get; private set; }

    /// <summary>The VFX browser's hover preview while its card is shown (the bridge's api.fx.hover reads it).</summary>
    internal EffectPreview? EffectHover => FxHoverCard?.Visibility == Visibility.Visible ? _effectHover : null;

    /// <summary>Starts listening on the pipe.</summary>
    internal void StartBridge() => _automation ??= new Automation(BridgePipe, this, Bridge);

    /// <summary>Stops the pipe: agents' commands fail until it is started again.</summary>
    internal void StopBridge()
    {
        _automation?.Dispose();
        _automation = null;
    }

    /// <summary>Stops the bridge and starts it again after <paramref name="milliseconds"/>, as a
    /// user turning it off and on would. The reply of the command that asked goes out first: the
    /// pipe loop writes it before it sees the stop.</summary>
    internal object CycleBridge(int milliseconds)
    {
        StopBridge();
        _ = RestartBridgeAsync(milliseconds);
        return new { ok = true, pipe = BridgePipe, restartMs = milliseconds };
    }

    private async Task RestartBridgeAsync(int milliseconds)
    {
        await Task.Delay(milliseconds).ConfigureAwait(false);
        DispatcherQueue.TryEnqueue(StartBridge);
    }

    /// <summary>Shows the AI agents window, opening it the first time, on <paramref name="page"/>
    /// when one is given.</summary>
    internal McpWindow OpenMcpWindow(string? page)
    {
        if (McpWindow is null)
        {
            McpWindow = new McpWindow(this);
            McpWindow.Closed += (_, _) => McpWindow = null;
        }
        if (page is not null) McpWindow.ShowPage(page);
        McpWindow.Activate();
        return McpWindow;
    }
}
