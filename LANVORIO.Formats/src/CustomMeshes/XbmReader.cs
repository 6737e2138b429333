using BCnEncoder.Decoder;
using BCnEncoder.Shared;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Types;
using static WolvenKit.RED4.Types.Enums;

namespace LANVORIO.Formats.CustomMeshes;

/// <summary>
/// Decodes a <c>.xbm</c> back to pixels - the inverse of
/// <see cref="XbmWriter"/>: the CR2W envelope opens with the same reader the
/// game uses, the pixel data decompresses block-wise (BCnEncoder.NET, the
/// cooker's encoder - the two tables must agree), and the rows are flipped
/// back top to bottom.
/// </summary>
public static class XbmReader
{
    /// <summary>The texture's image, or <c>null</c> when the bytes hold no decodable bitmap.</summary>
    /// <param name="maximum">
    /// Largest side kept - the texture's top mipmaps above it are skipped.
    /// </param>
    public static RgbaImage? Decode(byte[] xbm, int maximum = 4096)
    {
        // Anything other than a bitmap at the root gives null.
        using var file = CustomCr2w.Read(xbm);
        return file.RootChunk is CBitmapTexture texture ? Decode(texture, maximum) : null;
    }

    public static RgbaImage? Decode(CBitmapTexture texture, int maximum = 4096)
    {
        // A bitmap with no PC render blob decodes to null.
        if (texture.RenderTextureResource.RenderResourceBlobPC.Chunk is not rendRenderTextureBlobPC resource)
            return null;

        var header = resource.Header;
        int width = header.SizeInfo.Width;
        int height = header.SizeInfo.Height;
        var levels = header.MipMapInfo.Count;
        if (width <= 0 || height <= 0 || levels == 0)
            return null;

        var level = 0;
        while (level + 1 < levels && Math.Max(width >> level, height >> level) > maximum) level++;
        var levelWidth = Math.Max(1, width >> level);
        var levelHeight = Math.Max(1, height >> level);
        var mip = header.MipMapInfo[level];
        // Single-slice textures (the common case) keep their mip data in the
        // primary deferred buffer; BC textures carry no header ahead of it.
        var blocks = resource.TextureData.Buffer.GetBytes().AsMemory((int)mip.Placement.Offset, (int)mip.Placement.Size);

        // Several compression modes share one block format; unknown modes throw rather than give
        // null, and TCM_None falls through to the uncompressed paths below.
        var format = texture.Setup.Compression.Value switch
        {
            ETextureCompression.TCM_DXTNoAlpha => (CompressionFormat?)CompressionFormat.Bc1,
            ETextureCompression.TCM_DXTAlpha or ETextureCompression.TCM_DXTAlphaLinear => CompressionFormat.Bc3,
            ETextureCompression.TCM_QualityR => CompressionFormat.Bc4,
            ETextureCompression.TCM_Normalmap or ETextureCompression.TCM_QualityRG or ETextureCompression.TCM_Max => CompressionFormat.Bc5,
            ETextureCompression.TCM_QualityColor => CompressionFormat.Bc7,
            ETextureCompression.TCM_None => null,
            _ => throw new NotSupportedException($"Texture compression not supported: {texture.Setup.Compression}")
        };

        var pixels = new byte[levelWidth * levelHeight * 4];
        if (format is { } bc)
        {
            var raw = new BcDecoder().DecodeRaw(new MemoryStream(blocks.ToArray()), levelWidth, levelHeight, bc);
            // Stops at whichever runs out first, the decoded pixels or the target buffer.
            for (var i = 0; i < raw.Length && i * 4 + 3 < pixels.Length; i++)
            {
                pixels[i * 4] = raw[i].r;
                // Single-channel BC4 holds gray in red; spread it over RGB.
                pixels[i * 4 + 1] = bc == CompressionFormat.Bc4 ? raw[i].r : raw[i].g;
                pixels[i * 4 + 2] = bc == CompressionFormat.Bc4 ? raw[i].r : raw[i].b;
                pixels[i * 4 + 3] = raw[i].a;
            }
        }
        else if (texture.Setup.RawFormat.Value == ETextureRawFormat.TRF_Grayscale)
        {
            // The matching non-BC channel format: one channel, openly stored.
            for (var i = 0; i < levelWidth * levelHeight; i++)
            {
                // One byte per pixel, copied to RGB at full opacity.
                pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = blocks.Span[i];
                pixels[i * 4 + 3] = 255;
            }
        }
        else
        {
            // Uncompressed colour is taken as RGBA, four bytes per pixel, exactly as laid out.
            blocks.Span[..pixels.Length].CopyTo(pixels);
        }

        // Undoes the writer's flip, returning rows top-down.
        return TextureFiles.FlipRows(new RgbaImage(levelWidth, levelHeight, pixels));
    }
}
