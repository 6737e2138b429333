using System;
using System.Linq;
using System.Numerics;

namespace LANVORIO.Core;

// An elevator family: the cabin's world bounds, the doors, what is placed, and the kind of stop the player builds with it.
public sealed record ElevatorType(
    string Key,
    string Name,
    string Template,
    string Family,
    string Description)
{
    public string DefaultAppearance { get; init; } = "";
    // The yaw, in game degrees (+90 turns +Y onto -X, counter-clockwise top-down), that brings the cabin model's rest onto its +Y.
    public float CabinYaw { get; init; } = 0;
    /// <summary>
    /// The cabin's footprint around its origin, in the model's own axes; Min.Y is the front, so
    /// FrontY and WallY follow from it.
    /// </summary>
    public Vector2 Min { get; init; } = new(-1.85f, -1.88f);
    public Vector2 Max { get; init; } = new(1.85f, 1.85f);
    /// <summary>
    /// How far the shaft reaches below the cabin's floor and above it, in metres.
    /// </summary>
    public float Below { get; init; } = 2.2f;
    public float Above { get; init; } = 5.7f;
    // The cabin door opening, and the distance from the floor's center to the opening's center along the front: positive up toward
    // +Y, negative down toward -Y, zero through the middle.
    public float DoorWidth { get; init; } = 1.9f;
    public float DoorHeight { get; init; } = 2.55f;
    /// <summary>
    /// Only the megabuilding sets it, at -1.32, where the opening sits off the middle of its 4.6
    /// wide front.
    /// </summary>
    public float DoorCenter { get; init; } = 0;
    public string LandingDoor { get; init; } = "";
    // The open landing door's pivot and yaw, in world coordinates. Appearance "" is the model's own look.
    public Vector3 LandingDoorPivot { get; init; } = Vector3.Zero;
    public float LandingDoorYaw { get; init; } = 0;
    public string LandingDoorAppearance { get; init; } = "";
    /// <summary>
    /// An empty path means no landing door is placed, and WallY ignores the pivot.
    /// </summary>
    public bool HasLandingDoor => LandingDoor.Length > 0;
    /// <summary>
    /// Hidden types are still found by key and template, so saved projects keep loading, but are
    /// not in Offered.
    /// </summary>
    public bool Hidden { get; init; } = false;
    // The cage's own walls: the construction lift and the platform have none.
    public bool Enclosed { get; init; } = true;
    // i, ii, iii: the cabin's own doors.
    public (bool, bool, bool) CabinDoors { get; init; } = (true, true, true);

    // The cabin's front wall's plane.
    public float FrontY => Min.Y;
    // The floor danger wall's plane: just clear of the cabin's front wall, and of the landing door when the model has one.
    public float WallY => MathF.Min(FrontY - 0.06f - 0.2f, HasLandingDoor ? LandingDoorPivot.Y - 0.2f : float.MaxValue);
}
