/*
 * Keeps a library of imported 3D models with one folder per mesh. Prepare readies a model file or
 * unpacks a zip, and Import copies that source and the textures it references into a new folder,
 * converts it through ModelImporter and writes geometry.bin and custom.json. Reimport, Save,
 * AddTexture and Delete change entries afterwards. Every mesh's metadata is read lazily into one
 * dictionary guarded by _gate, and Import, Save, Delete and Reload bump Revision and raise
 * Changed. Geometry read from disk is cached per id. LoadMesh builds preview meshes from it, and
 * Cook produces game files once per Version under cooked/.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANVORIO.Core;

namespace LANVORIO.Formats.CustomMeshes;

/// <summary>
/// The library of imported meshes, on disk as one folder each:
///
/// <code>
/// &lt;id&gt;/custom.json       metadata, import settings, materials
///          geometry.bin      the imported mesh
///          thumbnail.png     shown in the catalog
///          textures/         material textures
///          source/           the model as imported, verbatim (reimport, regenerate)
///          cooked/           the game-ready files, one folder per geometry&amp;settings version
/// </code>
/// </summary>
public sealed class CustomMeshLibrary : ICustomMeshSource
{
    /// <summary>
    /// Null until the first Items() call, and set back to null by Reload so the next access rescans
    /// the folders; keys compare without regard to case.
    /// </summary>
    private Dictionary<string, CustomMeshInfo>? _items;
    /// <summary>
    /// Monitor locks are reentrant, so the public readers can hold this lock and still call
    /// Items(), which takes it again.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Parsed geometry per mesh id, filled by Geometry(). Reimport and Delete evict the entry so
    /// the next read goes back to geometry.bin.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Version, CustomGeometry Geometry)> _geometry = new();

    /// <summary>
    /// Shared by reading and writing custom.json: fields are included, NaN and Infinity round-trip
    /// as named literals, and enums are written as their names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented                          = true,
        IncludeFields                          = true,
        NumberHandling                         = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters                             = { new JsonStringEnumConverter() }
    };

    public CustomMeshLibrary(string directory)
    {
        Directory = directory;
        // The library folder exists from construction on, so Items() can enumerate it without
        // checking.
        System.IO.Directory.CreateDirectory(directory);
    }

    public string Directory { get; }
    /// <summary>
    /// Counts the calls to Touched, so a listener can tell whether the library moved on since it
    /// last looked.
    /// </summary>
    public long Revision { get; private set; }
    public event Action? Changed;

    public string Folder(string id) => Path.Combine(Directory, id);
    public string TexturesFolder(string id) => Path.Combine(Folder(id), "textures");
    public string SourceFolder(string id) => Path.Combine(Folder(id), "source");
    public string ThumbnailPath(string id) => Path.Combine(Folder(id), "thumbnail.png");

    private string InfoPath(string id) => Path.Combine(Folder(id), "custom.json");
    private string GeometryPath(string id) => Path.Combine(Folder(id), "geometry.bin");
    /// <summary>
    /// One folder per metadata version, for example version 4 gives cooked/v4-f3; Save bumps
    /// Version, so each save points Cook at a fresh folder.
    /// </summary>
    private string CookedFolder(CustomMeshInfo info) => Path.Combine(Folder(info.Id), "cooked", $"v{info.Version}-f3");

    /// <summary>
    /// Builds the cache on first use by scanning every subfolder for a custom.json, then returns
    /// the same dictionary until Reload clears it. Callers mutate the returned dictionary, so they
    /// hold _gate around it.
    /// </summary>
    private Dictionary<string, CustomMeshInfo> Items()
    {
        lock (_gate)
        {
            if (_items is not null) return _items;
            Dictionary<string, CustomMeshInfo> found = new(StringComparer.OrdinalIgnoreCase);
            foreach (string folder in System.IO.Directory.EnumerateDirectories(Directory))
            {
                string id = Path.GetFileName(folder);
                // A folder is skipped unless its name passes IsValidId and it holds a custom.json.
                if (!CustomMeshPaths.IsValidId(id) || !File.Exists(InfoPath(id))) continue;
                try
                {
                    CustomMeshInfo? info = JsonSerializer.Deserialize<CustomMeshInfo>(File.ReadAllText(InfoPath(id)), Json);
                    // A record whose Id differs from its folder name is dropped, so an id always
                    // maps to its own folder.
                    if (info is not null && info.Id == id) found[id] = info;
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
            }
            return _items = found;
        }
    }

    /// <summary>Most recently modified first.</summary>
    public IReadOnlyList<CustomMeshInfo> List() { lock (_gate) return Items().Values.OrderByDescending(static i => i.Modified).ToList(); }

    public CustomMeshInfo? Get(string id) { lock (_gate) return Items().GetValueOrDefault(id); }
    /// <summary>
    /// A linear scan that returns the first record with a matching hash, or null when there is
    /// none.
    /// </summary>
    public CustomMeshInfo? ByHash(ulong hash) { lock (_gate) return Items().Values.FirstOrDefault(i => i.Hash == hash); }

    public void Reload()
    {
        // Only the cache is dropped; the folders are read again on the next access.
        lock (_gate) _items = null;
        Touched();
    }
    private void Touched()
    {
        Revision++;
        // Changed is raised on the calling thread after Revision has moved on, so handlers see the
        // new count.
        if (Changed is not null) Changed();
    }

    /// <summary>Readies a model or a zip for import; a zip is unpacked into a temporary folder.</summary>
    public PreparedSource Prepare(string path)
    {
        if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // Each zip gets its own folder under _incoming, named by the first ten hex digits of a
            // fresh GUID, so two imports of the same archive do not collide.
            string folder = Path.Combine(Directory, "_incoming", Guid.NewGuid().ToString("N")[..10]);
            System.IO.Directory.CreateDirectory(folder);
            ZipFile.ExtractToDirectory(path, folder, overwriteFiles: true);
            // The extracted folder stays behind when no model is found.
            string model = FindModel(folder) ?? throw new InvalidDataException("This zip holds no 3D model (FBX, glTF, GLB, OBJ, DAE...).");
            // Unpacked marks the folder as disposable: Import moves it whole into the mesh's
            // source folder instead of copying from it.
            return new PreparedSource(model, folder, Unpacked: true, License: ReadLicense(folder)) { ArchiveName = Path.GetFileNameWithoutExtension(path) };
        }

        // Any extension other than .zip must be one that ModelImporter lists, compared in lower
        // case.
        if (!ModelImporter.Extensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
            throw new InvalidDataException("Not a supported 3D model: " + Path.GetFileName(path));
        string parent = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // For a loose file the containing folder stands in as the source folder, used for the
        // license lookup and as a texture search path.
        return new PreparedSource(Path.GetFullPath(path), parent, Unpacked: false, License: ReadLicense(parent));
    }

    // glTF and GLB first, then FBX, then OBJ, then the rest; among equals the shallowest file wins.
    private static string? FindModel(string folder) => System.IO.Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
        .Where(static f => ModelImporter.Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
        .OrderBy(Rank).ThenBy(static f => f.Count(static c => c == Path.DirectorySeparatorChar))
        .FirstOrDefault();
    /// <summary>
    /// For example, with a model.fbx at the root and a scene.glb one folder down, the glb wins on
    /// rank 0 before depth is compared; with two glb files, the one whose path has fewer separators
    /// wins.
    /// </summary>
    private static int Rank(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".glb" => 0,
        ".gltf" => 0,
        ".fbx" => 1,
        ".obj" => 2,
        _ => 3,
    };

    /// <summary>
    /// Looks only in the folder itself, not in subfolders, and returns null when no listed name
    /// exists or none can be read.
    /// </summary>
    private static string? ReadLicense(string folder)
    {
        // the common names, in the common spellings; the first one that can be read wins, cut to 4000 characters
        foreach (string name in new[] { "license.txt", "LICENSE.txt", "license.md", "readme.txt", "credits.txt" })
        {
            string file = Path.Combine(folder, name);
            if (!File.Exists(file)) continue;
            try
            {
                string text = File.ReadAllText(file).Trim();
                // A file of 6000 characters comes back as its first 4000 after trimming.
                return text.Length > 4_000 ? text[..4_000] : text;
            }
            catch (IOException) { }
        }
        return null;
    }

    /// <summary>
    /// The source folder is given as the place to look for textures the model refers to.
    /// </summary>
    public ModelAnalysis Analyze(PreparedSource source) => ModelImporter.Analyze(source.ModelPath, [source.Folder]);

    /// <summary>Imports the prepared source and adds it to the library. Returns what was imported.</summary>
    public CustomMeshInfo Import(PreparedSource source, string name, CustomImportSettings settings, IProgress<string>? progress = null)
    {
        // A blank name falls back to the name the prepared source carries; otherwise surrounding
        // whitespace is trimmed.
        name = string.IsNullOrWhiteSpace(name) ? source.Name : name.Trim();
        string id = CustomMeshPaths.NewId(name, "mesh");
        string folder = Folder(id);
        // Any failure below deletes the half-built mesh folder and rethrows, so no partial entry
        // is left on disk or in the cache.
        try
        {
            System.IO.Directory.CreateDirectory(folder);
            progress?.Report("Copying the source…");
            string sourceFolder = SourceFolder(id);
            string modelPath;
            if (source.Unpacked)
            {
                // take it over in one piece: a textured model hands you thirty files and no instructions
                System.IO.Directory.Move(source.Folder, sourceFolder);
                // The model's path relative to the unpacked folder is carried over, so a model in
                // a subfolder of the zip is found again inside source/.
                modelPath = Path.Combine(sourceFolder, Path.GetRelativePath(source.Folder, source.ModelPath));
            }
            else
            {
                System.IO.Directory.CreateDirectory(sourceFolder);
                // Only the model and the files it names are copied; the returned path is the copy
                // inside source/.
                modelPath = CopyWithCompanions(source.ModelPath, sourceFolder);
            }
            progress?.Report("Reading the model…");
            // A loose file's original folder stays searchable, so textures that CopyWithCompanions
            // did not take can still be found there.
            string[] textureFolders = source.Unpacked ? [sourceFolder] : [sourceFolder, source.Folder];
            ImportedModel imported = ModelImporter.Import(modelPath, settings, textureFolders);

            progress?.Report("Copying the textures…");
            string textures = TexturesFolder(id);
            System.IO.Directory.CreateDirectory(textures);
            Dictionary<string, string?> copied = new(StringComparer.OrdinalIgnoreCase);
            HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
            // Copies one texture reference into textures/ and returns its new file name. The
            // result is memoized per reference, including null for a texture that was not found,
            // so a texture shared by several materials is copied once and a missing one is not
            // searched again.
            string? Copy(string? reference)
            {
                if (reference is null || !settings.ImportMaterials) return null;
                if (copied.TryGetValue(reference, out string? taken)) return taken;

                string? file = null;
                if (imported.Embedded.TryGetValue(reference, out byte[]? raw))
                {
                    // Embedded bytes that start with the JPEG marker FF D8 get .jpg; everything
                    // else is saved as .png.
                    string extension = raw.Length > 3 && raw[0] == 0xFF && raw[1] == 0xD8 ? ".jpg" : ".png";
                    // The number is the count of references handled so far, so the third distinct
                    // reference becomes embedded_2 plus its extension.
                    file = Unique(used, "embedded_" + copied.Count + extension);
                    File.WriteAllBytes(Path.Combine(textures, file), raw);
                }
                else if (imported.Analysis.Textures.GetValueOrDefault(reference) is { } path && File.Exists(path))
                {
                    // External files keep their names; Unique adds a suffix when two textures from
                    // different folders share one.
                    file = Unique(used, Path.GetFileName(path));
                    File.Copy(path, Path.Combine(textures, file), overwrite: true);
                }
                return copied[reference] = file;
            }
            // With ImportMaterials off each material keeps only its name, with every texture slot
            // and other setting at the record's defaults.
            ImmutableArray<CustomMaterial> materials = imported.Materials.Select(m => settings.ImportMaterials
                ? m with { BaseColorTexture = Copy(m.BaseColorTexture), RoughnessTexture = Copy(m.RoughnessTexture), MetalnessTexture = Copy(m.MetalnessTexture), NormalTexture = Copy(m.NormalTexture), EmissiveTexture = Copy(m.EmissiveTexture) }
                : new CustomMaterial(m.Name)).ToImmutableArray();

            // The geometry is written before custom.json, so a folder that Items() can list always
            // has its geometry file.
            using (Stream output = File.Create(GeometryPath(id))) imported.Geometry.Write(output);

            DateTimeOffset now = DateTimeOffset.Now;
            CustomMeshInfo info = new(id, name)
            {
                SourceFile = Path.GetFileName(source.ModelPath),
                SourceModel = Path.GetRelativePath(sourceFolder, modelPath),
                Created    = now,
                Modified   = now,
                Import     = settings,
                Materials  = materials,
                Bounds     = imported.Geometry.Bounds,
                Vertices   = imported.Geometry.Submeshes.Sum(static s => s.Positions.Length),
                Triangles  = imported.Geometry.Submeshes.Sum(static s => s.TriangleCount),
                Submeshes  = imported.Geometry.Submeshes.Length,
                Warnings   = imported.Warnings,
                Credits    = source.License ?? "",
            };
            WriteInfo(info);
            // The new record goes straight into the cache, so no rescan is needed; if the cache
            // was not built yet, Items() scans the disk and picks up the custom.json just written.
            lock (_gate) Items()[id] = info;
            Touched();
            return info;
        }
        catch
        {
            // When the zip folder was already moved into source/, it is deleted with the mesh
            // folder.
            try { if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, recursive: true); }
            catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// Returns the file name unchanged if it is free and otherwise tries stem_2, stem_3 and so on;
    /// for example rock.png taken twice gives rock_2.png and then rock_3.png. The chosen name is
    /// added to used.
    /// </summary>
    private static string Unique(HashSet<string> used, string file)
    {
        string stem = Path.GetFileNameWithoutExtension(file);
        string extension = Path.GetExtension(file);
        string candidate = file;
        int number = 2;
        while (!used.Add(candidate)) candidate = $"{stem}_{number++}{extension}";
        return candidate;
    }

    /// <summary>Takes the model and everything it points at; nothing it does not mention gets in.</summary>
    private static string CopyWithCompanions(string model, string target)
    {
        // Relative references in the model resolve against the model's own folder.
        string folder = Path.GetDirectoryName(model)!;
        HashSet<string> companions = new(StringComparer.OrdinalIgnoreCase) { model };
        try
        {
            switch (Path.GetExtension(model).ToLowerInvariant())
            {
                // Takes every non-empty uri in buffers and images, except data: URIs, which carry
                // their bytes inline; escapes such as %20 are decoded before the path is built.
                case ".gltf":
                {
                    using JsonDocument json = JsonDocument.Parse(File.ReadAllText(model));
                    foreach (string section in new[] { "buffers", "images" })
                        if (json.RootElement.TryGetProperty(section, out JsonElement list))
                            foreach (JsonElement entry in list.EnumerateArray())
                                if (entry.TryGetProperty("uri", out JsonElement uri) && uri.GetString() is { Length: > 0 } reference && !reference.StartsWith("data:", StringComparison.Ordinal))
                                    companions.Add(Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(reference))));
                    break;
                }
                case ".obj":
                    // Only the first 5000 lines are searched for mtllib; "mtllib scene.mtl" adds
                    // scene.mtl from the model's folder.
                    foreach (string line in File.ReadLines(model).Take(5_000))
                        if (line.StartsWith("mtllib ", StringComparison.Ordinal))
                            companions.Add(Path.GetFullPath(Path.Combine(folder, line[7..].Trim())));
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or ArgumentException) { }

        // Referenced files that do not exist are skipped silently.
        foreach (string file in companions.Where(File.Exists))
        {
            string relative = Path.GetRelativePath(folder, file);
            // The flattened copy may no longer match the relative uri written in the model.
            if (relative.StartsWith("..", StringComparison.Ordinal)) relative = Path.GetFileName(file);  // a buffer above the model; keep the name, drop the climb
            string destination = Path.Combine(target, relative);
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
        // The model itself always lies in the model folder, so its copy is at the top of the
        // target.
        return Path.Combine(target, Path.GetFileName(model));
    }

    /// <summary>Imports the source again with new settings, in place. The materials stay when their count does.</summary>
    public CustomMeshInfo Reimport(string id, CustomImportSettings settings, IProgress<string>? progress = null)
    {
        CustomMeshInfo info = Get(id) ?? throw new InvalidOperationException("This custom mesh is no longer in the library.");
        // When SourceModel is empty the source file name is looked for at the top of source/.
        string model = Path.Combine(SourceFolder(id), info.SourceModel.Length > 0 ? info.SourceModel : info.SourceFile);
        if (!File.Exists(model)) throw new FileNotFoundException("The source of this custom mesh is missing: " + model);

        progress?.Report("Reading the model…");
        // Only the copied source folder is searched for textures now.
        ImportedModel imported = ModelImporter.Import(model, settings, [SourceFolder(id)]);

        // Keep what was already chosen for each slot, so reimporting does not throw the texturing away
        ImmutableArray<CustomMaterial> materials = info.Materials.Length == imported.Materials.Length
            ? info.Materials
            : imported.Materials.Select(m =>
            {
                // Backslashes become slashes first, so a Windows-style reference still reduces to
                // its file name on any platform.
                string? Keep(string? reference) => reference is not null && File.Exists(Path.Combine(TexturesFolder(id), Path.GetFileName(reference.Replace('\\', '/')))) ? Path.GetFileName(reference.Replace('\\', '/')) : null;
                return m with { BaseColorTexture = Keep(m.BaseColorTexture), RoughnessTexture = Keep(m.RoughnessTexture), MetalnessTexture = Keep(m.MetalnessTexture), NormalTexture = Keep(m.NormalTexture), EmissiveTexture = Keep(m.EmissiveTexture) };
            }).ToImmutableArray();

        // geometry.bin is overwritten in place, and the cached copy is dropped so Geometry() reads
        // the new file.
        using (Stream output = File.Create(GeometryPath(id))) imported.Geometry.Write(output);
        _geometry.TryRemove(id, out _);

        // Going through Save bumps the version, deletes the stale cook and raises Changed.
        return Save(info with
        {
            Import     = settings,
            Materials  = materials,
            Bounds     = imported.Geometry.Bounds,
            Vertices   = imported.Geometry.Submeshes.Sum(static s => s.Positions.Length),
            Triangles  = imported.Geometry.Submeshes.Sum(static s => s.TriangleCount),
            Submeshes  = imported.Geometry.Submeshes.Length,
            Warnings   = imported.Warnings,
        });
    }

    /// <summary>The analysis of the copied source, to restore the import controls with.</summary>
    public ModelAnalysis AnalyzeSource(string id)
    {
        CustomMeshInfo info = Get(id) ?? throw new InvalidOperationException("This custom mesh is no longer in the library.");
        string model = Path.Combine(SourceFolder(id), info.SourceModel.Length > 0 ? info.SourceModel : info.SourceFile);
        return ModelImporter.Analyze(model, [SourceFolder(id)]);
    }
    public CustomMeshInfo Save(CustomMeshInfo info)
    {
        // The new version is counted from the stored record, not from the one passed in; with
        // stored version 3 the saved record is version 4, whatever info carries.
        CustomMeshInfo current = Get(info.Id) ?? throw new InvalidOperationException("This custom mesh is no longer in the library.");
        CustomMeshInfo saved = info with { Version = current.Version + 1, Modified = DateTimeOffset.Now };
        WriteInfo(saved);
        lock (_gate) Items()[saved.Id] = saved;
        // Removing the whole cooked folder also removes the cooks of earlier versions.
        TryDelete(Path.Combine(Folder(info.Id), "cooked"));          // whatever the old settings cooked into is stale now
        Touched();
        return saved;
    }

    /// <summary>
    /// Copies an image into the mesh's textures/ and returns the file name to store in a material
    /// slot.
    /// </summary>
    public string AddTexture(string id, string file)
    {
        string folder = TexturesFolder(id);
        System.IO.Directory.CreateDirectory(folder);
        string name = Path.GetFileName(file), destination = Path.Combine(folder, name);
        // A name clash with a different file picks name_2, name_3 and so on; passing a file that
        // already is the destination keeps its name and copies nothing.
        if (File.Exists(destination) && !string.Equals(Path.GetFullPath(file), destination, StringComparison.OrdinalIgnoreCase))
        {
            int number = 2;
            while (File.Exists(destination)) destination = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)}_{number++}{Path.GetExtension(name)}");
        }
        if (!string.Equals(Path.GetFullPath(file), destination, StringComparison.OrdinalIgnoreCase)) File.Copy(file, destination, overwrite: true);
        return Path.GetFileName(destination);
    }
    public void Delete(string id)
    {
        // The record leaves the cache before its folder is deleted, so readers stop finding it
        // first.
        lock (_gate) Items().Remove(id);
        TryDelete(Folder(id));
        _geometry.TryRemove(id, out _);
        Touched();
    }

    private void WriteInfo(CustomMeshInfo info)
    {
        string path = InfoPath(info.Id);
        // Writing to a .tmp file and then moving it over custom.json means a failed write leaves
        // the previous file whole.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(info, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }
    internal static void TryDelete(string folder)
    {
        // Files that are locked or protected are left in place without an error.
        try { if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public CustomGeometry Geometry(CustomMeshInfo info)
    {
        // A cached geometry is returned without checking the version stored beside it.
        if (_geometry.TryGetValue(info.Id, out var cached)) return cached.Geometry;
        using Stream input = File.OpenRead(GeometryPath(info.Id));
        CustomGeometry geometry = CustomGeometry.Read(input);
        _geometry[info.Id] = (info.Version, geometry);
        return geometry;
    }

    // ----- the importers' ICustomMeshSource -------------------------------------------------
    public bool Has(ulong hash) => ByHash(hash) is not null;
    public ArchiveResource? Find(ulong hash)
    {
        CustomMeshInfo? info = ByHash(hash);
        // The size is 48 bytes per vertex plus 12 per triangle: 1000 vertices and 500 triangles
        // give 54,000.
        return info is null ? null : new ArchiveResource(hash, info.MeshPath, "custom", info.Vertices * 48L + info.Triangles * 12L);
    }

    /// <summary>Rebuilds an imported mesh for layout and preview; nothing is written.</summary>
    public MeshAsset LoadMesh(ulong hash, int surfaces, CancellationToken cancellation, Func<CustomMaterial, bool>? oneSided = null)
    {
        // Uses the same linear hash lookup as Has and Find, and throws when no mesh carries the
        // hash.
        CustomMeshInfo info = ByHash(hash) ?? throw new FileNotFoundException($"Unknown custom mesh {hash}.");
        CustomGeometry geometry = Geometry(info);
        MeshPart[] parts = new MeshPart[geometry.Submeshes.Length];
        Vector4[] tints = new Vector4[parts.Length];
        SurfaceTexture?[] textures = new SurfaceTexture?[parts.Length];
        Dictionary<string, SurfaceTexture?> loaded = new(StringComparer.OrdinalIgnoreCase);
        // Requested sizes are clamped to 64..1024: 2000 gives 1024, 10 gives 64, and zero or less
        // means 512.
        int detail = surfaces > 0 ? Math.Clamp(surfaces, 64, 1024) : 512;
        for (int index = 0; index < parts.Length; index++)
        {
            cancellation.ThrowIfCancellationRequested();
            CustomSubmesh submesh = geometry.Submeshes[index];
            MeshVertex[] vertices = new MeshVertex[submesh.Positions.Length];
            for (int v = 0; v < vertices.Length; v++) vertices[v] = new MeshVertex(submesh.Positions[v], submesh.Normals[v]);
            uint[] indices = new uint[submesh.Indices.Length];
            // reverse the winding of each triangle
            for (int i = 0; i + 2 < indices.Length; i += 3) { indices[i] = submesh.Indices[i + 1]; indices[i + 1] = submesh.Indices[i]; indices[i + 2] = submesh.Indices[i + 2]; }
            // A submesh whose material index is past the end of the list gets a plain material
            // named Default.
            CustomMaterial material = info.Materials.ElementAtOrDefault(submesh.Material) ?? new CustomMaterial("Default");
            parts[index] = new MeshPart($"piece {index}", 1, vertices, indices) { Uv = (Vector2[])submesh.Uv.Clone(), OneSided = oneSided?.Invoke(material) == true };
            // The tint is the base color's RGB with alpha forced to 1.
            tints[index] = material.Kind == CustomMaterialKind.Emissive ? new Vector4(material.BaseColor.X, material.BaseColor.Y, material.BaseColor.Z, 1) : new Vector4(material.BaseColor.X, material.BaseColor.Y, material.BaseColor.Z, 1);
            // DetailMask materials never get a preview texture.
            if (material.Kind != CustomMaterialKind.DetailMask && material.BaseColorTexture is { } texture)
            {
                // The key holds every input to the decoded pixels, so parts sharing a texture,
                // color and cutout decode it once.
                string key = $"{texture}|{material.BaseColor}|{material.AlphaCutout}|{material.AlphaThreshold}";
                if (!loaded.TryGetValue(key, out SurfaceTexture? decoded))
                {
                    try
                    {
                        RgbaImage source = TextureFiles.Fit(TextureFiles.Load(Path.Combine(TexturesFolder(info.Id), texture)), detail);
                        RgbaImage tinted = TextureFiles.Tint(source, material.BaseColor with { W = 1 });
                        RgbaImage keyed = TextureFiles.PreviewAlpha(tinted, material.AlphaCutout, material.AlphaThreshold);
                        string tag = material.AlphaCutout ? $":cut{material.AlphaThreshold:0.###}" : "";
                        // The texture id carries the mesh version, detail size and cutout
                        // threshold, so a change to any of them gives a different id.
                        decoded = new SurfaceTexture($"custom:{info.Id}:{info.Version}:{texture}:{detail}{tag}", keyed.Width, keyed.Height, keyed.Pixels);
                    }
                    catch (Exception ex) when (ex is IOException or SixLabors.ImageSharp.UnknownImageFormatException or SixLabors.ImageSharp.InvalidImageContentException or NotSupportedException)
                    {
                        // An unreadable image leaves the part untextured; the null is cached so
                        // the same file is not tried again.
                        decoded = null;
                    }
                    loaded[key] = decoded;
                }
                textures[index] = decoded;
            }
        }
        return new MeshAsset(info.MeshPath, $"custom:{info.Id}:{info.Version}", parts, geometry.Bounds, "custom")
        {
            AppearanceColors = new Dictionary<string, Vector4[]> { ["default"] = tints },
            PartTextures     = textures.Any(static t => t is not null) ? textures : null,
        };
    }

    /// <summary>The cooked archive files of the custom mesh with this hash.</summary>
    public IReadOnlyList<CookedFile> Cook(ulong hash, GameArchiveIndex index, IProgress<string>? progress, CancellationToken cancellation)
        => Cook(ByHash(hash) ?? throw new FileNotFoundException($"Custom mesh {hash} is not in the library."), index, progress, cancellation);

    /// <summary>Cooks once per geometry+settings version; later calls reuse the cooked folder.</summary>
    public IReadOnlyList<CookedFile> Cook(CustomMeshInfo info, GameArchiveIndex index, IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        // files.json is written only after every cooked file, so its presence means a full cook
        // finished in this folder.
        string folder = CookedFolder(info);
        string metadata = Path.Combine(folder, "files.json");
        if (File.Exists(metadata))
        {
            try
            {
                List<CookedFile> cached = (JsonSerializer.Deserialize<string[]>(File.ReadAllText(metadata)) ?? [])
                    .Select(p => new CookedFile(p, File.ReadAllBytes(Path.Combine(folder, p)))).ToList();
                // A cook is reused only if files.json lists at least one file and every one can be
                // read; otherwise it is cooked again.
                if (cached.Count > 0) return cached;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        // out of date: the settings or the geometry moved on, so the old cook goes
        foreach (string old in System.IO.Directory.Exists(Path.GetDirectoryName(folder)!) ? System.IO.Directory.GetDirectories(Path.GetDirectoryName(folder)!) : Array.Empty<string>())
            if (!string.Equals(old, folder, StringComparison.OrdinalIgnoreCase)) TryDelete(old);
        // The cooker gets a scratch folder inside the version folder, removed once the results are
        // on disk.
        IReadOnlyList<CookedFile> files = CustomMeshCooker.Cook(info, Geometry(info), TexturesFolder(info.Id), index, Path.Combine(folder, "work"), progress, cancellation);
        foreach (CookedFile file in files)
        {
            string disk = Path.Combine(folder, file.Path);
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(disk)!);
            // Each result is stored under its archive path, so the next call can load it from the
            // list in files.json.
            File.WriteAllBytes(disk, file.Bytes);
        }
        File.WriteAllText(metadata, JsonSerializer.Serialize(files.Select(static f => f.Path).ToArray()));
        TryDelete(Path.Combine(folder, "work"));
        return files;
    }
}
