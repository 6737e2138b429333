/*
 * Handlers for the navigation panel. Each one writes a single setting into the tool session and
 * increments NavigationDisplayVersion. BuildNavigationPanel creates the panel's controls once.
 * RefreshNavigationPanel then copies the session's state back onto those controls on every
 * refresh, and it rebuilds the zone list and zone details only when a key tuple of session values
 * has changed. Zone rows and the inspector's buttons act through whichever session exists when
 * they are clicked.
 */
using LANVORIO.Core.Navigation;
using LANVORIO.Studio.Session;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Shapes;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

/// <summary>The navigation mesh jobs: whose mesh is shown, how, and how far; rebuilding it, and the
/// zones that decide where it is rebuilt, blocked or walkable.</summary>
public sealed partial class MainWindow
{
    /// <summary>The zones the Add buttons make, in the order of the buttons.</summary>
    private static readonly (string Name, NavZoneKind Kind)[] NavZoneChoices =
    [
        ("Rebuild here", NavZoneKind.Rebuild), ("Block", NavZoneKind.Block),
        ("Walkable floor", NavZoneKind.Walkable), ("Kind of ground", NavZoneKind.Area),
    ];

    /// <summary>
    /// The key tuple from the last refresh, passed by ref to ToolKeyChanged. Checkboxes, slider and
    /// zone rows are rewritten only when that call reports a change, so a plain refresh leaves them
    /// alone.
    /// </summary>
    private object? _navPanelKey;

    /// <summary>The navigation overlay over the world, whatever layer is being edited; the View
    /// menu's item follows it.</summary>
    internal void SetNavigationOverlay(bool on)
    {
        // With no session, it returns before the menu item is touched, so the menu's check mark
        // changes only together with the setting.
        if (Controller?.Session is not { } s) return;
        s.ShowNavigation = on;
        // Bumping the counter changes RefreshNavigationPanel's key, so the panel is rewritten on
        // its next refresh.
        s.NavigationDisplayVersion++;
        if (NavigationMenu is not null) NavigationMenu.IsChecked = on;
    }

    /// <summary>People or vehicles: the two toggles act as one choice.</summary>
    private void OnNavAgent(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { } s) return;
        // Any sender other than NavVehiclesButton means Human. Both toggles are then set from the
        // stored agent, so clicking the toggle that was already on (which unchecks it) checks it
        // again, and exactly one stays on.
        s.NavigationAgent = sender == NavVehiclesButton ? NavAgent.Vehicle : NavAgent.Human;
        s.NavigationDisplayVersion++;
        NavPeopleButton.IsChecked = s.NavigationAgent == NavAgent.Human;
        NavVehiclesButton.IsChecked = s.NavigationAgent == NavAgent.Vehicle;
    }

    private void OnNavDisplay(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { } s) return;
        // One handler serves all three boxes. IsChecked is nullable, so the comparison with true
        // turns an indeterminate box into false.
        if (sender == NavTrianglesBox) s.ShowNavigationTriangles = NavTrianglesBox.IsChecked == true;
        else if (sender == NavXrayBox) s.NavigationXray = NavXrayBox.IsChecked == true;
        else if (sender == NavDimBox) s.DimWorld = NavDimBox.IsChecked == true;
        s.NavigationDisplayVersion++;
    }

    private void OnNavRange(object sender, RangeBaseValueChangedEventArgs e)
    {
        // The label follows the slider even when there is no session, because it is set before the
        // session check.
        if (NavRangeText is not null) NavRangeText.Text = Loc.F("{0:0} m", e.NewValue);
        if (ToolSession is not { } s) return;
        // The clamp matches the slider's own 20 to 250 range, so a value of 255 is stored as 250
        // and the distance cannot leave that range.
        s.NavigationRange = Math.Clamp((float)e.NewValue, 20f, 250f);
        s.NavigationDisplayVersion++;
    }

    private void OnNavRebuildAll(object sender, RoutedEventArgs e) => ToolSession?.RebuildNavigation();

    private void OnNavZonesFromChanges(object sender, RoutedEventArgs e) => ToolSession?.AddNavZonesForChanges();

    /// <summary>One of the four Add buttons; its Tag is the zone's kind. The zone stands on the
    /// ground at the middle of the view.</summary>
    private void OnAddNavZone(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a NavZoneKind reach the add. Any other sender, or a missing
        // session or controller, does nothing.
        if (ToolSession is not { } s || Controller is not { } v || sender is not Button { Tag: NavZoneKind kind }) return;
        // Half the viewport size is the centre pixel; a 1920×1080 view gives 960, 540. It is
        // passed together with the full size to find the ground point under it.
        s.AddNavZoneAt(kind, s.ElevatorGroundPoint(v.ViewportPixels / 2, v.ViewportPixels));
    }

    private StackPanel BuildNavigationPanel()
    {
        var people = Wire(268, new ToggleButton { Content = Loc.T("People"), HorizontalAlignment = HorizontalAlignment.Stretch });
        var vehicles = Wire(269, new ToggleButton { Content = Loc.T("Vehicles"), HorizontalAlignment = HorizontalAlignment.Stretch });
        var triangles = Wire(262, Parts.Check("Triangles"));
        var xray = Wire(263, Parts.Check("See through walls"));
        var dim = Wire(264, Parts.Check("Dim the world"));
        var rangeText = Wire(267, new TextBlock());
        var range = Wire(266, ToolSlider(20, 250, 5));
        var stats = Wire(265, Parts.Hint(""));
        var legend = new StackPanel { Spacing = 2 };
        // The legend lists a fixed set of areas in this order. Each row is a 12×12 swatch in the
        // area's colour beside its name.
        foreach (var area in new[] { NavArea.Regular, NavArea.Road, NavArea.Pavement, NavArea.Terrain, NavArea.Stairs, NavArea.Crouchable,
                     NavArea.Door, NavArea.Ladder, NavArea.Jump, NavArea.Elevator, NavArea.Drones })
        {
            legend.Children.Add(Parts.Row(new Rectangle { Width = 12, Height = 12, Fill = Parts.BrushOf(StudioSession.NavAreaColor(area)) },
                new TextBlock { Text = StudioSession.NavAreaName(area), Style = Parts.Resource<Style>("CaptionStyle") }));
        }
        Connect(253, legend);

        var zones = Wire(252, new PanelSection { Header = Loc.T("Navigation zones") });
        var rows = Wire(257, new StackPanel { Spacing = 2 });
        var inspector = Wire(254, new StackPanel { Spacing = 6 });
        var add = new List<Button>();
        // The buttons are built in NavZoneChoices order, and each Tag carries the kind that
        // OnAddNavZone reads back.
        for (int i = 0; i < NavZoneChoices.Length; i++)
        {
            var button = new Button { Content = Loc.T(NavZoneChoices[i].Name), Tag = NavZoneChoices[i].Kind, HorizontalAlignment = HorizontalAlignment.Stretch };
            Connect(258 + i, button);
            add.Add(button);
        }
        var fromChanges = Wire(255, Parts.ActionButton("Zones around the project's changes"));
        var rebuildAll = Wire(256, Parts.ActionButton("Rebuild all"));
        // The four add buttons are laid out two per row: Rebuild with Block, then Walkable floor
        // with Kind of ground.
        foreach (var child in new UIElement[] { rows, inspector, Parts.Columns(add[0], add[1]), Parts.Columns(add[2], add[3]), fromChanges, rebuildAll })
            zones.Children.Add(child);

        var panel = Parts.Stack(Parts.Caption("Navigation"), Parts.Columns(people, vehicles), triangles, xray, dim,
            ToolSliderRow(Loc.T("Range"), range, rangeText), stats, legend, zones);
        Connect(251, panel);
        return panel;
    }

    /// <summary>Shown on the Navigation layer: the display settings, the counts, and the zones with
    /// the selected one's details.</summary>
    private void RefreshNavigationPanel(StudioSession s)
    {
        if (NavigationPanel is null) return;
        // On any other layer the panel is collapsed and the method returns early, so nothing below
        // runs.
        bool shown = s.Layer == StudioSession.EditLayer.Navigation;
        NavigationPanel.Visibility = Parts.Shown(shown);
        if (!shown) return;
        var (tiles, polygons, links) = s.NavigationStats;
        // The stats line is rebuilt on every refresh, before the key check. Errors, loading counts
        // and the busy flag can change while the key stays the same.
        NavStats.Text = (s.NavigationError is { Length: > 0 } error ? error + "\n" : "")
            + Loc.F("{0} tiles, {1:N0} polygons, {2:N0} links", tiles, polygons, links)
            + (s.NavigationLoading > 0 ? Loc.F(" · {0} loading", s.NavigationLoading) : "")
            + (s.NavigationBusy ? Loc.T(" · rebuilding") : "");
        // Any change to zones, the document revision, display settings, selection, agent, range or
        // dimming rebuilds the panel. Otherwise the method stops here.
        if (!ToolKeyChanged(ref _navPanelKey, (s.NavZoneVersion, s.Document.Revision, s.NavigationDisplayVersion, s.SelectedNavZoneId,
                s.NavigationAgent, s.NavigationRange, s.DimWorld))) return;
        NavPeopleButton.IsChecked = s.NavigationAgent == NavAgent.Human;
        NavVehiclesButton.IsChecked = s.NavigationAgent == NavAgent.Vehicle;
        NavTrianglesBox.IsChecked = s.ShowNavigationTriangles;
        NavXrayBox.IsChecked = s.NavigationXray;
        NavDimBox.IsChecked = s.DimWorld;
        NavRangeSlider.Value = s.NavigationRange;
        NavRangeText.Text = Loc.F("{0:0} m", s.NavigationRange);
        NavZoneRows.Children.Clear();
        // Zones are sorted by name with ordinal comparison, so the order does not depend on the
        // culture.
        foreach (var zone in s.Document.NavZones.Values.OrderBy(z => z.Name, StringComparer.Ordinal))
        {
            var row = new Button { Content = Loc.F("{0} · {1}", zone.Name, StudioSession.NavZoneKindName(zone.Kind)), HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Style = Parts.Resource<Style>(zone.Id == s.SelectedNavZoneId ? "AccentButtonStyle" : "SubtleButtonStyle") };
            // The id is copied into a local so each row's click handler captures its own zone.
            string id = zone.Id;
            // The session is looked up again at click time rather than reusing s, so a row does
            // nothing once no session is open.
            row.Click += (_, _) => { if (ToolSession is { } now) { now.SelectNavZone(id); now.FrameNavZone(id); } };
            NavZoneRows.Children.Add(row);
        }
        // With no zones, a hint takes the place of the rows.
        if (NavZoneRows.Children.Count == 0) NavZoneRows.Children.Add(Parts.Hint("No zone yet: the game's navigation stays as it is."));
        NavZoneInspector.Children.Clear();
        // With no zone selected, the inspector stays empty.
        if (s.SelectedNavZone is not { } selected) return;
        var about = Parts.Hint("");
        // A zone sized 4, 2.5, 3 and turned 90 reads "Name: 4 × 2.5 × 3 m, turned 90°".
        about.Text = Loc.F("{0}: {1:0.#} × {2:0.#} × {3:0.#} m, turned {4:0}°", selected.Name, selected.Size.X, selected.Size.Y, selected.Size.Z, selected.Yaw);
        NavZoneInspector.Children.Add(about);
        var rebuild = Parts.ActionButton("Rebuild this zone");
        // Both buttons capture the zone selected when the panel was built. The next keyed rebuild
        // replaces them when the selection changes.
        rebuild.Click += (_, _) => ToolSession?.RebuildNavigation(selected.Id);
        var delete = Parts.ActionButton("Delete zone");
        delete.Click += (_, _) => ToolSession?.DeleteNavZones([selected.Id]);
        NavZoneInspector.Children.Add(Parts.Columns(rebuild, delete));
    }
}
