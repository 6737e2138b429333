/*
 * Plain records describing a terrain export: one node deletion within a sector, and the export's
 * counts and notes.
 */
namespace LANVORIO.Formats.Terrain;

public sealed record ExtraNodeDeletion(string SectorPath, int ExpectedNodes, int Placement, string NodeType);

public sealed record TerrainExportSummary(
    int Cells, int Collisions, int CellsWithoutCollision, int SculptedCells, int PaintedCells, int CutCells, string[] Notes)
{
    /// <summary>
    /// Init-only, so each of these counts stays zero unless set when built.
    /// </summary>
    public int Proxies { get; init; }
    public int PlantNodes { get; init; }
    public int PlantsMoved { get; init; }
    public int PlantsRemoved { get; init; }
}
