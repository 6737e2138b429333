/*
 * Stores mesh surfaces on disk as files named by a key, inside a subdirectory named for the
 * current schema, and keeps their total size near a byte budget. The constructor creates that
 * subdirectory. It then starts a background task that counts existing entries, deletes sibling
 * directories from other schema generations and old temporary files, and trims if the cache is
 * over budget. Store serializes a surface in memory, appends a SHA-256 digest, writes the result
 * to a uniquely named temporary file and moves that file over the target. A running byte total,
 * which Store raises and Trim resets, decides when eviction of the oldest files is scheduled.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
namespace LANVORIO.Formats;
/// <summary>A bounded raw-mesh store. Every write creates an unpredictable temporary file and atomically replaces its hash-addressed target. Eviction is opportunistic and removes the oldest entries first.</summary>
public sealed partial class SurfaceDiskCache {
    /// <summary>The surface conversion schema identifier.</summary>
    public const string Conversion = "lanvorio-surface-v8";
    private const string VersionPrefix = "lanvorio-surface-";
    const uint Magic = 0x3153434E;
    /// <summary>
    /// AllowNamedFloatingPointLiterals lets NaN and Infinity values in appearances serialize as
    /// strings instead of throwing.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { IncludeFields = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    readonly string _root, _directory;
    readonly long _budget;
    /// <summary>
    /// _bytes is an estimate of the stored size; Trim replaces it with the measured sum of entry
    /// files.
    /// </summary>
    long _bytes, _writes, _hits, _misses;
    /// <summary>
    /// This is 1 while a trim task is scheduled or running and 0 otherwise.
    /// </summary>
    int _trimming;
    /// <summary>The number of validated cache hits since process startup, read with volatile semantics as an observational statistic.</summary>
    public long Hits => Interlocked.Read(ref _hits);
    /// <summary>The number of cold decodes since process startup, read with volatile semantics as an observational statistic.</summary>
    public long Misses => Interlocked.Read(ref _misses);
    /// <summary>The full path to the compatibility partition containing this generation's content-addressed objects.</summary>
    public string Directory => _directory;
    /// <summary>Initializes the disk cache layout and schedules asynchronous directory reconciliation, stale-entry deletion, temporary cleanup, and budget eviction.</summary>
    public SurfaceDiskCache(string directory, long budget) {
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        // The budget never goes below 64 MiB, so a requested 10 MiB becomes 67,108,864 bytes.
        _budget = Math.Max(budget, 64L << 20);
        _directory = Path.Combine(_root, Conversion);
        System.IO.Directory.CreateDirectory(_directory);
        _ = Task.Run(() => {
            try {
                long total = 0;
                foreach (FileInfo file in new DirectoryInfo(_directory).EnumerateFiles("*.surface")) total += file.Length;
                // The count is added rather than assigned because Store may already have added
                // bytes before this task runs.
                Interlocked.Add(ref _bytes, total);
                // Every sibling directory with the schema prefix is deleted except the current
                // partition, compared case-insensitively; a directory that fails to delete is
                // skipped.
                foreach (DirectoryInfo stale in new DirectoryInfo(_root).EnumerateDirectories($"{VersionPrefix}*")) if (!string.Equals(stale.FullName, _directory, StringComparison.OrdinalIgnoreCase)) try { stale.Delete(true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                // Temporary files younger than ten minutes are kept because they may belong to a
                // Store still in progress.
                foreach (FileInfo temp in new DirectoryInfo(_directory).EnumerateFiles("*.tmp-*")) if (DateTime.UtcNow - temp.LastWriteTimeUtc > TimeSpan.FromMinutes(10)) try { temp.Delete(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                if (Interlocked.Read(ref _bytes) > _budget) Trim();
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        });
    }
    /// <summary>Computes the version-scoped content-address for a resource's 40-hex archive-entry SHA-1 plus an archive-set fingerprint.</summary>
    public static string Key(LANVORIO.Core.ResourceProvenance source, string archiveSet) {
        // A null or wrongly sized fingerprint fails this pattern; uppercasing makes the hex case
        // irrelevant to the key.
        if (source.EntrySha1 is not { Length: 40 }) throw new InvalidDataException("A cache key requires an archive-entry fingerprint.");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Conversion}|{source.Hash:x16}|{source.EntrySha1.ToUpperInvariant()}|{archiveSet}")));
    }
    /// <summary>Atomically stores a raw surface envelope.</summary>
    public void Store(string key, LANVORIO.Core.MeshSurface surface) {
        // The GUID suffix keeps concurrent stores of the same key on separate temporary files.
        string destination = Path.Combine(_directory, $"{key}.surface"), temporary = $"{destination}.tmp-{Guid.NewGuid():N}";
        try {
            using MemoryStream body = new();
            using (BinaryWriter writer = new(body, Encoding.UTF8, true)) {
                writer.Write(Magic); writer.Write(key); writer.Write(surface.Mesh);
                writer.Write(surface.Uvs.Length);
                for (int index = 0; index < surface.Uvs.Length; index++) {
                    // If there are fewer vertex counts than UV sets, 0 is written for the missing
                    // ones.
                    writer.Write(index < surface.VertexCounts.Length ? surface.VertexCounts[index] : 0);
                    Vector2[]? uvs = surface.Uvs[index];
                    // A length of -1 marks a null UV set, so it stays distinct from an empty one,
                    // which writes 0.
                    writer.Write(uvs is { } ? uvs.Length : -1);
                    // Flush pushes the writer's buffered bytes first. The vectors then go in raw
                    // at 8 bytes each, so 3 vectors add 24 bytes.
                    if (uvs is { }) { writer.Flush(); body.Write(MemoryMarshal.AsBytes<Vector2>(uvs.AsSpan())); }
                }
                byte[] appearances = JsonSerializer.SerializeToUtf8Bytes(surface.Appearances.ToDictionary(e => e.Key, e => e.Value, StringComparer.Ordinal), Options);
                writer.Write(appearances.Length); writer.Write(appearances);
            }
            // GetBuffer can be longer than the data, so the digest covers only the first Length
            // bytes.
            byte[] digest = SHA256.HashData(body.GetBuffer().AsSpan(0, checked((int)body.Length)));
            body.Write(digest);
            using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.None)) output.Write(body.GetBuffer(), 0, checked((int)body.Length));
            File.Move(temporary, destination, true);
            // A trim on every 1024th write also resyncs _bytes, since overwriting a key adds its
            // size without subtracting the old file. When the total is already over budget,
            // short-circuiting skips the increment.
            if (Interlocked.Add(ref _bytes, body.Length) > _budget || Interlocked.Increment(ref _writes) % 1024 == 0) ScheduleTrim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }
    void ScheduleTrim() {
        // Only the caller that flips the flag from 0 to 1 starts a trim; the others return.
        if (Interlocked.CompareExchange(ref _trimming, 1, 0) != 0) return;
        _ = Task.Run(() => { try { Trim(); } finally { Volatile.Write(ref _trimming, 0); } });
    }
    void Trim() {
        try {
            FileInfo[] files = new DirectoryInfo(_directory).EnumerateFiles("*.surface").ToArray();
            long total = files.Sum(f => f.Length);
            // Under budget, only the counter is corrected.
            if (total <= _budget) { Interlocked.Exchange(ref _bytes, total); return; }
            // Eviction stops at 85% of the budget, so the 64 MiB minimum yields 671,088 × 85 =
            // 57,042,480 bytes.
            long low = _budget / 100 * 85;
            // Files go oldest write time first, and a failed delete leaves the total unchanged.
            foreach (FileInfo file in files.OrderBy(f => f.LastWriteTimeUtc)) {
                if (total <= low) break;
                long length = file.Length;
                try { file.Delete(); total -= length; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            Interlocked.Exchange(ref _bytes, total);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
