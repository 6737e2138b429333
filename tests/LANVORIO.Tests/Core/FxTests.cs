/*
 * Steps effect playback in fixed time slices and checks particle spawning and sound timing.
 * FxPlayback looks particle systems up by path through the function it is given and reports each
 * fired sound event through the callback passed to Step.
 */
using System.Numerics;
using LANVORIO.Core.Fx;
using Xunit;

namespace LANVORIO.Tests.Core;

public class FxTests
{
    [Fact]
    public void SteppingAnEffectSpawnsParticlesAndFiresItsSounds()
    {
        var system = new FxSystem
        {
            Path = "sparks.particle",
            Emitters = [new FxEmitter { BirthRate = FxValue.Constant(20), Modules = [new FxModule { Kind = FxModuleKind.LifeTime, A = FxValue.Constant(5) }] }],
        };
        var effect = new FxEffect
        {
            Path = "sparks.effect", Length = 2,
            Particles = [new FxEffectParticles { System = "sparks.particle", Begin = 0.2f, Duration = 1.5f }],
            Sounds = [new FxEffectSound { Event = "spark", Begin = 0.1f }],
        };
        var sounds = new List<string>();
        var playback = new FxPlayback(effect, path => path == system.Path ? system : null);
        // The first 0.1 s ends before the particles' Begin of 0.2 s, so nothing has spawned yet.
        playback.Step(0.1f, Matrix4x4.Identity, Vector3.Zero, sounds.Add);
        Assert.Equal(0, playback.ParticleCount);
        for (int i = 0; i < 5; i++) playback.Step(0.1f, Matrix4x4.Identity, Vector3.Zero, sounds.Add);
        // By 0.6 s the system has run about 0.4 s at 20 per second, about 8 particles, and the
        // range allows for spawn timing; the sound at 0.1 s has fired only once.
        Assert.InRange(playback.ParticleCount, 4, 12);
        Assert.Equal(["spark"], sounds);
    }

    [Fact]
    public void ASoundJustBeforeTheLoopEndFiresOnEveryPass()
    {
        var effect = new FxEffect { Path = "hum.effect", Length = 2, Loop = (0f, 1f), Sounds = [new FxEffectSound { Event = "hum", Begin = 0.9f }] };
        var sounds = new List<string>();
        var playback = new FxPlayback(effect, _ => null);
        // Eight steps of 0.25 s play 2 s, which is two passes of the 0 to 1 s loop, and the sound
        // at 0.9 s falls inside each pass.
        for (int i = 0; i < 8; i++) playback.Step(0.25f, Matrix4x4.Identity, Vector3.Zero, sounds.Add);
        Assert.Equal(["hum", "hum"], sounds);
    }
}
