namespace LANVORIO.Collab.Client;

/// <summary>
/// Record equality compares the Camera and Selection arrays by reference, not contents.
/// </summary>
public sealed record PresenceData(float[] Camera, float Heading, float Pitch, string[] Selection, string Tool);
