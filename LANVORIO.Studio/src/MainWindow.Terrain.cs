/*
 * Runs the Terrain tool's side panel, keeping the brush itself on the session rather than in the
 * controls. Each handler builds a new TerrainBrush record from the current one through
 * ChangeTerrainBrush, so only its own field changes, and stores the validated result back on
 * ToolSession. BuildTerrainPanel creates the controls once and tags the brush and layer buttons
 * with the value they stand for. RefreshTerrainPanel copies the session's brush, layers and edit
 * count back into those controls, skipping the rewrite when its key tuple is unchanged. Handlers
 * that alter what the panel shows reset _terrainPanelKey so the next refresh rewrites everything.
 */
using LANVORIO.Core.Terrain;
using LANVORIO.Render;
using LANVORIO.Studio.Session;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

/// <summary>The terrain jobs: the brush and its settings, objects following the ground, clearing
/// the edits, and the material shading that shows the painted layers.</summary>
public sealed partial class MainWindow
{
    /// <summary>The brushes the Terrain tool offers, by the names the editor gives them.</summary>
    private static readonly (string Name, TerrainBrushKind Kind)[] TerrainBrushes =
    [
        ("Raise", TerrainBrushKind.Raise), ("Dig", TerrainBrushKind.Lower), ("Smooth", TerrainBrushKind.Smooth),
        ("Level", TerrainBrushKind.Flatten), ("Mountains", TerrainBrushKind.Mountain), ("Roughen", TerrainBrushKind.Roughen),
        ("Terraces", TerrainBrushKind.Terrace), ("Erosion", TerrainBrushKind.Erode), ("Ramp", TerrainBrushKind.Ramp),
        ("Cut a hole", TerrainBrushKind.Hole), ("Restore", TerrainBrushKind.Restore), ("Paint", TerrainBrushKind.Paint),
        ("Clear plants", TerrainBrushKind.ClearPlants),
    ];

    /// <summary>
    /// Last key tuple handed to ToolKeyChanged; handlers set it to null so the following refresh
    /// sees a change and rewrites the controls.
    /// </summary>
    private object? _terrainPanelKey;
    /// <summary>
    /// Number of layer buttons currently built; starting at -1 makes the first refresh build the
    /// list even when there are zero layers, after which buttons are rebuilt only when the count
    /// changes.
    /// </summary>
    private int _terrainLayersShown = -1;

    /// <summary>Writes a change into the session's brush, kept within its limits.</summary>
    private void ChangeTerrainBrush(Func<TerrainBrush, TerrainBrush> change)
    {
        // With no session the change is dropped; the lambda receives the session's current brush,
        // so a handler changes one field and keeps every other setting.
        if (ToolSession is { } s) s.TerrainBrush = change(s.TerrainBrush).Validated();
    }

    private void OnTerrainBrushKind(object sender, RoutedEventArgs e)
    {
        // The key is cleared even for a sender without a kind tag, so the next refresh re-checks
        // exactly one brush button, undoing the toggle's own flip.
        if (sender is ToggleButton { Tag: TerrainBrushKind kind }) ChangeTerrainBrush(b => b with { Kind = kind });
        _terrainPanelKey = null;
    }

    private void OnTerrainLayer(object sender, RoutedEventArgs e)
    {
        // Picking a layer also switches to painting with Erase off, e.g. clicking layer 2 while
        // Smooth is active gives Kind Paint, Layer 2.
        if (sender is ToggleButton { Tag: int layer }) ChangeTerrainBrush(b => b with { Kind = TerrainBrushKind.Paint, Layer = layer, Erase = false });
        _terrainPanelKey = null;
    }

    private void OnTerrainStrength(object sender, RangeBaseValueChangedEventArgs e)
    {
        // The text block is checked for null because this can run before it has been assigned.
        if (TerrainStrengthText is not null) TerrainStrengthText.Text = e.NewValue.ToString("0.0");
        ChangeTerrainBrush(b => b with { Strength = (float)e.NewValue });
    }

    private void OnTerrainSize(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (TerrainSizeText is not null) TerrainSizeText.Text = Loc.F("{0:0.#} m", e.NewValue);
        ChangeTerrainBrush(b => b with { Radius = (float)e.NewValue });
    }

    private void OnTerrainHardness(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (TerrainHardnessText is not null) TerrainHardnessText.Text = e.NewValue.ToString("0.00");
        ChangeTerrainBrush(b => b with { Hardness = (float)e.NewValue });
    }

    private void OnTerrainNoise(object sender, RangeBaseValueChangedEventArgs e) =>
        ChangeTerrainBrush(b => b with { NoiseScale = (float)e.NewValue });

    /// <summary>
    /// The seed falls between 1 and int.MaxValue - 1, so it is never zero.
    /// </summary>
    private void OnTerrainSeed(object sender, RoutedEventArgs e) =>
        ChangeTerrainBrush(b => b with { Seed = Random.Shared.Next(1, int.MaxValue) });

    /// <summary>Where paint goes by slope: anywhere, only steeper than the angle (cliffs), or only
    /// gentler (flats); the sign of the brush's slope carries which.</summary>
    private void OnTerrainSlope(object sender, SelectionChangedEventArgs e) => ChangeTerrainBrush(b => b with { PaintSlope = TerrainSlopeFromBoxes() });

    /// <summary>
    /// Both slope handlers rebuild the value from both boxes, so changing either the mode or the
    /// angle gives the same signed result.
    /// </summary>
    private void OnTerrainSlopeAngle(NumberBox sender, NumberBoxValueChangedEventArgs args) => ChangeTerrainBrush(b => b with { PaintSlope = TerrainSlopeFromBoxes() });

    private float TerrainSlopeFromBoxes()
    {
        // An empty angle box counts as 30, and the angle is clamped to 1–89; e.g. "Only gentler
        // than" (index 2) with 45 gives -45, and "On any slope" gives 0 whatever the angle.
        float angle = Math.Clamp(Parts.Value(TerrainSlopeAngleBox, 30f), 1f, 89f);
        return TerrainSlopeBox.SelectedIndex switch { 1 => angle, 2 => -angle, _ => 0f };
    }

    private void OnTerrainLevel(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // While levelling to the stroke start is checked, TargetHeight stays null and the typed
        // level is ignored.
        if (TerrainLevelUnderBox.IsChecked != true) ChangeTerrainBrush(b => b with { TargetHeight = ToolValue(sender) });
    }

    /// <summary>Checked: the level is the ground's height where each stroke starts, not the typed one.</summary>
    private void OnTerrainLevelUnder(object sender, RoutedEventArgs e)
    {
        TerrainLevelBox.IsEnabled = TerrainLevelUnderBox.IsChecked != true;
        // A null TargetHeight stands for the stroke-start level; unchecking takes the level box's
        // current value again.
        ChangeTerrainBrush(b => b with { TargetHeight = TerrainLevelUnderBox.IsChecked == true ? null : ToolValue(TerrainLevelBox) });
    }

    private void OnTerrainFollow(object sender, RoutedEventArgs e)
    {
        if (ToolSession is { } s) s.TerrainObjectsFollow = TerrainFollowBox.IsChecked == true;
    }

    private void OnTerrainClear(object sender, RoutedEventArgs e) => ToolSession?.ClearTerrain();

    /// <summary>Switches the viewport to material shading, where the painted layers show, and back.</summary>
    private void OnTerrainMaterialShading(object sender, RoutedEventArgs e)
    {
        if (ToolSession is null || Controller is not { } v) return;
        // Any shading other than Material switches to Material, and Material switches back to
        // Render.
        v.Renderer.Shading = v.Renderer.Shading == SceneShading.Material ? SceneShading.Render : SceneShading.Material;
        // The choice is stored in Settings as well as on the renderer.
        Settings.Shading = v.Renderer.Shading;
        _terrainPanelKey = null;
    }

    private StackPanel BuildTerrainPanel()
    {
        var brushes = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 96 };
        foreach (var (name, kind) in TerrainBrushes)
        {
            // The kind sits in Tag, where OnTerrainBrushKind and RefreshTerrainPanel read it back.
            var button = new ToggleButton { Content = Loc.T(name), Tag = kind, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(2) };
            button.Click += OnTerrainBrushKind;
            brushes.Children.Add(button);
        }
        Connect(492, brushes);
        var sizeText = Wire(506, new TextBlock());
        // The size slider's range comes from the brush's own radius limits.
        var size = Wire(505, ToolSlider(TerrainBrush.MinRadius, TerrainBrush.MaxRadius, 0.5));
        var strengthText = Wire(504, new TextBlock());
        var strength = Wire(503, ToolSlider(0.1, 10, 0.1));
        var hardnessText = Wire(502, new TextBlock());
        var hardness = Wire(501, ToolSlider(0, 1, 0.05));

        var level = Wire(499, Parts.Number("Level (m)", -1000, 2000, 0.5));
        var levelUnder = Wire(500, Parts.Check("Level to where the stroke starts"));
        var flattenRow = Wire(493, Parts.Columns(level, levelUnder));
        var noise = Wire(497, ToolSlider(1, 500, 1));
        var seed = Wire(498, Parts.ActionButton("New pattern"));
        var noiseRow = Wire(494, Parts.Columns(Parts.Stack(Parts.Caption("Feature size"), noise), seed));

        var paint = Wire(485, new PanelSection { Header = Loc.T("Paint") });
        var layers = Wire(488, new StackPanel { Spacing = 2 });
        var slope = Wire(490, Parts.Combo("Where", [Loc.T("On any slope"), Loc.T("Only steeper than"), Loc.T("Only gentler than")]));
        var slopeAngle = Wire(491, Parts.Number("Angle (°)", 1, 89, 1));
        var shading = Wire(489, Parts.ActionButton(""));
        // The Paint section holds the layer list, the slope row and the shading button; refresh
        // shows it only for the Paint brush.
        foreach (var child in new UIElement[] { layers, Parts.Columns(slope, slopeAngle), shading }) paint.Children.Add(child);

        var follow = Wire(496, Parts.Check("Objects follow the ground"));
        var cursor = Wire(495, Parts.Hint(""));
        var edited = Wire(486, Parts.Hint(""));
        var clear = Wire(487, Parts.ActionButton("Clear all terrain edits"));

        var panel = Parts.Stack(Parts.Caption("Terrain"), brushes, ToolSliderRow(Loc.T("Size"), size, sizeText),
            ToolSliderRow(Loc.T("Strength"), strength, strengthText), ToolSliderRow(Loc.T("Hardness"), hardness, hardnessText),
            flattenRow, noiseRow, paint, follow, cursor, edited, clear);
        Connect(245, panel);
        return panel;
    }

    /// <summary>Shown with the Terrain tool: the brush as the session has it, the paint layers,
    /// and what has been edited.</summary>
    private void RefreshTerrainPanel(StudioSession s)
    {
        // Nothing happens before the panel has been built.
        if (TerrainPanel is null) return;
        TerrainPanel.Visibility = Parts.Shown(s.TerrainMode);
        if (!s.TerrainMode) return;
        // The cursor line is written on every refresh, before the key check, because the cursor
        // position is not part of the key.
        TerrainCursorText.Text = s.TerrainCursor is { } at
            ? Loc.F("Cursor at {0:0.0}, {1:0.0}, ground {2:0.00} m", at.X, at.Y, at.Z) : Loc.T("Point at the ground to sculpt it.");
        var brush = s.TerrainBrush;
        var layers = s.TerrainLayerNames;
        var shading = Controller!.Renderer.Shading;
        // The brush is a record, so any change to one of its fields changes the key, as do a new
        // terrain or document version, a different layer count or a shading switch.
        if (!ToolKeyChanged(ref _terrainPanelKey, (brush, s.TerrainObjectsFollow, s.TerrainVersion, s.Document.Revision, layers.Count, shading))) return;
        foreach (var button in TerrainBrushGrid.Children.OfType<ToggleButton>())
            button.IsChecked = button.Tag is TerrainBrushKind kind && kind == brush.Kind;
        TerrainSizeSlider.Value = brush.Radius;
        TerrainSizeText.Text = Loc.F("{0:0.#} m", brush.Radius);
        TerrainStrengthSlider.Value = brush.Strength;
        TerrainStrengthText.Text = brush.Strength.ToString("0.0");
        TerrainHardnessSlider.Value = brush.Hardness;
        TerrainHardnessText.Text = brush.Hardness.ToString("0.00");
        // Each settings row shows only for the brushes that use it: the level row for Level, the
        // noise row for Mountains, Roughen and Terraces.
        TerrainFlattenRow.Visibility = Parts.Shown(brush.Kind == TerrainBrushKind.Flatten);
        TerrainLevelUnderBox.IsChecked = brush.TargetHeight is null;
        TerrainLevelBox.IsEnabled = brush.TargetHeight is not null;
        if (brush.TargetHeight is { } target) TerrainLevelBox.Value = target;
        TerrainNoiseRow.Visibility = Parts.Shown(brush.Kind is TerrainBrushKind.Mountain or TerrainBrushKind.Roughen or TerrainBrushKind.Terrace);
        TerrainNoiseSlider.Value = brush.NoiseScale;
        TerrainPaintSection.Visibility = Parts.Shown(brush.Kind == TerrainBrushKind.Paint);
        // This reverses TerrainSlopeFromBoxes: -45 selects index 2 and puts 45 in the angle box;
        // at 0 the box keeps its last angle but is disabled.
        TerrainSlopeBox.SelectedIndex = brush.PaintSlope > 0 ? 1 : brush.PaintSlope < 0 ? 2 : 0;
        if (brush.PaintSlope != 0) TerrainSlopeAngleBox.Value = MathF.Abs(brush.PaintSlope);
        TerrainSlopeAngleBox.IsEnabled = brush.PaintSlope != 0;
        TerrainShadingButton.Content = shading == SceneShading.Material ? Loc.T("Back to the usual shading") : Loc.T("Show the painted materials");
        // Layer buttons are rebuilt only when the count changes, so names changed under the same
        // count keep their old captions.
        if (_terrainLayersShown != layers.Count)
        {
            _terrainLayersShown = layers.Count;
            TerrainLayerList.Children.Clear();
            for (int i = 0; i < layers.Count; i++)
            {
                var layer = new ToggleButton { Content = layers[i], Tag = i, HorizontalAlignment = HorizontalAlignment.Stretch };
                layer.Click += OnTerrainLayer;
                TerrainLayerList.Children.Add(layer);
            }
        }
        // Checks only the button whose index matches the brush's layer.
        foreach (var layer in TerrainLayerList.Children.OfType<ToggleButton>()) layer.IsChecked = layer.Tag is int i && i == brush.Layer;
        TerrainFollowBox.IsChecked = s.TerrainObjectsFollow;
        // A null terrain counts as no edits, which also disables the clear button.
        int edited = s.Terrain?.EditedCells.Count() ?? 0;
        TerrainEditedText.Text = edited == 0 ? Loc.T("No terrain edited yet.") : Loc.F("{0} terrain cells edited in this project.", edited);
        TerrainClearButton.IsEnabled = edited > 0;
    }
}
