/*
 * The outliner pane is built once. RefreshOutliner then rebuilds its contents from the session
 * whenever something changes. In project scope, ListOutlinerRows flattens folders and objects into
 * _outlinerRows, and each entry becomes a Grid whose Tag is that OutlinerRow, which every pointer
 * and drag handler reads back. Clicks, keys, menus and drops are turned into session calls such as
 * Select, SetHidden, MoveInto and Rename. Only view state is kept here: open folders, the shift
 * anchor, the row being renamed and the ids being dragged. In world scope the pane instead lists
 * the nearest loaded placements. OutlinerUi replays the same paths by name and reports the
 * resulting state.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

// The outliner: the project's folders and objects as a tree, with search, kind
// filters, hide and lock, renaming in place and drag and drop into folders; and the world scope,
// the game objects loaded around the camera. Every change goes through the session's outliner
// calls, the same the bridge's outliner op makes.
public sealed partial class MainWindow
{
    /// <summary>One listed row: a folder or an object.</summary>
    private sealed record OutlinerRow(string Id, bool Folder, int Depth, string Name, string Detail,
        StudioSession.OutlinerKind Kind, string? Color, bool Hidden, bool Locked, bool HasChildren);

    /// <summary>The elements of one built row, for renaming in place and drop highlighting.</summary>
    private sealed record OutlinerRowParts(Grid Row, TextBlock Name, TextBox Rename);

    /// <summary>Rows are built for the first ones only: the list is for finding, the search narrows it.</summary>
    private const int OutlinerRowLimit = 2000;

    /// <summary>
    /// The listed rows in display order, rebuilt only by ListOutlinerRows. Shift-click ranges and
    /// arrow keys work on indexes into this list, so it must match the ListView's items.
    /// </summary>
    private readonly List<OutlinerRow> _outlinerRows = [];
    /// <summary>
    /// Maps row ids to their built elements. It is cleared and refilled with the list, so an id
    /// found here means its row is currently on screen.
    /// </summary>
    private readonly Dictionary<string, OutlinerRowParts> _outlinerParts = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of the folders the user has opened, kept across refreshes. Ids are compared with ordinal
    /// comparison.
    /// </summary>
    private readonly HashSet<string> _outlinerExpanded = new(StringComparer.Ordinal);
    /// <summary>
    /// The last object row that was plainly clicked or Ctrl-clicked. Shift-clicks and Shift+arrow
    /// keys select the run from here.
    /// </summary>
    private string? _outlinerAnchor;
    /// <summary>
    /// The id of the row whose rename box is open. It survives a refresh because BuildOutlinerRow
    /// reopens the box, and it makes the list's key handler stand aside.
    /// </summary>
    private string? _outlinerRenaming;
    /// <summary>
    /// The ids of a drag started in this list. It stays null otherwise, and the drag-over and drop
    /// handlers ignore any drag while it is null.
    /// </summary>
    private string[]? _outlinerDragged;
    private bool _outlinerWorldScope;

    private Grid BuildOutlinerPane()
    {
        StartPanelRefresh();
        var project = Wire(597, new ToggleButton { Content = Loc.T("Project"), IsChecked = true });
        var world = Wire(598, new ToggleButton { Content = Loc.T("World") });
        var search = Wire(579, new TextBox { PlaceholderText = Loc.T("Search"), MinWidth = 80 });
        var filters = new MenuFlyout();
        // All eight kind filters start checked, so every kind is listed at first.
        foreach ((int id, string label) in new[] { (589, "Meshes"), (590, "Lights"), (591, "Effects, sounds and decals"),
            (592, "Entities and doors"), (593, "Collision and occluders"), (594, "Roads and elevators"), (595, "Traffic lanes"), (596, "Game objects") })
            filters.Items.Add(Wire(id, new ToggleMenuFlyoutItem { Text = Loc.T(label), IsChecked = true }));
        var filter = Wire(588, new Button { Content = Parts.Icon("\uE71C"), Flyout = filters });
        ToolTipService.SetToolTip(filter, Loc.T("Show kinds"));
        var newFolder = Wire(586, new Button { Content = Parts.Icon("\uE8F4") });
        ToolTipService.SetToolTip(newFolder, Loc.T("New folder"));
        var expand = Wire(587, new Button { Content = Parts.Icon("\uE8A9") });
        ToolTipService.SetToolTip(expand, Loc.T("Expand or collapse every folder"));
        var tools = new Grid { ColumnSpacing = 4 };
        // Six columns, one per tool in toolParts order. The search box takes the star column and
        // the buttons keep their natural width.
        foreach (var width in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto })
            tools.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        FrameworkElement[] toolParts = [project, world, search, filter, newFolder, expand];
        for (int i = 0; i < toolParts.Length; i++)
        {
            Grid.SetColumn(toolParts[i], i);
            tools.Children.Add(toolParts[i]);
        }

        // Builds one collapsed strip with trimmed text on the left and a button in an auto-sized
        // column. RefreshOutliner shows the strip and sets its text.
        Grid Bar(int id, int textId, int buttonId, string button)
        {
            var text = Wire(textId, new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            var close = Wire(buttonId, new Button { Content = Loc.T(button) });
            var bar = Wire(id, new Grid
            {
                ColumnSpacing = 6, Padding = new Thickness(8, 4, 4, 4), Visibility = Visibility.Collapsed,
                Background = Parts.Brush("AccentSoftBrush"), CornerRadius = new CornerRadius(4),
            });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(close, 1);
            bar.Children.Add(text);
            bar.Children.Add(close);
            return bar;
        }
        var bars = Parts.Stack(Bar(580, 584, 585, "Clear"), Bar(581, 582, 583, "Show all"));

        // The ListView does no selection of its own. The session's selection is drawn as row
        // backgrounds, and item dragging and dropping are enabled for moving rows into folders.
        var list = Wire(560, new ListView
        {
            SelectionMode = ListViewSelectionMode.None, CanDragItems = true, AllowDrop = true, IsTabStop = true,
        });
        var empty = Wire(561, Parts.Stack(Wire(562, Parts.Caption("")), Wire(563, Parts.Hint(""))));
        empty.Margin = new Thickness(12);
        // The list and the empty message share one cell. The message is shown only when there are
        // no rows, so it overlays an empty list.
        var tree = Wire(550, new Grid());
        tree.Children.Add(list);
        tree.Children.Add(empty);

        var editable = Wire(559, Parts.Check("Editable only"));
        editable.IsChecked = true;
        var entities = Wire(552, new ListView { SelectionMode = ListViewSelectionMode.Single });
        // The world pane starts collapsed. Its second row is the star row, so the entity list
        // fills the height.
        var worldPane = Wire(551, Parts.Rows(new Grid { Visibility = Visibility.Collapsed, RowSpacing = 4 },
            Parts.Columns(editable, Wire(558, Parts.Hint(""))), entities));
        worldPane.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);

        // The pane's rows hold the tools, the bars and the tree; the tree's row takes the rest of
        // the height.
        var pane = Parts.Rows(new Grid { RowSpacing = 6, Padding = new Thickness(8) }, tools, bars, tree);
        pane.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
        // The world pane goes into the same row as the tree, and RefreshOutliner shows only one of
        // the two.
        Grid.SetRow(worldPane, 2);
        pane.Children.Add(worldPane);
        return Wire(63, pane);
    }

    /// <summary>The kinds each filter item lets through.</summary>
    private bool OutlinerKindShown(StudioSession.OutlinerKind kind) => kind switch
    {
        StudioSession.OutlinerKind.Mesh => FilterMeshes.IsChecked,
        StudioSession.OutlinerKind.Light => FilterLights.IsChecked,
        StudioSession.OutlinerKind.Effect or StudioSession.OutlinerKind.Sound or StudioSession.OutlinerKind.Decal
            or StudioSession.OutlinerKind.Interior => FilterEffects.IsChecked,
        StudioSession.OutlinerKind.Entity or StudioSession.OutlinerKind.Door => FilterEntities.IsChecked,
        StudioSession.OutlinerKind.Collision or StudioSession.OutlinerKind.Occluder => FilterCollision.IsChecked,
        StudioSession.OutlinerKind.Road or StudioSession.OutlinerKind.Elevator => FilterRoads.IsChecked,
        StudioSession.OutlinerKind.Lane or StudioSession.OutlinerKind.GameLane => FilterTraffic.IsChecked,
        _ => FilterGame.IsChecked,
    };

    /// <summary>Works out the rows: folders in order, each with its objects, filtered by the search and the kind filters.</summary>
    private void ListOutlinerRows(StudioSession s)
    {
        _outlinerRows.Clear();
        ProjectOutliner outliner = s.Outliner;
        // The search is trimmed and matched case-insensitively against an item's name or its
        // detail. For example, "lamp" matches a detail containing "Lamp".
        string search = OutlinerSearch.Text.Trim();
        bool searching = search.Length > 0;
        bool Matches(string text) => text.Contains(search, StringComparison.OrdinalIgnoreCase);
        IReadOnlySet<string> hidden = s.HiddenIds, locked = s.LockedIds;
        // Items are grouped by the folder each belongs to, after filtering by kind and search;
        // top-level items sit under a null key. Folders are grouped by their parent.
        var items = s.OutlinerItems().Where(i => OutlinerKindShown(i.Kind) && (!searching || Matches(i.Name) || Matches(i.Detail)))
            .ToLookup(i => outliner.FolderOf(i.Id));
        var folders = outliner.Folders.Values.ToLookup(f => f.Parent);
        // A folder is listed while searching only when it or something under it matches.
        bool Listed(OutlinerFolder folder) => !searching || Matches(folder.Name) || items[folder.Id].Any() || folders[folder.Id].Any(Listed);

        void Add(string? parent, int depth)
        {
            // At each level, folders come first, ordered by their stored Order and then by name
            // ignoring case. Objects follow in the same way.
            foreach (OutlinerFolder folder in folders[parent].OrderBy(f => f.Order).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (!Listed(folder)) continue;
                // HasChildren looks at the filtered objects but at all subfolders.
                bool children = items[folder.Id].Any() || folders[folder.Id].Any();
                // The folder's detail counts every object in it, not just the ones that pass the
                // filters.
                _outlinerRows.Add(new OutlinerRow(folder.Id, true, depth, folder.Name, Loc.F("{0} objects", s.ObjectsIn(folder.Id).Count),
                    StudioSession.OutlinerKind.Mesh, folder.Color, folder.Hidden, folder.Locked, children));
                // While searching, every listed folder is opened regardless of the expanded set,
                // so matches deep in the tree are visible.
                if (searching || _outlinerExpanded.Contains(folder.Id)) Add(folder.Id, depth + 1);
            }
            foreach (StudioSession.OutlinerItem item in items[parent].OrderBy(i => outliner.EntryOf(i.Id).Order).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Only object rows are checked against the limit. The return leaves this level
                // only: enclosing levels carry on and can still add folder rows.
                if (_outlinerRows.Count >= OutlinerRowLimit) return;
                _outlinerRows.Add(new OutlinerRow(item.Id, false, depth, item.Name, item.Detail, item.Kind,
                    outliner.EntryOf(item.Id).Color, hidden.Contains(item.Id), locked.Contains(item.Id), false));
            }
        }
        // The walk starts from the folders and objects with no parent, at depth 0.
        Add(null, 0);
    }

    /// <summary>Rebuilds the outliner's rows and bars from the session.</summary>
    private void RefreshOutliner()
    {
        if (Controller?.Session is not { } s) return;
        ProjectTreePane.Visibility = Parts.Shown(!_outlinerWorldScope);
        WorldObjectsPane.Visibility = Parts.Shown(_outlinerWorldScope);
        ActiveFolderBar.Visibility = Parts.Shown(s.ActiveFolder is not null);
        if (s.ActiveFolder is { } active) ActiveFolderText.Text = Loc.F("New objects go into {0}", s.Outliner.PathOf(active));
        IsolationBar.Visibility = Parts.Shown(s.Isolated is not null);
        if (s.Isolated is { } isolated) IsolationText.Text = Loc.F("Showing only {0} isolated objects", isolated.Count);
        // World scope returns before the project rows are rebuilt, so _outlinerRows keeps the last
        // project listing.
        if (_outlinerWorldScope)
        {
            RefreshWorldObjects(s);
            return;
        }

        ListOutlinerRows(s);
        // Items and parts are cleared together and rebuilt row by row, keeping _outlinerParts in
        // step with what is on screen.
        OutlinerList.Items.Clear();
        _outlinerParts.Clear();
        foreach (OutlinerRow row in _outlinerRows)
            OutlinerList.Items.Add(BuildOutlinerRow(s, row));
        // The empty message tells an empty project apart from a listing that filters or search
        // have emptied.
        bool any = s.OutlinerItems().Count > 0 || s.Outliner.Folders.Count > 0;
        OutlinerEmpty.Visibility = Parts.Shown(_outlinerRows.Count == 0);
        OutlinerEmptyTitle.Text = any ? Loc.T("Nothing matches") : Loc.T("Nothing in the project yet");
        OutlinerEmptyText.Text = any ? Loc.T("Clear the search or turn the kind filters back on.")
            : Loc.T("Objects you add or change in the world are listed here; folders keep them in order.");
    }

    private Grid BuildOutlinerRow(StudioSession s, OutlinerRow info)
    {
        // Folders never show as selected. The active folder gets the same highlight instead.
        bool selected = !info.Folder && s.IsSelected(info.Id);
        bool active = info.Folder && s.ActiveFolder == info.Id;
        // Each depth level indents the row by 16 px, so depth 2 gets 34 px of left padding. Hidden
        // rows are drawn at half opacity.
        var row = Wire(565, new Grid
        {
            Tag = info, AllowDrop = true, ColumnSpacing = 4, Padding = new Thickness(2 + info.Depth * 16, 1, 2, 1),
            Background = selected || active ? Parts.Brush("AccentSoftBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Opacity = info.Hidden ? 0.5 : 1,
        });
        foreach (var width in new[] { new GridLength(20), GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        // Only folders with children get a chevron. Other rows get an empty Border, so the 20 px
        // column stays aligned.
        UIElement chevron = info.Folder && info.HasChildren
            ? Wire(569, new Button
            {
                Tag = info, Padding = new Thickness(2), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0),
                Content = Parts.Icon(_outlinerExpanded.Contains(info.Id) || OutlinerSearch.Text.Trim().Length > 0 ? "\uE70D" : "\uE76C", 10),
            })
            : new Border();
        // A folder's icon follows the expanded set. An object's icon follows its kind.
        var glyph = Parts.Icon(info.Folder ? (_outlinerExpanded.Contains(info.Id) ? "\uE838" : "\uE8B7") : KindGlyph(info.Kind));
        // The icon is tinted only when the row's colour gives a brush; rows without a colour keep
        // the default.
        if (Parts.BrushOf(info.Color) is { } tint) glyph.Foreground = tint;
        var name = new TextBlock { Text = info.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        ToolTipService.SetToolTip(name, info.Detail.Length > 0 ? info.Name + "\n" + info.Detail : info.Name);
        // The rename box sits collapsed in the same cell as the name. Its Tag lets
        // EndOutlinerRename find the row.
        var rename = Wire(572, new TextBox { Text = info.Name, Tag = info, Visibility = Visibility.Collapsed, Padding = new Thickness(4, 0, 4, 0), MinHeight = 0 });
        var names = new Grid();
        names.Children.Add(name);
        names.Children.Add(rename);
        // Builds an eye or lock button. It shows the on or off icon, is dimmed to 0.45 when off,
        // and its tooltip names the action a click would take.
        Button Toggle(int id, string on, string off, bool state, string tip)
        {
            var button = Wire(id, new Button
            {
                Tag = info, Padding = new Thickness(4, 2, 4, 2), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0), Content = Parts.Icon(state ? on : off, 12), Opacity = state ? 1 : 0.45,
            });
            ToolTipService.SetToolTip(button, Loc.T(tip));
            return button;
        }
        UIElement[] cells = [chevron, glyph, names,
            Toggle(574, "\uED1A", "\uE7B3", info.Hidden, info.Hidden ? "Show" : "Hide"),
            Toggle(575, "\uE72E", "\uE785", info.Locked, info.Locked ? "Unlock" : "Lock")];
        for (int i = 0; i < cells.Length; i++)
        {
            Grid.SetColumn((FrameworkElement)cells[i], i);
            row.Children.Add(cells[i]);
        }
        // The row's parts are registered before the rename check, so a row being renamed gets its
        // box reopened after every rebuild.
        _outlinerParts[info.Id] = new OutlinerRowParts(row, name, rename);
        if (_outlinerRenaming == info.Id) ShowOutlinerRename(info.Id);
        return row;
    }

    /// <summary>
    /// The row grid, the chevron, the eye, the lock and the rename box all carry the OutlinerRow in
    /// their Tag, so one lookup serves all of their handlers.
    /// </summary>
    private static OutlinerRow? OutlinerRowOf(object sender) => (sender as FrameworkElement)?.Tag as OutlinerRow;

    /// <summary>A plain click selects the object (a folder becomes the active folder), Ctrl adds or removes, Shift selects the run from the last click.</summary>
    private void OnOutlinerRowTapped(object sender, TappedRoutedEventArgs e)
    {
        if (OutlinerRowOf(sender) is not { } row) return;
        // The chevron, eye and lock buttons do their own job: a tap on them does not select.
        for (var element = e.OriginalSource as DependencyObject; element is not null && element != sender; element = VisualTreeHelper.GetParent(element))
            if (element is ButtonBase or TextBox) return;
        OutlinerClick(row, IsDown(VirtualKey.Control), IsDown(VirtualKey.Shift));
        // The list takes focus after a click, so OnOutlinerKey receives the following key presses.
        OutlinerList.Focus(FocusState.Pointer);
    }

    private void OutlinerClick(OutlinerRow row, bool control, bool shift)
    {
        if (Controller?.Session is not { } s) return;
        if (row.Folder)
        {
            // Ctrl on a folder selects its contents. A plain click makes it the active folder, or
            // clears that when it already was, and bumps OutlinerVersion.
            if (control) s.SelectFolder(row.Id);
            else
            {
                s.ActiveFolder = s.ActiveFolder == row.Id ? null : row.Id;
                s.OutlinerVersion++;
            }
            return;
        }
        // With an anchor that is still listed, Shift selects the object rows between the anchor
        // and the clicked row, both included. Anchor 7 and click 3 take rows 3 to 7. The anchor is
        // kept, so later Shift-clicks extend from the same row.
        if (shift && _outlinerAnchor is { } anchor && _outlinerRows.FindIndex(r => r.Id == anchor) is var from and >= 0)
        {
            int to = _outlinerRows.IndexOf(row);
            s.SelectMany(_outlinerRows.Skip(Math.Min(from, to)).Take(Math.Abs(to - from) + 1).Where(r => !r.Folder).Select(r => r.Id));
            return;
        }
        // Without Shift, or when the anchor is no longer listed, Ctrl toggles the row and a plain
        // click selects only it. Either way the row becomes the new anchor.
        if (control) s.ToggleSelect(row.Id);
        else s.Select(row.Id);
        _outlinerAnchor = row.Id;
    }

    private void OnOutlinerRowDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (OutlinerRowOf(sender) is not { } row || Controller?.Session is not { } s) return;
        // The double tap is marked handled before anything else. A folder opens or closes; an
        // object is selected alone and framed.
        e.Handled = true;
        if (row.Folder) ToggleOutlinerFolder(row.Id);
        else
        {
            s.Select(row.Id);
            s.FrameSelection();
        }
    }

    private void ToggleOutlinerFolder(string id)
    {
        // Remove returns false when the id was absent, and then the id is added, so each call
        // flips the folder.
        if (!_outlinerExpanded.Remove(id)) _outlinerExpanded.Add(id);
        RefreshOutliner();
    }

    private void OnOutlinerChevron(object sender, RoutedEventArgs e)
    {
        if (OutlinerRowOf(sender) is { } row) ToggleOutlinerFolder(row.Id);
    }

    /// <summary>The ids a row's eye or lock acts on: the selection when the row is part of it, else the row.</summary>
    private (string[] Objects, string[] Folders) OutlinerTargets(StudioSession s, OutlinerRow row) =>
        row.Folder ? ([], [row.Id])
        : s.IsSelected(row.Id) ? ([.. s.SelectedIds], []) : ([row.Id], []);

    private void OnOutlinerEye(object sender, RoutedEventArgs e)
    {
        if (OutlinerRowOf(sender) is not { } row || Controller?.Session is not { } s) return;
        var (objects, folders) = OutlinerTargets(s, row);
        // The new state is the opposite of the clicked row's own state, applied to every target.
        // Clicking the eye of a visible selected row therefore hides the whole selection,
        // including rows already hidden.
        s.SetHidden(objects, folders, !row.Hidden);
    }

    private void OnOutlinerLock(object sender, RoutedEventArgs e)
    {
        if (OutlinerRowOf(sender) is not { } row || Controller?.Session is not { } s) return;
        var (objects, folders) = OutlinerTargets(s, row);
        s.SetLocked(objects, folders, !row.Locked);
    }

    private void OnOutlinerRowRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (OutlinerRowOf(sender) is not { } row || Controller?.Session is not { } s) return;
        e.Handled = true;
        // Right-clicking an unselected object selects it first. The targets are worked out after
        // that, so the menu acts on what is now selected.
        if (!row.Folder && !s.IsSelected(row.Id)) s.Select(row.Id);
        var (objects, folders) = OutlinerTargets(s, row);
        var menu = new MenuFlyout();
        menu.Items.Add(Parts.MenuItem("Rename", (_, _) => BeginOutlinerRename(row.Id), glyph: "\uE8AC"));
        if (row.Folder)
        {
            menu.Items.Add(Parts.MenuItem("Select what it holds", (_, _) => s.SelectFolder(row.Id), glyph: "\uE8B3"));
            menu.Items.Add(Parts.MenuItem("New folder inside", (_, _) => NewOutlinerFolder(s, row.Id, []), glyph: "\uE8F4"));
            menu.Items.Add(Parts.MenuItem("Delete folder (keep its objects)", (_, _) => s.DeleteFolder(row.Id, false), glyph: "\uE74D"));
            // Deleting the folder with its objects asks first and shows how many objects it holds.
            // The other entry keeps the objects.
            menu.Items.Add(Parts.MenuItem("Delete folder and its objects", async (_, _) =>
            {
                if (await Parts.AskYes(this, "Delete folder", Loc.F("Delete {0} and the {1} objects in it?", row.Name, s.ObjectsIn(row.Id).Count), "Delete"))
                    s.DeleteFolder(row.Id, true);
            }, glyph: "\uE74D"));
        }
        else
        {
            menu.Items.Add(Parts.MenuItem("Frame", (_, _) => s.FrameSelection(), glyph: "\uE8A3"));
            menu.Items.Add(Parts.MenuItem("New folder with the selection", (_, _) => NewOutlinerFolder(s, s.ActiveFolder, objects), glyph: "\uE8F4"));
            menu.Items.Add(Parts.MenuItem("Delete", (_, _) => s.DeleteSelected(), glyph: "\uE74D"));
        }
        var colours = new MenuFlyoutSubItem { Text = Loc.T("Colour") };
        foreach (var (label, fill) in ProjectOutliner.Palette)
            colours.Items.Add(new MenuFlyoutItem { Text = Loc.T(label), Icon = new FontIcon { Glyph = "\uEA3B", Foreground = Parts.BrushOf(fill) } });
        colours.Items.Add(new MenuFlyoutItem { Text = Loc.T("No colour") });
        // Item i matches Palette[i], and the final "No colour" item lies past the end of the
        // palette, so it passes a null colour. Each click handler captures its own fill.
        for (int i = 0; i < colours.Items.Count; i++)
        {
            string? fill = i < ProjectOutliner.Palette.Length ? ProjectOutliner.Palette[i].Fill : null;
            ((MenuFlyoutItem)colours.Items[i]).Click += (_, _) => s.SetColor(objects, folders, fill);
        }
        menu.Items.Add(colours);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Parts.MenuItem(row.Hidden ? "Show" : "Hide", (_, _) => s.SetHidden(objects, folders, !row.Hidden), glyph: "\uE7B3"));
        menu.Items.Add(Parts.MenuItem(row.Locked ? "Unlock" : "Lock", (_, _) => s.SetLocked(objects, folders, !row.Locked), glyph: "\uE72E"));
        // The menu opens at the pointer, placed relative to the row that was right-clicked.
        menu.ShowAt((FrameworkElement)sender, e.GetPosition((FrameworkElement)sender));
    }

    private void OnOutlinerBackgroundRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (Controller?.Session is not { } s) return;
        var menu = new MenuFlyout();
        menu.Items.Add(Parts.MenuItem("New folder", (_, _) => NewOutlinerFolder(s, null, []), glyph: "\uE8F4"));
        menu.Items.Add(Parts.MenuItem("Expand or collapse all", OnExpandAll, glyph: "\uE8A9"));
        menu.Items.Add(Parts.MenuItem("Reveal all", (_, _) => s.RevealAll(), glyph: "\uE7B3"));
        menu.Items.Add(Parts.MenuItem("Unlock all", (_, _) => s.UnlockAll(), glyph: "\uE785"));
        menu.ShowAt(OutlinerList, e.GetPosition(OutlinerList));
    }

    private void OnNewFolder(object sender, RoutedEventArgs e)
    {
        // The toolbar's new folder goes inside the active folder, or at the top level when there
        // is none, and takes the current selection.
        if (Controller?.Session is { } s) NewOutlinerFolder(s, s.ActiveFolder, [.. s.SelectedIds]);
    }

    /// <summary>Makes a folder (with the given objects in it), opens its parent and starts renaming it.</summary>
    private void NewOutlinerFolder(StudioSession s, string? parent, string[] objects)
    {
        // When NewFolder returns null, nothing else changes.
        if (s.NewFolder(Loc.T("Folder"), parent, objects) is not { } id) return;
        // The parent and the new folder are opened so the new row is listed. _outlinerRenaming is
        // set before the refresh, so BuildOutlinerRow opens its rename box.
        if (parent is not null) _outlinerExpanded.Add(parent);
        _outlinerExpanded.Add(id);
        _outlinerRenaming = id;
        RefreshOutliner();
    }

    private void OnClearActiveFolder(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s) return;
        s.ActiveFolder = null;
        s.OutlinerVersion++;
    }

    /// <summary>Opens every folder, or closes them all when all are open.</summary>
    private void OnExpandAll(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s) return;
        var all = s.Outliner.Folders.Keys.ToArray();
        // If every folder is already open, all are closed; otherwise all are opened. With no
        // folders, All is true and the Clear changes nothing.
        if (all.All(_outlinerExpanded.Contains)) _outlinerExpanded.Clear();
        else _outlinerExpanded.UnionWith(all);
        RefreshOutliner();
    }

    private void OnOutlinerSearch(object sender, TextChangedEventArgs e) => RefreshOutliner();

    private void OnOutlinerFilter(object sender, RoutedEventArgs e) => RefreshOutliner();

    private void OnOutlinerScope(object sender, RoutedEventArgs e)
    {
        // The scope follows the sender. Both toggles are reset, so clicking the one already on
        // leaves it on.
        _outlinerWorldScope = sender == WorldScopeButton;
        ProjectScopeButton.IsChecked = !_outlinerWorldScope;
        WorldScopeButton.IsChecked = _outlinerWorldScope;
        RefreshOutliner();
    }

    /// <summary>The outliner's keys: Delete, F2 rename, Enter frame, Escape deselect, Ctrl+A all listed, arrows move, H hide.</summary>
    private void OnOutlinerKey(object sender, KeyRoutedEventArgs e)
    {
        // While a rename box is open, keys belong to it. Handled stays false and nothing is done
        // here.
        if (_outlinerRenaming is not null) return;
        e.Handled = OutlinerKey(e.Key, IsDown(VirtualKey.Control), IsDown(VirtualKey.Shift));
    }

    private bool OutlinerKey(VirtualKey key, bool control, bool shift)
    {
        if (Controller?.Session is not { } s) return false;
        // The position of the selected object in the listed rows, or -1. From -1, Down starts at
        // the first row and Up finds nothing.
        int at = s.SelectedId is { } current ? _outlinerRows.FindIndex(r => r.Id == current) : -1;
        switch (key)
        {
            case VirtualKey.Delete:
                s.DeleteSelected();
                return true;
            case VirtualKey.F2:
                RenameSelection();
                return true;
            case VirtualKey.Enter:
                s.FrameSelection();
                return true;
            case VirtualKey.Escape:
                s.Select(null);
                return true;
            // Ctrl+A selects only the listed object rows, so search, filters and closed folders
            // narrow it.
            case VirtualKey.A when control:
                s.SelectMany(_outlinerRows.Where(r => !r.Folder).Select(r => r.Id));
                return true;
            case VirtualKey.H:
                if (shift) s.RevealAll(); else s.HideSelected();
                return true;
            // The arrow keys walk past folder rows to the next object and click it, so Shift
            // extends the run from the anchor. At either end the key still counts as handled.
            case VirtualKey.Up or VirtualKey.Down:
                int step = key == VirtualKey.Up ? -1 : 1;
                for (int i = at + step; i >= 0 && i < _outlinerRows.Count; i += step)
                    if (!_outlinerRows[i].Folder)
                    {
                        OutlinerClick(_outlinerRows[i], false, shift);
                        return true;
                    }
                return true;
        }
        return false;
    }

    /// <summary>Shows the rename box on a listed row; false when the row is not listed.</summary>
    private bool BeginOutlinerRename(string id)
    {
        // Renaming works only in project scope, on a row that is currently built.
        if (_outlinerWorldScope || !_outlinerParts.ContainsKey(id)) return false;
        _outlinerRenaming = id;
        ShowOutlinerRename(id);
        return true;
    }

    private void ShowOutlinerRename(string id)
    {
        OutlinerRowParts parts = _outlinerParts[id];
        parts.Name.Visibility = Visibility.Collapsed;
        parts.Rename.Visibility = Visibility.Visible;
        parts.Rename.Text = parts.Name.Text;
        // Focus and select-all are queued to run after the current handler, once the newly shown
        // box has been through layout.
        DispatcherQueue.TryEnqueue(() =>
        {
            parts.Rename.Focus(FocusState.Programmatic);
            parts.Rename.SelectAll();
        });
    }

    /// <summary>Ends renaming in place: the name is applied unless cancelled.</summary>
    private void EndOutlinerRename(TextBox box, bool apply)
    {
        // The call is ignored unless this box's row is the one being renamed. For example, the
        // focus loss that follows Enter does not apply the name a second time.
        if (box.Tag is not OutlinerRow row || _outlinerRenaming != row.Id) return;
        _outlinerRenaming = null;
        string name = box.Text.Trim();
        // A trimmed name that is empty or unchanged, or a cancel, renames nothing. The refresh
        // then puts the plain label back.
        if (apply && name.Length > 0 && name != row.Name) Controller?.Session.Rename(row.Id, name);
        else RefreshOutliner();
    }

    private void OnOutlinerRenameKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key is not (VirtualKey.Enter or VirtualKey.Escape)) return;
        e.Handled = true;
        // Enter applies the name and Escape cancels. Marking the event handled stops the key from
        // routing on.
        EndOutlinerRename((TextBox)sender, e.Key == VirtualKey.Enter);
    }

    /// <summary>
    /// Clicking away from the box applies the name.
    /// </summary>
    private void OnOutlinerRenameLost(object sender, RoutedEventArgs e) => EndOutlinerRename((TextBox)sender, true);

    /// <summary>Starts dragging rows: the selection when a selected row is dragged, else the dragged rows.</summary>
    private void OnOutlinerDragStarting(object sender, DragItemsStartingEventArgs e)
    {
        if (Controller?.Session is not { } s) return;
        // The rows are read from the dragged items' Tags. The drag is cancelled when none carries
        // a row.
        OutlinerRow[] rows = [.. e.Items.OfType<FrameworkElement>().Select(i => i.Tag).OfType<OutlinerRow>()];
        if (rows.Length == 0)
        {
            e.Cancel = true;
            return;
        }
        // Dragging any selected object drags the whole selection, plus any folder rows in the
        // drag. Otherwise exactly the dragged rows move. The ids also go into the drag data as
        // newline-separated text.
        _outlinerDragged = rows.Any(r => !r.Folder && s.IsSelected(r.Id)) ? [.. s.SelectedIds, .. rows.Where(r => r.Folder).Select(r => r.Id)]
            : [.. rows.Select(r => r.Id)];
        e.Data.SetText(string.Join("\n", _outlinerDragged));
        e.Data.RequestedOperation = DataPackageOperation.Move;
    }

    private void OnOutlinerRowDragOver(object sender, DragEventArgs e)
    {
        // The drop is accepted only for drags started in this list.
        if (_outlinerDragged is null || OutlinerRowOf(sender) is not { } row) return;
        e.Handled = true;
        e.AcceptedOperation = DataPackageOperation.Move;
        // Over a folder the row gets a full border and reads "Into"; over an object it gets a top
        // border and reads "Before".
        e.DragUIOverride.Caption = row.Folder ? Loc.F("Into {0}", row.Name) : Loc.F("Before {0}", row.Name);
        ((Grid)sender).BorderBrush = Parts.Brush("AccentBrush");
        ((Grid)sender).BorderThickness = row.Folder ? new Thickness(1) : new Thickness(0, 2, 0, 0);
    }

    private void OnOutlinerRowDragLeave(object sender, DragEventArgs e) => ((Grid)sender).BorderThickness = new Thickness(0);

    /// <summary>Dropped on a folder: into it. Dropped on an object: into its folder, just before it.</summary>
    private void OnOutlinerRowDrop(object sender, DragEventArgs e)
    {
        if (_outlinerDragged is null || OutlinerRowOf(sender) is not { } row || Controller?.Session is not { } s) return;
        e.Handled = true;
        ((Grid)sender).BorderThickness = new Thickness(0);
        OutlinerDrop(s, _outlinerDragged, row);
    }

    private void OutlinerDrop(StudioSession s, string[] dragged, OutlinerRow? target)
    {
        _outlinerDragged = null;
        ProjectOutliner outliner = s.Outliner;
        // The destination folder: a folder row is the destination itself, an object row means that
        // object's folder, and no target means the top level.
        string? folder = target is null ? null : target.Folder ? target.Id : outliner.FolderOf(target.Id);
        // A folder cannot go into itself or into one of its own folders.
        string[] folders = [.. dragged.Where(outliner.Folders.ContainsKey).Where(f => folder is null || !outliner.Subtree(f).Contains(folder))];
        // Every dragged id that is not a folder is treated as an object.
        string[] objects = [.. dragged.Where(id => !outliner.Folders.ContainsKey(id))];
        if (objects.Length + folders.Length == 0) return;
        // An object target is used as the place to insert before, unless it is itself being moved;
        // otherwise before is null.
        string? before = target is { Folder: false } && !objects.Contains(target.Id) ? target.Id : null;
        // The destination is opened only when MoveInto reports success, so the moved rows show up.
        if (s.MoveInto(objects, folders, folder, before) && folder is not null) _outlinerExpanded.Add(folder);
    }

    private void OnOutlinerListDragOver(object sender, DragEventArgs e)
    {
        if (_outlinerDragged is null) return;
        e.Handled = true;
        e.AcceptedOperation = DataPackageOperation.Move;
        // A drop on the list rather than on a row passes a null target, which moves the dragged
        // ids out to the top level.
        e.DragUIOverride.Caption = Loc.T("Out of any folder");
    }

    private void OnOutlinerListDrop(object sender, DragEventArgs e)
    {
        if (_outlinerDragged is null || Controller?.Session is not { } s) return;
        e.Handled = true;
        OutlinerDrop(s, _outlinerDragged, null);
    }

    // ----- world scope: the game objects loaded around the camera -----

    private void RefreshWorldObjects(StudioSession s)
    {
        // The camera's eye is converted to game coordinates so it can be compared with placement
        // positions.
        Vector3 eye = Coordinates.ViewToGame(s.Camera.Eye);
        string search = OutlinerSearch.Text.Trim();
        bool editableOnly = EditableOnly.IsChecked == true;
        // Keeps placements that are not deleted, are shown, are editable when that box is ticked,
        // and match the search by name or mesh path. They are ordered by squared distance, which
        // gives the same order as distance, and only the first 300 are kept.
        ScenePlacement[] near = [.. s.Document.Objects()
            .Where(o => !o.Deleted && (!editableOnly || o.CanEdit) && s.IsShown(o.Id)
                && (search.Length == 0 || (o.Name ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)
                    || (o.Mesh?.Path ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(o => Vector3.DistanceSquared(o.Transform.Position, eye)).Take(300)];
        EntityList.Items.Clear();
        foreach (ScenePlacement o in near)
        {
            var item = Parts.Row(Parts.Icon(KindGlyph(KindOfPlacement(o))),
                new TextBlock { Text = s.DisplayName(o) ?? o.Id, TextTrimming = TextTrimming.CharacterEllipsis },
                Parts.Hint(Loc.F("{0:0} m", Vector3.Distance(o.Transform.Position, eye))));
            item.Tag = o.Id;
            EntityList.Items.Add(item);
            // Setting SelectedItem raises OnEntitySelected, which does nothing because the object
            // is already selected.
            if (s.IsSelected(o.Id)) EntityList.SelectedItem = item;
        }
        // The total counts every loaded object, including deleted and filtered ones.
        EntityCount.Text = Loc.F("{0} nearest of {1} loaded", near.Length, s.Document.Objects().Count());
    }

    private void OnEntitySelected(object sender, SelectionChangedEventArgs e)
    {
        // The IsSelected check stops the refresh's own SelectedItem assignment from selecting
        // again.
        if (EntityList.SelectedItem is FrameworkElement { Tag: string id } && Controller?.Session is { } s && !s.IsSelected(id))
            s.Select(id);
    }

    private void OnEntityDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (EntityList.SelectedItem is FrameworkElement { Tag: string id } && Controller?.Session is { } s)
        {
            s.Select(id);
            s.FrameSelection();
        }
    }

    private void OnEntityFilter(object sender, RoutedEventArgs e) => RefreshOutliner();

    /// <summary>
    /// Drives the outliner as the user would, for the bridge's outliner-ui op: state, search, scope,
    /// filter, click, double, expand, collapse, expand-all, eye, lock, rename, key, drop, new-folder,
    /// active. Every action answers with the outliner's state afterwards.
    /// </summary>
    internal object OutlinerUi(string action, string? key, string? text, bool ctrl, bool shift, string[]? keys)
    {
        // Throws when there is no session.
        StudioSession s = Controller?.Session ?? throw new InvalidOperationException("Viewport not ready.");
        // The rows are refreshed first, so Row finds the current listing.
        RefreshOutliner();
        // Throws for an id that is not listed, for example an object inside a closed folder.
        OutlinerRow Row(string? id) => _outlinerRows.FirstOrDefault(r => r.Id == id)
            ?? throw new KeyNotFoundException(Loc.F("No outliner row {0} is listed.", id));
        switch (action)
        {
            case "state": break;
            case "search": OutlinerSearch.Text = text ?? ""; break;
            case "scope": OnOutlinerScope(key == "world" ? WorldScopeButton : ProjectScopeButton, new RoutedEventArgs()); break;
            case "filter":
            {
                var filters = new Dictionary<string, ToggleMenuFlyoutItem>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Meshes"] = FilterMeshes, ["Lights"] = FilterLights, ["Effects"] = FilterEffects, ["Entities"] = FilterEntities,
                    ["Collision"] = FilterCollision, ["Roads"] = FilterRoads, ["Traffic"] = FilterTraffic, ["Game"] = FilterGame,
                };
                ToggleMenuFlyoutItem item = filters.GetValueOrDefault(key ?? "")
                    ?? throw new ArgumentException("filter: Meshes, Lights, Effects, Entities, Collision, Roads, Traffic or Game");
                // With no text, the filter flips. With "on" or "true" it turns on, and any other
                // text turns it off.
                item.IsChecked = text is null ? !item.IsChecked : text is "on" or "true";
                break;
            }
            case "click": OutlinerClick(Row(key), ctrl, shift); break;
            case "double":
            {
                OutlinerRow row = Row(key);
                if (row.Folder) ToggleOutlinerFolder(row.Id);
                else { s.Select(row.Id); s.FrameSelection(); }
                break;
            }
            // Expand and collapse only change the set. The refresh at the end shows the result.
            case "expand": _outlinerExpanded.Add(Row(key).Id); break;
            case "collapse": _outlinerExpanded.Remove(Row(key).Id); break;
            case "expand-all": OnExpandAll(ExpandAllButton, new RoutedEventArgs()); break;
            case "eye":
            case "lock":
            {
                OutlinerRow row = Row(key);
                var (objects, folders) = OutlinerTargets(s, row);
                if (action == "eye") s.SetHidden(objects, folders, !row.Hidden); else s.SetLocked(objects, folders, !row.Locked);
                break;
            }
            case "rename":
                // A key is checked against the listed rows first. With text, the session renames
                // the key, or else the selected id, directly; without text, the rename box is
                // opened instead.
                if (key is not null) Row(key);
                if (text is not null) s.Rename(key ?? s.SelectedId ?? "", text);
                else if (key is not null) BeginOutlinerRename(key);
                else RenameSelection();
                break;
            case "key":
                // Text takes precedence over key, and the name is parsed ignoring case. Parse
                // throws on unknown names, and a key that OutlinerKey does not handle becomes an
                // ArgumentException.
                if (!OutlinerKey(Enum.Parse<VirtualKey>(text ?? key ?? "", true), ctrl, shift))
                    throw new ArgumentException("key: Delete, F2, Enter, Escape, A (with ctrl), H, Up or Down");
                break;
            case "drop":
                // The drop defaults to the current selection. With no key the target is null,
                // which means the top level.
                OutlinerDrop(s, keys ?? [.. s.SelectedIds], key is null ? null : Row(key));
                break;
            case "new-folder":
                // A failed NewFolder throws with the session's error text.
                if (s.NewFolder(text ?? Loc.T("Folder"), key ?? s.ActiveFolder, keys ?? [.. s.SelectedIds]) is null)
                    throw new InvalidOperationException(s.Error);
                break;
            case "active":
                // The key is stored as it stands, and a null key clears the active folder.
                s.ActiveFolder = key;
                s.OutlinerVersion++;
                break;
            default:
                throw new ArgumentException("Unknown outliner action " + action);
        }
        _outlinerStamp = null;
        RefreshOutliner();
        // ok is true when the session reports no error. expanded is null on object rows, and world
        // lists the entity ids only in world scope.
        return new
        {
            ok = s.Error.Length == 0,
            error = s.Error,
            scope = _outlinerWorldScope ? "world" : "project",
            search = OutlinerSearch.Text,
            activeFolder = s.ActiveFolder,
            renaming = _outlinerRenaming,
            selected = s.SelectedIds,
            rows = _outlinerRows.Select(r => new
            {
                id = r.Id, name = r.Name, folder = r.Folder, depth = r.Depth, kind = r.Folder ? "Folder" : r.Kind.ToString(),
                detail = r.Detail, selected = !r.Folder && s.IsSelected(r.Id), hidden = r.Hidden, locked = r.Locked,
                expanded = r.Folder ? _outlinerExpanded.Contains(r.Id) : (bool?)null,
            }).ToArray(),
            world = _outlinerWorldScope ? EntityList.Items.OfType<FrameworkElement>().Select(i => i.Tag).ToArray() : null,
        };
    }
}
