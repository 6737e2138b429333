using System.Collections.Frozen;
using System.Text.Json.Serialization;

namespace LANVORIO.Core;

// A game resource identified by hash, path and fingerprint, and a mesh reference by hash and path.
public sealed record ResourceIdentity(ulong Hash,string Path,string Fingerprint);
public sealed record MeshReference(ulong Hash,string Path,string Appearance="default");

// The identity is not only "which node": two worldRenderInstance nodes can share the
// node index. Every source-derived handle needs sector, node, placement and instance.
public sealed record SourceAnchor(ResourceIdentity Sector,int NodeIndex,int PlacementIndex,int InstanceIndex,ulong PlacementId,string NodeType,int ExpectedNodes,int ExpectedInstances)
{
    // 's:{sector-hash hex}:{node}:{placement}:{instance}' -- every uniqueness knob the
    // SourceAnchor carries, compact and collision-free.
    // Cached per instance so the interpolated string is not rebuilt on every read.
    private IdCache _id = IdCache.None;

    [JsonIgnore]
    public string ObjectId
    {
        get
        {
            var c = _id;
            // Any change to the identifying members, for example through a with-copy that shares
            // the cache, rebuilds the id instead of returning a stale one.
            if (c.Id is null || c.Hash != Sector.Hash || c.Node != NodeIndex || c.Placement != PlacementIndex || c.Instance != InstanceIndex)
                _id = c = new(Sector.Hash, NodeIndex, PlacementIndex, InstanceIndex,
                    $"s:{Sector.Hash:x16}:{NodeIndex}:{PlacementIndex}:{InstanceIndex}");
            // The local copy c is returned, so a concurrent write to _id cannot hand back an id
            // for other values.
            return c.Id!;
        }
    }

    // Record equality compares every member; the cache is derived from them, so any two
    // caches compare equal and it stays neutral in the comparison.
    private sealed class IdCache(ulong hash,int node,int placement,int instance,string? id)
    {
        public ulong Hash{get;}=hash;
        public int Node{get;}=node;
        public int Placement{get;}=placement;
        public int Instance{get;}=instance;
        public string? Id{get;}=id;
        public static readonly IdCache None=new(0,0,0,0,null);

        /// <summary>
        /// Every cache equals every other, so two anchors differing only in whether the id was read
        /// still compare equal.
        /// </summary>
        public override bool Equals(object? obj) => obj is IdCache;
        /// <summary>
        /// A constant hash matches the equality above and keeps record hashing independent of the
        /// cache.
        /// </summary>
        public override int GetHashCode() => 0;
    }
}
public static class NodeFamilies
{
    /// <summary>
    /// Ordinal comparison: node type names match only with exact case.
    /// </summary>
    public static readonly FrozenSet<string> WholeNode=new[]{"worldPhysicalDestructionNode","worldInstancedDestructibleMeshNode","worldMeshNode","worldRotatingMeshNode","worldDynamicMeshNode","worldWaterPatchNode","worldAdvertisementNode","worldStaticLightNode","worldStaticSoundEmitterNode","worldStaticParticleNode","worldEffectNode","worldStaticDecalNode","worldEntityNode","worldDeviceNode","worldEntityProxyMeshNode","worldStaticOccluderMeshNode","worldInstancedOccluderNode"}.ToFrozenSet(StringComparer.Ordinal);
}
