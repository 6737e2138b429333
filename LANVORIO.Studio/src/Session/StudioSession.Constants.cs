namespace LANVORIO.Studio.Session;

/// <summary>The session's named constants: each value suits every place that reads it.</summary>
internal sealed partial class StudioSession
{
    /// <summary>Fill opacity of a volume drawn plainly; also the small lift (metres) of placed
    /// elements and lane lines, a decal's default depth, and the share of an arrow's shaft.</summary>
    private const float FillAlpha = 0.25f;

    /// <summary>Fill opacity of a dimmed volume; also the smallest height (metres) counted as
    /// painted terrain, and the step between stacked lines.</summary>
    private const float FadedAlpha = 0.08f;

    /// <summary>Fill opacity of the volume under the pointer; also the lift (metres) of hover arrows.</summary>
    private const float HoverAlpha = 0.35f;

    /// <summary>Fill opacity of selected volumes and faces.</summary>
    private const float SelectedAlpha = 0.45f;

    /// <summary>Fill opacity (and red share of the colour) of the project's own lanes.</summary>
    private const float ProjectFillAlpha = 0.2f;

    /// <summary>Effects played at once, floors an elevator serves, and the Near view range in metres.</summary>
    private const int MaximumEffects = 64;

    /// <summary>Metres: a camera step longer than this is a jump, and a drag plane reaches at least this far.</summary>
    private const float DoorTextureRange = 60f;

    /// <summary>Metres: how far the marquee, the look-ahead and elevator labels reach, and the hold
    /// radius when none is given.</summary>
    private const float MarqueeRange = 300f;

    /// <summary>Metres (or pixels, for a lane's pick tolerance): the reach of decal icons, of the
    /// game-road search, and the widest object that follows edited terrain.</summary>
    private const float DecalIconRange = 30f;

    /// <summary>Metres: the radius range a held area is clamped to.</summary>
    private const float MinHoldRadius = 25f;
    private const float MaxHoldRadius = 2000f;

    /// <summary>Metres the navigation and lane overlays float above what they mark.</summary>
    private const float NavigationLift = 0.15f;

    /// <summary>Icons kept on screen at once.</summary>
    private const int MaximumIcons = 4096;

    /// <summary>Particles drawn at once over every playing effect.</summary>
    private const int MaximumParticles = 100_000;

    /// <summary>Overlay lines the occlusion layer draws before it reports itself capped.</summary>
    private const int MaximumOccluderLines = 60_000;

    /// <summary>Overlay lines the navigation mesh's tile outlines may fill.</summary>
    private const int MaximumNavigationLines = 200_000;

    /// <summary>The type key foliage placements are published with (see <see cref="TypeKey"/>).</summary>
    private static readonly ulong FoliageTypeKey = TypeKey("worldFoliageNode");
}
