using LANVORIO.Formats;
using LANVORIO.Formats.CustomMeshes;
using WolvenKit.RED4.Types;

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

    /// <summary>The static game mesh the mesh cooker starts from, at a path it looks for, in an archive of its own beside
    /// the install's (moved in whole, so no index reads it half written); the install holds none.</summary>
    public static Task CookTemplate => Template.Value;

    private static readonly Lazy<Task> Template = new(async () =>
    {
        var staging = Path.Combine(Directory, "export-template");
        var archive = Path.Combine(staging, "basegame_9_export_template.archive");
        using (var game = new GameArchiveIndex(Directory))
            await game.PackFilesAsync([new CookedFile(@"base\environment\decoration\lighting\residential\poor_desk_lamp\poor_desk_lamp_f.mesh",
                CustomCr2w.Write(new CMesh { RenderResourceBlob = new CHandle<IRenderResourceBlob>(new rendRenderMeshBlob()) }))],
                Path.Combine(staging, "raw"), archive);
        File.Move(archive, Path.Combine(Directory, "archive", "pc", "content", Path.GetFileName(archive)));
    });

    /// <summary>A fresh folder for a test's caches, beside the install and removed with it.</summary>
    public static string Scratch() => System.IO.Directory.CreateDirectory(Path.Combine(Directory, "caches", Guid.NewGuid().ToString("N"))).FullName;
}
