using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;
using LANVORIO.Formats.Terrain;

namespace LANVORIO.Studio.Session;

/// <summary>Hovering, and opening a stroke.</summary>
internal sealed partial class StudioSession
{
    /// <summary>Hover: what is under the pointer, on the game's terrain.
    /// Off the terrain, the cells where the ray meets the grid are asked
    /// for, so they arrive. A stroke keeps its cursor anyway: dragging off
    /// the terrain does not end it.</summary>
    public void UpdateTerrainHover(Vector2? pixel, Vector2 viewport)
    {
        TerrainSculptor? sculptor = Terrain;
        // With no sculptor, no pointer or no ray, the cursor is cleared, but never while a stroke
        // is open.
        if (sculptor is null || pixel is not Vector2 point
            || GameRay(point, viewport) is not var (origin, direction))
        { if (!_terrainStroke) TerrainCursor = null; return; }
        Vector3? hit = sculptor.Raycast(origin, direction, 3000f);
        if (hit is null && !_terrainStroke)
        {
            Ray3 view = new(Coordinates.GameToView(origin), Coordinates.GameToView(direction));
            if (Grid.Raycast(view, 3000f) is { } reach)
            {
                // The grid distance is applied along the game-space ray to find the ground point.
                Vector3 ground = origin + direction * reach;
                // Asked for the cells under the ground reached, so the
                // terrain there can be hovered once it has arrived.
                sculptor.Ensure(TerrainCell.Covering(new(ground.X, ground.Y), 64f));
            }
        }
        // During a stroke a miss keeps the last cursor, so dragging off the terrain continues from
        // there.
        TerrainCursor = hit ?? (_terrainStroke ? TerrainCursor : null);
    }

    /// <summary>The mouse went down over the terrain: a stroke begins under
    /// the cursor, with the brush's erasing flipped by the alternate
    /// button.</summary>
    public bool BeginTerrainStroke(bool alternate)
    {
        if (Terrain is not { } sculptor || TerrainCursor is not Vector3 at) return false;
        // A read-only project is refused before any stroke state is set.
        if (Document.ReadOnly) { Error = Loc.T("This project is read-only."); return false; }
        // The alternate button inverts the brush's setting: an erasing brush paints, and a
        // painting brush erases.
        TerrainBrush stroke = TerrainBrush with { Erase = alternate != TerrainBrush.Erase };
        sculptor.BeginStroke(stroke, new(at.X, at.Y));
        _terrainStroke = true;
        _terrainLast = new(at.X, at.Y);
        App.Breadcrumb($"terrain stroke {stroke.Kind}");
        // A first tick of one sixtieth of a second, so the press itself already applies the brush.
        TerrainStrokeTick(1 / 60f, true);
        return true;
    }
}
