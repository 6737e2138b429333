namespace LANVORIO.Core;

/// <summary>Builds junctions where roads meet: the plan, the surface meshes per material slot
/// (0 asphalt, 1 sidewalk, 2 curb) and the ground beds.</summary>
public static class RoadJunctions
{
    public static readonly (string Material, string setup, string mask)[] Materials = [];
}
