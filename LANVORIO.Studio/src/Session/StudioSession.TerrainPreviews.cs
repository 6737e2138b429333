using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using LANVORIO.Collab;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;
using LANVORIO.Export;
using LANVORIO.Formats.Terrain;
using LANVORIO.Render;
using FNV1A = WolvenKit.Common.FNV1A;

namespace LANVORIO.Studio.Session;

/// <summary>The game-terrain paint session: the sculptor over what is
/// committed, its preview meshes and textures.</summary>
internal sealed partial class StudioSession
{
    public TerrainSculptor? Terrain { get; private set; }

    public bool TerrainMode { get; set; }

    public Vector3? TerrainCursor { get; private set; }

    public bool TerrainStroking => _terrainStroke;

    /// <summary>A number that changes when what may be drawn for the sector
    /// can change: a background read resolving does not show on the
    /// document, and would otherwise leave the sector as it had last been
    /// looked at.</summary>
    public int TerrainVersion => (Terrain?.Version ?? 0) + _terrainBasesArrived;

    /// <summary>The cell's asset key: the path of its model, the same key
    /// the game's own mesh for the cell is drawn under.</summary>
    public static ulong TerrainMeshHash(TerrainCell cell) => FNV1A.FNV1A64HashAlgorithm.HashString(cell.MeshPath);

    /// <summary>The textures are a different asset, keyed on the same cell
    /// but not on its mesh.</summary>
    private static ulong TerrainMaskHash(TerrainCell cell) => FNV1A.FNV1A64HashAlgorithm.HashString("lanvorio-terrain-mask:" + cell);

    /// <summary>
    /// A mesh is a terrain cell's when its path is a cell's mesh path; the cell's textures are the
    /// ones embedded in that mesh. The source built here is also kept in _terrainMaterials.
    /// </summary>
    private IMaterialSource TerrainMaterials(IMaterialSource inner) => _terrainMaterials
        = new TerrainMaterialSource(inner, this,
            hash => TerrainCell.TryParseMeshPath(Index?.Find(hash)?.Path!, out var cell) ? cell : null,
            cell => Index!.ReadTerrainCellTextures(cell));

    /// <summary>Let go of everything about the terrain: a new game or project
    /// is an unrelated terrain, and its edits and its archive's papers.</summary>
    private void ResetTerrain()
    {
        // A snapshot of the keys, because RemoveTerrainPreview removes each cell from the
        // dictionary being walked.
        foreach (TerrainCell stale in _terrainPreviews.Keys.ToArray())
            RemoveTerrainPreview(stale);
        _terrainPreviews.Clear();
        TerrainSurfaces.Clear();
        TerrainMasks.Clear();
        _terrainStroke = false;
        TerrainCursor = null;
        _terrainCommitted = null;
        // Without an index there is no archive to read. The sculptor stays null, and UpdateTerrain
        // does nothing until an index appears.
        if (Index is null) { Terrain = null; _terrainSource = null; return; }
        _terrainSource = new ArchiveTerrainSource(Index);
        Terrain = new(_terrainSource);
        // Interlocked, because a base arriving from a background read raises this event. The count
        // feeds TerrainVersion, so the arrival is drawn.
        Terrain.BaseLoaded += _ => Interlocked.Increment(ref _terrainBasesArrived);
    }

    public IReadOnlyList<string> TerrainLayerNames => _terrainSource?.LayerNames() ?? Array.Empty<string>();

    /// <summary>Previews for the edited cells, soon enough to follow a stroke
    /// and cheap enough not to build one per cell while the stroke lasts; and
    /// the prefetch of what is about to be painted.</summary>
    private void UpdateTerrain(double now)
    {
        if (Index is not null && Terrain is null)
            // Reloading the mod rebuilds the session, but an existing one was
            // missing the step, and a terrain that did not exist then could
            // not be read again by saying that it had loaded.
            ResetTerrain();
        _renderer.PumpReloadedTextures();
        TerrainSculptor? sculptor = Terrain;
        if (sculptor is null) return;
        UpdateRoadShapes(sculptor, now);  // first: what is around a road under edit
        // By identity: applying an edit writes a new record.
        ImmutableDictionary<string, TerrainCellData> committed = Document.Project.Changes.Terrain
            ?? ImmutableDictionary<string, TerrainCellData>.Empty;
        // A new committed record is not taken up in the middle of a stroke. Since this check runs
        // every frame, it is picked up on the first frame after the stroke ends.
        if (!ReferenceEquals(committed, _terrainCommitted) && !_terrainStroke)
        {
            sculptor.SetCommitted(committed);
            _terrainCommitted = committed;
        }
        if (now >= _nextTerrainPrefetch)
        {
            // Prefetching runs at most twice a second.
            _nextTerrainPrefetch = now + 0.5;
            sculptor.Ensure(sculptor.EditedCells);
            sculptor.Ensure(sculptor.ShapedCells);
            // Ahead of a stroke that may run along toward where the camera is
            // pointing, nearest cells first.
            if (TerrainMode)
            {
                Vector3 eye = Coordinates.ViewToGame(Camera.Eye);
                // A 320-unit radius around the eye, asked for nearest first.
                sculptor.Ensure(TerrainCell.Covering(new(eye.X, eye.Y), 320f)
                    .OrderBy(c => Vector2.DistanceSquared(c.Centre, new(eye.X, eye.Y))));
            }
        }
        if (TerrainCursor is Vector3 at)
            sculptor.Ensure(TerrainCell.Covering(new(at.X, at.Y), TerrainBrush.Radius + 8f));
        UpdateTerrainPreviews(now);
        // The sectors whose foliage stands on a changed cell are rebuilt, so
        // their trees and grass follow the ground that is drawn now.
        if (_terrainFollowCells.Count is not 0 && now >= _nextTerrainFollow)
        {
            foreach ((ulong hash, SectorRender render) in _sectorRender)
                if (render.FoliageCells is { } cells && cells.Overlaps(_terrainFollowCells))
                    _terrainDirtySectors.Add(hash);
            _terrainFollowCells.Clear();
            // What it follows may still be arriving — a sector's trees and
            // grass the next frame — so the answer's next chance is soon
            // after, and a little longer while the stroke lasts.
            _nextTerrainFollow = now + (_terrainStroke ? 0.4 : 0);
            if (_terrainDirtySectors.Count is not 0) _sceneDirty = true;
        }
    }

    /// <summary>One preview per cell with an edit on it: built once, then
    /// rebuilt a few times a second while it changes, since a stroke draws
    /// steadily and nothing is to be gained by seeing it later.</summary>
    private void UpdateTerrainPreviews(double now)
    {
        TerrainSculptor sculptor = Terrain!;
        bool present = false;
        foreach (TerrainCell cell in sculptor.EditedCells.ToArray())
        {
            TerrainBase? b = sculptor.Base(cell);
            if (b is null) continue;   // arriving; nothing to show for it yet
            if (!_terrainPreviews.TryGetValue(cell, out TerrainPreview? preview))
                _terrainPreviews[cell] = preview = new();
            int generation = sculptor.Generation(cell);
            if (preview.Generation == generation) continue;
            // One build a few times a second: nothing is gained by seeing
            // the cell while the stroke is still in its grip.
            if (_terrainStroke && now - preview.BuiltAt < 0.08) continue;
            TerrainCellEdit? edit = sculptor.Effective(cell);
            ulong hash = TerrainMeshHash(cell);
            MeshAsset asset = TerrainMesher.Preview(b, edit, cell.MeshPath + "#lanvorio", generation, true);
            if (preview.Asset is null)
            {
                // The bounds foliage is drawn within, found the first time and
                // kept for every rebuild, or the border would come and go with
                // the strokes.
                preview.Bounds = new(asset.Bounds.Min - new Vector3(0, FoliageBoundsDepth, 0),
                    asset.Bounds.Max + new Vector3(0, 600, 0));
                // The surface's points, once, at their ground positions.
                TerrainSurfaces[hash] = new(cell, TerrainMaskHash(cell), asset.Parts.Select(p => p.Vertices.Length).ToArray(),
                    asset.Parts.Select(p => p.Vertices.Select(v => { Vector3 game = Coordinates.ViewToGame(v.Position); return new Vector2(game.X, game.Y); }).ToArray()).ToArray());
            }
            // Every rebuild carries the first build's bounds, never its own.
            asset = asset with { Bounds = preview.Bounds };
            // The sector's foliage sets each tree on the ground that is drawn
            // now.
            _terrainFollowCells.Add(cell);
            // An in-place update happens only when the registered asset is still this preview's
            // previous build and the renderer accepts it. A first build, a replaced registration,
            // or a refused update makes the whole asset set be sent again.
            if (preview.Asset is not null
                && _assets.TryGetValue(hash, out MeshAsset? shown)
                && ReferenceEquals(shown, preview.Asset)
                && _renderer.UpdateWorldMeshInPlace(hash, asset))
                ;   // same surface, new heights: the slots keep their textures
            else
                present = true;
            preview.Asset = asset;
            preview.Generation = generation;
            preview.BuiltAt = now;
            _assets[hash] = asset;
            _gridDirty = true;
        }
        // A cell that is no longer edited gives the game's own shape back.
        foreach (TerrainCell gone in _terrainPreviews.Keys.Where(c => sculptor.Effective(c) is null).ToArray())
        {
            RemoveTerrainPreview(gone);
            present = true;
        }
        // One SetWorldAssets for all cells changed this frame, rather than one per cell.
        if (present)
        {
            SetWorldAssets();
            _sceneDirty = true;
        }
        // Textures are a second decision, made at most once a quarter second
        // while a stroke is on.
        foreach ((TerrainCell cell, TerrainPreview preview) in _terrainPreviews)
        {
            // Textures follow the mesh generation. A cell whose base has not arrived yet is
            // retried on the next frame.
            if (preview.TexturesGeneration == preview.Generation) continue;
            // 0.25 seconds is at most four texture rebuilds a second during a stroke.
            if (_terrainStroke && now - preview.TexturesAt < 0.25) continue;
            TerrainBase? b = sculptor.Base(cell);
            if (b is null) continue;
            UpdateTerrainTextures(cell, b, sculptor.Effective(cell));
            preview.TexturesGeneration = preview.Generation;
            preview.TexturesAt = now;
        }
    }

    /// <summary>The game's own shape again, an edit or shape gone with it
    /// taking its textures with it, and the sector noticing.</summary>
    private void RemoveTerrainPreview(TerrainCell cell)
    {
        _terrainPreviews.Remove(cell);
        // Queued so the foliage over this cell is rebuilt onto the game's own ground again.
        _terrainFollowCells.Add(cell);
        ulong hash = TerrainMeshHash(cell);
        // Surfaces are keyed on the mesh hash and masks on the mask hash, so each is removed under
        // its own key.
        TerrainSurfaces.TryRemove(hash, out TerrainSurfaceState _);
        TerrainMasks.TryRemove(TerrainMaskHash(cell), out MaskData _);
        // The game's own mesh where the streamer has one, else nothing.
        if (_streamer?.DrawableMeshes.FirstOrDefault(m => m.Key == hash).Value is { } original)
            _assets[hash] = original;
        else
            _assets.Remove(hash);
        _gridDirty = true;
    }

    /// <summary>The registered assets follow the previews (rebuilt on change);
    /// whether any of them changed is returned.</summary>
    private bool AddTerrainAssets()
    {
        bool dirtyMeshes = false;
        foreach ((TerrainCell cell, TerrainPreview preview) in _terrainPreviews)
        {
            if (preview.Asset is null) continue;
            ulong hash = TerrainMeshHash(cell);
            // Checked by reference: each rebuild is a new asset. This catches a table that has had
            // the game's mesh put back over the preview.
            if (!_assets.TryGetValue(hash, out MeshAsset? shown) || !ReferenceEquals(shown, preview.Asset))
            {
                _assets[hash] = preview.Asset;
                dirtyMeshes = true;
            }
        }
        return dirtyMeshes;
    }

    private void UpdateTerrainTextures(TerrainCell cell, TerrainBase b, TerrainCellEdit? edit)
    {
        ulong hash = TerrainMaskHash(cell);
        // The edit's paint is resolved against the base. With no edit, or an edit without paint,
        // the base paint itself is used.
        TerrainMasks[hash] = TerrainTextures.Mask(edit?.Paint?.Resolve(b) ?? b.Paint);
        // Rebuilt a few times a second while the mouse is down.
        _renderer.ReloadTexture(hash, true);
    }
}
