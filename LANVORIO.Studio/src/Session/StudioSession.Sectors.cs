using LANVORIO.Core;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    /// <summary>
    /// Restyles a rebuilt render where nothing else it holds changed, so it does not have to be regrouped.
    /// </summary>
    private StudioSession.SectorRender BuildSector(SectorSnapshot sector, IReadOnlyDictionary<string, PlacementEdit> edits,
        IReadOnlySet<string> hidden, SectorRender? previous = null)
    {
        // Built in full first; the previous render only lends back arrays and groups that equal
        // the new ones.
        var render = this.BuildSector(sector, edits, hidden);
        // With no previous render, every group is made fresh at the next regroup.
        if (previous is null)
        {
            return render;
        }

        // Compared element for element rather than by reference: what kept its entry is what kept its array.
        foreach (var (mesh, placements) in render.ByMesh.ToArray())
        {
            // The group must still be the one built from the old array. ByMesh is copied above
            // because its entries are replaced inside the loop.
            if (previous.ByMesh.TryGetValue(mesh, out var before) && previous.Groups.TryGetValue(mesh, out var group)
                && group.Items == before && placements.AsSpan().SequenceEqual(before))
            {
                render.ByMesh[mesh] = before;
                render.Groups[mesh] = group;
            }
        }

        // Placeholders carry over the same way, but only once the old render has made their group.
        if (previous.PlaceholderGroup is { } placeholders
            && render.Placeholders.AsSpan().SequenceEqual(previous.Placeholders))
        {
            render.Placeholders = previous.Placeholders;
            render.PlaceholderGroup = placeholders;
        }

        // What made the decals of this build identical to the last one keeps the answer it had.
        if (previous.Decals is { } marks && render.Decals is { Items: var fresh }
            && fresh.AsSpan().SequenceEqual(marks.Items))
        {
            render.Decals = marks;
        }
        return render;
    }
}
