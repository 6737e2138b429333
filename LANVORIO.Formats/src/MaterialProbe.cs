/*
 * Immutable records describe a mesh's materials: appearances with chunk material names, and
 * indexed slots with a local flag, reference, base material and key, kind and text values.
 */
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.CR2W;
using WolvenKit.RED4.CR2W.JSON;

namespace LANVORIO.Formats;

public sealed record MeshMaterials(string Path, MeshAppearanceInfo[] Appearances, MaterialSlot[] Slots);

public sealed record MeshAppearanceInfo(string Name, string[] ChunkMaterials);

public sealed record MaterialSlot(int Index, string Name, bool Local, string Reference, string BaseMaterial, MaterialValue[] Values);

public sealed record MaterialValue(string Key, string Kind, string Text);
