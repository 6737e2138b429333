/*
 * Presents the game's asset catalogue as a browsable library with a list view, a card view and a
 * single-asset details page. A navigation row picks the scope (Home, Favorites, Recent, Templates,
 * a category or a user folder). Filtered then narrows that scope by kind, category, path words and
 * the filter box, and Refresh sorts the result into _shown and binds it to both tables. Favorites,
 * folders, recent use, the last scope and view settings live in the LibraryStore, which is saved
 * at several points. The _quiet flag keeps selection handlers still while the code changes
 * selections itself. Automate and State let a bridge drive the same paths, with _answer standing
 * in for the next dialog.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using LANVORIO.Render;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using WinRT.Interop;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

/// <summary>The classic gallery: a grid of card thumbnails, with a folder/category
/// browser on the left and a details/appearance panel on the right.</summary>
public sealed partial class LibraryWindow : Window
{
    /// <summary>Items being dragged right now.</summary>
    internal static IReadOnlyList<LibraryItem> Dragged { get; private set; } = Array.Empty<LibraryItem>();

    /// <summary>
    /// These names are both localization keys and the values Refresh's switch matches. Any name
    /// Refresh does not know, including "Catalogue order" at index 0, keeps the catalogue's own
    /// order. OnThumbToggleSort steps through them by index.
    /// </summary>
    private static readonly string[] Sorts = ["Catalogue order", "Name", "Folder"];
    /// <summary>
    /// The values stored in _store.KindFilter. Their order must match the EditClass items added in
    /// the constructor, because OnEditSearchDone and PreviewSearch index this array with
    /// EditClass.SelectedIndex.
    /// </summary>
    private static readonly string[] Kinds = ["All", "Props", "Entities"];

    /// <summary>
    /// The session supplies the catalogue, the opened game's index and the calls that place assets
    /// in the project.
    /// </summary>
    private readonly StudioSession _session;
    /// <summary>
    /// Loaded when the field is initialized, so the constructor body can already read the stored
    /// window size, scope and card size.
    /// </summary>
    private readonly LibraryStore _store = LibraryStore.Load();
    /// <summary>The section shown: one of the navigation rows' items.</summary>
    private LibraryNavItem? _scope;
    /// <summary>The game's catalogue, as the session built it for the Add panel.</summary>
    private List<LibraryItem> _all = [];
    /// <summary>
    /// Maps item keys to items, ignoring case. Stored favorite and recent paths are resolved
    /// through it, and a path it does not hold yields null, which Filtered drops.
    /// </summary>
    private Dictionary<string, LibraryItem> _byPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Assets per category key. A category with no assets has no entry, and UpdateCounts reads that
    /// as zero.
    /// </summary>
    private Dictionary<string, int> _categoryCounts = [];
    /// <summary>The scope's items after the filter, the advanced search and the sort, as both tables show them.</summary>
    private List<LibraryItem> _shown = [];
    /// <summary>
    /// Rows in NavTable order. Index 0 is Home, which SelectScope falls back to, and Automate's
    /// "scope" index and State's sections use this same order.
    /// </summary>
    private readonly List<NavRow> _nav = [];
    /// <summary>
    /// Stays true until LoadAsync finishes, whether the catalogue came or failed.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// The message of a failed catalogue load, shown as-is in the status line and the empty state.
    /// </summary>
    private string? _error;
    /// <summary>"List", "Cards" or "Details" (one item's page); <see cref="_returnView"/> is where Back goes.</summary>
    private string _view = "List", _returnView = "Cards";
    private string _sort = Sorts[0];
    /// <summary>
    /// Stays set after Back, so Selection also checks that _view is "Details" before using it.
    /// </summary>
    private LibraryItem? _detail;
    /// <summary>The advanced search beside the store's kind filter: a category title and words in the path.</summary>
    private string? _category;
    /// <summary>
    /// A key containing any _without word is dropped; a key must contain every _with word to stay.
    /// </summary>
    private string[] _without = [], _with = [];
    /// <summary>Set while the code itself changes a list's selection, so its handler stays still.</summary>
    private bool _quiet;
    /// <summary>The bridge's answer to the next AskName or Confirm, which then shows no dialog.</summary>
    private string? _answer;

    /// <summary>A navigation row: its item, its element and the star shown when the chosen asset is in it.</summary>
    private sealed record NavRow(LibraryNavItem Nav, ListViewItem Row, FontIcon Star);

    /// <summary>
    /// The navigation rows must exist before SelectScope, which falls back to _nav[0]. LoadAsync is
    /// started last and not awaited, so the tables first show an empty catalogue with the loading
    /// text.
    /// </summary>
    internal LibraryWindow(StudioSession session)
    {
        _session = session;
        InitializeComponent();
        Brand.SetIcon(this);
        // The stored size is used only when it holds exactly two values of at least 480 by 360.
        // For example, [1200, 800] resizes the window, while [300, 800] or a missing value keeps
        // the default size.
        if (_store.WindowSize is [var width, var height] && width >= 480 && height >= 360)
            AppWindow.Resize(new SizeInt32(width, height));
        Closed += (_, _) =>
        {
            // Saved on close so the next window opens at this size.
            _store.WindowSize = [AppWindow.Size.Width, AppWindow.Size.Height];
            _store.Save();
            // Dragged is static, so it is emptied here so it does not keep this window's items
            // after the window is gone.
            Dragged = [];
        };

        // The tables are virtualized: each realized row or card is filled from its item.
        var blank = (DataTemplate)XamlReader.Load("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Grid /></DataTemplate>");
        // Both tables start from an empty Grid, which FillRow and FillCard build on first use and
        // only refill when a container is reused.
        ListTable.ItemTemplate = ThumbTable.ItemTemplate = blank;
        // Containers on their way to the recycle queue are skipped; they are filled again when
        // reused for another item.
        ListTable.ContainerContentChanging += (_, e) => { if (!e.InRecycleQueue && e.Item is LibraryItem item) FillRow((Grid)e.ItemContainer.ContentTemplateRoot, item); };
        ThumbTable.ContainerContentChanging += (_, e) => { if (!e.InRecycleQueue && e.Item is LibraryItem item) FillCard((Grid)e.ItemContainer.ContentTemplateRoot, item); };
        // The same drag and selection handling serves both tables.
        foreach (ListViewBase table in new ListViewBase[] { ListTable, ThumbTable })
        {
            table.CanDragItems = true;
            table.DragItemsStarting += OnDragStarting;
            table.DragItemsCompleted += OnDragCompleted;
            // Code-driven selection changes happen under _quiet, so only the user's choices update
            // the star and details bar here.
            table.SelectionChanged += (_, _) => { if (!_quiet) UpdateFavoriteState(); };
        }
        // Double-tapping a card opens that asset's details page.
        ThumbTable.DoubleTapped += OnGridDoubleClick;

        var sortMenu = new MenuFlyout();
        // Each menu entry's closure captures its own sort name, because the foreach variable is
        // new on each pass.
        foreach (string sort in Sorts) AddMenuItem(sortMenu, Loc.T(sort), "\uE8CB", () => SetSort(sort));
        SortButton.Flyout = sortMenu;
        var sizeMenu = new MenuFlyout();
        AddMenuItem(sizeMenu, Loc.T("List"), "\uE8FD", () => SetView("List"));
        AddMenuItem(sizeMenu, Loc.T("Large cards"), "\uE8A9", () => SetCards(false));
        AddMenuItem(sizeMenu, Loc.T("Small cards"), "\uE80A", () => SetCards(true));
        SizeButton.Flyout = sizeMenu;

        // These items are in the same order as Kinds, so that the selected index maps straight
        // onto a kind value.
        foreach (string kind in new[] { "All kinds", "Props", "Entities" }) EditClass.Items.Add(Loc.T(kind));
        // Index 0 stands for no category, so PaneCategory subtracts one to reach
        // LibraryCatalog.Categories.
        EditSubtitle.Items.Add(Loc.T("All categories"));
        foreach (var (title, _) in LibraryCatalog.Categories) EditSubtitle.Items.Add(Loc.T(title));
        // PreviewSearch does nothing while the pane is hidden, so changes made while the pane is
        // closed cost nothing.
        EditClass.SelectionChanged += (_, _) => PreviewSearch();
        EditSubtitle.SelectionChanged += (_, _) => PreviewSearch();
        EditExclude.TextChanged += (_, _) => PreviewSearch();
        EditInclude.TextChanged += (_, _) => PreviewSearch();

        // Home is added first so that it sits at _nav[0], the fallback scope.
        AddNav(new LibraryNavItem("Everything", Loc.T("Home"), "\uE80F"));
        AddNav(new LibraryNavItem("AllFavorites", Loc.T("Favorites"), "\uE734"));
        AddNav(new LibraryNavItem("Recent", Loc.T("Recent"), "\uE945"));
        // Templates: the game's entity templates (.ent), the assets placed as entities.
        AddNav(new LibraryNavItem("Templates", Loc.T("Templates"), "\uE70F"));
        // Category rows keep the untranslated title as their Value, which is what Filtered
        // compares with item.Category and UpdateCounts looks up, while the shown Title is
        // localized.
        foreach (var (title, glyph) in LibraryCatalog.Categories) AddNav(new LibraryNavItem("Category", Loc.T(title), glyph, title));
        // Folder rows go after the categories, and BuildFolders later rebuilds only these rows.
        BuildFolders();
        // Runs before the catalogue has loaded, so it only labels the sort buttons and binds an
        // empty list.
        SetSort(_sort);
        UpdateSearchTip();
        // Restores the section open when the window last closed. A stored folder that no longer
        // exists falls back to Home.
        SelectScope(_store.Scope, _store.ScopeValue);
        // _view is already "List" here, so no selection is carried between tables; the call sets
        // the panels' visibility.
        SetView("List");
        // The task is not awaited; LoadAsync refreshes the window itself when the catalogue
        // arrives.
        _ = LoadAsync();
    }

    /// <summary>Takes the session's catalogue (built once per game, off the UI thread) and marks the favourites.</summary>
    private async Task LoadAsync()
    {
        try
        {
            // The session builds the catalogue once per game. On an InvalidOperationException,
            // _all stays empty and its message becomes _error.
            _all = await _session.AssetCatalog();
        }
        catch (InvalidOperationException error)
        {
            _error = error.Message;
        }
        // Cleared on success and on failure alike, so the status line moves from the loading text
        // to the error or the counts.
        _loading = false;
        // TryAdd keeps the first item when two share a key that differs only in case.
        foreach (var item in _all) _byPath.TryAdd(item.Key, item);
        _categoryCounts = _all.GroupBy(i => i.Category).ToDictionary(g => g.Key, g => g.Count());
        // The favorite paths are matched ignoring case, so a stored path in another case still
        // marks its asset.
        var favorites = _store.Favorites.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _all) item.IsFavorite = favorites.Contains(item.Key);
        // Counts and the shown list can only be right once _all and _categoryCounts are filled.
        UpdateCounts();
        Refresh();
    }

    // ── navigation ──

    private void AddNav(LibraryNavItem nav)
    {
        // The icon sits in an 18-pixel column, the title takes the remaining width, and the star
        // and count go in the last, auto-sized column.
        var row = new Grid { ColumnSpacing = 10 };
        Columns(row, new GridLength(18), Star, GridLength.Auto);
        row.Children.Add(new FontIcon { Glyph = nav.Glyph, FontSize = 14 });
        var title = new TextBlock { Text = nav.Title, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(title, 1);
        row.Children.Add(title);
        var end = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // Hidden until UpdateFavoriteState shows it for a folder or Favorites row that holds the
        // first chosen asset.
        var star = new FontIcon { Glyph = "\uE734", Foreground = Brush("SystemFillColorCautionBrush"), FontSize = 11, Visibility = Visibility.Collapsed };
        ToolTipService.SetToolTip(star, Loc.T("The chosen asset is here"));
        var count = new TextBlock { Style = TextStyle("CaptionTextBlockStyle"), Foreground = Brush("TextFillColorTertiaryBrush") };
        // Any change the nav item reports rewrites the count text from CountText, which
        // UpdateCounts drives by setting Count.
        nav.PropertyChanged += (_, _) => count.Text = nav.CountText;
        end.Children.Add(star);
        end.Children.Add(count);
        Grid.SetColumn(end, 2);
        row.Children.Add(end);
        // Only rows whose item allows dropping accept drags at all.
        var item = new ListViewItem { Content = row, Tag = nav, AllowDrop = nav.CanDrop };
        if (nav.CanDrop)
        {
            // Assets dragged from the tables onto a folder (or Favorites) are added to it.
            item.DragOver += (_, e) =>
            {
                // An empty Dragged means the drag did not start in this window's tables, so no
                // operation is accepted and the drop is refused.
                if (Dragged.Count == 0) return;
                e.AcceptedOperation = DataPackageOperation.Copy;
                e.DragUIOverride.Caption = Loc.F("Add to {0}", nav.Title);
            };
            // A copy of Dragged is taken before OnDragCompleted clears it. The Favorites row has
            // no Value, so its drops go to DefaultFolder.
            item.Drop += (_, _) => AddToFolder([.. Dragged], nav.Value ?? DefaultFolder);
        }
        if (nav.Kind == "Folder")
        {
            var menu = new MenuFlyout();
            // Folder rows are always built with the folder name as Value, which makes the
            // null-forgiving operator hold here.
            AddMenuItem(menu, Loc.T("Rename folder…"), "\uE8AC", () => RenameFolder(nav.Value!));
            AddMenuItem(menu, Loc.T("Delete folder"), "\uE74D", () => DeleteFolder(nav.Value!));
            item.ContextFlyout = menu;
        }
        // The row is kept with its star so UpdateFavoriteState and UpdateCounts can reach it
        // without walking the list's visuals.
        _nav.Add(new NavRow(nav, item, star));
        NavTable.Items.Add(item);
    }

    /// <summary>Rebuilds the folder rows from the store, keeping the scope's row chosen.</summary>
    private void BuildFolders()
    {
        // Removing the selected folder row and selecting its replacement would otherwise fire
        // OnNavChanged, which would re-run SelectScope and save the store.
        _quiet = true;
        // ToList takes a copy because _nav is changed inside the loop.
        foreach (var old in _nav.Where(n => n.Nav.Kind == "Folder").ToList())
        {
            NavTable.Items.Remove(old.Row);
            _nav.Remove(old);
        }
        foreach (string folder in _store.Folders) AddNav(new LibraryNavItem("Folder", folder, "\uE8B7", folder));
        // The scope is matched by kind and value, and _scope is pointed at the new row's item so
        // later updates reach a live row. When the shown folder is gone, no row matches and _scope
        // keeps the old item.
        if (_scope is { } scope && _nav.FirstOrDefault(n => n.Nav.Kind == scope.Kind && n.Nav.Value == scope.Value) is { } row)
        {
            _scope = row.Nav;
            NavTable.SelectedItem = row.Row;
        }
        _quiet = false;
        UpdateCounts();
        // A folder renamed or deleted changes which assets are favourites.
        if (_scope?.Kind == "AllFavorites") Refresh();
    }

    /// <summary>The count beside each section.</summary>
    private void UpdateCounts()
    {
        // Each asset counts once however many folders hold it. For example, one path in both
        // "Doors" and "Walls" adds 1 to Favorites.
        int favorites = _store.Favorites.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        int templates = _all.Count(i => i.IsEntity);
        // Folder rows fall through to the default branch, which counts that folder's favorites.
        foreach (var row in _nav)
            row.Nav.Count = row.Nav.Kind switch
            {
                "Everything" => _all.Count,
                "AllFavorites" => favorites,
                "Recent" => _store.Recent.Count,
                "Templates" => templates,
                "Category" => _categoryCounts.GetValueOrDefault(row.Nav.Value!),
                _ => FolderWithCount(row.Nav.Value!).Value,
            };
    }

    /// <summary>Shows a section (Home when it no longer exists) and remembers it for the next opening.</summary>
    private void SelectScope(string kind, string? value)
    {
        // A section is matched by kind and value. A stored ("Folder", "Old") whose folder was
        // deleted finds nothing, so the view falls back to Home.
        var row = _nav.FirstOrDefault(n => n.Nav.Kind == kind && n.Nav.Value == value) ?? _nav[0];
        _scope = row.Nav;
        // The choice is written to the store and saved at once, so the next window opens on it.
        _store.Scope = _scope.Kind;
        _store.ScopeValue = _scope.Value;
        _store.Save();
        ScopeTitle.Text = _scope.Title;
        // Setting SelectedItem would otherwise re-enter OnNavChanged and call SelectScope again.
        _quiet = true;
        NavTable.SelectedItem = row.Row;
        _quiet = false;
        // Choosing a section while on a details page goes back to the table the page was opened
        // from.
        if (_view == "Details") SetView(_returnView);
        Refresh();
    }

    private void OnNavChanged(object sender, SelectionChangedEventArgs e)
    {
        // Re-selecting the section already shown does nothing, and changes made under _quiet are
        // ignored.
        if (!_quiet && NavTable.SelectedItem is ListViewItem { Tag: LibraryNavItem nav } && nav != _scope)
            SelectScope(nav.Kind, nav.Value);
    }

    /// <summary>The header's folder menu: a new folder, and the shown folder's rename and delete.</summary>
    private void OnScopeOpen(object sender, RoutedEventArgs e)
    {
        // The menu is built on each click, so its rename and delete entries follow the section
        // shown at that moment.
        var menu = new MenuFlyout();
        // An empty item list makes NewFolder open the new folder instead of filling it.
        AddMenuItem(menu, Loc.T("New folder…"), "\uE8F4", () => NewFolder([]));
        if (_scope is { Kind: "Folder", Value: { } folder })
        {
            AddMenuItem(menu, Loc.T("Rename folder…"), "\uE8AC", () => RenameFolder(folder));
            AddMenuItem(menu, Loc.T("Delete folder"), "\uE74D", () => DeleteFolder(folder));
        }
        menu.ShowAt((FrameworkElement)sender);
    }

    // ── the items shown ──

    /// <summary>The scope's items through the kind filter, the advanced search and the filter box.</summary>
    private List<LibraryItem> Filtered(string kind, string? category, string[] without, string[] with)
    {
        // The scope sets the starting items. A folder's entries and the recent paths come from the
        // store in stored order and are resolved through _byPath, and a path missing from the
        // catalogue turns into null and is dropped by OfType.
        IEnumerable<LibraryItem> items = _scope switch
        {
            { Kind: "AllFavorites" } => _all.Where(i => i.IsFavorite),
            { Kind: "Folder", Value: var folder } => _store.Favorites.Where(f => f.Folder == folder)
                .Select(f => _byPath.GetValueOrDefault(f.Path)).OfType<LibraryItem>(),
            { Kind: "Recent" } => _store.Recent.Select(p => _byPath.GetValueOrDefault(p)).OfType<LibraryItem>(),
            { Kind: "Templates" } => _all.Where(i => i.IsEntity),
            { Kind: "Category", Value: var title } => _all.Where(i => i.Category == title),
            _ => _all,
        };
        // "Props" keeps non-entities and "Entities" keeps entities; "All" skips this step.
        if (kind != "All") items = items.Where(i => i.IsEntity == (kind == "Entities"));
        // The category narrows any scope, so a Category scope of "Doors" with the category "Walls"
        // leaves nothing.
        if (category is not null) items = items.Where(i => i.Category == category);
        // Both word lists match anywhere in the key, ignoring case. With _with ["wood", "door"],
        // "props/wood_door.mesh" stays and "props/wood_wall.mesh" goes; adding "wall" to _without
        // would also drop any key containing "wall".
        if (without.Length > 0) items = items.Where(i => !without.Any(w => i.Key.Contains(w, StringComparison.OrdinalIgnoreCase)));
        if (with.Length > 0) items = items.Where(i => with.All(w => i.Key.Contains(w, StringComparison.OrdinalIgnoreCase)));
        // The filter box is applied last, with no cap on the number of results.
        return LibraryCatalog.Search(items, FilterBox.Text, int.MaxValue);
    }

    /// <summary>Fills both tables again from the scope, keeping the chosen items that are still shown.</summary>
    private void Refresh()
    {
        // The chosen keys are taken before the tables are rebound, because a new ItemsSource drops
        // the selection.
        var chosen = Selection().Select(i => i.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var shown = Filtered(_store.KindFilter, _category, _without, _with);
        // OrderBy is stable, so items with equal names keep the order Filtered returned; the
        // default branch keeps that order unchanged.
        _shown = _sort switch
        {
            "Name" => [.. shown.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)],
            "Folder" => [.. shown.OrderBy(i => i.Folder, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)],
            _ => shown,
        };
        // Rebinding and re-selecting run under _quiet so UpdateFavoriteState runs once at the end
        // instead of once per change.
        _quiet = true;
        ListTable.ItemsSource = _shown;
        ThumbTable.ItemsSource = _shown;
        // Only the visible table gets the selection back, capped at 500 items.
        ListViewBase table = _view == "List" ? ListTable : ThumbTable;
        foreach (var item in _shown.Where(i => chosen.Contains(i.Key)).Take(500)) table.SelectedItems.Add(item);
        _quiet = false;
        // The loading text comes first, then the load error, then the "shown of total" count.
        Status.Text = _loading ? Loc.T("Loading the game's catalogue…") : _error ?? Loc.F("{0:N0} of {1:N0} assets", _shown.Count, _all.Count);
        UpdateEmpty();
        UpdateFavoriteState();
    }

    /// <summary>What the list says when it has nothing to show, and the way out it offers.</summary>
    private void UpdateEmpty()
    {
        // Any active narrowing counts as filtering: text in the box, a category, path words, or a
        // kind other than "All".
        bool filtering = FilterBox.Text.Trim().Length > 0 || _category is not null || _without.Length + _with.Length > 0 || _store.KindFilter != "All";
        (string title, string text, string? action) = _loading ? ("Loading the catalogue…", "The game's meshes and entities are being listed.", null)
            : _error is not null ? ("The catalogue is not available", _error, null)
            : filtering ? ("Nothing matches", "Try other words, or clear the filter and the advanced search.", "Clear the filter")
            : _scope?.Kind is "AllFavorites" or "Folder" ? ("No favorites here yet", "Star an asset, or drag it onto a folder on the left.", "Browse everything")
            : _scope?.Kind == "Recent" ? ("Nothing used yet", "The assets you add to the project show here.", "Browse everything")
            : ("Nothing here", "The game holds no assets of this kind.", "Browse everything");
        // The empty state is shown only in the list view; cards and details show none.
        EmptyState.Visibility = Parts.Shown(_shown.Count == 0 && _view == "List");
        EmptyTitle.Text = Loc.T(title);
        // The load error is shown as it came, while the fixed texts go through Loc.T. The
        // reference check tells the two apart because text is the _error string itself.
        EmptyText.Text = ReferenceEquals(text, _error) ? text : Loc.T(text);
        EmptyAction.Content = action is null ? null : Loc.T(action);
        // The untranslated action is kept in Tag so OnEmptyAction can compare it in any language.
        EmptyAction.Tag = action;
        EmptyAction.Visibility = Parts.Shown(action is not null);
    }

    private void OnEmptyAction(object sender, RoutedEventArgs e)
    {
        // "Clear the filter" clears the search; the other actions open Home.
        if (EmptyAction.Tag is "Clear the filter")
            ClearSearch();
        else
            SelectScope("Everything", null);
    }

    private void OnGridFilterChanged(object sender, TextChangedEventArgs e) => Refresh();

    private void SetSort(string sort)
    {
        _sort = sort;
        // Both the list's and the cards' sort buttons show the same label.
        SortButton.Content = ThumbSort.Content = Loc.F("Sort: {0}", Loc.T(sort));
        Refresh();
    }

    /// <summary>The thumbnails' sort button steps through the orders.</summary>
    private void OnThumbToggleSort(object sender, RoutedEventArgs e) => SetSort(Sorts[(Array.IndexOf(Sorts, _sort) + 1) % Sorts.Length]);

    /// <summary>The items chosen in the table shown (the item itself on its details page).</summary>
    private List<LibraryItem> Selection() => _view == "Details" && _detail is not null ? [_detail]
        : [.. (_view == "List" ? (ListViewBase)ListTable : ThumbTable).SelectedItems.OfType<LibraryItem>()];

    // ── views ──

    /// <summary>Shows the list, the cards or the details page, carrying the choice between the two tables.</summary>
    private void SetView(string view)
    {
        // A selection is carried only between the list and the cards. Going from Details to Cards,
        // or choosing the view already shown, carries nothing.
        if (view is "List" or "Cards" && _view is "List" or "Cards" && view != _view)
        {
            ListViewBase from = _view == "List" ? ListTable : ThumbTable, to = view == "List" ? ListTable : ThumbTable;
            // At most 500 chosen items are carried over.
            var chosen = from.SelectedItems.Take(500).ToList();
            // Moving the selection would otherwise fire the tables' SelectionChanged once per
            // item.
            _quiet = true;
            to.SelectedItems.Clear();
            foreach (object item in chosen) to.SelectedItems.Add(item);
            _quiet = false;
        }
        _view = view;
        // The thumbnail panel is shown for both Cards and Details; inside it, the card table shows
        // only for Cards and the details text, image and Back button only for Details.
        Thumb.Visibility = Parts.Shown(view != "List");
        ThumbTable.Visibility = Parts.Shown(view == "Cards");
        ThumbText.Visibility = Parts.Shown(view == "Details");
        // The details image appears only when the item has a thumbnail.
        ThumbImage.Visibility = Parts.Shown(view == "Details" && _detail?.Thumbnail is not null);
        ThumbListBack.Visibility = Parts.Shown(view == "Details");
        // The size button names the list, or the card size from the store.
        SizeButton.Content = Loc.T(view == "List" ? "List" : _store.SmallCards ? "Small cards" : "Large cards");
        UpdateEmpty();
        UpdateFavoriteState();
    }

    private void SetCards(bool small)
    {
        // The card size is stored and saved, and FillCard reads it on each fill.
        _store.SmallCards = small;
        _store.Save();
        // The realized cards take the new size only when they are filled again.
        ThumbTable.ItemsSource = null;
        ThumbTable.ItemsSource = _shown;
        // Picking a card size also switches to the card view, even from the list.
        SetView("Cards");
    }

    private void OnGridView(object sender, RoutedEventArgs e) => SetView("List");

    private void OnThumbView(object sender, RoutedEventArgs e) => SetView("Cards");

    /// <summary>
    /// Back returns to the table the details page was opened from.
    /// </summary>
    private void OnThumbListBack(object sender, RoutedEventArgs e) => SetView(_returnView);

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>One asset's page: its preview, the folders it is in and the other assets of its game folder.</summary>
    private void ShowDetails(LibraryItem item)
    {
        // _returnView changes only when coming from a table, so opening details from "More in" on
        // a details page keeps Back pointing at the original table.
        if (_view != "Details") _returnView = _view;
        _detail = item;
        ThumbImage.Source = item.Thumbnail;
        Search2Label.Text = Loc.F("More in {0}", item.Folder);
        _quiet = true;
        // Clearing and refilling under _quiet keeps OnSearch2Changed from opening a details page.
        Search2List.Items.Clear();
        // At most 200 other assets from the same game folder are listed, each row keeping its item
        // in Tag.
        foreach (var other in _all.Where(i => i.Folder == item.Folder && i != item).Take(200))
            Search2List.Items.Add(new ListViewItem { Content = TwoLines(other.Name, $"{other.KindLabel} · {other.CategoryLabel}"), Tag = other });
        _quiet = false;
        // The folder list needs _detail, which is set above.
        FillFolders();
        SetView("Details");
    }

    /// <summary>The details page's folders, each with a check when the asset is in it, then a new folder.</summary>
    private void FillFolders()
    {
        // Without a details item there is nothing to check against, so the list stays as it is.
        if (_detail is not { } item) return;
        _quiet = true;
        Search1List.Items.Clear();
        foreach (var (folder, count) in _store.Folders.Select(FolderWithCount))
        {
            var row = new Grid { ColumnSpacing = 8 };
            Columns(row, new GridLength(16), Star, GridLength.Auto);
            // An empty glyph leaves the check column blank for folders without the asset.
            row.Children.Add(new FontIcon { Glyph = _store.IsIn(item.Key, folder) ? "\uE73E" : "", FontSize = 12 });
            var name = new TextBlock { Text = folder, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            var number = new TextBlock { Text = count.ToString("N0"), Style = TextStyle("CaptionTextBlockStyle"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(number, 2);
            row.Children.Add(number);
            // The folder name in Tag is what OnSearch1Changed toggles; the "New folder…" row below
            // has no Tag.
            Search1List.Items.Add(new ListViewItem { Content = row, Tag = folder });
        }
        Search1List.Items.Add(new ListViewItem { Content = new TextBlock { Text = Loc.T("New folder…") } });
        _quiet = false;
    }

    /// <summary>A folder of the details page puts the asset in it or takes it out; the last row makes a new one.</summary>
    private void OnSearch1Changed(object sender, SelectionChangedEventArgs e)
    {
        // FavoritesChanged ends by calling FillFolders, which rebuilds this list, so the same
        // folder can be clicked again to undo the change.
        if (_quiet || _detail is not { } item || Search1List.SelectedItem is not ListViewItem row) return;
        if (row.Tag is string folder)
        {
            // A click toggles membership: an asset already in the folder is taken out, otherwise
            // it is added.
            if (_store.IsIn(item.Key, folder)) _store.Remove(item.Key, folder);
            else _store.Add(item.Key, folder);
            FavoritesChanged([item]);
        }
        else
        {
            // The untagged last row creates a folder and puts this asset in it.
            NewFolder([item]);
        }
    }

    private void OnSearch2Changed(object sender, SelectionChangedEventArgs e)
    {
        // Picking another asset in "More in" replaces the details page with that asset's page.
        if (!_quiet && Search2List.SelectedItem is ListViewItem { Tag: LibraryItem other })
            ShowDetails(other);
    }

    private static StackPanel TwoLines(string first, string second)
    {
        var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        lines.Children.Add(new TextBlock { Text = first, TextTrimming = TextTrimming.CharacterEllipsis });
        lines.Children.Add(new TextBlock { Text = second, Style = TextStyle("CaptionTextBlockStyle"), Foreground = Brush("TextFillColorSecondaryBrush") });
        return lines;
    }

    /// <summary>A list row, as the DataGrid's columns showed it.</summary>
    private static void FillRow(Grid row, LibraryItem item)
    {
        // The first fill builds the star icon and four text columns. A reused container already
        // has them, so only the values below change, by child index: 0 star, 1 name, 2 kind, 3
        // category, 4 folder.
        if (row.Children.Count == 0)
        {
            ListColumns(row);
            row.Children.Add(new FontIcon { FontSize = 12 });
            for (int column = 1; column < 5; column++)
            {
                var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(text, column);
                row.Children.Add(text);
            }
        }
        var star = (FontIcon)row.Children[0];
        star.Glyph = item.StarGlyph;
        star.Foreground = item.StarBrush;
        ((TextBlock)row.Children[1]).Text = item.Name;
        ((TextBlock)row.Children[2]).Text = item.KindLabel;
        ((TextBlock)row.Children[3]).Text = item.CategoryLabel;
        ((TextBlock)row.Children[4]).Text = item.Folder;
        // The tooltip shows the full asset key.
        ToolTipService.SetToolTip(row, item.Key);
    }

    /// <summary>A card, as the markup's ThumbItemTemplate lays it out.</summary>
    private void FillCard(Grid card, LibraryItem item)
    {
        // The first fill adds the parts in a fixed order: info 0, placeholder 1, image 2, badge 3,
        // star 4. Every fill below reads them back by these indexes.
        if (card.Children.Count == 0)
        {
            // The first row's 120-pixel height is only a starting value; it is set below from the
            // card size on each fill.
            Rows(card, new GridLength(120), GridLength.Auto);
            var info = new StackPanel { Margin = new Thickness(6, 4, 6, 4) };
            info.Children.Add(new TextBlock { Style = TextStyle("BodyStrongTextBlockStyle"), TextTrimming = TextTrimming.CharacterEllipsis });
            info.Children.Add(new TextBlock { Style = TextStyle("CaptionTextBlockStyle"), Foreground = Brush("TextFillColorSecondaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetRow(info, 1);
            var placeholder = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 6 };
            placeholder.Children.Add(new FontIcon { FontSize = 28, Foreground = Brush("TextFillColorTertiaryBrush") });
            placeholder.Children.Add(new TextBlock { Style = TextStyle("CaptionTextBlockStyle"), Foreground = Brush("TextFillColorTertiaryBrush"), HorizontalAlignment = HorizontalAlignment.Center });
            var badge = new Border
            {
                CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Style = TextStyle("CaptionTextBlockStyle") },
            };
            // The star button uses the symbol font, so the glyph string set as its Content renders
            // as an icon.
            var star = new Button
            {
                FontFamily = (FontFamily)Application.Current.Resources["SymbolThemeFontFamily"], Style = ButtonStyle("IconButtonStyle"),
                Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            };
            // The handler is attached once, when the card is built; the item it acts on comes from
            // the Tag set on each fill.
            star.Click += OnFavoriteToggle;
            // Parts left without a row setting go in row 0, so the placeholder, image, badge and
            // star overlay the thumbnail area, while info sits in row 1.
            foreach (UIElement part in new UIElement[] { info, placeholder, new Image { Stretch = Stretch.Uniform }, badge, star })
                card.Children.Add(part);
        }
        // Small cards are 120 wide with an 80-pixel image row; large cards are 180 wide with 120.
        card.Width = _store.SmallCards ? 120 : 180;
        card.RowDefinitions[0].Height = new GridLength(_store.SmallCards ? 80 : 120);
        ToolTipService.SetToolTip(card, item.Key);
        var lines = (StackPanel)card.Children[0];
        ((TextBlock)lines.Children[0]).Text = item.Name;
        ((TextBlock)lines.Children[1]).Text = item.CategoryLabel;
        // The item decides whether the placeholder icon and text show in place of a thumbnail.
        var empty = (StackPanel)card.Children[1];
        empty.Visibility = item.PlaceholderVisibility;
        ((FontIcon)empty.Children[0]).Glyph = item.PlaceholderGlyph;
        ((TextBlock)empty.Children[1]).Text = item.PlaceholderText;
        ((Image)card.Children[2]).Source = item.Thumbnail;
        var kind = (Border)card.Children[3];
        kind.Background = item.KindBrush;
        ((TextBlock)kind.Child).Text = item.KindLabel;
        var button = (Button)card.Children[4];
        // The Tag is reset on every fill so a reused card's star acts on the item now shown.
        button.Tag = item;
        button.Content = item.StarGlyph;
        button.Foreground = item.StarBrush;
    }

    /// <summary>Fills an item's realized row and card again after its star changed.</summary>
    private void Refill(LibraryItem item)
    {
        // Only realized containers are refilled; items without a container are filled when they
        // are realized.
        if (ListTable.ContainerFromItem(item) is SelectorItem { ContentTemplateRoot: Grid row }) FillRow(row, item);
        if (ThumbTable.ContainerFromItem(item) is SelectorItem { ContentTemplateRoot: Grid card }) FillCard(card, item);
    }

    // ── the tables' pointer, menu and drag ──

    private void OnGridDoubleClick(object sender, DoubleTappedRoutedEventArgs e)
    {
        // The asset under the pointer is used, or else the first chosen one.
        if (((e.OriginalSource as FrameworkElement)?.DataContext as LibraryItem ?? Selection().FirstOrDefault()) is { } item)
            ShowDetails(item);
    }

    /// <summary>A right press chooses the item under the pointer unless it is already among the chosen ones, so the menu acts on it.</summary>
    private void OnGridRightClick(object sender, PointerRoutedEventArgs e)
    {
        // Only a right button press is handled here.
        if (sender is not ListViewBase table || !e.GetCurrentPoint(table).Properties.IsRightButtonPressed) return;
        // Right-clicking an already chosen item keeps a multi-item selection, so the menu acts on
        // all of them.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is LibraryItem item && !table.SelectedItems.Contains(item))
        {
            table.SelectedItems.Clear();
            table.SelectedItems.Add(item);
        }
    }

    private void OnGridContextMenuOpening(object sender, object e)
    {
        // The menu is rebuilt on each opening from the current selection.
        var menu = (MenuFlyout)sender;
        menu.Items.Clear();
        var items = Selection();
        if (items.Count == 0)
        {
            menu.Items.Add(new MenuFlyoutItem { Text = Loc.T("Choose an asset first"), IsEnabled = false });
            return;
        }
        AddMenuItem(menu, Loc.T("Add to the project"), "\uE710", () => AddToProject(items));
        // Details is enabled only when exactly one asset is chosen.
        AddMenuItem(menu, Loc.T("Details"), "\uE946", () => ShowDetails(items[0]), items.Count == 1);
        // The entry offers removal only when every chosen asset is a favorite; a mix offers "Add
        // to favorites".
        bool favorite = items.All(i => i.IsFavorite);
        AddMenuItem(menu, Loc.T(favorite ? "Remove from favorites" : "Add to favorites"), favorite ? "\uE735" : "\uE734", () => ToggleFavorite(items));
        var folders = new MenuFlyoutSubItem { Text = Loc.T("Add to folder"), Icon = new FontIcon { Glyph = "\uE8B7" } };
        // Each folder entry's closure captures its own folder name.
        foreach (string folder in _store.Folders)
        {
            var entry = new MenuFlyoutItem { Text = folder };
            entry.Click += (_, _) => AddToFolder(items, folder);
            folders.Items.Add(entry);
        }
        var create = new MenuFlyoutItem { Text = Loc.T("New folder…"), Icon = new FontIcon { Glyph = "\uE8F4" } };
        create.Click += (_, _) => NewFolder(items);
        folders.Items.Add(create);
        menu.Items.Add(folders);
        // "Remove from" is offered only while a folder is the shown section.
        if (_scope is { Kind: "Folder", Value: { } current })
            AddMenuItem(menu, Loc.F("Remove from {0}", current), "\uE738", () => RemoveFromFolder(items, current));
        AddMenuItem(menu, Loc.T("Copy path"), "\uE8C8", () =>
        {
            // The keys go to the clipboard one per line.
            var package = new DataPackage();
            package.SetText(string.Join(Environment.NewLine, items.Select(i => i.Key)));
            Clipboard.SetContent(package);
        });
    }

    /// <summary>The dragged assets wait in <see cref="Dragged"/> for the main window's drop to place them.</summary>
    private void OnDragStarting(object sender, DragItemsStartingEventArgs e)
    {
        // A snapshot is taken because e.Items belongs to this drag event. The key text lets drop
        // targets outside this window receive the paths.
        Dragged = [.. e.Items.OfType<LibraryItem>()];
        e.Data.SetText(string.Join(Environment.NewLine, Dragged.Select(i => i.Key)));
        e.Data.RequestedOperation = DataPackageOperation.Copy;
    }

    private void OnDragCompleted(ListViewBase sender, DragItemsCompletedEventArgs e)
    {
        // Any completed drop, whatever its operation, records the assets as recently used and
        // updates the section counts.
        if (e.DropResult != DataPackageOperation.None)
        {
            foreach (var item in Dragged) _store.Touch(item.Key);
            UpdateCounts();
        }
        // Cleared after every drag, so a later drag over a folder row from elsewhere finds it
        // empty.
        Dragged = [];
    }

    // ── favourites and folders ──

    /// <summary>The folder a star adds to: the shown folder, else the first one.</summary>
    private string DefaultFolder => _scope is { Kind: "Folder", Value: { } shown } ? shown : _store.Folders.FirstOrDefault() ?? Loc.T("Favorites");

    /// <summary>
    /// A card's star acts on that card's item only; the toolbar star acts on the selection.
    /// </summary>
    private void OnFavoriteToggle(object sender, RoutedEventArgs e) =>
        ToggleFavorite(sender is Button { Tag: LibraryItem card } ? [card] : Selection());

    /// <summary>Stars the items in the default folder, or, when all are starred already, takes them out (of the shown folder only).</summary>
    private void ToggleFavorite(List<LibraryItem> items)
    {
        // Nothing chosen means nothing changes.
        if (items.Count == 0) return;
        // The store receives the shown folder's name, or null when the shown section is not a
        // folder.
        if (items.All(i => i.IsFavorite))
            foreach (var item in items) _store.Remove(item.Key, _scope is { Kind: "Folder" } ? _scope.Value : null);
        else
            AddToStore(items, DefaultFolder);
        // The stars, counts and view then follow the store.
        FavoritesChanged(items);
    }

    private void AddToFolder(List<LibraryItem> items, string folder)
    {
        // Assets already in the folder are skipped, so a second drop adds no duplicate entries.
        AddToStore(items, folder);
        FavoritesChanged(items);
    }

    private void AddToStore(List<LibraryItem> items, string folder)
    {
        // Each item is checked against the store before it is added.
        foreach (var item in items.Where(i => !_store.IsIn(i.Key, folder))) _store.Add(item.Key, folder);
    }

    private void RemoveFromFolder(List<LibraryItem> items, string folder)
    {
        // Each asset is removed from that folder in the store, and the view is then updated.
        foreach (var item in items) _store.Remove(item.Key, folder);
        FavoritesChanged(items);
    }

    /// <summary>Asks for a folder's name, makes it (or takes the one of that name) and puts the items in it; with none, shows it.</summary>
    private async void NewFolder(List<LibraryItem> items)
    {
        // AskName returns the trimmed name, or null when cancelled or blank.
        var name = await AskName(Loc.T("New folder"), "", "Create");
        if (name is null) return;
        _store.AddFolder(name);
        // The first folder whose name matches ignoring case is taken, so asking for "doors" when
        // "Doors" exists gives "Doors".
        string folder = _store.Folders.First(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
        // With items, they are put in the folder; with none, the folder rows are rebuilt and the
        // new folder is shown.
        if (items.Count > 0)
            AddToFolder(items, folder);
        else
        {
            BuildFolders();
            SelectScope("Folder", folder);
        }
    }

    /// <summary>After the store changed: the items' stars, the folder rows and counts, and the view.</summary>
    private void FavoritesChanged(List<LibraryItem> items)
    {
        // Flags are re-read from the store because one asset can stay a favorite through another
        // folder.
        foreach (var item in items) item.IsFavorite = _store.IsFavorite(item.Key);
        // The folder rows are rebuilt only when the store's folder count differs from the rows,
        // for example after a new folder was made from a menu.
        if (_nav.Count(n => n.Nav.Kind == "Folder") != _store.Folders.Count) BuildFolders();
        UpdateCounts();
        // In a favorites or folder section, membership changes what is listed, so the list is
        // rebuilt. Elsewhere, or on a details page, only the items' rows and cards are refilled.
        if (_scope?.Kind is "AllFavorites" or "Folder" && _view != "Details")
            Refresh();
        else
        {
            foreach (var item in items) Refill(item);
            UpdateFavoriteState();
        }
        // Keeps the details page's folder checks current; it does nothing when no asset has
        // details open.
        FillFolders();
    }

    /// <summary>The star buttons, the add button, the thumbnails' bar and the sections' stars follow the chosen items.</summary>
    private void UpdateFavoriteState()
    {
        var items = Selection();
        // "Favorite" means every chosen asset is one.
        bool any = items.Count > 0, favorite = any && items.All(i => i.IsFavorite);
        // These buttons show only while something is chosen.
        Favorite.Visibility = AddToProjectButton.Visibility = ThumbFavorite.Visibility = Parts.Shown(any);
        Favorite.IsChecked = ThumbFavorite.IsChecked = favorite;
        FavoriteGlyph.Glyph = ThumbFavoriteGlyph.Glyph = favorite ? "\uE735" : "\uE734";
        ToolTipService.SetToolTip(Favorite, Loc.T(favorite ? "Remove from favorites" : "Add to favorites"));
        var first = items.FirstOrDefault();
        // With nothing chosen, the bar shows the section's title.
        ThumbName.Text = first?.Name ?? _scope?.Title ?? "";
        ThumbKind.Text = first is null ? "" : items.Count > 1 ? Loc.F("{0:N0} chosen", items.Count) : $"{first.KindLabel} · {first.CategoryLabel}";
        // The size is shown in whole kilobytes; for example, 10240 bytes shows as "10 KB".
        ThumbMeta.Text = first is null ? "" : $"{first.Resource.Path} · {first.Resource.Archive} · {first.Resource.Bytes / 1024.0:N0} KB";
        // Only the first chosen asset decides the stars: on folder rows that hold it, and on the
        // Favorites row when it is a favorite.
        foreach (var row in _nav)
            row.Star.Visibility = Parts.Shown(first is not null && row.Nav.Kind switch
            {
                "Folder" => _store.IsIn(first.Key, row.Nav.Value!),
                "AllFavorites" => first.IsFavorite,
                _ => false,
            });
        // The chosen count is added only when something is chosen.
        CountLabel.Text = any ? Loc.F("{0:N0} assets · {1:N0} chosen", _shown.Count, items.Count) : Loc.F("{0:N0} assets", _shown.Count);
    }

    // ── adding to the project ──

    private void OnAddToProject(object sender, RoutedEventArgs e) => AddToProject(Selection());

    /// <summary>
    /// Places the items on the ground in front of the camera, side by side, as the Add panel places
    /// an asset: a mesh as a placement, an entity template as an entity (a door for the Doors category).
    /// </summary>
    private void AddToProject(List<LibraryItem> items)
    {
        // An empty selection does nothing.
        if (items.Count == 0) return;
        // Without the game's index nothing can be placed, so the status line says so.
        if (_session.Index is null)
        {
            Status.Text = Loc.T("Open the game first.");
            return;
        }
        // The placement point is 5 units in front of the camera.
        Vector3 point = Parts.PointInFront(_session, 5f);
        for (int n = 0; n < items.Count; n++)
        {
            var item = items[n];
            // Assets go side by side 2 units apart along X; for example, the third one lands at
            // point plus (4, 0, 0).
            var at = point + new Vector3(2f * n, 0, 0);
            if (item.IsEntity)
                _session.AddElementAt(Parts.EntityStamp(item), at);
            else
                _session.AddMesh(item.Resource, at);
            // Each placed asset is recorded as recently used.
            _store.Touch(item.Key);
        }
        Status.Text = items.Count == 1 ? Loc.F("{0} added to the project", items[0].Name) : Loc.F("{0} assets added to the project", items.Count);
        UpdateCounts();
        // The Recent section's list changes with each placement, so it is rebuilt when shown.
        if (_scope?.Kind == "Recent") Refresh();
    }

    // ── advanced search ──

    private void OnAdvancedSearch(object sender, RoutedEventArgs e)
    {
        // An unknown stored kind gives IndexOf -1, which Math.Max turns into 0, "All kinds".
        EditClass.SelectedIndex = Math.Max(0, Array.IndexOf(Kinds, _store.KindFilter));
        // The category's index is shifted by one for the "All categories" row; a category not
        // found gives -1 + 1 = 0.
        EditSubtitle.SelectedIndex = _category is null ? 0 : Array.FindIndex(LibraryCatalog.Categories, c => c.Title == _category) + 1;
        EditExclude.Text = string.Join(' ', _without);
        EditInclude.Text = string.Join(' ', _with);
        // The pane is shown before PreviewSearch, which does nothing while the pane is hidden.
        EditPane.Visibility = Visibility.Visible;
        PreviewSearch();
    }

    private void OnEditSearchReset(object sender, RoutedEventArgs e)
    {
        // Only the pane's fields are reset here; nothing takes effect until Done.
        EditClass.SelectedIndex = 0;
        EditSubtitle.SelectedIndex = 0;
        EditExclude.Text = "";
        EditInclude.Text = "";
        PreviewSearch();
    }

    private void OnEditSearchDone(object sender, RoutedEventArgs e)
    {
        // A SelectedIndex of -1 is read as 0, "All".
        _store.KindFilter = Kinds[Math.Max(0, EditClass.SelectedIndex)];
        _category = PaneCategory();
        _without = Words(EditExclude.Text);
        _with = Words(EditInclude.Text);
        // The pane is hidden before SearchChanged saves the store and refreshes the list.
        EditPane.Visibility = Visibility.Collapsed;
        SearchChanged();
    }

    /// <summary>
    /// Row 0 means no category; any other row maps one place down into LibraryCatalog.Categories.
    /// </summary>
    private string? PaneCategory() => EditSubtitle.SelectedIndex > 0 ? LibraryCatalog.Categories[EditSubtitle.SelectedIndex - 1].Title : null;

    /// <summary>While the pane is open, the first assets its fields would keep.</summary>
    private void PreviewSearch()
    {
        if (EditPane.Visibility != Visibility.Visible) return;
        // The preview uses the pane's fields together with the current scope and filter box.
        var hits = Filtered(Kinds[Math.Max(0, EditClass.SelectedIndex)], PaneCategory(), Words(EditExclude.Text), Words(EditInclude.Text));
        // Only the first 100 matching keys are listed.
        SubtitleHits.ItemsSource = hits.Take(100).Select(i => i.Key).ToList();
        SearchTip.Text = Loc.F("{0:N0} assets of {1} match. Words are looked for anywhere in the asset's path, in any case; the filter box narrows the list further.", hits.Count, _scope?.Title ?? "");
    }

    private void ClearSearch()
    {
        FilterBox.Text = "";
        // Resets the kind to "All"; the category and path words are cleared just below.
        _store.KindFilter = Kinds[0];
        _category = null;
        _without = _with = [];
        SearchChanged();
    }

    /// <summary>
    /// Of the search, only the kind filter lives in the store; the category and words last as long
    /// as the window.
    /// </summary>
    private void SearchChanged()
    {
        _store.Save();
        UpdateSearchTip();
        Refresh();
    }

    /// <summary>The search button's tooltip: the advanced search in force.</summary>
    private void UpdateSearchTip()
    {
        var parts = new List<string>();
        if (_store.KindFilter != "All") parts.Add(Loc.T(_store.KindFilter));
        if (_category is not null) parts.Add(Loc.T(_category));
        if (_without.Length > 0) parts.Add(Loc.F("without {0}", string.Join(' ', _without)));
        if (_with.Length > 0) parts.Add(Loc.F("with {0}", string.Join(' ', _with)));
        // With no narrowing in force, the tooltip describes what the search does.
        SearchTip_tooltip.Text = parts.Count == 0 ? Loc.T("Narrow the list by kind, category and words in the path") : string.Join(" · ", parts);
    }

    /// <summary>
    /// Splits on spaces, trims and drops empty entries; for example, "  wood  door " gives ["wood",
    /// "door"], and null gives none.
    /// </summary>
    private static string[] Words(string? text) => (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // ── dialogs ──

    /// <summary>Asks for a name; null when cancelled or left blank. The bridge's answer, when it gave one, stands in for the dialog.</summary>
    private async Task<string?> AskName(string title, string initial, string ok)
    {
        // A bridge answer is used once and cleared. No await happens on this path, so the caller
        // continues synchronously.
        if (_answer is { } answer)
        {
            _answer = null;
            // A blank answer counts as cancelled.
            return answer.Trim().Length > 0 ? answer.Trim() : null;
        }
        // The initial text starts fully selected, so typing replaces it.
        var box = new TextBox { Text = initial, SelectionStart = 0, SelectionLength = initial.Length };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot, Title = title, Content = box, PrimaryButtonText = Loc.T(ok), CloseButtonText = Loc.T("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Cancel, or a blank entry, gives null; otherwise the trimmed text.
        return await dialog.ShowAsync() == ContentDialogResult.Primary && box.Text.Trim().Length > 0 ? box.Text.Trim() : null;
    }

    /// <summary>Asks before something is removed; the bridge's action counts as the yes.</summary>
    private async Task<bool> Confirm(string title, string text, string ok)
    {
        // Any answer that is not null counts as yes, the empty string included, and no dialog is
        // shown.
        if (_answer is not null)
        {
            _answer = null;
            return true;
        }
        // The default button is Cancel, so the Enter key does not delete.
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot, Title = title, Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = Loc.T(ok), CloseButtonText = Loc.T("Cancel"), DefaultButton = ContentDialogButton.Close,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    // ── the bridge ──

    /// <summary>
    /// Runs one of the window's actions for the bridge's "library" op, through the paths its controls
    /// take. <paramref name="index"/> picks a shown item (a section for "scope", a folder for the
    /// folder actions); <paramref name="value"/> is the text the action needs (a section, filter,
    /// view, sort, folder name, words, or an item's path).
    /// </summary>
    internal void Automate(string? action, string? value, int index)
    {
        // An index within _shown picks that item; otherwise a value that is a known key picks that
        // asset; otherwise the current selection is used.
        List<LibraryItem> Items() => index >= 0 && index < _shown.Count ? [_shown[index]]
            : value is not null && _byPath.TryGetValue(value, out var item) ? [item] : Selection();
        // An index within the store's folders picks one; otherwise the shown folder is used; with
        // neither, an ArgumentException is thrown.
        string Folder() => index >= 0 && index < _store.Folders.Count ? _store.Folders[index]
            : _scope is { Kind: "Folder", Value: { } shown } ? shown : throw new ArgumentException(Loc.T("Name a folder by its index."));
        switch (action)
        {
            case "scope":
                // An index within _nav picks that row. Otherwise the value is matched ignoring
                // case against the row's Value (its Kind when it has no Value) or its Title, so
                // "AllFavorites" finds the Favorites row.
                var row = index >= 0 && index < _nav.Count ? _nav[index]
                    : _nav.FirstOrDefault(n => string.Equals(n.Nav.Value ?? n.Nav.Kind, value, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(n.Nav.Title, value, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException(Loc.F("The library has no section {0}.", value));
                SelectScope(row.Nav.Kind, row.Nav.Value);
                break;
            case "filter":
                FilterBox.Text = value ?? "";
                Refresh();
                break;
            case "select":
                // Selecting leaves a details page first, so the selection lands in a visible
                // table.
                if (_view == "Details") SetView(_returnView);
                ListViewBase table = _view == "List" ? ListTable : ThumbTable;
                var chosen = Items();
                table.SelectedItems.Clear();
                foreach (var item in chosen)
                {
                    table.SelectedItems.Add(item);
                    // Each chosen item is scrolled into view.
                    table.ScrollIntoView(item);
                }
                break;
            case "details":
                // With nothing to show, an ArgumentException is thrown.
                ShowDetails(Items().FirstOrDefault() ?? throw new ArgumentException(Loc.T("Choose an asset first.")));
                break;
            case "back":
                SetView(_returnView);
                break;
            case "view":
                // "small" and "large" set the card size; "cards" and "thumbnails" open the cards;
                // any other value opens the list.
                if (value == "small" || value == "large") SetCards(value == "small");
                else SetView(value is "cards" or "thumbnails" ? "Cards" : "List");
                break;
            case "sort":
                // The value is matched as a prefix ignoring case: "n" gives Name and "f" gives
                // Folder. A null value matches the first entry, and an unknown one falls back to
                // Catalogue order.
                SetSort(Sorts.FirstOrDefault(s => s.StartsWith(value ?? "", StringComparison.OrdinalIgnoreCase)) ?? Sorts[0]);
                break;
            case "favorite":
                ToggleFavorite(Items());
                break;
            case "add":
                AddToProject(Items());
                break;
            case "new-folder":
                // AskName takes this answer without awaiting, so NewFolder finishes inside this
                // call. The answer is then cleared in case it went unused.
                _answer = value ?? "";
                NewFolder([]);
                _answer = null;
                break;
            case "add-to-folder":
                AddToFolder(Selection(), value ?? DefaultFolder);
                break;
            case "remove-from-folder":
                RemoveFromFolder(Selection(), value ?? Folder());
                break;
            case "rename-folder":
                string renamed = Folder();
                _answer = value ?? "";
                // As with a new folder, the answer is taken synchronously before RenameFolder goes
                // on.
                RenameFolder(renamed);
                _answer = null;
                break;
            case "delete-folder":
                string deleted = Folder();
                // An empty folder goes without a question, so the answer is dropped after the call.
                _answer = "";
                DeleteFolder(deleted);
                _answer = null;
                break;
            case "kind":
                // An unknown kind falls back to "All".
                _store.KindFilter = Kinds.FirstOrDefault(k => string.Equals(k, value, StringComparison.OrdinalIgnoreCase)) ?? Kinds[0];
                SearchChanged();
                break;
            case "category":
                // An unknown category gives null, which clears the category.
                _category = LibraryCatalog.Categories.Select(c => c.Title).FirstOrDefault(t => string.Equals(t, value, StringComparison.OrdinalIgnoreCase));
                SearchChanged();
                break;
            case "exclude":
                _without = Words(value);
                SearchChanged();
                break;
            case "include":
                _with = Words(value);
                SearchChanged();
                break;
            case "clear":
                ClearSearch();
                break;
            default:
                // Any other action name throws an ArgumentException.
                throw new ArgumentException(Loc.F("Unknown library action {0}.", action));
        }
    }

    /// <summary>What the window shows, for the bridge.</summary>
    internal object State() => new
    {
        ok = true,
        loading = _loading,
        error = _error,
        status = Status.Text,
        scope = _scope?.Kind,
        scopeValue = _scope?.Value,
        title = ScopeTitle.Text,
        view = _view.ToLowerInvariant(),
        sort = _sort,
        smallCards = _store.SmallCards,
        filter = FilterBox.Text,
        kind = _store.KindFilter,
        category = _category,
        exclude = _without,
        include = _with,
        total = _all.Count,
        shown = _shown.Count,
        sections = _nav.Select((n, i) => new { index = i, kind = n.Nav.Kind, title = n.Nav.Title, value = n.Nav.Value, count = n.Nav.Count }).ToArray(),
        folders = _store.Folders.Select(FolderWithCount).Select(p => new { name = p.Key, count = p.Value }).ToArray(),
        recent = _store.Recent.Take(20).ToArray(),
        selected = Selection().Take(50).Select(Describe).ToArray(),
        detail = _view == "Details" && _detail is not null ? Describe(_detail) : null,
        items = _shown.Take(50).Select(Describe).ToArray(),
    };

    /// <summary>
    /// Describe gives one asset as the bridge sees it, with its kind written as "entity" or "prop".
    /// </summary>
    private static object Describe(LibraryItem item) => new
    {
        name = item.Name, path = item.Key, kind = item.IsEntity ? "entity" : "prop", category = item.Category, folder = item.Folder, favorite = item.IsFavorite,
    };

    /// <summary>
    /// Matches folder names by exact, case-sensitive string equality, so names differing only in
    /// case count apart; a folder with no favourites yields zero, and every call rescans all
    /// favourites.
    /// </summary>
    Pair<string, int> FolderWithCount(string folder) => new Pair<string, int>(folder, _store.Favorites.Count(x => x.Folder == folder));
}

/// <summary>A key with its value, as a list row shows it (a folder and its favourite count).</summary>
public sealed record Pair<TKey, TValue>(TKey Key, TValue Value);
