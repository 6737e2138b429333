/*
 * One object in the edited scene, joining the game's source placement (Original) with data the
 * project authored (Added, Element, AuthoredCollision); most derived properties prefer the
 * authored value and fall back to the source one.
 */
using System.Numerics;
using System.Collections.Immutable;

namespace LANVORIO.Core;

public sealed record ScenePlacement(
    string Id,
    string? Name,
    MeshReference? Mesh,
    PlacementTransform Transform,
    SourcePlacement? Original = null,
    bool Deleted = false,
    bool SourceMismatch = false,
    string Diagnostic = "")
{
    /// <summary>
    /// Editing is blocked by a source mismatch or by the source placement itself; objects with no
    /// Original are editable unless mismatched.
    /// </summary>
    public bool CanEdit => !SourceMismatch && (Original is null || Original.CanEdit);
    public AuthoredElement? Element { get; init; }
    public AuthoredCollision? AuthoredCollision { get; init; }
    public AuthoredPlacement? Added { get; init; }
    public ElementProperties? ElementProperties => Element?.Properties ?? Original?.Element;
    public bool IsCollision => AuthoredCollision is not null || (Original?.IsCollisionActor is true);
    public ImmutableArray<CollisionShape> CollisionShapes => AuthoredCollision?.Shapes ?? Original?.Collision?.Shapes ?? [];
    public MeshOccluder? Occluder => Added?.Occluder ?? Original?.Occluder;
    /// <summary>
    /// A default, uninitialized array comes back as empty, so callers can enumerate it without a
    /// check.
    /// </summary>
    public ImmutableArray<SlotMaterial> Materials => Added?.Materials is { IsDefault: false } materials ? materials : [];
    /// <summary>
    /// The pose a reset gives back: a game node's own, or for the project's objects no turn and no
    /// scale where they stand.
    /// </summary>
    public PlacementTransform Default => Original?.Transform ?? Transform with { Rotation = Quaternion.Identity, Scale = Vector3.One };
}
