/*
 * Holds optional outliner settings for one item. IsEmpty is true only while every property keeps
 * its default value.
 */
namespace LANVORIO.Core;

public sealed record OutlinerEntry
{
    public string? Folder { get; init; }
    public string? Color { get; init; }
    public double Order { get; init; }
    public string? Label { get; init; }
    public bool Hidden { get; init; }
    public bool Locked { get; init; }
    
    public bool IsEmpty => Folder == null && Color == null && Label == null && Order == 0 && Hidden == false && Locked == false;
}
