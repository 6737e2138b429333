using System.Text;

namespace LANVORIO.Core;

/// <summary>Where a custom's data lives: under <c>lanvorio\custom</c>.</summary>
public static class CustomMeshPaths
{
    public const string Root = @"lanvorio\custom";

    /// <summary>
    /// Folder, mesh and texture paths all build from Root with backslashes, so IsCustom and IdOf
    /// can read the id back.
    /// </summary>
    public static string Folder(string id) => Root + "\\" + id;

    public static string Mesh(string id) => $@"{Root}\{id}\{id}.mesh";

    public static string Texture(string id, int material, char channel) =>
        $@"{Root}\{id}\textures\m{material:00}_{channel}.xbm";

    /// <summary>
    /// Matches Root plus its separator, ignoring case, so "lanvorio\customx" is not custom; null gives
    /// false.
    /// </summary>
    public static bool IsCustom(string? path) => path?.StartsWith(@"lanvorio\custom\", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>The id <c>path</c> belongs to, or null.</summary>
    public static string? IdOf(string path) => IsCustom(path)
        ? path[(Root.Length + 1)..].Split('\\')[0]
        : null;

    /// <summary>A name readable in a list, made unique with a few hex characters.</summary>
    public static string NewId(string name, string fallback = "mesh")
    {
        var sb = new StringBuilder();
        var decomposed = name.Normalize(NormalizationForm.FormD);        // splits off accents and marks
        var lowered = decomposed.ToLowerInvariant();

        for (int i = 0; i < lowered.Length; i++)
        {
            var c = lowered[i];
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(c);
            else if (c is ' ' or '-' or '_' or '.' && sb.Length > 0 && sb[^1] != '_') sb.Append('_');
            // Caps the readable part at 40 characters, so with the suffix an id stays within
            // IsValidId's 64.
            if (sb.Length >= 40) break;
        }

        var prefix = sb.ToString().Trim('_');
        // A name with no letters or digits falls back, giving for example "mesh_3fa9c1".
        return (prefix.Length == 0 ? fallback : prefix) + "_" + Guid.NewGuid().ToString("N")[..6];
    }

    /// <summary>
    /// Only lowercase letters, digits and underscores, the same characters NewId produces.
    /// </summary>
    public static bool IsValidId(string id) =>
        id.Length is > 0 and <= 64 && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
}
