using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json.Serialization;

namespace LANVORIO.Core;

/// <summary>In-game lane identity plus the direction bit.</summary>
public readonly record struct TrafficLaneId(ulong Node, ushort Lane, ushort Sequence, bool Reversed)
{
    /// <summary>
    /// Flips only the direction bit, so the twin shares node, lane and sequence; calling it twice
    /// gives back the same id.
    /// </summary>
    public TrafficLaneId Twin() => this with { Reversed = !Reversed };
}

/// <param name="Lane">Key of the target lane, g:N or t:guid.</param>
public sealed record TrafficLink(string Lane)
{
    /// <summary>0..1 along the source lane.</summary>
    public float ExitPosition { get; init; }

    /// <summary>0..1 where a clothoid approach lands on the target.</summary>
    public float EntryPosition { get; init; }

    /// <summary>Relative turning probability.</summary>
    public byte Probability { get; init; } = 255;

    public bool Sharp { get; init; }
}

/// <summary>Whole lane with its outgoing and incoming links.</summary>
public sealed record TrafficLaneState(
    ImmutableArray<Vector3> Outline,
    float Width,
    byte MaxSpeed,
    TrafficLaneFlags Flags)
{
    /// <summary>
    /// Defaults to empty, but JSON or a with expression can still leave it default; Validated
    /// normalises that.
    /// </summary>
    public ImmutableArray<TrafficLink> Out { get; init; } = ImmutableArray<TrafficLink>.Empty;

    public ImmutableArray<string> In { get; init; } = ImmutableArray<string>.Empty;

    [JsonIgnore] public float Length => TrafficGeometry.Length(Outline);

    [JsonIgnore] public bool IsRoad => Flags.HasFlag(TrafficLaneFlags.Road);

    [JsonIgnore] public bool IsPavement => Flags.HasFlag(TrafficLaneFlags.Pavement);

    /// <exception cref="InvalidDataException">Invalid lanes would poison the whole save.</exception>
    public TrafficLaneState Validated()
    {
        // A default ImmutableArray throws on Length, so IsDefault is checked first.
        if (Outline.IsDefault || Outline.Length < 2)
            throw new InvalidDataException("A traffic lane needs at least two points.");

        foreach (var point in Outline)
            if (!float.IsFinite(point.X) || !float.IsFinite(point.Y) || !float.IsFinite(point.Z))
                throw new InvalidDataException("Traffic lane points must be finite.");

        // Checked after the finite test, so the length is a real number here; two identical points
        // fail this rule.
        if (Length < 0.05f) throw new InvalidDataException("A traffic lane must be at least 5 cm long.");
        // The IsFinite test is needed because NaN fails both comparisons and would otherwise pass
        // the range check.
        if (!float.IsFinite(Width) || Width is < 0.2f or > 40f)
            throw new InvalidDataException("Traffic lane width must be between 0.2 and 40 m.");

        if (MaxSpeed == 0) throw new InvalidDataException("A traffic lane needs a speed.");

        // Default link arrays become empty so later code can iterate without an IsDefault check.
        var outgoing = Out.IsDefault ? ImmutableArray<TrafficLink>.Empty : Out;
        var incoming = In.IsDefault ? ImmutableArray<string>.Empty : In;
        foreach (var link in outgoing)
            if (!TrafficKeys.IsValid(link.Lane)) throw new InvalidDataException("Invalid traffic link: " + link.Lane);
        foreach (var link in incoming)
            if (!TrafficKeys.IsValid(link)) throw new InvalidDataException("Invalid traffic link: " + link);

        // The returned copy always has non-default Out and In; the original record is left as it
        // was.
        return this with { Out = outgoing, In = incoming };
    }
}

/// <summary>
/// One lane change. Key g:N identifies an existing in-game lane, t:guid a new one;
/// Twin lets the twin lane be created or edited in the same transaction.
/// </summary>
public sealed record TrafficLaneEdit(string Key, TrafficLaneState State)
{
    public TrafficLaneId? Game { get; init; }
    public bool Deleted { get; init; }
    public string Name { get; init; } = "";
    public string? Twin { get; init; }

    [JsonIgnore] public bool IsCreated => TrafficKeys.IsCreated(Key);
}

public static class TrafficKeys
{
    /// <summary>
    /// Invariant culture keeps keys the same on every locale, so GameIndex can parse them back.
    /// </summary>
    public static string Game(int index) => "g:" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string NewLane() => "t:" + Guid.NewGuid().ToString("N");

    public static bool IsCreated(string key) => key.StartsWith("t:", StringComparison.Ordinal);

    /// <summary>The array index of a g: key, or -1 for any other key.</summary>
    public static int GameIndex(string key)
        => key.StartsWith("g:", StringComparison.Ordinal) && int.TryParse(key.AsSpan(2),
            System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var index)
            ? index : -1;

    /// <summary>
    /// A t: key needs at least one character after the prefix and at most 40 in all; "t:" plus a
    /// 32-character N-format guid is 34.
    /// </summary>
    public static bool IsValid(string? key)
        => key is not null && (GameIndex(key) >= 0
            || (IsCreated(key) && key.Length is > 2 and <= 40));
}
