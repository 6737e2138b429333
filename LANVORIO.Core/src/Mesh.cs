using System.Numerics;
using System.Runtime.CompilerServices;

namespace LANVORIO.Core;

/// <summary>A loaded mesh. Coordinates are game-space; <see cref="MeshPart.Vertices"/> positions
/// are bind pose and must be transformed by a per-node matrix at draw time.</summary>
public sealed record MeshAsset(
    string ResourcePath,
    string SourceHash,
    MeshPart[] Parts,
    Bounds3 Bounds,
    string SourceArchive,
    double LoadMilliseconds = 0)
{
    /// <summary>What kind of world object this is (see the *Object constants).</summary>
    public byte ObjectType { get; init; } = StaticObject;

    public const byte StaticObject = 0;
    public const byte TerrainObject = 1;
    public const byte RoadObject = 2;

    /// <summary>
    /// Type codes in 12-15, 20-21, 24-25, or 27 and above count as dynamic; every other code,
    /// including the three constants above, does not.
    /// </summary>
    public static bool IsDynamicObject(byte type) =>
        type is >= 12 and <= 15 or (>= 20 and <= 21) or (>= 24 and <= 25) or >= 27;

    /// <summary>Part-slot name -> per-vertex tints (from the *_sg2.bin appearance file), parallel
    /// to that slot's part array. Absent for untinted objects.</summary>
    public IReadOnlyDictionary<string, Vector4[]>? AppearanceColors { get; init; }
    /// <summary>Per-part diffuse texture, parallel to Parts: the *_tex2.bin entry the part's
    /// tri+material mask is authored against. Absent for untextured objects.</summary>
    public IReadOnlyList<SurfaceTexture?>? PartTextures { get; init; }

    /// <summary>CPU geometry bytes across every part (vertices + indices), for the viewer's
    /// memory budget. Static meshes never change, so compute once.</summary>
    private static readonly ConditionalWeakTable<MeshPart[], Measures> Measured = new();
    /// <summary>
    /// One cached result per Parts array, so size, tiers and triangle count are computed together
    /// on first access of any of them.
    /// </summary>
    private sealed record Measures(long Bytes, uint[] Lods, int Triangles);
    public long CpuBytes => Measured.GetValue(Parts, Measure).Bytes;

    /// <summary>Distance-LOD tiers present in this mesh: parts carry a bitmask of the tiers that
    /// include them, with 1 = nearest (from the module's NUL^ entry names).</summary>
    public uint[] LodMasks => Measured.GetValue(Parts, Measure).Lods;

    /// <summary>Total triangles across every part, for the per-asset triangle-count heading.</summary>
    public int TriangleCount => Measured.GetValue(Parts, Measure).Triangles;

    /// <summary>
    /// An empty Parts array gives zero bytes, no tiers and zero triangles.
    /// </summary>
    private static Measures Measure(MeshPart[] parts)
    {
        long bytes = 0;
        var triangles = 0;
        foreach (var part in parts)
        {
            bytes += part.CpuBytes;
            // Indices form a triangle list, so three indices make one triangle; a remainder of one
            // or two is dropped.
            triangles += part.Indices.Length / 3;
        }
        // Tiers come back distinct and ascending, so the nearest present tier is always first.
        return new Measures(bytes, parts.Select(p => p.LodMask).Distinct().Order().ToArray(), triangles);
    }
}

/// <summary>One diffuse surface: the *_tex2.bin key it was decoded from plus its RGBA pixels,
/// decoded once per file and shared by every instance drawn with it.</summary>
public sealed record SurfaceTexture(string Key, int Width, int Height, byte[] Rgba);

public static class Coordinates
{
    // Game-space (Z-up, right-handed) -> viewer space (Y-up, right-handed): a rotation about
    // the X axis rather than a reflection, so the relative layout of composed contents is kept.
    public static Vector3 GameToView(this Vector3 p) => new(p.X, p.Z, -p.Y);
    /// <summary>
    /// Exact inverse of GameToView: game (1, 2, 3) becomes view (1, 3, -2) and returns to (1, 2,
    /// 3).
    /// </summary>
    public static Vector3 ViewToGame(this Vector3 p) => new(p.X, -p.Z, p.Y);
}
