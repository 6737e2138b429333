/*
 * Fills a local mesh cache for the sectors around a point and renders nothing. Run parses the
 * arguments, lowers the process priority and can watch a parent process whose exit cancels the
 * work. RunAsync then builds the archive index, loads the world catalog, picks the sectors within
 * the radius, nearest first, and converts each distinct mesh on a bounded number of parallel
 * workers. The shared counters are changed with Interlocked and read with Volatile by a 500 ms
 * progress timer. Exit codes are 0 when done, 1 on an error (its message is reported) and 2 on
 * cancellation.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Formats;

namespace LANVORIO.Studio;

/// <summary>
/// The standalone Cache tab runs this in a separate process at below-normal
/// priority. It converts every mesh of the sectors around a point into the
/// local cache on a configurable number of threads. It only ever warms the
/// cache; it never renders anything.
/// </summary>
internal static class CacheWorker
{
    // Progress goes to stdout, one JSON object per line.
    private static readonly object Output = new();
    private static void Report(object value)
    {
        // The lock stops the timer's line and the final line from interleaving on stdout.
        lock (Output)
        {
            Console.Out.WriteLine(JsonSerializer.Serialize(value));
            // Flushing lets a reader of the pipe see each line at once rather than when the buffer
            // fills.
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Worker threads write this in WaitForMemory and the timer callback reads it, hence volatile.
    /// </summary>
    private static volatile string Phase = "convert";

    /// Waits out system memory pressure above 90% before more work is taken
    /// on, resuming once the load is back under 85%.
    private static async Task WaitForMemory(CancellationToken cancellation)
    {
        // For example, a load of 0.88 on entry returns at once, while 0.92 waits in 2 s steps
        // until the load is at or below 0.85.
        if(SystemMemory.Load() <= 0.9)
            return;
        Phase = "waiting-memory";
        while(SystemMemory.Load() > 0.85)
            await Task.Delay(TimeSpan.FromSeconds(2), cancellation);
        Phase = "convert";
    }

    private static string? Argument(string key, ref string[] args)
    {
        // Returns the value after the first occurrence of key, or null if the key is absent or is
        // the last argument, so the default applies.
        int i = Array.IndexOf(args, key);
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    public static int Run(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            string game = Argument("--game", ref args) ?? throw new ArgumentException("--game is required.");
            string state = Path.GetFullPath(Argument("--state-dir", ref args) ?? throw new ArgumentException("--state-dir is required."));
            // With fewer than three components, c[2] throws at the RunAsync call and the catch
            // below returns 1.
            float[] c = (Argument("--center", ref args) ?? "0,0,0")
                .Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            float radius = float.Parse(Argument("--radius", ref args) ?? "600", CultureInfo.InvariantCulture);
            int threads = int.Parse(Argument("--threads", ref args) ?? "4", CultureInfo.InvariantCulture);
            // The default is 4L << 30 = 4294967296 bytes.
            long diskBudget = long.Parse(Argument("--disk-budget", ref args) ?? (4L << 30).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            int parent = int.Parse(Argument("--parent", ref args) ?? "0", CultureInfo.InvariantCulture);
            // Failing to lower the priority is ignored; the work still runs.
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch(Exception exception) when(exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            using CancellationTokenSource stop = new();
            // A parent id of 0 disables the watcher; otherwise it runs unawaited and cancels stop
            // when the parent exits.
            if(parent != 0) _ = WatchParent(parent, stop);
            // Threads are clamped, so 0 becomes 1 and 64 becomes 32.
            return RunAsync(game, state, new(c[0], c[1], c[2]), radius, Math.Clamp(threads, 1, 32), diskBudget, stop.Token).GetAwaiter().GetResult();
        }
        catch(OperationCanceledException) { return 2; }
        catch(Exception exception)
        {
            Report(new { message = exception.Message });
            return 1;
        }
    }

    private static async Task WatchParent(int pid, CancellationTokenSource stop)
    {
        try
        {
            using Process parent = Process.GetProcessById(pid);
            await parent.WaitForExitAsync(stop.Token);
        }
        catch(ArgumentException) { }
        catch(OperationCanceledException) { return; }
        // Reached after the parent exits, or at once when no process has that id
        // (ArgumentException).
        stop.Cancel();
    }

    private static async Task<int> RunAsync(string game, string state, Vector3 center, float radius,
        int threads, long diskBudget, CancellationToken cancellation)
    {
        Report(new { phase = "index" });
        using GameArchiveIndex index = new(game, true);
        await index.BuildAsync(null, cancellation);
        // Single throws unless exactly one world path matches.
        ArchiveResource scene = index.Worlds.Single(w => w.Path.EndsWith(@"\03_night_city.streamingworld", StringComparison.OrdinalIgnoreCase));
        string cache = Path.Combine(state, "Cache");
        StreamingCatalog catalog = await index.LoadWorldCatalogCachedAsync(
            scene.Hash, new SnapshotCache(Path.Combine(cache, "Catalog-v1")), null, cancellation);
        SectorSpatialIndex query = new(catalog.Descriptors);
        CachedStreamingSource source = new(
            index, Path.Combine(cache, "Meshes-v1"), diskBudget,
            Path.Combine(cache, "Sectors-v1"),
            true, int.MaxValue);
        // The candidates are filtered by exact squared distance, computed in double. They are
        // ordered nearest first, with ties broken by Level, and DistinctBy keeps the nearest
        // descriptor of each sector hash.
        StreamingDescriptor[] targets = query.Query(center, radius,
            100_000, NeighborhoodPolicy.SupportsRuntime).Candidates
            .Select(d => (d, distance: SectorSpatialIndex.DistanceSquared(center, d.GameBounds)))
            .Where(t => t.distance <= (double)radius * radius)
            .OrderBy(t => t.distance).ThenBy(t => t.d.Level)
            .Select(t => t.d).DistinctBy(d => d.Sector.Hash).ToArray();
        int sectorsDone = 0, meshesSeen = 0, meshesConverted = 0, failures = 0;
        // Shared by all workers so each nonzero mesh hash is warmed at most once across every
        // sector.
        ConcurrentDictionary<ulong, byte> seen = new();
        Stopwatch watch = Stopwatch.StartNew();
        using Timer ticker = new(_ => Report(new
        {
            phase = Phase, sectors = Volatile.Read(ref sectorsDone), sectorTotal = targets.Length,
            meshes = Volatile.Read(ref meshesSeen), converted = Volatile.Read(ref meshesConverted),
            failures = Volatile.Read(ref failures), seconds = Math.Round(watch.Elapsed.TotalSeconds, 1)
        }), null, 0, 500);
        await Parallel.ForEachAsync(targets, new ParallelOptions
        {
            MaxDegreeOfParallelism = threads,
            CancellationToken = cancellation
        }, async (descriptor, token) =>
        {
            await WaitForMemory(token);
            try
            {
                // The same 96L << 20 (96 MiB) value is passed to both the sector read and the mesh
                // warm.
                SectorSnapshot snapshot = NeighborhoodPolicy.DefaultVariant(
                    await source.ReadSectorAsync(descriptor.Sector.Hash, 96L << 20, token), descriptor);
                foreach(MeshReference reference in snapshot.Placements.SelectMany(p => p.Meshes()))
                {
                    if(reference.Hash == 0 || !seen.TryAdd(reference.Hash, 0)) continue;
                    Interlocked.Increment(ref meshesSeen);
                    try
                    {
                        // A false result counts the mesh as seen but not converted.
                        if(await source.WarmMeshAsync(reference.Hash, 96L << 20, token))
                            Interlocked.Increment(ref meshesConverted);
                    }
                    catch(Exception exception) when(exception is not OperationCanceledException)
                    {
                        // A failed mesh is counted and the loop goes on with the sector's next
                        // mesh.
                        Interlocked.Increment(ref failures);
                    }
                }
            }
            catch(Exception exception) when(exception is not OperationCanceledException)
            {
                // A failed sector read counts once and skips that sector's remaining meshes.
                Interlocked.Increment(ref failures);
            }
            // Failed sectors are counted too, so the progress count can reach sectorTotal;
            // cancellation skips this.
            Interlocked.Increment(ref sectorsDone);
        });
        Report(new { phase = "done", sectors = sectorsDone, sectorTotal = targets.Length,
            meshes = meshesSeen, converted = meshesConverted, failures, seconds = Math.Round(watch.Elapsed.TotalSeconds, 1) });
        return 0;
    }
}
