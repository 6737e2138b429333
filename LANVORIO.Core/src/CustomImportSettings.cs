namespace LANVORIO.Core;

public enum CustomUpAxis { Y, Z }

/// <summary>Where the mesh's origin lands: at the world origin, or centred on the bounding box.</summary>
public enum CustomPivot { World, Center }

/// <summary>Everything the artist sets before converting.</summary>
public sealed record CustomImportSettings
{
    /// <summary>A uniform multiplier.</summary>
    public float Scale { get; init; } = 1f;
    public CustomUpAxis UpAxis { get; init; } = CustomUpAxis.Y;
    public CustomPivot Pivot { get; init; } = CustomPivot.World;

    /// <summary>About the Y axis, in degrees.</summary>
    public float Yaw { get; init; }

    public bool ImportMaterials { get; init; } = true;

    /// <summary>
    /// The default, 2048, matches the decal texture limit.
    /// </summary>
    public int MaxTextureSize { get; init; } = 2048;
}
