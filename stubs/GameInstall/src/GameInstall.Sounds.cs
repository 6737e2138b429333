// Part of the game-install stand-in: the sound event list and one sound bank. The bank is laid out as the bank reader
// reads it (a header, the hierarchy of events, actions, sounds and a random container, and the embedded media), and
// each media is a short 16-bit PCM tone.
using System.Text;
using LANVORIO.Formats.GameAudio;
using WolvenKit.RED4.Types;

namespace LANVORIO.Stubs;

public static partial class GameInstall
{
    /// <summary>An event that plays one sound, and one that plays either of two.</summary>
    public static readonly (string Name, uint[] Media)[] SoundEvents =
    [
        ("amb_plaza_fountain", [101]),
        ("dev_door_chime", [201, 202]),
    ];
    private const string EventsPath = @"base\sound\event\eventsmetadata.json";
    private const string BankPath = @"base\sound\soundbanks\sfx_container.bnk";
    private const ushort Play = 0x0403;
    private const uint EmbeddedMedia = 0x00010001;

    private static IEnumerable<(string, byte[])> Events()
    {
        var list = new audioAudioEventArray();
        foreach (var (name, media) in SoundEvents)
            list.Events.Add(new audioAudioEventMetadataArrayElement
            {
                RedId = name, WwiseId = WwiseHierarchy.Hash(name), MinDuration = 0.2f, MaxDuration = 0.2f, MaxAttenuation = 20f,
                IsLooping = media.Length == 1,
            });
        yield return (EventsPath, Cr2w(new JsonResource { Root = list }));
    }

    private static IEnumerable<(string, byte[])> Banks()
    {
        var objects = new List<(WwiseKind Kind, byte[] Body)>();
        var media = new List<(uint Id, byte[] Wem)>();
        foreach (var (name, clips) in SoundEvents)
        {
            uint eventId = WwiseHierarchy.Hash(name), actionId = WwiseHierarchy.Hash(name + "_play");
            uint target = clips.Length == 1 ? WwiseHierarchy.Hash(name + "_sound0") : WwiseHierarchy.Hash(name + "_random");
            objects.Add((WwiseKind.Event, Body(w => { w.Write(eventId); w.Write((byte)1); w.Write(actionId); })));
            objects.Add((WwiseKind.Action, Body(w => { w.Write(actionId); w.Write(Play); w.Write(target); })));
            if (clips.Length > 1)
                objects.Add((WwiseKind.Random, Body(w =>
                {
                    w.Write(target);
                    Parameters(w, 0, -3f);
                    // The selection (0: random) sits two bytes ahead of the child list.
                    w.Write((ushort)0);
                    w.Write(clips.Length);
                    for (int i = 0; i < clips.Length; i++) w.Write(WwiseHierarchy.Hash(name + "_sound" + i));
                })));
            for (int i = 0; i < clips.Length; i++)
            {
                uint id = WwiseHierarchy.Hash(name + "_sound" + i), clip = clips[i];
                objects.Add((WwiseKind.Sound, Body(w =>
                {
                    w.Write(id);
                    w.Write(EmbeddedMedia); w.Write((byte)0); w.Write(clip); w.Write(0u); w.Write((byte)0);
                    Parameters(w, clips.Length == 1 ? 0 : target, 0f);
                })));
                media.Add((clip, Tone(220f * clip / 100f)));
            }
        }
        yield return (BankPath, Body(w =>
        {
            Section(w, FourCC.Bkhd, b => { b.Write(WwiseHierarchy.SupportedVersion); b.Write(WwiseHierarchy.Hash("sfx_container")); });
            int offset = 0;
            Section(w, FourCC.Didx, b =>
            {
                foreach (var (id, wem) in media) { b.Write(id); b.Write(offset); b.Write(wem.Length); offset += wem.Length; }
            });
            Section(w, FourCC.Data, b => { foreach (var (_, wem) in media) b.Write(wem); });
            Section(w, FourCC.Hirc, b =>
            {
                b.Write(objects.Count);
                foreach (var (kind, body) in objects) { b.Write((byte)kind); b.Write(body.Length); b.Write(body); }
            });
        }));
    }

    /// <summary>A node's base parameters: no overrides or effects, its parent and its volume in decibels.</summary>
    private static void Parameters(BinaryWriter w, uint parent, float volume)
    {
        w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write(0u);
        w.Write(parent);
        w.Write((byte)0); w.Write((byte)1); w.Write((byte)0); w.Write(volume);
    }

    private static void Section(BinaryWriter w, uint tag, Action<BinaryWriter> write)
    {
        var body = Body(write);
        w.Write(tag); w.Write(body.Length); w.Write(body);
    }

    private static byte[] Body(Action<BinaryWriter> write)
    {
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, Encoding.ASCII, true)) write(writer);
        return memory.ToArray();
    }

    /// <summary>A fifth of a second of a sine tone, mono 16-bit PCM at 24 kHz, in a RIFF media file.</summary>
    private static byte[] Tone(float hertz)
    {
        const int rate = 24000, samples = rate / 5;
        return Body(w =>
        {
            w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((ushort)1); w.Write((ushort)1); w.Write(rate); w.Write(rate * 2); w.Write((ushort)2); w.Write((ushort)16);
            w.Write("data"u8); w.Write(samples * 2);
            for (int i = 0; i < samples; i++) w.Write((short)(8000 * MathF.Sin(2 * MathF.PI * hertz * i / rate)));
        });
    }
}
