/*
 * Value records hold navigation mesh data: polygons with three vertex and three neighbour indices,
 * off-mesh links, bounding-volume nodes with ushort bounds, and detail ranges given as base
 * offsets and counts.
 */
using System.Numerics;

namespace LANVORIO.Core.Navigation;

public record struct NavPoly(
    ushort A,
    ushort B,
    ushort C,
    ushort NeighbourA,
    ushort NeighbourB,
    ushort NeighbourC,
    ushort Flags,
    byte VertexCount,
    NavArea Area,
    NavPolyKind Kind)
{
    /// <summary>
    /// Corner 0 maps to A and 1 to B; any other value, including negative or above 2, falls through
    /// to C.
    /// </summary>
    public readonly ushort Vertex(int corner)
    {
        return corner switch
        {
            0 => A,
            1 => B,
            _ => C,
        };
    }

    /// <summary>
    /// Uses the same corner mapping as Vertex, so Neighbour(i) pairs with Vertex(i).
    /// </summary>
    public readonly ushort Neighbour(int corner)
    {
        return corner switch
        {
            0 => NeighbourA,
            1 => NeighbourB,
            _ => NeighbourC,
        };
    }
}

public record struct NavOffMeshLink(
    Vector3 Start,
    Vector3 End,
    float Radius,
    ushort Poly,
    byte Flags,
    byte Side,
    ulong Id);

public record struct NavBvNode(
    ushort MinX,
    ushort MinUp,
    ushort MinY,
    ushort MaxX,
    ushort MaxUp,
    ushort MaxY,
    int Index);

public record struct NavDetail(
    uint VertexBase,
    uint TriangleBase,
    byte VertexCount,
    byte TriangleCount,
    ushort Rest);
