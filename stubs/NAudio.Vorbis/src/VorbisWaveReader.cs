// Stand-in for NAudio.Vorbis (not served): a WaveStream that decodes an OGG Vorbis file through NVorbis
// and hands on 32-bit float samples, as the custom-sound importer reads it.
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis;

public sealed class VorbisWaveReader : WaveStream
{
    private readonly VorbisReader reader;
    private float[] scratch = [];

    public VorbisWaveReader(string fileName)
    {
        reader = new VorbisReader(fileName);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, reader.Channels);
    }

    public override WaveFormat WaveFormat { get; }

    public override long Length => reader.TotalSamples * WaveFormat.BlockAlign;

    public override long Position
    {
        get => reader.SamplePosition * WaveFormat.BlockAlign;
        set => reader.SamplePosition = value / WaveFormat.BlockAlign;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // NVorbis reads whole sample frames; the count is cut to a multiple of the channel count.
        int floats = count / sizeof(float);
        floats -= floats % WaveFormat.Channels;
        if (scratch.Length < floats) scratch = new float[floats];
        int read = reader.ReadSamples(scratch, 0, floats);
        Buffer.BlockCopy(scratch, 0, buffer, offset, read * sizeof(float));
        return read * sizeof(float);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) reader.Dispose();
        base.Dispose(disposing);
    }
}
