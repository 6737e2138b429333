using System.Text.Json;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

/// <summary>
/// The prefabs saved on this machine, shared by every project: one JSON file per prefab under the
/// state directory, named after the prefab.
/// </summary>
internal static class PrefabLibrary
{
    /// <summary>One saved prefab as the Add panel lists it.</summary>
    public sealed record Entry(string Name, string Path, int Items, DateTime Saved);

    // Vector3 and Quaternion keep their components in fields.
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };

    /// <summary>The folder the prefab files live in.</summary>
    public static string Directory => System.IO.Path.Combine(StudioSettings.StateDirectory, "Prefabs");

    /// <summary>Every readable prefab, newest first; a file that does not read as a prefab is left out.</summary>
    public static IReadOnlyList<Entry> List()
    {
        if (!System.IO.Directory.Exists(Directory)) return [];
        var entries = new List<Entry>();
        foreach (string file in System.IO.Directory.EnumerateFiles(Directory, "*.json"))
        {
            try
            {
                StudioSession.Prefab prefab = Load(file);
                entries.Add(new Entry(prefab.Name, file, prefab.Items.Length, File.GetLastWriteTime(file)));
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException) { }
        }
        return [.. entries.OrderByDescending(e => e.Saved)];
    }

    /// <summary>Reads one prefab file.</summary>
    public static StudioSession.Prefab Load(string path) =>
        JsonSerializer.Deserialize<StudioSession.Prefab>(File.ReadAllText(path), Json)
        ?? throw new InvalidDataException(Loc.F("{0} holds no prefab.", System.IO.Path.GetFileName(path)));

    /// <summary>Saves a prefab under its name; a prefab of the same name is replaced.</summary>
    public static Entry Save(StudioSession.Prefab prefab)
    {
        System.IO.Directory.CreateDirectory(Directory);
        string path = PathOf(prefab.Name);
        File.WriteAllText(path, JsonSerializer.Serialize(prefab, Json));
        return new Entry(prefab.Name, path, prefab.Items.Length, File.GetLastWriteTime(path));
    }

    /// <summary>Renames a saved prefab: the file follows its new name.</summary>
    public static Entry Rename(Entry entry, string name)
    {
        StudioSession.Prefab prefab = Load(entry.Path) with { Name = name.Trim() };
        Entry saved = Save(prefab);
        if (!string.Equals(saved.Path, entry.Path, StringComparison.OrdinalIgnoreCase)) File.Delete(entry.Path);
        return saved;
    }

    /// <summary>Removes a saved prefab.</summary>
    public static void Delete(Entry entry) => File.Delete(entry.Path);

    /// <summary>The file a prefab name is saved to: characters a file name cannot hold become '_'.</summary>
    private static string PathOf(string name)
    {
        char[] invalid = System.IO.Path.GetInvalidFileNameChars();
        string file = new([.. name.Trim().Select(c => invalid.Contains(c) ? '_' : c)]);
        return System.IO.Path.Combine(Directory, (file.Length == 0 ? "Prefab" : file) + ".json");
    }
}
