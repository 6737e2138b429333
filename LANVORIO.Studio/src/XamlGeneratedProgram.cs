using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace LANVORIO.Studio;

/// <summary>
/// The start the XAML compiler generates for a WinUI 3 app, written by hand in its style: the XAML compiler runs
/// only on Windows. Program.Main calls it once the command line asks for the editor.
/// </summary>
internal static class XamlGeneratedProgram
{
    public static void XamlGeneratedMain()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }
}
