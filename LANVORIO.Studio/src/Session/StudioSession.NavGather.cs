using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.Navigation;
using LANVORIO.Core.Terrain;
using LANVORIO.Formats;
using LANVORIO.Formats.Navigation;

namespace LANVORIO.Studio.Session;

/// <summary>What navigation is rebuilt from: the collision and ground inside a tile's box, and the
/// room a changed collision takes up.</summary>
internal sealed partial class StudioSession
{
    /// <summary>Everything an agent stands on or bumps into inside the box, into the builder: the
    /// game's collision as the project left it, the project's own collision as obstacles, the
    /// collision of its road pieces as road, and the ground with its holes.</summary>
    static NavGeometry GatherNavigation(Vector3 low, Vector3 high, TerrainSculptor sculptor,
        CachedStreamingSource? source, SectorSpatialIndex? spatial, ChangeSet changes,
        Dictionary<ulong, SectorSnapshot?> sectors, NavCollisionBuilder builder,
        (Vector3 Origin, ImmutableArray<CollisionShape> Shapes)[] roads, CancellationToken cancellation)
    {
        GatherGameCollision(builder, low, high, source, spatial, changes, sectors, cancellation);
        foreach (var collision in changes.Collisions.Values)
            builder.Add(collision.Transform, collision.Shapes, collision.CookedSector, NavArea.Obstacle);
        // Road pieces are placed by their origin alone; their shapes carry no cooked mesh.
        foreach (var (origin, shapes) in roads)
            builder.Add(PlacementTransform.Identity with { Position = origin }, shapes, 0, NavArea.Road);
        // Every cell within the circle round the box's middle, so the ground reaches each corner.
        sculptor.Load(TerrainCell.Covering(new Vector2((low.X + high.X) / 2, (low.Y + high.Y) / 2),
            new Vector2(high.X - low.X, high.Y - low.Y).Length() / 2 + 1), cancellation);
        builder.AddGround(p => sculptor.IsHole(p) ? null : sculptor.HeightAt(p), 0.5f);
        return builder.Build();
    }

    /// <summary>The id a game collision actor goes by in the document, as its edits are keyed.</summary>
    private static string ActorId(SectorSnapshot sector, CollisionActorRecord actor) => sector.CollisionPlacement(actor).Id;

    /// <summary>The box a collision actor fills in game space, its foot let down onto the terrain
    /// beneath so a zone round it meets the ground; none for an actor without shapes. A mesh shape's
    /// size is its cooked vertices', or 4 m across when those cannot be had.</summary>
    private IEnumerable<(Vector3 Minimum, Vector3 Maximum)> ActorBounds(PlacementTransform actor,
        ImmutableArray<CollisionShape> shapes, ulong cookedSector)
    {
        var game = actor.GameMatrix;
        Vector3 low = new(float.MaxValue), high = new(float.MinValue);
        foreach (var shape in shapes)
        {
            // Row vectors: the shape's rotation, then its offset, then the actor's placement.
            var model = Matrix4x4.CreateFromQuaternion(shape.Rotation) * Matrix4x4.CreateTranslation(shape.Position) * game;
            Vector3 centre = Vector3.Zero, half = shape.HalfExtents;
            if (shape.IsMesh)
            {
                if (Index?.CollisionMesh(cookedSector, shape.MeshHash)?.Vertices is { Length: > 0 } vertices)
                {
                    Vector3 min = vertices[0], max = vertices[0];
                    foreach (var v in vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
                    (centre, half) = ((min + max) / 2, (max - min) / 2);
                }
                else half = new Vector3(2);
            }
            // All eight corners, so a turned box still gets a bound that holds it.
            for (int i = 0; i < 8; i++)
            {
                var corner = Vector3.Transform(centre + new Vector3((i & 1) == 0 ? -half.X : half.X,
                    (i & 2) == 0 ? -half.Y : half.Y, (i & 4) == 0 ? -half.Z : half.Z), model);
                (low, high) = (Vector3.Min(low, corner), Vector3.Max(high, corner));
            }
        }
        if (low.X > high.X) yield break;
        // The lowest terrain under the footprint's corners and middle, if it is below the foot and
        // less than 30 m down: a box that stops short of the ground walls agents off it.
        foreach (var (x, y) in new[] { (low.X, low.Y), (high.X, low.Y), (low.X, high.Y), (high.X, high.Y), ((low.X + high.X) / 2, (low.Y + high.Y) / 2) })
            if (Terrain?.HeightAt(new Vector2(x, y)) is { } ground && ground < low.Z && low.Z - ground < 30)
                low.Z = ground;
        yield return (low, high);
    }
}
