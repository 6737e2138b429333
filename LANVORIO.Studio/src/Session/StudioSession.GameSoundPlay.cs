using LANVORIO.Formats.GameAudio;

namespace LANVORIO.Studio.Session;

/// <summary>Firing the game's own sound events where they are asked for, through the same hook the
/// effects' sounds take (<see cref="EffectSound"/>).</summary>
internal sealed partial class StudioSession
{
    /// <summary>The looping events fired so far: each keeps playing, so it is not fired again.</summary>
    private readonly HashSet<string> _gameSoundLoops = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The game's sound events once read; asking starts the read (see <see cref="GameSoundsAsync"/>).</summary>
    public GameSounds? GameSounds => GameSoundsAsync() is { IsCompletedSuccessfully: true } read ? read.Result : null;

    /// <summary>Fires a game sound event at the context's source: the event called exactly that, or
    /// the one whose name holds it. False, with the reason in Status, when none or several match,
    /// when it plays no recording, or when the listener is beyond its reach. Status then names what
    /// the game binds it to: <c>media.wem</c> for a recording, <c>#media</c> for a sound it makes.</summary>
    public bool PlayGameSound(string name, GameSoundContext context)
    {
        if (GameSounds is not { } sounds) { Status = GameSoundsError.Length > 0 ? GameSoundsError : Loc.T("The game's sounds are still being read."); return false; }
        var found = sounds.Lookup(name);
        if (found.Count != 1)
        {
            Status = found.Count == 0 ? Loc.F("No sound event is called {0}.", name) : Loc.F("{0} sound events hold {1}: give the whole name.", found.Count, name);
            return false;
        }
        var sound = found[0];
        if (sounds.Plan(sound.Name, Random.Shared) is not { Clips.Length: > 0 } plan) { Status = Loc.F("{0} plays no recording.", sound.Name); return false; }
        if (sound.MaxAttenuation > 0 && context.Distance > sound.MaxAttenuation)
        {
            Status = Loc.F("{0} is heard {1:0} m away at most; the listener is {2:0} m from it.", sound.Name, sound.MaxAttenuation, context.Distance);
            return false;
        }
        var bound = string.Join(", ", plan.Clips.Select(c => sounds.HasMedia(c.Media) ? $"{c.Media}.wem" : $"#{c.Media}"));
        // A looping event already going is left to play on; another would only lie over it.
        if (sound.Looping && !_gameSoundLoops.Add(sound.Name)) { Status = Loc.F("{0} is already looping: {1}", sound.Name, bound); return true; }
        EffectSound?.Invoke(sound.Name, context.Source);
        Status = Loc.F("{0} fired at {1:0} m: {2}", sound.Name, context.Distance, bound);
        return true;
    }

    /// <summary>Forgets the looping events fired, so each fires again when asked next.</summary>
    public void ClearTongueAudio() => _gameSoundLoops.Clear();
}
