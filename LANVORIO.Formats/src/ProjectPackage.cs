/*
 * Packs a project's JSON into one in-memory ZIP together with the custom mesh, sound, decal and
 * material texture files it refers to, and unpacks such an archive again. Pack validates the
 * project and writes the project entry first. It then walks the ids from MeshesUsed, SoundsUsed
 * and DecalsUsed in ordinal order and copies the files of each id the library holds under a
 * "kind/id/" prefix. Unpack accepts either a ZIP or bare project JSON. For a ZIP it checks the
 * entry count and declared sizes, reads the project, groups the other entries by kind and id, and
 * hands each group to an Install method that checks the metadata and writes files through Extract.
 * Each library is reloaded once after its installs, and the caller gets back the ids that were
 * added.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Formats.CustomDecals;
using LANVORIO.Formats.CustomMeshes;
using LANVORIO.Formats.CustomSounds;

namespace LANVORIO.Formats;

// A project packed with its custom meshes, sounds, decals and textures, into one file that can be shared.
// Opening one installs whatever of them is missing or older than the packed copy.
public static class ProjectPackage
{
    public const string ContentType = "application/vnd.lanvorio.project+zip";
    /// <summary>
    /// Fixed name of the project JSON at the archive root; Pack writes it and Unpack refuses a
    /// package without it.
    /// </summary>
    public const string ProjectEntry = "project.lanvorio.json";

    /// <summary>
    /// 2L &lt;&lt; 30 is 2,147,483,648 bytes (2 GiB), the limit for the running total of every
    /// entry's declared uncompressed length in Unpack.
    /// </summary>
    public const long MaxUnpackedBytes = 2L << 30;
    /// <summary>
    /// Checked before any entry is read, so an archive with 20,001 entries is rejected outright.
    /// </summary>
    public const int MaxEntries = 20_000;

    /// <summary>
    /// Tests for the four-byte ZIP local file header signature "PK\x03\x04"; content shorter than
    /// four bytes is treated as plain project JSON.
    /// </summary>
    public static bool IsPackage(ReadOnlySpan<byte> content) =>
        content.Length >= 4 && content[0] == 'P' && content[1] == 'K' && content[2] == 3 && content[3] == 4;

    // The custom meshes a project displays
    public static IReadOnlySet<string> MeshesUsed(ProjectData project) => project.Changes.Added.Values
        .Select(a => CustomMeshPaths.IdOf(a.Mesh.Path)).OfType<string>().Where(CustomMeshPaths.IsValidId)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    // The custom sounds its triggers play
    public static IReadOnlySet<string> SoundsUsed(ProjectData project) => project.Changes.Elements.Values
        .Select(e => e.Properties.Audio?.Sound).OfType<string>().Where(CustomMeshPaths.IsValidId)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only elements of kind Decal count; resources from which CustomDecalPaths.IdOf yields null
    /// are dropped by OfType, and the set ignores case, so "Rock" and "rock" count once.
    /// </summary>
    public static IReadOnlySet<string> DecalsUsed(ProjectData project) => project.Changes.Elements.Values
        .Where(e => e.Properties.Kind == ElementKind.Decal)
        .Select(e => CustomDecalPaths.IdOf(e.Properties.Resource))
        .OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);

    // Used ids the library does not hold
    public static (IReadOnlyList<string> Meshes, IReadOnlyList<string> Sounds) Missing(
        ProjectData project, CustomMeshLibrary meshes, CustomSoundLibrary sounds) =>
        (MeshesUsed(project).Where(id => meshes.Get(id) is null).ToList(),
         SoundsUsed(project).Where(id => sounds.Get(id) is null).ToList());

    // The custom decals the project references that the library does not hold.
    public static IReadOnlyList<string> MissingDecals(ProjectData project, CustomDecalLibrary decals) =>
        DecalsUsed(project).Where(id => decals.Get(id) is null).ToList();

    /// <summary>
    /// Assets the libraries do not hold, and single files absent from disk, are left out rather
    /// than failing the pack, so a receiver may still find some ids missing.
    /// </summary>
    public static byte[] Pack(
        ProjectData project, CustomMeshLibrary meshes, CustomSoundLibrary sounds,
        MaterialStore? materials = null, CustomDecalLibrary? decals = null)
    {
        EditorDocument.ValidateProject(project);
        using var stream = new MemoryStream();
        // The archive leaves the memory stream open (last argument true); disposing the archive
        // writes its central directory, which is why ToArray runs only after this block closes.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // The project goes in first, under the name Unpack looks up.
            using (var output = zip.CreateEntry(ProjectEntry, CompressionLevel.Optimal).Open())
                JsonSerializer.Serialize(output, project, ProjectStorage.JsonOptions);

            // Ordinal ordering fixes the entry sequence, so packing the same project and files
            // twice yields entries in the same order.
            foreach (var id in MeshesUsed(project).Order(StringComparer.Ordinal))
            {
                if (meshes.Get(id) is null) continue;        // added on another machine; nothing here to send
                var folder = meshes.Folder(id);
                // InstallMesh later requires custom.json and geometry.bin and takes thumbnail.png
                // only when present.
                foreach (var file in new[] { "custom.json", "geometry.bin", "thumbnail.png" })
                    AddFile(zip, Path.Combine(folder, file), "meshes/" + id + "/" + file,
                        file == "geometry.bin" ? CompressionLevel.Optimal : CompressionLevel.Fastest);
                var textures = meshes.TexturesFolder(id);
                // Textures are gathered recursively, and their relative paths are rewritten with
                // '/' so that Unpack's split on '/' sees the same subfolders on any OS;
                // InstallMesh keeps only paths that pass SafeRelative.
                if (Directory.Exists(textures))
                    foreach (var file in Directory.EnumerateFiles(textures, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                        AddFile(zip, file, "meshes/" + id + "/textures/" + Path.GetRelativePath(textures, file).Replace('\\', '/'),
                            CompressionLevel.Fastest);
            }
            // The audio entry's name comes from the sound's metadata through info.File, which
            // InstallSound later checks.
            foreach (var id in SoundsUsed(project).Order(StringComparer.Ordinal))
            {
                var info = sounds.Get(id);
                if (info is null) continue;
                AddFile(zip, Path.Combine(sounds.Folder(id), "sound.json"), "sounds/" + id + "/sound.json", CompressionLevel.Optimal);
                AddFile(zip, sounds.FilePath(info), "sounds/" + id + "/" + info.File, CompressionLevel.NoCompression);  // already MP3 or WAV
            }
            // Decals are packed only when a decal library is supplied; each carries its metadata,
            // the image named by info.File, and a thumbnail if one exists on disk.
            if (decals is not null) foreach (var id in DecalsUsed(project).Order(StringComparer.Ordinal))
            {
                var info = decals.Get(id);
                if (info is null) continue;
                AddFile(zip, Path.Combine(decals.Folder(id), "decal.json"), "decals/" + id + "/decal.json", CompressionLevel.Optimal);
                AddFile(zip, decals.ImagePath(info), "decals/" + id + "/" + info.File, CompressionLevel.NoCompression);
                AddFile(zip, decals.ThumbnailPath(id), "decals/" + id + "/thumbnail.png", CompressionLevel.NoCompression);
            }

            // A skin the project names bundles with it, so one file carries the whole look
            if (materials is { } store && project.Changes.Materials is { Count: > 0 } skins)
                foreach (var texture in MaterialStore.TexturesOf(skins.Values.Select(m => m.Material)).Order(StringComparer.Ordinal))
                    if (store.TexturePath(texture) is { } png)
                        AddFile(zip, png, "materials/" + texture, CompressionLevel.Fastest);
        }
        return stream.ToArray();
    }

    // A file that does not exist is skipped
    private static void AddFile(ZipArchive zip, string path, string name, CompressionLevel level)
    {
        // Skipping instead of throwing is what lets an asset without a thumbnail or textures still
        // pack.
        if (!File.Exists(path)) return;
        zip.CreateEntryFromFile(path, name, level);
    }

    // Content that is not a package is read as a project file
    public static (ProjectData Project, PackageInstall Installed) Unpack(
        byte[] content, CustomMeshLibrary meshes, CustomSoundLibrary sounds, MaterialStore? materials = null, CustomDecalLibrary? decals = null)
    {
        // Non-ZIP content is parsed directly as project JSON and reports no installs.
        if (!IsPackage(content)) return (ReadProject(content), PackageInstall.None);
        using var zip = new ZipArchive(new MemoryStream(content, false), ZipArchiveMode.Read);
        if (zip.Entries.Count > MaxEntries)
            throw new InvalidDataException("This project package holds too many files.");
        long unpacked = 0;
        foreach (var entry in zip.Entries)
        {
            // Declared lengths are summed before anything is decompressed: three 1 GiB entries
            // pass after the first and second (exactly 2 GiB is allowed) and throw at the third,
            // when the total reaches 3 GiB.
            unpacked += entry.Length;
            if (entry.Length < 0 || unpacked > MaxUnpackedBytes)
                throw new InvalidDataException("This project package is too large once unpacked.");
        }

        ProjectData project;
        // The project is read and validated before any asset is installed, so a bad project leaves
        // the libraries untouched.
        using (var input = (zip.GetEntry(ProjectEntry) ?? throw new InvalidDataException("This package holds no project.")).Open())
            project = ReadProject(input);

        // meshes/<id>/<file>, sounds/<id>/<file> and decals/<id>/<file>; materials are handled below
        var pieces = zip.Entries.Where(e => e.FullName.Length > 0 && !e.FullName.EndsWith('/'))
            .Select(e => (Entry: e, Parts: e.FullName.Split('/')))
            .Where(x => x.Parts.Length >= 3 && x.Parts[0] is "meshes" or "sounds" or "decals" && CustomMeshPaths.IsValidId(x.Parts[1]))
            .GroupBy(x => (x.Parts[0], x.Parts[1]));
        // Ids actually installed, per kind; they decide which libraries reload and fill the
        // returned PackageInstall.
        var meshesAdded = new List<string>();
        var soundsAdded = new List<string>();
        var decalsAdded = new List<string>();
        foreach (var group in pieces)
        {
            // Keys are the path below the id folder: "meshes/tree/textures/bark.png" becomes
            // "textures/bark.png" in group (meshes, tree), matching the names the Install methods
            // look up.
            var files = group.ToDictionary(x => string.Join('/', x.Parts[2..]), x => x.Entry, StringComparer.Ordinal);
            switch (group.Key.Item1)
            {
                // An id is recorded only when its Install method returns true, meaning it passed
                // its checks and was newer than the installed copy.
                case "meshes": if (InstallMesh(group.Key.Item2, files, meshes)) meshesAdded.Add(group.Key.Item2); break;
                case "sounds": if (InstallSound(group.Key.Item2, files, sounds)) soundsAdded.Add(group.Key.Item2); break;
                // Decal groups are ignored without a decal library, so decalsAdded stays empty in
                // that case.
                case "decals": if (decals is not null && InstallDecal(group.Key.Item2, files, decals)) decalsAdded.Add(group.Key.Item2); break;
            }
        }
        // Each library reloads once after all of its installs rather than after every asset.
        if (meshesAdded.Count > 0) meshes.Reload();
        if (soundsAdded.Count > 0) sounds.Reload();
        // The null-forgiving operator holds because decalsAdded can only grow when decals is not
        // null.
        if (decalsAdded.Count > 0) decals!.Reload();
        if (materials is not null)
            foreach (var surface in zip.Entries.Where(e => e.FullName.StartsWith("materials/", StringComparison.Ordinal)))
            {
                var name = surface.FullName["materials/".Length..];
                // A texture is installed only if its name passes IsTextureName and the store has
                // no texture of that name yet; unlike assets, an existing texture is never
                // replaced.
                if (!MaterialStore.IsTextureName(name) || materials.TexturePath(name) is not null) continue;
                using var input = surface.Open();
                materials.InstallTexture(name, input);
            }
        return (project, new PackageInstall(meshesAdded, soundsAdded) { Decals = decalsAdded });
    }

    private static ProjectData ReadProject(byte[] content)
    {
        using var stream = new MemoryStream(content, false);
        return ReadProject(stream);
    }

    /// <summary>
    /// JSON parse failures and a literal null both surface as InvalidDataException, and the result
    /// is validated just like a packed project.
    /// </summary>
    private static ProjectData ReadProject(Stream stream)
    {
        ProjectData project;
        try { project = JsonSerializer.Deserialize<ProjectData>(stream, ProjectStorage.JsonOptions) ?? throw new InvalidDataException("Empty project."); }
        catch (JsonException ex) { throw new InvalidDataException("Not an LANVORIO project: " + ex.Message, ex); }
        EditorDocument.ValidateProject(project);
        return project;
    }

    // The id the asset's metadata claims has to match the folder it came in,
    // and only strictly newer content is installed
    private static bool InstallMesh(string id, Dictionary<string, ZipArchiveEntry> files, CustomMeshLibrary library)
    {
        // Both custom.json and geometry.bin must be in the group; the thumbnail and textures are
        // optional.
        if (!files.TryGetValue("custom.json", out var meta) || !files.ContainsKey("geometry.bin")) return false;
        var (claimed, version, _) = ReadInfo(meta);                 // no "File" on a mesh
        // A metadata id that differs from the folder id, even only in case, rejects the mesh, as
        // does unreadable metadata, whose id is null.
        if (!string.Equals(claimed, id, StringComparison.Ordinal)) return false;
        // With installed version 2, packed version 2 is skipped and packed version 3 installs.
        if (library.Get(id) is { } existing && existing.Version >= version) return false;
        var folder = library.Folder(id);
        // Only the three fixed names and textures whose every segment passes SafeRelative are
        // copied; any other entry in the group is ignored.
        var copy = files.Where(f => f.Key is "custom.json" or "geometry.bin" or "thumbnail.png"
                                   || (f.Key.StartsWith("textures/", StringComparison.Ordinal) && SafeRelative(f.Key))).ToList();
        Extract(folder, copy, "custom.json");
        return true;
    }

    // The metadata names its audio file, which has to be one of the library's own file names
    private static bool InstallSound(string id, Dictionary<string, ZipArchiveEntry> files, CustomSoundLibrary library)
    {
        if (!files.TryGetValue("sound.json", out var meta)) return false;
        var (claimed, version, file) = ReadInfo(meta);
        // The audio name must be sound.mp3 or sound.wav and present in the group, so the metadata
        // cannot direct Extract to any other file name.
        if (!string.Equals(claimed, id, StringComparison.Ordinal) || file is not ("sound.mp3" or "sound.wav")
            || !files.TryGetValue(file, out var audio)) return false;
        if (library.Get(id) is { } existing && existing.Version >= version) return false;
        Extract(library.Folder(id), [
            new KeyValuePair<string, ZipArchiveEntry>("sound.json", meta),
            new KeyValuePair<string, ZipArchiveEntry>(file, audio)], "sound.json");
        return true;
    }

    // decal.json and image.png are required; a thumbnail comes along when present
    private static bool InstallDecal(string id, Dictionary<string, ZipArchiveEntry> files, CustomDecalLibrary library)
    {
        if (!files.TryGetValue("decal.json", out var meta)) return false;
        var (claimed, version, file) = ReadInfo(meta);
        if (!string.Equals(claimed, id, StringComparison.Ordinal) || file != "image.png" || !files.TryGetValue(file, out var image)) return false;
        // Declared image size is capped at 96 MiB (100,663,296 bytes).
        if (image.Length > 96L * 1024 * 1024) return false;
        if (library.Get(id) is { } existing && existing.Version >= version) return false;
        var copy = new List<KeyValuePair<string, ZipArchiveEntry>> { new("decal.json", meta), new(file, image) };
        if (files.TryGetValue("thumbnail.png", out var thumb)) copy.Add(new("thumbnail.png", thumb));
        // A converted cook from an earlier version must not outlive the image it cooked from
        var folder = library.Folder(id);
        // Removing the cooked folder is best effort: IO and access errors are swallowed and the
        // install proceeds.
        try { if (Directory.Exists(Path.Combine(folder, "cooked"))) Directory.Delete(Path.Combine(folder, "cooked"), true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Extract(folder, copy, "decal.json");
        return true;
    }

    /// <summary>
    /// Writes each entry into folder, skipping any whose resolved path falls outside it.
    /// </summary>
    private static void Extract(string folder, IReadOnlyList<KeyValuePair<string, ZipArchiveEntry>> files, string infoFile)
    {
        // The trailing separator makes the prefix test reject sibling folders, such as "tree2"
        // when the folder is "tree".
        var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        // The metadata goes last, so an interrupted install never leaves an asset that claims
        // to be finished but holds fewer bytes than it promises
        foreach (var (name, entry) in files.OrderBy(f => f.Key == infoFile))
        {
            // Archive names use '/' and are converted to the local separator before resolving, so
            // any ".." is resolved here and caught by the check below.
            var target = Path.GetFullPath(Path.Combine(folder, name.Replace('/', Path.DirectorySeparatorChar)));
            // Entries that resolve outside the folder are skipped without error.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Written beside the target first, then moved over it
            entry.ExtractToFile(target + ".part", true);
            // The overwriting move replaces any earlier copy, so an extract that stops partway
            // leaves a .part file beside the old file rather than a truncated one in its place.
            File.Move(target + ".part", target, true);
        }
    }

    /// <summary>
    /// Each '/'-separated segment must be 1 to 120 characters of ASCII letters, digits, '.', '-',
    /// '_', space or parentheses, and not "." or "..": "textures/bark (1).png" passes, while
    /// "textures/../x.png" and "textures//x.png" fail.
    /// </summary>
    private static bool SafeRelative(string path) => path.Split('/').All(p => p.Length is > 0 and <= 120
        && p is not (".." or ".") && p.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or ' ' or '(' or ')'));

    private static (string? Id, int Version, string? File) ReadInfo(ZipArchiveEntry entry)
    {
        // Oversized or non-JSON metadata returns a null id, which every Install method then
        // rejects at its id comparison.
        if (entry.Length > 4 * 1024 * 1024) return (null, 0, null);   // metadata is a few hundred bytes
        try
        {
            using var stream = entry.Open();
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;
            var id = root.TryGetProperty("Id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
            // A Version that is missing or not a 32-bit integer reads as 1.
            var version = root.TryGetProperty("Version", out var v) && v.TryGetInt32(out var n) ? n : 1;
            var file = root.TryGetProperty("File", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
            return (id, version, file);
        }
        catch (JsonException) { return (null, 0, null); }
    }
}
