/*
 * Derives a display name for a prepared mesh source from its archive name or model file name.
 */
using System;
using System.IO;

namespace LANVORIO.Formats.CustomMeshes;

public sealed record PreparedSource(string ModelPath, string Folder, bool Unpacked, string License)
{
    public string? ArchiveName { get; init; }

    // Unpacked mods and 3D-suite exports often use useful folder names and
    // generic file names.
    public string Name
    {
        get
        {
            // Archive name wins only when set and the source is unpacked or generic, e.g.
            // "x/scene.obj" with archive "old_car" gives "Old car".
            var candidate = ArchiveName is not null && (Unpacked || Generic(ModelPath)) ? ArchiveName : Path.GetFileNameWithoutExtension(ModelPath);
            return Pretty(candidate);
        }
    }

    private static bool Generic(string path) => Path.GetFileNameWithoutExtension(path).ToLowerInvariant() is "scene" or "model" or "mesh" or "untitled";

    private static string Pretty(string name)
    {
        var value = name.Replace('_', ' ').Replace('-', ' ').Trim();
        // Empty results fall back to "Mesh"; only the first character is upper-cased.
        return value.Length == 0 ? "Mesh" : char.ToUpperInvariant(value[0]) + value[1..];
    }
}
