/*
 * Immutable value record holding edit, delete and create counts plus a total for a traffic export.
 */
namespace LANVORIO.Formats.Traffic;

/// <summary>
/// Total is supplied by the caller, not computed from the other three counts.
/// </summary>
public sealed record TrafficExportSummary(int Edited, int Deleted, int Created, int Total);
