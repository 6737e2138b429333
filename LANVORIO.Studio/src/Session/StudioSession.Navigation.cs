/*
 * Streams navigation blocks keyed by (agent, x, y) from disk on background tasks and caches each
 * decoded block. It also turns decoded tiles into cached debug geometry and supplies colours and
 * names for areas and zones. NavBlockAt returns a cached block, or returns null and starts one
 * read per key, using _navPending to stop duplicate reads. ResetNavigation bumps _navGeneration so
 * reads begun before the reset never publish into the cleared cache, and both paths bump
 * _navVersion. Shape builds a tile's triangles, border lines, shared-edge lines and link lines
 * once per tile through NavShapes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LANVORIO.Core;
using LANVORIO.Core.Navigation;
using LANVORIO.Formats.Navigation;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>The Navigation workspace's data and geometry · the 'navigation' part of the session.</summary>
internal sealed partial class StudioSession
{
    public bool ShowNavigation { get; set; }
    public NavAgent NavigationAgent { get; set; } = NavAgent.Pedestrian;
    public bool NavigationXray { get; set; }
    public long NavigationDisplayVersion { get; set; }
    public int NavigationLoading => _navPending.Count; // tiles still decoding in the background
    private int _navGeneration; // bumped by ResetNavigation so reads begun earlier are dropped

    /// <summary>The decoded navigation block, or <see langword="null"/> while its first read is still in background.</summary>
    private NavBlock? NavBlockAt(NavAgent agent, int x, int y)
    {
        // A cached block, including an empty one stored after a failed read, is returned without
        // touching the disk.
        if (_navBlocks.TryGetValue((agent, x, y), out var cached))
            return cached;
        // The generation is captured before the read starts, so the task can tell whether a reset
        // happened while it ran.
        var generation = Volatile.Read(ref _navGeneration);
        // Returns null without reading when there is no index. TryAdd fails while a read for this
        // key is already pending, so each key has at most one read in flight.
        if (Index is not { } index || !_navPending.TryAdd((agent, x, y), 0))
            return null;

        // A disk read per block, off the render thread, so the viewport never waits on I/O.
        _ = Task.Run(() =>
        {
            NavBlock block;
            // On a failed read, an empty block is stored so it is not retried, and the message
            // goes to NavigationErrors. OutOfMemoryException is not caught.
            try { block = GameNavigation.Read(index, agent, x, y); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                block = new NavBlock(agent, x, y, []);
                NavigationErrors.Enqueue(GameNavigation.ResourcePath(agent, x, y) + ": " + ex.Message);
            }
            // Only publishes if no reset happened. The re-check after the write removes an entry
            // that raced with a ResetNavigation clearing the dictionary between the check and the
            // write.
            if (Volatile.Read(ref _navGeneration) == generation)
            {
                _navBlocks[(agent, x, y)] = block;
                if (Volatile.Read(ref _navGeneration) != generation)
                    _navBlocks.TryRemove((agent, x, y), out _);
            }
            // The pending entry is always removed, so a read dropped by a reset can be requested
            // again.
            _navPending.TryRemove((agent, x, y), out _);
            Interlocked.Increment(ref _navVersion);
        });
        return null;
    }
    /// <summary>Forgets every decoded block and the project's navigation state.</summary>
    private void ResetNavigation()
    {
        // The generation is bumped before the clear, so in-flight reads that finish afterwards
        // discard their result.
        Interlocked.Increment(ref _navGeneration);
        _navBlocks.Clear();
        _navigationKey = default;
        _navShown = [];
        Interlocked.Increment(ref _navVersion);
        ResetNavigationProject();
    }

    private void ResetNavigationProject()
    {
        _navUnchanged.Clear(); _navForced.Clear();
        SelectedNavZoneId = null; _navZonePreview = null; _hoverNavZone = null;
        // (-1, -1, -1) resets this tuple to a value the code treats as unset.
        _navChecked = (-1, -1, -1);
        NavigationError = null;
        NavZoneVersion++;
    }

    /// <summary>
    /// Decodes through NavDecoded's GetValue, so data already held there is not read again.
    /// </summary>
    private static NavTile Decoded(NavTileData data) => NavDecoded.GetValue(data, static d => d.Read());
    public int NavigationLinesDrawn => _renderer.StaticXrayLines(3);
    public (int Tiles, int Polys, int Links) NavigationStats { get; private set; }
    /// <summary>
    /// Any area not listed, including AIExploration, gets the red default colour.
    /// </summary>
    public static Vector4 NavAreaColor(NavArea area) => area switch
    {
        NavArea.Ground => new(0.30f, 0.58f, 1.00f, 1), NavArea.Road => new(0.66f, 0.68f, 0.74f, 1),
        NavArea.Pavement => new(1.00f, 0.78f, 0.30f, 1), NavArea.Terrain => new(0.45f, 0.80f, 0.38f, 1),
        NavArea.Stairs => new(0.95f, 0.45f, 0.90f, 1), NavArea.CrouchOnly => new(0.30f, 0.90f, 0.90f, 1),
        NavArea.Tiny => new(0.95f, 0.95f, 1.00f, 1), NavArea.Door => new(1.00f, 0.55f, 0.20f, 1),
        NavArea.Ladder => new(0.70f, 0.50f, 1.00f, 1), NavArea.Jump => new(1.00f, 0.92f, 0.30f, 1),
        NavArea.Elevator => new(0.30f, 1.00f, 0.80f, 1), _ => new(1.00f, 0.35f, 0.35f, 1),
    };
    /// <summary>
    /// AIExploration has a name here but no colour case above.
    /// </summary>
    public static string NavAreaName(NavArea area) => area switch
    {
        NavArea.Ground => Loc.T("Regular ground"), NavArea.Road => Loc.T("Road"), NavArea.Pavement => Loc.T("Pavement"),
        NavArea.Terrain => Loc.T("Terrain"), NavArea.Stairs => Loc.T("Stairs"), NavArea.CrouchOnly => Loc.T("Crouching only"),
        NavArea.Tiny => Loc.T("Drones"), NavArea.Door => Loc.T("Door"), NavArea.Ladder => Loc.T("Ladder"),
        NavArea.Jump => Loc.T("Jump"), NavArea.Elevator => Loc.T("Elevator"), NavArea.AIExploration => Loc.T("Exploration"), _ => Loc.T("Not walkable"),
    };
    /// <summary>
    /// Walkable, Blocked and Area have their own colours; every other kind is yellow.
    /// </summary>
    public static Vector4 NavZoneColor(NavZoneKind kind) => kind switch
    {
        NavZoneKind.Walkable => new(0.35f, 1.00f, 0.55f, 1), NavZoneKind.Blocked => new(1.00f, 0.35f, 0.30f, 1),
        NavZoneKind.Area => new(0.35f, 0.70f, 1.00f, 1), _ => new(1.00f, 0.85f, 0.30f, 1),
    };

    /// <summary>Open borders are drawn white; edges shared with another polygon or tile are drawn dim in the area's colour.</summary>
    private static NavTileShape Shape(NavTile tile)
    {
        // The geometry is built once per tile and reused through NavShapes.
        return NavShapes.GetValue(tile, static t =>
        {
            // The lift is added in game coordinates before GameToView, raising the mesh slightly
            // above the surface it lies on.
            var lift = new Vector3(0, 0, NavigationLift);
            var points = new Vector3[t.Vertices.Length];
            for (var i = 0; i < points.Length; i++)
                points[i] = Coordinates.GameToView(t.Vertices[i] + lift);
            var surface = new List<DebugTriangle>(t.GroundCount);
            var edges = new List<DebugLine>();
            var xray = new List<DebugLine>();
            var links = new List<DebugLine>();

            // Only the first GroundCount polygons form the surface; link polygons are read by
            // index further down.
            for (var i = 0; i < t.GroundCount; i++)
            {
                var poly = t.Polys[i];
                var color = NavAreaColor(poly.Area);
                // Off-mesh polygons are darkened and kept opaque.
                if (poly.Kind == NavPolyKind.Offmesh)
                    color = new(color.X * 0.72f, color.Y * 0.72f, color.Z * 0.72f, 1);
                surface.Add(new(points[poly.A], points[poly.B], points[poly.C], Shaded(color, t.Vertices[poly.A], t.Vertices[poly.B], t.Vertices[poly.C], 0.34f)));
                for (var edge = 0; edge < 3; edge++)
                {
                    var neighbour = poly.Neighbour(edge);
                    var a = points[poly.Vertex(edge)];
                    var b = points[poly.Vertex((edge + 1) % 3)];
                    // A neighbour of 0 is an open border and is drawn white.
                    if (neighbour == 0)
                        edges.Add(new(a, b, new(1, 1, 1, 0.95f)));
                    else if (neighbour >= 0x8000 || neighbour - 1 > i)
                        xray.Add(new(a, b, color with { W = neighbour >= 0x8000 ? 0.50f : 0.30f }));
                }
            }
            // Link k takes its colour from polygon FirstLinkPoly + k. Each link is drawn as its
            // span, two uprights 0.35 along view Y, and a dimmer span joining their tops.
            for (var link = 0; link < t.Links.Length; link++)
            {
                var value = t.Links[link];
                var color = NavAreaColor(t.Polys[t.FirstLinkPoly + link].Area);
                var a = Coordinates.GameToView(value.Start + lift);
                var b = Coordinates.GameToView(value.End + lift);
                var drop = new Vector3(0, 0.35f, 0);
                links.Add(new(a, b, color));
                links.Add(new(a, a + drop, color));
                links.Add(new(b, b + drop, color));
                links.Add(new(a + drop, b + drop, color with { W = 0.50f }));
            }
            // The returned shape also carries GroundCount.
            return new(surface.ToArray(), edges.ToArray(), xray.ToArray(), links.ToArray(), t.GroundCount);
        });
    }
}
