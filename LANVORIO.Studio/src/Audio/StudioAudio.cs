using System.Collections.Concurrent;
using System.Numerics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using LANVORIO.Core;
using LANVORIO.Formats.CustomSounds;
using LANVORIO.Formats.GameAudio;

namespace LANVORIO.Studio.Audio;

/// <summary>
/// The studio's sound: previews and the audition listener, engine-shaped. One shared mixer over one
/// WASAPI device; clips decode off-thread through the shared decoder (CustomSounds.cs, GameAudio.cs)
/// and play at 48 kHz float stereo; 3D files or game-sound events then mix voices positioned by the
/// listener with the engine's attenuation law (Open77Audio.Spatial). No output device → silent
/// studio, sound still editable.
/// </summary>
internal sealed class StudioAudio : IDisposable
{
    public const int Rate = 48000;
    public const int MaxVoices = 16;
    public const int MaxGameSources = 12;
    private const long CacheBudget = 384L << 20;
    private readonly bool _silent;

    /// <summary>
    /// With ReadFully the mixer fills every read with silence when it has no inputs, so the output
    /// keeps playing between sounds.
    /// </summary>
    private readonly MixingSampleProvider _mixer = new(WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2)) { ReadFully = true };
    private readonly ConcurrentDictionary<string, Task<Clip?>> _clips = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Fp, Voice Voice)> _spatial = new(StringComparer.Ordinal);
    private readonly Dictionary<string, EventPlayback> _gameSpatial = new(StringComparer.Ordinal);
    private Task<WasapiOut?>? _output; // null inside = no device → silence
    private Task? _pump;              // headless: the mixer pulled in real time
    private Voice? _preview;
    private string? _previewPath;
    private EventPlayback? _previewEvent;
    private bool _disposed;

    public StudioAudio(bool silent = false) => _silent = silent;
    public string Error { get; private set; } = "";

    /// <summary>Whatever was last auditioned by path, for the browsers to show.</summary>
    public string? Previewing { get { var v = _preview; return v == null || v.Finished ? null : _previewPath; } }
    /// <summary>The last-auditioned event, for the Sound panel.</summary>
    public string? PreviewingEvent { get { var p = _previewEvent; return p == null || p.Finished ? null : p.Event; } }
    /// <summary>How many spatial sources are currently audible — the Audio panel's diagnosis.</summary>
    public int SpatialVoices => _spatial.Count;
    public int GameVoices => _gameSpatial.Count;

    public double PreviewEventSeconds => _previewEvent?.Seconds ?? 0;

    /// <summary>Audition a file flat — both ears, no spatial, never cut — like clicking the
    /// speaker in the engine's browser. <paramref name="volume"/> is the sound slider.</summary>
    public void Preview(string path, float volume = 1f)
    {
        StopPreview();
        if (!Start()) return;
        // Equal-power centre: at full volume each ear gets about 0.707.
        float gain = Math.Clamp(volume, 0f, 1f) * MathF.Sqrt(.5f);
        var voice = new Voice(FileClip(path), SoundPlayback.Continuous, 0, 0, once: true, 0)
        { TargetLeft = gain, TargetRight = gain };
        voice.Snap();
        _preview = voice;
        _previewPath = path;
        _mixer.AddMixerInput(voice);
    }

    /// <summary>Audition a sound event's recording — the browser/panel speaker for an event.
    /// Stereo, full, flat.</summary>
    public bool PreviewEvent(GameSounds sounds, string eventName, float volume = 1f)
    {
        StopPreview();
        var ev = sounds.Find(eventName);
        if (ev is null || !ev.Playable) { Error = Loc.F("{0} plays no recording.", eventName); return false; }
        if (!Start()) return false;
        float gain = Math.Clamp(volume, 0f, 1f);
        var play = new EventPlayback(this, sounds, eventName, true) { Left = gain, Right = gain };
        if (!play.Begin()) { Error = Loc.F("{0} plays no recording.", eventName); return false; }
        _previewEvent = play;
        return true;
    }

    public void StopPreview()
    {
        if (_preview is not null) _mixer.RemoveMixerInput(_preview);
        _preview = null;
        _previewPath = null;
        _previewEvent?.Stop();
        _previewEvent = null;
    }

    /// <summary>
    /// Per frame while the world runs: the nearest sources within reach play at the listener with
    /// the engine's own falloff, each through its playback mode (Play, cycled with random pauses,
    /// or Continuous).
    /// </summary>
    public void UpdateSpatial(IReadOnlyList<Source> sources, Vector3 listener, Vector3 listenerRight)
    {
        var wanted = sources
            .Select(s => (s, dist: Vector3.Distance(s.Position, listener)))
            .Where(x => x.dist <= x.s.MaxDistance + (_spatial.ContainsKey(x.s.Id) ? 10 : 2))
            .OrderBy(x => x.dist).Take(MaxVoices).Select(x => x.s).ToDictionary(s => s.Id, StringComparer.Ordinal);
        // Sources that left are cleared before Start, so they go even when no device is available.
        foreach (var gone in _spatial.Keys.Where(id => !wanted.ContainsKey(id)).ToList()) Remove(gone);
        if (wanted.Count == 0) return;
        if (!Start()) return;
        foreach (var source in wanted.Values)
        {
            var settings = source.Settings;
            // Changing the path, mode or interval rebuilds the voice. Volume and distance changes
            // only retarget the gains.
            string fp = $"{source.Path}|{settings.Playback}|{settings.IntervalMin}|{settings.IntervalMax}";
            if (_spatial.TryGetValue(source.Id, out var live) && live.Fp != fp) { Remove(source.Id); live = default; }
            // The first two results become the voice's left- and right-ear gains.
            var (left, right, volume) = Open77Audio.Spatial(source.Position, listener, listenerRight,
                settings.Volume, settings.MinDistance, source.MaxDistance);
            if (live.Voice is null)
            {
                // First sound waits a random fraction of its pause, so searching a level
                // doesn't beat in unison; the file is read and decoded off the audio thread.
                float delay = settings.Playback == SoundPlayback.Play
                    ? Random.Shared.NextSingle() * settings.IntervalMax : 0;
                var voice = new Voice(FileClip(source.Path), settings.Playback,
                    settings.IntervalMin, settings.IntervalMax, once: false, delay)
                { TargetLeft = left, TargetRight = right };
                voice.Snap();
                _spatial[source.Id] = (fp, voice);
                _mixer.AddMixerInput(voice);
            }
            else { live.Voice.TargetLeft = left; live.Voice.TargetRight = right; }
        }
    }

    public void StopSpatial()
    {
        foreach (string id in _spatial.Keys.ToList()) Remove(id);
    }

    private void Remove(string id)
    {
        if (_spatial.Remove(id, out var live)) _mixer.RemoveMixerInput(live.Voice);
    }

    // ----- game-data sound events (Media registry) -----

    /// <summary>Same 3D law, fed by sound-event instances: each event's clips are held decoded
    /// and played through its plan.</summary>
    public void UpdateGameSpatial(GameSounds sounds, IReadOnlyList<GameSource> sources,
        Vector3 listener, Vector3 listenerRight)
    {
        var wanted = sources
            .Select(s => (s, dist: Vector3.Distance(s.Position, listener)))
            .Where(x => x.dist <= x.s.MaxDistance + (_gameSpatial.ContainsKey(x.s.Id) ? 4 : 0))
            .OrderBy(x => x.dist / Math.Max(1f, x.s.MaxDistance)).Take(MaxGameSources)
            .Select(x => x.s)
            .ToDictionary(s => s.Id, StringComparer.Ordinal);
        // An id whose event changed is stopped here and rebuilt below.
        foreach (string gone in _gameSpatial.Keys
            .Where(id => !wanted.TryGetValue(id, out var s) || s.Event != _gameSpatial[id].Event).ToList())
        { _gameSpatial[gone].Stop(); _gameSpatial.Remove(gone); }
        if (wanted.Count == 0 || !Start()) return;
        foreach (var source in wanted.Values)
        {
            var (left, right, volume) = Open77Audio.Spatial(source.Position, listener, listenerRight,
                1f, Math.Min(1f, source.MaxDistance * .1f), source.MaxDistance);
            if (_gameSpatial.TryGetValue(source.Id, out var play))
            { play.Left = left; play.Right = right; play.Apply(); continue; }
            play = new EventPlayback(this, sounds, source.Event, false)
            { Left = left, Right = right, Repeat = true };
            if (play.Begin()) _gameSpatial[source.Id] = play;
        }
    }

    public void StopGameSpatial()
    {
        foreach (var p in _gameSpatial.Values) p.Stop();
        _gameSpatial.Clear();
        foreach (var p in _oneShots) p.Stop();
        _oneShots.Clear();
    }

    private readonly List<EventPlayback> _oneShots = [];

    public int OneShotVoices => _oneShots.Count(p => !p.Finished);

    /// <summary>Sim-driven one-shots (hits, break-ups, pickups) at world positions, 3D through the
    /// same engine law — fire-and-forget, a few at a time so a pile of hits doesn't bury the band.</summary>
    public void PlayAt(GameSounds sounds, string eventName, Vector3 position, Vector3 listener,
        Vector3 listenerRight, float maxDistance)
    {
        // Finished one-shots are pruned first so they don't count against the cap.
        _oneShots.RemoveAll(p => p.Finished);
        // At most 8 one-shots at once. Extra ones are dropped, not queued.
        if (_oneShots.Count >= 8) return;
        var (left, right, volume) = Open77Audio.Spatial(position, listener, listenerRight,
            1f, Math.Min(2f, maxDistance * .1f), maxDistance);
        // Too far down the falloff: never play.
        if (volume <= .002f || !Start()) return;
        var play = new EventPlayback(this, sounds, eventName, false) { Left = left, Right = right, Once = true };
        if (play.Begin()) _oneShots.Add(play);
    }

    /// <summary>The sim's clock: the engine loops each running instance's recipe on its own pause
    /// clock, the studio's playbacks likewise — every frame while running.</summary>
    public void Tick()
    {
        _previewEvent?.Continue();
        foreach (var p in _gameSpatial.Values) p.Continue();
        if (_oneShots.Count > 0)
            _oneShots.RemoveAll(p => { if (!p.Finished) return false; p.Stop(); return true; });
    }

    /// <summary>One decoded file. Cached by path + size + mtime, evicted past a byte budget —
    /// mounted game data's sound must not sit in memory for the session.</summary>
    private Task<Clip?> FileClip(string path)
    {
        var file = new FileInfo(path);
        // Length and write time in the key make an edited file decode afresh. A missing file keys
        // as 0|0.
        string key = $"{file.FullName}|{(file.Exists ? file.Length : 0)}|{(file.Exists ? file.LastWriteTimeUtc.Ticks : 0)}";
        return Cached(key, () => DecodeFile(path));
    }

    private Task<Clip?> GameClip(GameSounds sounds, uint media, bool stereo) =>
        Cached($"game:{media}:{(stereo ? 2 : 1)}", () =>
        {
            // Exceptions outside this list fault the task. The voice then finishes without sound.
            try
            {
                var pcm = sounds.Decode(media, 300);
                // Previews keep stereo. 3D voices are mono because each ear gets its own gain.
                pcm = stereo ? pcm.ToStereo() : pcm.ToMono();
                return new Clip(Resample(pcm.Samples, pcm.Channels, pcm.Rate), pcm.Channels);
            }
            catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException
                                          or ArgumentException or DllNotFoundException or InvalidOperationException)
            {
                Error = Loc.F("Game sound {0}: {1}", media, e.Message); return null;
            }
        });

    private Task<Clip?> Cached(string key, Func<Clip?> decode)
    {
        if (_clips.Count > 0)
        {
            // Counted as 4 bytes per float, from finished decodes only. Past the 384 MiB budget
            // every other entry is dropped, running ones included. Voices still hold their own
            // tasks, and a later request decodes again.
            long held = _clips.Values.Where(t => t.IsCompletedSuccessfully).Sum(t => (t.Result?.Samples.Length ?? 0) * 4L);
            if (held > CacheBudget)
                foreach (string stale in _clips.Keys.Where(k => k != key).ToList())
                    _clips.TryRemove(stale, out _);
        }
        // The task is cached rather than the clip, so a voice can start before its decode ends and
        // finish silently if the decode fails.
        return _clips.GetOrAdd(key, _ => Task.Run(decode));
    }

    /// <summary>Decode any supported format to 48 kHz mono (the decoder shared with the OGG
    /// container — CustomSounds.cs), materialized without a bufferedwav-sized cap.</summary>
    private Clip? DecodeFile(string path)
    {
        try
        {
            using var reader = AudioFiles.Open(path);
            var mono = AudioFiles.Mono(reader, Rate);
            // The starting capacity is the file length plus one second: 10 s gives 528,000
            // samples.
            const double maxSamples = int.MaxValue / 2; // below List<T>'s backing-array ceiling
            var samples = new List<float>((int)Math.Min(maxSamples, reader.TotalTime.TotalSeconds * Rate + Rate));
            var chunk = new float[Rate];
            int n;
            while ((n = mono.Read(chunk, 0, chunk.Length)) > 0) samples.AddRange(chunk.AsSpan(0, n));
            return new Clip(samples.ToArray(), 1);
        }
        catch (Exception e) { Error = Path.GetFileName(path) + ": " + e.Message; return null; }
    }

    private static float[] Resample(float[] samples, int channels, int rate)
    {
        // Already 48 kHz, an unknown rate or no samples: the same array comes back.
        if (rate == Rate || rate <= 0 || samples.Length == 0) return samples;
        int frames = samples.Length / channels;
        // For example, 44,100 frames at 44.1 kHz become 48,000 frames, read back at steps of
        // 0.91875.
        int outputFrames = (int)(frames * (long)Rate / rate);
        var result = new float[outputFrames * channels];
        double step = rate / (double)Rate;
        for (int i = 0; i < outputFrames; i++)
        {
            double src = i * step;
            // Linear interpolation between neighbouring frames. The last frame is clamped so the
            // final step stays in range.
            int a = Math.Min((int)src, frames - 1), b = Math.Min(a + 1, frames - 1);
            float t = (float)(src - a);
            for (int ch = 0; ch < channels; ch++)
                result[i * channels + ch] = samples[a * channels + ch] + (samples[b * channels + ch] - samples[a * channels + ch]) * t;
        }
        return result;
    }

    private bool Start()
    {
        if (_disposed) return false;
        if (_silent)
        {
            _pump ??= Task.Run(Pump);
            return true;
        }
        _output ??= Task.Run<WasapiOut?>(() =>
        {
            try
            {
                var output = new WasapiOut(AudioClientShareMode.Shared, true, 80);
                output.Init(_mixer);
                output.Play();
                return output;
            }
            catch (Exception e) { Error = Loc.F("No audio output: {0}", e.Message); return null; }
        });
        // True while the device is still opening, so voices can join the mixer early. False only
        // once opening has failed. The failed task is kept, so the device is never retried.
        return !_output.IsCompleted || _output.Result is not null;
    }

    private async Task Pump()
    {
        // 1200 × 2 × 4 = 9600 floats, which is 4800 stereo frames or 100 ms at 48 kHz. Each pass
        // pulls about as much audio as the delay lasts, so the voices advance in roughly real time
        // with no device.
        var buffer = new float[1200 * 2 * 4];
        while (!_disposed) { _mixer.Read(buffer, 0, buffer.Length); await Task.Delay(100); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopPreview();
        StopSpatial();
        StopGameSpatial();
        // Waits for the device to finish opening before disposing it. Errors during disposal are
        // ignored.
        _output?.ContinueWith(t => { try { t.Result?.Dispose(); } catch { } }, TaskScheduler.Default);
    }

    public sealed record Source(string Id, string Path, Vector3 Position, SoundSettings Settings, float MaxDistance);
    public sealed record GameSource(string Id, string Event, Vector3 Position, float MaxDistance);
    private sealed record Clip(float[] Samples, int Channels);

    /// <summary>A game-sound event in the mixer: one voice per clip of the event's plan. Looping
    /// plans keep their voices running; repeated one-shots replay with a fresh plan after a random
    /// pause. No plan → the event plays nothing.</summary>
    private sealed class EventPlayback
    {
        private readonly StudioAudio _audio;
        private readonly GameSounds _sounds;
        private readonly bool _stereo;
        private readonly List<Voice> _voices = [];
        private bool _loop, _rerolls, _stopped;
        public float Left, Right;

        public EventPlayback(StudioAudio audio, GameSounds sounds, string eventName, bool stereo)
        { _audio = audio; _sounds = sounds; _stereo = stereo; Event = eventName; }

        public string Event { get; }
        public bool Repeat { get; init; }
        /// <summary>Play once and stop.</summary>
        public bool Once { get; init; }
        /// <summary>
        /// A repeating or looping playback never reports finished until Stop.
        /// </summary>
        public bool Finished => _stopped || (!Continuing && _voices.TrueForAll(v => v.Finished));
        /// <summary>A looping voice runs until stopped — only the ends restart clips.</summary>
        private bool Continuing => !Once && (_loop || Repeat);
        public double Seconds => _voices.Count > 0 ? _voices[0].Seconds : 0;

        /// <returns>False → no playable clip.</returns>
        public bool Begin(float delay = 0)
        {
            var plan = _sounds.Plan(Event, Random.Shared);
            if (plan is null) return false;
            _loop = plan.Loop;
            _rerolls = plan.Rerolls;
            // Voices loop only when the plan loops and either doesn't reroll or has a looping
            // clip. Otherwise they play once and Continue draws a new plan.
            bool looping = !Once && plan.Loop
                           && (!plan.Rerolls || plan.Clips.Any(c => c.Loop));
            foreach (var clip in plan.Clips)
            {
                var voice = new Voice(_audio.GameClip(_sounds, clip.Media, _stereo), SoundPlayback.Continuous,
                    0, 0, once: !looping, (float)clip.PlayAt + delay)
                {
                    Gain = clip.Gain,
                    TrimStart = (int)(clip.TrimStart * StudioAudio.Rate),
                    TrimEnd = (int)(clip.TrimEnd * StudioAudio.Rate),
                };
                voice.TargetLeft = Left * voice.Gain;
                voice.TargetRight = Right * voice.Gain;
                voice.Snap();
                _voices.Add(voice);
                _audio._mixer.AddMixerInput(voice);
            }
            return _voices.Count > 0;
        }

        public void Apply()
        {
            foreach (var v in _voices)
            {
                v.TargetLeft = Left * v.Gain;
                v.TargetRight = Right * v.Gain;
            }
        }

        public void Continue()
        {
            // The replay happens only after every voice has finished. A stopped playback never
            // restarts.
            if (_stopped || !Continuing || _voices.Count == 0 || !_voices.TrueForAll(v => v.Finished)) return;
            foreach (var v in _voices) _audio._mixer.RemoveMixerInput(v);
            _voices.Clear();
            // Looping plans restart at once. Others wait 1.5 to 5.5 s. A plan that no longer plays
            // ends the playback.
            if (!Begin(_loop ? 0 : 1.5f + Random.Shared.NextSingle() * 4f)) _stopped = true;
        }

        public void Stop()
        {
            _stopped = true;
            foreach (var v in _voices) _audio._mixer.RemoveMixerInput(v);
            _voices.Clear();
        }
    }

    /// <summary>
    /// One sound: a clip on the studio audio thread — after an optional pre-delay, played once or
    /// looped with a random pause per cycle — scaled per ear by gains eased toward their targets.
    /// </summary>
    private sealed class Voice(Task<Clip?> load, SoundPlayback playback, float pauseMin, float pauseMax,
        bool once, float startDelay) : ISampleProvider
    {
        private float[]? _clip;
        private int _channels = 1;
        private int _position;
        private int _end;
        /// <summary>
        /// Seconds to frames: 0.5 s gives 24,000 silent frames.
        /// </summary>
        private int _silence = (int)(startDelay * Rate);
        private float _left, _right;
        public volatile float TargetLeft, TargetRight;
        public volatile bool Finished;
        public float Gain = 1f;
        public int TrimStart, TrimEnd;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);
        /// <summary>Length in seconds once held (0 while still loading).</summary>
        public double Seconds => _clip is null ? 0 : (_end - TrimStart) / (double)Rate;

        /// <summary>Land on the targets now — flat voices (previews) aren't carried from silence.</summary>
        public void Snap() { _left = TargetLeft; _right = TargetRight; }

        public int Read(float[] buffer, int offset, int count)
        {
            if (Finished) return 0;
            if (_clip is null)
            {
                if (load.IsCompletedSuccessfully && load.Result is { } clip)
                {
                    _clip = clip.Samples;
                    _channels = clip.Channels;
                    int frames = clip.Samples.Length / clip.Channels;
                    // TrimEnd counts back from the end: 100,000 frames with TrimEnd 4800 end at
                    // 95,200.
                    _end = Math.Max(0, frames - Math.Max(0, TrimEnd));
                    _position = Math.Clamp(TrimStart, 0, _end);
                }
                else if (load.IsCompleted) { Finished = true; return 0; } // bad file → skip silently
                else { Array.Clear(buffer, offset, count); return count; } // still loading
            }
            // Count is in floats and output is always stereo, so frames are half of it.
            int frames1 = count / 2;
            float left = TargetLeft, right = TargetRight;
            bool stereo = _channels == 2;
            for (int f = 0; f < frames1; f++)
            {
                // One-pole easing at 0.001 per frame gives a time constant of about 1000 frames,
                // roughly 21 ms at 48 kHz. Gain changes glide instead of clicking.
                _left += (left - _left) * .001f;
                _right += (right - _right) * .001f;
                float l = 0, r = 0;
                if (_silence > 0) _silence--; // pre-delay or pause between cycles
                else
                {
                    bool paused = false;
                    if (_position >= _end)
                    {
                        // A short read makes the mixer drop this input. An empty trimmed range
                        // also ends here, so a looping voice can't spin on zero frames.
                        if (once || _end <= TrimStart) { Finished = true; return f * 2; }
                        _position = Math.Clamp(TrimStart, 0, _end);
                        if (playback == SoundPlayback.Play)
                        {
                            // Pause measured in frames: 2 to 6 s gives 96,000 to 288,000. The
                            // frame that starts it is silent.
                            _silence = (int)((pauseMin + Random.Shared.NextSingle() * (pauseMax - pauseMin)) * Rate);
                            paused = true;
                        }
                    }
                    if (!paused)
                    {
                        if (stereo) { l = _clip[2 * _position]; r = _clip[2 * _position + 1]; }
                        else l = r = _clip[_position];
                        _position++;
                    }
                }
                buffer[offset + 2 * f] = l * _left;
                buffer[offset + 2 * f + 1] = r * _right;
            }
            return count;
        }
    }
}
