/*
 * Checks that an elevator made from a cabin transform takes its position and yaw from that
 * transform and lays out its cabins, landing doors and shaft around it, and that floors set too
 * close together fail validation.
 */
using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using Xunit;

namespace LANVORIO.Tests.Core;

public class ElevatorTests
{
    [Fact]
    public void CabinTurnsIntoAnElevatorLaidOutAroundIt()
    {
        var type = ElevatorTypes.Default;
        var cabin = new PlacementTransform(new(10, 20, 5), Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2), Vector3.One);
        var elevator = ElevatorTypes.FromCabin("l:lift", "Lift", type, cabin, type.DefaultAppearance);

        // A rotation of π/2 about Z gives a yaw of 90 degrees.
        Assert.Equal(90f, elevator.Yaw, 3);
        // Choosing the type's default appearance stores an empty Appearance.
        Assert.Equal("", elevator.Appearance);
        // FindByTemplate also finds the type when the template path uses forward slashes.
        Assert.Same(type, ElevatorTypes.FindByTemplate(type.Template.Replace('\\', '/')));
        // The second stop is 4 m up, and the landing door's pivot turns with the elevator.
        Assert.True(Vector3.Distance(new(10, 20, 9), ElevatorLayout.Cabin(elevator, 1).Position) < 1e-3f);
        // The pivot is turned by the same quarter turn and then offset by the cabin position to
        // give the landing door at floor 0.
        var door = Vector3.Transform(type.LandingDoorPivot, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2));
        Assert.True(Vector3.Distance(new Vector3(10, 20, 5) + door, ElevatorLayout.LandingDoor(elevator, 0)!.Value.Position) < 1e-3f);
        Assert.NotEmpty(ElevatorLayout.ShaftShapes(elevator));
    }

    [Fact]
    public void FloorsTooCloseAreRefused()
    {
        // Floors at levels 0 and 1, which Validated refuses as too close together.
        var elevator = new ElevatorDefinition("l:lift", "Lift", ElevatorTypes.Default.Key, Vector3.Zero, 0,
            [new ElevatorFloor(0, "Ground"), new ElevatorFloor(1, "Mezzanine")]);
        Assert.Throws<InvalidDataException>(() => elevator.Validated());
    }
}
