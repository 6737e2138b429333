using System.Text.Json;
using System.Text.Json.Serialization;
using LANVORIO.Core;
using LANVORIO.Formats.CustomMeshes;
using WolvenKit.RED4.Types;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Formats.CustomDecals;

/// <summary>
/// The library of custom decals, on disk as one folder each:
///
/// <code>
/// &lt;id&gt;/decal.json      name, size, emission, version
///          image.png       the picture
///          thumbnail.png   shown in the catalog
///          cooked/         the game-ready material and texture
/// </code>
/// </summary>
public sealed class CustomDecalLibrary : ICustomDecalSource
{
    /// <summary>The game's decal templates: plain, and one that reads its picture as emission.</summary>
    public const string DecalTemplate = @"base\materials\decal.remt";
    public const string EmissiveTemplate = @"base\materials\decal_emissive_color.remt";
    private const int ThumbnailSize = 256;
    private const int MaximumImageSize = 2048;

    private Dictionary<string, CustomDecalInfo>? _items;
    private readonly object _gate = new();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public CustomDecalLibrary(string directory)
    {
        Directory = directory;
        System.IO.Directory.CreateDirectory(directory);
    }

    public string Directory { get; }

    public string Folder(string id) => Path.Combine(Directory, id);
    public string ImagePath(CustomDecalInfo info) => Path.Combine(Folder(info.Id), info.File);
    public string ThumbnailPath(string id) => Path.Combine(Folder(id), "thumbnail.png");
    private string InfoPath(string id) => Path.Combine(Folder(id), "decal.json");

    private Dictionary<string, CustomDecalInfo> Items()
    {
        lock (_gate)
        {
            if (_items is not null) return _items;
            Dictionary<string, CustomDecalInfo> found = new(StringComparer.OrdinalIgnoreCase);
            foreach (string folder in System.IO.Directory.EnumerateDirectories(Directory))
            {
                string id = Path.GetFileName(folder);
                // Folders with an invalid id or no decal.json are not decals.
                if (!CustomMeshPaths.IsValidId(id) || !System.IO.File.Exists(InfoPath(id))) continue;
                try
                {
                    var info = JsonSerializer.Deserialize<CustomDecalInfo>(System.IO.File.ReadAllText(InfoPath(id)), Json);
                    if (info is not null && info.Id == id) found[id] = info;
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
            }
            return _items = found;
        }
    }

    /// <summary>By name.</summary>
    public IReadOnlyList<CustomDecalInfo> List() { lock (_gate) return [.. Items().Values.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)]; }

    public CustomDecalInfo? Get(string id) { lock (_gate) return Items().GetValueOrDefault(id); }

    /// <summary>A decal by id, or else by name (case ignored).</summary>
    public CustomDecalInfo? Resolve(string idOrName) { lock (_gate) return Get(idOrName)
        ?? Items().Values.FirstOrDefault(i => i.Name.Equals(idOrName, StringComparison.OrdinalIgnoreCase)); }

    /// <summary>The decal a material path of the custom decal root names.</summary>
    public CustomDecalInfo? ByMaterialPath(string? path) => CustomDecalPaths.IdOf(path) is { } id ? Get(id) : null;

    /// <summary>Drops the cache; the folders are read again on the next access.</summary>
    public void Reload()
    {
        lock (_gate) _items = null;
    }

    /// <summary>A new decal from a picture, named after its file; <paramref name="trim"/> cuts away fully
    /// transparent borders first.</summary>
    public CustomDecalInfo ImportPng(string path, bool trim)
    {
        string name = Path.GetFileNameWithoutExtension(path).Replace('_', ' ').Replace('-', ' ').Trim();
        name = name.Length == 0 ? "Decal" : char.ToUpperInvariant(name[0]) + name[1..];
        string id = CustomMeshPaths.NewId(name, "decal");
        var image = Prepare(path, trim);
        System.IO.Directory.CreateDirectory(Folder(id));
        try
        {
            var now = DateTimeOffset.Now;
            var info = new CustomDecalInfo(id, name) { Width = image.Width, Height = image.Height, Created = now, Modified = now };
            WritePictures(info, image);
            WriteInfo(info);
            lock (_gate) Items()[id] = info;
            return info;
        }
        catch
        {
            CustomMeshLibrary.TryDelete(Folder(id));
            throw;
        }
    }

    /// <summary>Stores changed settings; the cooked files are made again on the next cook.</summary>
    public CustomDecalInfo Save(CustomDecalInfo info)
    {
        _ = Get(info.Id) ?? throw new InvalidOperationException("This decal is no longer in the library.");
        var saved = info with { Modified = DateTimeOffset.Now };
        WriteInfo(saved);
        lock (_gate) Items()[saved.Id] = saved;
        CustomMeshLibrary.TryDelete(Path.Combine(Folder(info.Id), "cooked"));
        return saved;
    }

    public CustomDecalInfo Rename(string id, string name)
    {
        var info = Get(id) ?? throw new InvalidOperationException("This decal is no longer in the library.");
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("A decal needs a name.");
        return Save(info with { Name = name });
    }

    /// <summary>Swaps the picture, keeping the decal's id and settings; the version goes up.</summary>
    public CustomDecalInfo ReplaceImage(string id, string path, bool trim)
    {
        var info = Get(id) ?? throw new InvalidOperationException("This decal is no longer in the library.");
        var image = Prepare(path, trim);
        var replaced = info with { Version = info.Version + 1, Width = image.Width, Height = image.Height };
        WritePictures(replaced, image);
        return Save(replaced);
    }

    public void Delete(string id)
    {
        lock (_gate) Items().Remove(id);
        CustomMeshLibrary.TryDelete(Folder(id));
    }

    /// <summary>The game-ready texture and material instance of a decal, kept in its cooked folder.</summary>
    public IReadOnlyList<CookedFile> Cook(CustomDecalInfo info)
    {
        string cooked = Path.Combine(Folder(info.Id), "cooked", $"v{info.Version}");
        string texturePath = Path.Combine(cooked, "texture.xbm"), materialPath = Path.Combine(cooked, "material.mi");
        if (!System.IO.File.Exists(texturePath) || !System.IO.File.Exists(materialPath))
        {
            System.IO.Directory.CreateDirectory(cooked);
            var image = TextureFiles.Fit(TextureFiles.Load(ImagePath(info)), MaximumImageSize);
            System.IO.File.WriteAllBytes(texturePath, XbmWriter.Write(image, TextureKind.ColorAlpha));
            System.IO.File.WriteAllBytes(materialPath, CustomCr2w.Write(MaterialInstance(info)));
        }
        return
        [
            new CookedFile(CustomDecalPaths.Texture(info.Id), System.IO.File.ReadAllBytes(texturePath)),
            new CookedFile(CustomDecalPaths.Material(info.Id), System.IO.File.ReadAllBytes(materialPath)),
        ];
    }

    /// <summary>The decal's material: the game's decal template with the cooked picture, as emission when asked.</summary>
    private static CMaterialInstance MaterialInstance(CustomDecalInfo info)
    {
        var picture = new CResourceReference<ITexture>(CustomDecalPaths.Texture(info.Id));
        var instance = new CMaterialInstance
        {
            BaseMaterial = new CResourceReference<IMaterial>(info.Emissive ? EmissiveTemplate : DecalTemplate),
        };
        if (info.Emissive)
        {
            instance.Values.Add(new CKeyValuePair("Emissive", picture));
            instance.Values.Add(new CKeyValuePair("EmissiveEV", (CFloat)info.EmissiveEV));
        }
        else instance.Values.Add(new CKeyValuePair("DiffuseTexture", picture));
        return instance;
    }

    // ----- the index's ICustomDecalSource ----------------------------------------------------

    /// <summary>The decal whose material, cooked texture or preview picture has this path hash.</summary>
    private (CustomDecalInfo Info, string Path)? Owner(ulong hash)
    {
        lock (_gate)
        foreach (var info in Items().Values)
            foreach (string path in new[] { CustomDecalPaths.Material(info.Id), CustomDecalPaths.Texture(info.Id), CustomDecalPaths.PreviewTexture(info.Id, info.Version) })
                if (CustomMeshInfo.Fnv1a64(path) == hash) return (info, path);
        return null;
    }

    public ArchiveResource? Find(ulong hash) => Owner(hash) is { } owner
        ? new ArchiveResource(hash, owner.Path, "custom", new FileInfo(ImagePath(owner.Info)) is { Exists: true } file ? file.Length : 0)
        : null;

    /// <summary>The viewport's decal material: the preview picture, tinted white, glowing when emissive.</summary>
    public DecalMaterial? Material(ulong hash)
    {
        if (Owner(hash) is not { } owner || owner.Path != CustomDecalPaths.Material(owner.Info.Id)) return null;
        var info = owner.Info;
        return new DecalMaterial($"decal:{hash:x16}")
        {
            Diffuse = CustomMeshInfo.Fnv1a64(CustomDecalPaths.PreviewTexture(info.Id, info.Version)),
            Color = Vector3.One,
            Alpha = 1f,
            Emissive = info.Emissive ? GameArchiveIndex.Intensity(info.EmissiveEV) : 0f,
        };
    }

    /// <summary>The picture as an sRGB texture no larger than <paramref name="maximumSize"/>.</summary>
    public TextureData? Texture(ulong hash, int maximumSize)
    {
        if (Owner(hash) is not { } owner || owner.Path == CustomDecalPaths.Material(owner.Info.Id)) return null;
        try
        {
            var image = TextureFiles.Fit(TextureFiles.Load(ImagePath(owner.Info)), Math.Clamp(maximumSize, 16, MaximumImageSize));
            return new TextureData(image.Width, image.Height, TextureEncoding.Rgba8, true, [image.Pixels], [image.Width * 4]);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // ----- files ---------------------------------------------------------------------------

    private static RgbaImage Prepare(string path, bool trim)
    {
        var image = TextureFiles.Load(path);
        if (trim) image = Trim(image);
        return TextureFiles.Shrink(image, MaximumImageSize);
    }

    /// <summary>The smallest rectangle holding every pixel that is not fully transparent; the whole image when
    /// none is.</summary>
    private static RgbaImage Trim(RgbaImage image)
    {
        int left = image.Width, right = -1, top = image.Height, bottom = -1;
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
                if (image.Pixels[(y * image.Width + x) * 4 + 3] != 0)
                {
                    left = Math.Min(left, x); right = Math.Max(right, x);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }
        if (right < 0 || (left == 0 && top == 0 && right == image.Width - 1 && bottom == image.Height - 1)) return image;
        int width = right - left + 1, height = bottom - top + 1;
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            image.Pixels.AsSpan(((top + y) * image.Width + left) * 4, width * 4).CopyTo(pixels.AsSpan(y * width * 4));
        return new RgbaImage(width, height, pixels);
    }

    private void WritePictures(CustomDecalInfo info, RgbaImage image)
    {
        TextureFiles.SavePng(image, ImagePath(info));
        TextureFiles.SavePng(TextureFiles.Shrink(image, ThumbnailSize), ThumbnailPath(info.Id));
    }

    private void WriteInfo(CustomDecalInfo info)
    {
        string path = InfoPath(info.Id), temporary = path + ".tmp";
        System.IO.File.WriteAllText(temporary, JsonSerializer.Serialize(info, Json));
        System.IO.File.Move(temporary, path, true);
    }
}
