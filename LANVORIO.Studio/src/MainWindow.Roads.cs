using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

/// <summary>The road jobs: the road types of the Add panel, new roads, and the Inspector's road
/// section over the selected road (its shape, ground, banking and points) or the game's road piece
/// that can become one.</summary>
public sealed partial class MainWindow
{
    private Task<List<RoadTemplateItem>>? _roadTypesLoad;
    private object? _roadTypesIndex;
    private List<RoadTemplateItem>? _roadFamiliesOf;

    /// <summary>The family the road type list is narrowed to; null shows every family.</summary>
    private string? _roadFamily;
    private object? _roadPanelKey;

    /// <summary>The road types the opened game offers, read off the UI thread once per game; the
    /// family filter is filled from them when they arrive.</summary>
    internal async Task<IReadOnlyList<RoadTemplateItem>> RoadTypesAsync()
    {
        if (Controller?.Session is not { Index: { } index } s) return [];
        if (!ReferenceEquals(_roadTypesIndex, index))
        {
            _roadTypesIndex = index;
            _roadTypesLoad = Task.Run(() => RoadTemplateItem.Load(s));
        }
        var types = await _roadTypesLoad!;
        if (RoadFamilyFilter is not null && !ReferenceEquals(_roadFamiliesOf, types))
        {
            _roadFamiliesOf = types;
            bool refreshing = _refreshingTools;
            _refreshingTools = true;
            try
            {
                RoadFamilyFilter.Items.Clear();
                RoadFamilyFilter.Items.Add(Loc.T("All road types"));
                foreach (var family in types.Select(t => t.Family).Distinct().Order(StringComparer.OrdinalIgnoreCase))
                    RoadFamilyFilter.Items.Add(family);
                RoadFamilyFilter.SelectedIndex = _roadFamily is null ? 0 : RoadFamilyFilter.Items.IndexOf(_roadFamily);
            }
            finally { _refreshingTools = refreshing; }
        }
        return types;
    }

    /// <summary>The exportable road types of the chosen family whose name or path holds every word
    /// of <paramref name="text"/>, best first: what the Add panel lists for roads.</summary>
    internal IEnumerable<RoadTemplateItem> RoadTypesMatching(IEnumerable<RoadTemplateItem> types, string? text)
    {
        var terms = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return types.Where(t => t.Exportable && (_roadFamily is null || t.Family == _roadFamily)
                && terms.All(term => t.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                    || t.Resource.Path.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(t => t.Rank);
    }

    /// <summary>Makes a road type the one new roads are drawn with and Apply gives the selected road.</summary>
    internal void UseRoadTemplate(RoadTemplateItem type)
    {
        if (Controller?.Session is not { } s) return;
        s.RoadTemplate = new MeshReference(type.Resource.Hash, type.Resource.Path, "default");
        s.Status = s.SelectedRoad is null
            ? Loc.F("Road type: {0}. New road starts drawing one.", type.Name)
            : Loc.F("Road type: {0}. Apply gives it to the selected road.", type.Name);
        _roadPanelKey = null;
    }

    /// <summary>Picks the road type the way the Add panel's search does: the
    /// <paramref name="select"/>th match of <paramref name="text"/> (clamped to the list) becomes the
    /// road type; null when nothing matches.</summary>
    internal async Task<object?> ChooseRoadTemplate(string? text, int select)
    {
        var found = RoadTypesMatching(await RoadTypesAsync(), text).ToList();
        if (found.Count == 0) return null;
        var chosen = found[Math.Clamp(select, 0, found.Count - 1)];
        UseRoadTemplate(chosen);
        return new { path = chosen.Resource.Path, name = chosen.Name, family = chosen.Family, detail = chosen.Detail, matches = found.Count };
    }

    /// <summary>Rebuilds the game's own road pieces that the selected road's junctions meet as
    /// editable roads, so the junctions join them; the road stays selected. Returns how many pieces
    /// were rebuilt.</summary>
    internal async Task<int> RebuildGameRoadsAtJunctions()
    {
        if (Controller?.Session is not { SelectedRoadId: { } roadId } s) return 0;
        int rebuilt = 0;
        foreach (var piece in s.GameRoadsMetBy(roadId))
        {
            // A rebuild takes the whole chain of connected pieces, so a later piece may be gone.
            if (s.Document.TryGetObject(piece.Id) is not { Deleted: false }) continue;
            if (s.RebuildGameRoad(piece) is not null) rebuilt++;
            // A chain search runs over every resident piece: the window draws between them.
            await Task.Yield();
        }
        s.SelectRoad(roadId);
        s.Status = rebuilt == 0 ? Loc.T("No game road meets this road's junctions.")
            : Loc.F("{0} game road pieces rebuilt as editable roads where this road meets them.", rebuilt);
        return rebuilt;
    }

    private void OnRoadFamilyFilter(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshingTools) return;
        _roadFamily = RoadFamilyFilter.SelectedIndex > 0 ? RoadFamilyFilter.SelectedItem as string : null;
        SearchAssets(AddSearch.Text, -1);
    }

    /// <summary>Starts drawing a new road of the chosen type with the Roads tool.</summary>
    private void OnNewRoad(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { } s) return;
        SetTool(EditorTool.Road);
        s.StartRoadDrawing();
    }

    private void OnApplyRoadType(object sender, RoutedEventArgs e)
    {
        if (ToolSession is { RoadTemplate: { } template } s) s.SetRoadTemplate(template);
    }

    private void OnRoadDrawToggle(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { } s) return;
        if (RoadDrawToggle.IsChecked == true)
        {
            SetTool(EditorTool.Road);
            s.ContinueRoadDrawing();
        }
        else s.FinishRoadDrawing();
    }

    private void OnRoadBanking(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (ToolSession is { SelectedRoad: not null } s && ToolValue(sender) is { } degrees) s.SetRoadBanking(degrees);
    }

    private void OnRoadGround(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { SelectedRoad: { } road } s) return;
        s.SetRoadGround(RoadGroundBox.IsChecked == true ? road.Ground ?? s.NewRoadGround : null);
    }

    /// <summary>Slope or margin changed: the road's earthworks take both (an emptied box goes back
    /// to its default as the ground is validated).</summary>
    private void OnRoadGroundValue(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (ToolSession is { SelectedRoad.Ground: not null } s) s.SetRoadGround(RoadGroundFromBoxes());
    }

    private void OnRoadPlants(object sender, RoutedEventArgs e)
    {
        if (ToolSession is { SelectedRoad.Ground: not null } s) s.SetRoadGround(RoadGroundFromBoxes());
    }

    private RoadGround RoadGroundFromBoxes() =>
        new RoadGround((float)RoadSlopeBox.Value, (float)RoadMarginBox.Value, RoadPlantsBox.IsChecked != false).Validated();

    private void OnRoadOverpass(object sender, RoutedEventArgs e) => ToolSession?.SetRoadOverpass(RoadOverpassBox.IsChecked == true);

    private void OnRoadReverse(object sender, RoutedEventArgs e) => ToolSession?.ReverseRoad();

    private void OnRoadSnap(object sender, RoutedEventArgs e) => ToolSession?.SnapRoadToGround();

    private void OnRoadSmooth(object sender, RoutedEventArgs e) => ToolSession?.SmoothRoadProfile();

    private void OnRoadEvenGrade(object sender, RoutedEventArgs e) => ToolSession?.EvenRoadGrade();

    private void OnRoadDelete(object sender, RoutedEventArgs e) => ToolSession?.DeleteSelectedRoad();

    private void OnRoadDeletePoint(object sender, RoutedEventArgs e) => ToolSession?.DeleteRoadPoint();

    private void OnRoadInsertPoint(object sender, RoutedEventArgs e) => ToolSession?.InsertRoadPoint();

    /// <summary>Moves the selected point to the typed position; an emptied box keeps that coordinate.</summary>
    private void OnRoadPointApply(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { SelectedRoad: { } road } s || s.SelectedRoadPoint is not (>= 0 and var index)
            || index >= road.Points.Length) return;
        var at = road.Points[index];
        s.SetRoadPoint(index, new Vector3(Parts.Value(RoadPointX, at.X), Parts.Value(RoadPointY, at.Y), Parts.Value(RoadPointZ, at.Z)));
    }

    private void OnRebuildRoad(object sender, RoutedEventArgs e) => ToolSession?.RebuildSelectedAsRoad();

    private async void OnRoadJoinGame(object sender, RoutedEventArgs e)
    {
        if (ToolSession is null) return;
        RoadJoinGameButton.IsEnabled = false;
        try { await RebuildGameRoadsAtJunctions(); }
        finally { _roadPanelKey = null; }
    }

    /// <summary>One lane each way along the selected road, at the width and speed a new road lane
    /// takes (as the bridge's along-road lanes).</summary>
    private void OnRoadTrafficLanes(object sender, RoutedEventArgs e)
    {
        if (ToolSession is { SelectedRoadId: { } id } s) s.CreateLanesAlongRoad(id, 1, 1, 3.5f, 15);
    }

    /// <summary>The Add panel's road actions: a new road of the chosen type, or the chosen type
    /// given to the selected road.</summary>
    private Grid BuildRoadActions()
    {
        var newRoad = Wire(168, Parts.ActionButton("New road"));
        var apply = Wire(169, Parts.ActionButton("Apply to selected road"));
        return Wire(167, Parts.Columns(newRoad, apply));
    }

    /// <summary>The Inspector's road section: the rebuild offer for a game road piece, or the
    /// selected road's details.</summary>
    private PanelSection BuildRoadSection()
    {
        var section = Wire(308, new PanelSection { Header = Loc.T("Road") });

        var vanillaText = Wire(347, Parts.Hint(""));
        var rebuildText = Wire(349, new TextBlock());
        var rebuild = Wire(348, new Button { Content = rebuildText, HorizontalAlignment = HorizontalAlignment.Stretch });
        var vanilla = Wire(319, Parts.Stack(vanillaText, rebuild));

        var summary = Wire(321, new TextBlock { TextWrapping = TextWrapping.Wrap });
        var profile = Wire(346, new Canvas { Height = 64 });
        var profileBox = new Border { Child = profile, Padding = new Thickness(4), BorderThickness = new Thickness(1),
            BorderBrush = Parts.Brush("TextTertiaryBrush") };
        Connect(322, profileBox);

        var draw = Wire(332, new ToggleButton { Content = Loc.T("Draw"), HorizontalAlignment = HorizontalAlignment.Stretch });
        var insert = Wire(333, Parts.ActionButton("Insert point"));
        var deletePoint = Wire(334, Parts.ActionButton("Delete point"));
        var reverse = Wire(335, Parts.ActionButton("Reverse"));
        var snap = Wire(336, Parts.ActionButton("Snap to ground"));
        var smooth = Wire(330, Parts.ActionButton("Smooth profile"));
        var even = Wire(331, Parts.ActionButton("Even grade"));

        var banking = Wire(345, Parts.Number("Banking (°)", -30, 30, 0.5));
        var bankingRow = Wire(323, Parts.Columns(banking));

        var ground = Wire(324, Parts.Check("Shape the terrain under the road"));
        var slope = Wire(343, Parts.Number("Side slope (°)", 10, 80, 1));
        var margin = Wire(344, Parts.Number("Margin (m)", 0, 30, 0.5));
        var groundRow = Wire(325, Parts.Columns(slope, margin));
        var plants = Wire(326, Parts.Check("Clear plants along the road"));
        var overpass = Wire(328, Parts.Check("Overpass (no junctions, clears the terrain)"));

        var joinGame = Wire(327, Parts.ActionButton("Rebuild the game roads it meets"));
        var traffic = Wire(329, Parts.ActionButton("Traffic lanes along the road"));

        var pointHeader = Wire(338, Parts.Caption(""));
        var x = Wire(342, Parts.Number("X", double.MinValue, double.MaxValue, 0.1));
        var y = Wire(341, Parts.Number("Y", double.MinValue, double.MaxValue, 0.1));
        var z = Wire(340, Parts.Number("Z", double.MinValue, double.MaxValue, 0.1));
        var applyPoint = Wire(339, Parts.ActionButton("Move point"));
        var delete = Wire(337, Parts.ActionButton("Delete road"));

        var details = Parts.Stack(summary, profileBox, Parts.Columns(draw, insert, deletePoint), Parts.Columns(reverse, snap),
            Parts.Columns(smooth, even), bankingRow, ground, groundRow, plants, overpass, joinGame, traffic,
            pointHeader, Parts.Columns(x, y, z), applyPoint, delete);
        Connect(320, details);

        section.Children.Add(vanilla);
        section.Children.Add(details);
        return section;
    }

    /// <summary>The road section shows for a selected road, or for a selected game road piece;
    /// the Add panel's Apply needs a road and a type.</summary>
    private void RefreshRoadPanels(StudioSession s)
    {
        if (RoadSection is null) return;
        var road = s.SelectedRoad;
        var piece = road is null && s.Selected?.Original is { Mesh: not null, Deformation.IsDefaultOrEmpty: false } p ? p : null;
        if (!ToolKeyChanged(ref _roadPanelKey, (s.RoadVersion, s.Document.Revision, s.SelectedId, s.RoadTemplate, s.RoadDrawing))) return;
        if (ApplyRoadTypeButton is not null) ApplyRoadTypeButton.IsEnabled = road is not null && s.RoadTemplate is { } t && t.Hash != road.Template.Hash;
        RoadSection.Visibility = Parts.Shown(road is not null || piece is not null);
        RoadVanillaPanel.Visibility = Parts.Shown(piece is not null);
        RoadDetails.Visibility = Parts.Shown(road is not null);
        if (piece is not null)
        {
            bool cable = CableBending.IsCable(piece.Mesh!.Path);
            RoadVanillaText.Text = cable
                ? Loc.T("A cable of the game, bent along its points: rebuild it as a cable you can edit. Its connected pieces come along.")
                : Loc.T("A road piece of the game, bent along its points: rebuild it as a road you can edit. Its connected pieces come along.");
            RoadVanillaButtonText.Text = cable ? Loc.T("Rebuild as cable") : Loc.T("Rebuild as road");
        }
        if (road is null) return;
        var line = RoadSpline.Sample(road.Points, 1f);
        RoadSummary.Text = Loc.F("{0}: {1:F0} m, {2} points, {3}", road.Name, RoadSpline.Length(line), road.Points.Length,
            System.IO.Path.GetFileNameWithoutExtension(road.Template.Path));
        RoadBankingRow.Visibility = Parts.Shown(!road.IsCable);
        RoadBankingBox.Value = road.Banking;
        RoadGroundBox.IsChecked = road.Ground is not null;
        RoadGroundRow.Visibility = Parts.Shown(road.Ground is not null);
        RoadPlantsBox.IsEnabled = road.Ground is not null;
        if (road.Ground is { } ground)
        {
            RoadSlopeBox.Value = ground.Slope;
            RoadMarginBox.Value = ground.Margin;
            RoadPlantsBox.IsChecked = ground.ClearPlants;
        }
        RoadOverpassBox.IsChecked = road.Overpass;
        RoadDrawToggle.IsChecked = s.RoadDrawing;
        RoadJoinGameButton.IsEnabled = s.GameRoadsMetBy(road.Id).Count > 0;
        RoadTrafficButton.IsEnabled = !road.IsCable;
        int point = s.SelectedRoadPoint;
        bool hasPoint = point >= 0 && point < road.Points.Length;
        RoadPointHeader.Text = hasPoint ? Loc.F("Point {0} of {1}", point + 1, road.Points.Length)
            : Loc.T("Click a point's handle to move it by its coordinates.");
        foreach (var box in new[] { RoadPointX, RoadPointY, RoadPointZ }) box.IsEnabled = hasPoint;
        if (hasPoint)
        {
            RoadPointX.Value = road.Points[point].X;
            RoadPointY.Value = road.Points[point].Y;
            RoadPointZ.Value = road.Points[point].Z;
        }
        DrawRoadProfile(line);
    }

    /// <summary>The road's height along its length, lowest to highest filling the canvas.</summary>
    private void DrawRoadProfile(Vector3[] line)
    {
        RoadProfileCanvas.Children.Clear();
        double width = RoadProfileCanvas.ActualWidth > 0 ? RoadProfileCanvas.ActualWidth : 240, height = RoadProfileCanvas.Height;
        if (line.Length < 2) return;
        float low = line.Min(p => p.Z), high = line.Max(p => p.Z), length = RoadSpline.Length(line), along = 0;
        var profile = new Polyline { StrokeThickness = 1.5, Stroke = Parts.Brush("AccentBrush") };
        for (int i = 0; i < line.Length; i++)
        {
            if (i > 0) along += Vector3.Distance(line[i - 1], line[i]);
            // A level road runs along the middle rather than the bottom edge.
            double rise = high - low < 0.01f ? 0.5 : (line[i].Z - low) / (high - low);
            profile.Points.Add(new Point(along / Math.Max(length, 0.01f) * width, height - rise * height));
        }
        RoadProfileCanvas.Children.Add(profile);
        RoadProfileCanvas.Children.Add(new TextBlock { Text = Loc.F("{0:F1} – {1:F1} m", low, high), Style = Parts.Resource<Style>("CaptionStyle") });
    }
}
