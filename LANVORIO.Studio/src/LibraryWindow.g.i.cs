using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace LANVORIO.Studio;

// The part the XAML compiler generates beside LibraryWindow.xaml, written in its style (the XAML
// compiler runs only on Windows): the named elements and InitializeComponent, which builds the
// markup's tree in code and joins its handlers. Where the markup is not WinUI, the tree holds the
// plainest WinUI form: each controls:TreeTable is a ListView (the list, with a header row for its
// columns) or a GridView (the cards), its context menu a MenuFlyout, MouseDoubleClick DoubleTapped,
// PreviewMouseRightButtonDown a right-button PointerPressed; x:Name="Grid" is the field ListTable,
// since a field named Grid would hide the Grid type; x:Uid texts are written in English through Loc.T.
// The add button, unnamed in the markup, is the field AddToProjectButton: the code shows it only
// while assets are chosen.
#nullable disable
public sealed partial class LibraryWindow
{
    private bool _contentLoaded;

    private ListView NavTable;
    private TextBlock Status;
    private TextBlock ScopeTitle;
    private ToggleButton Favorite;
    private FontIcon FavoriteGlyph;
    private Button AddToProjectButton;
    private TextBox FilterBox;
    private Button SortButton;
    private Button SizeButton;
    private Button EditSearch;
    private TextBlock SearchTip_tooltip;
    private ListView ListTable;
    private StackPanel EmptyState;
    private TextBlock EmptyTitle;
    private TextBlock EmptyText;
    private Button EmptyAction;
    private Grid Thumb;
    private Button ThumbSort;
    private Button ThumbListBack;
    private TextBlock ThumbName;
    private TextBlock ThumbKind;
    private ToggleButton ThumbFavorite;
    private FontIcon ThumbFavoriteGlyph;
    private TextBlock ThumbMeta;
    private GridView ThumbTable;
    private Image ThumbImage;
    private Grid ThumbText;
    private TextBlock Search1_label;
    private ListView Search1List;
    private TextBlock Search2Label;
    private ListView Search2List;
    private TextBlock CountLabel;
    private Grid EditPane;
    private ComboBox EditClass;
    private ComboBox EditSubtitle;
    private TextBox EditExclude;
    private TextBox EditInclude;
    private ItemsRepeater SubtitleHits;
    private TextBlock SearchTip;

    /// <summary>The markup's TextItemTemplate: one trimmed line showing a string item.</summary>
    private DataTemplate TextItemTemplate;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        Title = Loc.T("Library");
        SystemBackdrop = new MicaBackdrop();

        TextItemTemplate = (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">"
            + "<TextBlock Text=\"{Binding}\" VerticalAlignment=\"Center\" TextTrimming=\"CharacterEllipsis\" /></DataTemplate>");

        var root = new Grid();
        Columns(root, new GridLength(236), new GridLength(1), Star);

        // Left: the title, the navigation (scopes, categories, folders) and the status line.
        var left = new Grid { Background = Brush("LayerFillColorDefaultBrush") };
        Rows(left, new GridLength(44), Star, GridLength.Auto);
        left.Children.Add(new TextBlock { Text = Loc.T("Library"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0), Style = TextStyle("BodyStrongTextBlockStyle") });
        NavTable = new ListView { Margin = new Thickness(8, 0, 8, 4), SelectionMode = ListViewSelectionMode.Single };
        NavTable.Resources[typeof(ListViewItem)] = RowStyle(34, 10);
        NavTable.SelectionChanged += OnNavChanged;
        Grid.SetRow(NavTable, 1);
        left.Children.Add(NavTable);
        var statusBar = new Grid { Margin = new Thickness(24, 8, 24, 8) };
        Columns(statusBar, Star, GridLength.Auto);
        Status = new TextBlock { Style = TextStyle("CaptionTextBlockStyle"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        statusBar.Children.Add(Status);
        var help = new FontIcon { Glyph = "\uE72E", FontSize = 11, Foreground = Brush("TextFillColorTertiaryBrush") };
        ToolTipService.SetToolTip(help, Loc.T("Select items to add them to the project or to a folder; drag them onto the world to place them, or double-click one for its details."));
        Grid.SetColumn(help, 1);
        statusBar.Children.Add(help);
        Grid.SetRow(statusBar, 2);
        left.Children.Add(statusBar);
        root.Children.Add(left);

        var divider = new Border { Background = Brush("DividerStrokeColorDefaultBrush") };
        Grid.SetColumn(divider, 1);
        root.Children.Add(divider);

        var main = new Grid();
        Rows(main, new GridLength(44), GridLength.Auto, Star);
        Grid.SetColumn(main, 2);
        root.Children.Add(main);

        // The scope's title and its buttons.
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        ScopeTitle = new TextBlock { Text = Loc.T("Home"), Style = TextStyle("BodyStrongTextBlockStyle"), VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(ScopeTitle);
        FavoriteGlyph = new FontIcon { Glyph = "\uE734" };
        Favorite = new ToggleButton { Style = ButtonStyle("IconButtonStyle"), Visibility = Visibility.Collapsed, Content = FavoriteGlyph };
        ToolTipService.SetToolTip(Favorite, Loc.T("Favorite"));
        Favorite.Click += OnFavoriteToggle;
        head.Children.Add(Favorite);
        var scopeButton = new Button { Style = ButtonStyle("IconButtonStyle"), Content = new FontIcon { Glyph = "\uE8B7" } };
        ToolTipService.SetToolTip(scopeButton, Loc.T("Folders"));
        scopeButton.Click += OnScopeOpen;
        head.Children.Add(scopeButton);
        AddToProjectButton = new Button { Style = ButtonStyle("IconButtonStyle"), Visibility = Visibility.Collapsed, Content = new FontIcon { Glyph = "\uE710" } };
        ToolTipService.SetToolTip(AddToProjectButton, Loc.T("Add to the project"));
        AddToProjectButton.Click += OnAddToProject;
        head.Children.Add(AddToProjectButton);
        main.Children.Add(new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Brush("DividerStrokeColorDefaultBrush"), Padding = new Thickness(16, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Child = head,
        });

        // The filter, the sort and size menus and the advanced search.
        var tools = new Grid { Margin = new Thickness(16, 10, 16, 8) };
        Columns(tools, new GridLength(340), GridLength.Auto, GridLength.Auto, GridLength.Auto);
        FilterBox = new TextBox { PlaceholderText = Loc.T("Filter by category or name…") };
        FilterBox.TextChanged += OnGridFilterChanged;
        tools.Children.Add(FilterBox);
        SortButton = new Button { Style = ButtonStyle("SubtleButtonStyle"), Margin = new Thickness(8, 0, 0, 0), Width = 300 };
        Grid.SetColumn(SortButton, 1);
        tools.Children.Add(SortButton);
        SizeButton = new Button { Style = ButtonStyle("SubtleButtonStyle"), Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(SizeButton, 2);
        tools.Children.Add(SizeButton);
        var searchContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        searchContent.Children.Add(new FontIcon { Glyph = "\uE71C", FontSize = 11 });
        searchContent.Children.Add(new TextBlock { Text = Loc.T("Search") });
        // ToolbarButtonStyle's fixed 36 × 36 would clip the label: the button takes its content's width.
        EditSearch = new Button { Style = ButtonStyle("ToolbarButtonStyle"), Margin = new Thickness(8, 0, 0, 0), Width = double.NaN, Padding = new Thickness(8, 0, 8, 0), Content = searchContent };
        SearchTip_tooltip = new TextBlock();
        ToolTipService.SetToolTip(EditSearch, SearchTip_tooltip);
        EditSearch.Click += OnAdvancedSearch;
        Grid.SetColumn(EditSearch, 3);
        tools.Children.Add(EditSearch);
        Grid.SetRow(tools, 1);
        main.Children.Add(tools);

        // The list and what it shows when empty.
        var listArea = new Grid();
        Grid.SetRow(listArea, 2);
        main.Children.Add(listArea);
        ListTable = new ListView { BorderThickness = new Thickness(0), SelectionMode = ListViewSelectionMode.Extended, Header = ListHeader() };
        ListTable.Resources[typeof(ListViewItem)] = RowStyle(34, 12);
        ListTable.DoubleTapped += OnGridDoubleClick;
        ListTable.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnGridRightClick), true);
        ListTable.ContextFlyout = TableMenu();
        listArea.Children.Add(ListTable);
        EmptyState = new StackPanel { Margin = new Thickness(0, 40, 0, 40), Spacing = 10 };
        EmptyTitle = new TextBlock { Style = TextStyle("SubtitleTextBlockStyle"), HorizontalAlignment = HorizontalAlignment.Center };
        EmptyText = new TextBlock { Style = TextStyle("CaptionTextBlockStyle"), HorizontalAlignment = HorizontalAlignment.Center };
        EmptyAction = new Button { Style = ButtonStyle("SubtleButtonStyle"), HorizontalAlignment = HorizontalAlignment.Center };
        EmptyAction.Click += OnEmptyAction;
        EmptyState.Children.Add(EmptyTitle);
        EmptyState.Children.Add(EmptyText);
        EmptyState.Children.Add(EmptyAction);
        listArea.Children.Add(EmptyState);

        // The thumbnails: a bar for the chosen item, the cards or one item's details, and the counts.
        Thumb = new Grid { Visibility = Visibility.Collapsed, Background = Brush("SolidBackgroundFillColorBaseBrush") };
        Rows(Thumb, GridLength.Auto, Star, GridLength.Auto);
        Grid.SetRow(Thumb, 2);
        main.Children.Add(Thumb);
        var bar = new Grid();
        Columns(bar, new GridLength(180), new GridLength(100), Star, GridLength.Auto, Star);
        ThumbSort = new Button { Style = ButtonStyle("SubtleButtonStyle"), Margin = new Thickness(8, 4, 8, 4) };
        ThumbSort.Click += OnThumbToggleSort;
        bar.Children.Add(ThumbSort);
        ThumbListBack = new Button { Style = ButtonStyle("SubtleButtonStyle"), Margin = new Thickness(0, 4, 8, 4), Content = Loc.T("Back") };
        ThumbListBack.Click += OnThumbListBack;
        Grid.SetColumn(ThumbListBack, 1);
        bar.Children.Add(ThumbListBack);
        var names = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        ThumbName = new TextBlock { Style = TextStyle("BodyStrongTextBlockStyle") };
        ThumbKind = new TextBlock { Style = TextStyle("CaptionTextBlockStyle") };
        names.Children.Add(ThumbName);
        names.Children.Add(ThumbKind);
        Grid.SetColumn(names, 2);
        bar.Children.Add(names);
        ThumbFavoriteGlyph = new FontIcon { Glyph = "\uE734" };
        ThumbFavorite = new ToggleButton { Style = ButtonStyle("IconButtonStyle"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Content = ThumbFavoriteGlyph };
        ThumbFavorite.Click += OnFavoriteToggle;
        Grid.SetColumn(ThumbFavorite, 3);
        bar.Children.Add(ThumbFavorite);
        ThumbMeta = new TextBlock
        {
            Style = TextStyle("CaptionTextBlockStyle"), Foreground = Brush("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(ThumbMeta, 4);
        bar.Children.Add(ThumbMeta);
        Thumb.Children.Add(bar);

        ThumbTable = new GridView { Visibility = Visibility.Collapsed, BorderThickness = new Thickness(0), SelectionMode = ListViewSelectionMode.Extended, Padding = new Thickness(12, 0, 12, 0) };
        ThumbTable.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnGridRightClick), true);
        ThumbTable.ContextFlyout = TableMenu();
        Grid.SetRow(ThumbTable, 1);
        Thumb.Children.Add(ThumbTable);
        // The preview sits in the details' free corner, over the wide second list.
        ThumbImage = new Image { Margin = new Thickness(16), Stretch = Stretch.Uniform, Width = 240, Height = 240, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetRow(ThumbImage, 1);
        Thumb.Children.Add(ThumbImage);

        ThumbText = new Grid { Visibility = Visibility.Collapsed };
        Columns(ThumbText, new GridLength(280), Star);
        Grid.SetRow(ThumbText, 1);
        Thumb.Children.Add(ThumbText);
        var firstColumn = new Grid();
        Rows(firstColumn, GridLength.Auto, Star);
        Search1_label = new TextBlock { Text = Loc.T("In your folders"), Style = TextStyle("BodyStrongTextBlockStyle"), Margin = new Thickness(16, 10, 16, 6) };
        firstColumn.Children.Add(Search1_label);
        Search1List = new ListView { Margin = new Thickness(12, 0, 8, 8), SelectionMode = ListViewSelectionMode.Single };
        Search1List.Resources[typeof(ListViewItem)] = RowStyle(34, 10);
        Search1List.SelectionChanged += OnSearch1Changed;
        Grid.SetRow(Search1List, 1);
        firstColumn.Children.Add(Search1List);
        ThumbText.Children.Add(firstColumn);
        var secondColumn = new Grid();
        Rows(secondColumn, GridLength.Auto, Star);
        Grid.SetColumn(secondColumn, 1);
        Search2Label = new TextBlock { Style = TextStyle("BodyStrongTextBlockStyle"), Margin = new Thickness(16, 10, 16, 6) };
        secondColumn.Children.Add(Search2Label);
        Search2List = new ListView { Margin = new Thickness(16, 0, 16, 0), SelectionMode = ListViewSelectionMode.Single };
        Search2List.Resources[typeof(ListViewItem)] = RowStyle(40, 12);
        Search2List.SelectionChanged += OnSearch2Changed;
        var secondScroller = new ScrollViewer { HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollMode = ScrollMode.Auto, Margin = new Thickness(0, 0, 0, 8), Content = Search2List };
        Grid.SetRow(secondScroller, 1);
        secondColumn.Children.Add(secondScroller);
        ThumbText.Children.Add(secondColumn);

        var footer = new Grid { Margin = new Thickness(16, 12, 16, 12) };
        Columns(footer, Star, GridLength.Auto);
        CountLabel = new TextBlock { Style = TextStyle("CaptionTextBlockStyle"), VerticalAlignment = VerticalAlignment.Center };
        footer.Children.Add(CountLabel);
        var footerButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        footerButtons.Children.Add(TextButton("List", OnGridView));
        footerButtons.Children.Add(TextButton("Thumbnails", OnThumbView));
        footerButtons.Children.Add(TextButton("Close", OnClose));
        Grid.SetColumn(footerButtons, 1);
        footer.Children.Add(footerButtons);
        Grid.SetRow(footer, 2);
        Thumb.Children.Add(footer);

        root.Children.Add(BuildEditPane());
        Content = root;
    }

    /// <summary>The advanced search, laid over the whole window while it is edited.</summary>
    private Grid BuildEditPane()
    {
        EditPane = new Grid { Visibility = Visibility.Collapsed, RowSpacing = 0, Background = Brush("SolidBackgroundFillColorBaseBrush") };
        Grid.SetColumnSpan(EditPane, 3);
        Rows(EditPane, new GridLength(44), new GridLength(1), GridLength.Auto, Star, new GridLength(1), GridLength.Auto);
        var head = new Grid { Background = Brush("LayerFillColorDefaultBrush") };
        Columns(head, Star, GridLength.Auto);
        head.Children.Add(new TextBlock { Text = Loc.T("Advanced search"), Style = TextStyle("BodyStrongTextBlockStyle"), Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 0) };
        buttons.Children.Add(TextButton("Reset", OnEditSearchReset));
        buttons.Children.Add(TextButton("Done", OnEditSearchDone));
        Grid.SetColumn(buttons, 1);
        head.Children.Add(buttons);
        EditPane.Children.Add(head);
        var line = new Border { Background = Brush("DividerStrokeColorDefaultBrush") };
        Grid.SetRow(line, 1);
        EditPane.Children.Add(line);

        var fields = new StackPanel { Margin = new Thickness(16, 12, 16, 12), Spacing = 8 };
        EditClass = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        EditSubtitle = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        EditExclude = new TextBox { PlaceholderText = Loc.T("proxy broken") };
        EditInclude = new TextBox { PlaceholderText = Loc.T("chair office") };
        fields.Children.Add(Caption("Kind"));
        fields.Children.Add(EditClass);
        fields.Children.Add(Caption("Category"));
        fields.Children.Add(EditSubtitle);
        fields.Children.Add(Caption("Leave out paths with any of these words"));
        fields.Children.Add(EditExclude);
        fields.Children.Add(Caption("Keep only paths with all of these words"));
        fields.Children.Add(EditInclude);
        Grid.SetRow(fields, 2);
        EditPane.Children.Add(fields);

        SubtitleHits = new ItemsRepeater { ItemTemplate = TextItemTemplate };
        var hits = new ScrollViewer { HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollMode = ScrollMode.Auto, Padding = new Thickness(8, 4, 8, 4), Content = SubtitleHits };
        Grid.SetRow(hits, 3);
        EditPane.Children.Add(hits);
        var line2 = new Border { Background = Brush("DividerStrokeColorDefaultBrush") };
        Grid.SetRow(line2, 4);
        EditPane.Children.Add(line2);
        SearchTip = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 520, Margin = new Thickness(16, 8, 16, 8), Style = TextStyle("CaptionTextBlockStyle") };
        Grid.SetRow(SearchTip, 5);
        EditPane.Children.Add(SearchTip);
        return EditPane;
    }

    /// <summary>The list's column titles, the header row the DataGrid showed.</summary>
    private static Grid ListHeader()
    {
        var header = ListColumns(new Grid { Padding = new Thickness(12, 4, 12, 4) });
        string[] titles = ["", "Name", "Kind", "Category", "Folder"];
        for (int i = 1; i < titles.Length; i++)
        {
            var title = new TextBlock { Text = Loc.T(titles[i]), Style = TextStyle("CaptionTextBlockStyle"), Foreground = Brush("TextFillColorSecondaryBrush") };
            Grid.SetColumn(title, i);
            header.Children.Add(title);
        }
        return header;
    }

    /// <summary>The list's columns: the star, the name, the kind, the category and the folder.</summary>
    private static Grid ListColumns(Grid grid)
    {
        grid.ColumnSpacing = 10;
        Columns(grid, new GridLength(18), new GridLength(2, GridUnitType.Star), new GridLength(70), new GridLength(150), new GridLength(3, GridUnitType.Star));
        return grid;
    }

    /// <summary>A table's context menu, filled for the selection as it opens.</summary>
    private MenuFlyout TableMenu()
    {
        var menu = new MenuFlyout();
        menu.Opening += OnGridContextMenuOpening;
        return menu;
    }

    private static Button TextButton(string english, RoutedEventHandler click)
    {
        var button = new Button { Style = ButtonStyle("SubtleButtonStyle"), Content = Loc.T(english) };
        button.Click += click;
        return button;
    }

    private static TextBlock Caption(string english) => new() { Text = Loc.T(english), Style = TextStyle("CaptionTextBlockStyle") };

    private static Style RowStyle(double height, double padding) => new(typeof(ListViewItem))
    {
        Setters =
        {
            new Setter(FrameworkElement.MinHeightProperty, height),
            new Setter(Control.PaddingProperty, new Thickness(padding, 0, padding, 0)),
            new Setter(Control.CornerRadiusProperty, new CornerRadius(6)),
            new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
        },
    };

    private static readonly GridLength Star = new(1, GridUnitType.Star);

    private static void Columns(Grid grid, params GridLength[] widths)
    {
        foreach (var width in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
    }

    private static void Rows(Grid grid, params GridLength[] heights)
    {
        foreach (var height in heights)
            grid.RowDefinitions.Add(new RowDefinition { Height = height });
    }

    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];
    private static Style TextStyle(string key) => (Style)Application.Current.Resources[key];
    private static Style ButtonStyle(string key) => (Style)Application.Current.Resources[key];
}
