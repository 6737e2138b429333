/*
 * Runs the editor window's shell around the 3D viewport. The constructor loads the settings,
 * attaches the viewport controller and wires the sizers, keys and close events. A 250 ms timer
 * then calls RefreshShell, which copies the session's status, project, game, streaming and hover
 * state into the status bar, home screen, welcome card and project panel. Every close goes through
 * CloseAfterAskingAsync, which asks about unsaved work and sets _closing so the repeated Closing
 * event lets the window go; Shutdown then tears down in order. Dialogs share _openDialog, so only
 * one is up at a time. HomeUi, ShowTab, OpenMenuAsync and MenuTree let the bridge drive the same
 * controls the user clicks.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Formats.CustomDecals;
using LANVORIO.Formats.CustomMeshes;
using LANVORIO.Formats.CustomSounds;
using LANVORIO.Formats.Import;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Windows.UI.Core;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

// The window's shell: the start, the close, the status bar, the home screen and the welcome card, the sidebar
// tabs and sizers, files dropped on the window, the language, the shortcuts and the menus the bridge drives.
public sealed partial class MainWindow
{
    /// <summary>
    /// Calls RefreshShell every 250 ms. It is created and started in WireShell and stopped first in
    /// Shutdown.
    /// </summary>
    private DispatcherQueueTimer? _shellTimer;
    /// <summary>The installation GameLocator found, offered by the "Use the detected game" buttons.</summary>
    private string? _detectedGame;
    /// <summary>
    /// The Settings.RecentRevision last drawn in the recent list. RefreshShell rebuilds the list
    /// only when the revision moves, and starting at -1 makes the first refresh fill it whenever
    /// the revision is anything but -1.
    /// </summary>
    private int _recentShown = -1;
    /// <summary>The ContentDialog on screen (WinUI shows one at a time), so CloseDialogs can hide it.</summary>
    private ContentDialog? _openDialog;
    /// <summary>Set once the user agreed to close, so the close asks no more questions.</summary>
    private bool _closing;

    /// <summary>
    /// Order matters here. The settings are loaded and given to PanelSection.Store before
    /// InitializeComponent builds the XAML that uses them. Controller must exist before WireShell,
    /// which dereferences it with the null-forgiving operator.
    /// </summary>
    public MainWindow()
    {
        Settings = StudioSettings.Load();
        PanelSection.Store = Settings;
        InitializeComponent();
        Brand.SetIcon(this);
        Loc.Translate(this);
        // The content is drawn under the title bar, and DragRegion becomes the part of it that
        // moves the window.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(DragRegion);
        // The window is maximized only when App.Background is false and the presenter is an
        // OverlappedPresenter; otherwise it keeps its default size.
        if (!App.Background && AppWindow.Presenter is OverlappedPresenter presenter)
            presenter.Maximize();

        // The controller reads the same Settings object. Its Placing callback is routed to
        // PlaceAtPointer before Attach binds it to the Viewport control.
        Controller = new ViewportController(Settings);
        Controller.Placing = PlaceAtPointer;
        Controller.Attach(Viewport);
        // XAML's full-collection requests wait for a calm frame (the controller serves them).
        XamlCollections.Install(Root);
        WireShell();

        // The remembered sidebar tab is restored. A tag that no longer names a tab falls back to
        // Inspector.
        if (!TryShowTab(Settings.SidebarTab))
            ShowTab("Inspector");
        FillLanguageMenus();
        HomeBuildText.Text = Brand.BuildLabel;
        HomeAtStartupBox.IsChecked = Settings.ShowHomeAtStartup;
        // The crash notice appears only when CrashReport found that the previous run did not end
        // cleanly; the user can dismiss it.
        HomeCrashNotice.Visibility = CrashReport.PreviousExitUnclean ? Visibility.Visible : Visibility.Collapsed;
        HomeScreen.Visibility = Settings.ShowHomeAtStartup ? Visibility.Visible : Visibility.Collapsed;
        // One refresh now, so the shell is filled before the first timer tick a quarter second
        // later.
        RefreshShell();

        if (Settings.AiBridge)
            StartBridge();
        // The game is started fire-and-forget, so the window finishes opening while the game is
        // opened or searched for.
        _ = StartGameAsync();
        App.Breadcrumb("Main window opened");
    }

    /// <summary>A note the Note tool finished: its text is asked for, then it is pinned on the project.</summary>
    private async void OnNoteReady(NoteKind kind, Vector3[] points, string[] ids)
    {
        // Nothing is pinned when there is no session or when AskText returns null, as it does when
        // the question is not answered.
        if (Controller?.Session is { } s && await Parts.AskText(this, "Note", "", "Pin") is { } text)
            s.Document.AddNote(kind, text, points, ids);
    }

    /// <summary>The events the shell follows that Connect does not attach: sizers, keys, the close and the refresh timer.</summary>
    private void WireShell()
    {
        // Every handler wired here assumes Controller was created in the constructor just before
        // this call.
        Controller!.Session.NoteReady += OnNoteReady;
        // Dragging right (positive dx) narrows the sidebar. For example, a width of 400 dragged 50
        // to the right becomes 350. The result is clamped to 280–900.
        SidebarSizer.Dragged += dx => SidebarColumn.Width = new GridLength(Math.Clamp(SidebarColumn.Width.Value - dx, 280, 900));
        // The width is written to the settings once, when the drag ends, rather than on every
        // move.
        SidebarSizer.DragCompleted += () => { Settings.SidebarWidth = SidebarColumn.Width.Value; Settings.Save(); };
        // The outliner row grows as the sizer is dragged down and is clamped to 120–1200. Its
        // height is saved only on DragCompleted.
        OutlinerSizer.Dragged += dy => OutlinerRowDef.Height = new GridLength(Math.Clamp(OutlinerRowDef.Height.Value + dy, 120, 1200));
        OutlinerSizer.DragCompleted += () => { Settings.OutlinerHeight = OutlinerRowDef.Height.Value; Settings.Save(); };

        // The viewport takes keys through its focus host: a click in the view gives it the focus.
        QuietInput.Install();
        // The last argument (handledEventsToo) makes the focus reach ViewportFocus even when the
        // viewport has already handled the press. Without it, clicks in the view would not deliver
        // keys.
        Viewport.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => ViewportFocus.Focus(FocusState.Pointer)), true);
        ViewportFocus.KeyDown += OnViewportKeyDown;
        ViewportFocus.KeyUp += OnViewportKeyUp;
        // QuietInput is released when the focus host loses focus, pairing with the Install call
        // above.
        ViewportFocus.LostFocus += (_, _) => QuietInput.Release();

        // Closing can be cancelled while the project has unsaved changes. Closed runs Shutdown
        // only once the window really goes.
        AppWindow.Closing += OnWindowClosing;
        Closed += (_, _) => Shutdown();

        // UiDispatch.OnTick ties RefreshShell to this timer's ticks, so the shell follows the
        // session without the session calling back into the window.
        _shellTimer = DispatcherQueue.CreateTimer();
        _shellTimer.Interval = TimeSpan.FromMilliseconds(250);
        UiDispatch.OnTick(_shellTimer, RefreshShell);
        _shellTimer.Start();
    }

    /// <summary>Opens the game the settings remember, or looks for one to offer.</summary>
    private async Task StartGameAsync()
    {
        // A remembered folder that is still an installation opens directly. Otherwise detection
        // runs on the thread pool and only records _detectedGame for the "Use the detected game"
        // buttons; nothing is opened on its own.
        if (GameLocator.IsInstallation(Settings.Game))
        {
            await OpenGameReportingAsync(Settings.Game!);
            return;
        }
        _detectedGame = await Task.Run(GameLocator.Detect);
        // The continuation after the await runs on the UI thread, so the detected-game buttons can
        // be shown at once instead of at the next tick.
        RefreshShell();
    }

    // ── closing ──

    private void OnWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // The close goes through when the user already agreed or when the document is clean.
        // Comparing with != true also lets the window close while there is no controller.
        if (_closing || Controller?.Session.Document.IsDirty != true)
            return;
        // Otherwise this close is cancelled and the asking path starts. That path calls Close
        // again with _closing set.
        args.Cancel = true;
        RequestClose();
    }

    /// <summary>Closes the window as File ▸ Exit does: unsaved changes are saved, dropped or the close is cancelled.</summary>
    internal void RequestClose() => _ = CloseAfterAskingAsync();

    private async Task CloseAfterAskingAsync()
    {
        if (Controller?.Session is { Document.IsDirty: true } s)
        {
            // Save is the default button, so Enter saves.
            var answer = await ShowShellDialogAsync(new ContentDialog
            {
                Title = Loc.T("Save the changes?"),
                Content = Loc.F("\"{0}\" has changes that are not saved.", s.Document.Project.Name),
                PrimaryButtonText = Loc.T("Save"),
                SecondaryButtonText = Loc.T("Don't save"),
                CloseButtonText = Loc.T("Cancel"),
                DefaultButton = ContentDialogButton.Primary,
            });
            // Cancel (None) keeps the window open. Choosing Save keeps it open too when
            // SaveProjectAsync returns false. Don't save (Secondary) falls through and closes
            // without saving.
            if (answer == ContentDialogResult.None || answer == ContentDialogResult.Primary && !await SaveProjectAsync(saveAs: false))
                return;
        }
        // Set before Close, because Close raises OnWindowClosing again and that handler must now
        // let the close through.
        _closing = true;
        App.Breadcrumb("Exit");
        Close();
    }

    private void Shutdown()
    {
        // The timer stops first so no tick runs RefreshShell against a disposed controller. The
        // settings are saved before the controller is disposed, and CrashReport.End runs last.
        _shellTimer?.Stop();
        StopBridge();
        Settings.Save();
        Controller?.Dispose();
        CrashReport.End();
    }

    private void OnExit(object sender, RoutedEventArgs e) => RequestClose();

    // ── dialogs ──

    /// <summary>Shows a dialog over the window, first hiding any other one (only one can be open).</summary>
    internal async Task<ContentDialogResult> ShowShellDialogAsync(ContentDialog dialog)
    {
        // Any dialog already showing is hidden first, because a second ContentDialog cannot be
        // shown while one is open. Its ShowAsync then returns None to its own caller.
        CloseDialogs();
        // A ContentDialog in a desktop window needs its XamlRoot set before ShowAsync.
        // Loc.Translate runs on it just as it ran on the window.
        dialog.XamlRoot = Content.XamlRoot;
        Loc.Translate(dialog);
        _openDialog = dialog;
        // The finally clears _openDialog only while it still points at this dialog, so a newer
        // dialog shown in the meantime stays tracked.
        try { return await dialog.ShowAsync(); }
        finally { if (_openDialog == dialog) _openDialog = null; }
    }

    /// <summary>Hides the open dialog and closes the open menus and flyouts.</summary>
    internal void CloseDialogs()
    {
        // Hiding the dialog makes its pending ShowAsync finish with None. For example, a pending
        // save question counts as Cancel.
        _openDialog?.Hide();
        _openDialog = null;
        // All open popups, which include menus and flyouts, are closed. This step is skipped
        // before the content has a XamlRoot.
        if (Content.XamlRoot is { } root)
            foreach (Popup popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(root))
                popup.IsOpen = false;
    }

    /// <summary>
    /// The text can be selected, so messages can be copied out of the dialog.
    /// </summary>
    private async Task ShowMessageAsync(string title, string text)
        => await ShowShellDialogAsync(new ContentDialog { Title = title, Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true }, CloseButtonText = Loc.T("Close") });

    // ── the status bar, the welcome card, the home screen and the project panel, kept up with the session ──

    private void RefreshShell()
    {
        // This runs on every tick, so it only reads state and sets properties. It does nothing
        // until the controller exists.
        if (Controller is not { } v)
            return;
        var s = v.Session;
        // A non-empty error replaces the status text until OnDismissError clears it.
        bool error = s.Error.Length > 0;
        StatusText.Text = error ? s.Error : s.Status;
        StatusIcon.Glyph = error ? "\uE783" : s.Busy ? "\uE895" : "\uE946";
        StatusIcon.Foreground = Parts.Brush(error ? "DangerBrush" : "TextSecondaryBrush");
        DismissError.Visibility = error ? Visibility.Visible : Visibility.Collapsed;
        // The fps and camera readouts stay blank while no game index is loaded.
        FpsText.Text = s.Index is null ? "" : Loc.F("{0:0} fps", v.FramesPerSecond);
        // The camera eye is converted from view space to game coordinates before it is shown.
        var eye = Coordinates.ViewToGame(s.Camera.Eye);
        CameraText.Text = s.Index is null ? "" : Loc.F("{0:0.0}, {1:0.0}, {2:0.0}", eye.X, eye.Y, eye.Z);
        var metrics = s.StreamMetrics;
        SceneText.Text = metrics is null ? "" : Loc.F("{0:N0} sectors · {1:N0} objects drawn", metrics.ResidentSectors, v.Renderer.VisiblePlacements);

        var project = s.Document.Project;
        bool dirty = s.Document.IsDirty;
        ProjectTitle.Text = project.Name;
        DirtyDot.Visibility = dirty ? Visibility.Visible : Visibility.Collapsed;
        Title = (dirty ? "• " : "") + project.Name + " — LANVORIO Studio";
        // The name box is overwritten only when it does not have the focus, so a rename being
        // typed is not reset by each tick.
        if (Content.XamlRoot is not { } xamlRoot || FocusManager.GetFocusedElement(xamlRoot) != ProjectNameBox)
            ProjectNameBox.Text = project.Name;
        ProjectPathText.Text = s.ProjectPath ?? Loc.T("Not saved yet");
        // The counts come from the project's change lists. The unsaved note is appended only while
        // the document is dirty.
        ProjectChanges.Text = Loc.F("{0:N0} objects added · {1:N0} game objects changed · {2:N0} roads{3}",
            project.Changes.Added.Count, project.Changes.Modified.Count, project.Changes.Roads.Count, dirty ? Loc.T(" · unsaved changes") : "");
        // The Undo item names the step it would undo whenever the document gives an UndoName.
        UndoMenu.Text = s.Document.UndoName is { } undo ? Loc.F("Undo {0}", undo) : Loc.T("Undo");
        UndoMenu.IsEnabled = s.Document.CanUndo;
        RedoMenu.IsEnabled = s.Document.CanRedo;

        // The game: loading, loaded or still to choose.
        bool loading = s.Indexing || s.Busy && s.Index is null;
        // Loading is true while the game is being indexed, or while the session is busy with no
        // index yet. It swaps the home and sidebar game panels for the loading panels.
        string game = s.Index is { } index ? index.GameDirectory : Loc.T("No game open");
        GamePathText.Text = game;
        GameIndexText.Text = s.Index is { } loaded ? Loc.F("{0:N0} meshes indexed", loaded.Meshes.Length) : "";
        HomeGameText.Text = s.Index is null
            ? (_detectedGame is { } found ? Loc.F("Found the game in {0}.", found) : Loc.T("Choose the folder the game is installed in."))
            : Loc.F("Game: {0}", game);
        // The same status text feeds the loading panels on both the home screen and the sidebar.
        HomeLoadingText.Text = LoadingText.Text = s.Status;
        HomeLoadingPanel.Visibility = LoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        HomeGamePanel.Visibility = loading ? Visibility.Collapsed : Visibility.Visible;
        ChooseGamePanel.Visibility = loading ? Visibility.Collapsed : Visibility.Visible;
        // The detected-game buttons show only when no game is open and detection found one.
        HomeDetectedButton.Visibility = DetectedGameButton.Visibility =
            s.Index is null && _detectedGame is not null ? Visibility.Visible : Visibility.Collapsed;
        WelcomeCard.Visibility = s.Index is null ? Visibility.Visible : Visibility.Collapsed;
        WelcomeSubtitle.Text = loading
            ? Loc.T("Reading the game's archives. The first time takes a few minutes; later starts reuse the cache.")
            : Loc.T("Open the game to see its world. Edits stay in your project, apart from the game files.");

        // Streaming and the export.
        int pending = metrics?.PendingSectors ?? 0;
        // The desired count is floored at 1 so the progress fraction never divides by zero. For
        // example, 120 resident sectors of 480 desired gives 0.25; the value is clamped to 0–1 in
        // case more sectors are resident than desired.
        int desired = Math.Max(1, metrics?.DesiredSectors ?? 0);
        StreamProgress.Value = metrics is null ? 0 : Math.Clamp((double)metrics.ResidentSectors / desired, 0, 1);
        StreamDetails.Text = metrics is null ? "" : Loc.F("{0:N0} of {1:N0} sectors loaded · {2:N0} meshes waiting", metrics.ResidentSectors, metrics.DesiredSectors, metrics.PendingMeshes);
        // The streaming card is visible only while some sectors are still pending.
        StreamingCard.Visibility = pending > 0 ? Visibility.Visible : Visibility.Collapsed;
        StreamingText.Text = Loc.F("Loading {0:N0} sectors…", pending);
        // Install and open-export become usable once an export has recorded its directory.
        InstallButton.IsEnabled = OpenExportButton.IsEnabled = s.LastExportDirectory is not null;

        // What the pointer is over, in the viewport's hint card.
        if (HintCard.Child is TextBlock hint)
        {
            // The hint card is updated only when its child is a TextBlock. It is hidden whenever
            // the hover label is null or empty.
            hint.Text = s.HoverLabel ?? "";
            HintCard.Visibility = string.IsNullOrEmpty(s.HoverLabel) ? Visibility.Collapsed : Visibility.Visible;
        }

        // The recent list is rebuilt only when the settings' revision has changed, not on every
        // tick.
        if (_recentShown != Settings.RecentRevision)
        {
            _recentShown = Settings.RecentRevision;
            FillRecent();
        }
    }

    private void OnDismissError(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is { } s)
            s.Error = "";
        // An immediate refresh makes the error disappear without waiting for the next tick.
        RefreshShell();
    }

    // ── the home screen ──

    private void OnShowHome(object sender, RoutedEventArgs e) => ShowHome(true);

    private void OnHomeClose(object sender, RoutedEventArgs e) => ShowHome(false);

    /// <summary>
    /// Showing the home screen refreshes it at once, so it reflects the current game and project.
    /// Both showing and closing leave a breadcrumb.
    /// </summary>
    private void ShowHome(bool show)
    {
        HomeScreen.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        App.Breadcrumb(show ? "Home screen shown" : "Home screen closed");
        if (show) RefreshShell();
    }

    private void OnHomeAtStartup(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, and only true counts, so an unset box stores false.
        Settings.ShowHomeAtStartup = HomeAtStartupBox.IsChecked == true;
        Settings.Save();
    }

    private void OnCrashNoticeDismiss(object sender, RoutedEventArgs e) => HomeCrashNotice.Visibility = Visibility.Collapsed;

    /// <summary>Opens the state folder, where exceptions.log and the crash reports are.</summary>
    private void OnOpenLogs(object sender, RoutedEventArgs e)
    {
        // The folder is created first so opening it works even before anything was written. The
        // crash report is preferred, then exceptions.log, then the bare folder.
        Directory.CreateDirectory(StudioSettings.StateDirectory);
        string report = File.Exists(CrashReport.ReportPath) ? CrashReport.ReportPath : Path.Combine(StudioSettings.StateDirectory, "exceptions.log");
        Brand.OpenUrl(File.Exists(report) ? report : StudioSettings.StateDirectory);
    }

    private void OnWolvenKitSite(object sender, RoutedEventArgs e) => Brand.OpenWolvenKitSite();

    private void OnArchiveXlSite(object sender, RoutedEventArgs e) => Brand.OpenArchiveXlSite();

    private void OnOpen77Site(object sender, RoutedEventArgs e) => Brand.OpenOpen77Site();

    /// <summary>A narrow home screen drops its right column under nothing: the account and links hide first.</summary>
    private void OnHomeSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // This needs a Grid with at least two children, the second being the right column; other
        // layouts are left alone.
        if (HomeCard.Child is not Grid columns || columns.Children.Count < 2)
            return;
        // At 820 px or wider the right column shows at 300 px; narrower, it is hidden and given
        // zero width. MaxHeight keeps a 48 px margin but never drops below 320. For example, a
        // height of 600 gives 552, and 300 gives 320.
        bool wide = e.NewSize.Width >= 820;
        columns.Children[1].Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        columns.ColumnDefinitions[1].Width = wide ? new GridLength(300) : new GridLength(0);
        HomeCard.MaxHeight = Math.Max(320, e.NewSize.Height - 48);
    }

    /// <summary>In a narrow recent list each entry keeps its name and drops its folder line.</summary>
    private void OnHomeLeftScrollSize(object sender, SizeChangedEventArgs e)
    {
        // Below 420 px the second line (the folder) of every recent entry is hidden; at 420 or
        // wider it returns.
        var paths = e.NewSize.Width >= 420 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var entry in HomeRecentList.Children.OfType<Button>())
            if (entry.Content is StackPanel { Children.Count: > 1 } lines)
                lines.Children[1].Visibility = paths;
    }

    /// <summary>The agent feed keeps its newest message in view as it grows.</summary>
    private void OnAgentFeedSize(object sender, SizeChangedEventArgs e)
    {
        // The code walks up the visual tree from the feed to the nearest ScrollViewer and scrolls
        // it to the bottom without animation. If no ScrollViewer is found, nothing happens.
        for (DependencyObject? up = sender as DependencyObject; up is not null; up = VisualTreeHelper.GetParent(up))
            if (up is ScrollViewer scroll)
            {
                scroll.ChangeView(null, scroll.ScrollableHeight, null, true);
                return;
            }
    }

    /// <summary>The home screen as the bridge's <c>home</c> drives it: state, show, close, new, open, startup on/off.</summary>
    internal object HomeUi(string action)
    {
        // "state" changes nothing and only reports. An unknown action throws before the refresh.
        switch (action)
        {
            case "state": break;
            case "show": ShowHome(true); break;
            case "close": ShowHome(false); break;
            // The same handlers the buttons use are called, so the bridge and a click behave
            // alike.
            case "new": OnHomeNew(HomeNewButton, new RoutedEventArgs()); break;
            case "startup-on" or "startup-off":
                // The box is set first because OnHomeAtStartup reads IsChecked to decide what to
                // save.
                HomeAtStartupBox.IsChecked = action == "startup-on";
                OnHomeAtStartup(HomeAtStartupBox, new RoutedEventArgs());
                break;
            case "dismiss-crash": OnCrashNoticeDismiss(this, new RoutedEventArgs()); break;
            default: throw new ArgumentException("home: state, show, close, new, startup-on, startup-off or dismiss-crash.");
        }
        RefreshShell();
        // The snapshot is taken after RefreshShell, so game and loading report the freshly updated
        // text and panels.
        return new
        {
            ok = true,
            visible = HomeScreen.Visibility == Visibility.Visible,
            atStartup = Settings.ShowHomeAtStartup,
            crashNotice = HomeCrashNotice.Visibility == Visibility.Visible,
            game = HomeGameText.Text,
            loading = HomeLoadingPanel.Visibility == Visibility.Visible,
            detected = _detectedGame,
            recent = Settings.RecentProjects.Select(r => new { name = r.Name, path = r.Path, opened = r.Opened }).ToArray(),
            language = Loc.Code,
            build = HomeBuildText.Text,
        };
    }

    // ── the sidebar ──

    private void OnSidebarTab(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // Items without a string Tag are ignored.
        if (sender.SelectedItem?.Tag is not string tab)
            return;
        // Each tag maps to its panel, and only the chosen one is visible. A panel field that is
        // null is skipped.
        var panels = new Dictionary<string, FrameworkElement?>
        {
            ["Inspector"] = InspectorPanel, ["Add"] = AddPanel, ["World"] = WorldPanel, ["Project"] = ProjectPanel, ["Live"] = LivePanel,
        };
        foreach (var (name, panel) in panels)
            if (panel is not null)
                panel.Visibility = name == tab ? Visibility.Visible : Visibility.Collapsed;
        // The tab is saved only when it changed. Restoring the tab at startup selects the stored
        // tab, so it does not rewrite the settings.
        if (Settings.SidebarTab != tab)
        {
            Settings.SidebarTab = tab;
            Settings.Save();
        }
    }

    /// <summary>Shows the sidebar tab named (Inspector, Add, World, Project or Live, any case).</summary>
    internal void ShowTab(string name)
    {
        // Unlike TryShowTab, an unknown name throws here, which the bridge reports back.
        if (!TryShowTab(name))
            throw new ArgumentException("tab: Inspector, Add, World, Project or Live.");
    }

    private bool TryShowTab(string name)
    {
        // Tags are matched case-insensitively. Setting SelectedItem raises OnSidebarTab, which
        // shows the panel and remembers the tab.
        var item = SidebarTabs.Items.FirstOrDefault(i => string.Equals(i.Tag as string, name, StringComparison.OrdinalIgnoreCase));
        if (item is null)
            return false;
        SidebarTabs.SelectedItem = item;
        return true;
    }

    private void OnShowAddTab(object sender, RoutedEventArgs e) => ShowTab("Add");

    /// <summary>The Inspector's Arrange section (align, distribute, series), opened and brought into view.</summary>
    private void OnShowArrange(object sender, RoutedEventArgs e) => ShowSection("Inspector", ArrangeSection);

    /// <summary>The Live tab with the session's people.</summary>
    private void OnShowSessionPanel(object sender, RoutedEventArgs e) => ShowSection("Live", LivePeopleSection);

    private void ShowSection(string tab, PanelSection? section)
    {
        // ShowTab throws for an unknown tab. A null section only switches tabs; otherwise the
        // section is expanded and scrolled into view.
        ShowTab(tab);
        if (section is null)
            return;
        section.IsExpanded = true;
        section.StartBringIntoView();
    }

    // ── files dropped on the window ──

    private void OnRootDragOver(object sender, DragEventArgs e)
    {
        // A drag from the library counts only while it carries items and a game is open. Dragged
        // files are always accepted as a copy.
        bool library = LibraryWindow.Dragged.Count > 0 && Controller?.Session.Index is not null;
        if (!e.DataView.Contains(StandardDataFormats.StorageItems) && !library)
            return;
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = library ? Loc.T("Place in the world") : Loc.T("Import");
    }

    /// <summary>
    /// Projects open, 3D models (and zips of them) become custom meshes, sounds custom sounds, PNG images custom
    /// decals, and mods, World Builder files and folders are imported into the project; items dragged from the
    /// library are placed where they are dropped.
    /// </summary>
    private async void OnRootDrop(object sender, DragEventArgs e)
    {
        if (Controller?.Session is not { } s)
            return;
        // Without storage items the drop can only be a library drag.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            if (LibraryWindow.Dragged.Count == 0 || s.Index is null)
                return;
            // The drop position comes in device-independent units and is multiplied by
            // CompositionScaleX on both axes to get viewport pixels. For example, at a scale of
            // 1.5, a drop at (200, 100) becomes (300, 150).
            var at = e.GetPosition(Viewport);
            float scale = Viewport.CompositionScaleX;
            // Every dragged item is placed at this one point.
            var point = s.PlacementPoint(new Vector2((float)at.X * scale, (float)at.Y * scale), Controller.ViewportPixels);
            // Entity templates go in as elements (doors as doors), the way the Add panel places them.
            foreach (var item in LibraryWindow.Dragged)
                if (item.IsEntity)
                    s.AddElementAt(Parts.EntityStamp(item), point);
                else
                    s.AddMesh(item.Resource, point);
            App.Breadcrumb($"Placed {LibraryWindow.Dragged.Count} library items by drag and drop");
            return;
        }
        // The deferral keeps the drop open while the storage items are read asynchronously. The
        // finally completes it even when reading throws.
        var deferral = e.GetDeferral();
        string[] paths;
        // Items without a file path are left out.
        try { paths = (await e.DataView.GetStorageItemsAsync()).Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p)).ToArray(); }
        finally { deferral.Complete(); }
        App.Breadcrumb($"Dropped {paths.Length} files");
        // These exception types become the session error shown in the status bar instead of
        // escaping this async void handler.
        try { await ImportDroppedAsync(s, paths); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            s.Error = error.Message;
        }
    }

    private async Task ImportDroppedAsync(StudioSession s, string[] paths)
    {
        static string Extension(string path) => Path.GetExtension(path).ToLowerInvariant();
        // A project wins over everything else: the first .lanvorio path opens, and the other paths
        // are not imported.
        if (paths.FirstOrDefault(p => Extension(p) == ".lanvorio") is { } project)
        {
            await OpenProjectPathAsync(project);
            return;
        }
        // Zips go to model import unless IsModArchive finds mod files in them. The groups that
        // follow are each awaited in turn: models, then sounds, then decals.
        var models = paths.Where(p => ModelImporter.Extensions.Contains(Extension(p)) || Extension(p) == ".zip" && !IsModArchive(p)).ToArray();
        if (models.Length > 0)
            await ImportModelsAsync(models, null, models.Length == 1);
        var sounds = paths.Where(AudioFiles.IsAudio).ToArray();
        if (sounds.Length > 0)
            await ImportSoundsAsync(s, sounds);
        var decals = paths.Where(p => Extension(p) == ".png").ToArray();
        if (decals.Length > 0)
            await ImportDecalsAsync(s, decals);
        // A path is imported as a world when it is a folder, has a world extension other than
        // .zip, or is a mod zip. Each world import starts with preview set.
        foreach (var world in paths.Where(p => Directory.Exists(p) || WorldImportFiles.Extensions.Contains(Extension(p)) && Extension(p) != ".zip" || IsModArchive(p)))
            ImportWorld(world, preview: true);
    }

    /// <summary>A zip that carries a mod (its archive/pc/mod files) rather than a 3D model.</summary>
    private static bool IsModArchive(string path)
    {
        // Only .zip files, in any case, are opened.
        if (!Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            // Only entry names are checked, for an .archive or .xl ending. A file that is not a
            // valid zip counts as no mod; other errors reach OnRootDrop's catch.
            using var zip = System.IO.Compression.ZipFile.OpenRead(path);
            return zip.Entries.Any(entry => entry.FullName.EndsWith(".archive", StringComparison.OrdinalIgnoreCase)
                || entry.FullName.EndsWith(".xl", StringComparison.OrdinalIgnoreCase));
        }
        catch (InvalidDataException) { return false; }
    }

    // ── keys over the viewport ──

    private void OnViewportKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // A repeat of a flying key is swallowed when QuietInput.Repeat returns true. With no
        // controller the key stays unhandled.
        if (Controller is not { } v || IsHeldKey(e.Key) && QuietInput.Repeat(e.Key, down: true))
        {
            e.Handled = Controller is not null;
            return;
        }
        // VirtualKey.Menu is the Alt key.
        bool shift = IsDown(VirtualKey.Shift), control = IsDown(VirtualKey.Control), alt = IsDown(VirtualKey.Menu);
        // The handlers run in order and the first to handle the key wins: the controller, then
        // OnBlenderKey, then the bound shortcuts.
        e.Handled = v.KeyDown(e.Key, shift, control, alt) || OnBlenderKey(e.Key, ctrl: control) || RunShortcut(v, e.Key, shift, control, alt);
    }

    private void OnViewportKeyUp(object sender, KeyRoutedEventArgs e)
    {
        // The key-up always reaches QuietInput, even without a controller, so its repeat state for
        // that key is cleared.
        QuietInput.Repeat(e.Key, down: false);
        Controller?.KeyUp(e.Key, IsDown(VirtualKey.Shift), IsDown(VirtualKey.Control), IsDown(VirtualKey.Menu));
    }

    /// <summary>Keys whose repeats mean nothing more than the first press: the flying keys.</summary>
    private static bool IsHeldKey(VirtualKey key) => key is VirtualKey.W or VirtualKey.A or VirtualKey.S or VirtualKey.D or VirtualKey.Q or VirtualKey.E;

    /// <summary>
    /// The modifier state is read from the current thread's keyboard at the time of the event.
    /// </summary>
    private static bool IsDown(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>Runs the action the settings bind to <paramref name="key"/> (see StudioSettings.DefaultShortcuts).</summary>
    private bool RunShortcut(ViewportController v, VirtualKey key, bool shift, bool control, bool alt)
    {
        // Any chord with Ctrl is left to other handlers; single-key shortcuts never fire with Ctrl
        // held.
        if (control)
            return false;
        // Actions are scanned in DefaultShortcuts order, and the first whose bound key (custom or
        // default, through KeyFor) parses to this key is taken. If two actions share a key, the
        // earlier one wins.
        string? action = StudioSettings.DefaultShortcuts.Select(d => d.Action)
            .FirstOrDefault(a => Enum.TryParse(Settings.KeyFor(a), out VirtualKey bound) && bound == key);
        if (action is null)
            return false;
        var s = v.Session;
        // The tool actions carry the tools' own names.
        if (Enum.TryParse(action, out EditorTool tool))
        {
            SetTool(tool);
            return true;
        }
        switch (action)
        {
            case "Focus": s.FrameSelection(); break;
            case "Delete": s.DeleteSelected(); break;
            case "Drop": s.DropSelectedToGround(); break;
            case "ToggleWalk": SetNavigation(Settings.Navigation == NavigationMode.Fly ? NavigationMode.Walk : NavigationMode.Fly); break;
            case "Deselect": s.Select(null); break;
            // The guards are tried top to bottom: Alt+Hide reveals all, Shift+Hide toggles
            // isolation and plain Hide hides the selection. With both Alt and Shift held, Alt
            // wins.
            case "Hide" when alt: s.RevealAll(); break;
            case "Hide" when shift: s.ToggleIsolation(); break;
            case "Hide": s.HideSelected(); break;
            case "Lock" when alt: s.UnlockAll(); break;
            case "Lock": s.ToggleLockSelected(); break;
            case "Radial": RadialAutomation("open", null, null, null); break;
            case "MeshEdit": s.BeginMeshEditing(); break;
            // An action with no case leaves the key unhandled and writes no breadcrumb.
            default: return false;
        }
        App.Breadcrumb("Shortcut " + action);
        return true;
    }

    /// <summary>The viewport's size in pixels, the space the bridge's pixel positions are in.</summary>
    internal Vector2 ViewportPixels() => Controller?.ViewportPixels
        ?? new Vector2((float)(Viewport.ActualWidth * Viewport.CompositionScaleX), (float)(Viewport.ActualHeight * Viewport.CompositionScaleY));

    // ── the interface language ──

    /// <summary>Fills the Help menu's and the home screen's language lists from Loc.Languages.</summary>
    private void FillLanguageMenus()
    {
        // The home language button shows the name of the language currently running.
        HomeLanguageText.Text = Loc.Languages.First(l => l.Code == Loc.Code).Name;
        LanguageMenu.Items.Clear();
        HomeLanguageMenu.Items.Clear();
        // An "auto" entry is put first in both menus. Choosing it stores "auto" as the language
        // setting.
        var auto = new Loc.Language("auto", Loc.T("Same as Windows"), "");
        foreach (var language in Loc.Languages.Prepend(auto))
        {
            // Each language gets a separate item in each menu, since one element can have only one
            // parent. All items share the "Language" radio group.
            foreach (var menu in new IList<MenuFlyoutItemBase>[] { LanguageMenu.Items, HomeLanguageMenu.Items })
            {
                // The checked item is the one whose code equals Settings.Language.
                var item = new RadioMenuFlyoutItem { Text = language.Name, GroupName = "Language", Tag = language.Code, IsChecked = Settings.Language == language.Code };
                item.Click += OnLanguageChosen;
                menu.Add(item);
            }
        }
    }

    /// <summary>Keeps the chosen language in the settings; the interface switches at the next start.</summary>
    private async void OnLanguageChosen(object sender, RoutedEventArgs e)
    {
        // Choosing the language already stored does nothing.
        if (sender is not MenuFlyoutItem { Tag: string code } || code == Settings.Language)
            return;
        Settings.Language = code;
        Settings.Save();
        // The menus are rebuilt so both show the new check.
        FillLanguageMenus();
        App.Breadcrumb("Language " + code);
        // The message appears only when the resolved code differs from the running language.
        // Choosing "auto" when it resolves to the current language saves silently.
        if (Loc.Resolve(code) != Loc.Code)
            await ShowMessageAsync(Loc.T("Language"), Loc.T("The new language applies the next time LANVORIO Studio starts."));
    }

    // ── shortcuts and the controls help ──

    private void OnShortcuts(object sender, RoutedEventArgs e) => _ = ShowShortcutsAsync("Shortcuts", null);

    private void OnShowControls(object sender, RoutedEventArgs e) => _ = ShowShortcutsAsync("Controls", null);

    /// <summary>Opens the shortcuts dialog at a section (Shortcuts or Controls), its list filtered by <paramref name="search"/>.</summary>
    internal void ShowShortcutsForAutomation(string? section, string? search) => _ = ShowShortcutsAsync(section ?? "Shortcuts", search);

    /// <summary>
    /// Both columns hold English texts, which are translated through Loc.T only when shown.
    /// </summary>
    private static readonly (string Gesture, string What)[] MouseControls =
    [
        ("Left click", "Select (Shift adds, Ctrl toggles)"),
        ("Left drag", "Select in a rectangle; with a transform tool, move the selection"),
        ("Right drag", "Look around; W A S D Q E fly while it is held"),
        ("Middle drag", "Pan the view"),
        ("Wheel", "Change the flying speed"),
        ("Ctrl + wheel", "Zoom (field of view)"),
        ("Double click", "Frame the object under the pointer"),
    ];

    private async Task ShowShortcutsAsync(string section, string? search)
    {
        var pivot = new Pivot();
        var keys = new StackPanel { Spacing = 4 };
        var filter = new TextBox { PlaceholderText = Loc.T("Search"), Text = search ?? "", Margin = new Thickness(0, 0, 0, 8) };
        var reset = new Button { Content = Loc.T("Restore the defaults"), Margin = new Thickness(0, 8, 0, 0) };
        // Fill rebuilds the rows, keeping those whose translated description or action name
        // contains the filter, ignoring case. An empty filter keeps them all.
        void Fill()
        {
            keys.Children.Clear();
            foreach (var (action, description, _) in StudioSettings.DefaultShortcuts)
            {
                if (filter.Text.Length > 0 && !Loc.T(description).Contains(filter.Text, StringComparison.OrdinalIgnoreCase)
                    && !action.Contains(filter.Text, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The Tag carries the action name, which Rebind reads back.
                var chord = new TextBox { Text = Settings.KeyFor(action), Width = 120, Tag = action };
                // A binding is applied when its box loses the focus or when Enter is pressed in
                // it.
                chord.LostFocus += (_, _) => Rebind(chord);
                chord.KeyDown += (_, k) => { if (k.Key == VirtualKey.Enter) Rebind(chord); };
                var row = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
                row.Children.Add(new TextBlock { Text = Loc.T(description), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
                Grid.SetColumn(chord, 1);
                row.Children.Add(chord);
                keys.Children.Add(row);
            }
        }
        void Rebind(TextBox chord)
        {
            string action = (string)chord.Tag;
            // The text is parsed as a VirtualKey name, ignoring case, so "f5" gives F5. An
            // unparsable entry, or None, puts back the current binding.
            if (!Enum.TryParse(chord.Text.Trim(), true, out VirtualKey key) || key == VirtualKey.None)
            {
                chord.Text = Settings.KeyFor(action);
                return;
            }
            string text = key.ToString();
            string fallback = StudioSettings.DefaultShortcuts.First(d => d.Action == action).Chord;
            // A key equal to the default is removed from the overrides, so Settings.Shortcuts
            // holds only real changes. For example, rebinding an action to its own default deletes
            // its entry.
            if (text == fallback) Settings.Shortcuts.Remove(action);
            else Settings.Shortcuts[action] = text;
            chord.Text = text;
            Settings.Save();
        }
        filter.TextChanged += (_, _) => Fill();
        // Restoring clears every override, saves and redraws the list with the defaults.
        reset.Click += (_, _) => { Settings.Shortcuts.Clear(); Settings.Save(); Fill(); };
        Fill();
        pivot.Items.Add(new PivotItem
        {
            Header = Loc.T("Shortcuts"),
            Tag = "Shortcuts",
            Content = new StackPanel { Children = { filter, new ScrollViewer { MaxHeight = 420, Content = keys }, reset } },
        });
        var mouse = new StackPanel { Spacing = 6 };
        foreach (var (gesture, what) in MouseControls)
            mouse.Children.Add(new TextBlock { Text = Loc.T(gesture) + " — " + Loc.T(what), TextWrapping = TextWrapping.Wrap });
        pivot.Items.Add(new PivotItem { Header = Loc.T("Controls"), Tag = "Controls", Content = new ScrollViewer { MaxHeight = 460, Content = mouse } });
        // The section is matched by Tag, ignoring case. An unknown section opens the first pivot
        // item, Shortcuts.
        pivot.SelectedItem = pivot.Items.OfType<PivotItem>().FirstOrDefault(p => string.Equals((string)p.Tag, section, StringComparison.OrdinalIgnoreCase)) ?? pivot.Items[0];
        App.Breadcrumb("Shortcuts shown: " + section);
        await ShowShellDialogAsync(new ContentDialog { Title = Loc.T("Keyboard and mouse"), Content = pivot, CloseButtonText = Loc.T("Close") });
    }

    // ── the main menu, as the bridge's "menus" sees and opens it ──

    /// <summary>
    /// Opens the main menu named <paramref name="name"/> (its title, English or translated) and, when given, its
    /// submenu <paramref name="sub"/>; with no name, closes every open menu. False when no such menu exists.
    /// </summary>
    internal async Task<bool> OpenMenuAsync(string? name, string? sub)
    {
        // Open dialogs and popups are closed first, so a null name simply closes everything.
        CloseDialogs();
        if (name is null)
            return true;
        // A title matches as shown or by its English original through Loc.Original, ignoring case
        // either way.
        var top = MainMenu.Items.FirstOrDefault(m => MenuNamed(m.Title, name));
        if (top is null)
            return false;
        if (!await ExpandAsync(top))
            return false;
        if (sub is null)
            return true;
        // Only submenus (MenuFlyoutSubItem) are searched. A plain item with that text gives false.
        return top.Items.OfType<MenuFlyoutSubItem>().FirstOrDefault(i => MenuNamed(i.Text, sub)) is { } item && await ExpandAsync(item);
    }

    /// <summary>Opens a menu or submenu as a screen reader would, through its automation peer, and lets it show.</summary>
    private static async Task<bool> ExpandAsync(UIElement menu)
    {
        // The menu is opened through the automation peer's ExpandCollapse pattern. An element
        // without that pattern gives false.
        if (FrameworkElementAutomationPeer.CreatePeerForElement(menu)?.GetPattern(PatternInterface.ExpandCollapse) is not IExpandCollapseProvider expand)
            return false;
        expand.Expand();
        // The 150 ms wait lets the menu show before the caller goes on, for example to open a
        // submenu inside it.
        await Task.Delay(150);
        return true;
    }

    private static bool MenuNamed(string shown, string name)
        => string.Equals(shown, name, StringComparison.OrdinalIgnoreCase) || string.Equals(Loc.Original(shown), name, StringComparison.OrdinalIgnoreCase);

    /// <summary>The main menu as a tree of titles, items, their check state and whether they can be used.</summary>
    internal object MenuTree() => MainMenu.Items.Select(top => new { title = top.Title, items = top.Items.Select(MenuEntry).ToArray() }).ToArray();

    /// <summary>
    /// ToggleMenuFlyoutItem derives from MenuFlyoutItem, so it must be tested before the plain
    /// case. Anything else, such as a separator, is reported as a separator.
    /// </summary>
    private static object MenuEntry(MenuFlyoutItemBase item) => item switch
    {
        MenuFlyoutSubItem sub => new { text = sub.Text, enabled = sub.IsEnabled, items = sub.Items.Select(MenuEntry).ToArray() },
        ToggleMenuFlyoutItem toggle => new { text = toggle.Text, enabled = toggle.IsEnabled, @checked = (bool?)toggle.IsChecked },
        MenuFlyoutItem plain => new { text = plain.Text, enabled = plain.IsEnabled },
        _ => new { separator = true },
    };
}
