using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LANVORIO.Studio.Session;

/// <summary>
/// The game, found wherever it is installed: the environment, the build output's ancestors, every Steam library
/// (an install on a second drive is listed there), GOG's registry entry and Epic's default folder.
/// </summary>
internal static partial class GameLocator
{
    /// <summary>An installation to open: the executable the player would run and the content beside it.</summary>
    public static bool IsInstallation(string? path)
        => !string.IsNullOrWhiteSpace(path)
            && File.Exists(Path.Combine(path, "bin", "x64", "Cyberpunk2077.exe"))
            && Directory.Exists(Path.Combine(path, "archive", "pc", "content"));

    public static string? Detect()
    {
        foreach (var candidate in Candidates())
            try
            {
                // Normalises a relative path from the environment.
                if (IsInstallation(candidate)) return Path.GetFullPath(candidate);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return null;
    }

    /// <summary>Where to start asking: the environment wins, then walking up from the build output (an editor shipping
    /// inside its game tree), then every library Steam knows about, then GOG and Epic.</summary>
    private static IEnumerable<string> Candidates()
    {
        if (Environment.GetEnvironmentVariable("LANVORIO_GAME_DIR") is { Length: > 0 } fromEnvironment) yield return fromEnvironment;

        // Every ancestor up to the drive root is tried, nearest first.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
            yield return directory.FullName;

        foreach (var library in SteamLibraries()) yield return Path.Combine(library, "steamapps", "common", "Cyberpunk 2077");

        foreach (var key in new[] { @"SOFTWARE\WOW6432Node\GOG.com\Games\1423049311", @"SOFTWARE\GOG.com\Games\1423049311" })
            if (Registry.LocalMachine.OpenSubKey(key)?.GetValue("path") is string gog) yield return gog;

        // A fixed default folder, tried only after every other source.
        yield return @"C:\Program Files\Epic Games\Cyberpunk2077";
    }

    private static IEnumerable<string> SteamLibraries()
    {
        // Without Steam's registry key, no Steam library is tried. Otherwise Steam's own folder is
        // the first library.
        if (Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")?.GetValue("SteamPath") is not string steam) yield break;
        yield return steam;

        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        string text;
        // A missing file gives empty text, so only Steam's own folder is yielded.
        try { text = File.Exists(vdf) ? File.ReadAllText(vdf) : ""; }
        catch (IOException) { yield break; }

        foreach (Match match in LibraryPath().Matches(text))
            yield return match.Groups[1].Value.Replace(@"\\", @"\");
    }

    [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"")] private static partial Regex LibraryPath();
}
