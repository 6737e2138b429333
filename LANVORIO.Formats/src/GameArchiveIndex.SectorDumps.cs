/*
 * Turns game material resources into DecalMaterial values and produces text dumps of sector,
 * collision, occluder and resource contents for inspection. The decal path runs from ReadDecal
 * through ExternalChain into DecalOf. DecalOf lays the chain's values over the template's defaults
 * from TemplateDefaults, and it sizes atlas cells with PictureRect and TextureSize. Each of those
 * steps caches its result by hash or path in a dictionary on this class. Most dump methods follow
 * one pattern: find the entry, extract it to a stream, parse it as CR2W while tolerating sector
 * parse errors, and walk the worldStreamingSector nodes. The reflective Dump walker prints the
 * object trees for several of them. They are all lazy iterators, so nothing is read until the
 * caller enumerates them, and the stream and parsed file stay open until enumeration ends or the
 * enumerator is disposed.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Numerics;
using Quaternion = System.Numerics.Quaternion;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using System.Runtime.InteropServices;
using WolvenKit.Common;
using WolvenKit.Common.FNV1A;
using WolvenKit.Core.Extensions;
using WolvenKit.Modkit.RED4;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.IO;
using WolvenKit.RED4.Types;
using LANVORIO.Core;
using LANVORIO.Formats.CustomDecals;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex : IDisposable
{
    /// <summary>
    /// Hashes a depot path so that spelling variants of the same path map to the same value. For
    /// example, " Base/Foo.mesh " and "base\foo.mesh" both reduce to "base\foo.mesh" before FNV-1a
    /// 64 is applied.
    /// </summary>
    public static ulong ResourceHash(string path)
    {
        // Null, empty or whitespace-only paths give 0, which the other methods here treat as "no
        // resource".
        if (string.IsNullOrWhiteSpace(path))
        {
            return 0;
        }

        // The order of the steps matters: trimming comes first, so surrounding spaces never reach
        // the hash, then forward slashes become backslashes, then the text is lowercased.
        return FNV1A64HashAlgorithm.HashString(path.Trim().Replace('/', '\\').ToLowerInvariant());
    }

    /// Builds a DecalMaterial from the game's own .mt. Null for anything that
    /// is not a decal material.
    public DecalMaterial? ReadDecal(ulong hash)
    {
        // A zero hash never names a material, so it returns null without touching either cache.
        if (hash == 0)
        {
            return null;
        }

        // A baked material is used only when the hash has no entry in the archive index. The baked
        // result is returned before the cache is checked and is never stored in _decalMaterials.
        if (!_entries.ContainsKey(hash) && Decals?.Material(hash) is { } baked)
        {
            return baked;
        }

        // Null results are cached as well, so a hash that once failed or was not a decal is
        // answered from here without parsing it again.
        if (_decalMaterials.TryGetValue(hash, out var cached))
        {
            return cached;
        }

        // Stays null when there is no chain, when the template is not a decal, or when one of the
        // listed exceptions is thrown while building.
        DecalMaterial? material = null;
        try
        {
            if (ExternalChain(hash, 0) is { } chain)
            {
                // The key is "decal:" followed by the hash as 16 lowercase hex digits,
                // zero-padded, so a hash of 0x1F gives "decal:000000000000001f".
                material = DecalOf(chain, $"decal:{hash:x16}");
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or InvalidCastException or ArgumentException) { }

        // Stores the result under the hash even when it is null, and then returns it.
        return _decalMaterials[hash] = material;
    }

    /// <summary>
    /// Maps a material chain onto DecalMaterial fields. There are two layouts: a terrain-projected
    /// one, and a diffuse or emissive one. The second can have a gradient map added when its
    /// template asks for it. It returns null for templates without "decal" in their path, and for
    /// the second layout when no texture resolves.
    /// </summary>
    private DecalMaterial? DecalOf(MaterialChain chain, string key)
    {
        var template = chain.Template;
        // The test is a plain substring check on the template path, and it is case-sensitive.
        if (!template.Contains("decal"))
        {
            return null;
        }

        // Copies the defaults into a new dictionary. The one from TemplateDefaults is the shared
        // cached instance, and writing the chain's values into it would change the defaults seen
        // by every later material on the same template.
        var v = new Dictionary<string, IRedType>(TemplateDefaults(template), StringComparer.Ordinal);
        // The chain's own values are written after the defaults, so any name present in both takes
        // the chain's value.
        foreach (var (n, value) in chain.Values)
        {
            v[n] = value;
        }

        // The terrain-projected layout uses BaseColor, AlphaMask and microblend parameters, and it
        // never reads DiffuseTexture. Because of this it may return a material whose Diffuse is 0.
        if (template.Contains("terrain_projected"))
        {
            // Tries BaseColorScale as a 4-component value first, then as a color with alpha 1, and
            // falls back to opaque white. Only X, Y and Z reach Color, so the alpha of the tint is
            // dropped.
            var tint = V4(v, "BaseColorScale") ?? (Color(v, "BaseColorScale") is { } t ? new Vector4(t, 1) : Vector4.One);
            // The clamps keep Tiling within 0.01..4096, MicroblendTiling within 0.01..256 and
            // MicroblendContrast within 0..1. The mask levels default to black point 0 and white
            // point 1.
            return new DecalMaterial(key)
            {
                Diffuse = Tex(v, "BaseColor"),
                Mask = Tex(v, "AlphaMask"),
                Color = new Vector3(tint.X, tint.Y, tint.Z),
                Tiling = Math.Clamp(F(v, "MaterialTiling", 1), 0.01f, 4096),
                MaskLevels = new Vector2(F(v, "AlphaMaskBlackPoint", 0), F(v, "AlphaMaskWhitePoint", 1)),
                Microblend = Tex(v, "Microblend"),
                MicroblendTiling = Math.Clamp(F(v, "MicroblendTiling", 1), 0.01f, 256),
                MicroblendContrast = Math.Clamp(F(v, "MicroblendContrast", 1), 0, 1),
            };
        }

        // Templates whose path contains "emissive_color" take their picture from the Emissive
        // slot. All other templates use DiffuseTexture.
        var texture = template.Contains("emissive_color") ? Tex(v, "Emissive") : Tex(v, "DiffuseTexture");
        // A zero texture hash means nothing to draw, so this layout gives up and returns null.
        if (texture == 0)
        {
            return null;
        }

        // DiffuseColor falls back to white when it is absent.
        var color = Color(v, "DiffuseColor") ?? Vector3.One;
        // This matches both "emissive" and "emissive_color" templates, so the second kind also
        // takes EmissiveColor and an emissive intensity.
        var emissive = template.Contains("emissive");
        // DiffuseAsMask is on only when the flag's value is above 0.5. Alpha is clamped to 0..1.
        // For non-emissive templates Emissive stays 0, and for emissive ones it comes from
        // EmissiveEV with a default of 4.
        var material = new DecalMaterial(key)
        {
            Diffuse = texture,
            Color = emissive ? Color(v, "EmissiveColor") ?? color : color,
            Alpha = Math.Clamp(F(v, "DiffuseAlpha", 1), 0, 1),
            DiffuseAsMask = F(v, "DiffuseTextureAsMaskTexture", 0) > .5f,
            UvRect = PictureRect(v, texture),
            Emissive = emissive ? Intensity(F(v, "EmissiveEV", 4)) : 0,
        };
        // A gradient-map template also carries MaskTexture, so both are attached together.
        if (template.Contains("gradientmap"))
        {
            // A with-expression gives a modified copy of the material, so the earlier initializer
            // does not have to cover every template.
            material = material with { Gradient = Tex(v, "GradientMap"), Mask = Tex(v, "MaskTexture") };
        }
        return material;
    }

    /// Cell rectangle in UV space (w, h, u, v). SubRegion is in pixels;
    /// SubUVx/SubUVy is the frame grid, kept as the fallback when the atlas
    /// size is unknown.
    private Vector4 PictureRect(Dictionary<string, IRedType> v, ulong texture)
    {
        // A pixel region is used only when its width (Z) and height (W) are both positive. X and Y
        // are the region's offset in pixels.
        if (V4(v, "SubRegion") is { Z: > 0, W: > 0 } region)
        {
            // The atlas size is chosen in this order: AtlasSize as a two-component value with both
            // parts positive, then AtlasSize as a single positive number for a square atlas, then
            // the texture's real dimensions.
            var atlas = V4(v, "AtlasSize") is { X: > 0, Y: > 0 } atlasV
                ? new Vector2(atlasV.X, atlasV.Y)
                : F(v, "AtlasSize", 0) is { } square and > 0
                    ? new Vector2(square)
                    : TextureSize(texture);
            // The region must fit inside the atlas. A slack of 0.1% is allowed for float rounding,
            // so on a 1024-wide atlas a right edge up to about 1025 is accepted. When the region
            // does not fit, or no size is known, the method falls back to the frame grid.
            if (atlas.X > 0 && atlas.Y > 0 && region.X + region.Z <= atlas.X * 1.001f && region.Y + region.W <= atlas.Y * 1.001f)
            {
                // Divides each value by the atlas size. For example, region (256, 0, 256, 128) on
                // a 1024x512 atlas gives (0.25, 0.25, 0.25, 0).
                return new Vector4(region.Z / atlas.X, region.W / atlas.Y, region.X / atlas.X, region.Y / atlas.Y);
            }
        }

        // Grid counts are rounded and then clamped to 1..64 per axis, so missing, zero or negative
        // values behave as a single cell.
        var columns = (int)Math.Clamp(MathF.Round(F(v, "SubUVx", 1)), 1, 64);
        var rows = (int)Math.Clamp(MathF.Round(F(v, "SubUVy", 1)), 1, 64);
        // A 1x1 grid is the whole texture, so it skips straight to the full rectangle.
        if (columns * rows > 1)
        {
            // The frame index is clamped into the grid, so an out-of-range Frame shows the first
            // or the last cell.
            var frame = (int)Math.Clamp(MathF.Round(F(v, "Frame", 0)), 0, columns * rows - 1);
            // Frames run along the row first. For a 4x2 grid and frame 5, w = 0.25 and h = 0.5.
            // The column is 5 % 4 = 1, so u = 0.25. The row is 5 / 4 = 1 in integer division, so v
            // = 0.5.
            return new Vector4(1f / columns, 1f / rows, frame % columns / (float)columns, frame / columns / (float)rows);
        }
        // The whole texture, with no offset.
        return new Vector4(1, 1, 0, 0);
    }

    /// <summary>
    /// Returns the pixel size of a bitmap texture, or (0, 0) when it cannot be found. PictureRect
    /// treats (0, 0) as unknown and falls back to the frame grid.
    /// </summary>
    private Vector2 TextureSize(ulong hash)
    {
        // A zero hash is answered without adding anything to the cache.
        if (hash == 0)
        {
            return default;
        }

        // The static lambda receives this class as an argument instead of capturing it. Every
        // outcome, the zero size included, is stored per hash, so a texture is read at most once
        // for a size.
        return _textureSizes.GetOrAdd(hash, static (h, self) =>
        {
            try
            {
                // The callback boxes the size as an object. A root that is not a CBitmapTexture
                // yields null, which becomes (0, 0) through the nullable conversion.
                return self.WithResource<object>(h, static file => file.RootChunk is CBitmapTexture t
                    ? new Vector2((uint)t.Width, (uint)t.Height) : null) as Vector2? ?? default;
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or InvalidCastException)
            {
                // A read that fails with one of these exception types is cached as (0, 0), just
                // like a resource that is not a bitmap.
                return default;
            }
        }, this);
    }

    /// <summary>
    /// Collects the inherited value of every property of a material template, cached by template
    /// path. The returned dictionary is the cached instance itself, so callers copy it before
    /// changing anything, as DecalOf does.
    /// </summary>
    private Dictionary<string, IRedType> TemplateDefaults(string template) =>
        _templateDefaults.GetOrAdd(template, static (path, self) =>
        {
            // Ordinal keys, so property names must match exactly, case included.
            var values = new Dictionary<string, IRedType>(StringComparer.Ordinal);
            try
            {
                // The template path is hashed as it is given, without going through ResourceHash.
                self.WithResource<object>(FNV1A64HashAlgorithm.HashString(path), file =>
                {
                    // Only a package whose first chunk is a CMaterialInstance supplies defaults.
                    // Anything else leaves the dictionary empty.
                    if (file.RootChunk is not RedPackage { Chunks: [CMaterialInstance definition, ..] })
                    {
                        return null;
                    }
                    // Walks the properties of the base material and records the value that each
                    // one passes on to the instance, with no further instances layered on top.
                    foreach (var property in definition.BaseMaterial.Properties)
                    {
                        // A property whose ToString gives null is stored under the empty string. A
                        // later property with the same name overwrites an earlier one.
                        values[property.ToString() ?? ""] = property.GetValueToInherit(definition, Array.Empty<CMaterialInstance>());
                    }
                    return null;
                });
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or InvalidCastException) { }
            // On failure the dictionary is still returned and cached, possibly empty or partly
            // filled, and the template is not read again.
            return values;
        }, this);

    /// <summary>
    /// Describes the material that ReadDecal builds, one line per part, for inspection. Texture
    /// names show as depot paths where TexturePath finds one, and as 16-digit hex hashes where it
    /// does not.
    /// </summary>
    public IEnumerable<string> DumpDecalMaterial(ulong hash)
    {
        // Goes through the same caches as rendering, so the dump shows exactly what ReadDecal
        // would hand out.
        var m = ReadDecal(hash);
        if (m is null)
        {
            yield return "not a decal material";
            yield break;
        }
        // The size shown comes from TextureSize and reads (0, 0) when the texture is missing or is
        // not a bitmap.
        yield return $"diffuse {TexturePath(m.Diffuse) ?? m.Diffuse.ToString("x16")}{(m.DiffuseAsMask ? " (as mask)" : "")} size {TextureSize(m.Diffuse)}";
        // The optional slots are printed only when their hash is nonzero.
        if (m.Mask != 0)
        {
            yield return $"mask {TexturePath(m.Mask) ?? m.Mask.ToString("x16")} levels {m.MaskLevels}";
        }
        if (m.Gradient != 0)
        {
            yield return "gradient " + (TexturePath(m.Gradient) ?? m.Gradient.ToString("x16"));
        }
        if (m.Microblend != 0)
        {
            yield return $"microblend {TexturePath(m.Microblend) ?? m.Microblend.ToString("x16")} tiling {m.MicroblendTiling} contrast {m.MicroblendContrast}";
        }
        yield return $"color {m.Color} alpha {m.Alpha} rect {m.UvRect} tiling {m.Tiling} emissive {m.Emissive}";
    }

    /// <summary>
    /// Runs InspectEntity on each entity node in a sector whose template path contains the given
    /// text. The match is ordinal and therefore case-sensitive.
    /// </summary>
    public IEnumerable<string> InspectEntities(ulong sectorHash, string contains)
    {
        if (EntryOrNull(sectorHash) is not { } entry)
        {
            yield break;
        }
        // Because this is an iterator, the extracted stream and the parsed file stay alive until
        // the caller finishes or disposes the enumeration.
        using var ms = ExtractEntry(entry, CancellationToken.None);
        var reader = new CR2WReader(ms);
        // The sector reader's tolerance handler lets parsing carry on past errors that would
        // otherwise stop it.
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        // Both an error code and a null file count as failure, and either one ends the sequence
        // with no output.
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
        {
            yield break;
        }
        // Disposing the file is tied to the end of the enumeration, after every yielded line.
        using var _ = file;
        // A root that is not a streaming sector gives an empty result.
        if (file.RootChunk is not worldStreamingSector { Nodes: var nodes })
        {
            yield break;
        }
        // The loop index is the node's position in the sector, and it is printed as the placement
        // number.
        for (var i = 0; i < nodes.Count; i++)
        {
            // Nodes whose template path cannot be resolved to text are skipped.
            if (nodes[i].Chunk is worldEntityNode node
                && node.EntityTemplate.DepotPath.GetResolvedText() is { } path
                && path.Contains(contains, StringComparison.Ordinal))
            {
                // The header passed on is the index padded to four digits, then the template path,
                // then the world position rounded to one decimal place, for example "0012
                // base\x.ent @-1204.5,33,12.8".
                foreach (var line in InspectEntity($"{i:d4} {path} @{node.WorldTransform.Position.X:0.#},{node.WorldTransform.Position.Y:0.#},{node.WorldTransform.Position.Z:0.#}"))
                {
                    yield return line;
                }
            }
        }
    }

    /// <summary>
    /// Dumps any resource in the archive as an indented property tree, at most depth levels deep.
    /// Unlike the sector helpers, it reports a missing or unreadable entry as a line of output
    /// instead of returning nothing.
    /// </summary>
    public IEnumerable<string> DumpResource(ulong hash, int depth = 6)
    {
        if (EntryOrNull(hash) is not { } entry)
        {
            yield return $"{hash:x16}: not in archive";
            yield break;
        }
        using var ms = ExtractEntry(entry, CancellationToken.None);
        var reader = new CR2WReader(ms);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
        {
            yield return $"{hash:x16}: read failed";
            yield break;
        }
        using var _ = file;
        // The first line gives the hash and the runtime type of the root chunk.
        var lines = new List<string> { $"{hash:x16} {file.RootChunk?.GetType().Name}" };
        // Starts with an empty visited set, so each object is printed at most once within this
        // dump.
        Dump(file.RootChunk, "  ", depth, lines, []);
        foreach (var line in lines)
        {
            yield return line;
        }
    }

    /// <summary>
    /// Dumps the instance buffer of one instanced mesh node, picked by its position in the sector's
    /// node list.
    /// </summary>
    public IEnumerable<string> DumpInstanceData(ulong sectorHash, int placement, int depth = 6)
    {
        if (EntryOrNull(sectorHash) is not { } entry)
        {
            yield break;
        }
        using var ms = ExtractEntry(entry, CancellationToken.None);
        var reader = new CR2WReader(ms);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
        {
            yield break;
        }
        using var _ = file;
        // The index goes straight into Nodes. A node of any other type, or a root that is not a
        // sector, ends the sequence.
        if (file.RootChunk is not worldStreamingSector sector || sector.Nodes[placement].Chunk is not worldInstancedMeshNode node)
        {
            yield break;
        }
        // The first line names the mesh by path when it resolves, and by hex hash when it does
        // not.
        yield return node.Mesh.DepotPath.GetResolvedText() ?? node.Mesh.DepotPath.GetRedHash().ToString("x16");
        var lines = new List<string>();
        // Only the buffer's decoded data is walked, not the node that holds it.
        Dump(node.InstanceData.Buffer.Data, "  ", depth, lines, []);
        foreach (var line in lines)
        {
            yield return line;
        }
    }

    /// <summary>
    /// Writes the public properties of a resource object into lines, one object at a time, through
    /// recursion. Each nested level adds two spaces of indent and uses up one step of depth. The
    /// seen set stops an object that is reached a second time, through a shared handle or a cycle,
    /// from being printed again.
    /// </summary>
    public static void Dump(object? value, string indent, int depth, List<string> lines, HashSet<object> seen)
    {
        // A cap that all recursion levels share. It is checked only on entry, so one call may
        // still append a few lines past 4000 before the next check stops it.
        if (lines.Count > 4000)
        {
            return;
        }
        // Packages are handled first, and they are neither subject to the depth-below-zero test
        // nor added to the seen set. Their chunks are listed by type even when depth has run out.
        if (value is RedPackage package)
        {
            lines.Add($"{indent}package ({package.Chunks.Count} chunks)");
            for (var i = 0; i < package.Chunks.Count; i++)
            {
                lines.Add($"{indent}  chunk {i}: {package.Chunks[i]?.GetType().Name}");
                // A chunk's contents are walked only while depth is still positive.
                if (depth > 0)
                {
                    Dump(package.Chunks[i], indent + "    ", depth - 1, lines, seen);
                }
            }
            return;
        }
        // Anything that is not a RedBaseClass prints nothing here. A class already in seen also
        // prints nothing, as does a class at negative depth.
        if (value is not RedBaseClass redClass || !seen.Add(redClass) || depth < 0)
        {
            return;
        }
        // Takes the properties declared on the concrete type plus the public ones of its direct
        // base type. DistinctBy keeps the first entry for each name, so the derived declaration
        // wins when both define a name.
        var properties = redClass.GetType().GetProperties(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)
            .Concat(redClass.GetType().BaseType?.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance) ?? [])
            .DistinctBy(p => p.Name);
        foreach (var prop in properties)
        {
            // Indexers need arguments and cannot be read as plain values.
            if (prop.GetIndexParameters().Length > 0)
            {
                continue;
            }
            object? v;
            // A getter that throws drops only that one property, and the walk carries on with the
            // rest.
            try { v = prop.GetValue(redClass); }
            catch { continue; }
            // The order of the cases matters. References, handles and buffers are matched before
            // the general array and nested-class cases.
            switch (v)
            {
                // References print their depot path only when it resolves to non-empty text.
                // Unresolved references print nothing.
                case IRedRef r:
                    if (r.DepotPath.GetResolvedText() is { Length: > 0 } path)
                    {
                        lines.Add(indent + prop.Name + " = " + path);
                    }
                    break;
                // Null handles are omitted. Otherwise the target's type is printed and the target
                // itself is walked one level deeper.
                case IRedHandle h:
                    if (h.GetValue() is { } inner)
                    {
                        lines.Add(indent + prop.Name + " -> " + inner.GetType().Name);
                        Dump(inner, indent + "  ", depth - 1, lines, seen);
                    }
                    break;
                // Both kinds of buffer are shown as a label, and their decoded Data is walked
                // beneath it.
                case DataBuffer db:
                    lines.Add(indent + prop.Name + ": DataBuffer");
                    Dump(db.Data, indent + "  ", depth - 1, lines, seen);
                    break;
                case SerializationDeferredDataBuffer def:
                    lines.Add(indent + prop.Name + ": DeferredBuffer");
                    Dump(def.Data, indent + "  ", depth - 1, lines, seen);
                    break;
                // Only engine arrays are listed element by element. Other lists fall through to
                // the default case and print their ToString.
                case System.Collections.IList list when v is IRedArray:
                    if (list.Count == 0)
                    {
                        break;
                    }
                    lines.Add($"{indent}{prop.Name} [{list.Count}]");
                    var shown = 0;
                    foreach (var item in list)
                    {
                        // At most 24 elements are shown, indices 0 to 23. A 25th element turns
                        // into a single ellipsis line, and a list of exactly 24 prints no
                        // ellipsis.
                        if (shown++ >= 24)
                        {
                            lines.Add(indent + "  …");
                            break;
                        }
                        // Class elements, and handles to them, are walked below their index line,
                        // with the handle first unwrapped to its target. Plain values print inline
                        // with ToString.
                        if (item is RedBaseClass or IRedHandle)
                        {
                            lines.Add($"{indent}  [{shown - 1}]");
                            Dump(item is IRedHandle hh ? hh.GetValue() : item, indent + "    ", depth - 1, lines, seen);
                        }
                        else
                        {
                            lines.Add($"{indent}  [{shown - 1}] {item}");
                        }
                    }
                    break;
                // Embedded class values that are not handles are walked directly after a line that
                // names their type.
                case RedBaseClass nested:
                    lines.Add(indent + prop.Name + ": " + nested.GetType().Name);
                    Dump(nested, indent + "  ", depth - 1, lines, seen);
                    break;
                // Leaf values are printed only when they differ from a common default. Null, "0",
                // "False", "None" and the empty string are all hidden, which also hides an enum
                // set to None.
                default:
                    var s = v?.ToString();
                    if (s is not null and not "0" and not "False" and not "None" and not "")
                    {
                        lines.Add(indent + prop.Name + " = " + s);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Collects statistics over many sectors: collision nodes, their actors and shapes, occluder
    /// nodes, and the occluder settings of mesh nodes. A summary comes first, followed by sample
    /// dumps when dumpFirst is set.
    /// </summary>
    public IEnumerable<string> SurveyCollisionAndOcclusion(IEnumerable<ulong> sectorHashes, bool dumpFirst)
    {
        // Each dictionary counts how often each key appears. They are filled through Tally and
        // printed through Top.
        var shapeTypes = new Dictionary<string, int>();
        var presets = new Dictionary<string, int>();
        var proxies = new Dictionary<string, int>();
        var materials = new Dictionary<string, int>();
        var occluders = new Dictionary<string, int>();
        var occluderMeshes = new Dictionary<string, int>();
        var occluderTypes = new Dictionary<string, int>();
        // Keys here are the shape types of one actor, joined with "+" in order, for example
        // "CST_Sphere+CST_Mesh".
        var shapeCombos = new Dictionary<string, int>();
        var sectors = 0;
        var collisions = 0;
        var actors = 0;
        // Each flag starts as "already done" when dumpFirst is false, so no samples are taken.
        // With dumpFirst set, only the first node of each kind across all the sectors is dumped.
        var dumpedCollision = !dumpFirst;
        var dumpedOccluderMesh = !dumpFirst;
        var dumpedInstanced = !dumpFirst;
        var dumps = new List<string>();

        // Hashes without an entry, and files that fail to parse, are skipped and do not count as
        // sectors.
        foreach (var hash in sectorHashes)
        {
            if (EntryOrNull(hash) is not { } entry)
            {
                continue;
            }
            using var ms = ExtractEntry(entry, default);
            var reader = new CR2WReader(ms);
            reader.ParsingError += SectorReader.TolerateSectorParsingError;
            if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
            {
                continue;
            }
            using var _ = file;
            sectors++;
            // Every hash is assumed to be a sector, because the root is cast without being
            // checked.
            foreach (var handle in ((worldStreamingSector)file.RootChunk!).Nodes)
            {
                var chunk = handle.Chunk;
                if (chunk is worldCollisionNode collisionNode)
                {
                    collisions++;
                    // The first collision node is dumped two levels deep, using a
                    // reference-equality visited set.
                    if (!dumpedCollision)
                    {
                        dumpedCollision = true;
                        var diag = new List<string>();
                        Dump(collisionNode, "  ", 2, diag, new HashSet<object>(ReferenceEqualityComparer.Instance));
                        dumps.Add("--- worldCollisionNode fields");
                        // Lines that mention Actors are dropped, because the actors are tallied
                        // separately below.
                        dumps.AddRange(diag.Where(l => !l.Contains("Actors")));
                    }
                    // A node whose compiled data is not a CollisionBuffer still counts as a
                    // collision node but adds no actors.
                    if (collisionNode.CompiledData.Buffer.Data is not CollisionBuffer buffer)
                    {
                        continue;
                    }
                    foreach (var actor in buffer.Actors)
                    {
                        actors++;
                        // Counts the shape combination once per actor, before the per-shape
                        // tallies.
                        Tally(shapeCombos, string.Join("+", actor.Shapes.Select(s => s.ShapeType.ToString())));
                        foreach (var shape in actor.Shapes)
                        {
                            Tally(shapeTypes, $"{shape.GetType().Name}/{shape.ShapeType}");
                            Tally(presets, shape.Preset.ToString() ?? "");
                            Tally(proxies, shape.ProxyType.ToString());
                            foreach (var material in shape.Materials)
                            {
                                Tally(materials, material.ToString() ?? "");
                            }
                        }
                    }
                }
                else if (chunk?.GetType().Name.Contains("Occluder") == true)
                {
                    // Any node whose type name contains "Occluder" is tallied by its type name,
                    // matched case-sensitively.
                    Tally(occluders, chunk.GetType().Name);
                    if (chunk is worldStaticOccluderMeshNode occluderMesh)
                    {
                        Tally(occluderMeshes, occluderMesh.Mesh.DepotPath.GetResolvedText() ?? occluderMesh.Mesh.DepotPath.GetRedHash().ToString("x16"));
                    }
                    // The first static occluder mesh and the first instanced occluder are each
                    // dumped four levels deep, limited to 60 lines. Other occluder types are
                    // counted but never dumped.
                    if ((chunk is worldStaticOccluderMeshNode && !dumpedOccluderMesh)
                        || (chunk is worldInstancedOccluderNode && !dumpedInstanced))
                    {
                        if (chunk is worldStaticOccluderMeshNode)
                        {
                            dumpedOccluderMesh = true;
                        }
                        else
                        {
                            dumpedInstanced = true;
                        }
                        var diag = new List<string>();
                        Dump(chunk, "  ", 4, diag, new HashSet<object>(ReferenceEqualityComparer.Instance));
                        dumps.Add("--- " + chunk.GetType().Name + " fields");
                        dumps.AddRange(diag.Take(60));
                    }
                }
                // This check stands apart from the collision and occluder branches above, so every
                // mesh node is tallied by its type, its occluder type and its autohide scale shown
                // as a byte.
                if (chunk is worldMeshNode meshNode)
                {
                    Tally(occluderTypes, $"{chunk.GetType().Name}:{meshNode.OccluderType}/{(byte)meshNode.OccluderAutohideDistanceScale}");
                }
            }
        }

        // The summary is produced only after every sector has been read. Each tally goes to Top
        // with its own limit.
        yield return $"sectors {sectors}, collision nodes {collisions}, actors {actors}";
        yield return "shape types: " + Top(shapeTypes, 20);
        yield return "actor shape combos: " + Top(shapeCombos, 12);
        yield return "presets: " + Top(presets, 30);
        yield return "proxy types: " + Top(proxies, 20);
        yield return "materials: " + Top(materials, 40);
        yield return "occluder nodes: " + Top(occluders, 10);
        yield return "occluder meshes: " + Top(occluderMeshes, 25);
        yield return "mesh occluder settings: " + Top(occluderTypes, 25);
        // The sample dumps come after all the summary lines.
        foreach (var line in dumps)
        {
            yield return line;
        }
    }

    /// <summary>
    /// Dumps the instance data of up to limit instanced occluder nodes in one sector. Each node
    /// gets a header and at most 40 lines from a three-level walk.
    /// </summary>
    public IEnumerable<string> DumpInstancedOccluders(ulong sectorHash, int limit)
    {
        if (EntryOrNull(sectorHash) is not { } entry)
        {
            yield break;
        }
        using var ms = ExtractEntry(entry, default);
        var reader = new CR2WReader(ms);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
        {
            yield break;
        }
        using var _ = file;
        var shown = 0;
        // The loop stops either at the end of the nodes or when limit nodes have been shown, so a
        // limit of zero or less yields nothing.
        for (var i = 0; i < ((worldStreamingSector)file.RootChunk!).Nodes.Count && shown < limit; i++)
        {
            if (((worldStreamingSector)file.RootChunk).Nodes[i].Chunk is not worldInstancedOccluderNode node)
            {
                continue;
            }
            shown++;
            yield return $"--- placement {i}: {node.Mesh.DepotPath.GetResolvedText() ?? node.Mesh.DepotPath.GetRedHash().ToString("x16")}";
            var diag = new List<string>();
            // A fresh reference-equality set for each node, so objects shared between nodes appear
            // again under each one.
            Dump(node.InstanceData, "  ", 3, diag, new HashSet<object>(ReferenceEqualityComparer.Instance));
            foreach (var line in diag.Take(40))
            {
                yield return line;
            }
        }
    }

    /// <summary>
    /// Lists the collision actors and shapes of up to limit collision nodes, including position,
    /// rotation and size.
    /// </summary>
    public IEnumerable<string> DumpCollisionNodes(ulong sectorHash, int limit)
    {
        if (EntryOrNull(sectorHash) is not { } entry)
        {
            yield break;
        }
        using var ms = ExtractEntry(entry, default);
        var reader = new CR2WReader(ms);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
        {
            yield break;
        }
        using var _ = file;
        var shown = 0;
        for (var i = 0; i < ((worldStreamingSector)file.RootChunk!).Nodes.Count && shown < limit; i++)
        {
            if (((worldStreamingSector)file.RootChunk).Nodes[i].Chunk is not worldCollisionNode node)
            {
                continue;
            }
            shown++;
            // The compiled data is cast directly to CollisionBuffer.
            var buffer = (CollisionBuffer)node.CompiledData.Buffer.Data;
            // The node extent is the bounding box's max minus its min on X and Y, rounded to one
            // decimal place.
            yield return $"--- placement {i}: {buffer.Actors.Count} collision actors in buffer, node bounds {node.BoundingBox.Max.X - node.BoundingBox.Min.X:0.#} x {node.BoundingBox.Max.Y - node.BoundingBox.Min.Y:0.#}";
            for (var a = 0; a < buffer.Actors.Count; a++)
            {
                var actor = buffer.Actors[a];
                yield return $"  actor {a}: flags {actor.CollisionFlags} shapes {actor.Shapes.Count}";
                for (var s = 0; s < actor.Shapes.Count; s++)
                {
                    var shape = actor.Shapes[s];
                    // Marks local shapes with " local". A shadow type of 0 prints as "-".
                    yield return $"    [{s}] {shape.ShapeType}{(shape.IsLocal ? " local" : "")} {(shape.ShadowType == 0 ? "-" : shape.ShadowType.ToString())}";
                    // The rotation is a quaternion printed in I, J, K, R order, with R as the
                    // scalar part.
                    yield return $"       pos {shape.Position.X:0.###},{shape.Position.Y:0.###},{shape.Position.Z:0.###}  rot {shape.Orientation.I:0.###},{shape.Orientation.J:0.###},{shape.Orientation.K:0.###},{shape.Orientation.R:0.###}";
                    // Size is printed as half extents. Radius and height are printed for every
                    // shape, whatever its type.
                    yield return $"       half {shape.Size.X:0.###},{shape.Size.Y:0.###},{shape.Size.Z:0.###}  radius {shape.Radius:0.###}  height {shape.Height:0.###}";
                    foreach (var material in shape.Materials)
                    {
                        yield return "       mat " + material;
                    }
                }
            }
        }
    }

    /// The node's own bounding box overstates a rotated wall, and mesh shapes
    /// need the asset to resolve, so match against the shape footprint itself.
    public IEnumerable<string> DumpCollisionsNear(ulong sectorHash, Vector3 point, float radius)
    {
        // Lists the shapes in a sector's collision nodes that lie near a point. Mesh shapes are
        // always listed, whatever their distance, because their size is unknown here.
        if (EntryOrNull(sectorHash) is not { } entry)
        {
            yield break;
        }
        using var ms = ExtractEntry(entry, default);
        var reader = new CR2WReader(ms);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
        {
            yield break;
        }
        using var _ = file;
        for (var i = 0; i < ((worldStreamingSector)file.RootChunk!).Nodes.Count; i++)
        {
            if (((worldStreamingSector)file.RootChunk).Nodes[i].Chunk is not worldCollisionNode node)
            {
                continue;
            }
            foreach (var actor in ((CollisionBuffer)node.CompiledData.Buffer.Data).Actors)
            {
                foreach (var shape in actor.Shapes)
                {
                    if (shape.ShapeType == ECollisionShapeType.CST_Mesh)
                    {
                        yield return $"node {i}: mesh shape at {shape.Position.X:0.#},{shape.Position.Y:0.#},{shape.Position.Z:0.#} (needs asset geometry to size)";
                        continue;
                    }
                    var origin = new Vector3(shape.Position.X, shape.Position.Y, shape.Position.Z);
                    float footprint;
                    // For a sphere the footprint is its radius, which is subtracted from the
                    // center distance further down.
                    if (shape.ShapeType == ECollisionShapeType.CST_Sphere)
                    {
                        footprint = shape.Radius;
                    }
                    else if (shape.ShapeType == ECollisionShapeType.CST_Capsule)
                    {
                        // For a capsule, the larger of its height and its diameter stands in for
                        // its extent. A capsule with height 3 and radius 1 uses 3.
                        footprint = MathF.Max(shape.Height, shape.Radius * 2);
                    }
                    else
                    {
                        // The orientation components go in as x, y, z and w, with R as the scalar.
                        var q = new Quaternion(shape.Orientation.I, shape.Orientation.J, shape.Orientation.K, shape.Orientation.R);
                        // The inverse rotation turns the offset to the point into the shape's own
                        // axes, so that a rotated box can be tested against its axis-aligned half
                        // extents.
                        var local = Vector3.Transform(point - origin, Quaternion.Inverse(q));
                        // Each axis gives how far the point lies beyond the box face on that axis,
                        // or 0 when it is inside. With half size (1, 1, 1) and a local point (3,
                        // 0.5, 0), the result is (2, 0, 0), so the footprint is 2.
                        var x = MathF.Max(0, MathF.Abs(local.X) - shape.Size.X);
                        var y = MathF.Max(0, MathF.Abs(local.Y) - shape.Size.Y);
                        var z = MathF.Max(0, MathF.Abs(local.Z) - shape.Size.Z);
                        footprint = MathF.Sqrt(x * x + y * y + z * z);
                    }
                    // Skip a shape only when its distance, less its footprint, exceeds twice the
                    // radius plus the length of its half-size vector. This margin is wide on
                    // purpose. For a box the footprint is already the distance to its faces, so
                    // it is compared directly.
                    var distance = shape.ShapeType is ECollisionShapeType.CST_Sphere or ECollisionShapeType.CST_Capsule
                        ? (origin - point).Length() - footprint
                        : footprint;
                    // Continuing the box example: with a query radius of 1 and |Size| = sqrt(3) ≈
                    // 1.73, the limit is about 3.73, so the distance of 2 keeps the shape. A
                    // sphere of radius 1 whose center is 10 away gives 9, which a limit of 2 plus
                    // its Size length would usually exclude.
                    if (distance > radius * 2.0f + shape.Size.Length())
                    {
                        continue;
                    }
                    yield return $"node {i}: {shape.ShapeType} pos {shape.Position.X:0.#},{shape.Position.Y:0.#},{shape.Position.Z:0.#} size {shape.Size.X:0.#},{shape.Size.Y:0.#},{shape.Size.Z:0.#}";
                }
            }
        }
    }

    /// <summary>
    /// Reports the non-mesh collision shapes whose center lies inside an axis-aligned box. The
    /// results are anonymous objects holding the node index and the shape type.
    /// </summary>
    public IEnumerable<object> CollisionMeshShapes(ulong sectorHash, Vector3 min, Vector3 max)
    {
        if (EntryOrNull(sectorHash) is not { } entry)
        {
            yield break;
        }
        using var ms = ExtractEntry(entry, default);
        var reader = new CR2WReader(ms);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
        {
            yield break;
        }
        using var _ = file;
        for (var i = 0; i < ((worldStreamingSector)file.RootChunk!).Nodes.Count; i++)
        {
            if (((worldStreamingSector)file.RootChunk).Nodes[i].Chunk is not worldCollisionNode node)
            {
                continue;
            }
            foreach (var actor in ((CollisionBuffer)node.CompiledData.Buffer.Data).Actors)
            {
                foreach (var shape in actor.Shapes)
                {
                    // Mesh shapes are left out of this query entirely.
                    if (shape.ShapeType == ECollisionShapeType.CST_Mesh)
                    {
                        continue;
                    }
                    var position = new Vector3(shape.Position.X, shape.Position.Y, shape.Position.Z);
                    // Only the shape's center is tested, and the bounds are inclusive, so a large
                    // shape centered outside the box is left out even when it overlaps it.
                    if (position.X < min.X || position.X > max.X
                        || position.Y < min.Y || position.Y > max.Y
                        || position.Z < min.Z || position.Z > max.Z)
                    {
                        continue;
                    }
                    // An anonymous type has no name to declare, so the method's element type is
                    // object.
                    yield return new { node = i, shape.ShapeType };
                }
            }
        }
    }

    /// <summary>
    /// Lists the mesh paths of the first limit instanced mesh nodes in a sector. Duplicates are
    /// kept, and the paths are in node order.
    /// </summary>
    public IEnumerable<string> DumpSectorRefs(ulong sectorHash, int limit = 12)
    {
        if (EntryOrNull(sectorHash) is not { } entry)
        {
            yield break;
        }
        using var ms = ExtractEntry(entry, default);
        var reader = new CR2WReader(ms);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
        {
            yield break;
        }
        using var _ = file;
        foreach (var handle in ((worldStreamingSector)file.RootChunk!).Nodes)
        {
            // Nodes whose mesh path does not resolve to text are skipped and do not count toward
            // limit.
            if (handle.Chunk is not worldInstancedMeshNode meshNode || meshNode.Mesh.DepotPath.GetResolvedText() is not { } path)
            {
                continue;
            }
            // Post-decrement: with limit 2 the first two paths are yielded and the third stops the
            // loop. A limit of 0 or less yields nothing.
            if (limit-- <= 0)
            {
                yield break;
            }
            yield return path;
        }
    }

    /// <summary>
    /// Dumps up to limit nodes whose runtime type name equals type exactly, with case, each walked
    /// four levels deep.
    /// </summary>
    public IEnumerable<string> DumpNodes(ulong sectorHash, string type, int limit = 3)
    {
        if (EntryOrNull(sectorHash) is not { } entry)
        {
            yield break;
        }
        using var ms = ExtractEntry(entry, default);
        var reader = new CR2WReader(ms);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
        {
            yield break;
        }
        using var _ = file;
        if (file.RootChunk is not worldStreamingSector sector)
        {
            yield break;
        }
        var shown = 0;
        for (var i = 0; i < sector.Nodes.Count && shown < limit; i++)
        {
            var node = sector.Nodes[i].Chunk;
            // Null chunks have no type name, so they never match.
            if (node?.GetType().Name != type)
            {
                continue;
            }
            shown++;
            yield return $"--- node {i}: {node.GetType().Name}";
            var lines = new List<string>();
            // Each node gets its own visited set, so objects that several nodes share are printed
            // under each of them.
            Dump(node, "  ", 4, lines, []);
            foreach (var line in lines)
            {
                yield return line;
            }
        }
    }

    /// <summary>
    /// For up to limit proxy nodes holding a GarmentSupportComponent, lists the collision mesh of
    /// each cloth actor and looks up where it is stored. It also lists the physics collision shape
    /// nodes found in the node's handle graph, paired with the node's parent id.
    /// </summary>
    public IEnumerable<string> InspectDestructibles(ulong sectorHash, int limit = 3)
    {
        if (EntryOrNull(sectorHash) is not { } sectorEntry)
        {
            yield break;
        }
        using var ms = ExtractEntry(sectorEntry, default);
        var reader = new CR2WReader(ms);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var sectorFile, true) != EFileReadErrorCodes.NoError || sectorFile is null)
        {
            yield break;
        }
        using var _ = sectorFile;
        if (sectorFile.RootChunk is not worldStreamingSector sector)
        {
            yield break;
        }

        var shown = 0;
        for (var i = 0; i < sector.Nodes.Count && shown < limit; i++)
        {
            // The pattern requires both the proxy-node type and a proxy chunk that is a
            // GarmentSupportComponent.
            if (sector.Nodes[i].Chunk is not worldComponentsProxyNode { Proxy.Chunk: GarmentSupportComponent component } node)
            {
                continue;
            }
            shown++;

            // Paths that do not resolve fall back to 16-digit hex hashes, so there is one entry
            // per cloth actor.
            var meshes = new List<string>();
            foreach (var actor in component.ClothActors)
            {
                meshes.Add(actor.CollisionMesh.DepotPath.GetResolvedText() ?? actor.CollisionMesh.DepotPath.GetRedHash().ToString("x16"));
            }
            yield return $"--- node {i}: {component.ClothActors.Count} cloth actors, {meshes.Count} meshes";
            foreach (var path in meshes)
            {
                yield return "    " + path;
                // Only paths that begin with "base" and end with "mesh", in any case, are looked
                // up further.
                if (path.EndsWith("mesh", StringComparison.OrdinalIgnoreCase)
                    && path.StartsWith("base", StringComparison.OrdinalIgnoreCase)
                    && string.Join('\\', path.Split('\\').Skip(1)) is { Length: > 0 } external)
                {
                    // Drops the first path segment and hashes the rest as it stands. For example,
                    // "base\a\b.mesh" is looked up as "a\b.mesh".
                    var hash = FNV1A64HashAlgorithm.HashString(external);
                    // Records whether the index has the stripped path. When there is no entry,
                    // ForEachResource is not called.
                    var found = _entries.ContainsKey(hash);
                    string? resolved = null;
                    var chunkCount = 0;
                    var referenced = new List<string>();
                    // Inside the callback, a CMesh chunk supplies the deferred resource path, and
                    // when there are several the last one wins. Other chunks, apart from
                    // graceCollisionMesh, add the Text of every item in their ResourceReferences,
                    // read through reflection.
                    if (found && ForEachResource(external, file =>
                    {
                        chunkCount = file.Chunks.Count;
                        foreach (var chunk in file.Chunks)
                        {
                            if (chunk is CMesh mesh && mesh.Resource.DepotPath.GetResolvedText() is { } deferred)
                            {
                                resolved = deferred;
                            }
                            else if (chunk is not graceCollisionMesh && chunk.GetType().GetProperty("ResourceReferences")?.GetValue(chunk) is { } hashes)
                            {
                                // Each reference item is expected to have a Text property holding
                                // a string.
                                foreach (var entry in (System.Collections.IEnumerable)hashes)
                                {
                                    referenced.Add((string)entry.GetType().GetProperty("Text")!.GetValue(entry)!);
                                }
                            }
                        }
                    }))
                    {
                        yield return $"        external in archive, {chunkCount} chunks, deferred {resolved ?? "none"}";
                        // Duplicate references are removed, and those beginning with "rtti
                        // display" are hidden.
                        yield return $"        references: {string.Join(", ", referenced.Distinct().Where(t => !t.StartsWith("rtti display", StringComparison.Ordinal)))}";
                    }
                    else
                    {
                        // The two messages tell a path the index holds apart from one it does not.
                        yield return found ? "        referenced by twitch.archive only; no standalone copy" : "        external: not present in force-loaded archives";
                    }
                }
            }
            // Pairs the NodeIndex of each physicsCollisionShapeNode with the ParentNodeId of the
            // proxy node that holds it.
            var moved = new List<(int Index, ulong Parent)>();
            // The local function closes over node and moved, so each proxy node is collected
            // separately.
            void Collect(RedBaseClass? owner)
            {
                if (owner is null)
                {
                    return;
                }
                // Only properties declared on each object's own runtime type are read.
                foreach (var property in owner.GetType().GetProperties(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    var value = property.GetValue(owner);
                    // A property may hold a single handle or a collection of them. Every other
                    // value adds nothing.
                    IEnumerable<IRedBaseHandle> handles = value switch
                    {
                        IRedBaseHandle direct => new[] { direct },
                        System.Collections.IEnumerable list => list.OfType<IRedBaseHandle>(),
                        _ => Enumerable.Empty<IRedBaseHandle>(),
                    };
                    foreach (var handle in handles)
                    {
                        if (handle?.GetValue() is not RedBaseClass inner)
                        {
                            continue;
                        }
                        // Both the type and its NodeIndex and ParentNodeId are looked up by name
                        // through reflection.
                        if (inner.GetType().Name == "physicsCollisionShapeNode")
                        {
                            // NodeIndex is unboxed as int and ParentNodeId as ulong, so these must
                            // be their exact runtime types.
                            moved.Add(((int)inner.GetType().GetProperty("NodeIndex")!.GetValue(inner)!, (ulong)node.GetType().GetProperty("ParentNodeId")!.GetValue(node)!));
                        }
                        Collect(inner);
                    }
                }
            }
            // The walk starts at the proxy node itself. Any class reached through a handle is
            // searched again for further handles.
            Collect(node);
            foreach (var (shape, parent) in moved)
            {
                yield return $"    moved shape {shape} -> parent {parent}";
            }
        }
    }

    /// <summary>
    /// Reads an entity template resource by hash. Returns null when the hash has no entry, when the
    /// read reports an error, or when the root is some other type.
    /// </summary>
    public WolvenKit.RED4.Types.entEntityTemplate? ReadEntityTemplate(ulong hash)
    {
        if (EntryOrNull(hash) is not { } entry)
        {
            return null;
        }
        using var ms = ExtractEntry(entry, default);
        var reader = new CR2WReader(ms);
        // The template is taken from the root chunk of the parsed file, and the extracted stream
        // is disposed when the method returns.
        return reader.ReadFile(out var file, true) == EFileReadErrorCodes.NoError
            ? file?.RootChunk as WolvenKit.RED4.Types.entEntityTemplate : null;
    }
}
