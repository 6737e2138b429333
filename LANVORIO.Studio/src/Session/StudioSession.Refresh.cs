using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;

namespace LANVORIO.Studio.Session;

/// <summary>What decides that something already built must be built again.</summary>
internal sealed partial class StudioSession
{
    /// <summary>Whether a drawable mesh was not drawn at the last publish, so the sectors using it
    /// regroup with it.</summary>
    private bool DrawsAnew(ulong hash) => !_publishedDrawable.Contains(hash);

    /// <summary>Whether a sector holds a door whose parts wear a surface that came in since the
    /// last publish: its render is rebuilt to take the surfaced mesh.</summary>
    private bool WearsFreshSurface(SectorSnapshot sector) =>
        _doorSurfacesFresh.Count > 0 && sector.Placements.Any(p => p.Entity?.IsDoor == true && !p.EntityParts.IsDefaultOrEmpty
            && p.EntityParts.Any(part => _doorSurfacesFresh.Contains((part.Mesh.Hash, part.Mesh.Appearance))));

    /// <summary>Whether all the terrain under a line is known (the cells around it are asked for):
    /// a shape built on it then stays right when more terrain arrives.</summary>
    private bool Changed(IEnumerable<Vector3> line)
    {
        if (Terrain is not { } sculptor) return false;
        var cells = line.Select(p => TerrainCell.At(p.X, p.Y)).Distinct().ToArray();
        sculptor.Ensure(cells.SelectMany(c => Enumerable.Range(-1, 3)
            .SelectMany(dy => Enumerable.Range(-1, 3).Select(dx => new TerrainCell(c.X + dx, c.Y + dy)))).Distinct());
        return cells.All(sculptor.IsKnown);
    }

    /// <summary>After an element's properties change: the inspector reads them again and a light's
    /// new reach shows in the night preview at once. True, so an edit that went through says so.</summary>
    private bool UpdateRadius()
    {
        ElementVersion++;
        UpdatePreviewLights();
        return true;
    }
}
