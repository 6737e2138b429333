using System.Numerics;
using LANVORIO.Core;

namespace LANVORIO.Render;

/// <summary>
/// Placed meshes binned by their world boxes on a horizontal grid (view X and Z), for ray casts
/// and ground probes on the CPU. A cast visits only the cells the ray crosses, tests the boxes
/// there and then the triangles of the nearest ones (<see cref="ScenePicking"/>).
/// </summary>
public sealed class PlacementGrid
{
    const float Cell = 32f;
    /// <summary>Items covering more cells than this are kept apart and tested by every cast.</summary>
    const int MaximumCells = 64;

    readonly List<(string Id, MeshAsset Mesh, Matrix4x4 Model, InstanceBounds Box)> _items = [];
    readonly Dictionary<(int, int), List<int>> _cells = [];
    readonly List<int> _large = [];

    public int Count => _items.Count;

    public void Add(string id, MeshAsset mesh, Matrix4x4 model)
    {
        var box = InstanceBounds.From(mesh.Bounds, model);
        int index = _items.Count;
        _items.Add((id, mesh, model, box));
        var (x0, z0) = CellOf(box.Center - box.Extents);
        var (x1, z1) = CellOf(box.Center + box.Extents);
        if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > MaximumCells) { _large.Add(index); return; }
        for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
            {
                if (!_cells.TryGetValue((x, z), out var list)) _cells[(x, z)] = list = [];
                list.Add(index);
            }
    }

    static (int, int) CellOf(Vector3 p) => ((int)MathF.Floor(p.X / Cell), (int)MathF.Floor(p.Z / Cell));

    /// <summary>
    /// Distance along the ray to the nearest triangle within <paramref name="max"/>, or null. The
    /// item with id <paramref name="ignoreId"/> and those whose id starts with
    /// <paramref name="excludePrefix"/> are passed through; <paramref name="fronts"/> hits
    /// one-sided faces from the front only.
    /// </summary>
    public float? Raycast(Ray3 ray, float max, string? ignoreId = null, string? excludePrefix = null, bool fronts = false) =>
        Hit(ray, max, id => id == ignoreId || excludePrefix != null && id.StartsWith(excludePrefix, StringComparison.Ordinal), fronts)?.Distance;

    /// <summary>
    /// The nearest triangle along the ray within <paramref name="max"/>, and the id of the item it
    /// belongs to; the items <paramref name="skip"/> names are passed through.
    /// </summary>
    public (float Distance, string Id)? Hit(Ray3 ray, float max, Func<string, bool> skip, bool fronts = false)
    {
        var candidates = new HashSet<int>(_large);
        foreach (var cell in CellsAlong(ray, max))
            if (_cells.TryGetValue(cell, out var list)) candidates.UnionWith(list);
        var boxes = new List<(int, float)>();
        foreach (int index in candidates)
        {
            var (id, _, _, box) = _items[index];
            if (skip(id)) continue;
            if (ScenePicking.Enter(ray, box.Center, box.Extents) is { } entry && entry <= max) boxes.Add((index, entry));
        }
        var nearest = ScenePicking.Nearest(boxes, index => ScenePicking.Intersect(ray, _items[index].Mesh, _items[index].Model, 0, fronts));
        return nearest is { } hit && hit.Item2 <= max ? (hit.Item2, _items[hit.Item1].Id) : null;
    }

    /// <summary>
    /// The height (view Y) of the first surface straight below <paramref name="probe"/>: the cast
    /// starts <paramref name="above"/> over the probe and reaches <paramref name="below"/> under it.
    /// </summary>
    public float? Ground(Vector3 probe, float above, float below, string? excludePrefix = null)
    {
        var start = probe + Vector3.UnitY * above;
        return Raycast(new(start, -Vector3.UnitY), above + below, null, excludePrefix) is { } t ? start.Y - t : null;
    }

    /// <summary>The cells the ray's horizontal track crosses within <paramref name="max"/>, in order.</summary>
    static IEnumerable<(int, int)> CellsAlong(Ray3 ray, float max)
    {
        var (x, z) = CellOf(ray.Origin);
        yield return (x, z);
        float dx = ray.Direction.X, dz = ray.Direction.Z;
        if (MathF.Abs(dx) < 1e-9f && MathF.Abs(dz) < 1e-9f) yield break;
        int stepX = Math.Sign(dx), stepZ = Math.Sign(dz);
        // Ray distance to the next cell wall on each axis, and between walls.
        float nextX = stepX == 0 ? float.PositiveInfinity : ((x + (stepX > 0 ? 1 : 0)) * Cell - ray.Origin.X) / dx;
        float nextZ = stepZ == 0 ? float.PositiveInfinity : ((z + (stepZ > 0 ? 1 : 0)) * Cell - ray.Origin.Z) / dz;
        float deltaX = stepX == 0 ? float.PositiveInfinity : Cell / MathF.Abs(dx);
        float deltaZ = stepZ == 0 ? float.PositiveInfinity : Cell / MathF.Abs(dz);
        while (MathF.Min(nextX, nextZ) <= max)
        {
            if (nextX < nextZ) { x += stepX; nextX += deltaX; }
            else { z += stepZ; nextZ += deltaZ; }
            yield return (x, z);
        }
    }
}
