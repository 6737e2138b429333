/*
 * Keeps a patch-local grid of walkable floor levels, a short list per cell, with heights stored as
 * integer steps converted through Up and Step. Rasterize samples each cell centre against a
 * triangle and adds the interpolated step through Add. Add merges floors that lie within one step
 * of each other. Zone edits use ForEachIn to get the cells and step range that a zone covers, then
 * apply Remove, SetArea or MoveNearest to them. The two records carry a patch's triangle output
 * and its build input.
 */
using System.Numerics;

namespace LANVORIO.Core.Navigation;

/// <summary>Mutable, patch-local floor grid: corners at TILE_VERTEX_SCALE, integer floor steps.</summary>
public sealed class NavFloorGrid
{
    /// <summary>
    /// Row-major, indexed j * Rect.Width + i; a cell stays null until its first Add.
    /// </summary>
    private readonly List<NavFloor>?[] _cells;
    public NavRect Rect { get; }
    public float TileWest { get; }
    public float TileSouth { get; }
    public float TileMinimumUp { get; }
    public int StepOffset { get; }

    public NavFloorGrid(NavRect rect, float tileWest, float tileSouth, float tileMinimumUp, int stepOffset)
    {
        Rect = rect;
        TileWest = tileWest;
        TileSouth = tileSouth;
        TileMinimumUp = tileMinimumUp;
        StepOffset = stepOffset;
        // A negative width or height is clamped so the grid is simply empty.
        _cells = new List<NavFloor>?[Math.Max(0, rect.Width) * Math.Max(0, rect.Height)];
    }
    /// <summary>
    /// Same placement and step mapping, but with no floors.
    /// </summary>
    public NavFloorGrid Like() => new(Rect, TileWest, TileSouth, TileMinimumUp, StepOffset);
    public float CornerX(float i) => TileWest + (Rect.X0 + i) * NavTile.CellSize;
    public float CornerY(float j) => TileSouth + (Rect.Y0 + j) * NavTile.CellSize;
    public float CentreX(int i) => TileWest + (Rect.X0 + i + 0.5f) * NavTile.CellSize;
    public float CentreY(int j) => TileSouth + (Rect.Y0 + j + 0.5f) * NavTile.CellSize;
    public float Up(int step) => TileMinimumUp + (step - StepOffset) * NavTile.CellHeight;
    /// <summary>
    /// Inverse of Up, rounded: with StepOffset 1 and up 2.4 cell heights above TileMinimumUp, Round
    /// gives 2 and the step is 3; Up(3) returns exactly 2 cell heights above.
    /// </summary>
    public int Step(float up) => (int)MathF.Round((up - TileMinimumUp) / NavTile.CellHeight) + StepOffset;

    /// <summary>
    /// Unlike Add, there is no bounds check here; an untouched cell reads as empty.
    /// </summary>
    public IReadOnlyList<NavFloor> At(int i, int j) => (IReadOnlyList<NavFloor>?)_cells[j * Rect.Width + i] ?? Array.Empty<NavFloor>();
    public bool Any => Array.Exists(_cells, c => c is { Count: > 0 });
    public int Count => _cells.Sum(c => c?.Count ?? 0);

    public void Add(int i, int j, int step, NavArea area)
    {
        // Out-of-grid cells and steps below 1 are dropped without notice.
        if (i < 0 || j < 0 || i >= Rect.Width || j >= Rect.Height || step < 1) return;
        var cell = _cells[j * Rect.Width + i] ??= new List<NavFloor>(1);
        for (var k = 0; k < cell.Count; k++)
        {
            // Only the first floor within one step is merged; the higher step wins along with its
            // area. With existing step 5, adding 6 replaces it with (6, area), while adding 4
            // leaves 5 and its old area.
            if (Math.Abs(cell[k].Step - step) > 1) continue;
            if (step > cell[k].Step) cell[k] = new NavFloor(step, area);
            return;
        }
        cell.Add(new NavFloor(step, area));
    }

    public void Remove(int i, int j, int lowStep, int highStep)
        => _cells[j * Rect.Width + i]?.RemoveAll(f => f.Step >= lowStep && f.Step <= highStep);

    /// <summary>
    /// Moves the closest floor within `within` steps onto `step`; ties keep the earliest. With
    /// within 2, floors 3 and 9, and step 5, floor 3 (distance 2) moves to 5.
    /// </summary>
    public void MoveNearest(int i, int j, int step, int within)
    {
        var cell = _cells[j * Rect.Width + i];
        if (cell is null) return;
        var best = -1;
        var bestD = within + 1;
        for (var k = 0; k < cell.Count; k++)
        {
            if (Math.Abs(cell[k].Step - step) >= bestD) continue;
            best = k;
            bestD = Math.Abs(cell[k].Step - step);
        }
        // Nothing changes when a floor already sits at `step`.
        if (best >= 0 && bestD > 0 && !cell.Exists(f => f.Step == step))
            cell[best] = cell[best] with { Step = step };
    }

    public void SetArea(int i, int j, int lowStep, int highStep, NavArea area)
    {
        var cell = _cells[j * Rect.Width + i];
        if (cell is null) return;
        for (var k = 0; k < cell.Count; k++)
            if (cell[k].Step >= lowStep && cell[k].Step <= highStep)
                cell[k] = cell[k] with { Area = area };
    }

    public void Rasterize(Vector3 a, Vector3 b, Vector3 c, NavArea area)
    {
        var minX = MathF.Min(a.X, MathF.Min(b.X, c.X));
        var maxX = MathF.Max(a.X, MathF.Max(b.X, c.X));
        var minY = MathF.Min(a.Y, MathF.Min(b.Y, c.Y));
        var maxY = MathF.Max(a.Y, MathF.Max(b.Y, c.Y));
        // The range is padded one cell below and one cell above, then clamped to the grid; the
        // centre test decides each cell.
        var i0 = Math.Max(0, (int)MathF.Floor((minX - CornerX(0)) / NavTile.CellSize) - 1);
        var i1 = Math.Min(Rect.Width - 1, (int)MathF.Ceiling((maxX - CornerX(0)) / NavTile.CellSize));
        var j0 = Math.Max(0, (int)MathF.Floor((minY - CornerY(0)) / NavTile.CellSize) - 1);
        var j1 = Math.Min(Rect.Height - 1, (int)MathF.Ceiling((maxY - CornerY(0)) / NavTile.CellSize));
        // Twice the signed area; near-zero (degenerate) triangles rasterize nothing.
        var det = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
        if (MathF.Abs(det) < 1e-9f) return;
        for (var j = j0; j <= j1; j++)
            for (var i = i0; i <= i1; i++)
            {
                var x = CentreX(i);
                var y = CentreY(j);
                var wa = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / det;
                var wb = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / det;
                var wc = 1 - wa - wb;
                // The small tolerance lets centres on a shared edge count for both triangles, and
                // Add then merges the duplicate.
                if (wa < -1e-4f || wb < -1e-4f || wc < -1e-4f) continue;
                // The height is interpolated at the cell centre, not at the triangle's vertices.
                Add(i, j, Step(a.Z * wa + b.Z * wb + c.Z * wc), area);
            }
    }

    public void ForEachIn(NavZone zone, Action<int, int, int, int> cell)
    {
        var (b0, b1) = zone.FlatBounds();
        var i0 = Math.Max(0, (int)MathF.Floor((b0.X - CornerX(0)) / NavTile.CellSize) - 1);
        var i1 = Math.Min(Rect.Width - 1, (int)MathF.Ceiling((b1.X - CornerX(0)) / NavTile.CellSize));
        var j0 = Math.Max(0, (int)MathF.Floor((b0.Y - CornerY(0)) / NavTile.CellSize) - 1);
        var j1 = Math.Min(Rect.Height - 1, (int)MathF.Ceiling((b1.Y - CornerY(0)) / NavTile.CellSize));
        // A Bottom 2.5 cell heights up gives Ceiling(2.0) = 2, and a Top 4.5 up gives Floor(5.0) =
        // 5 on the next line, so the range [2, 5] is inclusive at both half-step boundaries.
        var low = (int)MathF.Ceiling((zone.Bottom - TileMinimumUp) / NavTile.CellHeight - 0.5f) + StepOffset;
        var high = (int)MathF.Floor((zone.Top - TileMinimumUp) / NavTile.CellHeight + 0.5f) + StepOffset;
        for (var j = j0; j <= j1; j++)
            for (var i = i0; i <= i1; i++)
                if (zone.ContainsFlat(CentreX(i), CentreY(j))) cell(i, j, low, high);
    }
}

public sealed record NavPatchMesh(
    List<(float X, float Y, int Up)> Vertices,
    List<(int A, int B, int C, NavArea Area)> Triangles);

public sealed record NavPatchInput(
    int X, int Y,               // navmesh tile coordinates
    NavAgentSettings Agent,
    NavTile? Original,
    float MinimumUp,
    float MaximumUp,
    IReadOnlyList<NavZone> Zones);
