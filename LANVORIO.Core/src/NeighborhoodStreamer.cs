/*
 * Streams sector snapshots and mesh assets from an IStreamingSource while keeping their resident
 * bytes within CPU and GPU budgets. SetDesired supplies the wanted sectors and the viewer
 * position. Loaded sectors yield per-mesh bounds, and RefreshMeshRequests orders those meshes
 * nearest-first into the wanted list, while RefreshAdmission picks the pending ones from that
 * list. Each Advance call collects finished background reads through Complete, evicts unused
 * meshes, retries budget failures that now fit and starts new reads up to MaximumWorkers. Reads
 * run asynchronously but only build an Outcome; all shared state changes happen in the public
 * calls. StopAsync clears everything and cancels outstanding reads.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace LANVORIO.Core;

public sealed class NeighborhoodStreamer
{
    private readonly IStreamingSource _source;
    private readonly Dictionary<ulong,SectorSnapshot> _sectors = [];
    /// <summary>
    /// For each loaded sector, every distinct mesh hash it places and the box around those
    /// placement positions, built by Summarize.
    /// </summary>
    private readonly Dictionary<ulong,(ulong Hash,Bounds3 Bounds)[]> _sectorMeshes = [];
    private readonly Dictionary<ulong,ImmutableArray<VariantContent>> _offByDefault = [];
    private readonly Dictionary<ulong,CachedMesh> _cache = [];
    /// <summary>
    /// Keyed by (is-mesh, hash); while an entry exists the resource is neither pending nor
    /// requested again.
    /// </summary>
    private readonly Dictionary<(bool Mesh,ulong Hash),string> _errors = [];
    /// <summary>
    /// Deduplicated by sector hash and capped at MaximumSectors; Advance loads sectors in this
    /// order.
    /// </summary>
    private ImmutableArray<StreamingDescriptor> _desired = [];
    /// <summary>
    /// Wanted mesh hashes nearest-first; _wantedSet holds the same hashes for lookups.
    /// </summary>
    private readonly List<ulong> _wantedMeshes = [];
    private readonly HashSet<ulong> _wantedSet = [];
    private readonly List<ulong> _pendingMeshes = [];
    /// <summary>
    /// For failures caused by the byte budget, the allowance available at failure; Advance clears
    /// the error once the current allowance exceeds it.
    /// </summary>
    private readonly Dictionary<(bool,ulong),long> _budgetErrors = [];
    private readonly List<Work> _work = [];
    private IReadOnlyCollection<ScenePlacement> _authored=[];
    private Task? _stopTask;
    private bool _stopped;
    private bool _preferMesh;
    private long _tick;
    private long _generation;
    private long _revision;
    private long _completed;
    private long _cancelled;
    private long _stale;
    private long _evicted;
    private long _sectorBytes;
    private Vector3 _position;
    private long _meshRevision;
    private long _meshBytes;
    /// <summary>
    /// Starts at -1 so the first GpuReserved read always computes.
    /// </summary>
    private long _gpuRevision=-1;
    private long _gpuReserved;
    private (long Tick,long Revision,int Work,int Pending,int Errors,StreamingMetrics Metrics)? _metrics;
    /// <summary>
    /// Set while Advance applies completions so RefreshMeshRequests runs once afterwards instead of
    /// once per finished sector.
    /// </summary>
    private bool _deferRefresh;
    private long _nextPressureEviction;
    public StreamingBudgets Budgets{get;}
    public IReadOnlyDictionary<ulong,SectorSnapshot> Sectors=>_sectors;
    public IEnumerable<VariantContent> OffByDefault=>_offByDefault.Values.SelectMany(v=>v);
    public IReadOnlyDictionary<(bool Mesh,ulong Hash),string> Errors=>_errors;
    public long Revision=>_revision;
    public long MeshRevision=>_meshRevision;
    public bool Stopped=>_stopped;
    public bool HasActiveWork=>_work.Count!=0;
    /// <summary>
    /// Walks wanted meshes nearest-first and yields cached ones while the running total fits
    /// GpuBytes; a mesh that doesn't fit is skipped but later smaller ones still count. With
    /// GpuBytes 100 and sizes 60, 50, 30 it yields the 60 and the 30.
    /// </summary>
    public IEnumerable<KeyValuePair<ulong,MeshAsset>> DrawableMeshes
    {
        get
        {
            long bytes=0;
            foreach(var hash in _wantedMeshes)
                if(_cache.TryGetValue(hash,out var cached)&&bytes+cached.Bytes<=Budgets.GpuBytes)
                {
                    bytes+=cached.Bytes;
                    yield return new(hash,cached.Asset);
                }
        }
    }

    private long SectorBytes=>_sectorBytes;
    private long MeshBytes=>_meshBytes;

    /// <summary>
    /// Same walk as DrawableMeshes, cached until _meshRevision changes.
    /// </summary>
    private long GpuReserved
    {
        get
        {
            if(_gpuRevision!=_meshRevision)
            {
                long bytes=0;
                foreach(var hash in _wantedMeshes)
                    if(_cache.TryGetValue(hash,out var cached)&&bytes+cached.Bytes<=Budgets.GpuBytes)
                        bytes+=cached.Bytes;
                _gpuReserved=bytes;_gpuRevision=_meshRevision;
            }
            return _gpuReserved;
        }
    }

    private int MissingMeshes=>_wantedMeshes.Count(h=>!_cache.ContainsKey(h)&&!_errors.ContainsKey((true,h)));

    public StreamingMetrics Metrics
    {
        get
        {
            // Reuses the last result only while tick, revision, work count, pending count and
            // error count all match.
            if(_metrics is { } cached&&cached.Tick==_tick&&cached.Revision==_revision&&cached.Work==_work.Count&&
                cached.Pending==_pendingMeshes.Count&&cached.Errors==_errors.Count)
                return cached.Metrics;
            var metrics=new StreamingMetrics(_revision,_generation,_desired.Length,_sectors.Count,
                _desired.Count(d=>!_sectors.ContainsKey(d.Sector.Hash)&&!_errors.ContainsKey((false,d.Sector.Hash))),
                _pendingMeshes.Count,Math.Max(0,MissingMeshes-_pendingMeshes.Count),_work.Count,
                SectorBytes,MeshBytes,_work.Count==0?0:Budgets.WorkerReservationBytes,GpuReserved,_cache.Count,
                _completed,_cancelled,_stale,_evicted,_errors.Count);
            _metrics=(_tick,_revision,_work.Count,_pendingMeshes.Count,_errors.Count,metrics);
            return metrics;
        }
    }

    private sealed class CachedMesh(MeshAsset asset,long used)
    {
        public MeshAsset Asset{get;}=asset;
        public long Bytes{get;}=asset.CpuBytes;
        /// <summary>
        /// Tick at which the mesh was last in the wanted list; both eviction paths order by it.
        /// </summary>
        public long Used=used;
    }
    /// <summary>
    /// Allowance is the mesh byte allowance given to the read; in-flight mesh allowances are
    /// subtracted from later MeshAllowance values.
    /// </summary>
    private sealed record Work(bool Mesh,ulong Hash,long Allowance,CancellationTokenSource Cancellation,Task<Outcome> Task);
    private sealed record Outcome(SectorSnapshot? Sector=null,MeshAsset? Mesh=null,string? Error=null,bool Cancelled=false,(ulong,Bounds3)[]? Summary=null,long DecodedBytes=0,ImmutableArray<VariantContent> Off=default);
    public NeighborhoodStreamer(IStreamingSource source,StreamingBudgets budgets)
    {budgets.Validate();_source=source;Budgets=budgets;}

    public void SetDesired(IEnumerable<StreamingDescriptor> descriptors,Vector3 position,IReadOnlyCollection<ScenePlacement>? authored=null)
    {
        if(_stopped)return;
        var next=descriptors.DistinctBy(d=>d.Sector.Hash).Take(Budgets.MaximumSectors).ToImmutableArray();
        // Compares hash sequences, so a reordering alone also bumps _generation.
        bool changed=!_desired.Select(d=>d.Sector.Hash).SequenceEqual(next.Select(d=>d.Sector.Hash));
        _position=position;
        _authored=authored??[];
        if(changed){_generation++;_desired=next;}
        var wanted=_desired.Select(d=>d.Sector.Hash).ToHashSet();
        // Sectors that left the desired set are dropped with their bytes and mesh summaries.
        foreach(var hash in _sectors.Keys.Where(h=>!wanted.Contains(h)).ToArray())
        {
            _sectorBytes-=_sectors[hash].EstimatedBytes;
            _sectors.Remove(hash);_sectorMeshes.Remove(hash);_revision++;
        }
        foreach(var hash in _offByDefault.Keys.Where(h=>!wanted.Contains(h)).ToArray())_offByDefault.Remove(hash);
        // Runs before error pruning so mesh errors are checked against the new _wantedSet.
        RefreshMeshRequests();
        foreach(var key in _errors.Keys.Where(k=>k.Mesh?!_wantedSet.Contains(k.Hash):!wanted.Contains(k.Hash)).ToArray())_errors.Remove(key);
        // Budget errors only make sense alongside a matching error entry.
        foreach(var key in _budgetErrors.Keys.Where(k=>!_errors.ContainsKey(k)).ToArray())_budgetErrors.Remove(key);
        RefreshAdmission();
        // Reads no longer wanted are cancelled; Complete counts them as cancelled.
        foreach(var work in _work)if(!Wanted(work))work.Cancellation.Cancel();
    }

    public void Invalidate(ulong hash)
    {
        // Drops the cached mesh and its errors and cancels its reads, so a still-wanted mesh
        // becomes pending again once Advance removes the cancelled work.
        if(_cache.Remove(hash,out var cached))_meshBytes-=cached.Bytes;
        _errors.Remove((true,hash));_budgetErrors.Remove((true,hash));
        foreach(var work in _work)if(work.Mesh&&work.Hash==hash)work.Cancellation.Cancel();
        _revision++;_meshRevision++;RefreshAdmission();
    }


    public VariantSelection Variants{get;private set;}=VariantSelection.Default;

    public bool SetVariants(VariantSelection selection)
    {
        if(_stopped||Variants.SameAs(selection))return false;
        Variants=selection;
        // Sectors with variants that are not yet loaded or have off-by-default content; loaded
        // sectors without such content keep their earlier selection.
        var affected=_desired.Where(d=>d.Variants.Length!=0&&(!_sectors.ContainsKey(d.Sector.Hash)||_offByDefault.ContainsKey(d.Sector.Hash))).Select(d=>d.Sector.Hash).ToHashSet();
        foreach(var work in _work)if(!work.Mesh&&affected.Contains(work.Hash))work.Cancellation.Cancel();
        // Affected loaded sectors are dropped so Advance rereads them with the new selection.
        foreach(var hash in _sectors.Keys.Where(affected.Contains).ToArray())
        {
            _sectorBytes-=_sectors[hash].EstimatedBytes;
            _sectors.Remove(hash);
            _sectorMeshes.Remove(hash);
        }
        _generation++;_revision++;RefreshMeshRequests();RefreshAdmission();
        return true;
    }

    private bool Wanted(Work work)=>work.Mesh?_wantedSet.Contains(work.Hash):_desired.Any(d=>d.Sector.Hash==work.Hash);

    private readonly Dictionary<ulong,double> _nearest=[];
    private (double Distance,ulong Hash)[] _order=[];
    private void RefreshMeshRequests()
    {
        if(_deferRefresh)return;
        _nearest.Clear();
        foreach(var (hash,meshes) in _sectorMeshes)
            if(_sectors.ContainsKey(hash))foreach(var (candidate,bounds) in meshes)
            {
                // Hash 0 is skipped; Advance and Inspect use 0 to mean no mesh.
                if(candidate==0)continue;
                var distance=SectorSpatialIndex.DistanceSquared(_position,bounds);
                ref var best=ref CollectionsMarshal.GetValueRefOrAddDefault(_nearest,candidate,out var seen);
                // Keeps the smallest squared distance over every sector that places the mesh.
                if(!seen||distance<best)best=distance;
            }
        foreach(var placement in _authored)
            if(placement.Mesh is { } authoredMesh&&authoredMesh.Hash!=0)_nearest[placement.Mesh.Hash]=-1;
        bool sameSet=_nearest.Count==_wantedSet.Count,cachedAll=_nearest.Count!=0;
        if(sameSet)foreach(var key in _nearest.Keys)if(!_wantedSet.Contains(key)){sameSet=false;break;}
        bool notCached=false;
        if(sameSet)foreach(var key in _nearest.Keys)if(!_cache.ContainsKey(key)&&!_errors.ContainsKey((true,key))){notCached=true;break;}
        bool overCacheBudget=_meshBytes>Budgets.GpuBytes;
        // The order is rebuilt only when the set changed, a wanted mesh is neither cached nor
        // errored, or cached bytes exceed GpuBytes; a fully loaded set keeps its order as the
        // viewer moves.
        if(!sameSet||notCached||overCacheBudget)
        {
            int count=_nearest.Count;
            // Reused sort buffer, grown to the larger of the need and 1.5 times its size.
            if(_order.Length<count)_order=new (double,ulong)[Math.Max(count,_order.Length*3/2)];
            int n=0;
            foreach(var (hash,d) in _nearest)_order[n++]=(d,hash);
            // Tuples sort by distance, then by hash for ties.
            Array.Sort(_order,0,count);
            bool changed=_wantedMeshes.Count!=count;
            for(int i=0;i<count&&!changed;i++)changed=_wantedMeshes[i]!=_order[i].Hash;
            if(changed)
            {
                _wantedMeshes.Clear();
                for(int i=0;i<count;i++)_wantedMeshes.Add(_order[i].Hash);
                if(!sameSet){_wantedSet.Clear();_wantedSet.UnionWith(_wantedMeshes);}
                if(!sameSet||overCacheBudget){_revision++;_meshRevision++;}
            }
        }
        // Marks wanted cached meshes as used now, so recency eviction passes over them.
        foreach(var hash in _wantedMeshes)if(_cache.TryGetValue(hash,out var cached))cached.Used=_tick;
        RefreshAdmission();
    }

    private void RefreshAdmission()
    {
        _pendingMeshes.Clear();
        // Fills the pending window nearest-first, skipping meshes that are cached, errored or
        // already being read.
        foreach(var hash in _wantedMeshes)
        {
            if(!_cache.ContainsKey(hash)&&!_errors.ContainsKey((true,hash))&&!InFlight(true,hash))
                _pendingMeshes.Add(hash);
            if(_pendingMeshes.Count==Budgets.MaximumPendingMeshes)break;
        }
    }

    private bool InFlight(bool mesh,ulong hash)
    {
        foreach(var work in _work)if(work.Mesh==mesh&&work.Hash==hash)return true;
        return false;
    }

    private long InFlightMeshAllowance()
    {
        long bytes=0;
        foreach(var work in _work)if(work.Mesh)bytes+=work.Allowance;
        return bytes;
    }

    /// <summary>
    /// Smallest of the per-mesh cap, CPU headroom and GPU headroom, with in-flight mesh allowances
    /// taken from both. CPU 1000, reservation 100, sectors 200, meshes 300, in-flight 100 gives
    /// 300; GPU 500, reserved 300, in-flight 100 gives 100; cap 250 gives 100. It can be zero or
    /// negative.
    /// </summary>
    private long MeshAllowance=>Math.Min(Budgets.MaximumMeshBytes,Math.Min(Budgets.CpuBytes-Budgets.WorkerReservationBytes-SectorBytes-MeshBytes-InFlightMeshAllowance(),Budgets.GpuBytes-GpuReserved-InFlightMeshAllowance()));

    public void Advance()
    {
        if(_stopped)return;
        _tick++;
        _deferRefresh=true;
        bool meshCompleted=false;
        try
        {
            for(int i=0;i<_work.Count;i++)
            {
                var work=_work[i];
                if(!work.Task.IsCompleted)continue;
                // Removing and stepping the index back keeps the next entry from being skipped.
                _work.RemoveAt(i--);
                // Set by finished sector reads, since only they change mesh summaries.
                meshCompleted|=!work.Mesh;
                // Read turns failures and cancellation into an Outcome.
                Complete(work,work.Task.GetAwaiter().GetResult());
            }
        }
        finally{_deferRefresh=false;}
        if(meshCompleted)RefreshMeshRequests();
        // `MeshBytes` must never become a second, distance-oblivious cache. Eviction
        // is recency-only and never makes a wanted mesh vanish without replacement.
        if(MemoryPressure&&_tick>=_nextPressureEviction)
        {
            // Pressure eviction runs at most once every 240 ticks.
            _nextPressureEviction=_tick+240;
            EvictUnderPressure();
        }
        // At the worker limit, eviction, budget retries and new reads wait for a later call.
        if(_work.Count>=Budgets.MaximumWorkers)return;
        // Keeps room for one more maximum-size mesh and sector.
        EvictUnused(Budgets.MaximumMeshBytes+Budgets.MaximumSectorBytes);
        foreach(var entry in _budgetErrors.ToArray())
        {
            var (mesh,hash)=entry.Key;
            // Meshes compare against MeshAllowance, sectors against remaining CPU headroom.
            long allowance=mesh?MeshAllowance:Budgets.CpuBytes-Budgets.WorkerReservationBytes-SectorBytes-MeshBytes;
            if(allowance>entry.Value)
            {
                _budgetErrors.Remove(entry.Key);
                _errors.Remove(entry.Key);
            }
        }
        RefreshAdmission();
        // Index into _pendingMeshes, advanced per mesh started, since the list isn't rebuilt
        // inside this loop.
        int meshCandidate=0;
        while(_work.Count<Budgets.MaximumWorkers)
        {
            // Desired order is the sector priority.
            var sector=_desired.FirstOrDefault(d=>!_sectors.ContainsKey(d.Sector.Hash)&&!_errors.ContainsKey((false,d.Sector.Hash))&&!InFlight(false,d.Sector.Hash));
            ulong candidateMesh=meshCandidate<_pendingMeshes.Count?_pendingMeshes[meshCandidate]:0;
            // With both kinds available, _preferMesh flips after each start, so sector and mesh
            // reads alternate.
            bool mesh=candidateMesh!=0&&(_preferMesh||sector==null);
            if(!mesh&&sector==null)return;
            long allowance=MeshAllowance;
            if(mesh&&allowance<=0)
            {
                // While some mesh read is in flight, its allowance may return, so a sector starts
                // instead or the pass ends.
                if(_work.Any(w=>w.Mesh)){if(sector==null)return;mesh=false;}
                else
                {
                // With no mesh read in flight, the candidate is failed with the allowance
                // recorded, and a later Advance clears it once the allowance rises above that
                // value.
                _errors[(true,candidateMesh)]="CPU/GPU residency budget exhausted.";
                _budgetErrors[(true,candidateMesh)]=allowance;RefreshAdmission();
                return;
                }
            }
            ulong hash=mesh?candidateMesh:sector!.Sector.Hash;
            if(mesh)meshCandidate++;
            // Oversized sector sources are failed without a read, and the loop moves to the next
            // sector.
            if(!mesh&&sector!.Sector.SourceBytes>Budgets.MaximumSourceBytes)
            {
                _errors[(false,hash)]="Sector source exceeds the configured per-resource limit.";
                continue;
            }
            var cancellation=new CancellationTokenSource();
            _work.Add(new(mesh,hash,allowance,cancellation,Read(mesh,hash,allowance,mesh?null:sector!,Variants,cancellation.Token)));
            _preferMesh=!mesh;
        }
    }

    private void Complete(Work work,Outcome result)
    {
        // A requested cancel wins over any result, and the token source is disposed either way.
        bool requestedCancel=result.Cancelled||work.Cancellation.IsCancellationRequested;
        work.Cancellation.Dispose();
        if(requestedCancel){_cancelled++;return;}
        if(!Wanted(work)){_stale++;return;}
        if(result.Error!=null)
        {
            _errors[(work.Mesh,work.Hash)]=result.Error;
            // A mesh read given less than the per-mesh cap may have failed for lack of room, so it
            // is retried once the allowance grows.
            if(work.Mesh&&work.Allowance<Budgets.MaximumMeshBytes)
                _budgetErrors[(true,work.Hash)]=work.Allowance;
            return;
        }
        if(result.Sector is { } sector)
        {
            // Too large for the per-sector cap fails for good; overflowing CPU headroom is retried
            // once headroom exceeds the recorded value.
            if(result.DecodedBytes>Budgets.MaximumSectorBytes||
                SectorBytes+MeshBytes+result.DecodedBytes>Budgets.CpuBytes-Budgets.WorkerReservationBytes)
            {
                _errors[(false,work.Hash)]="Sector metadata exceeds the resident CPU budget.";
                if(result.DecodedBytes<=Budgets.MaximumSectorBytes)
                    _budgetErrors[(false,work.Hash)]=
                        Budgets.CpuBytes-Budgets.WorkerReservationBytes-SectorBytes-MeshBytes;
                return;
            }
            _sectors[work.Hash]=sector;_completed++;_revision++;
            // Summary comes from Read; Summarize is the fallback.
            _sectorMeshes[work.Hash]=result.Summary??Summarize(sector);
            if(!result.Off.IsDefaultOrEmpty)_offByDefault[work.Hash]=result.Off;
            // RefreshMeshRequests is deferred while inside Advance.
            _sectorBytes+=sector.EstimatedBytes;RefreshMeshRequests();
        }
        else if(result.Mesh is { } mesh)
        {
            if(mesh.CpuBytes>Budgets.MaximumMeshBytes||
                SectorBytes+MeshBytes+mesh.CpuBytes>Budgets.CpuBytes-Budgets.WorkerReservationBytes||
                GpuReserved+mesh.CpuBytes>Budgets.GpuBytes)
            {
                _errors[(true,work.Hash)]="Mesh exceeds remaining CPU/GPU residency budget.";
                if(mesh.CpuBytes<=Budgets.MaximumMeshBytes)
                    _budgetErrors[(true,work.Hash)]=MeshAllowance;
                return;
            }
            // A replaced entry's bytes are taken out before the new ones are added.
            if(_cache.TryGetValue(work.Hash,out var previous))_meshBytes-=previous.Bytes;
            var gpuBefore=GpuReserved;
            _cache[work.Hash]=new(mesh,_tick);_meshBytes+=mesh.CpuBytes;
            _completed++;_revision++;_meshRevision++;
            // For a new entry the cached GPU total is extended by the mesh size; a replacement
            // leaves it stale so the next read recomputes it.
            if(previous==null){_gpuReserved=gpuBefore+mesh.CpuBytes;_gpuRevision=_meshRevision;}
        }
    }

    private async Task<Outcome> Read(bool mesh,ulong hash,long allowance,StreamingDescriptor? descriptor,
        VariantSelection variants,CancellationToken cancellation)
    {
        try
        {
            // Runs after ConfigureAwait(false) on any thread, so it only builds an Outcome and
            // never touches streamer state.
            if(mesh)
                return new(Mesh:await _source.ReadMeshAsync(hash,allowance,
                    Budgets.MaximumSourceBytes,cancellation).ConfigureAwait(false));
            var sector=await _source.ReadSectorAsync(hash,Budgets.MaximumSourceBytes,cancellation)
                .ConfigureAwait(false);
            // Variant selection happens before summarizing, so the summary matches the stored
            // snapshot; DecodedBytes comes from the raw sector while _sectorBytes later adds the
            // selected one's size.
            var active=NeighborhoodPolicy.Variant(sector,descriptor!,variants);
            var summary=Summarize(active);
            return new(active,null,null,false,summary,sector.EstimatedBytes,
                NeighborhoodPolicy.OffByDefault(sector,descriptor!));
        }
        catch(OperationCanceledException){return new(Cancelled:true);}
        catch(Exception exception){return new(Error:exception.Message);}
    }

    /// <summary>
    /// Boxes span placement positions only, not mesh extents: positions (0,0,0) and (4,2,0) give
    /// Min (0,0,0) and Max (4,2,0), and a single placement gives a point box.
    /// </summary>
    private static (ulong,Bounds3)[] Summarize(SectorSnapshot sector)
    {
        var bounds=new Dictionary<ulong,(Vector3 Min,Vector3 Max)>();
        foreach(var placement in sector.Placements)
        {
            var point=placement.Transform.Position;
            foreach(var mesh in placement.Meshes())
                bounds[mesh.Hash]=bounds.TryGetValue(mesh.Hash,out var b)
                    ?(Vector3.Min(b.Min,point),Vector3.Max(b.Max,point)):(point,point);
        }
        return [.. bounds.Select(b=>(b.Key,new Bounds3(b.Value.Min,b.Value.Max)))];
    }

    // Opaque platform hint. The Core never interprets thermal/jetsam/VRAM signals.
    public bool MemoryPressure{get;set;}
    /// <summary>
    /// Only unwanted meshes are candidates.
    /// </summary>
    private void EvictUnderPressure()
    {
        int removed=0;
        // Evict up to 4000 unwanted entries not used for 600 ticks, oldest first.
        foreach(var entry in _cache.Where(e=>!_wantedSet.Contains(e.Key)&&e.Value.Used<_tick-600).OrderBy(e=>e.Value.Used).Take(4000).ToArray())
        {
            _cache.Remove(entry.Key);_meshBytes-=entry.Value.Bytes;removed++;
        }
        if(removed!=0){_evicted+=removed;_revision++;}
    }

    /// <summary>
    /// Drops unwanted meshes oldest-first until meshes, sectors and reserve fit CPU less the worker
    /// reservation; it may stop short when only wanted meshes remain.
    /// </summary>
    private void EvictUnused(long reserve)
    {
        long target=MeshBytes;
        if(target+SectorBytes+reserve<=Budgets.CpuBytes-Budgets.WorkerReservationBytes)return;
        var wanted=_wantedMeshes.ToHashSet();
        foreach(var entry in _cache.Where(e=>!wanted.Contains(e.Key)).OrderBy(e=>e.Value.Used).ToArray())
        {
            if(target+SectorBytes+reserve<=Budgets.CpuBytes-Budgets.WorkerReservationBytes)break;
            _cache.Remove(entry.Key);target-=entry.Value.Bytes;_meshBytes-=entry.Value.Bytes;_evicted++;_revision++;_meshRevision++;
        }
    }

    /// <summary>
    /// Diagnostic snapshot; FirstPending is 0 when nothing is pending.
    /// </summary>
    public object Inspect()
    {
        ulong representative=_pendingMeshes.Count==0?0:_pendingMeshes[0];
        return new
        {
            _stopped,_work.Count,Pending=_pendingMeshes.Count,Wanted=_wantedMeshes.Count,
            FirstPending=representative,
            FirstPendingCached=_cache.ContainsKey(representative),
            FirstPendingError=_errors.ContainsKey((true,representative)),
            MeshAllowance,GpuReserved,MeshBytes,SectorBytes,_preferMesh,
            Errors=_errors.Select(e=>$"{(e.Key.Mesh?"mesh":"sector")} {e.Key.Hash}: {e.Value}").ToArray()
        };
    }

    public Task StopAsync()
    {
        // Repeated calls return the same task.
        if(_stopTask!=null)return _stopTask;
        _stopped=true;
        var work=_work.ToArray();_work.Clear();
        // State is cleared at once, so the snapshot taken above is the only link to outstanding
        // reads.
        _sectors.Clear();_sectorMeshes.Clear();_offByDefault.Clear();_cache.Clear();_wantedMeshes.Clear();_wantedSet.Clear();_pendingMeshes.Clear();_errors.Clear();_budgetErrors.Clear();_sectorBytes=0;_meshBytes=0;
        return _stopTask=FinishStop(work);
    }

    private static async Task FinishStop(Work[] work)
    {
        // Cancels all reads before awaiting any, so they wind down together; Read catches its
        // failures, so each await completes before its token source is disposed.
        foreach(var item in work)item.Cancellation.Cancel();
        foreach(var item in work){await item.Task.ConfigureAwait(false);item.Cancellation.Dispose();}
    }
}
