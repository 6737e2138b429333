using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core.Terrain;

namespace LANVORIO.Core;

/// <summary>Builds junctions where roads meet: the plan, the surface meshes per material slot
/// (0 asphalt, 1 sidewalk, 2 curb) and the ground beds.</summary>
public static class RoadJunctions
{
    /// <summary>Each surface slot's name and the street layer (setup, mask) it is paved with by default.</summary>
    public static readonly (string Material, string setup, string mask)[] Materials =
    [
        ("asphalt", @"base\surfaces\materials\street\asphalt\junction_asphalt.mlsetup", @"base\surfaces\materials\street\asphalt\junction_asphalt.mlmask"),
        ("sidewalk", @"base\surfaces\materials\street\sidewalk\junction_sidewalk.mlsetup", @"base\surfaces\materials\street\sidewalk\junction_sidewalk.mlmask"),
        ("curb", @"base\surfaces\materials\street\misc\junction_curb.mlsetup", @"base\surfaces\materials\street\misc\junction_curb.mlmask"),
    ];

    /// <summary>Roads are read as polylines of this spacing, and arm lines step by it, so an arm's
    /// position counts metres from its node.</summary>
    private const float Step = 1f;
    // Roads further apart in height than this pass over each other.
    private const float Clearance = 1.5f;
    // The curb return: how far the surface runs along an arm past the last crossing road.
    private const float CornerRadius = 3f;
    private const float MaxCut = 40f;
    private const int CornerSteps = 8;
    // Surface texture repeats every four metres.
    private const float UvScale = 0.25f;
    private const float Bucket = 8f;

    /// <summary>The surface of one junction: shared vertices, and per slot a triangle list into them.</summary>
    public sealed class JunctionMesh
    {
        public List<Vector3> Positions { get; } = [];
        public List<Vector3> Normals { get; } = [];
        public List<Vector2> Uv { get; } = [];
        public List<uint> Asphalt { get; } = [];
        public List<uint> Sidewalk { get; } = [];
        public List<uint> Curb { get; } = [];

        internal uint Add(Vector3 position, Vector3 normal, Vector2 uv)
        {
            Positions.Add(position); Normals.Add(normal); Uv.Add(uv);
            return (uint)(Positions.Count - 1);
        }
    }

    /// <summary>A road read as an even polyline with its stations (metres from its start) and ups.</summary>
    private sealed record Line(JunctionRoad Road, Vector3[] Points, Vector3[] Ups, float[] Stations)
    {
        public float Length => Stations[^1];

        public (Vector3 Point, Vector3 Up) At(float station)
        {
            var s = Math.Clamp(station, 0f, Length);
            var i = Array.BinarySearch(Stations, s);
            if (i >= 0) return (Points[i], Ups[i]);
            i = Math.Max(1, ~i);
            var span = Stations[i] - Stations[i - 1];
            var t = span > 1e-6f ? (s - Stations[i - 1]) / span : 0f;
            return (Vector3.Lerp(Points[i - 1], Points[i], t), Vector3.Normalize(Vector3.Lerp(Ups[i - 1], Ups[i], t)));
        }

        /// <summary>The points from <paramref name="from"/> for <paramref name="length"/> metres, one per step,
        /// towards the end or the start.</summary>
        public ImmutableArray<Vector3> Walk(float from, bool forward, float length)
        {
            var points = ImmutableArray.CreateBuilder<Vector3>();
            for (var t = 0f; t < length + Step; t += Step)
                points.Add(At(from + (forward ? 1 : -1) * MathF.Min(t, length)).Point);
            return points.ToImmutable();
        }
    }

    private static Line? Read(JunctionRoad road)
    {
        if (road.Points.IsDefaultOrEmpty || road.Points.Length < 2) return null;
        var points = new List<Vector3>();
        var ups = new List<Vector3>();
        // Pieces with an up per point run straight between their points (their frames); roads drawn
        // in the project follow their spline and lie level across.
        if (!road.Ups.IsDefaultOrEmpty && road.Ups.Length == road.Points.Length)
        {
            points.Add(road.Points[0]); ups.Add(road.Ups[0]);
            for (var i = 1; i < road.Points.Length; i++)
            {
                var steps = Math.Clamp((int)MathF.Ceiling(Vector3.Distance(road.Points[i - 1], road.Points[i]) / Step), 1, 4096);
                for (var s = 1; s <= steps; s++)
                {
                    points.Add(Vector3.Lerp(road.Points[i - 1], road.Points[i], s / (float)steps));
                    ups.Add(Vector3.Normalize(Vector3.Lerp(road.Ups[i - 1], road.Ups[i], s / (float)steps)));
                }
            }
        }
        else
        {
            points.AddRange(RoadSpline.Sample(road.Points, Step));
            ups.AddRange(Enumerable.Repeat(Vector3.UnitZ, points.Count));
        }
        var stations = new float[points.Count];
        for (var i = 1; i < points.Count; i++) stations[i] = stations[i - 1] + Vector3.Distance(points[i - 1], points[i]);
        return stations[^1] < 0.5f ? null : new Line(road, [.. points], [.. ups], stations);
    }

    private static Vector2 Flat(Vector3 v) => new(v.X, v.Y);

    private static (int, int) Cell(Vector2 p) => ((int)MathF.Floor(p.X / Bucket), (int)MathF.Floor(p.Y / Bucket));

    /// <summary>Where the roads meet: each crossing of two roads at one height, and each road end
    /// that runs into another road, gathered into junctions of three arms or more. Pairs of game
    /// pieces alone make none, since the game paved those itself. Trimmed roads get gaps (in metres
    /// along the road) where the junction surface takes their place.</summary>
    public static JunctionPlan Find(IReadOnlyList<JunctionRoad> roads)
    {
        var lines = roads.Select(Read).OfType<Line>().ToArray();
        if (lines.Length < 2) return JunctionPlan.Empty;
        var widest = lines.Max(l => l.Road.Profile.Outer) + 1f;
        var grid = new Dictionary<(int, int), List<(int Road, int Segment)>>();
        for (var r = 0; r < lines.Length; r++)
            for (var i = 0; i + 1 < lines[r].Points.Length; i++)
            {
                var key = Cell(Flat(lines[r].Points[i] + lines[r].Points[i + 1]) / 2f);
                if (!grid.TryGetValue(key, out var list)) grid[key] = list = [];
                list.Add((r, i));
            }
        IEnumerable<(int Road, int Segment)> Near(Vector2 p, float radius)
        {
            var (cx, cy) = Cell(p);
            // Segments are at most about a step long, so one step more reaches any segment passing within radius.
            var ring = (int)MathF.Ceiling((radius + Step) / Bucket);
            for (var y = cy - ring; y <= cy + ring; y++)
                for (var x = cx - ring; x <= cx + ring; x++)
                    if (grid.TryGetValue((x, y), out var list))
                        foreach (var entry in list) yield return entry;
        }
        var meets = new List<(Vector3 At, (int Road, float Station) A, (int Road, float Station) B)>();
        for (var r = 0; r < lines.Length; r++)
        {
            var line = lines[r];
            for (var i = 0; i + 1 < line.Points.Length; i++)
            {
                var a = line.Points[i]; var b = line.Points[i + 1];
                foreach (var (other, j) in Near(Flat(a), Step))
                {
                    // Each pair is looked at once, from the lower road.
                    if (other <= r) continue;
                    var c = lines[other].Points[j]; var d = lines[other].Points[j + 1];
                    var ab = Flat(b - a); var cd = Flat(d - c); var ac = Flat(c - a);
                    var den = ab.X * cd.Y - ab.Y * cd.X;
                    if (MathF.Abs(den) < 1e-9f) continue;
                    var t = (ac.X * cd.Y - ac.Y * cd.X) / den;
                    var u = (ac.X * ab.Y - ac.Y * ab.X) / den;
                    if (t < 0f || t > 1f || u < 0f || u > 1f) continue;
                    var p = Vector3.Lerp(a, b, t); var q = Vector3.Lerp(c, d, u);
                    if (MathF.Abs(p.Z - q.Z) > Clearance) continue;
                    meets.Add(((p + q) / 2f, (r, float.Lerp(line.Stations[i], line.Stations[i + 1], t)),
                        (other, float.Lerp(lines[other].Stations[j], lines[other].Stations[j + 1], u))));
                }
            }
            // A road's end that stops on another road, within that road's width.
            foreach (var end in new[] { 0f, line.Length })
            {
                var tip = line.At(end).Point;
                var best = new Dictionary<int, (float Distance, Vector3 At, float Station)>();
                foreach (var (other, j) in Near(Flat(tip), widest))
                {
                    if (other == r) continue;
                    var o = lines[other];
                    var c = Flat(o.Points[j]); var cd = Flat(o.Points[j + 1]) - c;
                    var u = cd.LengthSquared() < 1e-10f ? 0f : Math.Clamp(Vector2.Dot(Flat(tip) - c, cd) / cd.LengthSquared(), 0f, 1f);
                    var distance = Vector2.Distance(Flat(tip), c + cd * u);
                    if (distance > o.Road.Profile.Outer + 1f || best.TryGetValue(other, out var held) && held.Distance <= distance) continue;
                    best[other] = (distance, Vector3.Lerp(o.Points[j], o.Points[j + 1], u), float.Lerp(o.Stations[j], o.Stations[j + 1], u));
                }
                foreach (var (other, (_, at, station)) in best)
                    if (MathF.Abs(at.Z - tip.Z) <= Clearance)
                        meets.Add((at with { Z = (at.Z + tip.Z) / 2f }, (r, end), (other, station)));
            }
        }
        // Meetings closer than the wider road's width plus a corner are one junction.
        var clusters = new List<(List<Vector3> Points, Dictionary<int, float> Roads, float Reach)>();
        foreach (var (at, a, b) in meets)
        {
            var reach = MathF.Max(lines[a.Road].Road.Profile.Outer, lines[b.Road].Road.Profile.Outer) + CornerRadius;
            var cluster = clusters.FirstOrDefault(c => Vector2.Distance(Flat(Centre(c.Points)), Flat(at)) <= MathF.Max(reach, c.Reach));
            if (cluster.Points is null) clusters.Add(cluster = ([], [], reach));
            cluster.Points.Add(at);
            // A road keeps the first station it met the junction at.
            cluster.Roads.TryAdd(a.Road, a.Station);
            cluster.Roads.TryAdd(b.Road, b.Station);
        }
        var junctions = ImmutableArray.CreateBuilder<Junction>();
        var gaps = new Dictionary<string, List<(float a, float b)>>(StringComparer.Ordinal);
        foreach (var (points, members, _) in clusters)
        {
            if (!members.Keys.Any(r => lines[r].Road.Trimmed)) continue;
            var centre = Centre(points);
            // Each road leaves the node towards its end and towards its start, where it runs on.
            var legs = new List<(Line Line, float Station, bool Forward, Vector2 Direction)>();
            foreach (var (r, station) in members.OrderBy(m => lines[m.Key].Road.Id, StringComparer.Ordinal))
                foreach (var forward in new[] { true, false })
                {
                    var line = lines[r];
                    var ahead = line.At(station + (forward ? Step : -Step)).Point - line.At(station).Point;
                    if ((forward ? line.Length - station : station) < Step || Flat(ahead).LengthSquared() < 1e-8f) continue;
                    legs.Add((line, station, forward, Vector2.Normalize(Flat(ahead))));
                }
            var arms = new List<JunctionArm>();
            var cuts = new List<(Line Line, float Station, bool Forward, float Cut)>();
            foreach (var leg in legs)
            {
                var width = leg.Line.Road.Profile.Outer;
                var need = 0f;
                foreach (var other in legs)
                {
                    if (ReferenceEquals(other.Line, leg.Line)) continue;
                    var sin = MathF.Abs(leg.Direction.X * other.Direction.Y - leg.Direction.Y * other.Direction.X);
                    var cos = MathF.Abs(Vector2.Dot(leg.Direction, other.Direction));
                    need = MathF.Max(need, (other.Line.Road.Profile.Outer + width * cos) / MathF.Max(sin, 0.3f));
                }
                // Measured from the road's own node, which may stand off the centre along the arm.
                var node = leg.Line.At(leg.Station).Point;
                var cut = MathF.Min(need + CornerRadius, MaxCut) - Vector2.Dot(Flat(node - centre), leg.Direction);
                var available = leg.Forward ? leg.Line.Length - leg.Station : leg.Station;
                // A road that stops inside the footprint makes no arm: the junction paves over it.
                cut = MathF.Max(MathF.Min(cut, available), Step);
                if (leg.Line.Road.Trimmed) cuts.Add((leg.Line, leg.Station, leg.Forward, cut));
                if (available <= cut) continue;
                arms.Add(new JunctionArm(leg.Line.Road.Id, leg.Forward, leg.Station, leg.Direction,
                    leg.Forward ? leg.Line.Road.Profile : leg.Line.Road.Profile.Mirrored, leg.Line.Road.Trimmed, cut,
                    leg.Line.Walk(leg.Station, leg.Forward, MathF.Min(available, cut + 2f))));
            }
            // Two roads running on into each other, or a road touching another's end, are no junction.
            if (arms.Count < 3) continue;
            foreach (var (line, station, forward, cut) in cuts)
            {
                if (!gaps.TryGetValue(line.Road.Id, out var list)) gaps[line.Road.Id] = list = [];
                list.Add(forward ? (station, MathF.Min(line.Length, station + cut)) : (MathF.Max(0f, station - cut), station));
            }
            arms.Sort((a, b) => MathF.Atan2(a.Direction.Y, a.Direction.X).CompareTo(MathF.Atan2(b.Direction.Y, b.Direction.X)));
            var radius = arms.Max(a => a.Cut);
            var beds = ImmutableArray.CreateBuilder<JunctionBed>();
            foreach (var (r, station) in members)
            {
                var line = lines[r];
                var from = MathF.Max(0f, station - radius - 2f);
                var count = (int)MathF.Ceiling((MathF.Min(line.Length, station + radius + 2f) - from) / Step) + 1;
                var at = Enumerable.Range(0, count).Select(i => line.At(from + i * Step)).ToArray();
                beds.Add(new JunctionBed([.. at.Select(x => x.Point)], [.. at.Select(x => x.Up)], line.Road.Profile.Outer));
            }
            var ids = members.Keys.Select(r => lines[r].Road.Id).Order(StringComparer.Ordinal);
            junctions.Add(new Junction($"{string.Join('+', ids)}@{(int)MathF.Round(centre.X)},{(int)MathF.Round(centre.Y)}", centre, [.. arms], radius)
            {
                Beds = beds.ToImmutable(),
                Style = members.Keys.Select(r => lines[r].Road.Style).FirstOrDefault(s => s is not null) ?? JunctionStyle.Default,
            });
        }
        return new JunctionPlan(junctions.ToImmutable(), gaps.ToImmutableDictionary(g => g.Key, g => Merged(g.Value), StringComparer.Ordinal));
    }

    private static Vector3 Centre(List<Vector3> points) => points.Aggregate(Vector3.Zero, (a, b) => a + b) / points.Count;

    private static ImmutableArray<(float a, float b)> Merged(List<(float a, float b)> gaps)
    {
        var merged = new List<(float a, float b)>();
        foreach (var gap in gaps.OrderBy(g => g.a))
            if (merged.Count > 0 && gap.a <= merged[^1].b) merged[^1] = (merged[^1].a, MathF.Max(merged[^1].b, gap.b));
            else merged.Add(gap);
        return [.. merged];
    }

    /// <summary>The deck height under a point: the first bed that covers it, else the beds'
    /// surfaces carried out to it, else the junction's own height.</summary>
    private static float Height(Junction junction, Vector2 p)
    {
        foreach (var bed in junction.Beds)
            if (bed.HeightAt(p) is { } z) return z;
        var far = junction.Beds.Select(b => (b with { Half = float.MaxValue }).HeightAt(p)).OfType<float>().ToArray();
        return far.Length > 0 ? far.Average() : junction.Center.Z;
    }

    /// <summary>The edge between two arms: from the left edge of one to the right edge of the next,
    /// bowed towards where the two edges would meet when they meet on the junction's side.</summary>
    private static Vector2[] Corner(Vector2 from, Vector2 fromDirection, Vector2 to, Vector2 toDirection)
    {
        var control = (from + to) / 2f;
        var den = fromDirection.X * toDirection.Y - fromDirection.Y * toDirection.X;
        if (MathF.Abs(den) > 1e-4f)
        {
            // from + a * fromDirection = to + b * toDirection.
            var d = to - from;
            var a = (d.X * toDirection.Y - d.Y * toDirection.X) / den;
            var b = (d.X * fromDirection.Y - d.Y * fromDirection.X) / den;
            if (a < 0f && b < 0f) control = from + a * fromDirection;
        }
        var points = new Vector2[CornerSteps + 1];
        for (var i = 0; i <= CornerSteps; i++)
        {
            var u = i / (float)CornerSteps;
            points[i] = (1 - u) * (1 - u) * from + 2 * u * (1 - u) * control + u * u * to;
        }
        return points;
    }

    /// <summary>One junction's surface: the asphalt out to each arm's carriage edges and round the
    /// corners between them, raised sidewalks on the corners where a road brings one, and the curb
    /// faces between the two. Triangles wind anticlockwise seen from above.</summary>
    public static JunctionMesh Mesh(Junction junction)
    {
        if (junction.Arms.Length < 2) throw new ArgumentException("A junction needs at least two arms.", nameof(junction));
        var mesh = new JunctionMesh();
        var arms = junction.Arms.OrderBy(a => MathF.Atan2(a.Direction.Y, a.Direction.X)).ToArray();
        var centre = Flat(junction.Center);
        Vector2 Uv(Vector2 p) => (p - centre) * UvScale;
        var outline = new List<Vector2>();
        for (var k = 0; k < arms.Length; k++)
        {
            var arm = arms[k]; var next = arms[(k + 1) % arms.Length];
            var tangent = arm.TangentAt(arm.Cut); var nextTangent = next.TangentAt(next.Cut);
            var inner = Corner(arm.Edge(arm.Cut, arm.Profile.CarriageLeft), tangent, next.Edge(next.Cut, -next.Profile.CarriageRight), nextTangent);
            outline.Add(arm.Edge(arm.Cut, -arm.Profile.CarriageRight));
            outline.AddRange(inner[..^1]);
            if (!arm.Profile.SidewalkLeft && !next.Profile.SidewalkRight) continue;
            var outer = Corner(arm.Edge(arm.Cut, arm.Profile.OuterLeft), tangent, next.Edge(next.Cut, -next.Profile.OuterRight), nextTangent);
            var curb = MathF.Max(arm.Profile.Curb, next.Profile.Curb);
            var along = 0f;
            for (var i = 0; i < CornerSteps; i++)
            {
                // Sidewalk: a quad between the carriage edge and the outer edge, raised by the curb.
                var a = inner[i]; var b = inner[i + 1]; var c = outer[i + 1]; var d = outer[i];
                uint Top(Vector2 p) => mesh.Add(new(p, Height(junction, p) + curb), Vector3.UnitZ, Uv(p));
                uint ta = Top(a), tb = Top(b), tc = Top(c), td = Top(d);
                mesh.Sidewalk.AddRange([ta, td, tc, ta, tc, tb]);
                // Curb: the vertical face along the carriage edge, facing the carriageway.
                var run = b - a;
                if (run.LengthSquared() < 1e-8f) continue;
                var normal = Vector3.Normalize(new Vector3(-run.Y, run.X, 0f));
                var length = run.Length();
                uint Face(Vector2 p, float up, float u) => mesh.Add(new(p, Height(junction, p) + up), normal, new(u * UvScale, up / MathF.Max(curb, 0.01f)));
                uint ba = Face(a, 0f, along), bb = Face(b, 0f, along + length), fa = Face(a, curb, along), fb = Face(b, curb, along + length);
                mesh.Curb.AddRange([ba, fa, fb, ba, fb, bb]);
                along += length;
            }
        }
        // The asphalt is a fan from the centre over the outline.
        var hub = mesh.Add(new(centre, Height(junction, centre)), Vector3.UnitZ, Vector2.Zero);
        var ring = outline.Select(p => mesh.Add(new(p, Height(junction, p)), Vector3.UnitZ, Uv(p))).ToArray();
        for (var i = 0; i < ring.Length; i++) mesh.Asphalt.AddRange([hub, ring[i], ring[(i + 1) % ring.Length]]);
        return mesh;
    }

    /// <summary>The ground settings a junction warps the terrain with: those of the first of its
    /// roads that is drawn, joins the terrain and fits the ground. Null when none does.</summary>
    public static RoadGround? GroundOf(Junction junction, IReadOnlyDictionary<string, RoadDefinition> roads)
    {
        foreach (var arm in junction.Arms)
            if (roads.TryGetValue(arm.RoadId, out var road) && road.Joins && road.Ground is { } ground)
                return ground;
        return null;
    }

    /// <summary>The terrain shapes a junction is fitted with: one corridor per arm, from the node out
    /// to where the road takes over, as wide as the road with its sidewalks.</summary>
    public static IEnumerable<TerrainShape> Ground(Junction junction, RoadGround ground)
    {
        for (var i = 0; i < junction.Arms.Length; i++)
        {
            var arm = junction.Arms[i];
            var line = Enumerable.Range(0, (int)MathF.Ceiling(arm.Cut / Step) + 1)
                .Select(t => arm.PointAt(MathF.Min(t * Step, arm.Cut) / Step)).ToArray();
            if (line.Length >= 2)
                yield return new TerrainShape($"{junction.Key}#{i}", line, arm.Profile.Outer, ground.Slope, ground.Margin, ground.ClearPlants);
        }
    }
}
