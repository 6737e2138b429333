/*
 * Caches converted meshes as binary files in a versioned subdirectory, each named by a SHA-256 key
 * built from the conversion tag and the source fingerprints, and keeps their total size near a
 * disk budget. The constructor creates the directory and starts Initialize on the thread pool.
 * Initialize tallies existing entries, trims if they are over budget, and deletes other version
 * directories, loose cache files in the root and old temporaries. StoreAsync serializes a mesh to
 * memory, appends a SHA-256 of that body, writes a temporary file and renames it into place. The
 * shared byte estimate rises with each write and is reset by Trim, which takes a named mutex
 * derived from the directory path.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using LANVORIO.Core;

namespace LANVORIO.Formats;

public sealed partial class ConvertedMeshCache
{
    /// <summary>
    /// Changing this tag changes every key and the directory name, so Initialize removes the
    /// previous version's directory on the next start.
    /// </summary>
    public const string Conversion = "lanvorio-mesh-v13-wk9.0.1-yup-clay-colors-skinned-sides-kind";
    private const string VersionPrefix = "lanvorio-mesh-";
    private readonly string _root;
    private readonly string _directory;
    private readonly long _diskBudget;
    /// <summary>
    /// The Local\ prefix places the mutex in the current session's namespace on Windows.
    /// </summary>
    private readonly string _mutexName;
    private long _hits, _misses, _corrupt, _bytes, _writes;
    /// <summary>
    /// Set to 1 while a scheduled trim runs, so each instance runs at most one scheduled trim at a
    /// time.
    /// </summary>
    private int _trimming;
    /// <summary>
    /// Reads and writes do not wait for this task; callers that need the cleanup finished can await
    /// Initialized.
    /// </summary>
    private readonly Task _initialized;
    public long Hits => Interlocked.Read(ref _hits);
    public long Misses => Interlocked.Read(ref _misses);
    public long CorruptEntries => Interlocked.Read(ref _corrupt);
    public long EstimatedBytes => Interlocked.Read(ref _bytes);
    public string Directory => _directory;
    public Task Initialized => _initialized;

    /// <summary>
    /// The default budget is 2 GiB; anything under 1 MiB is rejected.
    /// </summary>
    public ConvertedMeshCache(string directory, long diskBudget = 2147483648L)
    {
        if (diskBudget < 1048576L) throw new ArgumentOutOfRangeException(nameof(diskBudget));
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        _diskBudget = diskBudget;
        _directory = Path.Combine(_root, Conversion);
        // Upper-casing the path before hashing gives differently cased spellings of one directory
        // the same mutex, matching the case-insensitive comparison in Initialize.
        _mutexName = "Local\\LANVORIO.MeshCache." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_directory.ToUpperInvariant())));
        System.IO.Directory.CreateDirectory(_directory);
        _initialized = Task.Run(Initialize);
    }

    private void Initialize()
    {
        // The first I/O or access error silently ends the remaining cleanup steps for this run.
        try
        {
            long logical = 0;
            foreach (var file in new DirectoryInfo(_directory).EnumerateFiles("*.meshcache")) logical += file.Length;
            Interlocked.Add(ref _bytes, logical);
            if (Interlocked.Read(ref _bytes) > _diskBudget) Trim();
            foreach (var directory in new DirectoryInfo(_root).EnumerateDirectories(VersionPrefix + "*"))
                if (!string.Equals(directory.FullName, _directory, StringComparison.OrdinalIgnoreCase)) DeleteQuietly(directory);
            foreach (var file in new DirectoryInfo(_root).EnumerateFiles("*.meshcache")) DeleteQuietly(file);
            foreach (var file in new DirectoryInfo(_root).EnumerateFiles("*.meshcache.tmp-*")) DeleteQuietly(file);
            // Only temporaries older than ten minutes are removed, leaving ones a concurrent write
            // may still be producing.
            foreach (var file in new DirectoryInfo(_directory).EnumerateFiles("*.meshcache.tmp-*"))
                if (DateTime.UtcNow - file.LastWriteTimeUtc > TimeSpan.FromMinutes(10)) DeleteQuietly(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Errors are ignored so that one locked item does not stop a sweep.
    /// </summary>
    private static void DeleteQuietly(FileSystemInfo item)
    {
        try
        {
            if (item is DirectoryInfo directory) directory.Delete(true);
            else item.Delete();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The fingerprint must be exactly 40 hex digits in either case; it is upper-cased so case
    /// never changes the key, and the result is 64 uppercase hex characters.
    /// </summary>
    private static string Key(ResourceProvenance source)
    {
        if (source.EntrySha1 is not { Length: 40 } || !source.EntrySha1!.All(Uri.IsHexDigit))
            throw new InvalidDataException("A cache key requires an archive-entry fingerprint.");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Conversion}|vanilla-content-v1|{source.Hash:x16}|{source.EntrySha1!.ToUpperInvariant()}")));
    }

    /// <summary>
    /// Only existence is checked, so a file reported here can still fail to read.
    /// </summary>
    public bool Contains(ResourceProvenance source) => File.Exists(Path.Combine(_directory, Key(source) + ".meshcache"));

    public Task<MeshAsset?> ReadAsync(ResourceProvenance source, long maximumBytes, CancellationToken cancellation = default)
    {
        if (maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        // The key is computed before the task starts, so a bad fingerprint throws synchronously.
        string key = Key(source);
        return Task.Run(() =>
        {
            var asset = TryRead(Path.Combine(_directory, key + ".meshcache"), key, maximumBytes, cancellation);
            if (asset is null) Interlocked.Increment(ref _misses);
            else Interlocked.Increment(ref _hits);
            return asset;
        }, cancellation);
    }

    /// <summary>
    /// Write swallows I/O and access errors, so this task faults only on other errors; cancellation
    /// ends it as cancelled.
    /// </summary>
    public Task StoreAsync(ResourceProvenance source, MeshAsset mesh, CancellationToken cancellation = default)
    {
        string key = Key(source);
        return Task.Run(() => Write(Path.Combine(_directory, key + ".meshcache"), key, mesh, cancellation), cancellation);
    }

    private void Write(string path, string key, MeshAsset mesh, CancellationToken cancellation)
    {
        if (mesh.CpuBytes > _diskBudget) return;
        // A unique temporary name keeps concurrent writers of the same key from colliding.
        string temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // The initial capacity is CpuBytes plus 4096 bytes of header room, capped at
            // int.MaxValue; for example, 1,000,000 gives 1,004,096.
            using var buffer = new MemoryStream(checked((int)Math.Min(int.MaxValue, mesh.CpuBytes + 4096)));
            // leaveOpen keeps the buffer usable after the writer is disposed, for hashing and the
            // final write.
            using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                writer.Write(0x314D434Eu); // NCM1
                WriteString(writer, key);
                WriteString(writer, mesh.ResourcePath); WriteString(writer, mesh.SourceHash); WriteString(writer, mesh.SourceArchive);
                WriteVector(writer, mesh.Bounds.Min); WriteVector(writer, mesh.Bounds.Max);
                writer.Write(mesh.ObjectType);
                writer.Write(mesh.Parts.Length);
                foreach (var part in mesh.Parts)
                {
                    cancellation.ThrowIfCancellationRequested();
                    WriteString(writer, part.Name); writer.Write(part.LodMask); writer.Write(part.OneSided);
                    // Flushing before the raw span writes keeps the header bytes ahead of the
                    // vertex and index data in the buffer.
                    writer.Write(part.Vertices.Length); writer.Write(part.Indices.Length); writer.Flush();
                    // Arrays are stored as their in-memory layout, so the format follows the
                    // struct layout and the machine's byte order.
                    buffer.Write(MemoryMarshal.AsBytes(part.Vertices.AsSpan()));
                    buffer.Write(MemoryMarshal.AsBytes(part.Indices.AsSpan()));
                }
                // A null color map is written as a zero count.
                var colors = mesh.AppearanceColors ?? new Dictionary<string, Vector4[]>();
                writer.Write(colors.Count);
                foreach (var (name, values) in colors)
                {
                    WriteString(writer, name); writer.Write(values.Length);
                    foreach (var value in values) { writer.Write(value.X); writer.Write(value.Y); writer.Write(value.Z); writer.Write(value.W); }
                }
            }
            // GetBuffer can be longer than the data, so only the first Length bytes are hashed.
            byte[] body = SHA256.HashData(buffer.GetBuffer().AsSpan(0, checked((int)buffer.Length)));
            buffer.Write(body); // final framing, not part of the SHA payload
            cancellation.ThrowIfCancellationRequested();
            if (buffer.Length > _diskBudget) return;
            // A bufferSize of 1 disables FileStream buffering, and CreateNew fails rather than
            // overwrite an existing temporary.
            using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.None))
                output.Write(buffer.GetBuffer(), 0, checked((int)buffer.Length));
            // The entry appears under its final name only after it is completely written, and it
            // replaces any older entry.
            File.Move(temporaryPath, path, true);
            // Because of short-circuiting, _writes is not incremented when the estimate is already
            // over budget.
            if (Interlocked.Add(ref _bytes, buffer.Length) > _diskBudget || Interlocked.Increment(ref _writes) % 1024 == 0) ScheduleTrim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A cold export remains correct when the cache volume is unavailable.
        }
        finally
        {
            // The temporary file survives only when the move did not happen, for example after an
            // error or cancellation.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private void ScheduleTrim()
    {
        // Only the caller that changes the flag from 0 to 1 starts a trim.
        if (Interlocked.CompareExchange(ref _trimming, 1, 0) != 0) return;
        _ = Task.Run(() => { try { Trim(); } finally { Volatile.Write(ref _trimming, 0); } });
    }

    /// <summary>
    /// Trim can also be called directly, and it gives up after waiting five seconds for the mutex
    /// held by another trim.
    /// </summary>
    public void Trim()
    {
        using var coordination = new Mutex(false, _mutexName);
        bool own;
        try { own = coordination.WaitOne(TimeSpan.FromSeconds(5)); }
        catch (AbandonedMutexException) { own = true; }
        if (!own) return;
        try
        {
            var directory = new DirectoryInfo(_directory);
            var files = directory.EnumerateFiles("*.meshcache").ToArray();
            long total = files.Sum(f => f.Length);
            if (total > _diskBudget)
            {
                // With the 2,147,483,648-byte default, integer division gives 21,474,836 × 85 =
                // 1,825,361,060 bytes.
                long target = _diskBudget / 100 * 85; // hysteresis prevents entry-by-entry deletion
                // The oldest entries by last write time go first.
                foreach (var file in files.OrderBy(f => f.LastWriteTimeUtc))
                {
                    if (total <= target) break;
                    long length = file.Length;
                    // A file that cannot be deleted still counts toward the total.
                    try { file.Delete(); total -= length; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
            // The estimate becomes the measured total even when nothing was deleted.
            Interlocked.Exchange(ref _bytes, total);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally { coordination.ReleaseMutex(); }
    }

    private static Bounds3 BoundsOf(MeshPart[] parts)
    {
        // Without vertices, min stays at positive infinity and max at negative infinity.
        var min = new Vector3(float.PositiveInfinity); var max = new Vector3(float.NegativeInfinity);
        foreach (var part in parts) foreach (var v in part.Vertices) { min = Vector3.Min(min, v.Position); max = Vector3.Max(max, v.Position); }
        return new(min, max);
    }
    private static Vector3 ReadVector(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    private static void WriteVector(BinaryWriter w, Vector3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
    /// <summary>
    /// The prefix counts UTF-8 bytes, not characters, and is limited to 65,536; a short read throws
    /// EndOfStreamException.
    /// </summary>
    private static string ReadString(BinaryReader r) { int n = r.ReadInt32(); if (n < 0 || n > 65536) throw new InvalidDataException("Invalid cache string length."); byte[] b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return Encoding.UTF8.GetString(b); }
    private static void WriteString(BinaryWriter w, string s) { byte[] b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); }
}
