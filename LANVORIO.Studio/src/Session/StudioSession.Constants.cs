namespace LANVORIO.Studio.Session;

/// <summary>The session's named constants: each value suits every place that reads it.</summary>
internal sealed partial class StudioSession
{
    /// <summary>Fill opacity of a volume drawn plainly.</summary>
    private const float FillAlpha = 0.25f;

    /// <summary>Metres a placed solid element is lifted above the point clicked.</summary>
    private const float ElementLift = 0.25f;

    /// <summary>Metres lane lines being drawn or previewed float above their points.</summary>
    private const float LaneLineLift = 0.25f;

    /// <summary>Metres: a placed decal's default depth (its Z scale).</summary>
    private const float DecalDepth = 0.25f;

    /// <summary>Share of a knob arrow's half length its shaft reaches past the knob's centre.</summary>
    private const float ArrowShaftShare = 0.25f;

    /// <summary>Metres: half the size of the box on a lane point that is not selected.</summary>
    private const float LanePointHalfSize = 0.25f;

    /// <summary>Fill opacity of a dimmed volume.</summary>
    private const float FadedAlpha = 0.08f;

    /// <summary>Metres: the smallest height counted as painted terrain.</summary>
    private const float PaintedHeight = 0.08f;

    /// <summary>Metres between the stacked bars marking a lane's dead end.</summary>
    private const float StackedLineStep = 0.08f;

    /// <summary>Metres the lanes made along a road sit above its centre line.</summary>
    private const float RoadLaneLift = 0.08f;

    /// <summary>Fill opacity of the volume under the pointer.</summary>
    private const float HoverAlpha = 0.35f;

    /// <summary>Metres the hover arrows drawn on knobs float above the knob's point.</summary>
    private const float HoverArrowLift = 0.35f;

    /// <summary>Fill opacity of selected volumes and faces.</summary>
    private const float SelectedAlpha = 0.45f;

    /// <summary>Effects played at once.</summary>
    private const int MaximumEffects = 64;

    /// <summary>Metres: the Near view range.</summary>
    private const int NearViewRange = 64;

    /// <summary>Metres: a camera step longer than this is a jump.</summary>
    private const float JumpDistance = 60f;

    /// <summary>Metres: a lane's drag plane reaches at least this far.</summary>
    private const float MinimumDragReach = 60f;

    /// <summary>Metres: how far the marquee reaches.</summary>
    private const float MarqueeRange = 300f;

    /// <summary>Metres: how far the streaming look-ahead leads the camera at most.</summary>
    private const float LookAheadRange = 300f;

    /// <summary>Metres: how far from the eye other elevators are labelled.</summary>
    private const float ElevatorLabelRange = 300f;

    /// <summary>Metres: the hold radius when none is given.</summary>
    private const float DefaultHoldRadius = 300f;

    /// <summary>Metres a terrain preview's foliage bounds reach below its mesh.</summary>
    private const float FoliageBoundsDepth = 300f;

    /// <summary>Metres: the reach of decal icons.</summary>
    private const float DecalIconRange = 30f;

    /// <summary>Metres: the reach of the game-road search around the project's joining roads.</summary>
    private const float GameRoadReach = 30f;

    /// <summary>Metres: the widest object that follows edited terrain.</summary>
    private const float MaximumFollowWidth = 30f;

    /// <summary>Pixels: the largest pick tolerance of a lane.</summary>
    private const float MaximumLanePickRadius = 30f;

    /// <summary>Metres: the radius range a held area is clamped to.</summary>
    private const float MinHoldRadius = 25f;
    private const float MaxHoldRadius = 2000f;

    /// <summary>Cells across the traffic range: the traffic overlay's cell is the range divided by this.</summary>
    private const float TrafficCellsPerRange = 25f;

    /// <summary>Metres the navigation overlay floats above what it marks.</summary>
    private const float NavigationLift = 0.15f;

    /// <summary>Metres the lane overlay's knobs and link ribbons float above the lanes.</summary>
    private const float LaneOverlayLift = 0.15f;

    /// <summary>Icons kept on screen at once.</summary>
    private const int MaximumIcons = 4096;

    /// <summary>Particles drawn at once over every playing effect.</summary>
    private const int MaximumParticles = 100_000;

    /// <summary>Overlay lines the occlusion layer draws before it reports itself capped.</summary>
    private const int MaximumOccluderLines = 60_000;

    /// <summary>Overlay lines the collision layer draws before it reports itself capped.</summary>
    private const int MaximumCollisionLines = 60_000;

    /// <summary>Overlay lines the navigation mesh's tile outlines may fill.</summary>
    private const int MaximumNavigationLines = 200_000;

    /// <summary>The type key foliage placements are published with (see <see cref="TypeKey"/>).</summary>
    private static readonly ulong FoliageTypeKey = TypeKey("worldFoliageNode");
}
