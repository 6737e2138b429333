using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace LANVORIO.Studio;

// The part the XAML compiler generates beside the window's markup, written in its style (the XAML
// compiler runs only on Windows): the named elements and InitializeComponent, which builds the tree
// in code and joins the handlers. Texts are the markup's English; Loc.Translate translates them.
#nullable disable
public sealed partial class McpWindow
{
    private bool _contentLoaded;

    private Grid Root;
    private Grid DragRegion;
    private ColumnDefinition CaptionColumn;
    private ScrollViewer OverviewPage;
    private ScrollViewer ConnectPage;
    private Grid ActivityPage;
    private ScrollViewer DiagnosticsPage;
    private ToggleButton NavOverview;
    private ToggleButton NavConnect;
    private ToggleButton NavActivity;
    private ToggleButton NavDiagnostics;
    private TextBlock NavActivityCount;
    private Ellipse NavDot;
    private TextBlock NavState;
    private TextBlock NavPipe;
    private TextBlock BridgeTitle;
    private TextBlock BridgeDetail;
    private FontIcon BridgeIcon;
    private Ellipse BridgeHalo;
    private Button BridgeToggle;
    private TextBlock StatRequests;
    private TextBlock StatErrors;
    private TextBlock StatLast;
    private TextBlock StatLastDetail;
    private TextBlock StatAgents;
    private TextBlock StatAgentsDetail;
    private TextBlock StatusLine;
    private TextBlock ServerPath;
    private Border ServerChip;
    private TextBlock ServerChipText;
    private Button ServerUpdateButton;
    private TextBox GenericCommand;
    private TextBox GenericJson;
    private StackPanel ClientSummary;
    private StackPanel ClientList;
    private CheckBox HidePollsBox;
    private CheckBox ErrorsOnlyBox;
    private StackPanel ActivityList;
    private TextBlock ActivityEmpty;
    private TextBlock ActivitySummary;
    private Button RunChecksButton;
    private ProgressRing ChecksRunning;
    private TextBlock ChecksHint;
    private StackPanel CheckList;
    private StackPanel ServerList;
    private TextBlock LogPathText;
    private TextBlock LogText;
    private ScrollViewer LogScroller;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        Title = "AI agents";

        Root = new Grid { Background = (Brush)Application.Current.Resources["ApplicationPageBackgroundThemeBrush"] };
        Root.Resources["PanelStyle"] = new Style(typeof(Border))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Application.Current.Resources["TileBackgroundBrush"]),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Border.PaddingProperty, new Thickness(16)),
            },
        };
        Rows(Root, new GridLength(36), new GridLength(1, GridUnitType.Star), GridLength.Auto);

        // Title strip: the drag region, then the column the caption buttons cover.
        var titleBar = new Grid();
        CaptionColumn = new ColumnDefinition { Width = new GridLength(140) };
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleBar.ColumnDefinitions.Add(CaptionColumn);
        DragRegion = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), Padding = new Thickness(14, 0, 0, 0) };
        DragRegion.Children.Add(new TextBlock { Text = "LANVORIO · AI agents", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        titleBar.Children.Add(DragRegion);
        Root.Children.Add(titleBar);

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(body, 1);
        Root.Children.Add(body);

        // Navigation: one toggle per page, and the bridge's state under them.
        var nav = new Grid { Padding = new Thickness(12), RowSpacing = 4 };
        Rows(nav, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto);
        var pages = new StackPanel { Spacing = 4 };
        NavOverview = NavButton("Overview", "\uE80F", "Overview");
        NavConnect = NavButton("Connect an AI", "\uE71B", "Connect");
        NavActivityCount = new TextBlock { FontSize = 11, Foreground = Brush("TextTertiaryBrush"), HorizontalAlignment = HorizontalAlignment.Right };
        NavActivity = NavButton("Activity", "\uE81C", "Activity", NavActivityCount);
        NavDiagnostics = NavButton("Diagnostics", "\uE9D9", "Diagnostics");
        pages.Children.Add(NavOverview);
        pages.Children.Add(NavConnect);
        pages.Children.Add(NavActivity);
        pages.Children.Add(NavDiagnostics);
        nav.Children.Add(pages);
        var state = new StackPanel { Spacing = 2 };
        var stateHead = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        NavDot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        NavState = new TextBlock { FontSize = 12 };
        stateHead.Children.Add(NavDot);
        stateHead.Children.Add(NavState);
        NavPipe = new TextBlock { Style = TextStyle("HintStyle"), TextWrapping = TextWrapping.Wrap };
        state.Children.Add(stateHead);
        state.Children.Add(NavPipe);
        Grid.SetRow(state, 2);
        nav.Children.Add(state);
        body.Children.Add(nav);

        var host = new Grid { Padding = new Thickness(8, 4, 20, 12) };
        Grid.SetColumn(host, 1);
        host.Children.Add(OverviewPage = PageScroller(BuildOverview()));
        host.Children.Add(ConnectPage = PageScroller(BuildConnect()));
        host.Children.Add(ActivityPage = BuildActivity());
        host.Children.Add(DiagnosticsPage = PageScroller(BuildDiagnostics()));
        body.Children.Add(host);

        StatusLine = new TextBlock { Style = TextStyle("CaptionStyle"), Margin = new Thickness(16, 6, 16, 8), TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetRow(StatusLine, 2);
        Root.Children.Add(StatusLine);

        Content = Root;
    }

    private StackPanel BuildOverview()
    {
        var page = new StackPanel { Spacing = 14 };
        page.Children.Add(Heading("Overview"));

        // The bridge: its state, what it means, and the switch.
        var bridge = new Grid { ColumnSpacing = 16 };
        Columns(bridge, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto);
        var badge = new Grid { Width = 48, Height = 48 };
        BridgeHalo = new Ellipse();
        BridgeIcon = new FontIcon { Glyph = "\uE99A", FontSize = 22 };
        badge.Children.Add(BridgeHalo);
        badge.Children.Add(BridgeIcon);
        bridge.Children.Add(badge);
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        BridgeTitle = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold };
        BridgeDetail = new TextBlock { Style = TextStyle("CaptionStyle"), TextWrapping = TextWrapping.Wrap };
        text.Children.Add(BridgeTitle);
        text.Children.Add(BridgeDetail);
        Grid.SetColumn(text, 1);
        bridge.Children.Add(text);
        BridgeToggle = new Button { VerticalAlignment = VerticalAlignment.Center, MinWidth = 140 };
        BridgeToggle.Click += OnBridgeToggle;
        Grid.SetColumn(BridgeToggle, 2);
        bridge.Children.Add(BridgeToggle);
        page.Children.Add(Card(bridge));

        // Three figures: commands, the last one, the agents seen.
        var stats = new Grid { ColumnSpacing = 12 };
        Columns(stats, new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star));
        stats.Children.Add(Stat("Commands", out StatRequests, out StatErrors, 0));
        stats.Children.Add(Stat("Last command", out StatLast, out StatLastDetail, 1));
        stats.Children.Add(Stat("Agents", out StatAgents, out StatAgentsDetail, 2));
        page.Children.Add(stats);

        // The server program the AI clients launch.
        var server = new StackPanel { Spacing = 8 };
        var serverHead = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        serverHead.Children.Add(new TextBlock { Text = "Server program", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        ServerChipText = new TextBlock { FontSize = 12 };
        ServerChip = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2), Child = ServerChipText };
        serverHead.Children.Add(ServerChip);
        server.Children.Add(serverHead);
        ServerPath = new TextBlock { Style = TextStyle("CaptionStyle"), IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap };
        server.Children.Add(ServerPath);
        var serverButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        ServerUpdateButton = new Button { Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        ServerUpdateButton.Click += OnServerUpdate;
        serverButtons.Children.Add(ServerUpdateButton);
        serverButtons.Children.Add(ActionButton("Show in folder", OnServerShow));
        serverButtons.Children.Add(ActionButton("Copy path", OnServerCopy));
        server.Children.Add(serverButtons);
        page.Children.Add(Card(server));

        var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        links.Children.Add(Link("Connect an AI", "Connect"));
        links.Children.Add(Link("See the activity", "Activity"));
        links.Children.Add(Link("Run diagnostics", "Diagnostics"));
        page.Children.Add(links);
        return page;
    }

    private StackPanel BuildConnect()
    {
        var page = new StackPanel { Spacing = 14 };
        page.Children.Add(Heading("Connect an AI"));
        page.Children.Add(new TextBlock { Text = "Each AI client starts the server program itself once it is registered with it.", Style = TextStyle("CaptionStyle"), TextWrapping = TextWrapping.Wrap });
        ClientSummary = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        page.Children.Add(ClientSummary);
        ClientList = new StackPanel { Spacing = 10 };
        page.Children.Add(ClientList);

        // Any other MCP client: the command, or the JSON most clients read.
        var generic = new StackPanel { Spacing = 8 };
        generic.Children.Add(new TextBlock { Text = "Another MCP client", FontWeight = FontWeights.SemiBold });
        generic.Children.Add(new TextBlock { Text = "Give it this command (stdio, no arguments), or paste this JSON into its configuration.", Style = TextStyle("CaptionStyle"), TextWrapping = TextWrapping.Wrap });
        GenericCommand = CodeBox(false);
        generic.Children.Add(Copyable(GenericCommand, OnCopyGenericCommand));
        GenericJson = CodeBox(true);
        generic.Children.Add(Copyable(GenericJson, OnCopyGenericJson));
        page.Children.Add(Card(generic));
        return page;
    }

    private Grid BuildActivity()
    {
        var page = new Grid { RowSpacing = 10 };
        Rows(page, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto);
        page.Children.Add(Heading("Activity"));
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        HidePollsBox = new CheckBox { Content = "Hide status checks", IsChecked = true };
        HidePollsBox.Click += OnActivityFilter;
        ErrorsOnlyBox = new CheckBox { Content = "Failures only" };
        ErrorsOnlyBox.Click += OnActivityFilter;
        bar.Children.Add(HidePollsBox);
        bar.Children.Add(ErrorsOnlyBox);
        bar.Children.Add(ActionButton("Clear", OnActivityClear));
        bar.Children.Add(ActionButton("Copy", OnActivityCopy));
        Grid.SetRow(bar, 1);
        page.Children.Add(bar);
        var list = new Grid();
        ActivityList = new StackPanel();
        list.Children.Add(new ScrollViewer { Content = ActivityList });
        ActivityEmpty = new TextBlock { Text = "No command yet: agents' commands appear here as they arrive.", Style = TextStyle("HintStyle"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        list.Children.Add(ActivityEmpty);
        var frame = Card(list);
        frame.Padding = new Thickness(0, 6, 0, 6);
        Grid.SetRow(frame, 2);
        page.Children.Add(frame);
        ActivitySummary = new TextBlock { Style = TextStyle("CaptionStyle") };
        Grid.SetRow(ActivitySummary, 3);
        page.Children.Add(ActivitySummary);
        return page;
    }

    private StackPanel BuildDiagnostics()
    {
        var page = new StackPanel { Spacing = 14 };
        page.Children.Add(Heading("Diagnostics"));

        var checks = new StackPanel { Spacing = 8 };
        var checksBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        RunChecksButton = new Button { Content = "Run diagnostics", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        RunChecksButton.Click += OnRunChecks;
        checksBar.Children.Add(RunChecksButton);
        checksBar.Children.Add(ActionButton("Copy report", OnCopyReport));
        ChecksRunning = new ProgressRing { IsActive = true, Width = 20, Height = 20, Visibility = Visibility.Collapsed };
        checksBar.Children.Add(ChecksRunning);
        checks.Children.Add(checksBar);
        ChecksHint = new TextBlock { Text = "Run diagnostics to check every link of the chain.", Style = TextStyle("CaptionStyle") };
        checks.Children.Add(ChecksHint);
        CheckList = new StackPanel { Spacing = 2 };
        checks.Children.Add(CheckList);
        page.Children.Add(Card(checks));

        var servers = new StackPanel { Spacing = 8 };
        servers.Children.Add(SectionHeader("Running servers", ActionButton("Refresh", OnRefreshServers)));
        ServerList = new StackPanel { Spacing = 6 };
        servers.Children.Add(ServerList);
        page.Children.Add(Card(servers));

        var log = new StackPanel { Spacing = 8 };
        var logButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        logButtons.Children.Add(ActionButton("Refresh", OnRefreshLog));
        logButtons.Children.Add(ActionButton("Open", OnOpenLog));
        logButtons.Children.Add(ActionButton("Open folder", OnOpenLogFolder));
        log.Children.Add(SectionHeader("Server log", logButtons));
        LogPathText = new TextBlock { Style = TextStyle("HintStyle"), IsTextSelectionEnabled = true };
        log.Children.Add(LogPathText);
        LogText = new TextBlock { FontFamily = (FontFamily)Application.Current.Resources["MonoFont"], FontSize = 11.5, IsTextSelectionEnabled = true, TextWrapping = TextWrapping.NoWrap };
        LogScroller = new ScrollViewer { Content = LogText, Height = 260, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        log.Children.Add(LogScroller);
        page.Children.Add(Card(log));
        return page;
    }

    // ------------------------------------------------------------ pieces --

    private ToggleButton NavButton(string text, string glyph, string page, TextBlock badge = null)
    {
        var row = new Grid { ColumnSpacing = 10 };
        Columns(row, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto);
        row.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14 });
        var label = new TextBlock { Text = text };
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        if (badge is not null)
        {
            Grid.SetColumn(badge, 2);
            row.Children.Add(badge);
        }
        var button = new ToggleButton { Content = row, Tag = page, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        button.Click += OnNav;
        return button;
    }

    private HyperlinkButton Link(string text, string page)
    {
        var link = new HyperlinkButton { Content = text, Tag = page };
        link.Click += OnNavLink;
        return link;
    }

    private static Button ActionButton(string text, RoutedEventHandler handler)
    {
        var button = new Button { Content = text };
        button.Click += handler;
        return button;
    }

    private Grid Stat(string title, out TextBlock value, out TextBlock detail, int column)
    {
        var body = new StackPanel { Spacing = 2 };
        body.Children.Add(new TextBlock { Text = title, Style = TextStyle("CaptionStyle") });
        body.Children.Add(value = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        body.Children.Add(detail = new TextBlock { Style = TextStyle("HintStyle"), TextTrimming = TextTrimming.CharacterEllipsis });
        var cell = new Grid();
        cell.Children.Add(Card(body));
        Grid.SetColumn(cell, column);
        return cell;
    }

    private static Grid SectionHeader(string text, UIElement actions)
    {
        var head = new Grid();
        Columns(head, new GridLength(1, GridUnitType.Star), GridLength.Auto);
        head.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn((FrameworkElement)actions, 1);
        head.Children.Add(actions);
        return head;
    }

    private static TextBox CodeBox(bool lines) => new()
    {
        IsReadOnly = true, AcceptsReturn = lines, TextWrapping = lines ? TextWrapping.Wrap : TextWrapping.NoWrap,
        FontFamily = (FontFamily)Application.Current.Resources["MonoFont"], FontSize = 12,
    };

    private static Grid Copyable(TextBox box, RoutedEventHandler copy)
    {
        var row = new Grid { ColumnSpacing = 8 };
        Columns(row, new GridLength(1, GridUnitType.Star), GridLength.Auto);
        row.Children.Add(box);
        var button = new Button { Content = new FontIcon { Glyph = "\uE8C8", FontSize = 14 }, VerticalAlignment = VerticalAlignment.Top };
        ToolTipService.SetToolTip(button, "Copy");
        button.Click += copy;
        Grid.SetColumn(button, 1);
        row.Children.Add(button);
        return row;
    }

    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 4) };

    private Border Card(UIElement child) => new() { Style = (Style)Root.Resources["PanelStyle"], Child = child };

    private static ScrollViewer PageScroller(UIElement content) => new() { Content = content, Visibility = Visibility.Collapsed, Padding = new Thickness(0, 0, 12, 0) };

    private static Style TextStyle(string key) => (Style)Application.Current.Resources[key];

    private static void Rows(Grid grid, params GridLength[] heights)
    {
        foreach (var height in heights) grid.RowDefinitions.Add(new RowDefinition { Height = height });
    }

    private static void Columns(Grid grid, params GridLength[] widths)
    {
        foreach (var width in widths) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
    }
}
