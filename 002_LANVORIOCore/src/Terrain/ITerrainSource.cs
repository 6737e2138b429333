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
    Raise=0,
    Lower,
    Smooth,
    Flatten,
    Mountain,
    Roughen,
    Hole,
    Paint,
    Restore,
    Terrace,
    Erode,
    Ramp,
    ClearPlants,
    Height = Raise,
    Add = Mountain,
    Sculpt = Lower,
    Stamp = Hole,
    Plateau = Flatten,
}
