using System.Numerics;

namespace LANVORIO.Core;

/// <summary>Cable and rope roads: a cable template stretched along a road's frames.</summary>
public static class CableBending
{
    /// <summary>Cable and rope meshes are told by their file name.</summary>
    public static bool IsCable(string templatePath)
    {
        string f = Path.GetFileName(templatePath);
        return f.Contains("cable", StringComparison.OrdinalIgnoreCase) || f.Contains("rope", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stretches a straight cable template along the positions of its game-space frames: the
    /// template's longest axis runs from the first frame to the last, and its cross-section stays
    /// level around the line (a cable does not bank). <paramref name="sag"/> scales how far the
    /// frames hang from the straight line between the ends: 1 keeps them, 0 pulls the cable taut.
    /// </summary>
    public static MeshAsset Deform(MeshAsset template, IReadOnlyList<Matrix4x4> frames, string resourcePath, float sag = 1f)
    {
        if (frames.Count < 2) throw new ArgumentException("A cable needs at least two deformation frames.", nameof(frames));
        Vector3 first = frames[0].Translation, last = frames[^1].Translation;
        var line = new Vector3[frames.Count];
        for (int i = 0; i < line.Length; i++)
        {
            Vector3 chord = Vector3.Lerp(first, last, i / (float)(line.Length - 1));
            line[i] = chord + (frames[i].Translation - chord) * sag;
        }
        // The along axis in game coordinates, with the two across axes that keep the mapping
        // right-handed: X along gives (Y, Z), Y along gives (-X, Z), Z along gives (X, Y).
        Bounds3 bounds = template.Bounds;
        Vector3 size = Vector3.Abs(Coordinates.ViewToGame(bounds.Size));
        (Vector3 along, Vector3 side, Vector3 up) = size.X >= size.Y && size.X >= size.Z ? (Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ)
            : size.Y >= size.Z ? (Vector3.UnitY, -Vector3.UnitX, Vector3.UnitZ) : (Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY);
        Vector3 gameMin = Vector3.Min(Coordinates.ViewToGame(bounds.Min), Coordinates.ViewToGame(bounds.Max));
        Vector3 gameMax = Vector3.Max(Coordinates.ViewToGame(bounds.Min), Coordinates.ViewToGame(bounds.Max));
        float start = Vector3.Dot(gameMin, along), span = Math.Max(0.0001f, Vector3.Dot(gameMax - gameMin, along));
        var parts = new MeshPart[template.Parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            MeshPart part = template.Parts[i];
            var vertices = GeometryArrays.Allocate<MeshVertex>(part.Vertices.Length);
            for (int j = 0; j < vertices.Length; j++)
            {
                Vector3 p = Coordinates.ViewToGame(part.Vertices[j].Position), n = Coordinates.ViewToGame(part.Vertices[j].Normal);
                var (point, tangent) = At(line, (Vector3.Dot(p, along) - start) / span);
                // The level side axis; a vertical run takes world X as its reference instead.
                Vector3 across = Vector3.Cross(Vector3.UnitZ, tangent);
                across = across.LengthSquared() > 1e-8f ? Vector3.Normalize(across) : Vector3.Normalize(Vector3.Cross(tangent, Vector3.UnitX));
                Vector3 lift = Vector3.Cross(tangent, across);
                Vector3 position = point + across * Vector3.Dot(p, side) + lift * Vector3.Dot(p, up);
                Vector3 normal = tangent * Vector3.Dot(n, along) + across * Vector3.Dot(n, side) + lift * Vector3.Dot(n, up);
                vertices[j] = new MeshVertex(Coordinates.GameToView(position), normal.LengthSquared() > 1e-12f ? Vector3.Normalize(Coordinates.GameToView(normal)) : Vector3.UnitY);
            }
            parts[i] = part with { Vertices = vertices };
        }
        return new MeshAsset(resourcePath, template.SourceHash + "+cable", parts,
            Bounds3.From(parts.SelectMany(part => part.Vertices.Select(v => v.Position))), template.SourceArchive)
        { AppearanceColors = template.AppearanceColors, PartTextures = template.PartTextures };
    }

    /// <summary>The point at t (0 first frame, 1 last, clamped, evenly by frame as
    /// RoadBending does) and the unit direction of the span it lies on.</summary>
    private static (Vector3 Point, Vector3 Tangent) At(Vector3[] line, float t)
    {
        float index = Math.Clamp(t, 0f, 1f) * (line.Length - 1);
        int i = Math.Min((int)index, line.Length - 2);
        Vector3 direction = line[i + 1] - line[i];
        return (Vector3.Lerp(line[i], line[i + 1], index - i),
            direction.LengthSquared() > 1e-12f ? Vector3.Normalize(direction) : Vector3.UnitX);
    }
}
