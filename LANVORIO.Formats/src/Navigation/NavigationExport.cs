/*
 * Holds an export's cooked files, its tile, removed and added counts, and skipped names.
 */
using LANVORIO.Formats.CustomMeshes;

namespace LANVORIO.Formats.Navigation;

public sealed record NavigationExport(
    IReadOnlyList<CookedFile> Files, int Tiles, int Removed, int Added,
    IReadOnlyList<string> Skipped);
