using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Text.Json;
using WolvenKit.Common.FNV1A;
using WolvenKit.Common.Services;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats.GameAudio;

/// <summary>
/// The game's sound events, read from its audio archives.
///
/// The banks hold the event hierarchy, the .opusinfo index locates each packed sound,
/// and .opuspak holds its frames. Planning an event resolves the hierarchy into a
/// single playable take.
/// </summary>
public sealed class GameSounds : IDisposable
{
    public const string MetadataPath = @"base\sound\metadata\cooked_metadata.audio_metadata";

    private List<(string Name, RedBaseClass Chunk)>? _metadata;

    /// <summary>What the game says about its own sounds (audio_metadata).</summary>
    public IReadOnlyList<(string Name, RedBaseClass Chunk)> Metadata()
    {
        if (_metadata != null)
            return _metadata;
        var metadata = new List<(string Name, RedBaseClass Chunk)>();
        if (Read(MetadataPath) is { } bytes)
        {
            using var mem = new MemoryStream(bytes);
            using var reader = new CR2WReader(mem);
            if (reader.ReadFile(out var file, true) == EFileReadErrorCodes.NoError
                && file?.RootChunk is { } root
                && root.GetType().GetProperty("Entries")?.GetValue(root) is System.Collections.IEnumerable entries)
            {
                foreach (object? e in entries)
                {
                    // An entry is either a wrapper with a Chunk property or a chunk itself. Name
                    // is read by reflection and becomes empty when it is absent.
                    if ((e?.GetType().GetProperty("Chunk")?.GetValue(e) as RedBaseClass ?? e as RedBaseClass) is { } chunk)
                        metadata.Add((chunk.GetType().GetProperty("Name")?.GetValue(chunk)?.ToString() ?? "", chunk));
                }
            }
        }
        // The result is cached, even when empty, so the file is parsed at most once.
        return _metadata = metadata;
    }

    private const string Folder = @"base\sound\soundbanks\";
    /// <summary>What reading the game's banks reported.</summary>
    public IReadOnlyList<string> Diagnostics => _hierarchy.Diagnostics;
    public int BankCount => _hierarchy.Banks;

    private readonly List<Archive> _archives = [];
    private readonly Dictionary<ulong, FileEntry> _entries = [];
    private readonly Dictionary<Archive, MemoryMappedFile> _mappings = [];
    private readonly WwiseHierarchy _hierarchy = new();
    private readonly Dictionary<string, GameSoundEvent> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<uint, int> _opus = [];
    /// <summary>Which nodes hold sound beneath them, measured once per node.</summary>
    private readonly Dictionary<uint, bool> _sounds = [];
    private byte[] _opusInfo = [];
    private int _opusCount;
    private readonly List<string> _bankPaths = [];
    private readonly List<string> _loadedBanks = [];

    /// <summary>Every sound event in the game, in the game's own order.</summary>
    public IReadOnlyList<GameSoundEvent> Events { get; private set; } = [];

    private GameSounds() { }

    /// <summary>The two archives the sounds live in, in read order.</summary>
    /// <remarks>
    /// An entry found in an earlier archive wins over the same entry in a later one.
    /// </remarks>
    public static string[] ArchivePaths(string gameDirectory) =>
    [
        Path.Combine(gameDirectory, "archive", "pc", "content", "audio_1_general.archive"),
        Path.Combine(gameDirectory, "archive", "pc", "content", "audio_2_soundbanks.archive"),
    ];

    /// <summary>Whether the game's sound banks are installed.</summary>
    public static bool Installed(string gameDirectory) => ArchivePaths(gameDirectory).All(File.Exists);

    /// <summary>Opens the sound banks of an installed game.</summary>
    public static GameSounds Open(string gameDirectory, IProgress<string>? progress = null, System.Threading.CancellationToken cancellation = default)
    {
        var sounds = new GameSounds();
        try
        {
            // Oodle must be loaded before the archives are read.
            OodleBootstrap.LoadFromGame(gameDirectory);

            var hash = new HashService(false);
            foreach (var path in ArchivePaths(gameDirectory))
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException($"The game's audio archive is missing: {Path.GetFileName(path)}", path);

                cancellation.ThrowIfCancellationRequested();
                var code = new ArchiveReader().ReadArchive(path, hash, out var archive);
                if (code != EFileReadErrorCodes.NoError)
                {
                    archive?.Dispose();
                    throw new InvalidDataException($"Archive read failed: {path}: {code}");
                }

                sounds._archives.Add(archive!);
                // Archives are read in order and TryAdd keeps the first entry, so the earlier
                // archive wins.
                foreach (FileEntry entry in archive!.Files.Values.OfType<FileEntry>())
                    sounds._entries.TryAdd(entry.Key, entry);
            }

            progress?.Report("Reading the game's sound events...");
            // Events must be read first: they supply the bank list that ReadBanks uses.
            sounds.ReadEvents();
            sounds.ReadOpusIndex();

            progress?.Report("Reading the game's sound banks...");
            sounds.ReadBanks(cancellation);
            // Counting needs both the Opus index and the linked hierarchy, so it runs last.
            sounds.CountVariations();
            return sounds;
        }
        catch
        {
            // A failure at any step disposes whatever mappings and archives were already opened.
            sounds.Dispose();
            throw;
        }
    }

    /// <summary>Resource keys are FNV-1a 64 of the depot path, case-insensitive.</summary>
    private static ulong Key(string depotPath) => FNV1A64HashAlgorithm.HashString(depotPath.ToLowerInvariant());

    private bool Has(string depotPath) => _entries.ContainsKey(Key(depotPath));

    /// <summary>The entry's raw bytes — exactly Size of them — through a shared mapping.</summary>
    private byte[]? Read(string depotPath)
    {
        if (!_entries.TryGetValue(Key(depotPath), out FileEntry? entry))
            return null;
        var archive = (Archive)entry.Archive;
        MemoryMappedFile mapping;
        lock (_mappings)
        {
            // One mapping per archive is created lazily and shared across reads. The lock lets
            // several threads call Read at once.
            if (!_mappings.TryGetValue(archive, out mapping!))
            {
                var stream = new FileStream(archive.ArchiveAbsolutePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, 1, FileOptions.RandomAccess);
                // The file stream is handed to the mapping (leaveOpen false), so disposing the
                // mapping closes it.
                _mappings[archive] = mapping = MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.Read,
                    HandleInheritability.None, false);
            }
        }
        // Allocates exactly Size bytes; checked makes a size over int.MaxValue throw rather than
        // wrap.
        using var mem = new MemoryStream(checked((int)entry.Size));
        archive.CopyFileToStream(mem, entry.Key, false, mapping);
        return mem.ToArray();
    }

    private void ReadEvents()
    {
        byte[] bytes = Read(@"base\sound\event\eventsmetadata.json")
            ?? throw new InvalidDataException("The game's sound event list is missing.");
        using var mem = new MemoryStream(bytes);
        using var reader = new CR2WReader(mem);
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError
            || file?.RootChunk is not JsonResource json
            || json.Root?.Chunk is not audioAudioEventArray array)
            throw new InvalidDataException("The game's sound event list could not be read.");

        var events = new List<GameSoundEvent>(array.Events.Count);
        foreach (audioAudioEventMetadataArrayElement e in array.Events)
        {
            string name = e.RedId.ToString();
            // Events with no name or named "None" cannot be looked up by name, so they are
            // skipped.
            if (string.IsNullOrEmpty(name) || name == "None")
                continue;
            GameSoundEvent ev = new(
                name,
                (uint)e.WwiseId,
                e.MinDuration, e.MaxDuration, e.MaxAttenuation, e.IsLooping,
                [.. e.Tags.Select(t => t.ToString() ?? "").Where(t => t.Length > 0)]);
            // Event names are case-insensitive, and the first event with a given name wins. Later
            // duplicates are dropped from both the map and the list.
            if (_byName.TryAdd(name, ev))
                events.Add(ev);
        }
        Events = events;

        // Which banks a game boots with, in the order the game itself loads them.
        if (Read(@"base\sound\event\soundbanks.json") is { } boot)
        {
            using var doc = JsonDocument.Parse(boot);
            foreach (JsonElement bank in doc.RootElement.EnumerateArray())
                if (bank.TryGetProperty("ResourcePath", out JsonElement resource)
                    && resource.GetString() is { Length: > 0 } path)
                    _bankPaths.Add(path);
        }
        // The banks every game starts with, whatever its boot list adds.
        foreach (string bank in new[] { @"base\sound\soundbanks\sfx_container.bnk",
                                        @"base\sound\soundbanks\init.bnk",
                                        @"base\sound\no_spatial\init.bnk" })
            if (!_bankPaths.Contains(bank, StringComparer.OrdinalIgnoreCase))
                _bankPaths.Add(bank);
    }

    private void ReadOpusIndex()
    {
        byte[]? info = Read(@"base\sound\soundbanks\sfx_container.opusinfo");
        if (info is null || info.Length <= 20 || info[0] != 'S' || info[1] != 'N' || info[2] != 'D')
            return;
        int count = BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(12));
        // The check is made in long arithmetic so that a large count cannot overflow. It only
        // covers the header and the ID table; Decode reads the later tables for any index the ID
        // table yields.
        if (count <= 0 || 20L + count * 20L > info.Length)
            return;
        _opusInfo = info;
        _opusCount = count;
        for (int i = 0; i < count; i++)
            _opus.TryAdd(BinaryPrimitives.ReadUInt32LittleEndian(info.AsSpan(20 + 4 * i)), i);
    }

    /// <summary>Reads every bank's own hierarchy into one tree, then links the reachable
    /// events to the sounds they play.</summary>
    private void ReadBanks(System.Threading.CancellationToken cancellation)
    {
        foreach (string path in _bankPaths)
        {
            cancellation.ThrowIfCancellationRequested();
            // Banks missing from the archives are skipped. Only the ones that are read go into the
            // loaded-bank list, whose positions the embedded-media slices refer to.
            if (Read(path) is { } bank)
            {
                _hierarchy.Add(Path.GetFileName(path), bank);
                _loadedBanks.Add(path);
            }
        }
        // Linking runs once, after every bank is added, so cross-bank references can resolve.
        _hierarchy.Link();
    }

    /// <summary>How many distinct takes each event can come out as.</summary>
    /// <remarks>
    /// The takes are counted once when the sounds are opened, so the count is a lookup afterwards.
    /// </remarks>
    private void CountVariations()
    {
        var counted = new List<GameSoundEvent>(Events.Count);
        var media = new HashSet<uint>();
        foreach (GameSoundEvent ev in Events)
        {
            media.Clear();
            foreach (uint target in Targets(ev))
                Leaves(target, media, 0);
            // Variations is the number of distinct playable media reachable from the event's play
            // actions, not the number of possible combinations.
            GameSoundEvent v = ev with { Variations = media.Count };
            counted.Add(v);
            // The by-name map is overwritten so Find returns the counted records as well.
            _byName[ev.Name] = v;
        }
        Events = counted;
    }

    private IEnumerable<uint> Targets(GameSoundEvent e)
    {
        if (!_hierarchy.Events.TryGetValue(e.Id, out uint[]? actions))
            yield break;
        foreach (uint id in actions)
            if (_hierarchy.Actions.TryGetValue(id, out WwiseAction a) && a.Plays)
                yield return a.Target;
    }

    private void Leaves(uint id, HashSet<uint> media, int depth)
    {
        // The depth cap also ends the recursion on cycles. Media IDs collect in a set, so media
        // shared between branches are counted once.
        if (depth > 32 || !_hierarchy.Nodes.TryGetValue(id, out WwiseNode? node))
            return;
        foreach (WwiseSource source in node.Sources)
            if (source.IsMedia && HasMedia(source.Media))
                media.Add(source.Media);
        foreach (uint child in node.Children)
            Leaves(child, media, depth + 1);
    }

    /// <summary>Whether a sound is in the game's audio.</summary>
    public bool HasMedia(uint media) => _opus.ContainsKey(media) || _hierarchy.Embedded.ContainsKey(media) || Has($"{Folder}media\\{media}.wem");

    /// <summary>The size in bytes of a game sound's media, where <see cref="Decode"/> reads it: its frames in an Opus
    /// pack, its media file, or its slice of a bank; 0 when the audio does not hold it.</summary>
    public long MediaSize(uint media)
    {
        if (_opus.TryGetValue(media, out int index))
        {
            // The frames run from skip to end, read from the index's tables as Decode reads them.
            ReadOnlySpan<byte> info = _opusInfo;
            return BinaryPrimitives.ReadInt32LittleEndian(info.Slice(20 + 12 * _opusCount + 4 * index))
                - BinaryPrimitives.ReadUInt16LittleEndian(info.Slice(20 + 10 * _opusCount + 2 * index));
        }
        if (_entries.TryGetValue(Key($"{Folder}media\\{media}.wem"), out FileEntry? entry))
            return entry.Size;
        return _hierarchy.Embedded.TryGetValue(media, out var slice) ? slice.Size : 0;
    }

    /// <summary>A sound event by its Wwise event name.</summary>
    public GameSoundEvent? Find(string name) => _byName.GetValueOrDefault(name);

    /// <summary>The events a name stands for: the one called exactly that, else every event whose
    /// name holds it (case aside).</summary>
    public IReadOnlyList<GameSoundEvent> Lookup(string name) =>
        Find(name) is { } exact ? [exact] : [.. Events.Where(e => e.Name.Contains(name, StringComparison.OrdinalIgnoreCase))];

    /// <summary>Up to <paramref name="limit"/> events whose name holds every word of the query.</summary>
    public IEnumerable<GameSoundEvent> Search(string query, int limit)
    {
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return Events.Where(e => words.All(w => e.Name.Contains(w, StringComparison.OrdinalIgnoreCase))).Take(limit);
    }

    /// <summary>The events that play a recording.</summary>
    public IEnumerable<GameSoundEvent> Playable() => Events.Where(e => e.Playable);

    public IEnumerable<GameSoundEvent> Looping() => Events.Where(e => e.Looping);

    public int PlayableCount => Events.Count(e => e.Playable);

    /// <summary>What was read, in a line: how many events, how many play, from how many banks.</summary>
    public string Note => $"{Events.Count} sound events, {PlayableCount} playable, from {BankCount} banks"
        + (Diagnostics.Count > 0 ? $"; {Diagnostics.Count} bank problems" : "");

    /// <summary>Plans one play of a sound event: which media to play, each with its loudness.</summary>
    /// <remarks>
    /// The event's action is resolved down the hierarchy: a Switch by its default State,
    /// a Random container by one of its children drawn from <paramref name="random"/>,
    /// a Music Switch by its first sounding segment — down to the media.
    /// </remarks>
    public GameSoundPlan? Plan(string eventName, Random random)
    {
        GameSoundEvent? ev = Find(eventName);
        if (ev is null)
            return null;

        var clips = new List<GameSoundClip>();
        bool rerolls = false;
        foreach (uint target in Targets(ev))
        {
            // The volumes of the target's ancestors add up to its starting gain.
            float gain = 0f;
            // Walks up from the target's parent, not the target itself; Collect adds the target's
            // own volume, so counting it here would count it twice. Stops after 32 hops or at a
            // parent of 0.
            for (uint up = _hierarchy.Nodes.GetValueOrDefault(target)?.Parent ?? 0, depth = 0;
                 depth < 32 && up != 0 && _hierarchy.Nodes.TryGetValue(up, out WwiseNode? hop);
                 up = hop.Parent, depth++)
                gain += hop.Volume;
            Collect(target, gain, clips, random, ref rerolls, 0);
        }
        return clips.Count == 0
            ? null
            : new GameSoundPlan(ev, [.. clips], ev.Looping || clips.Any(c => c.Loop), rerolls);
    }

    private void Collect(uint id, float volume, List<GameSoundClip> clips, Random random, ref bool rerolls, int depth)
    {
        // Depth is capped at 32 and the plan at 24 clips, so a cyclic or very wide hierarchy still
        // ends.
        if (depth > 32 || clips.Count >= 24 || !_hierarchy.Nodes.TryGetValue(id, out WwiseNode? node))
            return;
        volume += node.Volume;
        // Volumes are decibels; the sum is clamped to -48..12 dB before it becomes a linear gain.
        // For example, -6 dB gives 10^(-6/20), about 0.50, and 12 dB gives about 3.98.
        float linear = MathF.Pow(10f, Math.Clamp(volume, -48f, 12f) / 20f);
        switch (node.Kind)
        {
            case WwiseKind.Sound:
                // A loop count of zero loops for good.
                if (node.Sources is [{ } single] && single.IsMedia && HasMedia(single.Media))
                    clips.Add(new(single.Media, linear, 0, 0, 0, node.Loop == 0));
                break;
            case WwiseKind.MusicTrack:
                // A track plays the sources of its first sub-track; other sub-tracks
                // are a choice the game makes.
                WwiseSource[] playable = node.Sources.Where(s => s.IsMedia && HasMedia(s.Media)).ToArray();
                if (playable.Length > 0)
                {
                    // Only the lowest sub-track is played. Rerolls is set when other sub-tracks
                    // exist, so the plan is marked as one that could come out differently.
                    int sub = playable.Min(s => s.SubTrack);
                    rerolls |= playable.Any(s => s.SubTrack != sub);
                    foreach (WwiseSource s in playable.Where(s => s.SubTrack == sub))
                        clips.Add(new(s.Media, linear,
                            Math.Max(0, s.PlayAt + s.TrimStart),
                            Math.Max(0, s.TrimStart),
                            Math.Max(0, -s.TrimEnd), false));
                }
                break;
            case WwiseKind.Random or WwiseKind.MusicRandom:
                uint[] sounds = node.Children.Where(Sounds).ToArray();
                if (sounds.Length > 0)
                {
                    rerolls |= sounds.Length > 1;
                    // A sequence container always plays its first sounding child here. Only a
                    // random one draws from the given Random.
                    Collect(node.Sequence ? sounds[0] : sounds[random.Next(sounds.Length)],
                        volume, clips, random, ref rerolls, depth + 1);
                }
                break;
            case WwiseKind.Switch:
                (uint key, uint[]? chosen) = node.Switches.FirstOrDefault(s => s.Value == node.DefaultSwitch && s.Children.Any(Sounds));
                if (chosen is null)
                    (key, chosen) = node.Switches.FirstOrDefault(s => s.Children.Any(Sounds));
                // Rerolls is set whenever more than one branch could sound, even though this plan
                // always takes the same branch.
                rerolls |= node.Switches.Count(s => s.Children.Any(Sounds)) > 1;
                foreach (uint child in chosen ?? node.Children.Where(Sounds).Take(1).ToArray())
                    Collect(child, volume, clips, random, ref rerolls, depth + 1);
                break;
            case WwiseKind.MusicSwitch:
                // The first segment that sounds is the one played.
                uint[] segments = node.Children.Where(Sounds).ToArray();
                rerolls |= segments.Length > 1;
                if (segments.Length > 0)
                    Collect(segments[0], volume, clips, random, ref rerolls, depth + 1);
                break;
            default:
                foreach (uint child in node.Children)
                    Collect(child, volume, clips, random, ref rerolls, depth + 1);
                break;
        }
    }

    /// <summary>Whether a sound is somewhere beneath a node, measured once per node.</summary>
    private bool Sounds(uint id)
    {
        lock (_sounds)
        {
            if (_sounds.TryGetValue(id, out bool known))
                return known;
            var media = new HashSet<uint>();
            Leaves(id, media, 0);
            // Leaves recurses without its own lock. The lock keeps concurrent Plan calls from
            // racing on the cache.
            return _sounds[id] = media.Count > 0;
        }
    }

    /// <summary>Decodes one game sound, by media ID, to 32-bit float samples.</summary>
    /// <remarks>
    /// Sounds in the Opus packs are found through the index; others are read as loose
    /// media, or from the bank that holds them. At most maxSeconds are decoded.
    /// </remarks>
    public GamePcm Decode(uint media, double maxSeconds = 600)
    {
        if (_opus.TryGetValue(media, out int index))
        {
            ReadOnlySpan<byte> info = _opusInfo;
            int count = _opusCount;
            // The index is laid out as parallel tables after a 20-byte header: media IDs at 4
            // bytes each, then pack numbers at 2, offsets at 4, skips at 2 and ends at 4. With
            // count = 100, pack numbers start at 420, offsets at 620, skips at 1020 and ends at
            // 1220.
            int pack = BinaryPrimitives.ReadUInt16LittleEndian(info.Slice(20 + 4 * count + 2 * index));
            int offset = BinaryPrimitives.ReadInt32LittleEndian(info.Slice(20 + 6 * count + 4 * index));
            int skip = BinaryPrimitives.ReadUInt16LittleEndian(info.Slice(20 + 10 * count + 2 * index));
            int end = BinaryPrimitives.ReadInt32LittleEndian(info.Slice(20 + 12 * count + 4 * index));
            byte[] pak = Read($"{Folder}sfx_container_{pack}.opuspak")
                ?? throw new FileNotFoundException($"Sound pack {pack} is missing.");
            // End is measured from the entry's offset, and the frames start skip bytes in, so the
            // decoded span runs from offset + skip to offset + end.
            if (offset < 0 || skip < 0 || end <= skip || (long)offset + end > pak.Length)
                throw new InvalidDataException($"Sound {media} lies outside its pack.");
            return OggOpus.Decode(pak.AsMemory(offset + skip, end - skip), maxSeconds);
        }

        if (Read($"{Folder}media\\{media}.wem") is { } wem)
            return DecodeWem(wem, maxSeconds);

        // A media held inside a bank is read from that bank.
        if (_hierarchy.Embedded.TryGetValue(media, out var slice)
            && slice.Bank < _loadedBanks.Count
            && Read(_loadedBanks[slice.Bank]) is { } bank
            && slice.Offset >= 0 && (long)slice.Offset + slice.Size <= bank.Length)
            return DecodeWem(bank.AsSpan(slice.Offset, slice.Size).ToArray(), maxSeconds);

        throw new FileNotFoundException($"Sound {media} is not in the game's audio archives.");
    }

    /// <summary>A Wwise media file: RIFF header, fmt chunk, data chunk.</summary>
    public static GamePcm DecodeWem(byte[] wem, double maxSeconds = 600)
    {
        ReadOnlySpan<byte> r = wem;
        if (r.Length < 20 || r[0] != 'R' || r[1] != 'I' || r[2] != 'F')
            throw new InvalidDataException("Not a Wwise media file.");

        int codec = 0, ch = 0, rate = 0, bits = 16;
        int dataAt = -1, dataLen = 0;
        for (int at = 12; at + 8 <= r.Length;)
        {
            uint tag = BinaryPrimitives.ReadUInt32LittleEndian(r[at..]);
            int len = BinaryPrimitives.ReadInt32LittleEndian(r[(at + 4)..]);
            int body = at + 8;
            if (len < 0)
                break;
            if (tag == 0x20746D66 && body + 16 <= r.Length) // "fmt "
            {
                codec = BinaryPrimitives.ReadUInt16LittleEndian(r[body..]);
                ch = BinaryPrimitives.ReadUInt16LittleEndian(r[(body + 2)..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(r[(body + 4)..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(r[(body + 14)..]);
            }
            else if (tag == 0x61746164) // "data"
            {
                dataAt = body;
                // The data length is clamped to the bytes actually present.
                dataLen = Math.Min(len, r.Length - body);
                break;
            }
            // RIFF chunks are padded to an even length, so an odd length skips one more byte.
            at = body + len + (len & 1);
        }
        if (dataAt < 0 || ch < 1 || ch > 8 || rate <= 0)
            throw new InvalidDataException("Unreadable Wwise media header.");

        // Guards the multiplication against overflow for very large maxSeconds; maxSamples counts
        // frames per channel.
        long maxSamples = maxSeconds >= long.MaxValue / rate ? long.MaxValue : (long)(maxSeconds * rate);

        switch (codec)
        {
            case 0x0001: // PCM
            case 0xFFFE: // extensible
            {
                // Only 16-bit PCM is decoded here. A bits value of 0 is read as 16; any other
                // width falls through to the Opus check and then the unsupported error.
                if (bits != 16 && bits != 0)
                    break;
                // The frame count is rounded down to whole frames and capped by maxSamples. For
                // example, 2 channels and 1000 data bytes give 250 frames.
                int frames = (int)Math.Min(dataLen / (2 * ch), maxSamples);
                var pcm = new float[frames * ch];
                var span = r.Slice(dataAt, frames * ch * 2);
                for (int i = 0; i < pcm.Length; i++)
                    pcm[i] = BinaryPrimitives.ReadInt16LittleEndian(span[(2 * i)..]) / 32768f;
                return new GamePcm(pcm, ch, rate);
            }
            case 0xFFFF: // Ogg Vorbis (extensible, with a codebook reference)
            {
                if (!WolvenKit.Core.Wwise.Wem.TryConvert(wem, out byte[]? ogg) || ogg == null)
                    throw new InvalidDataException("Wwise Vorbis media could not be converted.");
                using var reader = new NVorbis.VorbisReader(new MemoryStream(ogg), true);
                // Capacity is capped at 2^28 floats so a bogus TotalSamples cannot force a huge
                // allocation.
                var floats = new List<float>((int)Math.Min(Math.Min(Math.Max(reader.TotalSamples, 0), maxSamples) * reader.Channels, 1 << 28));
                // Reads about one second of samples at a time.
                var chunk = new float[reader.SampleRate * reader.Channels];
                long remaining = maxSamples * reader.Channels;
                int read;
                while (remaining > 0 && (read = reader.ReadSamples(chunk, 0, (int)Math.Min(chunk.Length, remaining))) > 0)
                {
                    floats.AddRange(chunk.AsSpan(0, read));
                    remaining -= read;
                }
                return new GamePcm(floats.ToArray(), reader.Channels, reader.SampleRate);
            }
        }
        // Any other format may still carry an Ogg Opus stream as its data.
        if (OggOpus.IsOpus(r.Slice(dataAt, dataLen)))
            return OggOpus.Decode(wem.AsMemory(dataAt, dataLen), maxSeconds);
        throw new NotSupportedException($"Wwise media format 0x{codec:X4} is not decoded.");
    }

    public void Dispose()
    {
        lock (_mappings)
        {
            // Mappings are disposed before the archives that own the paths they map.
            foreach (MemoryMappedFile mapping in _mappings.Values)
                mapping.Dispose();
            _mappings.Clear();
        }
        foreach (Archive archive in _archives)
            archive.Dispose();
        _archives.Clear();
        _entries.Clear();
    }
}
