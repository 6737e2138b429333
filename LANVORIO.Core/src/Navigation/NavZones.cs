using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace LANVORIO.Core.Navigation;

/// <summary>
/// Selects the navigation zones that apply to a tile and fingerprints them.
/// </summary>
public static class NavZones
{
    /// <summary>
    /// Zones for <paramref name="agent"/> touching tile (<paramref name="x"/>; <paramref name="y"/>):
    /// rebuilds first, then walkable ground, then blocks, ties broken by id.
    /// </summary>
    public static NavZone[] For(IEnumerable<NavZone> zones, NavAgent agent, int x, int y)
    {
        var west = NavTile.Edge(x);
        var south = NavTile.Edge(y);
        // Tile edges are 32.4 apart, matching Edge(x + 1).
        var east = west + NavTile.Size;
        var north = south + NavTile.Size;
        return zones
            .Where(z => z.For(agent) && Touches(z, west, south, east, north))
            .OrderBy(z => z.Kind switch
            {
                NavZoneKind.Rebuild => 0,
                NavZoneKind.Walkable => 1,
                NavZoneKind.Block => 2,
                _ => 3
            })
            .ThenBy(z => z.Id, StringComparer.Ordinal)
            .ToArray();
    }

    private static bool Touches(NavZone zone, float west, float south, float east, float north)
    {
        var (min, max) = zone.FlatBounds();
        // Strict comparisons mean a zone that only touches the tile's edge is left out.
        return min.X < east && max.X > west && min.Y < north && max.Y > south;
    }

    /// <summary>Short fingerprint of the given zones' identities, shapes and settings.</summary>
    public static string Signature(IEnumerable<NavZone> zones)
    {
        // A version tag, so a format change alters every signature.
        var input = new StringBuilder("lanvorio-nav-1");
        foreach (var z in zones)
            input.Append(string.Create(CultureInfo.InvariantCulture,
                $"|{z.Id}:{(int)z.Kind}:{z.Position.X:R}:{z.Position.Y:R}:{z.Position.Z:R}:{z.Size.X:R}:{z.Size.Y:R}:{z.Size.Z:R}:{z.Yaw:R}:{(int)z.Area}:{(int)z.Agents}"));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input.ToString())))[..16];
    }
}
