using LANVORIO.Core.Terrain;

namespace LANVORIO.Core;

/// <summary>Edits of the game's terrain.</summary>
public sealed partial class EditorDocument
{
    /// <summary>Stores sculpted cells by address (a null cell gives the game's own ground back) and
    /// moves the objects that stood on them, as one undo step.</summary>
    public void SetTerrain(IReadOnlyDictionary<string, TerrainCellData?> cells,
        IReadOnlyDictionary<string, PlacementTransform> moved, string name)
    {
        var terrain = Project.Changes.Terrain;
        foreach (var (address, cell) in cells)
            terrain = cell is null ? terrain.Remove(address) : terrain.SetItem(address, cell);
        var project = ReferenceEquals(terrain, Project.Changes.Terrain) ? Project : With(Project, c => c with { Terrain = terrain });
        Commit(Transformed(project, moved), name);
    }
}
