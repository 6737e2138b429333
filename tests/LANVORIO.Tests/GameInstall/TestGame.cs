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

    /// <summary>A fresh folder for a test's caches, beside the install and removed with it.</summary>
    public static string Scratch() => System.IO.Directory.CreateDirectory(Path.Combine(Directory, "caches", Guid.NewGuid().ToString("N"))).FullName;
}
