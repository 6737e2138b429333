/*
 * Encodes an RGBA image as a game bitmap texture. Build checks the sides and picks a block format
 * and texture settings from the TextureKind. It flips the rows and encodes a mip chain with
 * BCnEncoder, then lays the levels end to end in one data buffer whose header records each level's
 * offset, size and row pitch. Write serializes that tree through CustomCr2w, and XbmReader reads
 * these placements back.
 */
using BCnEncoder.Encoder;
using BCnEncoder.Shared;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Types;
using static WolvenKit.RED4.Types.Enums;

namespace LANVORIO.Formats.CustomMeshes;

/// <summary>
/// Builds .xbm texture files: the game's own bitmap format, written as a CR2W
/// envelope (via <see cref="CustomCr2w"/>) around a <c>CBitmapTexture</c>.
/// </summary>
public static class XbmWriter
{
    /// <summary>
    /// One 8-bit RGBA image as an encoded .xbm. <paramref name="kind"/> is
    /// which channel encoding fits its content - see <see cref="TextureKind"/>.
    /// </summary>
    public static byte[] Write(RgbaImage image, TextureKind kind,
        CompressionQuality quality = CompressionQuality.Balanced) =>
        CustomCr2w.Write(Build(image, kind, quality));

    /// <summary>
    /// The exact resource tree <see cref="Write"/> envelopes, before it is
    /// enveloped.
    /// </summary>
    public static CBitmapTexture Build(RgbaImage image, TextureKind kind,
        CompressionQuality quality = CompressionQuality.Balanced)
    {
        // Block compression works on 4x4 blocks, so each side must divide by 4; sizes from
        // TextureFiles.Fit are powers of two of at least 4 and pass.
        if (image.Width % 4 != 0 || image.Height % 4 != 0)
            throw new ArgumentException("Texture sides must be multiples of 4.");
        // Any kind other than Color, ColorAlpha or Normal falls to single-channel BC4. blockSize
        // is the number of bytes per 4x4 block: 8 for BC1 and BC4, 16 for BC7 and BC5. Only the
        // colour kinds are marked as gamma.
        var (format, compression, group, gamma, blockSize) = kind switch
        {
            TextureKind.Color => (CompressionFormat.Bc1, ETextureCompression.TCM_DXTNoAlpha,
                GpuWrapApieTextureGroup.TEXG_Generic_Color, true, 8),
            TextureKind.ColorAlpha => (CompressionFormat.Bc7, ETextureCompression.TCM_QualityColor,
                GpuWrapApieTextureGroup.TEXG_Generic_Color, true, 16),
            TextureKind.Normal => (CompressionFormat.Bc5, ETextureCompression.TCM_Normalmap,
                GpuWrapApieTextureGroup.TEXG_Generic_Normal, false, 16),
            _ => (CompressionFormat.Bc4, ETextureCompression.TCM_QualityR,
                GpuWrapApieTextureGroup.TEXG_Generic_Grayscale, false, 8)
        };

        // Each entry of the encoder's result is one encoded level, largest first, matching the
        // width >> level sizes used below.
        var encoder = new BcEncoder(format) { OutputOptions = { GenerateMipMaps = true, MaxMipMapLevel = -1, Quality = quality } };
        // Written top to bottom as loaded, the image comes out upside down:
        // the game reads bitmap rows from its bottom.
        var mips = encoder.EncodeToRawBytes(TextureFiles.FlipRows(image).Pixels, image.Width, image.Height, PixelFormat.Rgba32);

        var resource = new rendRenderTextureBlobPC();
        var header = resource.Header;
        header.Version = 2;
        header.Flags = 1;
        header.SizeInfo.Width = (ushort)image.Width;
        header.SizeInfo.Height = (ushort)image.Height;
        header.SizeInfo.Depth = 1;
        header.TextureInfo.Type = GpuWrapApieTextureType.TEXTYPE_2D;
        header.TextureInfo.DataAlignment = 8;
        header.TextureInfo.MipCount = (byte)mips.Length;
        header.TextureInfo.SliceCount = 1;
        uint offset = 0;
        for (var level = 0; level < mips.Length; level++)
        {
            var width = Math.Max(1, image.Width >> level);
            // Row pitch is the number of bytes in one row of blocks: a 256-wide BC1 level has 64
            // blocks, and 64 * 8 = 512. Levels narrower than 4 still count as one block.
            var rowPitch = (uint)(Math.Max(1, (width + 3) / 4) * blockSize);
            header.MipMapInfo.Add(new rendRenderTextureBlobMipMapInfo
            {
                Layout = { RowPitch = rowPitch, SlicePitch = (uint)mips[level].Length },
                Placement = { Offset = offset, Size = (uint)mips[level].Length }
            });
            // Offsets accumulate so the levels sit back to back: an 8x8 BC1 image has level 0 as
            // 32 bytes at 0 and level 1 as 8 bytes at 32.
            offset += (uint)mips[level].Length;
        }
        header.TextureInfo.TextureDataSize = offset;
        // There is only one slice, so the slice size equals the whole data size.
        header.TextureInfo.SliceSize = offset;

        var data = new byte[offset];
        var at = 0;
        // Copies the levels in the same order the offsets were recorded, so each Placement points
        // at its own level.
        foreach (var mip in mips) { mip.CopyTo(data, at); at += mip.Length; }
        resource.TextureData = new SerializationDeferredDataBuffer(data);
        resource.TextureData.Buffer.Flags = 0x20000;

        return new CBitmapTexture
        {
            CookingPlatform = ECookingPlatform.PLATFORM_PC,
            Width = (uint)image.Width,
            Height = (uint)image.Height,
            Depth = 1,
            HistBiasMulCoef = new() { X = 1, Y = 1, Z = 1 },
            HistBiasAddCoef = new() { X = 0, Y = 0, Z = 0 },
            Setup =
            {
                Group = group,
                RawFormat = kind == TextureKind.Gray ? ETextureRawFormat.TRF_Grayscale : ETextureRawFormat.TRF_TrueColor,
                Compression = compression,
                IsGamma = gamma,
                IsStreamable = true,
                HasMipchain = mips.Length > 1,
                AllowTextureDowngrade = true
            },
            RenderTextureResource = { RenderResourceBlobPC = new(resource) }
        };
    }
}
