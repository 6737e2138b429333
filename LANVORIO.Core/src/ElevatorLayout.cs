using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>
/// Where each object of a configured elevator goes: the cabin and its marker at each floor's
/// height, the calling panel beside the doors (<see cref="Panel"/>), the landing doors, and the
/// shaft walls around it all (<see cref="ShaftShapes"/>), each turned by the elevator's own Yaw
/// and put on its position.
/// </summary>
public static class ElevatorLayout
{
    /// <summary>The panel's height above its floor, and how far it sits past the edge of the doors.</summary>
    public const float PanelHeight = 1.475f;
    public const float PanelSide   = 0.3f;

    /// <summary>The gap between the elevator's plan and the shaft walls, and the walls' thickness.</summary>
    public const float WallGap       = 0.06f;
    public const float WallThickness = 0.2f;

    /// <summary>The elevator turned by <paramref name="extraYaw"/> degrees on top of its own Yaw.</summary>
    public static Quaternion Rotation(ElevatorDefinition e, float extraYaw = 0f) =>
        Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (e.Yaw + extraYaw) * MathF.PI / 180f);

    /// <summary>An elevator-local point seen in the world, from the type's own plan
    /// (<see cref="ElevatorType"/>), turned and put on its position.</summary>
    public static Vector3 World(ElevatorDefinition e, Vector3 canonical) =>
        e.Position + Vector3.Transform(canonical, Rotation(e));

    /// <summary>The cabin of floor <paramref name="floor"/>: at that floor's height, turned as the
    /// type's cabin model is laid out (<see cref="ElevatorType.CabinYaw"/>).</summary>
    public static PlacementTransform Cabin(ElevatorDefinition e, int floor) =>
        new(World(e, new(0, 0, e.Floors[floor].Height)),
            Rotation(e, e.TypeInfo.CabinYaw), Vector3.One);

    /// <summary>The marker of floor <paramref name="floor"/>: placed exactly as that floor's cabin.</summary>
    public static PlacementTransform Marker(ElevatorDefinition e, int floor) =>
        Cabin(e, floor);

    /// <summary>Floor <paramref name="floor"/>'s calling panel: beside the doors on the elevator's
    /// panel side, on the wall line, turned a further -90°.</summary>
    public static PlacementTransform Panel(ElevatorDefinition e, int floor)
    {
        var t = e.TypeInfo;
        // Sideways offset of the panel from the door's centre: half the door width plus PanelSide,
        // negative when PanelOnLeft. For DoorCenter 0 and DoorWidth 1.2 that gives 0.9, or -0.9 on
        // the left.
        var along = t.DoorCenter + (t.DoorWidth / 2f + PanelSide) * (e.PanelOnLeft ? -1 : 1);
        var wall  = t.WallY;
        return new PlacementTransform(World(e, new(along, wall, e.Floors[floor].Height + PanelHeight)),
            Rotation(e, -90), Vector3.One);
    }

    /// <summary>Floor <paramref name="floor"/>'s landing door, or null when the type has none or the
    /// floor has no door: at the type's landing door pivot, at that floor's height.</summary>
    public static PlacementTransform? LandingDoor(ElevatorDefinition e, int floor)
    {
        var t = e.TypeInfo;
        // Null is returned when either the type or this floor has no landing door, so callers must
        // handle a missing door.
        if (!t.HasLandingDoor || !e.Floors[floor].Door) return null;
        return new PlacementTransform(World(e, t.LandingDoorPivot + new Vector3(0, 0, e.Floors[floor].Height)),
            Rotation(e, t.LandingDoorYaw), Vector3.One);
    }

    /// <summary>The lowest and highest level reached.</summary>
    public static (float Bottom, float Top) Extent(ElevatorDefinition e)
    {
        var floors = e.Floors;
        // Assumes Floors is non-empty and ordered lowest first; an empty list throws here. For
        // heights 0 and 4 with Below 1 and Above 2 this gives (-1, 6).
        return (floors[0].Height - e.TypeInfo.Below, floors[^1].Height + e.TypeInfo.Above);
    }

    /// <summary>The shaft's box in the world. Spans the whole tall.</summary>
    public static Bounds3 Bounds(ElevatorDefinition e)
    {
        var t = e.TypeInfo;
        var (bottom, top) = Extent(e);
        var corners = new List<Vector3>();
        // Pads the plan by 1 on each X side, 1.2 before Min.Y and PanelSide past Max.Y, then turns
        // all eight corners before boxing them, so the box holds under any Yaw.
        foreach (var x in new[] { t.Min.X - 1f, t.Max.X + 1f })
        foreach (var y in new[] {
            t.Min.Y - 1.2f,
            t.Max.Y + PanelSide
        })
        foreach (var z in new[] { bottom, top })
            corners.Add(World(e, new(x, y, z)));
        return Bounds3.From(corners);
    }

    /// <summary>The walls built around the whole tall (<see cref="ElevatorType"/>): the back wall,
    /// the side walls, the floor, the cover over the whole, the doorway wall on the platform line
    /// and the strips between the doors of the floors. Every one of them a static concrete box.</summary>
    public static ImmutableArray<CollisionShape> ShaftShapes(ElevatorDefinition e)
    {
        var t = e.TypeInfo;
        var (bottom, top) = Extent(e);
        var gap = WallGap;
        var thick = WallThickness;
        var innerMinX = t.Min.X - gap;
        var innerMaxX = t.Max.X + gap;
        var innerMinY = t.Min.Y - gap;
        var innerMaxY = t.Max.Y + gap;
        var shapes = ImmutableArray.CreateBuilder<CollisionShape>();

        // Boxes are given in the elevator's plan coordinates; they are not turned by Yaw or moved
        // to the elevator's Position here.
        void Add(float ax, float bx, float ay, float by, float az, float bz, string material = "concrete.physmat")
        {
            // Skips any box thinner than 0.01 on any axis, including negative spans. This drops
            // empty strips, such as the side pieces when the door fills the width, or a gap
            // between floors closer than the door height.
            if (bx - ax < 0.01f || by - ay < 0.01f || bz - az < 0.01f) return;
            // Converts the min/max spans to a centre and half-extents. For example, x from 1 to 3
            // gives a centre of 2 and a half-extent of 1.
            shapes.Add(new CollisionShape(CollisionShapeKind.Box, new((ax + bx) / 2f, (ay + by) / 2f, (az + bz) / 2f),
                Quaternion.Identity, new((bx - ax) / 2f, (by - ay) / 2f, (bz - az) / 2f))
                { Preset = "World Static", Material = material });
        }

        // The back wall, the two side walls, the floor below the bottom and the cover above the top.
        Add(innerMinX - thick, innerMaxX + thick, innerMaxY, innerMaxY + thick, bottom, top);
        Add(innerMinX - thick, innerMinX, innerMinY - thick, innerMaxY, bottom, top);
        Add(innerMaxX, innerMaxX + thick, innerMinY - thick, innerMaxY, bottom, top);
        // The floor slab lies wholly below the bottom and the cover wholly above the top, so the
        // inner extent stays open.
        Add(innerMinX - thick, innerMaxX + thick, innerMinY - thick, innerMaxY + thick, bottom - thick, bottom);
        Add(innerMinX - thick, innerMaxX + thick, innerMinY - thick, innerMaxY + thick, top, top + thick);
        // The doorway wall on the platform line: full height beside the doors, and over the doors'
        // width a strip below each floor's doors, between them and above the last one.
        var half = MathF.Min(t.DoorWidth / 2f, (innerMaxX - innerMinX) / 2f - 0.05f);
        var doorL = Math.Max(innerMinX + 0.05f, t.DoorCenter - half);
        var doorR = Math.Min(innerMaxX - 0.05f, t.DoorCenter + half);
        Add(innerMinX, doorL, innerMinY - thick, innerMinY, bottom, top);
        Add(doorR, innerMaxX, innerMinY - thick, innerMinY, bottom, top);
        // Starts at the shaft bottom, so the first strip fills the space below the first floor's
        // doors.
        var landingTop = bottom;
        foreach (var floor in e.Floors)
        {
            Add(doorL, doorR, innerMinY - thick, innerMinY, landingTop, floor.Height);
            // The next strip starts at this floor's door top; this relies on floors ascending,
            // since a lower next floor gives a negative span that Add skips.
            landingTop = floor.Height + t.DoorHeight;
        }
        // Closes the doorway above the last floor's doors, up to the top.
        Add(doorL, doorR, innerMinY - thick, innerMinY, landingTop, top);

        return shapes.ToImmutable();
    }

}
