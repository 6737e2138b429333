using System.Threading;

namespace LANVORIO.Core.Terrain;

/// <summary>Supplies base terrain patches.</summary>
public interface ITerrainSource
{
    /// <summary>
    /// Cancellation defaults to none, so callers may omit it.
    /// </summary>
    TerrainBase Read(TerrainCell cell, CancellationToken cancellation = default);
}

public enum TerrainBrushKind
{
    // The names other parts use stand beside their twins, placed so that ToString still gives the Core name.
    Raise=0,
    Height = Raise,
    Lower,
    Smooth,
    Flatten,
    Plateau = Flatten,
    Mountain,
    Add = Mountain,
    Roughen,
    Hole,
    Paint,
    Restore,
    Terrace,
    Erode,
    Ramp,
    ClearPlants,
}
