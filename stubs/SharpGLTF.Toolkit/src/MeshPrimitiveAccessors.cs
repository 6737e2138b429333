// Stand-in for SharpGLTF.Toolkit (not served): the MeshPrimitive accessor extensions the mesh cookers call,
// written over SharpGLTF.Core's own accessor and buffer-view API. The cookers call them with and without importing
// SharpGLTF.Schema2, so the class sits in the global namespace where every caller finds it.
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

public static class MeshPrimitiveAccessors
{
    public static MeshPrimitive WithVertexAccessor(this MeshPrimitive primitive, string attribute, IReadOnlyList<Vector2> values)
        => primitive.WithVertexData(attribute, MemoryMarshal.AsBytes<Vector2>(values.ToArray()).ToArray(), values.Count, DimensionType.VEC2);

    public static MeshPrimitive WithVertexAccessor(this MeshPrimitive primitive, string attribute, IReadOnlyList<Vector3> values)
        => primitive.WithVertexData(attribute, MemoryMarshal.AsBytes<Vector3>(values.ToArray()).ToArray(), values.Count, DimensionType.VEC3);

    public static MeshPrimitive WithVertexAccessor(this MeshPrimitive primitive, string attribute, IReadOnlyList<Vector4> values)
        => primitive.WithVertexData(attribute, MemoryMarshal.AsBytes<Vector4>(values.ToArray()).ToArray(), values.Count, DimensionType.VEC4);

    public static MeshPrimitive WithIndicesAccessor(this MeshPrimitive primitive, PrimitiveType type, IReadOnlyList<int> indices)
    {
        var model = primitive.LogicalParent.LogicalParent;
        var bytes = MemoryMarshal.AsBytes<uint>(indices.Select(i => (uint)i).ToArray()).ToArray();
        var view = model.UseBufferView(bytes, 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER);
        var accessor = model.CreateAccessor();
        accessor.SetIndexData(view, 0, indices.Count, IndexEncodingType.UNSIGNED_INT);
        primitive.DrawPrimitiveType = type;
        primitive.SetIndexAccessor(accessor);
        return primitive;
    }

    private static MeshPrimitive WithVertexData(this MeshPrimitive primitive, string attribute, byte[] bytes, int count, DimensionType dimensions)
    {
        var model = primitive.LogicalParent.LogicalParent;
        var view = model.UseBufferView(bytes, 0, null, 0, BufferMode.ARRAY_BUFFER);
        var accessor = model.CreateAccessor();
        accessor.SetVertexData(view, 0, count, new AttributeFormat(dimensions));
        primitive.SetVertexAccessor(attribute, accessor);
        return primitive;
    }
}
