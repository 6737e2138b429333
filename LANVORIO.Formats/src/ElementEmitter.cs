/*
 * Builds game world nodes from authored elements. Create starts from a supplied template node or
 * builds a default one for the element's kind, checks its type against the kind's expected node
 * type, and then copies the element's properties onto the matching node subtype. For door entities
 * that are not decorative, ApplyDoor finds or creates a package in the node's instance buffer. It
 * patches that package's door controller state and door settings chunk, deep-copying either from
 * the door template when the package lacks it. Lights built without a template get their defaults
 * from NewLight.
 */
using System.Numerics;
using Vector3 = System.Numerics.Vector3;
using LANVORIO.Core;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Types;
using static WolvenKit.RED4.Types.Enums;

namespace LANVORIO.Formats;

/// <summary>
/// Carries a built node with its id and placement; GlobalReference and Bounds are optional and
/// default to null and a default-valued bounds.
/// </summary>
public sealed record PreparedNode(string Id, worldNode Node, PlacementTransform Transform, string? GlobalReference = null, Bounds3 Bounds = default);

/// <summary>
/// Parents and Children hold hashes of related devices as immutable arrays.
/// </summary>
public sealed record DeviceEntry(ulong Hash,
                                 string ClassName,
                                 Vector3 Position,
                                 System.Collections.Immutable.ImmutableArray<ulong> Parents,
                                 System.Collections.Immutable.ImmutableArray<ulong> Children);

public static class ElementNodes
{

    public static worldNode Create(AuthoredElement element, worldNode? template,
                                   entEntityTemplate? doorTemplate = null)
    {
        var p = element.Properties;
        // A template always wins over the kind's default. Audio and any unlisted kind throw,
        // because no default node is built for them.
        worldNode node = template ?? (p.Kind switch
        {
            ElementKind.Entity or ElementKind.Door =>
                new worldEntityNode { IoPriority = entEntitySpawnPriority.High },
            ElementKind.Audio => throw new InvalidDataException("A sound emitter needs a template node."),
            ElementKind.Occluder => new worldStaticOccluderMeshNode { IsVisibleInGame = true },
            ElementKind.Light => NewLight(),
            ElementKind.Particle => new worldStaticParticleNode { ForcedAutoHideDistance = -1f, ForcedAutoHideRange = -1f },
            ElementKind.Effect => new worldEffectNode(),
            ElementKind.Decal => new worldStaticDecalNode
            {
                AutoHideDistance = 25f,
                ForcedAutoHideDistance = 25f,
                OrderNo = 1,
                IsStretchingEnabled = false,
                NormalsBlendingMode = RenderDecalNormalsBlendingMode.BlendVertex,
                DecalRenderMode = EDecalRenderMode.World
            },
            _ => throw new InvalidDataException("A sound emitter needs a template node.")
        });
        bool entityKind = p.Kind is ElementKind.Entity or ElementKind.Door;
        // A template passes the check when its runtime type name equals NodeType(). Entity and
        // Door kinds also accept any worldEntityNode, including derived types.
        if (node.GetType().Name != p.NodeType() && !(entityKind && node is worldEntityNode))
            throw new InvalidDataException($"Template for {element.Name} is not a {p.NodeType()}.");
        // The debug name overwrites whatever a template carried.
        node.DebugName = element.Name;
        // Cases match on the node's runtime type, so a template's actual class decides which
        // properties are copied.
        switch (node)
        {
            case worldStaticLightNode l:
                // Any light kind other than Directional or Spot maps to Point.
                l.Type = p.LightType switch
                {
                    LightKind.Directional => ELightType.Directional,
                    LightKind.Spot => ELightType.Spot,
                    _ => ELightType.Point
                };
                // Colour channels are treated as 0–1 floats and converted by Byte; alpha is fixed
                // at opaque.
                l.Color = new CColor
                {
                    Red = Byte(p.Color.X),
                    Green = Byte(p.Color.Y),
                    Blue = Byte(p.Color.Z),
                    Alpha = 255
                };
                l.Temperature = p.Temperature;
                l.Intensity = p.Intensity;
                l.Radius = p.Radius;
                l.InnerAngle = p.InnerAngle;
                l.OuterAngle = p.OuterAngle;
                l.EnableLocalShadows = p.Shadows;
                // Only lights built without a template get a derived hide distance. Radius 2 gives
                // max(30, 16) = 30, and radius 5 gives 40.
                if (template == null) l.AutoHideDistance = MathF.Max(30f, p.Radius * 8f);
                break;
            case worldStaticParticleNode particle:
                particle.ParticleSystem = new(p.Resource);
                break;
            case worldEffectNode effect:
                effect.Effect = new(p.Resource);
                break;
            case worldStaticSoundEmitterNode sound:
                sound.Radius = p.Radius;
                break;
            case worldEntityNode entity:
                // Only Entity and Door kinds get a template, appearance and door setup here.
                if (!entityKind) break;
                entity.EntityTemplate = new(p.Resource);
                // An empty appearance name falls back to "default".
                entity.AppearanceName = p.Appearance.Length > 0 ? p.Appearance : "default";
                DoorSettings? door = p.Door;
                // Missing or decorative door settings leave the instance data untouched.
                if (door != null && !door.Decorative) ApplyDoor(entity, door, doorTemplate);
                break;
            case worldStaticOccluderMeshNode occluder:
                occluder.Mesh = new(p.Resource);
                // Enum.Parse throws when the string is not a visWorldOccluderType name.
                occluder.OccluderType = Enum.Parse<visWorldOccluderType>(p.OccluderType);
                occluder.AutohideDistanceScale = (byte)p.AutohideScale;
                break;
            case worldStaticDecalNode decal:
                // Templated decals keep their own hide distances; default decals derive both from
                // the element's scale.
                if (template == null)
                    decal.AutoHideDistance = decal.ForcedAutoHideDistance =
                        (CFloat)DecalDistances.AutoHide(element.Transform.Scale);
                decal.Material = new(p.Resource);
                decal.Alpha = p.Alpha;
                decal.DiffuseColorScale = new HDRColor
                {
                    Red = p.Color.X,
                    Green = p.Color.Y,
                    Blue = p.Color.Z,
                    Alpha = 1f
                };
                break;
        }
        return node;
    }

    /// <summary>
    /// Rounds and clamps a 0–1 value to a byte. 0.5 gives 127.5, which MathF.Round's
    /// round-half-to-even turns into 128, and 1.2 gives 306, which clamps to 255.
    /// </summary>
    static byte Byte(float v) => (byte)Math.Clamp(MathF.Round(v * 255f), 0f, 255f);

    /// <summary>
    /// Changes the node's instance data in place, creating each missing layer: chunk, buffer and
    /// package.
    /// </summary>
    public static void ApplyDoor(worldEntityNode node, DoorSettings door, entEntityTemplate? template)
    {
        var instance = node.InstanceData?.Chunk;
        if (instance == null)
        {
            instance = new entEntityInstanceData();
            node.InstanceData = new(instance);
        }
        instance.Buffer ??= new DataBuffer();
        // A buffer whose data is not a RedPackage gets a new, empty package in its place.
        if (instance.Buffer.Data is not RedPackage package)
            instance.Buffer.Data = package = new RedPackage();

        var controller = package.Chunks.OfType<DoorController>().FirstOrDefault();
        // A controller already in the package is reused. Otherwise the template's first
        // DoorController component is deep-copied, so the template itself is never changed.
        if (controller == null && template?.Components?.Select(c => c.Chunk).OfType<DoorController>().FirstOrDefault() is { } fromTemplate)
        {
            controller = (DoorController)fromTemplate.DeepCopy();
            package.Chunks.Add(controller);
        }
        // Without a DoorControllerPS persistent state, no controller settings are written.
        if (controller?.PersistentState?.Chunk is DoorControllerPS state)
        {
            var setup = state.DoorProperties ??= new DoorSetup();
            // Each Enum.Parse throws on a name its enum does not define.
            setup.DoorType = Enum.Parse<EDoorType>(door.DoorType);
            setup.InitialDoorState = Enum.Parse<EDoorStatus>(door.InitialState);
            setup.AutomaticallyClosesItself = door.ClosesAutomatically;
            setup.OpeningSpeed = door.OpeningSpeed;
            setup.CanPlayerToggleLockState = door.PlayerCanToggleLock;
        }

        var settings = package.Chunks.OfType<Door>().FirstOrDefault();
        // Settings are copied from the template's entity chunk only when its opening type or close
        // delay (tolerance 0.001) differs from the request. A door matching the template therefore
        // gets no settings override.
        if (settings == null && template?.Entity?.Chunk is Door canonicalSettings
            && (canonicalSettings.DoorOpeningType.ToString() != door.Opening
                || MathF.Abs(canonicalSettings.AutomaticCloseDelay - door.CloseDelay) > 0.001f))
        {
            settings = (Door)canonicalSettings.DeepCopy();
            package.Chunks.Insert(0, settings);
        }
        if (settings != null)
        {
            settings.DoorOpeningType = Enum.Parse<EDoorOpeningType>(door.Opening);
            settings.AutomaticCloseDelay = door.CloseDelay;
            // A settings chunk found later in the package is moved to index 0, so it always comes
            // first, matching where new copies are inserted.
            if (package.Chunks.IndexOf(settings) > 0)
            {
                package.Chunks.Remove(settings);
                package.Chunks.Insert(0, settings);
            }
        }
    }

    /// <summary>
    /// Defaults for lights created without a template. LightChannel ORs every rendLightChannel
    /// value together, so all channels are enabled.
    /// </summary>
    static worldStaticLightNode NewLight() => new()
    {
        Unit = ELightUnit.Lumens,
        SceneDiffuse = true,
        SceneSpecularScale = 100,
        ScaleEnvProbes = 100,
        UseInTransparents = true,
        UseInParticles = true,
        Attenuation = rendLightAttenuation.Inverse_Square_Distance,
        ClampAttenuation = true,
        Group = rendLightGroup.General_0,
        AreaShape = EAreaLightShape.AreaDisk,
        AreaTwoSided = true,
        SourceRadius = 0.05f,
        CapsuleLength = 1.0f,
        AreaRectSideA = 1.0f,
        AreaRectSideB = 1.0f,
        Softness = 2.0f,
        ContactShadows = rendContactShadowReciever.ReceiveNone,
        ShadowAngle = -1.0f,
        ShadowRadius = -1.0f,
        ShadowFadeDistance = 10,
        ShadowFadeRange = 5,
        ShadowSoftnessMode = ELightShadowSoftnessMode.ExponentialTransparentShadows,
        RayTracedShadowsPlatform = rendRayTracedShadowsPlatform.PLATFORM_NONE,
        RayTracingLightSourceRadius = -1f,
        RayTracingContactShadowRange = -1f,
        EnvColorGroup = EEnvColorGroup.None,
        ColorGroupSaturation = 100,
        RayTracingIntensityScale = 1,
        PathTracingLightUsage = rendEPathTracingLightUsage.PTLU_AUTO_USE,
        PathTracingOverrideScaleGI = true,
        RtxdiShadowStartingDistance = -1f,
        IsVisibleInGame = true,
        LightChannel = System.Enum.GetValues<rendLightChannel>().Aggregate(default(rendLightChannel),
            static (a, v) => a | v),
        Flicker = new rendSLightFlickering
        {
            PositionOffset = 0,
            FlickerStrength = 0,
            FlickerPeriod = 0.2f
        }
    };
}
