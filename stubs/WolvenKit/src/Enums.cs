// Stand-in for WolvenKit.RED4.Types.Enums: the enums LANVORIO names, with the members it uses (flag enums as bits).
namespace WolvenKit.RED4.Types;

public static class Enums
{
    /// <summary>
    /// audioAmbientGroupingVariant and the other empty enums here, such as physicsProxyType,
    /// EMaterialVertexFactory and NavGenNavmeshImpact, have no members in this stub, whereas
    /// WolvenKit's enums list the game's values. The other enums keep only the members LANVORIO
    /// names, so a member's number here can differ from WolvenKit's.
    /// </summary>
    public enum audioAmbientGroupingVariant {  }
    public enum audioESoundCurveType { Linear }
    public enum EAreaLightShape { AreaDisk }
    public enum ECookingPlatform { PLATFORM_PC }
    public enum EDecalRenderMode { World }
    public enum EDoorOpeningType { SLIDING_HORIZONTALLY, SLIDING_VERTICALLY, HINGED, GATE, HINGED_SIDE_ONE, HINGED_SIDE_TWO }
    public enum EDoorStatus { CLOSED, OPENED, LOCKED, SEALED }
    public enum EDoorType { INTERACTIVE, AUTOMATIC, PHYSICAL, REMOTELY_CONTROLLED, NONE }
    public enum EEnvColorGroup { ECG_Default, None }
    public enum ELightShadowSoftnessMode { ExponentialTransparentShadows }
    public enum ELightType { Directional, Point, Spot }
    public enum ELightUnit { Lumens }
    [Flags] public enum EMeshChunkFlags { MCF_IsTwoSided = 1, MCF_RenderInScene = 2, MCF_RenderInShadows = 4 }
    public enum entEntitySpawnPriority { High }
    public enum ERenderObjectType { ROT_Static }
    public enum ETextureCompression { TCM_DXTAlpha, TCM_DXTAlphaLinear, TCM_DXTNoAlpha, TCM_Max, TCM_None, TCM_Normalmap, TCM_Normals, TCM_QualityColor, TCM_QualityR, TCM_QualityRG }
    public enum ETextureRawFormat { TRF_Grayscale, TRF_TrueColor }
    public enum GpuWrapApieIndexBufferChunkType { IBCT_Uint16 }
    public enum GpuWrapApieTextureGroup { TEXG_Generic_Color, TEXG_Generic_Grayscale, TEXG_Generic_Normal }
    public enum GpuWrapApieTextureType { TEXTYPE_2D }
    public enum GpuWrapApiVertexPackingePackingType { VPT_Short4_norm }
    public enum GpuWrapApiVertexPackingePackingUsage { VPU_Position }
    public enum NavGenAgentSize { NGAS_Human, NGAS_Large }
    public enum physicsProxyType {  }
    public enum physicsShadowType {  }
    public enum rendContactShadowReciever { ReceiveNone }
    public enum rendEPathTracingLightUsage { PTLU_AUTO_USE }
    public enum RenderDecalNormalsBlendingMode { BlendVertex }
    public enum rendLightAttenuation { Inverse_Square_Distance }
    [Flags] public enum rendLightChannel { LC_Channel1 = 1 }
    public enum rendLightGroup { General_0 }
    public enum rendRayTracedShadowsPlatform { PLATFORM_NONE }
    /// <summary>A traffic lane's flags in the game's lane file. The bits are those the editor's lane flags read
    /// from the same field as two-way, intersection and disabled; moving forward takes a bit the editor never sets.</summary>
    [Flags] public enum TrafficLaneFlags : ushort { IsTwoWays = 2, IsMovingForward = 4, HasTrafficLights = 32, IsMarkedForDelete = 128 }
    [Flags] public enum TriggerChannel { TC_Player = 1, TC_SoundAmbientArea = 2 }
    public enum worldStreamingSectorCategory { Exterior, Interior, Quest }
    public enum visWorldOccluderType { Default, Auto, Interior, Exterior, Terrain, Geometry, Building, Cooker }
    public enum EFreeVectorAxes { FVA_Three, FVA_Two, FVA_One }
    public enum EMaterialVertexFactory {  }
    public enum EMeshParticleOrientationMode { MPOM_NoRotation, MPOM_MovementDirection }
    public enum EParticleSortingMode { PSM_None }
    public enum ERasterizerCullMode { CULL_None, CULL_Front }
    public enum ERasterizerFrontWinding { FRONTFACE_CW, FRONTFACE_CCW }
    public enum ETextureAnimationMode { TAM_Speed }
    public enum NavGenNavmeshImpact {  }
    public enum RenderDecalSurfaceType {  }
}
