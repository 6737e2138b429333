/*
 * Reads a mesh surface entry back from the cache directory. The file is first checked against its
 * trailing SHA-256 hash, then parsed field by field in the order Store wrote them, with every
 * count and length bounded by the bytes left. Read shares _directory, the hit and miss counters,
 * Magic and the JSON Options with the rest of the class.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LANVORIO.Core;

namespace LANVORIO.Formats;

public sealed partial class SurfaceDiskCache {
    /// <summary>Reads back a surface as <see cref="Store"/> framed it; null when absent, of another key, or damaged
    /// (a damaged entry is deleted). A hit refreshes the entry's write time, so trimming drops unused entries first.</summary>
    public MeshSurface? Read(string key) {
        // The key is the file name, so an entry is found without any index.
        string path = Path.Combine(_directory, $"{key}.surface");
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Interlocked.Increment(ref _misses); return null; }
        MeshSurface? surface = null;
        try {
            // The last 32 bytes are a SHA-256 of everything before them. 36 is the smallest
            // possible entry: the 4-byte magic plus the hash. A mismatch counts as damage and
            // deletes the file.
            if (bytes.Length < 36 || !SHA256.HashData(bytes.AsSpan(0, bytes.Length - 32)).AsSpan().SequenceEqual(bytes.AsSpan(bytes.Length - 32)))
                throw new InvalidDataException("Damaged surface entry.");
            // The stream stops before the hash, so the remaining-length checks below never count
            // it as payload.
            using var reader = new BinaryReader(new MemoryStream(bytes, 0, bytes.Length - 32, false), Encoding.UTF8);
            if (reader.ReadUInt32() != Magic) throw new InvalidDataException("Not a surface entry.");
            // A different key stored under this file name leaves surface null, which is a miss,
            // but the file is kept.
            if (reader.ReadString() == key) {
                ulong mesh = reader.ReadUInt64();
                int sets = reader.ReadInt32();
                if (sets is < 0 or > 65536) throw new InvalidDataException("Invalid UV set count.");
                var counts = new int[sets];
                var uvs = new Vector2[]?[sets];
                for (int index = 0; index < sets; index++) {
                    counts[index] = reader.ReadInt32();
                    int length = reader.ReadInt32();
                    // A length of -1 marks an absent UV set. Otherwise length counts 8-byte
                    // Vector2 values and must fit in the bytes left, so a damaged length cannot
                    // allocate a huge array.
                    if (length < -1 || (long)length * 8 > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Invalid UV length.");
                    if (length < 0) continue;
                    uvs[index] = new Vector2[length];
                    // The floats are read directly into the array's memory, in this machine's byte
                    // order.
                    reader.BaseStream.ReadExactly(MemoryMarshal.AsBytes(uvs[index].AsSpan()));
                }
                int json = reader.ReadInt32();
                if (json < 0 || json > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Invalid appearance length.");
                var appearances = JsonSerializer.Deserialize<Dictionary<string, SurfaceMaterial[]>>(reader.ReadBytes(json), Options)
                    ?? throw new InvalidDataException("Missing appearances.");
                surface = new MeshSurface(mesh, uvs!, counts, appearances);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or JsonException or NotSupportedException) {
            // A damaged entry is deleted. If the delete fails, that is ignored and the read is
            // still a miss.
            try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        if (surface is null) { Interlocked.Increment(ref _misses); return null; }
        Interlocked.Increment(ref _hits);
        // Touching the write time marks the entry as used; a failure to touch it does not undo the
        // hit.
        try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return surface;
    }
}
