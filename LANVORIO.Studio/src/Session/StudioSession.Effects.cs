/*
 * Runs the effects that are playing and reports on them for the panel. StepEffect turns a finished
 * load into an FxPlayback the first time it sees one, then steps that playback and collects its
 * particle batches every frame. EffectsState counts the effects in _effects that are loading or
 * failed, and lists the 24 nearest the camera that have a playback.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Numerics;
using LANVORIO.Core; using LANVORIO.Core.Fx; using LANVORIO.Render; using LANVORIO.Studio; using LANVORIO.Studio.Viewport;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    private void StepEffect(PlayingEffect playing, float dt, Vector3 eye, ref int particles)
    {
        if (playing.Playback == null)
        {
            // While the load is still running, the effect is skipped for this frame: no playback
            // is stepped or batched yet.
            if (!playing.Load.IsCompleted) return;
            var index = Index;
            // A faulted or cancelled load is treated as null and goes to the default case, which
            // marks the effect failed.
            switch (playing.Load.IsCompletedSuccessfully ? playing.Load.Result : null)
            {
                case FxSystem preview when preview.Emitters.Length > 0:
                    // The hide distance is at least 8; for example, an AutoHideDistance of 5 gives
                    // 8.
                    playing.Playback = new FxPlayback(preview, SeedOf(playing.Id)); playing.HideDistance = MathF.Max(preview.AutoHideDistance, 8f); break;
                case FxEffect effect when effect.Particles.Length > 0 && index != null:
                    playing.Playback = new FxPlayback(effect, path => index.ReadParticleSystem(path), SeedOf(playing.Id));
                    // Uses the largest hide distance among the particle systems, counting any
                    // unreadable system as 0, with a floor of 8.
                    playing.HideDistance = MathF.Max(8f, effect.Particles.Max(p => index.ReadParticleSystem(p.System)?.AutoHideDistance ?? 0f)); break;
                default: playing.Failed = true; return;
            }
            if (playing == _effectPreview) playing.HideDistance = 1_000_000f;     // the dialog's preview stays visible wherever you are
        }
        var model = Matrix4x4.CreateFromQuaternion(playing.Rotation) * Matrix4x4.CreateTranslation(playing.Position);
        var at = playing.Position;
        var sound = EffectSound;
        // The position is copied to a local so every sound plays at this effect; with no
        // EffectSound handler, Step gets null instead.
        playing.Playback!.Step(dt, model, eye, sound == null ? null : name => sound(name, at));
        FxBatches.Collect(playing.Playback, playing.Batches, model, _effectBatches, ref particles, MaximumParticles);
    }

    /// <summary>Everything on the running-effects panel (alive, still loading, unresolved, live diagnostic).</summary>
    public object EffectsState() => new
    {
        play = PlayEffects, range = EffectRange, playing = EffectsPlaying,
        loading = _effects.Values.Count(e => e.Playback == null && !e.Failed),
        unresolved = _effects.Values.Count(e => e.Failed), particles = EffectParticles,
        // A marker resource under selection plays on its own until you leave the Effects panel.
        preview = _effectPreview?.Resource,
        effects = (from e in _effects.Values where e.Playback != null orderby Vector3.Distance(e.Position, Coordinates.ViewToGame(Camera.Eye)) select e)
            .Take(24).Select(e => new
            {
                // The ! is safe because the query above keeps only effects that have a playback.
                id = e.Id, resource = e.Resource, particles = e.Playback!.ParticleCount, time = e.Playback.Time,
                position = new[] { e.Position.X, e.Position.Y, e.Position.Z },
                emitters = e.Batches.Values.Where(_effectBatches.Contains)
                    .Select(b => $"{b.Emitter.Name}:{b.Emitter.Drawer}/{b.Emitter.Material.Shader}x{b.Count}").ToArray(),
            }).ToArray(),
        diagnostic = _renderer.ParticleDiagnostic(),
    };
}
