using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Core.Navigation;
using LANVORIO.Formats;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>The session's state fields that its partials read and write.</summary>
internal sealed partial class StudioSession
{
    /// <summary>Which kind of object clicks and the marquee work on.</summary>
    public EditLayer Layer { get; set; }
    public string? SelectedLane { get; private set; }
    public int TrafficVersion { get; private set; }
    private readonly D3DRenderer _renderer;
    private NeighborhoodStreamer? _streamer;
    private CachedStreamingSource? _source;
    private Dictionary<string, PlacementTransform>? _previews;
    private double _now;
    private double _nextPlan;
    private HashSet<string>? _isolated;
    private bool _terrainStroke;
    private bool _showPlaceholders;
    private bool _editPreviewChanged;
    private Vector3? _roadFirstPoint;
    private Vector3? _roadFirstOutward;
    private RoadDefinition? _roadPreview;
    private RoadDefinition? _roadGhost;
    private (int Index, bool New, Vector3 Start)? _roadDrag;
    private (Vector3 First, Vector3 Second, Vector3 Normal, Vector3 X, Vector3 Y)? _meshCut;
    private (string Id, TransformVerticesOp Op)? _meshEditPreview;
    private ElevatorDefinition? _elevatorPreview;
    private (Vector3 At, float Yaw)? _elevatorGhost;
    private string? _hoverShape;
    private NavZone? _navZonePreview;
    private int _navVersion;
    private Task<NavBakeResult>? _navBake;
    private MaterialTrial? _trial;
    private PlayingEffect? _effectPreview;
    private TrafficDrag? _drag;
    private TrafficLaneState? _lanePreview;
}
