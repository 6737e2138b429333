/*
 * Loads one cache entry file back into a MeshAsset. It first checks the file size, then reads the
 * whole file and verifies a SHA-256 trailer. It then decodes, in order, a tag, the key and three
 * header strings, the bounds, the object type, the mesh parts and the named colour tables. A file
 * that fails to read, names another key or is over budget is a plain miss. A file that fails to
 * decode is counted in _corrupt and deleted. A hit touches the file's write time.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using LANVORIO.Core;

namespace LANVORIO.Formats;

public sealed partial class ConvertedMeshCache
{
    /// <summary>
    /// Reads back an entry as <see cref="Write"/> framed it. Null when it is missing, holds another key, or its
    /// mesh would exceed <paramref name="maximumBytes"/>; an entry whose digest or layout does not hold is
    /// counted as corrupt and deleted. A hit refreshes the entry's write time, so trimming drops the least
    /// recently used entries first.
    /// </summary>
    private MeshAsset? TryRead(string path, string key, long maximumBytes, CancellationToken cancellation)
    {
        // The read happens outside the decoding try, so a locked or unreadable file is only a miss
        // and is never counted or deleted as corrupt.
        byte[] bytes;
        try
        {
            var file = new FileInfo(path);
            // The file carries the mesh plus a few kilobytes of framing, so a far larger file cannot fit.
            if (!file.Exists || file.Length - 65536 > maximumBytes) return null;
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // OperationCanceledException is not among the caught types below, so cancellation always
        // propagates instead of marking the entry corrupt.
        cancellation.ThrowIfCancellationRequested();
        try
        {
            // The last 32 bytes hold the SHA-256 of everything before them; 36 is the four-byte
            // tag plus that digest, so anything shorter cannot be an entry.
            if (bytes.Length < 36 || !SHA256.HashData(bytes.AsSpan(0, bytes.Length - 32)).AsSpan().SequenceEqual(bytes.AsSpan(bytes.Length - 32)))
                throw new InvalidDataException("The cache entry's digest does not match.");
            // The stream ends before the digest, so the remaining-length checks below measure
            // payload only, and a truncated payload surfaces as EndOfStreamException.
            using var reader = new BinaryReader(new MemoryStream(bytes, 0, bytes.Length - 32, false), Encoding.UTF8);
            if (reader.ReadUInt32() != 0x314D434Eu) throw new InvalidDataException("Not a mesh cache entry.");
            // A key mismatch returns before the corrupt handler, so the file is left in place and
            // not counted.
            if (ReadString(reader) != key) return null;
            string resourcePath = ReadString(reader), sourceHash = ReadString(reader), sourceArchive = ReadString(reader);
            var bounds = new Bounds3(ReadVector(reader), ReadVector(reader));
            byte objectType = reader.ReadByte();
            int count = reader.ReadInt32();
            if (count < 0 || count > 65536) throw new InvalidDataException("Invalid part count.");
            var parts = new MeshPart[count];
            for (int p = 0; p < count; p++)
            {
                cancellation.ThrowIfCancellationRequested();
                string name = ReadString(reader);
                uint lodMask = reader.ReadUInt32();
                bool oneSided = reader.ReadBoolean();
                int vertices = reader.ReadInt32(), indices = reader.ReadInt32();
                // The product is computed in long so a huge stored count cannot overflow. The
                // check runs before allocating, so a damaged count cannot request arrays larger
                // than the bytes left.
                long needed = (long)vertices * Marshal.SizeOf<MeshVertex>() + (long)indices * sizeof(uint);
                if (vertices < 0 || indices < 0 || needed > reader.BaseStream.Length - reader.BaseStream.Position)
                    throw new InvalidDataException("Invalid part size.");
                var vertexArray = new MeshVertex[vertices];
                var indexArray = new uint[indices];
                // Vertices and indices are copied as raw memory, so MeshVertex's layout and the
                // byte order must match what Write emitted.
                reader.BaseStream.ReadExactly(MemoryMarshal.AsBytes(vertexArray.AsSpan()));
                reader.BaseStream.ReadExactly(MemoryMarshal.AsBytes(indexArray.AsSpan()));
                parts[p] = new MeshPart(name, lodMask, vertexArray, indexArray) { OneSided = oneSided };
            }
            int colorCount = reader.ReadInt32();
            if (colorCount < 0 || colorCount > 65536) throw new InvalidDataException("Invalid colour count.");
            var colors = new Dictionary<string, Vector4[]>(colorCount);
            for (int c = 0; c < colorCount; c++)
            {
                string name = ReadString(reader);
                int length = reader.ReadInt32();
                // Each colour takes 16 bytes, four floats.
                if (length < 0 || (long)length * 16 > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Invalid colour length.");
                var values = new Vector4[length];
                for (int v = 0; v < length; v++) values[v] = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                // A repeated name keeps only its last table.
                colors[name] = values;
            }
            var asset = new MeshAsset(resourcePath, sourceHash, parts, bounds, sourceArchive, 0)
            {
                ObjectType = objectType,
                AppearanceColors = colors.Count > 0 ? colors : null,
            };
            // This is the exact size test; the file-size check above only rules out files far too
            // large.
            if (asset.CpuBytes > maximumBytes) return null;
            // Failing to touch the file does not stop the hit from being returned.
            try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return asset;
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or ArgumentException)
        {
            // Only these three exception kinds mark the entry corrupt; any other exception
            // propagates and leaves the file alone.
            Interlocked.Increment(ref _corrupt);
            DeleteQuietly(new FileInfo(path));
            return null;
        }
    }
}
