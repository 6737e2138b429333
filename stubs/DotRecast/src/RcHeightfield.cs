// Stand-in for DotRecast (not served): a plain voxel heightfield with the rasterisation and span filters
// RecastMesher calls. Columns hold solid spans [smin, smax) in height cells; a span's area is 0 when it
// cannot be walked on. Written from the mesher's use, not from the library.
using DotRecast.Core;
using DotRecast.Core.Numerics;

namespace DotRecast.Recast;

public sealed class RcHeightfield
{
    internal readonly int width;
    internal readonly int height;
    internal readonly RcVec3f bmin;
    internal readonly RcVec3f bmax;
    internal readonly float cs;
    internal readonly float ch;
    internal readonly int borderSize;
    /// <summary>Spans of each column (x + z * width), sorted upwards.</summary>
    internal readonly List<RcSpan>[] columns;

    public RcHeightfield(int width, int height, RcVec3f bmin, RcVec3f bmax, float cs, float ch, int borderSize)
    {
        this.width = width;
        this.height = height;
        this.bmin = bmin;
        this.bmax = bmax;
        this.cs = cs;
        this.ch = ch;
        this.borderSize = borderSize;
        columns = new List<RcSpan>[width * height];
        for (int i = 0; i < columns.Length; i++) columns[i] = new List<RcSpan>();
    }

    /// <summary>Height cells the field covers; span tops past it are cut.</summary>
    internal int Cells => Math.Max(1, (int)MathF.Ceiling((bmax.Y - bmin.Y) / ch));
}

internal sealed class RcSpan
{
    public int smin;
    public int smax;
    public int area;
}

public static class RcRasterizations
{
    /// <summary>
    /// Adds a solid span to a column. Spans that overlap or touch it merge into one; when the merged tops lie
    /// within <paramref name="flagMergeThreshold"/> cells the more walkable (higher) area wins, else the area of
    /// the higher top.
    /// </summary>
    public static void AddSpan(RcHeightfield hf, int x, int z, int smin, int smax, int area, int flagMergeThreshold)
    {
        if (x < 0 || z < 0 || x >= hf.width || z >= hf.height || smax <= smin) return;
        var column = hf.columns[x + z * hf.width];
        var span = new RcSpan { smin = smin, smax = smax, area = area };
        for (int i = 0; i < column.Count; i++)
        {
            var other = column[i];
            if (other.smin > span.smax || other.smax < span.smin) continue;
            if (Math.Abs(other.smax - span.smax) <= flagMergeThreshold) span.area = Math.Max(span.area, other.area);
            else if (other.smax > span.smax) span.area = other.area;
            span.smin = Math.Min(span.smin, other.smin);
            span.smax = Math.Max(span.smax, other.smax);
            column.RemoveAt(i--);
        }
        int at = column.FindIndex(s => s.smin > span.smin);
        column.Insert(at < 0 ? column.Count : at, span);
    }

    /// <summary>
    /// Rasterises triangles (vertex xyz triples, y up) into the heightfield: each column the triangle touches gets
    /// a span from the lowest to the highest point of the triangle inside that column, rounded to height cells,
    /// with the triangle's area.
    /// </summary>
    public static void RasterizeTriangles(RcContext context, float[] verts, int[] tris, int[] areas, int nt,
        RcHeightfield hf, int flagMergeThreshold)
    {
        var polygon = new List<(float X, float Y, float Z)>(9);
        var clipped = new List<(float X, float Y, float Z)>(9);
        int cells = hf.Cells;
        for (int t = 0; t < nt; t++)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            for (int c = 0; c < 3; c++)
            {
                int v = tris[t * 3 + c] * 3;
                minX = MathF.Min(minX, verts[v]);
                maxX = MathF.Max(maxX, verts[v]);
                minZ = MathF.Min(minZ, verts[v + 2]);
                maxZ = MathF.Max(maxZ, verts[v + 2]);
            }
            bool flat = Area(tris, verts, t) > 1e-9f;
            int x0 = Math.Max(0, (int)MathF.Floor((minX - hf.bmin.X) / hf.cs));
            int x1 = Math.Min(hf.width - 1, (int)MathF.Floor((maxX - hf.bmin.X) / hf.cs));
            int z0 = Math.Max(0, (int)MathF.Floor((minZ - hf.bmin.Z) / hf.cs));
            int z1 = Math.Min(hf.height - 1, (int)MathF.Floor((maxZ - hf.bmin.Z) / hf.cs));
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    polygon.Clear();
                    for (int c = 0; c < 3; c++)
                    {
                        int v = tris[t * 3 + c] * 3;
                        polygon.Add((verts[v], verts[v + 1], verts[v + 2]));
                    }
                    float left = hf.bmin.X + x * hf.cs, back = hf.bmin.Z + z * hf.cs;
                    Clip(polygon, clipped, p => p.X - left, 0);
                    Clip(clipped, polygon, p => left + hf.cs - p.X, 0);
                    Clip(polygon, clipped, p => p.Z - back, 2);
                    Clip(clipped, polygon, p => back + hf.cs - p.Z, 2);
                    // A triangle that only touches the column's edge covers none of it; walls, which have no
                    // area from above, still fill every column they pass through.
                    if (polygon.Count == 0 || flat && PlanArea(polygon) < 1e-9f) continue;
                    float low = float.MaxValue, high = float.MinValue;
                    foreach (var p in polygon)
                    {
                        low = MathF.Min(low, p.Y - hf.bmin.Y);
                        high = MathF.Max(high, p.Y - hf.bmin.Y);
                    }
                    if (high < 0 || low > cells * hf.ch) continue;
                    // A flat surface at a whole cell boundary tops its span at that boundary, one cell thick.
                    int top = Math.Clamp((int)MathF.Round(high / hf.ch), 1, cells);
                    int bottom = Math.Clamp((int)MathF.Round(low / hf.ch) - 1, 0, top - 1);
                    AddSpan(hf, x, z, bottom, top, areas[t], flagMergeThreshold);
                }
        }
    }

    private static float Area(int[] tris, float[] verts, int t)
    {
        int a = tris[t * 3] * 3, b = tris[t * 3 + 1] * 3, c = tris[t * 3 + 2] * 3;
        return MathF.Abs((verts[b] - verts[a]) * (verts[c + 2] - verts[a + 2]) - (verts[c] - verts[a]) * (verts[b + 2] - verts[a + 2])) * 0.5f;
    }

    private static float PlanArea(List<(float X, float Y, float Z)> polygon)
    {
        float twice = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var (a, b) = (polygon[i], polygon[(i + 1) % polygon.Count]);
            twice += a.X * b.Z - b.X * a.Z;
        }
        return MathF.Abs(twice) * 0.5f;
    }

    /// <summary>Keeps the part of a polygon where <paramref name="inside"/> is not negative.</summary>
    private static void Clip(List<(float X, float Y, float Z)> input, List<(float X, float Y, float Z)> output,
        Func<(float X, float Y, float Z), float> inside, int axis)
    {
        output.Clear();
        for (int i = 0; i < input.Count; i++)
        {
            var a = input[i];
            var b = input[(i + 1) % input.Count];
            float da = inside(a), db = inside(b);
            if (da >= 0) output.Add(a);
            if ((da >= 0) != (db >= 0))
            {
                float s = da / (da - db);
                output.Add((a.X + (b.X - a.X) * s, a.Y + (b.Y - a.Y) * s, a.Z + (b.Z - a.Z) * s));
            }
        }
    }
}

public static class RcFilters
{
    /// <summary>An unwalkable span whose top is at most <paramref name="walkableClimb"/> above a walkable span
    /// right below it becomes walkable with that span's area (kerbs, steps).</summary>
    public static void FilterLowHangingWalkableObstacles(RcContext context, int walkableClimb, RcHeightfield hf)
    {
        foreach (var column in hf.columns)
        {
            int belowArea = 0, belowTop = 0;
            foreach (var span in column)
            {
                int area = span.area;
                if (area == 0 && belowArea != 0 && span.smax - belowTop <= walkableClimb) span.area = belowArea;
                belowArea = area;
                belowTop = span.smax;
            }
        }
    }

    /// <summary>A walkable span drops more than <paramref name="walkableClimb"/> to a neighbouring column it can
    /// pass into (or the neighbour lies outside the field) is a ledge and becomes unwalkable.</summary>
    public static void FilterLedgeSpans(RcContext context, int walkableHeight, int walkableClimb, RcHeightfield hf)
    {
        var ledges = new List<RcSpan>();
        for (int z = 0; z < hf.height; z++)
            for (int x = 0; x < hf.width; x++)
            {
                var column = hf.columns[x + z * hf.width];
                for (int i = 0; i < column.Count; i++)
                {
                    var span = column[i];
                    if (span.area == 0) continue;
                    int floor = span.smax;
                    int ceiling = i + 1 < column.Count ? column[i + 1].smin : int.MaxValue;
                    foreach (var (dx, dz) in Directions)
                    {
                        int nx = x + dx, nz = z + dz;
                        if (nx < 0 || nz < 0 || nx >= hf.width || nz >= hf.height) { ledges.Add(span); break; }
                        if (Drop(hf.columns[nx + nz * hf.width], floor, ceiling, walkableHeight) > walkableClimb)
                        {
                            ledges.Add(span);
                            break;
                        }
                    }
                }
            }
        foreach (var span in ledges) span.area = 0;
    }

    /// <summary>The deepest drop from <paramref name="floor"/> to a floor of the column that leaves room to pass.
    /// Open space down to the column's bottom counts as an endless drop.</summary>
    private static int Drop(List<RcSpan> column, int floor, int ceiling, int walkableHeight)
    {
        int drop = int.MinValue;
        int below = int.MinValue;
        for (int i = 0; i <= column.Count; i++)
        {
            int top = i < column.Count ? column[i].smin : int.MaxValue;
            if (Math.Min(ceiling, top) - Math.Max(floor, below) >= walkableHeight)
                drop = Math.Max(drop, below == int.MinValue ? int.MaxValue : floor - below);
            if (i < column.Count) below = column[i].smax;
        }
        return drop;
    }

    /// <summary>A walkable span with less than <paramref name="walkableHeight"/> cells of room above it becomes
    /// unwalkable.</summary>
    public static void FilterWalkableLowHeightSpans(RcContext context, int walkableHeight, RcHeightfield hf)
    {
        foreach (var column in hf.columns)
            for (int i = 0; i + 1 < column.Count; i++)
                if (column[i + 1].smin - column[i].smax < walkableHeight) column[i].area = 0;
    }

    internal static readonly (int X, int Z)[] Directions = [(-1, 0), (0, 1), (1, 0), (0, -1)];
}
