using System;
using System.Numerics;

namespace LANVORIO.Core.Terrain;

/// <summary>
/// For a placement that stands on a cell's ground, through a cell that has been cut or raised
/// underneath it: what to write so it does not float or sink.
/// </summary>
public static class TerrainFollow
{
	public const float FoliageBelow = 2.5f;
	public const float FoliageAbove = 1f;
	public const float ObjectBelow = 1.5f;
	public const float ObjectAbove = 0.75f;

	/// <summary>
	/// How the terrain under a placement reads, once the cell underneath it has been edited:
	/// the amount to move the placement by in Z, and whether the ground there has gone.
	/// </summary>
	public readonly record struct Follow(float Delta, bool Gone);

	/// <summary>
	/// Null when the cell has no edit, the ground there is unknown, the placement is outside the
	/// band around the unedited height, or nothing changed.
	/// </summary>
	public static Follow? OnEditedGround(this TerrainSculptor sculptor, Vector3 position, float below, float above)
	{
		var xy = new Vector2(position.X, position.Y);
		var edit = sculptor.Effective(TerrainCell.At(xy));
		if (edit is null) return null;

		// A no-plants zone takes the whole plant population out, so a plant left in it has
		// nothing to sit on.
		if (edit.NoPlants is not null && sculptor.PlantsCleared(xy))
			return new Follow(0, true);

		// Plants in a cleared zone are reported gone before the height check, so they are caught
		// even where there is no height.
		if (sculptor.HeightAt(xy) is not { } height) return null;

		var delta = sculptor.DeltaAt(xy);
		// The height before the edit; the band test uses this so a placement is judged against
		// where it originally stood.
		var before = height - delta;
		if (position.Z < before - below || position.Z > before + above) return null;

		var gone = edit.Holes is not null && sculptor.IsHole(xy);
		if (delta == 0 && !gone) return null;

		return new Follow(delta, gone);
	}

	/// <summary>
	/// How much to move a placement in Z when the terrain under it has changed since the
	/// last edit, taking it with it.
	/// </summary>
	/// <param name="deltaBefore">The delta at a point before the terrain was changed.</param>
	/// <remarks>Null, not zero, when nothing moved.</remarks>
	public static float? GroundMoved(
		TerrainSculptor sculptor, Func<Vector2, float> deltaBefore, Vector3 position,
		float below, float above)
	{
		var xy = new Vector2(position.X, position.Y);
		if (sculptor.HeightAt(xy) is not { } height) return null;

		var delta = sculptor.DeltaAt(xy);
		var previous = deltaBefore(xy);
		var moved = delta - previous;
		// Changes under 5 mm count as no movement.
		if (MathF.Abs(moved) < 0.005f) return null;

		// Height as of the last edit, e.g. height 10, delta now 3, previous 1: before = 8, moved =
		// 2.
		var before = height - delta + previous;
		if (position.Z < before - below || position.Z > before + above) return null;
		return moved;
	}
}
