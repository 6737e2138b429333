using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json.Serialization;

namespace LANVORIO.Core;

/// <summary>
/// Fixed source geometry of an object without a visible mesh. The center is the authored bounds
/// center, not the E0 object origin.
/// </summary>
public readonly record struct DebugBox(Vector3 Center, Quaternion Rotation, Vector3 HalfExtents);

/// <summary>
/// A generated marker whose shape and debug properties are fixed by static resources. Keeping it
/// separate from PlacementTransform makes each dedicated "Spawn"/"Waypoint" placement explicit:
/// it has an editable position, rotation, scale, and name, but no proven visible mesh.
/// </summary>
public sealed record DebugMarker(string Kind, Vector4 Color, float Radius)
{
    /// <summary>
    /// Empty by default, so an object initializer that omits Boxes never leaves a default array
    /// that throws when enumerated.
    /// </summary>
    public ImmutableArray<DebugBox> Boxes { get; init; } = ImmutableArray<DebugBox>.Empty;
}

/// <summary>
/// A renderable and editable object known by the current MSP source and release mesh resolver.
/// This is the layer below the E0 searchable JSON archive: no text span is implied or synthesized.
/// </summary>
public sealed record SourcePlacement(
    SourceAnchor Source,
    string Name,
    MeshReference? Mesh,
    PlacementTransform Transform,
    PlacementSupport Support,
    string? Diagnostic = null)
{
    /// <summary>
    /// The identity comes from the source anchor. It is left out of JSON because it is derived from
    /// Source, which is serialized anyway.
    /// </summary>
    [JsonIgnore]
    public string Id => Source.ObjectId;

    /// <summary>
    /// InvisibleBoundary is never editable, even with a mesh. Otherwise a mesh is required, except
    /// for EditableDecal and EditableEntity, which can be edited without one.
    /// </summary>
    [JsonIgnore]
    public bool CanEdit => Support is not PlacementSupport.InvisibleBoundary && (Mesh is not null || Support is PlacementSupport.EditableDecal or PlacementSupport.EditableEntity);

    /// <summary>
    /// Derived from Support alone, so it does not depend on whether Collision is set.
    /// </summary>
    [JsonIgnore]
    public bool IsCollisionActor => Support is PlacementSupport.CollisionActor;

    /// <summary>
    /// Level-rules table element index, preserving the producer's slot order including empty
    /// slots.
    /// </summary>
    public int RangeIndex { get; init; }

    /// <summary>
    /// RenderWare PrefabPlugin HAnim/custom-chunk token that generated this object. Collision
    /// actor triggers are identified by these vertex-exact bounds; visible objects carry the
    /// reference to a level_prefabs root when the runtime materializer is implemented.
    /// </summary>
    public ulong QuestPrefabRef { get; init; }

    /// <summary>
    /// Absent unless it is set with init. IsCollisionActor does not check this value.
    /// </summary>
    public CollisionActorRecord? Collision { get; init; }

    /// <summary>
    /// Resolved by <see cref="GameDataResolver.LoadPlacement"/> from the same prefab/native-unit
    /// frame used to load this entity's mesh. Diagnostics may keep object-local source bounds.
    /// </summary>
    public MeshOccluder? Occluder { get; init; }

    /// <summary>
    /// True for a streaming occluder-node reference that was matched and resolved to a real mesh.
    /// The editor owns loading its occluder into the same respawnable resident slot as its visible
    /// mesh, and draws it only as a translucent design-time source rather than as the game's
    /// culling batch. A name-only syntactic match can never satisfy this host condition.
    /// </summary>
    public bool OccluderNode { get; init; }

    /// <summary>
    /// PrefabPlugin <c>levelmesh</c> owner token for a visible proxy occluder. It is read-only,
    /// like the proxied mesh itself and its materialized streaming bounds.
    /// </summary>
    public ulong ProxyOwner { get; init; }

    /// <summary>
    /// Native streaming bounds from the resolved <c>.rp</c>, with signed scale/flip preserved.
    /// Values exactly 100 are the runtime's "never streamed out"/"always hidden" sentinels.
    /// </summary>
    public float MaxStreamingDistance { get; init; }
    /// <summary>
    /// Uses the same units and the same sentinel value of exactly 100 as MaxStreamingDistance.
    /// </summary>
    public float NearHideDistance { get; init; }

    /// <summary>
    /// Present for differential markers. This is never a RenderWare mesh's intrinsic bounds.
    /// </summary>
    public DebugMarker? Marker { get; init; }

    /// <summary>First matrix-array headers for static skinned Root_Def meshes. This does not
    /// synthesize a live bind-pose set; the current corpus supplies only identity entries.</summary>
    public ImmutableArray<Matrix4x4> Deformation { get; init; } = ImmutableArray<Matrix4x4>.Empty;

    /// <summary>Explicit producer-level copies that share this source row. Empty means a single
    /// instance. This is separate from PrefabPlugin's per-HAnim-node matrix palette.</summary>
    public ImmutableArray<PlacementTransform> InstanceOffsets { get; init; } = ImmutableArray<PlacementTransform>.Empty;

    /// <summary>
    /// Resolved generic WorldEditData extension. It records attached data without retargeting
    /// the enclosing level-rules element to a source class the producer did not store.
    /// </summary>
    public ElementProperties? Element { get; init; }
    /// <summary>
    /// Decal data is optional. An EditableDecal placement is editable whether or not this is set.
    /// </summary>
    public DecalInfo? Decal { get; init; }

    /// <summary>Source-backed entity identity/state resolved from its prefab root, not an invented
    /// save patch. This is present for controlled animals and other entities whose observable
    /// state lives behind generic WorldEditData derivatives.</summary>
    public EntityInfo? Entity { get; init; }

    /// <summary>Child placements generated by ControlledMover's PrefabPlugin pal_* links. These are
    /// displayed below the parent as read-only runtime-materialization nodes.</summary>
    public ImmutableArray<EntityPart> EntityParts { get; init; } = ImmutableArray<EntityPart>.Empty;

    /// <summary>
    /// Lists every mesh this object uses: its own mesh first, when present, then one per entity
    /// part. It is lazy, so the arrays are read only when it is enumerated.
    /// </summary>
    public IEnumerable<MeshReference> Meshes()
    {
        // A null Mesh is skipped rather than yielded. An object without a visible mesh may still
        // contribute meshes through its parts.
        if (Mesh is not null) yield return Mesh;
        // Each entity part contributes its mesh, in EntityParts order, after the object's own
        // mesh. Nothing here removes duplicates, so a mesh shared by the parent and a part is
        // yielded twice.
        foreach (var part in EntityParts) yield return part.Mesh;
    }
}
