using System.Runtime.InteropServices;

namespace LANVORIO.Studio;

/// <summary>What Windows knows about a window's input scale that WinUI does not hand out.</summary>
internal static class NativeInput
{
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);

    /// <summary>The window's scale: its DPI over the 96 of 100 %, so 1.5 at 150 %.</summary>
    public static double Dpi(nint window) => GetDpiForWindow(window) / 96.0;
}
