namespace LANVORIO.Studio.Session;

/// <summary>Which road, and which of its points, the road tool works on.</summary>
internal sealed partial class StudioSession
{
    public void SelectRoad(string? id, int point = -1)
    {
        SelectedRoadId = id;
        SelectedRoadPoint = point;
        _roadPreview = null;
        RoadVersion++;
    }

    public void SelectRoadPoint(int point)
    {
        SelectedRoadPoint = point;
        RoadVersion++;
    }
}
