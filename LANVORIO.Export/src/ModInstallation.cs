using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Formats;

namespace LANVORIO.Export;

/// <summary>One file an installation placed in the game folder, relative to it, with the hash it
/// had when it was copied.</summary>
public sealed record InstalledFile(string RelativePath, string Sha256, long Bytes);

/// <summary>What an installation placed: the export it came from, every file and the folders it
/// had to create, so removing the mod deletes exactly those.</summary>
public sealed record InstallReceipt(Guid ProjectId, string ProjectName, string ExportDirectory, string GameDirectory,
    DateTimeOffset InstalledUtc, InstalledFile[] Files, string[] Folders);

/// <summary>Copies an export's mod files into the game folder where the game loads mods, and
/// removes them again by the receipt it writes.</summary>
public static class ModInstallation
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Checks the export against its manifest and the game's current sectors, copies its
    /// <c>archive/pc/mod</c> files into the game folder and returns the path of the receipt.</summary>
    public static async Task<string> InstallAsync(string exportDirectory, GameArchiveIndex index, string receiptsDirectory,
        CancellationToken cancellation)
    {
        var manifest = ModExporter.ReadManifest(exportDirectory);
        // The sectors the export was made against must still be the game's: a patch that changed
        // one makes the mod's edits land on other nodes.
        foreach (var baseline in manifest.SourceBaselines)
        {
            cancellation.ThrowIfCancellationRequested();
            var current = await index.LoadSectorAsync(baseline.Hash, cancellation);
            if (current.Resource.Fingerprint != baseline.Fingerprint)
                throw new InvalidDataException($"The game's sector {baseline.Path} changed since the export; export again.");
        }
        var files = manifest.Files.Where(f => f.RelativePath.StartsWith(ModExporter.ModFolder + "/", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (files.Length == 0) throw new InvalidDataException("The export has no archive/pc/mod files to install.");
        foreach (var file in files)
            if (!File.Exists(Source(exportDirectory, file)) || !string.Equals(ModExporter.HashFile(Source(exportDirectory, file)), file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{file.RelativePath} changed since the export; export again.");

        var game = Path.GetFullPath(index.GameDirectory);
        var placed = new List<InstalledFile>();
        var folders = new List<string>();
        try
        {
            foreach (var file in files)
            {
                cancellation.ThrowIfCancellationRequested();
                var target = Inside(game, file.RelativePath);
                // Another mod's file of the same name is never overwritten; an earlier install of
                // this same export is.
                if (File.Exists(target) && !string.Equals(ModExporter.HashFile(target), file.Sha256, StringComparison.OrdinalIgnoreCase)
                    && !OwnedByReceipt(receiptsDirectory, manifest.ProjectId, file.RelativePath))
                    throw new IOException($"{file.RelativePath} already exists in the game folder and is not this mod's: remove it first.");
                for (var folder = Path.GetDirectoryName(target)!; !Directory.Exists(folder); folder = Path.GetDirectoryName(folder)!)
                    folders.Add(Path.GetRelativePath(game, folder).Replace('\\', '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Source(exportDirectory, file), target, overwrite: true);
                placed.Add(new InstalledFile(file.RelativePath, file.Sha256, file.Bytes));
            }
        }
        catch
        {
            // A failed install leaves nothing behind.
            foreach (var file in placed) File.Delete(Inside(game, file.RelativePath));
            RemoveEmpty(game, folders);
            throw;
        }

        Directory.CreateDirectory(receiptsDirectory);
        var receipt = Path.Combine(receiptsDirectory, $"{manifest.ProjectId:N}.json");
        File.WriteAllText(receipt, JsonSerializer.Serialize(new InstallReceipt(manifest.ProjectId, manifest.ProjectName,
            Path.GetFullPath(exportDirectory), game, DateTimeOffset.UtcNow, [.. placed], [.. folders]), Json));
        return receipt;
    }

    /// <summary>Deletes the files the receipt names that still hold what was installed, then the
    /// folders that emptied and the receipt. A file the user changed since is left in place.</summary>
    public static void Uninstall(string receipt, string gameDirectory)
    {
        var installed = JsonSerializer.Deserialize<InstallReceipt>(File.ReadAllText(receipt))
            ?? throw new InvalidDataException("Not an installation receipt: " + receipt);
        var game = Path.GetFullPath(gameDirectory);
        var kept = new List<string>();
        foreach (var file in installed.Files)
        {
            var target = Inside(game, file.RelativePath);
            if (!File.Exists(target)) continue;
            if (!string.Equals(ModExporter.HashFile(target), file.Sha256, StringComparison.OrdinalIgnoreCase)) { kept.Add(file.RelativePath); continue; }
            File.Delete(target);
        }
        RemoveEmpty(game, installed.Folders ?? []);
        File.Delete(receipt);
        if (kept.Count > 0)
            throw new IOException("These files changed since the install and were left in place: " + string.Join(", ", kept));
    }

    /// <summary>Removes the folders an install created once they are empty, deepest first.</summary>
    private static void RemoveEmpty(string game, IEnumerable<string> folders)
    {
        foreach (var folder in folders.Select(f => Inside(game, f)).OrderByDescending(f => f.Length))
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }

    private static string Source(string exportDirectory, PackageFile file) =>
        Path.Combine(exportDirectory, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));

    private static bool OwnedByReceipt(string receiptsDirectory, Guid project, string relativePath)
    {
        var path = Path.Combine(receiptsDirectory, $"{project:N}.json");
        return File.Exists(path) && JsonSerializer.Deserialize<InstallReceipt>(File.ReadAllText(path))?.Files
            .Any(f => string.Equals(f.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase)) == true;
    }

    /// <summary>A relative path under the game folder, refusing one that leaves it.</summary>
    private static string Inside(string game, string relative)
    {
        var target = Path.GetFullPath(Path.Combine(game, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(game.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{relative} points outside the game folder.");
        return target;
    }
}
