namespace LANVORIO.Core;

public enum CollisionShapeKind
{
    Box = 0,
    Sphere = 1,
    Capsule = 2,
    ConvexMesh = 3,
    TriangleMesh = 4,
    Cylinder = 5,
    Plane = 6,
    Convex = ConvexMesh,
}

public enum CustomMaterialKind
{
    Standard = 0,
    Glass = 1,
    Game = 2,
    Multilayer = 3,
    Instance = 4,
    /// <summary>A base material with parameters the user sets, textures included.</summary>
    Custom = 5,
    Parameters = Custom,
    GameFile = Game,
    GameMaterial = Game,
    TintedGameMaterial = Instance,
    Emissive = Glass,
    DetailMask = Multilayer,
}

/// <summary>
/// Byte-backed, so values must fit in 0..255.
/// </summary>
public enum DecalObjects : byte
{
    Static = 0,
    OfType = 1,
    Dynamic = 2,
    All = 3,
    StaticOnly = Static,
}

public enum ElementKind
{
    // The names other parts use stand after their twins, so that ToString still gives the Core name.
    Light = 0,
    Particle = 1,
    ParticleSystem = Particle,
    PickupEffect = Particle,
    Effect = 2,
    PropEffect = Effect,
    Sound = 3,
    Audio = Sound,
    AudioEmitter = Sound,
    SoundEmitter = Sound,
    SpeakerEmitter = Sound,
    Decal = 4,
    Door = 5,
    Entity = 6,
    EntityProxy = Entity,
    InteractiveDoor = Entity,
    Spawner = Entity,
    WorldEntity = Entity,
    Occluder = 7,
    CustomSound = 8,
    Sounds = CustomSound,
    EmitterComponent = CustomSound,
    IstStaticSound = CustomSound,
    Interior = 9,
    Area = Interior,
    InteriorZone = Interior,
    Trigger = Interior,
    /// <summary>An element no view draws or lists with an icon.</summary>
    Other = 10,
}

public enum LightKind
{
    Point = 0,
    Spot = 1,
    Area = 2,
    Directional = 3,
    Omni = Point,
    Rectangle = Area,
}

public enum MaterialParameterType
{
    Float = 0,
    Color = 1,
    Vector = 2,
    Resource = 3,
    Name = 4,
    Bool = 5,
    Scalar = Float,
    Texture = Resource,
}

public enum ModalKind
{
    Move = 0,
    Rotate = 1,
    Scale = 2,
}

public enum NoteKind
{
    Point = 0,
    Objects = 1,
    Line = 2,
    Box = 3,
    Ground = Point,
    Object = Objects,
    Path = Line,
    Alignment = Box,
    Measure = Box,
}

public enum PlacementSupport
{
    Unsupported = 0,
    StaticMesh = 1,
    InstancedMesh = 2,
    NodeTransform = 3,
    CollisionActor = 4,
    InvisibleBoundary = 5,
    EditableDecal = 6,
    EditableEntity = 7,
    None = Unsupported,
}

public enum SoundPlayback
{
    Loop = 0,
    Interval = 1,
    Continuous = Loop,
    Play = Interval,
}

public enum SurfaceKind : byte
{
    Standard = 0,
    Multilayer = 1,
    Glass = 2,
    Decal = 3,
    Emissive = 4,
    Foliage = 5,
    Window = 6,
    Water = 7,
    Hidden = 8,
    LightGradient = 9,
    Hologram = 10,
    Opaque = Standard,
    UnlitUV = Emissive,
    WindowCard = Window,
    Gradient = LightGradient,
}

public enum TextureEncoding : byte
{
    // The names other parts use stand beside their twins, placed so that ToString still gives the Core name.
    BC1 = 0,
    Dxt1 = BC1,
    BC2 = 1,
    Dxt3 = BC2,
    BC3 = 2,
    Dxt5 = BC3,
    BC4 = 3,
    Bc4 = BC4,
    BC5 = 4,
    Bc5 = BC5,
    BC7 = 5,
    Bc7 = BC7,
    R8 = 6,
    Grayscale = R8,
    Rgba8 = 7,
    Rgba = Rgba8,
    Uncompressed32 = Rgba8,
}

/// <summary>
/// Single-bit flags that can be combined: the game's 16 bits, then the editor's own lane classes above them.
/// </summary>
[Flags]
public enum TrafficLaneFlags : uint
{
    // The names other parts use stand beside their twins, placed so that ToString still gives the Core name.
    None = 0,
    // The unnamed bits, by letter from the lowest.
    UnkA = FromRoadSpline,
    FromRoadSpline = 1,
    TwoWay = Bidirectional,
    TwoWayLanes = Bidirectional,
    UnkB = Bidirectional,
    Bidirectional = 2,
    PatrolRoute = 4,
    Ped = Pavement,
    Pavement = 8,
    Driving = Road,
    Road = 16,
    UnkF = Intersection,
    Intersection = 32,
    NeverDeadEnd = 64,
    UnkH = TrafficDisabled,
    TrafficDisabled = 128,
    Crosswalk = CrossWalk,
    CrossWalk = 256,
    Pedestrian = Pavement | CrossWalk,
    GPSOnly = 512,
    ShowDebug = 1024,
    Blockade = 2048,
    Yield = 4096,
    NoAIDriving = 8192,
    Highway = 16384,
    NoAutodrive = 32768,
    // The editor's own lane classes, above the game's sixteen bits: the game's lane data has no bit
    // for them, so they live in the project and are not exported.
    Cycle = 1 << 16,
    Rail = 1 << 17,
    Restricted = 1 << 18,
    Clear = 1 << 19,
    Unknown = 1 << 20,
}
