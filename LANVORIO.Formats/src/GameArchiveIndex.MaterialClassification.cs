/*
 * Turns a material chain's template name and compiled parameter values into a SurfaceMaterial for
 * the viewer, and decodes textures and multilayer masks on background tasks. Classify tests the
 * template name for substrings in a fixed order, so the first matching branch wins, and reads
 * parameters through the small static readers Tex, F, V4 and Color, each of which has a fallback.
 * Layered templates go through Multilayer, which uses layer setups parsed once per hash and kept
 * in _surfaceSetups. ReadTextureAsync and ReadMaskAsync first look in TextureCache under a key
 * from TextureKey, decode through WithResource on a miss, and store only non-null results. Decode
 * errors of the listed exception types become null results instead of propagating.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using LANVORIO.Core;
using LANVORIO.Formats.CustomDecals;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Types;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex : IDisposable
{
    /// <summary>
    /// When this is null, TextureKey yields no key, so reads skip the disk cache entirely and
    /// nothing is stored.
    /// </summary>
    public TextureDiskCache? TextureCache { get; set; }

    // official ..mt text is diagnostic only. Rendering uses the compiled render-material data.
    private SurfaceMaterial? Classify(MaterialChain chain, string key, bool cutUnmasked = false)
    {
        // An empty template gives null. Because branches are tested by substring in order, a name
        // matching several (say both "water" and "glass") takes the earlier branch.
        string template = chain.Template;
        var v = chain.Values;
        if (template.Length == 0) return null;

        // terrain_blend_xy4_argb8_mlsetup_mask: derive a surface from the compiled setup+mask.
        if (IsLayeredTemplate(template))
        {
            // Multilayer returns null when the setup or mask is missing, and that null is returned
            // as is. Only terrain templates that also carry a UVGenScaleOffset vector get a
            // generated UV and a BaseColor texture added on top.
            var layered = Multilayer(v);
            if (layered is not null && template.Contains("terrain"))
                if (V4(v, "UVGenScaleOffset") is { } tileUv)
                    return layered with { GeneratedUv = tileUv, BaseColor = Tex(v, "BaseColor") };
            return layered;
        }
        // Proven invisible overlays.
        if (IsHiddenTemplate(template))
            return new SurfaceMaterial(key, SurfaceKind.Hidden);
        // Planet shells (atmosphere/lights): separate overlays with their own mesh + the world
        // matrix -- no distance condition. The base globe renders on top of them, so if planets
        // appear at the launch position these are what is misplaced, not the base.
        if (template.Contains("earth_globe_atmosphere") || template.Contains("earth_globe_lights"))
            return new SurfaceMaterial(key, SurfaceKind.Hidden);
        // Must stay after the atmosphere/lights test, since those template names also contain
        // "earth_globe".
        if (template.Contains("earth_globe"))
        {
            var defaults = TemplateDefaults(template);
            // Instance value first, then the template's default table, then the literal fallback;
            // a zero texture hash counts as absent. RoughnessScale is the clamped OceanRoughness
            // minus 0.85 with bias 0.85, so with 0.2 the pair is -0.65 and 0.85, and scale plus
            // bias equals 0.2.
            ulong Texture(string name) => Tex(v, name) is var instance && instance != 0 ? instance : Tex(defaults, name);
            float Scalar(string name, float fallback) => F(v, name, F(defaults, name, fallback));
            return new SurfaceMaterial(key, SurfaceKind.Opaque)
            {
                Backdrop = true,
                BaseColor = Texture("BaseColor"),
                Normal = Texture("Normal"),
                NormalStrength = Scalar("NormalStrength", 0.4f),
                Roughness = Texture("WaterMask"),
                RoughnessScale = Math.Clamp(Scalar("OceanRoughness", 0.2f), 0.05f, 1f) - 0.85f,
                RoughnessBias = 0.85f,
                Clouds = Texture("Clouds"),
                Opacity = Math.Clamp(Scalar("CloudIntensity", 1f), 0f, 1f)
            };
        }
        if (template.Contains("starfield"))
        {
            var defaults = TemplateDefaults(template);
            // Same instance-then-template-default lookup as the globe. EmissiveIntensity is
            // GalaxyIntensity times 1.5 clamped to 0.2..4, so 1 gives 1.5 and 3 gives 4.
            var galaxy = Tex(v, "Galaxy") is var instance && instance != 0 ? instance : Tex(defaults, "Galaxy");
            return new SurfaceMaterial(key, SurfaceKind.UnlitUV)
            {
                Backdrop = true, // world-space shell swallows its own mesh scale + world matrix
                BaseColor = galaxy,
                UvTransform = new Vector4(1f, 2f, 0f, -0.5f),
                EmissiveColor = Vector3.One,
                EmissiveIntensity = Math.Clamp(F(v, "GalaxyIntensity", F(defaults, "GalaxyIntensity", 1f)) * 1.5f, 0.2f, 4f)
            };
        }
        if (template.Contains("water"))
        {
            // Tint comes from ScatteringColor when present, whether a CColor (converted to linear)
            // or a Vector4, otherwise the fixed dark teal.
            var tint = Color(v, "ScatteringColor") ?? new Vector3(0.02f, 0.09f, 0.1f);
            // Weighted luminance. The default tint gives 0.006 + 0.0531 + 0.011 = 0.0701, which is
            // not above 0.1, so opacity is 0.85. A brighter tint above 0.1 drops it to 0.4.
            var luminance = tint.X * 0.3f + tint.Y * 0.59f + tint.Z * 0.11f;
            return new SurfaceMaterial(key, SurfaceKind.Water)
            {
                Tint = tint,
                Opacity = luminance > 0.1f ? 0.4f : 0.85f, // keep transmission when dark shows nothing
                Normal = Tex(v, "Normal", "NormalTexture")
            };
        }
        // metal_base_ui_01: dark chassis separation + calm blue ambient glow (no separate light layer for our viewer).
        if (template.Contains("metal_base_ui"))
        {
            // Fixed constants only; no instance parameter of this template is read.
            return new SurfaceMaterial(key, SurfaceKind.Opaque)
            {
                BaseColorScale = new Vector4(0.03f, 0.035f, 0.045f, 1f),
                RoughnessScale = 0f,
                RoughnessBias = 0.12f,
                EmissiveColor = new Vector3(0.25f, 0.45f, 0.8f),
                EmissiveIntensity = 0.012f
            };
        }
        // Baked interior/window layers whose shaders we don't reproduce: the window texture is the
        // base and the room atlas glows behind it, tinted with the night color.
        if (template.Contains("window_parallax") || template.Contains("window_interior"))
        {
            // With no EmissiveEV the glow uses Intensity(4) = 0.85, and the night tint falls back
            // to a warm orange.
            return new SurfaceMaterial(key, SurfaceKind.WindowCard)
            {
                BaseColor = Tex(v, "WindowTexture"),
                Emissive = Tex(v, "RoomAtlas"),
                Normal = Tex(v, "Normal"),
                Roughness = Tex(v, "Roughness"),
                Tint = Color(v, "TintColorAtNight") ?? new Vector3(1f, 0.72f, 0.45f),
                EmissiveIntensity = Intensity(F(v, "EmissiveEV", 4f)),
                NormalStrength = F(v, "NormalStrength", 1f)
            };
        }
        if (template.Contains("glass"))
        {
            // Opacity defaults to 0.12 and is clamped to 0.02..1, so a zero or negative value
            // still leaves a faint pane.
            return new SurfaceMaterial(key, SurfaceKind.Glass)
            {
                Tint = Color(v, "TintColor") ?? Vector3.One,
                Opacity = Math.Clamp(F(v, "Opacity", 0.12f), 0.02f, 1f),
                Normal = Tex(v, "Normal"),
                Roughness = Tex(v, "Roughness"),
                BaseColor = Tex(v, "MaskTexture"), // cracks / scratches layer
                NormalStrength = F(v, "NormalStrength", 1f),
                UvTransform = new Vector4(F(v, "UvTilingX", 1f), F(v, "UvTilingY", 1f), F(v, "UvOffsetX", 0f), F(v, "UvOffsetY", 0f))
            };
        }
        // mesh_decal_*.mt: tinted sticker layers; only the emissive templates glow, in their
        // diffuse color.
        if (template.Contains("mesh_decal"))
        {
            // Whether the decal glows depends only on the template name. A glowing decal reuses
            // its diffuse tint as emissive color, at Intensity(EmissiveEV), which is 0.85 by
            // default.
            var tint = Color(v, "DiffuseColor") ?? Vector3.One;
            bool emissive = template.Contains("emissive");
            return new SurfaceMaterial(key, SurfaceKind.Decal)
            {
                BaseColor = Tex(v, "DiffuseTexture"),
                Normal = Tex(v, "NormalTexture"),
                Roughness = Tex(v, "RoughnessTexture"),
                Metalness = Tex(v, "MetalnessTexture"),
                BaseColorScale = new Vector4(tint, 1f),
                Opacity = Math.Clamp(F(v, "DiffuseAlpha", 1f), 0f, 1f),
                NormalStrength = F(v, "NormalAlpha", 1f),
                UvTransform = new Vector4(F(v, "UVScaleX", 1f), F(v, "UVScaleY", 1f), F(v, "UVOffsetX", 0f), F(v, "UVOffsetY", 0f)),
                EmissiveColor = emissive ? tint : Vector3.Zero,
                EmissiveIntensity = emissive ? Intensity(F(v, "EmissiveEV", 4f)) : 0f
            };
        }
        // Gradient light layers (proxy_special_light_gradients01/02.mt): the game fades between
        // bottom/top color gradients. Static stand-in plus the gradient parameters.
        if (template.Contains("light_gradients"))
        {
            // Each color tries instance, then template default, then a literal. The static tint is
            // the midpoint: with both literals it is (0.036, 0.7695, 0.687). All gradient scalars
            // go to LightGradient with the same three-level fallback.
            var defaults = TemplateDefaults(template);
            float Scalar(string name, float fallback) => F(v, name, F(defaults, name, fallback));
            var bottom = Color(v, "BottomColor") ?? Color(defaults, "BottomColor") ?? new Vector3(0.072f, 0.539f, 1f);
            var top = Color(v, "TopColor") ?? Color(defaults, "TopColor") ?? new Vector3(0f, 1f, 0.374f);
            var tint = (bottom + top) * 0.5f;
            return new SurfaceMaterial(key, SurfaceKind.Gradient)
            {
                EmissiveColor = tint,
                BaseColorScale = new Vector4(tint, 1f),
                EmissiveIntensity = 0.6f,
                Gradient = new LightGradient(
                    bottom, top,
                    Scalar("AdditiveAlphaBlend", 0f),
                    Scalar("LerpGradient", 0f),
                    Scalar("Multiplier", 1f),
                    Scalar("MinProximityAlpha", 0.035f),
                    Scalar("MaxProximityAlpha", 0.05f),
                    Scalar("GroundPosition", 45f),
                    Scalar("TopPosition", 200f),
                    Scalar("GradientDirection", 0.704641f),
                    Scalar("RoundGradientPosition", 0.150591f),
                    Scalar("RoundGradientScale", 1f),
                    Scalar("DistanceToSurfaceModifier", 100f))
            };
        }
        // Alpha cut is 0.45 unless the template name mentions "onesided" or "seams", in which case
        // cutting is off.
        if (template.Contains("speedtree"))
        {
            return new SurfaceMaterial(key, SurfaceKind.Foliage)
            {
                BaseColor = Tex(v, "DiffuseMap"),
                Normal = Tex(v, "NormalMap"),
                AlphaThreshold = template.Contains("onesided") || template.Contains("seams") ? 0f : 0.45f
            };
        }
        // Any entry of EmissiveTemplates that appears anywhere in the template name selects this
        // unlit branch; everything else falls to the opaque branch below.
        if (EmissiveTemplates.Any(template.Contains))
        {
            // Color and texture each take the first listed key that is present with a usable
            // value. EV tries EmissiveEV, then Emissive, then 4.
            var color = Color(v, "color", "Color", "ColorOneStart", "EmissiveColor", "EmissiveColor1");
            var ev = F(v, "EmissiveEV", F(v, "Emissive", 4f));
            var diffuse = Tex(v, "MainTexture", "ParalaxTexture", "AdTexture", "SignTexture", "tex1", "DiffuseTexture");
            // With neither a texture nor a color, the surface becomes a dim blue placeholder at
            // intensity 0.15. Otherwise the color is used, or white when only a texture exists.
            var tint = diffuse == 0 && color is null ? new Vector3(0.15f, 0.35f, 0.6f) : color ?? Vector3.One;
            var multiframe = template.Contains("parallaxscreen") || template.Contains("television_ad");
            // Tile counts are floored at 1. Screen holds tile counts only when the grid has more
            // than one cell: 4 by 1 gives (4, 1, …), while 1 by 1 gives (0, 0, …). Z is a
            // non-negative play speed and W flags multiframe templates.
            var tilesW = Math.Max(1f, F(v, "TilesWidth", 1f));
            var tilesH = Math.Max(1f, F(v, "TilesHeight", 1f));
            return new SurfaceMaterial(key, SurfaceKind.UnlitUV)
            {
                BaseColor = diffuse,
                EmissiveColor = tint,
                EmissiveIntensity = diffuse == 0 && color is null ? 0.15f : Intensity(ev),
                BaseColorScale = new Vector4(tint, 1f),
                Screen = new Vector4(tilesW * tilesH > 1f ? tilesW : 0f, tilesW * tilesH > 1f ? tilesH : 0f,
                    Math.Max(0f, F(v, "PlaySpeed", 0f)), multiframe ? 1f : 0f)
            };
        }
        else
        {
            // Generic opaque surface. Diffuse is the first non-zero hash among the listed names.
            var diffuse = Tex(v, "BaseColor", "DiffuseTexture", "Diffuse", "DiffuseMap", "MainTexture");
            // A Vector4 BaseColorScale wins. Otherwise a CColor one is used with alpha 1, then
            // white if a diffuse texture exists, else mid grey 0.45. W is forced to 1 below in
            // every case.
            var colorScale = V4(v, "BaseColorScale") ?? (Color(v, "BaseColorScale") is { } bc ? new Vector4(bc, 1f) : diffuse != 0 ? Vector4.One : new Vector4(0.45f, 0.45f, 0.45f, 1));
            var emissiveColor = Color(v, "EmissiveColor", "EmissiveColor1");
            // EV falls back to Zone0EmissiveEV, then 0. Glow is enabled only when EV is positive,
            // the template is not a proxy, and there is an emissive texture or color.
            // AlphaThreshold for masked chains tries instance, then template default, then 0.38.
            // Unmasked chains cut only when cutUnmasked is set, and then only with an explicit
            // instance value.
            var emissiveEv = F(v, "EmissiveEV", F(v, "Zone0EmissiveEV", 0f));
            var emissiveTex = Tex(v, "Emissive", "EmissiveTexture");
            // LayerTile scales both UV axes equally with no offset.
            var tile = F(v, "LayerTile", 1f);
            return new SurfaceMaterial(key, SurfaceKind.Opaque)
            {
                BaseColor = diffuse,
                Normal = Tex(v, "Normal", "NormalTexture", "NormalMap"),
                Roughness = Tex(v, "Roughness", "RoughnessTexture"),
                Metalness = Tex(v, "Metalness", "MetalnessTexture"),
                Emissive = emissiveTex,
                BaseColorScale = colorScale with { W = 1f },
                UvTransform = new Vector4(tile, tile, 0f, 0f),
                RoughnessScale = F(v, "RoughnessScale", 1f),
                RoughnessBias = F(v, "RoughnessBias", 0f),
                MetalnessScale = F(v, "MetalnessScale", 1f),
                MetalnessBias = F(v, "MetalnessBias", 0f),
                NormalStrength = F(v, "NormalStrength", 1f),
                AlphaThreshold = chain.Masked
                    ? F(v, "AlphaThreshold", F(TemplateDefaults(template), "AlphaThreshold", 0.38f))
                    : cutUnmasked ? F(v, "AlphaThreshold", 0f) : 0f,
                EmissiveColor = emissiveColor ?? Vector3.One,
                EmissiveIntensity = emissiveEv > 0 && !template.Contains("proxy") && (emissiveTex != 0 || emissiveColor is not null) ? Intensity(emissiveEv) : 0f
            };
        }
    }

    /// <summary>
    /// Linear map from EV, clamped to 0.1..4: EV 0 gives 0.25, EV 4 gives 0.85, EV -2 gives -0.05
    /// and is raised to 0.1, and EV 30 gives 4.75 and is capped at 4.
    /// </summary>
    internal static float Intensity(float ev) => Math.Clamp(0.25f + ev * 0.15f, 0.1f, 4f);
    
    // Layered surface from the compiled setup + mask, with an optional tiled global normal
    // overlay (scale/bias from GlobalNormalUVScale/GlobalNormalUVBias).
    private SurfaceMaterial? Multilayer(Dictionary<string, IRedType> v)
    {
        // Null unless the setup hash and mask are both non-zero and the setup parses to at least
        // one layer. The material key is built from the setup, mask and global-normal hashes as 16
        // hex digits each, not from Classify's key, so chains sharing all three hashes get the
        // same key.
        var hash = Tex(v, "MultilayerSetup");
        var mask = Tex(v, "MultilayerMask");
        if (hash == 0 || mask == 0 || SurfaceSetup(hash) is not { Length: > 0 } layers)
            return null;

        var global = Tex(v, "GlobalNormal");
        var globalScale = V4(v, "GlobalNormalUVScale");
        var globalBias = V4(v, "GlobalNormalUVBias");
        // The global normal scale falls back to 1 on any axis that is absent or not positive, and
        // the bias falls back to 0. ToArray copies the cached layer array before it is wrapped as
        // immutable, so the result never aliases the cache.
        return new SurfaceMaterial($"ml:{hash:x16}:{mask:x16}:{global:x16}", SurfaceKind.Multilayer)
        {
            Mask = mask,
            Layers = ImmutableCollectionsMarshal.AsImmutableArray(layers.ToArray()),
            GlobalNormal = global,
            NormalStrength = F(v, "GlobalNormalIntensity", 1f),
            GlobalNormalTransform = new Vector4(
                globalScale is { X: > 0 } ? globalScale.Value.X : 1f,
                globalScale is { Y: > 0 } ? globalScale.Value.Y : 1f,
                globalBias?.X ?? 0f, globalBias?.Y ?? 0f)
        };
    }

    // Parsed once per Multilayer_Setup from the game's own .mlsetup bytes.
    private MaterialLayer[]? SurfaceSetup(ulong hash) => _surfaceSetups.GetOrAdd(hash, _ =>
    {
        // The cache keeps null results too, so a hash that failed to parse keeps returning null
        // without being re-read.
        try { return WithResource(hash, ReadMaterialLayers); }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or IOException or InvalidCastException) { return null; }
    });

    private SurfaceLayerTemplate? SurfaceTemplate(ulong hash)
    {
        // A zero hash returns null without touching the cache. Any other result, including null,
        // is cached per hash.
        if (hash == 0) return null;
        return _surfaceTemplates.GetOrAdd(hash, _ =>
        {
            try
            {
                return WithResource(hash, file =>
                {
                    // Resources whose root is not a layer template give a cached null.
                    if (file.RootChunk is not Multilayer_LayerTemplate template) return null;
                    var overrides = template.Overrides;
                    var scales = new Dictionary<string, Vector3>(StringComparer.Ordinal);
                    // Color overrides with fewer than three components are skipped. A duplicate
                    // name keeps its last value, and a null name becomes the empty-string key.
                    // Normal strengths follow the same last-wins rule.
                    foreach (var scale in overrides.ColorScale)
                        if (scale.V.Count >= 3)
                            scales[scale.N.ToString() ?? ""] = new Vector3((float)scale.V[0], (float)scale.V[1], (float)scale.V[2]);
                    var strengths = new Dictionary<string, float>(StringComparer.Ordinal);
                    foreach (var strength in overrides.NormalStrength)
                        strengths[strength.N.ToString() ?? ""] = (float)strength.V;
                    // A tiling multiplier of zero or less is replaced by 1.
                    var tiling = (float)template.TilingMultiplier;
                    return new SurfaceLayerTemplate(template.ColorTexture.DepotPath.GetRedHash(), template.NormalTexture.DepotPath.GetRedHash(),
                        template.RoughnessTexture.DepotPath.GetRedHash(), template.MetalnessTexture.DepotPath.GetRedHash(),
                        tiling > 0f ? tiling : 1f, scales, strengths,
                        ReadLevels(overrides.RoughLevelsIn), ReadLevels(overrides.RoughLevelsOut),
                        ReadLevels(overrides.MetalLevelsIn), ReadLevels(overrides.MetalLevelsOut));
                });
            }
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or IOException or InvalidCastException) { return null; }
        });
    }

    /// <summary>
    /// Keys are tried in order. A key that is present but resolves to hash 0, or is not a
    /// reference, does not stop the search. Returns 0 when no key yields a hash.
    /// </summary>
    private static ulong Tex(Dictionary<string, IRedType> v, params string[] keys)
    {
        foreach (var key in keys)
            if (v.TryGetValue(key, out var value) && value is IRedRef r && r.DepotPath.GetRedHash() is var hash && hash != 0)
                return hash;
        return 0;
    }

    /// <summary>
    /// Only CFloat values count; other types, NaN and infinities all yield the fallback.
    /// </summary>
    private static float F(Dictionary<string, IRedType> v, string key, float fallback)
        => v.TryGetValue(key, out var value) && value is CFloat ? (float)(CFloat)value is var f && float.IsFinite(f) ? f : fallback : fallback;

    /// <summary>
    /// Only a Vector4-typed value is read, all four components; anything else gives null.
    /// </summary>
    private static Vector4? V4(Dictionary<string, IRedType> v, string key)
        => v.TryGetValue(key, out var value) && value is WolvenKit.RED4.Types.Vector4 x ? new Vector4((float)x.X, (float)x.Y, (float)x.Z, (float)x.W) : null;

    /// <summary>
    /// Keys are tried in order. A CColor is converted from sRGB bytes to linear, so 128 becomes
    /// about 0.22, while a Vector4 is taken as linear xyz with W dropped. Null when no key matches.
    /// </summary>
    private static Vector3? Color(Dictionary<string, IRedType> v, params string[] keys)
    {
        foreach (var key in keys)
            if (v.TryGetValue(key, out var value) && value is CColor c)
                return new Vector3(Linear(c.Red), Linear(c.Green), Linear(c.Blue));
            else if (v.TryGetValue(key, out var vector) && vector is WolvenKit.RED4.Types.Vector4 color)
                return new Vector3((float)color.X, (float)color.Y, (float)color.Z);
        return null;
    }

    // RED4ext CColor stores sRGB; shader constants and colorScale arrays are linear.
    private static float Linear(byte b) => MathF.Pow(b / 255f, 2.2f);

    /// <summary>
    /// No key when the cache is unset, the "texture-cache" switch is off, or the holder's
    /// provenance SHA-1 is not 40 characters. The key mixes in texture hash, holder SHA, maximum
    /// size and the mask flag, so each size and kind is cached separately.
    /// </summary>
    private string TextureKey(ulong texture, ulong holder, int maximumSize, bool mask)
    {
        if (TextureCache is null || !PerfSwitches.On("texture-cache")) return null!;
        var sha = Provenance(holder).EntrySha1;
        return sha is { Length: 40 } ? TextureDiskCache.Key(texture, sha, maximumSize, mask) : null!;
    }

    public Task<TextureData?> ReadTextureAsync(ulong hash, int maximumSize, CancellationToken cancellation = default)
        => Task.Run(() =>
        {
            // Lookup order: custom decal textures for hashes not in the archive entries, then
            // textures embedded in a holder resource, then the hash read as a standalone resource.
            if (!_entries.ContainsKey(hash) && Decals?.Texture(hash, maximumSize) is { } custom) return custom;
            if (!_entries.ContainsKey(hash) && _embeddedTextures.TryGetValue(hash, out var holder))
            {
                var key = TextureKey(hash, holder, maximumSize, false);
                if (key is not null && TextureCache!.ReadTexture(key) is { } cached) return cached;
                try
                {
                    var decoded = WithResource(holder, file =>
                    {
                        // The embedded file is matched by the hash of its file name and must hold
                        // a CBitmapTexture; otherwise the result is null.
                        if (file.EmbeddedFiles.FirstOrDefault(e => e.FileName.GetRedHash() == hash)?.Content is not CBitmapTexture container)
                            return null;
                        return TextureMips(container, maximumSize);
                    });
                    // Only successful decodes are stored, so a missing texture is retried on the
                    // next request.
                    if (key is not null && decoded is not null) TextureCache!.Store(key, decoded);
                    return decoded;
                }
                catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or IOException or InvalidCastException or ArgumentException)
                {
                    return null;
                }
            }
            // Only hashes that are archive entries get a cache key; others are decoded without
            // caching.
            var textureKey = _entries.ContainsKey(hash) ? TextureKey(hash, hash, maximumSize, false) : null;
            if (textureKey is not null && TextureCache!.ReadTexture(textureKey) is { } cachedTexture) return cachedTexture;
                try
                {
                    var decoded = WithResource(hash, file =>
                    {
                        if (file.RootChunk is not CBitmapTexture container)
                            return null;
                        return TextureMips(container, maximumSize);
                    });
                    // As above, a null decode is never written to the cache.
                    if (textureKey is not null && decoded is not null) TextureCache!.Store(textureKey, decoded);
                    return decoded;
                }
                catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or IOException or InvalidCastException or ArgumentException)
                {
                    return null;
                }
        }, cancellation);

    public Task<MaskData?> ReadMaskAsync(ulong hash, int maximumSize, CancellationToken cancellation = default)
        => Task.Run(() =>
        {
            // The mask flag keeps mask keys apart from color-texture keys for the same hash and
            // size.
            var key = _entries.ContainsKey(hash) ? TextureKey(hash, hash, maximumSize, true) : null;
            if (key is not null && TextureCache!.ReadMask(key) is { } cached) return cached;
            var mask = DecodeMask(hash, maximumSize);
            if (key is not null && mask is not null) TextureCache!.Store(key, mask);
            return mask;
        }, cancellation);

    private MaskData? DecodeMask(ulong hash, int maximumSize)
    {
        try
        {
            return WithResource(hash, file =>
            {
                if (file.RootChunk is not Multilayer_Mask mask)
                    return null;
                var channels = ReadMasks(mask, maximumSize);
                // A mask without channels gives null.
                if (channels.Length == 0) return null;
                // One contiguous buffer and ready dimensions for the GL call -- no second per-channel
                // copy on the main thread.
                var width = channels[0].Width; var height = channels[0].Height;
                // Channels are stored as consecutive planes sized by the first channel. For three
                // 512×512 channels that is 786,432 bytes, with channel 2 starting at 524,288. A
                // channel shorter than width×height makes AsSpan throw an ArgumentException
                // subclass, which the catch turns into a null mask.
                var pixels = new byte[width * height * channels.Length];
                for (var c = 0; c < channels.Length; c++)
                    channels[c].Values.AsSpan(0, width * height).CopyTo(pixels.AsSpan(c * width * height));
                return new MaskData(width, height, channels.Length, pixels);
            });
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or IOException or InvalidCastException or ArgumentException)
        {
            // Failures here give a null mask, which ReadMaskAsync then does not store.
            return null;
        }
    }

    // Some packed mask sections ship a row pitch narrower than the mip width (full-city tiles:
    // 2028-wide mip, 2027-byte pitch). Using the declared pitch shears every row; where the
    // byte count doesn't match what the pitch implies, fall back to the width.
    public static int RowPitch(uint declared, int rowBytes, int rows, uint levelBytes)
        => declared < rowBytes || (rows - 1) * (long)declared + rowBytes > levelBytes
            ? rowBytes : (int)declared;
}
