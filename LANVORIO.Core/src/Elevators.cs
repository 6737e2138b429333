using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>The settings of a sound in a cell.</summary>
public sealed record SoundSettings
{
    /// <summary>The sound, an asset of the library.</summary>
    public required string Sound { get; init; } = "";

    /// <summary>1.0 is the recording's own loudness.</summary>
    public float Volume { get; init; } = 1f;

    /// <summary>The distance of full volume; the cell is the reach.</summary>
    public float MinDistance { get; init; } = 1f;

    /// <summary>How it plays once triggered.</summary>
    public SoundPlayback Playback { get; init; } = SoundPlayback.Loop;

    /// <summary>Shortest pause between plays, seconds. Interval only.</summary>
    public float IntervalMin { get; init; } = 10f;

    /// <summary>Longest pause between plays, seconds. Interval only.</summary>
    public float IntervalMax { get; init; } = 30f;

    /// <summary>Whether a loop keeps its timing across plays. Only loops keep it.</summary>
    public bool Synced { get; init; }

    /// <summary>Checks the settings against the cell they are placed in.</summary>
    public SoundSettings Validated(float maxDistance)
    {
        if (!CustomMeshPaths.IsValidId(Sound))
            throw new InvalidDataException("A custom sound needs a sound of the library.");
        if (!float.IsFinite(Volume) || Volume < 0 || Volume > 1)
            throw new InvalidDataException("Sound volume must be between 0 and 1.");
        if (!float.IsFinite(maxDistance) || maxDistance > Open77Audio.MaxDistance)
            throw new InvalidDataException($"A custom sound is heard up to {Open77Audio.MaxDistance:0} m at most.");
        // A full-volume distance equal to the reach is rejected, leaving a non-zero fade range.
        if (!float.IsFinite(MinDistance) || MinDistance < 0 || MinDistance >= maxDistance)
            throw new InvalidDataException("The full-volume distance must be smaller than the reach.");
        // Interval bounds are checked only for interval playback; other modes keep whatever the
        // fields hold.
        if (Playback == SoundPlayback.Interval && (!float.IsFinite(IntervalMin) || !float.IsFinite(IntervalMax)
            || IntervalMin < 0 || IntervalMax < IntervalMin || IntervalMax > 3600))
            throw new InvalidDataException("Pauses between plays are 0 to 3,600 seconds, the shortest first.");
        // This runs after the interval check, which only compares against one defined value, so an
        // undefined playback still ends here.
        if (!Enum.IsDefined(Playback))
            throw new InvalidDataException("Unknown sound playback.");

        // Synced is cleared for any playback but Loop, so the returned record only claims syncing
        // where it applies.
        return this with { Synced = Synced && Playback == SoundPlayback.Loop };
    }
}

/// <summary>One stop, lowest first.</summary>
public sealed record ElevatorFloor(float Height, string Name)
{
    /// <summary>Whether the stop has a door.</summary>
    public bool Door { get; init; } = true;
}

/// <summary>An elevator the author placed.</summary>
public sealed record ElevatorDefinition(string Id, string Name, string Type, Vector3 Position, float Yaw,
    ImmutableArray<ElevatorFloor> Floors)
{
    /// <summary>At most this many stops.</summary>
    public const int MaxFloors = 40;

    /// <summary>The smallest height between two stops.</summary>
    public const float MinFloorGap = 2.5f;

    /// <summary>No authored shaft is higher than this.</summary>
    public const float MaxHeight = 600f;

    /// <summary>The cabin's own appearance; empty uses the type's.</summary>
    public string Appearance { get; init; } = "";

    /// <summary>Travel speed, metres per second.</summary>
    public float Speed { get; init; } = 3f;

    /// <summary>Where the cabin starts, the stop the player meets first.</summary>
    public int StartFloor { get; init; }

    /// <summary>Whether the panel is on the left.</summary>
    public bool PanelOnLeft { get; init; } = true;

    /// <summary>Whether the elevator has a shaft.</summary>
    public bool Shaft { get; init; } = true;

    /// <summary>The catalogue entry this places, falling back to the default.</summary>
    public ElevatorType TypeInfo => ElevatorTypes.Find(Type) ?? ElevatorTypes.Default;

    /// <summary>What the cabin draws: the author's view, or the type's.</summary>
    public string CabinAppearance => Appearance.Length > 0 ? Appearance : TypeInfo.DefaultAppearance;

    /// <summary>Checks the whole record and returns it with trimmed names and a normalized rotation.</summary>
    public ElevatorDefinition Validated()
    {
        if (string.IsNullOrWhiteSpace(Id) || !Id.StartsWith("l:", StringComparison.Ordinal)
            || Id.Length < 4)
            throw new InvalidDataException("An elevator needs an l: identity.");
        if (string.IsNullOrWhiteSpace(Name))
            throw new InvalidDataException("An elevator needs a name.");
        if (ElevatorTypes.Find(Type) == null)
            throw new InvalidDataException($"Unknown elevator type \"{Type}\".");
        if (!float.IsFinite(Position.X) || !float.IsFinite(Position.Y) || !float.IsFinite(Position.Z)
            || Position.Length() > 100_000f)
            throw new InvalidDataException("An elevator needs a finite world position.");
        if (!float.IsFinite(Yaw)) throw new InvalidDataException("Elevator rotation must be finite.");
        // A default ImmutableArray throws on Length, so IsDefault is tested first.
        if (Floors.IsDefault || Floors.Length < 2)
            throw new InvalidDataException("An elevator needs at least two floors.");
        if (Floors.Length > MaxFloors)
            throw new InvalidDataException($"An elevator serves {MaxFloors} floors at most.");

        for (int i = 0; i < Floors.Length; i++)
        {
            ElevatorFloor floor = Floors[i];
            if (!float.IsFinite(floor.Height) || Math.Abs(floor.Height) > MaxHeight)
                throw new InvalidDataException("Floor heights must be finite and within 600 m.");
            if (string.IsNullOrWhiteSpace(floor.Name) || floor.Name.Length > 40)
                throw new InvalidDataException("Each floor needs a name (40 characters at most).");
            // The small tolerance accepts gaps a float rounding puts just under 2.5 m; this check
            // also enforces lowest first, since a descending pair gives a negative gap.
            if (i > 0 && floor.Height - Floors[i - 1].Height < MinFloorGap - 0.001f)
                throw new InvalidDataException($"Floors must be at least {MinFloorGap:0.#} m apart, lowest first.");
        }

        if (!float.IsFinite(Speed) || Speed < 0.5f || Speed > 30f)
            throw new InvalidDataException("Elevator speed must be between 0.5 and 30 m/s.");
        if (StartFloor < 0 || StartFloor >= Floors.Length)
            throw new InvalidDataException("The starting floor must be one of the floors.");

        // Names are checked before trimming, so the 40-character limit counts surrounding spaces.
        return this with
        {
            Name = Name.Trim(),
            Floors = Floors.Select(f => f with { Name = f.Name.Trim() }).ToImmutableArray(),
            Yaw = Normalize(Yaw)
        };
    }

    private static float Normalize(float yaw)
    {
        yaw %= 360f;
        // The remainder keeps the sign of yaw, so the result is folded into (-180, 180]: 540
        // becomes 180 and -540 becomes 180 as well.
        return yaw <= -180f ? yaw + 360f : yaw > 180f ? yaw - 360f : yaw;
    }

    /// <summary>
    /// Orders the floors lowest first and moves the position to the lowest
    /// floor. The starting floor follows its floor rather than its slot: the
    /// player must stand where they stood.
    /// </summary>
    public ElevatorDefinition WithFloors(IReadOnlyList<ElevatorFloor> floors, int start, out int[] order)
    {
        (ElevatorFloor f, int i)[] numbered = floors.Select((f, i) => (f, i))
            .OrderBy(p => p.f.Height).ThenBy(p => p.i).ToArray();

        order = new int[floors.Count];
        // order maps each old index to its new slot, the inverse of the sort, so callers can carry
        // per-floor data across the reorder.
        for (int slot = 0; slot < numbered.Length; slot++) order[numbered[slot].i] = slot;

        float lowest = numbered.Length == 0 ? 0 : numbered[0].f.Height;
        // Heights become relative to the lowest stop, whose height moves into the position
        // instead; stops at 3, 6 and 9 become 0, 3 and 6 with the position raised by 3. Default
        // names are renamed by new slot, so a moved "Floor 2" matches where it now stands while a
        // custom name stays.
        ImmutableArray<ElevatorFloor> normalized = numbered.Select((p, i) => p.f with
        {
            Height = p.f.Height - lowest,
            Name = IsDefaultName(p.f.Name) ? DefaultFloorName(i) : p.f.Name
        }).ToImmutableArray();

        // A start outside the old list falls back to the lowest stop; otherwise it follows its
        // floor to the new slot, so a start of 2 that sorts to slot 0 becomes 0.
        int start2 = start >= 0 && start < order.Length ? order[start] : 0;
        return this with
        {
            Position = Position + new Vector3(0, 0, lowest),
            Floors = normalized,
            StartFloor = start2
        };
    }

    /// <summary>Keeps the start floor when it still exists.</summary>
    public ElevatorDefinition WithFloors(IReadOnlyList<ElevatorFloor> floors, int start = -1) =>
        WithFloors(floors, start < 0 ? Math.Min(StartFloor, floors.Count - 1) : start, out _);

    /// <summary>The default name of a stop: the ground floor, then "Floor 1", "Floor 2" and so on.</summary>
    public static string DefaultFloorName(int index) => index == 0 ? "Ground floor" : $"Floor {index}";

    /// <summary>Whether a name is one <see cref="DefaultFloorName"/> gives.</summary>
    public static bool IsDefaultName(string name)
    {
        if (name == "Ground floor")
            return true;
        // The round trip rejects forms that parse but differ from the generated text, such as
        // "Floor 01" or "Floor +1", so such names count as the author's own.
        return name.StartsWith("Floor ", StringComparison.Ordinal)
            && int.TryParse(name.AsSpan(6), out int number) && number > 0
            && name == $"Floor {number}";
    }
}
