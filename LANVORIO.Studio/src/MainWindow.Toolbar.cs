using LANVORIO.Core;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

// The floating toolbar over the viewport: the tools, the selection's quick
// actions, fly and walk with the speed, the field of view, the edit layer, local space, snapping,
// the pivot, the view distance, the materials and the wireframe and atmosphere toggles; its grip,
// orientation and reset. Also the transform preferences the Edit menu holds: Blender keys and
// aligning what is placed to the surface.
public sealed partial class MainWindow
{
    /// <summary>The toolbar's default distance from the viewport's top edge, and its margin from every edge.</summary>
    private const double ToolbarTop = 16, ToolbarMargin = 8;

    /// <summary>The tool toggles with the tool each stands for, in toolbar order.</summary>
    private static readonly (int Id, EditorTool Tool, string Label, string Glyph)[] ToolButtons =
    [
        (631, EditorTool.Select, "Select", "\uE8B0"), (632, EditorTool.Move, "Move", "\uE7C2"),
        (633, EditorTool.Rotate, "Rotate", "\uE7AD"), (634, EditorTool.Scale, "Scale", "\uE740"),
        (635, EditorTool.Place, "Place", "\uE710"), (636, EditorTool.Road, "Roads", "\uE804"),
        (637, EditorTool.Element, "Elements", "\uEA80"), (638, EditorTool.Traffic, "Traffic paths", "\uE7EC"),
        (639, EditorTool.Elevator, "Elevators", "\uE74A"), (640, EditorTool.Terrain, "Terrain", "\uE909"),
    ];

    /// <summary>The Blender-keys question on screen, and the transform its key asked for.</summary>
    private ContentDialog? _blenderDialog;
    private ModalKind _blenderPending;

    private Canvas BuildFloatingToolbar()
    {
        var items = Wire(648, new StackPanel { Spacing = 2, Orientation = Settings.ToolbarVertical ? Orientation.Vertical : Orientation.Horizontal });
        var grip = Wire(649, new GripBorder { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
        grip.Content = new Border
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Padding = new Thickness(4),
            Child = Wire(687, new FontIcon { FontSize = 12, Opacity = 0.6 }),
        };
        ToolTipService.SetToolTip(grip, Loc.T("Drag to move the toolbar; double-click to turn it"));
        grip.Dragged += (dx, dy) =>
        {
            // From where it is shown, which is kept inside the view, so a drag past an edge does not run away.
            Settings.ToolbarX = Canvas.GetLeft(FloatingToolbar) + dx;
            Settings.ToolbarY = Canvas.GetTop(FloatingToolbar) + dy;
            PlaceToolbar();
        };
        grip.DragCompleted += Settings.Save;
        items.Children.Add(grip);

        var tools = new StackPanel { Orientation = items.Orientation, Spacing = 2 };
        foreach (var (id, tool, label, glyph) in ToolButtons)
            tools.Children.Add(ToolbarToggle(id, label, glyph, tool, Settings.KeyFor(tool.ToString())));
        tools.Children.Add(ToolbarToggle(641, "Edit the mesh", "\uE70F", null, Settings.KeyFor("MeshEdit")));
        items.Children.Add(Wire(601, new Border { CornerRadius = new CornerRadius(4), Background = Parts.Brush("AccentSoftBrush"), Child = tools }));

        items.Children.Add(ToolbarButton(642, "Asset library", "\uE8F1"));
        items.Children.Add(ToolbarButton(643, "Frame the selection", "\uE71E"));
        items.Children.Add(ToolbarButton(644, "Drop to the ground", "\uE74B"));
        items.Children.Add(ToolbarButton(645, "Duplicate", "\uE8C8"));
        items.Children.Add(ToolbarButton(646, "Delete", "\uE74D"));

        items.Children.Add(ToolbarToggle(650, "Fly", "\uE709", null, Settings.KeyFor("ToggleWalk")));
        items.Children.Add(ToolbarToggle(651, "Walk", "\uE805", null, Settings.KeyFor("ToggleWalk")));
        var speed = Wire(675, new Slider
        {
            Width = 90, Minimum = Math.Log2(0.5), Maximum = Math.Log2(2000), StepFrequency = 0.05, SmallChange = 0.25,
            VerticalAlignment = VerticalAlignment.Center, Value = Math.Log2(Settings.FlySpeed),
        });
        ToolTipService.SetToolTip(speed, Loc.T("Flying speed (the wheel changes it too)"));
        items.Children.Add(Parts.Row(Wire(676, new TextBlock { MinWidth = 52, VerticalAlignment = VerticalAlignment.Center, Style = Parts.Resource<Style>("CaptionStyle") }), speed));
        var fov = Wire(653, new Button
        {
            Style = Parts.Resource<Style>("SubtleButtonStyle"),
            Content = Parts.Row(Parts.Icon("\uE7B3"), Wire(674, new TextBlock())),
        });
        ToolTipService.SetToolTip(fov, Loc.T("Field of view (Ctrl + wheel zooms); click to reset it"));
        items.Children.Add(fov);

        var layers = new MenuFlyout();
        foreach (var (id, layer, label) in new[]
        {
            (679, StudioSession.EditLayer.Scene, "Scene"), (680, StudioSession.EditLayer.Collision, "Collision"),
            (681, StudioSession.EditLayer.Occlusion, "Occlusion"), (682, StudioSession.EditLayer.Navigation, "Navigation"),
            (683, StudioSession.EditLayer.Interior, "Interiors"),
        })
            layers.Items.Add(Wire(id, new RadioMenuFlyoutItem { Text = Loc.T(label), GroupName = "EditLayer", Tag = layer, Icon = Parts.Icon(LayerGlyph(layer)) }));
        var layerButton = Wire(652, new Button
        {
            Style = Parts.Resource<Style>("SubtleButtonStyle"),
            Content = Parts.Row(Wire(677, Parts.Icon(LayerGlyph(StudioSession.EditLayer.Scene))), Wire(678, new TextBlock { Text = Loc.T("Scene") })),
            Flyout = layers,
        });
        ToolTipService.SetToolTip(layerButton, Loc.T("What the edits work on: the scene, collision, occlusion, navigation or interiors"));
        items.Children.Add(layerButton);

        var space = Wire(654, new ToggleButton { Style = Parts.Resource<Style>("SubtleButtonStyle"), IsChecked = Settings.LocalSpace, Content = Wire(673, new TextBlock()) });
        ToolTipService.SetToolTip(space, Loc.T("Move and turn along the object's own axes (local) or the world's (global)"));
        items.Children.Add(space);
        items.Children.Add(ToolbarToggle(655, "Snap to the grid (Ctrl inverts it while dragging)", "\uE80A", null, ""));
        items.Children.Add(ToolbarToggle(656, "Snap to the objects around", "\uE8A3", null, ""));
        var pivots = new MenuFlyout();
        foreach (var (id, mode) in new[] { (670, PivotMode.Active), (671, PivotMode.Center), (672, PivotMode.Individual) })
            pivots.Items.Add(Wire(id, new RadioMenuFlyoutItem { Text = PivotName(mode), GroupName = "Pivot", Tag = mode }));
        var pivot = Wire(657, new DropDownButton { Style = Parts.Resource<Style>("SubtleButtonStyle"), Content = Wire(669, new TextBlock()), Flyout = pivots });
        ToolTipService.SetToolTip(pivot, Loc.T("What two or more objects turn and scale about"));
        items.Children.Add(pivot);

        var distance = Wire(658, new ComboBox { MinWidth = 96, VerticalAlignment = VerticalAlignment.Center });
        foreach (var step in Enum.GetValues<ViewDistance>())
            distance.Items.Add(new ComboBoxItem { Content = Loc.T(step.ToString()), Tag = step });
        distance.SelectedIndex = (int)Settings.ViewDistance;
        ToolTipService.SetToolTip(distance, Loc.T("How far the world loads around the camera"));
        items.Children.Add(distance);
        items.Children.Add(BuildMaterialsButton());
        items.Children.Add(ToolbarToggle(660, "Wireframe", "\uE8A9", null, ""));
        items.Children.Add(ToolbarToggle(661, "Night atmosphere: lights, glow and tone", "\uE708", null, ""));

        var orientation = new MenuFlyout();
        orientation.Items.Add(Wire(684, new RadioMenuFlyoutItem { Text = Loc.T("Horizontal"), GroupName = "ToolbarOrientation", Tag = false }));
        orientation.Items.Add(Wire(685, new RadioMenuFlyoutItem { Text = Loc.T("Vertical"), GroupName = "ToolbarOrientation", Tag = true }));
        orientation.Items.Add(new MenuFlyoutSeparator());
        orientation.Items.Add(Wire(686, new MenuFlyoutItem { Text = Loc.T("Reset the toolbar") }));
        var toolbar = Wire(647, new Border
        {
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(8),
            Background = Parts.Brush("TileBackgroundBrush"),
            Child = items,
            ContextFlyout = orientation,
        });
        var canvas = Wire(600, new Canvas());
        canvas.Children.Add(toolbar);
        canvas.SizeChanged += (_, _) => PlaceToolbar();
        toolbar.SizeChanged += (_, _) => PlaceToolbar();
        // The radial menu needs the pointer's place over the view when its key opens it.
        canvas.Loaded += (_, _) => TrackViewportPointer();
        ShowToolbarSettings();
        WatchView();
        return canvas;
    }

    private ToggleButton ToolbarToggle(int id, string label, string glyph, EditorTool? tool, string key)
    {
        var toggle = Wire(id, new ToggleButton { Style = Parts.Resource<Style>("ToolbarButtonStyle"), Content = Parts.Icon(glyph, 16), Tag = tool });
        ToolTipService.SetToolTip(toggle, key.Length > 0 ? Loc.T(label) + " (" + key.Replace("Number", "") + ")" : Loc.T(label));
        return toggle;
    }

    private Button ToolbarButton(int id, string label, string glyph)
    {
        var button = Wire(id, new Button { Style = Parts.Resource<Style>("ToolbarButtonStyle"), Content = Parts.Icon(glyph, 16) });
        ToolTipService.SetToolTip(button, Loc.T(label));
        return button;
    }

    private static string LayerGlyph(StudioSession.EditLayer layer) => layer switch
    {
        StudioSession.EditLayer.Collision => "\uE81E",
        StudioSession.EditLayer.Occlusion => "\uE7B3",
        StudioSession.EditLayer.Navigation => "\uE707",
        StudioSession.EditLayer.Interior => "\uE80F",
        _ => "\uE8B9",
    };

    private static string LayerName(StudioSession.EditLayer layer) => Loc.T(layer == StudioSession.EditLayer.Interior ? "Interiors" : layer.ToString());

    private static string PivotName(PivotMode mode) => Loc.T(mode switch
    {
        PivotMode.Center => "Centre of the selection",
        PivotMode.Individual => "Each one's own origin",
        _ => "The active object",
    });

    /// <summary>Shows what the settings hold on the toolbar's own toggles (the session's state follows in the refresh).</summary>
    private void ShowToolbarSettings()
    {
        SnapButton.IsChecked = Settings.Snap;
        SnapObjectsButton.IsChecked = Settings.SnapObjects;
        LocalSpaceButton.IsChecked = Settings.LocalSpace;
        SpaceLabel.Text = Settings.LocalSpace ? Loc.T("Local") : Loc.T("Global");
        PivotLabel.Text = PivotName(Settings.Pivot);
        foreach (var item in new[] { PivotActive, PivotCenter, PivotIndividual })
            item.IsChecked = (PivotMode)item.Tag == Settings.Pivot;
        ShowToolbarOrientation();
    }

    // ── placing and turning the toolbar ──

    /// <summary>Keeps the toolbar inside the view: where it was dragged, or centred at the top until it is.</summary>
    private void PlaceToolbar()
    {
        double width = ToolbarCanvas.ActualWidth, height = ToolbarCanvas.ActualHeight;
        double w = FloatingToolbar.ActualWidth, h = FloatingToolbar.ActualHeight;
        if (width <= 0 || height <= 0)
            return;
        double x = double.IsNaN(Settings.ToolbarX) ? (width - w) / 2 : Settings.ToolbarX;
        Canvas.SetLeft(FloatingToolbar, Math.Max(ToolbarMargin, Math.Min(x, width - w - ToolbarMargin)));
        Canvas.SetTop(FloatingToolbar, Math.Max(ToolbarMargin, Math.Min(Settings.ToolbarY, height - h - ToolbarMargin)));
    }

    /// <summary>Docks the toolbar's items in a row or a column (the bridge's <c>toolbar</c>), and keeps the choice.</summary>
    internal void SetToolbarVertical(bool vertical)
    {
        Settings.ToolbarVertical = vertical;
        Settings.Save();
        ShowToolbarOrientation();
        PlaceToolbar();
    }

    private void ShowToolbarOrientation()
    {
        bool vertical = Settings.ToolbarVertical;
        var orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
        ToolbarItems.Orientation = orientation;
        if (ToolBox.Child is StackPanel tools) tools.Orientation = orientation;
        ToolbarGripIcon.Glyph = vertical ? "\uE76F" : "\uE784";
        ToolbarHorizontalItem.IsChecked = !vertical;
        ToolbarVerticalItem.IsChecked = vertical;
        // The Window menu's toggle is built by the shell, after the toolbar.
        if (ToolbarVerticalMenu is not null) ToolbarVerticalMenu.IsChecked = vertical;
    }

    private void OnToolbarGripDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        e.Handled = true;
        SetToolbarVertical(!Settings.ToolbarVertical);
    }

    private void OnToolbarOrientation(object sender, RoutedEventArgs e)
    {
        if (sender is RadioMenuFlyoutItem { Tag: bool vertical })
            SetToolbarVertical(vertical);
    }

    private void OnToolbarVerticalMenu(object sender, RoutedEventArgs e) => SetToolbarVertical(ToolbarVerticalMenu.IsChecked);

    /// <summary>Back to a horizontal toolbar centred at the top of the view.</summary>
    private void OnResetToolbar(object sender, RoutedEventArgs e)
    {
        Settings.ToolbarX = double.NaN;
        Settings.ToolbarY = ToolbarTop;
        SetToolbarVertical(false);
    }

    // ── tools ──

    private void OnToolClick(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { Tag: EditorTool tool })
            SetTool(tool);
    }

    /// <summary>Picks the tool the pointer works with (toolbar, shortcuts, panels and the bridge's <c>tool</c>).</summary>
    internal void SetTool(EditorTool tool)
    {
        if (Controller is not { } v)
            return;
        v.Tool = tool;
        // Esc drops what the Place tool holds; choosing the tool again takes the Add panel's item up anew.
        if (tool == EditorTool.Place) v.Placing = PlaceAtPointer;
        ShowTool(tool);
        App.Breadcrumb("Tool " + tool);
    }

    /// <summary>Lights the toggle of the tool in use, and only that one.</summary>
    private void ShowTool(EditorTool tool)
    {
        foreach (var (id, each, _, _) in ToolButtons)
        {
            var toggle = id switch
            {
                631 => SelectTool, 632 => MoveTool, 633 => RotateTool, 634 => ScaleTool, 635 => PlaceTool,
                636 => RoadTool, 637 => ElementTool, 638 => TrafficTool, 639 => ElevatorTool, _ => TerrainTool,
            };
            toggle.IsChecked = each == tool;
        }
    }

    // ── navigation, speed and field of view ──

    /// <summary>Flies freely or walks on the ground (toolbar, the Tab shortcut and the bridge's <c>navigation</c>).</summary>
    internal void SetNavigation(NavigationMode mode)
    {
        if (Controller is not { } v)
            return;
        v.Navigation = mode;
        Settings.Save();
        FlyModeButton.IsChecked = mode == NavigationMode.Fly;
        WalkModeButton.IsChecked = mode == NavigationMode.Walk;
        v.Session.Status = mode == NavigationMode.Walk
            ? Loc.T("Walking: the camera keeps to the ground (Tab flies again).")
            : Loc.T("Flying: the camera moves freely (Tab walks).");
    }

    private void OnFlyMode(object sender, RoutedEventArgs e) => SetNavigation(NavigationMode.Fly);

    private void OnWalkMode(object sender, RoutedEventArgs e) => SetNavigation(NavigationMode.Walk);

    /// <summary>The slider is logarithmic: each step doubles or halves the speed, as the wheel's notches multiply it.</summary>
    private void OnSpeedChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_viewRefreshing || Controller is not { } v)
            return;
        v.FlySpeed = (float)Math.Pow(2, e.NewValue);
        SpeedLabel.Text = SpeedText(v.FlySpeed);
    }

    private static string SpeedText(float speed) => Loc.F(speed < 10 ? "{0:0.0} m/s" : "{0:0} m/s", speed);

    /// <summary>Back to the field of view the settings start with.</summary>
    private void OnFieldOfViewReset(object sender, RoutedEventArgs e) => SetFieldOfView(new StudioSettings().FieldOfView);

    private void SetFieldOfView(float degrees)
    {
        if (Controller?.Session is not { } s)
            return;
        s.Camera.FieldOfView = Settings.FieldOfView = Math.Clamp(degrees, 10f, 120f);
        Settings.Save();
        FieldOfViewLabel.Text = Loc.F("{0:0}°", s.Camera.FieldOfView);
    }

    // ── snapping, space and pivot ──

    private void OnSnapToggle(object sender, RoutedEventArgs e)
    {
        Settings.Snap = SnapButton.IsChecked == true;
        Settings.Save();
        ShowStatus(Settings.Snap ? Loc.F("Snapping to {0:0.##} m and {1:0}° steps (Ctrl while dragging turns it off).", Settings.TranslateSnap, Settings.RotateSnap) : Loc.T("Snapping off."));
    }

    private void OnSnapObjectsToggle(object sender, RoutedEventArgs e)
    {
        Settings.SnapObjects = SnapObjectsButton.IsChecked == true;
        Settings.Save();
        ShowStatus(Settings.SnapObjects ? Loc.T("Moved objects catch on the faces and corners around them.") : Loc.T("Moved objects no longer catch on the objects around."));
    }

    private void OnSpaceToggle(object sender, RoutedEventArgs e)
    {
        Settings.LocalSpace = LocalSpaceButton.IsChecked == true;
        Settings.Save();
        SpaceLabel.Text = Settings.LocalSpace ? Loc.T("Local") : Loc.T("Global");
    }

    private void OnPivotMode(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioMenuFlyoutItem { Tag: PivotMode mode } || Controller?.Session is not { } s)
            return;
        s.Pivot = Settings.Pivot = mode;
        Settings.Save();
        PivotLabel.Text = PivotName(mode);
    }

    /// <summary>Puts a line in the status bar, when the session is up.</summary>
    private void ShowStatus(string text)
    {
        if (Controller?.Session is { } s)
            s.Status = text;
    }

    // ── aligning what is placed, and Blender's keys ──

    private void OnAlignPlacedMenu(object sender, RoutedEventArgs e) => SetAlignPlaced(AlignPlacedMenu.IsChecked);

    /// <summary>Whether a placed object turns to the surface it lands on (Edit menu and the bridge's <c>preferences</c>).</summary>
    internal void SetAlignPlaced(bool on)
    {
        Settings.AlignPlaced = on;
        Settings.Save();
        if (AlignPlacedMenu is not null) AlignPlacedMenu.IsChecked = on;
        ShowStatus(on ? Loc.T("Placed objects turn to the surface they land on.") : Loc.T("Placed objects stay upright."));
    }

    private void OnBlenderKeysMenu(object sender, RoutedEventArgs e) => SetBlenderKeys(BlenderKeysMenu.IsChecked);

    /// <summary>G, R and S move, turn and scale the selection as in Blender, or stay the studio's own shortcuts.</summary>
    internal void SetBlenderKeys(bool on)
    {
        Settings.BlenderKeys = on;
        Settings.Save();
        if (BlenderKeysMenu is not null) BlenderKeysMenu.IsChecked = on;
        ShowStatus(on ? Loc.T("Blender keys: G moves, R turns, S scales the selection; X, Y, Z pick the axis, Enter keeps, Esc drops.")
            : Loc.T("Blender keys off: G, R and S are the studio's own shortcuts again."));
    }

    private static ModalKind? BlenderKind(VirtualKey key) => key switch
    {
        VirtualKey.G => ModalKind.Move,
        VirtualKey.R => ModalKind.Rotate,
        VirtualKey.S => ModalKind.Scale,
        _ => null,
    };

    /// <summary>
    /// A key over the view that no tool took: with Blender keys on, G, R and S start moving, turning
    /// or scaling the selection; before the choice is made, the first such key asks for it. False
    /// leaves the key to the window's shortcuts.
    /// </summary>
    internal bool OnBlenderKey(VirtualKey key, bool ctrl)
    {
        if (ctrl || BlenderKind(key) is not { } kind || Controller is not { } v)
            return false;
        switch (Settings.BlenderKeys)
        {
            case true:
                return v.BeginModal(kind, simulated: false);
            case false:
                return false;
        }
        // The question matters only when the keys have something to act on.
        if (v.Session.Selected is not { CanEdit: true } || v.Tool is not (EditorTool.Select or EditorTool.Move or EditorTool.Rotate or EditorTool.Scale))
            return false;
        AskBlenderKeys(kind);
        return true;
    }

    private async void AskBlenderKeys(ModalKind kind)
    {
        _blenderPending = kind;
        if (_blenderDialog is not null)
            return;
        var dialog = _blenderDialog = new ContentDialog
        {
            Title = Loc.T("Use Blender's keys?"),
            Content = new TextBlock
            {
                Text = Loc.T("With Blender's keys, G moves, R turns and S scales the selection from where the pointer is; X, Y or Z keep it to an axis, a number types the amount, Enter keeps it and Esc drops it. Without them, these keys stay the studio's own shortcuts. The Edit menu changes this later."),
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = Loc.T("Use Blender's keys"),
            SecondaryButtonText = Loc.T("Keep the studio's keys"),
            CloseButtonText = Loc.T("Ask me later"),
            DefaultButton = ContentDialogButton.Primary,
        };
        var answer = await ShowShellDialogAsync(dialog);
        // An answer the bridge gave has already been applied and cleared the question.
        if (_blenderDialog != dialog)
            return;
        _blenderDialog = null;
        if (answer != ContentDialogResult.None)
            AnswerBlender(answer == ContentDialogResult.Primary);
    }

    /// <summary>
    /// The Blender-keys question as the bridge's <c>modal</c> drives it: null asks whether it is open;
    /// true or false answers it. Returns whether a question was open.
    /// </summary>
    internal bool BlenderQuestion(bool? yes)
    {
        if (_blenderDialog is not { } open)
            return false;
        if (yes is { } answer)
        {
            _blenderDialog = null;
            open.Hide();
            AnswerBlender(answer);
        }
        return true;
    }

    /// <summary>Keeps the choice; a yes goes on with the transform the key asked for.</summary>
    private void AnswerBlender(bool yes)
    {
        SetBlenderKeys(yes);
        if (yes)
            Controller?.BeginModal(_blenderPending, simulated: false);
    }
}
