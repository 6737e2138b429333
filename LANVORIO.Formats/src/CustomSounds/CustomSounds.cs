/*
 * Decides whether an audio file can join a library of custom sounds as it is, and when it cannot,
 * converts it to a mono stream that fits the Open77 limits held in Open77Audio. AudioFiles.Probe
 * reads the extension, length, rate, channels and file size, Open77Problem turns that probe into a
 * reason or null, and ConvertForOpen77 writes a WAV or MP3 at a given stem.
 * CustomSoundLibrary.Import chains these steps: it probes the file, asks for a problem, then
 * converts or copies into a ".partial" staging folder, writes sound.json and moves the folder into
 * place. The library caches its entries in a dictionary loaded lazily from disk under a lock, and
 * each import, rename, delete or reload bumps Revision and raises Changed.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using NAudio.Vorbis;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using LANVORIO.Core;

namespace LANVORIO.Formats.CustomSounds;

/// <summary>A sound's format, read before it is imported.</summary>
/// <param name="Duration">In seconds.</param>
/// <param name="PcmWav">True when the file is a 16-bit PCM WAV.</param>
public sealed record AudioProbe(
    string Extension, double Duration, int SampleRate, int Channels, long Bytes, bool PcmWav);

/// <summary>Given a sound's format, can Open77 play it, and what becomes of it if it cannot.</summary>
public static class AudioFiles
{
    /// <summary>Every format that can become a custom sound.</summary>
    public static readonly string[] Extensions = [".mp3", ".wav", ".ogg", ".flac", ".m4a", ".aac", ".wma"];

    /// <summary>True when the file's extension is one of <see cref="Extensions"/>.</summary>
    public static bool IsAudio(string path)
        => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>Opens a sound for reading: OGG through the Vorbis reader, everything else through Media Foundation.</summary>
    public static WaveStream Open(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".ogg" => new VorbisWaveReader(path),
        _ => new MediaFoundationReader(path),
    };

    /// <summary>Reads a sound's format. Throws InvalidDataException for files that cannot be read as audio.</summary>
    public static AudioProbe Probe(string path)
    {
        // Lowercased so that ".WAV" and ".wav" match the same branches here and in Open77Problem.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // The size on disk, not the decoded size, is what gets compared with MaxFileBytes later.
        var bytes = new FileInfo(path).Length;
        try
        {
            // WAV goes through WaveFileReader because only it exposes encoding and bit depth;
            // other formats report PcmWav false, which OverLimit checks only for ".wav".
            if (extension == ".wav")
            {
                using var wav = new WaveFileReader(path);
                var format = wav.WaveFormat;
                return new AudioProbe(
                    extension, wav.TotalTime.TotalSeconds, format.SampleRate, format.Channels, bytes,
                    format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16);
            }

            // Other formats are opened only for their length and decoded format, then disposed.
            using var reader = Open(path);
            return new AudioProbe(extension, reader.TotalTime.TotalSeconds, reader.WaveFormat.SampleRate,
                reader.WaveFormat.Channels, bytes, false);
        }
        catch (Exception error) when (error is FormatException or InvalidDataException or COMException or ArgumentException or InvalidOperationException)
        {
            // Only the listed exception kinds are rewrapped with the file name; any other kind
            // passes through unchanged.
            throw new InvalidDataException($"{Path.GetFileName(path)} could not be read as audio ({error.Message.Trim()}).", error);
        }
    }

    /// <summary>Why Open77 cannot play the sound as it is, or null when it can.</summary>
    public static string? Open77Problem(AudioProbe probe) => probe.Extension switch
    {
        ".mp3" or ".wav" => null,
        _ => $"{probe.Extension.TrimStart('.').ToUpperInvariant()} is not played by Open77 (MP3 and WAV are)",
    } ?? OverLimit(probe);

    /// <summary>
    /// Reached only for MP3 and WAV, because other extensions already produce a non-null reason
    /// before the ?? operator. The checks run in order, and only the first one that fails is
    /// reported.
    /// </summary>
    private static string? OverLimit(AudioProbe probe)
    {
        // A WAV that is not 16-bit PCM is reported first, so even a small one gets converted.
        if (probe.Extension == ".wav" && !probe.PcmWav)
            return "this WAV is not 16-bit PCM";
        if (probe.Bytes > Open77Audio.MaxFileBytes)
            return $"the file is {probe.Bytes / 1_048_576.0:0.#} MiB (16 MiB at most)";
        if (probe.Channels is < 1 or > 2)
            return $"{probe.Channels} channels (mono or stereo only)";
        if (probe.SampleRate is < Open77Audio.MinSampleRate or > Open77Audio.MaxSampleRate)
            return $"{probe.SampleRate} Hz (8 to 96 kHz)";
        if (probe.Duration > Open77Audio.MaxDuration)
            return $"{probe.Duration:0} s long (10 minutes at most)";
        // Estimates the decoded size, so a short but high-rate stereo clip can fail here even when
        // the file itself is small.
        return Open77Audio.PcmBytes(probe.Duration, probe.SampleRate, probe.Channels)
                   > Open77Audio.MaxPcmBytes
               ? "too long once decoded at this quality (32 MiB of sound per clip)" : null;
    }

    /// <summary>
    /// Converts a sound so Open77 can play it, returning the file to import: a mono 16-bit WAV at the
    /// highest rate up to the source's that fits Open77's limits, else a mono MP3, else a mono WAV at a
    /// lower rate.
    /// </summary>
    public static string ConvertForOpen77(string source, string destinationStem, IList<string> notes)
    {
        // The source is opened once just for its length and rate and is closed before each
        // conversion reopens it.
        double seconds;
        int sourceRate;
        using (var reader = Open(source))
        {
            seconds = reader.TotalTime.TotalSeconds;
            sourceRate = reader.WaveFormat.SampleRate;
        }

        // Empty and overlong clips are rejected before any file is written.
        if (seconds <= 0)
            throw new InvalidDataException($"{Path.GetFileName(source)} holds no sound.");
        if (seconds > Open77Audio.MaxDuration)
            throw new InvalidDataException(
                $"{Path.GetFileName(source)} lasts {seconds / 60:0.#} minutes: Open77 plays clips of 10 minutes at most.");

        var rates = new[] { 48_000, 44_100, 32_000, 22_050, 16_000, 11_025, 8_000 };
        // Picks the first rate not above the source's, with a floor of 8 kHz: 44.1 kHz gives
        // 44_100, 96 kHz gives 48_000, 24 kHz gives 22_050, and 6 kHz gives 8_000.
        var best = rates.FirstOrDefault(rate => rate <= Math.Max(sourceRate, 8_000), 8_000);

        // Both the written WAV, which is the mono 16-bit PCM size plus the 44-byte canonical
        // header, and its PCM payload must stay within Open77's limits.
        bool fits(int rate)
        {
            var bytes = Open77Audio.PcmBytes(seconds, rate, 1);
            return bytes + 44 <= Open77Audio.MaxFileBytes && bytes <= Open77Audio.MaxPcmBytes;
        }

        // A mono WAV at the best rate is used when it fits.
        if (fits(best))
            return convert(best, "");

        // Otherwise a mono MP3 is tried; when the encoder fails, a WAV at a lower rate follows.
        foreach (var rate in new[] { 44_100, 32_000 })
        {
            // The compressed file's size is not estimated; only the decoded PCM must fit. These
            // two rates are fixed and do not depend on the source rate.
            if (Open77Audio.PcmBytes(seconds, rate, 1) <= Open77Audio.MaxPcmBytes)
            {
                var compressed = destinationStem + ".mp3";
                try
                {
                    using (var reader = Open(source))
                    {
                        // Encodes at 160 kbps from 16-bit mono samples through Media Foundation.
                        MediaFoundationEncoder.EncodeToMp3(
                            new SampleToWaveProvider16(Mono(reader, rate)), compressed, 160_000);
                    }
                    notes.Add($"converted to mono MP3 ({rate / 1000.0:0.#} kHz)");
                    return compressed;
                }
                catch (Exception error) when (error is InvalidOperationException or COMException or ArgumentException)
                {
                    // Any partial MP3 is removed. The break means that an encoder failure at 44.1
                    // kHz skips the 32 kHz attempt and goes straight to the WAV fallback.
                    if (File.Exists(compressed)) File.Delete(compressed);
                    break;
                }
            }
        }

        // Because rates is ordered from high to low, this takes the highest rate below best that
        // fits. A note about reduced quality is added only below 22.05 kHz, and if no rate fits
        // the method throws.
        foreach (var rate in rates.Where(r => r < best && fits(r)))
            return convert(rate, rate < 22_050 ? ", reduced quality to fit Open77's 16 MiB" : "");
        throw new InvalidDataException(
            $"{Path.GetFileName(source)} is too long for Open77, even at reduced quality.");

        // Every path that returns adds exactly one note. Import relies on this when it prefixes
        // the problem onto the last note.
        string convert(int rate, string note)
        {
            var output = destinationStem + ".wav";
            using var reader = Open(source);
            WaveFileWriter.CreateWaveFile16(output, Mono(reader, rate));
            notes.Add($"converted to mono 16-bit WAV ({rate / 1000.0:0.#} kHz){note}");
            return output;
        }
    }

    /// <summary>Downmixes whatever a file decoded to, to one channel and the rate asked for.</summary>
    public static ISampleProvider Mono(WaveStream reader, int rate)
    {
        // Converts the decoded stream to float samples, whatever its source format.
        var provider = reader.ToSampleProvider();
        // Stereo is mixed at half volume per side, so the sum cannot exceed either channel's full
        // scale.
        if (provider.WaveFormat.Channels == 2)
            provider = new StereoToMonoSampleProvider(provider) { LeftVolume = 0.5f, RightVolume = 0.5f };
        else if (provider.WaveFormat.Channels > 2)
            provider = new MultiplexingSampleProvider(new[] { provider }, 1);
        // Resampling is added only when the decoded rate differs from the rate asked for.
        return provider.WaveFormat.SampleRate == rate
            ? provider
            : new WdlResamplingSampleProvider(provider, rate);
    }
}

/// <summary>
/// The library of imported sounds. Each sound is a folder named by its id under <see cref="Directory"/>,
/// holding the sound file and a <c>sound.json</c> that describes it: see <see cref="CustomSoundInfo"/>.
/// </summary>
public sealed class CustomSoundLibrary
{
    /// <summary>
    /// Settings for sound.json: indented output, NaN and Infinity allowed as numbers, and enums
    /// written as names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Guards _items. Monitor locks are re-entrant, so Items can take the lock again when List or
    /// Get already holds it.
    /// </summary>
    private readonly Object _gate = new();
    /// <summary>
    /// Null means the entries are not loaded yet; Items fills this on first use and Reload clears
    /// it.
    /// </summary>
    private Dictionary<string, CustomSoundInfo>? _items;

    public CustomSoundLibrary(String directory)
    {
        Directory = directory;
        // Creates the folder if needed; an existing folder is left as it is.
        System.IO.Directory.CreateDirectory(directory);
    }

    public String Directory { get; }

    /// <summary>Raised after an import, a rename, a delete or a reload.</summary>
    public event Action? Changed;

    /// <summary>Incremented each time the library changes.</summary>
    public Int64 Revision { get; private set; }

    /// <summary>
    /// Joins the id to the library folder without checking it.
    /// </summary>
    public String Folder(String id) => System.IO.Path.Combine(Directory, id);

    /// <summary>Where the imported sound file lies.</summary>
    public String FilePath(CustomSoundInfo info) => System.IO.Path.Combine(Folder(info.Id), info.File);

    private string InfoPath(string id) => System.IO.Path.Combine(Folder(id), "sound.json");

    private Dictionary<string, CustomSoundInfo> Items()
    {
        lock (this._gate)
        {
            if (this._items is not null)
                return this._items;
            // Ids are matched case-insensitively, so lookups through Get ignore case.
            var items = new Dictionary<string, CustomSoundInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in System.IO.Directory.EnumerateDirectories(this.Directory))
            {
                var id = Path.GetFileName(folder);
                if (!CustomMeshPaths.IsValidId(id) || !File.Exists(this.InfoPath(id)))
                    continue;
                try
                {
                    var info = JsonSerializer.Deserialize<CustomSoundInfo>(File.ReadAllText(this.InfoPath(id)), Json);
                    // An entry is kept only when its stored Id equals the folder name exactly,
                    // case included, and its sound file exists.
                    if (info is not null && info.Id == id && File.Exists(Path.Combine(folder, info.File)))
                        items[id] = info;
                }
                catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
                {
                }
            }
            // Stored so that later calls skip the disk until Reload runs.
            return this._items = items;
        }
    }

    public IReadOnlyList<CustomSoundInfo> List()
    {
        lock (this._gate)
            return [.. Items().Values.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    public CustomSoundInfo? Get(String id)
    {
        lock (this._gate)
            return Items().GetValueOrDefault(id);
    }

    /// <summary>
    /// Copies a sound into the library, converting it to a format Open77 can play when it cannot play
    /// the original.
    /// </summary>
    public CustomSoundInfo Import(string path, string? name = null, IProgress<string>? progress = null)
    {
        // Only the extension is checked here; the content is checked by Probe.
        if (!AudioFiles.IsAudio(path))
            throw new InvalidDataException($"{Path.GetFileName(path)}: import MP3, WAV, OGG, FLAC, M4A, AAC or WMA files.");

        // Example: "my_cool-track" with no name given becomes "My cool track".
        name = String.IsNullOrWhiteSpace(name) ? Pretty(Path.GetFileNameWithoutExtension(path)) : name.Trim();
        progress?.Report("Reading " + Path.GetFileName(path));
        var probe = AudioFiles.Probe(path);
        var id = CustomMeshPaths.NewId(name, "sound");
        var folder = this.Folder(id);
        // Everything is written to a sibling staging folder, and the final move makes the sound
        // appear whole or not at all.
        var staging = folder + ".partial";
        System.IO.Directory.CreateDirectory(staging);
        try
        {
            var warnings = new List<string>();
            string file;
            var problem = AudioFiles.Open77Problem(probe);
            if (problem is not null)
            {
                progress?.Report("Converting " + Path.GetFileName(path) + ": " + problem);
                var converted = AudioFiles.ConvertForOpen77(path, Path.Combine(staging, "sound"), warnings);
                // Puts the reason for converting in front of the note that ConvertForOpen77 added
                // last.
                warnings[^1] = problem + ": " + warnings[^1];
                // The converted file is probed again, so the stored rate, channels, duration and
                // size describe the file actually imported.
                probe = AudioFiles.Probe(converted);
                file = Path.GetFileName(converted);
            }
            else
            {
                // No problem means the extension is ".mp3" or ".wav", and the copy keeps it.
                file = "sound" + probe.Extension;
                File.Copy(path, Path.Combine(staging, file));
            }

            var info = new CustomSoundInfo(id, name)
            {
                File = file,
                SourceFile = Path.GetFileName(path),
                Duration = Math.Round(probe.Duration, 3),
                SampleRate = probe.SampleRate,
                Channels = probe.Channels,
                Bytes = probe.Bytes,
                Converted = warnings.Count > 0,
                Warnings = [.. warnings],
            };
            File.WriteAllText(Path.Combine(staging, "sound.json"), JsonSerializer.Serialize(info, Json));
            // Fails if the destination folder already exists; the catch then removes the staging
            // folder.
            System.IO.Directory.Move(staging, folder);

            // If the cache was not loaded yet, Items reads the disk, which already holds the new
            // folder, and the assignment then overwrites that entry.
            lock (this._gate)
                Items()[id] = info;
            this.Touched();
            return info;
        }
        catch
        {
            // On any failure the staging folder is removed and the original exception is rethrown.
            TryDelete(staging);
            throw;
        }
    }

    public CustomSoundInfo Rename(String id, String name)
    {
        var found = this.Get(id) ?? throw new InvalidOperationException("This sound is no longer in the library.");
        if (String.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A sound needs a name.");
        // The with expression copies the record, changing only the name and the UTC modification
        // time.
        var updated = found with { Name = name.Trim(), Modified = DateTimeOffset.UtcNow };
        var infoPath = this.InfoPath(id);
        // Writes to a temporary file and moves it over sound.json, so the file is replaced whole.
        File.WriteAllText(infoPath + ".tmp", JsonSerializer.Serialize(updated, Json));
        File.Move(infoPath + ".tmp", infoPath, true);

        lock (this._gate)
            Items()[id] = updated;
        this.Touched();
        return updated;
    }

    public void Delete(String id)
    {
        // The entry leaves the cache first. If deleting the folder then fails, the error is
        // swallowed and the folder is read back on the next Reload.
        lock (this._gate)
            Items().Remove(id);
        TryDelete(this.Folder(id));
        this.Touched();
    }

    public void Reload()
    {
        // The next List or Get rereads every folder from disk.
        lock (this._gate)
            this._items = null;
        this.Touched();
    }

    private void Touched()
    {
        // Runs outside the lock, and Changed is raised on the thread that made the change.
        this.Revision++;
        this.Changed?.Invoke();
    }

    private static String Pretty(String name)
    {
        var trimmed = name.Replace('_', ' ').Replace('-', ' ').Trim();
        // Empty names, or names made only of '_', '-' and spaces, become "Sound".
        return trimmed.Length == 0 ? "Sound" : Char.ToUpperInvariant(trimmed[0]) + trimmed[1..];
    }

    /// <summary>
    /// IO and access errors are ignored, so callers proceed as if the folder were gone.
    /// </summary>
    private static void TryDelete(String folder)
    {
        try
        {
            if (System.IO.Directory.Exists(folder))
                System.IO.Directory.Delete(folder, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}
