using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    /// <summary>Occluders are drawn on every layer, not only on the Occlusion layer.</summary>
    public bool ShowOccluders { get; set; }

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

    /// <summary>Orders occluders for a capped overlay: their distance, doubled behind the camera,
    /// so the volumes in view come first.</summary>
    private static float Rank(Vector3 position, Vector3 eye, Vector3 heading)
    {
        var to = position - eye;
        return to.Length() * (Vector3.Dot(to, heading) < 0 ? 2f : 1f);
    }

    /// <summary>The camera's heading as one of eight 45° sectors while the overlay is capped
    /// (the ranking then depends on it), else 0.</summary>
    private int Heading(bool capped) =>
        capped && Coordinates.ViewToGame(Camera.Forward) is var f ? (int)MathF.Round(MathF.Atan2(f.Y, f.X) * 4 / MathF.PI) & 7 : 0;

    /// <summary>Each occluder type gets a colour of its own, as collision presets do.</summary>
    private static Vector4 OccluderColor(string type) => CollisionPresets.Color(type);
}
