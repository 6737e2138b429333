/*
 * Turns cooked game textures and standalone DDS images into RGBA8 pixel arrays and samples them,
 * and also holds the async entry points that pack generated or cooked files into an archive. Both
 * DecodeBitmap and DecodeDds pick the first mip level whose larger side fits the requested
 * maximum, cut that level's bytes out of the source, and pass them through Layout and
 * DecodePixels. The packing methods share the _worker semaphore, so at most one pack runs at a
 * time for each instance. The small static helpers below format matrices, count keys and convert
 * fixed-point or gamma values for diagnostics and shading.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SharpGLTF.IO;
using SharpGLTF.Schema2;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using WolvenKit.Common.DDS;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;
using LANVORIO.Core;
using LANVORIO.Formats.CustomMeshes;
using static CP77.Common.Image.BlockCompression;
using static WolvenKit.RED4.Types.Enums;
using Quaternion = System.Numerics.Quaternion;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex : IDisposable
{
	/// <summary>
	/// Returns null when the resource has no PC blob or reports no size or mips, and throws
	/// NotSupportedException for compression modes outside the switch.
	/// </summary>
	internal static (int Width, int Height, byte[] Pixels)? DecodeBitmap(CBitmapTexture texture, int maximum)
	{
		if (texture.RenderTextureResource.RenderResourceBlobPC.Chunk is not rendRenderTextureBlobPC pc)
		{
			return null;
		}

		var header = pc.Header;
		var width = (ushort)header.SizeInfo.Width;
		var height = (ushort)header.SizeInfo.Height;
		var mips = header.MipMapInfo.Count;
		if (width <= 0 || height <= 0 || mips == 0)
		{
			return null;
		}

		var compression = (ETextureCompression)texture.Setup.Compression;
		var raw = (ETextureRawFormat)texture.Setup.RawFormat;
		var dx = compression switch
		{
			ETextureCompression.TCM_None when raw == ETextureRawFormat.TRF_TrueColor => DXGI_FORMAT.DXGI_FORMAT_R8G8B8A8_UNORM,
			ETextureCompression.TCM_None when raw == ETextureRawFormat.TRF_Grayscale => DXGI_FORMAT.DXGI_FORMAT_R8_UNORM,
			ETextureCompression.TCM_None => throw new NotSupportedException($"Raw texture format {raw} is not supported."),
			ETextureCompression.TCM_DXTNoAlpha => DXGI_FORMAT.DXGI_FORMAT_BC1_UNORM,
			ETextureCompression.TCM_DXTAlpha or ETextureCompression.TCM_DXTAlphaLinear => DXGI_FORMAT.DXGI_FORMAT_BC3_UNORM,
			ETextureCompression.TCM_QualityR => DXGI_FORMAT.DXGI_FORMAT_BC4_UNORM,
			ETextureCompression.TCM_Normalmap or ETextureCompression.TCM_QualityRG or ETextureCompression.TCM_Normals => DXGI_FORMAT.DXGI_FORMAT_BC5_UNORM,
			ETextureCompression.TCM_QualityColor => DXGI_FORMAT.DXGI_FORMAT_BC7_UNORM,
			_ => throw new NotSupportedException($"Texture compression {compression} is not supported.")
		};

		// Steps down the chain until the larger side fits or the last mip is reached. For example,
		// 2048x1024 with maximum 512 stops at level 2, giving 512x256.
		var level = 0;
		while (level + 1 < mips && Math.Max(width >> level, height >> level) > maximum) level++;
		var levelWidth = Math.Max(1, width >> level);
		var levelHeight = Math.Max(1, height >> level);
		var mip = header.MipMapInfo[level];
		var source = pc.TextureData.Buffer.GetBytes();
		var (blocks, bytes) = Layout(dx);
		// Block formats count rows and columns in 4x4 blocks. Continuing the example, a BC7 level
		// of 512x256 gives 64 rows of 128 blocks × 16 bytes = 2048 bytes.
		var rows = blocks ? Math.Max(1, (levelHeight + 3) / 4) : levelHeight;
		var columns = blocks ? Math.Max(1, (levelWidth + 3) / 4) * bytes : levelWidth * bytes;
		// The stored rows may be padded, so the source stride comes from RowPitch, while the
		// payload is packed tightly at `columns` bytes per row.
		var pitch = RowPitch(mip.Layout.RowPitch, columns, rows, mip.Placement.Size);
		var payload = new byte[rows * columns];
		for (var row = 0; row < rows; row++)
		{
			source.AsSpan((int)(uint)mip.Placement.Offset + row * pitch, columns).CopyTo(payload.AsSpan(row * columns));
		}

		return (levelWidth, levelHeight, DecodePixels(dx, levelWidth, levelHeight, payload));
	}

	/// <summary>
	/// Returns null when the hash has no entry or the CR2W parse reports an error. The extracted
	/// stream, the reader and the parsed file are all disposed once `work` returns, so `work` must
	/// not keep references into the file.
	/// </summary>
	private T? WithResource<T>(ulong hash, Func<CR2WFile, T?> work) where T : class
	{
		var entry = EntryOrNull(hash);
		if (entry is null)
		{
			return null;
		}

		using var raw = ExtractEntry(entry);
		using var read = new CR2WReader(raw);
		if (read.ReadFile(out var file) != EFileReadErrorCodes.NoError || file is null)
		{
			return null;
		}

		using (file)
		{
			return work(file);
		}
	}

	/// <summary>Samples a bilinear value from the decoded mask.</summary>
	private static float Sample(MaskImage image, Vector2 uv)
	{
		// The half-pixel shift centres the samples on texels, and clamping to the edges means UVs
		// outside 0..1 repeat the border. For example, u = 0 gives x = -0.5, which clamps to 0.
		var x = Math.Clamp(uv.X * image.Width - 0.5f, 0, image.Width - 1);
		var y = Math.Clamp(uv.Y * image.Height - 0.5f, 0, image.Height - 1);
		var left = (int)x;
		var top = (int)y;
		var right = Math.Min(left + 1, image.Width - 1);
		var bottom = Math.Min(top + 1, image.Height - 1);
		var tx = x - left;
		var ty = y - top;
		var pixels = image.Values;
		var upper = pixels[top * image.Width + left] * (1 - tx) + pixels[top * image.Width + right] * tx;
		var lower = pixels[bottom * image.Width + left] * (1 - tx) + pixels[bottom * image.Width + right] * tx;
		// The blended value stays on the byte scale until this divide, so the result lies in 0..1.
		return (upper * (1 - ty) + lower * ty) / 255f;
	}

	/// <summary>Samples decoded linear color with wrap-around filtering, so the texture tiles.</summary>
	private static Vector3 Sample(LinearImage image, Vector2 uv)
	{
		// This double modulo keeps negative indices in range, so that -1 wraps to count - 1.
		static int Wrap(int value, int count) => (value % count + count) % count;

		// Only the fractional part of the UV is kept, so u = 1.25 and u = 0.25 land on the same
		// texel. Neighbours on the far edge wrap round, which makes the texture tile seamlessly.
		var x = (uv.X - MathF.Floor(uv.X)) * image.Width - 0.5f;
		var y = (uv.Y - MathF.Floor(uv.Y)) * image.Height - 0.5f;
		var left = (int)MathF.Floor(x);
		var top = (int)MathF.Floor(y);
		var tx = x - left;
		var ty = y - top;
		var x0 = Wrap(left, image.Width);
		var x1 = Wrap(left + 1, image.Width);
		var y0 = Wrap(top, image.Height);
		var y1 = Wrap(top + 1, image.Height);
		var pixels = image.Pixels;
		var upper = Vector3.Lerp(pixels[y0 * image.Width + x0], pixels[y0 * image.Width + x1], tx);
		var lower = Vector3.Lerp(pixels[y1 * image.Width + x0], pixels[y1 * image.Width + x1], tx);
		return Vector3.Lerp(upper, lower, ty);
	}

	internal static (int Width, int Height, byte[] Pixels) DecodeDds(byte[] dds, int maximum)
	{
		// Requires at least the 128-byte header and the expected magic value in the first four
		// bytes.
		if (dds.Length < 128 || BinaryPrimitives.ReadUInt32LittleEndian(dds) != 0x20534444)
		{
			throw new InvalidDataException("Not a DDS image.");
		}

		var height = BinaryPrimitives.ReadInt32LittleEndian(dds.AsSpan(12));
		var width = BinaryPrimitives.ReadInt32LittleEndian(dds.AsSpan(16));
		var mips = Math.Max(1, BinaryPrimitives.ReadInt32LittleEndian(dds.AsSpan(28)));
		var fourCc = BinaryPrimitives.ReadUInt32LittleEndian(dds.AsSpan(84));
		var bits = BinaryPrimitives.ReadInt32LittleEndian(dds.AsSpan(88));
		var offset = 128;
		DXGI_FORMAT dx;
		// This fourCC marks an extended header whose first field gives the DXGI format directly.
		// That header adds 20 bytes, so pixel data starts at 148 instead of 128.
		if (fourCc == 0x30315844)
		{
			dx = (DXGI_FORMAT)BinaryPrimitives.ReadUInt32LittleEndian(dds.AsSpan(128));
			offset = 148;
		}
		else
		{
			dx = fourCc switch
			{
				0x31545844 => DXGI_FORMAT.DXGI_FORMAT_BC1_UNORM,
				0x33545844 => DXGI_FORMAT.DXGI_FORMAT_BC2_UNORM,
				0x35545844 => DXGI_FORMAT.DXGI_FORMAT_BC3_UNORM,
				0x31495441 or 0x55344342 => DXGI_FORMAT.DXGI_FORMAT_BC4_UNORM,
				0x32495441 or 0x55354342 => DXGI_FORMAT.DXGI_FORMAT_BC5_UNORM,
				0 when bits == 8 => DXGI_FORMAT.DXGI_FORMAT_R8_UNORM,
				0 when bits == 32 => DXGI_FORMAT.DXGI_FORMAT_R8G8B8A8_UNORM,
				_ => throw new NotSupportedException($"DDS format {fourCc:x8} is not supported.")
			};
		}

		var (block, bytes) = Layout(dx);
		// Gives the byte size of one mip level, with block formats rounding up to whole 4x4
		// blocks. A 1024x1024 BC1 level takes 256×256×8 = 524288 bytes.
		int Size(int w, int h) => block ? Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * bytes : w * h * bytes;
		var sourceWidth = width;
		var sourceHeight = height;
		var level = 0;
		// Skips over whole levels by adding their sizes to the offset. With BC1 1024x1024 and
		// maximum 256, the loop skips 524288 + 131072 bytes and decodes the 256x256 level.
		while (level + 1 < mips && Math.Max(sourceWidth, sourceHeight) > maximum)
		{
			offset += Size(sourceWidth, sourceHeight);
			sourceWidth = Math.Max(1, sourceWidth / 2);
			sourceHeight = Math.Max(1, sourceHeight / 2);
			level++;
		}
		return (sourceWidth, sourceHeight, DecodePixels(dx, sourceWidth, sourceHeight, dds.AsSpan(offset, Size(sourceWidth, sourceHeight)).ToArray()));
	}

	/// <summary>
	/// The output is always 4 bytes per pixel in RGBA order, whatever the input format. `data` must
	/// hold at least the bytes for a w×h level of `format`.
	/// </summary>
	private static byte[] DecodePixels(DXGI_FORMAT format, int w, int h, byte[] data)
	{
		var (blocks, _) = Layout(format);
		var pixels = new byte[w * h * 4];
		if (blocks)
		{
			var type = format switch
			{
				DXGI_FORMAT.DXGI_FORMAT_BC1_TYPELESS or DXGI_FORMAT.DXGI_FORMAT_BC1_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC1_UNORM_SRGB => BlockCompressionType.BC1,
				DXGI_FORMAT.DXGI_FORMAT_BC2_TYPELESS or DXGI_FORMAT.DXGI_FORMAT_BC2_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC2_UNORM_SRGB => BlockCompressionType.BC2,
				DXGI_FORMAT.DXGI_FORMAT_BC3_TYPELESS or DXGI_FORMAT.DXGI_FORMAT_BC3_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC3_UNORM_SRGB => BlockCompressionType.BC3,
				DXGI_FORMAT.DXGI_FORMAT_BC4_TYPELESS or DXGI_FORMAT.DXGI_FORMAT_BC4_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC4_SNORM => BlockCompressionType.BC4,
				DXGI_FORMAT.DXGI_FORMAT_BC5_TYPELESS or DXGI_FORMAT.DXGI_FORMAT_BC5_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC5_SNORM => BlockCompressionType.BC5,
				DXGI_FORMAT.DXGI_FORMAT_BC6H_TYPELESS or DXGI_FORMAT.DXGI_FORMAT_BC6H_UF16 or DXGI_FORMAT.DXGI_FORMAT_BC6H_SF16 => BlockCompressionType.BC6H,
				DXGI_FORMAT.DXGI_FORMAT_BC7_TYPELESS or DXGI_FORMAT.DXGI_FORMAT_BC7_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC7_UNORM_SRGB => BlockCompressionType.BC7,
				_ => BlockCompressionType.RGBA
			};
			// The decoder works on whole blocks, so the target size is padded up to a multiple of
			// 4. A 6x3 level therefore decodes as 8x4, and only the top-left 6x3 is copied out.
			var bw = Math.Max(4, (w + 3) / 4 * 4);
			var bh = Math.Max(4, (h + 3) / 4 * 4);
			var decoded = Array.Empty<byte>();
			if (!CP77.Common.Image.BlockCompression.DecodeBC(data, ref decoded, (uint)bw, (uint)bh, type)) throw new InvalidDataException("Block decompression failed.");
			// The channel count per pixel is inferred from the decoded length. When there are
			// fewer than three channels, red is repeated into green and blue.
			var bytes = decoded.Length / (bw * bh);
			for (var y = 0; y < h; y++)
			{
				for (var x = 0; x < w; x++)
				{
					var s = (y * bw + x) * bytes;
					var d = (y * w + x) * 4;
					var r = decoded[s];
					var g = bytes > 1 ? decoded[s + 1] : r;
					var b = bytes > 2 ? decoded[s + 2] : r;
					pixels[d] = r;
					pixels[d + 1] = g;
					pixels[d + 2] = b;
					// Alpha is forced opaque on this path, so block formats lose any alpha they
					// carry.
					pixels[d + 3] = 255;
				}
			}
		}
		else if (format == DXGI_FORMAT.DXGI_FORMAT_R8_UNORM)
		{
			for (var i = 0; i < w * h; i++)
			{
				// Single-channel data is spread to grey RGB with opaque alpha.
				pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = data[i];
				pixels[i * 4 + 3] = 255;
			}
		}
		else if (format is DXGI_FORMAT.DXGI_FORMAT_B8G8R8A8_UNORM or DXGI_FORMAT.DXGI_FORMAT_B8G8R8A8_UNORM_SRGB)
		{
			for (var i = 0; i < w * h; i++)
			{
				// Swaps the red and blue bytes to turn BGRA into RGBA and keeps the source alpha.
				pixels[i * 4] = data[i * 4 + 2];
				pixels[i * 4 + 1] = data[i * 4 + 1];
				pixels[i * 4 + 2] = data[i * 4];
				pixels[i * 4 + 3] = data[i * 4 + 3];
			}
		}
		else data.AsSpan(0, pixels.Length).CopyTo(pixels);
		return pixels;
	}

	/// <summary>Returns block-compressed flags and bytes per block or pixel.</summary>
	private static (bool Blocks, int Bytes) Layout(DXGI_FORMAT format) => format switch
	{
		DXGI_FORMAT.DXGI_FORMAT_BC1_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC1_UNORM_SRGB or DXGI_FORMAT.DXGI_FORMAT_BC1_TYPELESS or
		DXGI_FORMAT.DXGI_FORMAT_BC4_TYPELESS or DXGI_FORMAT.DXGI_FORMAT_BC4_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC4_SNORM => (true, 8),
		DXGI_FORMAT.DXGI_FORMAT_BC2_TYPELESS or DXGI_FORMAT.DXGI_FORMAT_BC2_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC2_UNORM_SRGB or
		DXGI_FORMAT.DXGI_FORMAT_BC3_TYPELESS or DXGI_FORMAT.DXGI_FORMAT_BC3_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC3_UNORM_SRGB or
		DXGI_FORMAT.DXGI_FORMAT_BC5_TYPELESS or DXGI_FORMAT.DXGI_FORMAT_BC5_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC5_SNORM or
		DXGI_FORMAT.DXGI_FORMAT_BC7_TYPELESS or DXGI_FORMAT.DXGI_FORMAT_BC7_UNORM or DXGI_FORMAT.DXGI_FORMAT_BC7_UNORM_SRGB => (true, 16),
		DXGI_FORMAT.DXGI_FORMAT_R8_UNORM => (false, 1),
		DXGI_FORMAT.DXGI_FORMAT_R8G8B8A8_UNORM or DXGI_FORMAT.DXGI_FORMAT_R8G8B8A8_UNORM_SRGB or
		DXGI_FORMAT.DXGI_FORMAT_B8G8R8A8_UNORM or DXGI_FORMAT.DXGI_FORMAT_B8G8R8A8_UNORM_SRGB => (false, 4),
		_ => throw new NotSupportedException($"Texture format {format} is not supported.")
	};

	public IEnumerable<string> TerrainFiles(string folder)
	{
		// The prefix match ignores case, and extensions are grouped in lower case, so ".DDS" and
		// ".dds" are counted together.
		var groups = AllPaths()
			.Where(p => p.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
			.GroupBy(p => Path.GetExtension(p).ToLowerInvariant());
		foreach (var group in groups)
		{
			// Each yielded line gives an extension, its count, and its smallest and largest path
			// by default string ordering.
			yield return $"{group.Key}: {group.Count()} (first {group.Min()}, last {group.Max()})";
		}
	}

	public async Task<PackedWorld> PackFilesAsync(IReadOnlyCollection<CookedFile> files, string rawDirectory, string archivePath, CancellationToken cancellation = default)
	{
		// WaitAsync is called before the try block, so a cancelled wait throws without releasing a
		// slot it never took.
		await _worker.WaitAsync(cancellation);
		try
		{
			// Packs only the given cooked files, together with an empty generated world.
			return await Task.Run(() => WorldResourceWriter.Pack(GameDirectory, new GeneratedWorld("", Array.Empty<GeneratedResource>(), Array.Empty<AuthoredResourceLocation>()), rawDirectory, archivePath, cancellation, files), cancellation);
		}
		finally
		{
			_worker.Release();
		}
	}

	public async Task<PackedWorld> PackAuthoredWorldAsync(
		Guid project,
		IReadOnlyCollection<AuthoredPlacement> objects,
		IReadOnlyDictionary<ulong, ExportMeshInfo> meshes,
		string rawDirectory,
		string archivePath,
		CancellationToken cancellation = default,
		IReadOnlyCollection<AuthoredRoadSegment>? roads = null,
		IReadOnlyCollection<(AuthoredElement, worldNode, entEntityTemplate)>? elements = null,
		IReadOnlyCollection<AuthoredCollision>? collisions = null,
		IReadOnlyDictionary<string, worldNode>? objectTemplates = null,
		IReadOnlyCollection<CookedFile>? customFiles = null,
		IReadOnlyCollection<PreparedNode>? prepared = null,
		IReadOnlyCollection<GeneratedResource>? extraResources = null)
	{
		// Uses the same semaphore as PackFilesAsync, so building and packing never overlap with
		// another pack.
		await _worker.WaitAsync(cancellation);
		try
		{
			return await Task.Run(() =>
			{
				var world = WorldResourceWriter.Build(project, objects, meshes, roads, elements, collisions, objectTemplates, prepared, extraResources);
				try
				{
					return WorldResourceWriter.Pack(GameDirectory, world, rawDirectory, archivePath, cancellation, customFiles);
				}
				finally
				{
					// The generated CR2W files are disposed whether or not Pack succeeds, so
					// nothing in `world` may be used after this method returns.
					foreach (var resource in world.Resources)
					{
						resource.File.Dispose();
					}
				}
			}, cancellation);
		}
		finally
		{
			_worker.Release();
		}
	}

	/// <summary>
	/// Position is float.MaxValue on every axis, with identity rotation and unit scale.
	/// </summary>
	private static readonly PlacementTransform Unknown = new(new Vector3(float.MaxValue), Quaternion.Identity, Vector3.One);
	/// <summary>
	/// Matching ignores case.
	/// </summary>
	private static readonly HashSet<string> ColorStages = new(StringComparer.OrdinalIgnoreCase)
	{
		"renderstage_gbuffer_regular",
		"renderstage_late_gbuffer_regular",
		"renderstage_post_gbuffer",
		"renderstage_hair_gbuffer_solid",
		"renderstage_transparent",
		"renderstage_transparent_notxaa",
		"renderstage_transparent_background",
		"renderstage_transparent_notxaa_background",
		"renderstage_transparent_back_face",
		"renderstage_unlit",
		"renderstage_screenspace_vfx",
		"renderstage_composition_element",
	};
	/// <summary>
	/// A dark, almost neutral colour whose blue channel is slightly higher than the others.
	/// </summary>
	private static readonly Vector3 PlainAsphalt = new(0.06f, 0.06f, 0.062f);
	/// <summary>Template names that mark a mesh or object as not meant to be solid or visible.</summary>
	private static readonly string[] HiddenTemplates = new[]
	{
		"invisible", "blackwall", "silverhand", "cloak", "hud_",
		"gi_visible", "particles_", "fillable_fluid", "proxy_ad"
	};
	/// <summary>Template names that mark emissive accents that glow on their own.</summary>
	private static readonly string[] EmissiveTemplates = new[]
	{
		"neon_tubes", "signages", "parallaxscreen", "television_ad",
		"hologram", "neon_parallax", "diode_pavements", "animated_ceiling"
	};

	/// <summary>
	/// Writes every row of the matrix with two decimals. The W row shows all four components, the
	/// other rows three.
	/// </summary>
	internal static string M(CMatrix m) => $"X({m.X.X:F2};{m.X.Y:F2};{m.X.Z:F2}) Y({m.Y.X:F2};{m.Y.Y:F2};{m.Y.Z:F2}) Z({m.Z.X:F2};{m.Z.Y:F2};{m.Z.Z:F2}) W({m.W.X:F2};{m.W.Y:F2};{m.W.Z:F2};{m.W.W:F2})";

	/// <summary>
	/// Drops the W component.
	/// </summary>
	internal static Vector3 V(WolvenKit.RED4.Types.Vector4 v) => new((float)v.X, (float)v.Y, (float)v.Z);

	/// <summary>
	/// A missing key starts from 0, so the first Add stores 1.
	/// </summary>
	internal static void Add(Dictionary<string, int> d, string k) => d[k] = d.GetValueOrDefault(k) + 1;

	internal static string Top(Dictionary<string, int> d, int n) => string.Join(", ", d.OrderByDescending(e => e.Value).Take(n).Select(e => $"{(e.Key.Length == 0 ? "<none>" : e.Key)}={e.Value}"));

	/// <summary>
	/// Null gives 0. Otherwise Bits is divided by 131072, so Bits 65536 gives 0.5.
	/// </summary>
	internal static float F(FixedPoint? p) => p is null ? 0 : (int)p.Bits / 131072f;

	internal static string T(WolvenKit.RED4.Archive.CR2W.CR2WFile file)
	{
		// Takes ownership of the file and disposes it after reading the type name. A null
		// RootChunk throws.
		using var _ = file;
		return file.RootChunk!.GetType().Name;
	}

	/// <summary>
	/// Maps a byte to linear 0..1 through a 2.2 power curve. For example, 128 gives about 0.22.
	/// </summary>
	internal static float Gamma(byte b) => MathF.Pow(b / 255f, 2.2f);

	internal static string UvRange(IEnumerable<(float U, float V)>? values)
	{
		// The sequence is materialised once, so the four Min/Max passes do not enumerate the
		// source again. A null or empty input gives "none".
		var u = values?.ToList();
		if (u is null || u.Count == 0)
		{
			return "none";
		}

		return $"u {u.Min(v => v.U):0.###}..{u.Max(v => v.U):0.###} v {u.Min(v => v.V):0.###}..{u.Max(v => v.V):0.###}";
	}
}
