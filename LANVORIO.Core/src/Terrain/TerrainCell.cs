using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;

namespace LANVORIO.Core.Terrain;

/// <summary>
/// One 128 m terrain cell, addressed by integer indices.
/// </summary>
public readonly record struct TerrainCell(int X, int Y)
	: IComparable<TerrainCell>
{
	public const float Size = 128f;

	// Grid index (0,0) starts at world (-Size * Origin, -Size * Origin) = (-2,097,152, -2,097,152).
	public const int Origin = 16384;

	/// <summary>The cell's low (south-west) corner in world space.</summary>
	public Vector2 Minimum => new((X - Origin) * Size, (Y - Origin) * Size);

	public Vector2 Centre => Minimum + new Vector2(Size / 2f);

	/// <summary>
	/// Floor rather than a cast, so a negative coordinate such as -0.5 lands in the cell below zero
	/// instead of rounding toward it; Origin then shifts the index back to non-negative.
	/// </summary>
	public static TerrainCell At(float x, float y) => new(
		(int)MathF.Floor(x / Size) + Origin,
		(int)MathF.Floor(y / Size) + Origin);

	public static TerrainCell At(Vector2 position) => At(position.X, position.Y);

	/// <summary>The game's terrain mesh file for this cell.</summary>
	public string MeshPath => $@"base\worlds\03_night_city\sectors\_global\terrain\terrain_aaayaai_cell_{X}_{Y}.mesh";

	/// <summary>
	/// False on null, on a name without a "terrain_" prefix and "_cell_" marker, or on anything but
	/// exactly two integers after the marker; cell is then default.
	/// </summary>
	public static bool TryParseMeshPath(string path, out TerrainCell cell)
	{
		cell = default;
		if (path is null) return false;

		// Both slash kinds are split on, so either separator works.
		var name = Path.GetFileNameWithoutExtension(
			path.Replace('/', '\\').Split('\\')[^1]);
		var marker = name.IndexOf("_cell_", StringComparison.OrdinalIgnoreCase);
		if (marker < 0 || !name.StartsWith("terrain_", StringComparison.OrdinalIgnoreCase)) return false;

		var parts = name[(marker + "_cell_".Length)..].Split('_');
		if (parts.Length != 2
			|| !int.TryParse(parts[0], out var x)
			|| !int.TryParse(parts[1], out var y)) return false;

		cell = new TerrainCell(x, y);
		return true;
	}

	/// <summary>
	/// Every cell touching the square of half-width <paramref name="radius"/> around a point.
	/// </summary>
	public static IEnumerable<TerrainCell> Covering(Vector2 centre, float radius)
	{
		var low = At(centre - new Vector2(radius));
		var high = At(centre + new Vector2(radius));
		// Inclusive on both ends, so a square exactly touching a cell edge also yields that cell.
		for (var y = low.Y; y <= high.Y; y++)
			for (var x = low.X; x <= high.X; x++)
				yield return new TerrainCell(x, y);
	}

	/// <summary>
	/// Orders row by row: Y first, then X.
	/// </summary>
	public int CompareTo(TerrainCell other) =>
		Y != other.Y ? Y.CompareTo(other.Y) : X.CompareTo(other.X);

	public override string ToString() => $"{X}_{Y}";

	/// <summary>
	/// Throws on text that is not two integers joined by an underscore, unlike TryParseMeshPath.
	/// </summary>
	public static TerrainCell Parse(string text)
	{
		// InvariantCulture, so the parse does not depend on the user's locale.
		var parts = text.Split('_');
		return new TerrainCell(
			int.Parse(parts[0], CultureInfo.InvariantCulture),
			int.Parse(parts[1], CultureInfo.InvariantCulture));
	}
}
