/*
 * Holds an interior zone's options, checks them, and lists the game node types for the parts that
 * are switched on. Validated either throws InvalidDataException at the first broken rule or
 * returns the same instance. Parts yields one node type for each enabled flag, in the order sound,
 * air, interior. Because Validated rejects settings with every flag off, validated settings give
 * at least one part.
 */
using System.Collections.Immutable;

namespace LANVORIO.Core;

public sealed record InteriorSettings {
  public bool Sound { get; init; } = true;
  public string Preset { get; init; } = DefaultPreset;
  /// <summary>
  /// RoomTone and Reverb start empty, which IsName accepts, because it checks only length and
  /// characters.
  /// </summary>
  public string RoomTone { get; init; } = "";
  public string Reverb { get; init; } = "";
  public float Isolation { get; init; } = 0.98f;
  public int Priority { get; init; } = 11;
  public bool Air { get; init; } = true;
  public float FogDensity { get; init; } = 0.01f;
  public bool Interior { get; init; } = true;

  public InteriorSettings Validated() {
    if (!Sound && !Air && !Interior) throw new InvalidDataException("An interior zone needs at least one part: sound, air or interior.");
    if (!IsName(Preset) || !IsName(RoomTone) || !IsName(Reverb)) throw new InvalidDataException("Preset, room tone and reverb are game names: letters, digits and underscores.");
    // IsFinite rejects NaN, because any comparison with NaN is false. Both ends of the range are
    // allowed.
    if (!float.IsFinite(Isolation) || Isolation < 0 || Isolation > 1) throw new InvalidDataException("Isolation goes from 0 (open) to 1 (sealed).");
    if (Priority is < 0 or > 100) throw new InvalidDataException("Zone priority goes from 0 to 100.");
    // The range is inclusive: 0 and 100 both pass.
    if (!float.IsFinite(FogDensity) || FogDensity is < 0 or > 100) throw new InvalidDataException("Fog density goes from 0 to 100.");
    // Returning this allows a chained call such as settings.Validated().
    return this;
  }

  /// <summary>
  /// Null fails the pattern. Only ASCII letters, digits and underscores are allowed, up to 96
  /// characters: "room_2" passes and "room-2" fails.
  /// </summary>
  static bool IsName(string? name) => name is { Length: <= 96 } && name.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
  public const string DefaultPreset = "amb_area_int_default_room_medium";
  public const float MinSize = 0.2f, MaxSize = 2000f;
  /// <summary>
  /// Each entry pairs a game name with a label; DefaultPreset is the second entry.
  /// </summary>
  public static readonly ImmutableArray<(string Name, string Label)> Presets = [
    ("amb_area_int_default_room_small", "Small room"),
    ("amb_area_int_default_room_medium", "Room"),
    ("amb_area_int_default_office_small", "Small office (quiet air conditioning)"),
    ("amb_area_int_default_office_medium", "Office (air conditioning)"),
    ("amb_area_int_default_office_big", "Large office (air conditioning)"),
    ("amb_area_int_default_corridors", "Corridor"),
    ("amb_area_int_default_staircase", "Stairwell (echoing)"),
    ("amb_area_int_default_staircase_busy", "Stairwell, busy building"),
    ("amb_area_int_default_staircase_with_elevator", "Stairwell with a lift nearby"),
    ("amb_area_int_default_elevator", "Lift cabin")];
  // The game's own reverbs, small rooms first, the most resonant spaces last.
  public static readonly ImmutableArray<(string Name, string Label)> Reverbs = [
    ("revb_interior_room_small", "Small room"),
    ("revb_interior_default_small", "Small interior"),
    ("revb_interior_elevator_small", "Lift cabin"),
    ("revb_interior_room_medium", "Room"),
    ("revb_interior_default", "Interior"),
    ("revb_interior_room_conference", "Meeting room"),
    ("revb_interior_factory_office", "Workshop office"),
    ("revb_interior_bright", "Bright, hard walls"),
    ("revb_interior_tent", "Tent (muffled)"),
    ("revb_interior_room_large", "Large room"),
    ("revb_interior_megabuilding_corridors_large", "Long corridors, stairwell"),
    ("revb_interior_factory_medium", "Workshop"),
    ("revb_interior_warehouse", "Warehouse"),
    ("revb_interior_factory_large", "Large hall, factory"),
    ("revb_interior_metro_station_large_loud", "Underground station, cave (very resonant)"),
    ("revb_exterior_slight_echo", "Outside, slight echo"),
    ("revb_exterior_late_echo", "Outside, late echo (canyon)")];

  // Centered in plan, its base standing on the ground.
  public static readonly Bounds3 UnitBox = new(new(-0.5f, -0.5f, 0), new(.5f, .5f, 1));

  /// <summary>
  /// Each pair gives the node type to create and a short part name for it.
  /// </summary>
  public static IEnumerable<(string NodeType, string Part)> Parts(InteriorSettings settings) {
    if (settings.Sound) yield return ("worldAmbientAreaNode", "sound");
    if (settings.Air) yield return ("worldStaticFogVolumeNode", "air");
    if (settings.Interior) yield return ("worldInteriorAreaNode", "interior");
  }
}
