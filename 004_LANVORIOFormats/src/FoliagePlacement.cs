using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

using LANVORIO.Core;

/// <summary>One foliage placement: its sector, its transform, its foliage node, its stances,
/// and the buckets (batch, index) that hold its instances.</summary>
public sealed record FoliagePlacement(
    string SectorPath,
    int ExpectedNodes,
    int Placement,
    PlacementTransform Transform,
    worldFoliageNode Node,
    FoliageStance[] Stances,
    (int Batch, int Index)[] Buckets,
    ulong Resource);
