using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    /// <summary>Prefixes of the render placements a road, an elevator or a junction is drawn
    /// with, ahead of its id and a part suffix, so picks and ground probes can tell them apart.</summary>
    public const string RoadPrefix = "road:", ElevatorPrefix = "elevator:", JunctionPrefix = "junction:";

    /// <summary>The id of a new road's ghost while it is drawn, which clicks never select.</summary>
    public const string GhostRoadId = "r:ghost";

    /// <summary>What a scene object is, in lower case, as region queries and reports name it:
    /// an element's kind, or collision, occluder or mesh.</summary>
    public static string KindOf(ScenePlacement o) =>
        o.ElementProperties is { } element ? KindOf(element.Kind).ToString().ToLowerInvariant()
        : o.IsCollision ? "collision"
        : o.Occluder is not null ? "occluder"
        : "mesh";

    /// <summary>A cooked collision mesh of a game sector, as the archive holds it.</summary>
    private CollisionMeshData? Cooked(ulong sector, ulong hash) => Index?.CollisionMesh(sector, hash);

    /// <summary>Where a game-space point shows on screen in the frame drawn last; null behind the camera.</summary>
    private static Vector2? Project(Vector3 game, CameraFrame frame, Vector2 viewport) =>
        ProjectView(Coordinates.GameToView(game), frame, viewport);

    /// <summary>The pointer's ray in game space, through the frame drawn last; null before the first frame.</summary>
    private Ray3? GameRay(Vector2 pixel, Vector2 viewport)
    {
        if (_renderer.RenderedWorldCamera is not { } frame) return null;
        var ray = ScenePicking.ViewRay(pixel, viewport, frame.View, frame.Projection);
        return new Ray3(Coordinates.ViewToGame(ray.Origin + frame.Origin), Coordinates.ViewToGame(ray.Direction));
    }

    /// <summary>Where a ray enters a box centred on the origin; null when it misses.</summary>
    private static float? RayBox(Vector3 origin, Vector3 direction, Vector3 halfSize) =>
        ScenePicking.Enter(new Ray3(origin, direction), Vector3.Zero, halfSize);

    /// <summary>The game-space box of an object's mesh as it stands; null while its mesh is not loaded.</summary>
    internal Bounds3? GameBounds(ScenePlacement o)
    {
        if (o.Mesh is not { } mesh || !_assets.TryGetValue(mesh.Hash, out var asset)) return null;
        var (min, max, model) = (asset.Bounds.Min, asset.Bounds.Max, o.Transform.ViewMatrix);
        return Bounds3.From(Enumerable.Range(0, 8).Select(i => Coordinates.ViewToGame(Vector3.Transform(
            new Vector3((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z), model))));
    }

    /// <summary>The game-space box around the objects with these ids; null when none has one.</summary>
    internal Bounds3? GroupBounds(IEnumerable<string> ids)
    {
        var boxes = ids.Select(Document.TryGetObject).OfType<ScenePlacement>().Select(GameBounds).OfType<Bounds3>().ToList();
        return boxes.Count == 0 ? null : Bounds3.From(boxes.SelectMany(b => new[] { b.Min, b.Max }));
    }

    /// <summary>Where a note about an object points: the middle of its box, or its position.</summary>
    private Vector3 ObjectAnchor(string id) =>
        Document.TryGetObject(id) is not { } o ? Vector3.Zero : GameBounds(o) is { } b ? b.Center : o.Transform.Position;

    /// <summary>The point a group turns about: the middle of its box, or of its positions while
    /// no mesh of it is loaded.</summary>
    private Vector3 GroupPivot(IReadOnlyCollection<ScenePlacement> objects) =>
        GroupBounds(objects.Select(o => o.Id)) is { } box ? box.Center
        : objects.Aggregate(Vector3.Zero, (sum, o) => sum + o.Transform.Position) / Math.Max(1, objects.Count);
}
