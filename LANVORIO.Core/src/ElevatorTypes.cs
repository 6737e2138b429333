/*
 * Holds the built-in elevator types and the helpers that map a placed cabin and its chosen look to
 * the rest of a build. Lookups go through All, by key or by template path, with Default as its
 * first entry and Offered as the entries not marked Hidden. FromCabin turns a cabin's placement
 * into a validated ElevatorDefinition with two starting floors. Style sorts an appearance into
 * kitsch, arasaka, entropy, neomilitary or common, and PanelAppearance, DoorAppearance and
 * LandingDoorLook turn that style into panel and door looks, while AppearanceLabel makes an
 * appearance readable.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace LANVORIO.Core;

// The elevators that come built in: their appearances and the panels they use, and turning a cabin's placement into its definition.
public static class ElevatorTypes
{
    /// <summary>
    /// Template paths are written with backslashes, since FindByTemplate turns any forward slashes
    /// in its argument into backslashes before comparing.
    /// </summary>
    public const string Panel = @"base\gameplay\devices\elevators\terminals\elevator_floor_terminal_1.ent";
    public const string CommonLift = @"base\gameplay\devices\elevators\common_elevator\common_lift.ent";
    /// <summary>
    /// The landing door shared by the common and neomilitary types.
    /// </summary>
    public const string CommonDoor = @"base\gameplay\devices\doors\elevator\common_lift_door.ent";

    /// <summary>
    /// Order matters: Default is All[0], and Find and FindByTemplate return the first match, so a
    /// duplicate key or template would hide the later entry.
    /// </summary>
    public static readonly ImmutableArray<ElevatorType> All =
    [
        new("common", "Elevator", CommonLift, "Common",
            "The city's everyday elevator, in many looks: kitsch, neomilitary, hotel, Arasaka, Japantown, dirty or neat.")
        {
            // FromCabin stores this look as "", so a cabin left on it records no appearance of its
            // own.
            DefaultAppearance = "common_lift_appearances_kitsch_a_jt_1_door",
            LandingDoor = CommonDoor,
            LandingDoorPivot = new(0, -1.9f, 0),
            LandingDoorYaw = 180,
        },
        new("neomilitary", "Neomilitary elevator", @"base\gameplay\devices\elevators\neomilitary_elevator\neomilitary_lift.ent", "Neomilitary",
            "A plain corporate cabin.")
        {
            DefaultAppearance = "neomilitary_elevator_a_appearances_1_enterance",
            LandingDoor = CommonDoor,
            LandingDoorPivot = new(0, -1.9f, 0),
            LandingDoorYaw = 180,
            Hidden = true,
        },
        new("industrial", "Industrial lift", @"base\gameplay\devices\elevators\industrial_elevator\industrial_lift_1.ent", "Industrial",
            "A freight cage with folding gates, for warehouses and garages.")
        {
            DefaultAppearance = "industrial_lift_appearances_industrial_default",
            Min = new(-2.39f, -2.22f),
            Max = new(2.39f, 2.22f),
            Below = 0.8f,
            Above = 4.3f,
            DoorWidth = 3,
            DoorHeight = 3.8f,
            LandingDoor = @"base\gameplay\devices\doors\final\double_door.ent",
            LandingDoorPivot = new(0, -2.24f, 0),
            LandingDoorYaw = 180,
            LandingDoorAppearance = "doors_double_entropy_a",
            CabinDoors = (false, true, false),
        },
        new("megabuilding", "Megabuilding elevator", @"base\gameplay\devices\elevators\megabuilding_elevator\megabuilding_lift_1.ent", "Megabuilding",
            "The large cabin of the megabuildings' lobbies.")
        {
            Min = new(-3.41f, -2.3f),
            Max = new(2.77f, 2.3f),
            Below = 5.1f,
            Above = 7.95f,
            DoorWidth = 3,
            DoorHeight = 2.5f,
            DoorCenter = -1.32f,
            LandingDoor = @"base\gameplay\devices\doors\elevator\megabuilding_elevator_double_door.ent",
            LandingDoorPivot = new(0.075f, -3.21f, 0),
            LandingDoorYaw = -90,
            LandingDoorAppearance = "default",
            CabinDoors = (false, true, false),
        },
        new("construction", "Construction lift", @"base\gameplay\devices\elevators\construction_elevator\construction_lift.ent", "Construction",
            "An open site cage on a mast.")
        {
            DefaultAppearance = "construction_elevator_cabin_appearance_1_default",
            Min = new(-1.04f, -1.98f),
            Max = new(2.98f, 1.98f),
            Below = 0.1f,
            Above = 4.9f,
            DoorWidth = 3.4f,
            DoorHeight = 2.6f,
            Enclosed = false,
            Hidden = true,
        },
        new("platform", "Platform lift", @"base\gameplay\devices\elevators\platform_elevator\platform_lift.ent", "Platform",
            "A bare platform, open on every side.")
        {
            Min = new(-1.5f, -1.5f),
            Max = new(1.5f, 1.5f),
            Below = 0.1f,
            Above = 2.2f,
            DoorWidth = 2.6f,
            DoorHeight = 2.2f,
            Enclosed = false,
            Hidden = true,
        },
    ];

    /// <summary>
    /// The common elevator, as long as it stays first in All.
    /// </summary>
    public static ElevatorType Default => All[0];
    /// <summary>
    /// Hidden types are left out here but can still be reached through Find and FindByTemplate; the
    /// filter runs again on each enumeration.
    /// </summary>
    public static IEnumerable<ElevatorType> Offered => All.Where(t => !t.Hidden);

    // The landing door a type brings: its appearance when the model has one, else the cabin's style's door.
    public static string LandingDoorLook(ElevatorType type, string style) =>
        type.LandingDoorAppearance.Length > 0
            ? type.LandingDoorAppearance
            : DoorAppearance(style);

    // A type by its key: null when the project names one the build doesn't know.
    public static ElevatorType? Find(string key) => All.FirstOrDefault(t => t.Key == key);

    // A type by its model's template path, whichever slashes it uses: null when none match.
    public static ElevatorType? FindByTemplate(string path)
        => path is null ? null
            : All.FirstOrDefault(t => string.Equals(t.Template, path.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds a new definition from a placed cabin: its position, a yaw taken from its rotation,
    /// two default floors, and an appearance reduced to "" when it matches the type's default.
    /// </summary>
    public static ElevatorDefinition FromCabin(string id, string name, ElevatorType type, PlacementTransform cabin, string appearance)
    {
        // The cabin's yaw, between the model's own rest and its own +Y: +90 turns +Y onto -X, counter-clockwise top-down;
        // type.CabinYaw brings the rest up to +Y before that turn.
        var up = Vector3.Transform(Vector3.UnitY, cabin.Rotation);
        // Only the turned +Y's horizontal part counts, and Atan2 ignores its length. A rotation
        // that turns +Y onto -X gives up = (-1, 0, 0), so Atan2(1, 0) = 90 degrees; no rotation
        // gives 0. The result lies within (-180, 180] before CabinYaw is subtracted, so it can
        // fall outside that range.
        var yaw = MathF.Atan2(-up.X, up.Y) * 180 / MathF.PI - type.CabinYaw;
        // The two starting floors sit at 0 and 4, named by DefaultFloorName for indices 0 and 1;
        // AsImmutableArray wraps the new array without copying it.
        return new ElevatorDefinition(id, name, type.Key, cabin.Position, yaw,
            ImmutableCollectionsMarshal.AsImmutableArray<ElevatorFloor>(
            [
                new(0, ElevatorDefinition.DefaultFloorName(0)),
                new(4, ElevatorDefinition.DefaultFloorName(1)),
            ]))
        {
            // For megabuilding and platform, whose DefaultAppearance is "", an empty appearance
            // likewise stays "".
            Appearance = appearance == type.DefaultAppearance ? "" : appearance,
        }.Validated();
    }

    // An appearance's name for people.
    public static string AppearanceLabel(string appearance)
    {
        // The first listed prefix that matches, compared case-sensitively, is cut off, and at most
        // one is removed: "common_lift_appearances_kitsch_a_jt_1_door" becomes
        // "kitsch_a_jt_1_door".
        var text = appearance;
        foreach (var prefix in (string[])
        [
            "common_lift_appearances_",
            "common_elevator_a_appearances_",
            "neomilitary_elevator_a_appearances_",
            "industrial_lift_appearances_",
            "construction_elevator_cabin_appearance_",
        ])
        {
            if (text.StartsWith(prefix, StringComparison.Ordinal))
            {
                text = text[prefix.Length..];
                break;
            }
        }

        var words = new List<string>();
        // Dropping empty entries means doubled or trailing underscores add no blank words.
        foreach (var word in text.Split('_', StringSplitOptions.RemoveEmptyEntries))
        {
            // Matching is case-sensitive, so only lower-case parts are renamed or dropped and any
            // other word passes through as it is; the spelling variants of the door word all
            // become "door" or "doors".
            var piece = word switch
            {
                "a" or "b" or "c" or "d" => "",
                "door" or "enterance" or "enternace" or "entrance" => "door",
                "doors" or "enterances" => "doors",
                "jt" => "Japantown",
                "q000" => "",
                "sq017" => "nightclub",
                "tv" => "TV",
                "maelstrom" => "Maelstrom",
                "atlantis" => "Atlantis",
                "tyger" => "Tyger",
                "valentinos" => "Valentinos",
                "kitsch" => "Kitsch",
                "arasaka" => "Arasaka",
                "entropy" => "Entropy",
                "claw" => "Claws",
                "common" => "Common",
                "neomilitary" => "Neomilitary",
                _ => word,
            };
            // Dropped parts, such as the single letters and "q000", come back as "" and are
            // skipped here.
            if (piece.Length > 0) { words.Add(piece); }
        }

        var collapsed = new List<string>();
        for (var index = 0; index < words.Count; index++)
        {
            var word = words[index];
            // "1 door": a number and the door word after it read as one.
            if (int.TryParse(word, out _) && index + 1 < words.Count && words[index + 1].StartsWith("door", StringComparison.Ordinal))
            {
                collapsed.Add(word + " " + words[index + 1]);
                // Skips the door word already joined to its number.
                index++;
                continue;
            }
            collapsed.Add(word);
        }

        // "kitsch_a_jt_1_door" has become Kitsch, Japantown and "1 door" by here, giving "Kitsch
        // Japantown 1 door".
        var label = string.Join(' ', collapsed).Trim();
        // When every part was dropped, as for "", the raw appearance comes back; otherwise only
        // the first character is raised, so "industrial_default" reads "Industrial default" and
        // "1_enterance" reads "1 door".
        return label.Length == 0 ? appearance : char.ToUpperInvariant(label[0]) + label[1..];
    }

    // The style a cabin's own look belongs to: kitsch, Arasaka, Entropy, or neomilitary for neomilitary and hotel looks and the
    // neomilitary and megabuilding families. Any other is the common style.
    public static string Style(ElevatorType type, string appearance)
    {
        // Lower-casing makes each check case-insensitive, and the order of the checks decides
        // ties: an appearance holding both "kitsch" and "arasaka" is kitsch.
        var lower = appearance.ToLowerInvariant();
        if (lower.Contains("kitsch")) { return "kitsch"; }

        if (lower.Contains("arasaka")) { return "arasaka"; }

        if (lower.Contains("entropy")) { return "entropy"; }

        // The family test lets a megabuilding cabin with the empty appearance still count as
        // neomilitary, while the industrial default look falls through to common.
        return lower.Contains("neomilitary") || lower.Contains("hotel") || type.Family is "Neomilitary" or "Megabuilding" ? "neomilitary" : "common";
    }

    // The panels' own look for a style.
    public static string PanelAppearance(string style) =>
        style switch
        {
            "kitsch" => @"elevator_terminal_appearances_kitsch_c",
            "neomilitary" or "arasaka" => @"elevator_terminal_appearances_neomilitary_c",
            _ => @"elevator_terminal_appearances_entropy_c",
        };

    // The cabin-like doors' look for a style.
    public static string DoorAppearance(string style) =>
        style switch
        {
            "kitsch" => @"lift_door_single_d_kitsch_a",
            "arasaka" => @"lift_door_single_b_arasaka",
            "neomilitary" or "entropy" => @"lift_door_single_c_neomilitary",
            _ => @"lift_door_single_a",
        };
}
