namespace LANVORIO.Formats.GameAudio;

/// <summary>Type byte of an object in a sound bank's hierarchy section.</summary>
public enum WwiseKind : byte
{
    Sound = 2,
    Action = 3,
    Event = 4,
    Random = 5,
    Switch = 6,
    Mixer = 7,
    Layer = 9,
    MusicSegment = 10,
    MusicTrack = 11,
    MusicSwitch = 12,
    MusicRandom = 13,
}
