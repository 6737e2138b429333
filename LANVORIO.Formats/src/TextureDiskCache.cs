using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LANVORIO.Core;
namespace LANVORIO.Formats;
/// <summary>A bounded decoded-texture store with hash-addressed entries and oldest-first eviction.</summary>
public sealed partial class TextureDiskCache {
    /// <summary>The decoded-texture schema identifier.</summary>
    public const string Conversion = "lanvorio-texture-v1";
    private const string VersionPrefix = "lanvorio-texture-";
    const uint Magic = 0x3154434E;
    const int MaximumMips = 16;
    const int MaximumLayers = 64;
    readonly string _root, _directory;
    readonly long _budget;
    long _bytes, _writes, _hits, _misses;
    int _trimming;
    public long Hits => Interlocked.Read(ref _hits);
    public long Misses => Interlocked.Read(ref _misses);
    public string Directory => _directory;
    /// <summary>Initializes the layout, schedules reconciliation and orphan cleanup, and uses a 256 MiB minimum budget.</summary>
    public TextureDiskCache(string directory, long budget) {
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        // 256 << 20 = 268,435,456 bytes, computed as int and widened to long.
        _budget = Math.Max(budget, 256 << 20);
        _directory = Path.Combine(_root, Conversion);
        System.IO.Directory.CreateDirectory(_directory);
        _ = Task.Run(() => {
            try {
                long total = 0;
                foreach (FileInfo file in new DirectoryInfo(_directory).EnumerateFiles("*.tex")) total += file.Length;
                // Adds rather than assigns, because writes may already have updated the counter.
                Interlocked.Add(ref _bytes, total);
                // Directories of other texture conversion versions are deleted. Failures are
                // ignored, and the directory is retried on the next startup.
                foreach (DirectoryInfo stale in new DirectoryInfo(_root).EnumerateDirectories($"{VersionPrefix}*")) if (!string.Equals(stale.FullName, _directory, StringComparison.OrdinalIgnoreCase)) try { stale.Delete(true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                // Only temporaries older than ten minutes are removed, leaving in-flight writes
                // intact.
                foreach (FileInfo temp in new DirectoryInfo(_directory).EnumerateFiles("*.tmp-*")) if (DateTime.UtcNow - temp.LastWriteTimeUtc > TimeSpan.FromMinutes(10)) try { temp.Delete(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                if (Interlocked.Read(ref _bytes) > _budget) Trim();
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        });
    }
    /// <summary>SHA-256 of schema + type + hash + archive's declaring entry SHA-1 + max size.</summary>
    public static string Key(ulong texture, string entrySha1, int maximumSize, bool mask) {
        if (entrySha1 is not { Length: 40 }) throw new InvalidDataException("A cache key requires an archive-entry fingerprint.");
        Encoding utf = Encoding.UTF8;
        // The mask and texture kinds, and each maximumSize, get distinct keys for the same source
        // texture.
        return Convert.ToHexString(SHA256.HashData(utf.GetBytes($"{Conversion}|{(mask ? "mask" : "texture")}|{texture:x16}|{entrySha1.ToUpperInvariant()}|{maximumSize}")));
    }
    /// <summary>Attempts to read a previously decoded texture. Returns <see langword="null"/> when absent or not a texture.</summary>
    public TextureData? ReadTexture(string key) => Read(key, false) as TextureData;
    /// <summary>Attempts to read a previously decoded mask. Returns <see langword="null"/> when absent or not a mask.</summary>
    public MaskData? ReadMask(string key) => Read(key, true) as MaskData;
    /// <summary>Populates the fixed-size binary header: magic, mask/sRGB flags, dimensions, and two further counts.</summary>
    static void Head(Span<byte> head, bool mask, bool srgb, int width, int height, int third, int count) {
        // Clearing zeroes the padding at bytes 6–7 and any bytes after offset 24.
        head.Clear();
        // Fields are written in native byte order: magic at 0, flags at 4–5, width at 8, height at
        // 12, then the two counts at 16 and 20. The span must hold at least 24 bytes.
        MemoryMarshal.Write(head, Magic);
        head[4] = (byte)(mask ? 1 : 0); head[5] = (byte)(srgb ? 1 : 0);
        MemoryMarshal.Write(head[8..], width); MemoryMarshal.Write(head[12..], height);
        MemoryMarshal.Write(head[16..], third); MemoryMarshal.Write(head[20..], count);
    }
    /// <summary>Computes a simple order-sensitive 64-bit digest by rotating the accumulator before XORing each 64-bit word or trailing byte.</summary>
    static ulong Sum(ReadOnlySpan<byte> data, ulong sum) {
        // Whole 8-byte words are folded in native byte order, so the digest depends on machine
        // endianness.
        ReadOnlySpan<ulong> words = MemoryMarshal.Cast<byte, ulong>(data);
        foreach (ulong value in words) sum = BitOperations.RotateLeft(sum, 1) ^ value;
        // Up to 7 trailing bytes are folded one at a time. Empty input returns the seed unchanged.
        ReadOnlySpan<byte> rest = data[(words.Length * 8)..];
        foreach (byte value in rest) sum = BitOperations.RotateLeft(sum, 1) ^ value;
        return sum;
    }
    void ScheduleTrim() {
        if (Interlocked.CompareExchange(ref _trimming, 1, 0) != 0) return;
        _ = Task.Run(() => { try { Trim(); } finally { Volatile.Write(ref _trimming, 0); } });
    }
    void Trim() {
        try {
            FileInfo[] files = new DirectoryInfo(_directory).EnumerateFiles("*.tex").ToArray();
            long total = files.Sum(f => f.Length);
            if (total <= _budget) { Interlocked.Exchange(ref _bytes, total); return; }
            // Eviction goes down to 85% of the budget. At 256 MiB: 268,435,456 / 100 * 85 =
            // 228,170,090 bytes.
            long low = _budget / 100 * 85;
            // Oldest last-write time is evicted first.
            foreach (FileInfo file in files.OrderBy(f => f.LastWriteTimeUtc)) {
                if (total <= low) break;
                long length = file.Length;
                // A file that fails to delete stays counted in the total.
                try { file.Delete(); total -= length; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            Interlocked.Exchange(ref _bytes, total);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
