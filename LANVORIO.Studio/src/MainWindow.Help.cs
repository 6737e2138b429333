using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

/// <summary>Help: about, the credits of what the Studio is made with, crash dumps; and the AI agents window.</summary>
public sealed partial class MainWindow
{
    /// <summary>The about and credits window while it is open.</summary>
    internal CreditsWindow? Credits { get; private set; }

    private void OnAbout(object sender, RoutedEventArgs e) => OpenCredits("about");

    private void OnCredits(object sender, RoutedEventArgs e) => OpenCredits("credits");

    private void OnOpenMcp(object sender, RoutedEventArgs e) => OpenMcpWindow(null);

    /// <summary>Shows the about and credits window on <paramref name="page"/> (about or credits), opening it the first time.</summary>
    internal CreditsWindow OpenCredits(string page)
    {
        if (Credits is null)
        {
            Credits = new CreditsWindow();
            Credits.Closed += (_, _) => Credits = null;
        }
        Credits.ShowPage(page);
        Credits.Activate();
        return Credits;
    }

    internal void CloseCredits() => Credits?.Close();

    /// <summary>Turns on Windows' crash dumps for the Studio (an elevated, one-off registration), or says where they go.</summary>
    private async void OnRecordDumps(object sender, RoutedEventArgs e)
    {
        if (CrashReport.DumpsEnabled())
        {
            await ShowMessageAsync(Loc.T("Crash dumps"), Loc.F("Crash dumps are on: a crash leaves one in {0}.", CrashReport.DumpFolder));
            return;
        }
        if (!await Parts.AskYes(this, "Record crash dumps?",
                Loc.T("Windows then keeps a dump when the Studio crashes, which helps find the cause. Turning it on asks for administrator rights once."),
                "Turn on", ContentDialogButton.Primary))
            return;
        bool on = await Task.Run(CrashReport.EnableDumps);
        App.Breadcrumb(on ? "Crash dumps on" : "Crash dumps not turned on");
        await ShowMessageAsync(Loc.T("Crash dumps"), on
            ? Loc.F("Crash dumps are on: a crash leaves one in {0}.", CrashReport.DumpFolder)
            : Loc.T("Crash dumps could not be turned on: administrator rights were not given."));
    }
}
