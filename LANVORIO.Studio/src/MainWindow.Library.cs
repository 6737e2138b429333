using Microsoft.UI.Xaml;

namespace LANVORIO.Studio;

// The asset library window: opened from the Add panel's button, the Window menu and
// the bridge's "library" op.
public sealed partial class MainWindow
{
    /// <summary>The library window while it is open.</summary>
    internal LibraryWindow? Library { get; private set; }

    /// <summary>
    /// Opens the library, or brings the open one forward. It lists the open game's assets, so with
    /// no game it stays shut: null, and the session's status says why.
    /// </summary>
    internal LibraryWindow? OpenLibrary()
    {
        if (Controller?.Session is not { } s)
            return null;
        if (s.Index is null)
        {
            s.Status = Loc.T("Open the game first: the library lists its assets.");
            return null;
        }
        if (Library is null)
        {
            Library = new LibraryWindow(s);
            Library.Closed += (_, _) => Library = null;
        }
        Library.Activate();
        return Library;
    }

    private void OnOpenLibrary(object sender, RoutedEventArgs e) => OpenLibrary();
}
