// Stand-in for WolvenKit.RED4.Types (fx classes): plain property bags with only the properties LANVORIO reads or sets.
using static WolvenKit.RED4.Types.Enums;

namespace WolvenKit.RED4.Types;

public class CEvaluatorColorConst : IEvaluatorColor { public CColor Value { get; set; } = new(); }
public class CEvaluatorColorCurve : IEvaluatorColor { public CLegacySingleChannelCurve<HDRColor> Curves { get; set; } = new(); }
public class CEvaluatorColorMultiCurve : IEvaluatorColor { public multiChannelCurve<CFloat> Curves { get; set; } = new(); }
public class CEvaluatorColorRandom : IEvaluatorColor { public CColor Max { get; set; } = new(); public CColor Min { get; set; } = new(); public CBool RandomPerChannel { get; set; } }
public class CEvaluatorColorStartEnd : IEvaluatorColor { public CColor End { get; set; } = new(); public CColor Start { get; set; } = new(); }
public class CEvaluatorFloatConst : IEvaluatorFloat { public CFloat Value { get; set; } }
public class CEvaluatorFloatCurve : IEvaluatorFloat { public CLegacySingleChannelCurve<CFloat> Curves { get; set; } = new(); }
public class CEvaluatorFloatRandomUniform : IEvaluatorFloat { public CFloat Max { get; set; } public CFloat Min { get; set; } }
public class CEvaluatorFloatStartEnd : IEvaluatorFloat { public CFloat End { get; set; } public CFloat Start { get; set; } }
public class CEvaluatorVectorConst : IEvaluatorVector { public CEnum<EFreeVectorAxes> FreeAxes { get; set; } public CBool Spill { get; set; } public Vector4 Value { get; set; } = new(); }
public class CEvaluatorVectorCurve : IEvaluatorVector { public CLegacySingleChannelCurve<Vector4> Curves { get; set; } = new(); public CEnum<EFreeVectorAxes> FreeAxes { get; set; } public CBool Spill { get; set; } }
public class CEvaluatorVectorMultiCurve : IEvaluatorVector { public multiChannelCurve<CFloat> Curves { get; set; } = new(); public CEnum<EFreeVectorAxes> FreeAxes { get; set; } public CBool Spill { get; set; } }
public class CEvaluatorVectorRandomUniform : IEvaluatorVector { public CEnum<EFreeVectorAxes> FreeAxes { get; set; } public CBool LockW { get; set; } public CBool LockX { get; set; } public CBool LockY { get; set; } public CBool LockZ { get; set; } public Vector4 Max { get; set; } = new(); public Vector4 Min { get; set; } = new(); public CBool Spill { get; set; } }
public class CEvaluatorVectorStartEnd : IEvaluatorVector { public Vector4 End { get; set; } = new(); public CEnum<EFreeVectorAxes> FreeAxes { get; set; } public CBool Spill { get; set; } public Vector4 Start { get; set; } = new(); }
public class CParticleDrawerEmitterOrientation : IParticleDrawer { public EulerAngles CoordinateSystem { get; set; } = new(); }
public class CParticleDrawerMesh : IParticleDrawer { public CArray<CResourceAsyncReference<CMesh>> Meshes { get; set; } = new(); public CEnum<EMeshParticleOrientationMode> OrientationMode { get; set; } }
public class CParticleEmitter : RedBaseClass { public CName EditorName { get; set; } public CUInt8 EmitterLoops { get; set; } public CUInt32 InitialParticleCount { get; set; } public CBool IsEnabled { get; set; } public CBool KeepSimulationLocal { get; set; } public CHandle<IMaterial> LocalMaterialInstance { get; set; } = new(); public CArray<CParticleEmitterLOD> Lods { get; set; } = new(); public CResourceReference<IMaterial> Material { get; set; } = new(); public CUInt32 MaxParticles { get; set; } public CArray<CHandle<IParticleModule>> Modules { get; set; } = new(); public CHandle<IParticleDrawer> ParticleDrawer { get; set; } = new(); }
public class CParticleEmitterLOD : RedBaseClass { public CHandle<IEvaluatorFloat> BirthRate { get; set; } = new(); public CArray<SParticleBurst> BurstList { get; set; } = new(); public SEmitterDelaySettings EmitterDelaySettings { get; set; } = new(); public SEmitterDurationSettings EmitterDurationSettings { get; set; } = new(); public CBool IsEnabled { get; set; } public CEnum<EParticleSortingMode> SortingMode { get; set; } }
public class CParticleInitializerAlpha : IParticleInitializer { public CHandle<IEvaluatorFloat> Alpha { get; set; } = new(); }
public class CParticleInitializerColor : IParticleInitializer { public CHandle<IEvaluatorColor> Color { get; set; } = new(); }
public class CParticleInitializerLifeTime : IParticleInitializer { public CHandle<IEvaluatorFloat> LifeTime { get; set; } = new(); }
public class CParticleInitializerPosition : IParticleInitializer { public CHandle<IEvaluatorVector> Position { get; set; } = new(); public CBool WorldSpace { get; set; } }
public class CParticleInitializerRotation : IParticleInitializer { public CHandle<IEvaluatorFloat> Rotation { get; set; } = new(); }
public class CParticleInitializerRotation3D : IParticleInitializer { public CHandle<IEvaluatorVector> Rotation { get; set; } = new(); }
public class CParticleInitializerRotationRate : IParticleInitializer { public CHandle<IEvaluatorFloat> RotationRate { get; set; } = new(); }
public class CParticleInitializerRotationRate3D : IParticleInitializer { public CHandle<IEvaluatorVector> RotationRate { get; set; } = new(); }
public class CParticleInitializerSize : IParticleInitializer { public CFloat Scale { get; set; } public CHandle<IEvaluatorVector> Size { get; set; } = new(); }
public class CParticleInitializerSpawnBox : IParticleInitializer { public CHandle<IEvaluatorVector> Extents { get; set; } = new(); public CBool SurfaceOnly { get; set; } public CBool WorldSpace { get; set; } }
public class CParticleInitializerSpawnCircle : IParticleInitializer { public CHandle<IEvaluatorFloat> InnerRadius { get; set; } = new(); public CHandle<IEvaluatorFloat> OuterRadius { get; set; } = new(); public CMatrix SpawnToLocal { get; set; } = new(); public CBool SurfaceOnly { get; set; } public CBool WorldSpace { get; set; } }
public class CParticleInitializerSpawnSphere : IParticleInitializer { public CHandle<IEvaluatorFloat> ForceScale { get; set; } = new(); public CHandle<IEvaluatorFloat> InnerRadius { get; set; } = new(); public CHandle<IEvaluatorFloat> OuterRadius { get; set; } = new(); public CBool SpawnNegativeX { get; set; } public CBool SpawnNegativeY { get; set; } public CBool SpawnNegativeZ { get; set; } public CBool SpawnPositiveX { get; set; } public CBool SpawnPositiveY { get; set; } public CBool SpawnPositiveZ { get; set; } public CBool SurfaceOnly { get; set; } public CBool Velocity { get; set; } public CBool WorldSpace { get; set; } }
public class CParticleInitializerVelocity : IParticleInitializer { public CFloat Scale { get; set; } public CHandle<IEvaluatorVector> Velocity { get; set; } = new(); public CBool WorldSpace { get; set; } }
public class CParticleInitializerVelocitySpread : IParticleInitializer { public CHandle<IEvaluatorFloat> Scale { get; set; } = new(); }
public class CParticleModificatorAcceleration : IParticleModificator { public CHandle<IEvaluatorVector> Direction { get; set; } = new(); public CHandle<IEvaluatorFloat> Scale { get; set; } = new(); public CBool WorldSpace { get; set; } }
public class CParticleModificatorAlphaByDistance : IParticleModificator { public Vector2 FarBlendDistance { get; set; } = new(); public Vector2 NearBlendDistance { get; set; } = new(); }
public class CParticleModificatorAlphaOverEffect : IParticleModificator { }
public class CParticleModificatorAlphaOverLife : IParticleModificator { public CHandle<IEvaluatorFloat> Alpha { get; set; } = new(); public CBool Modulate { get; set; } }
public class CParticleModificatorColorOverLife : IParticleModificator { public CHandle<IEvaluatorColor> Color { get; set; } = new(); public CBool Modulate { get; set; } }
public class CParticleModificatorDrag : IParticleModificator { public CHandle<IEvaluatorFloat> DragCoefficient { get; set; } = new(); public CFloat Scale { get; set; } }
public class CParticleModificatorNoise : IParticleModificator { public CHandle<IEvaluatorVector> Amplitude { get; set; } = new(); public CBool ApplyToPosition { get; set; } public Vector3 ChangeRate { get; set; } = new(); public CHandle<IEvaluatorVector> Frequency { get; set; } = new(); public CHandle<IEvaluatorVector> Offset { get; set; } = new(); }
public class CParticleModificatorRotation3DOverLife : IParticleModificator { public CBool Modulate { get; set; } public CHandle<IEvaluatorVector> Rotation { get; set; } = new(); }
public class CParticleModificatorRotationOverLife : IParticleModificator { public CBool Modulate { get; set; } public CHandle<IEvaluatorFloat> Rotation { get; set; } = new(); }
public class CParticleModificatorRotationRate3DOverLife : IParticleModificator { public CHandle<IEvaluatorVector> RotationRate { get; set; } = new(); }
public class CParticleModificatorRotationRateOverLife : IParticleModificator { public CBool Modulate { get; set; } public CHandle<IEvaluatorFloat> RotationRate { get; set; } = new(); }
public class CParticleModificatorSizeByDistance : IParticleModificator { public CHandle<IEvaluatorFloat> FarDistanceRangeEnd { get; set; } = new(); public CHandle<IEvaluatorFloat> FarDistanceRangeStart { get; set; } = new(); public CHandle<IEvaluatorFloat> FarDistanceSizeMultiplier { get; set; } = new(); public CHandle<IEvaluatorFloat> NearDistanceRangeEnd { get; set; } = new(); public CHandle<IEvaluatorFloat> NearDistanceRangeStart { get; set; } = new(); public CHandle<IEvaluatorFloat> NearDistanceSizeMultiplier { get; set; } = new(); }
public class CParticleModificatorSizeOverLife : IParticleModificator { public CBool Modulate { get; set; } public CFloat Scale { get; set; } public CHandle<IEvaluatorVector> Size { get; set; } = new(); }
public class CParticleModificatorTextureAnimation : IParticleModificator { public CEnum<ETextureAnimationMode> AnimationMode { get; set; } public CHandle<IEvaluatorFloat> AnimationSpeed { get; set; } = new(); public CHandle<IEvaluatorFloat> InitialFrame { get; set; } = new(); }
public class CParticleModificatorVelocityOverLife : IParticleModificator { public CBool Absolute { get; set; } public CBool Modulate { get; set; } public CFloat Scale { get; set; } public CHandle<IEvaluatorVector> Velocity { get; set; } = new(); }
public class CParticleModificatorVelocityTurbulize : IParticleModificator { public CFloat Duration { get; set; } public CFloat NoiseInterval { get; set; } public CHandle<IEvaluatorVector> Scale { get; set; } = new(); public CHandle<IEvaluatorFloat> TimelifeLimit { get; set; } = new(); public CBool WorldSpace { get; set; } }
public class CParticleSystem : CResource { public CFloat AutoHideDistance { get; set; } public Box BoundingBox { get; set; } = new(); public CArray<CHandle<CParticleEmitter>> Emitters { get; set; } = new(); public CFloat PrewarmingTime { get; set; } }
public class effectEffectParameterEvaluatorFloat : RedBaseClass { public CHandle<IEvaluatorFloat> Evaluator { get; set; } = new(); }
public class effectLoopData : RedBaseClass { public CFloat EndTime { get; set; } public CFloat StartTime { get; set; } }
public class effectTrack : effectTrackBase { public CArray<CHandle<effectTrackItem>> Items { get; set; } = new(); }
public class effectTrackBase : ISerializable { }
public class effectTrackGroup : effectTrackBase { public CArray<CHandle<effectTrackBase>> Tracks { get; set; } = new(); }
public class effectTrackItem : ISerializable { public CFloat TimeBegin { get; set; } public CFloat TimeDuration { get; set; } }
public class effectTrackItemLoopMarker : effectTrackItem { }
public class effectTrackItemParticles : effectTrackItem { public effectEffectParameterEvaluatorFloat Alpha { get; set; } = new(); public effectEffectParameterEvaluatorFloat EmissionScale { get; set; } = new(); public CResourceAsyncReference<CParticleSystem> ParticleSystem { get; set; } = new(); public effectEffectParameterEvaluatorFloat Size { get; set; } = new(); public effectEffectParameterEvaluatorFloat Velocity { get; set; } = new(); }
public class effectTrackItemPointLight : effectTrackItem { public CColor Color { get; set; } = new(); public CFloat EV { get; set; } public effectEffectParameterEvaluatorFloat Intensity { get; set; } = new(); public Vector3 Offset { get; set; } = new(); public effectEffectParameterEvaluatorFloat Radius { get; set; } = new(); }
public class effectTrackItemSound : effectTrackItem { public CName EventName { get; set; } }
public class IEvaluator : ISerializable { }
public class IEvaluatorColor : IEvaluator { }
public class IEvaluatorFloat : IEvaluator { }
public class IEvaluatorVector : IEvaluator { }
public class IParticleDrawer : IParticleModule { }
public class IParticleInitializer : IParticleModule { public CUInt32 Seed { get; set; } }
public class IParticleModificator : IParticleModule { }
public class IParticleModule : ISerializable { public CBool IsEnabled { get; set; } }
public class SEmitterDelaySettings : RedBaseClass { public CFloat EmitterDelay { get; set; } public CFloat EmitterDelayLow { get; set; } public CBool UseEmitterDelayOnce { get; set; } public CBool UseEmitterDelayRange { get; set; } }
public class SEmitterDurationSettings : RedBaseClass { public CFloat EmitterDuration { get; set; } public CFloat EmitterDurationLow { get; set; } public CBool UseEmitterDurationRange { get; set; } }
public class SParticleBurst : RedBaseClass { public CFloat BurstTime { get; set; } public CFloat RepeatTime { get; set; } public CUInt32 SpawnCount { get; set; } public CFloat SpawnTimeRange { get; set; } }
