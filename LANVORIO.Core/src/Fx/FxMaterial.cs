/*
 * Material data held as named scalars, vectors and textures, each looked up case-insensitively, so
 * "Color" and "color" reach the same entry.
 */
using System.Numerics;

namespace LANVORIO.Core.Fx;

/// Resolved renderer state: named scalars, vectors and textures.
public sealed class FxMaterial
{
    public string Template { get; init; } = "";

    public FxShader Shader { get; init; }

    public Dictionary<string, float> Scalars { get; }
        = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, Vector4> Vectors { get; }
        = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> Textures { get; }
        = new(StringComparer.OrdinalIgnoreCase);

    public float Scalar(string name, float fallback)
        => Scalars.TryGetValue(name, out var v) ? v : fallback;

    public Vector4 Vector(string name, Vector4 fallback)
        => Vectors.TryGetValue(name, out var v) ? v : fallback;

    /// <summary>
    /// Unlike Scalar and Vector, this takes no fallback and returns an empty string for a missing
    /// name.
    /// </summary>
    public string Texture(string name)
        => Textures.GetValueOrDefault(name, "");
}
