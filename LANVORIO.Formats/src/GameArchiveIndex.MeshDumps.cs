/*
 * Both iterator methods look up an archive entry by hash, extract it to a stream, parse it as CR2W
 * and cast the root chunk to CMesh, yielding readable text lines. DumpMesh reports the bounding
 * box, bones, the first appearances and submesh counts. DumpMaterials reports material buffer
 * sizes and how each material slot resolves. Because they are iterators, nothing runs, including
 * the lookup and its exceptions, until enumeration starts, and the stream, reader and parsed file
 * are disposed only when enumeration ends or the enumerator is disposed.
 */
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex : IDisposable
{
    private IEnumerable<string> DumpMesh(ulong meshHash)
    {
        // A missing entry throws FileNotFoundException here, on the first MoveNext rather than at
        // the call.
        var inArchive = EntryOrNull(meshHash) ?? throw new FileNotFoundException();
        using var memoryStream = ExtractEntry(inArchive, default(CancellationToken));
        using var reader = new CR2WReader(memoryStream);
        if (reader.ReadFile(out var cr2w) != EFileReadErrorCodes.NoError || cr2w is null)
            throw new InvalidDataException();
        using var cr2wFile = cr2w;

        // A root chunk that is not a CMesh makes this cast throw InvalidCastException.
        var mesh = (CMesh)cr2w.RootChunk;
        yield return $"bbox ({mesh.BoundingBox.Min.X:F2};{mesh.BoundingBox.Min.Y:F2};{mesh.BoundingBox.Min.Z:F2})-({mesh.BoundingBox.Max.X:F2};{mesh.BoundingBox.Max.Y:F2};{mesh.BoundingBox.Max.Z:F2}) bones {mesh.BoneNames.Count} rig {mesh.BoneRigMatrices.Count} vertexBlocks {mesh.BoneVertexEpsilons.Count}";

        for (var index0 = 0; index0 < mesh.BoneNames.Count; index0++)
        {
            // Bone names may outnumber rig matrices, so with 3 names and 2 matrices, bone 2 prints
            // "-".
            var rig = index0 < mesh.BoneRigMatrices.Count ? DescribeMatrix(mesh.BoneRigMatrices[index0]) : "-";
            yield return $"  bone {index0} {mesh.BoneNames[index0]} rig {rig}";
        }

        // Null chunks are skipped but still count toward the four taken.
        foreach (var handle in mesh.Appearances.Take(4))
        {
            var appearance = handle.Chunk;
            if (appearance is null)
                continue;
            yield return $"  appearance {appearance.Name}: {string.Join(", ", appearance.ChunkMaterials.Select(static name => name.GetResolvedText()))}";
        }

        // The submesh summary line appears only when the render blob is a rendRenderMeshBlob.
        if (mesh.RenderResourceBlob.Chunk is WolvenKit.RED4.Types.rendRenderMeshBlob blob)
        {
            var info = WolvenKit.Modkit.RED4.Tools.MeshTools.GetMeshesinfo(blob, mesh, string.Empty);
            yield return $"  submeshes {info.vertCounts.Length} verts [{string.Join(",", info.vertCounts)}] weights [{string.Join(",", info.weightCounts)}] lods [{string.Join(",", info.LODLvl)}]";
        }
    }

    private IEnumerable<string> DumpMaterials(ulong meshHash)
    {
        var inArchive = EntryOrNull(meshHash) ?? throw new FileNotFoundException();
        using var memoryStream = ExtractEntry(inArchive, default(CancellationToken));
        using var reader = new CR2WReader(memoryStream);
        // Unlike DumpMesh, a parse failure here ends the sequence empty instead of throwing.
        if (reader.ReadFile(out var cr2w) != EFileReadErrorCodes.NoError || cr2w is null)
            yield break;
        using var cr2wFile = cr2w;

        var mesh = (CMesh)cr2w.RootChunk;
        yield return $"buffers: localBuffer={mesh.LocalMaterialBuffer.Materials.Count} localInstances={mesh.LocalMaterialInstances.Count} preload={mesh.PreloadLocalMaterialInstances.Count} external={mesh.ExternalMaterials.Count} preloadExternal={mesh.PreloadExternalMaterials.Count}";
        yield return $"appearances: {string.Join(", ", mesh.Appearances.Select(static x => x.Chunk).OfType<meshMeshAppearance>().Select(static x => x.Name.GetResolvedText()))}";

        foreach (var slot in mesh.MaterialEntries)
        {
            var slotIndex = (ushort)slot.Index;
            if (slot.IsLocalInstance)
            {
                // The index is tried against three collections in order, and the first one long
                // enough wins: with 1 buffer material and 5 instances, index 2 resolves to
                // LocalMaterialInstances[2].
                IMaterial? local =
                    slotIndex < mesh.LocalMaterialBuffer.Materials.Count ? mesh.LocalMaterialBuffer.Materials[slotIndex] :
                    slotIndex < mesh.LocalMaterialInstances.Count ? mesh.LocalMaterialInstances[slotIndex].Chunk :
                    slotIndex < mesh.PreloadLocalMaterialInstances.Count ? mesh.PreloadLocalMaterialInstances[slotIndex].Chunk :
                    null;

                if (local is CMaterialInstance instance)
                {
                    yield return $"slot {slot.Name} local base={instance.BaseMaterial.DepotPath.GetResolvedText()}";
                    foreach (var kvp in instance.Values)
                        yield return $"    {kvp.Key} = {Format(kvp.Value)}";
                }
                else
                {
                    // A null result prints nothing after "local".
                    yield return $"slot {slot.Name} local {local?.GetType().Name}";
                }
            }
            else
            {
                // An out-of-range external index prints "?".
                yield return $"slot {slot.Name} external {(slotIndex < mesh.ExternalMaterials.Count ? mesh.ExternalMaterials[slotIndex].DepotPath.GetResolvedText() : "?")}";
            }
        }
    }
}
