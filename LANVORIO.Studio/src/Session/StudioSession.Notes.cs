using System.Collections.Immutable;
using System.Diagnostics;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;
using LANVORIO.Core.Navigation;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Formats.Navigation;
using LANVORIO.Formats.Terrain;
using LANVORIO.Studio.Viewport;

namespace LANVORIO.Studio.Session;

/// <summary>The running application: a document, an async archive, a finished-world snapshot.</summary>
internal sealed partial class StudioSession : IDisposable
{
    // Viewport notes (ground points, lines, alignment boxes, object notes). The draft is
    // WORLD points being laid down right now; hover previews the next one under the cursor.
    // Pinned notes live on the document.
    public NoteKind NoteKindChoice { get; set; }

    /// <summary>Fires with the completed geometry for the mode's automation to resolve.
    /// IDs are the pieces under an object note, empty otherwise.</summary>
    public event Action<NoteKind, Vector3[], string[]>? NoteReady;

    public IReadOnlyList<Vector3> NoteDraftPoints => _noteDraft;

    public void UpdateNoteHover(Vector2? pixel, Vector2 viewport)
    {
        _noteHover = pixel is { } p ? PlacementPoint(p, viewport) : null;
    }

    /// <summary>Place the note's next point - for an object note, toggle the piece under the
    /// cursor. A double-click finishes a line or object note.</summary>
    public void NoteClick(Vector2 pixel, Vector2 viewport, bool additive)
    {
        bool doubleClick = IsNoteDoubleClick(pixel);
        switch (NoteKindChoice)
        {
            case NoteKind.Ground:
                Complete(NoteKind.Ground, [PlacementPoint(pixel, viewport)]);
                break;
            case NoteKind.Object:
                if (doubleClick)
                {
                    FinishNote();
                    break;
                }
                // Clicking a piece already in the list removes it, so the list never holds a piece
                // twice.
                if (Pick(pixel, viewport, additive, false) is { } piece && !_noteObjects.Remove(piece))
                {
                    _noteObjects.Add(piece);
                }
                break;
            case NoteKind.Line:
                // With fewer than two points, FinishNote does nothing and this click adds no point
                // either.
                if (doubleClick)
                {
                    FinishNote();
                    break;
                }
                _noteDraft.Add(PlacementPoint(pixel, viewport));
                break;
            case NoteKind.Alignment:
                // Two clicks: the first corner, then the opposite one.
                if (_noteDraft.Count == 0)
                {
                    _noteDraft.Add(PlacementPoint(pixel, viewport));
                }
                else
                {
                    Complete(NoteKind.Alignment, [_noteDraft[0], PlacementPoint(pixel, viewport)]);
                }
                break;
        }
    }

    public void NoteDrag(Vector2 from, Vector2 to, Vector2 viewport)
    {
        if (NoteKindChoice != NoteKind.Alignment)
        {
            return;
        }
        // The draft is cleared before the length check, so a drag under 4 pixels also discards a
        // first corner already placed, and completes nothing.
        _noteDraft.Clear();
        Vector3 a = PlacementPoint(from, viewport), b = PlacementPoint(to, viewport);
        if (Vector2.Distance(from, to) >= 4)
        {
            Complete(NoteKind.Alignment, [a, b]);
        }
    }

    /// <summary>Finish an open line, or pin the selected objects into one note - the
    /// double-click and Enter both land here.</summary>
    public bool FinishNote()
    {
        if (NoteKindChoice == NoteKind.Line && _noteDraft.Count >= 2)
        {
            Complete(NoteKind.Line, [.. _noteDraft]);
            return true;
        }
        if (NoteKindChoice == NoteKind.Object && _noteObjects.Count > 0)
        {
            string[] ids = [.. _noteObjects];
            Complete(NoteKind.Object, [.. ids.Select(ObjectAnchor)], ids);
            return true;
        }
        return false;
    }

    public bool CancelNote()
    {
        // False tells the caller there was nothing open. The hover point is left as it is.
        if (_noteDraft.Count == 0 && _noteObjects.Count == 0)
        {
            return false;
        }
        _noteDraft.Clear();
        _noteObjects.Clear();
        return true;
    }

    /// <summary>Undo the last point, or the last picked piece.</summary>
    public void NoteBackspace()
    {
        if (_noteDraft.Count > 0)
        {
            _noteDraft.RemoveAt(_noteDraft.Count - 1);
        }
        else if (_noteObjects.Count > 0)
        {
            _noteObjects.RemoveAt(_noteObjects.Count - 1);
        }
    }

    public void FrameNote(ProjectNote note)
        => FrameFromAbove(note.Points, $"Note {note.Number}", 15f);

    public string? SelectedNoteId { get; private set; }

    public void SelectNote(string? id)
    {
        if (id is not null && !Document.Notes.ContainsKey(id))
        {
            id = null;                             // a note that vanished just deselects
        }
        SelectedNoteId = id;
        if (id is not null)
        {
            Select(null);                          // one sidebar section selects at a time
        }
    }

    /// <summary>Delete the selected note, unless objects are selected.</summary>
    public bool DeleteSelectedNote()
    {
        string? id = SelectedNoteId;
        if (id is null || _selection.Count > 0)
        {
            return false;                          // Delete on an object still means delete
        }
        SelectedNoteId = null;
        Document.RemoveNote(id);
        return true;
    }

    public IReadOnlyList<NoteMark> NoteMarks()
    {
        List<NoteMark> marks = [];
        foreach (ProjectNote note in Document.Notes.Values)
        {
            if (!note.Resolved)
            {
                // Resolved notes get no mark.
                marks.Add(new(note.Number, note.Kind, [.. note.Points], note.Text, false, note.Id == SelectedNoteId));
            }
        }
        if (NoteDraftActive)
        {
            marks.Add(DraftMark());
        }
        return marks;
    }

    /// <summary>
    /// A ground note has no draft points, so hovering alone shows its preview.
    /// </summary>
    bool NoteDraftActive
    => _noteDraft.Count > 0 || _noteObjects.Count > 0 || (_noteHover is not null && NoteKindChoice == NoteKind.Ground);

    NoteMark DraftMark()
    {
        Vector3? hover = _noteHover;
        return NoteKindChoice switch
        {
            NoteKind.Ground => new(0, NoteKind.Ground, hover is { } h ? [h] : [], "Click to place the note", true, false),
            NoteKind.Line => new(0, NoteKind.Line, hover is { } h2 ? [.. _noteDraft, h2] : [.. _noteDraft],
                _noteDraft.Count >= 2 ? "Double-click or Enter to finish the line" : "Click each point of the line", true, false),
            NoteKind.Alignment => _noteDraft.Count switch
            {
                0 => new(0, NoteKind.Alignment, hover is { } h ? [h] : [],
                    "Drag a box, or click two opposite corners", true, false),
                _ => new(0, NoteKind.Alignment, [_noteDraft[0], hover ?? _noteDraft[0]], "Click the opposite corner", true, false),
            },
            _ => new(0, NoteKind.Object,
                [.. _noteObjects.Select(ObjectAnchor)],
                _noteObjects.Count > 0 ? "Click more pieces, double-click or Enter to finish" : "Click the pieces the note is about", true, false),
        };
    }

    /// <summary>Two clicks close enough in place and time are a double-click.</summary>
    bool IsNoteDoubleClick(Vector2 pixel)
    {
        long now = Stopwatch.GetTimestamp();
        // A click is a double-click only if it comes under 400 ms after the last recorded click
        // and under 8 pixels from it. A stamp of 0 means no click is waiting to pair.
        bool doubleClick = _noteLastClick != 0 && Stopwatch.GetElapsedTime(_noteLastClick, now) < TimeSpan.FromMilliseconds(400)
            && Vector2.Distance(pixel, _noteLastPixel) < 8;
        _noteLastClick = doubleClick ? 0 : now;   // a third click starts fresh, not a third point
        _noteLastPixel = pixel;
        return doubleClick;
    }

    void Complete(NoteKind kind, Vector3[] points, string[]? ids = null)
    {
        // An alignment box's height is incidental - keep the box robust however thin it was drawn.
        if (kind == NoteKind.Alignment && points.Length == 2)
        {
            float z = MathF.Min(points[0].Z, points[1].Z);
            // A box under 0.5 units tall has its second corner raised to 3 above the lower Z. Z
            // values 10.0 and 10.2 give a second corner at Z 13. This writes into the caller's
            // array.
            if (MathF.Max(points[0].Z, points[1].Z) - z < 0.5f)
            {
                points[1] = new(points[1].X, points[1].Y, z + 3);
            }
        }
        _noteDraft.Clear();
        _noteObjects.Clear();
        // The drafts are cleared before the event fires, so a handler that starts a new draft sees
        // an empty one.
        NoteReady?.Invoke(kind, points, ids ?? []);      // the automation decides the mode is finished
    }

    /// <summary>The project's outliner, or an empty one.</summary>
    public ProjectOutliner Outliner
        => Document.Project.Changes.Outliner ?? ProjectOutliner.Empty;

    /// <summary>The default folder, or <c>null</c> when none is set or it is no longer in the outliner.</summary>
    public string? ActiveFolder
    {
        // A folder missing from the outliner reads as null, but the stored value is kept.
        get => Document.DefaultFolder is { } folder && Outliner.Folders.ContainsKey(folder) ? folder : null;
        set => Document.DefaultFolder = value;
    }

    static NavBakeResult BakeNavigation(List<NavJob> jobs, GameArchiveIndex index,
        CachedStreamingSource? source, SectorSpatialIndex? spatial, ChangeSet changes,
        (Vector3 Origin, ImmutableArray<CollisionShape> Shapes)[] roads,
        TerrainShape[] shapes, CancellationToken cancellation)
    {
        Stopwatch clock = Stopwatch.StartNew();
        NavBakeResult result = new(new(StringComparer.Ordinal), new(StringComparer.Ordinal), [], 0, 0);
        RecastMesher recast = new();                 // the pass's scratch carries across tiles
        // Shared by every tile in this pass, so each sector is read at most once per bake.
        Dictionary<ulong, SectorSnapshot?> sectors = [];
        TerrainSculptor? sculptor = null;
        int rebuilt = 0;
        foreach (NavJob job in jobs)
        {
            // Cancellation is checked between tiles. It escapes the catch below, so a cancelled
            // bake returns no partial result.
            cancellation.ThrowIfCancellationRequested();
            string key = job.Key.ToString();
            try
            {
                NavAgentSettings agent = NavAgentSettings.Of(job.Key.Agent);
                NavTile? tile = NavPatcher.Patch(new(job.Key.X, job.Key.Y, agent,
                    job.Original, job.MinimumUp, job.MaximumUp, job.Zones), recast,
                    (low, high) => GatherNavigation(low, high,
                        sculptor ??= NavigationTerrain(index, changes, shapes), source, spatial,
                        changes, sectors, new NavCollisionBuilder(low, high, job.Key.Agent, index.CollisionMesh), roads, cancellation));
                // A null tile means the patcher found nothing to rebuild. The signature is still
                // recorded as current.
                if (tile is null)
                {
                    result.Unchanged[key] = job.Signature;
                }
                else
                {
                    result.Tiles[key] = NavTileData.From(tile, job.Signature);
                    rebuilt++;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                result.Errors.Add(Loc.F("tile {0}; {1}: {2}", job.Key.X, job.Key.Y, ex.Message));
                result.Unchanged[key] = job.Signature;   // never retried every tick
            }
        }
        return result with { Rebuilt = rebuilt, Seconds = clock.Elapsed.TotalSeconds };
    }

    /// <summary>The terrain the bake meshes: the archive's ground with the committed
    /// sculpting and the terrain shapes applied.</summary>
    static TerrainSculptor NavigationTerrain(GameArchiveIndex index, ChangeSet changes,
        TerrainShape[] shapes)
    {
        TerrainSculptor sculptor = new(new ArchiveTerrainSource(index));
        // A project without sculpting starts from an empty committed set.
        sculptor.SetCommitted(changes.Terrain ?? ImmutableDictionary<string, TerrainCellData>.Empty);
        if (shapes.Length > 0)
        {
            sculptor.SetShapes(shapes);
        }
        return sculptor;
    }

    /// <summary>The game's collision actors around the box, moved or deleted as the project
    /// changed them. Sectors that fail to load contribute nothing.</summary>
    static void GatherGameCollision(NavCollisionBuilder builder, Vector3 low, Vector3 high,
        CachedStreamingSource? source, SectorSpatialIndex? spatial, ChangeSet changes,
        Dictionary<ulong, SectorSnapshot?> sectors, CancellationToken cancellation)
    {
        // Without a streaming source or spatial index, the tile gets no game collision from here.
        if (source is null || spatial is null)
        {
            return;
        }
        // The query uses the sphere around the box. Low (0,0,0) and high (200,200,100) give centre
        // (100,100,50) and radius 150.
        Vector3 centre = (low + high) / 2;
        float radius = (high - low).Length() / 2;
        foreach (StreamingDescriptor descriptor in spatial.Query(centre, radius,
            4096, NeighborhoodPolicy.SupportsRuntime).Candidates)
        {
            Bounds3 core = descriptor.GameBounds;
            // The sphere query is looser than the box, so sectors whose game bounds miss the box
            // are dropped here.
            if (core.Min.X > high.X || core.Max.X < low.X || core.Min.Y > high.Y
                || core.Max.Y < low.Y || core.Min.Z > high.Z || core.Max.Z < low.Z)
            {
                continue;
            }
            if (!sectors.TryGetValue(descriptor.Sector.Hash, out SectorSnapshot? snapshot))
            {
                try
                {
                    snapshot = NeighborhoodPolicy.Variant(source.ReadSectorAsync(
                        descriptor.Sector.Hash, 256L * 1024 * 1024,
                        cancellation).GetAwaiter().GetResult(), descriptor, VariantSelection.Default);
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                {
                    snapshot = null;
                }
                // Failed reads are cached as null too, so a failing sector is tried once per bake
                // rather than once per tile.
                sectors[descriptor.Sector.Hash] = snapshot;
            }
            if (snapshot is null)
            {
                continue;
            }
            // A default ImmutableArray throws when enumerated, so it is tested before the loop.
            if (!snapshot.CollisionActors.IsDefaultOrEmpty)
            {
                foreach (CollisionActorRecord actor in snapshot.CollisionActors)
                {
                    // A deleted actor adds no collision, and a moved one uses the edited
                    // transform.
                    changes.Modified.TryGetValue(ActorId(snapshot, actor), out PlacementEdit? edit);
                    if (edit?.Deleted == true)
                    {
                        continue;
                    }
                    PlacementTransform transform = edit?.Transform ?? actor.Transform;
                    Vector3 p = transform.Position;
                    // The largest distance by which the actor's position lies outside the box on
                    // any axis, negative when inside. For a box spanning X 0..100, an actor at X
                    // 450 (inside on Y and Z) gives 350 and is kept; at X 520 it gives 420 and is
                    // skipped. Only the position is tested, not the shapes' extent.
                    float beyond = MathF.Max(MathF.Max(MathF.Max(low.X - p.X, p.X - high.X), MathF.Max(low.Y - p.Y, p.Y - high.Y)), MathF.Max(low.Z - p.Z, p.Z - high.Z));
                    if (beyond > 400)
                    {
                        continue;     // the runtime query that adds it would not have returned it
                    }
                    builder.Add(transform, actor.Shapes, actor.CookedSector,
                        NavArea.Blocked, edit?.DisabledShapes ?? default);
                }
            }
        }
    }
}
