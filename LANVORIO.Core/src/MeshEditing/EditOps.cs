/*
 * Immutable records, each deriving from MeshEditOp, hold the parameters of one mesh edit: UV
 * projection, transform and move, moving faces to another part, adding triangles, or making faces
 * two-sided. Each record overrides Describe to return a short label.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;

namespace LANVORIO.Core.MeshEditing;

public sealed record UvProjectOp(
	ImmutableArray<PartIndices> Faces, Vector3 Origin, Vector3 AxisU, Vector3 AxisV, Vector2 Scale,
	Vector2 Offset, int Channel = 0)
	: MeshEditOp
{
	public override string Describe()
	{
		return "Project UVs";
	}
}

public sealed record UvTransformOp(
	ImmutableArray<PartIndices> Faces, Matrix3x2 Matrix, int Channel = 0)
	: MeshEditOp
{
	public override string Describe()
	{
		return "Transform UVs";
	}
}

public sealed record UvMoveOp(
	ImmutableArray<PartIndices> Vertices, Vector2 Delta, int Channel = 0)
	: MeshEditOp
{
	public override string Describe()
	{
		return "Move UVs";
	}
}

public sealed record MoveFacesToPartOp(ImmutableArray<PartIndices> Faces, int Target) : MeshEditOp
{
	public override string Describe()
	{
		return "Change the faces' material";
	}
}

/// <summary>Appends triangles to one part.</summary>
public sealed record AddTrianglesOp(int Part, ImmutableArray<Vector3> Corners, Vector3? Facing = null) : MeshEditOp
{
	public override string Describe()
	{
		// Integer division groups the corners in threes, so 7 corners reads as "Add 2 faces".
		return $"Add {Corners.Length / 3} faces";
	}
}

public sealed record TwoSidedOp(ImmutableArray<PartIndices> Faces, bool All = false) : MeshEditOp
{
	public override string Describe()
	{
		// The count adds up the indices across all parts, so parts with 3 and 4 indices give 7.
		// When All is set, Faces is not counted.
		return All ? "Two-sided (every face)" : $"Two-sided: {Faces.Sum(f => f.Indices.Length)} faces";
	}
}
