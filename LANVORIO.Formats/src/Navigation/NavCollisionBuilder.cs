using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.Navigation;

namespace LANVORIO.Formats.Navigation;

/// <summary>Collect the level's collision as navigation triangles:
/// boxes, capsules and spheres are built as meshes, anything else is read
/// from the cooked data.</summary>
public sealed class NavCollisionBuilder
{
    /// <summary>
    /// Two triangles per box face; the indices follow BoxVertices, where bit 0 of a corner's index
    /// picks +X, bit 1 +Y and bit 2 +Z.
    /// </summary>
    static readonly int[] BoxTriangles = {
        0,1,3, 0,3,2, 4,6,7, 4,7,5, 0,4,5, 0,5,1, 2,3,7, 2,7,6, 0,2,6, 0,6,4, 1,5,7, 1,7,3
    };

    readonly List<Vector3> _vertices = new();
    readonly List<int> _indices = new();
    readonly List<NavArea> _areas = new();

    /// <summary>Where each solid's triangles start and how many there are.</summary>
    readonly List<(int At, int Count)> _solids = new();

    public NavCollisionBuilder(Vector3 minimum, Vector3 maximum, NavAgent agent,
        Func<ulong, ulong, CollisionMeshData?> cooked)
    {
        this.minimum = minimum;
        this.maximum = maximum;
        this.agent = agent;
        this.cooked = cooked;
    }

    Vector3 minimum;
    Vector3 maximum;
    NavAgent agent;
    Func<ulong, ulong, CollisionMeshData?> cooked;

    public int TriangleCount => _areas.Count;
    public int MissingMeshes { get; private set; }

    /// <summary>Which presets block the agent; the vehicle blockers count
    /// only for vehicles.</summary>
    public bool Counts(string preset) => preset switch
    {
        "" or "World Static" or "Simple Environment Collision" or "Complex Environment Collision" => true,
        "Vehicle Blocker" or "Block Player and Vehicles" => agent == NavAgent.Vehicles,
        _ => false,
    };

    /// <summary>Whether a bound meets the level's box.</summary>
    public bool Near(Vector3 low, Vector3 high) =>
        low.X <= maximum.X && high.X >= minimum.X &&
        low.Y <= maximum.Y && high.Y >= minimum.Y &&
        low.Z <= maximum.Z && high.Z >= minimum.Z;

    /// <param name="always">Take the triangle even where it lies outside
    /// the level's box.</param>
    public void Add(Vector3 a, Vector3 b, Vector3 c, NavArea area, bool always = false)
    {
        // The triangle is kept if its own bounds touch the level's box, even when its corners lie
        // outside it.
        if (!always && !Near(Vector3.Min(a, Vector3.Min(b, c)), Vector3.Max(a, Vector3.Max(b, c))))
            return;
        // Each triangle gets three fresh vertices, so nothing is shared and indices always run at,
        // at+1, at+2.
        var at = _vertices.Count;
        _vertices.Add(a);
        _vertices.Add(b);
        _vertices.Add(c);
        _indices.Add(at);
        _indices.Add(at + 1);
        _indices.Add(at + 2);
        _areas.Add(area);
    }

    void Add(Vector3[] vertices, int[] triangles, Matrix4x4 model,
        NavArea area, bool solid)
    {
        var placed = new Vector3[vertices.Length];
        var low = new Vector3(float.MaxValue);
        var high = new Vector3(float.MinValue);
        for (var i = 0; i < placed.Length; i++)
        {
            placed[i] = Vector3.Transform(vertices[i], model);
            low = Vector3.Min(low, placed[i]);
            high = Vector3.Max(high, placed[i]);
        }
        // A shape whose whole placed bounds miss the level's box adds nothing.
        if (!Near(low, high))
            return;
        // Solid ranges are counted in triangles, not vertices or indices.
        var at = _areas.Count;
        // A trailing one or two indices that make no whole triangle are ignored.
        for (var i = 0; i + 2 < triangles.Length; i += 3)
            Add(placed[triangles[i]], placed[triangles[i + 1]], placed[triangles[i + 2]], area, solid);
        if (solid && _areas.Count > at)
            _solids.Add((at, _areas.Count - at));
    }

    /// <summary>Add an actor's collision shapes, placed by its transform;
    /// shapes whose preset does not count or whose index is disabled are
    /// left out.</summary>
    public void Add(PlacementTransform actor, ImmutableArray<CollisionShape> shapes, ulong cookedSector,
        NavArea area, ImmutableArray<int> disabled = default)
    {
        var model = actor.GameMatrix;
        for (var i = 0; i < shapes.Length; i++)
        {
            var shape = shapes[i];
            if (!Counts(shape.Preset))
                continue;
            // Disabled indices are positions in `shapes`, counting shapes already skipped by
            // preset.
            if (!disabled.IsDefaultOrEmpty && disabled.Contains(i))
                continue;
            // With System.Numerics row vectors this applies the shape's rotation, then its offset,
            // then the actor's placement.
            var local = Matrix4x4.CreateFromQuaternion(shape.Rotation)
                * Matrix4x4.CreateTranslation(shape.Position) * model;
            switch (shape.Kind)
            {
                case CollisionShapeKind.Box:
                    Add(BoxVertices(shape.Size), BoxTriangles, local, area, solid: true);
                    break;
                case CollisionShapeKind.Capsule or CollisionShapeKind.Sphere:
                    // A capsule's second size is its half length; a sphere has none.
                    var (v, t) = Round(shape.Size.X,
                        shape.Kind == CollisionShapeKind.Capsule ? shape.Size.Y : 0);
                    Add(v, t, local, area, solid: true);
                    break;
                default:
                    // The cooked mesh is looked up by sector and hash; a null result counts as
                    // missing and adds nothing.
                    var data = cooked(cookedSector, shape.MeshHash);
                    if (data is not null)
                        Add(data.Vertices, data.Indices, local, area, solid: data.Convex);
                    else
                        MissingMeshes++;
                    break;
            }
        }
    }

    static Vector3[] BoxVertices(Vector3 half)
    {
        var v = new Vector3[8];
        // For example, i = 5 (binary 101) gives (+X, -Y, +Z).
        for (var i = 0; i < 8; i++)
            v[i] = new Vector3((i & 1) == 0 ? -half.X : half.X, (i & 2) == 0 ? -half.Y : half.Y, (i & 4) == 0 ? -half.Z : half.Z);
        return v;
    }

    /// <summary>A capsule along X: two half spheres of four rings each,
    /// ten points to a ring, joined by quads.</summary>
    static (Vector3[] Vertices, int[] Triangles) Round(float radius, float half)
    {
        // Three steps from pole to equator give four points per half sphere, eight rings in all:
        // 80 vertices and 140 triangles.
        const int rings = 3, perRing = 10;
        var section = new List<(float Along, float Across)>();
        for (var i = 0; i <= rings; i++)
        {
            // The first point is at -90 degrees, where the width is about zero, so the ten points
            // of the end ring meet at the pole.
            var angle = -MathF.PI / 2 + i * MathF.PI / 2 / rings;
            section.Add((-half + radius * MathF.Sin(angle), radius * MathF.Cos(angle)));
        }
        for (var i = 0; i <= rings; i++)
        {
            var angle = i * MathF.PI / 2 / rings;
            // For a sphere half is 0, so this first ring repeats the previous one and the band
            // between them has no area.
            section.Add((half + radius * MathF.Sin(angle), radius * MathF.Cos(angle)));
        }
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        foreach (var (along, across) in section)
            for (var i = 0; i < perRing; i++)
            {
                var round = i * (2 * MathF.PI) / perRing;
                vertices.Add(new Vector3(along, across * MathF.Cos(round), across * MathF.Sin(round)));
            }
        for (var ring = 0; ring + 1 < section.Count; ring++)
            for (var i = 0; i < perRing; i++)
            {
                var a = ring * perRing + i;
                var b = ring * perRing + (i + 1) % perRing;
                var c = (ring + 1) * perRing + i;
                var d = (ring + 1) * perRing + (i + 1) % perRing;
                // Each quad between neighbouring rings is split along its a-d diagonal; the modulo
                // closes the ring.
                triangles.AddRange(new[] { a, b, d, a, d, c });
            }
        return (vertices.ToArray(), triangles.ToArray());
    }

    /// <summary>A grid of ground triangles over the level's box, at the
    /// heights given for each grid point.</summary>
    public void AddGround(Func<Vector2, float?> height, float step = 0.5f)
    {
        // For example, X from -10 to 10 with step 0.5 gives grid points -20 to 20, so width is 41.
        var firstX = (int)MathF.Floor(minimum.X / step);
        var lastX = (int)MathF.Ceiling(maximum.X / step);
        var firstY = (int)MathF.Floor(minimum.Y / step);
        var lastY = (int)MathF.Ceiling(maximum.Y / step);
        var width = lastX - firstX + 1;
        var rows = lastY - firstY + 1;
        // A half-metre grid over city-scale bounds runs on for seconds and
        // gigabytes unless something stops it.
        if (width < 2 || rows < 2 || (long)width * rows > 4_000_000)
            return;
        // This product fits in an int because of the cap above.
        var grid = new float?[width * rows];
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < width; x++)
                grid[y * width + x] = height(new Vector2((firstX + x) * step, (firstY + y) * step));

        // Two triangles to a cell, left out where a corner has no height.
        for (var y = 0; y + 1 < rows; y++)
            for (var x = 0; x + 1 < width; x++)
            {
                var a = grid[y * width + x];
                var b = grid[y * width + x + 1];
                var c = grid[(y + 1) * width + x];
                var d = grid[(y + 1) * width + x + 1];
                if (a is null || b is null || c is null || d is null)
                    continue;
                var x0 = (firstX + x) * step;
                var y0 = (firstY + y) * step;
                var p = new Vector3(x0, y0, a.Value);
                var q = new Vector3(x0 + step, y0, b.Value);
                var r = new Vector3(x0, y0 + step, c.Value);
                var s = new Vector3(x0 + step, y0 + step, d.Value);
                // Ground triangles are not forced, so any triangle whose bounds fall outside the
                // level's box, including in height, is dropped.
                Add(p, q, s, NavArea.Ground);
                Add(p, s, r, NavArea.Ground);
            }
    }

    /// <summary>
    /// The lists are copied, so later additions do not change a built geometry.
    /// </summary>
    public NavGeometry Build() => new(_vertices.ToArray(), _indices.ToArray(), _areas.ToArray())
        { Solids = _solids.ToArray() };
}
