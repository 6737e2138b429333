/*
 * Holds the mesh, sound and decal lists a package installs; None shares one empty instance, and
 * IsEmpty needs all three lists empty.
 */
#nullable disable warnings
using System;
using System.Collections.Generic;

namespace LANVORIO.Formats;

public sealed record PackageInstall(IReadOnlyList<string> Meshes, IReadOnlyList<string> Sounds)
{
    public static readonly PackageInstall None = new(Array.Empty<string>(), Array.Empty<string>());
    public IReadOnlyList<string> Decals { get; init; } = Array.Empty<string>();
    public bool IsEmpty => Meshes.Count == 0 && Sounds.Count == 0 && Decals.Count == 0;
}
