using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using LANVORIO.Render;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using WinRT.Interop;

namespace LANVORIO.Studio;

/// <summary>The classic gallery: a grid of card thumbnails, with a folder/category
/// browser on the left and a details/appearance panel on the right.</summary>
public sealed partial class LibraryWindow : Window
{
    /// <summary>Items being dragged right now.</summary>
    internal static IReadOnlyList<LibraryItem> Dragged { get; private set; } = Array.Empty<LibraryItem>();

    /// <summary>
    /// Matches folder names by exact, case-sensitive string equality, so names differing only in
    /// case count apart; a folder with no favourites yields zero, and every call rescans all
    /// favourites.
    /// </summary>
    Pair<string, int> FolderWithCount(string folder) => new Pair<string, int>(folder, _store.Favorites.Count(x => x.Folder == folder));
}

/// <summary>A key with its value, as a list row shows it (a folder and its favourite count).</summary>
public sealed record Pair<TKey, TValue>(TKey Key, TValue Value);
