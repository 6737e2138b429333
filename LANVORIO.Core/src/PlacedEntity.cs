using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace LANVORIO.Core;

/// <summary>
/// The mapping behind an archive entry (<see cref="KnownEntities"/>): the database template it
/// carries and the appearance it renders with.
/// </summary>
/// <param name="Template">The data-database template id.</param>
/// <param name="Appearance">The appearance id.</param>
public sealed record EntityInfo(string Template, string Appearance)
{
    /// <summary>The class of the entity's own type, or empty for none.</summary>
    public string EntityClass { get; init; } = "";

    /// <summary>Set on a doorway's doors only: how the door opens (<see cref="DoorSettings"/>).</summary>
    public DoorSettings Door { get; init; }

    /// <summary>True when <see cref="Door"/> is set.</summary>
    public bool IsDoor => Door is not null;
}

/// <summary>
/// One built part of an entity — a mesh placed in the entity's own terms; a part
/// <see cref="Moving"/> moves with the door.
/// </summary>
public readonly record struct EntityPart(MeshReference Mesh, PlacementTransform Local)
{
    public bool Moving { get; init; }
}

/// <summary>How a doorway's door opens.</summary>
public sealed record DoorSettings
{
    /// <summary>Every door type.</summary>
    public static readonly ImmutableArray<string> Types = ["INTERACTIVE", "AUTOMATIC", "PHYSICAL", "REMOTELY_CONTROLLED", "NONE"];

    /// <summary>Every initial state.</summary>
    public static readonly ImmutableArray<string> States = ["CLOSED", "OPENED", "LOCKED", "SEALED"];

    /// <summary>Every opening.</summary>
    public static readonly ImmutableArray<string> Openings = ["SLIDING_HORIZONTALLY", "SLIDING_VERTICALLY",
        "HINGED", "GATE", "HINGED_SIDE_ONE", "HINGED_SIDE_TWO"];

    /// <summary>True for a decorative door frame only.</summary>
    public bool Decorative { get; init; }

    /// <summary>The door type (<see cref="Types"/>).</summary>
    public string DoorType { get; init; } = "INTERACTIVE";

    /// <summary>The initial state (<see cref="States"/>).</summary>
    public string InitialState { get; init; } = "CLOSED";

    /// <summary>The opening (<see cref="Openings"/>).</summary>
    public string Opening { get; set; } = "SLIDING_HORIZONTALLY";

    /// <summary>Whether the door closes by itself.</summary>
    public bool ClosesAutomatically { get; init; } = true;

    /// <summary>Delay before closing, when it does. In seconds, 0..600.</summary>
    public float CloseDelay { get; set; } = 3f;

    /// <summary>How fast it opens. Above 0 up to 20, default 1.</summary>
    public float OpeningSpeed { get; init; } = 1f;

    /// <summary>Whether the player can toggle the door's lock.</summary>
    public bool PlayerCanToggleLock { get; init; }

    /// <summary>Checks the values — throws InvalidDataException otherwise.</summary>
    public DoorSettings Validated()
    {
        // Contains compares exactly, so a lowercase value such as "closed" is rejected.
        if (!Types.Contains(DoorType)) throw new InvalidDataException($"Unknown door type {DoorType}.");
        if (!States.Contains(InitialState)) throw new InvalidDataException($"Unknown door state {InitialState}.");
        if (!Openings.Contains(Opening)) throw new InvalidDataException($"Unknown door opening {Opening}.");
        // float.IsFinite rejects NaN and infinities, which the range test alone would let through;
        // 0 and 600 are both allowed.
        if (!float.IsFinite(CloseDelay) || CloseDelay is < 0 or > 600)
            throw new InvalidDataException("Door close delay must be between 0 and 600 s.");
        // Zero is excluded so the door always opens at some speed; 20 is allowed.
        if (!float.IsFinite(OpeningSpeed) || OpeningSpeed is <= 0 or > 20)
            throw new InvalidDataException("Door opening speed must be between 0 and 20.");
        // Returns the same instance, so a call can be chained after construction.
        return this;
    }

    /// <summary>A readable label for a door value (unknown values pass through as-is).</summary>
    public static string Label(string value) =>
        value switch
        {
            "SLIDING_HORIZONTALLY" => "Sliding (sideways)",
            "SLIDING_VERTICALLY" => "Sliding (up)",
            "HINGED" => "Hinged",
            "GATE" => "Gate",
            "HINGED_SIDE_ONE" => "Hinged, opens to side one",
            "HINGED_SIDE_TWO" => "Hinged, opens to side two",
            "INTERACTIVE" => "Interactive (press to open)",
            "AUTOMATIC" => "Automatic (opens when approached)",
            "PHYSICAL" => "Physical (pushed open)",
            "REMOTELY_CONTROLLED" => "Remote (terminal or quest)",
            "NONE" => "None (never opens)",
            "CLOSED" => "Closed",
            "OPENED" => "Open",
            "LOCKED" => "Locked",
            "SEALED" => "Sealed",
            _ => value
        };
}
