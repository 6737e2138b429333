/*
 * Holds a collision mesh as vertex positions, an index list and a convexity flag.
 */
using System.Numerics;

namespace LANVORIO.Formats;

public sealed record CollisionMeshData(Vector3[] Vertices, int[] Indices, bool Convex);
