using System.Security.Cryptography;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Formats.CustomMeshes;

namespace LANVORIO.Formats;

/// <summary>The project's material bank: material assets and the texture files they reference.</summary>
public sealed class MaterialStore
{
    public string Root { get; }
    public string BankFolder => Path.Combine(Root, "bank");
    public string TexturesFolder => Path.Combine(Root, "textures");
    /// <summary>A material was saved or removed: the pane and library menu can refresh.</summary>
    public event Action? Changed;

    public MaterialStore(string root)
    {
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(BankFolder);
        Directory.CreateDirectory(TexturesFolder);
    }

    /// <summary>
    /// Copies an image into the project under its content hash and returns its name. Content-addressed:
    /// adding the same texture twice is one file, and a replaced material cannot orphan the old one.
    /// </summary>
    public string AddTexture(string source)
    {
        if (!TextureFiles.IsImage(source))
        {
            throw new InvalidDataException("Not a supported image: " + Path.GetFileName(source));
        }
        var info = new FileInfo(source);
        if (!info.Exists)
        {
            throw new FileNotFoundException(source);
        }
        // 256L << 20 is 268,435,456 bytes, i.e. 256 MiB.
        if (info.Length > 256L << 20)
        {
            throw new InvalidDataException("Images are 256 MiB at most.");
        }
        // Decoding the header first keeps a file with an image extension but unreadable content
        // out of the store.
        if (TextureFiles.Size(source) is null)
        {
            throw new InvalidDataException("Unreadable image: " + Path.GetFileName(source));
        }
        string hash;
        using (var stream = File.OpenRead(source))
        {
            hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        var name = hash + Path.GetExtension(source).ToLowerInvariant();
        var target = Path.Combine(TexturesFolder, name);
        // The name is a content hash, so an existing file already holds these exact bytes and
        // nothing is copied.
        if (File.Exists(target))
        {
            return name;
        }
        // Copying to a unique temporary name and then moving without overwrite keeps a
        // half-written file from ever appearing under the final name.
        var part = target + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        File.Copy(source, part, true);
        try
        {
            File.Move(part, target, false);
        }
        catch (IOException) when (File.Exists(target))
        {
            File.Delete(part);
        }
        return name;
    }

    /// <summary>Stores an in-memory image (a textured primitive's bitmap) under its content hash and returns its name.</summary>
    public string AddTexture(RgbaImage image)
    {
        // The temporary file is inside the textures folder but never matches IsTextureName, and it
        // is always deleted afterwards.
        var part = Path.Combine(TexturesFolder, "new-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            TextureFiles.SavePng(image, part);
            // Routing through the path overload gives the same validation, hashing and naming as a
            // file import.
            return AddTexture(part);
        }
        finally
        {
            if (File.Exists(part))
            {
                File.Delete(part);
            }
        }
    }

    /// <summary>
    /// Installs an imported project's texture under its own name. The name is the content hash, so a texture already
    /// present (shared between projects) is skipped rather than copied again.
    /// </summary>
    public bool InstallTexture(string name, Stream content)
    {
        if (!IsTextureName(name))
        {
            return false;
        }
        if (TexturePath(name) is not null)
        {
            return false;
        }
        var target = Path.Combine(TexturesFolder, name);
        var part = target + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            string hash;
            using (var handle = File.Create(part))
            {
                content.CopyTo(handle);
                handle.Position = 0;
                // The stream is rewound so the hash covers exactly the bytes just written.
                hash = Convert.ToHexString(SHA256.HashData(handle)).ToLowerInvariant();
            }
            // Content whose hash differs from its claimed name is rejected, so a stored name
            // always matches its bytes.
            if (hash != name[..64])
            {
                return false;
            }
            try
            {
                File.Move(part, target, false);
            }
            catch (IOException) when (File.Exists(target))
            {
                return false;
            }
            return true;
        }
        finally
        {
            if (File.Exists(part))
            {
                File.Delete(part);
            }
        }
    }

    /// <summary>A texture file name as AddTexture creates it: a 64-character content hash, then the extension.</summary>
    public static bool IsTextureName(string name) =>
        name is { Length: > 64 and < 80 } && name[..64].All(Char.IsAsciiHexDigitLower)
        && name[64] == '.' && TextureFiles.ImageExtensions.Contains(name[64..]);

    /// <summary>The project's copy of a texture file, or null when it is missing.</summary>
    public string? TexturePath(string name)
    {
        if (!IsTextureName(name))
        {
            return null;
        }
        var target = Path.Combine(TexturesFolder, name);
        return File.Exists(target) ? target : null;
    }

    private string AssetPath(string id)
    {
        if (!MaterialAsset.IsValidId(id))
        {
            throw new InvalidDataException("Invalid material id: " + id);
        }
        return Path.Combine(BankFolder, id + ".json");
    }

    public string ThumbnailPath(string id) => Path.Combine(BankFolder, id + ".png");

    public IReadOnlyList<MaterialAsset> List()
    {
        var found = new List<MaterialAsset>();
        // Files that fail to read or parse are skipped so one damaged asset cannot empty the whole
        // list.
        foreach (var file in Directory.EnumerateFiles(BankFolder, "*.json"))
        {
            try
            {
                if (Read(file) is { } asset)
                {
                    found.Add(asset);
                }
            }
            catch (Exception error) when (
                error is IOException or JsonException or InvalidDataException or UnauthorizedAccessException) { }
        }
        return [.. found.OrderBy(asset => asset.Category, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(asset => asset.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    public MaterialAsset? Get(string id)
    {
        if (!MaterialAsset.IsValidId(id))
        {
            return null;
        }
        var path = AssetPath(id);
        return File.Exists(path) ? Read(path) : null;
    }

    /// <summary>Reads one asset file; null when it is damaged or its name does not match its id.</summary>
    private static MaterialAsset? Read(string path)
    {
        var asset = JsonSerializer.Deserialize<MaterialAsset>(File.ReadAllText(path), ProjectStorage.JsonOptions);
        // An asset whose stored id differs from its file name is ignored, so each id maps to
        // exactly one file.
        if (asset is null || !MaterialAsset.IsValidId(asset.Id) || Path.GetFileNameWithoutExtension(path) != asset.Id)
        {
            return null;
        }
        return asset with
        {
            Material = MaterialDefinitions.Validated(asset.Material),
            Tags = asset.Tags.IsDefault ? [] : asset.Tags,
        };
    }

    /// <summary>
    /// Writes an asset. Names are trimmed and capped, tags cleaned, the creation time kept from the stored copy,
    /// and the version rises so an open editor replaces nothing silently.
    /// </summary>
    public MaterialAsset Save(MaterialAsset asset)
    {
        if (!MaterialAsset.IsValidId(asset.Id))
        {
            throw new InvalidDataException("Invalid material id: " + asset.Id);
        }
        if (String.IsNullOrWhiteSpace(asset.Name))
        {
            throw new InvalidDataException("A material needs a name.");
        }
        // The stored copy supplies the original creation time and the version to raise; with none
        // the version starts at 1.
        var previous = Get(asset.Id);
        var now = DateTimeOffset.UtcNow;
        MaterialAsset stored = asset with
        {
            Name = asset.Name.Trim().Length > 200 ? asset.Name.Trim()[..200] : asset.Name.Trim(),
            Category = asset.Category.Trim(),
            Tags = asset.Tags.IsDefault ? [] : [.. asset.Tags.Select(t => t.Trim()).Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)],
            Material = MaterialDefinitions.Validated(asset.Material),
            Created = previous?.Created ?? (asset.Created == default ? now : asset.Created),
            Modified = now,
            Version = (previous?.Version ?? 0) + 1,
        };
        var path = AssetPath(stored.Id);
        var temporary = path + ".tmp";
        // Writing to a temporary file and moving it over the target means the asset file is either
        // the old or the new content in full.
        File.WriteAllText(temporary, JsonSerializer.Serialize(stored, ProjectStorage.JsonOptions));
        File.Move(temporary, path, true);
        // A changed material makes its thumbnail stale.
        if (File.Exists(ThumbnailPath(stored.Id)) && previous?.Material != stored.Material)
        {
            File.Delete(ThumbnailPath(stored.Id));
        }
        Changed?.Invoke();
        return stored;
    }

    public void Delete(string id)
    {
        // An invalid id throws here before anything is deleted; a missing file is not an error.
        var path = AssetPath(id);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        if (File.Exists(ThumbnailPath(id)))
        {
            File.Delete(ThumbnailPath(id));
        }
        Changed?.Invoke();
    }

    /// <summary>Every texture file any of the given materials references, so an export carries exactly what its parts use.</summary>
    public static IEnumerable<string> TexturesOf(IEnumerable<CustomMaterial> materials) =>
        materials.SelectMany(m => m.TextureFiles()).Where(IsTextureName).Distinct(StringComparer.Ordinal);
}
