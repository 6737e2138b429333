/*
 * Answers automation commands about the game's sounds, choosing the work by the op string and
 * returning anonymous objects for the caller to serialize. The first switch holds state, stop and
 * hear, which work before the sound catalog has loaded. Every other op first awaits the catalog
 * from the session and fails with the session's error text if it is missing. Play and stop both go
 * through the window's ListenGameEventAsync. Decode runs its work on a thread-pool thread, and any
 * op not matched by either switch throws ArgumentException.
 */
using System.Numerics;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Formats.GameAudio;
using LANVORIO.Render;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

internal sealed partial class Automation
{
    /// <summary>The game's sounds, put in every direction the game puts them: which ones there are,
    /// which recording each one plays and how the game would draw lots, what one sounds like, and
    /// what is sounding where in the world.</summary>
    private async Task<object?> GameSound(string op, JsonElement c, LANVORIO.Studio.Session.StudioSession s)
    {
            switch (op)
            {
                case "api.gamesounds.state":
                {
                    // State answers even while the catalog is missing or loading; available is
                    // true only once GameSoundsReady is set.
                    var (now, id, age, looping) = _window.GameAudioState();
                    return new
                    {
                        ready = true, available = s.GameSoundsReady != null, loading = s.GameSoundsLoading,
                        reason = s.GameSoundsError, now, age, looping, id,
                    };
                }
                case "api.gamesounds.stop":
                    // A null event name is how this file ends whatever is sounding; play uses the
                    // same call before replaying a sound.
                    await _window.ListenGameEventAsync(null, false, 1f);
                    return new { ready = true };
                case "api.gamesounds.hear":
                    // A missing "on" turns hearing on; GetBoolean throws if "on" is present but is
                    // not a JSON boolean.
                    _window.SetHearGameSounds(!c.TryGetProperty("on", out var on) || on.GetBoolean());
                    return new { ready = true };
            }

            // A null catalog becomes an InvalidOperationException that carries s.GameSoundsError
            // as its message.
            var sounds = await s.GameSoundsAsync()
                ?? throw new InvalidOperationException(s.GameSoundsError);

            switch (op)
            {
                case "api.gamesounds.search":
                {
                    var text = Str(c, "text") ?? "";
                    var tag = Str(c, "tag");
                    // Limit defaults to 60 and is clamped, so 1000 becomes 500 and 0 becomes 1.
                    var limit = c.TryGetProperty("limit", out var lim) ? Math.Clamp(lim.GetInt32(), 1, 500) : 60;
                    var all = c.TryGetProperty("unplayable", out var unplay) && unplay.GetBoolean();
                    // Each space-separated word must occur in the name or in some tag, ignoring
                    // case; empty text therefore matches every event. For example, "door wood"
                    // matches a name containing "door" with a tag containing "wood". Tag must
                    // equal a whole tag, and unplayable events are left out unless unplayable is
                    // true.
                    var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var found = sounds.Events
                        .Where(e => (all || e.Playable)
                            && words.All(w => e.Name.Contains(w, StringComparison.OrdinalIgnoreCase)
                                || e.Tags.Any(t => t.Contains(w, StringComparison.OrdinalIgnoreCase)))
                            && (tag == null || e.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase)))
                        .OrderBy(e => e.Name, StringComparer.Ordinal)
                        .ToList();
                    // Matches counts every hit, while names holds only the first limit of them.
                    return new
                    {
                        ready = true, matches = found.Count,
                        names = found.Take(limit).Select(GameSoundInfo).Cast<object?>().ToArray(),
                        more = found.Count > limit ? "More match: narrow the text, or raise limit." : null,
                    };
                }
                case "api.gamesounds.info":
                {
                    var named = GameEvent(sounds, c);
                    // The plan is drawn with Random.Shared, so repeated info calls can list
                    // different clips; a null plan gives null clips and rolls.
                    var plan = sounds.Plan(named.Name, Random.Shared);
                    return new
                    {
                        ready = true,
                        info = GameSoundInfo(named),
                        clips = plan?.Clips.Select(clip => new
                        {
                            media = clip.Media, gain = clip.Gain, playAt = clip.PlayAt, loop = clip.Loop,
                        }).ToArray(),
                        rolls = plan?.Rerolls,
                    };
                }
                case "api.gamesounds.play":
                {
                    var named = GameEvent(sounds, c);
                    if (!named.Playable) throw new InvalidOperationException(
                        $"{named.Name} plays no recording (it only stops or sets something).");
                    // One at a time: the same sound again ends the one sounding before playing it.
                    if (_window.GameAudioState().Now == named.Name)
                        await _window.ListenGameEventAsync(null, false, 1f);
                    // Volume is read only when it is a JSON number, clamped so 1.5 becomes 1; a
                    // string or a missing value gives 1.
                    var volume = c.TryGetProperty("volume", out var v) && v.ValueKind == JsonValueKind.Number
                        ? Math.Clamp(v.GetSingle(), 0f, 1f) : 1f;
                    await _window.ListenGameEventAsync(named.Name, false, volume);
                    return new
                    {
                        ready = true, info = GameSoundInfo(named),
                        note = named.Looping ? "It loops: api.gamesounds.stop ends it." : null,
                    };
                }
                case "api.gamesounds.emitters":
                {
                    // range: how far from where you are.
                    var range = !c.TryGetProperty("range", out var rng) ? 150f : Math.Clamp(rng.GetSingle(), 1f, 2000f);
                    // The camera eye is turned into game coordinates because distances below are
                    // measured against emitter positions.
                    var eye = Coordinates.ViewToGame(s.Camera.Eye);
                    var emitters = s.SoundEmitters(eye, range);
                    // Only the 200 nearest emitters are returned.
                    var heard = emitters.OrderBy(e => Vector3.Distance(eye, e.At)).Take(200);
                    return new
                    {
                        ready = true, emitters = heard.Select(e => new
                        {
                            name = e.Id,
                            sound = e.Event,
                            known = sounds.Events.Any(ev => ev.Name == e.Event),
                            at = new[] { e.At.X, e.At.Y, e.At.Z },
                            distance = Vector3.Distance(eye, e.At),
                            radius = e.Range,
                        }).ToArray(),
                    };
                }
                case "api.gamesounds.decode":
                {
                    var named = GameEvent(sounds, c);
                    // One plan is drawn, so the decoded clips reflect a single random draw.
                    var plan = sounds.Plan(named.Name, Random.Shared)
                        ?? throw new InvalidOperationException($"{named.Name} plays no recording.");
                    var scoreboard = await System.Threading.Tasks.Task.Run(() => plan.Clips.Select(clip =>
                    {
                        var pcm = sounds.Decode(clip.Media);
                        double sum = 0;
                        // The RMS sums squares in double and divides by at least 1, so an empty
                        // clip gives 0 instead of NaN; samples 0.5 and -0.5 give sqrt(0.5/2) =
                        // 0.5.
                        foreach (var sample in pcm.Samples) sum += sample * (double)sample;
                        return new
                        {
                            media = clip.Media, playAt = clip.PlayAt,
                            declaredBytes = sounds.MediaSize(clip.Media),
                            channels = pcm.Channels, rate = pcm.Rate,
                            decodedFrames = pcm.Frames,
                            rms = Math.Sqrt(sum / Math.Max(1, pcm.Samples.Length)),
                        };
                    }).ToArray());
                    return new { ready = true, info = GameSoundInfo(named), clips = scoreboard };
                }
                default:
                    throw new ArgumentException($"Unknown command {op}");
            }
    }
}
