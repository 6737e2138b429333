using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json.Serialization;
using LANVORIO.Core.Terrain;

namespace LANVORIO.Core;

/// <summary>A mod-authored road: a named spline whose points carry elevation — over a
/// deck, under a bridge, or set in a trench. The road follows its points.
/// Campaign data: saved in projects and roundtripped through mods.</summary>
public sealed record RoadDefinition(
    string Id,
    string Name,
    MeshReference Template,
    ImmutableArray<Vector3> Points)
{
    public float Banking { get; init; }
    public string Surface { get; init; } = "";

    /// <summary>Objects in these kind stems are removed where the road runs (trimmed back with a
    /// margin so nothing floats in the tarmac). Empty means the road replaces nothing.</summary>
    public ImmutableArray<string> Replaces { get; init; } = [];

    /// <summary>Terrain the geometry warps: batter sides that let the surface leave the flat
    /// strip, then feather into the existing ground. Null means no ground fit.</summary>
    public RoadGround? Ground { get; init; }

    /// <summary>Built over the landscape: rebuilt when the terrain moves so it stays clear of the
    /// batter it sits on (bridges, elevated roads). Terrain-following road surfaces never ride it.</summary>
    public bool Overpass { get; init; }

    /// <summary>Cable mode — the template is a rope-style cable stretched along the points.</summary>
    [JsonIgnore]
    public bool IsCable => CableBending.IsCable(Template.Path);

    /// <summary>Surface roads join the terrain: neither overpasses nor cables do.</summary>
    [JsonIgnore]
    public bool Joins => !Overpass && !IsCable;

    /// <summary>Rejects structural corruption before anything initializes state from a road.</summary>
    /// <remarks>
    /// Validation throws InvalidDataException (never ArgumentException) because its caller is
    /// data deserialization, and the project loader's contract is one exception type for every
    /// campaign-file problem.
    /// </remarks>
    public RoadDefinition Validated()
    {
        // Ordinal comparison, so the prefix must be exactly lowercase "r:" with no culture rules
        // applied.
        if (string.IsNullOrWhiteSpace(Id) || !Id.StartsWith("r:", StringComparison.Ordinal))
            throw new System.IO.InvalidDataException("A road needs an r: identity.");

        // A zero hash counts as no mesh, even when a path is present.
        if (Template.Hash == 0 || string.IsNullOrWhiteSpace(Template.Path))
            throw new System.IO.InvalidDataException("A road needs a template mesh.");

        // IsDefault is checked first because reading Length on a default ImmutableArray throws.
        if (Points.IsDefault || Points.Length < 2)
            throw new System.IO.InvalidDataException("A road needs at least two points.");

        // Each coordinate must be finite, and the point must lie within 100 km of the origin.
        foreach (var point in Points)
            if (!float.IsFinite(point.X) || !float.IsFinite(point.Y) || !float.IsFinite(point.Z)
                || point.Length() > 100_000f)
                throw new System.IO.InvalidDataException("Road points must be finite world positions.");

        if (!float.IsFinite(Banking) || MathF.Abs(Banking) > 60f)
            throw new System.IO.InvalidDataException("Road banking must be within ±60°.");

        // A near-zero-length spline has no usable direction to orient from.
        if (RoadSpline.Length(RoadSpline.Sample(Points)) < 0.5f)
            throw new System.IO.InvalidDataException("A road must be at least 0.5 m long.");

        // A default Replaces becomes empty so callers can enumerate it without a guard. Ground
        // settings are clamped here rather than rejected.
        return this with
        {
            Replaces = Replaces.IsDefault ? [] : Replaces,
            Ground = Ground?.Validated(),
        };
    }
}

/// <summary>How a road warps the terrain: the ground under it is excavated into batter sides
/// and feathered back out across a margin.</summary>
public sealed record RoadGround(
    float Slope = 33f,
    float Margin = 1.5f,
    bool ClearPlants = true)
{
    /// <summary>
    /// Out-of-range values are clamped, not rejected. A non-finite value resets to its default,
    /// e.g. Slope NaN becomes 33 and Margin 45 becomes 30.
    /// </summary>
    public RoadGround Validated() => this with
    {
        Slope = float.IsFinite(Slope) ? Math.Clamp(Slope, 10f, 80f) : 33f,
        Margin = float.IsFinite(Margin) ? Math.Clamp(Margin, 0f, 30f) : 1.5f,
    };

    /// <summary>The warp extent for a placed road given its strip half-width: the strip, the
    /// batter, and the margin.</summary>
    public static TerrainShape? Of(RoadDefinition road, float halfWidth)
    {
        // !(halfWidth > 0) also rejects NaN, which a plain halfWidth <= 0 test would let through.
        if (road.Ground is not { } ground || road.IsCable || !(halfWidth > 0f)
            || road.Points.IsDefault || road.Points.Length < 2)
            return null;

        // The warp path is sampled at 1 m, coarser than the default 0.25 m step.
        return new TerrainShape(
            road.Id, RoadSpline.Sample(road.Points, 1f),
            halfWidth, ground.Slope, ground.Margin, ground.ClearPlants);
    }
}
