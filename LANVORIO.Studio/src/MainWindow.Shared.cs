using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;

namespace LANVORIO.Studio;

public sealed partial class MainWindow
{
    /// <summary>The viewport's controller, created on <c>Viewport</c> by the constructor; it owns the session.</summary>
    internal ViewportController? Controller { get; private set; }

    /// <summary>The settings loaded at start; the session is created with this same instance.</summary>
    internal StudioSettings Settings { get; private set; } = null!;
}
