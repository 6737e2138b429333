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

    /// <summary>Ends drawing: the ghost and the pending first point go, the road stays selected.</summary>
    private void StopRoadDrawing()
    {
        RoadDrawing = false;
        _roadGhost = null;
        _roadFirstPoint = null;
        _roadFirstOutward = null;
        RoadVersion++;
    }

    /// <summary>Drops the uncommitted shape of the selected road.</summary>
    private void CancelRoadPreview()
    {
        _roadPreview = null;
        RoadVersion++;
    }
}
