using LANVORIO.Core;
using LANVORIO.Formats;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    /// <summary>The mesh an occluder is drawn from: loaded already, or asked for once from the
    /// game and null until it has arrived (BuildOccluderOverlay takes the arrivals up).</summary>
    private MeshAsset? OccluderMesh(ulong hash)
    {
        if (_occluderMeshes.TryGetValue(hash, out var mesh) || _assets.TryGetValue(hash, out mesh)) return mesh;
        if (Index is not { } index || index.Find(hash) is null || !_occluderPending.Add(hash)) return null;
        _ = Task.Run(async () =>
        {
            try { _occluderArrivals.Enqueue((hash, await index.ReadMeshConcurrentAsync(hash, default, 64L << 20, 256L << 20))); }
            catch (Exception e) when (e is IOException or InvalidDataException) { }
        });
        return null;
    }
}
