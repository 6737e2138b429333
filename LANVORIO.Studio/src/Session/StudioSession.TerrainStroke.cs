using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;

namespace LANVORIO.Studio.Session;

/// <summary>A terrain stroke's course and its commit, and what the terrain tools report of the
/// project's terrain edits.</summary>
internal sealed partial class StudioSession
{
    /// <summary>How many objects the last committed stroke carried along with the ground.</summary>
    public int LastTerrainFollowers { get; private set; }

    /// <summary>One frame of an open stroke: the brush is stamped along the way the cursor went
    /// since the last frame, every quarter of its radius, the frame's time shared among the stamps
    /// (a brush's strength is per second, so held still it keeps working). The first frame stamps
    /// where the stroke began.</summary>
    public void TerrainStrokeTick(float seconds, bool first)
    {
        if (!_terrainStroke || Terrain is not { Brush: { } brush } sculptor || TerrainCursor is not Vector3 at) return;
        var to = new Vector2(at.X, at.Y);
        var from = first ? to : _terrainLast;
        var stamps = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(from, to) / MathF.Max(0.25f, brush.Radius / 4)));
        for (int i = 1; i <= stamps; i++)
            sculptor.Stamp(Vector2.Lerp(from, to, i / (float)stamps), seconds / stamps);
        _terrainLast = to;
    }

    /// <summary>The mouse was let go: the stroke's cells are written as one undo step.</summary>
    public void EndTerrainStroke()
    {
        if (!_terrainStroke || Terrain is not { Brush: { } brush } sculptor) return;
        _terrainStroke = false;
        CommitTerrainStroke(sculptor, Loc.F("Terrain: {0}", brush.Kind));
    }

    /// <summary>A whole stroke along game-space points, one stamp of <paramref name="amount"/> at
    /// each, written as one undo step; how many of the stamps changed the ground. The cells under
    /// the points must have been read (see <see cref="TerrainSculptor.ReadCell"/>).</summary>
    public int TerrainStroke(TerrainBrush brush, IReadOnlyList<Vector2> points, float amount)
    {
        if (Terrain is not { } sculptor) throw new InvalidOperationException(Loc.T("Open the game first."));
        if (Document.ReadOnly) throw new InvalidOperationException(Loc.T("This project is read-only."));
        if (points.Count == 0) return 0;
        EndTerrainStroke();
        sculptor.BeginStroke(brush, points[0]);
        var stamped = points.Count(p => sculptor.Stamp(p, amount).Count > 0);
        CommitTerrainStroke(sculptor, Loc.F("Terrain: {0}", brush.Kind));
        return stamped;
    }

    /// <summary>Ends the sculptor's stroke and writes its cells, together with the objects that
    /// stood on ground it moved when <see cref="TerrainObjectsFollow"/> is on. A refused write puts
    /// the sculptor back on the document's terrain.</summary>
    private void CommitTerrainStroke(TerrainSculptor sculptor, string name)
    {
        // Measured before the stroke folds in: the ground moved is what the stroke adds over the
        // committed edits.
        var moved = new Dictionary<string, PlacementTransform>(StringComparer.Ordinal);
        if (TerrainObjectsFollow)
        {
            var cells = sculptor.StrokeCells.ToHashSet();
            foreach (var item in Document.Objects())
                if (InCells(item.Transform.Position, cells)) FollowTerrain(item, sculptor, moved);
        }
        var edits = sculptor.EndStroke();
        LastTerrainFollowers = moved.Count;
        if ((edits.Count > 0 || moved.Count > 0) && !Apply(() => Document.SetTerrain(edits, moved, name)))
            _terrainCommitted = null;
    }

    /// <summary>Gives the game's own ground back everywhere the project sculpted it, as one undo step.</summary>
    public void ClearTerrain()
    {
        if (_terrainStroke) { Terrain?.CancelStroke(); _terrainStroke = false; }
        var terrain = Document.Project.Changes.Terrain;
        if (terrain.Count == 0) { Status = Loc.T("The terrain has no edits."); return; }
        if (Apply(() => Document.SetTerrain(terrain.Keys.ToDictionary(k => k, _ => (TerrainCellData?)null),
                new Dictionary<string, PlacementTransform>(), Loc.T("Clear terrain edits"))))
            Status = Loc.F("The game's own ground is back in {0} cells.", terrain.Count);
    }

    /// <summary>The project's terrain edits: how many cells it changes, how many of those raise or
    /// lower the ground, how many drill holes, and a line per cell.</summary>
    public (int Total, int Edited, int Holes, string[] Rows) TerrainSummary()
    {
        var terrain = Document.Project.Changes.Terrain;
        var rows = new List<string>(terrain.Count);
        int edited = 0, holes = 0;
        foreach (var (address, data) in terrain.OrderBy(c => c.Key, StringComparer.Ordinal))
        {
            TerrainCellEdit edit;
            try { edit = data.Read(); }
            catch (Exception error) when (error is FormatException or InvalidDataException or EndOfStreamException)
            { rows.Add(Loc.F("{0}: unreadable", address)); continue; }
            var raised = edit.Height?.Count(h => h != 0) ?? 0;
            var drilled = edit.Holes?.Count(h => h) ?? 0;
            if (raised > 0) edited++;
            if (drilled > 0) holes++;
            rows.Add(Loc.F("{0}: {1} heights, {2} holes{3}", address, raised, drilled, edit.Paint is null ? "" : Loc.T(", painted")));
        }
        return (terrain.Count, edited, holes, [.. rows]);
    }

    /// <summary>A paint layer's name as the game's terrain calls it.</summary>
    public string TerrainLayerName(int layer) =>
        TerrainLayerNames is var names && layer >= 0 && layer < names.Count ? names[layer] : Loc.F("Layer {0}", layer);
}
