using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

/// <summary>A road type the road tools offer, read from the game's road templates.</summary>
internal sealed partial class RoadTemplateItem
{
    public required ArchiveResource Resource { get; init; }

    /// <summary>The piece's file name, without its extension.</summary>
    public required string Name { get; init; }

    /// <summary>The folder the game files the piece in, which groups its kind of road.</summary>
    public required string Family { get; init; }

    /// <summary>What the list says beside the name: how the piece bends and what it is painted with.</summary>
    public required string Detail { get; init; }

    /// <summary>Whether the game can bend the piece along an exported road (it carries a road rig);
    /// the others are shown in the editor only.</summary>
    public bool Exportable { get; init; }

    /// <summary>Whether the piece carries the street textures junctions are baked from.</summary>
    public bool Textured { get; init; }

    /// <summary>Listing order, least first: the street pieces, then the tool pieces, then cables;
    /// pieces that cannot be exported after all of those.</summary>
    public int Rank { get; init; }

    /// <summary>Every road piece and cable of the opened game, in path order; empty without a game.
    /// Each piece's mesh is read once to find its rig, so this runs off the UI thread.</summary>
    public static List<RoadTemplateItem> Load(StudioSession session)
    {
        if (session.Index is not { } index) return [];
        var items = new List<RoadTemplateItem>();
        foreach (var path in index.PathsWithExtension(".mesh").Order(StringComparer.OrdinalIgnoreCase))
        {
            var cable = CableBending.IsCable(path);
            if (!cable && !RoadBending.IsRoadPiece(path) || index.Find(StudioSession.PathHash(path)) is not { } resource) continue;
            RoadRig? rig;
            bool textured;
            try { (rig, textured) = (index.ReadRoadRig(resource.Hash), index.StreetLayers(resource.Hash).Count > 0); }
            catch (Exception e) when (e is InvalidDataException or IOException) { continue; }
            items.Add(new RoadTemplateItem
            {
                Resource = resource,
                Name = Path.GetFileNameWithoutExtension(path),
                Family = cable ? Loc.T("Cables") : Path.GetFileName(Path.GetDirectoryName(path.Replace('\\', '/'))) ?? "",
                Detail = (rig is null ? Loc.T("preview only") : rig.Cable ? Loc.T("cable") : Loc.F("{0} bones, {1:0.#} m apart", rig.Bones, rig.Spacing))
                    + (textured ? Loc.T(", street textures") : ""),
                Exportable = rig is not null,
                Textured = textured,
                Rank = (rig is null ? 10 : 0) + (cable ? 2 : path.Contains(@"street\tool\rt_", StringComparison.OrdinalIgnoreCase) ? 1 : 0),
            });
        }
        return items;
    }
}
