using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;
using LANVORIO.Export;
using LANVORIO.Formats.GameAudio;

namespace LANVORIO.Studio.Session;

/// <summary>The game's own sounds, resolved from its soundbanks (see
/// `LANVORIO.Formats.GameAudio.GameSounds`), and the sources heard around the
/// camera while listening.</summary>
internal sealed partial class StudioSession
{
    /// <summary>Reading the soundbanks takes a few seconds; it runs once, in
    /// the background, and later calls share its result.</summary>
    public Task<GameSounds?> GameSoundsAsync()
    {
        // Later calls get the same task, whatever it ended with, so the banks are read at most
        // once.
        if (_gameSounds is not null) return _gameSounds;
        // The directory is read on the calling thread, before the work moves to the background.
        string? game = Index?.GameDirectory;
        return _gameSounds = Task.Run(() =>
        {
            if (game is null) { GameSoundsError = Loc.T("Open a game installation first."); return null; }
            if (!GameSounds.Installed(game)) { GameSoundsError = Loc.T("The game's audio archives (audio_1_general, audio_2_soundbanks) are not installed."); return null; }
            try { return GameSounds.Open(game); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or DllNotFoundException)
            { GameSoundsError = Loc.F("The game's sounds could not be read: {0}", ex.Message); return null; }
        });
    }

    /// <summary>
    /// Null while loading, after a failure, or when the read found nothing.
    /// </summary>
    public GameSounds? GameSoundsReady => _gameSounds is { IsCompletedSuccessfully: true } task ? task.Result : null;
    public bool GameSoundsLoading => _gameSounds is { IsCompleted: false };

    /// <summary>The sources heard at the camera: the game's sound spots
    /// (without the ones deleted in the project) and placed elements'.
    /// Keyed by what is heard — a spot's game object id, or an element's
    /// own id — so playback survives the move.</summary>
    public IEnumerable<(string Id, string Event, Vector3 At, float Range)> SoundEmitters(Vector3 around, float range)
    {
        // Distances are compared squared; a range of 50 compares against 2500.
        float limit = range * range;
        // Edits applied within a sector (its spots): the game's own way of
        // recording a sound turned off or moved.
        ImmutableDictionary<string, PlacementEdit> modified = Document.Project.Changes.Modified;
        // A spot is heard only if it has a non-empty event, is not deleted by a project edit under
        // its object id, and is in range where that edit moved it.
        foreach (SectorSnapshot sector in Document.ResidentSectors.Values)
            foreach (SourcePlacement p in sector.Placements)
                if (p.Element is { Kind: ElementKind.Sound, SoundEvent: { Length: > 0 } @event }
                    && (!modified.TryGetValue(p.Source.ObjectId, out PlacementEdit? edit) || !edit.Deleted)
                    && (edit?.Transform ?? p.Transform).Position is var at
                    && Vector3.DistanceSquared(at, around) <= limit)
                    yield return (p.Source.ObjectId, p.Element.SoundEvent, at, p.Element.Radius);
        // Authored elements are checked only for kind, event and range.
        foreach (AuthoredElement element in Elements.Values)
            if (element.Properties is { Kind: ElementKind.Sound, SoundEvent: { Length: > 0 } @event }
                && Vector3.DistanceSquared(element.Transform.Position, around) <= limit)
                yield return (element.Id, element.Properties.SoundEvent!, element.Transform.Position, element.Properties.Radius);
    }

    /// <summary>An element stamped with a custom sound, ready to play:
    /// fifteen metres of range and two metres of minimum distance.</summary>
    public static ElementStamp SoundStamp(CustomSoundInfo info) => new(info.Name,
        new(ElementKind.CustomSound) { Radius = 15, Audio = new() { Sound = info.Id, MinDistance = 2 } });

    public int CustomSoundUses(string id) => Elements.Values.Count(e => e.Properties.Audio?.Sound == id);
    public int CustomSoundCount => Elements.Values.Count(e => e.Properties.Kind == ElementKind.CustomSound);

    /// <summary>Whether anything would change if this session were written
    /// to its project: custom sounds travel with such a session only in a
    /// source folder the game reads, so the menu keeps the choice then.</summary>
    public bool HasWorldChanges
    {
        get
        {
            ChangeSet changes = Document.Project.Changes;
            // Elements that are only sounds do not count as world changes.
            return changes.Modified.Count > 0 || changes.Added.Count > 0 || changes.Roads.Count > 0
                || changes.Collisions.Count > 0 || (changes.Traffic?.Count ?? 0) > 0
                || changes.Elements.Values.Any(e => e.Properties.Kind != ElementKind.CustomSound);
        }
    }

    /// <summary>The custom sounds the placed elements need, for export.</summary>
    public Open77SoundSet SoundsForOpen77() => Open77Sounds.Collect(Document.Project, CustomSounds);

    /// <summary>A sound element whose custom sound is gone from the library:
    /// saved anyway (the element exists whether or not it sounds), but
    /// flagged.</summary>
    public bool IsMissingSound(ElementProperties p) => p.Kind == ElementKind.CustomSound
        && (p.Audio is null || CustomSounds.Get(p.Audio.Sound) is null);
}
