/*
 * Carries a terrain export's whole result as one immutable record, joining its produced files and
 * nodes with the deletions and summary.
 */
using LANVORIO.Core;
using LANVORIO.Formats.CustomMeshes;
using System.Collections.Generic;
using System.Numerics;
using WolvenKit.RED4.CR2W.Archive;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats.Terrain;

public sealed record TerrainExport(IReadOnlyList<CookedFile> Files, IReadOnlyList<PreparedNode> Nodes, IReadOnlyList<ExtraNodeDeletion> Deletions, TerrainExportSummary Summary);
