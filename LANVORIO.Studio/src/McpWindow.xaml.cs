/*
 * Runs the Studio-owned window that reports the AI bridge and the MCP server program, registers
 * that program with AI clients, lists the bridge's commands and runs diagnostics of the whole
 * chain. The constructor sizes and places the window, locates the server program, fills each page
 * once and starts a 400 ms timer. On each tick, Tick compares the bridge's Version counter with
 * the version last drawn and redraws the overview or the activity list only when it changed. Pages
 * are switched by visibility in ShowPage, and every panel is rebuilt from scratch by its Refresh
 * or Show method. Client registration and the diagnostics run share the _busy flag and each
 * returns at once while it is set. Ui and Report hand the same state to the remote control and to
 * bug reports.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LANVORIO.Export;
using LANVORIO.Studio.Viewport;
using Windows.Graphics;
using WinRT.Interop;

namespace LANVORIO.Studio;

/// <summary>Window for the Model Context Protocol server.</summary>
/// <remarks>
/// Not one of the project's tabbed editor windows: it is owned by the Studio and works while those tabs are in use.
///
/// Four pages: an overview of the AI bridge, connecting the AI clients, the bridge's activity, and diagnostics of the whole chain.
///
/// This window only reads the bridge's activity record and the server log, and either may be empty:
/// a server can run without the Studio, and the Studio without an agent ever having connected.
/// </remarks>
public sealed partial class McpWindow : Window
{
    /// <summary>
    /// The owning Studio window: the bridge's record, whether it runs, its pipe and the Start and
    /// Stop calls are all read through it.
    /// </summary>
    readonly MainWindow _main;
    /// <summary>
    /// Captured once and passed unchanged to every Inspect, Register and Unregister call.
    /// </summary>
    readonly McpEnvironment _environment = McpEnvironment.Current;
    /// <summary>
    /// Polls the bridge every 400 ms and is stopped when the window closes.
    /// </summary>
    readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Name of the visible page: Tick redraws the activity list only when this is "Activity", and
    /// Ui reports it back.
    /// </summary>
    string _page = "Overview";
    /// <summary>
    /// Replaced by every Locate call in the constructor, in RefreshSetup and after an update, so it
    /// describes the program as of the last refresh.
    /// </summary>
    McpServerFiles _server;
    IReadOnlyList<McpClientState> _clients = [];
    /// <summary>
    /// Bridge version that the activity list was last drawn for; setting it to -1 asks the next
    /// Tick to redraw the list.
    /// </summary>
    int _activityShown = -1;
    /// <summary>
    /// Bridge version that the overview was last drawn for; set to -1 wherever a redraw is needed
    /// even though the bridge itself has not changed.
    /// </summary>
    int _bridgeShown = -1;

    /// <summary>
    /// Results of the last diagnostics run, kept across page switches; empty until RunChecksAsync
    /// has finished once.
    /// </summary>
    List<McpDiagnostics.Check> _checks = [];
    /// <summary>
    /// Time of the last diagnostics run; null until one finishes, and while null the status line
    /// carries no diagnostics age.
    /// </summary>
    DateTime? _checkedAt;
    /// <summary>
    /// Set while a client is being registered or the checks run; both entry points return at once
    /// when they find it set.
    /// </summary>
    bool _busy;

    /// <summary>
    /// Order matters here: the XAML has to exist before the title bar, size and pages are set, and
    /// the timer starts only after the first refresh so Tick never draws into empty panels.
    /// </summary>
    internal McpWindow(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        Brand.SetIcon(this);
        Loc.Translate(this);

        // Same title strip as the project's own windows.
        // The drag region has to clear the caption buttons or they stop receiving clicks.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(DragRegion);
        AppWindowTitleBar bar = AppWindow.TitleBar;
        bar.ButtonBackgroundColor = Colors.Transparent;
        bar.ButtonInactiveBackgroundColor = Colors.Transparent;
        bar.ButtonForegroundColor = ColorHelper.FromArgb(255, 236, 239, 244);
        bar.ButtonHoverBackgroundColor = ColorHelper.FromArgb(255, 34, 39, 51);
        bar.ButtonPressedBackgroundColor = ColorHelper.FromArgb(255, 42, 47, 58);

        // The system reports insets in scaled pixels: the caption column follows the window's own scale.
        nint handle = WindowNative.GetWindowHandle(this);
        // Turns the caption buttons' inset into the window's own units: at scale 1.5 an inset of
        // 270 gives a 180 wide column, and Math.Max keeps the column at least 140 wide.
        double scale = NativeInput.Dpi(handle);
        CaptionColumn.Width = new GridLength(Math.Max(140, bar.RightInset / scale));

        // Owned by the Studio: always above it, and gone with it.
        SetWindowLongPtr(handle, -8, WindowNative.GetWindowHandle(main));

        // Centred on the Studio's display, with a minimum size.
        RectInt32 work = DisplayArea.GetFromWindowId(main.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // 1240 by 840 are effective pixels multiplied into physical ones, capped 40 short of the
        // work area. At scale 1.5 on a 1920 wide work area the width is min(1860, 1880) = 1860 and
        // the window starts 30 pixels in from the area's left edge.
        int width = Math.Min((int)(1240 * scale), work.Width - 40);
        int height = Math.Min((int)(840 * scale), work.Height - 40);
        AppWindow.MoveAndResize(new RectInt32(work.X + (work.Width - width) / 2, work.Y + (work.Height - height) / 2, width, height));
        // The minimum size can only be set through an overlapped presenter; with any other
        // presenter the window keeps no minimum.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = (int)(900 * scale);
            presenter.PreferredMinimumHeight = (int)(560 * scale);
        }

        // The environment variable is passed as a second source next to the Studio's own folder;
        // the same pair is used by every later Locate call.
        _server = McpClientSetup.Locate(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("LANVORIO_MCP_EXE"));
        LogPathText.Text = McpDiagnostics.LogPath;
        // ShowPage runs before the refreshes, so _page is set when the first Tick runs;
        // RefreshSetup also calls ShowServer, which fills the server rows on the Connect page.
        ShowPage("Overview");
        RefreshSetup();
        RefreshServers();
        RefreshLog();
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(400);
        // Hooks Tick to the timer's ticks.
        UiDispatch.OnTick(_timer, Tick);
        _timer.Start();
        // Stopping the timer on close keeps Tick from updating the controls of a window that is
        // gone.
        Closed += (_, _) => _timer.Stop();
        // Draws the first frame now instead of 400 ms later.
        Tick();
    }

    /// <summary>
    /// Win32 call used once, in the constructor, to make the Studio the owner of this window.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    static extern nint SetWindowLongPtr(nint window, int index, nint value);

    // -------------------------------------------------------------- pages --

    void OnNav(object sender, RoutedEventArgs e)
    {
        // Each navigation button carries its page name in Tag; senders without a string Tag are
        // ignored.
        if (sender is FrameworkElement { Tag: string page })
        {
            ShowPage(page);
        }
    }

    /// <summary>
    /// Same routing as OnNav, for links placed inside the pages.
    /// </summary>
    void OnNavLink(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string page })
        {
            ShowPage(page);
        }
    }

    /// <summary>
    /// Any string is accepted: a name outside the four below collapses every page and unchecks
    /// every button, yet it is still stored in _page.
    /// </summary>
    internal void ShowPage(string page)
    {
        _page = page;
        (string Name, UIElement Page, Microsoft.UI.Xaml.Controls.Primitives.ToggleButton Button)[] items =
        [
            ("Overview", OverviewPage, NavOverview),
            ("Connect", ConnectPage, NavConnect),
            ("Activity", ActivityPage, NavActivity),
            ("Diagnostics", DiagnosticsPage, NavDiagnostics),
        ];
        foreach ((string name, UIElement content, Microsoft.UI.Xaml.Controls.Primitives.ToggleButton button) in items)
        {
            content.Visibility = name == page ? Visibility.Visible : Visibility.Collapsed;
            button.IsChecked = name == page;
        }

        // The Connect page inspects the clients again on each visit, because their configuration
        // files can be edited outside the Studio.
        if (page == "Connect")
        {
            RefreshSetup();
        }
        // The server processes and the log are read again each time the Diagnostics page opens.
        if (page == "Diagnostics")
        {
            RefreshServers();
            RefreshLog();
        }
        // Reset on every switch, so opening Activity always redraws the list on the next Tick even
        // when the bridge has not changed.
        _activityShown = -1;
    }

    /// <summary>
    /// Called by the timer every 400 ms, as well as directly after the bridge is toggled and after
    /// each remote control command.
    /// </summary>
    void Tick()
    {
        BridgeActivity bridge = _main.Bridge;
        // The overview is rebuilt only when the bridge reports a new version, which keeps the tick
        // cheap while nothing happens.
        if (bridge.Version != _bridgeShown)
        {
            _bridgeShown = bridge.Version;
            ShowBridge();
        }

        // The activity list is rebuilt only while its page is visible; switching back to it forces
        // a rebuild through the reset in ShowPage.
        if (_page == "Activity" && _activityShown != bridge.Version)
        {
            ShowActivity();
        }

        // The badge follows the bridge even off the tab.
        NavActivityCount.Text = bridge.Requests > 0 ? bridge.Requests.ToString("N0") : "";

        // "Last command: 7 s" can change without the bridge answering anything new.
        BridgeActivity.Entry last = bridge.Last(includePolls: false);
        if (last is not null)
        {
            // Overwrites the detail line that ShowBridge writes, adding " · failed" when the last
            // command failed, which ShowBridge does not do.
            StatLastDetail.Text = Ago(last.Time) + " · " + last.Client + (last.Ok ? "" : Loc.T(" · failed"));
        }
    }

    // ---------------------------------------------------------- overview --

    void ShowBridge()
    {
        // When the bridge is not running the state is Off whatever bridge.State says, so a stopped
        // bridge never shows as listening.
        BridgeActivity bridge = _main.Bridge;
        bool running = _main.BridgeRunning;
        BridgeActivity.BridgeState state = running ? bridge.State : BridgeActivity.BridgeState.Off;

        (string key, string title, string detail) = state switch
        {
            BridgeActivity.BridgeState.Listening => ("SuccessBrush", Loc.T("AI bridge on"), Loc.F("Agents can drive this Studio. Listening on pipe “{0}” (current Windows user only).", bridge.Pipe)),
            BridgeActivity.BridgeState.Waiting => ("WarningBrush", Loc.T("AI bridge waiting"), Loc.F("Another LANVORIO Studio holds the pipe “{0}”: agents talk to it. This one takes over when it closes.", bridge.Pipe)),
            _ => ("TextTertiaryBrush", Loc.T("AI bridge off"), Loc.T("Agents cannot reach this Studio. Their commands fail until you start it again.")),
        };

        // Brush uses the theme resource when it exists and otherwise a fixed colour.
        Brush brush = Brush(key);
        BridgeTitle.Text = title;
        BridgeDetail.Text = detail;
        BridgeIcon.Foreground = brush;
        // The halo takes the brush's colour as a SolidColorBrush and draws it at 16 % opacity
        // behind the icon.
        BridgeHalo.Fill = new SolidColorBrush(((SolidColorBrush)brush).Color) { Opacity = 0.16 };
        NavDot.Fill = brush;
        NavState.Text = title;
        NavPipe.Text = running ? Loc.F("pipe {0}", bridge.Pipe) : Loc.T("Start it on the Overview page");

        BridgeToggle.Content = running ? Loc.T("Stop the bridge") : Loc.T("Start the bridge");
        // The accent style marks Start as the action to take; once the bridge runs, Stop gets the
        // plain style.
        BridgeToggle.Style = running ? (Style)Application.Current.Resources["DefaultButtonStyle"] : (Style)Application.Current.Resources["AccentButtonStyle"];

        StatRequests.Text = bridge.Requests.ToString("N0");
        // Three cases: no requests gives "since 14:05", requests with no error gives "no failure ·
        // since 14:05", and 3 errors give "3 failed · since 14:05".
        StatErrors.Text = bridge.Requests == 0 ? Loc.F("since {0:HH:mm}", bridge.Started) : bridge.Errors == 0 ? Loc.F("no failure · since {0:HH:mm}", bridge.Started) : Loc.F("{0} failed · since {1:HH:mm}", bridge.Errors, bridge.Started);

        BridgeActivity.Entry last = bridge.Last(includePolls: false);
        if (last is not null)
        {
            StatLast.Text = Describe(last.Op);
            StatLastDetail.Text = Ago(last.Time) + " · " + last.Client;
        }
        else
        {
            StatLast.Text = "—";
            StatLastDetail.Text = Loc.T("No agent command yet");
        }

        (string Client, DateTime At)[] clients = bridge.Clients().Where(c => c.Client != "diagnostics" && !c.Client.StartsWith("lanvorio-diagnostics", StringComparison.Ordinal))
            .OrderBy(c => c.Client == "script" ? 1 : 0).ThenByDescending(c => c.At).ToArray();
        StatAgents.Text = clients.Length == 0 ? Loc.T("None yet") : clients[0].Client;
        // One client gives "last seen …", three give "and 2 more · last seen …", where the time is
        // always that of the client shown first.
        StatAgentsDetail.Text = clients.Length == 0 ? Loc.T("They appear when they send commands") : clients.Length == 1 ? Loc.F("last seen {0}", Ago(clients[0].At)) : Loc.F("and {0} more · last seen {1}", clients.Length - 1, Ago(clients[0].At));

        // The diagnostics age is added only after a run has set _checkedAt.
        StatusLine.Text = Loc.F("{0} · {1:N0} command(s) received{2}", title, bridge.Requests, _checkedAt is { } at ? Loc.F(" · diagnostics {0}", Ago(at)) : "");
    }

    /// <summary>
    /// Falls back to a fixed colour when the key is missing or its resource is not a Brush, so
    /// every caller gets a brush it can draw with.
    /// </summary>
    static Brush Brush(string key) =>
        Application.Current.Resources.TryGetValue(key, out object? value) && value is Brush brush ? brush : new SolidColorBrush(ColorHelper.FromArgb(255, 232, 176, 75));

    /// <summary>
    /// Under 5 seconds gives "just now", which also covers times in the future, 42 seconds gives
    /// "42 s ago", 12 minutes give "12 min ago", and an hour or more gives the clock time as HH:mm.
    /// </summary>
    static string Ago(DateTime time)
    {
        TimeSpan age = DateTime.Now - time;
        if (age.TotalSeconds < 5)
        {
            return Loc.T("just now");
        }
        if (age.TotalMinutes < 1)
        {
            return Loc.F("{0} s ago", (int)age.TotalSeconds);
        }
        return age.TotalHours < 1 ? Loc.F("{0} min ago", (int)age.TotalMinutes) : time.ToString("HH:mm");
    }

    /// <summary>Turns <c>"api.scene.create_node"</c> into <c>"scene create node"</c>.</summary>
    static string Describe(string op) => op.StartsWith("api.", StringComparison.Ordinal) ? op[4..].Replace('.', ' ').Replace('_', ' ') : op;

    /// <summary>
    /// Starts or stops the bridge through the Studio and then redraws at once instead of waiting
    /// for the timer.
    /// </summary>
    void OnBridgeToggle(object sender, RoutedEventArgs e)
    {
        if (_main.BridgeRunning)
        {
            _main.StopBridge();
            StatusLine.Text = Loc.T("AI bridge stopped: agents' commands fail until it is started again.");
        }
        else
        {
            _main.StartBridge();
            StatusLine.Text = Loc.T("AI bridge started.");
        }
        // Starting or stopping may leave Version unchanged, so the overview is forced to redraw
        // and show the new state.
        _bridgeShown = -1;
        Tick();
    }

    // ------------------------------------------------------------ server --

    void ShowServer()
    {
        // Sizes are whole megabytes by integer division: 35,000,000 bytes show as 33 MB.
        McpServerFiles files = _server;
        ServerPath.Text = files.Stable + (files.StableExists ? Loc.F("   ·   {0} MB, {1:yyyy-MM-dd HH:mm}", files.StableBytes / (1024 * 1024), files.StableWritten) : "");
        (string key, string text) chip = !files.StableExists ? ("DangerSoftBrush", Loc.T("Not installed")) : files.Stale ? ("AccentSoftBrush", Loc.T("Update available")) : ("TileBackgroundBrush", Loc.T("Up to date"));
        ServerChip.Background = Brush(chip.key);
        ServerChipText.Text = chip.text;
        // The button only appears when there is something to do, and it reads Install when no copy
        // exists yet.
        ServerUpdateButton.Visibility = !files.StableExists || files.Stale ? Visibility.Visible : Visibility.Collapsed;
        ServerUpdateButton.Content = files.StableExists ? Loc.T("Update") : Loc.T("Install");
        GenericCommand.Text = files.Stable;
        GenericJson.Text = McpClientSetup.GenericJson(files.Stable);
    }

    /// <summary>
    /// The copy runs on the thread pool so the window stays responsive; the files are read into a
    /// local first so the background work does not touch the field.
    /// </summary>
    async void OnServerUpdate(object sender, RoutedEventArgs e)
    {
        try
        {
            McpServerFiles files = _server;
            await Task.Run(() => McpClientSetup.Update(files));
            // Located again so that StableExists, Stale and the size reflect the copy that was
            // just made.
            _server = McpClientSetup.Locate(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("LANVORIO_MCP_EXE"));
            StatusLine.Text = Loc.F("Server program installed at {0}. Running agents use it from their next session.", _server.Stable);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusLine.Text = ex.Message;
            await Message(Loc.T("The server could not be updated"), ex.Message);
        }
        // Runs after a success and after the two handled failures, so the chip and the client
        // cards match the files on disk.
        RefreshSetup();
    }

    /// <summary>
    /// Selects the program in Explorer when it exists, and otherwise opens the folder it would go
    /// in.
    /// </summary>
    void OnServerShow(object sender, RoutedEventArgs e) => Explore(_server.StableExists ? _server.Stable : Path.GetDirectoryName(_server.Stable), _server.StableExists);

    void OnServerCopy(object sender, RoutedEventArgs e)
    {
        Copy(_server.Stable);
        StatusLine.Text = Loc.T("Path copied.");
    }

    // ----------------------------------------------------------- connect --

    void RefreshSetup()
    {
        // Each call locates the program and inspects the clients again, then rebuilds the chips
        // and cards from nothing, so no control from an earlier pass survives.
        _server = McpClientSetup.Locate(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("LANVORIO_MCP_EXE"));
        _clients = McpClientSetup.Inspect(_environment, _server.Stable);
        ShowServer();

        ClientSummary.Children.Clear();
        foreach (McpClientState client in _clients)
        {
            ClientSummary.Children.Add(Chip(client));
        }

        ClientList.Children.Clear();
        foreach (McpClientState client in _clients)
        {
            ClientList.Children.Add(ClientCard(client));
        }
    }

    /// <summary>
    /// The default arm covers NotInstalled and any other value.
    /// </summary>
    static (string Key, string Text, string Glyph) StateLook(McpRegistration state) => state switch
    {
        McpRegistration.Registered => ("SuccessBrush", Loc.T("Connected"), "\uE73E"),
        McpRegistration.OtherPath => ("WarningBrush", Loc.T("Other program"), "\uE7BA"),
        McpRegistration.NotRegistered => ("AccentBrush", Loc.T("Not connected"), "\uE710"),
        _ => ("TextTertiaryBrush", Loc.T("Not installed"), "\uE711"),
    };

    /// <summary>Compact client state shown at the head of the setup page.</summary>
    static Border Chip(McpClientState client)
    {
        (string key, string text, string glyph) = StateLook(client.Registration);
        // A chip holds the state glyph and the client's name; clients that are not installed are
        // drawn at 55 % opacity.
        StackPanel body = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        body.Children.Add(new FontIcon { Glyph = glyph, FontSize = 11, Foreground = Brush(key) });
        body.Children.Add(new TextBlock { Text = client.Name, FontSize = 12 });
        Border chip = new()
        {
            Background = Brush("TileBackgroundBrush"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 4, 10, 4),
            Child = body,
            Opacity = client.Registration == McpRegistration.NotInstalled ? 0.55 : 1,
        };
        // The tooltip carries the state in words, such as "Name: connected".
        ToolTipService.SetToolTip(chip, client.Name + ": " + text.ToLowerInvariant());
        return chip;
    }

    /// <summary>
    /// Builds one card with the name, state, explanation and configuration path on the left and the
    /// actions on the right; it is rebuilt after every action through RefreshSetup.
    /// </summary>
    Border ClientCard(McpClientState client)
    {
        (string key, string text, string glyph) = StateLook(client.Registration);
        Grid grid = new() { ColumnSpacing = 16, RowSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel left = new() { Spacing = 4 };
        StackPanel head = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        head.Children.Add(new TextBlock { Text = client.Name, FontSize = 15, FontWeight = FontWeights.SemiBold });
        StackPanel state = new() { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        state.Children.Add(new FontIcon { Glyph = glyph, FontSize = 11, Foreground = Brush(key) });
        state.Children.Add(new TextBlock { Text = text, FontSize = 12, Foreground = Brush(key) });
        head.Children.Add(state);
        left.Children.Add(head);
        left.Children.Add(new TextBlock
        {
            Text = client.Registration switch
            {
                McpRegistration.Registered => Loc.F("Runs {0}. {1}", client.RegisteredCommand, client.RestartHint),
                McpRegistration.OtherPath => Loc.F("Registered with another program: {0}. Update it to use this one.", client.RegisteredCommand),
                McpRegistration.NotRegistered => client.CanRegister ? Loc.T("Installed on this PC, not connected yet.") : Loc.T("Installed, but its command line was not found: paste the command below by hand."),
                _ => Loc.T("Not found on this PC."),
            },
            Style = (Style)Application.Current.Resources["CaptionStyle"],
        });
        left.Children.Add(new TextBlock { Text = client.ConfigPath, Style = (Style)Application.Current.Resources["HintStyle"], TextTrimming = TextTrimming.CharacterEllipsis, IsTextSelectionEnabled = true });
        grid.Children.Add(left);

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
        // Connect is offered only for clients whose configuration can be edited and which are not
        // already pointed at this program; for OtherPath it reads Update.
        if (client.CanRegister && client.Registration != McpRegistration.Registered)
        {
            Button connect = new() { Content = client.Registration == McpRegistration.OtherPath ? Loc.T("Update") : Loc.T("Connect"), Style = (Style)Application.Current.Resources["AccentButtonStyle"], MinWidth = 96 };
            // Each handler captures this card's client; the cards are replaced after the action,
            // so a handler never outlives its state.
            connect.Click += async (_, _) => await ClientAction(client, register: true);
            buttons.Children.Add(connect);
        }
        // Reads as CanRegister && (Registration is Registered or OtherPath), because `or` binds to Registration alone.
        // Disconnect appears for editable clients that point at this server or at another program.
        if (client.CanRegister && client.Registration is McpRegistration.Registered or McpRegistration.OtherPath)
        {
            Button disconnect = new() { Content = Loc.T("Disconnect") };
            disconnect.Click += async (_, _) => await ClientAction(client, register: false);
            buttons.Children.Add(disconnect);
        }
        Button copy = new() { Content = new FontIcon { Glyph = "\uE8C8", FontSize = 14 } };
        // A GenericJson client has no file to edit, so its copy button hands over the command
        // rather than a snippet for a configuration file.
        ToolTipService.SetToolTip(copy, client.Kind is McpClientKind.GenericJson ? Loc.T("Copy the command") : Loc.T("Copy the configuration to paste by hand"));
        copy.Click += (_, _) =>
        {
            Copy(client.Snippet);
            StatusLine.Text = Loc.F("{0}: copied to the clipboard.", client.Name);
        };
        buttons.Children.Add(copy);
        // The show button needs an existing file, and GenericJson clients never get one.
        if (File.Exists(client.ConfigPath) && client.Kind is not McpClientKind.GenericJson)
        {
            Button show = new() { Content = new FontIcon { Glyph = "\uE838", FontSize = 14 } };
            ToolTipService.SetToolTip(show, Loc.T("Show the configuration file"));
            show.Click += (_, _) => Explore(client.ConfigPath, true);
            buttons.Children.Add(show);
        }
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);

        // PanelStyle comes from the window's Root resources, not from the application resources
        // the other styles use.
        return new Border { Style = (Style)Root.Resources["PanelStyle"], Child = grid, Opacity = client.Registration == McpRegistration.NotInstalled ? 0.6 : 1 };
    }

    /// <summary>
    /// Registering first makes sure the program exists at the fixed path the client will point to;
    /// unregistering skips that step.
    /// </summary>
    async Task ClientAction(McpClientState client, bool register)
    {
        if (_busy)
        {
            return;
        }
        // The client is pointed at a fixed path: put the bundled program there before registering it.
        if (register && !_server.StableExists)
        {
            if (_server.Bundled is null)
            {
                await Message(Loc.T("The server program is missing"), Loc.T("This Studio build has no LANVORIO.Mcp.exe next to it."));
                return;
            }
            try
            {
                // This install runs on the UI thread, unlike OnServerUpdate, and _server is not
                // located again here: RefreshSetup in the finally block does that.
                McpClientSetup.Update(_server);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                await Message(Loc.T("The server could not be installed"), ex.Message);
                return;
            }
        }

        _busy = true;
        StatusLine.Text = client.Name + ": " + (register ? Loc.T("connecting") : Loc.T("disconnecting")) + "…";
        try
        {
            // The environment and path are copied into locals so that the background task reads
            // values fixed at this moment.
            McpEnvironment environment = _environment;
            string server = _server.Stable;
            string result = await Task.Run(() => register ? McpClientSetup.Register(client.Kind, environment, server) : McpClientSetup.Unregister(client.Kind, environment));
            // The result text comes from Register or Unregister; the client's restart hint is
            // added only after a registration.
            StatusLine.Text = client.Name + ": " + result + (register ? " " + client.RestartHint : "");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException or TimeoutException)
        {
            StatusLine.Text = client.Name + ": " + ex.Message;
            await Message(Loc.F("{0} could not be {1}", client.Name, register ? Loc.T("connected") : Loc.T("disconnected")), ex.Message);
        }
        finally
        {
            // Runs after success, handled failures and any other exception, so the flag never
            // stays set and the cards always show the state on disk.
            _busy = false;
            RefreshSetup();
        }
    }

    void OnCopyGenericCommand(object sender, RoutedEventArgs e)
    {
        // The generic command is the program path on its own.
        Copy(_server.Stable);
        StatusLine.Text = Loc.T("Command copied.");
    }

    void OnCopyGenericJson(object sender, RoutedEventArgs e)
    {
        // The JSON is rebuilt from the current path each time it is copied.
        Copy(McpClientSetup.GenericJson(_server.Stable));
        StatusLine.Text = Loc.T("JSON copied.");
    }

    // ---------------------------------------------------------- activity --

    void ShowActivity()
    {
        // Records the version drawn so that Tick does not rebuild the same list on the next tick.
        BridgeActivity bridge = _main.Bridge;
        _activityShown = bridge.Version;
        bool hidePolls = HidePollsBox.IsChecked == true;
        bool errorsOnly = ErrorsOnlyBox.IsChecked == true;

        BridgeActivity.Entry[] entries = bridge.Entries();
        // With hidePolls, successful polls are dropped but failed ones stay; errorsOnly keeps only
        // failures. At most the first 300 entries that pass, in Entries order, are drawn.
        BridgeActivity.Entry[] shown = entries.Where(e => (!hidePolls || !e.IsPoll || !e.Ok) && (!errorsOnly || !e.Ok)).Take(300).ToArray();

        ActivityList.Children.Clear();
        foreach (BridgeActivity.Entry entry in shown)
        {
            ActivityList.Children.Add(ActivityRow(entry));
        }
        ActivityEmpty.Visibility = shown.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The summary counts every entry and every poll, whether or not it is shown, so the number
        // of hidden status checks includes failed polls that remain visible.
        int polls = entries.Count(e => e.IsPoll);
        ActivitySummary.Text = Loc.F("{0:N0} command(s) · {1} failed{2}", entries.Length, bridge.Errors, hidePolls && polls > 0 ? Loc.F(" · {0} status checks hidden", polls) : "");
    }

    /// <summary>
    /// Builds one row with four columns: time at 72, client at 170, the operation taking the
    /// remaining width, and the duration at 70.
    /// </summary>
    static Grid ActivityRow(BridgeActivity.Entry entry)
    {
        Grid grid = new() { Padding = new Thickness(14, 6, 14, 6), ColumnSpacing = 12 };
        foreach (GridLength width in new[] { new GridLength(72), new GridLength(170), new GridLength(1, GridUnitType.Star), new GridLength(70) })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }

        TextBlock time = new() { Text = entry.Time.ToString("HH:mm:ss"), FontFamily = (FontFamily)Application.Current.Resources["MonoFont"], FontSize = 11.5, Foreground = Brush("TextTertiaryBrush") };

        TextBlock source = new() { Text = entry.Client, FontSize = 12, Foreground = Brush("TextSecondaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis };

        StackPanel what = new() { Spacing = 1 };
        StackPanel head = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (!entry.Ok)
        {
            head.Children.Add(new FontIcon { Glyph = "\uE783", FontSize = 12, Foreground = Brush("DangerBrush") });
        }
        head.Children.Add(new TextBlock { Text = Describe(entry.Op), FontSize = 12.5 });
        // The raw operation name appears beside the readable one only when Describe changed it,
        // that is, for names starting with "api.".
        if (Describe(entry.Op) != entry.Op)
        {
            head.Children.Add(new TextBlock { Text = entry.Op, FontSize = 11, Foreground = Brush("TextTertiaryBrush"), VerticalAlignment = VerticalAlignment.Center });
        }
        what.Children.Add(head);
        if (entry.Error is { Length: > 0 })
        {
            what.Children.Add(new TextBlock { Text = entry.Error, FontSize = 11.5, Foreground = Brush("DangerBrush"), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        }

        // From 1000 ms up the duration is shown in seconds with one decimal; below that it is
        // whole milliseconds.
        TextBlock duration = new() { Text = entry.Milliseconds >= 1000 ? $"{entry.Milliseconds / 1000:0.0} s" : Loc.F("{0:0} ms", entry.Milliseconds), FontSize = 11.5, Foreground = Brush("TextTertiaryBrush"), HorizontalAlignment = HorizontalAlignment.Right };

        Grid.SetColumn(source, 1);
        Grid.SetColumn(what, 2);
        Grid.SetColumn(duration, 3);
        grid.Children.Add(time);
        grid.Children.Add(source);
        grid.Children.Add(what);
        grid.Children.Add(duration);
        return grid;
    }

    void OnActivityFilter(object sender, RoutedEventArgs e) => ShowActivity();

    void OnActivityClear(object sender, RoutedEventArgs e)
    {
        // Clears the bridge's record itself, not only this list, so the Studio's record is emptied
        // as well.
        _main.Bridge.Clear();
        ShowActivity();
    }

    void OnActivityCopy(object sender, RoutedEventArgs e)
    {
        // Copies every entry, ignoring the filters, as one tab separated line each with the error
        // added after failures.
        StringBuilder text = new();
        foreach (BridgeActivity.Entry entry in _main.Bridge.Entries())
        {
            text.AppendLine($"{entry.Time:HH:mm:ss}\t{entry.Client}\t{entry.Op}\t{entry.Milliseconds:0} ms\t{(entry.Ok ? "ok" : "failed: " + entry.Error)}");
        }
        Copy(text.ToString());
        StatusLine.Text = Loc.T("Activity copied.");
    }

    // ----------------------------------------------------- diagnostics ----

    async void OnRunChecks(object sender, RoutedEventArgs e) => await RunChecksAsync();

    /// <summary>Runs the checks without opening the page, for the remote control.</summary>
    internal async Task RunChecksAsync()
    {
        // Returns at once while a client action or another run holds the flag.
        if (_busy)
        {
            return;
        }
        _busy = true;
        RunChecksButton.IsEnabled = false;
        ChecksRunning.Visibility = Visibility.Visible;
        ChecksHint.Visibility = Visibility.Collapsed;
        CheckList.Children.Clear();
        try
        {
            // Refreshes first so the context carries the current server files and client states
            // rather than those of the last page visit.
            RefreshSetup();
            McpDiagnostics.Context context = new(_main.Bridge, _main.BridgeRunning, _main.BridgePipe, _main.GameLoaded, _main.ProjectName, _server, _clients);
            using CancellationTokenSource cancel = new(TimeSpan.FromSeconds(90));
            // The checks are cancelled through the token after 90 seconds.
            _checks = await McpDiagnostics.RunAsync(context, cancel.Token);
            _checkedAt = DateTime.Now;
        }
        finally
        {
            // The finally block restores the panel even when RunAsync throws; the exception still
            // reaches the caller, and the previous results are drawn again because _checks was not
            // replaced.
            _busy = false;
            RunChecksButton.IsEnabled = true;
            ChecksRunning.Visibility = Visibility.Collapsed;
            ShowChecks();
            RefreshServers();
            RefreshLog();
            // Forces the overview to redraw so the status line picks up the new diagnostics age.
            _bridgeShown = -1;
        }
    }

    void ShowChecks()
    {
        // Each check becomes a row with an icon coloured by level, its title and its selectable
        // detail; levels outside the three known ones get a neutral icon.
        CheckList.Children.Clear();
        foreach (McpDiagnostics.Check check in _checks)
        {
            (string glyph, string key) = check.Level switch
            {
                McpDiagnostics.Level.Ok => ("\uE73E", "SuccessBrush"),
                McpDiagnostics.Level.Warning => ("\uE7BA", "WarningBrush"),
                McpDiagnostics.Level.Error => ("\uE783", "DangerBrush"),
                _ => ("\uE946", "TextTertiaryBrush"),
            };
            Grid row = new() { Padding = new Thickness(12, 9, 12, 9), ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            FontIcon icon = new() { Glyph = glyph, FontSize = 15, Foreground = Brush(key), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0) };
            TextBlock title = new() { Text = check.Title, FontWeight = FontWeights.SemiBold, FontSize = 13 };
            TextBlock detail = new() { Text = check.Detail, Style = (Style)Application.Current.Resources["CaptionStyle"], IsTextSelectionEnabled = true };
            Grid.SetColumn(title, 1);
            Grid.SetColumn(detail, 2);
            row.Children.Add(icon);
            row.Children.Add(title);
            row.Children.Add(detail);
            CheckList.Children.Add(row);
        }

        // Only Error and Warning count as problems; every other level counts as passing.
        int errors = _checks.Count(c => c.Level == McpDiagnostics.Level.Error);
        int warnings = _checks.Count(c => c.Level == McpDiagnostics.Level.Warning);
        ChecksHint.Visibility = Visibility.Visible;
        // Without results the hint invites a run; otherwise it starts with the run's time, as in
        // "14:05:09 · 1 problem(s), 2 warning(s).".
        ChecksHint.Text = _checks.Count == 0 ? Loc.T("Run diagnostics to check every link of the chain.") : $"{_checkedAt:HH:mm:ss} · " + (errors + warnings == 0 ? Loc.T("Everything works: an agent can build in this Studio.") : Loc.F("{0} problem(s), {1} warning(s).", errors, warnings));
    }

    /// <summary>
    /// If listing the processes fails, the page shows the same line as when no server runs.
    /// </summary>
    void RefreshServers()
    {
        ServerList.Children.Clear();
        List<McpDiagnostics.ServerProcess> servers;
        try
        {
            servers = McpDiagnostics.RunningServers();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            servers = [];
        }

        if (servers.Count == 0)
        {
            ServerList.Children.Add(new TextBlock { Text = Loc.T("None running: an AI client starts one when a session uses LANVORIO."), Style = (Style)Application.Current.Resources["HintStyle"] });
            return;
        }
        foreach (McpDiagnostics.ServerProcess server in servers)
        {
            Grid row = new() { ColumnSpacing = 12, Padding = new Thickness(12, 8, 12, 8), Background = Brush("TileBackgroundBrush") };
            row.CornerRadius = new CornerRadius(4);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel text = new() { Spacing = 1 };
            text.Children.Add(new TextBlock { Text = Loc.F("Process {0} · started by {1}", server.Id, server.Parent), FontSize = 12.5 });
            text.Children.Add(new TextBlock
            {
                Text = (server.Started is { } started ? Loc.F("since {0:HH:mm:ss}", started) : "") + (server.Path.Length > 0 ? " · " + server.Path : ""),
                Style = (Style)Application.Current.Resources["HintStyle"],
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            Button stop = new() { Content = Loc.T("Stop") };
            // The id is copied into a local so that each Stop handler captures its own process.
            int id = server.Id;
            stop.Click += async (_, _) =>
            {
                // The dialog defaults to Cancel, so nothing is stopped unless Stop it is chosen.
                if (!await Confirm(Loc.T("Stop this MCP server?"), Loc.T("The agent using it loses its LANVORIO tools until its client starts the server again (a new session or /mcp).")))
                {
                    return;
                }
                try
                {
                    McpDiagnostics.Stop(id);
                    StatusLine.Text = Loc.F("Server {0} stopped.", id);
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception)
                {
                    StatusLine.Text = ex.Message;
                }
                // Redrawn after a stop and after a handled failure, so a process that has exited
                // leaves the list.
                RefreshServers();
            };

            Grid.SetColumn(stop, 1);
            row.Children.Add(text);
            row.Children.Add(stop);
            ServerList.Children.Add(row);
        }
    }

    void OnRefreshServers(object sender, RoutedEventArgs e) => RefreshServers();

    /// <summary>
    /// Shows at most the last 200 lines and then scrolls to the bottom; the scroll is posted at low
    /// priority so it runs after the new text has been laid out and ScrollableHeight covers it.
    /// </summary>
    void RefreshLog()
    {
        List<string> lines = McpDiagnostics.ReadLog(200);
        LogText.Text = lines.Count == 0 ? Loc.T("(empty: no agent has used the server on this PC yet)") : string.Join("\n", lines);
        UiDispatch.Post(DispatcherQueue, DispatcherQueuePriority.Low, () => LogScroller.ChangeView(0, LogScroller.ScrollableHeight, null, disableAnimation: true));
    }

    void OnRefreshLog(object sender, RoutedEventArgs e) => RefreshLog();

    /// <summary>
    /// Opens the log in Notepad with the path quoted for spaces; if the launch fails nothing is
    /// reported.
    /// </summary>
    void OnOpenLog(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(McpDiagnostics.LogPath))
        {
            StatusLine.Text = Loc.T("No log yet.");
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + McpDiagnostics.LogPath + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Selects the log file when it exists, and otherwise opens the folder it will be written to.
    /// </summary>
    void OnOpenLogFolder(object sender, RoutedEventArgs e) => Explore(File.Exists(McpDiagnostics.LogPath) ? McpDiagnostics.LogPath : Path.GetDirectoryName(McpDiagnostics.LogPath), File.Exists(McpDiagnostics.LogPath));

    void OnCopyReport(object sender, RoutedEventArgs e)
    {
        Copy(Report());
        StatusLine.Text = Loc.T("Report copied: paste it into an issue or a message.");
    }

    /// <summary>
    /// Everything a bug report needs: the bridge, the server program, the clients, the last checks and the end of the log.
    /// </summary>
    internal string Report()
    {
        // Lines are built from the state as it is now: the client states of the last refresh, the
        // last checks, and the log read again at call time.
        StringBuilder text = new();
        // The bridge state is lowercased, as in "listening", and reads "off" whenever the bridge
        // does not run.
        text.AppendLine($"LANVORIO Studio {Brand.BuildLabel} · AI bridge {(_main.BridgeRunning ? _main.Bridge.State.ToString().ToLowerInvariant() : "off")} on pipe {_main.BridgePipe} · {_main.Bridge.Requests} commands, {_main.Bridge.Errors} failed");
        text.AppendLine($"Server program: {_server.Stable} ({(_server.StableExists ? $"{_server.StableBytes:N0} bytes, {_server.StableWritten:yyyy-MM-dd HH:mm}" : "missing")}{(_server.Stale ? ", update available" : "")})");
        foreach (McpClientState client in _clients)
        {
            text.AppendLine($"{client.Name}: {client.Registration}{(client.RegisteredCommand is not null ? " → " + client.RegisteredCommand : "")}");
        }
        // The checks section is left out until diagnostics have run once.
        if (_checks.Count > 0)
        {
            text.AppendLine($"Checks ({_checkedAt:HH:mm:ss}):");
            foreach (McpDiagnostics.Check check in _checks)
            {
                text.AppendLine($"  [{check.Level}] {check.Title}: {check.Detail}");
            }
        }
        text.AppendLine("Log (last 40 lines):");
        foreach (string line in McpDiagnostics.ReadLog(40))
        {
            text.AppendLine("  " + line);
        }
        return text.ToString();
    }

    /// <summary>
    /// Remote control entry point: answers lanvorio_gui's state, page and diagnostics commands.
    /// </summary>
    internal async Task<object> Ui(string action, string? page)
    {
        // "page" and "diagnostics" change what is shown, "state" only reports, and any other
        // action is refused with an ArgumentException.
        switch (action)
        {
            case "page":
                // A missing page name falls back to the overview.
                ShowPage(page ?? "Overview");
                break;

            case "diagnostics":
                ShowPage("Diagnostics");
                // The task is not awaited, so the answer comes back while the checks still run; if
                // a run is already busy the call returns at once.
                _ = RunChecksAsync();
                // Let the dispatcher start the panel before lanvorio_gui reads it.
                await Task.Delay(50);
                break;

            case "state":
                break;

            default:
                throw new ArgumentException("Unknown MCP window action " + action);
        }
        // Tick brings BridgeTitle and the counters up to date before they are read into the
        // answer.
        Tick();
        // busy is still true while the checks just started are running, and activity holds the
        // first 8 entries of the record as "client op ok|failed".
        return new
        {
            open = true,
            page = _page,
            bridge = BridgeTitle.Text,
            calls = _main.Bridge.Requests,
            busy = _busy,
            server = new { path = _server.Stable, installed = _server.StableExists, update_available = _server.Stale, bundled = _server.Bundled },
            clients = _clients.Select(c => new { name = c.Name, state = c.Registration.ToString(), command = c.RegisteredCommand }).ToArray(),
            checks = _checks.Select(c => new { title = c.Title, level = c.Level.ToString(), detail = c.Detail }).ToArray(),
            activity = _main.Bridge.Entries().Take(8).Select(e => $"{e.Client} {e.Op} {(e.Ok ? "ok" : "failed")}").ToArray(),
        };
    }

    // -------------------------------------------------------------- shared --

    static void Copy(string text)
    {
        // Puts the text on the system clipboard as plain text.
        Windows.ApplicationModel.DataTransfer.DataPackage package = new();
        package.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
    }

    /// <summary>
    /// With select, Explorer opens the folder with the item highlighted; the path is quoted for
    /// spaces, and a failed launch is ignored.
    /// </summary>
    static void Explore(string? path, bool select)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", select ? "/select,\"" + path + "\"" : "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// A ContentDialog needs the window's XamlRoot to know where to show.
    /// </summary>
    async Task Message(string title, string text)
    {
        await new ContentDialog { XamlRoot = Root.XamlRoot, Title = title, Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, CloseButtonText = Loc.T("OK") }.ShowAsync();
    }

    async Task<bool> Confirm(string title, string text)
    {
        // Returns true only for the primary "Stop it" button; closing the dialog or pressing
        // Cancel gives false.
        ContentDialogResult result = await new ContentDialog { XamlRoot = Root.XamlRoot, Title = title, Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, PrimaryButtonText = Loc.T("Stop it"), CloseButtonText = Loc.T("Cancel"), DefaultButton = ContentDialogButton.Close }.ShowAsync();
        return result == ContentDialogResult.Primary;
    }
}
