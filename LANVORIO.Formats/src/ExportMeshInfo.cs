/*
 * Immutable record grouping a mesh reference with its view bounds, a fingerprint string and its
 * source archive, compared by value.
 */
using LANVORIO.Core;

namespace LANVORIO.Formats;

public sealed record ExportMeshInfo(
    MeshReference Reference,
    Bounds3 ViewBounds,
    string Fingerprint,
    string SourceArchive);
