namespace LANVORIO.Core;

/// <summary>The layout of a project's materials under the game's <c>lanvorio\materials\</c> tree: the
/// material instances and textures of its materials, and the meshes its paint variants
/// build.</summary>
public static class MaterialPaths
{
    /// <summary>
    /// Backslash separators match the game's folder layout; the prefix test in IsMaterialPath
    /// depends on this exact form.
    /// </summary>
    public const string Root = @"lanvorio\materials";

    /// <summary>A project's folder, by its id.</summary>
    public static string Folder(Guid project) => $@"{Root}\{project:N}";

    /// <summary>The path of a project material's instance (.mi).</summary>
    public static string Instance(Guid project, ProjectMaterial material) =>
        $@"{Folder(project)}\{material.Key}\{material.Key}.mi";

    /// <summary>A texture of a project material, named by its channel ("basecolor", "normal",
    /// "mixmask").</summary>
    public static string Texture(Guid project, ProjectMaterial material, string channel) =>
        $@"{Folder(project)}\{material.Key}\{Clean(channel)}.xbm";

    /// <summary>The path of a built paint variant's mesh.</summary>
    public static string Variant(Guid project, MeshReference mesh, IEnumerable<SlotMaterial> slots) =>
        $@"{Folder(project)}\variants\{VariantKey(mesh, slots)}.mesh";

    /// <summary>True for a path under <c>lanvorio\materials\</c>, in any case.</summary>
    public static bool IsMaterialPath(string? path) =>
        path?.StartsWith(Root + @"\", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>A paint variant's cache key: the stock mesh plus the materials its slots use. The same
    /// mesh with the same slot materials gives the same key.</summary>
    public static string VariantKey(MeshReference mesh, IEnumerable<SlotMaterial> slots)
    {
        // Only the mesh path is lower-cased; slot names and material values keep their case, so
        // they change the key.
        var key = new System.Text.StringBuilder(mesh.Path.ToLowerInvariant());
        // Slots are sorted ordinally, so the same slots in any order give the same key.
        foreach (var s in slots.OrderBy(s => s.Slot, StringComparer.Ordinal))
            key.Append('|').Append(s.Slot).Append('=').Append(s.Material);
        // The stem is only a readable prefix; uniqueness rests on the hash. "Car Body-01.mesh"
        // gives "carbody01".
        var stem = new string(System.IO.Path.GetFileNameWithoutExtension(mesh.Path).ToLowerInvariant()
            .Where(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_').Take(40).ToArray());
        // A stem with no allowed characters becomes "mesh"; x16 pads the hash to 16 hex digits.
        return $"{(stem.Length == 0 ? "mesh" : stem)}_{CustomMeshInfo.Fnv1a64(key.ToString()):x16}";
    }

    /// <summary>
    /// Any character outside a-z, 0-9 and underscore becomes '_', so "Base Color" gives
    /// "base_color".
    /// </summary>
    static string Clean(string name)
    {
        var clean = new string(name.ToLowerInvariant()
            .Select(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' ? c : '_').ToArray());
        // An empty channel name falls back to "texture"; longer names are cut to 48 characters.
        return clean.Length == 0 ? "texture" : clean[..Math.Min(48, clean.Length)];
    }
}
