/*
 * Runs a CPU particle simulation. FxSystemInstance splits each frame into short sub-steps and
 * hands every one to each FxEmitterInstance, which first ages, moves and removes its particles
 * (Advance) and then spawns new ones by rate and burst (Emit, then Spawn). Modules with kinds
 * below Acceleration set a particle's start values once in Spawn; the rest are reapplied every
 * step in Advance on top of the particle's Base fields. Randomness is deterministic: one shift-xor
 * state per emitter feeds loop timing and particle seeds, and per-particle draws hash that seed
 * with a salt. Local emitters keep particles in emitter space, using an inverse of context.ToWorld
 * refreshed at the start of each Step.
 */
using System.Numerics;

namespace LANVORIO.Core.Fx;

public sealed class FxEmitterInstance
{
    /// <summary>
    /// Turns a 0..1 curve value into radians; the spawn shapes feed it to Cos and Sin as one full
    /// turn.
    /// </summary>
    private const float Turn = 6.2831855f;

    /// <summary>
    /// Filled by kind number in the constructor: initializers run once per particle in Spawn,
    /// modificators every step in Advance, and TextureAnimation also sets the start frame in Spawn.
    /// </summary>
    private readonly FxModule[] _initializers;
    private readonly FxModule[] _modificators;
    private readonly bool _local;

    /// <summary>
    /// Advanced only by NextSeed, so the order of draws in BeginLoop and Spawn fixes the whole
    /// sequence for a given seed.
    /// </summary>
    private uint _random;

    private float _time;
    private float _delay;
    private float _duration;
    /// <summary>
    /// Fractional particles owed by the birth rate, carried across steps so that low rates still
    /// spawn.
    /// </summary>
    private float _debt;
    /// <summary>
    /// Completed loops, compared with Emitter.Loops and used to skip the delay after the first loop
    /// when DelayOnce is set.
    /// </summary>
    private int _loop;

    private bool _ended;
    private bool _started;

    public FxEmitter Emitter { get; }

    public FxParticle[] Particles { get; }

    public int Count { get; private set; }

    /// <summary>
    /// True only once emission has stopped and every live particle has aged out.
    /// </summary>
    public bool Finished => _ended && Count == 0;

    public bool Emitting => !_ended;

    /// <summary>
    /// Next fire time of each burst within the current loop, or -1 once a non-repeating burst has
    /// fired.
    /// </summary>
    private readonly float[] _burstNext;
    /// <summary>
    /// Refreshed each Step for local emitters; Orient uses it to bring world-space module vectors
    /// into emitter space.
    /// </summary>
    private Matrix4x4 _toLocal = Matrix4x4.Identity;

    public FxEmitterInstance(FxEmitter emitter, uint seed)
    {
        Emitter = emitter;
        // Capacity is fixed here: 0 becomes 1 and 10000 becomes 4096, and spawns beyond it are
        // dropped.
        Particles = new FxParticle[Math.Clamp(emitter.MaxParticles, 1, 4096)];

        // Kinds 0..14 become spawn-time initializers and kinds 15 and up per-step modificators, so
        // the numbering of FxModuleKind drives this split.
        _initializers = emitter.Modules.Where(m => (int)m.Kind < 15).ToArray();
        _modificators = emitter.Modules.Where(m => (int)m.Kind >= 15).ToArray();
        _local = emitter.Local;

        // A zero seed is replaced, because the shift-xor update would otherwise return zero
        // forever.
        _random = seed == 0 ? 0x9E3779B9u : seed;
        _burstNext = new float[emitter.Bursts.Length];

        BeginLoop();
    }

    private void BeginLoop()
    {
        _time = 0;
        // When DurationLow >= 0 the length is drawn between DurationLow and Duration; with 1 and 3
        // and a draw of 0.5 it is 2 s. Otherwise Duration is used as is. The 0.001 floor keeps
        // _time / _duration finite.
        _duration = MathF.Max(0.001f, Emitter.DurationLow >= 0 ? Emitter.DurationLow + (Emitter.Duration - Emitter.DurationLow) * NextFloat() : Emitter.Duration);
        // Delay is drawn the same way and floored at 0. After the first loop it is forced to 0
        // when DelayOnce is set.
        _delay = Emitter.DelayOnce && _loop > 0 ? 0 : MathF.Max(0, Emitter.DelayLow >= 0 ? Emitter.DelayLow + (Emitter.Delay - Emitter.DelayLow) * NextFloat() : Emitter.Delay);

        // Each burst is rescheduled every loop at Time plus a random share of TimeRange, so
        // one-shot bursts fire again on each loop.
        for (int i = 0; i < _burstNext.Length; i++)
            _burstNext[i] = Emitter.Bursts[i].Time + Emitter.Bursts[i].TimeRange * NextFloat();
    }

    public void Stop() => _ended = true;

    public void Step(float dt, in FxContext context)
    {
        // A zero or negative step changes nothing, not even the first-step spawn.
        if (dt <= 0) return;

        // A matrix that cannot be inverted falls back to identity, which leaves world vectors
        // unconverted for this step.
        if (_local && !Matrix4x4.Invert(context.ToWorld, out _toLocal))
            _toLocal = Matrix4x4.Identity;

        // InitialParticles are spawned once, at loop position 0.
        if (!_started)
        {
            _started = true;
            for (int i = 0; i < Emitter.InitialParticles && context.Emit; i++)
                Spawn(context, 0);
        }

        // Existing particles move before new ones spawn, so particles born in Emit stay at age 0
        // until the next step, while the initial particles above are already advanced by dt.
        Advance(dt, context);

        // While emission is off nothing spawns and Idle only moves the clock, so a paused emitter
        // neither loops nor ends.
        if (!_ended && context.Emit)
            Emit(dt, context);
        else if (!context.Emit && !_ended)
            Idle(dt);
    }

    private void Idle(float dt)
    {
        // The clock stops at the loop end and the delay is not consumed; Emit handles the rollover
        // once emission resumes.
        _time = MathF.Min(_time + dt, _duration);
    }

    private void Emit(float dt, in FxContext context)
    {
        float remaining = dt;

        // Each pass either uses up delay or covers one stretch up to the loop end, so a step that
        // crosses a loop boundary carries on into the next loop. The 64-pass limit caps the work
        // when durations are very short.
        for (int guard = 0; guard < 64 && remaining > 0 && !_ended; guard++)
        {
            if (_delay > 0)
            {
                float wait = MathF.Min(_delay, remaining);
                _delay -= wait;
                remaining -= wait;
                continue;
            }

            // The segment stops at the loop end, and the birth rate is sampled once, at its start.
            float segment = MathF.Min(remaining, _duration - _time);
            float normalized = _time / _duration;

            float rate = MathF.Max(0, Emitter.BirthRate.Float(normalized, NextFloat())) * context.Emission;
            // Fractions carry over: at 10 particles/s and a 1/30 s segment the debt grows by
            // 0.333, so one particle spawns every third step.
            _debt += rate * segment;

            while (_debt >= 1)
            {
                _debt -= 1;
                Spawn(context, normalized);
            }

            for (int burst = 0; burst < _burstNext.Length; burst++)
            {
                var definition = Emitter.Bursts[burst];

                // A burst fires while its time lies between 0 and the loop time after this
                // segment, and inside the loop. A repeating burst can fire several times in one
                // segment.
                while (_burstNext[burst] >= 0 && _burstNext[burst] <= _time + segment && _burstNext[burst] < _duration + 1e-4f)
                {
                    // The count scales with Emission and MathF.Round sends ties to even, so 5 ×
                    // 0.5 = 2.5 gives 2.
                    int amount = (int)MathF.Round(definition.Count * context.Emission);
                    for (int i = 0; i < amount; i++)
                        Spawn(context, normalized);

                    // A Repeat of 0.001 s or less counts as none and marks the burst done with -1
                    // until BeginLoop reschedules it.
                    _burstNext[burst] = definition.Repeat > 0.001f ? _burstNext[burst] + definition.Repeat : -1;
                }
            }

            _time += segment;
            remaining -= segment;

            // The small tolerance absorbs float drift, so a loop whose time sits a hair below the
            // duration still ends.
            if (_time >= _duration - 1e-6f)
            {
                _loop++;

                // Loops of 0 or less means the emitter loops without end.
                if (Emitter.Loops > 0 && _loop >= Emitter.Loops)
                {
                    _ended = true;
                    break;
                }

                BeginLoop();
            }
        }
    }

    private void Spawn(in FxContext context, float normalized)
    {
        // A full buffer drops the particle silently, after the birth debt has already been paid.
        if (Count >= Particles.Length) return;

        ref var p = ref Particles[Count];
        // The slot may still hold a removed particle, so it is cleared before the defaults are
        // set.
        p = default;
        p.Seed = NextSeed();
        p.Life = 1;
        p.BaseSize = Vector3.One;
        p.BaseColor = Vector3.One;
        p.BaseAlpha = 1;

        Vector3 position = Vector3.Zero;
        Vector3 velocity = Vector3.Zero;

        // Initializers run in list order. Position and velocity contributions add up, while life,
        // size, rotation, alpha and color let a later module overwrite an earlier one.
        // VelocitySpread only sees velocity added before it.
        for (int moduleIndex = 0; moduleIndex < _initializers.Length; moduleIndex++)
        {
            var module = _initializers[moduleIndex];
            // Each module draws from the particle seed salted by its index, so reordering modules
            // changes every particle's values.
            var rnd = Random4(p.Seed, (uint)moduleIndex * 7 + module.Seed);

            switch (module.Kind)
            {
                case FxModuleKind.LifeTime:
                    p.Life = MathF.Max(0.001f, module.A.Float(normalized, rnd.X));
                    break;

                case FxModuleKind.Position:
                    position += Orient(Xyz(module.A.Evaluate(normalized, rnd)), module.WorldSpace, context);
                    break;

                case FxModuleKind.SpawnBox:
                {
                    var axis = Xyz(module.A.Evaluate(normalized, Random4(p.Seed, (uint)(moduleIndex * 7 + 3))));
                    // Curve A gives the box half-extents, and local is uniform in [-1, 1) on each
                    // axis before scaling.
                    var local = new Vector3(rnd.X, rnd.Y, rnd.Z) * 2 - Vector3.One;

                    if (module.SurfaceOnly)
                    {
                        // SurfaceOnly snaps one randomly chosen axis to ±1, which moves the point
                        // onto a face.
                        int face = (int)(rnd.W * 3) % 3;
                        float side = Hash(p.Seed + (uint)moduleIndex * 31) > 0.5f ? 1 : -1;
                        if (face == 0) local.X = side; else if (face == 1) local.Y = side; else local.Z = side;
                    }

                    position += Orient(local * axis, module.WorldSpace, context);
                    break;
                }

                case FxModuleKind.SpawnSphere:
                {
                    float minRadius = MathF.Max(0, module.A.Float(normalized, rnd.W));
                    // Both radii use the same draw, rnd.W, and the maximum is raised to at least
                    // the minimum.
                    float maxRadius = MathF.Max(minRadius, module.B.Float(normalized, rnd.W));
                    // A uniform height u and a uniform angle give directions spread evenly over
                    // the sphere.
                    float u = rnd.X * 2 - 1;
                    float angle = rnd.Y * Turn;
                    float circle = MathF.Sqrt(MathF.Max(0, 1 - u * u));
                    var direction = new Vector3(circle * MathF.Cos(angle), circle * MathF.Sin(angle), u);

                    // Sides holds one bit per half-axis: 1 and 2 for +X and -X, 4 and 8 for Y, 16
                    // and 32 for Z. A component in a disabled half is mirrored into the enabled
                    // half, or zeroed when neither bit is set. With Sides 31, Z ≤ 0 is flipped and
                    // the shape becomes the +Z hemisphere.
                    if (direction.X > 0 ? (module.Sides & 1) == 0 : (module.Sides & 2) == 0) direction.X = (module.Sides & 3) == 0 ? 0 : -direction.X;
                    if (direction.Y > 0 ? (module.Sides & 4) == 0 : (module.Sides & 8) == 0) direction.Y = (module.Sides & 12) == 0 ? 0 : -direction.Y;
                    if (direction.Z > 0 ? (module.Sides & 16) == 0 : (module.Sides & 32) == 0) direction.Z = (module.Sides & 48) == 0 ? 0 : -direction.Z;
                    // A fully zeroed direction is left unnormalized, so the particle spawns at the
                    // centre.
                    if (direction.LengthSquared() > 1e-8f) direction = Vector3.Normalize(direction);

                    // Cube-root interpolation between the cubed radii spreads points evenly
                    // through the shell's volume, while SurfaceOnly puts them all on the outer
                    // radius.
                    float radius = module.SurfaceOnly ? maxRadius : MathF.Cbrt(minRadius * minRadius * minRadius + (maxRadius * maxRadius * maxRadius - minRadius * minRadius * minRadius) * rnd.Z);
                    position += Orient(direction * radius, module.WorldSpace, context);

                    // Outward adds a speed from curve C along the spawn direction, using a
                    // separate hash.
                    if (module.Outward)
                        velocity += Orient(direction, module.WorldSpace, context) * module.C.Float(normalized, Hash(p.Seed + (uint)moduleIndex * 131));
                    break;
                }

                case FxModuleKind.SpawnCircle:
                {
                    float minRadius = MathF.Max(0, module.A.Float(normalized, rnd.W));
                    float maxRadius = MathF.Max(minRadius, module.B.Float(normalized, rnd.W));
                    // Square-root interpolation gives an even spread over the ring's area.
                    float radius = module.SurfaceOnly ? maxRadius : MathF.Sqrt(minRadius * minRadius + (maxRadius * maxRadius - minRadius * minRadius) * rnd.Z);
                    float angle = rnd.X * Turn;
                    // The circle lies in the XY plane and is turned by module.Frame;
                    // TransformNormal ignores any translation in that matrix.
                    var local = Vector3.TransformNormal(new Vector3(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius, 0), module.Frame);
                    position += Orient(local, module.WorldSpace, context);
                    break;
                }

                case FxModuleKind.Velocity:
                    velocity += Orient(Xyz(module.A.Evaluate(normalized, rnd)) * module.Scale, module.WorldSpace, context);
                    break;

                case FxModuleKind.VelocitySpread:
                {
                    float magnitude = velocity.Length();
                    // The spread needs an earlier velocity to scale against, so without one it
                    // does nothing.
                    if (magnitude < 1e-6f) break;

                    float spread = module.A.Float(normalized, rnd.W);
                    // Each axis is pushed by up to ±magnitude × spread before the speed is
                    // restored below.
                    var offset = new Vector3(rnd.X * 2 - 1, rnd.Y * 2 - 1, rnd.Z * 2 - 1) * magnitude * spread;
                    velocity += offset;

                    // Keep the direction change without changing the speed.
                    float length = velocity.Length();
                    if (length > 1e-6f)
                    {
                        velocity *= magnitude / length;
                    }

                    break;
                }

                case FxModuleKind.Size:
                    p.BaseSize = Xyz(module.A.Evaluate(normalized, rnd)) * module.Scale;
                    break;

                case FxModuleKind.Rotation:
                    // Rotation values are in turns: 0.25 becomes a quarter turn in radians.
                    p.BaseRotation = module.A.Float(normalized, rnd.X) * Turn;
                    break;

                case FxModuleKind.RotationRate:
                    p.BaseRotationRate = module.A.Float(normalized, rnd.X) * Turn;
                    break;

                case FxModuleKind.Rotation3D:
                    p.BaseRotation3D = Xyz(module.A.Evaluate(normalized, rnd)) * Turn;
                    break;

                case FxModuleKind.RotationRate3D:
                    // RotationRate3D has no Base copy; Advance reads it and scales it without
                    // overwriting it.
                    p.RotationRate3D = Xyz(module.A.Evaluate(normalized, rnd)) * Turn;
                    break;

                case FxModuleKind.Alpha:
                    p.BaseAlpha = module.A.Float(normalized, rnd.X);
                    break;

                case FxModuleKind.Color:
                    p.BaseColor = Xyz(module.A.Evaluate(normalized, rnd));
                    break;
            }
        }

        for (int moduleIndex = 0; moduleIndex < _modificators.Length; moduleIndex++)
        {
            var module = _modificators[moduleIndex];
            if (module.Kind == FxModuleKind.TextureAnimation)
                p.InitialFrame = module.A.Float(normalized, Hash(p.Seed + 977 + (uint)moduleIndex));
        }

        if (Emitter.Meshes.Length > 1)
            p.Mesh = (int)(Hash(p.Seed + 4441) * Emitter.Meshes.Length) % Emitter.Meshes.Length;

        // Local particles stay in emitter space. World particles get the emitter's world
        // translation added, since Orient has already rotated the shape vectors.
        p.Position = _local ? position : position + context.ToWorld.Translation;
        p.BaseVelocity = velocity;
        p.Velocity = velocity;
        // Rendered values start as the base values scaled by the context, the same way Advance
        // computes them on later steps.
        p.Size = p.BaseSize * context.Size;
        p.Rotation = p.BaseRotation;
        p.RotationRate = p.BaseRotationRate;
        p.Rotation3D = p.BaseRotation3D;
        p.Color = p.BaseColor;
        p.Alpha = p.BaseAlpha * context.Alpha;
        p.Frame = p.InitialFrame;

        Count++;
    }

    /// <summary>
    /// No conversion is needed when the module's space matches the particle's. Otherwise a
    /// world-space vector in a local emitter goes through _toLocal, and a local vector in a world
    /// emitter goes through ToWorld, as a direction only.
    /// </summary>
    private Vector3 Orient(Vector3 v, bool worldSpace, in FxContext context) => worldSpace == !_local ? v : Vector3.TransformNormal(v, _local ? _toLocal : context.ToWorld);

    private void Advance(float dt, in FxContext context)
    {
        // Each step rebuilds the rendered values from the Base fields; only Acceleration, Drag and
        // VelocityTurbulize change BaseVelocity for good.
        for (int i = 0; i < Count; i++)
        {
            ref var p = ref Particles[i];

            p.Age += dt;
            float normalized = p.Age / p.Life;

            // An expired particle is replaced by the last live one and the same index is checked
            // again, so particle order is not kept.
            if (normalized >= 1)
            {
                Particles[i] = Particles[--Count];
                i--;
                continue;
            }

            var velocity = p.BaseVelocity;
            var offset = Vector3.Zero;
            var size = p.BaseSize;
            float alpha = p.BaseAlpha;
            var color = p.BaseColor;
            float angularVelocity = p.BaseRotationRate;
            // NaN marks that no RotationOverLife module set a rotation this step.
            float spawnRotation = float.NaN;
            var spawnRotation3D = new Vector3(float.NaN);
            var angularVelocity3D = p.RotationRate3D;
            float alphaMultiplier = 1;
            float sizeMultiplier = 1;

            for (int moduleIndex = 0; moduleIndex < _modificators.Length; moduleIndex++)
            {
                var module = _modificators[moduleIndex];

                switch (module.Kind)
                {
                    case FxModuleKind.Acceleration:
                    {
                        // Acceleration A times intensity B is integrated into the stored velocity,
                        // so it builds up across steps.
                        var acceleration = Orient(Xyz(module.A.Evaluate(normalized, Random4(p.Seed, (uint)(40 + moduleIndex)))), module.WorldSpace, context);
                        float intensity = module.B.Float(normalized, Hash(p.Seed + 41 + (uint)moduleIndex));

                        p.BaseVelocity += acceleration * (intensity * dt);
                        velocity = p.BaseVelocity;
                        break;
                    }

                    case FxModuleKind.Drag:
                    {
                        // Drag is A × Scale, floored at 0. With a drag of 2 and dt 1/30, the
                        // velocity keeps exp(-0.0667) ≈ 0.936 of itself each step.
                        float drag = MathF.Max(0, module.A.Float(normalized, Hash(p.Seed + 43 + (uint)moduleIndex)) * module.Scale);

                        // Exponential damping stays stable for variable dt.
                        p.BaseVelocity *= MathF.Exp(-drag * dt);
                        velocity = p.BaseVelocity;
                        break;
                    }

                    case FxModuleKind.VelocityTurbulize:
                    {
                        // Turbulence acts only while the life fraction is at most B.
                        if (normalized > module.B.Float(normalized, Hash(p.Seed + 47 + (uint)moduleIndex))) break;

                        p.TurbulenceLeft -= dt;
                        if (p.TurbulenceLeft <= 0)
                        {
                            // The salt mixes in the age in milliseconds, so each refresh picks a
                            // new amplitude and a new sign per axis.
                            uint salt = p.Seed + (uint)(p.Age * 1000f) * 2654435761u + (uint)moduleIndex;
                            var amplitude = Xyz(module.A.Evaluate(normalized, Random4(salt, 5)));
                            var sign = new Vector3(Hash(salt + 1) < 0.5f ? -1 : 1, Hash(salt + 2) < 0.5f ? -1 : 1, Hash(salt + 3) < 0.5f ? -1 : 1);
                            p.Turbulence = Orient(amplitude * sign, module.WorldSpace, context);
                            // A new kick is picked every Interval seconds, with a floor of 0.01 s.
                            p.TurbulenceLeft = MathF.Max(module.Interval, 0.01f);
                        }

                        // The kick is spread over Duration seconds: with a Duration of 0.5 and dt
                        // 1/30, one fifteenth of it is added per step.
                        p.BaseVelocity += p.Turbulence * (dt / MathF.Max(module.Duration, 0.01f));
                        velocity = p.BaseVelocity;
                        break;
                    }

                    case FxModuleKind.Noise:
                    {
                        var amplitude = Xyz(module.A.Evaluate(normalized, Random4(p.Seed, (uint)(50 + moduleIndex))));
                        var frequency = Xyz(module.B.Evaluate(normalized, Random4(p.Seed, (uint)(51 + moduleIndex))));
                        var phase = Xyz(module.C.Evaluate(normalized, Random4(p.Seed, (uint)(52 + moduleIndex))));
                        // Noise is sampled at the position scaled by B plus phase C, and Interval
                        // scrolls it with age. The three shifted samples give each axis its own
                        // pattern.
                        var sample = p.Position * frequency + phase + new Vector3(p.Age * module.Interval);
                        var noise = new Vector3(Noise(sample, p.Seed), Noise(sample + new Vector3(19.1f, 7.3f, 3.7f), p.Seed + 1), Noise(sample + new Vector3(5.9f, 31.7f, 11.3f), p.Seed + 2)) * amplitude;

                        // ToPosition displaces the particle through Offset without integrating it;
                        // otherwise the noise adds to this step's velocity only.
                        if (module.ToPosition)
                            offset += noise;
                        else
                            velocity += noise;
                        break;
                    }

                    case FxModuleKind.VelocityOverLife:
                    {
                        var value = Xyz(module.A.Evaluate(normalized, Random4(p.Seed, (uint)(53 + moduleIndex)))) * module.Scale;
                        // Absolute replaces the velocity, Modulate scales it per axis, and
                        // otherwise the value is added. The replacing and added values go through
                        // Orient as local-space vectors.
                        velocity = module.Absolute ? Orient(value, false, context) : module.Modulate ? velocity * value : velocity + Orient(value, false, context);
                        break;
                    }

                    case FxModuleKind.SizeOverLife:
                    {
                        var value = Xyz(module.A.Evaluate(normalized, Random4(p.Seed, (uint)(54 + moduleIndex)))) * module.Scale;
                        size = module.Modulate ? size * value : value;
                        break;
                    }

                    case FxModuleKind.AlphaOverLife:
                    {
                        var value = module.A.Float(normalized, Hash(p.Seed + 55 + (uint)moduleIndex));
                        alpha = module.Modulate ? alpha * value : value;
                        break;
                    }

                    case FxModuleKind.ColorOverLife:
                    {
                        var value = Xyz(module.A.Evaluate(normalized, Random4(p.Seed, (uint)(56 + moduleIndex))));
                        color = module.Modulate ? color * value : value;
                        break;
                    }

                    case FxModuleKind.RotationOverLife:
                    {
                        float value = module.A.Float(normalized, Hash(p.Seed + 57 + (uint)moduleIndex)) * Turn;
                        // Modulate offsets the spawn rotation, while otherwise the value in turns
                        // replaces it; Spin is added in both cases.
                        spawnRotation = module.Modulate ? p.BaseRotation + value : value;
                        break;
                    }

                    case FxModuleKind.RotationRateOverLife:
                    {
                        float value = module.A.Float(normalized, Hash(p.Seed + 58 + (uint)moduleIndex));
                        // With Modulate the value is a unitless factor on the rate; otherwise it
                        // is a rate in turns per second.
                        angularVelocity = module.Modulate ? angularVelocity * value : value * Turn;
                        break;
                    }

                    case FxModuleKind.Rotation3DOverLife:
                    {
                        var value = Xyz(module.A.Evaluate(normalized, Random4(p.Seed, (uint)(59 + moduleIndex)))) * Turn;
                        spawnRotation3D = module.Modulate ? p.BaseRotation3D + value : value;
                        break;
                    }

                    case FxModuleKind.RotationRate3DOverLife:
                    {
                        // The spawn 3D rate is scaled per axis by the curve value.
                        angularVelocity3D = p.RotationRate3D * Xyz(module.A.Evaluate(normalized, Random4(p.Seed, (uint)(60 + moduleIndex))));
                        break;
                    }

                    case FxModuleKind.TextureAnimation:
                    {
                        float speed = module.B.Float(normalized, Hash(p.Seed + 61 + (uint)moduleIndex));
                        // BySpeed advances B frames per second of age; otherwise B frames pass
                        // over the whole life.
                        p.Frame = p.InitialFrame + (module.BySpeed ? speed * p.Age : speed * normalized);
                        break;
                    }

                    case FxModuleKind.AlphaByDistance:
                    case FxModuleKind.SizeByDistance:
                    {
                        // Distance to context.Camera is measured in world space, so local
                        // positions are converted first.
                        float distance = Vector3.Distance(_local ? Vector3.Transform(p.Position, context.ToWorld) : p.Position, context.Camera);

                        if (module.Kind == FxModuleKind.AlphaByDistance)
                        {
                            var fade = module.Distances;
                            // A pair whose far bound is not above its near bound turns that fade
                            // off. With X 1 and Y 3, a distance of 2 gives alpha × 0.5; Z..W fades
                            // out the same way.
                            if (fade.Y > fade.X)
                                alphaMultiplier *= Math.Clamp((distance - fade.X) / (fade.Y - fade.X), 0, 1);

                            if (fade.W > fade.Z)
                                alphaMultiplier *= 1 - Math.Clamp((distance - fade.Z) / (fade.W - fade.Z), 0, 1);
                        }
                        else
                        {
                            var fade = module.Distances;
                            float near = fade.Y > fade.X ? Math.Clamp((distance - fade.X) / (fade.Y - fade.X), 0f, 1f) : 1f;
                            float far = fade.W > fade.Z ? Math.Clamp((distance - fade.Z) / (fade.W - fade.Z), 0f, 1f) : 0f;
                            // Size goes from Multipliers.X at the near start to 1 at Y, then
                            // toward Multipliers.Y across Z..W. With Multipliers (0.5, 2) and a
                            // distance past both Y and W, the size doubles.
                            sizeMultiplier *= (module.Multipliers.X + (1 - module.Multipliers.X) * near) * (1f + (module.Multipliers.Y - 1f) * far);
                        }

                        break;
                    }
                }
            }

            // Position integrates the context-scaled velocity with an explicit Euler step. Offset
            // is kept apart, so noise displacement never builds up.
            p.Velocity = velocity * context.Velocity;
            p.Position += p.Velocity * dt;
            p.Offset = offset;
            p.Size = size * (context.Size * sizeMultiplier);
            p.Alpha = MathF.Max(0, alpha * alphaMultiplier * context.Alpha);
            p.Color = color;
            // Spin accumulates angular velocity over time and is added to the base rotation or to
            // the overriding one.
            p.Spin += angularVelocity * dt;
            p.RotationRate = angularVelocity;
            p.Rotation = float.IsNaN(spawnRotation) ? p.BaseRotation + p.Spin : spawnRotation + p.Spin;
            p.Spin3D += angularVelocity3D * dt;
            p.Rotation3D = float.IsNaN(spawnRotation3D.X) ? p.BaseRotation3D + p.Spin3D : spawnRotation3D + p.Spin3D;
        }
    }

    /// <summary>
    /// Local particles are brought to world space with the given matrix, while world particles only
    /// add their noise offset.
    /// </summary>
    public Vector3 WorldPosition(in FxParticle p, in Matrix4x4 toWorld) => !_local ? p.Position + p.Offset : Vector3.Transform(p.Position + p.Offset, toWorld);

    /// <summary>
    /// Directions skip translation, and vectors from world emitters pass through unchanged.
    /// </summary>
    public Vector3 WorldDirection(Vector3 v, in Matrix4x4 toWorld) => !_local ? v : Vector3.TransformNormal(v, toWorld);

    private static Vector3 Xyz(Vector4 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Returns the updated state itself, which also serves as each new particle's seed.
    /// </summary>
    private uint NextSeed()
    {
        _random ^= _random << 13;
        _random ^= _random >> 17;
        _random ^= _random << 5;
        return _random;
    }

    /// <summary>
    /// Keeps the top 24 bits, so the result lies in [0, 1) in exact float steps of 2^-24.
    /// </summary>
    private float NextFloat() => (NextSeed() >> 8) * (1f / (1 << 24));

    /// <summary>
    /// Stateless integer mixer: nearby inputs such as seed + 1 and seed + 2 give unrelated outputs,
    /// which the per-module salts rely on.
    /// </summary>
    private static uint Mix(uint x)
    {
        x ^= x >> 16;
        x *= 0x7FEB352D;
        x ^= x >> 15;
        x *= 0x846CA68B;
        x ^= x >> 16;
        return x;
    }

    private static float Hash(uint x) => (Mix(x) >> 8) * (1f / (1 << 24));

    /// <summary>
    /// Returns four values in [0, 1) from one mixed hash, each hashed at a different offset.
    /// </summary>
    private static Vector4 Random4(uint seed, uint salt)
    {
        uint h = Mix(seed + salt * 0x9E3779B1);
        return new Vector4(Hash(h), Hash(h + 0x68E31DA4), Hash(h + 0xB5297A4D), Hash(h + 0x1B56C4E9));
    }

    /// <summary>
    /// Value noise in [-1, 1): random values at the corners of the unit cell around p are blended
    /// trilinearly, so the result is continuous across cells.
    /// </summary>
    private static float Noise(Vector3 p, uint seed)
    {
        var cell = new Vector3(MathF.Floor(p.X), MathF.Floor(p.Y), MathF.Floor(p.Z));
        float Corner(int x, int y, int z) => Hash(seed + (uint)(((int)cell.X + x) * 73856093) ^ (uint)(((int)cell.Y + y) * 19349663) ^ (uint)(((int)cell.Z + z) * 83492791)) * 2 - 1;

        var f = p - cell;
        // Smoothstep f²(3 − 2f) flattens the blend near cell edges; an f of 0.25 becomes 0.156.
        f = f * f * (new Vector3(3) - 2 * f);

        float x00 = Corner(0, 0, 0) + (Corner(1, 0, 0) - Corner(0, 0, 0)) * f.X;
        float x10 = Corner(0, 1, 0) + (Corner(1, 1, 0) - Corner(0, 1, 0)) * f.X;
        float x01 = Corner(0, 0, 1) + (Corner(1, 0, 1) - Corner(0, 0, 1)) * f.X;
        float x11 = Corner(0, 1, 1) + (Corner(1, 1, 1) - Corner(0, 1, 1)) * f.X;

        float y0 = x00 + (x10 - x00) * f.Y;
        float y1 = x01 + (x11 - x01) * f.Y;

        return y0 + (y1 - y0) * f.Z;
    }
}

/// <summary>
/// Holds one emitter instance per emitter of an FxSystem and drives all of them in bounded
/// sub-steps.
/// </summary>
public sealed class FxSystemInstance
{
    public const float MaxStep = 1f / 30f;

    public FxSystem System { get; }

    public FxEmitterInstance[] Emitters { get; }

    public float Time { get; private set; }

    /// <summary>
    /// A system with no emitters counts as finished.
    /// </summary>
    public bool Finished => Emitters.All(e => e.Finished);

    public int ParticleCount
    {
        get
        {
            int total = 0;
            foreach (var emitter in Emitters) total += emitter.Count;
            return total;
        }
    }

    public FxSystemInstance(FxSystem system, uint seed = 1)
    {
        System = system;
        // Each emitter gets a seed derived from the system seed and its index, so the emitters of
        // one system draw different sequences.
        Emitters = system.Emitters.Select((e, i) => new FxEmitterInstance(e, seed * 2654435761u + (uint)i * 40503 + 1)).ToArray();
    }

    public void Step(float dt, in FxContext context)
    {
        // A long frame is capped at 0.25 s and split into steps of at most MaxStep, so 0.25 s runs
        // 7 steps of 1/30 s and one of about 1/60 s.
        dt = Math.Clamp(dt, 0, 0.25f);

        // The threshold stops on float leftovers from the subtraction instead of running a
        // near-zero step.
        while (dt > 1e-6f)
        {
            float step = MathF.Min(dt, MaxStep);
            foreach (var emitter in Emitters)
                emitter.Step(step, in context);

            Time += step;
            dt -= step;
        }
    }

    public void Prewarm(float seconds, in FxContext context)
    {
        // Runs whole MaxStep steps until the elapsed time reaches seconds, without the 0.25 s cap
        // that Step applies.
        for (float elapsed = 0; elapsed < seconds; elapsed += MaxStep)
        {
            foreach (var emitter in Emitters)
                emitter.Step(MaxStep, in context);

            Time += MaxStep;
        }
    }

    public void Stop()
    {
        // Emitters stop spawning, but existing particles keep aging in Step until Finished.
        foreach (var emitter in Emitters) emitter.Stop();
    }
}
