/*
 * Nested helper classes of the session, each holding captured state in public fields and exposing
 * small instance methods that serve as predicates, comparers or deferred actions. Callers fill the
 * fields, then hand a method such as Build, Bake, Commit or Matches to code that runs it later or
 * per item. Several classes forward straight to a session or document call with the stored
 * arguments, while the navigation, route and traffic ones do their own geometry tests. Fields
 * marked null! must be assigned before the first method call.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using LANVORIO.Core;
using LANVORIO.Core.Navigation;
using LANVORIO.Core.Terrain;
using LANVORIO.Formats;
using LANVORIO.Formats.Navigation;
using LANVORIO.Render;
using CollisionShape = LANVORIO.Core.CollisionShape;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession : IDisposable
{
    /// <summary>
    /// Bundles the arguments for one collision debug-geometry pass so the whole pass can be run
    /// later through Build.
    /// </summary>
    private sealed class CollisionGeometryRequest
    {
        public List<DebugLine> target = null!;
        public SectorSnapshot[] sectors = null!;
        public ChangeSet changes = null!;
        public HashSet<string>? selected;
        public Vector3 forward;
        public float range;
        public bool fade, game, project;
        public HashSet<string>? hidden;
        public (MeshAsset Mesh, Vector3 Position, ImmutableArray<Matrix4x4> Transforms)[] roads = null!;
        public CollisionGeometryScope scope = null!;

        /// <summary>
        /// The session and eye position come from scope rather than from fields of this class; the
        /// result is the line list, the triangle list and a flag from CollisionGeometry.
        /// </summary>
        internal (List<DebugLine>, List<DebugTriangle>, bool) Build() => scope.session.CollisionGeometry(target, sectors, changes, selected, scope.eye, forward, range, fade, game, project, hidden, roads);
    }

    /// <summary>
    /// Gathers world-space obstacle boxes through AddActorBounds, tests them against the rebuilt
    /// zones with Covered, and adds the finished zones to the document in Commit.
    /// </summary>
    private sealed class NavZoneBake
    {
        public StudioSession session = null!;
        public List<(Vector3 Low, Vector3 High)> boxes = null!;
        public NavZone[] rebuilt = null!;
        public IReadOnlyList<string>? ids;
        public List<NavZone> zones = null!;

        /// <summary>
        /// Folds every shape of one actor into a single axis-aligned box in game space. Each
        /// shape's local box (centre c, half extents h) is rotated, then translated, then placed by
        /// the actor's game matrix, and its eight transformed corners widen low and high. For
        /// example, a unit-half-extent box at shape position (0,0,5) under identity rotation and an
        /// identity actor gives low (-1,-1,4) and high (1,1,6).
        /// </summary>
        internal void AddActorBounds(PlacementTransform actor, ImmutableArray<CollisionShape> shapes, ulong cookedSector)
        {
            Matrix4x4 game = actor.GameMatrix;
            // Starts inverted so the first corner sets both bounds; with no shapes it stays
            // inverted and the check below adds nothing.
            Vector3 low = new(float.MaxValue), high = new(float.MinValue);
            foreach (CollisionShape shape in shapes)
            {
                Matrix4x4 w = Matrix4x4.CreateFromQuaternion(shape.Rotation) *
                              Matrix4x4.CreateTranslation(shape.Position) * game;
                Vector3 c = Vector3.Zero, h = shape.HalfExtents;
                if (shape.IsMesh)
                {
                    // A mesh primitive's size lives in the csmesh, not in the
                    // placement — its bounds are the vertices' own.
                    CollisionMeshData? m = session.Index?.CollisionMesh(cookedSector, shape.MeshHash);
                    if (m?.Vertices is not { Length: > 0 })
                    {
                        // With no readable mesh vertices, falls back to a cube of half extent 2
                        // around the shape origin.
                        h = new(2);
                    }
                    else
                    {
                        Vector3 mn = m.Vertices[0], mx = m.Vertices[0];
                        foreach (Vector3 v in m.Vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
                        // Mesh vertices need not be centred on the origin, so the centre moves to
                        // the middle of their bounds.
                        c = (mn + mx) / 2;
                        h = (mx - mn) / 2;
                    }
                }
                // The three low bits of i pick the sign per axis: i = 5 (binary 101) gives +X, -Y,
                // +Z.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = c + new Vector3((i & 1) == 0 ? -h.X : h.X,
                        (i & 2) == 0 ? -h.Y : h.Y, (i & 4) == 0 ? -h.Z : h.Z);
                    Vector3 p = Vector3.Transform(corner, w);
                    low = Vector3.Min(low, p);
                    high = Vector3.Max(high, p);
                }
            }
            if (low.X > high.X) return;
            // A box that stops at the ground walls the agent off from the
            // ground. Pull its foot down onto the terrain under it — the
            // column stays where it was built.
            foreach ((float x, float dy) in new[] { (low.X, low.Y), (high.X, low.Y),
                (low.X, high.Y), (high.X, high.Y), ((low.X + high.X) / 2, (low.Y + high.Y) / 2) })
            {
                // Only ground below the foot and less than 30 units down lowers it. Each sample is
                // compared with the foot as already lowered by earlier samples, so a later sample
                // may reach more than 30 units below the original foot.
                if (session.Terrain?.HeightAt(new Vector2(x, dy)) is { } g && g < low.Z && low.Z - g < 30)
                    low.Z = g;
            }
            boxes.Add((low, high));
        }
        /// <summary>
        /// Widens bounds to include the ground point at (x, y); without terrain the height falls
        /// back to the camera eye converted to game coordinates.
        /// </summary>
        internal void ExtendToGround(float x, float y, ref ZoneBounds bounds)
        {
            float z = session.Terrain?.HeightAt(new Vector2(x, y)) ?? Coordinates.ViewToGame(session.Camera.Eye).Z;
            bounds.low = Vector3.Min(bounds.low, new(x, y, z));
            bounds.high = Vector3.Max(bounds.high, new(x, y, z));
        }
        /// <summary>
        /// A box counts as covered when one rebuilt zone contains all eight corners of the box
        /// pulled inward by 2 on X and Y, 1 at the bottom and 2 at the top. For low (0,0,0) and
        /// high (10,10,10), the tested corners span X and Y 2 to 8 and Z 1 to 8.
        /// </summary>
        internal bool Covered((Vector3 Low, Vector3 High) box) => rebuilt.Any(z => Enumerable.Range(0, 8).All(i => z.Contains(new(
            (i & 1) == 0 ? box.Low.X + 2f : box.High.X - 2f, (i & 2) == 0 ? box.Low.Y + 2f : box.High.Y - 2f,
            (i & 4) == 0 ? box.Low.Z + 1f : box.High.Z - 2f))));
        internal bool Uncovered((Vector3 Low, Vector3 High) b) => !Covered(b);

        /// <summary>
        /// Keeps the ids the document returns for the added zones.
        /// </summary>
        internal void Commit() => ids = session.Document.AddNavZones(zones, Loc.T("Add navigation zones"));
    }

    /// <summary>
    /// Holds everything one navigation bake needs so that Bake, Restore and the Unwanted key filter
    /// can run separately from where the fields were set.
    /// </summary>
    private sealed class NavBakeRun
    {
        public StudioSession session = null!;
        public HashSet<string> wanted = null!;
        public Dictionary<string, NavTileData> restore = null!;
        public List<NavJob> jobs = null!;
        public GameArchiveIndex index = null!;
        public CachedStreamingSource source = null!;
        public SectorSpatialIndex spatial = null!;
        public ChangeSet changes = null!;
        public (Vector3 Position, ImmutableArray<CollisionShape> Shapes)[] roads = null!;
        public TerrainShape[] shapes = null!;
        public CancellationToken cancellation;

        internal bool Unwanted(string k) => !wanted.Contains(k);

        /// <summary>
        /// Writes the saved tiles in restore back into the document.
        /// </summary>
        internal void Restore() => session.Document.SetNavTiles(restore);

        internal NavBakeResult Bake() => BakeNavigation(jobs, index, source, spatial, changes, roads, shapes, cancellation);
    }

    /// <summary>
    /// Pairs a finished bake result with its run so the tiles can be written to that run's
    /// document.
    /// </summary>
    private sealed class NavBakeApply
    {
        public NavBakeResult result = null!;
        public NavBakeRun run = null!;

        internal void Apply() => run.session.Document.SetNavTiles(result.Tiles);
    }

    /// <summary>
    /// Shared by every NavGeometrySource of a bake; the terrain sculptor is created on the first
    /// Gather and reused after that.
    /// </summary>
    private sealed class NavGatherContext
    {
        public GameArchiveIndex index = null!;
        public CachedStreamingSource source = null!;
        public SectorSpatialIndex? spatial;
        public ChangeSet changes = null!;
        public Dictionary<ulong, SectorSnapshot>? sectors;
        public CancellationToken cancellation;
        public (Vector3 Position, ImmutableArray<CollisionShape> Shapes)[]? roads;
        public TerrainSculptor? sculptor;
        public TerrainShape[]? shapes;

        /// <summary>
        /// Returns null over terrain holes so no ground is added there. Needs sculptor to be set,
        /// which Gather does before it passes this method on.
        /// </summary>
        internal float? Ground(Vector2 p) => sculptor!.IsHole(p) ? null : sculptor.HeightAt(p);
    }

    private sealed class NavGeometrySource
    {
        public NavJob job = null!;
        public NavGatherContext context = null!;

        /// <summary>
        /// Fills one builder in a fixed sequence: game collision, then authored collisions as
        /// obstacles, then roads as road area, then terrain ground, and builds the result. Roads
        /// use an identity transform moved to their position and cooked sector 0.
        /// </summary>
        internal NavGeometry Gather(Vector3 low, Vector3 high)
        {
            NavCollisionBuilder builder = new(low, high, job.Key.Agent, context.index.CollisionMesh);
            GatherGameCollision(builder, low, high, context.source, context.spatial, context.changes, context.sectors, context.cancellation);
            foreach (AuthoredCollision c in context.changes.Collisions.Values)
                builder.Add(c.Transform, c.Shapes, c.CookedSector, NavArea.Obstacle);
            foreach ((Vector3 position, ImmutableArray<CollisionShape> shapes) in context.roads!)
                builder.Add(PlacementTransform.Identity with { Position = position }, shapes, 0, NavArea.Road);
            context.sculptor ??= NavigationTerrain(context.index, context.changes, context.shapes);
            // Loads the cells covering a circle around the box centre whose radius is half the XY
            // diagonal plus 1. For a 0 to 100 box on both axes that is centre (50,50) and radius
            // about 71.7.
            context.sculptor.Load(TerrainCell.Covering(new Vector2((low.X + high.X) / 2, (low.Y + high.Y) / 2),
                new Vector2(high.X - low.X, high.Y - low.Y).Length() / 2 + 1), context.cancellation);
            builder.AddGround(context.Ground, 0.5f);
            return builder.Build();
        }
    }

    private sealed class CollisionAdd
    {
        public string id = null!;
        public StudioSession session = null!;
        public AuthoredCollision collision = null!;

        /// <summary>
        /// Stores the id the document assigns to the new collision.
        /// </summary>
        internal void Commit() => id = session.Document.AddCollision(collision, "Add collision");
    }

    private sealed class RoadAdd
    {
        public StudioSession session = null!;
        public RoadDefinition created = null!;

        internal void Commit() => session.Document.AddRoad(created);
    }

    /// <summary>
    /// Tracks terrain loading for a route, plus key filters over the live and junction sets.
    /// </summary>
    private sealed class RouteTerrain
    {
        public TerrainSculptor sculptor = null!;
        public HashSet<string> live = null!, junctions = null!;
        /// <summary>
        /// Loads each cell under the line together with its eight neighbours, then reports true
        /// only if every cell directly under the line is known. A line lying wholly in cell (4,7)
        /// ensures the nine cells from (3,6) to (5,8) but checks only (4,7).
        /// </summary>
        internal bool Covers(IEnumerable<Vector3> line)
        {
            TerrainCell[] cells = line.Select(p => TerrainCell.At(p.X, p.Y)).Distinct().ToArray();
            sculptor.Ensure(cells.SelectMany(c => Enumerable.Range(-1, 3)
                .SelectMany(dy => Enumerable.Range(-1, 3).Select(dx => new TerrainCell(c.X + dx, c.Y + dy)))).Distinct());
            return cells.All(sculptor.IsKnown);
        }
        internal bool NotLive(string k) => !live.Contains(k);
        internal bool NotJunction(string k) => !junctions.Contains(k);
    }

    /// <summary>
    /// Produces occluder debug geometry from candidates and reports whether the line budget cut the
    /// output short.
    /// </summary>
    private sealed class OccluderBuild
    {
        public Vector3 eye;
        public List<(float Distance, ShapeMesh Mesh, PlacementTransform Transform, Vector4 Color)> candidates = null!;
        public bool fade;

        internal (List<DebugLine>, List<DebugTriangle>, bool) Build()
        {
            // Nearest first, then stop at the budget.
            candidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            List<DebugLine> lines = [];
            List<DebugTriangle> triangles = [];
            foreach ((_, ShapeMesh mesh, PlacementTransform transform, Vector4 color) in candidates)
            {
                // The budget is checked before each shape, so the last shape added can take the
                // line count past MaximumOccluderLines; true in the result means shapes were left
                // out.
                if (lines.Count >= MaximumOccluderLines) return (lines, triangles, true);
                AddShape(lines, triangles, mesh, transform.GameMatrix,
                    Dimmed(color, fade ? 0.3f : 0.9f), color,
                    fade ? FadedAlpha : FillAlpha, eye);
            }
            return (lines, triangles, false);
        }
    }

    /// <summary>
    /// Applies a region query to scene placements: spatial containment, attribute filters and
    /// nearest-first ordering.
    /// </summary>
    private sealed class RegionFilter
    {
        public RegionQuery query = null!;
        public Vector3 center;
        public float radiusSquared;

        /// <summary>
        /// Uses the axis-aligned box when the query has both Min and Max; otherwise it tests the
        /// sphere around center by squared distance.
        /// </summary>
        internal bool Contains(Vector3 p) => query.Min is { } lo && query.Max is { } hi
            ? p.X >= lo.X && p.Y >= lo.Y && p.Z >= lo.Z && p.X <= hi.X && p.Y <= hi.Y && p.Z <= hi.Z
            : Vector3.DistanceSquared(p, center) <= radiusSquared;

        internal bool Matches(ScenePlacement o)
        {
            // The filters run in sequence and the first failing one rejects the placement.
            if (o.Deleted && !query.IncludeDeleted) return false;
            if (query.EditableOnly && !o.CanEdit) return false;
            // Placements without Original pass only when the query asks for project content; those
            // with one pass only when it asks for game content.
            if (o.Original is null ? !query.Project : !query.Game) return false;
            if (query.Kinds is { Count: > 0 } kinds && !kinds.Contains(KindOf(o))) return false;
            if (query.Terms.Length == 0) return true;
            // Builds one lowercased text from the name, the mesh path or element resource, and the
            // source node type; every term must appear in it, compared as given.
            string hay = (o.Name + " " + (o.Mesh?.Path ?? o.ElementProperties?.Resource ?? "")
                + " " + o.Original?.Source.NodeType).ToLowerInvariant();
            return query.Terms.All(hay.Contains);
        }

        internal int CompareDistance(ScenePlacement a, ScenePlacement b)
        {
            // Squared distances give the same order as plain distances without a square root.
            float da = Vector3.DistanceSquared(a.Transform.Position, center), db = Vector3.DistanceSquared(b.Transform.Position, center);
            return da.CompareTo(db);
        }
    }

    /// <summary>
    /// Grows a chain of road pieces from one starting piece. Each entry's Head flag records which
    /// seat faces forward, and used keeps pieces from joining twice.
    /// </summary>
    private sealed class RouteJoin
    {
        public SourcePlacement piece = null!;
        public StudioSession session = null!;
        public LinkedList<(SourcePlacement Piece, bool Head)> chain = null!;
        public HashSet<string> used = null!;
        public string id = null!;
        public RoadDefinition road = null!;

        internal bool Replaceable(ScenePlacement o)
        {
            // Only a game-original placement with a non-empty deformation, the same mesh hash as
            // piece, not deleted and not already replaced by any road qualifies.
            return o.Original is { Deformation.IsDefaultOrEmpty: false } b && b.Mesh?.Hash == piece.Mesh.Hash
                && !o.Deleted && !session.Roads.Values.Any(r => r.Replaces.Contains(o.Id));
        }
        /// <summary>
        /// Gives the open seat at the chain's last piece: the nose seat if its Head flag is set,
        /// otherwise the zero seat; Com picks the opposite seat of the first piece.
        /// </summary>
        internal Vector3 App() => chain.Last!.Value.Head ? NoseSeat(chain.Last.Value.Piece) : ZeroSeat(chain.Last.Value.Piece);
        internal Vector3 Com() => chain.First!.Value.Head ? ZeroSeat(chain.First.Value.Piece) : NoseSeat(chain.First.Value.Piece);

        /// <summary>
        /// Swaps every chained piece for the road in one document call and keeps the new id.
        /// </summary>
        internal void Commit() => id = session.Document.ReplaceWithRoad([.. chain.Select(c => c.Piece.Id)], road);
    }

    private sealed class ReplacedBy
    {
        public ScenePlacement placement = null!;

        internal bool Matches(RoadDefinition r) => r.Replaces.Contains(placement.Id);
    }

    private sealed class TailLink
    {
        public Vector3 tail;
        public RouteJoin route = null!;

        /// <summary>
        /// An unused candidate links when either of its seats lies within 0.3 of the tail.
        /// </summary>
        internal bool Matches(SourcePlacement c) => !route.used.Contains(c.Id)
            && (Vector3.Distance(NoseSeat(c), tail) < 0.3f
                || Vector3.Distance(ZeroSeat(c), tail) < 0.3f);
    }

    private sealed class HeadLink
    {
        public Vector3 head;
        public RouteJoin route = null!;

        /// <summary>
        /// Same 0.3 test against the head; the order of the two seat checks does not change the
        /// result.
        /// </summary>
        internal bool Matches(SourcePlacement c) => !route.used.Contains(c.Id)
            && (Vector3.Distance(ZeroSeat(c), head) < 0.3f
                || Vector3.Distance(NoseSeat(c), head) < 0.3f);
    }

    private sealed class TerrainTextures
    {
        public GameArchiveIndex index = null!;

        /// <summary>
        /// Maps a mesh hash to its terrain cell through the indexed path; null when the hash is not
        /// found or the path does not parse.
        /// </summary>
        internal TerrainCell? CellOf(ulong mesh) =>
            TerrainCell.TryParseMeshPath(index.Find(mesh)?.Path, out TerrainCell cell) ? cell : null;

        internal (MaskData?, TextureData?, TextureData?) Read(TerrainCell cell)
        {
            try
            {
                // Only invalid-data, IO and not-supported exceptions turn into three nulls; any
                // other exception propagates.
                return index.ReadTerrainCellTextures(cell);
            }
            catch (Exception e) when (e is InvalidDataException or IOException or NotSupportedException)
            {
                return (null, null, null);
            }
        }
    }

    private sealed class ElementAdd
    {
        public string id = null!;
        public StudioSession session = null!;
        public AuthoredElement element = null!;

        /// <summary>
        /// Stores the id the document assigns to the new element.
        /// </summary>
        internal void Commit() => id = session.Document.AddElement(element);
    }

    private sealed class MeshHashMatch
    {
        public ulong hash;

        internal bool Matches(KeyValuePair<ulong, MeshAsset> m) => m.Key == hash;
    }

    private sealed class TrafficUpdate
    {
        public StudioSession session = null!;
        public List<TrafficLaneEdit> edits = null!;
        public List<string> removed = null!;
        public string name = null!;

        internal void Commit() => session.Document.UpdateTraffic(edits, removed, name);
    }

    private sealed class LaneTarget
    {
        public string toKey = null!;

        /// <summary>
        /// Matches links whose lane equals the target key.
        /// </summary>
        internal bool Matches(TrafficLink l) => l.Lane == toKey;
    }

    private sealed class LaneMatch
    {
        public string key = null!;

        internal bool Matches(TrafficLink l) => l.Lane == key;
    }

    /// <summary>
    /// Predicates over links and keys for one lane: same or other lane, and whether a lane is still
    /// present in the session.
    /// </summary>
    private sealed class LaneLinks
    {
        public string key = null!;
        public StudioSession session = null!;

        internal bool Other(TrafficLink l) => l.Lane != key;
        internal bool Same(TrafficLink l) => l.Lane == key;
        internal bool LinkAlive(TrafficLink l) => !session.IsLaneDeleted(l.Lane);
        internal bool KeyAlive(string k) => !session.IsLaneDeleted(k);
    }

    private sealed class LaneDraft
    {
        public Dictionary<string, TrafficLaneState> changes = null!;
        public float laneWidth;
        public byte speed;
        public TrafficLaneFlags flags;
        public Dictionary<string, string> names = null!;
        public List<string> keys = null!;
        public StudioSession session = null!;

        /// <summary>
        /// Adds one drafted lane under a fresh key, records its display name and appends the key in
        /// creation order.
        /// </summary>
        internal void AddLane(Vector3[] points, string name)
        {
            string key = TrafficKeys.NewLane();
            // ToArray copies the points, so later changes to the caller's array do not reach the
            // wrapped immutable array. A speed of 0 is raised to 1.
            changes[key] = new TrafficLaneState(ImmutableCollectionsMarshal.AsImmutableArray(points.ToArray()),
                laneWidth, Math.Max((byte)1, speed), flags);
            names[key] = name;
            keys.Add(key);
        }

        /// <summary>
        /// Auto-connects the lane against the draft's pending changes rather than only committed
        /// state.
        /// </summary>
        internal int Connect(string key) => session.AutoConnect(key, changes);
    }

    private sealed class LaneChangeFilter
    {
        public Dictionary<string, TrafficLaneState> changes = null!;
        public string key = null!;

        /// <summary>
        /// Rejects k only when it equals key and also has a pending change; for example, key "a"
        /// with "a" in changes drops "a" and keeps every other key.
        /// </summary>
        internal bool Keep(string k) => !changes.ContainsKey(k) || k != key;
    }

    private sealed class LaneVisibility
    {
        public StudioSession session = null!;
        public IReadOnlySet<string> hidden = null!;
        public Vector3 eye;

        /// <summary>
        /// A lane needs a state to show; an empty hidden set skips the id lookup.
        /// </summary>
        internal bool Visible((string Key, TrafficLaneState? State, TrafficLaneEdit? Edit, int Pair) x) =>
            x.State is not null && (hidden.Count == 0 || !hidden.Contains(session.LaneEntryId(x.Key)));
    }

    /// <summary>
    /// Holds the inputs for one traffic geometry pass; the eye position and session are reached
    /// through visibility.
    /// </summary>
    private sealed class TrafficGeometryJob
    {
        public ImmutableDictionary<string, TrafficLaneEdit> edits = null!;
        public List<(string Key, TrafficLaneState? State, TrafficLaneEdit? Edit, int Pair)> lanes = null!;
        public string? selected;
        public int point;
        public TrafficLaneState? selectedState;
        public List<(string Key, bool Outgoing, TrafficLaneState State)> linked = null!;
        public bool roads, pavements, disabled;
        public Dictionary<string, TrafficLaneState> states = null!;
        public bool showLinks, deadEnds;
        public LaneVisibility visibility = null!;

        /// <summary>
        /// Assembles a lane entry from the session's lane state, any pending edit and the lane's
        /// pair.
        /// </summary>
        internal (string Key, TrafficLaneState? State, TrafficLaneEdit? Edit, int Pair) LaneEntry(string k) =>
            (k, visibility.session.Lane(k), ImmutableDictionary.GetValueOrDefault(edits, k), visibility.session.PairOf(k));

        internal (List<DebugLine>, List<DebugTriangle>, TrafficLaneView[]) Build() =>
            TrafficGeometryBuild(lanes, visibility.eye, selected, point, selectedState, linked, roads, pavements, disabled, states, showLinks, deadEnds);
    }

    private sealed partial class OverlayLift
    {
        public Vector3 lift;
        public Vector3 eye;
    }
}
