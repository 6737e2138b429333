using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats.Traffic;

namespace LANVORIO.Studio.Session;

/// <summary>The traffic lanes as the editor sees them: the game's network, with the project's
/// lane edits over it.</summary>
internal sealed partial class StudioSession
{
    /// <summary>The game's lane network; null until <see cref="EnsureTraffic"/> has loaded it.</summary>
    public TrafficNetwork? Traffic { get; private set; }
    private Task<TrafficNetwork>? _trafficLoad;

    public ImmutableDictionary<string, TrafficLaneEdit> TrafficEdits => Document.Project.Changes.Traffic;
    public bool TrafficDrawing { get; private set; }
    /// <summary>The lane a link is being drawn from, and whether the clicked lane becomes its start.</summary>
    public (string From, bool AsStart)? TrafficLinking { get; private set; }
    public int TrafficShown { get; private set; }
    /// <summary>The traffic tool is active; lanes are drawn then, or when the overlay is on.</summary>
    public bool TrafficMode { get; set; }
    public bool ShowTrafficOverlay { get; set; }
    /// <summary>How far around the camera lanes are drawn, kept in the settings.</summary>
    public float TrafficRange { get => Settings.TrafficRange; set => Settings.TrafficRange = value; }
    public TrafficLaneState? SelectedLaneState => SelectedLane is { } key ? Lane(key) : null;

    /// <summary>Starts loading the game's lanes once, and takes them up when they are in; a failed
    /// load leaves its reason in <see cref="TrafficError"/> and is not tried again.</summary>
    public void EnsureTraffic()
    {
        if (Traffic is null && TrafficError.Length == 0 && Index is { } index)
            _trafficLoad ??= Task.Run(() => TrafficNetwork.Load(index));
        if (_trafficLoad is { IsCompleted: true } load)
        {
            _trafficLoad = null;
            if (load.IsCompletedSuccessfully) { Traffic = load.Result; TrafficVersion++; }
            else TrafficError = load.Exception?.GetBaseException().Message ?? Loc.T("The traffic lanes could not be read.");
        }
    }

    /// <summary>Whether the game's lanes are still being read; asking takes them up once they are in.</summary>
    public bool TrafficLoading
    {
        get { EnsureTraffic(); return _trafficLoad is not null; }
    }

    /// <summary>Why the game's lanes could not be read; empty when nothing went wrong.</summary>
    public string TrafficError { get; private set; } = "";

    /// <summary>How many lanes the project edits, creates or deletes.</summary>
    public int TrafficEditCount => TrafficEdits.Count;

    /// <summary>The project's edit of a lane; null when the lane is as the game has it.</summary>
    public TrafficLaneEdit? LaneEdit(string key) => TrafficEdits.GetValueOrDefault(key);

    /// <summary>The points placed so far of a lane being drawn.</summary>
    public IReadOnlyList<Vector3> TrafficDrawPoints => _drawPoints;

    /// <summary>A lane as edited, or as the game has it; null for an unknown key.</summary>
    public TrafficLaneState? Lane(string key) =>
        TrafficEdits.TryGetValue(key, out var edit) ? edit.State
        : Traffic is { } network && TrafficKeys.GameIndex(key) is var i and >= 0 && i < network.Count ? network.Lanes[i] : null;

    public bool IsLaneDeleted(string key) => TrafficEdits.TryGetValue(key, out var edit) && edit.Deleted;

    /// <summary>Keys of the lanes within the radius: the game's near the point, and the created
    /// ones with an outline point that close.</summary>
    public IEnumerable<string> LanesNear(Vector3 point, float radius) =>
        (Traffic?.Near(point, radius).Select(TrafficKeys.Game) ?? [])
            .Concat(TrafficEdits.Values.Where(e => e.IsCreated && e.State.Outline.Any(p => Vector3.Distance(p, point) <= radius)).Select(e => e.Key));

    /// <summary>Writes lane states as one undo step (twins pairs up created lanes): game lanes in hidden are marked deleted,
    /// created lanes in removed are dropped. False when the document refused it.</summary>
    private bool CommitTraffic(Dictionary<string, TrafficLaneState> changes, string name,
        List<string>? hidden = null, List<string>? removed = null,
        Dictionary<string, string>? twins = null, Dictionary<string, string>? names = null)
    {
        var edits = changes.Select(c => Edit(c.Key, c.Value)).ToList();
        foreach (var key in hidden ?? [])
            if ((changes.GetValueOrDefault(key) ?? Lane(key)) is { } state) edits.Add(Edit(key, state) with { Deleted = true });
        var done = Apply(() => Document.UpdateTraffic(edits, removed ?? [], name));
        if (done) TrafficVersion++;
        return done;

        TrafficLaneEdit Edit(string key, TrafficLaneState state) =>
            TrafficEdits.TryGetValue(key, out var edit) ? edit with { State = state }
            : new TrafficLaneEdit(key, state)
            {
                Game = Traffic is { } network && TrafficKeys.GameIndex(key) is var i and >= 0 && i < network.Count ? network.Ids[i] : null,
                Name = names?.GetValueOrDefault(key) ?? "",
            } is var made && twins?.GetValueOrDefault(key) is { } twin ? made with { Twin = twin } : made;
    }

    public void SelectLane(string? key, int point = -1)
    {
        SelectedLane = key;
        SelectedLanePoint = point;
        _lanePreview = null;
        TrafficVersion++;
    }

    public void SelectLanePoint(int point)
    {
        SelectedLanePoint = point;
        TrafficVersion++;
    }

    /// <summary>The lane running the other way beside this one, if any.</summary>
    public string? TwinOf(string key) =>
        TrafficEdits.GetValueOrDefault(key)?.Twin is { } twin ? twin
        : Traffic is { } network && TrafficKeys.GameIndex(key) is var i and >= 0 && network.TwinOf(i) is var t and >= 0 ? TrafficKeys.Game(t)
        : null;

    /// <summary>The id a lane and its twin share in the outliner: the lesser of the two keys.</summary>
    public string LaneEntryId(string key) =>
        TwinOf(key) is { } twin && string.CompareOrdinal(twin, key) < 0 ? twin : key;

    /// <summary>The name of a lane's kind, as the outliner and the status line show it.</summary>
    public static string LaneKind(TrafficLaneFlags flags) =>
        (flags & TrafficLaneFlags.Pavement) != 0 ? "Pavement" : (flags & TrafficLaneFlags.Road) != 0 ? "Road" : "Traffic";

    /// <summary>Size of a lane handle: it grows with the distance from the eye (both in game
    /// space) as the other markers do, 0.006 per unit and never below 0.01.</summary>
    private static float HandleScale(Vector3 eye, Vector3 at) => MathF.Max(0.01f, Vector3.Distance(eye, at) * 0.006f);

    /// <summary>The game point under the cursor for lane drawing: what the road tool's ground
    /// pick finds, else where the ray meets height zero, else below the eye.</summary>
    private Vector3 RoadGroundPoint(Vector2 pixel, Vector2 viewport) =>
        RoadGroundHit(pixel, viewport)
        ?? (GameRay(pixel, viewport) is { } ray && ray.Direction.Z < 0 ? ray.Origin + ray.Direction * (-ray.Origin.Z / ray.Direction.Z)
            : Coordinates.ViewToGame(Camera.Eye) with { Z = 0 });

    /// <summary>True once the game's lanes are in; the first call starts loading them.</summary>
    private bool TrafficReady()
    {
        EnsureTraffic();
        return Traffic is not null;
    }

    /// <summary>How far the pixel is from a segment given in view space, on screen; null when either
    /// end is behind the camera.</summary>
    private static float? SegmentDistance(Vector2 pixel, Vector3 a, Vector3 b, Vector2 viewport, CameraFrame frame)
    {
        if (ProjectView(a, frame, viewport) is not { } from || ProjectView(b, frame, viewport) is not { } to) return null;
        var along = to - from;
        var t = along.LengthSquared() < 1e-6f ? 0 : Math.Clamp(Vector2.Dot(pixel - from, along) / along.LengthSquared(), 0, 1);
        return Vector2.Distance(pixel, from + along * t);
    }

    /// <summary>Looks at the whole lane from above, a lane's width around it.</summary>
    public void FrameLane(string key)
    {
        if (Lane(key) is not { Outline.Length: > 0 } lane) return;
        var bounds = Bounds3.From(lane.Outline.Select(Coordinates.GameToView));
        Camera.Frame(new Bounds3(bounds.Min - new Vector3(lane.Width + 2), bounds.Max + new Vector3(lane.Width + 2)));
        _nextPlan = 0;
    }

    /// <summary>Two lane states that would draw and drive alike, links included.</summary>
    private static bool SameLane(TrafficLaneState a, TrafficLaneState b) =>
        a.Width == b.Width && a.MaxSpeed == b.MaxSpeed && a.Flags == b.Flags && a.Outline.SequenceEqual(b.Outline)
        && a.Out.SequenceEqual(b.Out) && a.In.SequenceEqual(b.In);
}
