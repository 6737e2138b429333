/*
 * Defines the data shapes the session uses for traffic lane editing: a lane view with its outline
 * and deleted and edited flags, a hover result, drawing settings and mutable drag state.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    public sealed record TrafficLaneView(
        string Key,
        Vector3[] Outline,
        float Width,
        TrafficLaneFlags Flags,
        bool Deleted,
        bool Edited);

    public readonly record struct TrafficHover(
        TrafficHandle Kind,
        string Lane,
        int Point = -1,
        string? Target = null);

    public sealed record TrafficDrawSettings(
        TrafficLaneFlags Kind,
        float Width,
        byte Speed,
        bool BothWays,
        bool AutoConnect);

    /// <summary>
    /// Unlike the records, this is a mutable class whose fields are updated in place during a drag;
    /// Lane and Message start empty rather than null.
    /// </summary>
    private sealed class TrafficDrag
    {
        public string Lane = "";
        public DragKind Kind;
        public int Point;
        public Vector2 Press;
        public Vector3 Anchor;
        public float StartZ;
        public Vector3 Ground;
        public string? Target;
        public float TargetStation;
        public string Message = "";
        public bool Valid;
        public float PlaneZ;
        public float Reach;
        public Vector3 Last;
    }
}
