using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace LANVORIO.Core.Terrain;

/// <summary>
/// Turns a cell's heights, holes and mask into a drawable mesh in game coordinates, split into
/// chunks of 64 x 64 quads, each 16-bit indexed from its own first vertex.
/// </summary>
public static class TerrainMesher
{
	/// <summary>
	/// 129 corners per side sample every second point of the 257-corner base grid, so one grid step
	/// covers two base steps.
	/// </summary>
	public const int Grid = 129;
	public const int ChunkQuads = 64;
	private const int Quads = 128;
	private const int Corners = 257;

	/// <summary>
	/// The cell's corner heights: its own rendered surface from <see cref="TerrainBase"/>
	/// where there is one, plus whatever has been edited.
	/// </summary>
	public static float[] Heights(TerrainBase @base, TerrainCellEdit? edit)
	{
		var heights = new float[Grid * Grid];
		for (var j = 0; j < Grid; j++)
		{
			for (var i = 0; i < Grid; i++)
			{
				// Base coordinates are twice the mesh index, e.g. i = 64 reads base column 128.
				var x = i * 2;
				var y = j * 2;
				var height = @base.VisualAt(x, y);
				if (float.IsNaN(height)) height = Nearest(@base, x, y);
				// Edit deltas are indexed in base coordinates, not mesh coordinates.
				if (edit?.Height is { } delta) height += delta[TerrainBase.Index(x, y)];

				heights[j * Grid + i] = height;
			}
		}

		return heights;
	}

	/// <summary>
	/// A corner the rendered surface says nothing about takes a neighbour's.
	/// </summary>
	private static float Nearest(TerrainBase @base, int x, int y)
	{
		// Searches outward in square rings up to 15 base steps; past that the corner falls back to
		// 0.
		for (var radius = 1; radius < 16; radius++)
			for (var dy = -radius; dy <= radius; dy++)
				for (var dx = -radius; dx <= radius; dx++)
				{
					var sx = x + dx;
					var sy = y + dy;
					if (sx < 0 || sy < 0 || sx >= Corners || sy >= Corners) continue;
					var height = @base.VisualAt(sx, sy);
					if (!float.IsNaN(height)) return height;
				}

		return 0f;
	}

	/// <summary>
	/// Whether a quad is drawn: really covered, and not under an edit's hole mask.
	/// </summary>
	public static bool Drawn(TerrainBase @base, TerrainCellEdit? edit, int qx, int qy)
	{
		var index = qy * Quads + qx;
		// Quads are indexed on a 128-quad-wide grid; a missing hole mask cuts nothing.
		return @base.Covered[index] && edit?.Holes?[index] != true;
	}

	/// <param name="keepVertices">
	/// Keep every vertex of a chunk with any covered quad, even where its quads are all cut.
	/// </param>
	public static IReadOnlyList<Chunk> Build(TerrainBase @base, TerrainCellEdit? edit, bool keepVertices = false)
	{
		var heights = Heights(@base, edit);

		var chunks = new List<Chunk>();
		for (var cy = 0; cy < Quads; cy += ChunkQuads)
		for (var cx = 0; cx < Quads; cx += ChunkQuads)
		{
			// Maps a chunk-local corner to its vertex index, so shared corners are emitted once
			// and indices stay within 16 bits (65 x 65 = 4225 at most).
			var remap = new int[(ChunkQuads + 1) * (ChunkQuads + 1)];
			Array.Fill(remap, -1);
			var positions = new List<Vector3>();

			ushort Vertex(int i, int j)
			{
				var slot = (j - cy) * (ChunkQuads + 1) + (i - cx);
				if (remap[slot] < 0)
				{
					remap[slot] = positions.Count;
					// Positions are centred on the cell, so X and Y run from -64 to 64.
					positions.Add(new Vector3(i - 64f, j - 64f, heights[j * Grid + i]));
				}

				return (ushort)remap[slot];
			}

			var indices = new List<ushort>();
			if (keepVertices)
			{
				var anyCovered = false;
				for (var y = cy; y < cy + ChunkQuads && !anyCovered; y++)
					for (var x = cx; x < cx + ChunkQuads && !anyCovered; x++)
						anyCovered = @base.Covered[y * Quads + x];
				// A chunk with no covered quad at all is left out even when vertices are kept.
				if (!anyCovered) continue;

				for (var j = cy; j <= cy + ChunkQuads; j++)
					for (var i = cx; i <= cx + ChunkQuads; i++)
						Vertex(i, j);
			}

			for (var qy = cy; qy < cy + ChunkQuads; qy++)
				for (var qx = cx; qx < cx + ChunkQuads; qx++)
				{
					if (!Drawn(@base, edit, qx, qy)) continue;

					var a = Vertex(qx, qy);
					var b = Vertex(qx + 1, qy);
					var c = Vertex(qx, qy + 1);
					var d = Vertex(qx + 1, qy + 1);
					// Two triangles per quad share the b-c diagonal; their winding sets the face
					// direction.
					indices.AddRange([a, c, b, b, c, d]);
				}

			if (indices.Count > 0 || (keepVertices && positions.Count > 0))
			{
				// A mesh part needs at least one triangle; a chunk whose quads are all cut away
				// becomes one degenerate triangle instead.
				if (indices.Count == 0) indices.AddRange([0, 0, 0]);
				chunks.Add(new Chunk(positions.ToArray(), indices.ToArray()));
			}
		}

		return chunks;
	}

	/// <param name="heights">From <see cref="Heights"/>, so the normals follow the edit.</param>
	public static Vector3 Normal(float[] heights, int i, int j)
	{
		var left = Math.Max(0, i - 1);
		var right = Math.Min(Grid - 1, i + 1);
		var down = Math.Max(0, j - 1);
		var up = Math.Min(Grid - 1, j + 1);

		// One-sided difference at the border, two-sided inside, divided by the actual step count.
		var dx = (heights[j * Grid + right] - heights[j * Grid + left]) / (right - left);
		var dy = (heights[up * Grid + i] - heights[down * Grid + i]) / (up - down);
		var normal = new Vector3(-dx, -dy, 1f);
		return Vector3.Normalize(normal);
	}

	/// <summary>A renderer-ready mesh of the cell, with its normals, in view coordinates.</summary>
	public static MeshAsset Preview(
		TerrainBase @base, TerrainCellEdit? edit, string resourcePath, int generation, bool keepVertices = false)
	{
		var heights = Heights(@base, edit);

		var parts = new List<MeshPart>();
		foreach (var chunk in Build(@base, edit, keepVertices))
		{
			var vertices = new MeshVertex[chunk.Positions.Length];
			for (var index = 0; index < vertices.Length; index++)
			{
				var position = chunk.Positions[index];
				// Undoes the -64 offset from Build to find the grid corner for the normal.
				var i = (int)MathF.Round(position.X + 64f);
				var j = (int)MathF.Round(position.Y + 64f);
				var normal = Normal(heights, i, j);
				vertices[index] = new MeshVertex(
					Coordinates.GameToView(position), Coordinates.GameToView(normal));
			}

			var part = new MeshPart(
				$"Terrain chunk {parts.Count}",
				1u, vertices, chunk.Indices.Select(i => (uint)i).ToArray());
			parts.Add(part);
		}

		// Occurs when no chunk has a drawn quad and none was kept by keepVertices.
		if (parts.Count == 0)
		{
			// Every quad is cut: one degenerate triangle far below the ground keeps the mesh valid.
			var away = Coordinates.GameToView(new Vector3(0f, 0f, -10000f));
			parts.Add(new MeshPart(
				"Terrain (all cut)", 1u,
				[
					new MeshVertex(away, Vector3.UnitY),
					new MeshVertex(away, Vector3.UnitY),
					new MeshVertex(away, Vector3.UnitY)
				], [0, 1, 2]));
		}

		var bounds = Bounds3.From(parts.SelectMany(p => p.Vertices).Select(v => v.Position));

		// One colour per part, since this format carries no per-vertex colour and no textures.
		var colour = new Vector4(0.34f, 0.27f, 0.19f, 1.00f);
		// The cell and generation in the key make each edit's mesh distinct.
		var mesh = new MeshAsset(
			resourcePath, $"terrain-edit:{@base.Cell}:{generation}", parts.ToArray(), bounds,
			"LANVORIO terrain edit", 0d)
		{
			AppearanceColors = new Dictionary<string, Vector4[]>
			{
				["default"] = Enumerable.Repeat(colour, parts.Count).ToArray()
			}
		};

		return mesh;
	}

	public sealed record Chunk(Vector3[] Positions, ushort[] Indices);
}
