/*
 * Indexes the game's archive files by hash and serves lookups and mesh loads over that index.
 * BuildAsync reads the archives in priority order into _entries, where the first entry seen for a
 * hash wins, and then derives path-sorted resource lists from it. The name-based mesh lookups
 * build two cached dictionaries on first use, by file name and then by a normalized key, and
 * BendedTemplate searches both. BuildAsync, LoadMeshAsync and CompareWithWolvenKitAsync run one at
 * a time through the _worker semaphore, while ReadSurfacedMeshAsync and ReadMeshConcurrentAsync do
 * not wait on it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using LANVORIO.Core;
using WolvenKit.Common.Services;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex : IDisposable
{
	private readonly object _geometryGate = new();

	private readonly ConcurrentDictionary<ulong, IReadOnlyDictionary<ulong, CollisionMeshData>>
		_collisionGroups = new();
	public ConcurrentQueue<string> CollisionErrors { get; } = new();
	private readonly ConcurrentDictionary<ulong, DecalMaterial> _decalMaterials = new();
	private readonly ConcurrentDictionary<string, Dictionary<string,IRedType>> _templateDefaults = new(StringComparer.OrdinalIgnoreCase);
	private readonly ConcurrentDictionary<ulong, System.Numerics.Vector2> _textureSizes = new();

	/// <summary>
	/// Each value is a Lazy, so the bone dictionary is computed only when first read, not when the
	/// entry is added.
	/// </summary>
	private readonly ConcurrentDictionary<ulong, Lazy<Dictionary<string, PlacementTransform?>>>
		_rigBones = new();

	/// <summary>
	/// The key pairs a mesh hash with an appearance name, and the tuple's string part compares
	/// case-sensitively.
	/// </summary>
	private readonly ConcurrentDictionary<
		(ulong Mesh, string Appearance), Lazy<EntityVisual>> _entityVisuals = new();

	private readonly ConcurrentDictionary<ulong, Lazy<TemplateInfo>> _entityTemplates = new();
	private readonly ConcurrentDictionary<ulong, Lazy<Dictionary<string, ComponentInfo[]>>>
		_appearanceResources = new();
	public ConcurrentQueue<string> EntityErrors { get; } = new();
	private readonly ConcurrentDictionary<ulong, FoliageStance[]> _foliage = new();

	/// <summary>
	/// BuildAsync is the only code here that fills this list, so a non-empty list means the index
	/// was already built.
	/// </summary>
	private readonly List<Archive> _archives = [];
	/// <summary>
	/// BuildAsync adds entries with TryAdd, so when a hash appears in several archives, the first
	/// archive read keeps it.
	/// </summary>
	private readonly Dictionary<ulong, FileEntry> _entries = [];
	/// <summary>
	/// Has a count of one, so the operations that await it run strictly one at a time.
	/// </summary>
	private readonly SemaphoreSlim _worker = new(1, 1);
	private readonly object _extractGate = new();
	/// <summary>
	/// These stay empty until BuildAsync finishes, and then each is sorted ordinally by path.
	/// </summary>
	public ArchiveResource[] Meshes { get; private set; } = [];
	public ArchiveResource[] Sectors { get; private set; } = [];
	public ArchiveResource[] Blocks { get; private set; } = [];
	public ArchiveResource[] Worlds { get; private set; } = [];

	// Archives are accessed by offset/length, so each mapping is immutable and safe to
	// share across concurrent extractions.
	private readonly ConcurrentDictionary<Archive, Lazy<MemoryMappedFile>> _mappings = new();

	private readonly ConcurrentDictionary<string, object>
		_fx = new(StringComparer.OrdinalIgnoreCase);

	private readonly ConcurrentDictionary<ulong, IReadOnlyDictionary<string, string[]>>
		_partSlots = new();

	private readonly ConcurrentDictionary<string, bool> _templateTwoSided
		= new(StringComparer.OrdinalIgnoreCase);
	private readonly ConcurrentDictionary<ulong, IReadOnlyList<LANVORIO.Formats.Terrain.TerrainCollision>?>
		_terrainCollisionSectors = new();

	private readonly ConcurrentDictionary<ulong, MaterialChain> _materialChains = new();
	private readonly ConcurrentDictionary<ulong, MaterialLayer[]> _surfaceSetups = new();
	private readonly ConcurrentDictionary<ulong, SurfaceLayerTemplate> _surfaceTemplates = new();
	private readonly ConcurrentDictionary<ulong, ulong> _embeddedTextures = new();
	private readonly ConcurrentDictionary<ulong, System.Numerics.Vector3?> _bakeAsphalt = new();
	private readonly ConcurrentDictionary<ulong, OccluderGeometry> _meshOccluders = new();

	private readonly ConcurrentDictionary<string, SurfaceTexture> _surfaces = new();
	public ConcurrentQueue<string> SurfaceErrors { get; } = new();
	private readonly ConcurrentDictionary<ulong, LinearImage?> _layerColors = new();
	private readonly ConcurrentDictionary<ulong, LayerTemplate> _layerTemplates = new();

	/// <summary>
	/// Only stores the full path and flag and does no I/O, so BuildAsync must run before any lookup
	/// finds anything.
	/// </summary>
	public GameArchiveIndex(string gameDirectory, bool includeExpansion = false)
	{
		GameDirectory = Path.GetFullPath(gameDirectory);
		IncludeExpansion = includeExpansion;
	}

	public async Task BuildAsync(IProgress<string>? progress = null, CancellationToken cancellation = default)
	{
		// The wait comes before the try, so Release runs only once the semaphore has been
		// acquired; a cancellation while waiting throws without releasing.
		await _worker.WaitAsync(cancellation);
		try
		{
			await Task.Run(() =>
			{
			// A second build on the same instance throws rather than indexing the archives twice.
			if (_archives.Count != 0) throw new InvalidOperationException("Archive index is already initialized.");
			OodleBootstrap.LoadFromGame(GameDirectory);
			progress?.Report("Loading resource path dictionary...");
			HashService hashes = new();
			var directory = Path.Combine(GameDirectory, "archive", "pc", "content");
			// memoryresident first, then basegame.
			var files = Directory.EnumerateFiles(directory, "*.archive")
				.Where(p => Path.GetFileName(p).StartsWith("basegame_", StringComparison.OrdinalIgnoreCase)
					|| Path.GetFileName(p).StartsWith("memoryresident", StringComparison.OrdinalIgnoreCase))
				.OrderBy(p => !Path.GetFileName(p).StartsWith("memoryresident", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
				.ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
				.ToList();
			// Phantom Liberty ships its own archives under pc/ep1.
			var ep1 = Path.Combine(GameDirectory, "archive", "pc", "ep1");
			// Expansion archives are inserted at index 0, ahead of memoryresident and basegame, so
			// an ep1 entry shadows a base entry with the same hash.
			if (IncludeExpansion && Directory.Exists(ep1))
			{
				files.InsertRange(0, Directory.EnumerateFiles(ep1, "ep1_*.archive")
					.Order(StringComparer.OrdinalIgnoreCase));
				ExpansionIndexed = true;
			}
			foreach (var path in files)
			{
				cancellation.ThrowIfCancellationRequested();
				progress?.Report($"Indexing {Path.GetFileName(path)}...");
				// On any read error the partly opened archive is disposed and the build throws;
				// archives added before it stay in _archives.
				var result = new ArchiveReader().ReadArchive(path, hashes, out Archive? archive);
				if (result is not EFileReadErrorCodes.NoError)
				{
					archive?.Dispose();
					throw new InvalidDataException($"Archive read failed: {path}: {result}");
				}
				_archives.Add(archive!);
				foreach (var entry in archive!.Files.Values.OfType<FileEntry>())
					_entries.TryAdd(entry.Key, entry);
			}
			// The lists are derived only after every archive has been merged, so they reflect the
			// final priority choices.
			Meshes = ResourcesOfType(".mesh");
			Sectors = ResourcesOfType(".streamingsector");
			Blocks = ResourcesOfType(".streamingblock");
			Worlds = ResourcesOfType(".streamingworld");
			progress?.Report($"Ready: {Meshes.Length:N0} meshes in {_archives.Count} archives"
				+ (ExpansionIndexed ? " (with Phantom Liberty)" : "") + ".");
			}, cancellation);
		}
		finally
		{
			_worker.Release();
		}
	}

	/// <summary>
	/// The extension matches case-insensitively, so an entry with ".MESH" is counted with ".mesh".
	/// </summary>
	private ArchiveResource[] ResourcesOfType(string extension) => _entries.Values
		.Where(e => e.Extension.Equals(extension, StringComparison.OrdinalIgnoreCase))
		.Select(e => new ArchiveResource(e.Key, e.FileName, Path.GetFileName(e.Archive.ArchiveAbsolutePath), (long)e.Size))
		.OrderBy(e => e.Path, StringComparer.Ordinal)
		.ToArray();

	/// <summary>
	/// Caches on first call. Meshes sharing a file name are grouped, and an entry whose path
	/// contains \base_proxy\ sorts first, so if two car.mesh files exist, the base_proxy one wins.
	/// A call made before BuildAsync caches an empty dictionary.
	/// </summary>
	public ArchiveResource? MeshByFileName(string fileName)
	{
		_meshesByName ??= Meshes.GroupBy(m => Path.GetFileName(m.Path), StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.OrderBy(m =>
				!m.Path.Contains("\\base_proxy\\", StringComparison.OrdinalIgnoreCase) ? 1 : 0).First(),
				StringComparer.OrdinalIgnoreCase);
		return _meshesByName.GetValueOrDefault(fileName);
	}

	/// <summary>
	/// The sibling .mesh up the name ladder, nearest name first.
	/// </summary>
	public ArchiveResource? BendedTemplate(string fileName)
	{
		var name = Path.GetFileNameWithoutExtension(fileName);
		while (true)
		{
			// Each step tries four forms in order: the exact name, the _mproxy name, then the
			// normalized keys of both.
			if (MeshByFileName(name + ".mesh") is { } sibling) return sibling;
			if (MeshByFileName(name + "_mproxy.mesh") is { } bent) return bent;
			if (MeshByNameKey(NameKey(name)) is { } keyed) return keyed;
			if (MeshByNameKey(NameKey(name + "_mproxy")) is { } keyedBent) return keyedBent;
			// Drop one word at a time.
			int cut = name.LastIndexOf('_');
			// Stops when a cut would leave no underscore. For a_b_c_d it tries a_b_c_d, a_b_c and
			// a_b, then stops, because cutting a_b would leave only a.
			if (cut <= 0 || name[..cut].Count(ch => ch == '_') < 1) break;
			name = name[..cut];
		}
		// The fallback needs a name with a length segment such as road_12m_a. The lazy group takes
		// the shortest prefix, road_, and NameKey reduces that to road.
		var match = System.Text.RegularExpressions.Regex.Match(
			Path.GetFileNameWithoutExtension(fileName),
			@"^(.+?_)\d+m(?:_|$)");
		if (!match.Success) return null;
		var prefix = NameKey(match.Groups[1].Value);
		// Called only for its side effect of building _meshesByKey; an empty key always returns
		// null.
		MeshByNameKey(String.Empty);

		var matches = _meshesByKey!
			.Where(e => e.Key.StartsWith(prefix, StringComparison.Ordinal)
				&& System.Text.RegularExpressions.Regex.IsMatch(e.Key[prefix.Length..], @"^\d+m"))
			.ToArray();
		// The exact NNm or NNmmproxy keys are placed ahead of all matches, then everything is
		// ordered by key length. Because OrderBy is stable, an exact key wins a tie in length, and
		// the shortest key wins overall.
		return matches.Where(e => System.Text.RegularExpressions.Regex.IsMatch(
					e.Key[prefix.Length..], @"^\d+m(mproxy)?$"))
			.Concat(matches.OrderBy(e => e.Key.Length))
			.OrderBy(e => e.Key.Length)
			.Select(e => e.Value).FirstOrDefault();
	}

	/// <summary>
	/// Builds its cache from the file-name cache, which is forced first, grouping by NameKey of the
	/// name without extension and again preferring base_proxy paths.
	/// </summary>
	private ArchiveResource? MeshByNameKey(string key)
	{
		MeshByFileName(String.Empty);
		_meshesByKey ??= _meshesByName!
			.GroupBy(e => NameKey(Path.GetFileNameWithoutExtension(e.Key)), StringComparer.Ordinal)
			.ToDictionary(g => g.Key, g => g.OrderBy(e =>
				!e.Value.Path.Contains("\\base_proxy\\", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
				.First().Value, StringComparer.Ordinal);
		return key.Length == 0 ? null : _meshesByKey.GetValueOrDefault(key);
	}

	// Lowercase alphanumerics, for prefix comparison; the x between two digits
	// (NNNxNNN pairs) is dropped.
	public static string NameKey(string name)
		=> new(System.Text.RegularExpressions.Regex.Replace(name.ToLowerInvariant(), @"(?<=\d)x(?=\d)", "")
			.Where(char.IsAsciiLetterOrDigit).ToArray());

	/// <summary>
	/// Looks in the game archives first, then in Custom, then in Decals, and returns null if none
	/// of them has the hash.
	/// </summary>
	public ArchiveResource? Find(ulong hash)
		=> !_entries.TryGetValue(hash, out var e) ? Custom?.Find(hash) ?? Decals?.Find(hash) : new(e.Key, e.FileName,
			Path.GetFileName(e.Archive.ArchiveAbsolutePath), (long)e.Size);
	internal FileEntry? EntryOrNull(ulong hash) => _entries.GetValueOrDefault(hash);
	/// <summary>
	/// Files the game does NOT contain: meshes generated from templates.
	/// </summary>
	public LANVORIO.Formats.CustomMeshes.ICustomMeshSource? Custom { get; set; }
	/// <summary>
	/// True only when no game entry exists, so a game file with the same hash always takes
	/// precedence over a custom mesh.
	/// </summary>
	public bool IsCustom(ulong hash) => !_entries.ContainsKey(hash) && Custom?.Has(hash) == true;

	/// <summary>Synthesized decals with no backing CR2W.</summary>
	public LANVORIO.Formats.CustomDecals.ICustomDecalSource? Decals { get; set; }

	/// <summary>
	/// Waits its turn on _worker and rejects skinned meshes by default; the default source cap,
	/// 256L&lt;&lt;20, is 268,435,456 bytes.
	/// </summary>
	public async Task<MeshAsset> LoadMeshAsync(ulong hash, CancellationToken cancellation = default,
		long maximumCpuBytes = long.MaxValue, long maximumSourceBytes = 256L<<20, bool allowSkinned = false)
	{
		await _worker.WaitAsync(cancellation);
		try { return await Task.Run(() => LoadMesh(hash, cancellation, maximumCpuBytes, maximumSourceBytes,
			allowSkinned, 0, "default"), cancellation); }
		finally { _worker.Release(); }
	}

	/// <summary>
	/// Re-extracts the entry, checks it against the loaded mesh's source hash, exports it with
	/// WolvenKit's glTF path, and throws on the first mismatch; only full agreement returns a
	/// result.
	/// </summary>
	public async Task<ReferenceComparison> CompareWithWolvenKitAsync(ulong hash, MeshAsset actual, CancellationToken cancellation = default)
	{
		await _worker.WaitAsync(cancellation);
		try { return await Task.Run(() =>
		{
			FileEntry entry = _entries[hash];
			using var source = ExtractEntry(entry, cancellation);
			// GetBuffer can be longer than the data, so only Length bytes are hashed, and the
			// checked cast throws above int.MaxValue.
			if (Convert.ToHexString(SHA256.HashData(source.GetBuffer().AsSpan(0, checked((int)source.Length)))) != actual.SourceHash)
				throw new InvalidDataException("Source changed during reference validation.");
			// Rewinds so the CR2W reader starts at the first byte, whatever position extraction
			// left.
			source.Position = 0;
			using var reader = new CR2WReader(source);
			if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
				throw new InvalidDataException("Reference CR2W parse failed.");
			using (file)
			{
				var model = WolvenKit.Modkit.RED4.Tools.MeshTools.GetModel(file)
					?? throw new InvalidDataException("Reference glTF export failed.");
				if (model.LogicalMeshes.Count != actual.Parts.Length) throw new InvalidDataException("Reference submesh count differs.");
				List<System.Numerics.Vector3> positions = [];
				float maximumDifference = 0;
				int triangles = 0;
				for (int partIndex = 0; partIndex < actual.Parts.Length; partIndex++)
				{
					cancellation.ThrowIfCancellationRequested();
					MeshPart part = actual.Parts[partIndex];
					// Single throws unless each exported mesh has exactly one primitive, since
					// each part maps one-to-one to a submesh.
					var primitive = model.LogicalMeshes[partIndex].Primitives.Single();
					var modelPositions = primitive.GetVertexAccessor("POSITION").AsVector3Array();
					var modelIndices = primitive.GetIndexAccessor().AsIndicesArray();
					if (modelPositions.Count != part.Vertices.Length || modelIndices.Count != part.Indices.Length)
						throw new InvalidDataException("Reference geometry counts differ.");
					for (int index = 0; index < modelPositions.Count; index++)
						maximumDifference = Math.Max(maximumDifference,
							System.Numerics.Vector3.Distance(modelPositions[index], part.Vertices[index].Position));
					// The first two indices of each triangle are compared swapped, so a reference
					// triangle (0,1,2) matches a part triangle (1,0,2); the two use opposite
					// winding.
					for (int index = 0; index < modelIndices.Count; index += 3)
						if (modelIndices[index] != part.Indices[index + 1] || modelIndices[index + 1] != part.Indices[index]
							|| modelIndices[index + 2] != part.Indices[index + 2])
							throw new InvalidDataException("Reference triangle topology differs.");
					positions.AddRange(modelPositions);
					triangles += modelIndices.Count/3;
				}
				var referenceBounds = Bounds3.From(positions);
				float boundsDifference = Math.Max(System.Numerics.Vector3.Distance(referenceBounds.Min, actual.Bounds.Min),
					System.Numerics.Vector3.Distance(referenceBounds.Max, actual.Bounds.Max));
				// Both the largest vertex distance and the bounds distance must stay within
				// 0.00001 units.
				if (maximumDifference > .00001f || boundsDifference > .00001f) throw new InvalidDataException("Reference coordinates or bounds differ.");
				// Positions are compared untransformed, so any non-identity node matrix would make
				// that comparison meaningless.
				if (model.LogicalNodes.Any(n => n.LocalMatrix != System.Numerics.Matrix4x4.Identity)) throw new InvalidDataException("Unexpected reference node transform.");
				return new ReferenceComparison("WolvenKit 9.0.1 GetModel / glTF", actual.Parts.Length, positions.Count,
					triangles, maximumDifference, boundsDifference, true);
			}
		}, cancellation); }
		finally { _worker.Release(); }
	}

	/// <summary>
	/// Does not wait on _worker and always allows skinned meshes. The size is clamped so 10000
	/// becomes 4096 and 0 becomes 64, and both byte caps are 256 MiB.
	/// </summary>
	public Task<MeshAsset> ReadSurfacedMeshAsync(ulong hash, int size = 1024, CancellationToken cancellation = default, string appearance = "default")
		=> Task.Run(() => LoadMesh(hash, cancellation, 256L<<20, 256L<<20, true, Math.Clamp(size, 64, 4096), appearance), cancellation);

	// Skinned meshes decline at import; the prop renderer decides its own meshes are
	// non-skinned and asks for them here, where any bone weights are ignored.
	public Task<MeshAsset> ReadMeshConcurrentAsync(ulong hash, CancellationToken cancellation = default,
		long maximumCpuBytes = long.MaxValue, long maximumSourceBytes = 256L<<20) =>
		Task.Run(() => LoadMesh(hash, cancellation, maximumCpuBytes, maximumSourceBytes, true, 0, "default"), cancellation);

	/// <summary>
	/// Reads the accumulated tick count atomically and converts it to a TimeSpan as an elapsed time
	/// measured from zero.
	/// </summary>
	public TimeSpan ExtractTime => Stopwatch.GetElapsedTime(0, Interlocked.Read(in _extractTicks));
}
