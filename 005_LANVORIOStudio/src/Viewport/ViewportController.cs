using LANVORIO.Render;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio.Viewport;

/// <summary>
/// Owns the renderer and the session behind MainWindow's viewport panel: the frame loop, camera
/// navigation, and pointer and key input routed to the current tool.
/// </summary>
internal sealed partial class ViewportController
{
    public StudioSession Session { get; }
    public D3DRenderer Renderer { get; }
}
