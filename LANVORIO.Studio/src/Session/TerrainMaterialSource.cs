using System.Collections.Concurrent;
using System.Numerics;
using Microsoft.UI.Xaml;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;

namespace LANVORIO.Studio.Session;

/// <summary>
/// Gives each terrain disc its own mask.
/// </summary>
internal sealed class TerrainMaterialSource : IMaterialSource
{
    private IMaterialSource _inner;
    private StudioSession _session;
    private Func<ulong, TerrainCell?> _cellOfMesh;
    private Func<TerrainCell, (MaskData Mask, TextureData Normal, TextureData Tint)> _readCell;

    // Hash codes are not unique names, so the embedded refs are kept
    // in an index of their own.
    enum Embedded { Mask, Normal, Tint }
    private readonly ConcurrentDictionary<ulong, (TerrainCell Cell, Embedded Kind)> _embedded
        = new();

    // One load per cell while it is cached. Holding the whole archive would
    // take the graph the lumps were shed to spare.
    private readonly ConcurrentDictionary<TerrainCell, Lazy<(MaskData, TextureData, TextureData)>> _cells = new();

    public TerrainMaterialSource(IMaterialSource inner, StudioSession session,
        Func<ulong, TerrainCell?> cellOfMesh,
        Func<TerrainCell, (MaskData, TextureData, TextureData)> readCell)
    {
        (_inner, _session, _cellOfMesh, _readCell) = (inner, session, cellOfMesh, readCell);
    }

    public async Task<MeshSurface> ReadSurfaceAsync(ulong mesh, CancellationToken cancellation)
    {
        var part = await _inner.ReadSurfaceAsync(mesh, cancellation).ConfigureAwait(false);

        // The first standard material with generated UVs carries the
        // parallax.
        var material = part?.Appearances.Values.SelectMany(m => m)
            .FirstOrDefault(m => m is { Kind: SurfaceKind.Standard } && m.GeneratedUv != default);

        // A null part also ends up here and is returned as null.
        if (material is null || _cellOfMesh(mesh) is not { } cell)
        {
            return part!;
        }

        // The mask is indexed whatever its hash. Normal and tint are indexed only when nonzero. A
        // later mesh overwrites an earlier entry for the same hash.
        _embedded[material.Mask] = (cell, Embedded.Mask);
        if (material.GlobalNormal != 0) _embedded[material.GlobalNormal] = (cell, Embedded.Normal);
        if (material.BaseColor != 0) _embedded[material.BaseColor] = (cell, Embedded.Tint);

        // Painted cells get material of their own; the neighbours
        // stay as they were.
        if (_session.TerrainSurfaces.TryGetValue(mesh, out var state))
        {
            var gen = material.GeneratedUv;
            // The cell in the key keeps the painted material apart from the unpainted one. The
            // mask hash is then served from TerrainMasks by ReadMaskAsync.
            var o = material with
            {
                Key = $"{material.Key}:lanvorio-terrain:{state.Cell}", Mask = state.Mask, GlobalNormal = 0,
            };
            // The texture's scale is the part's, across the whole mesh.
            var positions = state.Positions
                .Select(part => part.Select(p => new Vector2(p.X * gen.X + gen.Z, 1 - (p.Y * gen.Y + gen.W))).ToArray()).ToArray();
            // One list per part; each part takes the material that
            // was carrying the parallax
            var appearances = Enumerable.Repeat(o, state.Counts.Length).ToArray();
            return new MeshSurface(mesh, positions.Select(u => u).ToArray(), state.Counts,
                new Dictionary<string, SurfaceMaterial[]> { ["default"] = appearances });
        }

        return part!;
    }

    public Task<TextureData> ReadTextureAsync(ulong texture, int maximumSize, CancellationToken cancellation)
    {
        // Terrain hashes resolve on the cell, whatever the size asked for
        if (_embedded.TryGetValue(texture, out var cell) && cell.Kind != Embedded.Mask)
        {
            // The token only stops the task from starting; a cell read that has begun runs to the
            // end. maximumSize plays no part for terrain.
            return Task.Run(() =>
                cell.Kind == Embedded.Normal ? Cell(cell.Cell).Normal : Cell(cell.Cell).Tint,
                cancellation);
        }

        return _inner.ReadTextureAsync(texture, maximumSize, cancellation);
    }

    public Task<DecalMaterial?> ReadDecalAsync(ulong material, CancellationToken cancellation)
        => _inner.ReadDecalAsync(material, cancellation);

    public Task<MaskData> ReadMaskAsync(ulong mask, int maximumSize, CancellationToken cancellation)
    {
        // Session paint is checked first, so it wins over a disc's embedded mask that has the same
        // hash.
        if (_session.TerrainMasks.TryGetValue(mask, out var data))
        {
            return Task.FromResult(data);
        }

        // The index holds only what the disc's own material carried.
        // Anything else in the session, a dye layer among them, takes
        // the regular way.
        if (_embedded.TryGetValue(mask, out var cell) && cell.Kind == Embedded.Mask)
        {
            return Task.Run(() => Cell(cell.Cell).Mask, cancellation);
        }

        return _inner.ReadMaskAsync(mask, maximumSize, cancellation);
    }

    // One read per cached cell. Past 96 cells the cache is cut back
    // to 64.
    private (MaskData Mask, TextureData Normal, TextureData Tint) Cell(TerrainCell cell)
    {
        // GetOrAdd may build more than one Lazy when threads race, but only one is stored and only
        // its Value runs _readCell. A Lazy in its default mode also keeps a thrown exception, so a
        // failed cell read fails again until that entry is dropped.
        var lazy = _cells.GetOrAdd(cell,
            c => new Lazy<(MaskData, TextureData, TextureData)>(() => _readCell(c)));
        var data = lazy.Value;
        if (_cells.Count > 96)
        {
            // Keys comes in no set order, so the cells dropped are arbitrary and can include the
            // one just read. Its data was already taken, so the return is unaffected. At 97 cells,
            // 33 go and 64 stay.
            foreach (var old in _cells.Keys.Take(_cells.Count - 64).ToArray())
            {
                _cells.TryRemove(old, out _);
            }
        }

        return data;
    }
}

/// <summary>
/// Takes XAML's requests for full blocking collections and serves
/// them at a calm moment, or drops them once an oldest-generation
/// collection has run anyway.
/// </summary>
internal static partial class XamlCollections
{
    public static string State { get; private set; } = "not installed";
    /// <summary>How many of XAML's full-GC requests came in.</summary>
    public static int Requests => Volatile.Read(in _requests);
    /// <summary>How many our oldest-generation collections were run.</summary>
    public static int Collections => Volatile.Read(in _collections);

    private const int HostSlots = 9;
    private const int DisconnectSlot = 3, ManagerOfTrackerSlot = 6, SetHostSlot = 6;
    private const uint Suspend = 1;

    private static readonly Guid TrackerIid = new("11D3B13A-180E-4789-A8BE-7712882893E6");
    private static readonly Guid HostIid = new("29A71C6A-3C42-4416-A39D-E2825A07A773");
    private static unsafe nint* _host;
    // Read and bumped on the threads running Update and Draw both.
    private static int _requests, _collections;
    // The requests still waiting. Cleared again if an oldest-generation
    // collection has run since one of them came in: the request has
    // had the collection it asked for.
    private static int _pending, _oldestAtRequest;

    /// <summary>
    /// The field order and sizes must follow MEMORY_BASIC_INFORMATION, because sizeof this struct
    /// is passed as the buffer length.
    /// </summary>
    private struct MemoryInformation
    {
        public nint BaseAddress, AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public nuint RegionSize;
        public uint State, Protect, Type;
    }

    [System.Runtime.InteropServices.LibraryImport("kernel32.dll")]
    private static partial nuint VirtualQuery(
        nint address, out MemoryInformation information, nuint length);

    // Serves the requests once they are worth serving, and not the
    // other way round: while the game carries a large set of resources
    // that collection is tens of seconds to no purpose.
    public static void Serve(bool calm)
    {
        if (Volatile.Read(in _pending) == 0)
        {
            return;
        }
        // An oldest-generation collection since the request settles it.
        if (GC.CollectionCount(2) != Volatile.Read(in _oldestAtRequest))
        {
            Volatile.Write(ref _pending, 0);
            return;
        }

        // Waiting for a calmer moment instead of adding collections,
        // because the rebuild bursts stack several of those on top of
        // one another, and each has cost tens of seconds.
        if (!calm)
        {
            return;
        }

        // Pending is cleared before collecting, so requests arriving during the collection stay
        // pending.
        Volatile.Write(ref _pending, 0);
        Interlocked.Increment(ref _collections);
        // Optimized mode lets the runtime decide whether collecting is worthwhile, and passing
        // false for blocking allows a background collection.
        GC.Collect(2, GCCollectionMode.Optimized, false);
    }

    public static unsafe void Install(DependencyObject element)
    {
        // Install runs at most once; any state other than "not installed" means it has already
        // been tried.
        if (_host != null || State != "not installed")
        {
            return;
        }

        // Off whether or not the rest of the switches are set, and this
        // needs telling apart from "can't": the two are solved in
        // opposite directions.
        if (!PerfSwitches.On("xaml-collections"))
        {
            State = "off";
            return;
        }

        try
        {
            State = TryInstall(element);
        }
        // A failure here must not cost the session.
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            State = "failed: " + failure.Message;
        }

        App.TraceLine("XAML's collection requests: " + State);
    }

    // The address may point anywhere, so it is checked against its
    // memory region before being read.
    private static unsafe bool Readable(nint address, int bytes)
    {
        MemoryInformation region;
        // VirtualQuery returns zero when the address cannot be queried.
        if (VirtualQuery(address, out region, (nuint)sizeof(MemoryInformation)) == 0)
        {
            return false;
        }
        // Committed, neither no-access nor guard pages, and the whole
        // span inside the region
        return region.State == 0x1000 /* MEM_COMMIT */
            && (region.Protect & 0x101) == 0 && region.Protect != 0
            && (nuint)address + (nuint)bytes <= (nuint)region.BaseAddress
                + region.RegionSize;
    }
}
