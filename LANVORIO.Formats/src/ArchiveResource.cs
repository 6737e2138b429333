/*
 * Record tying a resource's hash and path to its archive and byte count.
 */
namespace LANVORIO.Formats;

public sealed record ArchiveResource(
    ulong Hash,
    string Path,
    string Archive,
    long Bytes);
