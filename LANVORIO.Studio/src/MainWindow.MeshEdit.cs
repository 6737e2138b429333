/*
 * Runs the mesh-editing panel of the main window: entering and leaving an edit, the vertex, face
 * and cut modes, face operations, cut settings, UV transforms with a draggable UV canvas, and
 * removal of the edited object's collision and occluders. Handlers read the session through
 * ToolSession and turn clicks into MeshEditOp records passed to MeshEditDo, or into session calls
 * such as MeshCutAround, MeshUvProject and DeleteBatch. BuildMeshEditPanel creates the controls
 * and hands each to Wire or Connect with a numeric id. RefreshMeshEditPanel rewrites the panel
 * only when its state key changes, and handlers that change modes clear _meshPanelKey to force
 * that.
 */
using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Studio.Session;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

/// <summary>The mesh editing jobs: entering and leaving, the selection modes and tools, the face
/// operations, the cut, the UVs, and the collision and occluders an opening leaves behind; every
/// change goes through the session's mesh edit calls.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// The state key of the last panel redraw; setting it to null makes the next refresh redraw.
    /// </summary>
    private object? _meshPanelKey;
    /// <summary>
    /// Part count last listed in MeshPartBox; -1 makes the first loaded mesh fill the box.
    /// </summary>
    private int _meshPartsShown = -1;

    /// <summary>Where the UV drag started on the canvas, while one runs.</summary>
    private Point? _meshUvDrag;

    /// <summary>Canvas pixels per UV unit, and the UV drawn at the canvas origin.</summary>
    private double _meshUvScale;

    /// <summary>
    /// Holds only the triangle outlines, so a drag can shift them with one transform; DrawMeshUv
    /// makes a new one each time.
    /// </summary>
    private Canvas? _meshUvLines;

    /// <summary>Runs one face operation on the selected faces; without faces it only says so.</summary>
    private void MeshFaceOp(Func<ImmutableArray<PartIndices>, MeshEditOp> op)
    {
        // Does nothing unless a mesh is being edited.
        if (ToolSession is not { MeshEditing: true } s) return;
        // A default array and an empty one both count as no selection.
        if (s.MeshSelectedFaces.IsDefaultOrEmpty) s.Error = Loc.T("Select faces first.");
        else s.MeshEditDo(op(s.MeshSelectedFaces));
    }

    /// <summary>From the transform editor's button or the toolbar's toggle: edit the selected mesh,
    /// or leave the mesh being edited.</summary>
    private void OnMeshEditToggle(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { } s) return;
        if (s.MeshEditing) s.EndMeshEditing();
        else s.BeginMeshEditing();
        // The panel's key is cleared so the next refresh redraws for the new state.
        _meshPanelKey = null;
    }

    private void OnMeshEditDone(object sender, RoutedEventArgs e) => ToolSession?.EndMeshEditing();

    /// <summary>Empties the edit's list of operations: the mesh is the game's again, in one undo step.</summary>
    private void OnMeshRevert(object sender, RoutedEventArgs e)
    {
        // Needs an object under edit whose added-object entry has a mesh edit with at least one
        // operation; otherwise there is nothing to revert.
        if (ToolSession is not { MeshEditId: { } id } s
            || s.Document.Project.Changes.Added.GetValueOrDefault(id)?.MeshEdit is not { Ops.Length: > 0 } edit) return;
        // The edit record is kept with only its Ops emptied, applied through ApplyDocument under
        // the "Revert mesh edit" label.
        s.ApplyDocument(() => s.Document.SetMeshEdit(id, edit with { Ops = [] }, Loc.T("Revert mesh edit")));
    }

    private void OnMeshVertexMode(object sender, RoutedEventArgs e) => SetMeshMode(MeshEditTool.Select, MeshSelectMode.Vertex);

    private void OnMeshFaceMode(object sender, RoutedEventArgs e) => SetMeshMode(MeshEditTool.Select, MeshSelectMode.Face);

    private void OnMeshCutMode(object sender, RoutedEventArgs e) => SetMeshMode(MeshEditTool.Cut, null);

    /// <summary>One of the three ungrouped toggles: the refresh checks the one that matches.</summary>
    private void SetMeshMode(MeshEditTool tool, MeshSelectMode? mode)
    {
        if (ToolSession is not { } s) return;
        // The tool is always set; the select mode only when one is given, so Cut keeps the last
        // selection mode for later.
        s.MeshTool = tool;
        if (mode is { } m) s.MeshSelectMode = m;
        _meshPanelKey = null;
    }

    private void OnMeshCutDepth(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // An empty box gives no value and leaves the depth unchanged; typed values are held to at
        // least 0.01.
        if (ToolSession is { } s && ToolValue(sender) is { } depth) s.CutDepth = Math.Max(0.01f, depth);
    }

    private void OnMeshCutGrid(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // An emptied box turns snapping off, as a grid of zero does.
        if (ToolSession is { } s) s.CutGrid = Math.Max(0f, Parts.Value(sender, 0f));
    }

    private void OnMeshJambs(object sender, RoutedEventArgs e)
    {
        if (ToolSession is { } s) s.CutJambs = MeshJambsBox.IsChecked == true;
    }

    private void OnMeshCutSelection(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { MeshEditing: true } s) return;
        if (s.MeshSelectedFaces.IsDefaultOrEmpty) s.Error = Loc.T("Select faces first.");
        else s.MeshCutAround(s.MeshSelectedFaces);
    }

    private void OnMeshSelectAll(object sender, RoutedEventArgs e) => ToolSession?.MeshSelectAll();

    private void OnMeshSelectNone(object sender, RoutedEventArgs e) => ToolSession?.MeshSelectNone();

    private void OnMeshSelectLinked(object sender, RoutedEventArgs e) => ToolSession?.MeshSelectLinked(coplanar: false);

    private void OnMeshSelectCoplanar(object sender, RoutedEventArgs e) => ToolSession?.MeshSelectLinked(coplanar: true);

    private void OnMeshDeleteFaces(object sender, RoutedEventArgs e) => MeshFaceOp(faces => new DeleteFacesOp(faces));

    private void OnMeshSubdivide(object sender, RoutedEventArgs e) => MeshFaceOp(faces => new SubdivideFacesOp(faces));

    private void OnMeshFlip(object sender, RoutedEventArgs e) => MeshFaceOp(faces => new FlipFacesOp(faces));

    private void OnMeshSmooth(object sender, RoutedEventArgs e) => MeshFaceOp(faces => new NormalsOp(faces, true));

    private void OnMeshFlat(object sender, RoutedEventArgs e) => MeshFaceOp(faces => new NormalsOp(faces, false));

    private void OnMeshTwoSided(object sender, RoutedEventArgs e) => MeshFaceOp(faces => new TwoSidedOp(faces));

    /// <summary>Extrudes along the faces' own normals by the typed distance.</summary>
    private void OnMeshExtrude(object sender, RoutedEventArgs e)
    {
        // The distance may be negative, as the box allows -100 to 100.
        if (ToolValue(MeshExtrudeBox) is { } distance) MeshFaceOp(faces => new ExtrudeFacesOp(faces, distance));
        else if (ToolSession is { } s) s.Error = Loc.T("Type how far to extrude.");
    }

    /// <summary>Moves the selected faces to the part (material) chosen in the part box.</summary>
    private void OnMeshMoveToPart(object sender, RoutedEventArgs e)
    {
        // SelectedIndex is -1 when no part is chosen; the pattern binds the index only when it is
        // 0 or more.
        if (MeshPartBox.SelectedIndex is >= 0 and var part) MeshFaceOp(faces => new MoveFacesToPartOp(faces, part));
        else if (ToolSession is { } s) s.Error = Loc.T("Choose the part to move the faces to.");
    }

    /// <summary>An opening cut through a wall is still blocked by the game's collision: removes the
    /// collision of the object being edited.</summary>
    private void OnMeshRemoveCollision(object sender, RoutedEventArgs e)
    {
        // Acts only when the object has collision objects; the status is set only when DeleteBatch
        // returns true.
        if (ToolSession is not { MeshEditId: { } id } s || s.Document.CollisionOf(id) is not { Count: > 0 } collision) return;
        if (s.DeleteBatch(collision)) s.Status = Loc.F("{0} collision objects of this mesh removed.", collision.Count);
    }

    /// <summary>The game's occluders for the object still hide what an opening shows: removes them.</summary>
    private void OnMeshRemoveOccluders(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { MeshEditId: { } id } s || s.Document.OccludersOf(id) is not { Count: > 0 } occluders) return;
        if (s.DeleteBatch(occluders)) s.Status = Loc.F("{0} occluders of this mesh removed.", occluders.Count);
    }

    /// <summary>Offsets, scales and turns the selected faces' UVs about their centre.</summary>
    private void OnMeshUvApply(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { MeshEditing: true } s) return;
        var faces = s.MeshSelectedFaces;
        if (faces.IsDefaultOrEmpty)
        {
            s.Error = Loc.T("Select faces first.");
            return;
        }
        // Scale and turn happen about this centre of the selected faces' UVs.
        var pivot = s.MeshUvCenter(faces);
        var offset = new Vector2(Parts.Value(MeshUvOffsetU, 0), Parts.Value(MeshUvOffsetV, 0));
        // System.Numerics multiplies row vectors, so the leftmost transform applies first: move
        // the pivot to the origin, scale, turn (degrees to radians), then move back plus the
        // offset. With pivot (0.5, 0.5), scale 2, no turn and offset (0.1, 0), UV (0.6, 0.5)
        // becomes (0.1, 0), then (0.2, 0), then (0.8, 0.5).
        var matrix = Matrix3x2.CreateTranslation(-pivot) * Matrix3x2.CreateScale(Parts.Value(MeshUvScale, 1))
            * Matrix3x2.CreateRotation(Parts.Value(MeshUvRotate, 0) * MathF.PI / 180) * Matrix3x2.CreateTranslation(pivot + offset);
        s.MeshEditDo(new UvTransformOp(faces, matrix));
    }

    /// <summary>Projects the selected faces' UVs along their summed normal at the texture's own
    /// density, turned and offset by the typed values.</summary>
    private void OnMeshUvProject(object sender, RoutedEventArgs e)
    {
        if (ToolSession is not { MeshEditing: true } s) return;
        // The offset and turn are passed as typed, the turn still in degrees.
        if (s.MeshSelectedFaces.IsDefaultOrEmpty) s.Error = Loc.T("Select faces first.");
        else s.MeshUvProject(s.MeshSelectedFaces, null, null,
            new Vector2(Parts.Value(MeshUvOffsetU, 0), Parts.Value(MeshUvOffsetV, 0)), Parts.Value(MeshUvRotate, 0));
    }

    private void OnMeshUvPressed(object sender, PointerRoutedEventArgs e)
    {
        // A drag starts only with faces selected and a UV drawing on screen, which DrawMeshUv
        // marks with a positive scale; capturing the pointer keeps the moves and the release
        // coming when it leaves the canvas.
        if (ToolSession is not { MeshEditing: true } s || s.MeshSelectedFaces.IsDefaultOrEmpty || _meshUvScale <= 0) return;
        _meshUvDrag = e.GetCurrentPoint(MeshUvCanvas).Position;
        MeshUvCanvas.CapturePointer(e.Pointer);
    }

    /// <summary>The drawn UVs follow the pointer; nothing changes until the release.</summary>
    private void OnMeshUvMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_meshUvDrag is not { } start || _meshUvLines is null) return;
        var at = e.GetCurrentPoint(MeshUvCanvas).Position;
        // Only the drawn outlines move; the mesh itself is unchanged until the release.
        _meshUvLines.RenderTransform = new TranslateTransform { X = at.X - start.X, Y = at.Y - start.Y };
    }

    /// <summary>Moves the selected faces' UVs by the drag, in one undo step.</summary>
    private void OnMeshUvReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_meshUvDrag is not { } start) return;
        _meshUvDrag = null;
        MeshUvCanvas.ReleasePointerCapture(e.Pointer);
        var at = e.GetCurrentPoint(MeshUvCanvas).Position;
        // Canvas pixels become UV units by dividing by the scale, and V grows downward as on the
        // canvas; at 100 pixels per unit, a 25 pixel drag right gives a U change of 0.25.
        var delta = new Vector2((float)((at.X - start.X) / _meshUvScale), (float)((at.Y - start.Y) / _meshUvScale));
        // A click with no movement adds no operation; the edited mesh is needed to find the faces'
        // vertices.
        if (delta != Vector2.Zero && ToolSession is { MeshEditResult: { } mesh } s)
            s.MeshEditDo(new UvMoveOp(MeshSelection.VerticesOfFaces(mesh, s.MeshSelectedFaces), delta));
        // Forces a redraw, which replaces the shifted outlines with ones drawn from the moved UVs.
        _meshPanelKey = null;
    }

    private StackPanel BuildMeshEditPanel()
    {
        var title = Wire(507, new TextBlock { TextWrapping = TextWrapping.Wrap, Style = Parts.Resource<Style>("SubtitleTextBlockStyle") });
        var stats = Wire(508, Parts.Hint(""));
        var vertex = Wire(541, new ToggleButton { Content = Loc.T("Vertices"), HorizontalAlignment = HorizontalAlignment.Stretch });
        var face = Wire(542, new ToggleButton { Content = Loc.T("Faces"), HorizontalAlignment = HorizontalAlignment.Stretch });
        var cut = Wire(543, new ToggleButton { Content = Loc.T("Cut"), HorizontalAlignment = HorizontalAlignment.Stretch });
        var selection = Wire(509, Parts.Hint(""));
        // Each action button's id and label; all are created alike and handed to Connect.
        var buttons = new Dictionary<int, string>
        {
            [537] = "All", [538] = "None", [539] = "Linked", [540] = "Coplanar",
            [527] = "Delete faces", [528] = "Subdivide", [529] = "Flip", [530] = "Smooth normals", [531] = "Flat normals",
            [532] = "Two-sided", [533] = "Extrude", [526] = "Move to part", [511] = "Open the selection",
            [520] = "Apply", [521] = "Project", [514] = "Revert", [515] = "Done",
        };
        var button = buttons.ToDictionary(b => b.Key, b => Parts.ActionButton(b.Value));
        foreach (var (id, element) in button) Connect(id, element);
        var extrude = Parts.Number("Distance (m)", -100, 100, 0.05);
        // Extrude distance starts at 0.2.
        extrude.Value = 0.2;
        Connect(534, extrude);
        // Starts without items; RefreshMeshEditPanel lists the mesh's parts in it.
        var parts = Wire(525, Parts.Combo("Part", []));
        var depth = Wire(535, Parts.Number("Cut depth (m)", 0.01, 10, 0.05));
        var grid = Wire(536, Parts.Number("Snap (m)", 0, 5, 0.05));
        var jambs = Wire(510, Parts.Check("Line the opening (jambs)"));
        var offsetU = Parts.Number("U", -100, 100, 0.05);
        offsetU.Value = 0;
        Connect(518, offsetU);
        var offsetV = Parts.Number("V", -100, 100, 0.05);
        offsetV.Value = 0;
        Connect(519, offsetV);
        var scale = Parts.Number("Scale", 0.001, 1000, 0.1);
        scale.Value = 1;
        Connect(522, scale);
        var rotate = Parts.Number("Turn (°)", -360, 360, 15);
        rotate.Value = 0;
        Connect(523, rotate);
        // DrawMeshUv reads this canvas's fixed width of 200 to fit the UVs.
        var uv = Wire(524, new Canvas { Width = 200, Height = 200, Background = Parts.Brush("TileBackgroundBrush") });
        var history = Wire(512, Parts.Hint(""));
        var linked = Wire(513, Parts.Hint(""));
        var removeCollision = Wire(516, Parts.ActionButton("Remove its collision"));
        var removeOccluders = Wire(517, Parts.ActionButton("Remove its occluders"));

        var panel = Parts.Stack(title, stats, Parts.Columns(vertex, face, cut), selection,
            Parts.Columns(button[537], button[538]), Parts.Columns(button[539], button[540]),
            Parts.Caption("Faces"), Parts.Columns(button[527], button[528]), Parts.Columns(button[529], button[532]),
            Parts.Columns(button[530], button[531]), Parts.Columns(extrude, button[533]), Parts.Columns(parts, button[526]),
            Parts.Caption("Openings"), Parts.Columns(depth, grid), jambs, button[511],
            Parts.Caption("UVs"), Parts.Columns(offsetU, offsetV), Parts.Columns(scale, rotate), Parts.Columns(button[520], button[521]), uv,
            history, linked, Parts.Columns(removeCollision, removeOccluders), Parts.Columns(button[514], button[515]));
        Connect(244, panel);
        return panel;
    }

    /// <summary>Shown while a mesh is edited: what it is, the modes, the selection, its history, and
    /// the selection's UVs.</summary>
    private void RefreshMeshEditPanel(StudioSession s)
    {
        // The toolbar toggle follows the edit state even when the panel doesn't exist.
        if (MeshEditToolButton is not null) MeshEditToolButton.IsChecked = s.MeshEditing;
        if (MeshEditPanel is null) return;
        MeshEditPanel.Visibility = Parts.Shown(s.MeshEditing);
        // Returns early without an object under edit, during a UV drag so the dragged outlines
        // aren't rebuilt under the pointer, or when ToolKeyChanged finds the version, revision, id
        // and loading state as last drawn.
        if (s.MeshEditId is not { } id || _meshUvDrag is not null
            || !ToolKeyChanged(ref _meshPanelKey, (s.MeshEditVersion, s.Document.Revision, id, s.MeshEditLoading(id)))) return;
        var mesh = s.MeshEditResult;
        MeshEditTitle.Text = Loc.F("Editing {0}", s.Document.TryGetObject(id)?.Name ?? id);
        // An edit error takes precedence over loading, and loading over the mesh's counts.
        MeshEditStats.Text = s.MeshEditError(id) is { } error ? error
            : mesh is null || s.MeshEditLoading(id) ? Loc.T("Loading the mesh…")
            : Loc.F("{0:N0} triangles, {1:N0} vertices in {2} parts", mesh.TriangleCount, mesh.VertexCount, mesh.Parts.Count);
        bool cutting = s.MeshTool == MeshEditTool.Cut;
        // In cut mode neither selection toggle is checked, even though MeshSelectMode keeps its
        // value.
        MeshVertexMode.IsChecked = !cutting && s.MeshSelectMode == MeshSelectMode.Vertex;
        MeshFaceMode.IsChecked = !cutting && s.MeshSelectMode == MeshSelectMode.Face;
        MeshCutMode.IsChecked = cutting;
        int count = MeshSelection.Count(s.MeshSelected);
        MeshSelectionText.Text = cutting ? Loc.T("Drag a rectangle across a surface to open it.")
            : count == 0 ? Loc.T("Click to select, Ctrl adds, Alt removes.")
            : s.MeshSelectMode == MeshSelectMode.Vertex ? Loc.F("{0} vertices selected", count) : Loc.F("{0} faces selected", count);
        MeshJambsBox.IsChecked = s.CutJambs;
        MeshCutDepthBox.Value = s.CutDepth;
        MeshCutGridBox.Value = s.CutGrid;
        // Only added objects carry a mesh edit here; for any other object the list is empty and
        // the text reads unchanged.
        var ops = s.Document.Project.Changes.Added.GetValueOrDefault(id)?.MeshEdit?.Ops ?? [];
        MeshHistoryText.Text = ops.IsDefaultOrEmpty ? Loc.T("Unchanged from the game's mesh.")
            : Loc.F("{0} changes, the last: {1}", ops.Length, ops[^1].Describe());
        int collision = s.Document.CollisionOf(id).Count, occluders = s.Document.OccludersOf(id).Count;
        MeshLinkedText.Text = Loc.F("{0} collision objects and {1} occluders belong to this object.", collision, occluders);
        MeshRemoveCollisionButton.IsEnabled = collision > 0;
        MeshRemoveOccludersButton.IsEnabled = occluders > 0;
        // The part box is rebuilt only when the number of parts changes, entries reading "index:
        // name".
        if (mesh is not null && _meshPartsShown != mesh.Parts.Count)
        {
            _meshPartsShown = mesh.Parts.Count;
            MeshPartBox.Items.Clear();
            for (int i = 0; i < mesh.Parts.Count; i++) MeshPartBox.Items.Add(Loc.F("{0}: {1}", i, mesh.Parts[i].Name));
        }
        DrawMeshUv(mesh, s.MeshSelectedFaces);
    }

    /// <summary>The selected faces in UV space over the unit square, fitted to the canvas.</summary>
    private void DrawMeshUv(EditableMesh? mesh, ImmutableArray<PartIndices> faces)
    {
        MeshUvCanvas.Children.Clear();
        _meshUvScale = 0;
        // Faces whose part or triangle index is out of range for the current mesh are dropped;
        // each remaining face becomes its three Uv0 points.
        List<Vector2[]> triangles = mesh is null || faces.IsDefaultOrEmpty ? []
            : MeshSelection.Flatten(faces).Where(f => f.Part < mesh.Parts.Count && f.Index < mesh.Parts[f.Part].TriangleCount)
                .Select(f => { var part = mesh.Parts[f.Part]; var (a, b, c) = part.Triangle(f.Index); return new[] { part.Uv0[a], part.Uv0[b], part.Uv0[c] }; })
                .ToList();
        // Nothing to draw leaves the scale at 0, which blocks drags, and shows a hint.
        if (triangles.Count == 0)
        {
            MeshUvCanvas.Children.Add(Parts.Hint("Select faces to see their UVs; drag them to move them."));
            return;
        }
        // The bounds always take in the unit square, so the 0 to 1 frame stays visible.
        var min = Vector2.Min(Vector2.Zero, triangles.SelectMany(t => t).Aggregate(Vector2.Min));
        var max = Vector2.Max(Vector2.One, triangles.SelectMany(t => t).Aggregate(Vector2.Max));
        // The larger span fills the canvas width: UVs spanning 0 to 2 in U give 100 pixels per
        // unit, UVs within 0 to 1 give 200.
        _meshUvScale = MeshUvCanvas.Width / Math.Max(max.X - min.X, max.Y - min.Y);
        Point At(Vector2 uv) => new((uv.X - min.X) * _meshUvScale, (uv.Y - min.Y) * _meshUvScale);
        // Outlines the unit square, one scale unit wide, placed where UV (0, 0) falls.
        var square = new Rectangle { Width = _meshUvScale, Height = _meshUvScale, Stroke = Parts.Brush("TextTertiaryBrush"), StrokeThickness = 1 };
        Canvas.SetLeft(square, At(Vector2.Zero).X);
        Canvas.SetTop(square, At(Vector2.Zero).Y);
        MeshUvCanvas.Children.Add(square);
        // The triangles go on a child canvas of their own, so a drag moves them and not the
        // square.
        _meshUvLines = new Canvas();
        foreach (var triangle in triangles)
            _meshUvLines.Children.Add(new Polygon { Points = { At(triangle[0]), At(triangle[1]), At(triangle[2]) }, Stroke = Parts.Brush("AccentBrush"), StrokeThickness = 1 });
        MeshUvCanvas.Children.Add(_meshUvLines);
    }
}
