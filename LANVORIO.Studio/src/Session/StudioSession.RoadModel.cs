using System.Numerics;
using LANVORIO.Core;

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

    /// <summary>The selected road's point whose handle is nearest the pixel, within the knob
    /// reach lane handles have; -1 when none is.</summary>
    private int RoadPointAt(Vector2 pixel, Vector2 viewport)
    {
        var (best, bestDistance) = (-1, KnobPixels);
        foreach (var handle in RoadHandles(viewport))
            if (Vector2.Distance(handle.Position, pixel) is var d && d < bestDistance)
                (best, bestDistance) = (handle.Index, d);
        return best;
    }

    /// <summary>Writes a road as one undo step: an edit of a project road, or a new one. A refusal
    /// lands in Error.</summary>
    private void CommitRoad(RoadDefinition road, string name)
    {
        if (Apply(() => { if (Roads.ContainsKey(road.Id)) Document.UpdateRoad(road, name); else Document.AddRoad(road); }))
        {
            _roadPreview = null;
            RoadVersion++;
        }
    }
}
