namespace LANVORIO.Core.Terrain;

/// <summary>A soft round dab: <c>Radius</c> units across, fading across the outer (1 − <c>Hardness</c>)
/// share.</summary>
public sealed record TerrainBrush(
    TerrainBrushKind Kind,
    float Radius = 8f,
    float Strength = 1f,
    float Hardness = 0.35f)
{
    /// <summary>Smallest and largest dab.  The large end exists for continent work: scale comes from a few
    /// huge strokes, detail from many small ones.</summary>
    public const float MinRadius = 0.5f;
    public const float MaxRadius = 256f;

    /// <summary>Paint tool: which material layer a stroke raises or erodes.  Zero is the base material the
    /// others are composited over.</summary>
    public int Layer { get; init; } = 2;

    /// <summary>Flatten tool: the height to level toward; null uses the brush's first sample, the classic
    /// "pick height" behaviour.</summary>
    public float? TargetHeight { get; init; } = null;

    /// <summary>Sculpt tool: noise feature size in units.</summary>
    public float NoiseScale { get; init; } = 32f;

    /// <summary>Sculpt tool: the noise pattern.</summary>
    public int Seed { get; init; } = 1;

    /// <summary>Paint tool: paint toward the lowest layer instead of the current material.</summary>
    public bool Erase { get; init; }

    /// <summary>Paint tool: the slope angle in degrees whose steepness the stroke is judged by — positive for
    /// cliffs (steeper than the angle), negative for flats (shallower), zero for no constraint.  This is the
    /// brush "parameter dictated by slope angle" for layers that are painted where they stand: cliffs get stone,
    /// meadows get grass.</summary>
    public float PaintSlope { get; init; }

    /// <summary>How strongly a patch with this slope takes paint: full away from the angle, rolling off across
    /// four degrees either side of it so a brush edge on a slope does not stair‑step.</summary>
    public float SlopeWeight(float slope)
    {
        // Zero disables the slope constraint and every slope takes full paint.
        if (PaintSlope == 0f)
            return 1f;
        var cliff = MathF.Abs(PaintSlope);
        // The ramp spans cliff − 4 to cliff + 4 degrees; with PaintSlope 30, a 26° slope gives 0,
        // 30° gives 0.5 and 34° gives 1.
        var t = Math.Clamp((slope - (cliff - 4f)) / 8f, 0f, 1f);
        t = t * t * (3f - 2f * t);
        // A negative angle inverts the ramp, so flats take paint and steep ground does not.
        return PaintSlope > 0f ? t : 1f - t;
    }

    /// <summary>Snap a height to a step, easing across the rim of each step over the last three tenths of
    /// it — terrace risers with flat treads.</summary>
    public static float Terraced(float height, float step)
    {
        // Only the top 0.3 of each step eases up to the next; with step 10, height 18.5 gives d =
        // 1.85, rise = 0.5 and a result of 15.
        var d = height / step;
        var floor = MathF.Floor(d);
        var rise = Math.Clamp((d - floor - 0.7f) / 0.3f, 0f, 1f);
        return (floor + rise * rise * (3f - 2f * rise)) * step;
    }

    /// <summary>The dab's weight in [0,1] at a centre distance, with a smooth roll‑off in the outer ring.</summary>
    public float Falloff(float distance)
    {
        if (distance >= Radius)
            return 0f;
        // Hardness is capped below 1 so the outer ring never has zero width and the division below
        // never divides by zero.
        var inner = Math.Clamp(Hardness, 0f, 0.99f) * Radius;
        if (distance <= inner)
            return 1f;
        var t = (distance - inner) / (Radius - inner);
        return 1f - t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Non-finite values fall back to the defaults and the rest are clamped, so a bad setting can
    /// never reach the sculpt and paint maths.
    /// </summary>
    public TerrainBrush Validated() => this with
    {
        Radius = Math.Clamp(float.IsFinite(Radius) ? Radius : 8f, MinRadius, MaxRadius),
        Strength = float.IsFinite(Strength) ? Math.Clamp(Strength, -500f, 500f) : 1f,
        Hardness = float.IsFinite(Hardness) ? Math.Clamp(Hardness, 0f, 1f) : 0.35f,
        NoiseScale = float.IsFinite(NoiseScale) ? Math.Clamp(NoiseScale, 1f, 2000f) : 32f,
        Layer = Math.Clamp(Layer, 0, 31),
        PaintSlope = float.IsFinite(PaintSlope) ? Math.Clamp(PaintSlope, -89f, 89f) : 0f
    };
}
