using System.Numerics;

namespace LANVORIO.Core.Terrain;

/// <summary>Holds the terrain's loaded bases, the committed edits and the stroke in progress, and applies
/// brush strokes and shapes on top of them.</summary>
public sealed class TerrainSculptor
{
  private ITerrainSource _source;
  private readonly System.Collections.Concurrent.ConcurrentDictionary<TerrainCell, TerrainBase> _bases = new();
  private readonly System.Collections.Concurrent.ConcurrentDictionary<TerrainCell, System.Threading.Tasks.Task> _loading = new();
  private readonly Dictionary<TerrainCell, (string Hash, TerrainCellEdit Edit)> _committed = new();
  private readonly Dictionary<TerrainCell, TerrainCellEdit> _working = new();
  private readonly Dictionary<TerrainCell, int> _generations = new();
  private TerrainBrush? _brush;
  private float? _flattenTarget;
  private readonly Dictionary<string, TerrainShape> _shapes = new(StringComparer.Ordinal);
  private readonly Dictionary<TerrainCell, List<ShapeField>> _shapeFields = new();
  private readonly Dictionary<TerrainCell, (int Generation, TerrainCellEdit? Edit)> _effective = new();
  private const int CellSteps = 256;
  private Vector2 _rampStart;
  private float? _rampStartHeight;
  private readonly HashSet<TerrainCell> _rampCells = new();
  private int _erosionSeed;

  public TerrainSculptor(ITerrainSource source)
  { _source = source; }
  public int Version { get; private set; }

  public bool Stroking => _brush != null;

  public TerrainBrush? Brush => _brush;

  public event Action<TerrainCell>? BaseLoaded;

  public TerrainBase? Base(TerrainCell cell) => _bases.TryGetValue(cell, out var loaded) ? loaded : null;

  public bool IsKnown(TerrainCell cell) => _bases.ContainsKey(cell);

  /// <summary>
  /// This drops cells whose read failed, which sit in _bases with a null value.
  /// </summary>
  public IEnumerable<TerrainCell> LoadedCells => _bases.Where(b => b.Value != null).Select(b => b.Key);

  public void Ensure(IEnumerable<TerrainCell> cells)
  {
    foreach (var cell in cells)
    {
      // A cell counts as known once it is in _bases, even with a null base after a failed read. A
      // cell already known or already loading is not queued again.
      if (!_bases.ContainsKey(cell) && !_loading.ContainsKey(cell))
      {
        // The task is stored before it starts, so its own removal always comes after the store.
        var task = new System.Threading.Tasks.Task(() =>
        {
          TerrainBase? read = null;
          try { read = _source.Read(cell); }
          catch (Exception) { read = null; }
          // The base is stored before the loading entry is removed, so Pending and IsKnown never
          // both say the cell is absent while it is in flight.
          _bases[cell] = read;
          _loading.TryRemove(cell, out _);
          // BaseLoaded is raised on the thread-pool thread, not the caller's thread.
          if (read != null) BaseLoaded?.Invoke(cell);
        });
        _loading[cell] = task;
        task.Start(System.Threading.Tasks.TaskScheduler.Default);
      }
    }
  }

  /// <summary>Loads cells' bases synchronously, waiting first on any read already in flight.</summary>
  public void Load(IEnumerable<TerrainCell> cells, System.Threading.CancellationToken cancellation = default)
  {
    foreach (var cell in cells)
    {
      // Waiting on a read already in flight avoids a second Read of the same cell. That task
      // stores a null on failure, and the ContainsKey check below then skips the cell.
      if (_loading.TryGetValue(cell, out var pending))
        pending.Wait(cancellation);
      if (!_bases.ContainsKey(cell))
        _bases[cell] = _source.Read(cell, cancellation);
    }
  }

  /// <summary>One cell's base, read now if it is not in yet; null where the game has no ground.</summary>
  public TerrainBase? ReadCell(TerrainCell cell, System.Threading.CancellationToken cancellation = default)
  {
    Load([cell], cancellation);
    return Base(cell);
  }

  /// <summary>Whether the edits drill any hole in the cell; its base is read first, so heights
  /// asked of it afterwards are answered.</summary>
  public bool HasHoleAt(TerrainCell cell) => ReadCell(cell) is not null && Edit(cell)?.Holes?.Contains(true) == true;

  public bool Pending => _loading.IsEmpty == false;

  public IEnumerable<TerrainCell> EditedCells
    => _committed.Keys.Union(_working.Keys).Union(_shapeFields.Keys.Where(c => Effective(c) != null));

  public int Generation(TerrainCell cell) => _generations.GetValueOrDefault(cell);

  public TerrainCellEdit? Edit(TerrainCell cell)
    => _working.TryGetValue(cell, out var pending) ? pending : _committed.TryGetValue(cell, out var committed) ? committed.Edit : null;

  public IReadOnlyCollection<TerrainShape> Shapes => _shapes.Values;

  public IEnumerable<TerrainCell> ShapedCells => _shapeFields.Keys;

  public void SetShapes(IEnumerable<TerrainShape> shapes)
  {
    var wanted = new Dictionary<string, TerrainShape>(StringComparer.Ordinal);
    foreach (var shape in shapes) wanted[shape.Key] = shape;
    // A shape counts as unchanged only when it is the same instance under the same key. Passing a
    // new object with equal content rebuilds its fields.
    foreach (var (key, shape) in _shapes.ToArray())
      if (!wanted.TryGetValue(key, out var now) || !ReferenceEquals(now, shape))
        RemoveShape(key);
    foreach (var (key, shape) in wanted)
      if (!_shapes.ContainsKey(key)) AddShape(shape);
  }

  private void RemoveShape(string key)
  {
    _shapes.Remove(key);
    foreach (var (cell, fields) in _shapeFields.ToArray())
    {
      // Only cells that actually held a field of this shape are touched. A cell left with no
      // fields is removed, so Effective goes back to the plain edit.
      if (fields.RemoveAll(f => f.Shape.Key == key) != 0)
      {
        if (fields.Count == 0) _shapeFields.Remove(cell);
        Touch(cell);
      }
    }
  }

  private void AddShape(TerrainShape shape)
  {
    _shapes[shape.Key] = shape;
    // A line with fewer than two points is recorded but never rasterised, so it affects no cell.
    if (shape.Line.Length < 2) return;
    // The band must also cover how far the line lies from the ground under it, or the falloff
    // would not reach the ground it has to meet.
    var drop = 0f;
    foreach (var node in shape.Line)
      drop = MathF.Max(drop, UserHeightAt(new Vector2(node.X, node.Y)) is { } ground ? MathF.Abs(node.Z - 0.2f - ground) : 10f);
    var reach = TerrainShaping.Reach(shape, drop);
    var lo = new Vector2(shape.Line.Min(p => p.X), shape.Line.Min(p => p.Y)) - new Vector2(reach);
    var hi = new Vector2(shape.Line.Max(p => p.X), shape.Line.Max(p => p.Y)) + new Vector2(reach);
    var from = TerrainCell.At(lo);
    var to = TerrainCell.At(hi);
    for (var y = from.Y; y <= to.Y; y++)
      for (var x = from.X; x <= to.X; x++)
      {
        var cell = new TerrainCell(x, y);
        if (TerrainShaping.Rasterize(shape, cell, reach) is { } field)
        {
          if (!_shapeFields.TryGetValue(cell, out var fields)) _shapeFields[cell] = fields = new List<ShapeField>();
          // Fields are kept sorted by shape key so overlapping shapes apply in the same order
          // however they were added.
          fields.Add(field); fields.Sort((a, b) => string.CompareOrdinal(a.Shape.Key, b.Shape.Key));
          Touch(cell);
        }
      }
  }

  /// <summary>A cell's edit with the shapes applied. Null when neither shapes nor edits touch the cell,
  /// so an untouched cell costs the same as never having heard of terrain editing.</summary>
  public TerrainCellEdit? Effective(TerrainCell cell)
  {
    var edit = Edit(cell);
    if (!_shapeFields.TryGetValue(cell, out var fields)) return edit;
    var generation = Generation(cell);
    // Effective results are cached per cell by generation. Every change to edits, shapes or the
    // stroke has to go through Touch, or this returns a stale result.
    if (_effective.TryGetValue(cell, out var cached) && cached.Generation == generation) return cached.Edit;
    var baseCell = Base(cell);
    // No cache entry is written here, so once the base arrives the shapes are computed without
    // needing a Touch.
    if (baseCell == null) return edit; // no ground loaded yet: the shapes wait for it
    float[]? height = null;
    // There are 257 steps a side because a cell holds both its edges: 257 * 257 = 66049, the
    // length of every Height array.
    for (var y = 0; y < 257; y++)
      for (var x = 0; x < 257; x++)
      {
        var index = TerrainBase.Index(x, y);
        var visual = baseCell.VisualAt(x, y);
        if (float.IsNaN(visual)) continue;
        // Shapes apply over the absolute surface, visual plus delta, and the result is turned back
        // into a delta. That keeps the stored array in the same units as user edits.
        var before = edit?.Height?[index] ?? 0f;
        var after = TerrainShaping.Apply(fields, index, visual + before) - visual;
        // A change under 1e-4 is ignored, so a cell the shapes barely graze keeps sharing the
        // edit's own array and no clone is made.
        if (MathF.Abs(after - before) < 1e-4f) continue;
        // The edit's array is cloned before writing, so the committed or working Height is never
        // changed by shaping.
        height ??= edit?.Height is { } h ? (float[])h.Clone() : new float[66049];
        height[index] = after;
      }
    bool[]? plants = null;
    // Plant clearing is sampled at 128 x 128 one-metre squares. Square (gx, gy) is read at lattice
    // step (2gx+1, 2gy+1), which is its centre at half-metre steps.
    for (var gy = 0; gy < 128; gy++)
      for (var gx = 0; gx < 128; gx++)
      {
        var square = gy * 128 + gx;
        // A square the edit already clears stays cleared; shapes only add clearing and never take
        // it away.
        if (edit?.NoPlants?[square] == true) continue;
        if (!TerrainShaping.ClearsPlants(fields, TerrainBase.Index(2 * gx + 1, 2 * gy + 1))) continue;
        plants ??= edit?.NoPlants is { } cleared ? (bool[])cleared.Clone() : new bool[16384];
        plants[square] = true;
      }
    TerrainCellEdit? result;
    if (height != null || plants != null)
      result = new TerrainCellEdit
      {
        Cell = cell, Height = height ?? edit?.Height, Holes = edit?.Holes,
        Paint = edit?.Paint, NoPlants = plants ?? edit?.NoPlants,
      };
    else result = edit;
    _effective[cell] = (generation, result);
    return result;
  }


  /// <summary>Replaces the committed edits with those the terrain file declares: cells whose hash is
  /// unchanged are kept, unreadable cells are skipped, and cells the file no longer holds are dropped.</summary>
  public void SetCommitted(IReadOnlyDictionary<string, TerrainCellData> terrain)
  {
    var seen = new HashSet<TerrainCell>();
    foreach (var (address, data) in terrain)
    {
      TerrainCell cell;
      try { cell = TerrainCell.Parse(address); }
      catch (FormatException) { continue; }
      seen.Add(cell);
      // A matching hash keeps the existing edit and its generation, so consumers don't
      // re-rasterise cells the file left unchanged.
      if (_committed.TryGetValue(cell, out var existing) && existing.Hash == data.Hash) continue;
      TerrainCellEdit edit;
      try { edit = data.Read(); }
      catch (InvalidDataException) { continue; } // one bad cell shouldn't discard the terrain's other edits
      _committed[cell] = (data.Hash, edit);
      Touch(cell);
    }
    // The keys are copied with ToArray before removing, since the dictionary can't be changed
    // while it is being enumerated.
    foreach (var cell in _committed.Keys.Where(c => !seen.Contains(c)).ToArray())
    { _committed.Remove(cell); Touch(cell); }
  }

  /// <summary>Bumps a cell's generation so consumers know when to re-read the cell's edit. Also bumps
  /// the global Version so callers can detect any terrain change cheaply.</summary>
  private void Touch(TerrainCell cell)
  {
    // A cell never touched reads as generation 0, so the first Touch makes it 1. That differs from
    // the default, which lets Effective's cache spot the change.
    _generations[cell] = _generations.GetValueOrDefault(cell) + 1;
    Version++;
  }


  /// <summary>A world position's lattice index (each holder owns its south-west edge) and the holder's grid.</summary>
  private static (TerrainCell Cell, int X, int Y) Owner(long gx, long gy)
  {
    // Floor division, so negative steps land in the cell to the south-west. For example gx = -1
    // gives tx = -1 and a local x of 255, not 0.
    var tx = (int)Math.Floor((double)gx / CellSteps);
    var ty = (int)Math.Floor((double)gy / CellSteps);
    // The +16384 offset moves the signed step quotient into the cell coordinate range that
    // TerrainCell uses. The local X and Y come out in 0..255 here; only Holders produces 256.
    return (new TerrainCell(tx + TerrainCell.Origin, ty + TerrainCell.Origin), (int)(gx - tx * (long)CellSteps), (int)(gy - ty * (long)CellSteps));
  }

  /// <summary>
  /// A lattice step on a cell's west or south edge is shared with the neighbour to that side, so it
  /// is also yielded there at index 256 (CellSteps). A corner step yields four holders. Writes go
  /// to every holder so seams stay matched.
  /// </summary>
  private static IEnumerable<(TerrainCell Cell, int X, int Y)> Holders(long gx, long gy)
  {
    var (cell, x, y) = Owner(gx, gy);
    yield return (cell, x, y);
    if (x == 0) yield return (new TerrainCell(cell.X - 1, cell.Y), CellSteps, y);
    if (y == 0) yield return (new TerrainCell(cell.X, cell.Y - 1), x, CellSteps);
    if (x == 0 && y == 0) yield return (new TerrainCell(cell.X - 1, cell.Y - 1), CellSteps, CellSteps);
  }

  /// <summary>The lattice's combined delta at an integer step, read from the first cell holding the step
  /// that has a base. Null outside every loaded cell.</summary>
  public float? LatticeDelta(long gx, long gy) => LatticeDelta(gx, gy, false);

  private float? LatticeDelta(long gx, long gy, bool committed)
  {
    // The first holder with a base is used. Shared edge steps are written to every holder, so any
    // of them gives the same value.
    foreach (var (cell, x, y) in Holders(gx, gy))
      if (Base(cell) is { } baseCell)
      {
        // The sculpted authored ground first, then the shapes over it.
        var user = (committed ? _committed.TryGetValue(cell, out var saved) ? saved.Edit : null : Edit(cell))?.Height?[TerrainBase.Index(x, y)] ?? 0f;
        if (_shapeFields.TryGetValue(cell, out var shapeFields) && !float.IsNaN(baseCell.VisualAt(x, y)))
          user = TerrainShaping.Apply(shapeFields, TerrainBase.Index(x, y), baseCell.VisualAt(x, y) + user) - baseCell.VisualAt(x, y);
        return user;
      }
    return null;
  }

  /// <summary>One integer step of the user's edit delta, without shapes. Null outside every loaded cell.</summary>
  private float? UserLatticeDelta(long gx, long gy)
  {
    foreach (var (cell, x, y) in Holders(gx, gy))
      if (Base(cell) != null)
        return Edit(cell)?.Height?[TerrainBase.Index(x, y)] ?? 0f;
    return null;
  }

  public IEnumerable<TerrainCell> StrokeCells => _working.Keys;

  /// <summary>The committed delta at a world position - <see cref="DeltaAt(Vector2)"/> with only the
  /// committed edits.</summary>
  public float CommittedDeltaAt(Vector2 position) => DeltaAt(position, true);

  public float? LatticeHeight(long gx, long gy)
  {
    foreach (var (cell, x, y) in Holders(gx, gy))
      if (Base(cell) is { } baseCell)
      {
        var visual = baseCell.VisualAt(x, y);
        // A NaN visual means no ground at this holder, so the next holder sharing the step is
        // tried.
        if (float.IsNaN(visual)) continue;
        var index = TerrainBase.Index(x, y);
        var surface = visual + (Edit(cell)?.Height?[index] ?? 0f);
        // The shapes apply over the edited surface.
        return _shapeFields.TryGetValue(cell, out var shapes) ? TerrainShaping.Apply(shapes, index, surface) : surface;
      }
    return null;
  }

  private float? UserLatticeHeight(long gx, long gy)
  {
    foreach (var (cell, x, y) in Holders(gx, gy))
      if (Base(cell) is { } baseCell)
      {
        var visual = baseCell.VisualAt(x, y);
        if (float.IsNaN(visual)) continue;
        return visual + (Edit(cell)?.Height?[TerrainBase.Index(x, y)] ?? 0f);
      }
    return null;
  }

  /// <summary>The surface the brush, its bar readout and the terrain editor all quote - the authored
  /// heightfield only. Kept as a named entry point so callers say which surface they want.</summary>
  public float? EditedGroundAt(Vector2 position) => UserHeightAt(position);

  /// <summary>The authored surface (base plus edits, without shapes), read bilinearly between the
  /// half-metre lattice steps. Null where any of the four steps is off the field.</summary>
  private float? UserHeightAt(Vector2 position)
  {
    var u = position.X / 0.5f;
    var v = position.Y / 0.5f;
    var gx = (long)MathF.Floor(u); var gy = (long)MathF.Floor(v);
    var fx = u - gx; var fy = v - gy;
    if (UserLatticeHeight(gx, gy) is not { } h00 || UserLatticeHeight(gx + 1, gy) is not { } h10
        || UserLatticeHeight(gx, gy + 1) is not { } h01 || UserLatticeHeight(gx + 1, gy + 1) is not { } h11) return null;
    return float.Lerp(float.Lerp(h00, h10, fx), float.Lerp(h01, h11, fx), fy);
  }

  /// <summary>The edits' added delta at a world position, bilinear between lattice steps. Outside every
  /// cell the brush adds nothing.</summary>
  public float DeltaAt(Vector2 position) => DeltaAt(position, false);

  private float DeltaAt(Vector2 position, bool committed)
  {
    // Steps outside every loaded cell count as a zero delta here, unlike the height queries, which
    // return null.
    float D(long x, long y) => LatticeDelta(x, y, committed) ?? 0f;
    var u = position.X / 0.5f; var v = position.Y / 0.5f;
    var gx = (long)MathF.Floor(u); var fx = u - gx; var gy = (long)MathF.Floor(v); var fy = v - gy;
    return float.Lerp(float.Lerp(D(gx, gy), D(gx + 1, gy), fx), float.Lerp(D(gx, gy + 1), D(gx + 1, gy + 1), fx), fy);
  }

  /// <summary>The shaped, edited surface at a world position, bilinear between lattice steps.</summary>
  public float? HeightAt(Vector2 position)
  {
    var u = position.X / 0.5f;
    var v = position.Y / 0.5f;
    var gx = (long)MathF.Floor(u); var gy = (long)MathF.Floor(v);
    var fx = u - gx; var fy = v - gy;
    if (LatticeHeight(gx, gy) is not { } h00 || LatticeHeight(gx + 1, gy) is not { } h10
        || LatticeHeight(gx, gy + 1) is not { } h01 || LatticeHeight(gx + 1, gy + 1) is not { } h11) return null; // off every cell
    return float.Lerp(float.Lerp(h00, h10, fx), float.Lerp(h01, h11, fx), fy);
  }

  /// <summary>Whether the edit drills a hole through the metre square under a world position.</summary>
  public bool IsHole(Vector2 position)
  {
    var cell = TerrainCell.At(position);
    // A hole only means something where an edit says it does.
    var holes = Edit(cell)?.Holes;
    if (holes == null) return false;
    var local = position - cell.Minimum;
    // The position is clamped to squares 0..127, so a point exactly on the cell's far edge reads
    // the last square.
    int gx = Math.Clamp((int)local.X, 0, 127), gy = Math.Clamp((int)local.Y, 0, 127);
    return holes[gy * 128 + gx];
  }

  /// <summary>Looks along a ray for where the terrain surface is, stepping by half a metre (longer over
  /// unloaded ground) until the ray passes under it and then bisecting - far cheaper than meshing the
  /// terrain to test a click. A crossing that lands in a hole is passed through.</summary>
  public Vector3? Raycast(Vector3 origin, Vector3 direction, float maxDistance = 2_000f)
  {
    if (direction.LengthSquared() < 1e-12f) return null;
    direction = Vector3.Normalize(direction);
    var step = 0.5f;
    var lastClear = 0f;
    // Whether the previous sample was above the ground; unknown over unloaded ground.
    bool? above = null;
    // Over unloaded ground the step grows by 1.5x per sample up to 4 m (0.5, 0.75, 1.125 ... 4).
    // It drops back to 0.5 once ground is found.
    for (var at = 0f; at <= maxDistance; at += step)
    {
      var p = origin + direction * at;
      // Reaching unknown ground clears 'above', so a crossing is only detected between two loaded
      // samples.
      if (HeightAt(new Vector2(p.X, p.Y)) is not { } ground) { above = null; lastClear = at; step = Math.Min(step * 1.5f, 4f); continue; }
      step = 0.5f;
      var over = p.Z >= ground;
      if (above == true && !over)
      {
        var low = lastClear; var high = at;
        // Twenty halvings shrink a 0.5 m bracket to under a micrometre.
        for (var i = 0; i < 20; i++)
        {
          var mid = (low + high) / 2f;
          var q = origin + direction * mid;
          if (HeightAt(new Vector2(q.X, q.Y)) is { } g && q.Z >= g) low = mid; else high = mid;
        }
        var hit = origin + direction * high;
        // A hole lets the ray through to whatever is under it.
        if (!IsHole(new Vector2(hit.X, hit.Y)))
        {
          // The hit is snapped onto the surface, so the small bisection error doesn't put the
          // point above or below it.
          hit.Z = HeightAt(new Vector2(hit.X, hit.Y)) ?? hit.Z;
          return hit;
        }
      }
      // A crossing inside a hole is ignored. The ray is then under the ground, so 'above' turns
      // false, and it needs an upward crossing and another downward one to hit again.
      above = over;
      lastClear = at;
    }
    return null;
  }

  /// <summary>Begin a stroke: drops any uncommitted one, and fixes the target height for flattening and
  /// the ramp's start at the ground under the click.</summary>
  public void BeginStroke(TerrainBrush brush, Vector2 start)
  {
    // Cancelling first throws away any half-done working edits, so a new stroke never starts from
    // an old preview.
    CancelStroke();
    _brush = brush.Validated();
    // The flatten target is taken once at the press. Moving the brush later doesn't change it. It
    // can be null off the ground, and then Flatten does nothing.
    _flattenTarget = _brush.TargetHeight ?? HeightAt(start);
    _rampStart = start;
    _rampStartHeight = HeightAt(start);
    _rampCells.Clear();
    // The erosion seed comes from the brush seed, so replaying one stroke gives the same droplets.
    // It then goes up by one per stamp.
    _erosionSeed = _brush.Seed * 7919;
  }

  public Vector2? RampStart => _brush?.Kind == TerrainBrushKind.Ramp ? _rampStart : null;

  public void CancelStroke()
  {
    if (_brush == null) return;
    _brush = null;
    // Each dropped cell is touched so viewers go back to the committed edit.
    foreach (var cell in _working.Keys.ToArray()) { _working.Remove(cell); Touch(cell); }
  }

  private TerrainCellEdit? Working(TerrainCell cell)
  {
    if (_working.TryGetValue(cell, out var edit)) return edit;
    // Without a base no working edit is made. Callers skip such cells, so edits never exist over
    // unloaded ground.
    if (Base(cell) == null) return null;
    // A clone of the committed edit, so stroke changes stay out of the committed state until
    // EndStroke.
    edit = _committed.TryGetValue(cell, out var committed) ? committed.Edit.Clone() : new TerrainCellEdit { Cell = cell };
    _working[cell] = edit;
    return edit;
  }

  /// <summary>Stamp one point of the current stroke - call as the brush moves. Returns which cells
  /// changed so a viewer can re-rasterise just those.</summary>
  public IReadOnlyCollection<TerrainCell> Stamp(Vector2 centre, float amount = 1f)
  {
    if (_brush is not { } brush) throw new InvalidOperationException("Begin a stroke first.");
    // Non-finite positions and non-positive amounts do nothing, but a stroke must still have
    // begun.
    if (!float.IsFinite(centre.X) || !float.IsFinite(centre.Y) || !float.IsFinite(amount) || amount <= 0)
      return Array.Empty<TerrainCell>();
    var changed = new HashSet<TerrainCell>();
    switch (brush.Kind)
    {
      case TerrainBrushKind.Hole:
        StampHoles(brush, centre, changed); break;
      case TerrainBrushKind.Paint:
        StampPaint(brush, centre, amount, changed); break;
      case TerrainBrushKind.Restore:
        StampHeights(brush, centre, amount, changed);
        // Restore zeroes height deltas, fills holes, eases paint back to the base and clears plant
        // clearing, all in one stamp.
        StampHoles(brush with { Erase = true }, centre, changed);
        StampPaint(brush, centre, amount, changed);
        StampPlants(brush with { Erase = true }, centre, changed); break;
      case TerrainBrushKind.ClearPlants:
        StampPlants(brush, centre, changed); break;
      case TerrainBrushKind.Erode:
        StampErosion(brush, centre, amount, changed); break;
      case TerrainBrushKind.Ramp:
        StampRamp(brush, centre, changed); break;
      default: StampHeights(brush, centre, amount, changed); break;
    }
    foreach (var cell in changed) Touch(cell);
    return changed;
  }

  /// <summary>Height edits: the change is computed in WORLD space (so the brush stays locked to the
  /// ground across seams) and applied to the delta at each covering cell.</summary>
  private void StampHeights(TerrainBrush brush, Vector2 centre, float amount, HashSet<TerrainCell> changed)
  {
    var radius = brush.Radius;
    // The smoothing pad is radius / 3 steps, clamped to 2..24. For example radius 12 m gives 4
    // steps, 2 m of margin.
    var pad = brush.Kind == TerrainBrushKind.Smooth ? Math.Clamp((int)MathF.Round(radius / 6f / 0.5f), 2, 24) : 0;
    var gx0 = (long)MathF.Floor((centre.X - radius) / 0.5f); var gx1 = (long)MathF.Ceiling((centre.X + radius) / 0.5f);
    var gy0 = (long)MathF.Floor((centre.Y - radius) / 0.5f); var gy1 = (long)MathF.Ceiling((centre.Y + radius) / 0.5f);
    var width = (int)(gx1 - gx0 + 1); var height = (int)(gy1 - gy0 + 1);
    // The stamp is skipped when width * height passes 4,000,000. A 500 m radius gives 2001 * 2001,
    // about 4.0 million, right at the limit.
    if ((long)width * height > 4_000_000) return; // a stray huge radius shouldn't be able to hang the game
    // Smoothing reads `pad` steps beyond the footprint so the average has real neighbours at every edge.
    var h = width + 2 * pad; var w = height + 2 * pad;
    var visual = new float[h * w];
    for (var y = 0; y < w; y++)
      for (var x = 0; x < h; x++)
        visual[y * h + x] = UserLatticeHeight(gx0 - pad + x, gy0 - pad + y) ?? float.NaN;
    var smoothed = pad > 0 ? BoxBlur(visual, h, w, pad) : null;
    var writes = new List<(long X, long Y, float Delta)>();
    for (var y = 0; y < height; y++)
      for (var x = 0; x < width; x++)
      {
        var gx = gx0 + x; var gy = gy0 + y;
        var world = new Vector2(gx * 0.5f, gy * 0.5f);
        var influence = brush.Falloff(Vector2.Distance(world, centre));
        if (influence <= 0) continue;
        var vertical = visual[(y + pad) * h + x + pad];
        if (float.IsNaN(vertical)) continue; // no ground here to move
        // The delta is taken from the first holder. The new absolute delta is then written to
        // every holder, which keeps shared edges equal.
        if (UserLatticeDelta(gx, gy) is not { } current) continue; // open sea: nothing to solve there
        var delta = brush.Kind switch
        {
          TerrainBrushKind.Raise => (brush.Erase ? -1 : 1) * brush.Strength * amount * influence,
          TerrainBrushKind.Lower => (brush.Erase ? 1 : -1) * brush.Strength * amount * influence,
          TerrainBrushKind.Smooth => float.IsNaN(smoothed![(y + pad) * h + x + pad])
              ? 0f : (smoothed[(y + pad) * h + x + pad] - vertical) * Math.Clamp(brush.Strength * amount * influence, 0f, 1f),
          TerrainBrushKind.Flatten => _flattenTarget is { } target
              ? (target - vertical) * Math.Clamp(brush.Strength * amount * influence, 0f, 1f) : 0f,
          TerrainBrushKind.Mountain => brush.Strength * amount * influence * (0.25f + 0.75f * TerrainNoise.Ridged(world.X / brush.NoiseScale, world.Y / brush.NoiseScale, brush.Seed, 5)),
          TerrainBrushKind.Roughen => brush.Strength * amount * influence
              * (TerrainNoise.Fbm(world.X / brush.NoiseScale, world.Y / brush.NoiseScale, brush.Seed, 5) - 0.5f) * 2f,
          TerrainBrushKind.Restore => -current * Math.Clamp(brush.Strength * amount * influence, 0f, 1f),
          TerrainBrushKind.Terrace => (TerrainBrush.Terraced(vertical, brush.NoiseScale) - vertical)
              * Math.Clamp(brush.Strength * amount * influence, 0f, 1f),
          _ => 0f,
        };
        if (delta == 0 || !float.IsFinite(delta)) continue;
        // Writes are collected first and applied after the loop. That way each step's delta uses
        // values from before this stamp, not ones already changed in it.
        writes.Add((gx, gy, current + delta));
      }
    foreach (var (gx, gy, value) in writes)
      foreach (var (cell, writeX, writeY) in Holders(gx, gy))
      {
        if (Working(cell) is not { } edit) continue; // open sea: nothing there to raise or flatten
        (edit.Height ??= new float[66049])[TerrainBase.Index(writeX, writeY)] = value;
        changed.Add(cell);
      }
  }

  /// <summary>
  /// A separable box blur: rows first, then columns. Each output is the mean of the non-NaN samples
  /// in its window, and it is NaN only where the whole window is NaN.
  /// </summary>
  private static float[] BoxBlur(float[] source, int width, int height, int radius)
  {
    var horizontal = new float[source.Length];
    for (var y = 0; y < height; y++)
      for (var x = 0; x < width; x++)
      {
        // A missing sample isn't data - folding it in as "ground" is an invented cliff
        // at the waterline or a rim, so it's SKIPPED; the average is over real ground.
        float total = 0; var count = 0;
        for (var k = Math.Max(0, x - radius); k <= Math.Min(width - 1, x + radius); k++)
          if (!float.IsNaN(source[y * width + k])) { total += source[y * width + k]; count++; }
        horizontal[y * width + x] = count > 0 ? total / count : float.NaN;
      }
    var output = new float[source.Length];
    for (var y = 0; y < height; y++)
      for (var x = 0; x < width; x++)
      {
        float total = 0; var count = 0;
        for (var k = Math.Max(0, y - radius); k <= Math.Min(height - 1, y + radius); k++)
          if (!float.IsNaN(horizontal[k * width + x])) { total += horizontal[k * width + x]; count++; }
        output[y * width + x] = count > 0 ? total / count : float.NaN;
      }
    return output;
  }

  /// <summary>Hole edits: every covered square whose centre lies inside the brush is drilled, or filled
  /// again when erasing.</summary>
  private void StampHoles(TerrainBrush brush, Vector2 centre, HashSet<TerrainCell> changed)
  {
    var radius = brush.Radius;
    foreach (var cell in TerrainCell.Covering(centre, radius))
    {
      // Holes can only live where a base already exists.
      if (Base(cell) is not { } baseCell) continue;
      var origin = cell.Minimum;
      var x0 = Math.Max(0, (int)MathF.Floor(centre.X - radius - origin.X));
      var x1 = Math.Min(127, (int)MathF.Floor(centre.X + radius - origin.X));
      var y0 = Math.Max(0, (int)MathF.Floor(centre.Y - radius - origin.Y));
      var y1 = Math.Min(127, (int)MathF.Floor(centre.Y + radius - origin.Y));
      // Create a working edit only if some target square is actually covered now and is not already
      // in the requested state.
      TerrainCellEdit? edit = null;
      for (var gy = y0; gy <= y1; gy++)
        for (var gx = x0; gx <= x1; gx++)
        {
          if (Vector2.Distance(origin + new Vector2(gx + 0.5f, gy + 0.5f), centre) > radius) continue;
          // Only squares the base marks as covered can be drilled.
          if (!baseCell.Covered[gy * 128 + gx]) continue;
          edit ??= Working(cell);
          // A null here means the cell has no base, so the rest of that row is skipped. The next
          // row tries again and breaks again.
          if (edit == null) break;
          // A square already in the target state isn't written, so a stroke that changes nothing
          // adds no cell to 'changed'.
          if ((edit.Holes?[gy * 128 + gx] ?? false) == !brush.Erase) continue;
          (edit.Holes ??= new bool[16384])[gy * 128 + gx] = !brush.Erase;
          changed.Add(cell);
        }
    }
  }

  // Two paint pixels per metre, clamped to 8..1024 a side.
  private static int PaintSize(float span) => Math.Clamp((int)MathF.Round(span / 0.5f), 8, 1024);

  /// <summary>Paint edits: each covered cell's paint raster gets the brush's layer painted, erased or
  /// restored.</summary>
  private void StampPaint(TerrainBrush brush, Vector2 centre, float amount, HashSet<TerrainCell> changed)
  {
    var radius = brush.Radius;
    // The extra 8 m lets cells be found whose paint span runs past their cell edge; the test below
    // then checks the true span.
    foreach (var cell in TerrainCell.Covering(centre, radius + 8f))
    {
      if (Base(cell) is not { } baseCell) continue;
      var local = centre - cell.Centre;
      var half = baseCell.UvSpan / 2f;
      if (MathF.Abs(local.X) > half + radius || MathF.Abs(local.Y) > half + radius) continue;
      if (Working(cell) is not { } edit) continue;
      // An existing paint edit is the starting point; otherwise the base's layers at the paint resolution.
      var size = PaintSize(baseCell.UvSpan);
      // Resolve or Resample gives this cell its own layers to paint on, and a new edit.Paint is
      // built from them below.
      var layers = edit.Paint is { } authored ? authored.Resolve(baseCell) : baseCell.Paint.Resample(size, size);
      // Painting a layer the cell doesn't have yet adds empty layers up to it.
      if (brush.Kind == TerrainBrushKind.Paint && brush.Layer >= layers.Count)
      {
        var grown = layers.Layers.ToList();
        while (grown.Count <= brush.Layer) grown.Add(new byte[layers.Width * layers.Height]);
        layers = new TerrainPaintLayers { Width = layers.Width, Height = layers.Height, Span = layers.Span, Layers = grown.ToArray() };
      }
      // Restore walks the cell back to the base's own layers.
      var baseline = brush.Kind == TerrainBrushKind.Restore ? baseCell.Paint.Resample(layers.Width, layers.Height) : null;
      // Visit only the pixels under the brush rather than every pixel of the cell. PixelOf is an affine
      // map, so corner-transforming the world-space window and flooring / ceilinging it is exact.
      var min = layers.PixelOf(local - new Vector2(radius));
      var max = layers.PixelOf(local + new Vector2(radius));
      int x0 = Math.Max(0, (int)MathF.Floor(Math.Min(min.X, max.X))), x1 = Math.Min(layers.Width - 1, (int)MathF.Ceiling(Math.Max(min.X, max.X)));
      int y0 = Math.Max(0, (int)MathF.Floor(Math.Min(min.Y, max.Y))), y1 = Math.Min(layers.Height - 1, (int)MathF.Ceiling(Math.Max(min.Y, max.Y)));
      var written = false;
      for (var gy = y0; gy <= y1; gy++)
        for (var gx = x0; gx <= x1; gx++)
        {
          var point = cell.Centre + layers.LocalOf(gx, gy);
          var influence = Math.Clamp(brush.Falloff(Vector2.Distance(point, centre)) * Math.Clamp(brush.Strength, 0f, 1f) * amount, 0f, 1f);
          if (influence > 0 && brush.PaintSlope != 0 && brush.Kind == TerrainBrushKind.Paint) influence *= brush.SlopeWeight(SlopeAt(point));
          if (influence <= 0) continue;
          var pixel = gy * layers.Width + gx;
          if (baseline != null)
          {
            // Restore paints back to what the base declares here (the stroke only controls influence)
            for (var layer = 0; layer < layers.Count; layer++)
            {
              var source = layer < baseline.Count ? baseline.Layers[layer][pixel] : (byte)0;
              layers.Layers[layer][pixel] = (byte)MathF.Round(float.Lerp(layers.Layers[layer][pixel], source, influence));
            }
          }
          else if (brush.Erase)
          {
            // Erasing fades only the chosen layer. Layer 0 is never written, so it acts as the
            // ground that other layers fade over.
            if (brush.Layer > 0) layers.Layers[brush.Layer][pixel] = (byte)MathF.Round(layers.Layers[brush.Layer][pixel] * (1 - influence));
          }
          else
          {
            if (brush.Layer > 0) layers.Layers[brush.Layer][pixel] = (byte)MathF.Round(float.Lerp(layers.Layers[brush.Layer][pixel], 255, influence));
            // Adding a layer also fades the layers above it, so the new one shows through.
            for (var above = brush.Layer + 1; above < layers.Count; above++) layers.Layers[above][pixel] = (byte)MathF.Round(layers.Layers[above][pixel] * (1 - influence));
          }
          written = true;
        }
      if (written)
      {
        // The new Paint is stored only when some pixel was written, so a stroke that misses a
        // cell's pixels leaves its Paint alone.
        edit.Paint = new TerrainPaintEdit { Width = layers.Width, Height = layers.Height, Span = layers.Span, Layers = layers.Layers.Select(l => l).ToArray() };
        changed.Add(cell);
      }
    }
  }

  /// <summary>The slope in degrees at a world position, from central differences half a metre either side.</summary>
  public float SlopeAt(Vector2 position)
  {
    // Near unloaded ground the slope is 0, so slope-weighted paint there acts as if the ground
    // were flat.
    if (HeightAt(position + new Vector2(0.5f, 0)) is not { } ex1 || HeightAt(position - new Vector2(0.5f, 0)) is not { } ex0
        || HeightAt(position + new Vector2(0, 0.5f)) is not { } ey1 || HeightAt(position - new Vector2(0, 0.5f)) is not { } ey0) return 0;
    // The samples are 1 m apart, half a metre each side, so dividing by 1 gives rise per metre.
    // Degrees run from 0 (flat) to just under 90.
    var dx = (ex1 - ex0) / 1f; var dy = (ey1 - ey0) / 1f;
    return MathF.Atan(MathF.Sqrt(dx * dx + dy * dy)) * 180f / MathF.PI;
  }

  /// <summary>Whether the shaped edit clears plants on the metre square under a world position.</summary>
  public bool PlantsCleared(Vector2 position)
  {
    var cell = TerrainCell.At(position);
    var cleared = Effective(cell)?.NoPlants;
    if (cleared == null) return false;
    var local = position - cell.Minimum;
    var x = Math.Clamp((int)local.X, 0, 127);
    var y = Math.Clamp((int)local.Y, 0, 127);
    return cleared[y * 128 + x];
  }

  private void StampPlants(TerrainBrush brush, Vector2 centre, HashSet<TerrainCell> changed)
  {
    var radius = brush.Radius;
    foreach (var cell in TerrainCell.Covering(centre, radius))
    {
      // A field where there is no ground is meaningless.
      if (Base(cell) is not { } terrainBase) continue;
      var origin = cell.Minimum;
      var x0 = Math.Max(0, (int)MathF.Floor(centre.X - radius - origin.X));
      var x1 = Math.Min(127, (int)MathF.Floor(centre.X + radius - origin.X));
      var y0 = Math.Max(0, (int)MathF.Floor(centre.Y - radius - origin.Y));
      var y1 = Math.Min(127, (int)MathF.Floor(centre.Y + radius - origin.Y));
      TerrainCellEdit? edit = null;
      for (var gy = y0; gy <= y1; gy++)
        for (var gx = x0; gx <= x1; gx++)
        {
          if (Vector2.Distance(origin + new Vector2(gx + 0.5f, gy + 0.5f), centre) > radius) continue;
          edit ??= Working(cell);
          if (edit == null) break;
          if ((edit.NoPlants?[gy * 128 + gx] ?? false) == !brush.Erase) continue;
          // Erasing where no clearing array exists is a no-op. That avoids making an all-false
          // array that would make the edit look non-empty.
          if (brush.Erase && edit.NoPlants == null) continue; // already free of the field - no divergence to record
          (edit.NoPlants ??= new bool[16384])[gy * 128 + gx] = !brush.Erase;
          changed.Add(cell);
        }
    }
  }

  /// <summary>The lattice height with only the committed edits and no shapes.</summary>
  private float? CommittedLatticeHeight(long gx, long gy)
  {
    foreach (var (cell, x, y) in Holders(gx, gy))
      if (Base(cell) is { } baseCell)
      {
        var visual = baseCell.VisualAt(x, y);
        if (float.IsNaN(visual)) continue;
        return visual + (_committed.TryGetValue(cell, out var saved) ? saved.Edit.Height?[TerrainBase.Index(x, y)] ?? 0f : 0f);
      }
    return null;
  }

  private float? CommittedHeightAt(Vector2 position)
  {
    var u = position.X / 0.5f;
    var v = position.Y / 0.5f;
    var gx = (long)MathF.Floor(u); var gy = (long)MathF.Floor(v);
    var fx = u - gx; var fy = v - gy;
    if (CommittedLatticeHeight(gx, gy) is not { } h00 || CommittedLatticeHeight(gx + 1, gy) is not { } h10
        || CommittedLatticeHeight(gx, gy + 1) is not { } h01 || CommittedLatticeHeight(gx + 1, gy + 1) is not { } h11) return null;
    return float.Lerp(float.Lerp(h00, h10, fx), float.Lerp(h01, h11, fx), fy);
  }

  /// <summary>A ramp stroke: the ground along the drag is blended from the height at the press to the
  /// committed height at the current point. Reads the COMMITTED field rather than the stroke's own
  /// preview, so repeated samples of one drag don't compound.</summary>
  private void StampRamp(TerrainBrush brush, Vector2 end, HashSet<TerrainCell> changed)
  {
    // Restoring to the committed field BEFORE blending is what keeps this a sweep rather than an
    // accumulation - every point counts once however finely the drag samples it.
    foreach (var touched in _rampCells)
      if (_working.TryGetValue(touched, out var pending))
      { pending.Height = _committed.TryGetValue(touched, out var saved) ? (float[]?)saved.Edit.Height?.Clone() : null; changed.Add(touched); }
    _rampCells.Clear();
    // Sub-half-metre drags and presses off the ground leave only the restore above, so the ramp
    // shows nothing until it has a length and both ends have heights.
    var start = _rampStart; if (_rampStartHeight == null || Vector2.Distance(start, end) < 0.5f || CommittedHeightAt(end) is not { } to) return;
    var radius = brush.Radius;
    var strength = Math.Clamp(brush.Strength, 0f, 1f);
    var span = end - start; var lengthSq = span.LengthSquared();
    var gx0 = (long)MathF.Floor((MathF.Min(start.X, end.X) - radius) / 0.5f); var gx1 = (long)MathF.Ceiling((MathF.Max(start.X, end.X) + radius) / 0.5f);
    var gy0 = (long)MathF.Floor((MathF.Min(start.Y, end.Y) - radius) / 0.5f); var gy1 = (long)MathF.Ceiling((MathF.Max(start.Y, end.Y) + radius) / 0.5f);
    if ((gx1 - gx0 + 1) * (gy1 - gy0 + 1) > 4_000_000) return;
    for (var gy = gy0; gy <= gy1; gy++)
      for (var gx = gx0; gx <= gx1; gx++)
      {
        var world = new Vector2(gx * 0.5f, gy * 0.5f);
        // 'along' is the projection of the step onto the drag, clamped to 0..1. The ramp height
        // runs linearly from the press height at 0 to the end's committed height at 1.
        var along = Math.Clamp(Vector2.Dot(world - start, span) / lengthSq, 0, 1);
        var influence = brush.Falloff(Vector2.Distance(world, start + span * along)) * strength;
        if (influence <= 0) continue;
        // The cut is measured against this lattice step's committed height, so it hits the target exactly.
        if (CommittedLatticeHeight(gx, gy) is not { } ground) continue;
        var delta = float.Lerp(_rampStartHeight.Value, to, along) - ground;
        foreach (var (cell, x, y) in Holders(gx, gy))
        {
          if (Working(cell) is not { } edit) continue;
          var heights = edit.Height ??= new float[66049];
          var saved = _committed.TryGetValue(cell, out var committed) ? committed.Edit.Height?[TerrainBase.Index(x, y)] ?? 0f : 0f;
          // Each stamp writes from the committed delta, not adding to the working one, so
          // re-stamping only replaces the preview.
          heights[TerrainBase.Index(x, y)] = saved + delta * influence;
          _rampCells.Add(cell);
          changed.Add(cell);
        }
      }
  }

  /// <summary>Hydraulic erosion over the brush disk: droplets started at random spots in the disk run
  /// downhill, carving and depositing over a small disk around them; the net change is blurred by one
  /// step and written back weighted by the brush falloff.</summary>
  private void StampErosion(TerrainBrush brush, Vector2 centre, float amount, HashSet<TerrainCell> changed)
  {
    var radius = brush.Radius;
    // Six extra steps each side give the droplet disk room: 'blur' is at most 8, and the write
    // loop skips the 6-step rim.
    var gx0 = (long)MathF.Floor((centre.X - radius) / 0.5f) - 6; var gx1 = (long)MathF.Ceiling((centre.X + radius) / 0.5f) + 6;
    var gy0 = (long)MathF.Floor((centre.Y - radius) / 0.5f) - 6; var gy1 = (long)MathF.Ceiling((centre.Y + radius) / 0.5f) + 6;
    var width = (int)(gx1 - gx0 + 1); var height = (int)(gy1 - gy0 + 1);
    if ((long)width * height > 2_000_000) return;
    var heights = new float[width * height];
    float At(float px, float py)
    {
      var ix = (int)px; var iy = (int)py;
      var tx = px - ix; var ty = py - iy;
      var i = iy * width + ix;
      return float.Lerp(float.Lerp(heights[i], heights[i + 1], tx), float.Lerp(heights[i + width], heights[i + width + 1], tx), ty);
    }
    for (var y = 0; y < height; y++)
      for (var x = 0; x < width; x++) heights[y * width + x] = UserLatticeHeight(gx0 + x, gy0 + y) ?? float.NaN;
    var snapshot = (float[])heights.Clone();
    // The droplet count scales with the disk's area and the brush strength.
    var droplets = Math.Clamp((int)MathF.Round(MathF.PI * radius * radius / 0.25f * 0.15f * Math.Clamp(brush.Strength, 0f, 1f) * amount), 1, 40_000);
    var random = new Random(_erosionSeed++);
    var steps = Math.Clamp((int)(radius / 0.5f * 1.5f), 30, 240);
    // Carve/deposit disk radius is radius / 6 steps, clamped to 2..8, with weights falling
    // linearly to zero just past the rim.
    var blur = Math.Clamp((int)MathF.Round(radius / 12f / 0.5f), 2, 8);
    var disk = new List<(int Index, float Weight)>();
    var totalWeight = 0f;
    for (var dy = -blur; dy <= blur; dy++)
      for (var dx = -blur; dx <= blur; dx++)
      {
        var weight = blur + 0.5f - MathF.Sqrt(dx * dx + dy * dy);
        if (weight > 0) { disk.Add((dy * width + dx, weight)); totalWeight += weight; }
      }
    for (var drop = 0; drop < droplets; drop++)
    {
      var angle = random.NextSingle() * MathF.PI * 2f;
      // The sqrt spreads starting points evenly over the disk's area instead of bunching them at
      // the centre.
      var range = radius * MathF.Sqrt(random.NextSingle());
      float x = (centre.X + MathF.Cos(angle) * range) / 0.5f - gx0, y = (centre.Y + MathF.Sin(angle) * range) / 0.5f - gy0;
      float dirX = 0, dirY = 0;
      float speed = 1, water = 1, sediment = 0;
      for (var step = 0; step < steps; step++)
      {
        var gxI = (int)x; var gyI = (int)y;
        // Droplets stop at 'blur' from the edge so the whole disk offset stays inside the heights
        // array.
        if (gxI < blur || gyI < blur || gxI >= width - 1 - blur || gyI >= height - 1 - blur) break;
        var fxs = x - gxI; var fys = y - gyI;
        var cell = gyI * width + gxI;
        var h00 = heights[cell]; var h10 = heights[cell + 1]; var h01 = heights[cell + width]; var h11 = heights[cell + width + 1];
        // A sample off the heightfield carries no signal either way.
        if (float.IsNaN(h00 + h10 + h01 + h11)) break;
        var gradX = (h10 - h00) * (1 - fys) + (h11 - h01) * fys;
        var gradY = (h01 - h00) * (1 - fxs) + (h11 - h10) * fxs;
        var previous = float.Lerp(float.Lerp(h00, h10, fxs), float.Lerp(h01, h11, fxs), fys);
        // The new direction is 90% downhill and 10% momentum.
        dirX = dirX * 0.1f - gradX * 0.9f; dirY = dirY * 0.1f - gradY * 0.9f;
        var length = MathF.Sqrt(dirX * dirX + dirY * dirY);
        if (length < 1e-6f) break;
        dirX /= length; dirY /= length;
        var nextX = x + dirX; var nextY = y + dirY;
        if (nextX < 1 || nextY < 1 || nextX >= width - 2 || nextY >= height - 2) break;
        var next = At(nextX, nextY);
        if (float.IsNaN(next)) break; // off the heightfield: no sample, no erosion carried onto it
        var diff = next - previous;
        // Capacity grows with the drop, the speed and the water, over a small floor.
        var capacity = MathF.Max(-diff * speed * water * 6f, 0.01f);
        // Over capacity (or running uphill) deposits; under it carves.
        float give;
        if (sediment > capacity || diff > 0)
        { give = diff > 0 ? MathF.Min(diff, sediment) : (sediment - capacity) * 0.2f; sediment -= give; }
        else
        { give = -MathF.Min((capacity - sediment) * 0.3f, -diff); sediment -= give; }
        foreach (var (index, weight) in disk)
          if (!float.IsNaN(heights[cell + index])) heights[cell + index] += give * weight / totalWeight;
        // Speed rises when going downhill (diff < 0) and falls uphill, floored at 0 and capped at
        // 12.
        speed = MathF.Min(MathF.Sqrt(MathF.Max(0, speed * speed - diff * 4f)), 12f);
        water *= 1f - 0.01f;
        x = nextX; y = nextY;
      }
    }
    var smoothed = new float[width * height];
    // Only the net change is blurred and written, not the heights, so erosion adds to the user
    // delta the same way other brushes do.
    for (var i = 0; i < smoothed.Length; i++) smoothed[i] = float.IsNaN(heights[i]) || float.IsNaN(snapshot[i]) ? float.NaN : heights[i] - snapshot[i];
    smoothed = BoxBlur(smoothed, width, height, 1);
    var writes = new List<(long X, long Y, float Delta)>();
    for (var y = 6; y < height - 6; y++)
      for (var x = 6; x < width - 6; x++)
      {
        var deposit = smoothed[y * width + x];
        if (!float.IsFinite(deposit) || MathF.Abs(deposit) < 0.0001f) continue;
        var gx = gx0 + x; var gy = gy0 + y;
        var influence = brush.Falloff(Vector2.Distance(new Vector2(gx * 0.5f, gy * 0.5f), centre));
        if (influence <= 0 || UserLatticeDelta(gx, gy) is not { } current) continue;
        writes.Add((gx, gy, current + deposit * influence));
      }
    foreach (var (gx, gy, value) in writes)
      foreach (var (cell, writeX, writeY) in Holders(gx, gy))
      {
        if (Working(cell) is not { } edit) continue;
        (edit.Height ??= new float[66049])[TerrainBase.Index(writeX, writeY)] = value;
        changed.Add(cell);
      }
  }

  /// <summary>Ends the stroke: the committed cells become the edits to append (exactly those
  /// whose edit differs from what the terrain file said) and the working edits fold into the
  /// committed set. Returns the new edits keyed by cell address, with null meaning "reverted to
  /// empty" - the caller writes these through its exclusive file access.</summary>
  public IReadOnlyDictionary<string, TerrainCellData?> EndStroke()
  {
    var committed = new Dictionary<string, TerrainCellData?>();
    if (_brush == null) return committed;
    _brush = null;
    foreach (var (cell, edit) in _working)
    {
      // Normalize runs before IsEmpty, so an edit that only put back base values can count as
      // empty and become a revert.
      edit.Normalize(Base(cell));
      var data = edit.IsEmpty ? null : edit.ToData();
      var had = _committed.TryGetValue(cell, out var previous);
      if (data == null && !had) continue; // painted and erased without net change
      // An edit whose hash matches the file is left out of the result. Its working copy is still
      // dropped below, and the committed entry stays as it was.
      if (data != null && had && previous.Hash == data.Hash) continue; // identical to what the file declares
      committed[cell.ToString()] = data;
      if (data == null) _committed.Remove(cell);
      else _committed[cell] = (data.Hash, edit);
    }
    // All working cells are touched, including unchanged ones, so viewers re-read the committed
    // state.
    foreach (var cell in _working.Keys.ToArray()) { _working.Remove(cell); Touch(cell); }
    return committed;
  }
}
