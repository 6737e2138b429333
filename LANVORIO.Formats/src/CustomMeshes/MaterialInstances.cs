using System.Collections.Immutable;
using System.Globalization;
using WolvenKit.RED4.Types;
using LANVORIO.Core;

namespace LANVORIO.Formats.CustomMeshes;

/// <summary>
/// Turns a <see cref="CustomMaterial"/> into a runtime material instance record.
/// A model's own textures stand as plain inlined instance values (CName depot
/// paths the runtime resolves beside the material), so textures bundled with the
/// model's own content load through whatever lookup the material runtime uses;
/// shared texture libraries come i.e. through CResourceReference overrides.
/// </summary>
public static class MaterialInstances
{
    /// <summary>
    /// The material instance for <paramref name="m"/>. Standard and glass pack one
    /// instance per slot (see <see cref="CustomMeshCooker.SlotName"/>). Texture
    /// references are the project-relative sources; <paramref name="texture"/> maps
    /// one to its cooked depot path.
    /// </summary>
    public static CMaterialInstance Build(CustomMaterial m, Func<string, string, string> texture)
    {
        Dictionary<(int, char), string> channels = [];
        void Channel(char c, string? file)
        {
            // The key's first item is always 0 because Build only fills slot 0. A null file leaves
            // the channel absent rather than mapped to an empty path.
            if (file is not null) channels[(0, c)] = texture(c.ToString(), file);
        }
        Channel('d', m.BaseColorTexture);
        Channel('n', m.NormalTexture);
        Channel('r', m.RoughnessTexture);
        Channel('m', m.MetalnessTexture);
        // The emissive texture is only wired when EmissiveEV is positive. OwnTextures uses the
        // same test, so an emissive file is neither prepared nor referenced at zero or negative
        // EV.
        if (m.EmissiveEV > 0.0f) Channel('e', m.EmissiveTexture);
        // Any kind not listed, Standard included, falls through to the standard cooker.
        return m.Kind switch
        {
            CustomMaterialKind.Instance => CustomMeshCooker.Instance(
                m.GameMaterial ?? "engine\\materials\\metal_base.remt"),
            CustomMaterialKind.Glass =>
                CustomMeshCooker.Glass(m, 0, channels),
            CustomMaterialKind.Multilayer =>
                CustomMeshCooker.Multilayer(m),
            CustomMaterialKind.Parameters =>
                FromParameters(m, texture),
            _ => CustomMeshCooker.Standard(m, 0, channels),
        };
    }

    /// <summary>
    /// A material instance from an engine material's own named parameters — the
    /// values the material runtime was authored to consume. No inherited
    /// <c>values</c> are copied; the base material's defaults apply, as they do
    /// for any material instance.
    /// </summary>
    /// <param name="texture">Texture parameter to depot-path value; null drops it.</param>
    public static CMaterialInstance FromParameters(CustomMaterial m, Func<string, string, string> texture)
    {
        // A blank base material falls back to the same metal_base template Build uses for
        // Instance.
        var instance = CustomMeshCooker.Instance(string.IsNullOrWhiteSpace(m.BaseMaterial)
            ? "engine\\materials\\metal_base.remt" : m.BaseMaterial!);
        // A default (uninitialised) Parameters array is treated as empty instead of throwing on
        // enumeration.
        foreach (MaterialParameter p in m.Parameters.IsDefault ? [] : m.Parameters)
        {
            // Parameters whose Value is null are left out, so the base material's default applies
            // to them.
            if (Value(p, texture) is { } value)
                instance.Values.Add(new CKeyValuePair((CName)p.Name, value));
        }
        return instance;
    }

    /// <summary>The native RED value a parameter stands for; null when its reference type is unknown.</summary>
    /// <param name="texture">Texture parameter to depot-path value; null drops it.</param>
    public static IRedType? Value(MaterialParameter p, Func<string, string, string> texture)
    {
        // Missing numbers read as 0. A colour with only three numbers therefore gets Alpha 0, and
        // an empty Numbers gives Float 0 and Bool false.
        float N(int i) => i < p.Numbers.Length ? p.Numbers[i] : 0.0f;
        // Colour channels are rounded and then clamped. For example 300.4 becomes 255, -2 becomes
        // 0 and 127.5 becomes 128, since MathF.Round rounds halves to even.
        byte B(int i) => (byte)Math.Clamp(MathF.Round(N(i)), 0, 255);
        return p.Type switch
        {
            MaterialParameterType.Float => (CFloat)N(0),
            MaterialParameterType.Bool => (CBool)(N(0) != 0),
            MaterialParameterType.Color => new CColor { Red = B(0), Green = B(1), Blue = B(2), Alpha = B(3) },
            MaterialParameterType.Vector => new Vector4
            {
                X = N(0), Y = N(1), Z = N(2), W = N(3),
            },
            MaterialParameterType.Name => (CName)p.Text,
            MaterialParameterType.Resource =>
                Reference(p.ResourceType!, p.File is { } @file ? texture(p.Name, @file) : p.Text),
            _ => null,
        };
    }

    /// <summary>Inlined CResourceReference of the named RED reference type; null for unknown types.</summary>
    public static IRedType? Reference(string type, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // The type name must be a simple name in the WolvenKit.RED4.Types namespace, the same form
        // ReferenceType produces. An unknown name gives null rather than throwing.
        Type? referenced = typeof(CMaterialInstance).Assembly.GetType("WolvenKit.RED4.Types." + type);
        if (referenced is null) return null;
        // A path written as "#" plus hex digits is read back as a raw hash, the form Parameter
        // writes when a reference has no resolved text. For example "#00000000000000ff" becomes
        // hash 255. Anything else, including "#" followed by non-hex text, stays a plain path.
        ResourcePath resource = path.StartsWith('#') && ulong.TryParse(path.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong imported)
            ? imported : path;
        try
        {
            // An ArgumentException from the constructor call is turned into null. Other exceptions
            // still propagate.
            return Activator.CreateInstance(typeof(CResourceReference<>).MakeGenericType(referenced), resource)
                as IRedType;
        }
        catch (ArgumentException) // a reference type without a resource-path constructor
        {
            return null;
        }
    }

    /// <summary>
    /// The override surface of an instance as portable parameters: primitives
    /// verbatim, resource references as depot paths. Entries the portable forms
    /// cannot name (enum kinds and the like) are counted in <paramref name="skipped"/>,
    /// not guessed at.
    /// </summary>
    public static ImmutableArray<MaterialParameter> Parameters(CMaterialInstance instance, out int skipped)
    {
        var builder = ImmutableArray.CreateBuilder<MaterialParameter>();
        skipped = 0;
        foreach (CKeyValuePair pair in instance.Values)
        {
            string name = pair.Key.ToString() ?? "";
            // An empty key or a null value is passed over without being counted in skipped.
            if (name.Length == 0 || pair.Value is null) continue;
            MaterialParameter? parameter = Parameter(name, pair.Value);
            // The first entry for a name wins. Later duplicates are counted as skipped, so one
            // name never yields two editor parameters. The check is linear, so a large override
            // list costs quadratic time.
            if (parameter is not null && builder.All(p => p.Name != name)) builder.Add(parameter);
            else skipped++; // unsupported kind, or a repeated name
        }
        return builder.ToImmutable();
    }

    /// <summary>The editor form of one override value; null for kinds without one.</summary>
    public static MaterialParameter? Parameter(string name, IRedType value) => value switch
    {
        CFloat f => new MaterialParameter(name, MaterialParameterType.Float) { Numbers = [f] },
        CBool b => new MaterialParameter(name, MaterialParameterType.Bool) { Numbers = [b ? 1 : 0] },
        CColor c => new MaterialParameter(name, MaterialParameterType.Color)
        {
            Numbers = [c.Red, c.Green, c.Blue, c.Alpha],
        },
        Vector4 v => new MaterialParameter(name, MaterialParameterType.Vector) { Numbers = [v.X, v.Y, v.Z, v.W] },
        CName n => new MaterialParameter(name, MaterialParameterType.Name) { Text = n.ToString() ?? "" },
        IRedRef r when ReferenceType(value) is { } typeName => new MaterialParameter(
            name, MaterialParameterType.Resource)
        {
            Text = r.DepotPath.GetResolvedText() is { Length: > 0 } path
                ? path
                : r.DepotPath.GetRedHash() is var hash && hash != 0 ? "#" + hash.ToString("x16", CultureInfo.InvariantCulture) : "",
            ResourceType = typeName,
        },
        _ => null,
    };

    private static string? ReferenceType(IRedType value)
    {
        Type type = value.GetType();
        // Only a direct CResourceReference<T> reports a type name. Other IRedRef kinds get null,
        // so Parameter skips them.
        return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(CResourceReference<>)
            ? type.GenericTypeArguments[0].Name
            : null;
    }

    /// <summary>
    /// Textures owned by a model, their prepared sources and intended color space.
    /// Paths are shader channel names or material parameter names; values remain
    /// project-relative so save converts them into import-local paths.
    /// </summary>
    public sealed record OwnTexture(string Channel, string File, Func<RgbaImage, RgbaImage> Prepare,
        Func<RgbaImage, TextureKind> Kind);

    /// <summary>Owned texture inputs for references a material actually names.</summary>
    public static IEnumerable<OwnTexture> OwnTextures(CustomMaterial m)
    {
        // Instance and Multilayer materials own no textures of their own.
        if (m.Kind is CustomMaterialKind.Instance or CustomMaterialKind.Multilayer) yield break;
        if (m.Kind == CustomMaterialKind.Parameters)
        {
            foreach (MaterialParameter p in m.Parameters.IsDefault ? [] : m.Parameters)
            {
                if (p.File is not { } f) continue;
                // Parameter textures pass through unchanged. Their colour space is guessed from
                // the parameter name and, failing that, from alpha.
                yield return new OwnTexture(p.Name, f, x => x, x => TextureKindFor(p.Name, x));
            }
            yield break;
        }
        // Only Standard uses the base colour. For other kinds, such as glass, the normal map is
        // still prepared but nothing after it is.
        if (m.Kind == CustomMaterialKind.Standard && m.BaseColorTexture is { } c)
            yield return new OwnTexture("d", c, x => x, x => m.AlphaCutout && x.HasAlpha()
                ? TextureKind.ColorAlpha : TextureKind.Color);
        if (m.NormalTexture is { } n)
            yield return new OwnTexture("n", n, x => m.FlipNormalGreen ? TextureFiles.FlipGreen(x) : x, _ => TextureKind.Normal);
        if (m.Kind != CustomMaterialKind.Standard) yield break;
        if (m.RoughnessTexture is { } r)
            yield return new OwnTexture("r", r, x => TextureFiles.Channel(
                x, m.RoughnessChannel, m.InvertRoughness), _ => TextureKind.Gray);
        if (m.MetalnessTexture is { } metal)
            yield return new OwnTexture("m", metal, x => TextureFiles.Channel(
                x, m.MetalnessChannel, false), _ => TextureKind.Gray);
        if (m.EmissiveEV > 0.0f && m.EmissiveTexture is { } e)
            yield return new OwnTexture("e", e, x => x, _ => TextureKind.Color);
    }

    /// <summary>The per-slot instance names the cooker uses.</summary>
    public static string CustomSlot(CustomMaterial m, int index) => CustomMeshCooker.SlotName(m, index);

    public static TextureKind TextureKindFor(string parameter, RgbaImage image)
    {
        string name = parameter.ToLowerInvariant();
        // Name matching is a substring test, so any name containing "normal" counts, and "normal"
        // is checked before the grey keywords.
        if (name.Contains("normal")) return TextureKind.Normal;
        if (name.Contains("rough") || name.Contains("metal") || name.Contains("mask")
            || name.Contains("height") || name.Contains("occlusion") || name == "ao") return TextureKind.Gray;
        return image.HasAlpha() ? TextureKind.ColorAlpha : TextureKind.Color;
    }

    /// <summary>
    /// Color means every name except "d", "e" or a name longer than one character without normal,
    /// rough, metal, mask, height or occlusion. So "n", "r" and "m" come out as not color. Unlike
    /// TextureKindFor, a bare "ao" counts as color here.
    /// </summary>
    public static bool IsColorTexture(string parameterOrChannel)
        => parameterOrChannel is "d" or "e" || (parameterOrChannel.Length > 1
            && !parameterOrChannel.Contains("normal", StringComparison.OrdinalIgnoreCase)
            && !new[] { "rough", "metal", "mask", "height", "occlusion" }.Any(k =>
                parameterOrChannel.Contains(k, StringComparison.OrdinalIgnoreCase)));
}
