using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.CompilerServices;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;
using LANVORIO.Formats;
using LANVORIO.Formats.CustomDecals;
using LANVORIO.Formats.CustomMeshes;
using LANVORIO.Formats.CustomSounds;
using LANVORIO.Formats.Navigation;
using LANVORIO.Render;
using Navigation = LANVORIO.Core.Navigation;

namespace LANVORIO.Studio.Session;

/// <summary>One authored world: the document and everything that belongs to it — the hydrated sectors,
/// terrain, roads, traffic, navigation, history and selection.</summary>
internal sealed partial class StudioSession : IDisposable
{
    private readonly Dictionary<(string, string), Task<AssetFacts>> _assetFacts = new();

    /// <summary>How far from the camera collision volumes are drawn; zero hides them.</summary>
    public float CollisionRange { get; set; } = 30f;

    /// <summary>Past this distance the shape is worth a few boxes rather than a wire for every edge.</summary>
    public float OccluderRange { get; set; } = 80f;

    /// <summary>Cooked geometry keyed by what was cooked on the CR2W block and with which rule set.
    /// Read on the UI thread, written by the producing task; the two do not share mutable state.</summary>
    private readonly ConcurrentDictionary<(ulong Resource, ulong Rules), CollisionMeshData> _cooked = new();
    /// <summary>
    /// Keyed the same way as _cooked, on resource and rule set together, so one resource pending
    /// under one rule set does not stand for it under another.
    /// </summary>
    private readonly ConcurrentDictionary<(ulong Resource, ulong Rules), byte> _cookedPending = new();

    // Cooked segments and fills are cached with their full per-frame colour and opacity applied; their
    // lifetime tracks _debugDirty: seven pick-box tests per segment, planar projections, sorts and
    // colour work per point, per frame, are frame work. Fills are cached separately because walkable,
    // the one opaque surface shown unbidden, is in this set and its fills cost more to project than its
    // segments.
    private List<DebugLine> _collisionLines = new();
    private List<DebugLine> _collisionSpare = new();
    private List<DebugTriangle> _collisionFills = new();

    // occluders are ordinary collision surfaces that do not hit the ray: kept apart from it under their own toggles
    private List<DebugLine> _occluderLines = new();
    private List<DebugTriangle> _occluderFills = new();

    /// <summary>Occluder hashes don't say which channel they came from, so remember it on arrival.</summary>
    private readonly Dictionary<ulong, MeshAsset> _occluderMeshes = new();
    private readonly ConcurrentQueue<(ulong Hash, MeshAsset Mesh)> _occluderArrivals = new();
    private readonly HashSet<ulong> _occluderPending = new();

    /// <summary>A sector's occluder stamps, taken once when it publishes; a shape's hash doesn't
    /// change with the sector, so neither should this. Keyed on the snapshot itself — a republish
    /// replaces the node in the dictionary wherever it is referenced, so identity does the invalidation.</summary>
    private readonly ConditionalWeakTable<SectorSnapshot, SourcePlacement[]> _sectorOccluders = new();

    /// <summary>Occluder shells are hollow visuals for the player to see through; off, they rejoin
    /// the walkable set rather than being masked or dimmed like every other collision volume.</summary>
    public bool OccluderXray { get; set; } = true;

    /// <summary>Dim every volume except the shape under the edit point, so overlapping ones can be told apart.</summary>
    public bool FadeUnselected { get; set; } = true;

    /// <summary>Dim untouched world lighting and emissives while the world-row collision toggles are on, so the
    /// overlay reads against a neutral background. On by default; the world rows are what it is for.</summary>
    public bool DimWorld { get; set; } = true;

    /// <summary>The game's own collision volumes. These cooked shapes are the world's collision, so turning them
    /// off would let every unedited door and wall be walked through.</summary>
    public bool ShowGameCollision { get; set; } = true;

    /// <summary>Collision the author has authored over it; off hides those without touching the source.</summary>
    public bool ShowProjectCollision { get; set; } = true;

    /// <summary>Preset names the author has switched off — the preset's own name, so a demoted shape
    /// that still carries its rule's flags stays off with them.</summary>
    public HashSet<string> HiddenCollisionPresets { get; } = new(StringComparer.Ordinal);

    /// <summary>Occluder names the author has switched off, by the type it would otherwise carry.</summary>
    public HashSet<string> HiddenOccluderTypes { get; } = new(StringComparer.Ordinal);

    /// <summary>Set when the host is closing so queued sector loads abandon instead of reading into dead state.</summary>
    private readonly CancellationTokenSource _shutdown = new();

    private readonly Dictionary<ulong, MeshAsset> _assets = new();
    private readonly Dictionary<ulong, string> _assetErrors = new();
    private readonly HashSet<ulong> _streamedSectors = new();

    private Task _streamStop = Task.CompletedTask;
    private long _streamRevision = -1L;
    private long _publishedRevision = -1L;
    private bool _sceneDirtyFlag = true;
    private bool _restDirty = true;
    /// <summary>
    /// Negative infinity lets an elapsed-time comparison pass the first time: now minus −∞ is +∞,
    /// larger than any interval.
    /// </summary>
    private double _restBuiltAt = double.NegativeInfinity;
    /// <summary>
    /// Read once when the session is built; changing the switch takes effect only in a new session.
    /// </summary>
    private readonly bool _restThrottle =  LANVORIO.Core.PerfSwitches.On("rest-throttle");
    private long _selectedRevision = -1L;

    public SceneCamera Camera { get; } = new();

    public EditorDocument Document { get; private set; } = new(ProjectData.Create(Loc.T("Untitled world")));

    public string Status { get; set; } = Loc.T("Ready");

    public string Error { get; set; } = "";

    private bool _distantCity = true;

    public VariantSelection Variants { get; private set; } = VariantSelection.Default;

    private int _assetErrorCount = -1;
    /// <summary>
    /// NaN compares unequal to every value, itself included, so no position ever matches this
    /// starting point.
    /// </summary>
    private Vector3 _plannedAt = new(float.NaN);
    /// <summary>
    /// NaN for the same reason: no time ever equals it.
    /// </summary>
    private double _velocityTime = double.NaN;
    private long _plannedDoorVisuals = -1L;

    private readonly Dictionary<ulong, SectorRender> _sectorRender = new();
    private HashSet<ulong> _publishedDrawable = new();
    private long _publishedAssetsVersion = -1L;
    /// <summary>
    /// Read once per session, like _restThrottle.
    /// </summary>
    private readonly bool _worldDelta = LANVORIO.Core.PerfSwitches.On("world-delta");
    /// <summary>
    /// Read once per session, like _restThrottle.
    /// </summary>
    private readonly bool _attachBudget = LANVORIO.Core.PerfSwitches.On("attach-budget");
    private readonly List<ulong> _assetsAdded = new();
    private readonly List<ulong> _assetsRemoved = new();
    private readonly List<ulong> _drawableCame = new();
    private readonly List<ulong> _drawableGone = new();
    private bool _drawableWhole = true;
    private HashSet<ulong> _streamedAssets = new();
    private HashSet<ulong> _streamedSpare = new();
    /// <summary>
    /// Negative infinity, as for _restBuiltAt, so the first check always passes.
    /// </summary>
    private double _assetsWholeAt = double.NegativeInfinity;
    private List<RenderGroupSet> _publishSpare = new();
    private List<RenderGroupSet> _published = new();
    private HashSet<string> _renderedSelection = new();
    private bool _gridDirty = true;
    /// <summary>
    /// Negative infinity, as for _restBuiltAt.
    /// </summary>
    private double _gridBuilt = double.NegativeInfinity;
    private IReadOnlySet<string> _publishedHidden = new HashSet<string>();

    private readonly Dictionary<ulong, SourcePlacement[]> _bendedBySector = new();
    private readonly Dictionary<string, (string, MeshAsset)> _bended = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string, Task<MeshAsset>)> _bending = new(StringComparer.Ordinal);
    private readonly HashSet<string> _bendedInAssets = new(StringComparer.Ordinal);
    private long _meshRevision = -1L;

    private PlacementGrid _grid = new();
    private readonly List<string> _selection = new();
    private readonly HashSet<string> _selectionSet = new();
    private readonly List<(int, float)> _pickBoxes = new();

    public IReadOnlyList<string> LastExportNotes { get; private set; } = Array.Empty<string>();

    public PreflightWorker Preflight { get; } = new();

    private readonly List<(Vector3 Center, float Radius)> _preflightDone = new();
    /// <summary>
    /// Negative infinity, as for _restBuiltAt.
    /// </summary>
    private double _preflightStarted = double.NegativeInfinity;
    /// <summary>
    /// Negative infinity, as for _restBuiltAt.
    /// </summary>
    private double _memorySampled = double.NegativeInfinity;

    public CustomMeshLibrary CustomMeshes { get; } = new(Path.Combine(StudioSettings.StateDirectory, "CustomMeshes"));

    public CustomDecalLibrary CustomDecals { get; } = new(Path.Combine(StudioSettings.StateDirectory, "CustomDecals"));

    private readonly List<RenderDecalGroup> _decalGroups = new();
    private AuthoredElement[] _elementList = Array.Empty<AuthoredElement>();
    private AuthoredElement[] _interiorList = Array.Empty<AuthoredElement>();

    private readonly Dictionary<(string, string), Task<EntityVisual?>> _doorVisuals = new();
    private readonly Dictionary<(ulong, string), Task<MeshAsset>> _doorSurfaces = new();
    private readonly HashSet<(ulong, string)> _doorSurfacesReady = new();
    private readonly HashSet<(ulong, string)> _doorSurfacesFresh = new();
    /// <summary>
    /// Read once per session, like _restThrottle.
    /// </summary>
    private readonly bool _doorRebuildNarrow = LANVORIO.Core.PerfSwitches.On("door-rebuild");
    /// <summary>
    /// Read once per session, like _restThrottle.
    /// </summary>
    private readonly bool _evictUnderPressure = LANVORIO.Core.PerfSwitches.On("memory-pressure");
    private readonly HashSet<ulong> _doorRebuildQueue = new();
    private readonly List<(float, D3DRenderer.PreviewLight)> _lightScratch = new();

    public int SelectedElevatorFloor { get; private set; } = -1;

    public List<(string, int, Vector2, Vector2)> ElevatorLabelRects { get; } = new();

    private readonly List<ElevatorLabel> _elevatorLabels = new();

    public float EffectRange { get; set; } = 70f;

    private readonly Dictionary<string, PlayingEffect> _effects = new(StringComparer.Ordinal);
    private readonly List<ParticleBatch> _effectBatches = new();
    private readonly List<(float Distance, string Id, string Resource, Vector3 Position, Quaternion Rotation)> _effectCandidates = new();
    private double _effectsScanned = -1d;
    private readonly List<MarkerIcon> _icons = new();

    public float InteriorRange { get; set; } = 400f;

    /// <summary>What the wrap writes: driving, walkable, kerb, rim, manhole, and — only when the
    /// category is there — railing plus the band to paint it with.</summary>
    public JunctionPlan Junctions { get; private set; } = JunctionPlan.Empty;

    /// <summary>Presets walked onto every drawn lane, beneath what the author placed there.</summary>
    private readonly Dictionary<ulong, RoadProfile> _roadProfiles = new();

    private readonly Dictionary<ulong, JunctionStyle> _roadStyles = new();
    private readonly Dictionary<string, (ulong Template, MeshAsset Mesh, Vector3 Offset)> _junctionMeshes = new(StringComparer.Ordinal);
    private readonly Dictionary<JunctionStyle, SurfaceTexture[]> _junctionTextures = new();

    private List<SourcePlacement> _gameRoadPlacements = new();
    /// <summary>
    /// A revision of -1 with a count of -1 as the starting key.
    /// </summary>
    private (long, int) _gameRoadPlacementsKey = (-1L, -1);

    private ImmutableArray<StreamingDescriptor> _held = ImmutableArray<StreamingDescriptor>.Empty;

    /// <summary>The timeline rendered into _held: streaming has moved since, and _held would otherwise
    /// keep returning the old answer.</summary>
    private ImmutableArray<StreamingDescriptor> _lastDesired = ImmutableArray<StreamingDescriptor>.Empty;

    private readonly Dictionary<string, ulong> _dressedKeys = new(StringComparer.Ordinal);
    private Dictionary<ulong, MeshAsset> _dressedAssets = new();
    private long _dressedMeshRevision = -1L;

    private readonly Dictionary<ulong, Task<EditableSource>> _editSources = new();
    private readonly Dictionary<string, EditedState> _edited = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ulong> _editedKeys = new(StringComparer.Ordinal);
    private MeshSelectMode _meshSelectMode = MeshSelectMode.Face;

    /// <summary>The selected object's triangles, one run per part — a part the tool has not touched is
    /// this object's own mesh, an edited one its replacement. Empty when nothing is selected, what the
    /// selected object draws isn't a cooked render or collision buffer, an imported or custom mesh, or
    /// the mesh is too large to hand back as a list for moving.</summary>
    public ImmutableArray<LANVORIO.Core.MeshEditing.PartIndices> MeshSelected { get; private set; } =
        ImmutableArray<LANVORIO.Core.MeshEditing.PartIndices>.Empty;

    /// <summary>How far a cut reaches into the surface it was drawn on: the new inner faces by default,
    /// or continued through it as far as the line goes.</summary>
    public float CutDepth { get; set; } = 0.6f;

    /// <summary>Whether a depth cut carries its jambs: the new side faces between the inner and outer
    /// planes, colored with the half they face. Off, a punched hole continues straight through the
    /// wall; a through-cut is open at both ends regardless, it has no inner plane to cap.</summary>
    public bool CutJambs { get; set; } = true;

    /// <summary>Metres the rectangle's corners are allowed to be — a guess at drawn geometry has to
    /// snap to something or no two clicks ever line up exactly.</summary>
    public float CutGrid { get; set; } = 0.05f;

    /// <summary>How far from the camera agent "Min" walkable triangles are shown; zero hides them. Clearance,
    /// cliff and guide agents have their own ranges in <see cref="NavigationOverlay"/>.</summary>
    public float NavigationRange { get; set; } = 60f;
    public bool ShowNavigationTriangles { get; set; } = true;

    /// <summary>Generated blocks keyed by sector and agent. Several agents share one integer block
    /// coordinate; keeping the agent in the key stops those traces overwriting each other.</summary>
    private readonly ConcurrentDictionary<(Navigation.NavAgent Agent, int X, int Z), NavBlock> _navBlocks = new();
    /// <summary>
    /// Same key as _navBlocks, so a pending build for one agent does not mark another agent's block
    /// at the same coordinate.
    /// </summary>
    private readonly ConcurrentDictionary<(Navigation.NavAgent Agent, int X, int Z), byte> _navPending = new();

    /// <summary>Last per agent per block build failure. Count what left the world, not how many attempts did:
    /// a retry that enumerates the same triangles again is still the same discard.</summary>
    public ConcurrentQueue<string> NavigationErrors { get; } = new();

    private List<DebugLine> _navigationLines = new();
    private List<DebugTriangle> _navigationFills = new();

    // Shown agents and home snapshots are kept in the set's agent order. Do not rediscover an agent by
    // length, or two sets with the same agent count will keep changing each other's cache.
    private NavShown[] _navShown = [];

    // Freshly rebuilt agents are kept here, in the set's agent order, until the whole set has arrived.
    private NavShown[] _navBuilding = [];

    /// <summary>Per agent snapshots of what each one produced at home. An area the agent does not reach
    /// keeps its own triangles — borrowing the nearest agent's there is what made, say, the Thin guide
    /// draw triangles around the end of a region none of its own blocks had reached.</summary>
    private readonly Dictionary<string, string> _navUnchanged = new(StringComparer.Ordinal);

    /// <summary>Agent areas the author has re-planned since the last rebuild. A plan-only change makes
    /// no voxels and no triangles that differ, so block snapshots cannot see it: without this record
    /// "Apply" did nothing until the camera happened to cross a block boundary.</summary>
    private readonly HashSet<string> _navForced = new(StringComparer.Ordinal);

    /// <summary>
    /// Starts at -1 in all three parts.
    /// </summary>
    private (long Revision, int Version, int ForceVersion) _navChecked = (-1, -1, -1);

    // The build notes walk-through. A polyline of click points in X/Y/Z; the author either creates a
    // waypoint object at one click with a text in its inspector box, or the list is exported as a
    // separate research file on its own.
    private readonly List<Vector3> _noteDraft = new();
    private readonly List<string?> _noteObjects = new();

    // Cache keyed against both EffectiveRevision and whether a placement is committed. ApplyAction bumps the
    // revision before committing it, and a hydrated object sits in the arena for a frame or two before the
    // document records it — so the revision alone pinned a stale empty answer across the whole gap.
    private (long Selection, long Revision) _selectionCacheKey = (-1L, -1L);
    private IReadOnlyList<ScenePlacement> _selectionCache = System.Array.Empty<ScenePlacement>();

    public bool ShowSelectionBounds { get; set; } = true;

    // The current spatially fine road handle under the pointer. Drawn differently from selected and previewed handles.
    public int RoadHoverHandle { get; private set; } = -1;

    // The previous draw click, for recognizing a double-click.
    private (double At, Vector2 Pixel) _lastDrawClick = (double.NegativeInfinity, default);

    /// <summary>Every drawn road's XBM template and recipe, keyed by lane, with the config the shapes were
    /// built under: the record's stamp tracks lane pointers and keys only, so a recipe edit re-resolves
    /// where the path goes but leaves the rest of its read unchanged. The world picture compares this at
    /// the base revision and re-charts when they disagree.</summary>
    private readonly Dictionary<string, (RoadDefinition Road, float Width, bool Changed, TerrainShape Shape)>
        _roadShapes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (Junction Junction, RoadGround Ground, bool Changed, TerrainShape[] Shapes)>
        _junctionShapes = new(StringComparer.Ordinal);

    private int _roadShapesBases = -1;

    public int SelectedRoadPoint { get; private set; } = -1;

    /// <summary>What a new draw writes, edited from the panel while drawing is active.</summary>
    public RoadGround NewRoadGround { get; set; } = new(33f, 1.5f, true);

    /// <summary>Cached road meshes, keyed by what they were derived from.</summary>
    private readonly Dictionary<ulong, MeshAsset> _roadTemplates = new();
    private readonly Dictionary<ulong, RoadRig?> _roadRigs = new();
    private readonly Dictionary<ulong, string> _roadTemplateErrors = new();
    private readonly HashSet<ulong> _roadTemplateLoading = new();
    private readonly Dictionary<string, RoadMeshes?> _roadMeshes = new(StringComparer.Ordinal);
    private bool _roadsDirty = true;

    /// <summary>A user sound is the wwise-streams preset inside its .archive: reading that recovers
    /// the wem's own id, bit layout and mini-header, and the nothing below has to guess any of it.</summary>
    public CustomSoundLibrary CustomSounds { get; } = new(Path.Combine(StudioSettings.StateDirectory, "CustomSounds"));

    /// <summary>Why the installation's sound table did not load, if it did not, empty otherwise.</summary>
    public string GameSoundsError { get; private set; } = "";

    /// <summary>What a terrain stroke paints.</summary>
    public TerrainBrush TerrainBrush { get; set; } = new(TerrainBrushKind.Height, 8f, 3f, 0.35f);

    /// <summary>Cells whose paint may not have reached their layer maps yet: the padding a collider walk
    /// reads past a visible cell, drawn from the undo record until the selection moves.</summary>
    private readonly HashSet<TerrainCell> _terrainFollowCells = new();

    /// <summary>Sectors to rehydrate once the cook lands — a block number shared across data sets names
    /// more than one surface, so the cells do not pick which one the paint went to.</summary>
    private readonly HashSet<ulong> _terrainDirtySectors = new();

    /// <summary>Last pass's layer states, hung on after the next pass blocks: co-planar wedges tied on
    /// depth until one of them moved a millimetre, then flickered with how the next frame resorted.</summary>
    private readonly Dictionary<TerrainCell, TerrainPreview> _terrainPreviews = new();

    internal readonly ConcurrentDictionary<ulong, TerrainSurfaceState> TerrainSurfaces = new();
    internal readonly ConcurrentDictionary<ulong, MaskData> TerrainMasks = new();

    public bool TerrainObjectsFollow { get; set; } = true;

    /// <summary>Which drawable surfaces the overlay covers.</summary>
    public bool TrafficRoads { get; set; } = true;
    public bool TrafficPavements { get; set; } = true;
    public bool TrafficShowDisabled { get; set; } = true;

    public TrafficDrawSettings TrafficDraw { get; set; } = new(
        TrafficLaneFlags.Ped | TrafficLaneFlags.Cycle, 3.5f, 15, false, true);

    public int SelectedLanePoint { get; private set; } = -1;

    private readonly List<Vector3> _drawPoints = [];

    /// <summary>One lane as the overlay will draw it: the reading mode and the filters applied, the
    /// widths set aside, and the points placed against the surface under them. Caches the world against
    /// the two things its placement depends on — the road mesh lighting and the terrain height field —
    /// rather than any geometry the lane record itself owns.</summary>
    private TrafficLaneView[] _trafficVisible = [];
    private List<DebugTriangle> _trafficFills = [];
    private List<DebugLine> _trafficLines = [];

    /// <summary>Links are drawn too: thin segments from a node to each node it may hand the lane on to,
    /// one per ordered pair. Arrows already show direction, so a pair facing both ways gets a plain
    /// centerline drawn over both arrows — the crossing is what tells them apart.</summary>
    public bool TrafficShowLinks { get; set; } = true;

    public StudioSession(D3DRenderer renderer, StudioSettings settings)
    {
        _renderer = renderer;
        Settings = settings;
        Distance = settings.ViewDistance;
        Variants = VariantSelection.Of(settings.AllVariants, settings.ShownVariants);
        // The command-line switch wins over whatever the saved settings say.
        if (App.Arguments.Contains("--no-preflight"))
            Settings.Preflight = false;

        Camera.SetFlying(true);
        Camera.FieldOfView = settings.FieldOfView;
        // Used only when no camera position was saved.
        CameraBookmark start = settings.Camera ?? new CameraBookmark(Loc.T("Start"), -1174f, -1200f, 40f, 0.7f, 0.15f);
        GoTo(start);

        // Key 0 holds a synthetic cube before the asset table is first handed to the renderer.
        _assets[0ul] = SyntheticMesh.Cube();
        _renderer.SetWorld(_assets);
    }

    /// <summary>The selected object, looked up again only when the selection or the document has changed.</summary>
    public ScenePlacement? Selected
    {
        get
        {
            // No selection returns null without touching the cached lookup.
            if (SelectedId is null)
                return null;

            // A different id or any document revision forces a fresh lookup, so an object is never
            // returned across an edit. A lookup that finds nothing is cached too, until one of the
            // two changes.
            if (_selectedFor != SelectedId || _selectedRevision != Document.Revision)
            {
                _selected = Document.TryGetObject(SelectedId);
                _selectedFor = SelectedId;
                _selectedRevision = Document.Revision;
            }
            return _selected;
        }
    }

    private void SetStatus(string status) => Status = status;

    /// <summary>Index the installation at <paramref name="path"/>, load its streaming world and start streaming.</summary>
    public async Task OpenGameAsync(string path)
    {
        // A second open while one is running, or one after the host began closing, returns without
        // touching any state.
        if (Busy || _shutdown.IsCancellationRequested)
            return;

        Busy = Indexing = true;
        Error = "";
        GameArchiveIndex? candidate = null;
        try
        {
            // Streaming stops before anything else; the previous Index is only disposed further
            // down, once the new one has built.
            await StopStreamingAsync();
            candidate = new GameArchiveIndex(path, true);
            await candidate.BuildAsync(new Progress<string>(SetStatus), _shutdown.Token);
            // Checked again after the build, whether or not BuildAsync threw, so a shutdown
            // requested during it abandons before Index, Catalog or Settings are touched.
            _shutdown.Token.ThrowIfCancellationRequested();

            // SingleOrDefault also throws when more than one world path matches. Both that and the
            // missing-world case end in the general catch as the Error text.
            ArchiveResource world = candidate.Worlds.SingleOrDefault(
                    w => w.Path.EndsWith("\\03_night_city.streamingworld", StringComparison.OrdinalIgnoreCase))
                ?? throw new NotSupportedException("The Night City streaming world is absent from this archive profile.");
            StreamingCatalog catalog = await candidate.LoadWorldCatalogCachedAsync(
                world.Hash,
                new SnapshotCache(Path.Combine(StudioSettings.StateDirectory, "Cache", "Catalog-v1")),
                new Progress<string>(SetStatus),
                _shutdown.Token);

            // The material source is dropped and the renderer's materials reset before the old
            // index is disposed, so the renderer no longer holds a source built on it once it
            // goes.
            _renderer.MaterialSource = null;
            _renderer.ResetMaterials();
            Index?.Dispose();
            Index = candidate;
            // Clearing the local hands ownership to Index, so the finally block leaves the index
            // now in use alone. On any failure before this point, the finally block disposes the
            // half-built candidate instead.
            candidate = null;
            Index.Custom = CustomMeshes;
            Index.Decals = CustomDecals;

            string cache = Path.Combine(StudioSettings.StateDirectory, "Cache");
            // Surfaces get a quarter of the budget, clamped to 1–6 GiB; textures get the whole
            // budget, clamped to 4–24 GiB. With a 16 GiB budget that is 4 GiB and 16 GiB; with 2
            // GiB it is 1 GiB and 4 GiB, so the two floors together can exceed the budget.
            Index.SurfaceCache = new SurfaceDiskCache(Path.Combine(cache, "Surfaces"),
                Math.Clamp(DiskCacheBudget(cache) / 4, 1L << 30, 6L << 30));
            Index.TextureCache = new TextureDiskCache(Path.Combine(cache, "Textures"),
                Math.Clamp(DiskCacheBudget(cache), 4L << 30, 24L << 30));

            // The material sources nest terrain innermost around the archive source, then edited,
            // then dressed outermost, all over the index just installed.
            _renderer.MaterialSource = DressedMaterials(EditedMaterials(TerrainMaterials(new ArchiveMaterialSource(Index))));
            // Captured in a local so the particle callback keeps reading from this index even
            // after Index is replaced by a later open. A lambda over the field would read whatever
            // Index holds at call time.
            GameArchiveIndex particleIndex = Index;
            _renderer.ParticleMeshSource = async hash => particleIndex.Find(hash) is null
                ? null
                : await particleIndex.ReadMeshConcurrentAsync(hash, default, 64L << 20, 256L << 20);

            _effects.Clear();
            _effectPreview = null;
            ResetTerrain();
            ResetNavigation();

            Catalog = catalog;
            Spatial = new SectorSpatialIndex(catalog.Descriptors);
            Hold = LoadingHold.Follow;
            // Hold state is cleared together with _lastDesired, so neither the held set nor the
            // timeline it was rendered from carries descriptors of the previous world.
            _held = ImmutableArray<StreamingDescriptor>.Empty;
            _lastDesired = ImmutableArray<StreamingDescriptor>.Empty;
            HoldLoading = HoldOutside = false;
            HoldLeftOut = 0;

            // The path is stored only after the world catalog has loaded, so a failed open keeps
            // the previous installation as the saved setting.
            Settings.Game = path;
            Settings.Save();
            Indexing = false;
            StartStreaming();
            Status = Loc.F("{0:N0} meshes · {1:N0} streaming sectors", Index.Meshes.Length, Spatial.Count);
            SceneChanged?.Invoke();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            Status = Loc.T("The installation could not be opened.");
        }
        finally
        {
            // Non-null only when the open failed or was cancelled after the candidate was created.
            candidate?.Dispose();
            // Cleared on every path, including cancellation and failure, so the Busy guard never
            // blocks the next open.
            Busy = Indexing = false;
        }
    }
}
