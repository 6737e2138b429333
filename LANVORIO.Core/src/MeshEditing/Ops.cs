/*
 * Immutable records deriving from MeshEditOp, each holding the parameters of one mesh edit and a
 * Describe method that turns them into a short label.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;

namespace LANVORIO.Core.MeshEditing;

public sealed record CutBoxOp(Vector3 Center, Quaternion Rotation, Vector3 HalfSize, bool Jambs = true) : MeshEditOp
{
    /// <summary>
    /// Sizes are twice the half-extents, up to two decimals: HalfSize.X 0.6 and Y 1.05 give 1.2 ×
    /// 2.1; Z is left out.
    /// </summary>
    public override string Describe() => $"Cut an opening {HalfSize.X * 2f:0.##} × {HalfSize.Y * 2f:0.##} m";
}

public sealed record TransformVerticesOp(ImmutableArray<PartIndices> Vertices, Matrix4x4 Matrix) : MeshEditOp
{
    /// <summary>
    /// Counts sum index lengths over all parts, so an index repeated across parts counts twice.
    /// </summary>
    public override string Describe() => $"Move {Vertices.Sum(v => v.Indices.Length)} vertices";
}

public sealed record DeleteFacesOp(ImmutableArray<PartIndices> Faces) : MeshEditOp
{
    public override string Describe() => $"Delete {Faces.Sum(f => f.Indices.Length)} faces";
}

public sealed record ExtrudeFacesOp(ImmutableArray<PartIndices> Faces, float Distance, Vector3? Direction = null) : MeshEditOp
{
    public override string Describe() => $"Extrude {Faces.Sum(f => f.Indices.Length)} faces by {Distance:0.###} m";
}

public sealed record SubdivideFacesOp(ImmutableArray<PartIndices> Faces) : MeshEditOp
{
    public override string Describe() => $"Subdivide {Faces.Sum(f => f.Indices.Length)} faces";
}

public sealed record FlipFacesOp(ImmutableArray<PartIndices> Faces) : MeshEditOp
{
    public override string Describe() => $"Flip {Faces.Sum(f => f.Indices.Length)} faces";
}

public sealed record NormalsOp(ImmutableArray<PartIndices> Faces, bool Smooth) : MeshEditOp
{
    /// <summary>
    /// The label reflects only Smooth, not the face count.
    /// </summary>
    public override string Describe() => Smooth ? "Smooth normals" : "Flat normals";
}
