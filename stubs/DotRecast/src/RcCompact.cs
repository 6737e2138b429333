// Stand-in for DotRecast (not served): the compact heightfield of walkable spans, its erosion and its
// regions, as RecastMesher calls them. Written from the mesher's use, not from the library.
using DotRecast.Core;
using DotRecast.Core.Numerics;

namespace DotRecast.Recast;

public struct RcCompactCell
{
    public int index;
    public int count;
}

public struct RcCompactSpan
{
    /// <summary>Floor of the span: the top of the solid span below, in height cells.</summary>
    public int y;
    /// <summary>Free height cells above the floor.</summary>
    internal int h;
    /// <summary>Span index reached through each of the four sides, or -1.</summary>
    internal int[] con;
    /// <summary>Region id; 0 is no region.</summary>
    internal int reg;
}

public sealed class RcCompactHeightfield
{
    internal int width;
    internal int height;
    internal int borderSize;
    internal float cs;
    internal float ch;
    internal RcVec3f bmin;
    public int spanCount;
    public RcCompactCell[] cells = [];
    public RcCompactSpan[] spans = [];
    public int[] areas = [];
}

public static class RcCompacts
{
    /// <summary>
    /// Keeps the walkable spans of the heightfield, each with its floor and free height, and links every span to
    /// the neighbouring spans an agent of the given height and climb can step into.
    /// </summary>
    public static RcCompactHeightfield BuildCompactHeightfield(RcContext context, int walkableHeight, int walkableClimb, RcHeightfield hf)
    {
        var chf = new RcCompactHeightfield
        {
            width = hf.width, height = hf.height, borderSize = hf.borderSize, cs = hf.cs, ch = hf.ch, bmin = hf.bmin,
            cells = new RcCompactCell[hf.width * hf.height],
        };
        var spans = new List<RcCompactSpan>();
        var areas = new List<int>();
        for (int c = 0; c < hf.columns.Length; c++)
        {
            var column = hf.columns[c];
            chf.cells[c].index = spans.Count;
            for (int i = 0; i < column.Count; i++)
            {
                if (column[i].area == 0) continue;
                int ceiling = i + 1 < column.Count ? column[i + 1].smin : int.MaxValue;
                spans.Add(new RcCompactSpan { y = column[i].smax, h = ceiling == int.MaxValue ? int.MaxValue : ceiling - column[i].smax, con = [-1, -1, -1, -1] });
                areas.Add(column[i].area);
            }
            chf.cells[c].count = spans.Count - chf.cells[c].index;
        }
        chf.spans = spans.ToArray();
        chf.areas = areas.ToArray();
        chf.spanCount = chf.spans.Length;

        for (int z = 0; z < chf.height; z++)
            for (int x = 0; x < chf.width; x++)
            {
                var cell = chf.cells[x + z * chf.width];
                for (int s = cell.index; s < cell.index + cell.count; s++)
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = x + RcFilters.Directions[d].X, nz = z + RcFilters.Directions[d].Z;
                        if (nx < 0 || nz < 0 || nx >= chf.width || nz >= chf.height) continue;
                        var next = chf.cells[nx + nz * chf.width];
                        for (int n = next.index; n < next.index + next.count; n++)
                        {
                            long top = Math.Min((long)chf.spans[s].y + chf.spans[s].h, (long)chf.spans[n].y + chf.spans[n].h);
                            if (Math.Abs(chf.spans[n].y - chf.spans[s].y) <= walkableClimb
                                && top - Math.Max(chf.spans[s].y, chf.spans[n].y) >= walkableHeight)
                            {
                                chf.spans[s].con[d] = n;
                                break;
                            }
                        }
                    }
            }
        return chf;
    }

    /// <summary>Span steps from every span to the nearest span that lacks a neighbour on some side.</summary>
    internal static int[] EdgeDistances(RcCompactHeightfield chf)
    {
        var distance = new int[chf.spanCount];
        var queue = new Queue<int>();
        for (int s = 0; s < chf.spanCount; s++)
        {
            bool edge = Array.Exists(chf.spans[s].con, n => n < 0 || chf.areas[n] == 0) || chf.areas[s] == 0;
            distance[s] = edge ? 0 : int.MaxValue;
            if (edge) queue.Enqueue(s);
        }
        while (queue.Count > 0)
        {
            int s = queue.Dequeue();
            foreach (int n in chf.spans[s].con)
                if (n >= 0 && distance[n] == int.MaxValue)
                {
                    distance[n] = distance[s] + 1;
                    queue.Enqueue(n);
                }
        }
        return distance;
    }
}

public static class RcAreas
{
    /// <summary>Makes unwalkable every span closer than <paramref name="radius"/> span steps to an edge.</summary>
    public static void ErodeWalkableArea(RcContext context, int radius, RcCompactHeightfield chf)
    {
        var distance = RcCompacts.EdgeDistances(chf);
        for (int s = 0; s < chf.spanCount; s++)
            if (distance[s] < radius) chf.areas[s] = 0;
    }
}

public static class RcRegions
{
    /// <summary>The stand-in's regions are plain flood fills and need no distance field; nothing is stored.</summary>
    public static void BuildDistanceField(RcContext context, RcCompactHeightfield chf)
    {
    }

    /// <summary>
    /// Gives every connected group of walkable spans of one area its own region, leaving out the border cells.
    /// Groups under <paramref name="minRegionArea"/> spans get no region. A flood fill already makes each group as
    /// large as it can be, so there are no small neighbours left to merge under <paramref name="mergeRegionArea"/>.
    /// </summary>
    public static void BuildRegions(RcContext context, RcCompactHeightfield chf, int minRegionArea, int mergeRegionArea)
    {
        var column = new int[chf.spanCount];
        for (int c = 0; c < chf.cells.Length; c++)
            for (int s = chf.cells[c].index; s < chf.cells[c].index + chf.cells[c].count; s++) column[s] = c;
        bool Inside(int s)
        {
            int x = column[s] % chf.width, z = column[s] / chf.width;
            return x >= chf.borderSize && z >= chf.borderSize && x < chf.width - chf.borderSize && z < chf.height - chf.borderSize;
        }

        for (int s = 0; s < chf.spanCount; s++) chf.spans[s].reg = 0;
        int next = 1;
        var group = new List<int>();
        var stack = new Stack<int>();
        for (int start = 0; start < chf.spanCount; start++)
        {
            if (chf.spans[start].reg != 0 || chf.areas[start] == 0 || !Inside(start)) continue;
            int region = next++;
            group.Clear();
            chf.spans[start].reg = region;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int s = stack.Pop();
                group.Add(s);
                foreach (int n in chf.spans[s].con)
                    if (n >= 0 && chf.spans[n].reg == 0 && chf.areas[n] == chf.areas[s] && Inside(n))
                    {
                        chf.spans[n].reg = region;
                        stack.Push(n);
                    }
            }
            if (group.Count < minRegionArea)
                foreach (int s in group) chf.spans[s].reg = -1;
        }
        for (int s = 0; s < chf.spanCount; s++) if (chf.spans[s].reg < 0) chf.spans[s].reg = 0;
    }
}
