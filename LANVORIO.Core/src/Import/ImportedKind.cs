namespace LANVORIO.Core.Import;

/// <summary>Kind of payload carried by an imported map model.</summary>
public enum ImportedKind
{
    /// <summary>
    /// Mesh is pinned to zero, so a default-initialized kind reads as Mesh and the later members
    /// number on from it.
    /// </summary>
    Mesh = 0,
    Entity,
    Light,
    Decal,
    Particle,
    Effect,
    Collision,
    Occluder,
    Area,
    Sound,
    Element = Entity,
    Item = Particle,
    Prop = Effect,
}
