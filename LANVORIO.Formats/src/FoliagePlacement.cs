using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

using LANVORIO.Core;

/// <summary>One foliage placement: its sector, its transform, its foliage node, its stances,
/// and the buckets (first stance, count) that hold its instances.</summary>
public sealed record FoliagePlacement(
    string SectorPath,
    int ExpectedNodes,
    int Placement,
    PlacementTransform Transform,
    worldFoliageNode Node,
    FoliageStance[] Stances,
    (int Index, int Count)[] Buckets,
    ulong Resource);
