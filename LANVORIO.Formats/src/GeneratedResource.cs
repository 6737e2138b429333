/*
 * Immutable record pairing a resource path with the WolvenKit CR2W file object that goes with it.
 */
using WolvenKit.RED4.Archive.CR2W;

namespace LANVORIO.Formats;

public sealed record GeneratedResource(
    string Path,
    CR2WFile File);
