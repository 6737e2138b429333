using System.Numerics;
using System.Text.Json.Serialization;

namespace LANVORIO.Core.Navigation;

/// <summary>
/// A rotated box volume painted over the navmesh that marks ground to rebuild,
/// walkable ground, or ground nobody may cross.
/// </summary>
public sealed record NavZone(
    string Id, string Name, NavZoneKind Kind, Vector3 Position, Vector3 Size, float Yaw)
{
    /// <summary>Smallest extent along any of the zone's axes.</summary>
    public const float MinimumSize = .2f;

    /// <summary>Largest extent along any of the zone's axes.</summary>
    public const float MaximumSize = 600;

    public string Id { get; init; } = Id;

    public string Name { get; init; } = Name;

    public NavZoneKind Kind { get; init; } = Kind;

    /// <summary>Centre of the zone.</summary>
    public Vector3 Position { get; init; } = Position;

    /// <summary>Extent along its own axes, before rotation.</summary>
    public Vector3 Size { get; init; } = Size;

    /// <summary>
    /// Rotation about the world up axis, in degrees.  Zones need not be
    /// axis-aligned.
    /// </summary>
    public float Yaw { get; init; } = Yaw;

    /// <summary>Kind of ground the zone designates.</summary>
    public NavArea Area { get; init; } = NavArea.Regular;

    /// <summary>Which agents it applies to; both by default.</summary>
    public NavAgents Agents { get; init; } = NavAgents.Both;

    /// <summary>
    /// The ground kinds a zone may designate.
    /// </summary>
    public static readonly IReadOnlyList<NavArea> WalkableAreas =
    [
        NavArea.Regular,
        NavArea.Road,
        NavArea.Pavement,
        NavArea.Terrain,
        NavArea.Stairs,
        NavArea.Crouchable,
        NavArea.Drones
    ];

    /// <summary>
    /// The "n:" prefix is what IsZoneId checks for.
    /// </summary>
    public static string NewId() => "n:" + Guid.NewGuid().ToString("N");

    public static bool IsZoneId(string id) => id != null && id.StartsWith("n:", StringComparison.Ordinal);

    /// <summary>
    /// Vehicles test the Vehicle flag, and every other agent tests Human.
    /// </summary>
    public bool For(NavAgent agent) => (Agents & (agent == NavAgent.Vehicle ? NavAgents.Vehicle : NavAgents.Human)) != 0;

    [JsonIgnore]
    public float Bottom => Position.Z - Size.Z / 2;

    [JsonIgnore]
    public float Top => Position.Z + Size.Z / 2;

    /// <summary>West edge of <see cref="FlatBounds"/>: the yawed footprint's least X.</summary>
    [JsonIgnore]
    public float Left => FlatBounds().Minimum.X;

    [JsonIgnore]
    public float Right => FlatBounds().Maximum.X;

    /// <summary>South edge of <see cref="FlatBounds"/>: the footprint's least Y.</summary>
    [JsonIgnore]
    public float Far => FlatBounds().Minimum.Y;

    [JsonIgnore]
    public float Near => FlatBounds().Maximum.Y;

    public NavZone Validated()
    {
        if (!IsZoneId(Id))
            throw new InvalidDataException("A navigation zone has an invalid identity.");
        if (!Enum.IsDefined(Kind))
            throw new InvalidDataException("A navigation zone has an unknown kind.");
        // One sum covers all the components; any NaN or infinity makes the sum non-finite.
        if (!float.IsFinite(Position.X + Position.Y + Position.Z + Size.X + Size.Y + Size.Z + Yaw))
            throw new InvalidDataException("A navigation zone must be finite.");
        if ((Agents & NavAgents.Both) == 0)
            throw new InvalidDataException("A navigation zone must apply to people, vehicles or both.");
        if (!WalkableAreas.Contains(Area))
            throw new InvalidDataException("A navigation zone has an unknown kind of ground.");

        // Negative sizes become positive, then each axis is held between MinimumSize and
        // MaximumSize.
        var size = Vector3.Clamp(
            Vector3.Abs(Size), new Vector3(MinimumSize), new Vector3(MaximumSize));
        // C# % keeps the sign of the dividend, so -90 gives -90 and becomes 270 below.
        var yaw = Yaw % 360;
        return this with
        {
            Name = string.IsNullOrWhiteSpace(Name) ? "Navigation zone" : Name.Trim(),
            Size = size,
            Yaw = yaw < 0 ? yaw + 360 : yaw,
            Agents = Agents & NavAgents.Both
        };
    }

    /// <summary>World point expressed in the zone's own axes.</summary>
    public Vector3 ToLocal(Vector3 point)
    {
        // Rotating by -Yaw undoes the zone's yaw; ToWorld applies +Yaw, so the two are inverses.
        var (sin, cos) = MathF.SinCos(-Yaw * float.Pi / 180);
        var d = point - Position;
        return new Vector3(d.X * cos - d.Y * sin, d.X * sin + d.Y * cos, d.Z);
    }

    public Vector3 ToWorld(Vector3 local)
    {
        var (sin, cos) = MathF.SinCos(Yaw * float.Pi / 180);
        return Position + new Vector3(local.X * cos - local.Y * sin, local.X * sin + local.Y * cos, local.Z);
    }

    /// <summary>Whether a flat world point falls within the zone's footprint.</summary>
    public bool ContainsFlat(float x, float y)
    {
        // Height is set to the centre so only the flat position counts.
        var local = ToLocal(new Vector3(x, y, Position.Z));
        return MathF.Abs(local.X) <= Size.X / 2 && MathF.Abs(local.Y) <= Size.Y / 2;
    }

    /// <summary>Whether a world point falls within the volume.</summary>
    public bool Contains(Vector3 point) =>
        point.Z >= Bottom && point.Z <= Top && ContainsFlat(point.X, point.Y);

    /// <summary>
    /// The horizontal footprint as four world corners, following the yaw.
    /// </summary>
    public Vector2[] Footprint()
    {
        Vector2 Flat(Vector3 v) => new(v.X, v.Y);
        var x = Size.X / 2;
        var y = Size.Y / 2;
        return
        [
            Flat(ToWorld(new Vector3(-x, -y, 0))),
            Flat(ToWorld(new Vector3(x, -y, 0))),
            Flat(ToWorld(new Vector3(x, y, 0))),
            Flat(ToWorld(new Vector3(-x, y, 0)))
        ];
    }

    /// <summary>
    /// Axis-aligned cover of <see cref="Footprint"/>, for binning by tile and as
    /// a cheap first rejection.
    /// </summary>
    public (Vector2 Minimum, Vector2 Maximum) FlatBounds()
    {
        var corners = Footprint();
        var minimum = corners[0];
        var maximum = corners[0];
        foreach (var c in corners)
        {
            minimum = Vector2.Min(minimum, c);
            maximum = Vector2.Max(maximum, c);
        }

        return (minimum, maximum);
    }

    /// <summary>Tiles covered by the zone's axis-aligned footprint bounds.</summary>
    public IEnumerable<(int X, int Y)> Tiles()
    {
        var (min, max) = FlatBounds();
        // Every tile the bounds reach is yielded, including ones the rotated footprint's corners
        // miss.
        var (x0, y0) = NavTile.At(min.X, min.Y);
        var (x1, y1) = NavTile.At(max.X, max.Y);
        for (var y = y0; y <= y1; y++)
        for (var x = x0; x <= x1; x++)
            yield return (x, y);
    }
}
