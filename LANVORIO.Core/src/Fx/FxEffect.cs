using System.Numerics;

namespace LANVORIO.Core.Fx;

/// <summary>
/// A whole effect: timed particle systems, sounds and lights along a timeline of the given length.
/// </summary>
public sealed class FxEffect
{
    public string Path { get; init; } = "";

    public float Length { get; init; } = 1f;

    /// <summary>
    /// Null means the effect has no loop span; otherwise the pair holds two bounds of the span.
    /// </summary>
    public (float Start, float End)? Loop { get; init; }

    public FxEffectParticles[] Particles { get; init; } = Array.Empty<FxEffectParticles>();

    public FxEffectSound[] Sounds { get; init; } = Array.Empty<FxEffectSound>();

    public FxEffectLight[] Lights { get; init; } = Array.Empty<FxEffectLight>();

    /// <summary>
    /// Skipped entries are recorded by name only and carry no timing or values.
    /// </summary>
    public string[] Skipped { get; init; } = Array.Empty<string>();
}

public sealed class FxEffectParticles
{
    public string System { get; init; } = "";

    /// <summary>What the entry is called where it is listed: its system's file name.</summary>
    public string Name => global::System.IO.Path.GetFileNameWithoutExtension(System);

    /// <summary>The particle system the entry plays, once the effect's reader has read it; null when
    /// it could not be read.</summary>
    public FxSystem? Particles { get; set; }

    /// <summary>
    /// Per-entry multipliers default to one so an unset curve leaves the system unchanged.
    /// </summary>
    public FxValue EmissionScale { get; init; } = FxValue.One;
    public FxValue Alpha { get; init; } = FxValue.One;
    public FxValue Size { get; init; } = FxValue.One;
    public FxValue Velocity { get; init; } = FxValue.One;

    public float Begin { get; init; }
    public float Duration { get; init; }
}

public sealed class FxEffectSound
{
    public string Event { get; init; } = "";
    public float Begin { get; init; }
}

public sealed class FxEffectLight
{
    public Vector3 Color { get; init; } = Vector3.One;
    public FxValue Radius { get; init; } = FxValue.One;
    public FxValue Intensity { get; init; } = FxValue.One;
    /// <summary>
    /// Ev defaults to zero unless set.
    /// </summary>
    public float Ev { get; init; }
    public Vector3 Offset { get; init; }
    public float Begin { get; init; }
    public float Duration { get; init; }
}
