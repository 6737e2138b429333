using System;
using System.Numerics;

namespace LANVORIO.Core.Navigation;

/// <summary>Which movers a blocker or walkable area touches.</summary>
[Flags]
public enum NavAgents
{
    /// <summary>
    /// None is zero, so a test with HasFlag(None) is always true.
    /// </summary>
    None = 0,
    Human = 1,
    Vehicle = 2,
    /// <summary>
    /// Both is the union of the two single bits, so a flag test against Human or Vehicle succeeds
    /// for it.
    /// </summary>
    Both = Human | Vehicle,
}

/// <summary>Move type for one agent pass.</summary>
public enum NavAgent : byte { Human, Vehicle, Pedestrian = Human, Vehicles = Vehicle }

/// <summary>What a navmesh polygon is.</summary>
public enum NavPolyKind : byte
{
    Ground,
    Link,
    Restricted,
    Offmesh = Link,
}

/// <summary>What a navigation zone does.</summary>
public enum NavZoneKind
{
    Rebuild = 0,
    Block,
    Walkable,
    Area,
    Blocked = Block,
    Cover = Walkable,
}

public interface INavMesher
{
    public const int Ring = 2;

    NavPatchMesh Mesh(NavFloorGrid floors, NavAgentSettings agent);
    NavFloorGrid Generate(NavFloorGrid like, NavGeometry geometry, NavAgentSettings agent, float bottom, float top);
}
