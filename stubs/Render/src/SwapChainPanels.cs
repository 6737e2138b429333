// Stand-in for the program's glue that hands a swap chain to a WinUI SwapChainPanel
// (ISwapChainPanelNative.SetSwapChain). With no device there is no swap chain to show, so the
// panel is left as it is.
using Microsoft.UI.Xaml.Controls;

namespace LANVORIO.Render;

public static class SwapChainPanels
{
    public static void Set(SwapChainPanel panel, IntPtr swapChain) { }
    public static void Detach(SwapChainPanel panel) { }
}
