/*
 * Produces text diagnostics for an archive entry found by its hash. For a mesh, it extracts and
 * parses the resource, decodes the render buffer into parts, and yields one line per part with its
 * vertex count and coordinate ranges, plus normal and UV statistics. For any parsed entry, it can
 * instead dump the root object down to a given depth. Both methods are lazy iterators, so the
 * lookup, parsing and any exception happen only once enumeration starts, and the extracted streams
 * stay open until it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Numerics;
using Vector3 = System.Numerics.Vector3;
using System.Runtime.CompilerServices;
using WolvenKit.Common;
using WolvenKit.Modkit.RED4.GeneralStructs;
using WolvenKit.Modkit.RED4.Tools;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex : IDisposable
{
    private IEnumerable<string> LogMesh(ulong hash)
    {
        // A missing hash, or a file that is not a mesh with a render blob, yields one status line
        // instead of throwing.
        if (!this._entries.TryGetValue(hash, out FileEntry? entry))
        {
            yield return "not found";
            yield break;
        }

        using var stream = this.ExtractEntry(entry);
        using var reader = new CR2WReader(stream);
        if (reader.ReadFile(out CR2WFile? file) != EFileReadErrorCodes.NoError || file?.RootChunk is not CMesh mesh || mesh.RenderResourceBlob?.Chunk is not rendRenderMeshBlob blob)
        {
            yield return "unreadable";
            yield break;
        }

        var info = MeshTools.GetMeshesinfo(blob, mesh);
        using var raw = new MemoryStream(blob.RenderBuffer.Buffer.GetBytes());
        List<RawMeshContainer> parts = MeshTools.ContainRawMesh(raw, info, false);
        for (int part = 0; part < parts.Count; part++)
        {
            RawMeshContainer container = parts[part];
            // Parts without positions are skipped because Min and Max throw on an empty sequence;
            // the normals check below guards the same way.
            if (container.positions is not { Length: > 0 } positions)
            {
                continue;
            }
            yield return $"part {part} '{container.name}' lod {container.lod}: {positions.Length} vertices, x {positions.Min(v => v.X):0.##}..{positions.Max(v => v.X):0.##} y {positions.Min(v => v.Y):0.##}..{positions.Max(v => v.Y):0.##} z {positions.Min(v => v.Z):0.##}..{positions.Max(v => v.Z):0.##}";
            if (container.normals is { Length: > 0 })
            {
                yield return $"   normal y {container.normals.Min(n => n.Y):0.##}..{container.normals.Max(n => n.Y):0.##} (mean {container.normals.Average(n => n.Y):0.##})";
                static int countWhere(RawMeshContainer c, Func<Vector3, bool> pred) => c.normals!.Count(pred);
                // A normal counts toward an axis when that component passes ±0.6, and Z is
                // reported as up; for example (0.5, 0.5, 0.7) counts only toward up, while (0.5,
                // 0.5, 0.5) counts toward none.
                yield return $"   facing (game axes): +X {countWhere(container, n => n.X > 0.6f)}, -X {countWhere(container, n => n.X < -0.6f)}, +Y {countWhere(container, n => n.Y > 0.6f)}, -Y {countWhere(container, n => n.Y < -0.6f)}, up {countWhere(container, n => n.Z > 0.6f)}, down {countWhere(container, n => n.Z < -0.6f)} of {container.normals.Length}";
            }
            yield return "   uv0 " + Summarize(container.texCoords0?.Select(uv => (uv.X, uv.Y)));
            yield return "   uv1 " + Summarize(container.texCoords1?.Select(uv => (uv.X, uv.Y)));
        }
    }

    private IEnumerable<string> ExtractorTypes(ulong hash, int depth)
    {
        FileEntry? entry = this.EntryOrNull(hash);
        if (entry is null)
        {
            // Unlike LogMesh, a missing or unparsable entry throws here, and because this is an
            // iterator the exception surfaces on the first MoveNext rather than at the call.
            throw new FileNotFoundException();
        }

        using var stream = this.ExtractEntry(entry);
        using var reader = new CR2WReader(stream);
        if (reader.ReadFile(out CR2WFile? file) != EFileReadErrorCodes.NoError || file is null)
        {
            throw new InvalidDataException();
        }
        using CR2WFile document = file;
        var lines = new List<string>();
        // The fresh collection passed in compares its entries by reference identity rather than by
        // value equality.
        GameArchiveIndex.Dump(file.RootChunk, "", depth, lines, new(ReferenceEqualityComparer.Instance));
        foreach (string line in lines)
        {
            yield return line;
        }
    }
}
