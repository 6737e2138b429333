using System.Text.Json.Serialization;

namespace LANVORIO.Core.MeshEditing;

/// <summary>
/// Base type of a replayable geometry edit operation, serialized
/// polymorphically with an <c>op</c> discriminator.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "op")]
[JsonDerivedType(typeof(CutBoxOp), "cut")]
[JsonDerivedType(typeof(TransformVerticesOp), "transform")]
[JsonDerivedType(typeof(DeleteFacesOp), "delete")]
[JsonDerivedType(typeof(ExtrudeFacesOp), "extrude")]
[JsonDerivedType(typeof(SubdivideFacesOp), "subdivide")]
[JsonDerivedType(typeof(FlipFacesOp), "flip")]
[JsonDerivedType(typeof(NormalsOp), "normals")]
[JsonDerivedType(typeof(UvProjectOp), "uv-project")]
[JsonDerivedType(typeof(UvTransformOp), "uv-transform")]
[JsonDerivedType(typeof(UvMoveOp), "uv-move")]
[JsonDerivedType(typeof(MoveFacesToPartOp), "set-part")]
[JsonDerivedType(typeof(AddTrianglesOp), "add-triangles")]
[JsonDerivedType(typeof(TwoSidedOp), "two-sided")]
public abstract record MeshEditOp
{
    /// <summary>Human-readable summary of the operation.</summary>
    public abstract string Describe();
}
