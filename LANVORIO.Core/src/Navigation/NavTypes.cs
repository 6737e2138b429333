using System.Numerics;

namespace LANVORIO.Core.Navigation;

/// <summary>The area of a navmesh polygon, kept in six bits of the tile; 0 is not walkable.</summary>
public enum NavArea : byte
{
    Blocked = 0,
    Regular = 1,
    Road = 2,
    Pavement = 3,
    Terrain = 4,
    Stairs = 5,
    Crouchable = 6,
    Drones = 7,
    Door = 8,
    Ladder = 9,
    Jump = 10,
    Elevator = 11,
    AIExploration = 12,
    Obstacle = 14,

    // Other names the editor uses for the same areas.
    Ground = Regular,
    Normal = Regular,
    CrouchOnly = Crouchable,
    // Cover is ground an agent crouches on (the area new zones other than walkable floors designate).
    Cover = Crouchable,
    Tiny = Drones,
}

/// <summary>A rectangle of 0.1 m cells inside a nav tile: X0..X1 by Y0..Y1, the high edges excluded.</summary>
public readonly record struct NavRect(int X0, int Y0, int X1, int Y1)
{
    public int Width => X1 - X0;
    public int Height => Y1 - Y0;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>True when the two rectangles overlap or lie within <paramref name="gap"/> cells of each other.</summary>
    public bool Near(NavRect other, int gap) =>
        X0 <= other.X1 + gap && other.X0 <= X1 + gap && Y0 <= other.Y1 + gap && other.Y0 <= Y1 + gap;

    /// <summary>Joins rectangles that are near each other into their bounding rectangles, until no two
    /// are near; empty rectangles are dropped.</summary>
    public static IReadOnlyList<NavRect> Merge(IEnumerable<NavRect> rects, int gap)
    {
        var merged = rects.Where(r => !r.IsEmpty).ToList();
        for (var joined = true; joined;)
        {
            joined = false;
            for (var i = 0; i < merged.Count && !joined; i++)
                for (var j = i + 1; j < merged.Count; j++)
                {
                    if (!merged[i].Near(merged[j], gap)) continue;
                    var (a, b) = (merged[i], merged[j]);
                    merged[i] = new(Math.Min(a.X0, b.X0), Math.Min(a.Y0, b.Y0), Math.Max(a.X1, b.X1), Math.Max(a.Y1, b.Y1));
                    merged.RemoveAt(j);
                    joined = true;
                    break;
                }
        }
        return merged;
    }
}

/// <summary>One walkable floor in a grid cell: its height step and its area.</summary>
public readonly record struct NavFloor(int Step, NavArea Area);

/// <summary>The collision triangles handed to a mesher: three indices and one area a triangle;
/// <see cref="Solids"/> are runs of triangles (first triangle, count) that close a solid body.</summary>
public sealed record NavGeometry(Vector3[] Vertices, int[] Indices, NavArea[] Areas)
{
    public (int At, int Count)[] Solids { get; init; } = [];

    public int TriangleCount => Indices.Length / 3;
}
