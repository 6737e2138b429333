/*
 * Builds a plain-text dump of one mesh resource in the archive, found by hash: it extracts the
 * entry, parses it as a CR2W file and writes one line per fact about the render blob, topology,
 * render chunks, terrain collision boxes, mesh flags, local materials and embedded textures or
 * masks. The method is an iterator, so lookup, parsing and every exception are deferred until the
 * caller first enumerates the result. All lines are gathered into a list before the first one is
 * yielded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex
{
    /// <summary>
    /// Throws FileNotFoundException for an unknown hash and InvalidDataException when the file does
    /// not read cleanly. Because of the iterator, these surface on the first MoveNext, not at the
    /// call.
    /// </summary>
    public IEnumerable<string> DescribeMesh(ulong meshHash)
    {
        var entry = EntryOrNull(meshHash) ?? throw new FileNotFoundException();
        using var stream = ExtractEntry(entry);
        using var reader = new CR2WReader(stream);

        // Both a read error code and a null file are treated as unreadable data.
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
        {
            throw new InvalidDataException();
        }

        using var cr2wFile = file;

        // A direct cast, so a root chunk that is not a CMesh fails with InvalidCastException
        // rather than yielding nothing.
        var mesh = (CMesh)file.RootChunk;
        var lines = new List<string>();

        // Without a render mesh blob, the header, topology, chunk, box and mesh-flags lines are
        // all skipped. Only material and embedded-file lines are produced.
        if (mesh.RenderResourceBlob?.Chunk is rendRenderMeshBlob renderMeshBlob)
        {
            var header = renderMeshBlob.Header;
            lines.Add(
                $"blob v{header.Version} processing {header.DataProcessing} lods [{string.Join(",", header.RenderLODs)}] chunks {header.RenderChunkInfos.Count} " +
                $"renderChunks bytes {header.RenderChunks.Count} topology {header.Topology.Count} topologyData {header.TopologyData.Count} " +
                $"topologyMeta {header.TopologyMetadata.Count} customData {header.CustomData.Count} vb {header.VertexBufferSize} " +
                $"ib {header.IndexBufferSize} @ {header.IndexBufferOffset} buffer {renderMeshBlob.RenderBuffer.Buffer.GetBytes().Length} lodLevels [{string.Join(",", mesh.LodLevelInfo)}] q scale ({header.QuantizationScale.X};{header.QuantizationScale.Y};{header.QuantizationScale.Z};{header.QuantizationScale.W}) offset ({header.QuantizationOffset.X};{header.QuantizationOffset.Y};{header.QuantizationOffset.Z};{header.QuantizationOffset.W})"
            );

            for (var topologyIndex = 0; topologyIndex < header.Topology.Count; topologyIndex++)
            {
                lines.Add(
                    $"  topology {topologyIndex}: data {header.Topology[topologyIndex].Data.Count} meta {header.Topology[topologyIndex].Metadata.Count} strides {header.Topology[topologyIndex].DataStride}/{header.Topology[topologyIndex].MetadataStride}"
                );
            }

            foreach (var chunk in header.RenderChunkInfos)
            {
                // Only the first vertex byte offset of each chunk is printed.
                lines.Add(
                    $"  chunk vertices {chunk.NumVertices} @ {chunk.ChunkVertices.ByteOffsets[0]} indices {chunk.NumIndices} @ {chunk.ChunkIndices.TeOffset} factory {chunk.VertexFactory} lodMask {chunk.LodMask} renderMask {chunk.RenderMask} base {chunk.BaseRenderMask} merged {chunk.MergedRenderMask} materialIds [{string.Join(",", chunk.MaterialId)}]"
                );
            }

            // Only terrain parameters contribute boxes; each collision boundary becomes one
            // min–max line rounded to one decimal.
            foreach (var parameter in mesh.Parameters.Select(static handle => handle.Chunk).OfType<meshMeshParamTerrain>()
                .SelectMany(static p => p.CollisionCooked.Collision.Boundaries))
            {
                lines.Add(
                    $"  box ({parameter.Min.X:F1};{parameter.Min.Y:F1};{parameter.Min.Z:F1})-({parameter.Max.X:F1};{parameter.Max.Y:F1};{parameter.Max.Z:F1})"
                );
            }

            // Parameter handles with no chunk are listed as "null" so the list keeps one entry per
            // handle.
            lines.Add(
                $"mesh flags: objectType {mesh.ObjectType} shadows {mesh.CastGlobalShadowsCachedInCook}/{mesh.CastLocalShadowsCachedInCook} rt {mesh.CastsRayTracedShadowsFromOriginalGeometry} parameters [{string.Join(",", mesh.Parameters.Select(static h => h.Chunk?.GetType().Name ?? "null"))}] area ({mesh.SurfaceAreaPerAxis.X:F0};{mesh.SurfaceAreaPerAxis.Y:F0};{mesh.SurfaceAreaPerAxis.Z:F0})"
            );
        }

        foreach (var material in mesh.PreloadLocalMaterialInstances.Select(static handle => handle.Chunk).OfType<CMaterialInstance>())
        {
            lines.Add($"material {material.BaseMaterial.DepotPath.GetResolvedText()}");
            foreach (var value in material.Values)
            {
                // A reference whose path does not resolve falls back to its hash as 16 hex digits,
                // so a hash of 255 prints as 0x00000000000000FF. Vector4 is spelled out with
                // semicolons, and any other value uses ToString, or "null".
                var text = value.Value switch
                {
                    IRedRef redRef =>
                        redRef.DepotPath.GetResolvedText() ?? $"0x{redRef.DepotPath.GetRedHash():X16}",
                    Vector4 vector4 => $"({vector4.X}; {vector4.Y}; {vector4.Z}; {vector4.W})",
                    _ => value.Value?.ToString() ?? "null",
                };
                lines.Add($"  {value.Key} = {text} [{value.Value?.GetType().Name}]");
            }
        }

        foreach (var embeddedFile in file.EmbeddedFiles)
        {
            lines.Add($"embedded {embeddedFile.FileName.GetResolvedText()} {embeddedFile.Content?.GetType().Name}");

            // Textures print size, format, mip and slice counts and data length. The continue
            // skips the mask check, and content matching neither branch gets only the embedded
            // line.
            if (embeddedFile.Content is CBitmapTexture texture &&
                texture.RenderTextureResource.RenderResourceBlobPC?.Chunk is rendRenderTextureBlobPC textureBlob)
            {
                lines.Add(
                    $"  {texture.Width}x{texture.Height} {texture.Setup.RawFormat} compression {texture.Setup.Compression} group {texture.Setup.Group} mips {textureBlob.Header.TextureInfo.MipCount} slices {textureBlob.Header.TextureInfo.SliceCount} bytes {textureBlob.TextureData.Buffer.GetBytes().Length} linear={!texture.Setup.IsGamma}"
                );
                continue;
            }

            if (embeddedFile.Content is Multilayer_Mask mask &&
                mask.RenderResourceBlob.RenderResourceBlobPC?.Chunk is rendRenderMultilayerMaskBlobPC maskBlob)
            {
                lines.Add(
                    $"  layers {maskBlob.Header.NumLayers} atlas {maskBlob.Header.AtlasWidth}x{maskBlob.Header.AtlasHeight} mask {maskBlob.Header.MaskWidth}x{maskBlob.Header.MaskHeight} lowres {maskBlob.Header.MaskWidthLow}x{maskBlob.Header.MaskHeightLow} tile {maskBlob.Header.MaskTileSize} flags {maskBlob.Header.Flags} atlas bytes {maskBlob.AtlasData.Buffer.GetBytes().Length} tiles bytes {maskBlob.TilesData.Buffer.GetBytes().Length}"
                );
            }
        }

        foreach (var line in lines)
        {
            // Stream, reader and file are disposed when enumeration ends or the enumerator is
            // disposed, not before the first line.
            yield return line;
        }
    }
}
