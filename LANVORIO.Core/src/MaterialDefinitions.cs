using System.Collections.Immutable;

namespace LANVORIO.Core;

/// <summary>Validation and fingerprints for <see cref="CustomMaterial"/>.</summary>
public static class MaterialDefinitions
{
    /// <summary>The material with its ranges clamped and its name made safe to serialise. Throws
    /// <see cref="InvalidDataException"/> for one that cannot be a material: an unknown kind, a kind
    /// without what it is built from, a parameter set twice or too many parameters.</summary>
    public static CustomMaterial Validated(CustomMaterial m)
    {
        // Checked before the switch, since an undefined kind would fall through every case and
        // pass with no source test.
        if (!Enum.IsDefined(m.Kind)) throw new InvalidDataException("Unknown material kind.");
        switch (m.Kind)
        {
            case CustomMaterialKind.Game:
                if (!Safe(m.GameMaterial))
                    throw new InvalidDataException($"Material {m.Name}: a game material needs its .mi or .mt path.");
                break;
            case CustomMaterialKind.Multilayer:
                if (!Safe(m.MultilayerSetup) || !Safe(m.MultilayerMask))
                    throw new InvalidDataException(
                        $"Material {m.Name}: a multilayered material needs its setup (.mlsetup) and mask (.mlmask).");
                break;
            case CustomMaterialKind.Instance:
                if (!Safe(m.BaseMaterial))
                    throw new InvalidDataException(
                        $"Material {m.Name}: a material instance needs its base material (.mt, .remt or .mi).");
                break;
        }
        // A default array (as a deserialised record may hold) counts as no parameters, so the
        // checks below never touch a default array.
        var parameters = m.Parameters.IsDefault
            ? ImmutableArray<MaterialParameter>.Empty
            : m.Parameters.Select(p => p.Validated()).ToImmutableArray();
        // Names compare ordinally, so "Gloss" and "gloss" count as two different parameters.
        if (parameters.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != parameters.Length)
            throw new InvalidDataException($"Material {m.Name}: a parameter is set twice.");
        // The cap applies after duplicates are rejected, so 257 distinct names still throw.
        if (parameters.Length > 256)
            throw new InvalidDataException($"Material {m.Name}: 256 parameters at most.");
        return m with
        {
            Name = string.IsNullOrWhiteSpace(m.Name) ? "material" : m.Name.Length > 200 ? m.Name[..200] : m.Name,
            Roughness = Clamp(m.Roughness, 0f, 1f, 0.6f),
            Metalness = Clamp(m.Metalness, 0f, 1f, 0f),
            NormalStrength = Clamp(m.NormalStrength, 0f, 10f, 1f),
            EmissiveEV = Clamp(m.EmissiveEV, 0f, 30f, 0f),
            AlphaThreshold = Clamp(m.AlphaThreshold, 0f, 1f, 0.5f),
            GlassOpacity = Clamp(m.GlassOpacity, 0f, 1f, 0.25f),
            RoughnessChannel = Math.Clamp(m.RoughnessChannel, 0, 3),
            MetalnessChannel = Math.Clamp(m.MetalnessChannel, 0, 3),
            Parameters = parameters,
        };
    }

    /// <summary>A short fingerprint of the material: the first 16 hex digits (lower case) of the
    /// SHA-256 of its JSON as <see cref="ProjectStorage.JsonOptions"/> writes it.</summary>
    public static string Fingerprint(CustomMaterial m)
    {
        // The hash depends on these options, so changing them changes every fingerprint.
        var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(m, ProjectStorage.JsonOptions);
        // Sixteen hex digits keep 64 of the 256 bits, so two materials can share a fingerprint.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(json))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// NaN and infinities take the fallback rather than a bound: NaN roughness gives 0.6, while 5
    /// is clamped to 1.
    /// </summary>
    internal static float Clamp(float v, float lo, float hi, float fallback) =>
        !float.IsFinite(v) ? fallback : Math.Clamp(v, lo, hi);

    /// <summary>
    /// Only presence and length are checked here; the extension named in the messages is not
    /// tested.
    /// </summary>
    internal static bool Safe(string? p) => !string.IsNullOrWhiteSpace(p) && p.Length <= 512;
}
