namespace LANVORIO.Formats;

using System.Numerics;

/// <summary>
/// A node whose mesh is bent, with its transform, deformation matrices, bounds and road flag.
/// </summary>
public sealed record BendedNodeInfo(
    int NodeIndex, Vector3 Position, Quaternion Rotation, Vector3 Scale,
    string MeshPath, ulong MeshHash, Matrix4x4[] Deformation,
    Vector3 BoxMin, Vector3 BoxMax, bool IsRoad);
