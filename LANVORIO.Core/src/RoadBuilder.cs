using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>The game's own placed road pieces and cables, read back as the road they were laid
/// along: which pieces continue one another, and how far they lean.</summary>
public static class RoadBuilder
{
    /// <summary>How close two pieces' ends lie where the game joined them.</summary>
    public const float Joint = 0.3f;

    /// <summary>Whether a piece of the given mesh has an end at the point, so a chain of such
    /// pieces goes on through it.</summary>
    public static bool PiecesLink(SourcePlacement piece, string meshPath, Vector3 point) =>
        piece.Mesh is { } mesh && string.Equals(mesh.Path, meshPath, StringComparison.OrdinalIgnoreCase)
        && piece.Deformation.Length >= 2 && GameRoadPieces.Line(piece) is var line
        && (Vector3.Distance(line[0], point) < Joint || Vector3.Distance(line[^1], point) < Joint);

    /// <summary>The piece's mean banking in degrees: how far each frame's up leans toward the
    /// road's right (the side <c>along × Z</c> points to), as <see cref="RoadDefinition.Banking"/>
    /// turns a road.</summary>
    public static float Banking(PlacementTransform transform, ImmutableArray<Matrix4x4> deformation)
    {
        if (deformation.Length < 2) return 0;
        var world = transform.GameMatrix;
        var points = deformation.Select(f => Vector3.Transform(f.Translation, world)).ToArray();
        var sum = 0f;
        for (var i = 0; i < points.Length; i++)
        {
            // The direction at a frame is taken over its neighbours, one-sided at the ends.
            var along = points[Math.Min(i + 1, points.Length - 1)] - points[Math.Max(i - 1, 0)];
            var across = Vector3.Cross(along, Vector3.UnitZ);
            var up = Vector3.TransformNormal(new Vector3(deformation[i].M31, deformation[i].M32, deformation[i].M33), world);
            // A vertical run or a frame without an up has no lean to read.
            if (across.LengthSquared() < 1e-8f || up.LengthSquared() < 1e-8f) continue;
            sum += MathF.Asin(Math.Clamp(Vector3.Dot(Vector3.Normalize(up), Vector3.Normalize(across)), -1f, 1f));
        }
        return sum / points.Length * 180f / MathF.PI;
    }
}
