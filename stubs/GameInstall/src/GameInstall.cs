// Stands in for the game's installation, a host program these machines don't have. It writes a small synthetic install
// in the WolvenKit stand-in's own formats (archives as zips of entries keyed by path hash, CR2W files as object
// graphs): the streaming world at the path the code names, its blocks, a few sectors with the kinds of nodes the editor
// shows and edits, the meshes and materials they name, a terrain cell, a road piece, a navigation tile, traffic lanes
// with their spatial file, a decoration mesh the custom mesh cook starts from, an effect with its particle system and
// a sound bank. It holds data only; everything made of it is made by the project's own readers.
using WolvenKit.Common.Services;
using WolvenKit.Modkit.RED4;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;
using LANVORIO.Formats.GameAudio;
using LANVORIO.Formats.Navigation;

namespace LANVORIO.Stubs;

public static partial class GameInstall
{
    /// <summary>The folder of the compiled world, as the navigation reader names it; the world is named after its folder.</summary>
    public static readonly string WorldFolder = GameNavigation.SectorFolder;
    public static readonly string WorldPath = WorldFolder + WorldFolder.Split('\\')[2] + ".streamingworld";
    public const string ArchiveName = "basegame_1_world.archive";

    /// <summary>Writes the install into <paramref name="directory"/>: the game's library the archive readers load,
    /// the world archive and the two sound archives.</summary>
    public static void Write(string directory)
    {
        var content = Directory.CreateDirectory(Path.Combine(directory, "archive", "pc", "content")).FullName;
        // The compression library the readers load from the game before opening archives; the stand-in's archives
        // are not compressed, so an empty file is enough. The game's executable beside it is what the Studio looks for
        // to tell an installation (GameLocator); nothing runs it, so it is empty too.
        var binaries = Directory.CreateDirectory(Path.Combine(directory, "bin", "x64")).FullName;
        File.WriteAllBytes(Path.Combine(binaries, "oo2ext_7_win64.dll"), []);
        File.WriteAllBytes(Path.Combine(binaries, "Cyberpunk2077.exe"), []);
        Pack(Path.Combine(content, ArchiveName), [.. World(), .. Resources(), .. Authoring()]);
        var sounds = GameSounds.ArchivePaths(directory);
        Pack(sounds[0], Events());
        Pack(sounds[1], Banks());
    }

    /// <summary>Packs the files, by depot path, into an archive through the stand-in's own packer.</summary>
    private static void Pack(string archive, IEnumerable<(string Path, byte[] Data)> files)
    {
        var raw = Directory.CreateTempSubdirectory("game-install-");
        try
        {
            foreach (var (depot, data) in files)
            {
                var path = Path.Combine([raw.FullName, .. depot.Split('\\')]);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, data);
            }
            using var packed = new ModTools(null!, null!, new HashService(), null!, null!, null!)
                .Pack(raw, new DirectoryInfo(Path.GetDirectoryName(archive)!), Path.GetFileNameWithoutExtension(archive))
                ?? throw new IOException("The archive could not be packed: " + archive);
        }
        finally { raw.Delete(true); }
    }

    /// <summary>A CR2W file of the stand-in, with its embedded files by depot path.</summary>
    private static byte[] Cr2w(RedBaseClass root, params (string Name, RedBaseClass Content)[] embedded)
    {
        var file = new CR2WFile { RootChunk = root };
        foreach (var (name, content) in embedded)
            file.EmbeddedFiles.Add(new CR2WEmbeddedFile { FileName = name, Content = content });
        using var memory = new MemoryStream();
        using (var writer = new CR2WWriter(memory, null, true)) writer.WriteFile(file);
        return memory.ToArray();
    }

    private static Vector4 V4(float x, float y, float z, float w = 1) => new() { X = x, Y = y, Z = z, W = w };
    private static Vector3 V3(float x, float y, float z) => new() { X = x, Y = y, Z = z };
    private static Box Box(float x0, float y0, float z0, float x1, float y1, float z1) => new() { Min = V4(x0, y0, z0), Max = V4(x1, y1, z1) };
}
