/*
 * Immutable value record for a packed resource: its path, a 64-bit hash, a Sha256 string and a
 * 64-bit byte count.
 */
namespace LANVORIO.Formats;

public sealed record PackedResource(
    string Path,
    ulong Hash,
    string Sha256,
    long Bytes);
