/*
 * Immutable records for mesh import results, where an ImportedModel carries the ModelAnalysis it
 * was built from alongside its geometry, materials and warnings.
 */
using System.Collections.Immutable;
using LANVORIO.Core;
#nullable enable

namespace LANVORIO.Formats.CustomMeshes;

public sealed record ModelAnalysis(string ModelPath, CustomImportSettings Detected, ImmutableArray<CustomMaterial> Materials, ImmutableArray<string> Warnings, int Vertices, int Triangles, int Meshes, bool Skinned, Bounds3 SourceBounds)
{
	/// <summary>
	/// Defaults to an empty dictionary when no initializer sets it.
	/// </summary>
	public ImmutableDictionary<string, string> Textures { get; init; } = ImmutableDictionary<string, string>.Empty;
}

public sealed record ImportedModel(ModelAnalysis Analysis, CustomGeometry Geometry, ImmutableArray<CustomMaterial> Materials, ImmutableArray<string> Warnings)
{
	/// <summary>
	/// Starts empty unless set in an object initializer.
	/// </summary>
	public ImmutableDictionary<string, byte[]> Embedded { get; init; } = ImmutableDictionary<string, byte[]>.Empty;
}
