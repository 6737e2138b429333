// Stand-in for DotRecast (not served): outlines, polygon mesh and detail mesh of the regions, as RecastMesher
// reads them. Each region is covered by rectangles of spans that share one floor height; every rectangle becomes
// two triangle polygons with the region's area, and the detail mesh of a polygon is that triangle itself.
// Written from the mesher's use, not from the library.
using DotRecast.Core;
using DotRecast.Core.Numerics;

namespace DotRecast.Recast;

public sealed class RcContour
{
    internal int area;
    /// <summary>Cell rectangles [x0, x1) x [z0, z1) with their floor, in field cells.</summary>
    internal readonly List<(int X0, int Z0, int X1, int Z1, int Y)> rects = new();
}

public sealed class RcContourSet
{
    public List<RcContour> conts = new();
    internal RcVec3f bmin;
    internal float cs;
    internal float ch;
    internal int borderSize;
}

public static class RcContours
{
    /// <summary>
    /// Outlines each region as the fewest greedy rectangles of equal floor height. The outline is exact on the
    /// cell grid, so there is no simplification error or edge length to honour.
    /// </summary>
    public static RcContourSet BuildContours(RcContext context, RcCompactHeightfield chf, float maxError, int maxEdgeLen, int buildFlags)
    {
        var set = new RcContourSet { bmin = chf.bmin, cs = chf.cs, ch = chf.ch, borderSize = chf.borderSize };
        var cellsOf = new SortedDictionary<int, HashSet<(int X, int Z, int Y)>>();
        var areaOf = new Dictionary<int, int>();
        for (int z = 0; z < chf.height; z++)
            for (int x = 0; x < chf.width; x++)
            {
                var cell = chf.cells[x + z * chf.width];
                for (int s = cell.index; s < cell.index + cell.count; s++)
                {
                    int reg = chf.spans[s].reg;
                    if (reg == 0 || chf.areas[s] == 0) continue;
                    if (!cellsOf.TryGetValue(reg, out var cells)) cellsOf[reg] = cells = new();
                    cells.Add((x, z, chf.spans[s].y));
                    areaOf[reg] = chf.areas[s];
                }
            }

        foreach (var (reg, cells) in cellsOf)
        {
            var contour = new RcContour { area = areaOf[reg] };
            foreach (var start in cells.OrderBy(c => c.Y).ThenBy(c => c.Z).ThenBy(c => c.X).ToList())
            {
                if (!cells.Contains(start)) continue;
                int x1 = start.X + 1;
                while (cells.Contains((x1, start.Z, start.Y))) x1++;
                int z1 = start.Z + 1;
                while (Enumerable.Range(start.X, x1 - start.X).All(x => cells.Contains((x, z1, start.Y)))) z1++;
                for (int z = start.Z; z < z1; z++)
                    for (int x = start.X; x < x1; x++) cells.Remove((x, z, start.Y));
                contour.rects.Add((start.X, start.Z, x1, z1, start.Y));
            }
            set.conts.Add(contour);
        }
        return set;
    }
}

public sealed class RcPolyMesh
{
    public int npolys;
    public int[] areas = [];
    public RcVec3f bmin;
    internal float cs;
    internal float ch;
    /// <summary>Corners of each triangle polygon as (x, y, z) in cells, the border taken off x and z.</summary>
    internal readonly List<(int X, int Y, int Z)[]> polys = new();
}

public static class RcMeshs
{
    /// <summary>Splits every outline rectangle into two triangles, each a polygon with the region's area.</summary>
    public static RcPolyMesh BuildPolyMesh(RcContext context, RcContourSet cset, int nvp)
    {
        var mesh = new RcPolyMesh { bmin = cset.bmin, cs = cset.cs, ch = cset.ch };
        var areas = new List<int>();
        int b = cset.borderSize;
        foreach (var contour in cset.conts)
            foreach (var (x0, z0, x1, z1, y) in contour.rects)
            {
                mesh.polys.Add([(x0 - b, y, z0 - b), (x0 - b, y, z1 - b), (x1 - b, y, z1 - b)]);
                mesh.polys.Add([(x0 - b, y, z0 - b), (x1 - b, y, z1 - b), (x1 - b, y, z0 - b)]);
                areas.Add(contour.area);
                areas.Add(contour.area);
            }
        mesh.areas = areas.ToArray();
        mesh.npolys = mesh.polys.Count;
        return mesh;
    }
}

public sealed class RcPolyMeshDetail
{
    public int nmeshes;
    /// <summary>Per polygon: first vertex, vertex count, first triangle, triangle count.</summary>
    public int[] meshes = [];
    public float[] verts = [];
    /// <summary>Per triangle: three vertex indices local to its polygon, then flags.</summary>
    public int[] tris = [];
}

public static class RcMeshDetails
{
    /// <summary>
    /// The polygons are flat triangles on their floors, so each polygon's detail mesh is the polygon itself, in
    /// world units. A vertex sits one height cell above the floor's span top, the first free cell.
    /// </summary>
    public static RcPolyMeshDetail BuildPolyMeshDetail(RcContext context, RcPolyMesh mesh, RcCompactHeightfield chf,
        float sampleDist, float sampleMaxError)
    {
        var detail = new RcPolyMeshDetail
        {
            nmeshes = mesh.npolys,
            meshes = new int[mesh.npolys * 4],
            verts = new float[mesh.npolys * 9],
            tris = new int[mesh.npolys * 4],
        };
        for (int p = 0; p < mesh.npolys; p++)
        {
            detail.meshes[p * 4] = p * 3;
            detail.meshes[p * 4 + 1] = 3;
            detail.meshes[p * 4 + 2] = p;
            detail.meshes[p * 4 + 3] = 1;
            for (int c = 0; c < 3; c++)
            {
                var (x, y, z) = mesh.polys[p][c];
                detail.verts[p * 9 + c * 3] = mesh.bmin.X + x * mesh.cs;
                detail.verts[p * 9 + c * 3 + 1] = mesh.bmin.Y + (y + 1) * mesh.ch;
                detail.verts[p * 9 + c * 3 + 2] = mesh.bmin.Z + z * mesh.cs;
                detail.tris[p * 4 + c] = c;
            }
        }
        return detail;
    }
}
