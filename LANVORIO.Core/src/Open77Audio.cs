using System.Numerics;

namespace LANVORIO.Core;

/// <summary>
/// Resource limits and spatial attenuation for custom sounds.
/// Decoded audio memory is accounted for separately from the file size.
/// </summary>
public static class Open77Audio
{
    public const long MaxFileBytes = 16L * 1024 * 1024;
    public const long MaxPcmBytes = 32L * 1024 * 1024;
    public const double MaxDuration = 600;
    public const float MaxDistance = 1000;
    public const int HandlesPerResource = 16;
    public const int MinSampleRate = 8000;
    public const int MaxSampleRate = 96000;

    /// <summary>
    /// Rounds frames up and counts 16-bit samples, with at least one channel; 10 s at 44100 Hz
    /// stereo is 1,764,000 bytes.
    /// </summary>
    public static long PcmBytes(double seconds, int sampleRate, int channels) =>
        (long)Math.Ceiling(seconds * sampleRate) * Math.Max(1, channels) * sizeof(short);

    /// <summary>
    /// Returns equal-power left/right gain and distance gain.
    /// </summary>
    public static (float Left, float Right, float Volume) Spatial(
        Vector3 source, Vector3 listener, Vector3 listenerRight,
        float volume, float minDistance, float maxDistance)
    {
        var delta = source - listener;
        var distance = delta.Length();
        // Linear falloff from full volume at minDistance to silence at maxDistance; the 0.001
        // floor avoids dividing by zero when both are equal.
        var attenuated = volume * Math.Clamp((maxDistance - distance) / Math.Max(0.001f, maxDistance - minDistance), 0f, 1f);
        // Pan is the cosine toward the listener's right, taken as 0 when the source sits on the
        // listener.
        var pan = distance > 0.001f ? Math.Clamp(Vector3.Dot(delta, listenerRight) / distance, -1f, 1f) : 0f;
        // Left squared plus right squared equals attenuated squared, so loudness stays even across
        // the pan.
        return (
            attenuated * MathF.Sqrt((1 - pan) * 0.5f),
            attenuated * MathF.Sqrt((1 + pan) * 0.5f),
            attenuated);
    }
}
