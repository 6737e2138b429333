/*
 * Rebuilds the ground of one navigation tile wherever zones touch it, while keeping the rest of
 * the old mesh. Zone rectangles are merged first. Each original ground triangle is then cut so
 * that only its pieces outside every rectangle stay. Inside each rectangle the old triangles are
 * rasterized into a floor grid, and each zone rewrites the floors by its kind: regenerated from
 * collision, forced walkable, blocked or relabelled. The grid is then meshed again. Both sets of
 * triangles go into a shared Soup, which welds vertices by position and height and splits edges
 * along original edges and rectangle borders to remove T-junctions, and finally hands the
 * compacted mesh to NavTileBuilder.
 */
using System.Numerics;
using LANVORIO.Core.Terrain;

namespace LANVORIO.Core.Navigation;

public static class NavPatcher
{
    /// <summary>
    /// A little kinder to our neighbour than the seam walk, so the mesh has something to sew across
    /// </summary>
    private const int Margin = 2;
    /// <summary>
    /// Gives the flag bits for triangles made from the rebuilt grid: Crouchable gives 2, Drones
    /// gives 4, and any other area gives 3.
    /// </summary>
    public static ushort FlagsOf(NavArea area) => area switch
    {
        NavArea.Crouchable => 2,
        NavArea.Drones => 4,
        _ => 3,
    };
    /// <summary>
    /// The corners that ever receive standing height inside a zone, in its own tile
    /// </summary>
    public static NavRect RectOf(NavZone zone, int tileX, int tileY)
    {
        // Cell indices are counted from the tile's west and south edges. Low sides are floored and
        // high sides ceiled, so a partly covered cell is included.
        var (low, high) = zone.FlatBounds();
        var west = NavTile.Edge(tileX);
        var south = NavTile.Edge(tileY);
        // Example in cell units: low 3.7 and high 8.2 give 3 − 2 = 1 and 9 + 2 = 11. Clamping to
        // 0..Cells keeps the rectangle inside this tile even when the zone spills over.
        return new NavRect(
            Math.Clamp((int)MathF.Floor((low.X - west) / NavTile.CellSize) - Margin, 0, NavTile.Cells),
            Math.Clamp((int)MathF.Floor((low.Y - south) / NavTile.CellSize) - Margin, 0, NavTile.Cells),
            Math.Clamp((int)MathF.Ceiling((high.X - west) / NavTile.CellSize) + Margin, 0, NavTile.Cells),
            Math.Clamp((int)MathF.Ceiling((high.Y - south) / NavTile.CellSize) + Margin, 0, NavTile.Cells));
    }
    /// <summary>
    /// Distance from a cut or seam line within which a coordinate counts as lying on it, both in
    /// Half and in JoinSeams.
    /// </summary>
    private const float OnLine = 0.0002f;
    /// <summary>
    /// Smaller than any real shape
    /// </summary>
    private const float NoArea = 0.000001f;
    /// <summary>
    /// Upper bound, in height steps, both for a border floor's gap to rebuilt ground to be counted
    /// and for the widened merge reach onto.
    /// </summary>
    private const int MostSteps = 15;
    /// <summary>
    /// Returns null when no merged rectangle exists, or when no original triangle was cut and no
    /// new triangle was meshed. The collision callback is only called for rectangles holding a
    /// Rebuild zone.
    /// </summary>
    public static NavTile? Patch(NavPatchInput input, INavMesher mesher,
        Func<Vector3, Vector3, NavGeometry> collision)
    {
        // Overlapping or close zone rectangles become fewer rectangles, so each is rasterized and
        // meshed once.
        var rects = NavRect.Merge(input.Zones.Select(z => RectOf(z, input.X, input.Y)), 6);
        if (rects.Count == 0) return null;
        var original = input.Original;
        var west = NavTile.Edge(input.X);
        var south = NavTile.Edge(input.Y);
        // Without an original tile the vertical span comes from the input. Otherwise it comes from
        // the original bounds.
        var minimum = original is null ? input.MinimumUp : original.Minimum.Z;
        var maximum = original is null ? input.MaximumUp : original.Maximum.Z;
        // The grid must reach below both the tile floor and the lowest zone. Example: minimum 10,
        // lowest bottom 8 and CellHeight 0.5 give lowest 2, so count = 16 + 8 = 24.
        var lowest = MathF.Min(minimum, input.Zones.Min(z => z.Bottom)) - 6f;
        var count = (int)MathF.Ceiling((minimum - lowest) / NavTile.CellHeight) + 8;
        var soup = new Soup(input.Agent.Climb);
        // Each rectangle paired with its world-space bounds, reused by the triangle cutting, the
        // bounding-box test and the seam lines.
        var areas = rects.Select(r => (Rect: r,
            West: west + r.X0 * NavTile.CellSize, South: south + r.Y0 * NavTile.CellSize,
            East: west + r.X1 * NavTile.CellSize, North: south + r.Y1 * NavTile.CellSize)).ToArray();
        // Only the first GroundCount polygons are cut and rasterized. The same count is used for
        // the link capacity below.
        var polygons = original?.GroundCount ?? 0;
        var partitioned = false;
        // Two buffers swapped after every rectangle, so outside always holds the pieces left
        // outside all rectangles handled so far.
        var outside = new List<List<Corner>>();
        var remainder = new List<List<Corner>>();
        for (var index = 0; index < polygons; index++)
        {
            var polygon = original!.Polys[index];
            // Corners keep their original vertex index, so later cuts can name the original edge
            // they lie on.
            var triangle = new Corner(original.Vertices[polygon.A], polygon.A);
            var field = new Corner(original.Vertices[polygon.B], polygon.B);
            var beyond = new Corner(original.Vertices[polygon.C], polygon.C);
            outside.Clear();
            outside.Add([triangle, field, beyond]);
            var reused = true;
            foreach (var area in areas)
            {
                remainder.Clear();
                foreach (var part in outside)
                {
                    // Every current piece is clipped against this rectangle. Any overlap means the
                    // triangle can no longer be reused whole.
                    if (Outside(part, original.Vertices, area.West, area.South, area.East, area.North, remainder)) reused = false;
                }
                (outside, remainder) = (remainder, outside);
            }
            // A triangle that no rectangle overlaps keeps its original area, flags and kind. It is
            // marked whole, which spares it the orientation check in Finish.
            if (reused) soup.Add(triangle, field, beyond, polygon.Area, polygon.Flags, polygon.Kind, whole: true);
            else
            {
                partitioned = true;
                // Each piece is a triangle clipped by half-planes, so it is convex and can be
                // fanned from its first corner.
                foreach (var part in outside)
                for (var after = 1; after + 1 < part.Count; after++)
                    soup.Add(part[0], part[after], part[after + 1], polygon.Area, polygon.Flags, polygon.Kind);
            }
        }
        var made = false;
        foreach (var r in areas)
        {
            var grid = new NavFloorGrid(r.Rect, west, south, minimum, count);
            // Only triangles that lie, even partly, over the cells this budget touches
            for (var index = 0; index < polygons; index++)
            {
                var polygon = original!.Polys[index];
                var triangle = original.Vertices[polygon.A];
                var field = original.Vertices[polygon.B];
                var beyond = original.Vertices[polygon.C];
                // Quick bounding-box rejection against the rectangle's world bounds before
                // rasterizing.
                if (MathF.Max(triangle.X, MathF.Max(field.X, beyond.X)) < r.West || MathF.Min(triangle.X, MathF.Min(field.X, beyond.X)) > r.East ||
                    MathF.Max(triangle.Y, MathF.Max(field.Y, beyond.Y)) < r.South || MathF.Min(triangle.Y, MathF.Min(field.Y, beyond.Y)) > r.North) continue;
                grid.Rasterize(triangle, field, beyond, polygon.Area);
            }
            // Zones whose own tile rectangle is non-empty and which Near reports, with tolerance
            // 0, against this merged rectangle.
            var relevant = input.Zones.Where(z => { var lies = RectOf(z, input.X, input.Y); return !lies.IsEmpty && lies.Near(r.Rect, 0); })
                .ToArray();
            NavFloorGrid? refreshed = null;
            // Row-major flag per cell (j * Width + i), set when the cell's floors were taken from
            // the regenerated grid.
            var settled = new bool[r.Rect.Width * r.Rect.Height];
            foreach (var zone in relevant)
            {
                switch (zone.Kind)
                {
                    case NavZoneKind.Rebuild:
                    {
                        // The regenerated grid is made once per rectangle, on the first Rebuild
                        // zone. Its height range covers every Rebuild zone relevant here.
                        if (refreshed is null)
                        {
                            var rebuilds = relevant.Where(z => z.Kind == NavZoneKind.Rebuild).ToArray();
                            var bottom = rebuilds.Min(z => z.Bottom);
                            var top = rebuilds.Max(z => z.Top);
                            var radius = input.Agent.Radius + 1.5f;
                            // The collision query box is the rectangle widened by the agent radius
                            // plus 1.5. Vertically it runs from climb + 1 below the lowest bottom
                            // to height + 1 above the highest top.
                            refreshed = mesher.Generate(grid, collision(new Vector3(r.West - radius, r.South - radius,
                                    bottom - input.Agent.Climb - 1f),
                                new Vector3(r.East + radius, r.North + radius,
                                    top + input.Agent.Height + 1f)),
                                input.Agent, bottom, top);
                        }
                        var found = refreshed;
                        // Climb in whole steps. The 1e-3 keeps an exact multiple from flooring one
                        // short: with climb 0.9 and CellHeight 0.3 a ratio of 2.9999 still gives
                        // 3.
                        var climb = (int)MathF.Floor(input.Agent.Climb / NavTile.CellHeight + 1e-3f);
                        grid.ForEachIn(zone, (i, j, low, high) =>
                        {
                            // Taken before the rebuild drops them
                            var walls = grid.At(i, j).Where(f => f.Step >= low && f.Step <= high).ToArray();
                            grid.Remove(i, j, low, high);
                            settled[j * r.Rect.Width + i] = true;
                            // The regenerated grid is indexed with a Margin offset from this
                            // rectangle's grid.
                            foreach (var truth in found.At(i + Margin, j + Margin))
                            {
                                if (truth.Step < low || truth.Step > high) continue;
                                var area = truth.Area;
                                // A regenerated Regular floor takes over the area of a removed
                                // floor within climb steps. For example, a removed Crouchable
                                // floor at step 40 relabels a new floor at step 42 when climb is
                                // 3.
                                if (area == NavArea.Regular) foreach (var wall in walls)
                                {
                                    if (Math.Abs(wall.Step - truth.Step) <= climb) { area = wall.Area; break; }
                                }
                                grid.Add(i, j, truth.Step, area);
                            }
                        });
                        break;
                    }
                    case NavZoneKind.Walkable:
                    {
                        // The bottom becomes a step counted from minimum and shifted by the same
                        // count given to the grid. The −0.05 keeps a bottom just past a step from
                        // rounding up. Example: bottom 10.52, minimum 10, CellHeight 0.5, count 24
                        // gives 1.04 − 0.05 → 1, so the step is 25.
                        var step = (int)MathF.Ceiling((zone.Bottom - minimum) / NavTile.CellHeight - 0.05f) + count;
                        grid.ForEachIn(zone, (i, j, low, high) => { grid.Remove(i, j, low, high); grid.Add(i, j, step, zone.Area); });
                        break;
                    }
                    case NavZoneKind.Block:
                        grid.ForEachIn(zone, (i, j, low, high) => { grid.Remove(i, j, low, high); });
                        break;
                    default:
                        // Any other kind only relabels the floors in range and keeps their
                        // heights.
                        grid.ForEachIn(zone, (i, j, low, high) => grid.SetArea(i, j, low, high, zone.Area));
                        break;
                }
            }
            var rise = (int)MathF.Floor(input.Agent.Climb / NavTile.CellHeight + 1e-3f);
            // Step distance used to move untouched floors towards the regenerated ones. It starts
            // at the climb and may be widened below.
            var onto = rise;
            if (refreshed is not null)
            {
                var stranded = new List<int>();
                for (var j = 0; j < r.Rect.Height; j++)
                for (var i = 0; i < r.Rect.Width; i++)
                {
                    // Only cells that were not rebuilt and lie within 2 * Margin of the rectangle
                    // border are sampled.
                    if (settled[j * r.Rect.Width + i]) continue;
                    if (i < 2 * Margin || j < 2 * Margin || i >= r.Rect.Width - 2 * Margin || j >= r.Rect.Height - 2 * Margin)
                    {
                        foreach (var floor in grid.At(i, j))
                        {
                            // Starts past MostSteps, so a floor with no regenerated floor within
                            // reach records nothing.
                            var gap = MostSteps + 1;
                            foreach (var truth in refreshed.At(i + Margin, j + Margin))
                                gap = Math.Min(gap, Math.Abs(truth.Step - floor.Step));
                            if (gap <= MostSteps) stranded.Add(gap);
                        }
                    }
                }
                stranded.Sort();
                // Takes the gap at 90 % of the sorted list. With 11 gaps the index is (10 * 0.9) =
                // 9, the tenth smallest.
                var widest = stranded.Count == 0 ? 0 : stranded[(int)((stranded.Count - 1) * 0.9f)];
                // Example: a gap of 6 steps gives onto = min(15, 6 + 2) = 8. A gap of 0 or 1
                // leaves onto at the climb.
                if (widest > 1) onto = Math.Min(MostSteps, widest + Margin);
                // Every cell that was not rebuilt is pulled towards each regenerated floor at that
                // cell within onto steps.
                for (var j = 0; j < r.Rect.Height; j++)
                for (var i = 0; i < r.Rect.Width; i++) if (!settled[j * r.Rect.Width + i]) foreach (var truth in refreshed.At(i + Margin, j + Margin))
                    grid.MoveNearest(i, j, truth.Step, onto);
            }
            if (!grid.Any) continue;
            var mesh = mesher.Mesh(grid, input.Agent);
            var world = new Vector3[mesh.Vertices.Count];
            // Per-vertex height reach that Soup uses when merging this vertex with one already at
            // the same spot.
            var stance = new float[mesh.Vertices.Count];
            for (var index = 0; index < world.Length; index++)
            {
                var (x, y, step) = mesh.Vertices[index];
                world[index] = new Vector3(grid.CornerX(x), grid.CornerY(y), grid.Up(step));
                // The vertex sits on the rectangle border, in cell units with a 0.001 tolerance.
                var bordered = x <= 0.001f || y <= 0.001f || x >= r.Rect.Width - 0.001f || y >= r.Rect.Height - 0.001f;
                // Interior vertices get reach 0 and merge only at nearly equal height. Border
                // vertices get the climb. They get the widened onto height when onto was raised
                // and GoesOn finds regenerated ground just outside. onto > rise only happens when
                // refreshed exists.
                stance[index] = bordered
                    ? onto > rise && GoesOn(refreshed!, r.Rect, x, y, step, rise + 1) ? onto * NavTile.CellHeight + 0.01f : input.Agent.Climb + 0.01f
                    : 0f;
            }
            foreach (var (a, b, c, area) in mesh.Triangles)
            {
                // Wound facing up, whatever the grid order happened to make them
                var clockwise = Vector3.Cross(world[b] - world[a], world[c] - world[a]).Z > 0;
                soup.AddMade(world[a], world[clockwise ? c : b], world[clockwise ? b : c],
                    area, stance[a], stance[clockwise ? c : b], stance[clockwise ? b : c]);
                made = true;
            }
        }
        if (!partitioned && !made) return null;
        soup.JoinEdges(original?.Vertices ?? []);
        // All four border lines of every merged rectangle, where kept and made ground meet.
        soup.JoinSeams(areas.SelectMany(r => new[]
        {
            (axis: 0, value: r.West), (axis: 0, value: r.East), (axis: 1, value: r.South), (axis: 1, value: r.North),
        }).ToArray());
        var (vertices, triangles) = soup.Finish();
        // The tile's own span only ever grows, by whatever a triangle the agent would walk on reaches
        // outside of
        if (vertices.Length > 0)
        {
            var lowestNow = vertices.Min(v => v.Z);
            var highestNow = vertices.Max(v => v.Z);
            // The span grows by whole cell heights. Example: minimum 10, lowest vertex 9.2,
            // CellHeight 0.5 gives ceil(1.6) = 2, so minimum becomes 9.
            if (lowestNow < minimum) minimum -= MathF.Ceiling((minimum - lowestNow) / NavTile.CellHeight) * NavTile.CellHeight;
            if (highestNow > maximum) maximum += MathF.Ceiling((highestNow - maximum) / NavTile.CellHeight) * NavTile.CellHeight;
        }
        var links = original is null ? Array.Empty<NavLinkSource>() : NavTileBuilder.Sources(original).Links;
        // −1 when there is no original tile. Otherwise LinkCapacity minus 3 per ground polygon,
        // minus twice the sum of the ground neighbour fields shifted right by 15. Example: 100 − 3
        // * 10 − 2 * 4 = 62.
        var capacity = original is null ? -1
            : original.LinkCapacity - 3 * polygons -
                2 * original.Polys.Take(polygons).Sum(p => (p.NeighbourA >> 15) + (p.NeighbourB >> 15) + (p.NeighbourC >> 15));
        return NavTileBuilder.Build(input.X, input.Y, input.Agent, minimum, maximum, vertices, triangles, links,
            capacity);
    }
    /// <summary>
    /// Tells whether the regenerated grid holds a floor within the given steps of this border
    /// vertex, in the one or two cells just outside the side the vertex lies on.
    /// </summary>
    private static bool GoesOn(NavFloorGrid generated, NavRect rect, float i, float j, int step,
        int within)
    {
        var ci = (int)MathF.Floor(i);
        var cj = (int)MathF.Floor(j);
        bool rebuilt(int x, int y)
        {
            // Cells beyond Margin outside the rectangle are not covered by the regenerated grid as
            // indexed here.
            if (x < -Margin || y < -Margin || x >= rect.Width + Margin || y >= rect.Height + Margin) return false;
            foreach (var floor in generated.At(x + Margin, y + Margin))
                if (Math.Abs(floor.Step - step) <= within) return true;
            return false;
        }
        bool edge(bool alongJ, int outside)
        {
            for (var t = -1; t <= 0; t++) if (alongJ ? rebuilt(outside, cj + t) : rebuilt(ci + t, outside)) return true;
            return false;
        }
        if (i <= 0.001f && (edge(true, -1) || edge(true, -2))) return true;
        if (i >= rect.Width - 0.001f && (edge(true, rect.Width) || edge(true, rect.Width + 1))) return true;
        if (j <= 0.001f && (edge(false, -1) || edge(false, -2))) return true;
        return j >= rect.Height - 0.001f && (edge(false, rect.Height) || edge(false, rect.Height + 1));
    }
    /// <summary>
    /// The parts of a polygon outside the rectangle, or <paramref name="polygon"/> itself
    /// and nothing more when the rectangle holds none of it
    /// </summary>
    private static bool Outside(List<Corner> polygon, Vector3[] vertices,
        float west, float south, float east, float north, List<List<Corner>> result)
    {
        // Drops slivers whose doubled area is under NoArea.
        void Keep(List<Corner> part)
        {
            if (Area(part) >= NoArea) result.Add(part);
        }
        // Clipping to x ≥ west, x ≤ east, y ≥ south and y ≤ north gives the part inside. When that
        // part is negligible the polygon is passed on unchanged and false is returned.
        if (Area(Half(Half(Half(Half(polygon, vertices, 0, west, false), vertices, 0, east, true),
            vertices, 1, south, false), vertices, 1, north, true)) < NoArea)
        {
            result.Add(polygon);
            return false;
        }
        var remaining = polygon;
        // The outside is split into disjoint pieces: a west strip, then an east strip within x ≥
        // west, then south and north strips between west and east.
        Keep(Half(remaining, vertices, 0, west, true));
        var front = Half(remaining, vertices, 0, west, false);
        Keep(Half(front, vertices, 0, east, false));
        var rest = Half(front, vertices, 0, east, true);
        Keep(Half(rest, vertices, 1, south, true));
        Keep(Half(Half(rest, vertices, 1, south, false), vertices, 1, north, false));
        return true;
    }
    /// <summary>
    /// Clips a polygon by one axis line and keeps the side below the value or the side at or above
    /// it. Corners within OnLine of the line are kept by both sides.
    /// </summary>
    private static List<Corner> Half(List<Corner> polygon, Vector3[] vertices,
        int axis, float value, bool below)
    {
        float At(Corner c) => axis == 0 ? c.P.X : c.P.Y;
        var kept = new List<Corner>(polygon.Count + 2);
        for (var index = 0; index < polygon.Count; index++)
        {
            var from = polygon[index];
            var next = polygon[(index + 1) % polygon.Count];
            var fromSide = At(from) - value;
            var nextSide = At(next) - value;
            int Sign(float side) => side < -OnLine ? -1 : side > OnLine ? 1 : 0;
            var fromSign = Sign(fromSide);
            var nextSign = Sign(nextSide);
            // On the line counts as staying
            if (fromSign == 0 || (fromSign < 0) == below) kept.Add(from);
            // A crossing is added only between corners strictly on opposite sides, so a corner on
            // the line is never duplicated.
            if (fromSign * nextSign < 0) kept.Add(Crossing(from, next, vertices, axis, value));
        }
        return kept;
    }
    /// <summary>
    /// Where the cut meets an edge, taken from the original edge it lies on when both ends are known
    /// to lie on it, in one fixed order, so two triangles sharing that edge print the same point
    /// </summary>
    private static Corner Crossing(Corner from, Corner to, Vector3[] vertices,
        int axis, float value)
    {
        // When both ends are original vertices, the edge is taken with the smaller index first.
        // Otherwise the edge one corner carries is used if the other corner lies on it. Failing
        // both, the corners themselves are used and no edge is recorded.
        var origin = from.Origin >= 0 && to.Origin >= 0 ? (a: Math.Min(from.Origin, to.Origin), b: Math.Max(from.Origin, to.Origin))
            : from.OnA >= 0 && to.IsOn(from.OnA, from.OnB) ? (a: from.OnA, b: from.OnB)
            : to.OnA >= 0 && from.IsOn(to.OnA, to.OnB) ? (a: to.OnA, b: to.OnB) : (a: -1, b: -1);
        var onA = origin.a >= 0 ? vertices[origin.a] : from.P;
        var onB = origin.a >= 0 ? vertices[origin.b] : to.P;
        // Ordering the ends by X, then Y, then Z makes the interpolation identical whichever
        // direction the edge is walked.
        if (onA.X > onB.X || onA.X == onB.X && (onA.Y > onB.Y || onA.Y == onB.Y && onA.Z > onB.Z))
        {
            (onA, onB) = (onB, onA);
        }
        static float On(Vector3 point, int axis) => axis == 0 ? point.X : point.Y;
        var along = On(onA, axis);
        var across = On(onB, axis);
        var p = onA + (onB - onA) * ((value - along) / (across - along));
        // The cut coordinate is set exactly, so JoinSeams finds the point on the line.
        if (axis == 0) p.X = value; else p.Y = value;
        return new Corner(p, OnA: origin.a, OnB: origin.b);
    }
    /// <summary>
    /// Twice the area of the polygon, summed over a fan of its corners
    /// </summary>
    private static float Area(List<Corner> polygon)
    {
        // Each fan term is taken as an absolute value, so the orientation of the polygon does not
        // matter.
        var total = 0f;
        for (var index = 1; index + 1 < polygon.Count; index++)
            total += MathF.Abs((polygon[index].P.X - polygon[0].P.X) * (polygon[index + 1].P.Y - polygon[0].P.Y) -
                (polygon[index + 1].P.X - polygon[0].P.X) * (polygon[index].P.Y - polygon[0].P.Y));
        return total;
    }
    /// <summary>
    /// P is the position, Origin the original vertex index, and OnA and OnB the original edge the
    /// point was cut from. Each is −1 when unknown.
    /// </summary>
    private readonly record struct Corner(
        Vector3 P,
        int Origin = -1,
        int OnA = -1,
        int OnB = -1)
    {
        /// <summary>
        /// Whether this corner lies on the original edge between <c>a</c> and <c>b</c>
        /// </summary>
        public bool IsOn(int a, int b) => Origin == a || Origin == b || OnA == a && OnB == b;
    }
    /// <summary>
    /// What the patch is built out of: this tile's own polygons, cut where the zones fall, and the
    /// ground rebuilt inside them
    /// </summary>
    private sealed class Soup(float climb)
    {
        /// <summary>
        /// Smallest height tolerance for seam crossings and seam splits.
        /// </summary>
        private float _climb = climb;
        private readonly List<Vector3> _vertices = [];
        /// <summary>
        /// Which original vertex, or original edge, each vertex came from
        /// </summary>
        private readonly List<(int Origin, int OnA, int OnB)> _from = [];
        private readonly List<NavTriangle> _triangles = [];
        /// <summary>
        /// Which kinds of triangle use each vertex
        /// </summary>
        private readonly List<byte> _sides = [];
        /// <summary>
        /// Per-triangle kind bits, kept parallel to _triangles.
        /// </summary>
        private readonly List<byte> _made = [];
        /// <summary>
        /// Largest merge reach any caller gave for each vertex, used by Crossings.
        /// </summary>
        private readonly List<float> _reach = [];
        /// <summary>
        /// A triangle kept from the original tile
        /// </summary>
        private const byte Kept = 1;
        /// <summary>
        /// A triangle made from the rebuilt ground
        /// </summary>
        private const byte Made = 2;
        /// <summary>
        /// An original triangle kept whole
        /// </summary>
        private const byte Whole = 4;
        /// <summary>
        /// XY is rounded to 1/1000 units to form the merge bucket key.
        /// </summary>
        private const float SeamCell = 1000f;
        private readonly Dictionary<(int, int), List<int>> _places = [];
        /// <summary>
        /// Heights of made vertices that merged into kept ones, applied at the start of JoinSeams.
        /// </summary>
        private readonly Dictionary<int, float> _settled = [];
        /// <summary>
        /// The vertex at <paramref name="p"/>, merged with the nearest one already in the same spot
        /// whose height lies within reach
        /// </summary>
        private int Vertex(Vector3 p, float reach, byte side,
            int origin = -1, int onA = -1, int onB = -1)
        {
            // Only points that round to the same bucket are merge candidates.
            var key = ((int)MathF.Round(p.X * SeamCell), (int)MathF.Round(p.Y * SeamCell));
            if (!_places.TryGetValue(key, out var things)) _places[key] = things = new List<int>(1);
            var nearest = -1;
            var limit = reach > 0 ? reach : 0.0001f;
            // Keeps the candidate with the smallest height difference within the limit, shrinking
            // the limit as closer ones are found.
            foreach (var thing in things)
            {
                if (MathF.Abs(_vertices[thing].Z - p.Z) > limit)
                {
                    continue;
                }
                nearest = thing;
                limit = MathF.Abs(_vertices[thing].Z - p.Z);
            }
            if (nearest >= 0)
            {
                // A merged vertex gains original-edge data it lacked, so JoinEdges and OnEdge can
                // use it.
                if (_from[nearest].Origin < 0 && _from[nearest].OnA < 0 && (origin >= 0 || onA >= 0))
                {
                    _from[nearest] = (origin, onA, onB);
                }
                // When made ground with reach first lands on a kept vertex that is not an original
                // vertex, the made height is recorded for that vertex.
                if (side == Made && reach > 0 && (_sides[nearest] & Made) == 0 && _from[nearest].Origin < 0)
                {
                    _settled[nearest] = p.Z;
                }
                _sides[nearest] |= side;
                _reach[nearest] = MathF.Max(_reach[nearest], reach);
                return nearest;
            }
            _vertices.Add(p);
            _from.Add((origin, onA, onB));
            _sides.Add(side); _reach.Add(reach);
            things.Add(_vertices.Count - 1);
            return _vertices.Count - 1;
        }
        public void Add(Corner a, Corner b, Corner c, NavArea area, ushort flags, NavPolyKind kind,
            bool whole = false)
        {
            // Reach 0 lets kept corners merge only within 0.0001 in height.
            var first = Vertex(a.P, 0, Kept, origin: a.Origin, onA: a.OnA, onB: a.OnB);
            var second = Vertex(b.P, 0, Kept, origin: b.Origin, onA: b.OnA, onB: b.OnB);
            var third = Vertex(c.P, 0, Kept, origin: c.Origin, onA: c.OnA, onB: c.OnB);
            // A triangle whose corners merged into one another is dropped, and no _made entry is
            // added, keeping both lists aligned.
            if (first == second || second == third || third == first) return;
            _triangles.Add(new NavTriangle(first, second, third, area, flags, kind));
            _made.Add((byte)(whole ? Kept | Whole : Kept));
        }
        public void AddMade(Vector3 a, Vector3 b, Vector3 c, NavArea area,
            float reachA, float reachB, float reachC)
        {
            var first = Vertex(a, reachA, Made);
            var second = Vertex(b, reachB, Made);
            var third = Vertex(c, reachC, Made);
            if (first == second || second == third || third == first) return;
            _triangles.Add(new NavTriangle(first, second, third, area, FlagsOf(area), NavPolyKind.Ground));
            _made.Add(Made);
        }
        /// <summary>
        /// Splits the edge starting at corner of triangle t at vertex v. The two triangles share
        /// the opposite corner and keep the winding. The Whole bit is not carried over.
        /// </summary>
        private void Split(int t, int corner, int v)
        {
            var triangle = _triangles[t];
            var from = corner == 1 ? triangle.B : corner == 0 ? triangle.A : triangle.C;
            var to = corner == 1 ? triangle.C : corner == 0 ? triangle.B : triangle.A;
            var opposite = corner == 1 ? triangle.A : corner == 0 ? triangle.C : triangle.B;
            var held = (byte)(_made[t] & (Kept | Made));
            _triangles[t] = new NavTriangle(from, v, opposite,
                triangle.Area, triangle.Flags, triangle.Kind);
            _made[t] = held;
            _triangles.Add(new NavTriangle(v, to, opposite,
                triangle.Area, triangle.Flags, triangle.Kind));
            _made.Add(held);
            _sides[v] |= held;
        }
        // A corner a cut placed on one of the original edges splits every triangle that runs along
        // that edge past it, so no T-junction is left there
        public void JoinEdges(Vector3[] vertices)
        {
            for (var a = 0; a < _vertices.Count; a++)
            {
                var (_, placeA, placeB) = _from[a];
                // Only vertices carrying an original edge are inserted. Original vertices
                // themselves are skipped.
                if (placeA < 0) continue;
                var segment = vertices[placeB] - vertices[placeA];
                var length = segment.LengthSquared();
                if (length < 1e-12f) continue;
                // Position of the vertex along the original edge, 0 at placeA and 1 at placeB.
                var between = Vector3.Dot(_vertices[a] - vertices[placeA], segment) / length;
                for (var t = 0; t < _triangles.Count; t++)
                {
                    var triangle = _triangles[t];
                    if (triangle.A == a || triangle.B == a || triangle.C == a) continue;
                    for (var corner = 0; corner < 3; corner++)
                    {
                        var from = corner == 1 ? triangle.B : corner == 0 ? triangle.A : triangle.C;
                        var to = corner == 1 ? triangle.C : corner == 0 ? triangle.B : triangle.A;
                        if (!OnEdge(from, placeA, placeB) || !OnEdge(to, placeA, placeB)) continue;
                        var start = Vector3.Dot(_vertices[from] - vertices[placeA], segment) / length;
                        var end = Vector3.Dot(_vertices[to] - vertices[placeA], segment) / length;
                        // The vertex must fall strictly inside the triangle edge's span. Example:
                        // span 0.2–0.7 and between 0.4 split it.
                        if (between <= MathF.Min(start, end) || between >= MathF.Max(start, end)) continue;
                        Split(t, corner, a);
                        // After a split, t covers from..v and the appended triangle covers v..to,
                        // which the scan reaches later.
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// The edge pair must match in the stored order, the smaller index first as Crossing
        /// records it.
        /// </summary>
        private bool OnEdge(int vertex, int a, int b) =>
            _from[vertex].Origin == a || _from[vertex].Origin == b ||
            _from[vertex].OnA == a && _from[vertex].OnB == b;
        /// <summary>
        /// Along each line of cut, moves the loose corners of kept ground onto the nearest crossing
        /// edge of the other side, then splits the crossing edges at every corner so both sides share
        /// their vertices
        /// </summary>
        public void JoinSeams((int Axis, float Value)[] lines)
        {
            // Heights recorded in Vertex are applied first, so made ground sets the height where
            // it met kept corners.
            foreach (var (vertex, value) in _settled)
            {
                var here = _vertices[vertex];
                here.Z = value;
                _vertices[vertex] = here;
            }
            _settled.Clear();
            foreach (var (axis, value) in lines)
            {
                var shared = new List<int>();
                for (var index = 0; index < _vertices.Count; index++)
                {
                    var onLine = MathF.Abs((axis == 0 ? _vertices[index].X : _vertices[index].Y) - value) <= OnLine;
                    if (onLine) shared.Add(index);
                }
                // With fewer than three vertices on the line, no vertex can sit inside another
                // edge.
                if (shared.Count < 3) continue;
                var set = new HashSet<int>(shared);
                foreach (var index in shared)
                {
                    // Only kept, non-original vertices are moved. They snap to the height of the
                    // nearest crossing edge of the other kind.
                    if ((_sides[index] & Made) != 0 || _from[index].Origin >= 0) continue;
                    var crossings = Crossings(index, axis, set);
                    if (crossings.Count == 0) continue;
                    var nearest = crossings.MinBy(e => e.Distance);
                    var here = _vertices[index];
                    here.Z = nearest.Height;
                    _vertices[index] = here;
                }
                foreach (var index in shared)
                {
                    var crossings = Crossings(index, axis, set);
                    if (crossings.Count == 0) continue;
                    var closest = crossings.Min(e => e.Distance);
                    foreach (var (triangle, corner, distance, _) in crossings)
                    {
                        // Splits every crossing edge within 0.05 of the closest, or within the
                        // climb plus 0.01, so both sides share the vertex.
                        if (distance <= MathF.Max(closest + 0.05f, _climb + 0.01f)) Split(triangle, corner, index);
                    }
                }
            }
        }
        /// <summary>
        /// Drops degenerate, wrongly wound and duplicate triangles, then numbers the remaining
        /// vertices in first-use order. Vertices no triangle uses are left out.
        /// </summary>
        public (Vector3[] Vertices, NavTriangle[] Triangles) Finish()
        {
            var map = new Dictionary<int, int>();
            var vertices = new List<Vector3>();
            int Map(int v)
            {
                if (map.TryGetValue(v, out var local)) return local;
                map[v] = local = vertices.Count;
                vertices.Add(_vertices[v]);
                return local;
            }
            var kept = new List<NavTriangle>(_triangles.Count);
            var seen = new HashSet<(int, int, int)>();
            for (var t = 0; t < _triangles.Count; t++)
            {
                var triangle = _triangles[t];
                if (triangle.A == triangle.B || triangle.B == triangle.C || triangle.C == triangle.A) continue;
                var a = _vertices[triangle.A];
                var b = _vertices[triangle.B];
                var c = _vertices[triangle.C];
                // Triangles not kept whole must be clockwise in XY, with a cross below −1e-6.
                // Counterclockwise ones and slivers are dropped.
                if ((_made[t] & Whole) == 0 && (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y) > -1e-6f) continue;
                var ascending = new[] { triangle.A, triangle.B, triangle.C }.Order().ToArray();
                // Sorted corners as key. The middle is sum − min − max: 7, 3, 5 gives (3, 5, 7).
                if (!seen.Add((ascending[0], ascending.Sum() - ascending[0] - ascending[2], ascending[2]))) continue;
                kept.Add(triangle with { A = Map(triangle.A), B = Map(triangle.B), C = Map(triangle.C) });
            }
            return (vertices.ToArray(), kept.ToArray());
        }
        /// <summary>
        /// The edges along the line, of triangles of another kind than the vertex, that pass the
        /// vertex within reach of its height, with how far off they pass and at what height
        /// </summary>
        private List<(int Triangle, int Corner, float Distance, float Height)> Crossings(int v, int axis, HashSet<int> set)
        {
            var here = _vertices[v];
            var along = axis == 0 ? here.Y : here.X;
            var side = _sides[v];
            var found = new List<(int Triangle, int Corner, float Distance, float Height)>();
            for (var t = 0; t < _triangles.Count; t++)
            {
                var triangle = _triangles[t];
                // A triangle is considered only when the vertex has a Kept or Made bit the
                // triangle lacks. For example, a Kept vertex and a Made triangle give 1 & ~2 & 3 =
                // 1.
                if ((side & ~_made[t] & (Kept | Made)) == 0 || triangle.A == v || triangle.B == v || triangle.C == v) continue;
                for (var corner = 0; corner < 3; corner++)
                {
                    var from = corner == 1 ? triangle.B : corner == 0 ? triangle.A : triangle.C;
                    var to = corner == 1 ? triangle.C : corner == 0 ? triangle.B : triangle.A;
                    if (!set.Contains(from) || !set.Contains(to)) continue;
                    var start = _vertices[from];
                    var end = _vertices[to];
                    var origin = axis == 0 ? start.Y : start.X;
                    var span = (axis == 0 ? end.Y : end.X) - origin;
                    if (MathF.Abs(span) <= 0.002f) continue;
                    var fraction = (along - origin) / span;
                    // The vertex must lie more than 0.001 inside both ends of the edge. Negative
                    // fractions fail too.
                    if (fraction * MathF.Abs(span) <= 0.001f || (1f - fraction) * MathF.Abs(span) <= 0.001f) continue;
                    var height = start.Z + (end.Z - start.Z) * fraction;
                    var distance = MathF.Abs(here.Z - height);
                    // The tolerance is the largest of the climb plus 0.01, the vertex's reach and
                    // the smaller reach of the edge's ends.
                    if (distance <= MathF.Max(_climb + 0.01f, MathF.Max(_reach[v], MathF.Min(_reach[from], _reach[to]))))
                        found.Add((t, corner, distance, height));
                    break;
                }
            }
            return found;
        }
    }
}
