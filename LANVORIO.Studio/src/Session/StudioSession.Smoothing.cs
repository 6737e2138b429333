using LANVORIO.Core;

namespace LANVORIO.Studio.Session;

/// <summary>Road-scale shaping commands (see LANVORIO.md "Roads").</summary>
internal sealed partial class StudioSession
{
    public void SmoothRoadProfile()
    {
        // With no road selected this does nothing.
        if (SelectedRoad is not { } road) return;
        CommitRoad(road with { Points = RoadGeometry.SmoothProfile(road.Points, 4) }, Loc.T("Smooth road profile"));
    }

    public void EvenRoadGrade()
    {
        if (SelectedRoad is not { } road) return;
        CommitRoad(road with { Points = RoadGeometry.EvenGrade(road.Points) }, Loc.T("Even road grade"));
    }

    /// <summary>A junction's rules: an overpass is exempt from the ones
    /// that join roads at one (the two meet in mid-air if asked to).</summary>
    public void SetRoadOverpass(bool overpass)
    {
        // An unchanged setting commits nothing.
        if (SelectedRoad is not { } road || road.Overpass == overpass) return;
        CommitRoad(road with { Overpass = overpass }, overpass
            ? Loc.T("Make the road an overpass")
            : Loc.T("Let the road meet others at junctions"));
    }

    /// <summary>What the road's earthworks are to be made of, changing
    /// earthworks already made to match.</summary>
    public void SetRoadGround(RoadGround? ground)
    {
        if (SelectedRoad is not { } road || road.Ground == ground) return;
        // Validated applies only to a chosen ground. The label depends on whether earthworks
        // existed before and whether they remain.
        CommitRoad(road with { Ground = ground?.Validated() }, ground is null ? Loc.T("Leave the terrain under the road")
            : road.Ground is null ? Loc.T("Shape the terrain under the road")
            : Loc.T("Change the road's earthworks"));
    }
}
