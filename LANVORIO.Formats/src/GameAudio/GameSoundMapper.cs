using System.Buffers.Binary;

namespace LANVORIO.Formats.GameAudio;

/// <summary>One playable SoundEvent: its name, event-name hash, vanilla duration / attenuation, looping flag and tags.</summary>
public sealed record GameSoundEvent(string Name, uint Id, float MinDuration, float MaxDuration, float MaxAttenuation, bool Looping, string[] Tags)
{
    /// <summary>Number of variations in the event's pool.</summary>
    public int Variations { get; init; }

    /// <summary>Whether the event has at least one variation.</summary>
    public bool Playable => Variations > 0;
}

/// <summary>Where a sound event is fired and where it is heard from, in game space.</summary>
public readonly record struct GameSoundContext(System.Numerics.Vector3 Source, System.Numerics.Vector3 Listener)
{
    public float Distance => System.Numerics.Vector3.Distance(Source, Listener);
}

/// <summary>One trigger in a resolved sound: which media to play, its gain, timing and trimming.</summary>
public sealed record GameSoundClip(uint Media, float Gain, double PlayAt = 0, double TrimStart = 0, double TrimEnd = 0, bool Loop = false);

/// <summary>What the game would play for one cue: the resolved event, the clip(s) and whether to loop.</summary>
public sealed record GameSoundPlan(GameSoundEvent Event, GameSoundClip[] Clips, bool Loop, bool Rerolls);

/// <summary>Decoded PCM, interleaved float, at the source sample rate.</summary>
public sealed record GamePcm(float[] Samples, int Channels, int Rate)
{
    /// <summary>Frames (samples per channel).</summary>
    public int Frames => Channels <= 0 ? 0 : Samples.Length / Channels;
    /// <summary>Length in seconds.</summary>
    public double Duration => Rate <= 0 ? 0 : (double)Frames / Rate;
    /// <summary>Return a stereo version (mono, quad and 5.1 or wider are mixed down).</summary>
    public GamePcm ToStereo()
    {
        // The same instance is returned unchanged when there is nothing to mix.
        if (Channels == 2)
            return this;
        var frames = Frames;
        var output = new float[frames * 2];
        for (var frame = 0; frame < frames; frame++)
        {
            var offset = frame * Channels;
            float left, right;
            switch (Channels)
            {
                case 1:
                    // Mono goes out to both sides at -3 dB (1/√2), so the combined power stays the
                    // same as the source.
                    left = right = Samples[offset] * 0.7071f;
                    break;
                case 4:
                    // Rear channels (2, 3) are added at -3 dB to the matching front side, and the
                    // sum is then lowered again to limit clipping.
                    left = (Samples[offset] + Samples[offset + 2] * 0.7071f) * 0.7071f;
                    right = (Samples[offset + 1] + Samples[offset + 3] * 0.7071f) * 0.7071f;
                    break;
                // Six or more channels are read in the 5.1 order L, R, C, LFE, Ls, Rs. The LFE
                // channel (3) and any channel beyond 6 are not used.
                case >= 6:
                    var center = Samples[offset + 2] * 0.7071f;
                    left = (Samples[offset] + center + Samples[offset + 4] * 0.7071f) * 0.6f;
                    right = (Samples[offset + 1] + center + Samples[offset + 5] * 0.7071f) * 0.6f;
                    break;
                // Three or five channels keep only the first two.
                default:
                    left = Samples[offset];
                    right = Samples[offset + 1];
                    break;
            }
            output[2 * frame] = left;
            output[2 * frame + 1] = right;
        }
        return this with { Samples = output, Channels = 2 };
    }
    /// <summary>Sum all channels into one mono channel, scaled by 1/√channels.</summary>
    public GamePcm ToMono()
    {
        if (Channels == 1)
            return this;
        var frames = Frames;
        var output = new float[frames];
        for (var frame = 0; frame < frames; frame++)
        {
            var sum = 0f;
            for (var channel = 0; channel < Channels; channel++)
                sum += Samples[frame * Channels + channel];
            // Dividing by √channels keeps the power of uncorrelated channels about the same; e.g.
            // stereo is scaled by about 0.707.
            output[frame] = sum / MathF.Sqrt(Channels);
        }
        return this with { Samples = output, Channels = 1 };
    }
}

/// <summary>Ogg Opus (RFC 7845) container reading over Concentus.</summary>
public static class OggOpus
{
    /// <summary>The codec always decodes at this rate.</summary>
    public const int Rate = 48000;
    /// <summary>
    /// This is the largest Opus frame, 120 ms at 48 kHz, and it sizes the scratch buffer so that
    /// any single packet fits.
    /// </summary>
    private const int MaxFrame = 120 * 48;
    /// <summary>Reassemble the logical packets of a single-stream Ogg file.</summary>
    /// <param name="ogg">The Ogg bytes.</param>
    /// <param name="lastGranule">Granule position of the last page of the stream (≈ total output samples), or 0.</param>
    public static List<ReadOnlyMemory<byte>> Packets(ReadOnlyMemory<byte> ogg, out long lastGranule)
    {
        var packets = new List<ReadOnlyMemory<byte>>();
        lastGranule = 0;
        var data = ogg.Span;
        var offset = 0;
        byte[]? carry = null;
        var serial = 0u;
        var first = true;
        while (offset + 27 <= data.Length && data[offset] == (byte)'O' && data[offset + 1] == (byte)'g' && data[offset + 2] == (byte)'g' && data[offset + 3] == (byte)'S')
        {
            var granule = BinaryPrimitives.ReadInt64LittleEndian(data[(offset + 6)..]);
            var thisSerial = BinaryPrimitives.ReadUInt32LittleEndian(data[(offset + 14)..]);
            var segments = data[offset + 26];
            var tableOffset = offset + 27;
            var bodyOffset = tableOffset + segments;
            if (bodyOffset > data.Length)
                break;
            if (first)
            {
                serial = thisSerial;
                first = false;
            }
            var start = bodyOffset;
            var packetLength = 0;
            for (var i = 0; i < segments; i++)
            {
                var lacing = data[tableOffset + i];
                // A segment that runs past the end of the data stops the reading and returns only
                // the packets already complete.
                if (bodyOffset + lacing > data.Length)
                    return packets;
                packetLength += lacing;
                bodyOffset += lacing;
                // A lacing value under 255 ends the packet. A packet whose length is an exact
                // multiple of 255 ends with a 0 lacing value, and that still closes it here.
                if (lacing != 255)
                {
                    // Only the serial of the first page is kept; pages of other logical streams
                    // are stepped over, but their lengths still advance the offset.
                    if (thisSerial == serial)
                    {
                        if (carry is null)
                            packets.Add(ogg.Slice(start, packetLength));
                        else
                        {
                            var merged = new byte[carry.Length + packetLength];
                            carry.CopyTo(merged, 0);
                            data.Slice(start, packetLength).CopyTo(merged.AsSpan(carry.Length));
                            packets.Add(merged);
                        }
                        carry = null;
                    }
                    start = bodyOffset;
                    packetLength = 0;
                }
            }
            // A run of 255 lacing values at the end of the table means the packet continues on the
            // next page. The bytes are copied out and kept in carry until a later page ends the
            // packet.
            if (packetLength > 0 && thisSerial == serial)
            {
                var part = data.Slice(start, packetLength).ToArray();
                if (carry is null)
                    carry = part;
                else
                {
                    var merged = new byte[carry.Length + part.Length];
                    carry.CopyTo(merged, 0);
                    part.CopyTo(merged, carry.Length);
                    carry = merged;
                }
            }
            if (granule >= 0 && thisSerial == serial)
                lastGranule = granule;
            offset = bodyOffset;
        }
        return packets;
    }
    /// <summary>Whether the bytes start an Ogg Opus stream.</summary>
    public static bool IsOpus(ReadOnlySpan<byte> data) => data.Length > 36 && data[0] == (byte)'O' && data[1] == (byte)'g' && data[2] == (byte)'g' && data[3] == (byte)'S' && data.IndexOf("OpusHead"u8) is var i && i >= 0 && i < 64;
    /// <summary>Decode an Ogg Opus stream to PCM (mapping family 0 or 1, up to 8 channels).</summary>
    /// <param name="ogg">The Ogg bytes.</param>
    /// <param name="maxSeconds">Decode at most this long.</param>
    public static GamePcm Decode(ReadOnlyMemory<byte> ogg, double maxSeconds = double.MaxValue)
    {
        var packets = Packets(ogg, out var lastGranule);
        if (packets.Count < 2)
            throw new InvalidDataException("Not an Ogg Opus stream.");
        var head = packets[0].Span;
        if (head.Length < 19 || !head[..8].SequenceEqual("OpusHead"u8))
            throw new InvalidDataException("Not an Ogg Opus stream.");
        var channels = head[9];
        var preSkip = BinaryPrimitives.ReadUInt16LittleEndian(head[10..]);
        var mapping = head[18];
        // The output gain in the head is a signed Q7.8 value in dB, so dividing by 256 gives dB
        // and 10^(dB/20) gives the linear factor. Zero gives exactly 1, and in that case the
        // scaling loop is skipped.
        var gain = MathF.Pow(10f, BinaryPrimitives.ReadInt16LittleEndian(head[16..]) / 256f / 20f);
        if (channels is < 1 or > 8)
            throw new InvalidDataException("Unsupported Opus channel count.");
        // maxSeconds is converted to 48 kHz samples and preSkip is added, because those leading
        // samples are dropped later; e.g. 2.5 s with preSkip 312 gives a limit of 120312. Very
        // large values, including the default, go straight to long.MaxValue so the multiply cannot
        // overflow.
        var limit = maxSeconds >= long.MaxValue / Rate ? long.MaxValue : (long)(maxSeconds * Rate) + preSkip;
        var frame = new float[MaxFrame * channels];
        // The expected size of 960 samples (20 ms) per packet is capped at 2^26 so that the first
        // allocation stays bounded.
        var output = new List<float>(Math.Min(packets.Count * 960 * channels, 1 << 26));
        Func<ReadOnlySpan<byte>, int> decode;
        if (mapping == 0)
        {
            var decoder = Concentus.OpusCodecFactory.CreateDecoder(Rate, channels);
            decode = p => decoder.Decode(p, frame, MaxFrame, false);
        }
        else
        {
            // Mapping family 1 needs the stream count, the coupled count and one mapping byte per
            // channel after the 19-byte base head.
            if (head.Length < 21 + channels)
                throw new InvalidDataException("Truncated Opus head.");
            var decoder = Concentus.OpusCodecFactory.CreateMultiStreamDecoder(Rate, channels, head[19], head[20], head.Slice(21, channels).ToArray());
            decode = p => decoder.DecodeMultistream(p, frame, MaxFrame, false);
        }
        long frames = 0;
        // Packets 0 and 1 are the OpusHead and OpusTags headers, so decoding starts at 2. The
        // limit is only checked between packets, so the last packet may go past it; total clamps
        // that back.
        for (var i = 2; i < packets.Count && frames < limit; i++)
        {
            var samples = decode(packets[i].Span);
            if (samples <= 0)
                continue;
            output.AddRange(frame.AsSpan(0, samples * channels));
            frames += samples;
        }
        // The granule of the final page trims the padding in the last decoded packet, but only
        // when it is positive; the result is also capped by the decoded count and by the time
        // limit.
        var total = Math.Min(Math.Min(frames, limit), lastGranule > 0 ? lastGranule : frames);
        // preSkip is dropped from the front, so start counts the samples that are kept across all
        // channels and may be zero. For example, 1000 frames with preSkip 312 in stereo gives
        // (1000 - 312) * 2 = 1376.
        var start = (int)Math.Max(0, total - preSkip) * channels;
        var pcm = new float[start];
        if (start > 0)
            output.CopyTo(preSkip * channels, pcm, 0, start);
        if (gain != 1f)
            for (var i = 0; i < pcm.Length; i++)
                pcm[i] *= gain;
        return new GamePcm(pcm, channels, Rate);
    }
}
