using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats.CustomMeshes;

/// <summary>Reads and writes one resource through the CR2W reader and writer, for the files the cookers build.</summary>
public static class CustomCr2w
{
    /// <summary>The parsed file; the caller disposes it. Throws InvalidDataException when the bytes do not read.</summary>
    public static CR2WFile Read(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, 0, bytes.Length, false, true);
        using var reader = new CR2WReader(stream);
        var result = reader.ReadFile(out var file, true);
        if (result != EFileReadErrorCodes.NoError || file is null)
        {
            file?.Dispose();
            throw new InvalidDataException($"CR2W read failed: {result}");
        }
        return file;
    }

    /// <summary>The resource as the bytes of a CR2W file with it as its root.</summary>
    public static byte[] Write(RedBaseClass root)
    {
        using var file = new CR2WFile { RootChunk = root };
        using var stream = new MemoryStream();
        using (var writer = new CR2WWriter(stream, System.Text.Encoding.UTF8, true))
            writer.WriteFile(file);
        return stream.ToArray();
    }
}
