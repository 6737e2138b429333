using LANVORIO.Core;
using LANVORIO.Studio.Session;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

// The edit layers: what the edits work on — the scene, collision, occlusion,
// navigation or interiors — picked from the toolbar or the World panel, and the layer panel the
// inspector shows on the Collision and Occlusion layers: which volumes show, how far, see-through
// and dimming, the colours by preset or type, and adding and fitting volumes. The same session
// calls as the bridge's layer, collision and collision-do ops.
public sealed partial class MainWindow
{
    private object? _layerPanelKey;

    /// <summary>The layer panel (StackPanel 249), placed in the inspector by its builder.</summary>
    private StackPanel BuildLayerPanel()
    {
        var range = Wire(294, ToolSlider(0, 300, 5));
        var size = Wire(292, ToolSlider(0, 100, 1));
        var sizeRow = Wire(284, ToolSliderRow(Loc.T("Largest"), size, Wire(293, new TextBlock())));
        ToolTipService.SetToolTip(sizeRow, Loc.T("Hides occluders larger than this, to see the small ones inside big ones (0 shows every size)"));
        var section = Parts.Section(this, 271, "Collision",
            Wire(283, Parts.Hint("")),
            Wire(285, Parts.Stack(Wire(290, Parts.Check("The game's collision")), Wire(291, Parts.Check("The project's collision")))),
            Wire(286, Parts.Check("See them through walls")),
            Wire(287, Parts.Check("Fade the others while one is selected")),
            Wire(288, Parts.Check("Dim the world behind them")),
            ToolSliderRow(Loc.T("Range"), range, Wire(295, new TextBlock())),
            sizeRow,
            Wire(289, Parts.Hint("")));

        // The add buttons carry what they add in their Tag: the shape's kind, or whether the occluder is a plane.
        var collision = Wire(275, Parts.Rows(new Grid { RowSpacing = 6 },
            Parts.Columns(
                Wire(280, Parts.ActionButton("Box", tag: CollisionShapeKind.Box, glyph: "\uE739")),
                Wire(281, Parts.ActionButton("Sphere", tag: CollisionShapeKind.Sphere, glyph: "\uEA3A")),
                Wire(282, Parts.ActionButton("Capsule", tag: CollisionShapeKind.Capsule, glyph: "\uE91F"))),
            Wire(276, Parts.ActionButton("Fit to the selected meshes", glyph: "\uE9A6"))));
        var occluder = Wire(277, Parts.Columns(
            Wire(278, Parts.ActionButton("Box occluder", tag: false, glyph: "\uE739")),
            Wire(279, Parts.ActionButton("Plane occluder", tag: true, glyph: "\uE7B8"))));
        var add = Parts.Section(this, 272, "Add in front of the camera", collision, occluder);
        var colours = Parts.Section(this, 273, "Colours", Wire(274, new StackPanel { Spacing = 2 }));

        var panel = Wire(249, new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed, Children = { section, add, colours } });
        WatchView();
        return panel;
    }

    // ── the layer ──

    /// <summary>Which layer the edits work on (toolbar, World panel and the bridge's <c>layer</c> and <c>api.view</c>).</summary>
    internal void SetLayer(StudioSession.EditLayer layer)
    {
        if (Controller?.Session is not { } s)
            return;
        if (s.Layer != layer)
        {
            s.Layer = layer;
            s.LayerDisplayVersion++;
            App.Breadcrumb("Layer " + layer);
        }
        ShowLayer(layer);
        RefreshLayerPanel();
        // The layer's settings are in the inspector.
        if (layer != StudioSession.EditLayer.Scene)
            TryShowTab("Inspector");
    }

    private void OnLayerClick(object sender, RoutedEventArgs e)
    {
        if (sender is RadioMenuFlyoutItem { Tag: StudioSession.EditLayer layer })
            SetLayer(layer);
    }

    private void OnLayerPanelChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_viewRefreshing && LayerPanelBox.SelectedItem is ComboBoxItem { Tag: StudioSession.EditLayer layer })
            SetLayer(layer);
    }

    /// <summary>The layer's name and glyph on the toolbar, its radio item and the World panel's box.</summary>
    private void ShowLayer(StudioSession.EditLayer layer)
    {
        LayerButtonIcon.Glyph = LayerGlyph(layer);
        LayerButtonText.Text = LayerName(layer);
        foreach (var item in new[] { SceneLayerButton, CollisionLayerButton, OcclusionLayerButton, NavigationLayerButton, InteriorLayerButton })
            item.IsChecked = (StudioSession.EditLayer)item.Tag == layer;
        bool was = _viewRefreshing;
        _viewRefreshing = true;
        try { LayerPanelBox.SelectedIndex = (int)layer; }
        finally { _viewRefreshing = was; }
    }

    // ── the layer panel ──

    private void RefreshLayerPanelIfChanged(StudioSession s)
    {
        object key = (s.Layer, s.LayerDisplayVersion, s.CollisionRange, s.OccluderRange, s.MaxOccluderSize, s.CollisionCapped, s.OccluderCapped,
            s.Document.Revision, s.Document.ResidentSectors.Count, s.LayerXray, (s.FadeUnselected, s.DimWorld, s.ShowGameCollision, s.ShowProjectCollision));
        if (ToolKeyChanged(ref _layerPanelKey, key))
            RefreshLayerPanel();
    }

    /// <summary>Writes the layer panel from the session (and the bridge's <c>layer</c>, after it changed the display).</summary>
    internal void RefreshLayerPanel()
    {
        if (Controller?.Session is not { } s)
            return;
        bool collision = s.Layer == StudioSession.EditLayer.Collision, occlusion = s.Layer == StudioSession.EditLayer.Occlusion;
        LayerPanel.Visibility = Parts.Shown(collision || occlusion);
        if (!collision && !occlusion)
            return;
        bool was = _viewRefreshing;
        _viewRefreshing = true;
        try
        {
            LayerSection.Header = LayerName(s.Layer);
            LayerHint.Text = collision
                ? Loc.T("What stops the player and the cars. Click a volume to select it; the game's volumes become editable copies when moved.")
                : Loc.T("Occluders hide what is behind them from the game's renderer. Add volumes where the city is hidden anyway, such as inside buildings.");
            CollisionSourceRow.Visibility = Parts.Shown(collision);
            LayerGameBox.IsChecked = s.ShowGameCollision;
            LayerProjectBox.IsChecked = s.ShowProjectCollision;
            LayerXrayBox.IsChecked = s.LayerXray;
            LayerFadeBox.IsChecked = s.FadeUnselected;
            LayerDimBox.IsChecked = s.DimWorld;
            float range = collision ? s.CollisionRange : s.OccluderRange;
            LayerRangeSlider.Value = range;
            LayerRangeText.Text = Loc.F("{0:0} m", range);
            OccluderSizeRow.Visibility = Parts.Shown(occlusion);
            OccluderSizeSlider.Value = s.MaxOccluderSize;
            OccluderSizeText.Text = s.MaxOccluderSize > 0 ? Loc.F("{0:0} m", s.MaxOccluderSize) : Loc.T("Any");
            LayerStats.Text = LayerStatistics(s, collision);
            LayerAddCollision.Visibility = Parts.Shown(collision);
            LayerAddOccluder.Visibility = Parts.Shown(occlusion);
            LayerColoursSection.Header = collision ? Loc.T("Colours by preset") : Loc.T("Colours by occluder type");
            FillLayerLegend(s, collision);
        }
        finally { _viewRefreshing = was; }
    }

    private static string LayerStatistics(StudioSession s, bool collision)
    {
        var sectors = s.Document.ResidentSectors.Values;
        string counts = collision
            ? Loc.F("{0:N0} game volumes loaded · {1:N0} in the project", sectors.Sum(x => x.CollisionActors.Length), s.Document.Project.Changes.Collisions.Count)
            : Loc.F("{0:N0} game occluders loaded · {1:N0} in the project", sectors.Sum(x => x.Placements.Count(p => p.OccluderNode)),
                s.Elements.Values.Count(e => e.Properties.Kind == ElementKind.Occluder));
        bool capped = collision ? s.CollisionCapped : s.OccluderCapped;
        return capped ? counts + "\n" + Loc.T("Only the nearest ones ahead are drawn: lower the range to see them all.") : counts;
    }

    /// <summary>One row per preset (collision) or occluder type, in its colour, with a box that shows or hides it.</summary>
    private void FillLayerLegend(StudioSession s, bool collision)
    {
        var hidden = collision ? s.HiddenCollisionPresets : s.HiddenOccluderTypes;
        IEnumerable<string> names = collision ? CollisionPresets.Presets : MeshOccluder.Types.Order(StringComparer.Ordinal);
        LayerLegend.Children.Clear();
        foreach (string name in names)
        {
            var box = new CheckBox { Content = name, IsChecked = !hidden.Contains(name), MinWidth = 0 };
            box.Click += (_, _) =>
            {
                if (box.IsChecked == true) hidden.Remove(name);
                else hidden.Add(name);
                s.LayerDisplayVersion++;
            };
            LayerLegend.Children.Add(Parts.Row(Parts.Swatch(CollisionPresets.Color(name)), box));
        }
    }

    /// <summary>The five display boxes: see-through, fade, dim, and the game's and the project's collision.</summary>
    private void OnLayerDisplay(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s || sender is not CheckBox box)
            return;
        bool on = box.IsChecked == true;
        if (box == LayerXrayBox) s.LayerXray = on;
        else if (box == LayerFadeBox) s.FadeUnselected = on;
        else if (box == LayerDimBox) s.DimWorld = on;
        else if (box == LayerGameBox) s.ShowGameCollision = on;
        else if (box == LayerProjectBox) s.ShowProjectCollision = on;
        s.LayerDisplayVersion++;
    }

    private void OnLayerRange(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_viewRefreshing || Controller?.Session is not { } s)
            return;
        if (s.Layer == StudioSession.EditLayer.Occlusion)
            s.OccluderRange = (float)e.NewValue;
        else
            SetCollisionRange((float)e.NewValue);
        LayerRangeText.Text = Loc.F("{0:0} m", e.NewValue);
    }

    /// <summary>How far from the camera collision volumes are drawn; zero hides them (layer panel and the bridge's <c>layer</c> and <c>api.view</c>).</summary>
    internal void SetCollisionRange(float metres)
    {
        if (Controller?.Session is not { } s)
            return;
        s.CollisionRange = Math.Max(0, metres);
        if (s.Layer == StudioSession.EditLayer.Collision)
            RefreshLayerPanel();
    }

    private void OnOccluderSize(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_viewRefreshing || Controller?.Session is not { } s)
            return;
        s.MaxOccluderSize = (float)e.NewValue;
        OccluderSizeText.Text = e.NewValue > 0 ? Loc.F("{0:0} m", e.NewValue) : Loc.T("Any");
    }

    /// <summary>Scrolls the inspector to the layer panel, then <paramref name="offset"/> further down it (the bridge's <c>collision-scroll</c>).</summary>
    internal void ScrollCollisionPanel(double offset)
    {
        TryShowTab("Inspector");
        InspectorPanel.UpdateLayout();
        if (InspectorPanel.Content is not UIElement content)
            return;
        double top = LayerPanel.TransformToVisual(content).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
        InspectorPanel.ChangeView(null, Math.Max(0, top + offset), null, disableAnimation: true);
    }

    // ── collision and occluders anywhere ──

    private void OnCollisionMenu(object sender, RoutedEventArgs e) => ShowCollisionEverywhere(CollisionMenu.IsChecked);

    private void OnShowCollisionBox(object sender, RoutedEventArgs e) => ShowCollisionEverywhere(ShowCollisionBox.IsChecked == true);

    /// <summary>Collision drawn whatever the layer (the Collision layer always shows it).</summary>
    private void ShowCollisionEverywhere(bool on)
    {
        if (Controller?.Session is not { } s)
            return;
        s.ShowCollision = on;
        CollisionMenu.IsChecked = on;
        ShowCollisionBox.IsChecked = on;
    }

    /// <summary>Occluders drawn whatever the layer (the Occlusion layer always shows them).</summary>
    private void OnShowOccludersBox(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is { } s)
            s.ShowOccluders = ShowOccludersBox.IsChecked == true;
    }

    /// <summary>Every selected mesh gets a box collision that fits it, in one undo step.</summary>
    private void OnFitCollision(object sender, RoutedEventArgs e) => Controller?.Session.FitCollisionToSelection();

    /// <summary>A collision shape of the kind the button carries, 6 m in front of the camera as the bridge's <c>collision-do add</c> puts it.</summary>
    private void OnAddCollision(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is { } s && sender is FrameworkElement { Tag: CollisionShapeKind kind })
            s.AddCollisionAt(kind, Coordinates.ViewToGame(s.Camera.Eye + s.Camera.Forward * 6));
    }

    /// <summary>A box or plane occluder (the button's Tag says plane), 6 m in front of the camera.</summary>
    private void OnAddOccluder(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is { } s && sender is FrameworkElement { Tag: bool plane })
            s.AddOccluderAt(plane, Coordinates.ViewToGame(s.Camera.Eye + s.Camera.Forward * 6));
    }
}
