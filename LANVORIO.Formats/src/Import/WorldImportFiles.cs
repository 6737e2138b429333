using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using LANVORIO.Core;
using LANVORIO.Core.Import;
using WolvenKit.Common.FNV1A;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;
using WolvenKit.RED4.Types.Pools;
using YamlDotNet.RepresentationModel;

namespace LANVORIO.Formats.Import;

/// <summary>Reads what 'World Builder' writes (its .json file, or the objects/*.json it writes beside it) and an
/// ArchiveXL mod (its .xl/.yaml, or the archive that holds it).</summary>
public static class WorldImportFiles
{
	/// <summary>The file extensions this knows.</summary>
	public static readonly ImmutableArray<string> Extensions = [".json", ".xl", ".yaml", ".yml", ".archive", ".zip", ".streamingsector"];

	private const long MaximumSector = 96L * 1024 * 1024;
	private const int MaximumFiles = 4000;

	// Trailing commas and comments, which .NET's default parsing rejects.
	private static readonly JsonDocumentOptions Lenient = new()
	{
		AllowTrailingCommas = true,
		CommentHandling = JsonCommentHandling.Skip,
	};

	/// <summary>Opens what ends in .streamingsector, .archive, .xl, .yaml, .json or .zip (or reads a mod folder).</summary>
	public static WorldImport Read(GameArchiveIndex index, string path, CancellationToken cancellation = default)
	{
		path = Path.GetFullPath(path);
		if (Directory.Exists(path))
		{
			WorldImport folder = new(IsWolvenKitProject(path) ? "WolvenKit project" : "mod folder",
				Path.GetFileName(Path.TrimEndingDirectorySeparator(path)));
			ReadFolder(index, path, folder, cancellation);
			return folder;
		}

		if (!File.Exists(path))
			throw new FileNotFoundException("The file to import does not exist.", path);

		string name = Path.GetFileNameWithoutExtension(path);
		switch (Path.GetExtension(path).ToLowerInvariant())
		{
			case ".json":
				// An ArchiveXL file may be a .json too: it is told by its 'streaming' object when World Builder does not know the file.
				JsonNode document = ParseJson(File.ReadAllText(path)) ?? throw new InvalidDataException("The file is empty.");
				if (WorldBuilderReader.Detect(document) == WorldBuilderReader.FileKind.None
					&& document["streaming"] is JsonObject)
				{
					WorldImport archiveXl = new("ArchiveXL file", name);
					ArchiveXlReader.Read(document, archiveXl);
					return archiveXl;
				}

				string? folder = Path.GetDirectoryName(path);
				return WorldBuilderReader.Read(document, Path.GetFileName(path), group =>
				{
					string file = SafeName(group) + ".json";
					// The objects file is looked for in ../objects first, then beside the file,
					// then in ./objects; the first that exists wins. SafeName keeps a group name
					// from carrying path separators into the file name.
					foreach (string candidate in new[]
					{
						Path.Combine(folder!, "..", "objects", file),
						Path.Combine(folder!, file),
						Path.Combine(folder!, "objects", file),
					})
						if (File.Exists(candidate))
							return ParseJson(File.ReadAllText(candidate));
					return null;
				});

			case ".yaml" or ".xl" or ".yml":
			{
				WorldImport import = new("ArchiveXL mod", StripArchiveSuffix(name));
				IReadOnlyList<string> sectors = ArchiveXlReader.Read(ParseXl(File.ReadAllText(path)), import);
				string[] archives = Directory.EnumerateFiles(Path.GetDirectoryName(path)!, "*.archive")
					.Where(a => Path.GetFileNameWithoutExtension(a).Equals(StripArchiveSuffix(name), StringComparison.OrdinalIgnoreCase))
					.ToArray();
				foreach (string archive in archives)
					ReadArchive(index, archive, import, cancellation);
				if (sectors.Count > 0 && archives.Length == 0)
					import.Note("The file adds sectors of its own; they are in an .archive that is not beside it under the same name (import that archive, or the mod's folder).");
				return import;
			}

			case ".archive":
			{
				// The ArchiveXL files beside the archive under its name add their changes.
				WorldImport import = new("ArchiveXL mod", name);
				ReadArchive(index, path, import, cancellation);
				foreach (string file in Directory.EnumerateFiles(Path.GetDirectoryName(path)!)
					.Where(f => Path.GetExtension(f).ToLowerInvariant() is ".xl" or ".yaml" or ".yml"
						&& StripArchiveSuffix(Path.GetFileNameWithoutExtension(f)).Equals(name, StringComparison.OrdinalIgnoreCase)))
					ArchiveXlReader.Read(ParseXl(File.ReadAllText(file)), import);
				return import;
			}

			case ".streamingsector":
			{
				WorldImport import = new("sector file", name);
				ReadLooseSector(index, path, import, null);
				return import;
			}

			case ".zip":
			{
				WorldImport import = new("mod archive (.zip)", name);
				// A fresh GUID folder keeps two imports from extracting into the same place.
				string temporaryFolder = Path.Combine(Path.GetTempPath(), "lanvorio-import-" + Guid.NewGuid().ToString("N"));
				try
				{
					Directory.CreateDirectory(temporaryFolder);
					ZipFile.ExtractToDirectory(path, temporaryFolder);
					ReadFolder(index, temporaryFolder, import, cancellation);
				}
				finally
				{
					// Deletion failures are swallowed so they cannot hide an exception from
					// reading or replace a finished import.
					try { Directory.Delete(temporaryFolder, true); }
					catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
					{
						// Left in the temporary folder.
					}
				}

				return import;
			}

			default:
				throw new NotSupportedException("Import takes a World Builder file (.json), an ArchiveXL mod (.archive, .xl, .zip or its folder) or a sector file (.streamingsector).");
		}
	}

	// A WolvenKit project holds its sources under source\archive, or has a .cpmodproj file.
	private static bool IsWolvenKitProject(string folder)
	{
		return Directory.Exists(Path.Combine(folder, "source", "archive"))
			|| Directory.EnumerateFiles(folder, "*.cpmodproj").Any();
	}

	// Reads the folder's loose sectors, its archives and its ArchiveXL files. The hashes of each tail of the loose
	// sectors' paths are kept, so that an archive's copy of the same sector is not read twice.
	private static void ReadFolder(GameArchiveIndex index, string folder, WorldImport import, CancellationToken cancellation)
	{
		// One file past the limit is taken so that "more than" can be told apart from "exactly"
		// without listing the whole tree.
		string[] files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Take(MaximumFiles + 1).ToArray();
		if (files.Length > MaximumFiles)
			throw new InvalidDataException($"The folder holds more than {MaximumFiles} files: choose the mod's own folder.");
		// Sorting makes the order of reading, and so which duplicate is kept, independent of the
		// file system's enumeration order.
		Array.Sort(files, StringComparer.OrdinalIgnoreCase);

		Seen seen = new();
		int found = 0;
		// Loose sectors are read before archives so their path hashes are in seen.Paths by the
		// time an archive's entries are checked.
		foreach (string sectorPath in files.Where(f => Path.GetExtension(f).Equals(".streamingsector", StringComparison.OrdinalIgnoreCase)))
		{
			cancellation.ThrowIfCancellationRequested();
			string relative = Path.GetRelativePath(folder, sectorPath).ToLowerInvariant();
			string[] portions = relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
			// Every tail of the relative path is hashed: for "mod\base\x.streamingsector" that is
			// the whole path, "base\x.streamingsector" and "x.streamingsector". Whichever depth
			// the archive's own key was made from, a match skips the archive copy in ReadArchive.
			for (int i = 0; i < portions.Length; i++)
				seen.Paths.Add(FNV1A64HashAlgorithm.HashString(string.Join('\\', portions[i..])));
			ReadLooseSector(index, sectorPath, import, seen);
			found++;
		}

		foreach (string archive in files.Where(f => Path.GetExtension(f).Equals(".archive", StringComparison.OrdinalIgnoreCase)))
		{
			cancellation.ThrowIfCancellationRequested();
			ReadArchive(index, archive, import, cancellation, seen);
			found++;
		}

		foreach (string document in files.Where(f => Path.GetExtension(f).ToLowerInvariant() is ".xl" or ".yaml" or ".yml"))
		{
			cancellation.ThrowIfCancellationRequested();
			JsonObject? layout = ParseXl(File.ReadAllText(document)) as JsonObject;
			if (layout is not null && layout["streaming"] is JsonObject)
			{
				ArchiveXlReader.Read(layout, import);
				found++;
			}
		}

		// A folder with none of the three kinds throws instead of returning an empty import; an
		// ArchiveXL file without a 'streaming' object does not count.
		if (found == 0)
			throw new InvalidDataException("No archive, ArchiveXL file or sector was found there.");
	}

	/// <summary>Reads a .json file — .NET's own parser does not take its comments and trailing commas.</summary>
	public static JsonNode? ParseJson(string text)
	{
		return JsonNode.Parse(text.TrimStart('\uFEFF'), documentOptions: Lenient);
	}

	/// <summary>Reads an ArchiveXL file (.xl, .yaml or .yml): YAML, or JSON when it begins with '{'.</summary>
	public static JsonNode? ParseXl(string text)
	{
		text = text.TrimStart('\uFEFF');
		// A JSON parse failure falls through to YamlDotNet, which also reads most JSON and gives
		// the error message reported.
		if (text.TrimStart().StartsWith('{'))
			try { return JsonNode.Parse(text, documentOptions: Lenient); }
			catch (JsonException) { /* left to YamlDotNet, which reports the error */ }

		YamlStream stream = [];
		try { stream.Load(new StringReader(text)); }
		catch (YamlDotNet.Core.YamlException exception)
		{
			throw new InvalidDataException("The ArchiveXL file is not valid YAML: " + exception.Message, exception);
		}

		return stream.Documents.Count == 0 ? null : Convert(stream.Documents[0].RootNode);
	}

	private static JsonNode? Convert(YamlNode node)
	{
		switch (node)
		{
			case YamlMappingNode mapping:
				// Duplicate keys keep their last value, and non-scalar keys are dropped, since a
				// JsonObject throws on a repeated key.
				return new JsonObject(mapping.Children
					.Where(p => p.Key is YamlScalarNode)
					.GroupBy(p => ((YamlScalarNode)p.Key).Value ?? "")
					.Select(g => KeyValuePair.Create(g.Key, Convert(g.Last().Value))));
			case YamlSequenceNode sequence:
				return new JsonArray(sequence.Children.Select(Convert).ToArray());
			case YamlScalarNode scalar:
				// A null scalar becomes JSON null; every other scalar becomes a string, so numbers
				// and booleans arrive as text.
				return scalar.Value is null ? null : JsonValue.Create(scalar.Value);
			default:
				return null;
		}
	}

	private static string StripArchiveSuffix(string name)
	{
		// 'mymod.archive.xl' names the archive 'mymod.archive'.
		return name.EndsWith(".archive", StringComparison.OrdinalIgnoreCase) ? name[..^".archive".Length] : name;
	}

	private static string SafeName(string name) =>
		new(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

	// What an import of a folder has read already: the path hashes of its loose sectors and the content hashes of its
	// sectors, so that the same sector in several files is imported once.
	private sealed class Seen
	{
		public readonly HashSet<ulong> Paths = [];
		public readonly HashSet<string> Contents = [];
	}

	private static void ReadArchive(GameArchiveIndex index, string path, WorldImport import, CancellationToken cancellation, Seen? seen = null)
	{
		EFileReadErrorCodes readStatus = new ArchiveReader().ReadArchive(path, new WolvenKit.Common.Services.HashService(false), out Archive? archive);
		if (readStatus != EFileReadErrorCodes.NoError || archive is null)
		{
			archive?.Dispose();
			throw new InvalidDataException($"{Path.GetFileName(path)} is not a readable archive ({readStatus}).");
		}

		using (archive)
		{
			// The sectors are kept with their bytes; a .streamingBlock in the same archive names them by their depot paths.
			List<(FileEntry File, byte[] Bytes)> sectors = [];
			Dictionary<ulong, string> names = [];
			int foreignFiles = 0;
			// Entries are visited in key order so the sectors, and the first clash named in the
			// note, come out the same on every run.
			foreach (FileEntry file in archive.Files.Values.OfType<FileEntry>().OrderBy(e => e.Key))
			{
				cancellation.ThrowIfCancellationRequested();
				// Entries above 96 MiB are counted as other files without being extracted, which
				// bounds the memory one entry can take.
				if (file.Size > MaximumSector)
				{
					foreignFiles++;
					continue;
				}

				using MemoryStream content = new();
				try { file.Extract(content); }
				catch (Exception exception) when (exception is IOException or InvalidDataException or NotSupportedException)
				{
					foreignFiles++;
					continue;
				}

				byte[] bytes = content.ToArray();
				// Every entry is held in memory first, because a .streamingBlock naming the
				// sectors may come after them in key order; the names are applied only in the
				// second loop.
				string? kind = RootClass(bytes);
				switch (kind)
				{
					case "worldStreamingSector":
						sectors.Add((file, bytes));
						break;
					case "worldStreamingBlock":
						foreach (string sector in BlockSectors(bytes))
							names[FNV1A64HashAlgorithm.HashString(sector)] = sector;
						break;
					default:
						foreignFiles++;
						break;
				}
			}

			string folder = Path.GetFileNameWithoutExtension(path);
			foreach ((FileEntry entry, byte[] bytes) in sectors)
			{
				cancellation.ThrowIfCancellationRequested();
				// A .streamingBlock in the archive gives the sector's path; without one, it is named by its key.
				string? named = names.GetValueOrDefault(entry.Key);
				string sectorPath = named ?? $"{folder}\\{entry.Key:x16}.streamingsector";
				// The path check comes after the name lookup but before the game-sector check, so
				// a sector already read from a loose file is neither imported again nor reported
				// as a replacement.
				if (seen is not null && seen.Paths.Contains(entry.Key))
					continue;
				// A sector with a game sector's key replaces that sector whole: it is not imported, stated in the report.
				if (index.Find(entry.Key) is { } clash)
				{
					import.Skip("sectors that replace a game sector whole");
					import.Note($"The archive replaces game sectors whole (first: {clash.Path}): a replaced sector is not imported, only sectors a mod adds and the changes of its ArchiveXL file are.");
					continue;
				}

				// A group label is given only when the archive holds more than one sector; a
				// single sector's objects are added without one.
				ReadSector(index, bytes, entry.Key, sectorPath, import, sectors.Count > 1 ? Path.GetFileNameWithoutExtension(sectorPath) : null, seen);
			}

			if (sectors.Count == 0 && foreignFiles > 0)
				import.Note($"{Path.GetFileName(path)} adds no sector (it holds {foreignFiles} other files: meshes, textures...).");
		}
	}

	// A loose .streamingsector file: named by its path after source\archive\ (as in a WolvenKit project), otherwise by
	// its file name. A file that is not a sector is skipped.
	private static void ReadLooseSector(GameArchiveIndex index, string path, WorldImport import, Seen? seen = null)
	{
		byte[] bytes = File.ReadAllBytes(path);
		if (RootClass(bytes) != "worldStreamingSector")
		{
			import.Skip("files that are not sectors");
			return;
		}

		string name = Path.GetFileName(path);
		// The marker "\source\archive\" is 16 characters, so sources + 16 is the first character
		// after it: "C:\p\source\archive\base\a.streamingsector" keys "base\a.streamingsector".
		// Separators become '\' first, so a path written with '/' gives the same key.
		int sources = path.Replace('/', '\\').IndexOf("\\source\\archive\\", StringComparison.OrdinalIgnoreCase);
		string folder = sources >= 0 ? path.Replace('/', '\\')[(sources + 16)..] : name;
		ulong key = FNV1A64HashAlgorithm.HashString(folder);
		// As in an archive: a sector the game has shares its key with it — importing another file under that name would
		// duplicate the game's content; the file is not imported, stated in the report.
		if (index.Find(key) is { } clash)
		{
			import.Skip("sectors that replace a game sector whole");
			import.Note($"{clash.Path} is one of the game's sectors, replaced whole: it is not imported (only sectors a mod adds are).");
			return;
		}

		ReadSector(index, bytes, key, folder, import, Path.GetFileNameWithoutExtension(name), seen);
	}

	// The class of a CR2W file's first export, or null when the bytes are not a readable CR2W file.
	private static string? RootClass(byte[] bytes)
	{
		// Files shorter than 160 bytes or not starting with the "CR2W" magic are rejected before a
		// reader is built, so ordinary files cost no parse.
		if (bytes.Length < 160 || bytes[0] != 'C' || bytes[1] != 'R' || bytes[2] != '2' || bytes[3] != 'W')
			return null;
		try
		{
			using MemoryStream stream = new(bytes, false);
			using CR2WReader reader = new(stream);
			if (reader.ReadFileInfo(out CR2WFileInfo? info) != EFileReadErrorCodes.NoError || info is null || info.ExportInfo.Length == 0)
				return null;
			int index = info.ExportInfo[0].className;
			// A class index past the name table yields null rather than throwing, so a malformed
			// header counts as "not a sector".
			return index < info.NameInfo.Length && info.StringDict.TryGetValue(info.NameInfo[index].offset, out string? name) ? name : null;
		}
		catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException
			or NullReferenceException or IndexOutOfRangeException)
		{
			return null;
		}
	}

	private static CR2WFile? ReadResource(byte[] bytes)
	{
		using MemoryStream stream = new(bytes, false);
		using CR2WReader reader = new(stream);
		reader.ParsingError += SectorReader.TolerateSectorParsingError;
		return reader.ReadFile(out CR2WFile? file, true) == EFileReadErrorCodes.NoError ? file : null;
	}

	// The depot paths of the sectors a .streamingBlock file lists, those that resolve to a text.
	private static IEnumerable<string> BlockSectors(byte[] bytes)
	{
		using CR2WFile? document = ReadResource(bytes);
		if (document?.RootChunk is not worldStreamingBlock block)
			yield break;
		foreach (worldStreamingSectorDescriptor descriptor in block.Descriptors)
		{
			string? named = descriptor.Data.DepotPath.GetResolvedText();
			if (named is { Length: > 0 })
				yield return named;
		}
	}

	private static void ReadSector(GameArchiveIndex index, byte[] bytes, ulong hash, string path,
		WorldImport import, string? folder, Seen? seen = null)
	{
		string content = System.Convert.ToHexString(SHA256.HashData(bytes));
		// A sector of the same content is imported once per folder.
		if (seen is not null && !seen.Contents.Add(content))
			return;

		using CR2WFile? document = ReadResource(bytes);
		if (document?.RootChunk is not worldStreamingSector sector)
		{
			import.Skip("sectors that could not be read");
			return;
		}

		SectorSnapshot snapshot;
		try
		{
			snapshot = index.ConvertForeignSector(document, sector, hash, path, content);
		}
		catch (Exception exception) when (exception is NotSupportedException or InvalidDataException)
		{
			import.Skip("sectors that could not be read");
			import.Note(Path.GetFileName(path) + ": " + exception.Message);
			return;
		}

		// Objects are gathered in a separate WorldImport and then added under the folder label, so
		// each sector's objects can be grouped apart from others.
		WorldImport temporary = new(import.Format, import.Name);
		FromSector(snapshot, temporary, nodeIndex =>
		{
			if (nodeIndex < 0 || nodeIndex >= sector.Nodes.Count || sector.Nodes[nodeIndex].Chunk is not worldEntityNode entityNode)
				return null;
			string? template = entityNode.EntityTemplate.DepotPath.GetResolvedText();
			return template is { Length: > 0 } ? (template, entityNode.AppearanceName.ToString() ?? "") : null;
		});
		import.Add(temporary, folder);
	}

	/// <summary>Adds what a sector holds about a world.</summary>
	public static void FromSector(SectorSnapshot sector, WorldImport import,
		Func<int, (string Template, string Appearance)?>? entityOf = null)
	{
		if (sector.RangeStarts.Length > 1)
			import.Note("The mod's sectors have variants (states a quest switches): their nodes are imported as plain objects.");

		foreach (SourcePlacement placement in sector.Placements)
		{
			string kind = placement.Source.NodeType;
			string name = string.IsNullOrWhiteSpace(placement.Name) ? kind : placement.Name;
			if (placement.ProxyOwner != 0 || kind == "worldEntityProxyMeshNode")
			{
				import.Skip("distant stand-ins of entities");
				continue;
			}

			if (placement.Entity is { } entity)
			{
				if (kind == "worldDeviceNode")
					import.Note("Devices are imported as plain entities: their connections to other devices are not kept.");
				import.Objects.Add(new ImportedObject(ImportedKind.Entity, name, placement.Transform)
				{
					Resource = entity.Template,
					Appearance = string.IsNullOrEmpty(entity.Appearance) ? "default" : entity.Appearance,
					Properties = entity.Door is { } door ? new ElementProperties(ElementKind.Door) { Resource = entity.Template, Appearance = entity.Appearance, Door = door } : null,
				});
				continue;
			}

			// A node without a resolved entity falls back to the template read from the sector
			// itself; "None" as appearance counts as no appearance.
			if (kind is "worldEntityNode" or "worldDeviceNode" && placement.Entity is null && entityOf?.Invoke(placement.Source.NodeIndex) is { } referenced)
			{
				if (kind == "worldDeviceNode")
					import.Note("Devices are imported as plain entities: their connections to other devices are not kept.");
				import.Objects.Add(new ImportedObject(ImportedKind.Entity, name, placement.Transform)
				{
					Resource = referenced.Template,
					Appearance = !string.IsNullOrEmpty(referenced.Appearance) && referenced.Appearance != "None" ? referenced.Appearance : "default",
				});
				continue;
			}

			if (kind == "worldCollisionNode")
				continue;

			if (placement.Element is { Kind: ElementKind.Occluder } allFx && placement.Mesh is not null)
			{
				// One occluder per instance, of the element's occluder type and autohide scale.
				MeshOccluder occluder = new(MeshOccluder.Types.Contains(allFx.OccluderType) ? allFx.OccluderType : "Default",
					Math.Clamp(allFx.AutohideScale, 0, 255));
				foreach (PlacementTransform instance in placement.InstanceOffsets.IsDefaultOrEmpty
					? [PlacementTransform.Identity] : placement.InstanceOffsets)
					import.Objects.Add(new ImportedObject(ImportedKind.Occluder, name,
						placement.InstanceOffsets.IsDefaultOrEmpty ? placement.Transform : placement.Transform.Apply(instance))
					{ Resource = placement.Mesh.Path, Occluder = occluder });
				continue;
			}

			if (placement.Element is { } element)
			{
				switch (element.Kind)
				{
					case ElementKind.Light:
						import.Objects.Add(new ImportedObject(ImportedKind.Light, name, placement.Transform)
						{ Properties = element });
						break;
					case ElementKind.Sounds:
						import.Objects.Add(new ImportedObject(ImportedKind.Sound, name, placement.Transform)
						{ Resource = element.Resource, Properties = element });
						break;
					case ElementKind.Decal:
						import.Objects.Add(new ImportedObject(ImportedKind.Decal, name, placement.Transform)
						{ Resource = element.Resource });
						break;
					case ElementKind.Area:
						import.Objects.Add(new ImportedObject(ImportedKind.Area, name, placement.Transform)
						{ Resource = element.Resource });
						break;
					default:
						import.Skip("sound emitters");
						import.Note("Sound emitters are not imported: in Studio a game sound is placed by copying one of the game's emitters.");
						break;
				}
				continue;
			}

			// Deformed meshes are checked after occluders, so a bent occluder is still imported
			// while a bent visible mesh is skipped.
			if (placement.Mesh is null || placement.Support == PlacementSupport.None && !MeshNodes.Contains(kind))
			{
				import.Skip(kind);
				continue;
			}

			if (placement.OccluderNode)
			{
				foreach (PlacementTransform instance in placement.InstanceOffsets.IsDefaultOrEmpty
					? [PlacementTransform.Identity] : placement.InstanceOffsets)
					import.Objects.Add(new ImportedObject(ImportedKind.Occluder, name,
						placement.InstanceOffsets.IsDefaultOrEmpty ? placement.Transform : placement.Transform.Apply(instance))
					{ Resource = placement.Mesh.Path, Occluder = placement.Occluder ?? new MeshOccluder("Default", 255) });
				continue;
			}

			if (!placement.Deformation.IsDefaultOrEmpty)
			{
				import.Skip("bent meshes (road pieces, cables)");
				continue;
			}

			if (!MeshNodes.Contains(kind))
				import.Skip(kind);
			else
			{
				if (kind is not ("worldMeshNode" or "worldStaticMeshNode" or "worldInstancedMeshNode"))
					import.Note("Meshes of other node kinds (destructible, rotating, cloth, proxies, plants) are imported as static meshes.");
				// A "Default" occluder on a plain mesh is dropped; only a specific type is carried
				// to the object.
				MeshOccluder? occluder = placement.Occluder is { Type: not "Default" } ? placement.Occluder : null;
				if (placement.InstanceOffsets.IsDefaultOrEmpty)
					import.Objects.Add(new ImportedObject(ImportedKind.Mesh, name, placement.Transform)
					{ Resource = placement.Mesh.Path, Appearance = placement.Mesh.Appearance, Occluder = occluder });
				else
					foreach (PlacementTransform instance in placement.InstanceOffsets)
						import.Objects.Add(new ImportedObject(ImportedKind.Mesh, name, placement.Transform.Apply(instance))
						{ Resource = placement.Mesh.Path, Appearance = placement.Mesh.Appearance, Occluder = occluder });
			}
		}

		foreach (CollisionActorRecord actor in sector.CollisionActors)
			if (!actor.Shapes.IsDefaultOrEmpty)
			{
				// An actor's index is added to the label only when its node has more than one
				// actor, and an empty node name becomes "Collision".
				string label = actor.ActorCount <= 1 ? actor.Node : $"{actor.Node} / {actor.ActorIndex}";
				import.Objects.Add(new ImportedObject(ImportedKind.Collision, label.Length > 0 ? label : "Collision", actor.Transform)
				{ Shapes = actor.Shapes, CookedSector = actor.CookedSector });
			}
	}

	private static readonly HashSet<string> MeshNodes = new(StringComparer.Ordinal)
	{
		"worldMeshNode", "worldStaticMeshNode", "worldInstancedMeshNode", "worldRotatingMeshNode",
		"worldDynamicMeshNode", "worldClothMeshNode", "worldInstancedDestructibleMeshNode",
		"worldPhysicalDestructionNode", "worldBuildingProxyMeshNode", "worldGenericProxyMeshNode",
		"worldTerrainProxyMeshNode", "worldDestructibleEntityProxyMeshNode", "worldDecorationMeshNode",
		"worldFoliageNode",
	};

	static WorldImportFiles()
	{
		// The names World Builder files use go into the name pool, so that their hashes resolve to them.
		foreach (string name in WorldBuilderReader.Presets.Concat(WorldBuilderReader.Materials))
			CNamePool.AddOrGetHash(name);
	}
}
