/*
 * Bundles a junction plan with its cooked files, prepared nodes and authored collisions.
 */
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Formats.CustomMeshes;

namespace LANVORIO.Export;

public sealed record JunctionExportResult(
    JunctionPlan Plan,
    IReadOnlyList<CookedFile> Files,
    IReadOnlyList<PreparedNode> Nodes,
    IReadOnlyList<AuthoredCollision> Collisions);
