using System.Collections.Concurrent;
using System.IO;
using System.Numerics;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;
using Vector3 = System.Numerics.Vector3;
using Vector4 = WolvenKit.RED4.Types.Vector4;

namespace LANVORIO.Formats;

/// <summary>
/// Colours a *concrete* template material actually has.
///
/// A plant template (`_* &amp; speedtree.Tree.mt`) names no texture, so its mask, colour ramps
/// and AO are never loaded and it would be flat grey. The colour it really uses is the
/// first `MultilayerSetup` of the Multilayer_Mask template it names; the setup's template part
/// colours carry the season spread, but only for a concrete setup, so per-season flora materials
/// are ramp-dependent and still take the sampled average.
/// </summary>
public sealed class MaterialColors(GameArchiveIndex index)
{
    private readonly GameArchiveIndex _index = index;
    /// <summary>
    /// Both caches keep null results too, so a file that failed or had no colour is never read
    /// again.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, Vector3?> _setups = new(), _instances = new();
    private readonly ConcurrentDictionary<ulong, IReadOnlyDictionary<string, Vector3>> _templates = new();

    /// <summary>
    /// A material's own colour: a `MultilayerSetup` or literal colour on the instance, else an
    /// external MaterialInstance it names as its base (common on cloned props),
    /// chased for at most four files so a cycle ends at grey.
    /// </summary>
    public Vector3? ForInstance(CMaterialInstance? instance, int depth = 0)
    {
        // Depth counts hops through base materials; past four the chain is treated as having no
        // colour, which also ends a base cycle.
        if (instance is null || depth > 4)
        {
            return null;
        }
        // A MultilayerSetup wins over any literal colour, so it is searched first in its own pass
        // rather than in the loop below.
        foreach (var pair in instance.Values)
        {
            if (pair.Key.ToString() == "MultilayerSetup" && pair.Value is IRedRef reference)
            {
                return Setup(reference.DepotPath.GetRedHash());
            }
        }
        foreach (var pair in instance.Values)
        {
            var name = pair.Key.ToString() ?? "";
            if (name == "BaseColorScale" && pair.Value is Vector4 scale)
            {
                return Clamp(new Vector3((float)scale.X, (float)scale.Y, (float)scale.Z));
            }
            if (name is "color" or "Color" or "BaseColor"
                && pair.Value is CColor colour)
            {
                return new Vector3(colour.Red / 255f, colour.Green / 255f, colour.Blue / 255f);
            }
        }
        // Only an external base ending in ".mi" is followed; any other base, or one whose path
        // cannot be resolved, gives null.
        var basePath = instance.BaseMaterial.DepotPath;
        var text = basePath.GetResolvedText();
        return text is not null && text.EndsWith(".mi", StringComparison.OrdinalIgnoreCase)
            ? External(basePath.GetRedHash(), depth + 1)
            : null;
    }

    /// <summary>A MaterialInstance file's own colour (its `MultilayerSetup`, else its literal colour), chasing its own base.</summary>
    public Vector3? External(ulong hash, int depth = 0)
    {
        if (hash == 0 || depth > 4)
        {
            return null;
        }
        // A hash's cached value was computed at whatever depth first reached it and is reused at
        // any depth.
        if (_instances.TryGetValue(hash, out var cached))
        {
            return cached;
        }
        Vector3? result = null;
        try
        {
            result = Read(hash, file => ForInstance(file.RootChunk as CMaterialInstance, depth));
        }
        catch (Exception error) when (
            error is InvalidDataException or NotSupportedException or FileNotFoundException) { }
        // The result is cached even when it is null or the read threw one of the expected errors;
        // other exceptions propagate uncached.
        return _instances[hash] = result;
    }

    private Vector3? Setup(ulong hash)
    {
        if (_setups.TryGetValue(hash, out var cached))
        {
            return cached;
        }
        Vector3? result = null;
        try
        {
            result = Read(hash, file =>
            {
                if (file.RootChunk is not Multilayer_Setup setup || setup.Layers.Count == 0)
                {
                    return (Vector3?)null;
                }
                // Only the first layer decides the colour; its ColorScale name picks an entry from
                // the template's override table.
                var template = Template(setup.Layers[0].Material.DepotPath.GetRedHash());
                return template.TryGetValue(setup.Layers[0].ColorScale.ToString() ?? "", out var colour)
                    ? Clamp(colour) : null;
            });
        }
        catch (Exception error) when (
            error is InvalidDataException or NotSupportedException or FileNotFoundException) { }
        return _setups[hash] = result;
    }

    private IReadOnlyDictionary<string, Vector3> Template(ulong hash)
    {
        if (_templates.TryGetValue(hash, out var cached))
        {
            return cached;
        }
        // An empty table is the fallback, so a missing or broken template simply yields no match
        // in Setup.
        IReadOnlyDictionary<string, Vector3> result = new Dictionary<string, Vector3>();
        try
        {
            result = Read(hash, file =>
            {
                var colours = new Dictionary<string, Vector3>();
                if (file.RootChunk is Multilayer_LayerTemplate template
                    && template.Overrides is { } overrides)
                {
                    foreach (var edit in overrides.ColorScale)
                    {
                        // Entries with fewer than three components cannot form an RGB colour and
                        // are dropped; a repeated name keeps the last value.
                        if (edit.V.Count >= 3)
                        {
                            colours[edit.N.ToString() ?? ""] = new Vector3(
                                (float)edit.V[0], (float)edit.V[1], (float)edit.V[2]);
                        }
                    }
                }
                return colours;
            }) ?? result;
        }
        catch (Exception error) when (
            error is InvalidDataException or NotSupportedException or FileNotFoundException) { }
        return _templates[hash] = result;
    }

    /// <summary>Parses one CR2W file from the archive profile, or throws FileNotFoundException when absent.</summary>
    private T Read<T>(ulong hash, Func<CR2WFile, T> convert)
    {
        var entry = _index.EntryOrNull(hash)
            ?? throw new FileNotFoundException($"Resource {hash} is not in the archive profile.");
        using var data = _index.ExtractEntry(entry);
        using var reader = new CR2WReader(data);
        // The engine ignores a truncated tail; mirror its tolerance.
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        // The second argument asks for a full read; a non-success code or a null file both become
        // InvalidDataException, which the callers swallow.
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
        {
            throw new InvalidDataException("CR2W read failed.");
        }
        using (file)
        {
            return convert(file);
        }
    }

    /// <summary>Colour guess from names alone (bark/leaf/grass), the fallback for meshes that carry no colour at all.</summary>
    public static Vector3? GuessFromNames(string slotName, string baseMaterial, string? meshPath = null)
    {
        var slot = slotName.ToLowerInvariant();
        var name = (baseMaterial ?? "").ToLowerInvariant();
        var path = (meshPath ?? "").ToLowerInvariant();
        // Slot words are checked before the base name and mesh path, so a "branch" slot on a
        // speedtree material still comes out as bark.
        if (slot.Contains("bark") || slot.Contains("trunk") || slot.Contains("stem")
            || slot.Contains("wood") || slot.Contains("branch"))
        {
            return new Vector3(0.24f, 0.16f, 0.10f);
        }
        if (slot.Contains("leaf") || slot.Contains("leaves") || slot.Contains("frond")
            || slot.Contains("grass") || slot.Contains("bush") || slot.Contains("shrub")
            || slot.Contains("needle") || slot.Contains("foliage")
            || slot.Contains("atlas") || slot.Contains("billboard")
            || name.Contains("speedtree") || name.Contains("vegetation"))
        {
            return new Vector3(0.13f, 0.20f, 0.07f);
        }
        // The path test needs backslash separators, so it only matches archive-style paths.
        if (path.Contains(@"\vegetation\"))
        {
            return path.Contains("dry") || path.Contains("fall") || path.Contains("dead")
                ? new Vector3(0.30f, 0.25f, 0.15f)
                : new Vector3(0.13f, 0.20f, 0.07f);
        }
        return null;
    }

    /// <summary>Clamped so a bad authored value cannot blow the canvas out to white.</summary>
    private static Vector3 Clamp(Vector3 value) => Vector3.Clamp(value, Vector3.Zero, new Vector3(1.5f));
}
