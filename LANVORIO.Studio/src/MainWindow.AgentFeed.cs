/*
 * Keeps a list of at most 30 agent messages and shows each one as a bordered view in the feed's
 * message stack. FeedPost and FeedUpdate change a FeedMessage, rebuild its view through
 * DrawFeedMessage and then call RefreshFeed. RefreshFeed works out the header, the fold and the
 * collapsed line from the whole list. FeedClear empties the list and the stack together, and
 * FeedState turns the same list into an anonymous snapshot. The list, the next id, the unread
 * counter and the fold flag are shared by all of these. The stack's views must stay in the same
 * order as _feed, because trimming removes the view of _feed[0].
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

/// <summary>The agent feed: what AI agents tell the user through the bridge's <c>api.say</c>, shown over
/// the viewport's top right as messages with their steps and status; it collapses to its header and the newest line.</summary>
public sealed partial class MainWindow
{
    /// <summary>The most messages the feed keeps; older ones leave it (an update to one then fails).</summary>
    private const int FeedLimit = 30;

    /// <summary>
    /// Oldest first, in the same order as the views in the message stack, so FeedPost can trim
    /// index 0 from both and RefreshFeed can take the last entry as the newest.
    /// </summary>
    private readonly List<FeedMessage> _feed = [];
    /// <summary>
    /// Ids start at 1 and only grow, and FeedClear does not reset them. An update sent for a
    /// message that has left therefore finds nothing and returns false; it never reaches a newer
    /// message that took the old number.
    /// </summary>
    private int _feedNextId = 1;
    /// <summary>
    /// Counts posts and updates made while folded, not distinct messages: a post followed by two
    /// updates to it counts 3. Unfolding the feed and FeedClear reset it to 0.
    /// </summary>
    private int _feedUnread;
    /// <summary>
    /// Starts false, so the first message appears with the feed open and the unread counter stays
    /// at 0 until the user folds it.
    /// </summary>
    private bool _feedCollapsed;

    /// <summary>One message: who posted it, its kind, its text, its steps (with those done) and its status.</summary>
    private sealed class FeedMessage(int id, string agent, string kind, string text, string[] steps)
    {
        public int Id { get; } = id;
        public string Agent { get; } = agent;
        public string Kind { get; set; } = kind;
        public string Text { get; set; } = text;
        /// <summary>
        /// FeedUpdate can replace the steps and leave Done as it was. Done may then hold indices
        /// past the new list, but DrawFeedMessage and FeedState only ask about indices below
        /// Steps.Length, so those indices never show.
        /// </summary>
        public string[] Steps { get; set; } = steps;
        public HashSet<int> Done { get; set; } = [];
        public string? Status { get; set; }
        /// <summary>
        /// Local time when the message was created; an update does not move it.
        /// </summary>
        public DateTime At { get; } = DateTime.Now;
        /// <summary>
        /// Created once per message and kept for its whole life. DrawFeedMessage replaces only its
        /// brushes and Child, so an updated message keeps its place in the stack. Only the left
        /// edge has a border, which draws a coloured stripe.
        /// </summary>
        public Border View { get; } = new() { CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8), BorderThickness = new Thickness(3, 0, 0, 0) };
    }

    // ── the tree ──

    /// <summary>The feed: a header with the agent, the count and the toggle over the scrolling messages and the collapsed line.</summary>
    private Grid BuildAgentFeed()
    {
        // Collapsed until RefreshFeed finds at least one message. It has three auto rows: the
        // header, the scrolling messages and the single collapsed line.
        var feed = Wire(603, new Grid
        {
            Width = 360,
            Margin = new Thickness(16),
            RowSpacing = 4,
            Visibility = Visibility.Collapsed,
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } },
        });
        // Columns in order: icon, agent name (takes the spare width and trims with an ellipsis),
        // count, fold toggle.
        var header = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto } } };
        header.Children.Add(new FontIcon { Glyph = "\uE99A", FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        var name = Wire(627, new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(name, 1);
        header.Children.Add(name);
        var count = Wire(628, new TextBlock { Style = Parts.Resource<Style>("CaptionStyle"), VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(count, 2);
        header.Children.Add(count);
        // Starts with the tooltip of the open state; RefreshFeed sets the glyph and tooltip again
        // on every change.
        var toggle = Wire(629, new Button { Content = new FontIcon { Glyph = "\uE70E", FontSize = 12 }, Style = Parts.Resource<Style>("IconButtonStyle") });
        ToolTipService.SetToolTip(toggle, Loc.T("Fold the agent's messages"));
        Grid.SetColumn(toggle, 3);
        header.Children.Add(toggle);
        feed.Children.Add(Wire(626, new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 4, 4, 4),
            Background = Parts.Brush("TileBackgroundBrush"),
            Child = header,
        }));

        var area = Wire(624, new Grid());
        // Beyond 420 pixels the messages scroll instead of growing the feed over the viewport.
        area.Children.Add(new ScrollViewer { MaxHeight = 420, Content = Wire(625, new StackPanel { Spacing = 6 }) });
        Grid.SetRow(area, 1);
        feed.Children.Add(area);

        // The line shown only while the feed is folded; RefreshFeed fills it with the newest
        // message's text.
        var hint = Wire(630, new TextBlock
        {
            Visibility = Visibility.Collapsed,
            Padding = new Thickness(10, 0, 10, 0),
            Style = Parts.Resource<Style>("CaptionStyle"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetRow(hint, 2);
        feed.Children.Add(hint);
        return feed;
    }

    private void OnAgentFeedToggle(object sender, RoutedEventArgs e)
    {
        // Only flips the flag; RefreshFeed then shows or hides the message area and the collapsed
        // line to match.
        _feedCollapsed = !_feedCollapsed;
        // Opening the feed shows what came in while it was folded.
        if (!_feedCollapsed) _feedUnread = 0;
        RefreshFeed();
    }

    // ── what the bridge calls ──

    internal static bool IsFeedKind(string kind) => kind is "plan" or "doing" or "done" or "info" or "warning" or "error" or "question";

    /// <summary>Posts a message and returns its id; the oldest message leaves once the feed holds <see cref="FeedLimit"/>.</summary>
    internal int FeedPost(string agent, string kind, string text, string[] steps)
    {
        // Post-increment: the message takes the current id and the counter moves on, so the first
        // post returns 1.
        var message = new FeedMessage(_feedNextId++, agent, kind, text, steps);
        _feed.Add(message);
        AgentFeedStack.Children.Add(message.View);
        // Each post adds one message, so this removes at most the oldest. With 30 held, the 31st
        // post removes _feed[0]'s view first, because the view has to be read from the list before
        // RemoveAt drops that entry.
        while (_feed.Count > FeedLimit)
        {
            AgentFeedStack.Children.Remove(_feed[0].View);
            _feed.RemoveAt(0);
        }
        // A post counts as unread only while folded; an open feed shows it straight away.
        if (_feedCollapsed) _feedUnread++;
        // The view is already in the stack, so filling its content here is enough to show it.
        DrawFeedMessage(message);
        RefreshFeed();
        return message.Id;
    }

    /// <summary>Changes what is given of a message still in the feed; false when it has left it.
    /// <paramref name="done"/> lists the indices (from 0) of the steps now done.</summary>
    internal bool FeedUpdate(int id, string? kind, string? text, string? status, string[]? steps, int[]? done)
    {
        // Linear search over at most 30 messages; an id that was trimmed or cleared gives false
        // with nothing changed.
        if (_feed.Find(m => m.Id == id) is not { } message) return false;
        if (kind is not null) message.Kind = kind;
        if (text is not null) message.Text = text;
        if (status is not null) message.Status = status;
        if (steps is not null) message.Steps = steps;
        // Runs after any new steps are stored, so the indices are checked against the new list.
        // With 3 steps, done [0, 2, 5, -1] keeps {0, 2}. An empty array marks every step not done;
        // null leaves Done as it was.
        if (done is not null) message.Done = done.Where(i => i >= 0 && i < message.Steps.Length).ToHashSet();
        // An update counts as unread while folded, just as a post does.
        if (_feedCollapsed) _feedUnread++;
        DrawFeedMessage(message);
        RefreshFeed();
        return true;
    }

    /// <summary>Empties the feed; returns how many messages left it.</summary>
    internal int FeedClear()
    {
        // Taken before Clear so the caller learns how many messages left.
        int removed = _feed.Count;
        _feed.Clear();
        // The views leave together with the list, which keeps the two in step. _feedNextId is left
        // as it is, so new ids continue on.
        AgentFeedStack.Children.Clear();
        _feedUnread = 0;
        RefreshFeed();
        return removed;
    }

    /// <summary>The messages posted or changed while the feed was folded.</summary>
    internal int FeedCount => _feedUnread;

    /// <summary>
    /// Snapshot for the bridge: shown follows the visibility RefreshFeed set from the message
    /// count, each step is paired with whether its index is in Done, and at is 24-hour local time
    /// to the second.
    /// </summary>
    internal object FeedState() => new
    {
        shown = AgentFeed.Visibility == Visibility.Visible,
        collapsed = _feedCollapsed,
        unread = _feedUnread,
        count = _feed.Count,
        messages = _feed.Select(m => new
        {
            id = m.Id,
            agent = m.Agent,
            kind = m.Kind,
            text = m.Text,
            status = m.Status,
            steps = m.Steps.Select((step, i) => new { text = step, done = m.Done.Contains(i) }).ToArray(),
            at = m.At.ToString("HH:mm:ss"),
        }).ToArray(),
    };

    // ── drawing ──

    private static (string Glyph, string Brush) FeedLook(string kind) => kind switch
    {
        "plan" => ("\uE8FD", "AccentBrush"),
        "doing" => ("\uE895", "AccentBrush"),
        "done" => ("\uE73E", "SuccessBrush"),
        "warning" => ("\uE7BA", "WarningBrush"),
        "error" => ("\uE783", "DangerBrush"),
        "question" => ("\uE9CE", "WarningBrush"),
        _ => ("\uE946", "TextSecondaryBrush"),
    };

    /// <summary>
    /// Builds a new body every time it is called, so a FeedUpdate that changes any field redraws
    /// the whole message. The Border itself is reused.
    /// </summary>
    private void DrawFeedMessage(FeedMessage message)
    {
        // Any kind without its own case, "info" included, takes the last arm's glyph and secondary
        // text brush.
        var (glyph, brush) = FeedLook(message.Kind);
        message.View.Background = Parts.Brush("TileBackgroundBrush");
        // A "failed" status turns the stripe to the danger colour whatever the kind; otherwise the
        // stripe uses the kind's brush.
        message.View.BorderBrush = Parts.Brush(message.Status == "failed" ? "DangerBrush" : brush);
        var body = new StackPanel { Spacing = 4 };
        var top = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        top.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14, Foreground = Parts.Brush(brush), VerticalAlignment = VerticalAlignment.Top });
        var text = new TextBlock { Text = message.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        Grid.SetColumn(text, 1);
        top.Children.Add(text);
        if (message.Status is { } status)
        {
            var state = new TextBlock
            {
                Text = status switch { "running" => Loc.T("running"), "done" => Loc.T("done"), _ => Loc.T("failed") },
                Style = Parts.Resource<Style>("CaptionStyle"),
                Foreground = Parts.Brush(status switch { "done" => "SuccessBrush", "failed" => "DangerBrush", _ => "AccentBrush" }),
            };
            Grid.SetColumn(state, 2);
            top.Children.Add(state);
        }
        body.Children.Add(top);
        // One row per step: the glyph and colour show done or not, and a done step's text is
        // dimmed to 0.7 opacity.
        for (int i = 0; i < message.Steps.Length; i++)
        {
            bool done = message.Done.Contains(i);
            body.Children.Add(Parts.Row(
                new FontIcon { Glyph = done ? "\uE73A" : "\uE739", FontSize = 12, Foreground = Parts.Brush(done ? "SuccessBrush" : "TextTertiaryBrush") },
                new TextBlock { Text = message.Steps[i], TextWrapping = TextWrapping.Wrap, Opacity = done ? 0.7 : 1 }));
        }
        // Footer with the agent and the creation time in the short time format.
        body.Children.Add(new TextBlock { Text = Loc.F("{0} · {1:t}", message.Agent, message.At), Style = Parts.Resource<Style>("HintStyle") });
        message.View.Child = body;
    }

    /// <summary>The header, the fold and the collapsed line, from the messages.</summary>
    private void RefreshFeed()
    {
        // The whole feed hides when it holds no messages, after the last FeedClear for example.
        AgentFeed.Visibility = Parts.Shown(_feed.Count > 0);
        // The list is oldest first, so the last entry is the newest message.
        FeedMessage? newest = _feed.Count > 0 ? _feed[^1] : null;
        AgentFeedName.Text = newest?.Agent ?? "";
        // While folded with unread messages it shows "3 new"; otherwise "1 message" or "N
        // messages". The "0 messages" case never shows because the feed is hidden then.
        AgentFeedCount.Text = _feedCollapsed && _feedUnread > 0 ? Loc.F("{0} new", _feedUnread)
            : _feed.Count == 1 ? Loc.T("1 message") : Loc.F("{0} messages", _feed.Count);
        AgentFeedArea.Visibility = Parts.Shown(!_feedCollapsed);
        // The collapsed line appears only when folded and there is a newest message to quote.
        HintText.Visibility = Parts.Shown(_feedCollapsed && newest is not null);
        HintText.Text = newest?.Text ?? "";
        // The chevron glyph and the tooltip both follow the fold state, so a fold by the toggle
        // and a clear both leave them right.
        if (AgentFeedToggle.Content is FontIcon chevron)
            chevron.Glyph = _feedCollapsed ? "\uE70D" : "\uE70E";
        ToolTipService.SetToolTip(AgentFeedToggle, Loc.T(_feedCollapsed ? "Show the agent's messages" : "Fold the agent's messages"));
    }
}
