/*
 * Turns triangle lists and off-mesh link sources into a NavTile and then builds a quantised
 * bounding-volume tree over its ground polygons; Sources does the reverse and recovers input
 * records from a built tile. Build first records which triangle owns each directed edge. It then
 * resolves every triangle edge to a neighbour, a tile-border marker or nothing, so all edges must
 * be recorded before any is resolved. Link polygons and their endpoint vertices are appended after
 * the ground, and the tree comes last because it reads the finished polygons and vertices.
 */
using System.Numerics;

namespace LANVORIO.Core.Navigation;

/// <summary>
/// Builds one navigation tile: ground polygons connected across shared edges
/// and marked along the tile border, off-mesh link polygons and a bounding
/// volume tree over the ground.
/// </summary>
public static class NavTileBuilder
{
    /// <summary>
    /// Below this distance from a boundary an edge is in it.
    /// </summary>
    private const float OnBorder = 0.005f;

    /// <summary>
    /// Builds one tile mesh; <paramref name="vertices" /> and
    /// <paramref name="triangles" /> index-align with the ground polygons
    /// afterwards (link polygons follow), each off-mesh connection has its
    /// start and end appended as a two-vertex link polygon.
    /// </summary>
    public static NavTile Build(
        int x, int y, NavAgentSettings agent,
        float minimumUp, float maximumUp,
        IReadOnlyList<Vector3> vertices, IReadOnlyList<NavTriangle> triangles,
        IReadOnlyList<NavLinkSource> links, int linkAllowance = -1)
    {
        // Vertex indices are stored as ushort, and a neighbour reference is a polygon index plus
        // one whose top bit 0x8000 is reserved for border markers, so the polygon count must stay
        // below 32768.
        if (vertices.Count + 2 * links.Count > ushort.MaxValue ||
            triangles.Count + links.Count >= 32768)
            throw new InvalidOperationException(
                $"Navigation tile ({x}; {y}) is too dense: {triangles.Count} triangles.");

        var tile = new NavTile
        {
            X = x,
            Y = y,
            AgentHeight = agent.Height,
            AgentRadius = agent.Radius,
            AgentClimb = agent.Climb,
            Minimum = new Vector3(NavTile.Edge(x), NavTile.Edge(y), minimumUp),
            Maximum = new Vector3(NavTile.FarEdge(x), NavTile.FarEdge(y), maximumUp),
            FirstLinkPoly = triangles.Count
        };

        tile.Vertices = new Vector3[vertices.Count + 2 * links.Count];
        for (var i = 0; i < vertices.Count; i++)
            tile.Vertices[i] = vertices[i];

        // Maps each directed edge to the triangle that owns it; a directed edge claimed by two or
        // more triangles is stored as -1.
        var edges = new Dictionary<(int From, int To), int>(triangles.Count * 3);
        var portals = 0;

        void Own(int from, int to, int triangle)
        {
            if (!edges.TryAdd((from, to), triangle))
                edges[(from, to)] = -1;
        }

        ushort Across(int from, int to)
        {
            // A neighbour shares the edge with reversed winding. If either direction was claimed
            // more than once, the edge links to nothing. Otherwise the neighbour is stored
            // one-based, so 0 still means none: with triangles 0 (0,1,2) and 1 (2,1,3), triangle
            // 0's edge 1-2 gets 2.
            if (edges.TryGetValue((to, from), out var other))
                return other < 0 || edges[(from, to)] < 0
                    ? (ushort) 0
                    : (ushort) (other + 1);

            var p = vertices[from];
            var q = vertices[to];
            int side;
            // An unmatched edge is a portal only when both ends lie within OnBorder of the same
            // tile side: 4 for least X, 2 for greatest Y, 0 for greatest X and 6 for least Y. Any
            // other open edge gets 0.
            if (Near(p.X, tile.Minimum.X) && Near(q.X, tile.Minimum.X))
                side = 4;
            else if (Near(p.Y, tile.Maximum.Y) && Near(q.Y, tile.Maximum.Y))
                side = 2;
            else if (Near(p.X, tile.Maximum.X) && Near(q.X, tile.Maximum.X))
                side = 0;
            else if (Near(p.Y, tile.Minimum.Y) && Near(q.Y, tile.Minimum.Y))
                side = 6;
            else
                return 0;
            portals++;
            return (ushort) (0x8000 | side);
        }

        // Every edge must be owned before any is resolved, since Across looks up edges belonging
        // to triangles later in the list.
        for (var i = 0; i < triangles.Count; i++)
        {
            var t = triangles[i];
            Own(t.A, t.B, i);
            Own(t.B, t.C, i);
            Own(t.C, t.A, i);
        }

        tile.Polys = new NavPoly[triangles.Count + links.Count];
        for (var i = 0; i < triangles.Count; i++)
        {
            var t = triangles[i];
            var ab = Across(t.A, t.B);
            var bc = Across(t.B, t.C);
            var ca = Across(t.C, t.A);
            tile.Polys[i] = new NavPoly(
                (ushort) t.A, (ushort) t.B, (ushort) t.C, ab, bc, ca, t.Flags, 3, t.Area, t.Kind);
        }

        tile.Links = new NavOffMeshLink[links.Count];
        for (var i = 0; i < links.Count; i++)
        {
            // Link i uses vertices vertices.Count + 2i and the one after, and polygon
            // triangles.Count + i. Its polygon has two vertices and no neighbours, and the stored
            // link is a copy carrying that polygon index.
            var vertex = vertices.Count + 2 * i;
            var poly = triangles.Count + i;
            tile.Vertices[vertex] = links[i].Link.Start;
            tile.Vertices[vertex + 1] = links[i].Link.End;
            tile.Polys[poly] = new NavPoly(
                (ushort) vertex, (ushort) (vertex + 1), 0, 0, 0, 0,
                links[i].Flags, 2, links[i].Area, NavPolyKind.Link);
            tile.Links[i] = links[i].Link with {Poly = (ushort) poly};
        }

        // Reserves three links per ground edge slot, two per border portal, and the larger of
        // linkAllowance and four per off-mesh link; the default -1 yields the latter. For example,
        // 10 triangles, 3 portals and 2 links give 30 + 6 + 8 = 44.
        tile.LinkCapacity = 3 * triangles.Count + 2 * portals +
                            int.Max(linkAllowance, 4 * links.Count);
        tile.Tree = Tree(tile);
        return tile;
    }

    /// <summary>Whether a coordinate lies on a boundary, within <see cref="OnBorder"/>.</summary>
    private static bool Near(float a, float b) => MathF.Abs(a - b) < OnBorder;

    #region Spatial tree

    private struct Item(
        int poly, ushort minX, ushort minUp, ushort minY, ushort maxX, ushort maxUp, ushort maxY)
    {
        public int Poly = poly;
        public ushort MinX = minX;
        public ushort MinUp = minUp;
        public ushort MinY = minY;
        public ushort MaxX = maxX;
        public ushort MaxUp = maxUp;
        public ushort MaxY = maxY;
    }

    private static NavBvNode[] Tree(NavTile tile)
    {
        var count = tile.GroundCount;
        var items = new Item[count];
        var factor = tile.BvQuantFactor;
        for (var i = 0; i < count; i++)
        {
            var p = tile.Polys[i];
            var a = tile.Vertices[p.A] - tile.Minimum;
            var b = tile.Vertices[p.B] - tile.Minimum;
            var c = tile.Vertices[p.C] - tile.Minimum;
            var min = Vector3.Min(a, Vector3.Min(b, c));
            var max = Vector3.Max(a, Vector3.Max(b, c));
            // Heights are first snapped to whole CellHeight steps and then converted into CellSize
            // units for the up bounds.
            var lo = Low(min.Z / NavTile.CellHeight);
            var hi = High(max.Z / NavTile.CellHeight);
            items[i] = new Item(
                i, Cell(Low(min.X * factor)), Cell(MathF.Floor(lo * NavTile.CellHeight / NavTile.CellSize)), Cell(Low(min.Y * factor)),
                Cell(High(max.X * factor)), Cell(MathF.Ceiling(hi * NavTile.CellHeight / NavTile.CellSize)), Cell(High(max.Y * factor)));
        }

        // A binary tree with n leaves has 2n - 1 nodes, so 2n slots are enough.
        var nodes = new NavBvNode[count * 2];
        var used = 0;
        if (count > 0)
            Subdivide(items, 0, count, nodes, ref used);
        return nodes;
    }

    private static ushort Cell(float value) => (ushort) int.Clamp((int) value, 0, ushort.MaxValue);

    /// <summary>
    /// Rounds down, snapping a value within 0.02 of a whole number to that number.
    /// </summary>
    private static float Low(float value)
    {
        // For example, 2.99 becomes 3 and 2.5 becomes 2; High likewise turns 3.01 into 3 and 3.5
        // into 4.
        var nearest = MathF.Round(value);
        return MathF.Abs(value - nearest) < 0.02f ? nearest : MathF.Floor(value);
    }

    private static float High(float value)
    {
        var nearest = MathF.Round(value);
        return MathF.Abs(value - nearest) < 0.02f ? nearest : MathF.Ceiling(value);
    }

    private static void Subdivide(Item[] items, int from, int to, NavBvNode[] nodes, ref int next)
    {
        // Nodes are laid out depth-first: a node's slot is taken before its children, so its left
        // subtree follows it directly.
        var node = next++;
        var count = to - from;
        if (count == 1)
        {
            var item = items[from];
            nodes[node] = new NavBvNode(item.MinX, item.MinUp, item.MinY, item.MaxX, item.MaxUp, item.MaxY, item.Poly);
            return;
        }

        ushort minX = ushort.MaxValue, minUp = ushort.MaxValue, minY = ushort.MaxValue;
        ushort maxX = 0, maxUp = 0, maxY = 0;
        for (var i = from; i < to; i++)
        {
            ref var it = ref items[i];
            minX = ushort.Min(minX, it.MinX);
            minUp = ushort.Min(minUp, it.MinUp);
            minY = ushort.Min(minY, it.MinY);
            maxX = ushort.Max(maxX, it.MaxX);
            maxUp = ushort.Max(maxUp, it.MaxUp);
            maxY = ushort.Max(maxY, it.MaxY);
        }

        var sizeX = maxX - minX;
        var sizeUp = maxUp - minUp;
        var sizeY = maxY - minY;
        // Splits along the widest axis; ties prefer X, then up, then Y, because only a strictly
        // larger extent switches the axis.
        var axis = 0;
        var extent = sizeX;
        if (sizeUp > extent)
        {
            axis = 1;
            extent = sizeUp;
        }

        if (sizeY > extent)
            axis = 2;

        // Sorting by minimum and then by polygon index keeps the order, and so the tree,
        // deterministic.
        var span = items.AsSpan()[from..to];
        if (axis == 0)
            span.Sort((a, b) => a.MinX != b.MinX ? a.MinX.CompareTo(b.MinX) : a.Poly.CompareTo(b.Poly));
        else if (axis == 1)
            span.Sort((a, b) => a.MinUp != b.MinUp ? a.MinUp.CompareTo(b.MinUp) : a.Poly.CompareTo(b.Poly));
        else
            span.Sort((a, b) => a.MinY != b.MinY ? a.MinY.CompareTo(b.MinY) : a.Poly.CompareTo(b.Poly));

        var middle = from + count / 2;
        Subdivide(items, from, middle, nodes, ref next);
        Subdivide(items, middle, to, nodes, ref next);
        // An inner node stores the negated size of its subtree as an escape offset. With three
        // items the root gets -5 and its right child -3.
        nodes[node] = new NavBvNode(minX, minUp, minY, maxX, maxUp, maxY, -(next - node));
    }

    #endregion

    /// <summary>
    /// Source records the tile was built from.
    /// </summary>
    public static (NavTriangle[] Triangles, NavLinkSource[] Links) Sources(NavTile tile)
    {
        var triangles = new NavTriangle[tile.GroundCount];
        for (var i = 0; i < triangles.Length; i++)
        {
            var p = tile.Polys[i];
            triangles[i] = new NavTriangle(p.A, p.B, p.C, p.Area, p.Flags, p.Kind);
        }

        var links = new NavLinkSource[tile.Links.Length];
        for (var i = 0; i < links.Length; i++)
        {
            // Link area and flags are read back from the link polygons, which start at
            // FirstLinkPoly.
            var p = tile.Polys[tile.FirstLinkPoly + i];
            links[i] = new NavLinkSource(tile.Links[i], p.Area, p.Flags);
        }

        return (triangles, links);
    }
}
