/*
 * Builds the World tab's controls and handles its bookmark and go-to-coordinates actions.
 * BuildWorldPanel passes each control through Wire with a number, and the handlers below work
 * through fields such as BookmarkList, BookmarkName, NoBookmarks and GoX, GoY and GoZ. Bookmarks
 * live in Settings.Bookmarks: every add or delete saves the settings and then rebuilds the list
 * with RefreshBookmarks. Camera moves go through the session's GoTo with a CameraBookmark, and
 * every session action returns at once when Controller has no session.
 */
using LANVORIO.Studio.Session;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

// The World tab: night, the edit layer with collision and occluders shown on every layer, the
// camera's bookmarks and going to coordinates (settings.Bookmarks, s.CurrentView and
// s.GoTo, as the bridge's goto and api.bookmarks), and the map area.
public sealed partial class MainWindow
{
    /// <summary>
    /// Bookmark count at the last rebuild; it is -1 before the first one, so it matches no real
    /// count, not even zero.
    /// </summary>
    private int _bookmarksShown = -1;

    private ScrollViewer BuildWorldPanel()
    {
        var stack = new StackPanel { Spacing = 10, Padding = new Thickness(16, 12, 16, 16) };
        stack.Children.Add(Parts.Caption("View"));
        stack.Children.Add(Wire(127, new ToggleSwitch { Header = Loc.T("Night") }));

        stack.Children.Add(Parts.Caption("Edit layer"));
        var layers = Wire(130, new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch });
        // One item per EditLayer value in declaration order, each carrying the value itself in its
        // Tag.
        foreach (var layer in Enum.GetValues<StudioSession.EditLayer>())
            layers.Items.Add(new ComboBoxItem { Content = LayerName(layer), Tag = layer });
        stack.Children.Add(layers);
        stack.Children.Add(Wire(128, Parts.Check("Show collision on every layer")));
        stack.Children.Add(Wire(129, Parts.Check("Show occluders on every layer")));

        stack.Children.Add(Parts.Caption("Bookmarks"));
        stack.Children.Add(Wire(131, new ListView { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.None, MaxHeight = 260 }));
        stack.Children.Add(Wire(132, Parts.Hint("No bookmark yet: name this view and add it to come back to it.")));
        var name = Wire(138, new TextBox { PlaceholderText = Loc.T("Name of this view") });
        var add = Wire(139, Parts.ActionButton("Add", glyph: "\uE734"));
        add.HorizontalAlignment = HorizontalAlignment.Right;
        var addRow = new Grid { ColumnSpacing = 6, ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        addRow.Children.Add(name);
        Grid.SetColumn(add, 1);
        addRow.Children.Add(add);
        stack.Children.Add(addRow);

        stack.Children.Add(Parts.Caption("Go to"));
        // X and Y accept -100000 to 100000 and Z only -10000 to 10000, all in steps of 1.
        stack.Children.Add(Parts.Columns(
            Wire(144, Parts.Number("X", -100000, 100000, 1)),
            Wire(143, Parts.Number("Y", -100000, 100000, 1)),
            Wire(142, Parts.Number("Z", -10000, 10000, 1))));
        stack.Children.Add(Parts.Columns(
            Wire(140, Parts.ActionButton("Where the camera is", glyph: "\uE81D")),
            Wire(141, Parts.ActionButton("Go", glyph: "\uE72A"))));

        stack.Children.Add(Parts.Caption("Map"));
        stack.Children.Add(Wire(145, new Grid
        {
            Height = 180,
            Background = Parts.Brush("TileBackgroundBrush"),
            Children =
            {
                Wire(146, new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform }),
                Wire(147, new Canvas()),
                Wire(148, new TextBlock
                {
                    Text = Loc.T("No map picture of this world."),
                    Style = Parts.Resource<Style>("HintStyle"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }),
            },
        }));
        WatchView();
        return Wire(67, new ScrollViewer { Content = stack });
    }

    // ── bookmarks ──

    /// <summary>Lists the saved views, each with its delete button, when the list has changed.</summary>
    private void RefreshBookmarks()
    {
        // The count is recorded before the rows are rebuilt from scratch.
        _bookmarksShown = Settings.Bookmarks.Count;
        BookmarkList.Items.Clear();
        foreach (var bookmark in Settings.Bookmarks)
        {
            // The bookmark rides in the row's Tag so OnBookmarkClick can recover it from the
            // clicked item, and the delete button carries it too for OnDeleteBookmark.
            var row = new Grid { Tag = bookmark, ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
            row.Children.Add(new TextBlock { Text = bookmark.Name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            var delete = Wire(135, new Button { Content = Parts.Icon("\uE74D", 12), Style = Parts.Resource<Style>("IconButtonStyle"), Tag = bookmark });
            ToolTipService.SetToolTip(delete, Loc.T("Delete this bookmark"));
            Grid.SetColumn(delete, 1);
            row.Children.Add(delete);
            // The tooltip shows coordinates to one decimal, so 12.345 appears as 12.3.
            ToolTipService.SetToolTip(row, Loc.F("{0:0.0}, {1:0.0}, {2:0.0}", bookmark.X, bookmark.Y, bookmark.Z));
            BookmarkList.Items.Add(row);
        }
        NoBookmarks.Visibility = Parts.Shown(Settings.Bookmarks.Count == 0);
    }

    private void OnAddBookmark(object sender, RoutedEventArgs e) => AddBookmark();

    private void OnBookmarkKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter)
            return;
        // Marking Enter as handled stops the key from routing further once it has added the
        // bookmark.
        e.Handled = true;
        AddBookmark();
    }

    /// <summary>Keeps where the camera is and how it looks under the typed name; a bookmark of the same name is replaced.</summary>
    private void AddBookmark()
    {
        if (Controller?.Session is not { } s)
            return;
        string name = BookmarkName.Text.Trim();
        // A blank or all-space name becomes "View N" with N one past the current count, so with
        // two bookmarks it is "View 3"; it is then matched like any typed name.
        if (name.Length == 0)
            name = Loc.F("View {0}", Settings.Bookmarks.Count + 1);
        var view = s.CurrentView(name);
        // Names match without regard to case, so "Harbor" replaces "harbor" in its existing place
        // in the list.
        int same = Settings.Bookmarks.FindIndex(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
        if (same >= 0) Settings.Bookmarks[same] = view;
        else Settings.Bookmarks.Add(view);
        // Settings are saved before the list is rebuilt and the name box cleared.
        Settings.Save();
        BookmarkName.Text = "";
        RefreshBookmarks();
        s.Status = Loc.F("Bookmark \"{0}\" kept.", name);
    }

    private void OnBookmarkClick(object sender, ItemClickEventArgs e)
    {
        // Only items whose Tag holds a CameraBookmark, as the rows from RefreshBookmarks do, move
        // the camera.
        if (Controller?.Session is not { } s || e.ClickedItem is not FrameworkElement { Tag: CameraBookmark bookmark })
            return;
        s.GoTo(bookmark);
        s.Status = Loc.F("At \"{0}\".", bookmark.Name);
    }

    private void OnDeleteBookmark(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: CameraBookmark bookmark })
            return;
        // Removes the first entry equal to the button's bookmark, then saves and rebuilds the
        // list.
        Settings.Bookmarks.Remove(bookmark);
        Settings.Save();
        RefreshBookmarks();
    }

    // ── going to coordinates ──

    /// <summary>Fills the boxes with where the camera is, in game coordinates.</summary>
    private void OnUseCameraPosition(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s)
            return;
        var at = s.CameraGame().At;
        // Each box gets the camera's game coordinate rounded to one decimal, so 10.26 becomes
        // 10.3.
        GoX.Value = Math.Round(at.X, 1);
        GoY.Value = Math.Round(at.Y, 1);
        GoZ.Value = Math.Round(at.Z, 1);
    }

    /// <summary>Moves the camera to the typed game coordinates, looking the same way; an empty box keeps that coordinate.</summary>
    private void OnGoToCoordinates(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s)
            return;
        var at = s.CameraGame().At;
        // Each empty box falls back to the camera's current coordinate, and yaw and pitch are
        // copied from the camera: with the camera at (1, 2, 3) and only X = 50 and Z = 5 typed, it
        // goes to (50, 2, 5) facing the same way.
        s.GoTo(new CameraBookmark(Loc.T("Go to"), Parts.Value(GoX, at.X), Parts.Value(GoY, at.Y), Parts.Value(GoZ, at.Z), s.Camera.Yaw, s.Camera.Pitch));
        // The status reads the boxes again with the same fallbacks, so it reports the position
        // just passed to GoTo.
        s.Status = Loc.F("Camera at {0:0.0}, {1:0.0}, {2:0.0}.", Parts.Value(GoX, at.X), Parts.Value(GoY, at.Y), Parts.Value(GoZ, at.Z));
    }
}
