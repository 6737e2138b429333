/*
 * Defines the immutable records that make up a saved mod project: ProjectData is the root, holding
 * resource sources keyed by ulong and a ChangeSet. The ChangeSet keeps every kind of project edit
 * in dictionaries keyed by string id, and AuthoredPlacement describes one added placement or one
 * override. Collections start empty, so new instances never hold null collections, and edits are
 * made by building copies with `with`.
 */
using System.Collections.Immutable;

namespace LANVORIO.Core;

/// <summary>A project-authored placement to add, or an override layered over an original map instance.</summary>
public sealed record AuthoredPlacement(string Id, string Name, MeshReference Mesh, PlacementTransform Transform)
{
    public const float MaxStreamingDistance = 10000.0f;

    public SourceAnchor? Template { get; init; }

    /// <summary>
    /// Initialized to Empty because a default ImmutableArray throws when enumerated, so a placement
    /// built without Replaces can still be iterated safely.
    /// </summary>
    public ImmutableArray<string> Replaces { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>
    /// Initialized to Empty for the same reason as Replaces, so code can loop over Materials
    /// without a check.
    /// </summary>
    public ImmutableArray<SlotMaterial> Materials { get; init; } = ImmutableArray<SlotMaterial>.Empty;

    public MeshOccluder? Occluder { get; init; }

    public float? StreamingDistance { get; init; }

    public MeshEditing.MeshEditDefinition? MeshEdit { get; init; }
}

/// <summary>All non-destructive changes in a project.</summary>
public sealed record ChangeSet(
    ImmutableDictionary<string, PlacementEdit> Modified,
    ImmutableDictionary<string, AuthoredPlacement> Added)
{
    /// <summary>
    /// Builds a new instance on every access, but since ImmutableDictionary Empty is a shared
    /// instance, these ChangeSets still compare equal by value.
    /// </summary>
    public static ChangeSet Empty => new(
        ImmutableDictionary<string, PlacementEdit>.Empty,
        ImmutableDictionary<string, AuthoredPlacement>.Empty);

    /// <summary>
    /// This and the other init-only dictionaries default to empty, so the two-argument constructor
    /// and Empty yield a complete, usable ChangeSet.
    /// </summary>
    public ImmutableDictionary<string, RoadDefinition> Roads { get; init; } = ImmutableDictionary<string, RoadDefinition>.Empty;

    public ImmutableDictionary<string, AuthoredElement> Elements { get; init; } = ImmutableDictionary<string, AuthoredElement>.Empty;

    public ImmutableDictionary<string, AuthoredCollision> Collisions { get; init; } = ImmutableDictionary<string, AuthoredCollision>.Empty;

    public ProjectOutliner Outliner { get; init; } = ProjectOutliner.Empty;

    public ImmutableDictionary<string, TrafficLaneEdit> Traffic { get; init; } = ImmutableDictionary<string, TrafficLaneEdit>.Empty;

    public ImmutableDictionary<string, ElevatorDefinition> Elevators { get; init; } = ImmutableDictionary<string, ElevatorDefinition>.Empty;

    public ImmutableDictionary<string, Terrain.TerrainCellData> Terrain { get; init; } = ImmutableDictionary<string, Terrain.TerrainCellData>.Empty;

    public ImmutableDictionary<string, ProjectMaterial> Materials { get; init; } = ImmutableDictionary<string, ProjectMaterial>.Empty;

    public ImmutableDictionary<string, ProjectNote> Notes { get; init; } = ImmutableDictionary<string, ProjectNote>.Empty;

    public ImmutableDictionary<string, Navigation.NavZone> NavZones { get; init; } = ImmutableDictionary<string, Navigation.NavZone>.Empty;

    public ImmutableDictionary<string, Navigation.NavTileData> NavTiles { get; init; } = ImmutableDictionary<string, Navigation.NavTileData>.Empty;
}

/// <summary>Mod-project persistence root, free of UI and byte buffers.</summary>
public sealed record ProjectData(
    int SchemaVersion,
    Guid Id,
    string Name,
    string ArchiveProfile,
    ImmutableDictionary<ulong, ResourceIdentity> Sources,
    ChangeSet Changes)
{
    /// <summary>
    /// Each call gets a new Guid, so two projects with the same name still have distinct Ids;
    /// schema version 1, the fixed archive profile, no sources and an empty ChangeSet fill the
    /// rest.
    /// </summary>
    public static ProjectData Create(string name) => new(
        1,
        Guid.NewGuid(),
        name,
        "vanilla-content-v1",
        ImmutableDictionary<ulong, ResourceIdentity>.Empty,
        ChangeSet.Empty);
}
