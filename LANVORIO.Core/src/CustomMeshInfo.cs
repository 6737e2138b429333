/*
 * Holds metadata for one imported custom mesh: identity, source, timestamps, import settings,
 * materials, geometry counts, warnings and credits. The content path of the mesh is derived from
 * Id, and Hash is a 64-bit FNV-1a of that path.
 */
using System;
using System.Collections.Immutable;

namespace LANVORIO.Core;

public sealed record CustomMeshInfo(string Id, string Name)
{
    public string Id { get; init; } = Id;
    public string Name { get; init; } = Name;
    public int Version { get; init; } = 1;
    public string SourceFile { get; init; } = "";
    public string SourceModel { get; init; } = "";
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset Modified { get; init; }

    public CustomImportSettings Import { get; init; } = new();
    public ImmutableArray<CustomMaterial> Materials { get; init; } = ImmutableArray<CustomMaterial>.Empty;

    public Bounds3 Bounds { get; init; }
    public int Vertices { get; init; }
    public int Triangles { get; init; }
    public int Submeshes { get; init; }
    public ImmutableArray<string> Warnings { get; init; } = ImmutableArray<string>.Empty;
    public string Credits { get; init; } = "";
    /// <summary>Content path of the baked mesh.</summary>
    public string MeshPath => CustomMeshPaths.Mesh(Id);

    /// <summary>FNV-1a of the lower-cased mesh path.</summary>
    public ulong Hash => Fnv1a64(MeshPath);

    /// <summary>
    /// Uses the standard 64-bit FNV-1a offset basis and prime.
    /// </summary>
    public static ulong Fnv1a64(string path)
    {
        ulong hash = 14695981039346656037ul;
        // Lower-casing with the invariant culture makes paths that differ only in case hash alike.
        var s = path.ToLowerInvariant();
        // Each UTF-16 char is XORed in whole, not byte by byte, and then multiplied. The product
        // wraps modulo 2^64 unless overflow checking is enabled for the build.
        for (int i = 0; i < s.Length; i++) { hash ^= s[i]; hash *= 1099511628211ul; }
        return hash;
    }
}
