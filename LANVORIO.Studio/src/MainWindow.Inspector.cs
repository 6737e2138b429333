/*
 * Builds the inspector's control tree and keeps it in step with the session's selection.
 * RefreshInspector reads the selected placement and fills or collapses every section, with
 * _inspectorLoading raised for the whole fill. Every change handler checks that flag, so the
 * values written while filling are not taken back as edits. A handler makes a changed copy of the
 * element properties with a with-expression and passes it to ApplyElement, which asks the session
 * for an update with an undo name. Transform, name, colour, folder and streaming edits go through
 * their own session calls. The interior zone editor is rebuilt on each refresh, and its controls
 * keep the zone settings read at that moment.
 */
using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

// The inspector: the selected object's name, folder, colour and transform,
// and the editors of the element kinds (light, door, sound, custom sound, decal, resource,
// interior zone). Every edit goes through the session calls the bridge's element and transform
// ops make, so it is one undo step.
public sealed partial class MainWindow
{
    /// <summary>On while the editors are filled from the session, so their change handlers do not write back.</summary>
    private bool _inspectorLoading;

    /// <summary>The inspector: the other areas' panels (mesh editing, terrain, traffic, navigation, layers) above the selection's editors.</summary>
    private ScrollViewer BuildInspectorPanel()
    {
        StartPanelRefresh();
        var root = new StackPanel { Spacing = 8, Padding = new Thickness(12) };
        root.Children.Add(BuildMeshEditPanel());
        root.Children.Add(BuildTerrainPanel());
        root.Children.Add(BuildTrafficPanel());
        root.Children.Add(BuildNavigationPanel());
        // The "nothing selected" block, which RefreshInspector shows only when no object, road or
        // elevator is selected and the layer is the scene layer.
        root.Children.Add(Wire(247, Parts.Stack(
            Parts.Text("Nothing selected", "CaptionStyle"),
            Parts.Hint("Click an object in the view or in the outliner to edit it, or add something new."),
            Wire(450, Parts.ActionButton("Add objects", glyph: "\uE710")))));
        root.Children.Add(BuildLayerPanel());
        // Holds the interior zone editor that RefreshInteriorPanel rebuilds; RefreshInspector
        // shows it in the interior layer or while a zone is selected.
        root.Children.Add(Wire(250, Parts.Stack(Parts.Caption("Interior zones"), Wire(270, new StackPanel { Spacing = 6 }))));
        root.Children.Add(Wire(248, BuildInspectorContent()));
        return Wire(65, new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    /// <summary>
    /// The selection's editors: a header, the action row and the warning, then one section per area
    /// or element kind. RefreshInspector collapses the sections that do not apply.
    /// </summary>
    private StackPanel BuildInspectorContent()
    {
        // Header: glyph, name, kind; folder and colour; frame and deselect.
        var glyph = Wire(440, new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(6),
            Background = Parts.Brush("TileBackgroundBrush"), Child = Wire(449, Parts.Icon("\uE8B7", 18)) });
        var name = Wire(447, new TextBox { PlaceholderText = Loc.T("Name") });
        var title = new Grid { ColumnSpacing = 8 };
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var names = Parts.Stack(name, Wire(448, Parts.Hint("")));
        Grid.SetColumn(names, 1);
        title.Children.Add(glyph);
        title.Children.Add(names);

        var palette = Wire(446, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 });
        // One swatch per palette entry. The null-forgiving operator assumes every palette fill
        // converts to a brush.
        foreach (var (label, fill) in ProjectOutliner.Palette)
            palette.Children.Add(ColourSwatch(Parts.BrushOf(fill)!, fill, label));
        // The last swatch carries a null colour, so choosing it sets null on the selection instead
        // of a palette colour.
        palette.Children.Add(ColourSwatch(Parts.Brush("TileBackgroundBrush"), null, "No colour"));
        var colour = Wire(441, new Button
        {
            Content = Wire(444, new Ellipse { Width = 14, Height = 14, Stroke = Parts.Brush("TextSecondaryBrush") }),
            Flyout = Wire(445, new Flyout { Content = palette }),
        });
        ToolTipService.SetToolTip(colour, Loc.T("Colour in the outliner"));
        var folderMenu = Wire(439, new MenuFlyout());
        var folder = Wire(436, new DropDownButton
        {
            Content = Parts.Row(Wire(437, Parts.Icon("\uE8B7")), Wire(438, new TextBlock { Text = Loc.T("No folder") })),
            Flyout = folderMenu,
        });
        // The two icon-only buttons are children 2 and 3 of this row, and their tooltips below are
        // set by that position; reordering the row moves the tooltips to other buttons.
        var actions = Parts.Row(folder, colour, Wire(442, Parts.ActionButton("", glyph: "\uE8A3")), Wire(443, Parts.ActionButton("", glyph: "\uE711")));
        ToolTipService.SetToolTip(actions.Children[2], Loc.T("Frame the selection"));
        ToolTipService.SetToolTip(actions.Children[3], Loc.T("Deselect"));

        // Shown by RefreshInspector when the object can't be edited, with the reason in its text.
        var warning = Wire(296, new Border
        {
            Padding = new Thickness(8), CornerRadius = new CornerRadius(4), Background = Parts.Brush("DangerSoftBrush"),
            Child = Wire(435, Parts.Text("")),
        });

        // Sections appear top to bottom in this order; Parts.Section receives the window as well
        // as a number and a title.
        return Parts.Stack(title, actions, warning, BuildElevatorConvertBar(),
            Parts.Section(this, 298, "Transform", BuildTransformEditor()),
            Parts.Section(this, 299, "Arrange", BuildArrangeEditor()),
            Parts.Section(this, 300, "Streaming", Wire(408, BuildStreamingEditor())),
            Parts.Section(this, 301, "Light", BuildLightEditor()),
            Parts.Section(this, 302, "Door", BuildDoorEditor()),
            Parts.Section(this, 303, "Resource", BuildResourceEditor()),
            Parts.Section(this, 304, "Decal", BuildDecalEditor()),
            Parts.Section(this, 305, "Sound", BuildSoundEditor()),
            Parts.Section(this, 306, "Custom sound", BuildCustomSoundEditor()),
            Parts.Section(this, 307, "Collision", Wire(350, Parts.Hint("")), Wire(351, new StackPanel { Spacing = 4 })),
            BuildRoadSection(),
            BuildElevatorSection(),
            Parts.Section(this, 310, "Info", Wire(316, Parts.Text("")), Wire(317, Parts.Hint(""))),
            Parts.Section(this, 311, "Materials", Wire(314, Parts.Hint("")), Wire(315, new StackPanel { Spacing = 6 })),
            Wire(312, new Button
            {
                Content = Parts.Row(Parts.Icon("\uE74D"), Wire(313, new TextBlock { Text = Loc.T("Delete") })),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            }));
    }

    /// <summary>A colour swatch of the outliner palette; the colour is set on the whole selection.</summary>
    private Button ColourSwatch(Brush fill, string? color, string label)
    {
        // Tag keeps the colour string the swatch stands for, null on the "No colour" swatch.
        var swatch = new Button { Width = 24, Height = 24, Padding = new Thickness(0), Background = fill, Tag = color };
        ToolTipService.SetToolTip(swatch, Loc.T(label));
        swatch.Click += (_, _) =>
        {
            InspectorColorFlyout.Hide();
            // Hides the flyout first, then sets the colour on a copy of the selected ids taken at
            // click time. With nothing selected, the click only closes the flyout.
            if (Controller?.Session is { } s && s.SelectedIds.Count > 0) s.SetColor([.. s.SelectedIds], [], color);
        };
        return swatch;
    }

    private StackPanel BuildTransformEditor()
    {
        // All nine transform boxes share one range, ±1,000,000, and a step of 0.1.
        NumberBox Box(int id, string header) => Wire(id, Parts.Number(header, -1e6, 1e6, 0.1));
        return Wire(419, Parts.Stack(
            Parts.Caption("Position (m)"), Parts.Columns(Box(432, "X"), Box(431, "Y"), Box(430, "Z")),
            Parts.Caption("Rotation (°)"), Parts.Columns(Box(429, "Yaw"), Box(428, "Pitch"), Box(427, "Roll")),
            Parts.Caption("Scale"), Parts.Columns(Box(426, "X"), Box(425, "Y"), Box(424, "Z")),
            Parts.Columns(Wire(421, Parts.ActionButton("Drop to ground", glyph: "\uE74B")), Wire(422, Parts.ActionButton("Reset", glyph: "\uE777"))),
            Parts.Columns(Wire(423, Parts.ActionButton("Duplicate", glyph: "\uE8C8")), Wire(420, Parts.ActionButton("Edit mesh", glyph: "\uE70F")))));
    }

    private StackPanel BuildArrangeEditor()
    {
        var align = Wire(418, new Grid { ColumnSpacing = 4, RowSpacing = 4 });
        // Three equal columns, one per axis.
        for (int column = 0; column < 3; column++)
            align.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Each edge gets a row and is placed at row (int)edge, so the enum's values must run 0, 1,
        // 2 … without gaps to line up with the RowDefinitions added here one per value.
        foreach (StudioSession.AlignEdge edge in Enum.GetValues<StudioSession.AlignEdge>())
        {
            align.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int axis = 0; axis < 3; axis++)
            {
                // The (axis, edge) pair is handed to OnAlignMenu along with the button, which lets
                // one handler serve the whole grid.
                var button = Parts.ActionButton(Loc.F("{0} {1}", AxisNames[axis], Loc.T(edge.ToString())), OnAlignMenu, (axis, edge));
                Grid.SetRow(button, (int)edge);
                Grid.SetColumn(button, axis);
                align.Children.Add(button);
            }
        }
        // One "Distribute" button per axis; OnDistributeMenu receives the axis index 0, 1 or 2.
        var spread = Parts.Columns(Enumerable.Range(0, 3).Select(axis =>
            (UIElement)Parts.ActionButton(Loc.F("Distribute {0}", AxisNames[axis]), OnDistributeMenu, axis)).ToArray());
        var count = Wire(413, Parts.Number("Copies", 1, 500, 1));
        count.Value = 3;
        var seriesText = Wire(412, new TextBlock { Text = Loc.F("Make {0} copies", 3) });
        // The button text follows the count. The cast truncates, so a typed 4.6 reads "Make 4
        // copies"; Parts.Value is given 1 as its fallback.
        count.ValueChanged += (_, _) => seriesText.Text = Loc.F("Make {0} copies", (int)Parts.Value(count, 1));
        // The defaults offset each copy 2 m along X with no turn, so three copies of an object at
        // X = 0 stand at 2, 4 and 6.
        var x = Wire(417, Parts.Number("X", -1e4, 1e4, 0.5));
        x.Value = 2;
        var y = Wire(416, Parts.Number("Y", -1e4, 1e4, 0.5));
        var z = Wire(415, Parts.Number("Z", -1e4, 1e4, 0.5));
        y.Value = z.Value = 0;
        var turn = Wire(414, Parts.Number("Turn (°)", -360, 360, 5));
        turn.Value = 0;
        return Wire(409, Parts.Stack(Parts.Caption("Align"), align, spread,
            Parts.Caption("Duplicate in series: each copy is offset (m) and turned from the one before"),
            Parts.Columns(x, y, z), Parts.Columns(turn, count),
            Parts.Columns(Wire(410, Parts.ActionButton("Fit to size", glyph: "\uE9A6")),
                Wire(411, new Button { Content = seriesText, HorizontalAlignment = HorizontalAlignment.Stretch }))));
    }

    private StackPanel BuildStreamingEditor()
    {
        // The box allows 0 up to AuthoredPlacement.MaxStreamingDistance in steps of 10.
        var distance = Parts.Number("Streaming distance (m, empty = the game's default)", 0, AuthoredPlacement.MaxStreamingDistance, 10);
        distance.Tag = "streaming";
        distance.ValueChanged += (box, _) =>
        {
            if (_inspectorLoading || Controller?.Session is not { } s) return;
            // An empty box (NaN), 0 or a negative value becomes null, which the header calls the
            // game's default; 150 becomes 150f.
            float? d = double.IsNaN(box.Value) || box.Value <= 0 ? null : (float)box.Value;
            // Only objects with Added data take the distance. The ids are copied out before
            // ApplyDocument so its callback works on a fixed list.
            string[] ids = [.. s.SelectedObjects().Where(o => o.Added is not null).Select(o => o.Id)];
            // Every selected added object is set inside one ApplyDocument call rather than one
            // call per object.
            s.ApplyDocument(() => { foreach (string id in ids) s.Document.SetStreamingDistance(id, d); });
        };
        return Parts.Stack(distance, Parts.Hint("How far away the game still shows objects you added; other objects keep their own."));
    }

    private StackPanel BuildLightEditor()
    {
        var type = Wire(407, Parts.Combo("Type", []));
        // Each item's Tag is its LightKind, which PickTagged and OnLightTypeChanged compare
        // against.
        foreach (LightKind kind in new[] { LightKind.Point, LightKind.Spot, LightKind.Area, LightKind.Directional })
            type.Items.Add(new ComboBoxItem { Content = Loc.T(kind.ToString()), Tag = kind });
        var picker = Wire(406, new ColorPicker { IsAlphaEnabled = false });
        var colour = Wire(402, new Button
        {
            Content = Parts.Row(Wire(404, new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(3) }), new TextBlock { Text = Loc.T("Colour") }),
            Flyout = Wire(405, new Flyout { Content = picker }),
        });
        // Temperature allows 1000–40000 K, and an empty box means the colour is used instead. Only
        // the angle pair has its own number, so FillElementEditors can hide it for lights other
        // than spots.
        return Wire(395, Parts.Stack(type, Parts.Columns(colour, Wire(403, Parts.Number("Temperature (K, empty = colour)", 1000, 40000, 100))),
            Parts.Columns(Wire(401, Parts.Number("Intensity (lm)", 0, 1000000, 10)), Wire(400, Parts.Number("Radius (m)", 0.01, 1000, 0.5))),
            Wire(396, Parts.Columns(Wire(398, Parts.Number("Inner angle (°)", 0, 360, 1)), Wire(399, Parts.Number("Outer angle (°)", 0, 360, 1)))),
            Wire(397, Parts.Check("Casts shadows"))));
    }

    private StackPanel BuildDoorEditor()
    {
        // Tag keeps the raw value and Content shows its localized label, so the door is written
        // back with the raw value whatever the language.
        ComboBox Choices(int id, string header, ImmutableArray<string> values)
        {
            var box = Wire(id, Parts.Combo(header, []));
            foreach (string value in values) box.Items.Add(new ComboBoxItem { Content = Loc.T(DoorSettings.Label(value)), Tag = value });
            return box;
        }
        // The appearance list starts empty and is filled by FillAppearances. The decorative note
        // and the behaviour stack are shown one at a time, depending on the door.
        return Wire(384, Parts.Stack(
            Wire(394, Parts.Combo("Appearance", [])),
            Wire(385, Parts.Hint("This is a decorative frame: it never opens.")),
            Wire(386, Parts.Stack(
                Choices(393, "Type", DoorSettings.Types), Choices(392, "Starts", DoorSettings.States),
                Choices(391, "Opening", DoorSettings.Openings),
                Parts.Columns(Wire(390, Parts.Number("Opening speed", 0.05, 20, 0.1)), Wire(389, Parts.Number("Closes after (s)", 0, 600, 0.5))),
                Wire(387, Parts.Check("Closes by itself")), Wire(388, Parts.Check("The player can lock and unlock it"))))));
    }

    /// <summary>
    /// The resource row with its hint and the "Add panel" button, then a row with a hint and a
    /// Restart button.
    /// </summary>
    private StackPanel BuildResourceEditor() => Parts.Stack(
        Wire(377, Parts.Stack(
            Wire(378, new TextBox { Header = Loc.T("Resource (Enter applies)") }),
            Wire(379, Parts.Hint("")),
            Wire(380, Parts.ActionButton("Use the one chosen in the Add panel", glyph: "\uE8C8")))),
        Wire(381, Parts.Columns(Wire(382, Parts.Hint("")), Wire(383, Parts.ActionButton("Restart", glyph: "\uE72C")))));

    /// <summary>
    /// Opacity runs 0–1; the tint button shows a swatch and opens a picker without alpha.
    /// </summary>
    private StackPanel BuildDecalEditor()
    {
        var picker = Wire(376, new ColorPicker { IsAlphaEnabled = false });
        return Wire(371, Parts.Stack(
            Wire(372, Parts.Number("Opacity", 0, 1, 0.05)),
            Wire(373, new Button
            {
                Content = Parts.Row(Wire(374, new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(3) }), new TextBlock { Text = Loc.T("Tint") }),
                Flyout = Wire(375, new Flyout { Content = picker }),
            })));
    }

    /// <summary>
    /// The event's name, detail and radius take the star column, and the listen button sits top
    /// right in an auto column.
    /// </summary>
    private Grid BuildSoundEditor()
    {
        var play = Wire(368, new Button { Content = Wire(369, Parts.Icon("\uE768")), VerticalAlignment = VerticalAlignment.Top });
        ToolTipService.SetToolTip(play, Loc.T("Listen to the event"));
        var text = Parts.Stack(Wire(367, Parts.Text("", wrap: false)), Wire(366, Parts.Hint("")), Wire(370, Parts.Number("Radius (m)", 0.1, 1000, 0.5)));
        var grid = Wire(365, new Grid { ColumnSpacing = 8 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(play, 1);
        grid.Children.Add(text);
        grid.Children.Add(play);
        return grid;
    }

    private StackPanel BuildCustomSoundEditor()
    {
        // Tags hold SoundPlayback values, which PickTagged and OnCustomSoundPlayback match.
        var playback = Wire(358, Parts.Combo("Plays", []));
        playback.Items.Add(new ComboBoxItem { Content = Loc.T("Over and over (loop)"), Tag = SoundPlayback.Loop });
        playback.Items.Add(new ComboBoxItem { Content = Loc.T("Now and then (with pauses)"), Tag = SoundPlayback.Interval });
        var play = Wire(363, new Button { Content = Wire(364, Parts.Icon("\uE768")) });
        ToolTipService.SetToolTip(play, Loc.T("Listen"));
        var sound = Wire(362, Parts.Combo("Sound", []));
        return Wire(352, Parts.Stack(
            Parts.Columns(sound, play), Wire(353, Parts.Hint("")),
            Parts.Columns(Wire(361, Parts.Number("Volume", 0, 4, 0.05)), Wire(359, Parts.Number("Full volume within (m)", 0, 1000, 0.5)),
                Wire(360, Parts.Number("Heard up to (m)", 0.1, 1000, 1))),
            playback,
            Wire(354, Parts.Columns(Wire(356, Parts.Number("Pause from (s)", 0, 3600, 1)), Wire(357, Parts.Number("to (s)", 0, 3600, 1)))),
            Wire(355, Parts.Check("Heard in sync by every player"))));
    }

    /// <summary>The glyph the outliner and the inspector show for a kind of object.</summary>
    private static string KindGlyph(StudioSession.OutlinerKind kind) => kind switch
    {
        StudioSession.OutlinerKind.Light => "\uEA80",
        StudioSession.OutlinerKind.Effect => "\uE945",
        StudioSession.OutlinerKind.Sound => "\uE767",
        StudioSession.OutlinerKind.Decal => "\uE790",
        StudioSession.OutlinerKind.Door => "\uE80F",
        StudioSession.OutlinerKind.Entity => "\uEC26",
        StudioSession.OutlinerKind.Occluder => "\uE7B3",
        StudioSession.OutlinerKind.Collision => "\uE81E",
        StudioSession.OutlinerKind.Road => "\uE804",
        StudioSession.OutlinerKind.Elevator => "\uE74A",
        StudioSession.OutlinerKind.Lane or StudioSession.OutlinerKind.GameLane => "\uE7EC",
        StudioSession.OutlinerKind.Interior => "\uE80F",
        StudioSession.OutlinerKind.GameDeleted => "\uE74D",
        StudioSession.OutlinerKind.Game or StudioSession.OutlinerKind.GameEdit => "\uE909",
        _ => "\uF158",
    };

    /// <summary>
    /// Element properties come first, then collision, then occluder, and anything else counts as a
    /// mesh. A placement with element properties is shown by its element kind even when IsCollision
    /// is true.
    /// </summary>
    private static StudioSession.OutlinerKind KindOfPlacement(ScenePlacement o) =>
        o.ElementProperties is { } p ? StudioSession.KindOf(p.Kind)
        : o.IsCollision ? StudioSession.OutlinerKind.Collision
        : o.Occluder is not null ? StudioSession.OutlinerKind.Occluder
        : StudioSession.OutlinerKind.Mesh;

    /// <summary>Fills the inspector from the selection; sections that do not apply are collapsed.</summary>
    private void RefreshInspector()
    {
        if (Controller?.Session is not { } s) return;
        // Raised for the whole fill; the finally below lowers it on both the normal path and the
        // early return when nothing is selected.
        _inspectorLoading = true;
        try
        {
            IReadOnlyList<ScenePlacement> selection = s.SelectedObjects();
            ScenePlacement? o = s.Selected;
            ElementProperties? p = o?.ElementProperties;
            bool interiorZone = p?.Kind == ElementKind.Interior;
            // The interior panel shows in the interior layer, or in any layer while an interior
            // zone is the selected object.
            InteriorPanel.Visibility = Parts.Shown(s.Layer == StudioSession.EditLayer.Interior || interiorZone);
            // A null zone makes the panel show the project's zone count and an add button instead
            // of an editor.
            RefreshInteriorPanel(s, interiorZone ? o : null);
            // A road or an elevator is selected apart from the objects: its own section shows, the object's do not.
            bool other = s.SelectedRoad is not null || s.SelectedElevator is not null;
            // The empty hint only belongs to the scene layer; other layers show their own panels
            // above it.
            InspectorEmpty.Visibility = Parts.Shown(o is null && !other && s.Layer == StudioSession.EditLayer.Scene);
            InspectorContent.Visibility = Parts.Shown(o is not null || other);
            if (o is null)
            {
                // The road and elevator sections are not in this list, so a selected road or
                // elevator keeps its own section while the object sections close.
                foreach (UIElement section in new UIElement[] { InspectorWarning, TransformSection, ArrangeSection, StreamingSection,
                    LightSection, DoorSection, DecalSection, SoundSection, CustomSoundSection, ResourceSection, CollisionSection,
                    InfoSection, MaterialsSection })
                    section.Visibility = Visibility.Collapsed;
                return;
            }

            // A game object that can't be edited, or one that is deleted, gets read-only editors
            // and the warning.
            bool editable = o.CanEdit && !o.Deleted;
            StudioSession.OutlinerKind kind = KindOfPlacement(o);
            InspectorGlyph.Glyph = KindGlyph(kind);
            // With several objects selected, the name box shows their count and is disabled, so a
            // rename only ever applies to a single object.
            InspectorNameBox.Text = selection.Count > 1 ? Loc.F("{0} objects", selection.Count) : s.DisplayName(o) ?? "";
            InspectorNameBox.IsEnabled = selection.Count == 1;
            // " · game object" is added only when the placement has an Original and neither an
            // Element nor Added data.
            InspectorType.Text = selection.Count > 1
                ? Loc.F("{0} selected; the last one picked is shown", selection.Count)
                : Loc.T(kind.ToString()) + (o.Original is not null && o.Element is null && o.Added is null ? Loc.T(" · game object") : "");
            ProjectOutliner outliner = s.Outliner;
            // An entry with no colour, or one that gives no brush, shows a transparent dot.
            InspectorColorDot.Fill = Parts.BrushOf(outliner.EntryOf(o.Id).Color) ?? (Brush)new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            string? folder = outliner.FolderOf(o.Id);
            // A folder shows its full path from the outliner, and the glyph changes to match.
            InspectorFolderText.Text = folder is null ? Loc.T("No folder") : outliner.PathOf(folder);
            InspectorFolderGlyph.Glyph = folder is null ? "\uE8B7" : "\uE8D5";

            InspectorWarning.Visibility = Parts.Shown(!editable);
            // Deleted comes first, then the object's own diagnostic, then a general message about
            // the game files.
            InspectorWarningText.Text = o.Deleted ? Loc.T("This object is deleted: undo brings it back.")
                : o.Diagnostic.Length > 0 ? o.Diagnostic
                : Loc.T("This object can't be edited: the game files it came from don't match what the studio read.");

            // A running preview wins over the stored transform, so the boxes follow a drag as it
            // happens.
            PlacementTransform t = s.Preview ?? o.Transform;
            // The rotation is shown as yaw, pitch and roll. OnTransformEdited converts back only
            // when an angle box was the one edited.
            EulerAngles angles = EulerAngles.FromQuaternion(t.Rotation);
            (PosX.Value, PosY.Value, PosZ.Value) = (t.Position.X, t.Position.Y, t.Position.Z);
            (RotYaw.Value, RotPitch.Value, RotRoll.Value) = (angles.Yaw, angles.Pitch, angles.Roll);
            (ScaleX.Value, ScaleY.Value, ScaleZ.Value) = (t.Scale.X, t.Scale.Y, t.Scale.Z);
            // The editor is greyed and stops taking input when not editable; the section is also
            // hidden in that case.
            TransformEditor.IsHitTestVisible = editable;
            TransformEditor.Opacity = editable ? 1 : 0.5;
            TransformSection.Visibility = Parts.Shown(editable);
            ArrangeSection.Visibility = Parts.Shown(editable);
            DeleteButtonText.Text = selection.Count > 1 ? Loc.F("Delete {0} objects", selection.Count) : Loc.T("Delete");

            // Only objects the project added have a streaming distance.
            StreamingSection.Visibility = Parts.Shown(o.Added is not null);
            // Expects the distance NumberBox to be the panel's first child; if it is not, the
            // value is left as it was. No distance shows as an empty box (NaN).
            if (o.Added is { } added && StreamingPanel.Children[0] is NumberBox distance)
                distance.Value = added.StreamingDistance ?? double.NaN;

            FillElementEditors(s, o, p, editable);
            CollisionSection.Visibility = Parts.Shown(o.IsCollision);
            if (o.IsCollision) FillCollision(o);
            InfoSection.Visibility = Visibility.Visible;
            // Shows the kind and the id for every selected object.
            ElementInfo.Text = Loc.F("{0} · id {1}", StudioSession.KindOf(o), o.Id);
            // The mesh path and appearance come first, then a non-empty element resource, then the
            // name of the source sector's file for a game object, and otherwise nothing.
            InspectorMesh.Text = o.Mesh is { } mesh
                ? Loc.F("{0} · appearance {1}", mesh.Path, mesh.Appearance)
                : p is { Resource.Length: > 0 } ? p.Resource
                : o.Original is { } source ? Loc.F("From {0}", System.IO.Path.GetFileNameWithoutExtension(source.Source.Sector.Path)) : "";
            RefreshMaterialTiles(s, o);
        }
        finally
        {
            _inspectorLoading = false;
        }
    }

    /// <summary>
    /// Each element section shows for its own kind only. With no properties, kind is null and every
    /// element section closes before the early return below.
    /// </summary>
    private void FillElementEditors(StudioSession s, ScenePlacement o, ElementProperties? p, bool editable)
    {
        ElementKind? kind = p?.Kind;
        LightSection.Visibility = Parts.Shown(kind == ElementKind.Light);
        DoorSection.Visibility = Parts.Shown(kind == ElementKind.Door);
        DecalSection.Visibility = Parts.Shown(kind == ElementKind.Decal);
        SoundSection.Visibility = Parts.Shown(kind == ElementKind.Sound);
        CustomSoundSection.Visibility = Parts.Shown(kind == ElementKind.CustomSound);
        // The resource section is shared by several kinds, decals and doors included, so those
        // show two sections.
        ResourceSection.Visibility = Parts.Shown(kind is ElementKind.Particle or ElementKind.Effect or ElementKind.Entity
            or ElementKind.Occluder or ElementKind.Decal or ElementKind.Door);
        // When the object isn't editable, the editors stay visible but stop taking input.
        foreach (UIElement editor in new UIElement[] { LightEditor, DoorEditor, DecalEditor, SoundEditor, CustomSoundEditor, ResourceEditor })
            editor.IsHitTestVisible = editable;
        if (p is null) return;

        if (kind == ElementKind.Light)
        {
            // A light type with no matching item leaves the combo with no selection.
            PickTagged(LightTypeBox, p.LightType);
            LightColorSwatch.Background = Parts.BrushOf(p.DisplayColor);
            LightColorPicker.Color = Parts.ColorOf(p.Color);
            // A temperature of 0 or below shows an empty box, the same value
            // OnElementNumberChanged writes as -1 when the box is emptied.
            LightTemperatureBox.Value = p.Temperature > 0 ? p.Temperature : double.NaN;
            LightIntensityBox.Value = p.Intensity;
            LightRadiusBox.Value = p.Radius;
            LightInnerBox.Value = p.InnerAngle;
            LightOuterBox.Value = p.OuterAngle;
            // The inner and outer angles only show for spot lights.
            SpotAngles.Visibility = Parts.Shown(p.LightType == LightKind.Spot);
            LightShadowsBox.IsChecked = p.Shadows;
        }
        if (kind == ElementKind.Door)
        {
            // A door without settings shows the defaults of a new DoorSettings.
            DoorSettings door = p.Door ?? new DoorSettings();
            DoorDecorativeNote.Visibility = Parts.Shown(door.Decorative);
            DoorBehaviour.Visibility = Parts.Shown(!door.Decorative);
            PickTagged(DoorTypeBox, door.DoorType);
            PickTagged(DoorStateBox, door.InitialState);
            PickTagged(DoorOpeningBox, door.Opening);
            DoorSpeedBox.Value = door.OpeningSpeed;
            DoorDelayBox.Value = door.CloseDelay;
            DoorAutoCloseBox.IsChecked = door.ClosesAutomatically;
            DoorToggleLockBox.IsChecked = door.PlayerCanToggleLock;
            // Not awaited: the current appearance shows at once and the others arrive later.
            FillAppearances(s, p.Resource, p.Appearance);
        }
        if (kind == ElementKind.Decal)
        {
            DecalAlphaBox.Value = p.Alpha;
            DecalColorSwatch.Background = Parts.BrushOf(p.Color);
            DecalColorPicker.Color = Parts.ColorOf(p.Color);
        }
        if (kind == ElementKind.Sound)
        {
            // The event name falls back to the resource when the element has no event set.
            SoundEventName.Text = p.SoundEvent.Length > 0 ? p.SoundEvent : p.Resource;
            // An element without its own Element data counts as the game's sound, and editing it
            // makes a project copy.
            SoundEventDetail.Text = o.Element is null ? Loc.T("A sound of the game: editing it makes a project copy that replaces it.")
                : Loc.T("A copy of a game sound emitter, playing the same event.");
            SoundRadiusBox.Value = p.Radius;
        }
        if (kind == ElementKind.CustomSound)
        {
            SoundSettings audio = p.Audio ?? new SoundSettings { Sound = "" };
            // The list is refilled from the library on every refresh. The selection change this
            // causes comes while the loading flag is up, so ApplyCustomSound ignores it.
            CustomSoundBox.Items.Clear();
            foreach (CustomSoundInfo info in s.CustomSounds.List())
                CustomSoundBox.Items.Add(new ComboBoxItem { Content = info.Name, Tag = info.Id });
            PickTagged(CustomSoundBox, audio.Sound);
            // A sound id no longer in the library leaves the combo empty and says so.
            CustomSoundDetail.Text = s.CustomSounds.Get(audio.Sound) is { } sound
                ? Loc.F("{0} · {1} · used {2} times", sound.DurationText, sound.File, s.CustomSoundUses(sound.Id))
                : Loc.T("This sound is no longer in the library: choose another.");
            CustomSoundVolumeBox.Value = audio.Volume;
            CustomSoundNearBox.Value = audio.MinDistance;
            CustomSoundFarBox.Value = p.Radius;
            PickTagged(CustomSoundPlaybackBox, audio.Playback);
            CustomSoundPauseRow.Visibility = Parts.Shown(audio.Playback == SoundPlayback.Interval);
            CustomSoundPauseMinBox.Value = audio.IntervalMin;
            CustomSoundPauseMaxBox.Value = audio.IntervalMax;
            CustomSoundSyncedBox.IsChecked = audio.Synced;
        }
        // Reads the visibility set above instead of listing the kinds again, so the two can't
        // disagree.
        if (ResourceSection.Visibility == Visibility.Visible)
        {
            ElementResourceBox.Text = p.Resource;
            ElementResourceNote.Text = p.ResourceExtension.Length > 0
                ? Loc.F("A {0} file of the game.", p.ResourceExtension) : Loc.T("A path in the game's archives.");
            // The play row only concerns particles and effects; its text depends on whether the
            // session plays effects.
            bool effect = kind is ElementKind.Particle or ElementKind.Effect;
            EffectPlayRow.Visibility = Parts.Shown(effect);
            if (effect) EffectPlayInfo.Text = s.PlayEffects ? Loc.T("Plays in the view while effects are on.") : Loc.T("Effects are off (View menu).");
        }
    }

    /// <summary>Selects the box's item whose Tag is <paramref name="value"/>, or none.</summary>
    private static void PickTagged(ComboBox box, object value) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, value));

    /// <summary>Lists an entity's appearances in the door editor; the facts load in the background.</summary>
    private async void FillAppearances(StudioSession s, string resource, string current)
    {
        // The current appearance goes in first and is selected. This part runs synchronously
        // inside RefreshInspector's loading flag, so the selection is not taken as an edit.
        DoorAppearanceBox.Items.Clear();
        DoorAppearanceBox.Items.Add(current);
        DoorAppearanceBox.SelectedIndex = 0;
        // With no resource or no index, the list keeps only the current appearance.
        if (resource.Length == 0 || s.Index is null) return;
        StudioSession.AssetFacts facts;
        // A load failure of these kinds leaves the list as it is; other exceptions are not caught.
        try { facts = await s.AssetFactsAsync(resource, current); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException) { return; }
        // The await can end after the selection has changed. If the selected element's resource is
        // no longer this one, the list is left alone.
        if (s.SelectedElementProperties?.Resource != resource) return;
        // Raised again because the await ends after RefreshInspector has lowered it; any selection
        // change while items are added is then not taken as an edit.
        _inspectorLoading = true;
        foreach (string appearance in facts.Appearances)
            if (appearance != current) DoorAppearanceBox.Items.Add(appearance);
        _inspectorLoading = false;
    }

    private void FillCollision(ScenePlacement o)
    {
        ImmutableArray<CollisionShape> shapes = o.CollisionShapes;
        // Adds "s" except for exactly one, giving "1 shape" and "3 shapes".
        CollisionSelectionHeader.Text = Loc.F("{0} shape{1}", shapes.Length, shapes.Length == 1 ? "" : "s");
        CollisionInspector.Children.Clear();
        foreach (CollisionShape shape in shapes)
            CollisionInspector.Children.Add(new TextBlock
            {
                Text = Loc.F("{0} · {1:0.##} × {2:0.##} × {3:0.##} m · {4}", Loc.T(shape.Kind.ToString()),
                    shape.Size.X, shape.Size.Y, shape.Size.Z, shape.Preset),
            });
    }

    /// <summary>Applies edited properties to the selected element as one undo step.</summary>
    private void ApplyElement(ElementProperties properties, string undoName)
    {
        // Does nothing without a session; the undo name labels the single undo step.
        if (Controller?.Session is { } s) s.UpdateSelectedElement(properties, undoName);
    }

    private void OnInspectorNameKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            e.Handled = true;
            CommitInspectorName();
        }
        else if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            _inspectorStamp = null;   // the next refresh puts the stored name back
        }
    }

    private void OnInspectorNameCommit(object sender, RoutedEventArgs e) => CommitInspectorName();

    private void CommitInspectorName()
    {
        // Only a single selection can be renamed, which matches the name box being disabled for
        // several.
        if (Controller?.Session is not { Selected: { } o } s || s.SelectedIds.Count != 1) return;
        string name = InspectorNameBox.Text.Trim();
        // The name is trimmed; an empty name or the current display name makes no rename and no
        // undo step.
        if (name.Length > 0 && name != s.DisplayName(o)) s.Rename(o.Id, name);
    }

    /// <summary>Lists the folders the selection can move into, the root first, and a new folder.</summary>
    private void OnInspectorFolderMenuOpening(object sender, object e)
    {
        // Rebuilt on every opening so new, renamed or removed folders are always listed.
        InspectorFolderMenu.Items.Clear();
        if (Controller?.Session is not { } s) return;
        ProjectOutliner outliner = s.Outliner;
        // The ids are copied when the menu opens, and every item moves that copy.
        string[] ids = [.. s.SelectedIds];
        InspectorFolderMenu.Items.Add(Parts.MenuItem("No folder", (_, _) => s.MoveInto(ids, [], null), glyph: "\uE8B7"));
        // Folders sort by full path, ignoring case, so a subfolder follows its parent.
        foreach (OutlinerFolder folder in outliner.Folders.Values.OrderBy(f => outliner.PathOf(f.Id), StringComparer.OrdinalIgnoreCase))
        {
            string id = folder.Id;
            var item = new MenuFlyoutItem { Text = outliner.PathOf(id), Icon = new FontIcon { Glyph = "\uE8D5" } };
            item.Click += (_, _) => s.MoveInto(ids, [], id);
            InspectorFolderMenu.Items.Add(item);
        }
        InspectorFolderMenu.Items.Add(new MenuFlyoutSeparator());
        InspectorFolderMenu.Items.Add(Parts.MenuItem("New folder with the selection…", async (_, _) =>
        {
            // A name from the dialog makes a folder in the active folder holding the selection; no
            // name makes none.
            if (await Parts.AskText(this, "New folder", Loc.T("Folder"), "Create") is { } name)
                s.NewFolder(name, s.ActiveFolder, ids);
        }, glyph: "\uE8F4"));
    }

    /// <summary>Moves, turns or scales the selection to the values typed in the transform boxes.</summary>
    private void OnTransformEdited(NumberBox sender, NumberBoxValueChangedEventArgs e)
    {
        // An emptied box gives NaN and is ignored, like edits made while the inspector is filling.
        if (_inspectorLoading || double.IsNaN(e.NewValue) || Controller?.Session is not { Selected: { } o } s) return;
        // Starts from the preview when there is one, the same transform RefreshInspector shows.
        PlacementTransform current = s.Preview ?? o.Transform;
        // Empty position or scale boxes fall back to the current values, and empty angle boxes
        // fall back to 0.
        var transform = new PlacementTransform(
            new Vector3(Parts.Value(PosX, current.Position.X), Parts.Value(PosY, current.Position.Y), Parts.Value(PosZ, current.Position.Z)),
            new EulerAngles(Parts.Value(RotYaw, 0), Parts.Value(RotPitch, 0), Parts.Value(RotRoll, 0)).ToQuaternion(),
            new Vector3(Parts.Value(ScaleX, current.Scale.X), Parts.Value(ScaleY, current.Scale.Y), Parts.Value(ScaleZ, current.Scale.Z)));
        // Re-reading the angles of an untouched rotation would round it; keep it exact.
        if (sender != RotYaw && sender != RotPitch && sender != RotRoll) transform = transform with { Rotation = current.Rotation };
        s.SetTransform(transform);
    }

    private void OnElementPropertyChanged(object sender, RoutedEventArgs e)
    {
        // Of the element's toggles, only the light shadows check is handled here.
        if (_inspectorLoading || Controller?.Session.SelectedElementProperties is not { } p) return;
        if (sender == LightShadowsBox) ApplyElement(p with { Shadows = LightShadowsBox.IsChecked == true }, "Light shadows");
    }

    /// <summary>A light, sound or decal number changed: the element takes it.</summary>
    private void OnElementNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs e)
    {
        if (_inspectorLoading || Controller?.Session.SelectedElementProperties is not { } p) return;
        // The cast keeps NaN, so an emptied box can still be told apart below.
        float value = (float)e.NewValue;
        if (sender == LightTemperatureBox)
        {
            // An empty box or a value of 0 or below stores -1: emptying the box gives -1, which
            // the next fill shows as empty again.
            ApplyElement(p with { Temperature = float.IsNaN(value) || value <= 0 ? -1 : value }, "Light temperature");
            return;
        }
        // Any other emptied box changes nothing.
        if (float.IsNaN(value)) return;
        // The light and sound radius boxes both write Radius. An unknown sender gives null and no
        // edit.
        ElementProperties? edited = sender == LightIntensityBox ? p with { Intensity = value }
            : sender == LightRadiusBox || sender == SoundRadiusBox ? p with { Radius = value }
            : sender == LightInnerBox ? p with { InnerAngle = value }
            : sender == LightOuterBox ? p with { OuterAngle = value }
            : sender == DecalAlphaBox ? p with { Alpha = value }
            : null;
        if (edited is not null) ApplyElement(edited, "Edit element");
    }

    private void OnLightTypeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Does nothing when the chosen type is already the element's, so no undo step is made for
        // an unchanged value.
        if (_inspectorLoading || LightTypeBox.SelectedItem is not ComboBoxItem { Tag: LightKind kind }
            || Controller?.Session.SelectedElementProperties is not { } p || p.LightType == kind) return;
        ApplyElement(p with { LightType = kind }, "Light type");
    }

    private void OnLightColorClosed(object sender, object e)
    {
        // Any element other than a light is ignored.
        if (Controller?.Session.SelectedElementProperties is not { Kind: ElementKind.Light } p) return;
        // Closed without picking: nothing changes (the picker shows the colour as bytes, so compare those).
        if (LightColorPicker.Color == Parts.ColorOf(p.Color)) return;
        // A picked colour replaces the temperature, as the bridge's element edit does.
        ApplyElement(p with { Color = Parts.VectorOf(LightColorPicker.Color), Temperature = -1 }, "Light colour");
    }

    private void OnDecalColorClosed(object sender, object e)
    {
        if (Controller?.Session.SelectedElementProperties is not { Kind: ElementKind.Decal } p) return;
        // Compares the picker with the stored tint as colours; closing without picking changes
        // nothing.
        if (DecalColorPicker.Color != Parts.ColorOf(p.Color)) ApplyElement(p with { Color = Parts.VectorOf(DecalColorPicker.Color) }, "Decal tint");
    }

    /// <summary>The door settings as the door editor shows them.</summary>
    private DoorSettings EditedDoor(DoorSettings door) => door with
    {
        DoorType = DoorTypeBox.SelectedItem is ComboBoxItem { Tag: string type } ? type : door.DoorType,
        InitialState = DoorStateBox.SelectedItem is ComboBoxItem { Tag: string state } ? state : door.InitialState,
        Opening = DoorOpeningBox.SelectedItem is ComboBoxItem { Tag: string opening } ? opening : door.Opening,
        OpeningSpeed = Parts.Value(DoorSpeedBox, door.OpeningSpeed),
        CloseDelay = Parts.Value(DoorDelayBox, door.CloseDelay),
        ClosesAutomatically = DoorAutoCloseBox.IsChecked == true,
        PlayerCanToggleLock = DoorToggleLockBox.IsChecked == true,
    };

    private void ApplyDoor()
    {
        // Every door control leads here, and the whole door is read from the editor each time.
        if (_inspectorLoading || Controller?.Session.SelectedElementProperties is not { Kind: ElementKind.Door } p) return;
        DoorSettings door = p.Door ?? new DoorSettings();
        DoorSettings edited = EditedDoor(door);
        // Record equality means a change that leaves every setting as it was makes no undo step.
        if (edited != door) ApplyElement(p with { Door = edited }, "Edit door");
    }

    /// <summary>
    /// Combos, numbers and checks all share ApplyDoor because it reads every control, not just the
    /// sender.
    /// </summary>
    private void OnDoorChanged(object sender, SelectionChangedEventArgs e) => ApplyDoor();

    private void OnDoorNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs e) => ApplyDoor();

    private void OnDoorClick(object sender, RoutedEventArgs e) => ApplyDoor();

    private void OnDoorAppearanceChanged(object sender, SelectionChangedEventArgs e)
    {
        // The appearance list holds plain strings; choosing the current one changes nothing.
        if (_inspectorLoading || DoorAppearanceBox.SelectedItem is not string appearance
            || Controller?.Session.SelectedElementProperties is not { } p || p.Appearance == appearance) return;
        ApplyElement(p with { Appearance = appearance }, "Door appearance");
    }

    /// <summary>The custom sound's settings with one change, applied to the element.</summary>
    private void ApplyCustomSound(Func<ElementProperties, SoundSettings, ElementProperties> change, string undoName)
    {
        // A custom sound without Audio settings takes no edits, even though the editor shows
        // defaults for it.
        if (_inspectorLoading || Controller?.Session.SelectedElementProperties is not { Kind: ElementKind.CustomSound, Audio: { } audio } p) return;
        ElementProperties edited = change(p, audio);
        // An unchanged result, from an unknown sender for example, makes no undo step.
        if (edited != p) ApplyElement(edited, undoName);
    }

    private void OnCustomSoundChosen(object sender, SelectionChangedEventArgs e)
    {
        // Sound items are tagged with the library id; the shared guard ignores the refill during
        // loading.
        if (CustomSoundBox.SelectedItem is ComboBoxItem { Tag: string id })
            ApplyCustomSound((p, a) => p with { Audio = a with { Sound = id } }, "Custom sound");
    }

    private void OnCustomSoundNumber(NumberBox sender, NumberBoxValueChangedEventArgs e)
    {
        // An emptied box changes nothing.
        if (double.IsNaN(e.NewValue)) return;
        float value = (float)e.NewValue;
        // The far box writes the element's Radius, not the Audio settings. Any other sender
        // returns p unchanged, so nothing is applied.
        ApplyCustomSound((p, a) =>
            sender == CustomSoundVolumeBox ? p with { Audio = a with { Volume = value } }
            : sender == CustomSoundNearBox ? p with { Audio = a with { MinDistance = value } }
            : sender == CustomSoundFarBox ? p with { Radius = value }
            : sender == CustomSoundPauseMinBox ? p with { Audio = a with { IntervalMin = value } }
            : sender == CustomSoundPauseMaxBox ? p with { Audio = a with { IntervalMax = value } }
            : p, "Custom sound");
    }

    private void OnCustomSoundPlayback(object sender, SelectionChangedEventArgs e)
    {
        // Playback items are tagged with SoundPlayback values.
        if (CustomSoundPlaybackBox.SelectedItem is ComboBoxItem { Tag: SoundPlayback playback })
            ApplyCustomSound((p, a) => p with { Audio = a with { Playback = playback } }, "Custom sound playback");
    }

    /// <summary>
    /// Reads the check's state at click time.
    /// </summary>
    private void OnCustomSoundSynced(object sender, RoutedEventArgs e) =>
        ApplyCustomSound((p, a) => p with { Audio = a with { Synced = CustomSoundSyncedBox.IsChecked == true } }, "Custom sound sync");

    /// <summary>Plays the selected custom sound element's file, or stops it when it is already playing.</summary>
    private void OnCustomSoundPlay(object sender, RoutedEventArgs e)
    {
        // Without a session or Audio settings, the button does nothing.
        if (Controller?.Session is not { } s || s.SelectedElementProperties?.Audio is not { } audio) return;
        CustomSoundInfo? info = s.CustomSounds.Get(audio.Sound);
        // If this sound is already previewing, null is passed, which stops it. A sound missing
        // from the library also passes null.
        PreviewSound(info is not null && PreviewingSound(s) != info.Id ? info : null);
    }

    /// <summary>Auditions the selected game sound element's event, or stops it.</summary>
    private async void OnSoundEventPlay(object sender, RoutedEventArgs e)
    {
        // Only game sound elements can be auditioned here.
        if (Controller?.Session.SelectedElementProperties is not { Kind: ElementKind.Sound } p) return;
        string name = p.SoundEvent.Length > 0 ? p.SoundEvent : p.Resource;
        // The same name already playing makes this call stop it (null); otherwise it plays the
        // event.
        await ListenGameEventAsync(GameAudioState().Now == name ? null : name, false, 1f);
    }

    private void OnElementResourceKey(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter applies, which the box's header states.
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;
        // Trimmed, with forward slashes turned into backslashes: "a/b/c.ent" becomes "a\b\c.ent".
        SetElementResource(ElementResourceBox.Text.Trim().Replace('/', '\\'));
    }

    /// <summary>Gives the element the resource chosen in the Add panel (an asset, an effect or a decal).</summary>
    private void OnUseListedResource(object sender, RoutedEventArgs e)
    {
        // Without a chosen resource, the session's Error explains what to do instead.
        if (ListedResource() is { } path) SetElementResource(path);
        else if (Controller?.Session is { } s) s.Error = Loc.T("Choose an asset, an effect or a decal in the Add panel first.");
    }

    private void SetElementResource(string resource)
    {
        // An empty path or the one already set makes no undo step.
        if (Controller?.Session.SelectedElementProperties is not { } p || resource.Length == 0 || resource == p.Resource) return;
        ApplyElement(p with { Resource = resource }, "Element resource");
    }

    /// <summary>Scrolls the inspector to a vertical offset (the bridge's inspector-scroll).</summary>
    internal void ScrollInspector(double offset) => InspectorPanel.ChangeView(null, offset, null, true);

    /// <summary>The interior zone editor: the zone's parts and sound, or how to add one when none is selected.</summary>
    private void RefreshInteriorPanel(StudioSession s, ScenePlacement? zone)
    {
        // The panel is rebuilt on every refresh, so its controls always hold the settings read
        // now.
        InteriorPanelContent.Children.Clear();
        if (zone?.ElementProperties is not { Interior: { } interior } p)
        {
            // Counts the project's interior elements for the hint.
            int count = s.Elements.Values.Count(e => e.Properties.Kind == ElementKind.Interior);
            InteriorPanelContent.Children.Add(Parts.Hint(Loc.F("{0} interior zones in the project. A zone tells the game a space is indoors: its sound, air and lighting.", count)));
            InteriorPanelContent.Children.Add(Parts.ActionButton("Add an interior zone", (_, _) =>
            {
                // Arms an interior preset at the session's default interior size, then switches to
                // the element tool to place it.
                s.ArmElement(new StudioSession.ElementStamp(Loc.T("Interior zone"), ElementProperties.Preset(ElementKind.Interior)) { Scale = StudioSession.DefaultInteriorSize });
                SetTool(LANVORIO.Studio.Viewport.EditorTool.Element);
            }, glyph: "\uE710"));
            return;
        }
        // Compares with the settings read at build time, so a change back to the stored value
        // makes no undo step; the loading flag blocks changes made while filling.
        void Apply(InteriorSettings changed)
        {
            if (!_inspectorLoading && changed != interior) ApplyElement(p with { Interior = changed }, "Interior zone");
        }
        // Tags hold the setting's id and items show the localized label; PickTagged selects the
        // current id, or nothing.
        ComboBox Names(string header, IEnumerable<(string Name, string Label)> names, string current)
        {
            var box = Parts.Combo(header, []);
            foreach (var (name, label) in names) box.Items.Add(new ComboBoxItem { Content = Loc.T(label), Tag = name });
            PickTagged(box, current);
            return box;
        }
        // The check is set before its Click handler is attached, so filling it never applies
        // anything.
        CheckBox Part(string english, bool value, Func<bool, InteriorSettings> change)
        {
            var check = Parts.Check(english);
            check.IsChecked = value;
            check.Click += (_, _) => Apply(change(check.IsChecked == true));
            return check;
        }
        // The value is set before ValueChanged is attached; later NaN from an emptied box is
        // ignored.
        NumberBox Amount(string english, double minimum, double maximum, double step, double value, Func<float, InteriorSettings> change)
        {
            var box = Parts.Number(english, minimum, maximum, step);
            box.Value = value;
            box.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) Apply(change((float)e.NewValue)); };
            return box;
        }
        var preset = Names("Sound of the space", InteriorSettings.Presets, interior.Preset);
        preset.SelectionChanged += (_, _) => { if (preset.SelectedItem is ComboBoxItem { Tag: string id }) Apply(interior with { Preset = id }); };
        // An empty id labelled "None" leads the echo list, so a zone without reverb still matches
        // an item.
        var reverb = Names("Echo", [("", "None"), .. InteriorSettings.Reverbs], interior.Reverb);
        reverb.SelectionChanged += (_, _) => { if (reverb.SelectedItem is ComboBoxItem { Tag: string id }) Apply(interior with { Reverb = id }); };
        _inspectorLoading = true;
        // A zone without a name shows the localized "Interior zone".
        InteriorPanelContent.Children.Add(Parts.Text(zone.Name ?? Loc.T("Interior zone"), "CaptionStyle"));
        // The description is built from the settings and the zone's scale.
        InteriorPanelContent.Children.Add(Parts.Hint(StudioSession.DescribeInterior(interior, zone.Transform.Scale)));
        InteriorPanelContent.Children.Add(Part("Sound (room tone and echo)", interior.Sound, v => interior with { Sound = v }));
        InteriorPanelContent.Children.Add(preset);
        InteriorPanelContent.Children.Add(reverb);
        InteriorPanelContent.Children.Add(Parts.Columns(
            Amount("Isolation from outside", 0, 1, 0.01, interior.Isolation, v => interior with { Isolation = v }),
            Amount("Priority", 0, 100, 1, interior.Priority, v => interior with { Priority = (int)v })));
        InteriorPanelContent.Children.Add(Part("Air (fog and weather stay outside)", interior.Air, v => interior with { Air = v }));
        InteriorPanelContent.Children.Add(Amount("Fog density", 0, 100, 0.01, interior.FogDensity, v => interior with { FogDensity = v }));
        InteriorPanelContent.Children.Add(Part("Counts as indoors (lighting, map)", interior.Interior, v => interior with { Interior = v }));
        _inspectorLoading = false;
    }
}
