namespace LANVORIO.Core.Navigation;

/// <summary>
/// An off-mesh link together with the area and flags of the polygon it adds to a tile.
/// </summary>
public readonly record struct NavLinkSource(NavOffMeshLink Link, NavArea Area, ushort Flags);
