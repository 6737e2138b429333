using System.Numerics;

namespace LANVORIO.Core.Fx;

/// <summary>
/// One snapshot of a point light in the running effect, recomputed every step.
/// </summary>
public readonly record struct FxLightState(
    Vector3 Offset, Vector3 Color, float Radius, float Intensity);

/// <summary>
/// One composed effect, or a bare particle system: its particle systems each
/// starting at their own authored time and lingering until their particles
/// have finished, its sounds fired as their time is crossed, and its point
/// lights handed out each step.
/// </summary>
public sealed class FxPlayback
{
    readonly FxEffect? _effect;
    readonly Func<string, FxSystem?> _systems;
    readonly FxSystemInstance?[] _instances;          // one per composed part
    readonly bool[] _soundPlayed;
    /// <summary>
    /// Added to per-part and per-play offsets; the stored value itself never changes.
    /// </summary>
    readonly uint _seed; // each replay offsets the seed so every play draws afresh
    float _pause;                 // > 0: holding between plays of a one-shot
    int _plays;                   // how many times it has restarted
    readonly FxSystem _bare;       // the single system, when played bare

    public float Time { get; private set; }

    public string Path { get; }       // for diagnostics

    /// <summary>How long a finished one-shot holds before it replays.</summary>
    public float ReplayPause { get; set; } = 1.5f;

    /// <summary>Whether a finished one-shot replays after <see cref="ReplayPause"/>.</summary>
    public bool Replay { get; set; } = true;

    /// <summary>The point lights lit during the last step.</summary>
    public List<FxLightState> Lights { get; } = new();

    readonly List<FxSystemInstance> _retired = new(); // systems spent before a loop restart, still draining their particles

    public FxPlayback(FxSystem system, uint seed = 1)
    {
        Path = system.Path;
        _seed = seed;
        _systems = _ => system;
        _instances = new[] { new FxSystemInstance(system, seed) };
        _soundPlayed = Array.Empty<bool>();
        _bare = system;
    }

    public FxPlayback(FxEffect effect, Func<string, FxSystem?> systems, uint seed = 1)
    {
        Path = effect.Path;
        _effect = effect;
        _systems = systems;
        _seed = seed;
        _instances = new FxSystemInstance?[effect.Particles.Length];
        _soundPlayed = new bool[effect.Sounds.Length];
    }

    /// <summary>
    /// The live systems, including those still draining after a loop restart.
    /// </summary>
    public IEnumerable<FxSystemInstance> Systems
    {
        get
        {
            foreach (var instance in _instances)
                if (instance != null) yield return instance;
            foreach (var instance in _retired)
                yield return instance;
        }
    }

    public int ParticleCount
    {
        get { int n = 0; foreach (var i in Systems) n += i.ParticleCount; return n; }
    }

    /// <summary>
    /// True only during the hold between plays, not while particles run.
    /// </summary>
    public bool Idle => _pause > 0;

    /// <summary>Advance one frame's worth of time: particles transform through <paramref name="toWorld"/>, and <paramref name="camera"/> orients the face-camera ones. <paramref name="sound"/> receives each sound the moment sim time crosses its beginning.</summary>
    public void Step(float dt, Matrix4x4 toWorld, Vector3 camera, Action<string>? sound = null)
    {
        // Clamp the frame so a stall does not jump the effect ahead.
        dt = Math.Clamp(dt, 0, 0.25f);
        // While paused the effect does not advance, and Lights keeps the last step's set.
        if (_pause > 0)
        {
            _pause -= dt;
            if (_pause > 0) return;     // hold the finished pose
            Restart();
        }

        Lights.Clear();
        if (_effect == null)
        {
            var only = _instances[0]!;
            // Prewarm runs only on the very first play, not on replays.
            if (_plays == 0 && Time == 0 && _bare.Prewarm > 0)
                only.Prewarm(_bare.Prewarm, FxContext.At(toWorld, camera));
            only.Step(dt, FxContext.At(toWorld, camera));
            Time += dt;
            // A bare system replays once its own particles finish; no Time or Length check
            // applies.
            if (only.Finished && Replay) _pause = ReplayPause;
            return;
        }

        float soundPrev = Time;
        Time += dt;
        if (_effect.Loop is { } loop && Time >= loop.End)
        {
            var (loopStart, loopEnd) = loop;
            // Sounds crossed on the way to the loop end fire before time wraps.
            for (int s = 0; s < _effect.Sounds.Length; s++)
                if (!_soundPlayed[s] && _effect.Sounds[s].Begin < loopEnd
                                     && (_effect.Sounds[s].Begin > soundPrev || soundPrev <= 0))
                {
                    _soundPlayed[s] = true;
                    sound?.Invoke(_effect.Sounds[s].Event);
                }
            // Re-enter the loop where the overshoot lands, not at its start.
            float period = MathF.Max(loopEnd - loopStart, 0.001f);
            // Example: loop 2 to 5, Time 5.3 gives period 3 and re-enters at 2.3.
            Time = loopStart + (Time - loopEnd) % period;
            // Just below loopStart, so a sound beginning exactly at the loop start fires again on
            // this pass.
            soundPrev = loopStart - 0.0001f;
            // Sounds inside the loop play again on every pass.
            for (int s = 0; s < _effect.Sounds.Length; s++)
                if (_effect.Sounds[s].Begin >= loopStart) _soundPlayed[s] = false;
            // Systems that stopped emitting make way for fresh ones; those whose
            // particles are still alive drain on beside them.
            const int MaxRetired = 16; // bounds costs if an authored loop never settles
            for (int i = 0; i < _instances.Length; i++)
                if (_instances[i] is { } old && !old.Emitters.Any(e => e.Emitting))
                {
                    // Past MaxRetired, a system still draining is dropped along with its particles
                    // instead of retired.
                    if (!old.Finished && _retired.Count < MaxRetired)
                        _retired.Add(old);
                    _instances[i] = null;
                }
        }

        // A sound fires once, when Time crosses its Begin; while soundPrev is still zero or less,
        // any sound already due fires, including one at Begin 0.
        for (int s = 0; s < _effect.Sounds.Length; s++)
            if (!_soundPlayed[s] && _effect.Sounds[s].Begin <= Time
                                 && (_effect.Sounds[s].Begin > soundPrev || soundPrev <= 0))
            {
                _soundPlayed[s] = true;
                sound?.Invoke(_effect.Sounds[s].Event);
            }

        bool active = false;
        for (int i = 0; i < _instances.Length; i++)
        {
            var part = _effect.Particles[i];
            float ending = part.Begin + part.Duration;
            // Parts without a duration run until the effect's end.
            bool want = Time >= part.Begin
                && (Time < ending || (part.Duration <= 0 && Time < _effect.Length));
            if (want && _instances[i] == null)
            {
                var system = _systems(part.System);
                if (system != null)
                {
                    // not the same seed for each part, nor for each play
                    var instance = new FxSystemInstance(system, _seed + (uint)(i * 7919) + (uint)(_plays * 104729));
                    if (system.Prewarm > 0)
                        instance.Prewarm(system.Prewarm, FxContext.At(toWorld, camera));
                    _instances[i] = instance;
                }
            }
            var inst = _instances[i];
            if (inst == null)
            {
                // A system that never resolves and whose Begin has passed does not keep the effect
                // open.
                active |= Time < part.Begin;   // keep the effect open while a later-starting system is still to come
                continue;
            }

            // Parts with no duration sample their curves at t = 0 for their whole run.
            float t = part.Duration > 0.0001f ? Math.Clamp((Time - part.Begin) / part.Duration, 0, 1) : 0;
            var ctx = new FxContext
            {
                ToWorld = toWorld,
                Camera = camera,
                Emit = want,
                Emission = MathF.Max(0, part.EmissionScale.Float(t, 0.5f)),
                Alpha = MathF.Max(0, part.Alpha.Float(t, 0.5f)),
                Size = MathF.Max(0, part.Size.Float(t, 0.5f)),
                Velocity = part.Velocity.Float(t, 0.5f),
            };

            // A part past its span stops emitting, but its particles live out their lifetimes.
            if (!want && inst.Emitters.Any(e => e.Emitting))
                inst.Stop();
            inst.Step(dt, ctx);
            active |= want || !inst.Finished;   // a settled system holds nothing open
        }

        for (int i = _retired.Count - 1; i >= 0; i--)
        {
            // Retired systems never emit again; they only age out their particles.
            _retired[i].Step(dt, FxContext.At(toWorld, camera) with { Emit = false });
            if (_retired[i].Finished) _retired.RemoveAt(i);
            else active = true;
        }

        foreach (var light in _effect.Lights)
        {
            // Lights with zero or negative duration never light.
            if (Time < light.Begin || Time >= light.Begin + light.Duration) continue;
            float lt = light.Duration > 0.0001f
                ? (Time - light.Begin) / light.Duration : 0;
            float radius = light.Radius.Float(lt, 0.5f);
            float intensity = light.Intensity.Float(lt, 0.5f);
            if (radius > 0 && intensity > 0)
                Lights.Add(new FxLightState(light.Offset, light.Color, radius,
                    intensity * MathF.Pow(2f, light.Ev)));   // intensity * 2^EV
        }

        // A one-shot replays only after every system has finished.
        if (_effect.Loop == null && !active && Time >= _effect.Length && Replay)
            _pause = ReplayPause;
    }

    /// <summary>A one-shot has played through and all its systems have settled.</summary>
    public bool Finished => _effect != null
        ? _effect.Loop == null && Time >= _effect.Length && _instances.All(i => i == null || i.Finished)
        : _instances[0]!.Finished;

    public void Restart()
    {
        _plays++;
        Time = 0;
        _pause = 0;
        Array.Clear(_soundPlayed);
        // A composed effect rebuilds its systems lazily on the next Step; a bare one needs a fresh
        // instance now, since Step reads index 0.
        if (_effect == null) _instances[0] = new FxSystemInstance(_bare, _seed + (uint)(_plays * 104729));
        else { Array.Clear(_instances); _retired.Clear(); }
    }
}
