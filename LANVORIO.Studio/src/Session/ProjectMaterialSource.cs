using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Formats.CustomMeshes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LANVORIO.Studio.Session;

/// <summary>
/// Serves project replacement meshes (and their textures) to the viewport,
/// passing everything else through to the inner material source.
/// </summary>
internal sealed class ProjectMaterialSource(
	IMaterialSource inner,
	LANVORIO.Formats.GameArchiveIndex index,
	Func<ulong, IReadOnlyDictionary<string, string[]>?>? partSlots = null) : IMaterialSource
{
	readonly ConcurrentDictionary<ulong, Dressing> _dressings = new();
	readonly ConcurrentDictionary<ulong, OwnTexture> _textures = new();

	/// <summary>
	/// This replaces any earlier dressing for the key.
	/// </summary>
	public void Dress(ulong key, Dressing dressing) => _dressings[key] = dressing;

	public void Undress(ulong key) => _dressings.TryRemove(key, out _);

	/// <summary>
	/// Key for a project texture: the hash of the file and the code, under an .xbm name.
	/// </summary>
	public string Texture(string file, string code,
		Func<RgbaImage, RgbaImage> prepare, bool srgb)
	{
		// The file hash keeps equal codes from different files apart, and the same file and code
		// overwrite the earlier registration. ReadTextureAsync looks up the hash of this returned
		// name.
		var key = $"lanvorio\\preview\\{CustomMeshInfo.Fnv1a64(file):x16}\\{code}.xbm";
		_textures[CustomMeshInfo.Fnv1a64(key)] = new OwnTexture(file, prepare, srgb);
		return key;
	}

	public async Task<MeshSurface?> ReadSurfaceAsync(ulong mesh, CancellationToken cancellation)
	{
		// Surfaces of unrelated meshes pass through untouched.
		if (!_dressings.TryGetValue(mesh, out var dressing))
			return await inner.ReadSurfaceAsync(mesh, cancellation).ConfigureAwait(false);
		var asset = dressing.Custom;
		// Without a custom asset, the base mesh's stock surface is reused.
		var basis = asset is null
			? await inner.ReadSurfaceAsync(dressing.Base, cancellation).ConfigureAwait(false)
			: CustomSurface(dressing.Base, asset);
		if (basis is null) return null;
		// Each part's appearance names its slot; a replacement asset brings its own
		// material map instead, and a slot it leaves unmapped keeps the stock material.
		var slots = await Task.Run(
			() => partSlots?.Invoke(dressing.Base) ?? index.PartSlots(dressing.Base), cancellation)
			.ConfigureAwait(false);
		// Without slot data, only the mesh id changes.
		if (slots is null) return basis with { Mesh = mesh };
		var appearances = new Dictionary<string, SurfaceMaterial[]>(StringComparer.Ordinal);
		foreach (var (name, materials) in basis.Appearances)
		{
			// Lookup order is the appearance's own map, then "default", then any map.
			var map = slots.GetValueOrDefault(name) ?? slots.GetValueOrDefault("default") ?? slots.Values.FirstOrDefault();
			// A map whose length differs from the materials is ignored. A slot name the dressing
			// does not cover keeps its material.
			appearances[name] = map is null || map.Length != materials.Length ? materials
				: [.. materials.Select((material, k)
					=> dressing.Slots.TryGetValue(map[k], out var replacement) ? replacement : material)];
		}
		// The surface is reported under the dressed key, not the base mesh.
		return basis with { Mesh = mesh, Appearances = appearances };
	}

	// Reuse the replacement's own submeshes and UVs when present; a part without UVs
	// gets none, and every slot starts empty.
	static MeshSurface CustomSurface(ulong hash, MeshAsset asset) => new(hash,
		[.. asset.Parts.Select(p => p.Uv is { Length: > 0 } uv ? uv : null)],
		[.. asset.Parts.Select(p => p.Vertices.Length)],
		new Dictionary<string, SurfaceMaterial[]> { ["default"] = new SurfaceMaterial[asset.Parts.Length] });

	public Task<TextureData?> ReadTextureAsync(ulong texture, int maximumSize, CancellationToken cancellation)
	{
		if (!_textures.TryGetValue(texture, out var own))
			return inner.ReadTextureAsync(texture, maximumSize, cancellation);
		// The token only prevents a run that has not started yet.
		return Task.Run<TextureData?>(() =>
		{
			try
			{
				var image = TextureFiles.Fit(TextureFiles.Load(own.File),
					Math.Clamp(maximumSize, 16, 2048));
				// Prepare runs on the fitted image, so every mip level reflects its output.
				return Mips(own.Prepare(image), own.Srgb);
			}
			catch (Exception error) when (error is IOException or InvalidDataException
				or ArgumentException or UnauthorizedAccessException or NotSupportedException)
			{ return null; }
		}, cancellation);
	}

	public Task<DecalMaterial?> ReadDecalAsync(ulong material, CancellationToken cancellation)
		=> inner.ReadDecalAsync(material, cancellation);

	public Task<MaskData?> ReadMaskAsync(ulong mask, int maximumSize, CancellationToken cancellation)
		=> inner.ReadMaskAsync(mask, maximumSize, cancellation);

	// Box filter, one level at a time down to a single texel.
	static TextureData Mips(RgbaImage image, bool srgb)
	{
		var pixels = new List<byte[]> { image.Pixels };
		var rows = new List<int> { image.Width * 4 };
		var width = image.Width;
		var height = image.Height;
		var source = image.Pixels;
		// Each dimension halves, rounding down, and never drops below 1: 5×3 gives levels 5×3, 2×1
		// and 1×1.
		while (width > 1 || height > 1)
		{
			var nextWidth = Math.Max(1, width / 2);
			var nextHeight = Math.Max(1, height / 2);
			var level = new byte[nextWidth * nextHeight * 4];
			for (var row = 0; row < nextHeight; row++)
				for (var column = 0; column < nextWidth; column++)
					for (var channel = 0; channel < 4; channel++)
					{
						var sum = 0;
						for (var dy = 0; dy < 2; dy++)
							for (var dx = 0; dx < 2; dx++)
								sum += source[((Math.Min(height - 1, row * 2 + dy) * width)
									+ Math.Min(width - 1, column * 2 + dx)) * 4 + channel];
						// Adding 2 rounds the average of four texels to nearest instead of down.
						level[(row * nextWidth + column) * 4 + channel] = (byte)((sum + 2) / 4);
					}
			pixels.Add(level);
			rows.Add(nextWidth * 4);
			width = nextWidth;
			height = nextHeight;
			source = level;
		}
		// The dimensions are those of level 0, and each level's row pitch is its width times 4
		// bytes.
		return new TextureData(image.Width, image.Height, TextureEncoding.Uncompressed32, srgb,
			[.. pixels], [.. rows]);
	}

	sealed record OwnTexture(string File,
		Func<RgbaImage, RgbaImage> Prepare, bool Srgb);

	public sealed record Dressing(ulong Base, IReadOnlyDictionary<string, SurfaceMaterial> Slots,
		MeshAsset? Custom);
}
