/*
 * Builds the world nodes for an authored interior zone: an ambient sound area, a static fog volume
 * and an interior area marker, one for each part that InteriorSettings.Parts returns. Create
 * validates the element's transform and derives a box shifted along the rotated Z axis. It takes
 * world bounds from the box's eight corners and gives all the nodes those same bounds. Heard
 * resolves room tone and reverb, taking explicit settings first, then the preset table, then
 * defaults. The area nodes share a square outline, stored both as a point list and as a
 * little-endian byte buffer.
 */
using System.Buffers.Binary;
using System.Numerics;
using LANVORIO.Core;
using WolvenKit.RED4.Types;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Formats;

public static class InteriorNodes
{
    public const string FallbackReverb = "revb_interior_default";
    /// <summary>
    /// If the preset is not in the table, TryGetValue leaves both strings null, so tone becomes ""
    /// and reverb becomes FallbackReverb. For example, preset "amb_area_int_default_elevator" with
    /// an empty RoomTone and Reverb "x" yields ("amb_int_roomtone_office_small_03_aircon_quiet",
    /// "x").
    /// </summary>
    public static (string Tone, string Reverb) Heard(
        InteriorSettings s)
    {
        PresetValues.TryGetValue(s.Preset, out var preset);
        string tone =
            s.RoomTone.Length > 0 ? s.RoomTone : preset.Tone ?? "";
        string reverb =
            s.Reverb.Length > 0 ? s.Reverb : preset.Reverb
            ?? FallbackReverb;
        return (tone, reverb);
    }

    /// <summary>
    /// Keys are compared ordinally, so a preset name must match its case exactly to get these
    /// defaults.
    /// </summary>
    private static readonly Dictionary<string,
        (string Tone, string Reverb)> PresetValues = new(
            StringComparer.Ordinal)
        {
            ["amb_area_int_default_corridors"] = (
                "amb_int_roomtone_staircase_01_start",
                "revb_interior_room_medium"),
            ["amb_area_int_default_elevator"] = (
                "amb_int_roomtone_office_small_03_aircon_quiet",
                "revb_interior_default_small"),
            ["amb_area_int_default_office_big"] = (
                "amb_int_roomtone_office_big_01_aircon",
                "revb_interior_room_medium"),
            ["amb_area_int_default_office_medium"] = (
                "amb_int_roomtone_office_med_01_aircon",
                "revb_interior_room_medium"),
            ["amb_area_int_default_office_small"] = (
                "amb_int_roomtone_office_small_02_aircon_low",
                "revb_interior_default_small"),
            ["amb_area_int_default_room_medium"] = (
                "amb_int_roomtone_appartment_med_warm_02",
                "revb_interior_room_medium"),
            ["amb_area_int_default_room_small"] = (
                "amb_int_roomtone_appartment_med_warm_03",
                "revb_interior_room_medium"),
            ["amb_area_int_default_staircase"] = (
                "amb_int_roomtone_staircase_02",
                "revb_interior_megabuilding_corridors_large"),
            ["amb_area_int_default_staircase_busy"] = (
                "amb_int_roomtone_staircase_04_busy",
                "revb_interior_megabuilding_corridors_large"),
            ["amb_area_int_default_staircase_04_busy"] = (
                "amb_int_roomtone_staircase_04_busy",
                "revb_interior_megabuilding_corridors_large"),
            ["amb_area_int_default_staircase_with_elevator"] = (
                "amb_int_roomtone_staircase_05_busy_far_elevator",
                "revb_interior_megabuilding_corridors_large"),
        };

    /// <summary>
    /// This is an iterator, so the InvalidDataException for a non-interior element is raised on
    /// first enumeration, not when Create is called.
    /// </summary>
    public static IEnumerable<PreparedNode> Create(
        AuthoredElement element)
    {
        if (element.Properties.Interior is not { } s)
        {
            throw new InvalidDataException(
                $"{element.Name} is not an interior zone.");
        }
        var transform = element.Transform.Validated();
        // Abs keeps a negative scale from producing a negative extent.
        var size = Vector3.Abs(transform.Scale);
        var direction = Vector3.Transform(Vector3.UnitZ,
            transform.Rotation);
        // Shifts the position half the height along the rotated up axis. For example, position
        // (0,0,0), scale (4,6,2) and no rotation give anchor (0,0,1).
        var anchor = transform.Position + direction * (size.Z / 2f);
        var box = new PlacementTransform(anchor,
            transform.Rotation, size);
        // Bits 0, 1 and 2 of i pick -0.5 or 0.5 on X, Y and Z, so i from 0 to 7 lists every corner
        // of the unit cube before the box matrix places it.
        var bounds = Bounds3.From(Enumerable.Range(0, 8)
            .Select(i => Vector3.Transform(new Vector3(
                (i & 1) == 0 ? -0.5f : 0.5f,
                (i & 2) == 0 ? -0.5f : 0.5f,
                (i & 4) == 0 ? -0.5f : 0.5f),
                box.GameMatrix)));
        // The square outline runs from -1 to 1 and is 2 high, so scaling it by half the size
        // covers the full width, depth and height. This transform keeps the original position
        // rather than the anchor.
        var meshTransform = transform with { Scale = size / 2f };
        foreach (var part in InteriorSettings.Parts(s))
        {
            // Each id gets a part suffix. Any part other than "sound" or "air" becomes an interior
            // area node.
            yield return part.Part switch
            {
                "sound" => new PreparedNode(
                    $"{element.Id}:sound",
                    Ambience(element.Name, s), meshTransform,
                    Bounds: bounds),
                "air" => new PreparedNode(
                    $"{element.Id}:air",
                    Fog(element.Name, s), box, Bounds: bounds),
                _ => new PreparedNode(
                    $"{element.Id}:interior",
                    InteriorArea(element.Name), meshTransform,
                    Bounds: bounds)
            };
        }
    }

    /// <summary>
    /// Resolves tone and reverb through Heard and links the preset as metadata parent only when one
    /// is named. Isolation goes out as the "amb_interior" parameter, ramped linearly over 1 on
    /// enter and exit. The settings are wrapped in a notifier on the sound-ambient channel.
    /// </summary>
    public static worldAmbientAreaNode Ambience(string name,
        InteriorSettings s)
    {
        var (tone, reverb) = Heard(s);
        var settings = new audioAmbientAreaSettings
        {
            MetadataParent = s.Preset.Length > 0
                ? (CName)s.Preset : CName.Empty,
            Priority = (CInt32)s.Priority,
            Reverb = (CName)reverb,
            GroupingSettings = new audioAmbientAreaGroupingSettings
            {
                GroupingVariant =
                    default(Enums.audioAmbientGroupingVariant),
                MaxDistance = 100,
                GroupingVerticallimit = 3
            },
            OuterDistance = 1
        };
        // With no resolved tone, no active event is added, and the area carries only reverb and
        // the parameter.
        if (tone.Length > 0)
        {
            settings.EventsOnActive.Add(new audioAudEventStruct
            { Event = (CName)tone });
        }
        settings.Parameters.Add(new audioAudParameter
        {
            Name = "amb_interior",
            Value = s.Isolation,
            EnterCurveType = Enums.audioESoundCurveType.Linear,
            EnterCurveTime = 1,
            ExitCurveType = Enums.audioESoundCurveType.Linear,
            ExitCurveTime = 1
        });
        var notifier = new audioAmbientAreaNotifier
        {
            Settings = new CHandle<audioAmbientAreaSettings>(
                settings),
            ObstructionChangeTime = 0.2f,
            RolloffOverride = 1,
            IsEnabled = true,
            IncludeChannels = Enums.TriggerChannel.TC_SoundAmbientArea
        };
        return new worldAmbientAreaNode
        {
            DebugName = name, IsVisibleInGame = true,
            Outline = new(SquareOutline()),
            Notifiers = { new(notifier) }
        };
    }

    /// <summary>
    /// Only FogDensity comes from the settings. Priority, absorption, streaming distance and
    /// channels are fixed.
    /// </summary>
    public static worldStaticFogVolumeNode Fog(string name,
        InteriorSettings s) => new()
    {
        DebugName = name, IsVisibleInGame = true,
        Priority = 8, Absolute = true,
        ApplyHeightFalloff = true,
        DensityFactor = s.FogDensity, Absorption = -1,
        StreamingDistance = 1000, AmbientScale = 1,
        EnvColorGroup = Enums.EEnvColorGroup.ECG_Default,
        LightChannels = Enums.rendLightChannel.LC_Channel1
    };

    /// <summary>
    /// The notifier listens on the player channel and marks the space as interior.
    /// </summary>
    public static worldInteriorAreaNode InteriorArea(string name) =>
        new()
        {
            DebugName = name, IsVisibleInGame = true,
            Outline = new(SquareOutline()),
            Notifiers = { new worldInteriorAreaNotifier
            {
                TreatAsInterior = true, IsEnabled = true,
                IncludeChannels = Enums.TriggerChannel.TC_Player
            } }
        };

    public static AreaShapeOutline SquareOutline() => Outline(
        new[]
        {
            new Vector3(-1, -1, 0), new Vector3(1, -1, 0),
            new Vector3(1, 1, 0), new Vector3(-1, 1, 0)
        }, 2);

    /// <summary>
    /// The check is written as !(height &gt; 0), so a NaN height is rejected along with zero and
    /// negatives. The buffer holds an int32 count, then 16 bytes per point, then the height as a
    /// float. Four points give 4 + 64 + 4 = 72 bytes.
    /// </summary>
    public static AreaShapeOutline Outline(
        IReadOnlyList<Vector3> points, float height)
    {
        if (points.Count < 3 || !(height > 0))
        {
            throw new InvalidDataException(
                "An area outline needs three points and a height.");
        }
        var buffer = new byte[4 + points.Count * 16 + 4];
        BinaryPrimitives.WriteInt32LittleEndian(buffer,
            points.Count);
        var outline = new AreaShapeOutline { Height = height };
        // Clearing first ensures the point list holds exactly the given points, in the same order
        // as the buffer.
        outline.Points.Clear();
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            int c = 4 + i * 16;
            BinaryPrimitives.WriteSingleLittleEndian(
                buffer.AsSpan(c), p.X);
            BinaryPrimitives.WriteSingleLittleEndian(
                buffer.AsSpan(c + 4), p.Y);
            BinaryPrimitives.WriteSingleLittleEndian(
                buffer.AsSpan(c + 8), p.Z);
            // Each point's fourth float is written as 1.
            BinaryPrimitives.WriteSingleLittleEndian(
                buffer.AsSpan(c + 12), 1);
            outline.Points.Add(new WolvenKit.RED4.Types.Vector3
            { X = p.X, Y = p.Y, Z = p.Z });
        }
        BinaryPrimitives.WriteSingleLittleEndian(
            buffer.AsSpan(4 + points.Count * 16), height);
        outline.Buffer = buffer;
        return outline;
    }
}
