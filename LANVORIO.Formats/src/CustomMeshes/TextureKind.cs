namespace LANVORIO.Formats.CustomMeshes;

/// <summary>What a texture holds, which decides its block encoding in <see cref="XbmWriter"/>.</summary>
public enum TextureKind
{
    /// <summary>sRGB colour without alpha.</summary>
    Color,
    /// <summary>sRGB colour with alpha.</summary>
    ColorAlpha,
    /// <summary>One linear channel (roughness, metalness, masks).</summary>
    Gray,
    /// <summary>Tangent-space normals.</summary>
    Normal,
}
