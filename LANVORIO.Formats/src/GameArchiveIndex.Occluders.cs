/*
 * Pulls texture mips, material descriptions, occluder geometry and per-render-chunk details out of
 * CR2W resources held by the archive index. DescribeMaterials extracts and parses its entry
 * directly, while MeshOccluderOf, DumpOccluderMesh and ChunkSides go through WithResource.
 * ReadOccluderGeometry is the shared decoder behind OccluderAsMesh, MeshOccluderOf and
 * DumpOccluderMesh; it infers the vertex stride and index width from the buffers themselves.
 * MeshOccluderOf keeps one result per hash in _meshOccluders, null results included, so each mesh
 * is decoded at most once unless it throws an exception that is not caught.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using WolvenKit.Common.FNV1A;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Types;
using LANVORIO.Core;
using static WolvenKit.RED4.Types.Enums;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex : IDisposable
{
    // Copies the mips from the first one no larger than the maximum, each packed to tight rows; null where the
    // format or the layout is not one the decoders read.
    internal static TextureData? TextureMips(CBitmapTexture texture, int maximum)
    {
        // Only the PC blob carries the header and the raw texel bytes; any other chunk type gives
        // null.
        if (texture.RenderTextureResource.RenderResourceBlobPC.Chunk is not rendRenderTextureBlobPC blob)
            return null;

        rendRenderTextureBlobHeader header = blob.Header;
        int width = (ushort)header.SizeInfo.Width;
        int height = (ushort)header.SizeInfo.Height;
        int layers = header.MipMapInfo.Count;
        // A zero-sized texture, or one with no stored mip levels, has nothing to copy.
        if (width <= 0 || height <= 0 || layers == 0) return null;

        var compression = (ETextureCompression)texture.Setup.Compression;
        var rawFormat = (ETextureRawFormat)texture.Setup.RawFormat;
        // Uncompressed data is accepted only as grayscale or true colour; any other raw format,
        // and any compression not listed here, gives null.
        TextureEncoding? encoding = compression switch
        {
            ETextureCompression.TCM_None when rawFormat == ETextureRawFormat.TRF_Grayscale => TextureEncoding.Grayscale,
            ETextureCompression.TCM_None when rawFormat == ETextureRawFormat.TRF_TrueColor => TextureEncoding.Rgba,
            ETextureCompression.TCM_DXTNoAlpha => TextureEncoding.Dxt1,
            ETextureCompression.TCM_DXTAlpha or ETextureCompression.TCM_DXTAlphaLinear => TextureEncoding.Dxt5,
            ETextureCompression.TCM_QualityR => TextureEncoding.Bc4,
            ETextureCompression.TCM_Normalmap or ETextureCompression.TCM_QualityRG or ETextureCompression.TCM_Normals => TextureEncoding.Bc5,
            ETextureCompression.TCM_QualityColor => TextureEncoding.Bc7,
            _ => null,
        };
        if (encoding is not { } encoded) return null;

        // For block formats unitBytes is the size of one 4×4 block; for the two uncompressed
        // formats it is the size of one pixel.
        bool block = encoded is not (TextureEncoding.Grayscale or TextureEncoding.Rgba);
        int unitBytes = encoded switch
        {
            TextureEncoding.Dxt1 or TextureEncoding.Bc4 => 8,
            TextureEncoding.Grayscale => 1,
            TextureEncoding.Rgba => 4,
            _ => 16,
        };

        // skip counts mips dropped from the top, but never the last one. Example: 2048×1024 with
        // 12 levels and maximum 512 reaches skip 2, so the top mip is 512×256.
        int skip = 0;
        while (skip + 1 < layers && Math.Max(width >> skip, height >> skip) > maximum) skip++;
        // Stepping back to a mip whose sides are whole blocks.
        while (block && skip > 0 && ((width >> skip) % 4 != 0 || (height >> skip) % 4 != 0)) skip--;

        // Example: a 1000×1000 block texture with maximum 256 first stops at skip 2 (250), then
        // steps back to skip 1 because 250 % 4 is 2, giving 500×500.
        int topWidth = Math.Max(1, width >> skip), topHeight = Math.Max(1, height >> skip);
        // The step-back can end at skip 0, where the full size itself may not be a multiple of 4.
        if (block && (topWidth % 4 != 0 || topHeight % 4 != 0)) return null;

        // Every mip is addressed inside this single buffer by its placement offset.
        byte[] data = blob.TextureData.Buffer.GetBytes();

        var mips = new List<byte[]>();
        var rows = new List<int>();
        // Mips are taken from the chosen top one down to the smallest, in order.
        for (int i = skip; i < layers; i++)
        {
            int mipWidth = Math.Max(1, width >> i), mipHeight = Math.Max(1, height >> i);
            // Block mips round up to whole blocks. Example: a 2×2 BC7 mip is one row holding one
            // 16-byte block, and a 500-wide BC7 mip has 125 rows of 2000 bytes.
            int rowCount = block ? (mipHeight + 3) / 4 : mipHeight;
            int rowBytes = block ? ((mipWidth + 3) / 4) * unitBytes : mipWidth * unitBytes;

            rendRenderTextureBlobMipMapInfo level = header.MipMapInfo[i];
            var placement = level.Placement;
            var layout = level.Layout;
            // The offset is read as unsigned and then narrowed, so values above int.MaxValue turn
            // negative and fail the check below.
            int start = (int)(uint)placement.Offset;
            // The stride between source rows comes from RowPitch, given the stated pitch, the
            // tight row size, the row count and the stored size.
            int pitch = RowPitch((uint)layout.RowPitch, rowBytes, rowCount, (uint)placement.Size);
            // The end of the last row is computed in long to avoid overflow. A mip that does not
            // fit ends the loop, so the kept mips stay contiguous from the top.
            if (start < 0 || start + (long)(rowCount - 1) * pitch + rowBytes > data.Length) break;

            // Each row is copied on its own to drop any padding between source rows.
            var decoded = new byte[rowCount * rowBytes];
            for (int row = 0; row < rowCount; row++)
                data.AsSpan(start + row * pitch, rowBytes).CopyTo(decoded.AsSpan(row * rowBytes));
            mips.Add(decoded);
            // rows runs parallel to mips, holding each mip's tight row length.
            rows.Add(rowBytes);
        }
        // Reached when even the top mip fell outside the buffer.
        if (mips.Count == 0) return null;

        // sRGB only where the hardware format has an sRGB variant; single- and two-channel data stays linear.
        bool srgb = (bool)texture.Setup.IsGamma
                    && encoded is TextureEncoding.Rgba or TextureEncoding.Dxt1
                        or TextureEncoding.Dxt3 or TextureEncoding.Dxt5 or TextureEncoding.Bc7;
        return new TextureData(topWidth, topHeight, encoded, srgb, [.. mips], [.. rows]);
    }

    /// <summary>
    /// Throws FileNotFoundException for an unknown hash, InvalidDataException when parsing fails
    /// and NotSupportedException when the root is not a mesh.
    /// </summary>
    public MeshMaterials DescribeMaterials(ulong hash)
    {
        if (!_entries.TryGetValue(hash, out FileEntry? entry))
            throw new FileNotFoundException($"Unknown resource hash: {hash}");

        using MemoryStream stream = ExtractEntry(entry);
        using var reader = new CR2WReader(stream);
        if (reader.ReadFile(out CR2WFile? file, true) != EFileReadErrorCodes.NoError || file is null)
            throw new InvalidDataException("CR2W read failed.");
        // Disposes the parsed file when the method returns.
        using var _ = file;
        if (file.RootChunk is not CMesh mesh)
            throw new NotSupportedException("Not a mesh.");

        // Appearance handles whose chunk is not a meshMeshAppearance are skipped; each kept one
        // lists its chunk material names.
        MeshAppearanceInfo[] appearanceInfos = [.. mesh.Appearances
            .Select(static a => a.Chunk).OfType<meshMeshAppearance>()
            .Select(static a => new MeshAppearanceInfo(a.Name.ToString() ?? "", [.. a.ChunkMaterials.Select(static m => m.ToString() ?? "")]))];

        var slots = new List<MaterialSlot>();
        // One slot per material entry, and its index is the entry's position.
        for (int i = 0; i < mesh.MaterialEntries.Count; i++)
        {
            CMeshMaterialEntry materialEntry = mesh.MaterialEntries[i];
            string name = materialEntry.Name.ToString() ?? $"material {i}";
            int index = (ushort)materialEntry.Index;
            if ((bool)materialEntry.IsLocalInstance)
            {
                // The local index is tried against the material buffer, then the instances, then
                // the preload instances; the first list long enough wins. Example: index 2 with an
                // empty buffer and three instances resolves to LocalMaterialInstances[2].
                IMaterial? material =
                    index < mesh.LocalMaterialBuffer.Materials.Count ? mesh.LocalMaterialBuffer.Materials[index]
                    : index < mesh.LocalMaterialInstances.Count ? mesh.LocalMaterialInstances[index].Chunk
                    : index < mesh.PreloadLocalMaterialInstances.Count ? mesh.PreloadLocalMaterialInstances[index].Chunk
                    : null;
                slots.Add(Describe(i, name, true, null, material));
            }
            else
            {
                // The depot path text is used when it resolves, otherwise the numeric hash; an
                // index out of range gives a null reference.
                string? reference = index < mesh.ExternalMaterials.Count
                    ? mesh.ExternalMaterials[index].DepotPath.GetResolvedText()
                      ?? mesh.ExternalMaterials[index].DepotPath.GetRedHash().ToString()
                    : null;
                // External slots carry only the reference, with no template or values.
                slots.Add(new MaterialSlot(i, name, false, reference, null, []));
            }
        }

        return new MeshMaterials(entry.FileName, appearanceInfos, [.. slots]);
    }

    private static MaterialSlot Describe(int index, string name, bool local, string? reference, IMaterial? material)
    {
        // Any other material type is reported by its type name alone; a null material leaves the
        // template null too.
        if (material is not CMaterialInstance instance)
            return new MaterialSlot(index, name, local, reference, material?.GetType().Name, []);

        // The base material is shown as its path, or as its hash when the path does not resolve.
        string template = instance.BaseMaterial.DepotPath.GetResolvedText()
                          ?? instance.BaseMaterial.DepotPath.GetRedHash().ToString();
        // Each value keeps its key, its runtime type name (or "null") and its formatted text.
        MaterialValue[] values =
        [
            .. instance.Values.Select(static v => new MaterialValue(v.Key.ToString() ?? "", v.Value?.GetType().Name ?? "null", Format(v.Value))),
        ];
        return new MaterialSlot(index, name, local, reference, template, values);
    }

    // References as their depot path, colours, vectors, floats and names as their values; anything else as its
    // type name.
    private static string Format(IRedType? value) => value switch
    {
        null => "",
        IRedRef reference => reference.DepotPath.GetResolvedText() ?? reference.DepotPath.GetRedHash().ToString(),
        CColor c => $"rgba({c.Red},{c.Green},{c.Blue},{c.Alpha})",
        Vector4 v => $"({(float)v.X:0.###},{(float)v.Y:0.###},{(float)v.Z:0.###},{(float)v.W:0.###})",
        CFloat f => ((float)f).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        CName name => name.ToString() ?? "",
        _ => value.GetType().Name,
    };

    // Reads the first occluder among the mesh's parameters whose vertices and indices decode within its bounding
    // box; null if none does.
    internal static OccluderGeometry? ReadOccluderGeometry(CMesh mesh)
    {
        foreach (CHandle<meshMeshParameter> handle in mesh.Parameters)
        {
            meshMeshParameter? parameter = handle.Chunk;
            if (parameter is null) continue;
            Type type = parameter.GetType();
            // The property is looked up by name on the runtime type, so any parameter type
            // exposing OccluderResource is read and all others are skipped.
            object? occluder = type.GetProperty("OccluderResource")?.GetValue(parameter);
            if (occluder is null) continue;
            if (occluder.GetType().GetProperty("Chunk")?.GetValue(occluder) is not visOccluderMeshResource resource) continue;

            byte[] vertices = resource.Vertices.Buffer.GetBytes();
            byte[] indices = resource.Indices.Buffer.GetBytes();
            // 36 bytes is three 12-byte vertices and 6 bytes is three 16-bit indices, the least
            // that one triangle needs.
            if (vertices.Length < 36 || indices.Length < 6) continue;

            // The vertex stride is not stated: the first of 12 or 16 bytes whose positions all fall within the
            // bounding box is taken.
            var low = new Vector3(
                (float)resource.BoundingBox.Min.X, (float)resource.BoundingBox.Min.Y, (float)resource.BoundingBox.Min.Z);
            var high = new Vector3(
                (float)resource.BoundingBox.Max.X, (float)resource.BoundingBox.Max.Y, (float)resource.BoundingBox.Max.Z);

            Vector3[]? positions = null;
            // 12 is tried before 16, so data valid under both strides is read as 12. Example: 48
            // bytes gives four vertices at 12, or three at 16 if any of the four falls outside.
            foreach (int stride in (int[])[12, 16])
            {
                if (vertices.Length % stride != 0) continue;
                // The bytes are reinterpreted as floats in machine byte order; with a 16-byte
                // stride the fourth float of each vertex is ignored.
                Span<float> floats = MemoryMarshal.Cast<byte, float>(vertices.AsSpan());
                var found = new Vector3[vertices.Length / stride];
                bool inside = true;
                // A small tolerance that grows with the size of the box.
                float grace = 0.01f + (high - low).Length() * 0.001f;
                // The loop stops at the first position outside the box or not finite, and that
                // stride's result is then discarded.
                for (int i = 0; i < found.Length && inside; i++)
                {
                    // The offset counts floats, not bytes: vertex 3 at stride 16 starts at float
                    // 12.
                    int offset = i * stride / 4;
                    var position = new Vector3(floats[offset], floats[offset + 1], floats[offset + 2]);
                    inside = float.IsFinite(position.X) && float.IsFinite(position.Y) && float.IsFinite(position.Z)
                             && position.X >= low.X - grace && position.Y >= low.Y - grace && position.Z >= low.Z - grace
                             && position.X <= high.X + grace && position.Y <= high.Y + grace && position.Z <= high.Z + grace;
                    found[i] = position;
                }
                if (inside)
                {
                    positions = found;
                    break;
                }
            }
            if (positions is null) continue;

            // 16-bit indices are tried first and must form whole triangles that all refer to
            // existing vertices.
            uint[]? triangles = null;
            if (indices.Length % 2 == 0)
            {
                Span<ushort> halves = MemoryMarshal.Cast<byte, ushort>(indices.AsSpan());
                if (halves.Length % 3 == 0)
                {
                    triangles = new uint[halves.Length];
                    for (int i = 0; i < halves.Length; i++) triangles[i] = halves[i];
                }
                if (triangles is not null && triangles.Any(i => i >= (uint)positions.Length)) triangles = null;
            }
            // The 32-bit reading needs whole triangles of three 4-byte indices. Example: 24 bytes
            // is first four 16-bit triangles, then two 32-bit ones if any index was out of range.
            if (triangles is null && indices.Length % 12 == 0)
            {
                triangles = MemoryMarshal.Cast<byte, uint>(indices.AsSpan()).ToArray();
                if (triangles.Any(i => i >= (uint)positions.Length)) triangles = null;
            }
            // A parameter whose indices fit neither width falls through to the next parameter.
            if (triangles is null || triangles.Length < 3) continue;

            // The default occluder type is read by name too; it is empty when the property is
            // missing or null.
            string defaultType = type.GetProperty("DefaultOccluderType")?.GetValue(parameter)?.ToString() ?? "";
            // The raw byte counts are kept so DumpOccluderMesh can report them.
            return new OccluderGeometry(positions, triangles, (bool)resource.TwoSided, defaultType,
                vertices.Length, indices.Length);
        }
        return null;
    }

    // Builds a renderable mesh asset from a mesh's occluder geometry; null if it has none.
    private static MeshAsset? OccluderAsMesh(CMesh mesh, string path, string sourceHash, string archive, double milliseconds)
    {
        OccluderGeometry? geometry = ReadOccluderGeometry(mesh);
        if (geometry is null) return null;

        // Positions move to view axes before normals are computed, so the normals are in view
        // space as well.
        Vector3[] positions = geometry.Positions.Select(Coordinates.GameToView).ToArray();
        Vector3[] normals = RecalculateNormals(positions, geometry.Indices);
        var vertices = new MeshVertex[positions.Length];
        for (int i = 0; i < positions.Length; i++)
            vertices[i] = new MeshVertex(positions[i], SafeNormal(normals[i]));

        var part = new MeshPart("occluder", 1, vertices, geometry.Indices);
        // The part is validated before it feeds the bounds.
        part.Validate();
        List<MeshPart> parts = [part];
        return new MeshAsset(path, sourceHash, [.. parts], MeshBounds(parts), archive, milliseconds);
    }

    /// <summary>
    /// The factory gets this as its state argument so the lambda stays static; a null result is
    /// cached too, so a mesh without an occluder is not read again.
    /// </summary>
    public OccluderGeometry? MeshOccluderOf(ulong hash) => _meshOccluders.GetOrAdd(hash, static (h, self) =>
    {
        try
        {
            // Resources whose root is not a mesh give null.
            return self.WithResource(h, static file => file.RootChunk is CMesh mesh ? ReadOccluderGeometry(mesh) : null);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException
                                              or IOException or InvalidCastException)
        {
            return null; // a mesh with no reader of its own, or one whose archive is absent
        }
    }, this);

    public IEnumerable<string> DumpOccluderMesh(string path)
    {
        // The path is hashed with FNV-1a 64 to find the entry in the index.
        ulong hash = FNV1A64HashAlgorithm.HashString(path);
        var lines = new List<string>();
        try
        {
            WithResource(hash, file =>
            {
                if (file.RootChunk is not CMesh mesh) { lines.Add("not a mesh"); return (object?)null; }
                lines.Add("render buffer: " + (mesh.RenderResourceBlob?.Chunk is rendRenderMeshBlob ? "yes" : "none"));
                OccluderGeometry? geometry = ReadOccluderGeometry(mesh);
                if (geometry is null)
                {
                    lines.Add("no occluder among its parameters (or an unknown layout)");
                    return null;
                }
                // Bounds are in game axes, because these positions have not been converted to view
                // axes.
                var low = geometry.Positions.Aggregate(Vector3.Min);
                var high = geometry.Positions.Aggregate(Vector3.Max);
                lines.Add(FormattableString.Invariant($"occluder: {geometry.Positions.Length} vertices ({geometry.VertexBytes} bytes), {geometry.Indices.Length / 3} triangles ({geometry.IndexBytes} bytes), two-sided {geometry.TwoSided}, default type {geometry.DefaultType}"));
                lines.Add(FormattableString.Invariant($"  game axes: x {low.X:0.###}..{high.X:0.###}  y {low.Y:0.###}..{high.Y:0.###}  z {low.Z:0.###}..{high.Z:0.###}"));
                // Only the first eight positions are listed as a sample.
                foreach (Vector3 position in geometry.Positions.Take(8))
                    lines.Add(FormattableString.Invariant($"  ({position.X:0.###}, {position.Y:0.###}, {position.Z:0.###})"));
                return file;
            });
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException
                                              or IOException or InvalidCastException)
        {
            // Lines gathered before the failure are kept, and the error is appended after them.
            lines.Add("unreadable: " + exception.Message);
        }
        return lines;
    }

    // Reads the resource on every call; an empty list where it is not a mesh with a render buffer.
    public IReadOnlyList<ChunkSide> ChunkSides(ulong hash) => WithResource(hash, file =>
    {
        // Returning null here turns into an empty list through the ?? at the end.
        if (file.RootChunk is not CMesh mesh || mesh.RenderResourceBlob?.Chunk is not rendRenderMeshBlob blob)
            return null;
        // Chunk materials come from the first appearance only.
        CArray<CName>? materials =
            mesh.Appearances.Select(static a => a.Chunk).OfType<meshMeshAppearance>().FirstOrDefault()?.ChunkMaterials;
        var oneSided = ChunkOneSided(mesh, blob);

        var sides = new List<ChunkSide>();
        for (int i = 0; i < blob.Header.RenderChunkInfos.Count; i++)
        {
            rendChunk info = blob.Header.RenderChunkInfos[i];
            // Chunk i is paired with material i; a missing list or index gives an empty name.
            string material = materials is not null && i < materials.Count ? materials[i].ToString() ?? "" : "";
            string template = SlotTemplate(mesh, material);
            // The render mask is shown as the names of its EMeshChunkFlags, and the one-sided flag
            // is looked up by the same chunk index.
            sides.Add(new ChunkSide(i, (byte)info.LodMask, ((EMeshChunkFlags)info.RenderMask).ToString(), oneSided[i], material, template,
                AlphaNote(mesh, material, template)));
        }
        return sides;
    }) ?? [];
}
