namespace LANVORIO.Core.Navigation;

/// <summary>
/// The agent sizes a navigation mesh is built for.
/// </summary>
/// <param name="Height">The agent's height, in meters (the gap that counts as walkable).</param>
/// <param name="Radius">The agent's radius, in meters (what keeps it off walls).</param>
/// <param name="Climb">The most a step may rise, in meters.</param>
public readonly record struct NavAgentSettings(NavAgent Agent, float Height, float Radius, float Climb)
{
    // A person: 1.8 m tall, 0.3 m radius, 0.6 m steps; a vehicle: 2.2 m tall, 1.5 m radius,
    // 0.5 m steps.
    public static readonly NavAgentSettings Human = new(NavAgent.Human, 1.8f, 0.3f, 0.6f);
    /// <summary>
    /// Its 1.5 m radius is above the 1 m cut-off that NavTile.Agent uses to call a tile a vehicle
    /// tile.
    /// </summary>
    public static readonly NavAgentSettings Vehicle = new(NavAgent.Vehicle, 2.2f, 1.5f, 0.5f);

    /// <summary>
    /// Every value but Vehicle, including any undefined one, maps to Human.
    /// </summary>
    public static NavAgentSettings Of(NavAgent agent) => agent is NavAgent.Vehicle ? Vehicle : Human;
}
