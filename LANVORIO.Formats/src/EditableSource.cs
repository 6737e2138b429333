/*
 * Positional record bundling an editable mesh with its path, a fingerprint, a chunk count,
 * appearance names and surface part indices.
 */
using System.IO;
using LANVORIO.Core.MeshEditing;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

public sealed record EditableSource(
    EditableMesh Mesh,
    string Path,
    string Fingerprint,
    int ChunkCount,
    IReadOnlyList<string> Appearances,
    int[] SurfaceParts);
