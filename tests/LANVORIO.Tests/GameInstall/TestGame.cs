using LANVORIO.Formats;

namespace LANVORIO.Tests.GameInstall;

/// <summary>
/// The synthetic install the tests open, written once per test run: the index loads the game's compression library
/// from one install per process, so every test that opens a game opens this one.
/// </summary>
public static class TestGame
{
    private static readonly Lazy<string> Install = new(() =>
    {
        var directory = System.IO.Directory.CreateTempSubdirectory("lanvorio-game-").FullName;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => System.IO.Directory.Delete(directory, true);
        LANVORIO.Stubs.GameInstall.Write(directory);
        return directory;
    });

    public static string Directory => Install.Value;

    /// <summary>The install's index, built; with <paramref name="expansion"/>, over the expansion's archives too.</summary>
    public static async Task<GameArchiveIndex> OpenAsync(bool expansion = false)
    {
        var index = new GameArchiveIndex(Directory, includeExpansion: expansion);
        await index.BuildAsync();
        return index;
    }

    /// <summary>A fresh folder for a test's caches, beside the install and removed with it.</summary>
    public static string Scratch() => System.IO.Directory.CreateDirectory(Path.Combine(Directory, "caches", Guid.NewGuid().ToString("N"))).FullName;
}
