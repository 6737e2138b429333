/*
 * Holds an immutable view of one sector's placements and collision actors. Collision actors stay
 * as records and become placements only on demand through CollisionPlacement. Find also uses
 * CollisionPlacement when no ordinary placement matches an id.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json.Serialization;

namespace LANVORIO.Core;

public sealed record DecalInfo(ulong Material, bool FlipHorizontal, bool FlipVertical, float HideDistance, int Order, bool Stretch = false)
{
    public float NormalThreshold { get; init; } = 1;
    public DecalObjects Objects { get; init; }
    public byte ObjectType { get; init; }
}

public sealed record CollisionActorRecord(int NodeIndex, int PlacementIndex, ulong PlacementId, int ActorIndex, int ActorCount, string Node, PlacementTransform Transform, ImmutableArray<CollisionShape> Shapes, ulong CookedSector);

public sealed record SectorSnapshot(ResourceIdentity Resource, int NodeCount, byte Level, string Category,
    ImmutableArray<SourcePlacement> Placements, ImmutableArray<string> Diagnostics)
{
    public static readonly Vector4 CollisionColor = new(1f, 0.42f, 0.25f, 1f);
    public ImmutableArray<CollisionActorRecord> CollisionActors { get; init; } = [];
    /// <summary>
    /// Builds the anchor with the fixed "worldCollisionNode" tag. Find rebuilds the same anchor to
    /// compare ids, so both must stay in step or lookups miss.
    /// </summary>
    public SourcePlacement CollisionPlacement(CollisionActorRecord a) => new(new SourceAnchor(Resource, a.NodeIndex, a.PlacementIndex, a.ActorIndex, a.PlacementId, "worldCollisionNode", NodeCount, a.ActorCount), $"{a.Node} / actor {a.ActorIndex}", null, a.Transform, PlacementSupport.CollisionActor)
    { Marker = new DebugMarker("Collision", CollisionColor, 0), Collision = a };
    /// <summary>
    /// Ordinary placements win. Only when none has the id are collision actors scanned, and the
    /// first match is wrapped.
    /// </summary>
    public SourcePlacement? Find(string id) => Placements.FirstOrDefault(p => p.Id == id)
        ?? CollisionActors.Where(a => id == new SourceAnchor(Resource, a.NodeIndex, a.PlacementIndex, a.ActorIndex, a.PlacementId, "worldCollisionNode", NodeCount, a.ActorCount).ObjectId)
            .Select(CollisionPlacement).FirstOrDefault();
    public ImmutableArray<int> RangeStarts { get; init; } = [];
    public int PersistentRangeIndex { get; init; } = -1;
    /// <summary>
    /// Rough size that System.Text.Json skips. One placement with a 10-character name and no mesh
    /// or diagnostic gives 1024 + 1024 + 20 = 2068.
    /// </summary>
    [JsonIgnore] public long EstimatedBytes => 1024 + Placements.Sum(p => 1024L + 2L * (p.Name.Length + (p.Mesh?.Path.Length ?? 0) + (p.Diagnostic?.Length ?? 0)));
}
