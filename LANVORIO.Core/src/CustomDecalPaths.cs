namespace LANVORIO.Core;

/// <summary>Where a custom decal's data lives: under <c>lanvorio\decals</c>, as
/// <see cref="CustomMeshPaths"/> lays out custom meshes.</summary>
public static class CustomDecalPaths
{
    public const string Root = @"lanvorio\decals";

    public static string Material(string id) => $@"{Root}\{id}\{id}.mi";

    public static string Texture(string id) => $@"{Root}\{id}\{id}.xbm";

    /// <summary>The picture the editor previews, renamed with each version so a changed picture is
    /// never read from an old cache.</summary>
    public static string PreviewTexture(string id, int version) => $@"{Root}\{id}\preview_v{version}.xbm";

    public static bool IsCustom(string? path) => path?.StartsWith(Root + @"\", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>The id <c>path</c> belongs to, or null.</summary>
    public static string? IdOf(string? path) => IsCustom(path) ? path![(Root.Length + 1)..].Split('\\')[0] : null;
}
