using System.Numerics;
using System.Text.Json.Serialization;
using LANVORIO.Core;

namespace LANVORIO.Formats.CustomDecals;

/// <summary>A decal the user made from a picture, as kept in its decal.json.</summary>
public sealed record CustomDecalInfo(string Id, string Name)
{
    /// <summary>Raised each time the picture changes, so caches and packages know the newer one.</summary>
    public int Version { get; init; } = 1;
    /// <summary>The picture's file name in the decal's folder.</summary>
    public string File { get; init; } = "image.png";
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>The longer side of the placed decal, in metres.</summary>
    public float Size { get; init; } = 1f;
    public bool Emissive { get; init; }
    public float EmissiveEV { get; init; } = 4f;
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset Modified { get; init; }

    [JsonIgnore] public string MaterialPath => CustomDecalPaths.Material(Id);

    /// <summary>The decal box a new placement gets: the picture's aspect at <see cref="Size"/>, 0.2 m deep.</summary>
    [JsonIgnore]
    public Vector3 PlacedScale => Width <= 0 || Height <= 0 ? new Vector3(Size, Size, 0.2f)
        : Width >= Height ? new Vector3(Size, Size * Height / Width, 0.2f) : new Vector3(Size * Width / Height, Size, 0.2f);
}
