using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LANVORIO.Studio;

/// <summary>What the road, traffic, elevator, terrain, mesh-edit and navigation panels share beside
/// the panel parts: their refresh from the session, and the slider rows.</summary>
public sealed partial class MainWindow
{
    /// <summary>True while the panels are written from the session: the value events that raises
    /// must not write the same values back as edits.</summary>
    private bool _refreshingTools;

    /// <summary>Writes every shown tool panel from the session, on the panels' refresh: the viewport,
    /// the bridge and undo change what the panels show, so they follow the session rather than their own clicks.</summary>
    private void RefreshToolPanels(StudioSession s)
    {
        _refreshingTools = true;
        try
        {
            RefreshRoadPanels(s);
            RefreshTrafficPanel(s);
            RefreshElevatorPanels(s);
            RefreshTerrainPanel(s);
            RefreshMeshEditPanel(s);
            RefreshNavigationPanel(s);
        }
        finally { _refreshingTools = false; }
    }

    /// <summary>The session a tool handler acts on; null while the panels are written from it, or
    /// before the viewport is up.</summary>
    private StudioSession? ToolSession => _refreshingTools ? null : Controller?.Session;

    /// <summary>True when <paramref name="now"/> differs from the key a panel was last drawn for,
    /// and remembers it.</summary>
    private static bool ToolKeyChanged(ref object? key, object now)
    {
        if (Equals(key, now)) return false;
        key = now;
        return true;
    }

    private static Slider ToolSlider(double minimum, double maximum, double step) =>
        new() { Minimum = minimum, Maximum = maximum, StepFrequency = step, SmallChange = step };

    /// <summary>A label, a slider and the slider's value text, the text on the right.</summary>
    private static Grid ToolSliderRow(string label, Slider slider, TextBlock value)
    {
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        var name = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        value.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(value, 2);
        row.Children.Add(name);
        row.Children.Add(slider);
        row.Children.Add(value);
        return row;
    }

    /// <summary>A NumberBox value for the session: null when the box was emptied (NaN).</summary>
    private static float? ToolValue(NumberBox box) => double.IsNaN(box.Value) ? null : (float)box.Value;
}
