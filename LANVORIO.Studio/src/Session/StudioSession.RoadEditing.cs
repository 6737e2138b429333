using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;

namespace LANVORIO.Studio.Session;

/// <summary>The road commands the road section and the automation bridge give: drawing, creating
/// a road from its points, and editing the selected road's points, type, banking and name.</summary>
internal sealed partial class StudioSession
{
    /// <summary>Starts a new road: the next road click places its first point.</summary>
    public void StartRoadDrawing()
    {
        if (RoadTemplate is null) { Error = Loc.T("Choose a road type in the list first."); return; }
        SelectRoad(null);
        _roadFirstPoint = null;
        _roadFirstOutward = null;
        _roadCreatedNow = null;
        RoadDrawing = true;
        Status = Loc.T("Click where the road starts.");
    }

    /// <summary>Goes on drawing the selected road from its end (or from its start, when that is the
    /// point selected).</summary>
    public void ContinueRoadDrawing()
    {
        if (SelectedRoad is not { } road) { StartRoadDrawing(); return; }
        SelectedRoadPoint = SelectedRoadPoint == 0 ? 0 : road.Points.Length - 1;
        _roadCreatedNow = null;
        RoadDrawing = true;
        RoadVersion++;
        Status = Loc.F("Continuing {0}: click to add points.", road.Name);
    }

    /// <summary>A road of the current type through the given points, selected; its id, or null with
    /// the reason in Error. <paramref name="defaultGround"/> gives it the earthworks new roads get
    /// (<see cref="NewRoadGround"/>) instead of <paramref name="ground"/>.</summary>
    public string? CreateRoad(IReadOnlyList<Vector3> points, string? name, RoadGround? ground, bool defaultGround)
    {
        if (RoadTemplate is not { } template) { Error = Loc.T("Choose a road type in the list first."); return null; }
        if (points.Count < 2) { Error = Loc.T("A road needs two points at least."); return null; }
        var road = new RoadDefinition(EditorDocument.NewRoadId(),
            string.IsNullOrWhiteSpace(name) ? Loc.F("Road {0}", Roads.Count + 1) : name.Trim(), template, [.. points])
            { Ground = defaultGround ? NewRoadGround : ground };
        if (!Apply(() => Document.AddRoad(road))) return null;
        if (SelectedId is not null) Select(null);
        SelectRoad(road.Id);
        _roadsDirty = true;
        Status = Loc.F("{0}: {1} points.", road.Name, road.Points.Length);
        return road.Id;
    }

    /// <summary>Shows the selected point of the selected road at a new place, without committing it.</summary>
    public void PreviewRoadPoint(Vector3 point)
    {
        if (SelectedRoad is not { } road || SelectedRoadPoint < 0 || SelectedRoadPoint >= road.Points.Length) return;
        _roadPreview = road with { Points = road.Points.SetItem(SelectedRoadPoint, point) };
        _sceneDirty = true;
        RoadVersion++;
    }

    /// <summary>Commits the selected road's previewed shape as one undo step.</summary>
    public void CommitRoadPreview()
    {
        if (_roadPreview is { } preview) CommitRoad(preview, Loc.T("Move road point"));
    }

    public void SetRoadPoint(int index, Vector3 point)
    {
        if (SelectedRoad is not { } road || index < 0 || index >= road.Points.Length) return;
        CommitRoad(road with { Points = road.Points.SetItem(index, point) }, Loc.T("Move road point"));
        SelectedRoadPoint = index;
    }

    /// <summary>A new point on the road halfway along the stretch after the selected point (before
    /// it, for the last point), which becomes the selected one.</summary>
    public void InsertRoadPoint()
    {
        if (SelectedRoad is not { } road) return;
        if (SelectedRoadPoint < 0) { Error = Loc.T("Select a road point first."); return; }
        var span = Math.Min(SelectedRoadPoint, road.Points.Length - 2);
        var stretch = RoadSpline.SampleSegments(road.Points, 0.25f).Where(s => s.Span == span).Select(s => s.Position).ToArray();
        var point = stretch.Length > 0 ? stretch[stretch.Length / 2] : Vector3.Lerp(road.Points[span], road.Points[span + 1], 0.5f);
        CommitRoad(road with { Points = road.Points.Insert(span + 1, point) }, Loc.T("Insert road point"));
        SelectedRoadPoint = span + 1;
    }

    public void DeleteRoadPoint()
    {
        if (SelectedRoad is not { } road || SelectedRoadPoint < 0 || SelectedRoadPoint >= road.Points.Length) return;
        if (road.Points.Length <= 2) { Status = Loc.T("A road keeps two points: delete the road instead."); return; }
        var index = SelectedRoadPoint;
        CommitRoad(road with { Points = road.Points.RemoveAt(index) }, Loc.T("Remove road point"));
        SelectedRoadPoint = Math.Min(index, road.Points.Length - 2);
    }

    /// <summary>Runs the road the other way; its lean stays on the same side of the ground.</summary>
    public void ReverseRoad()
    {
        if (SelectedRoad is not { } road) return;
        CommitRoad(road with { Points = [.. road.Points.Reverse()], Banking = -road.Banking }, Loc.T("Reverse road"));
        if (SelectedRoadPoint >= 0) SelectedRoadPoint = road.Points.Length - 1 - SelectedRoadPoint;
    }

    /// <summary>Sets the selected point, or every point when none is selected, on the ground under
    /// it (what is placed there, else the terrain); points over nothing keep their height.</summary>
    public void SnapRoadToGround()
    {
        if (SelectedRoad is not { } road) return;
        var points = road.Points.ToBuilder();
        var moved = 0;
        for (int i = 0; i < points.Count; i++)
            if ((SelectedRoadPoint < 0 || i == SelectedRoadPoint) && GroundHeightAt(points[i]) is { } ground && ground != points[i].Z)
            {
                points[i] = points[i] with { Z = ground };
                moved++;
            }
        if (moved == 0) { Status = Loc.T("No ground found under the road's points."); return; }
        CommitRoad(road with { Points = points.ToImmutable() }, Loc.T("Snap road to ground"));
        Status = Loc.F("{0} road points set on the ground.", moved);
    }

    /// <summary>Leans the road's cross-section, in degrees toward its right.</summary>
    public void SetRoadBanking(float degrees)
    {
        if (SelectedRoad is not { } road || road.Banking == degrees) return;
        CommitRoad(road with { Banking = degrees }, Loc.T("Bank road"));
    }

    public void RenameRoad(string? name)
    {
        if (SelectedRoad is not { } road || string.IsNullOrWhiteSpace(name) || name.Trim() == road.Name) return;
        CommitRoad(road with { Name = name.Trim() }, Loc.T("Rename road"));
    }

    /// <summary>Gives the selected road another template, and makes it the type new roads are drawn with.</summary>
    public void SetRoadTemplate(MeshReference template)
    {
        RoadTemplate = template;
        LoadRoadTemplate(template);
        if (SelectedRoad is not { } road || road.Template == template) return;
        CommitRoad(road with { Template = template }, Loc.T("Change road type"));
    }

    public void DeleteSelectedRoad()
    {
        if (SelectedRoad is not { } road) return;
        StopRoadDrawing();
        if (!Apply(() => Document.DeleteRoad(road.Id))) return;
        SelectRoad(null);
        Status = Loc.F("{0} deleted.", road.Name);
    }

    /// <summary>The selected game road piece or cable, with the pieces connected to it, made into
    /// one editable road (see <see cref="RebuildGameRoad"/>).</summary>
    public void RebuildSelectedAsRoad()
    {
        if (Selected?.Original is not { Deformation.IsDefaultOrEmpty: false } piece)
        {
            Error = Loc.T("Select one of the game's road pieces or cables first.");
            return;
        }
        if (RebuildGameRoad(piece) is not null) Select(null);
    }
}
