using System.Numerics;
using DotRecast.Core;
using DotRecast.Core.Numerics;
using DotRecast.Recast;
using LANVORIO.Core.Navigation;

namespace LANVORIO.Formats.Navigation;

/// <summary>
/// Generates walkable floors from collision geometry through DotRecast's Recast pipeline:
/// rasterise triangles into a voxel heightfield, filter spans the agent can stand in (low hangs,
/// ledges, clearance) and measure their heights. Also turns floor grids into triangle patch meshes.
/// </summary>
public sealed class RecastMesher : INavMesher
{
    // One 0.1 m cell is the graph resolution; heights step in 0.3 m.
    private const int Border = 6;
    private const float Cell = 0.1f;
    private const float Step = 0.3f;

    public float SlopeDegrees { get; init; } = 48f;
    public float OutlineError { get; init; } = 1.3f;
    public int LongestEdge { get; init; } = 120;
    public float HeightError { get; init; } = 0.45f;
    public float SampleDistance { get; init; } = 2.4f;

    // Recast expresses agent extents in cells for its own grid, not the nav voxel grid: x/z in
    // 0.1 m cells, y in 0.3 m heightfield cells. The small margin keeps a height that lands
    // within floating-point error of a cell boundary from counting an extra cell.
    private static int HeightCells(NavAgentSettings agent) => (int)MathF.Ceiling(agent.Height / Step - 0.001f);
    /// <summary>
    /// Climb floors while height ceils, so 0.9 m climb gives 3 cells and 1.8 m height gives 6, and
    /// an agent never gets more climb or less clearance than asked.
    /// </summary>
    private static int ClimbCells(NavAgentSettings agent) => (int)MathF.Floor(agent.Climb / Step + 0.001f);

    public NavPatchMesh Mesh(NavFloorGrid floors, NavAgentSettings agent)
    {
        var mesh = new NavPatchMesh(new List<(float, float, int)>(), new List<(int, int, int, NavArea)>());
        int width = floors.Rect.Width + 2 * Border;
        int height = floors.Rect.Height + 2 * Border;
        // Width and height are computed first but are unused when the rect is empty, so the early
        // return still gives an empty mesh.
        if (floors.Rect.IsEmpty) return mesh;

        // The heightfield's y range must cover every floor or rasterisation drops spans outside it.
        int top = 1;
        for (int y = 0; y < floors.Rect.Height; y++)
        {
            for (int x = 0; x < floors.Rect.Width; x++)
            {
                foreach (var floor in floors.At(x, y)) top = Math.Max(top, floor.Step);
            }
        }

        var context = new RcContext();
        var field = new RcHeightfield(
            width, height,
            new RcVec3f(0, 0, 0), new RcVec3f(width * Cell, (top + 2) * Step, height * Cell),
            Cell, Step, Border);
        int climb = ClimbCells(agent);
        for (int y = 0; y < height; y++)
        {
            // Clamping into the grid repeats edge floors across the Border so region building does
            // not treat the real edge as an outer wall.
            int cy = Math.Clamp(y - Border, 0, floors.Rect.Height - 1);
            for (int x = 0; x < width; x++)
            {
                foreach (NavFloor floor in floors.At(Math.Clamp(x - Border, 0, floors.Rect.Width - 1), cy))
                {
                    // Floors are standable, not volumetric - each becomes a one-step span, and
                    // the border repeats the floors of the nearest edge cell.
                    RcRasterizations.AddSpan(field, x, y, floor.Step - 1, floor.Step, (int)floor.Area, climb);
                }
            }
        }

        RcCompactHeightfield compact = RcCompacts.BuildCompactHeightfield(
            context, HeightCells(agent), climb, field);
        if (compact.spanCount == 0) return mesh;

        RcRegions.BuildDistanceField(context, compact);
        // Regions smaller than 2 cells are dropped and those under 400 are merged into neighbours.
        RcRegions.BuildRegions(context, compact, 2, 400);
        RcContourSet contours = RcContours.BuildContours(context, compact, OutlineError, LongestEdge, 1);
        if (contours.conts.Count == 0) return mesh;

        RcPolyMesh polygons = RcMeshs.BuildPolyMesh(context, contours, 3);
        if (polygons.npolys == 0) return mesh;

        // Detail triangles sample the compact heightfield, so they stay on the floors themselves
        // rather than the convex polygons above them.
        RcPolyMeshDetail detail = RcMeshDetails.BuildPolyMeshDetail(
            context, polygons, compact, SampleDistance, HeightError);

        var known = new Dictionary<(int, int, int), int>();
        int Vertex(int index)
        {
            float x = (detail.verts[index * 3] - polygons.bmin.X) / Cell;
            float y = (detail.verts[index * 3 + 2] - polygons.bmin.Z) / Cell;
            // Subtracting one undoes the span top sitting at floor.Step, so the vertex gets the
            // floor's own step; a span 4..5 rounds to 5 and yields step 4.
            int step = (int)MathF.Round((detail.verts[index * 3 + 1] - polygons.bmin.Y) / Step) - 1;
            // Snap float error back to whole cells - colinear contour simplification otherwise
            // lands split triangles a hair apart along a plane that is really one edge.
            if (MathF.Abs(x - MathF.Round(x)) < 0.002f) x = MathF.Round(x);
            if (MathF.Abs(y - MathF.Round(y)) < 0.002f) y = MathF.Round(y);
            // Keys in thousandths of a cell merge detail vertices shared between polygons, so
            // neighbouring triangles reference the same index.
            var key = ((int)MathF.Round(x * 1000), (int)MathF.Round(y * 1000), step);
            if (!known.TryGetValue(key, out int vertex))
            {
                known[key] = vertex = mesh.Vertices.Count;
                mesh.Vertices.Add((x, y, step));
            }
            return vertex;
        }

        // Both counts bound the loop, since polygon areas are indexed by the same p as the detail
        // meshes.
        for (int p = 0; p < detail.nmeshes && p < polygons.npolys; p++)
        {
            if (polygons.areas[p] == 0) continue;       // non-walkable: unmarked spans are null regions
            int vertexBase = detail.meshes[p * 4];
            int triangleBase = detail.meshes[p * 4 + 2];
            int triangleCount = detail.meshes[p * 4 + 3];
            for (int t = triangleBase; t < triangleBase + triangleCount; t++)
            {
                int a = Vertex(vertexBase + detail.tris[t * 4]);
                int b = Vertex(vertexBase + detail.tris[t * 4 + 1]);
                int c = Vertex(vertexBase + detail.tris[t * 4 + 2]);
                // Snapping can collapse two corners onto one vertex; such triangles have no area
                // and are dropped.
                if (a != b && b != c && c != a)
                    mesh.Triangles.Add((a, b, c, (NavArea)(byte)polygons.areas[p]));
            }
        }
        return mesh;
    }

    /// <summary>
    /// Fills the inside of a closed mesh as solid, non-walkable spans from its lowest to its
    /// highest surface in each column, so the Recast filters that follow treat it as an obstacle.
    /// </summary>
    private static void Fill(RcHeightfield field, float[] vertices, int[] indices, int first, int count,
        int width, int height, int climb)
    {
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = first; i < first + count; i++)
            for (int c = 0; c < 3; c++)
            {
                int v = indices[i * 3 + c] * 3;
                minX = MathF.Min(minX, vertices[v]);
                maxX = MathF.Max(maxX, vertices[v]);
                minY = MathF.Min(minY, vertices[v + 2]);
                maxY = MathF.Max(maxY, vertices[v + 2]);
            }

        int x0 = Math.Max(0, (int)MathF.Floor(minX / Cell));
        int x1 = Math.Min(width - 1, (int)MathF.Floor(maxX / Cell));
        int z0 = Math.Max(0, (int)MathF.Floor(minY / Cell));
        int z1 = Math.Min(height - 1, (int)MathF.Floor(maxY / Cell));
        if (x1 < x0 || z1 < z0) return;

        int cols = x1 - x0 + 1;
        int rows = z1 - z0 + 1;
        var low = new float[cols * rows];
        var high = new float[cols * rows];
        Array.Fill(low, float.MaxValue);
        Array.Fill(high, float.MinValue);

        for (int i = first; i < first + count; i++)
        {
            int a = indices[i * 3] * 3, b = indices[i * 3 + 1] * 3, c = indices[i * 3 + 2] * 3;
            float ax = vertices[a], ay = vertices[a + 1], az = vertices[a + 2];
            float bx = vertices[b], by = vertices[b + 1], bz = vertices[b + 2];
            float cx = vertices[c], cy = vertices[c + 1], cz = vertices[c + 2];
            float denominator = (bz - cz) * (ax - cx) + (cx - bx) * (az - cz);
            // A zero barycentric denominator means the triangle is edge-on in plan view; it covers
            // no column centre and would divide by zero.
            if (MathF.Abs(denominator) < 1e-9f) continue;

            int tx0 = Math.Max(x0, (int)MathF.Floor(MathF.Min(ax, MathF.Min(bx, cx)) / Cell));
            int tx1 = Math.Min(x1, (int)MathF.Floor(MathF.Max(ax, MathF.Max(bx, cx)) / Cell));
            int tz0 = Math.Max(z0, (int)MathF.Floor(MathF.Min(az, MathF.Min(bz, cz)) / Cell));
            int tz1 = Math.Min(z1, (int)MathF.Floor(MathF.Max(az, MathF.Max(bz, cz)) / Cell));

            for (int iz = tz0; iz <= tz1; iz++)
                for (int ix = tx0; ix <= tx1; ix++)
                {
                    // Each column is sampled at its centre, so a triangle counts only where it
                    // covers the middle of a 0.1 m cell.
                    float px = (ix + 0.5f) * Cell, pz = (iz + 0.5f) * Cell;
                    float a2 = ((bz - cz) * (px - cx) + (cx - bx) * (pz - cz)) / denominator;
                    float b2 = ((cz - az) * (px - cx) + (ax - cx) * (pz - cz)) / denominator;
                    float c2 = 1 - a2 - b2;
                    // The small negative tolerance keeps column centres that sit exactly on a
                    // shared edge from being missed by both neighbouring triangles.
                    if (a2 < -1e-4f || b2 < -1e-4f || c2 < -1e-4f) continue;
                    float surface = ay * a2 + by * b2 + cy * c2;
                    int cell = (iz - z0) * cols + (ix - x0);
                    low[cell] = MathF.Min(low[cell], surface);
                    high[cell] = MathF.Max(high[cell], surface);
                }
        }

        for (int iz = 0; iz < rows; iz++)
            for (int ix = 0; ix < cols; ix++)
            {
                int cell = iz * cols + ix;
                // Columns thinner than one height step are left to the surface rasterisation
                // alone, since a fill there would add no full cell.
                if (high[cell] - low[cell] < Step) continue;
                int from = Math.Max(0, (int)MathF.Floor(low[cell] / Step));
                // 1048575 is the largest value the clamp allows for a span's top, so very tall
                // solids are cut off rather than overflowing.
                int to = Math.Min(1048575, (int)MathF.Ceiling(high[cell] / Step));
                if (to <= from) continue;
                // Area 0 is Recast's null area: the solid blocks space but is never walkable itself.
                RcRasterizations.AddSpan(field, x0 + ix, z0 + iz, from, to, 0, climb);
            }
    }

    public NavFloorGrid Generate(NavFloorGrid like, NavGeometry geometry, NavAgentSettings agent, float bottom, float top)
    {
        var result = new NavFloorGrid(
            new NavRect(like.Rect.X0 - 2, like.Rect.Y0 - 2, like.Rect.X1 + 2, like.Rect.Y1 + 2),
            like.TileWest, like.TileSouth, like.TileMinimumUp, like.StepOffset);

        int triangles = geometry.TriangleCount;
        if (triangles == 0 || like.Rect.IsEmpty) return result;

        // The border is the erosion radius in cells plus three, so erosion and ledge filtering
        // near the grid edge see geometry beyond it; a 0.35 m radius gives 4 + 3 = 7 cells.
        int border = (int)MathF.Ceiling(agent.Radius / Cell - 1e-3f) + 3;
        int width = like.Rect.Width + 2 * border;
        int height = like.Rect.Height + 2 * border;
        float originX = like.CornerX(0) - border * Cell;
        float originZ = like.CornerY(0) - border * Cell;
        float y0 = like.Up(0);

        // Y-up world with the grid's own base as the heightfield's zero plane.
        var vertices = new float[geometry.Vertices.Length * 3];
        for (int i = 0; i < geometry.Vertices.Length; i++)
        {
            Vector3 v = geometry.Vertices[i];
            vertices[i * 3] = v.X - originX;
            // World Z becomes Recast's Y-up axis and world Y becomes Recast's Z, shifted so the
            // padded grid corner is the origin.
            vertices[i * 3 + 1] = v.Z - y0;
            vertices[i * 3 + 2] = v.Y - originZ;
        }

        // Cloned because winding is flipped in place below and the geometry's own indices must
        // stay untouched.
        int[] indices = (int[])geometry.Indices.Clone();
        var areas = new int[triangles];
        float slope = MathF.Cos(SlopeDegrees * MathF.PI / 180f);
        for (int t = 0; t < triangles; t++)
        {
            int i0 = indices[t * 3] * 3, i1 = indices[t * 3 + 1] * 3, i2 = indices[t * 3 + 2] * 3;
            float ux = vertices[i1] - vertices[i0], uy = vertices[i1 + 1] - vertices[i0 + 1];
            float uz = vertices[i1 + 2] - vertices[i0 + 2];
            float vx = vertices[i2] - vertices[i0], vy = vertices[i2 + 1] - vertices[i0 + 1];
            float vz = vertices[i2 + 2] - vertices[i0 + 2];
            float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            float length = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
            // Degenerate triangles have no normal and keep area 0, so they can still block space
            // but never become floor.
            if (length < 1e-9f) continue;
            // Recast treats only upward-facing triangles as floors, so a downward normal is
            // flipped by swapping two indices; the slope test then sees the absolute tilt and
            // winding no longer decides walkability.
            if (ny < 0) { (indices[t * 3 + 1], indices[t * 3 + 2]) = (indices[t * 3 + 2], indices[t * 3 + 1]); ny = -ny; }
            // ny / length is the cosine of the tilt from vertical; at the default 48 degrees,
            // slope is about 0.669, so steeper triangles keep area 0 and are rasterised as
            // non-walkable.
            if (ny / length >= slope) areas[t] = (byte)geometry.Areas[t];
        }

        var context = new RcContext();
        // Three metres above the higher of top and bottom plus the agent height leaves room for
        // clearance spans over the highest floor; the range is measured from y0, the grid's own
        // base.
        float ceiling = Math.Max(top, bottom) + agent.Height + 3 - y0;
        var field = new RcHeightfield(
            width, height,
            new RcVec3f(0, 0, 0), new RcVec3f(width * Cell, ceiling, height * Cell),
            Cell, Step, 0);

        int climb = ClimbCells(agent);
        int heightCells = HeightCells(agent);
        RcRasterizations.RasterizeTriangles(context, vertices, indices, areas, triangles, field, climb);

        // Solids are filled after the surface pass so their null spans merge with the rasterised
        // shell before the filters run.
        foreach ((int first, int count) in geometry.Solids)
            Fill(field, vertices, indices, first, count, width, height, climb);

        // The filter order follows Recast: low hangs first, then ledges, then low clearance, each
        // working on the spans the previous step left.
        RcFilters.FilterLowHangingWalkableObstacles(context, climb, field);
        RcFilters.FilterLedgeSpans(context, heightCells, climb, field);
        RcFilters.FilterWalkableLowHeightSpans(context, heightCells, field);

        RcCompactHeightfield compact = RcCompacts.BuildCompactHeightfield(context, heightCells, climb, field);
        if (compact.spanCount == 0) return result;
        // Uses the same radius-in-cells as the border, so erosion never reaches past the padded
        // margin into cells outside the heightfield.
        RcAreas.ErodeWalkableArea(context, (int)MathF.Ceiling(agent.Radius / Cell - 1e-3f), compact);

        // Reads two cells past every side of the input rect, matching the result grid that was
        // widened by two, so x + 2 and y + 2 map -2 to index 0.
        for (int y = -2; y < like.Rect.Height + 2; y++)
            for (int x = -2; x < like.Rect.Width + 2; x++)
            {
                RcCompactCell cell = compact.cells[(x + border) + (y + border) * width];
                for (int s = cell.index; s < cell.index + cell.count; s++)
                {
                    if (compact.areas[s] == 0) continue;
                    result.Add(x + 2, y + 2, compact.spans[s].y, (NavArea)compact.areas[s]);
                }
            }

        return result;
    }
}
