namespace LANVORIO.Studio.Session;

/// <summary>The studio's editing session.</summary>
internal sealed partial class StudioSession : System.IDisposable
{
    /// <summary>Which edge (or the centre) of the selection an align lines objects up on.</summary>
    public enum AlignEdge { Min, Center, Max }

    /// <summary>What a traffic-path drag is moving.</summary>
    private enum DragKind { Point, Lane, End, Start }

    /// <summary>The layer scene edits work on.</summary>
    public enum EditLayer { Scene, Collision, Occlusion, Navigation, Interior }

    /// <summary>What an outliner row is.</summary>
    public enum OutlinerKind
    {
        /// <summary>
        /// Members take their values from declaration order, so inserting a kind anywhere but the
        /// end renumbers every kind after it.
        /// </summary>
        Mesh, Light, Effect, Sound, Decal, Door, Entity, Occluder, Collision, Road, Elevator, Lane,
        GameEdit, GameDeleted, Game, GameLane, Interior
    }

    /// <summary>The part of a traffic path under the pointer.</summary>
    public enum TrafficHandle { None, Lane, Point, End, Start, Link }
}
