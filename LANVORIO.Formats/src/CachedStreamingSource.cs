/*
 * Reads meshes and sectors through an archive index, checking on-disk caches before decoding and
 * writing fresh decodes back. A cache entry is only used when its provenance carries a
 * 40-character SHA-1, and custom hashes skip the mesh cache entirely. An optional semaphore limits
 * how many decodes run at once across mesh reads, sector reads and warming. Each step's elapsed
 * ticks and call counts add up in shared arrays that Timings reports. Sectors read back from the
 * cache pass through Canonicalize, so repeated strings and mesh references share instances.
 */
namespace LANVORIO.Formats;

using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using LANVORIO.Core;

/// <summary>Serves cooked snapshots first and restores decoded candidates after misses.</summary>
public sealed class CachedStreamingSource : IStreamingSource
{
    /// <summary>
    /// Positions here are the step numbers passed to Time: 0 to 2 for mesh reads and 3 to 5 for
    /// sector reads.
    /// </summary>
    public static readonly string[] StepNames = ["meshCacheRead", "meshDecode", "meshStore", "sectorCacheRead", "sectorDecode", "sectorStore"];
    /// <summary>
    /// Updated only through Interlocked, because concurrent reads may time steps at the same
    /// moment.
    /// </summary>
    private readonly long[] _ticks = new long[6], _counts = new long[6];
    /// <summary>
    /// Static, so node type strings are interned across every instance and every canonicalized
    /// sector, and no shown code removes entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> NodeTypes = new(StringComparer.Ordinal);
    private readonly GameArchiveIndex _index;
    private readonly ConvertedMeshCache _cache;
    private readonly SnapshotCache? _sectors;
    private readonly bool _concurrent;
    private readonly SemaphoreSlim? _decodes;

    public long CacheHits => _cache.Hits + (_sectors?.Hits ?? 0);
    public long CacheMisses => _cache.Misses + (_sectors?.Misses ?? 0);
    public long CorruptEntries => _cache.CorruptEntries + (_sectors?.CorruptEntries ?? 0);
    /// <summary>
    /// Converts the summed Stopwatch ticks to milliseconds. The average is total divided by count,
    /// rounded to two decimals, so three calls totalling 45 ms report 15.0. A step with zero calls
    /// reports 0.0 rather than dividing by zero.
    /// </summary>
    public object Timings => StepNames.Select((name, i) => new
    {
        name,
        count = Interlocked.Read(ref _counts[i]),
        milliseconds = Math.Round(Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _ticks[i])).TotalMilliseconds),
        average = Interlocked.Read(ref _counts[i]) == 0 ? 0.0 : Math.Round(Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _ticks[i])).TotalMilliseconds / Interlocked.Read(ref _counts[i]), 2)
    }).ToArray();
    /// <summary>
    /// started is a Stopwatch timestamp taken just before the step began.
    /// </summary>
    private void Time(int step, long started) { Interlocked.Add(ref _ticks[step], Stopwatch.GetTimestamp() - started); Interlocked.Increment(ref _counts[step]); }

    public CachedStreamingSource(GameArchiveIndex index, string directory,
        long diskBudget = 2147483648, string? sectorDirectory = null, bool concurrent = false,
        int maximumDecodes = int.MaxValue)
    {
        _index = index;
        _cache = new ConvertedMeshCache(directory, diskBudget);
        _sectors = sectorDirectory is null ? null : new SnapshotCache(sectorDirectory);
        _concurrent = concurrent;
        // int.MaxValue means no limit, so no semaphore is created and every wait and release below
        // is skipped.
        _decodes = maximumDecodes == int.MaxValue ? null : new SemaphoreSlim(maximumDecodes, maximumDecodes);
    }

    public ConvertedMeshCache MeshCache => _cache;

    /// <summary>
    /// Returns true only when it actually decoded and stored a mesh. Custom, unresolved, oversized,
    /// unhashed or already cached entries return false. maximumBytes bounds both the decoded mesh
    /// and its source.
    /// </summary>
    public async Task<bool> WarmMeshAsync(ulong hash, long maximumBytes, CancellationToken cancellation)
    {
        if (_index.IsCustom(hash)) return false;
        var source = _index.Provenance(hash);
        if (!source.Resolved || source.SourceBytes > maximumBytes
            || source.EntrySha1 is not { Length: 40 } || _cache.Contains(source)) return false;
        // The slot is released in finally, so a failed or cancelled decode still frees it, and the
        // store runs after release.
        if (_decodes is not null) await _decodes.WaitAsync(cancellation).ConfigureAwait(false);
        MeshAsset mesh;
        try { mesh = await _index.ReadMeshConcurrentAsync(hash, cancellation, maximumBytes, maximumBytes).ConfigureAwait(false); }
        finally { _decodes?.Release(); }
        await _cache.StoreAsync(source, mesh, cancellation).ConfigureAwait(false);
        return true;
    }

    public async Task<SectorSnapshot?> ReadSectorAsync(
        ulong hash,
        long maximumSourceBytes,
        CancellationToken cancellation)
    {
        var source = _index.Provenance(hash);
        // A null key turns off both the cache lookup and the store below.
        string? key = _sectors is not null && source.EntrySha1 is { Length: 40 } ? SnapshotCache.SectorKey(source) : null;
        var started = Stopwatch.GetTimestamp();
        if (key is not null)
        {
            // The synchronous cache read and the canonicalization run on the thread pool. A miss
            // yields null and falls through to decoding.
            SectorSnapshot? cached = await Task.Run(() => _sectors!.Read<SectorSnapshot>(key) is { } read ? Canonicalize(read) : null, cancellation).ConfigureAwait(false);
            // A cached snapshot is returned only when its resource hash matches the request.
            // Otherwise the sector is decoded again and the store overwrites that key. Cache read
            // time is recorded only on a hit.
            if (cached is not null && cached.Resource.Hash == hash) { Time(3, started); return cached; }
        }
        if (_decodes is not null) await _decodes.WaitAsync(cancellation).ConfigureAwait(false);
        // Timing restarts after the slot is acquired, so time spent queueing is not counted as
        // decode time.
        started = Stopwatch.GetTimestamp();
        SectorSnapshot? decoded;
        try { decoded = _concurrent ? await _index.ReadSectorConcurrentAsync(hash, cancellation, maximumSourceBytes).ConfigureAwait(false) : await _index.LoadSectorAsync(hash, cancellation, maximumSourceBytes).ConfigureAwait(false); }
        finally { _decodes?.Release(); }
        Time(4, started);
        started = Stopwatch.GetTimestamp();
        if (key is not null) _sectors!.Store(key, decoded);
        Time(5, started);
        return decoded;
    }

    /// <summary>
    /// Returns a copy in which equal values share one instance. Node types go through the static
    /// intern table, mesh references are matched by hash and appearance, and collision node names
    /// are matched within this sector only.
    /// </summary>
    public static SectorSnapshot Canonicalize(SectorSnapshot sector)
    {
        var sectorIdentity = sector.Resource;
        var meshes = new Dictionary<(ulong Hash, string Appearance), MeshReference>();
        var nodeNames = new Dictionary<string, string>(StringComparer.Ordinal);
        var placements = ImmutableArray.CreateBuilder<SourcePlacement>(sector.Placements.Length);
        foreach (var p in sector.Placements)
        {
            // A source sector equal to the snapshot's own resource is replaced by that single
            // instance.
            var source = p.Source with
            {
                Sector = p.Source.Sector == sectorIdentity ? sectorIdentity : p.Source.Sector,
                NodeType = NodeTypes.GetOrAdd(p.Source.NodeType, p.Source.NodeType)
            };
            var mesh = p.Mesh;
            if (mesh is not null)
            {
                // Only an equal earlier reference is reused. A differing reference with the same
                // key replaces the entry, so later matches reuse the newer one.
                if (meshes.TryGetValue((mesh.Hash, mesh.Appearance), out var prior) && prior == mesh) mesh = prior;
                else meshes[(mesh.Hash, mesh.Appearance)] = mesh;
            }
            placements.Add(p with { Source = source, Mesh = mesh });
        }
        // Default or empty arrays pass through unchanged, and the return below turns a default
        // array into Empty.
        var collisionActors = sector.CollisionActors.IsDefaultOrEmpty ? sector.CollisionActors : [.. sector.CollisionActors.Select(a =>
            {
                return a with { Node =
                nodeNames.TryGetValue(a.Node, out var existing) ? existing : nodeNames[a.Node] = a.Node };
            })];
        return sector with
        {
            Placements = placements.MoveToImmutable(),
            CollisionActors = collisionActors.IsDefault ? ImmutableArray<CollisionActorRecord>.Empty : collisionActors
        };
    }

    public async Task<MeshAsset> ReadMeshAsync(
        ulong hash,
        long maximumMeshBytes,
        long maximumSourceBytes,
        CancellationToken cancellation)
    {
        // Custom meshes bypass provenance, the disk cache and the decode semaphore. They have no
        // mesh size cap and a fixed 256 MiB source cap.
        if (_index.IsCustom(hash)) return await _index.ReadMeshConcurrentAsync(hash, cancellation, long.MaxValue, 1024L * 1024 * 256).ConfigureAwait(false);
        var source = _index.Provenance(hash);
        if (!source.Resolved) throw new FileNotFoundException($"Mesh {hash} is missing from the selected archive profile.");
        if (source.SourceBytes > maximumSourceBytes) throw new NotSupportedException("Mesh exceeds the configured source budget.");
        var started = Stopwatch.GetTimestamp();
        // Without a 40-character SHA-1 there is no cache key, so the mesh is decoded and never
        // stored.
        var cached = source.EntrySha1 is { Length: 40 } ? await _cache.ReadAsync(source, maximumMeshBytes, cancellation).ConfigureAwait(false) : null;
        Time(0, started);
        if (cached is not null) return cached;
        if (_decodes is not null) await _decodes.WaitAsync(cancellation).ConfigureAwait(false);
        started = Stopwatch.GetTimestamp();
        MeshAsset mesh;
        try { mesh = _concurrent ? await _index.ReadMeshConcurrentAsync(hash, cancellation, maximumMeshBytes, maximumSourceBytes).ConfigureAwait(false) : await _index.LoadMeshAsync(hash, cancellation, maximumMeshBytes, maximumSourceBytes, false).ConfigureAwait(false); }
        finally { _decodes?.Release(); }
        Time(1, started);
        started = Stopwatch.GetTimestamp();
        if (source.EntrySha1 is { Length: 40 }) await _cache.StoreAsync(source, mesh, cancellation).ConfigureAwait(false);
        Time(2, started);
        return mesh;
    }
}
