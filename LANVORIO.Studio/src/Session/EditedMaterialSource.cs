using System.Collections.Concurrent;
using System.Numerics;
using LANVORIO.Core;

namespace LANVORIO.Studio.Session;

/// <summary>
/// Serves the surfaces of edited meshes: each edited part wears the material of the source part
/// it came from, with the edited part's UVs. Everything else passes through to the inner source.
/// </summary>
internal sealed class EditedMaterialSource(IMaterialSource inner) : IMaterialSource
{
    /// <summary>An edited mesh: its source mesh, the source part of each edited part (-1 when
    /// unmatched) and the edited parts' UVs and vertex counts.</summary>
    public sealed record Surface(ulong Source, int[] Slots, Vector2[][] Uvs, int[] VertexCounts);

    readonly ConcurrentDictionary<ulong, Surface> _surfaces = new();

    public void Set(ulong key, Surface surface) => _surfaces[key] = surface;

    public void Remove(ulong key) => _surfaces.TryRemove(key, out _);

    /// <summary>The source's part materials per appearance, remapped to the edited parts; an
    /// unmatched part takes the source's first part.</summary>
    public IReadOnlyDictionary<string, string[]>? PartSlots(ulong key, Func<ulong, IReadOnlyDictionary<string, string[]>?> source)
    {
        if (!_surfaces.TryGetValue(key, out var surface))
            return source(key);
        return source(surface.Source)?.ToDictionary(a => a.Key, a => Remap(a.Value, surface.Slots), StringComparer.Ordinal);
    }

    public async Task<MeshSurface> ReadSurfaceAsync(ulong mesh, CancellationToken cancellation)
    {
        if (!_surfaces.TryGetValue(mesh, out var surface))
            return await inner.ReadSurfaceAsync(mesh, cancellation);
        var source = await inner.ReadSurfaceAsync(surface.Source, cancellation);
        return new MeshSurface(mesh, surface.Uvs, surface.VertexCounts,
            source.Appearances.ToDictionary(a => a.Key, a => Remap(a.Value, surface.Slots), StringComparer.Ordinal));
    }

    static T[] Remap<T>(T[] parts, int[] slots) =>
        parts.Length == 0 ? parts : [.. slots.Select(s => parts[s >= 0 && s < parts.Length ? s : 0])];

    public Task<TextureData> ReadTextureAsync(ulong texture, int maximumSize, CancellationToken cancellation) =>
        inner.ReadTextureAsync(texture, maximumSize, cancellation);

    public Task<MaskData> ReadMaskAsync(ulong mask, int maximumSize, CancellationToken cancellation) =>
        inner.ReadMaskAsync(mask, maximumSize, cancellation);

    public Task<DecalMaterial> ReadDecalAsync(ulong material, CancellationToken cancellation) =>
        inner.ReadDecalAsync(material, cancellation);
}
