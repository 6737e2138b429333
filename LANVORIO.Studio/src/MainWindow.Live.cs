/*
 * Connects this window to one live collaboration session and keeps the Live panel in step with it.
 * The panel buttons, the menu items and the scripting bridge's CollabUi all call the same jobs:
 * start, join, leave, close and change settings. From the handlers, each job runs through
 * RunCollab, so server and network failures land in the status bar and the panel is refreshed
 * afterwards. EnterLive stores the current LiveProject in _live, subscribes to its events and
 * starts a 200 ms timer, and DropLive undoes those steps. Everything else reads _live, so a
 * session must be entered before its settings or members can change. Each tick sends this camera,
 * selection and tool as presence and turns the others' presence into CollabPeer values for the
 * viewport.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Numerics;
using System.Text.Json;
using LANVORIO.Collab;
using LANVORIO.Collab.Client;
using LANVORIO.Core;
using LANVORIO.Studio.Viewport;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

/// <summary>Live collaboration: hosting and joining a session on the collaboration server through
/// <see cref="LiveProject"/>, its people, chat and settings in the Live panel, and the others' cameras and
/// selections handed to the viewport as <see cref="CollabPeer"/>s.</summary>
public sealed partial class MainWindow
{
    /// <summary>The colours peers are told apart by, chosen from their participant id.</summary>
    private static readonly Vector4[] PeerColors =
    [
        new(0.36f, 0.95f, 0.56f, 1f), new(1f, 0.72f, 0.3f, 1f), new(0.62f, 0.45f, 1f, 1f), new(1f, 0.45f, 0.7f, 1f),
        new(0.13f, 0.89f, 0.95f, 1f), new(0.95f, 0.9f, 0.3f, 1f), new(1f, 0.4f, 0.4f, 1f), new(0.5f, 0.7f, 1f, 1f),
    ];

    /// <summary>
    /// The one session this window is in, or null when idle; EnterLive sets it and DropLive clears
    /// it first, so a second DropLive does nothing.
    /// </summary>
    private LiveProject? _live;
    /// <summary>Why the last session ended, for the panel and the bridge once it is gone.</summary>
    private string? _liveEnded;
    /// <summary>
    /// Created on the first EnterLive and reused for every later session; DropLive only stops it
    /// and never discards it.
    /// </summary>
    private DispatcherQueueTimer? _liveTimer;
    /// <summary>
    /// The last selection sent to the session, as the ids joined with newline characters; EnterLive
    /// resets it to null so the first tick always sends the selection.
    /// </summary>
    private string? _liveSelection;
    /// <summary>
    /// The last keys the people rows and the chat list were built from; null makes the next refresh
    /// rebuild them.
    /// </summary>
    private object? _livePeopleKey, _liveChatKey;
    /// <summary>True while the panel's settings are set from the session, so their handlers change nothing.</summary>
    private bool _refreshingLive;

    // ── the tree ──

    /// <summary>The Live tab: start or join when idle; the session's people, chat, settings and saving when in one.</summary>
    private ScrollViewer BuildLivePanel()
    {
        var stack = new StackPanel { Spacing = 10, Padding = new Thickness(16, 12, 16, 16) };
        // The state row and the caption under it sit outside both groups, so they show whether or
        // not a session is running.
        stack.Children.Add(Parts.Row(
            Wire(102, new Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center, Fill = Parts.Brush("TextTertiaryBrush") }),
            Wire(103, new TextBlock { Text = Loc.T("Not in a live session"), FontWeight = FontWeights.SemiBold })));
        stack.Children.Add(Wire(89, new TextBlock { Style = Parts.Resource<Style>("CaptionStyle"), TextWrapping = TextWrapping.Wrap }));

        // The choices offered while no session is running.
        var idle = Wire(90, new StackPanel { Spacing = 8 });
        idle.Children.Add(Wire(97, new TextBlock
        {
            Style = Parts.Resource<Style>("HintStyle"),
            TextWrapping = TextWrapping.Wrap,
            Text = Loc.T("Sign in to start or join a live session, and to keep this world in the cloud."),
        }));
        idle.Children.Add(Wire(100, new Button { Content = Loc.T("Start a live session"), Style = Parts.Resource<Style>("AccentButtonStyle"), HorizontalAlignment = HorizontalAlignment.Stretch }));
        idle.Children.Add(Wire(101, new Button { Content = Loc.T("Join with an invitation code…"), HorizontalAlignment = HorizontalAlignment.Stretch }));
        idle.Children.Add(Parts.Text("Worlds in the cloud", "CaptionStyle"));
        idle.Children.Add(Parts.Columns(
            Wire(98, new Button { Content = Loc.T("Share this world…"), HorizontalAlignment = HorizontalAlignment.Stretch }),
            Wire(99, new Button { Content = Loc.T("Open from the cloud…"), HorizontalAlignment = HorizontalAlignment.Stretch })));
        idle.Children.Add(Wire(96, new HyperlinkButton { Content = Loc.T("Open a world someone shared with you…") }));
        stack.Children.Add(idle);

        // Starts collapsed, so a new window shows only the idle choices until a session is
        // entered.
        var active = Wire(91, new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed });
        active.Children.Add(Wire(92, new TextBlock { TextWrapping = TextWrapping.Wrap }));
        // The invitation code shows in a monospaced font inside a button, whose tooltip offers to
        // copy it.
        var code = Wire(93, new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = Parts.Row(new FontIcon { Glyph = "\uE8C8", FontSize = 14 },
                Wire(95, new TextBlock { FontFamily = Parts.Resource<FontFamily>("MonoFont"), FontSize = 16, VerticalAlignment = VerticalAlignment.Center })),
        });
        ToolTipService.SetToolTip(code, Loc.T("Copy the invitation code"));
        active.Children.Add(code);
        active.Children.Add(Parts.Columns(
            Wire(94, new Button { Content = Loc.T("Leave"), HorizontalAlignment = HorizontalAlignment.Stretch }),
            Wire(76, new Button { Content = Loc.T("Close for everyone"), HorizontalAlignment = HorizontalAlignment.Stretch })));

        active.Children.Add(Parts.Section(this, 70, "People", Wire(88, new StackPanel { Spacing = 4 })));

        // The chat is a height-capped scroller holding an empty-chat hint and the message list,
        // with the entry box and send button in a row beneath it.
        var chatBody = new StackPanel { Spacing = 4 };
        chatBody.Children.Add(Wire(84, new TextBlock { Text = Loc.T("No messages yet."), Style = Parts.Resource<Style>("HintStyle") }));
        chatBody.Children.Add(Wire(87, new StackPanel { Spacing = 6 }));
        // The box itself caps a message at 2000 characters.
        var chatBox = Wire(85, new TextBox { PlaceholderText = Loc.T("Write to everyone"), MaxLength = 2000 });
        var send = Wire(86, new Button { Content = new FontIcon { Glyph = "\uE724", FontSize = 14 } });
        ToolTipService.SetToolTip(send, Loc.T("Send"));
        // The box takes the remaining width and the send button sizes to its content in the second
        // column.
        var chatRow = new Grid { ColumnSpacing = 6, ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        chatRow.Children.Add(chatBox);
        Grid.SetColumn(send, 1);
        chatRow.Children.Add(send);
        active.Children.Add(Parts.Section(this, 71, "Chat", Wire(83, new ScrollViewer { MaxHeight = 260, Content = chatBody }), chatRow));

        // Index 0 stands for editor and 1 for viewer, the mapping that OnLiveDefaultRole and
        // RefreshLive both rely on.
        var roles = Wire(79, Parts.Combo("New people join as", [Loc.T("Editors"), Loc.T("Viewers")]));
        // Accepts 0 to 100 in steps of 1, and 0 is read as no limit.
        var max = Wire(80, Parts.Number("Most people at once (0: no limit)", 0, 100, 1));
        active.Children.Add(Parts.Section(this, 72, "Session settings",
            roles,
            Wire(78, new ToggleSwitch { Header = Loc.T("Locked: no one new can join") }),
            max,
            Parts.Columns(
                Wire(81, new Button { Content = Loc.T("Password…"), HorizontalAlignment = HorizontalAlignment.Stretch }),
                Wire(82, new Button { Content = Loc.T("Banned people…"), HorizontalAlignment = HorizontalAlignment.Stretch }))));

        active.Children.Add(Parts.Section(this, 73, "Keep this world",
            Wire(77, new TextBlock { Style = Parts.Resource<Style>("HintStyle"), TextWrapping = TextWrapping.Wrap }),
            Parts.Columns(
                Wire(74, new Button { Content = Loc.T("Save to the cloud"), HorizontalAlignment = HorizontalAlignment.Stretch }),
                Wire(75, new Button { Content = Loc.T("Save as…"), HorizontalAlignment = HorizontalAlignment.Stretch }))));
        stack.Children.Add(active);

        // The session goes with the window: the others see this member leave rather than time out.
        Closed += (_, _) => DropLive(null);
        return Wire(69, new ScrollViewer { Content = stack });
    }

    // ── handlers ──

    private void OnCollabButton(object sender, RoutedEventArgs e) => ShowLivePanel();

    /// <summary>
    /// Passes the people section as the target only while a session is running; when idle it passes
    /// null.
    /// </summary>
    private void ShowLivePanel() => ShowSection("Live", _live is null ? null : LivePeopleSection);

    private void OnStartSession(object sender, RoutedEventArgs e) => RunCollab(async () =>
    {
        // Reads SignedIn before any dialog opens, so whatever that getter does without an account
        // happens before anything is typed.
        _ = SignedIn;
        var password = new PasswordBox { Header = Loc.T("Password (optional)") };
        var role = Parts.Combo("New people join as", [Loc.T("Editors"), Loc.T("Viewers")]);
        role.SelectedIndex = 0;
        // An empty password box sends null, and only the second role entry maps to viewer;
        // anything else hosts with editor.
        if (await Parts.Ask(this, "Start a live session", Parts.Stack(Parts.Text("Others join this world with the invitation code and edit it with you."), role, password), "Start"))
            await StartLiveAsync(password.Password.Length > 0 ? password.Password : null, role.SelectedIndex == 1 ? "viewer" : "editor");
    }, "The live session could not start: {0}");

    private void OnJoinSession(object sender, RoutedEventArgs e) => RunCollab(async () =>
    {
        // Prefilled with the last code joined successfully, which JoinLiveAsync saves; the box
        // upper-cases what is typed.
        var code = new TextBox { Header = Loc.T("Invitation code"), Text = Settings.LastSessionCode ?? "", CharacterCasing = CharacterCasing.Upper };
        var password = new PasswordBox { Header = Loc.T("Password, if the session has one") };
        // A cancelled dialog, or a code that is only spaces, joins nothing.
        if (await Parts.Ask(this, "Join a live session", Parts.Stack(Parts.Text("Joining opens the session's world in place of this one; unsaved work goes to recovery."), code, password), "Join")
            && code.Text.Trim().Length > 0)
            await JoinLiveAsync(code.Text, password.Password.Length > 0 ? password.Password : null);
    }, "Could not join the session: {0}");

    private void OnLeaveSession(object sender, RoutedEventArgs e) => RunCollab(LeaveLiveAsync, "Could not leave the session: {0}");

    private void OnCloseSession(object sender, RoutedEventArgs e) => RunCollab(async () =>
    {
        // Closing needs an explicit yes, because it sends everyone out, not only this member.
        if (await Parts.AskYes(this, "Close the session for everyone?", Loc.T("Everyone in it is sent out. Each keeps their copy of the world."), "Close the session", ContentDialogButton.Primary))
            await CloseLiveAsync();
    }, "Could not close the session: {0}");

    /// <summary>
    /// The pattern is {0} alone, so only the error's own message shows.
    /// </summary>
    private void OnCopyInvitation(object sender, RoutedEventArgs e) => RunCollab(() => { CopyInvitation(); return Task.CompletedTask; }, "{0}");

    private void OnLiveChatSend(object sender, RoutedEventArgs e) => SendLiveChat();

    private void OnLiveChatKey(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter sends; marking the key handled stops it from going any further.
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;
        SendLiveChat();
    }

    private void SendLiveChat()
    {
        // Text that is only whitespace is not sent, but other text goes as typed, untrimmed, and
        // the box is cleared only after a send.
        if (_live is not { } live || LiveChatBox.Text.Trim().Length == 0) return;
        live.SendChat(LiveChatBox.Text);
        LiveChatBox.Text = "";
    }

    private void OnLiveDefaultRole(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the change while RefreshLive sets the box from the session, and when the
        // selection is cleared to -1.
        if (_refreshingLive || LiveDefaultRoleBox.SelectedIndex < 0) return;
        RunCollab(() => UpdateLiveSettingsAsync(new SessionSettingsRequest(DefaultRole: LiveDefaultRoleBox.SelectedIndex == 1 ? "viewer" : "editor")),
            "The session's settings could not be changed: {0}");
    }

    private void OnLiveLocked(object sender, RoutedEventArgs e)
    {
        if (_refreshingLive) return;
        // Each settings handler sends a request with only its own field set.
        RunCollab(() => UpdateLiveSettingsAsync(new SessionSettingsRequest(Locked: LiveLockedSwitch.IsOn)), "The session's settings could not be changed: {0}");
    }

    private void OnLiveMaxParticipants(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_refreshingLive) return;
        // An emptied box (NaN) means no limit.
        int most = double.IsNaN(args.NewValue) ? 0 : (int)Math.Round(args.NewValue);
        // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
        RunCollab(() => UpdateLiveSettingsAsync(new SessionSettingsRequest(MaxParticipants: most)), "The session's settings could not be changed: {0}");
    }

    private void OnLivePassword(object sender, RoutedEventArgs e) => RunCollab(async () =>
    {
        // The dialog sends the box as typed, so an empty box sends an empty string, which its
        // header calls no password.
        if (_live is not { } live) return;
        var box = new PasswordBox { Header = Loc.T("New password; leave it empty for none") };
        if (await Parts.Ask(this, "Session password",
                Parts.Stack(Parts.Text(live.Session.HasPassword ? "The session has a password. People already in it stay." : "The session has no password."), box), "Set"))
            await UpdateLiveSettingsAsync(new SessionSettingsRequest(Password: box.Password));
    }, "The password could not be changed: {0}");

    private void OnLiveBans(object sender, RoutedEventArgs e) => RunCollab(async () =>
    {
        if (_live is not { } live) return;
        // The list is fetched once each time the dialog opens.
        BanInfo[] bans = await SignedIn.BansAsync(live.Code);
        var list = Parts.Stack();
        if (bans.Length == 0)
            list.Children.Add(Parts.Hint("No one is banned from this session."));
        foreach (BanInfo ban in bans)
        {
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
            row.Children.Add(new TextBlock { Text = ban.DisplayName, VerticalAlignment = VerticalAlignment.Center });
            var allow = new Button { Content = Loc.T("Let back in") };
            // Each button keeps its own ban. A successful unban only disables that button and does
            // not reload the list, while a failed one leaves it enabled.
            allow.Click += (_, _) => RunCollab(async () =>
            {
                await SignedIn.UnbanAsync(live.Code, ban.AccountId);
                allow.IsEnabled = false;
            }, "Could not let them back in: {0}");
            Grid.SetColumn(allow, 1);
            row.Children.Add(allow);
            list.Children.Add(row);
        }
        // The dialog has only a close button, and the unban buttons act while it stays open.
        await ShowShellDialogAsync(new ContentDialog { Title = Loc.T("Banned people"), Content = list, CloseButtonText = Loc.T("Close") });
    }, "The banned people could not be listed: {0}");

    /// <summary>Runs a collaboration job from a handler: what the server or the network refuses shows in the status bar.</summary>
    private async void RunCollab(Func<Task> job, string failure)
    {
        // Exceptions outside IsCollabFailure's list are not caught here, and RefreshLive then does
        // not run. Caught ones fill the failure pattern and become the session's error, and are
        // dropped when there is no studio session.
        try
        {
            await job();
        }
        catch (Exception error) when (IsCollabFailure(error))
        {
            if (Controller?.Session is { } s)
                s.Error = Loc.F(failure, error.Message);
        }
        // Runs after success and after a caught failure alike, so the panel shows whatever state
        // the job left behind.
        RefreshLive();
    }

    /// <summary>
    /// InvalidOperationException is on the list because the jobs throw it for their own refusals,
    /// such as already being in a session or not owning it, which then read as status messages.
    /// </summary>
    private static bool IsCollabFailure(Exception error) => error is CollabApiException or HttpRequestException or WebSocketException
        or InvalidOperationException or InvalidDataException or IOException or JsonException or UriFormatException or OperationCanceledException;

    // ── the jobs, shared by the handlers and the bridge's "collab" ──

    /// <summary>Hosts this world as a new session; the world's cloud project, when it has one, is named as the session's world.</summary>
    private async Task StartLiveAsync(string? password, string defaultRole)
    {
        // Does nothing without an open studio session. The SignedIn read and the already-live
        // check both come before any network call.
        if (Controller?.Session is not { } s) return;
        CollabClient client = SignedIn;
        if (_live is not null) throw new InvalidOperationException(Loc.T("Leave the live session first."));
        // The world id is found only when the project has a saved path listed in
        // Settings.CloudProjects; an unsaved or unlisted world hosts with null.
        Guid? world = s.ProjectPath is { } path && Settings.CloudProjects.TryGetValue(path, out Guid id) ? id : null;
        var request = new CreateSessionRequest(s.Document.Project.Name, world, password, defaultRole);
        LiveProject live = await LiveProject.HostAsync(client, request, s.Document, JsonProjectPackager.Instance, PostLive, s.BuildDocument);
        // Entered only after HostAsync returns, so a failed host leaves _live null.
        EnterLive(live);
        s.Status = Loc.F("Live session {0} started: give others the invitation code.", live.Code);
    }

    /// <summary>Joins by invitation code: the session's world replaces this one, and the session starts on it.</summary>
    private async Task JoinLiveAsync(string code, string? password)
    {
        if (Controller?.Session is not { } s) return;
        CollabClient client = SignedIn;
        // Both checks come before the join call, which trims the code and returns the session, its
        // world as project data, and the base sequence the world stands at.
        if (_live is not null) throw new InvalidOperationException(Loc.T("Leave the live session first."));
        (LiveProject live, ProjectData project, long baseSeq) = await LiveProject.JoinAsync(client, code.Trim(), password, JsonProjectPackager.Instance, PostLive, s.BuildDocument);
        // If the studio will not open the fetched world, the half-joined session is left and
        // disposed before the error is thrown, so _live stays null.
        if (!await s.OpenProjectDataAsync(project, Loc.F("Joined the live session {0}.", live.Code)))
        {
            await live.LeaveAsync();
            await live.DisposeAsync();
            // Uses the studio session's own error text when it set one, and a busy message
            // otherwise.
            throw new InvalidOperationException(s.Error.Length > 0 ? s.Error : Loc.T("The studio is busy: try again in a moment."));
        }
        // Started only once the fetched world is the open document, and handed baseSeq from the
        // join.
        live.Start(s.Document, baseSeq);
        // Saved so that the next join dialog is prefilled with this code.
        Settings.LastSessionCode = live.Code;
        Settings.Save();
        EnterLive(live);
        ShowHome(false);
    }

    private async Task LeaveLiveAsync()
    {
        // Leaving without a session does nothing. DropLive runs only after LeaveAsync returns, so
        // a failed leave keeps the session in place.
        if (_live is not { } live) return;
        await live.LeaveAsync();
        DropLive(Loc.T("You left the session."));
    }

    private async Task CloseLiveAsync()
    {
        if (_live is not { } live) return;
        // Checked here as well, because the bridge can ask too; in the panel, RefreshLive hides
        // the close button from non-owners.
        if (!live.IsOwner) throw new InvalidOperationException(Loc.T("Only the session's owner can close it."));
        await live.CloseAsync();
        DropLive(Loc.T("You closed the session."));
    }

    private void CopyInvitation()
    {
        // Throws instead of returning, so the bridge's copy action reports the failure.
        if (_live is not { } live) throw new InvalidOperationException(Loc.T("Not in a live session."));
        var package = new DataPackage();
        package.SetText(live.Code);
        Clipboard.SetContent(package);
        if (Controller?.Session is { } s)
            s.Status = Loc.F("Invitation code {0} copied.", live.Code);
    }

    private async Task UpdateLiveSettingsAsync(SessionSettingsRequest request)
    {
        if (_live is not { } live) throw new InvalidOperationException(Loc.T("Not in a live session."));
        await SignedIn.UpdateSessionAsync(live.Code, request);
    }

    /// <summary>The participant whose name is <paramref name="name"/>, for the bridge's member actions.</summary>
    private ParticipantInfo Member(LiveProject live, string? name) =>
        live.Participants.FirstOrDefault(p => string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException(Loc.F("No one named \"{0}\" is in the session.", name));

    /// <summary>The session's events reach the UI thread through here, as LiveProject asks of its caller.</summary>
    private void PostLive(Action action) => UiDispatch.Post(DispatcherQueue, Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, action);

    private void EnterLive(LiveProject live)
    {
        // Clears what a previous session left before subscribing, so stale keys or an old
        // selection cannot suppress the first refresh.
        _live = live;
        _liveEnded = null;
        _liveSelection = null;
        _livePeopleKey = _liveChatKey = null;
        live.Changed += OnLiveChanged;
        live.Notice += OnLiveNotice;
        live.DocumentReplaced += OnLiveDocumentReplaced;
        live.RemoteEdit += OnLiveRemoteEdit;
        // Lets the studio session ask who else holds the lock on an object id. The lambda keeps
        // this LiveProject, and DropLive clears it.
        if (Controller is { } v) v.Session.RemoteLockOwner = id => live.LockedByOther(id)?.DisplayName;
        if (_liveTimer is null)
        {
            _liveTimer = DispatcherQueue.CreateTimer();
            // 200 ms gives five presence updates a second.
            _liveTimer.Interval = TimeSpan.FromMilliseconds(200);
            UiDispatch.OnTick(_liveTimer, LiveTick);
        }
        _liveTimer.Start();
        App.Breadcrumb("Live session " + live.Code);
        RefreshLive();
    }

    /// <summary>Lets go of the session (it has ended or been left): the document stays as the session left it.</summary>
    private void DropLive(string? reason)
    {
        // _live is cleared before anything else, so handlers fired during teardown see no session
        // and a repeated call returns at once.
        if (_live is not { } live) return;
        _live = null;
        // An explicit reason wins; otherwise the session's own end reason is kept for the panel's
        // subtitle and LiveReport.
        _liveEnded = reason ?? live.EndReason;
        live.Changed -= OnLiveChanged;
        live.Notice -= OnLiveNotice;
        live.DocumentReplaced -= OnLiveDocumentReplaced;
        live.RemoteEdit -= OnLiveRemoteEdit;
        // Stopping the timer ends presence updates, and emptying the peers stops the viewport
        // drawing the others.
        _liveTimer?.Stop();
        Controller?.Ai.SetPeers([]);
        if (Controller is { } v) v.Session.RemoteLockOwner = null;
        // Disposal is started but not awaited, and its task is discarded.
        _ = live.DisposeAsync().AsTask();
        // Only an explicit reason, from leaving or closing here, reaches the status bar.
        if (reason is not null && Controller?.Session is { } s)
            s.Status = reason;
        RefreshLive();
    }

    private void OnLiveChanged()
    {
        // A session that reports Ended is dropped with its own end reason; any other change only
        // refreshes the panel.
        if (_live is { State: LiveState.Ended })
            DropLive(null);
        else
            RefreshLive();
    }

    private void OnLiveNotice(string notice)
    {
        // Notices go through Loc.T, so the session's fixed texts are localised here.
        if (Controller?.Session is { } s)
            s.Status = Loc.T(notice);
    }

    /// <summary>The session reloaded its world (a resync): the session shows the new document and fetches its sectors.</summary>
    private void OnLiveDocumentReplaced(EditorDocument document)
    {
        if (Controller?.Session is not { } s) return;
        // The project path is kept, so the window still points at the same file.
        s.ReplaceDocument(document, s.ProjectPath);
        // Fetching the sources is not awaited.
        _ = s.RestoreSourcesAsync(document.Project.Sources.Keys);
    }

    /// <summary>Another member's edit may reach into sectors this studio has not loaded yet.</summary>
    private void OnLiveRemoteEdit(ProjectDelta delta)
    {
        // Asks again for every source the project lists; the delta itself is not looked at here.
        if (Controller?.Session is { } s)
            _ = s.RestoreSourcesAsync(s.Document.Project.Sources.Keys);
    }

    /// <summary>Five times a second: this camera and selection go to the others, theirs come to the viewport.</summary>
    private void LiveTick()
    {
        // Runs only while the session is fully Live, so nothing is sent while connecting or
        // reconnecting.
        if (_live is not { State: LiveState.Live } live || Controller is not { } v) return;
        var s = v.Session;
        Vector3 eye = Coordinates.ViewToGame(s.Camera.Eye);
        Vector3 forward = Vector3.Normalize(Coordinates.ViewToGame(s.Camera.Forward));
        string[] selected = s.SelectedIds.ToArray();
        // Heading is forward's angle in the game's horizontal plane, from +Y towards -X, kept in
        // 0–360. Forward (0,1,0) gives 0°. Forward (1,0,0) gives atan2(-1,0) = -90°, plus 360 =
        // 270°. Pitch is the asin of the up part, clamped because a normalised vector can land a
        // hair past ±1, where Asin would give NaN.
        live.UpdatePresence(new PresenceData([eye.X, eye.Y, eye.Z],
            (MathF.Atan2(-forward.X, forward.Y) * 180f / MathF.PI + 360f) % 360f,
            MathF.Asin(Math.Clamp(forward.Z, -1f, 1f)) * 180f / MathF.PI,
            selected, v.Tool.ToString()));
        // The objects this member selects are locked for it, asked again only when the selection changes.
        string selection = string.Join('\n', selected);
        // Comparing the joined string spares a request on every tick, though the same ids in
        // another order still count as a change.
        if (selection != _liveSelection)
        {
            _liveSelection = selection;
            live.SetSelection(selected);
        }
        // The peers are rebuilt on every tick from the latest presence.
        v.Ai.SetPeers(Peers(live, s));
        // The people list is checked on every tick because tools show in it; its key stops a
        // rebuild when nothing changed.
        RefreshLivePeople(live);
        RefreshCloudText();
    }

    /// <summary>The others as the viewport draws them: where they look from, what they have selected, what tool they hold.</summary>
    private static List<CollabPeer> Peers(LiveProject live, Session.StudioSession s)
    {
        var peers = new List<CollabPeer>();
        foreach (ParticipantInfo person in live.Participants)
        {
            // Skips this member, anyone without presence yet, and presence that is null or does
            // not parse.
            if (person.ParticipantId == live.You?.ParticipantId || !live.Presence.TryGetValue(person.ParticipantId, out JsonElement data)) continue;
            PresenceData? presence;
            try { presence = data.Deserialize<PresenceData>(CollabProtocol.Json); }
            catch (JsonException) { continue; }
            if (presence is null) continue;
            // A camera that is not exactly three numbers gives no eye position, but the peer is
            // still listed.
            Vector3? eye = presence.Camera is { Length: 3 } c ? new Vector3(c[0], c[1], c[2]) : null;
            float heading = presence.Heading * MathF.PI / 180f, pitch = presence.Pitch * MathF.PI / 180f;
            // Inverts LiveTick's angles: heading 90° with pitch 0 gives (-1, 0, 0), the direction
            // that produced 90°.
            var forward = new Vector3(-MathF.Sin(heading) * MathF.Cos(pitch), MathF.Cos(heading) * MathF.Cos(pitch), MathF.Sin(pitch));
            // A selected id becomes bounds only if this document has it as a ScenePlacement with
            // game bounds; other ids are dropped.
            var selection = (presence.Selection ?? []).Select(s.Document.TryGetObject).OfType<ScenePlacement>()
                .Select(s.GameBounds).OfType<Bounds3>().ToList();
            // The last argument marks a peer whose role cannot edit.
            peers.Add(new CollabPeer(person.ParticipantId, person.DisplayName, PeerColor(person.ParticipantId), eye, forward,
                selection, presence.Tool ?? "", !SessionRoles.CanEdit(person.Role)));
        }
        return peers;
    }

    /// <summary>A participant's colour, the same in every studio: it comes from the id's characters.</summary>
    private static Vector4 PeerColor(string participantId) =>
        PeerColors[participantId.Aggregate(0, (hash, c) => (hash * 31 + c) & 0x7fffffff) % PeerColors.Length];

    // ── the panel ──

    /// <summary>Brings the Live panel, the title bar's live button, the menus and the account card up to date with the session.</summary>
    private void RefreshLive()
    {
        // Reads _live once, so the whole refresh works on the same session.
        LiveProject? live = _live;
        bool active = live is not null;
        LiveIdle.Visibility = Parts.Shown(!active);
        LiveActive.Visibility = Parts.Shown(active);
        // The menu items that need a session follow the same flag.
        CopyInvitationMenu.IsEnabled = LeaveSessionMenu.IsEnabled = active;
        // The dot uses the success brush when Live and the warning brush while connecting or
        // reconnecting. Otherwise, including when idle, it uses the tertiary text brush.
        var stateBrush = Parts.Brush(live?.State switch
        {
            LiveState.Live => "SuccessBrush",
            LiveState.Connecting or LiveState.Reconnecting => "WarningBrush",
            _ => "TextTertiaryBrush",
        });
        LiveStateDot.Fill = CollabDot.Fill = stateBrush;
        CollabDot.Visibility = Parts.Shown(active);
        // In a session the label shows the code and the head count.
        CollabLabel.Text = live is null ? Loc.T("Live") : Loc.F("{0} · {1}", live.Code, live.Participants.Count);
        RefreshAccount();
        // When idle, the subtitle says why the last session ended, if one did.
        if (live is null)
        {
            LiveTitle.Text = Loc.T("Not in a live session");
            LiveSubtitle.Text = _liveEnded ?? Loc.T("Work on this world with others at the same time.");
            return;
        }

        LiveTitle.Text = live.Session.Name;
        // Pending edits are mentioned only while some are still on their way.
        LiveSubtitle.Text = live.State switch
        {
            LiveState.Connecting => Loc.T("Connecting…"),
            LiveState.Reconnecting => Loc.T("The connection dropped: reconnecting…"),
            _ => live.PendingEdits > 0 ? Loc.F("{0} people · {1} edits on their way", live.Participants.Count, live.PendingEdits)
                : Loc.F("{0} people", live.Participants.Count),
        };
        LiveRoleText.Text = live.IsOwner ? Loc.T("You own this session.")
            : live.CanEdit ? Loc.T("You can edit with the others.") : Loc.T("You are a viewer: you can watch and chat.");
        LiveCodeText.Text = live.Code;
        // Closing and the session settings are shown to the owner alone.
        LiveCloseButton.Visibility = Parts.Shown(live.IsOwner);
        LiveSettingsSection.Visibility = Parts.Shown(live.IsOwner);

        // Setting these controls raises their change handlers; the flag makes them return at once,
        // and finally clears it even if a setter throws.
        _refreshingLive = true;
        try
        {
            // A default role that can edit selects Editors (0); any other selects Viewers (1).
            LiveDefaultRoleBox.SelectedIndex = SessionRoles.CanEdit(live.Session.DefaultRole) ? 0 : 1;
            LiveLockedSwitch.IsOn = live.Session.Locked;
            LiveMaxBox.Value = live.Session.MaxParticipants;
        }
        finally { _refreshingLive = false; }

        RefreshLivePeople(live);
        RefreshLiveChat(live);
        RefreshCloudText();
    }

    /// <summary>One row per person: colour, name, role, the tool in hand; the owner gets their menu.</summary>
    private void RefreshLivePeople(LiveProject live)
    {
        // Sorted by join time, so rows keep their order as people come and go.
        var people = live.Participants.OrderBy(p => p.ConnectedAt).ToList();
        // The key lists id, role and tool for each person, then the owner flag, e.g.
        // "p1:owner:Move|p2:editor:" plus "True". A change in any of these rebuilds the rows, but
        // a name change alone does not.
        string key = string.Join('|', people.Select(p => $"{p.ParticipantId}:{p.Role}:{ToolOf(live, p)}")) + live.IsOwner;
        // ToolKeyChanged gets the stored key by reference; when it reports no change, the existing
        // rows stay.
        if (!ToolKeyChanged(ref _livePeopleKey, key)) return;
        LivePeople.Children.Clear();
        foreach (ParticipantInfo person in people)
        {
            bool you = person.ParticipantId == live.You?.ParticipantId;
            // The caption is the role, followed by the tool when the member holds one.
            string detail = RoleName(person.Role) + (ToolOf(live, person) is { Length: > 0 } tool ? " · " + tool : "");
            var row = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
            // PeerColor hashes the id by multiplying by 31 and adding each character, clearing the
            // sign bit each time. For "ab": 97, then 97·31+98 = 3105, and 3105 % 8 = 1 picks the
            // second colour. An empty id picks the first.
            row.Children.Add(new Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center, Fill = Parts.BrushOf(PeerColor(person.ParticipantId)) });
            var who = Parts.Stack(
                new TextBlock { Text = you ? Loc.F("{0} (you)", person.DisplayName) : person.DisplayName, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = detail, Style = Parts.Resource<Style>("CaptionStyle") });
            who.Spacing = 0;
            Grid.SetColumn(who, 1);
            row.Children.Add(who);
            // The menu goes only to the owner, and never on their own row or on another owner's.
            if (live.IsOwner && !you && person.Role != "owner")
            {
                var menu = new MenuFlyout();
                bool editor = SessionRoles.CanEdit(person.Role);
                // The role item flips the member between viewer and editor, depending on whether
                // they can edit now.
                menu.Items.Add(Parts.MenuItem(editor ? "Make a viewer" : "Let them edit",
                    (_, _) => RunCollab(() => SignedIn.SetRoleAsync(live.Code, person.AccountId, editor ? "viewer" : "editor"), "The role could not be changed: {0}")));
                // Removing and banning use the same call, differing only in the ban flag, with no
                // reason given.
                menu.Items.Add(Parts.MenuItem("Remove from the session",
                    (_, _) => RunCollab(() => SignedIn.KickAsync(live.Code, person.AccountId, false, null), "Could not remove them: {0}")));
                menu.Items.Add(Parts.MenuItem("Ban from the session",
                    (_, _) => RunCollab(() => SignedIn.KickAsync(live.Code, person.AccountId, true, null), "Could not ban them: {0}")));
                var more = new Button { Content = new FontIcon { Glyph = "\uE712", FontSize = 12 }, Style = Parts.Resource<Style>("IconButtonStyle"), Flyout = menu };
                Grid.SetColumn(more, 2);
                row.Children.Add(more);
            }
            LivePeople.Children.Add(row);
        }
    }

    /// <summary>
    /// Reads the tool straight from the raw presence JSON. Missing presence, a non-object or a
    /// missing or non-string tool gives an empty string.
    /// </summary>
    private static string ToolOf(LiveProject live, ParticipantInfo person) =>
        live.Presence.TryGetValue(person.ParticipantId, out JsonElement data) && data.ValueKind == JsonValueKind.Object
        && data.TryGetProperty("tool", out JsonElement tool) && tool.ValueKind == JsonValueKind.String ? tool.GetString() ?? "" : "";

    /// <summary>
    /// Any role other than owner or editor, unknown ones included, shows as Viewer.
    /// </summary>
    private static string RoleName(string role) => role switch
    {
        "owner" => Loc.T("Owner"),
        "editor" => Loc.T("Editor"),
        _ => Loc.T("Viewer"),
    };

    private void RefreshLiveChat(LiveProject live)
    {
        IReadOnlyList<ChatPosted> chat = live.Chat;
        // The key is the message count with the last message's id, so a new message rebuilds the
        // list; for an empty chat the id part is 0.
        if (!ToolKeyChanged(ref _liveChatKey, (chat.Count, chat.Count == 0 ? 0 : chat[^1].Id))) return;
        LiveChatEmpty.Visibility = Parts.Shown(chat.Count == 0);
        LiveChatList.Children.Clear();
        foreach (ChatPosted posted in chat)
        {
            LiveChatList.Children.Add(Parts.Stack(
                new TextBlock
                {
                    Text = Loc.F("{0} · {1:t}", posted.DisplayName, posted.At.LocalDateTime),
                    Style = Parts.Resource<Style>("CaptionStyle"),
                    Foreground = Parts.BrushOf(PeerColor(posted.ParticipantId)),
                },
                new TextBlock { Text = posted.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true }));
        }
        // Layout is updated first so ScrollableHeight counts the new messages; then the view jumps
        // to the bottom without animation.
        LiveChatScroll.UpdateLayout();
        LiveChatScroll.ChangeView(null, LiveChatScroll.ScrollableHeight, null, true);
    }

    // ── the bridge ──

    /// <summary>The bridge's <c>collab</c>: the same jobs as the Live panel and menu, by "action" (state, host, join,
    /// leave, close, copy, chat, role, locked, max, password, bans, unban, member-role, kick, ban, share, open-shared, panel).</summary>
    internal async Task<object> CollabUi(JsonElement o)
    {
        // Returns a string property's value, and null for a missing or non-string one, so wrong
        // types fall back to the defaults or the errors below.
        static string? Text(JsonElement o, string key) => o.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // Throws for the actions that need a session when none is running.
        LiveProject Live() => _live ?? throw new InvalidOperationException(Loc.T("Not in a live session."));

        // A missing action means state: nothing runs, and the report comes back.
        switch (Text(o, "action") ?? "state")
        {
            case "state":
                break;
            case "host":
                // Without a role the host uses editor; a given role text is passed on unchecked.
                await StartLiveAsync(Text(o, "password"), Text(o, "role") ?? "editor");
                break;
            case "join":
                await JoinLiveAsync(Text(o, "code") ?? throw new ArgumentException("code: the session's invitation code."), Text(o, "password"));
                break;
            case "leave":
                await LeaveLiveAsync();
                break;
            case "close":
                await CloseLiveAsync();
                break;
            case "copy":
                CopyInvitation();
                break;
            case "chat":
                Live().SendChat(Text(o, "text") ?? throw new ArgumentException("text: the message."));
                break;
            case "role":
                await UpdateLiveSettingsAsync(new SessionSettingsRequest(DefaultRole: Text(o, "role") ?? throw new ArgumentException("role: editor or viewer.")));
                break;
            case "locked":
                // A missing value locks the session, and a present one that is not a boolean makes
                // GetBoolean throw.
                await UpdateLiveSettingsAsync(new SessionSettingsRequest(Locked: o.TryGetProperty("locked", out JsonElement locked) ? locked.GetBoolean() : true));
                break;
            case "max":
                // A missing max means 0, no limit.
                await UpdateLiveSettingsAsync(new SessionSettingsRequest(MaxParticipants: o.TryGetProperty("max", out JsonElement most) ? most.GetInt32() : 0));
                break;
            case "password":
                // A missing password clears it.
                await UpdateLiveSettingsAsync(new SessionSettingsRequest(Password: Text(o, "password") ?? ""));
                break;
            case "bans":
                // Returns the server's list straight away, skipping the refresh and the report.
                return new { ok = true, bans = await SignedIn.BansAsync(Live().Code) };
            case "unban":
            {
                string name = Text(o, "name") ?? throw new ArgumentException("name: who to let back in.");
                // Matches display names without regard to case, and the first match is let back
                // in.
                BanInfo ban = (await SignedIn.BansAsync(Live().Code)).FirstOrDefault(b => string.Equals(b.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException(Loc.F("No one named \"{0}\" is banned.", name));
                await SignedIn.UnbanAsync(Live().Code, ban.AccountId);
                break;
            }
            case "member-role":
                // Member finds the name among the present participants without regard to case, and
                // throws when none matches.
                await SignedIn.SetRoleAsync(Live().Code, Member(Live(), Text(o, "name")).AccountId, Text(o, "role") ?? throw new ArgumentException("role: editor or viewer."));
                break;
            case "kick":
            case "ban":
                // Kick and ban share one call. The ban flag is true only for the ban action, and
                // the reason is optional.
                await SignedIn.KickAsync(Live().Code, Member(Live(), Text(o, "name")).AccountId, Text(o, "action") == "ban", Text(o, "reason"));
                break;
            case "share":
                await ShareWorldAsync(Text(o, "name") ?? throw new ArgumentException("name: the account to share the world with."));
                break;
            case "open-shared":
                // The project text must parse as a Guid; Guid.Parse throws otherwise.
                await OpenFromCloudAsync(Guid.Parse(Text(o, "project") ?? throw new ArgumentException("project: the cloud project's id.")), null);
                break;
            case "panel":
                ShowLivePanel();
                break;
            default:
                throw new ArgumentException("action: state, host, join, leave, close, copy, chat, role, locked, max, password, bans, unban, member-role, kick, ban, share, open-shared or panel.");
        }
        // Every action that completes here refreshes the panel and answers with the full report.
        RefreshLive();
        return LiveReport();
    }

    private object LiveReport()
    {
        // Without a session, the report still says whether an account is signed in and why the
        // last session ended.
        if (_live is not { } live)
            return new { ok = true, active = false, signedIn = _account is not null, ended = _liveEnded };
        // Locks are given only as a count, and the chat as the last 20 messages with name and text
        // only.
        return new
        {
            ok = true,
            active = true,
            signedIn = true,
            state = live.State.ToString(),
            code = live.Code,
            name = live.Session.Name,
            world = live.WorldId,
            role = live.Role,
            owner = live.IsOwner,
            canEdit = live.CanEdit,
            seq = live.Seq,
            pending = live.PendingEdits,
            settings = new { defaultRole = live.Session.DefaultRole, locked = live.Session.Locked, maxParticipants = live.Session.MaxParticipants, hasPassword = live.Session.HasPassword },
            people = live.Participants.Select(p => new { name = p.DisplayName, role = p.Role, you = p.ParticipantId == live.You?.ParticipantId, tool = ToolOf(live, p) }).ToArray(),
            locks = live.Locks.Count,
            chat = live.Chat.TakeLast(20).Select(c => new { name = c.DisplayName, text = c.Text }).ToArray(),
            panel = LivePanel.Visibility == Visibility.Visible,
        };
    }
}
