/*
 * Recognizes the four sky backdrop meshes by hash, with the path list public and the set of their
 * hashes built once from it.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace LANVORIO.Core;

public static class SkyBackdrop
{
    private const string Folder = "base\\environment\\decoration\\unique\\quest\\q201_q203\\";

    public static readonly ImmutableArray<string> MeshPaths = ImmutableArray.Create(
        Folder + "q201_q203_earth_globe.mesh",
        Folder + "q201_q203_earth_city_lights.mesh",
        Folder + "q201_q203_moon.mesh",
        Folder + "q201_q203_starfield.mesh");

    /// <summary>
    /// The set is derived from MeshPaths, so editing that list updates lookups.
    /// </summary>
    private static readonly HashSet<ulong> Hashes = new(MeshPaths.Select(CustomMeshInfo.Fnv1a64));

    public static bool IsMesh(ulong hash) => Hashes.Contains(hash);
}
