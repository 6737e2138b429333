/*
 * Holds packed resources, authored resource locations and diagnostic strings as one immutable
 * record value.
 */
using LANVORIO.Core;
using WolvenKit.Modkit.RED4;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.CR2W;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

/// <summary>
/// Record equality compares these arrays by reference, so separate arrays with equal contents are
/// unequal.
/// </summary>
public sealed record PackedWorld(
    PackedResource[] Resources,
    AuthoredResourceLocation[] Objects,
    string[] Diagnostics);
