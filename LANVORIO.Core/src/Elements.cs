using System.IO;
using System.Numerics;

namespace LANVORIO.Core;

/// <summary>
/// Immutable description of one element. Validated never changes this instance; any normalised
/// settings come back in a copy made with "with".
/// </summary>
public sealed record ElementProperties
{
    /// <summary>
    /// Only the kind is set here. Every other property starts at its initialiser, and Preset
    /// supplies per-kind defaults.
    /// </summary>
    public ElementProperties(ElementKind Kind) => this.Kind = Kind;

    public ElementKind Kind { get; init; }
    public LightKind LightType { get; init; } = LightKind.Point;
    public Vector3 Color { get; init; } = Vector3.One;
    /// <summary>Colour temperature in kelvin (at most 40,000); negative uses Color instead.</summary>
    public float Temperature { get; init; } = -1;
    /// <summary>Intensity in lumens (worldLightIntensityParams).</summary>
    public float Intensity { get; init; } = 100;
    /// <summary>Maximum attenuation range in metres (attenuationDistanceMax).</summary>
    public float Radius { get; init; } = 6;
    /// <summary>Inner angle in angular degrees (spot only, innerAngle).</summary>
    public float InnerAngle { get; init; } = 30;
    /// <summary>Outer angle in angular degrees, the radial falloff (spot only, radialFalloffAngle).</summary>
    public float OuterAngle { get; init; } = 45;
    public bool Shadows { get; init; }
    /// <summary>Resource reference: in a decal it is the .mi to display; in an occluder the occluder mesh (.w2mesh) and in a sound the event.</summary>
    public string Resource { get; init; } = "";
    /// <summary>What a door is driven by inside its .ent: its container callbacks respond to this appearance.</summary>
    public string Appearance { get; init; } = "";
    /// <summary>Door settings (Door.cs). Only when the Kind is <see cref="ElementKind.Door"/>.</summary>
    public DoorSettings? Door { get; init; }
    /// <summary>Decal opacity (0 invisible to 1 opaque).</summary>
    public float Alpha { get; init; } = 1;
    /// <summary>Occluder type (occluderType, OccluderType.cs): what the engine hides behind.</summary>
    public string OccluderType { get; init; } = "Default";
    /// <summary>Autohide distance scale (autohideScale).</summary>
    public int AutohideScale { get; init; } = 255;
    /// <summary>What a sound emits and the engine's parameters of the behaviour that keeps it alive (Sound.cs).</summary>
    public SoundSettings? Audio { get; init; }
    /// <summary>
    /// The name of a sound in the sound library; the file, the place and the way it
    /// plays are carried in <see cref="Resource"/> and <see cref="Audio"/>. Empty on
    /// every other element.
    /// </summary>
    public string SoundEvent { get; init; } = "";
    /// <summary>Interior zone settings (Interior.cs). Only when the Kind is <see cref="ElementKind.Interior"/>.</summary>
    public InteriorSettings? Interior { get; init; }

    /// <summary>
    /// The ModTools node type written in nodes.json.
    /// </summary>
    public static string NodeType(ElementKind kind) => kind switch
    {
        ElementKind.Light => "worldStaticLightNode",
        ElementKind.Particle => "worldStaticParticleNode",
        ElementKind.Effect => "worldEffectNode",
        ElementKind.Sound => "worldStaticSoundEmitterNode",
        ElementKind.Door or ElementKind.Entity => "worldEntityNode",
        ElementKind.Occluder => "worldStaticOccluderMeshNode",
        ElementKind.CustomSound => "worldStaticSoundEmitterNode",
        ElementKind.Interior => "worldAmbientAreaNode",
        _ => "worldStaticDecalNode",
    };

    public string NodeType() => NodeType(Kind);

    /// <summary>
    /// The extension the resource must have for this kind, so that nothing is exported
    /// broken (a typo reported by wcc).
    /// </summary>
    public string ResourceExtension => Kind switch
    {
        ElementKind.Particle => ".particle",
        ElementKind.Effect => ".effect",
        ElementKind.Decal => ".mi",
        ElementKind.Door or ElementKind.Entity => ".ent",
        _ => "",
    };

    /// <summary>The colour as it should be displayed, taking temperature into account if there is one.</summary>
    public Vector3 DisplayColor =>
        Kind == ElementKind.Light && Temperature > 0 ? Kelvin(Temperature) : Color;

    /// <summary>Checks the parameters before exporting or saving. It returns a checked copy.</summary>
    public ElementProperties Validated()
    {
        static bool Finite(float v) => float.IsFinite(v);
        // Components may exceed 1 (there is no upper bound), but NaN, infinities and negatives are
        // rejected.
        if (!Finite(Color.X) || !Finite(Color.Y) || !Finite(Color.Z) ||
            Color.X < 0 || Color.Y < 0 || Color.Z < 0)
            throw new InvalidDataException("Element color must be finite and positive.");
        // A negative temperature passes this check and means Color is displayed instead. Only the
        // upper bound of 40,000 is enforced here.
        if (!Finite(Temperature) || Temperature > 40_000)
            throw new InvalidDataException("Light temperature must be at most 40,000 K.");
        if (!Finite(Intensity) || Intensity < 0 || Intensity > 1_000_000)
            throw new InvalidDataException("Light intensity must be between 0 and 1,000,000 lm.");
        // Zero is rejected here, unlike intensity, where 0 lm is allowed.
        if (!Finite(Radius) || Radius <= 0 || Radius > 1000)
            throw new InvalidDataException("Radius must be between 0 and 1,000 m.");
        // The inner and outer angles are checked independently. Nothing requires the inner angle
        // to be smaller than the outer one.
        if (!Finite(InnerAngle) || !Finite(OuterAngle) ||
            InnerAngle < 0 || OuterAngle < 0 || InnerAngle > 360 || OuterAngle > 360)
            throw new InvalidDataException("Light angles must be between 0 and 360°.");
        if (!Finite(Alpha) || Alpha < 0 || Alpha > 1)
            throw new InvalidDataException("Decal opacity must be between 0 and 1.");
        // Extension errors (the .effect that is not a .particle) would export and
        // break in wcc; the occluder mesh must really be one.
        if (ResourceExtension.Length > 0 &&
            !Resource.EndsWith(ResourceExtension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"A {Kind} element needs a {ResourceExtension} resource.");
        // ResourceExtension is empty for occluders, so the generic extension check above never
        // applies to them. This block is their only resource check.
        if (Kind == ElementKind.Occluder)
        {
            // The .mesh (or the .w2mesh) is accepted: the previewer and the exported
            // node consume the product, which is the same mesh.
            if (!Resource.EndsWith(".mesh", StringComparison.OrdinalIgnoreCase) &&
                !Resource.EndsWith(".w2mesh", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("An occluder needs an occluder mesh.");
            // This is called only so it can throw on a bad occluder type or autohide scale. The
            // checked object is not kept.
            new MeshOccluder(OccluderType, AutohideScale).Validated();
        }
        // Door, custom sound and interior settings are checked and returned in the copy.
        if (Kind == ElementKind.Door)
            return this with { Door = (Door ?? new DoorSettings()).Validated() };
        // Unlike doors and interiors, a custom sound gets no default settings. A missing Audio
        // throws, and the sound is checked against this element's Radius.
        if (Kind == ElementKind.CustomSound)
            return this with { Audio = (Audio ?? throw new InvalidDataException(
                "A custom sound needs a sound of the library.")).Validated(Radius) };
        if (Kind == ElementKind.Interior)
            return this with { Interior = (Interior ?? new InteriorSettings()).Validated() };
        return this;
    }

    /// <summary>
    /// Converts a colour temperature into a colour (a blackbody approximation,
    /// correct for 1,000 to 40,000 K and cheap enough for the preview).
    /// </summary>
    public static Vector3 Kelvin(float kelvin)
    {
        // Temperatures outside 1,000 to 40,000 K are clamped first, so 500 K gives the same colour
        // as 1,000 K. Dividing by 100 gives t between 10 and 400. For example, 4,000 K gives t =
        // 40, which yields red 1, green about 0.81 and blue about 0.65.
        var t = System.Math.Clamp(kelvin, 1000, 40_000) / 100;
        // Red stays at full 255 up to 6,600 K and falls off as a power curve above that.
        float r = t <= 66
            ? 255
            : 329.698727446f * MathF.Pow(t - 60, -0.1332047592f);
        float g = t <= 66
            ? 99.4708025861f * MathF.Log(t) - 161.1195681661f
            : 288.1221695283f * MathF.Pow(t - 60, -0.0755148492f);
        // At exactly t = 66 (6,600 K), red and blue take their 255 branch while green takes its
        // logarithmic branch. Below t = 19 (1,900 K), blue is zero.
        float b = t >= 66
            ? 255
            : t <= 19 ? 0 : 138.5177312231f * MathF.Log(t - 10) - 305.0447927307f;
        return Vector3.Clamp(new Vector3(r, g, b) / 255, Vector3.Zero, Vector3.One);
    }

    /// <summary>The default properties for each kind.</summary>
    public static ElementProperties Preset(ElementKind kind, LightKind light = LightKind.Point) => kind switch
    {
        ElementKind.Light => new ElementProperties(kind)
        {
            LightType = light, Temperature = 4000,
            Intensity = light == LightKind.Spot ? 400 : 200,
            Radius = light == LightKind.Spot ? 10 : 6,
        },
        ElementKind.Sound => new ElementProperties(kind) { Radius = 5 },
        ElementKind.Occluder => new ElementProperties(kind) { Resource = BoxOccluder },
        ElementKind.Interior => new ElementProperties(kind) { Interior = new InteriorSettings() },
        _ => new ElementProperties(kind),
    };

    /// <summary>Box-shaped occluder mesh used by default.</summary>
    public static readonly string BoxOccluder =
        @"engine\meshes\editor\box_occluder.w2mesh";

    /// <summary>A two-sided plane occluder mesh.</summary>
    public static readonly string PlaneOccluder =
        @"engine\meshes\editor\plane_occluder_twosided.mesh";
}

/// <summary>An element placed in the map: properties plus transform.</summary>
public sealed record AuthoredElement(
    string Id,
    string Name,
    ElementProperties Properties,
    PlacementTransform Transform)
{
    /// <summary>
    /// The existing node of the level this element is a copy of, if there is one.
    /// A sound emitter needs one; a custom sound and an interior zone may not have one.
    /// </summary>
    public SourceAnchor? Template { get; init; }

    /// <summary>
    /// Ids of the original elements that this one replaces in the export (the user
    /// duplicated and moved this one: the copy takes the place of the original, which
    /// for the engine is to remove the original and create another).
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<string> Replaces { get; init; }
        = System.Collections.Immutable.ImmutableArray<string>.Empty;

    /// <summary>
    /// The "N" format writes the GUID without hyphens or braces.
    /// </summary>
    public static string NewId() => "e:" + Guid.NewGuid().ToString("N");

    /// <summary>Checks name, properties and transform.</summary>
    public AuthoredElement Validated()
    {
        // The length check requires at least two characters after the "e:" prefix. NewId always
        // produces 32 hexadecimal digits after it.
        if (!Id.StartsWith("e:", StringComparison.Ordinal) || Id.Length < 4)
            throw new InvalidDataException("An element needs an e: identity.");
        if (string.IsNullOrWhiteSpace(Name))
            throw new InvalidDataException("An element needs a name.");
        var props = Properties.Validated();
        // A plain sound emitter cannot be created from nothing. Its audio settings come from the
        // template node.
        if (props.Kind == ElementKind.Sound && Template is null)
            throw new InvalidDataException(
                "A sound emitter is created from an existing one (its audio settings are copied).");
        // A custom sound is a brand new node, never a copy of a game one.
        if (props.Kind == ElementKind.CustomSound && Template is not null)
            throw new InvalidDataException(
                "A custom sound is not a copy of a game node.");
        // An interior zone is a box, in metres, somewhere in the world: it has no template.
        if (props.Kind == ElementKind.Interior)
        {
            if (Template is not null)
                throw new InvalidDataException(
                    "An interior zone is not a copy of a game node.");
            // The box size is carried in the transform's scale, in metres per side.
            var size = Transform.Scale;
            // The comparisons are negated so that NaN sizes fail too. Every comparison with NaN is
            // false, so "not at least 0.2" catches it.
            if (!(size.X >= InteriorSettings.MinSize) || !(size.Y >= InteriorSettings.MinSize) || !(size.Z >= InteriorSettings.MinSize) ||
                size.X > InteriorSettings.MaxSize || size.Y > InteriorSettings.MaxSize || size.Z > InteriorSettings.MaxSize)
                throw new InvalidDataException(
                    "An interior zone is a box between 0.2 and 2,000 m a side.");
        }
        // The template (if there is one) must be of a compatible type.
        if (Template is { NodeType: var t } && t != props.NodeType() &&
            // A door or an entity may be copied from a device node.
            !(props.Kind is ElementKind.Door or ElementKind.Entity &&
              Template.NodeType == "worldDeviceNode"))
            throw new InvalidDataException(
                "The template node is not of the element's type.");
        // The returned copy carries the checked properties and transform, so callers must use it
        // rather than the original.
        return this with
        {
            Properties = props,
            Transform = Transform.Validated(),
            // A collection may arrive uninitialised when the record is built through
            // a reflection that skips default values.
            Replaces = Replaces.IsDefault ? System.Collections.Immutable.ImmutableArray<string>.Empty : Replaces,
        };
    }
}
