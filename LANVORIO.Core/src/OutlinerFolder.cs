/*
 * Folder record with Id and Name, plus optional Parent, color, order, hidden and locked settings.
 */
namespace LANVORIO.Core;

public sealed record OutlinerFolder(string Id, string Name)
{
    public string? Parent { get; init; }
    public string? Color { get; init; }
    public double Order { get; init; }
    public bool Hidden { get; init; }
    public bool Locked { get; init; }
}
