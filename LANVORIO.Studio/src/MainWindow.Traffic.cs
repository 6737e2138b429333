/*
 * Runs the Traffic tool's side panel: overlay filters, settings for newly drawn lanes, and an
 * inspector for the lane selected by its string key. Handlers forward each change to the
 * StudioSession, through the TrafficDraw record for drawing and EditLane, DeleteLane and the
 * linking calls for the selected lane. Several edits pass the "other way too" box, so the twin
 * lane receives the same change. RefreshTrafficPanel first makes the session load traffic, then
 * writes the controls only when its key tuple changes. FillLaneLinks rebuilds the lists of linked
 * lanes as rows that select or unlink.
 */
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

/// <summary>The traffic lane jobs: drawing lanes and their settings, the selected lane's kind,
/// numbers, links, twin and points, and what the overlay shows.</summary>
public sealed partial class MainWindow
{
    /// <summary>The kinds a drawn lane can be, with the width and speed each starts with (walkers
    /// are slower and narrower), as the bridge's lane creation has them.</summary>
    private static readonly (string Name, TrafficLaneFlags Flags, float Width, byte Speed)[] TrafficKinds =
    [
        ("Road", TrafficLaneFlags.Road, 3.5f, 15),
        ("Pavement", TrafficLaneFlags.Pavement, 3f, 1),
        ("Crosswalk", TrafficLaneFlags.CrossWalk, 3f, 1),
        ("Highway", TrafficLaneFlags.Road | TrafficLaneFlags.Highway, 3.5f, 15),
        ("Intersection", TrafficLaneFlags.Road | TrafficLaneFlags.Intersection, 3.5f, 15),
    ];

    /// <summary>The flags of a lane the Inspector lets you switch.</summary>
    private static readonly (string Name, TrafficLaneFlags Flag)[] TrafficFlagChoices =
    [
        ("Road", TrafficLaneFlags.Road), ("Pavement", TrafficLaneFlags.Pavement), ("Crosswalk", TrafficLaneFlags.CrossWalk),
        ("Intersection", TrafficLaneFlags.Intersection), ("Highway", TrafficLaneFlags.Highway), ("Yield", TrafficLaneFlags.Yield),
        ("Blockade", TrafficLaneFlags.Blockade), ("Patrol route", TrafficLaneFlags.PatrolRoute), ("GPS only", TrafficLaneFlags.GPSOnly),
        ("Never a dead end", TrafficLaneFlags.NeverDeadEnd), ("No AI driving", TrafficLaneFlags.NoAIDriving),
        ("No autodrive", TrafficLaneFlags.NoAutodrive), ("Disabled", TrafficLaneFlags.TrafficDisabled),
    ];

    /// <summary>
    /// Last key tuple given to ToolKeyChanged; OnTrafficKind clears it so the next refresh rewrites
    /// the panel.
    /// </summary>
    private object? _trafficPanelKey;

    private void OnTrafficDraw(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { } s) return;
        // The same button finishes a lane in progress or starts a new one.
        if (s.TrafficDrawing)
        {
            s.FinishTrafficDrawing();
            return;
        }
        // The Traffic tool is set before drawing starts, so drawing always begins with the tool
        // active.
        SetTool(EditorTool.Traffic);
        s.StartTrafficDrawing();
    }

    private void OnTrafficDrawSettings(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (ToolSession is not { } s) return;
        // An empty box keeps the current value; the speed is clamped before the byte cast, e.g.
        // 300 becomes 255.
        s.TrafficDraw = s.TrafficDraw with
        {
            Width = Parts.Value(TrafficDrawWidthBox, s.TrafficDraw.Width),
            Speed = ToolValue(TrafficDrawSpeedBox) is { } speed ? (byte)Math.Clamp(speed, 1, 255) : s.TrafficDraw.Speed,
        };
    }

    private void OnTrafficDrawSettings2(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { } s) return;
        // Both checkboxes are read together whichever one was clicked.
        s.TrafficDraw = s.TrafficDraw with { BothWays = TrafficDrawBothBox.IsChecked == true, AutoConnect = TrafficDrawLinkBox.IsChecked == true };
    }

    /// <summary>The kind of the lanes drawn next, with its width and speed.</summary>
    private void OnTrafficKind(object sender, SelectionChangedEventArgs e)
    {
        // A selection of -1, which refresh produces when the draw kind matches no preset, is
        // ignored.
        if (ToolSession is not { } s || TrafficKindBox.SelectedIndex is not (>= 0 and var index)) return;
        var kind = TrafficKinds[index];
        // Choosing a kind overwrites any typed width and speed with its defaults, e.g. Pavement
        // gives 3 m and speed 1.
        s.TrafficDraw = s.TrafficDraw with { Kind = kind.Flags, Width = kind.Width, Speed = kind.Speed };
        _trafficPanelKey = null;
    }

    /// <summary>The selected lane's width or speed (and its twin's, with both ways on).</summary>
    private void OnTrafficLaneNumber(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (ToolSession is not { SelectedLane: { } key } s) return;
        // Null is passed for the arguments this handler does not set; both number boxes are read
        // each time, and the speed is clamped to 1–255 as in the draw settings.
        s.EditLane(key, null, ToolValue(TrafficLaneWidthBox),
            ToolValue(TrafficLaneSpeedBox) is { } speed ? (byte)Math.Clamp(speed, 1, 255) : null, null,
            TrafficBothWaysBox.IsChecked == true);
    }

    /// <summary>One of the flag boxes built into the flags grid; its Tag is the flag it switches.</summary>
    private void OnTrafficFlag(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { SelectedLane: { } key } s || s.Lane(key) is not { } lane
            || sender is not CheckBox { Tag: TrafficLaneFlags flag } box) return;
        // The flag is set with OR or cleared with AND NOT on the lane's current flags, e.g.
        // Road|Yield with Yield unchecked becomes Road.
        s.EditLane(key, null, null, null, box.IsChecked == true ? lane.Flags | flag : lane.Flags & ~flag,
            TrafficBothWaysBox.IsChecked == true);
    }

    private void OnTrafficLinkIn(object sender, RoutedEventArgs e) => ToolSession?.StartLinking(incoming: true);

    private void OnTrafficLinkOut(object sender, RoutedEventArgs e) => ToolSession?.StartLinking(incoming: false);

    private void OnTrafficAutoLink(object sender, RoutedEventArgs e) => ToolSession?.AutoLinkSelected();

    private void OnTrafficReverse(object sender, RoutedEventArgs e) => ToolSession?.ReverseSelectedLane();

    /// <summary>Goes to the lane running the other way beside the selected one.</summary>
    private void OnTrafficTwin(object sender, RoutedEventArgs e)
    {
        // A lane without a twin leaves the selection unchanged.
        if (ToolSession is { SelectedLane: { } key } s && s.TwinOf(key) is { } twin) s.SelectLane(twin);
    }

    private void OnTrafficDeleteLane(object sender, RoutedEventArgs e)
    {
        // This delete follows the "other way too" box, while OnTrafficDeleteBoth always removes
        // both directions.
        if (ToolSession is { SelectedLane: { } key } s) s.DeleteLane(key, TrafficBothWaysBox.IsChecked == true);
    }

    private void OnTrafficDeleteBoth(object sender, RoutedEventArgs e)
    {
        if (ToolSession is { SelectedLane: { } key } s) s.DeleteLane(key, bothWays: true);
    }

    private void OnTrafficDeletePoint(object sender, RoutedEventArgs e) => ToolSession?.DeleteLanePoint();

    private void OnTrafficInsertPoint(object sender, RoutedEventArgs e) => ToolSession?.InsertLanePoint();

    private void OnTrafficRevert(object sender, RoutedEventArgs e)
    {
        if (ToolSession is { SelectedLane: { } key } s) s.RevertLane(key);
    }

    /// <summary>The five overlay filters, read together.</summary>
    private void OnTrafficFilter(object sender, RoutedEventArgs e)
    {
        // All five filters are copied on any click, so the session always matches every box.
        if (ToolSession is not { } s) return;
        s.TrafficShowLinks = TrafficLinksBox.IsChecked == true;
        s.TrafficShowDeadEnds = TrafficDeadEndsBox.IsChecked == true;
        s.TrafficRoads = TrafficRoadsBox.IsChecked == true;
        s.TrafficPavements = TrafficPavementsBox.IsChecked == true;
        s.TrafficShowDisabled = TrafficDisabledBox.IsChecked == true;
    }

    private void OnTrafficRange(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (TrafficRangeText is not null) TrafficRangeText.Text = Loc.F("{0:0} m", e.NewValue);
        if (ToolSession is { } s) s.TrafficRange = (float)e.NewValue;
    }

    private StackPanel BuildTrafficPanel()
    {
        var stats = Wire(477, Parts.Hint(""));
        var links = Wire(478, Parts.Check("Links"));
        var deadEnds = Wire(479, Parts.Check("Dead ends"));
        var roads = Wire(480, Parts.Check("Roads"));
        var pavements = Wire(481, Parts.Check("Pavements"));
        var disabled = Wire(482, Parts.Check("Disabled lanes"));
        var rangeText = Wire(484, new TextBlock());
        var range = Wire(483, ToolSlider(20, 600, 10));

        // The combo lists TrafficKinds in order, so its SelectedIndex indexes that array directly.
        var kind = Wire(476, Parts.Combo("Kind", TrafficKinds.Select(k => Loc.T(k.Name))));
        var drawWidth = Wire(474, Parts.Number("Width (m)", 0.2, 40, 0.1));
        var drawSpeed = Wire(475, Parts.Number("Speed", 1, 255, 1));
        var drawBoth = Wire(470, Parts.Check("Both ways"));
        var drawLink = Wire(471, Parts.Check("Link to the lanes its ends meet"));
        var drawText = Wire(473, new TextBlock());
        // The button's content is a TextBlock so refresh can switch its caption between drawing
        // and finishing.
        var draw = Wire(472, new Button { Content = drawText, HorizontalAlignment = HorizontalAlignment.Stretch });

        var lane = Wire(451, new PanelSection { Header = Loc.T("Selected lane") });
        var title = Wire(452, new TextBlock { TextWrapping = TextWrapping.Wrap });
        var info = Wire(453, Parts.Hint(""));
        var flags = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 130 };
        foreach (var (name, flag) in TrafficFlagChoices)
        {
            // The flag sits in Tag, where OnTrafficFlag and the refresh read it back.
            var box = new CheckBox { Content = Loc.T(name), Tag = flag };
            box.Click += OnTrafficFlag;
            flags.Children.Add(box);
        }
        Connect(454, flags);
        var width = Wire(468, Parts.Number("Width (m)", 0.2, 40, 0.1));
        var speed = Wire(469, Parts.Number("Speed", 1, 255, 1));
        // Starts checked, so lane edits reach the twin unless the box is cleared.
        var bothWays = Wire(455, new CheckBox { Content = Loc.T("Edit the lane running the other way too"), IsChecked = true });
        var insert = Wire(462, Parts.ActionButton("Insert point"));
        var deletePoint = Wire(463, Parts.ActionButton("Delete point"));
        var reverse = Wire(465, Parts.ActionButton("Reverse"));
        var autoLink = Wire(464, Parts.ActionButton("Auto-link"));
        var linkOut = Wire(466, Parts.ActionButton("Link out…"));
        var linkIn = Wire(467, Parts.ActionButton("Link in…"));
        var twin = Wire(460, Parts.ActionButton("Other way"));
        var revert = Wire(461, Parts.ActionButton("Revert"));
        var delete = Wire(458, Parts.ActionButton("Delete lane"));
        var deleteBoth = Wire(459, Parts.ActionButton("Delete both ways"));
        var outList = Wire(456, new StackPanel { Spacing = 2 });
        var inList = Wire(457, new StackPanel { Spacing = 2 });
        // Order of the selected-lane section: title, info, flags, numbers, then the action pairs
        // and the two link lists.
        foreach (var child in new UIElement[] { title, info, flags, Parts.Columns(width, speed), bothWays, Parts.Columns(insert, deletePoint),
            Parts.Columns(reverse, autoLink), Parts.Columns(linkOut, linkIn), Parts.Columns(twin, revert), Parts.Columns(delete, deleteBoth),
            Parts.Caption("Leads into"), outList, Parts.Caption("Comes from"), inList })
            lane.Children.Add(child);

        var panel = Parts.Stack(Parts.Caption("Traffic lanes"), stats,
            new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 130, Children = { links, deadEnds, roads, pavements, disabled } },
            ToolSliderRow(Loc.T("Range"), range, rangeText),
            Parts.Caption("New lanes"), kind, Parts.Columns(drawWidth, drawSpeed), drawBoth, drawLink, draw, lane);
        Connect(246, panel);
        return panel;
    }

    /// <summary>Shown with the Traffic tool: the overlay's counts and filters, the drawing settings
    /// and the selected lane.</summary>
    private void RefreshTrafficPanel(StudioSession s)
    {
        if (TrafficPanel is null) return;
        TrafficPanel.Visibility = Parts.Shown(s.TrafficMode);
        if (!s.TrafficMode) return;
        // Called on every refresh while the tool is shown, before the key check, so the lanes
        // start loading as soon as the panel appears.
        s.EnsureTraffic();
        string? key = s.SelectedLane;
        var lane = key is null ? null : s.Lane(key);
        // Covers everything the panel shows except the lane's own fields, which change through
        // TrafficVersion or the document revision.
        if (!ToolKeyChanged(ref _trafficPanelKey, (s.TrafficVersion, s.Document.Revision, key, s.SelectedLanePoint, s.TrafficShown,
                s.Traffic is null, s.TrafficDrawing, s.TrafficLinking, s.TrafficDraw, s.TrafficRange))) return;
        // With the network loaded, this shows the counts; otherwise a non-empty error, else a
        // loading message.
        TrafficStats.Text = s.Traffic is { } network
            ? Loc.F("{0:N0} lanes in the game, {1:N0} shown, {2} edited in this project.", network.Count, s.TrafficShown, s.TrafficEdits.Count)
            : s.TrafficError.Length > 0 ? s.TrafficError : Loc.T("Loading the game's traffic lanes…");
        TrafficLinksBox.IsChecked = s.TrafficShowLinks;
        TrafficDeadEndsBox.IsChecked = s.TrafficShowDeadEnds;
        TrafficRoadsBox.IsChecked = s.TrafficRoads;
        TrafficPavementsBox.IsChecked = s.TrafficPavements;
        TrafficDisabledBox.IsChecked = s.TrafficShowDisabled;
        TrafficRangeSlider.Value = s.TrafficRange;
        TrafficRangeText.Text = Loc.F("{0:0} m", s.TrafficRange);
        var draw = s.TrafficDraw;
        // FindIndex gives -1 when the flags match no preset exactly, which leaves the kind box
        // empty.
        TrafficKindBox.SelectedIndex = Array.FindIndex(TrafficKinds, k => k.Flags == draw.Kind);
        TrafficDrawWidthBox.Value = draw.Width;
        TrafficDrawSpeedBox.Value = draw.Speed;
        TrafficDrawBothBox.IsChecked = draw.BothWays;
        TrafficDrawLinkBox.IsChecked = draw.AutoConnect;
        TrafficDrawText.Text = s.TrafficDrawing ? Loc.T("Finish the lane") : Loc.T("Draw a lane");

        TrafficLaneSection.Visibility = Parts.Shown(lane is not null);
        // With no selected lane the section is hidden and its controls keep their last values.
        if (key is null || lane is null) return;
        var edit = s.TrafficEdits.GetValueOrDefault(key);
        TrafficLaneTitle.Text = edit is { Name.Length: > 0 } ? edit.Name : Loc.F("{0} lane", Loc.T(StudioSession.LaneKind(lane.Flags)));
        // For example "120 m, 8 points, 3.5 m wide, speed 15 · edited · point 3 selected"; the
        // point index is zero-based, so it is shown plus one, and a disabled edit is reported
        // before a drawn one.
        TrafficLaneInfo.Text = Loc.F("{0:0.#} m, {1} points, {2:0.#} m wide, speed {3}", lane.Length, lane.Outline.Length, lane.Width, lane.MaxSpeed)
            + (edit is null ? "" : edit.Deleted ? Loc.T(" · disabled") : edit.IsCreated ? Loc.T(" · drawn in this project") : Loc.T(" · edited"))
            + (s.SelectedLanePoint >= 0 ? Loc.F(" · point {0} selected", s.SelectedLanePoint + 1) : "");
        foreach (var box in TrafficFlagsGrid.Children.OfType<CheckBox>())
            box.IsChecked = box.Tag is TrafficLaneFlags flag && (lane.Flags & flag) != 0;
        TrafficLaneWidthBox.Value = lane.Width;
        TrafficLaneSpeedBox.Value = lane.MaxSpeed;
        // Both twin actions need a lane running the other way.
        bool hasTwin = s.TwinOf(key) is not null;
        TrafficTwinButton.IsEnabled = hasTwin;
        TrafficDeleteBothButton.IsEnabled = hasTwin;
        // Revert is offered only for game lanes that carry an edit, never for lanes drawn here.
        TrafficRevertButton.IsEnabled = edit is { IsCreated: false };
        // Reverse is offered only for keys TrafficKeys reports as created.
        TrafficReverseButton.IsEnabled = TrafficKeys.IsCreated(key);
        // The unlink callbacks keep direction: outgoing links are removed as (selected, target),
        // incoming ones as (source, selected).
        FillLaneLinks(s, TrafficOutList, lane.Out.Select(l => l.Lane), target => s.UnlinkLanes(key, target));
        FillLaneLinks(s, TrafficInList, lane.In, source => s.UnlinkLanes(source, key));
    }

    /// <summary>One row per linked lane: its name selects it, the cross removes the link.</summary>
    private void FillLaneLinks(StudioSession s, StackPanel list, IEnumerable<string> keys, Func<string, bool> unlink)
    {
        // The list is rebuilt from scratch on each call.
        list.Children.Clear();
        foreach (string other in keys)
        {
            var lane = s.Lane(other);
            // The name is the edit's name if set, else the raw key when the lane cannot be found,
            // else its kind and length.
            string name = s.TrafficEdits.GetValueOrDefault(other) is { Name.Length: > 0 } edit ? edit.Name
                : lane is null ? other : Loc.F("{0} lane, {1:0} m", Loc.T(StudioSession.LaneKind(lane.Flags)), lane.Length);
            var select = new Button { Content = name, HorizontalAlignment = HorizontalAlignment.Stretch, Style = Parts.Resource<Style>("SubtleButtonStyle") };
            // Each handler captures its own loop variable, so every row selects its own lane.
            select.Click += (_, _) => ToolSession?.SelectLane(other);
            var remove = new Button { Content = "✕", Style = Parts.Resource<Style>("SubtleButtonStyle") };
            ToolTipService.SetToolTip(remove, Loc.T("Remove this link"));
            // The unlink result is not used; nothing is unlinked once the session is gone.
            remove.Click += (_, _) => { if (ToolSession is not null) unlink(other); };
            var row = new Grid { ColumnSpacing = 4 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The remove button takes the auto-sized second column, leaving the name button to
            // stretch across the rest.
            Grid.SetColumn(remove, 1);
            row.Children.Add(select);
            row.Children.Add(remove);
            list.Children.Add(row);
        }
        // An empty list shows "None" instead of staying blank.
        if (list.Children.Count == 0) list.Children.Add(Parts.Hint("None"));
    }
}
