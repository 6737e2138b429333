using System.Numerics;

namespace LANVORIO.Core.Terrain;

/// <summary>A road corridor the terrain is fitted to: a strip of HalfWidth along Line, battered at
/// Slope and feathered over Margin, optionally clearing plants.</summary>
public sealed record TerrainShape(string Key, Vector3[] Line, float HalfWidth, float Slope, float Margin, bool ClearPlants);

/// <summary>A <see cref="TerrainShape"/> rasterised over one terrain cell.</summary>
public sealed class ShapeField
{
    public required TerrainShape Shape { get; init; }
}

/// <summary>The maths behind fitting the terrain to road corridors.</summary>
public static class TerrainShaping
{
    public static float Reach(TerrainShape shape, float drop) => throw new NotImplementedException();

    public static ShapeField? Rasterize(TerrainShape shape, TerrainCell cell, float reach) => throw new NotImplementedException();

    public static float Apply(List<ShapeField> fields, int index, float surface) => throw new NotImplementedException();

    public static bool ClearsPlants(List<ShapeField> fields, int index) => throw new NotImplementedException();
}
