/*
 * Lets the bridge or the Add panel arm the Elevators tool with a kind and look, offers to turn a
 * selected cabin element into a working elevator, and builds and refreshes the Inspector section
 * that edits the selected elevator's kind, look and floors. The section's buttons and boxes call
 * the tool session's elevator methods directly. RefreshElevatorPanels rebuilds the section only
 * when a key of elevator version, document revision, selected floor and loaded looks changes. The
 * look box is filled asynchronously, once per kind, by FillElevatorLooks, which then clears that
 * key so the next refresh picks the look again.
 */
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

/// <summary>The elevator jobs: turning a placed cabin into a working elevator, the kind and look
/// the Elevators tool places, and the Inspector's section over the selected elevator.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// These stay null until BuildElevatorSection runs; the refresh returns early while the floor
    /// list is null.
    /// </summary>
    private ComboBox? _elevatorTypeBox;
    private ComboBox? _elevatorLookBox;
    private StackPanel? _elevatorFloors;
    private TextBlock? _elevatorSummary;
    /// <summary>
    /// The last refresh key; setting it to null forces the next refresh to rebuild the section.
    /// </summary>
    private object? _elevatorPanelKey;

    /// <summary>The type whose looks fill the look box, so they are asked for once per type.</summary>
    private string? _elevatorLooksOf;

    /// <summary>Arms the Elevators tool with a kind and a look (empty: the kind's default), as picking
    /// one in the Add panel does; the next click on the ground places it.</summary>
    internal object ChooseElevatorType(string type, string? appearance)
    {
        var s = Controller?.Session ?? throw new InvalidOperationException(Loc.T("Open the game first."));
        // An unknown key makes Find return null, which becomes an ArgumentException.
        var kind = ElevatorTypes.Find(type) ?? throw new ArgumentException("Unknown elevator type " + type + ".");
        s.ArmElevator(new StudioSession.ElevatorStamp(kind, appearance ?? ""));
        SetTool(EditorTool.Elevator);
        // With no appearance the stamp holds an empty string, but the reply reports the kind's
        // default look.
        return new { type = kind.Key, name = kind.Name, family = kind.Family, appearance = appearance ?? kind.DefaultAppearance };
    }

    private void OnConvertToElevator(object sender, RoutedEventArgs e)
    {
        // A null result with no session error means the element was not a cabin; the generic
        // message is only written then, so an error the session set is kept.
        if (ToolSession is { SelectedId: { } id } s && s.ConvertToElevator(id) is null && s.Error.Length == 0)
            s.Error = Loc.T("Only a placed elevator cabin can become a working elevator.");
    }

    private void OnElevatorType(object sender, SelectionChangedEventArgs e)
    {
        // The item's Tag holds the kind's key; nothing happens without a selected elevator.
        if (ToolSession is { SelectedElevator: not null } s && _elevatorTypeBox?.SelectedItem is ComboBoxItem { Tag: string key })
            s.SetElevatorType(key);
    }

    private void OnElevatorLook(object sender, SelectionChangedEventArgs e)
    {
        if (ToolSession is { SelectedElevator: not null } s && _elevatorLookBox?.SelectedItem is ComboBoxItem { Tag: string look })
            s.SetElevatorAppearance(look);
    }

    /// <summary>The bar over a selected cabin element that offers to make it a working elevator.</summary>
    private Border BuildElevatorConvertBar()
    {
        var text = Wire(433, new TextBlock { TextWrapping = TextWrapping.Wrap });
        var convert = Wire(434, Parts.ActionButton("Make it a working elevator"));
        return Wire(297, new Border { Child = Parts.Stack(text, convert), Padding = new Thickness(8), Background = Parts.Brush("AccentSoftBrush") });
    }

    /// <summary>The Inspector's elevator section: its kind, look and floors.</summary>
    private PanelSection BuildElevatorSection()
    {
        var section = Wire(309, new PanelSection { Header = Loc.T("Elevator") });
        _elevatorSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _elevatorTypeBox = Parts.Combo("Kind", []);
        foreach (var type in ElevatorTypes.Offered)
            _elevatorTypeBox.Items.Add(new ComboBoxItem { Content = type.Name, Tag = type.Key });
        _elevatorTypeBox.SelectionChanged += OnElevatorType;
        _elevatorLookBox = Parts.Combo("Look", []);
        _elevatorLookBox.SelectionChanged += OnElevatorLook;
        _elevatorFloors = new StackPanel { Spacing = 4 };
        var above = Parts.ActionButton("Add a floor above");
        above.Click += (_, _) => ToolSession?.AddElevatorFloor(above: true);
        var below = Parts.ActionButton("Add a floor below");
        below.Click += (_, _) => ToolSession?.AddElevatorFloor(above: false);
        var ground = Parts.ActionButton("Snap to ground");
        ground.Click += (_, _) => ToolSession?.SnapElevatorToGround();
        var delete = Parts.ActionButton("Delete elevator");
        delete.Click += (_, _) => ToolSession?.DeleteSelectedElevator();
        var inspector = Parts.Stack(_elevatorSummary, _elevatorTypeBox, _elevatorLookBox, Parts.Caption("Floors"),
            _elevatorFloors, Parts.Columns(above, below), Parts.Columns(ground, delete));
        Connect(318, inspector);
        section.Children.Add(inspector);
        return section;
    }

    /// <summary>The convert bar shows for a selected cabin element; the section for a selected
    /// elevator.</summary>
    private void RefreshElevatorPanels(StudioSession s)
    {
        // The bar shows only when the selected element resolves to a cabin type.
        if (ElevatorConvertBar is not null)
        {
            var cabin = StudioSession.CabinTypeOf(s.Selected?.Element);
            ElevatorConvertBar.Visibility = Parts.Shown(cabin is not null);
            if (cabin is not null)
                ElevatorConvertText.Text = Loc.F("A {0} cabin on its own does not move: make it a working elevator that stops at floors.", cabin.Name);
        }
        if (ElevatorSection is null || _elevatorFloors is null) return;
        var e = s.SelectedElevator;
        ElevatorSection.Visibility = Parts.Shown(e is not null);
        // The look-type field is in the key, so the rows are rebuilt once the looks finish
        // loading.
        if (e is null || !ToolKeyChanged(ref _elevatorPanelKey, (s.ElevatorVersion, s.Document.Revision, s.SelectedElevatorFloor, _elevatorLooksOf))) return;
        _elevatorSummary!.Text = Loc.F("{0}: {1} floors, {2}", e.Name, e.Floors.Length, e.TypeInfo.Description);
        PickTagged(_elevatorTypeBox!, e.Type);
        // Looks are fetched only when the elevator's kind differs from the one loaded; the task is
        // not awaited.
        if (_elevatorLooksOf != e.Type) _ = FillElevatorLooks(s, e.TypeInfo);
        PickTagged(_elevatorLookBox!, e.CabinAppearance);
        _elevatorFloors.Children.Clear();
        // The last floor comes first in the panel, so with four floors the rows run 3, 2, 1, 0.
        for (int i = e.Floors.Length - 1; i >= 0; i--)
        {
            // Each handler needs its own copy of the index, since the loop variable changes.
            int floor = i;
            var name = new Button { Content = e.Floors[i].Name, HorizontalAlignment = HorizontalAlignment.Stretch,
                Style = Parts.Resource<Style>(i == s.SelectedElevatorFloor ? "AccentButtonStyle" : "SubtleButtonStyle") };
            name.Click += (_, _) => ToolSession?.SelectElevatorFloor(floor);
            var height = Parts.Number("", -ElevatorDefinition.MaxHeight, ElevatorDefinition.MaxHeight, 0.1);
            height.Value = e.Floors[i].Height;
            // The session is read when the value changes, not when the row was built, so edits
            // reach the current session.
            height.ValueChanged += (box, _) => { if (ToolSession is { } now && ToolValue(box) is { } h) now.SetElevatorFloor(floor, height: h); };
            var door = new CheckBox { Content = Loc.T("Door"), IsChecked = e.Floors[i].Door, MinWidth = 0 };
            door.Click += (_, _) => ToolSession?.SetElevatorFloor(floor, door: door.IsChecked == true);
            // Removal is disabled at two floors, so this panel never takes an elevator below two.
            var remove = new Button { Content = "✕", Style = Parts.Resource<Style>("SubtleButtonStyle"), IsEnabled = e.Floors.Length > 2 };
            remove.Click += (_, _) => ToolSession?.RemoveElevatorFloor(floor);
            _elevatorFloors.Children.Add(Parts.Columns(name, height, door, remove));
        }
    }

    /// <summary>The looks the kind's cabin template offers, read from the game.</summary>
    private async Task FillElevatorLooks(StudioSession s, ElevatorType type)
    {
        _elevatorLooksOf = type.Key;
        var facts = await s.AssetFactsAsync(type.Template, "");
        // If another kind's fetch started while this one waited, the field names that kind and
        // this result is dropped.
        if (_elevatorLooksOf != type.Key || _elevatorLookBox is null) return;
        // This may finish inside a refresh, whose guard it must leave as it found it.
        bool refreshing = _refreshingTools;
        _refreshingTools = true;
        try
        {
            _elevatorLookBox.Items.Clear();
            foreach (string look in facts.Appearances)
                _elevatorLookBox.Items.Add(new ComboBoxItem { Content = ElevatorTypes.AppearanceLabel(look), Tag = look });
        }
        finally { _refreshingTools = refreshing; }
        // The next refresh rebuilds and selects the elevator's look in the newly filled box.
        _elevatorPanelKey = null;
    }
}
