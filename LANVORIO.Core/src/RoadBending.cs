using System.Numerics;

namespace LANVORIO.Core;

/// <summary>Baked curvature for the streets internal road pieces.</summary>
public static class RoadBending
{
    /// <summary>Along-road axis of a road piece. The game flips br_01b (a road straight) onto its
    /// other axis both in the stock map and in its own catalog; curves and junctions are X.</summary>
    public enum Axis { X, Y }

    /// <summary>
    /// Only pieces named "br_" run along Y; every other piece is treated as X.
    /// </summary>
    public static Axis AxisOf(string path) => Path.GetFileName(path.Replace('\\', '/')).StartsWith("br_", StringComparison.OrdinalIgnoreCase) ? Axis.Y : Axis.X;

    /// <summary>Whether a mesh file should ask for the option at all.</summary>
    public static bool IsRoadPiece(string meshPath)
    {
        string f = Path.GetFileName(meshPath.Replace('\\', '/'));
        // Sidewalk and rail track meshes are excluded first, even when they would match the road
        // rules below.
        if (f.Contains("rt_sidewalk", StringComparison.OrdinalIgnoreCase) || f.Contains("railtrack", StringComparison.OrdinalIgnoreCase)) return false;
        return f.StartsWith("br_", StringComparison.OrdinalIgnoreCase) || meshPath.Contains(@"street\tool\rt_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For the Y axis the along-road length is read from Z, the mesh's view-space axis.
    /// </summary>
    public static float Length(MeshAsset template, Axis axis) => axis == Axis.X ? template.Bounds.Size.X : template.Bounds.Size.Z;

    public static float HalfWidth(MeshAsset template, Axis axis) => axis == Axis.X
        ? MathF.Max(MathF.Abs(template.Bounds.Min.Z), MathF.Abs(template.Bounds.Max.Z))
        : MathF.Max(MathF.Abs(template.Bounds.Min.X), MathF.Abs(template.Bounds.Max.X));

    /// <summary>Along-road piece: its north-south extent bends.</summary>
    public static MeshAsset Deform(MeshAsset template, System.Collections.Generic.IReadOnlyList<Matrix4x4> frames, string resourcePath, Axis axis)
    {
        if (axis == Axis.X) return Deform(template, frames, resourcePath);
        if (frames.Count == 0) throw new ArgumentException("A bended node needs deformation frames.", nameof(frames));
        // Y maps to negative Z in view space, so the north end at Max.Z becomes t = 0; the span
        // floor keeps a flat template from dividing by zero.
        float startY = -template.Bounds.Max.Z, span = Math.Max(0.0001f, template.Bounds.Size.Z);
        var parts = new MeshPart[template.Parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            MeshPart part = template.Parts[i];
            var vertices = GeometryArrays.Allocate<MeshVertex>(part.Vertices.Length);
            for (int j = 0; j < vertices.Length; j++)
            {
                MeshVertex v = part.Vertices[j];
                // Works in game coordinates so the frame rows apply directly, then converts back
                // to view space for the stored vertex.
                Vector3 p = Coordinates.ViewToGame(v.Position), n = Coordinates.ViewToGame(v.Normal);
                Matrix4x4 f = FrameAt(frames, (p.Y - startY) / span);
                Vector3 dc = Row(f, 0), du = Row(f, 2);
                // Only the frame's X and Z rows place the point; the along-road coordinate has
                // already been used to choose the frame.
                Vector3 position = dc * p.X + du * p.Z + f.Translation;
                Vector3 normal = Row(f, 0) * n.X + Row(f, 1) * n.Y + Row(f, 2) * n.Z;
                vertices[j] = new MeshVertex(Coordinates.GameToView(position), SafeNormalize(Coordinates.GameToView(normal)));
            }
            parts[i] = part with { Vertices = vertices };
        }
        // The "+bended" suffix makes the deformed mesh's hash differ from its template's.
        return new MeshAsset(resourcePath, template.SourceHash + "+bended", parts,
            Bounds3.From(parts.SelectMany(part => part.Vertices.Select(v => v.Position))), template.SourceArchive) { AppearanceColors = Asphalt(template), PartTextures = template.PartTextures };
    }

    /// <summary>Deforms a normalised road template onto a running chain of deformation frames.
    /// X runs along the template and across the chain; Z descends from the fixed north end.</summary>
    public static MeshAsset Deform(MeshAsset template, System.Collections.Generic.IReadOnlyList<Matrix4x4> frames, string resourcePath)
    {
        if (frames.Count == 0) throw new ArgumentException("A bended node needs deformation frames.", nameof(frames));
        float startX = template.Bounds.Min.X;
        float span = Math.Max(0.0001f, template.Bounds.Max.X - startX);
        var parts = new MeshPart[template.Parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            MeshPart part = template.Parts[i];
            var vertices = GeometryArrays.Allocate<MeshVertex>(part.Vertices.Length);
            for (int j = 0; j < vertices.Length; j++)
            {
                MeshVertex v = part.Vertices[j];
                // t runs from 0 at Min.X to 1 at Max.X; for example X = 5 on a 0..10 piece samples
                // the middle of the chain.
                Matrix4x4 f = FrameAt(frames, (v.Position.X - startX) / span);
                float crossSection = -v.Position.Z, acrossRoad = v.Position.Y;
                Vector3 position = Row(f, 0) * -crossSection + Row(f, 2) * acrossRoad + f.Translation;
                Vector3 normal = Row(f, 1) * v.Normal.X + Row(f, 0) * v.Normal.Z + Row(f, 2) * v.Normal.Y;
                vertices[j] = new MeshVertex(Coordinates.GameToView(position), SafeNormalize(Coordinates.GameToView(normal)));
            }
            parts[i] = part with { Vertices = vertices };
        }
        return new MeshAsset(resourcePath, template.SourceHash + "+bended", parts,
            Bounds3.From(parts.SelectMany(part => part.Vertices.Select(v => v.Position))), template.SourceArchive) { AppearanceColors = Asphalt(template), PartTextures = template.PartTextures };
    }

    /// <summary>
    /// Fully transparent colours are replaced with this asphalt tone so bent pieces never turn
    /// invisible.
    /// </summary>
    private static readonly System.Numerics.Vector4 AsphaltColor = new(0.11f, 0.11f, 0.12f, 1f);

    private static System.Collections.Generic.IReadOnlyDictionary<string, System.Numerics.Vector4[]> Asphalt(MeshAsset template) =>
        template.AppearanceColors is { Count: > 0 } source
        ? source.ToDictionary(e => e.Key, e => e.Value.Select(c => c.W > 0f ? c : AsphaltColor).ToArray())
        : new System.Collections.Generic.Dictionary<string, System.Numerics.Vector4[]> { ["default"] = Enumerable.Repeat(AsphaltColor, template.Parts.Length).ToArray() };

    /// <summary>Linear blend of the two nearest frames.</summary>
    private static Matrix4x4 FrameAt(System.Collections.Generic.IReadOnlyList<Matrix4x4> frames, float t)
    {
        if (frames.Count == 1) return frames[0];
        // Clamping keeps vertices outside the bounds on the end frames; with 5 frames, t = 0.6
        // gives index 2.4, blending frames 2 and 3 at 0.4.
        float index = Math.Clamp(t, 0f, 1f) * (frames.Count - 1);
        // Capping at Count - 2 keeps i + 1 valid when t is exactly 1.
        int i = Math.Min((int)index, frames.Count - 2);
        return Matrix4x4.Lerp(frames[i], frames[i + 1], index - i);
    }

    private static Vector3 Row(Matrix4x4 m, int row) => row switch
    {
        0 => new Vector3(m.M11, m.M12, m.M13),
        1 => new Vector3(m.M21, m.M22, m.M23),
        _ => new Vector3(m.M31, m.M32, m.M33)
    };

    /// <summary>
    /// Falls back to up when the blended normal collapses to near zero, so Normalize never returns
    /// NaN.
    /// </summary>
    private static Vector3 SafeNormalize(Vector3 v) => v.LengthSquared() > 1e-12f ? Vector3.Normalize(v) : Vector3.UnitY;

    /// <summary>Street map pieces everywhere: Downtown br_01b_05m, IC and Olympia br_01b_05s, highway
    /// br_02b_05m. Derived from the mesh, since the template is the straight piece. Only that piece
    /// is stretchable: curves, junctions and dead ends have other names.</summary>
    public static string? TemplateFileName(string generatedPath)
    {
        string name = Path.GetFileName(generatedPath);
        // Expects a 12-character prefix ending in '_' at index 11 and returns the rest as the
        // template file name; otherwise null.
        return name.Length > 12 && name.StartsWith("br_", StringComparison.OrdinalIgnoreCase) && name[11] == '_'
            ? name[12..] : null;
    }
}
