/*
 * Immutable records that describe a finished export: the manifest holds the project identity, game
 * and archive versions, source baselines, mesh dependencies, change counts, packaged files and
 * generated world, and the result pairs it with where it was written.
 */
using LANVORIO.Core;
using LANVORIO.Formats;

namespace LANVORIO.Export;

/// <summary>
/// Carries the manifest together with its output directory and manifest file path.
/// </summary>
public sealed record ExportResult(string Directory, string ManifestPath, ExportManifest Manifest);

/// <summary>
/// Record equality compares the array members by reference, so two manifests with identical array
/// contents are still unequal unless they share the same array instances.
/// </summary>
public sealed record ExportManifest(
    int SchemaVersion,
    Guid ProjectId,
    string ProjectName,
    DateTimeOffset CreatedUtc,
    string GameFileVersion,
    string GameProductVersion,
    string ArchiveProfile,
    string TargetArchiveXlVersion,
    string InstalledArchiveXlVersion,
    ResourceIdentity[] SourceBaselines,
    ExportMeshInfo[] MeshDependencies,
    int Transformed,
    int Deleted,
    int Added,
    PackageFile[] Files,
    PackedWorld GeneratedWorld,
    bool VerifiedInGame,
    string[] Limitations,
    // Road counts; default 0 keeps older construction sites valid.
    int Roads = 0,
    int RoadSegments = 0,
    int ReplacedRoadPieces = 0,
    // Template-model counts; default 0 keeps older construction sites valid.
    int Elements = 0,
    int ReplacedElements = 0,
    int Junctions = 0);
