namespace LANVORIO.Studio;

/// <summary>A road type the road tools offer, read from the game's road templates.</summary>
internal sealed partial class RoadTemplateItem
{
}
