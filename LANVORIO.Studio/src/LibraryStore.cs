/*
 * Persists the user's library folders, the favorite entries in them, recent history and browser
 * view settings as indented JSON in library.json under the studio state directory. Every mutating
 * method writes the whole store to disk right away. Load falls back to a fresh default store when
 * the file is missing, unreadable or malformed.
 */
using System.Text.Json;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

/// <summary>One entry in a library folder: a single asset, with how it was added.</summary>
public sealed record LibraryFavorite(string Path, string Folder, DateTime Added)
{
    /// <summary>Override that was applied on add: "destructions", "LOD0", "ONLYLOD0"… ("" = none).</summary>
    public string Appearance { get; init; } = "";
}

/// <summary>Persisted library: user folders with their assets, and usage history.</summary>
internal sealed class LibraryStore
{
    public List<string> Folders { get; set; } = [];
    public List<LibraryFavorite> Favorites { get; set; } = [];
    public List<string> Recent { get; set; } = [];

    public int[] WindowSize { get; set; } = [];
    public string Scope { get; set; } = "Everything"; //everything / category / favorites / folder / recent
    public string? ScopeValue { get; set; }
    public string KindFilter { get; set; } = "All"; //All / Props / Entities
    public bool SmallCards { get; set; }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string FilePath => System.IO.Path.Combine(StudioSettings.StateDirectory, "library.json");

    public static LibraryStore Load()
    {
        try
        {
            if (File.Exists(FilePath) &&
                JsonSerializer.Deserialize<LibraryStore>(File.ReadAllText(FilePath), Options) is { } store)
            {
                // A stored file with no folders gets one localized "Favorites" folder so favorites
                // always have a target.
                if (store.Folders.Count == 0) store.Folders.Add(Loc.T("Favorites"));
                return store;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // Reached when there is no file, the JSON deserializes to null, or a caught read or parse
        // error occurs.
        return new LibraryStore();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(StudioSettings.StateDirectory);
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write leaves the previous library.json intact.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Options));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public bool IsFavorite(string path) => Favorites.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Paths compare without regard to case, but folder names must match exactly.
    /// </summary>
    public bool IsIn(string path, string folder) => Favorites.Any(f => f.Folder == folder && string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));

    public void Add(string path, string folder, string appearance = "")
    {
        if (!Folders.Contains(folder)) Folders.Add(folder);
        // The same path may be listed in several folders, but only once per folder. Adding it
        // again keeps the original Added time and only replaces Appearance when a non-empty one is
        // given.
        var existing = Favorites.FindIndex(f => f.Folder == folder && string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
        if (existing < 0)
            Favorites.Add(new LibraryFavorite(path, folder, DateTime.UtcNow) { Appearance = appearance });
        else if (appearance.Length > 0)
            Favorites[existing] = Favorites[existing] with { Appearance = appearance };
        Save();
    }

    public void Remove(string path, string? folder = null)
    {
        // With no folder given, the path is removed from every folder.
        Favorites.RemoveAll(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase) && (folder is null || f.Folder == folder));
        Save();
    }

    public void Touch(string path)
    {
        // Moves the path to the front without duplicates and keeps at most 60 entries, the most
        // recent first.
        Recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Recent.Insert(0, path);
        if (Recent.Count > 60) Recent.RemoveRange(60, Recent.Count - 60);
        Save();
    }

    public bool AddFolder(string name)
    {
        name = name.Trim();
        // Names are trimmed and rejected when empty or when they duplicate an existing folder
        // regardless of case.
        if (name.Length == 0 || Folders.Contains(name, StringComparer.OrdinalIgnoreCase)) return false;
        Folders.Add(name);
        Save();
        return true;
    }

    public void RenameFolder(string from, string to)
    {
        to = to.Trim();
        // Renaming is skipped for an empty target, an unchanged name, a name already in use
        // regardless of case, or a source folder that does not exist.
        if (to.Length == 0 || from == to || Folders.Contains(to, StringComparer.OrdinalIgnoreCase)) return;
        var i = Folders.IndexOf(from);
        if (i < 0) return;
        Folders[i] = to;
        // Records are immutable, so entries in the renamed folder are replaced with copies that
        // carry the new folder name.
        Favorites = Favorites.Select(f => f.Folder == from ? f with { Folder = to } : f).ToList();
        Save();
    }

    public void DeleteFolder(string name)
    {
        Folders.Remove(name);
        Favorites.RemoveAll(f => f.Folder == name);
        // Deleting the last folder recreates a localized "Favorites" folder so the list never
        // stays empty.
        if (Folders.Count == 0) Folders.Add(Loc.T("Favorites"));
        Save();
    }
}
