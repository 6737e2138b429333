using System.Numerics;

namespace LANVORIO.Formats;

/// <summary>A foliage instance's placement: its position, scale and rotation.</summary>
public readonly record struct FoliageStance(Vector3 Position, float Scale, Quaternion Rotation);
