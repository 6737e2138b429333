/*
 * Picks which streaming sectors to load around a position and builds per-sector snapshots limited
 * to the placement ranges that a variant selection enables. Each Choose method queries a
 * SectorSpatialIndex with one of the Supports predicates and filters by squared distance. Each
 * then orders results by distance with the sector hash as a deterministic tie-break, removes
 * duplicate hashes and caps the count. Variant and OffByDefault both rely on EnabledRanges to
 * decide which ranges are visible. VariantSelection holds the user's choice with case-insensitive
 * names, and Nearby merges off-by-default content by name for display near a point.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>Sector streaming heuristics.</summary>
public static class NeighborhoodPolicy
{
    /// <summary>Entered sectors are retained beyond the request radius.</summary>
    public const float RetainFactor = 1.3f;

    /// <summary>Near-hide distance given to distant proxies when none in the sector defines one.</summary>
    public const float StandInHideFallback = 200f;

    /// <summary>
    /// Near streaming takes only level 0 and 1 sectors of the Base group; level 2 and above go
    /// through SupportsDistant.
    /// </summary>
    public static bool Supports(StreamingDescriptor d) => d.Sector.Resolved && d.HasValidBounds && !d.IsQuestDependent && d.BlockIndex.Group == "Base" && d.Level <= 1 && d.Category is "Exterior" or "Interior";

    public static ImmutableArray<StreamingDescriptor> Choose(SectorSpatialIndex spatial, Vector3 position, float radius, int maximum, IReadOnlySet<ulong>? keep = null)
    {
        // Squaring in double keeps large radii from overflowing float, and comparing squared
        // distances avoids a square root per candidate.
        double squaredRadius = (double)radius * radius;
        // A sector in keep passes regardless of distance, but only if the query returned it. When
        // keep is given the query widens to radius × RetainFactor, so with radius 100 a kept
        // sector at 120 stays while a new one at 120 is dropped.
        bool Near(StreamingDescriptor d) => keep is not null && keep.Contains(d.Sector.Hash)
            || SectorSpatialIndex.DistanceSquared(position, d.GameBounds) <= squaredRadius;
        // The key is squared distance to the bounds, which is 0 when the position is inside, plus
        // a thousandth of the squared distance to the centre. Several sectors containing the
        // position therefore rank by how close their centres are.
        var ordered = spatial.Query(position, keep is null ? radius : radius * RetainFactor, 2048, supports: Supports).Candidates
            .Where(Near)
            .OrderBy(d => SectorSpatialIndex.DistanceSquared(position, d.GameBounds)
                + (double)Vector3.DistanceSquared(position, d.GameBounds.Center) * 1e-3)
            .ThenBy(d => d.Sector.Hash)
            .ToArray();

        // Half of the slots go to the nearest level-0 sectors and half to the
        // nearest level-1 sectors; the rest are filled in distance order.
        var selected = ordered.Where(d => d.Level == 0).Take((maximum + 1) / 2)
            .Concat(ordered.Where(d => d.Level == 1).Take(maximum / 2))
            .DistinctBy(d => d.Sector.Hash)
            .ToList();
        // Fills slots left empty when one level has too few sectors. With maximum 5 the split is 3
        // level-0 and 2 level-1; if only one level-1 sector exists, the next nearest sector of
        // either level takes the free slot.
        foreach (var d in ordered)
        {
            if (selected.Count == maximum)
                break;
            // Skips sectors already taken by the level split, since selected holds no duplicate
            // hashes.
            if (selected.All(c => c.Sector.Hash != d.Sector.Hash))
                selected.Add(d);
        }
        // Concatenating the two level groups breaks distance order, so the list is sorted again.
        // Take keeps the cap even when the loop's equality check never trips, as with a negative
        // maximum.
        return selected.OrderBy(d => SectorSpatialIndex.DistanceSquared(position, d.GameBounds)
                + (double)Vector3.DistanceSquared(position, d.GameBounds.Center) * 1e-3)
            .ThenBy(d => d.Sector.Hash)
            .Take(maximum)
            .ToImmutableArray();
    }

    /// <summary>
    /// Distant streaming takes only exterior Base sectors of level 2 or higher.
    /// </summary>
    public static bool SupportsDistant(StreamingDescriptor d) => d.Sector.Resolved
        && d.HasValidBounds && !d.IsQuestDependent && d.BlockIndex.Group == "Base"
        && d.Level >= 2 && d.Category == "Exterior";

    /// <summary>
    /// The query returns at most twice maximum candidates, and never fewer than one. Results are
    /// ordered by lowest level first, then by distance to the bounds centre.
    /// </summary>
    public static ImmutableArray<StreamingDescriptor> ChooseDistant(
        SectorSpatialIndex spatial, Vector3 position, int maximum)
        => spatial.Query(position, 0, Math.Max(1, maximum * 2), supports: SupportsDistant)
            .Candidates
            .OrderBy(d => d.Level)
            .ThenBy(d => Vector3.DistanceSquared(position, d.GameBounds.Center))
            .ThenBy(d => d.Sector.Hash)
            .DistinctBy(d => d.Sector.Hash)
            .Take(maximum)
            .ToImmutableArray();

    /// <summary>
    /// Unlike Supports, any level and the EP1 group qualify here.
    /// </summary>
    public static bool SupportsRuntime(StreamingDescriptor d)
        => d.Sector.Resolved && d.HasValidBounds && !d.IsQuestDependent
            && d.BlockIndex.Group is "Base" or "EP1"
            && d.Category is "Exterior" or "Interior";

    public static ImmutableArray<StreamingDescriptor> ChooseRuntime(
        SectorSpatialIndex spatial, Vector3 position, float prefetch, int maximum,
        IReadOnlySet<ulong>? keep = null)
    {
        // A negative prefetch clamps the query span to 0; a kept set widens it by RetainFactor.
        float span = Math.Max(0, prefetch) * (keep is null ? 1f : RetainFactor);
        double squared = (double)prefetch * prefetch;
        var candidates = new List<(StreamingDescriptor Sector, double Distance)>();
        foreach (var d in spatial.Query(position, span, 100_000, supports: SupportsRuntime).Candidates)
        {
            double distance = SectorSpatialIndex.DistanceSquared(position, d.GameBounds);
            // A squared distance of exactly 0 means the position lies inside the bounds, and such
            // a sector is kept at any level.
            bool containsPlayer = distance == 0;
            // Outside the containing case, only level 0 and 1 sectors within prefetch, or already
            // in keep, are taken.
            bool near = d.Level <= 1 && (distance <= squared
                || keep is not null && keep.Contains(d.Sector.Hash));
            if (containsPlayer || near)
                candidates.Add((d, distance));
        }
        // Containing sectors sort first because false precedes true. A level-2 sector around the
        // player therefore comes before a level-0 sector 10 units away; after that, order is by
        // level, then distance.
        return candidates.OrderBy(c => c.Distance > 0).ThenBy(c => c.Sector.Level)
            .ThenBy(c => c.Distance).ThenBy(c => c.Sector.Sector.Hash)
            .Select(c => c.Sector).DistinctBy(d => d.Sector.Hash).Take(maximum)
            .ToImmutableArray();
    }

    public static ImmutableArray<StreamingDescriptor> ChooseArea(
        SectorSpatialIndex spatial, Vector3 centre, float radius, int maximum)
    {
        // A negative radius is treated as 0, which leaves only sectors whose bounds contain the
        // centre.
        radius = Math.Max(0, radius);
        double squared = (double)radius * radius;
        var candidates = new List<(StreamingDescriptor Sector, double Distance)>();
        foreach (var d in spatial.Query(
                centre, radius, 100_000, supports: SupportsRuntime)
            .Candidates)
        {
            double distance = SectorSpatialIndex.DistanceSquared(centre, d.GameBounds);
            if (distance <= squared)
                candidates.Add((d, distance));
        }
        // Unlike ChooseRuntime, distance outranks level here. A negative maximum yields an empty
        // result.
        return candidates.OrderBy(c => c.Distance).ThenBy(c => c.Sector.Level)
            .ThenBy(c => c.Sector.Sector.Hash).Select(c => c.Sector)
            .DistinctBy(d => d.Sector.Hash).Take(Math.Max(0, maximum))
            .ToImmutableArray();
    }

    /// <summary>Concrete variant shown by the default world.</summary>
    public static SectorSnapshot DefaultVariant(
        SectorSnapshot sector, StreamingDescriptor descriptor)
        => Variant(sector, descriptor, VariantSelection.Default);

    /// <summary>Inclusive source placement ranges shown by a variant request.</summary>
    private static HashSet<int> EnabledRanges(
        SectorSnapshot sector, StreamingDescriptor descriptor,
        VariantSelection selection)
    {
        // Range 0 is visible by default unless some variant claims it.
        var enabled = new HashSet<int>();
        if (!descriptor.Variants.Any(v => v.RangeIndex == 0))
            enabled.Add(0);
        // A negative PersistentRangeIndex means the sector has no persistent range.
        if (sector.PersistentRangeIndex >= 0)
            enabled.Add(sector.PersistentRangeIndex);
        // At least one range is assumed, so range 0 stays valid when RangeStarts is empty.
        // Variants pointing past the last range are ignored.
        uint possible = (uint)Math.Max(1, sector.RangeStarts.Length);
        foreach (var v in descriptor.Variants)
        {
            if (v.RangeIndex >= possible)
                continue;
            // An explicitly selected variant is shown whatever its default or its ancestors.
            if (selection.Shows(v.Name))
                enabled.Add((int)v.RangeIndex);
            else if (v.EnabledByDefault)
            {
                // A default-on variant counts only when every ancestor is also
                // on by default; a cycle in the parent chain disables it.
                var seen = new HashSet<uint> { v.Id };
                // A ParentId of 0 ends the chain at a root.
                uint parent = v.ParentId;
                bool root = true;
                while (parent != 0)
                {
                    // For example, variant 3 with parent 2, where 2 names 3 as its own parent: 3
                    // is already in seen, so variant 3 stays hidden.
                    if (!seen.Add(parent))
                    {
                        root = false;
                        break;
                    }
                    // Parents are looked up only among variants that share the child's NodeRef.
                    var p = descriptor.Variants.FirstOrDefault(
                        a => a.NodeRef == v.NodeRef && a.Id == parent);
                    if (p is null || !p.EnabledByDefault)
                    {
                        root = false;
                        break;
                    }
                    parent = p.ParentId;
                }
                if (root)
                    enabled.Add((int)v.RangeIndex);
            }
        }
        return enabled;
    }

    /// <summary>Concrete variant showing the ranges the selection enables.</summary>
    public static SectorSnapshot Variant(
        SectorSnapshot sector, StreamingDescriptor descriptor,
        VariantSelection selection)
    {
        var enabled = EnabledRanges(sector, descriptor, selection);
        // Ranges enabled beyond the default world: distant proxies in them
        // without a near-hide distance receive a stand-in one.
        var added = selection.SameAs(VariantSelection.Default)
            ? null
            : enabled.Except(EnabledRanges(sector, descriptor,
                    VariantSelection.Default)).ToHashSet();
        float standInHide = added is { Count: > 0 } ? StandInHideDistance(sector) : 0;
        var starts = sector.RangeStarts;
        // Maps a placement index to the last range whose start is at or below it, expecting
        // ascending starts. With starts [0, 10, 25], placement 12 gives 1, and an index below
        // every start gives 0.
        int Range(int placement)
        {
            int range = 0;
            for (int i = 0; i < starts.Length && starts[i] <= placement; i++)
                range = i;
            return range;
        }
        // Placements are filtered by their own RangeIndex, while collision actors below derive
        // their range from a placement index through Range.
        var variant = sector with
        {
            Placements = sector.Placements.Where(p => enabled.Contains(p.RangeIndex))
                .Select(p => standInHide > 0 && p.NearHideDistance <= 0
                    && added!.Contains(p.RangeIndex) && IsDistantProxy(p)
                    ? p with { NearHideDistance = standInHide } : p)
                .ToImmutableArray(),
        };
        // A default or empty actor array is passed through unchanged.
        variant = variant with { CollisionActors = sector.CollisionActors.IsDefaultOrEmpty
            ? sector.CollisionActors
            : sector.CollisionActors.Where(a => enabled.Contains(Range(
                a.PlacementIndex))).ToImmutableArray() };
        return variant;
    }

    /// <summary>Distant proxy meshes, excluding entity and road proxies.</summary>
    private static bool IsDistantProxy(SourcePlacement p)
        => p.Source.NodeType.EndsWith("ProxyMeshNode", StringComparison.Ordinal)
            && p.Source.NodeType is not ("worldEntityProxyMeshNode" or "worldRoadProxyMeshNode");

    /// <summary>Largest near-hide distance among the sector's distant proxies,
    /// or the fallback when none defines one.</summary>
    private static float StandInHideDistance(SectorSnapshot sector)
    {
        // Starting at 0 means non-positive near-hide distances never count. If proxies define 150
        // and 0, the result is 150; if none is positive, it is StandInHideFallback.
        float near = 0;
        foreach (var p in sector.Placements)
            if (IsDistantProxy(p))
                near = Math.Max(near, p.NearHideDistance);
        return near > 0 ? near : StandInHideFallback;
    }

    /// <summary>Variants whose ranges are off by default, with the bounds and
    /// object count of their placements.</summary>
    public static ImmutableArray<VariantContent> OffByDefault(
        SectorSnapshot sector, StreamingDescriptor descriptor)
    {
        // A sector with no variants reports nothing, even if some of its placements lie in
        // disabled ranges.
        if (descriptor.Variants.IsDefaultOrEmpty)
            return [];
        var enabled = EnabledRanges(sector, descriptor, VariantSelection.Default);
        // Boxes span placement positions only, not the extents of their meshes, and count the
        // placements in each disabled range.
        var boxes = new Dictionary<int, (Vector3 Min, Vector3 Max, int Objects)>();
        foreach (var p in sector.Placements)
        {
            if (enabled.Contains(p.RangeIndex))
                continue;
            var position = p.Transform.Position;
            boxes[p.RangeIndex] = boxes.TryGetValue(p.RangeIndex, out var box)
                ? (Vector3.Min(box.Min, position), Vector3.Max(box.Max, position),
                    box.Objects + 1)
                : (position, position, 1);
        }
        if (boxes.Count == 0)
            return [];
        // Variants sharing a range each report that range's box. Duplicates are removed by
        // case-insensitive name together with range index.
        return [.. descriptor.Variants
            .Where(v => boxes.ContainsKey((int)v.RangeIndex))
            .DistinctBy(v => (Name: v.Name.ToUpperInvariant(), v.RangeIndex))
            .Select(v =>
            {
                var box = boxes[(int)v.RangeIndex];
                return new VariantContent(v.Name, (int)v.RangeIndex,
                    new Bounds3(box.Min, box.Max), box.Objects);
            })];
    }

    public static IReadOnlyList<NearbyVariant> Nearby(
        IEnumerable<VariantContent> contents, Vector3 position, float radius)
    {
        // Contents sharing a name are merged: their objects are summed and
        // the nearest distance is kept.
        double limit = (double)radius * radius;
        // The surviving name keeps the spelling of the first content in its group. Ties in
        // distance are broken by case-insensitive name.
        return contents.Select(c => (Content: c,
                Distance: SectorSpatialIndex.DistanceSquared(position, c.Box)))
            .Where(c => c.Distance <= limit)
            .GroupBy(c => c.Content.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new NearbyVariant(g.First().Content.Name,
                g.Sum(c => c.Content.Objects),
                (float)Math.Sqrt(g.Min(c => c.Distance))))
            .OrderBy(v => v.Distance).ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

}

/// <summary>Variant names the user chose to show.
/// <paramref name="All"/> shows every variant; false means exactly the
/// named subset.</summary>
public sealed record VariantSelection(bool All, ImmutableHashSet<string> Names)
{
    /// <summary>
    /// Default shows no variant by name, so only ranges enabled by EnabledRanges' default rules
    /// appear.
    /// </summary>
    public static readonly VariantSelection Default = new(
        false, ImmutableHashSet.Create<string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Null names count as none, and blank names are dropped. Remaining names are trimmed and
    /// compared ignoring case.
    /// </summary>
    public static VariantSelection Of(bool all, IEnumerable<string> names)
        => new(all, ImmutableHashSet.CreateRange(
            StringComparer.OrdinalIgnoreCase,
            (names ?? []).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim())));

    /// <summary>
    /// Case handling follows the comparer of Names, which is case-insensitive for sets built by
    /// Default and Of.
    /// </summary>
    public bool Shows(string name) => All || Names.Contains(name);

    /// <summary>
    /// SetEquals uses this instance's comparer, so names differing only in case compare equal for
    /// sets from Default or Of.
    /// </summary>
    public bool SameAs(VariantSelection other)
        => All == other.All && Names.SetEquals(other.Names);
}
