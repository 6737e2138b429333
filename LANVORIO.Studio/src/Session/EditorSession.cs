namespace LANVORIO.Studio.Session;

/// <summary>
/// How far the view reaches, in three steps from Near to Far.
/// </summary>
public enum ViewDistance { Near, Medium, Far }

// Pivot reference for a multi-selection rotate/scale: the shared active entity's origin, the
// group's bounding-box centre, or each entity's own origin (in place).
public enum PivotMode { Active, Center, Individual }

// Which navigation variant drives NAVIGATE mode. Fly pitches freely; Walk constrains
// vertical motion to the ground.
public enum NavigationMode { Fly, Walk }

/// <summary>
/// How the loading position is held while editing: Follow, Keep or Area.
/// </summary>
public enum LoadingHold { Follow, Keep, Area }

public enum MeshEditTool { Select, Cut }

