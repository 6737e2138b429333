/*
 * Converts parsed particle-system and world-effect resources into LANVORIO's Fx model. ReadSystem
 * keeps each enabled emitter that Emitter accepts. Emitter reads that emitter's first LOD, its
 * modules (through Module), its drawer type and its material chain (through Material). Every
 * animatable property goes through Float, Vector or Color, which turn evaluators into FxValue;
 * curves are sampled by Curve or unpacked from a binary buffer by MultiCurve. ReadEffect flattens
 * an effect's track tree into items and sorts them into particles, sounds and lights, recording
 * the names of item types it did not convert. The class keeps no state; the only outside input is
 * the optional instances callback, which resolves .mi paths for Material.
 */
using System.Buffers.Binary;
using System.Numerics;
using WolvenKit.RED4.Types;
using FxDrawer = LANVORIO.Core.Fx.FxDrawer;
using FxEffect = LANVORIO.Core.Fx.FxEffect;
using FxEffectLight = LANVORIO.Core.Fx.FxEffectLight;
using FxEffectParticles = LANVORIO.Core.Fx.FxEffectParticles;
using FxEffectSound = LANVORIO.Core.Fx.FxEffectSound;
using FxEmitter = LANVORIO.Core.Fx.FxEmitter;
using FxMaterial = LANVORIO.Core.Fx.FxMaterial;
using FxMeshOrientation = LANVORIO.Core.Fx.FxMeshOrientation;
using FxModule = LANVORIO.Core.Fx.FxModule;
using FxModuleKind = LANVORIO.Core.Fx.FxModuleKind;
using FxShader = LANVORIO.Core.Fx.FxShader;
using FxSystem = LANVORIO.Core.Fx.FxSystem;
using FxValue = LANVORIO.Core.Fx.FxValue;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace LANVORIO.Formats.Fx;

/// <summary>
/// Converts parsed cParticleSystem and worldEffect resources back to LANVORIO's typed Fx data model.
/// </summary>
public static class ParticleReader
{
    /// <summary>
    /// Null or disabled emitters, and those Emitter rejects, are dropped without a trace, so the
    /// result can hold zero emitters. The instances callback is only passed on to Material; when it
    /// is null, the material chain cannot go past the emitter's local instance.
    /// </summary>
    public static FxSystem ReadSystem(CParticleSystem system, string path, Func<string, CMaterialInstance>? instances = null)
    {
        var emitters = new List<FxEmitter>();
        foreach (var emitterReference in system.Emitters)
        {
            var emitter = emitterReference.Chunk;
            if (emitter is null || !emitter.IsEnabled)
            {
                continue;
            }

            // Emitter returns null when the emitter has no LOD or its first LOD is disabled.
            if (Emitter(emitter, instances) is { } converted)
            {
                emitters.Add(converted);
            }
        }

        var bounds = system.BoundingBox;
        // Prewarm is clamped to 0..30, so 45 becomes 30 and -2 becomes 0. An AutoHideDistance of
        // zero or less is replaced by 50. Bounds are copied component by component from the
        // resource box.
        return new FxSystem
        {
            Path = path,
            Emitters = emitters.ToArray(),
            Prewarm = Math.Clamp((float)system.PrewarmingTime, 0, 30),
            AutoHideDistance = (float)system.AutoHideDistance > 0 ? system.AutoHideDistance : 50,
            Bounds = new(new Vector3((float)bounds.Min.X, (float)bounds.Min.Y, (float)bounds.Min.Z), new Vector3((float)bounds.Max.X, (float)bounds.Max.Y, (float)bounds.Max.Z)),
        };
    }

    /// <summary>
    /// Only LOD 0 is read; any further LODs are ignored. Birth rate, bursts, timing, delay and
    /// sorting all come from that one level.
    /// </summary>
    private static FxEmitter? Emitter(CParticleEmitter emitter, Func<string, CMaterialInstance>? instances)
    {
        // Checking the count first keeps an emitter with an empty LOD list from throwing on index
        // 0, so it yields null instead.
        var levelCount = emitter.Lods.Count;
        var level = levelCount > 0 ? emitter.Lods[0] : null;
        if (level is null || !level.IsEnabled)
        {
            return null;
        }

        // Modules keep their resource order. Null or disabled modules are skipped, and so is any
        // type Module does not recognise, since Module returns null for it.
        var modules = new List<FxModule>();
        foreach (var moduleReference in emitter.Modules)
        {
            var module = moduleReference.Chunk;
            if (module is null || !module.IsEnabled)
            {
                continue;
            }

            if (Module(module) is { } converted)
            {
                modules.Add(converted);
            }
        }

        // The drawer kind is chosen by exact runtime type name. A missing drawer gives a null name
        // and falls to Generic, as does any type not listed.
        var drawer = emitter.ParticleDrawer?.Chunk;
        var kind = drawer?.GetType().Name switch
        {
            "CParticleDrawerMotionBlur" => FxDrawer.MotionBlur,
            "CParticleDrawerMesh" => FxDrawer.Mesh,
            "CParticleDrawerScreen" => FxDrawer.Screen,
            "CParticleDrawerEmitterOrientation" => FxDrawer.EmitterOrientation,
            "CParticleDrawerSphereAligned" => FxDrawer.SphereAligned,
            "CParticleDrawerFacingTrail" => FxDrawer.FacingTrail,
            "CParticleDrawerTrail" => FxDrawer.Trail,
            "CParticleDrawerFacingBeam" => FxDrawer.FacingBeam,
            "CParticleDrawerBeam" => FxDrawer.Beam,
            _ => FxDrawer.Generic,
        };
        // Either settings object may be null. The initializer then falls back to a duration of 1
        // and a delay of 0.
        var timing = level.EmitterDurationSettings;
        var delay = level.EmitterDelaySettings;
        var meshDrawer = drawer as CParticleDrawerMesh;
        // Mesh paths that do not resolve or resolve to empty are filtered out, so this array can
        // be shorter than the drawer's own mesh list.
        var meshes = meshDrawer is null ? Array.Empty<string>() : meshDrawer.Meshes.Select(mesh => mesh.DepotPath.GetResolvedText() ?? "").Where(mesh => mesh.Length > 0).ToArray();
        // Duration is at least 0.001, so 0 becomes 0.001. DurationLow and DelayLow are -1 unless
        // their range flag is set. MaxParticles is clamped to 1..4096, so 0 becomes 1 and 10000
        // becomes 4096. Burst spawn counts and InitialParticles are capped at 4096.
        // StretchPerVelocity is read only for MotionBlur. TexturesPerUnit is read only for trails
        // and beams and is otherwise 1. Any mesh orientation name not listed maps to CameraFacing.
        // Sorted is false only for PSM_None.
        return new FxEmitter
        {
            Name = emitter.EditorName.ToString() ?? "",
            Modules = modules.ToArray(),
            Drawer = kind,
            PivotOffset = Number(drawer, "pivotOffset"),
            StretchPerVelocity = kind == FxDrawer.MotionBlur ? Number(drawer, "stretchPerVelocity") : 0,
            Orientation = drawer is CParticleDrawerEmitterOrientation orientation ? new Vector3((float)orientation.CoordinateSystem.Pitch, (float)orientation.CoordinateSystem.Yaw, (float)orientation.CoordinateSystem.Roll) : default,
            Meshes = meshes,
            MeshOrientation = drawer is CParticleDrawerMesh meshes2 ? meshes2.OrientationMode.ToString() switch { "MPOM_MovementDirection" => FxMeshOrientation.MovementDirection, "MPOM_NoRotation" => FxMeshOrientation.NoRotation, _ => FxMeshOrientation.CameraFacing } : FxMeshOrientation.CameraFacing,
            TexturesPerUnit = kind is FxDrawer.Trail or FxDrawer.FacingTrail or FxDrawer.Beam or FxDrawer.FacingBeam ? Number(drawer, "texturesPerUnit", 1) : 1,
            Material = Material(emitter, kind, instances),
            MaxParticles = (int)Math.Clamp((uint)emitter.MaxParticles, 1, 4096),
            Loops = emitter.EmitterLoops,
            Duration = Math.Max(timing?.EmitterDuration ?? 1, 0.001f),
            DurationLow = timing?.UseEmitterDurationRange == true ? timing.EmitterDurationLow : -1,
            Delay = Math.Max(delay?.EmitterDelay ?? 0, 0),
            DelayLow = delay?.UseEmitterDelayRange == true ? delay.EmitterDelayLow : -1,
            DelayOnce = delay?.UseEmitterDelayOnce == true,
            BirthRate = Float(level.BirthRate?.Chunk),
            Bursts = level.BurstList.Select(burst => new LANVORIO.Core.Fx.FxBurst((float)burst.BurstTime, (int)Math.Min((uint)burst.SpawnCount, 4096), (float)burst.SpawnTimeRange, (float)burst.RepeatTime)).ToArray(),
            InitialParticles = (int)Math.Min((uint)emitter.InitialParticleCount, 4096),
            Local = emitter.KeepSimulationLocal,
            Sorted = level.SortingMode.ToString() != "PSM_None",
        };
    }

    /// <summary>
    /// Reads a float property by name through GetProperty, so properties shared by several drawer
    /// types need no cast per type. The fallback is returned when the drawer is null, is not a
    /// RedBaseClass, or the property is absent or not a CFloat.
    /// </summary>
    private static float Number(IParticleDrawer? drawer, string property, float fallback = 0)
    {
        return drawer is RedBaseClass value && value.GetProperty(property) is CFloat number ? (float)number : fallback;
    }

    /// <summary>
    /// Maps each supported initializer or modificator to an FxModule. The meaning of slots A, B and
    /// C depends on Kind; for a sphere they are inner radius, outer radius and force scale. Sides
    /// is a bitmask with +X=1, -X=2, +Y=4, -Y=8, +Z=16 and -Z=32, so spawning on +Y and -Z gives
    /// 4|32=36. The circle Frame copies the three axis rows of SpawnToLocal into a 4x4 matrix with
    /// zero translation.
    /// </summary>
    private static FxModule? Module(IParticleModule module)
    {
        // SizeByDistance keeps only the X of each converted value's A, so a random evaluator gives
        // its minimum and a curve gives zero. The Noise Interval is the largest absolute
        // ChangeRate component: (0.5, -2, 1) gives 2. Any unlisted module type yields null.
        return module switch
        {
            CParticleInitializerLifeTime value => new() { Kind = FxModuleKind.Lifetime, A = Float(value.LifeTime?.Chunk), Seed = (uint)value.Seed },
            CParticleInitializerPosition value => new() { Kind = FxModuleKind.Position, A = Vector(value.Position?.Chunk), WorldSpace = value.WorldSpace, Seed = (uint)value.Seed },
            CParticleInitializerSpawnBox value => new() { Kind = FxModuleKind.Box, A = Vector(value.Extents?.Chunk), SurfaceOnly = value.SurfaceOnly, WorldSpace = value.WorldSpace, Seed = (uint)value.Seed },
            CParticleInitializerSpawnSphere value => new()
            {
                Kind = FxModuleKind.Sphere,
                A = Float(value.InnerRadius?.Chunk),
                B = Float(value.OuterRadius?.Chunk),
                C = Float(value.ForceScale?.Chunk),
                SurfaceOnly = value.SurfaceOnly,
                WorldSpace = value.WorldSpace,
                Outward = value.Velocity,
                Seed = (uint)value.Seed,
                Sides = (value.SpawnPositiveX ? 1 : 0) | (value.SpawnNegativeX ? 2 : 0) | (value.SpawnPositiveY ? 4 : 0) | (value.SpawnNegativeY ? 8 : 0) | (value.SpawnPositiveZ ? 16 : 0) | (value.SpawnNegativeZ ? 32 : 0),
            },
            CParticleInitializerSpawnCircle value => new()
            {
                Kind = FxModuleKind.Circle,
                A = Float(value.InnerRadius?.Chunk),
                B = Float(value.OuterRadius?.Chunk),
                SurfaceOnly = value.SurfaceOnly,
                WorldSpace = value.WorldSpace,
                Seed = (uint)value.Seed,
                Frame = new(
                    (float)value.SpawnToLocal.X.X, (float)value.SpawnToLocal.X.Y, (float)value.SpawnToLocal.X.Z, 0,
                    (float)value.SpawnToLocal.Y.X, (float)value.SpawnToLocal.Y.Y, (float)value.SpawnToLocal.Y.Z, 0,
                    (float)value.SpawnToLocal.Z.X, (float)value.SpawnToLocal.Z.Y, (float)value.SpawnToLocal.Z.Z, 0,
                    0, 0, 0, 1),
            },
            CParticleInitializerVelocity value => new() { Kind = FxModuleKind.Velocity, A = Vector(value.Velocity?.Chunk), Scale = (float)value.Scale, WorldSpace = value.WorldSpace, Seed = (uint)value.Seed },
            CParticleInitializerVelocitySpread value => new() { Kind = FxModuleKind.VelocitySpread, A = Float(value.Scale?.Chunk), Seed = (uint)value.Seed },
            CParticleInitializerSize value => new() { Kind = FxModuleKind.Size, A = Vector(value.Size?.Chunk), Scale = (float)value.Scale, Seed = (uint)value.Seed },
            CParticleInitializerRotation value => new() { Kind = FxModuleKind.Rotation, A = Float(value.Rotation?.Chunk), Seed = (uint)value.Seed },
            CParticleInitializerRotationRate value => new() { Kind = FxModuleKind.RotationRate, A = Float(value.RotationRate?.Chunk), Seed = (uint)value.Seed },
            CParticleInitializerRotation3D value => new() { Kind = FxModuleKind.Rotation3D, A = Vector(value.Rotation?.Chunk), Seed = (uint)value.Seed },
            CParticleInitializerRotationRate3D value => new() { Kind = FxModuleKind.RotationRate3D, A = Vector(value.RotationRate?.Chunk), Seed = (uint)value.Seed },
            CParticleInitializerAlpha value => new() { Kind = FxModuleKind.Alpha, A = Float(value.Alpha?.Chunk), Seed = (uint)value.Seed },
            CParticleInitializerColor value => new() { Kind = FxModuleKind.Color, A = Color(value.Color?.Chunk), Seed = (uint)value.Seed },
            CParticleModificatorAcceleration value => new() { Kind = FxModuleKind.Acceleration, A = Vector(value.Direction?.Chunk), B = Float(value.Scale?.Chunk), WorldSpace = value.WorldSpace },
            CParticleModificatorDrag value => new() { Kind = FxModuleKind.Drag, A = Float(value.DragCoefficient?.Chunk), Scale = (float)value.Scale },
            CParticleModificatorVelocityOverLife value => new() { Kind = FxModuleKind.VelocityOverLife, A = Vector(value.Velocity?.Chunk), Scale = (float)value.Scale, Modulate = value.Modulate, Absolute = value.Absolute },
            CParticleModificatorSizeOverLife value => new() { Kind = FxModuleKind.SizeOverLife, A = Vector(value.Size?.Chunk), Scale = (float)value.Scale, Modulate = value.Modulate },
            CParticleModificatorAlphaOverLife value => new() { Kind = FxModuleKind.AlphaOverLife, A = Float(value.Alpha?.Chunk), Modulate = value.Modulate },
            CParticleModificatorColorOverLife value => new() { Kind = FxModuleKind.ColorOverLife, A = Color(value.Color?.Chunk), Modulate = value.Modulate },
            CParticleModificatorRotationOverLife value => new() { Kind = FxModuleKind.RotationOverLife, A = Float(value.Rotation?.Chunk), Modulate = value.Modulate },
            CParticleModificatorRotationRateOverLife value => new() { Kind = FxModuleKind.RotationRateOverLife, A = Float(value.RotationRate?.Chunk), Modulate = value.Modulate },
            CParticleModificatorRotation3DOverLife value => new() { Kind = FxModuleKind.Rotation3DOverLife, A = Vector(value.Rotation?.Chunk), Modulate = value.Modulate },
            CParticleModificatorRotationRate3DOverLife value => new() { Kind = FxModuleKind.RotationRate3DOverLife, A = Vector(value.RotationRate?.Chunk) },
            CParticleModificatorTextureAnimation value => new() { Kind = FxModuleKind.TextureAnimation, A = Float(value.InitialFrame?.Chunk), B = Float(value.AnimationSpeed?.Chunk), BySpeed = value.AnimationMode.ToString() == "TAM_Speed" },
            CParticleModificatorAlphaByDistance value => new() { Kind = FxModuleKind.AlphaByDistance, Distances = new(value.NearBlendDistance.X, value.NearBlendDistance.Y, value.FarBlendDistance.X, value.FarBlendDistance.Y) },
            CParticleModificatorSizeByDistance value => new() { Kind = FxModuleKind.SizeByDistance, Distances = new(Float(value.NearDistanceRangeStart?.Chunk).A.X, Float(value.NearDistanceRangeEnd?.Chunk).A.X, Float(value.FarDistanceRangeStart?.Chunk).A.X, Float(value.FarDistanceRangeEnd?.Chunk).A.X), Multipliers = new(Float(value.NearDistanceSizeMultiplier?.Chunk).A.X, Float(value.FarDistanceSizeMultiplier?.Chunk).A.X) },
            CParticleModificatorAlphaOverEffect => new() { Kind = FxModuleKind.AlphaOverEffect },
            CParticleModificatorVelocityTurbulize value => new() { Kind = FxModuleKind.Turbulize, A = Vector(value.Scale?.Chunk), B = Float(value.TimelifeLimit?.Chunk), Interval = (float)value.NoiseInterval, Duration = (float)value.Duration, WorldSpace = value.WorldSpace },
            CParticleModificatorNoise value => new() { Kind = FxModuleKind.Noise, A = Vector(value.Amplitude?.Chunk), B = Vector(value.Frequency?.Chunk), C = Vector(value.Offset?.Chunk), ToPosition = value.ApplyToPosition, Interval = MathF.Max(MathF.Abs((float)value.ChangeRate.X), MathF.Max(MathF.Abs((float)value.ChangeRate.Y), MathF.Abs((float)value.ChangeRate.Z))) },
            _ => null,
        };
    }

    /// <summary>
    /// A constant becomes a constant, a uniform random becomes Random with A=min and B=max,
    /// start/end keeps both ends, and a curve is sampled as one channel. A null or unknown
    /// evaluator gives Zero; ReadEffect uses the overload below to choose its own default for null.
    /// </summary>
    public static FxValue Float(IEvaluatorFloat? evaluator)
    {
        return evaluator switch
        {
            CEvaluatorFloatConst value => FxValue.Constant((float)value.Value),
            CEvaluatorFloatRandomUniform value => new() { Kind = FxValue.Mode.Random, A = new((float)value.Min), B = new((float)value.Max) },
            CEvaluatorFloatStartEnd value => new() { Kind = FxValue.Mode.StartEnd, A = new((float)value.Start), B = new((float)value.End) },
            CEvaluatorFloatCurve value => Curve(value.Curves, 1),
            _ => FxValue.Zero,
        };
    }

    /// <summary>
    /// FreeAxes and Spill are copied in every case, and the lock flags only for random. The two
    /// curve forms are rebuilt through With because Curve and MultiCurve do not carry Spill, and
    /// the result of Curve has FreeAxes 4.
    /// </summary>
    public static FxValue Vector(IEvaluatorVector? evaluator)
    {
        return evaluator switch
        {
            CEvaluatorVectorConst value => new() { Kind = FxValue.Mode.Constant, A = V(value.Value), FreeAxes = Axes(value.FreeAxes), Spill = value.Spill },
            CEvaluatorVectorRandomUniform value => new() { Kind = FxValue.Mode.Random, A = V(value.Min), B = V(value.Max), FreeAxes = Axes(value.FreeAxes), Spill = value.Spill, LockX = value.LockX, LockY = value.LockY, LockZ = value.LockZ, LockW = value.LockW },
            CEvaluatorVectorStartEnd value => new() { Kind = FxValue.Mode.StartEnd, A = V(value.Start), B = V(value.End), FreeAxes = Axes(value.FreeAxes), Spill = value.Spill },
            CEvaluatorVectorCurve value => With(Curve(value.Curves, 4), Axes(value.FreeAxes), value.Spill),
            CEvaluatorVectorMultiCurve value => With(MultiCurve(value.Curves), Axes(value.FreeAxes), value.Spill),
            _ => FxValue.Zero,
        };
    }

    /// <summary>
    /// Unlike Float and Vector, a null or unknown color evaluator falls back to One, not Zero. A
    /// plain curve is sampled as four channels.
    /// </summary>
    public static FxValue Color(IEvaluatorColor? evaluator)
    {
        return evaluator switch
        {
            CEvaluatorColorConst value => FxValue.Constant(C(value.Value)),
            CEvaluatorColorRandom value => new() { Kind = FxValue.Mode.Random, A = C(value.Min), B = C(value.Max), PerChannel = value.RandomPerChannel },
            CEvaluatorColorStartEnd value => new() { Kind = FxValue.Mode.StartEnd, A = C(value.Start), B = C(value.End) },
            CEvaluatorColorCurve value => Curve(value.Curves, 4),
            CEvaluatorColorMultiCurve value => MultiCurve(value.Curves),
            _ => FxValue.One,
        };
    }

    /// <summary>
    /// Only Kind, A, B, Times and Values are carried over from value, together with the new axes
    /// and spill. Any other property set on value is left at its default.
    /// </summary>
    private static FxValue With(FxValue value, int axes, bool spill)
    {
        return new()
        {
            Kind = value.Kind,
            A = value.A,
            B = value.B,
            Times = value.Times,
            Values = value.Values,
            FreeAxes = axes,
            Spill = spill,
        };
    }

    /// <summary>
    /// Matches on the enum's name: FVA_One to FVA_Three give 1 to 3, and any other name gives 4.
    /// </summary>
    private static int Axes(Enum free)
    {
        return free.ToString() switch { "FVA_One" => 1, "FVA_Two" => 2, "FVA_Three" => 3, _ => 4 };
    }

    private static Vector4 V(WolvenKit.RED4.Types.Vector4 v)
    {
        return new((float)v.X, (float)v.Y, (float)v.Z, (float)v.W);
    }

    /// <summary>
    /// Scales 0..255 byte channels to 0..1, so 255 becomes 1 and 128 becomes about 0.502.
    /// </summary>
    private static Vector4 C(CColor c)
    {
        return new(c.Red / 255f, c.Green / 255f, c.Blue / 255f, c.Alpha / 255f);
    }

    /// <summary>
    /// channels is 1 for float curves and 4 for vector and color curves. A null point list gives
    /// Zero for one channel and a constant zero vector otherwise. Points that are not
    /// IRedCurvePoint are skipped. A float value is spread over all four components, a Vector3 gets
    /// W=0, an HDR color is taken as is, a byte color is scaled, and any other value type becomes
    /// the zero vector.
    /// </summary>
    private static FxValue Curve(System.Collections.IEnumerable? points, int channels)
    {
        if (points is null)
        {
            return channels == 1 ? FxValue.Zero : FxValue.Constant(Vector4.Zero);
        }

        var samples = new List<(float Time, Vector4 Value)>();
        foreach (var point in points)
        {
            if (point is not IRedCurvePoint sample)
            {
                continue;
            }

            var value = sample.GetValue() switch
            {
                CFloat number => new Vector4((float)number),
                WolvenKit.RED4.Types.Vector4 vector => V(vector),
                WolvenKit.RED4.Types.Vector3 vector => new Vector4((float)vector.X, (float)vector.Y, (float)vector.Z, 0),
                HDRColor color => new Vector4((float)color.Red, (float)color.Green, (float)color.Blue, (float)color.Alpha),
                CColor color => C(color),
                _ => default,
            };
            samples.Add(((float)sample.GetPoint(), value));
        }

        // If every point was skipped, the result is Zero whatever the channel count.
        if (samples.Count == 0)
        {
            return FxValue.Zero;
        }

        // Sorting puts times in ascending order. List.Sort is not stable, so points with equal
        // times may swap places.
        samples.Sort((a, b) => a.Time.CompareTo(b.Time));
        // A single point collapses to a constant that holds its whole vector.
        if (samples.Count == 1)
        {
            return FxValue.Constant(samples[0].Value);
        }

        // Every channel shares one times array: with four channels, Times holds four references to
        // the same array.
        var times = samples.Select(sample => sample.Time).ToArray();
        var values = new float[channels][];
        for (var channel = 0; channel < channels; channel++)
        {
            // Channel 0 takes X, 1 takes Y, 2 takes Z and 3 takes W. ToArray runs inside each
            // pass, so the captured loop variable holds that pass's value.
            values[channel] = samples.Select(sample => channel switch { 0 => sample.Value.X, 1 => sample.Value.Y, 2 => sample.Value.Z, _ => sample.Value.W }).ToArray();
        }

        return new()
        {
            Kind = FxValue.Mode.Curve,
            Times = Enumerable.Repeat(times, channels).ToArray(),
            Values = values,
            FreeAxes = channels == 1 ? 1 : 4,
        };
    }

    /// <summary>
    /// The buffer begins with a 12-byte header per channel: point count, byte offset of the times
    /// and byte offset of the values, each a little-endian int32. At most four channels are read,
    /// and the buffer must hold at least their headers.
    /// </summary>
    private static FxValue MultiCurve(IRedMultiChannelCurve? curve)
    {
        if (curve is null)
        {
            return FxValue.Zero;
        }

        var data = curve.Data;
        var channels = (int)Math.Min(curve.NumChannels, 4);
        if (data is null || channels == 0 || data.Length < channels * 12)
        {
            return FxValue.Zero;
        }

        var times = new float[channels][];
        var values = new float[channels][];
        // Every header offset plus the buffer length become sorted boundaries. The first boundary
        // above a channel's value offset marks where its value block ends. This loop walks
        // NumChannels uncapped, but stops once a header would run past the data.
        var boundaries = new List<int> { data.Length };
        for (var i = 0; i < curve.NumChannels && i * 12 + 12 <= data.Length; i++)
        {
            boundaries.Add(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(i * 12 + 4)));
            boundaries.Add(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(i * 12 + 8)));
        }
        boundaries.Sort();

        for (var channel = 0; channel < channels; channel++)
        {
            var count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(channel * 12));
            var timesAt = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(channel * 12 + 4));
            var valueAt = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(channel * 12 + 8));
            // A channel with a bad count or offset, or whose times would run past the buffer, gets
            // one zero point. That keeps the times and values arrays the same length as the
            // channel count.
            if (count <= 0 || count > 4096 || timesAt < 0 || valueAt < 0 || timesAt + 4 * count > data.Length)
            {
                times[channel] = new float[1];
                values[channel] = new float[1];
                continue;
            }

            var end = boundaries.First(offset => offset > valueAt);
            // The stride is the number of floats per point in the value block. With values at 100,
            // the next boundary at 164 and 4 points: 64/4/4 = 4, so only the first float of each
            // group of four is read. Below one float per point, the stride is 1.
            var stride = Math.Max(1, (end - valueAt) / 4 / count);
            times[channel] = new float[count];
            values[channel] = new float[count];
            for (var i = 0; i < count; i++)
            {
                times[channel][i] = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(timesAt + 4 * i));
                var value = valueAt + 4 * i * stride;
                // A value read that would run past the buffer gives 0 instead of throwing.
                values[channel][i] = value + 4 <= data.Length ? BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(value)) : 0;
            }
        }

        // FreeAxes is not set here; Vector sets it through With, while Color uses this result as
        // is.
        return new() { Kind = FxValue.Mode.Curve, Times = times, Values = values };
    }

    /// <summary>
    /// Builds the chain from the nearest instance outwards: the local instance first, then each
    /// resolved .mi base. The values are then applied from the deepest layer back to the nearest,
    /// so a nearer instance overrides. If the local instance sets Alpha to 0.5 and its base sets 1,
    /// the result is 0.5.
    /// </summary>
    private static FxMaterial Material(CParticleEmitter emitter, FxDrawer drawer, Func<string, CMaterialInstance>? instances)
    {
        var chain = new List<CMaterialInstance>();
        // The template starts as the emitter's own material path. A local instance replaces it
        // with its base path, keeping the emitter path only if that base does not resolve.
        var templatePath = emitter.Material.DepotPath.GetResolvedText() ?? "";
        if (emitter.LocalMaterialInstance?.Chunk is CMaterialInstance local)
        {
            chain.Add(local);
            templatePath = local.BaseMaterial.DepotPath.GetResolvedText() ?? templatePath;
        }
        // Following stops after six .mi hops, at the first path that is not .mi, when no callback
        // is given, or when the callback returns null. A base path that does not resolve becomes
        // empty and so also ends the walk.
        for (var depth = 0; depth < 6 && templatePath.EndsWith(".mi", StringComparison.OrdinalIgnoreCase); depth++)
        {
            var next = instances?.Invoke(templatePath);
            if (next is null)
            {
                break;
            }

            chain.Add(next);
            templatePath = next.BaseMaterial.DepotPath.GetResolvedText() ?? "";
        }
        // The shader is chosen from the lower-cased file name of the final template, without its
        // extension. For mesh drawers only names starting with metal_base are supported; other
        // drawers match the listed names exactly.
        var name = Path.GetFileNameWithoutExtension(templatePath).ToLowerInvariant();
        var shader = drawer == FxDrawer.Mesh ? name.StartsWith("metal_base", StringComparison.Ordinal) ? FxShader.Mesh : FxShader.Unsupported
            : name switch
            {
                "blackbodyradiation" or "blackbodyradiation_notxaa" or "blackbodyradiation_distant" or "balckbodyradiation_v2" or "blackbody_lit" or "blackbody_simple" => FxShader.Blackbody,
                "particles_generic_expanded" or "particles_generic" => FxShader.Particle,
                _ => FxShader.Unsupported,
            };
        var material = new FxMaterial { Shader = shader, Template = templatePath };
        for (var layer = chain.Count - 1; layer >= 0; layer--)
        {
            foreach (var entry in chain[layer].Values)
            {
                var key = entry.Key.ToString() ?? "";
                // Only floats, byte colors, vectors and resource references are taken. Any other
                // value type is ignored, and a texture whose path is empty does not overwrite an
                // earlier entry.
                switch (entry.Value)
                {
                    case CFloat value:
                        material.Scalars[key] = (float)value;
                        break;
                    case CColor value:
                        material.Vectors[key] = C(value);
                        break;
                    case WolvenKit.RED4.Types.Vector4 value:
                        material.Vectors[key] = V(value);
                        break;
                    case IRedResourceReference value:
                        var texture = value.DepotPath.GetResolvedText();
                        if (texture is { Length: > 0 })
                        {
                            material.Textures[key] = texture;
                        }
                        break;
                }
            }
        }
        return material;
    }

    /// <summary>
    /// Items are gathered depth-first from the track tree. Only when the tree gives none is the
    /// flat Events list used instead, so the two sources are never mixed.
    /// </summary>
    public static FxEffect ReadEffect(worldEffect effect, string path)
    {
        var items = new List<effectTrackItem>();
        // Groups recurse into their children, tracks add their non-null items, and any other track
        // type is ignored.
        void Walk(effectTrackBase? track)
        {
            if (track is effectTrackGroup group)
            {
                foreach (var child in group.Tracks)
                {
                    Walk(child.Chunk);
                }
            }
            else if (track is effectTrack one)
            {
                foreach (var item in one.Items)
                {
                    if (item.Chunk is { } value)
                    {
                        items.Add(value);
                    }
                }
            }
        }

        Walk(effect.TrackRoot?.Chunk);
        if (items.Count == 0)
        {
            foreach (var item in effect.Events)
            {
                if (item.Chunk is { } value)
                {
                    items.Add(value);
                }
            }
        }

        var particles = new List<FxEffectParticles>();
        var sounds = new List<FxEffectSound>();
        var lights = new List<FxEffectLight>();
        // A sorted set with ordinal comparison lists each skipped type name once, in order, with
        // the effectTrackItem prefix removed; a skipped particle item records Particles.
        var skipped = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            switch (item)
            {
                // A particle item without a resolved system path is skipped and recorded. Begin
                // and Duration are clamped at zero, and a missing evaluator becomes the constant
                // 1.
                case effectTrackItemParticles value:
                {
                    var system = value.ParticleSystem.DepotPath.GetResolvedText();
                    if (system is { Length: > 0 })
                    {
                        particles.Add(new()
                        {
                            System = system,
                            Begin = Math.Max(0, (float)value.TimeBegin),
                            Duration = Math.Max(0, (float)value.TimeDuration),
                            EmissionScale = Float(value.EmissionScale.Evaluator?.Chunk, 1),
                            Alpha = Float(value.Alpha.Evaluator?.Chunk, 1),
                            Size = Float(value.Size.Evaluator?.Chunk, 1),
                            Velocity = Float(value.Velocity.Evaluator?.Chunk, 1),
                        });
                    }
                    else
                    {
                        skipped.Add(item.GetType().Name.Replace("effectTrackItem", ""));
                    }
                    break;
                }
                // An empty event name, or the name None, counts as missing, and the item is
                // recorded as skipped.
                case effectTrackItemSound value:
                {
                    var name = value.EventName.ToString();
                    if (name is { Length: > 0 } && name != "None")
                    {
                        sounds.Add(new() { Event = name, Begin = Math.Max(0, (float)value.TimeBegin) });
                    }
                    else
                    {
                        skipped.Add(item.GetType().Name.Replace("effectTrackItem", ""));
                    }
                    break;
                }
                // The light color is scaled from bytes to 0..1 and its alpha is dropped; a missing
                // radius or intensity evaluator becomes 1.
                case effectTrackItemPointLight value:
                    lights.Add(new()
                    {
                        Begin = Math.Max(0, (float)value.TimeBegin),
                        Duration = Math.Max(0, (float)value.TimeDuration),
                        Radius = Float(value.Radius.Evaluator?.Chunk, 1),
                        Intensity = Float(value.Intensity.Evaluator?.Chunk, 1),
                        Offset = new((float)value.Offset.X, (float)value.Offset.Y, (float)value.Offset.Z),
                        Color = new(value.Color.Red / 255f, value.Color.Green / 255f, value.Color.Blue / 255f),
                        Ev = (float)value.EV,
                    });
                    break;
                // Loop markers are passed over without being recorded as skipped; loop timing is
                // read from EffectLoops below instead.
                case effectTrackItemLoopMarker:
                    break;
                default:
                    skipped.Add(item.GetType().Name.Replace("effectTrackItem", ""));
                    break;
            }
        }

        // Only the first loop is used, and only if its end is after its start. The start is
        // clamped at zero, so (-1, 2) gives (0, 2), while (3, 3) gives no loop.
        var loop = effect.EffectLoops.Count > 0 && (float)effect.EffectLoops[0].EndTime > (float)effect.EffectLoops[0].StartTime
            ? (Math.Max(0, (float)effect.EffectLoops[0].StartTime), (float)effect.EffectLoops[0].EndTime)
            : ((float, float)?)null;
        // Length is at least 0.01, so a zero-length effect becomes 0.01.
        return new()
        {
            Path = path,
            Length = Math.Max((float)effect.Length, 0.01f),
            Loop = loop,
            Particles = particles.ToArray(),
            Sounds = sounds.ToArray(),
            Lights = lights.ToArray(),
            Skipped = skipped.ToArray(),
        };
    }

    /// <summary>
    /// Only a null evaluator gives the fallback constant. A non-null type that Float does not
    /// handle still gives Zero.
    /// </summary>
    private static FxValue Float(IEvaluatorFloat? evaluator, float fallback)
    {
        return evaluator is null ? FxValue.Constant(fallback) : Float(evaluator);
    }
}
