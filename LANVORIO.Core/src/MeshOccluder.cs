namespace LANVORIO.Core;

/// <summary>The occluder settings of a mesh or occluder node: its occluder type and autohide scale.</summary>
public sealed record MeshOccluder(string Type, int AutohideScale)
{
    /// <summary>The occluder types the game knows.</summary>
    public static readonly IReadOnlySet<string> Types = new HashSet<string>(StringComparer.Ordinal)
    {
        "Default", "Auto", "Interior", "Exterior", "Terrain", "Geometry", "Building", "Cooker",
    };

    public MeshOccluder Validated()
    {
        if (!Types.Contains(Type)) throw new InvalidDataException($"Unknown occluder type: {Type}.");
        if (AutohideScale is < 0 or > 255) throw new InvalidDataException("The autohide scale runs from 0 to 255.");
        return this;
    }
}
