/*
 * Tracks which scene objects are hidden, locked or isolated, and builds the line and triangle
 * primitives that the viewport overlays draw. Hidden and locked flags live in the project outliner
 * and are read through a cache keyed on the outliner instance. Outliner edits go through
 * EditVisibility, which bumps VisibilityVersion and marks the scene dirty so that consumers
 * rescan. Isolation is held only in session state and never passes through the outliner. IsShown,
 * IsLocked and IsPickable combine these with the optional remote-lock callback, and the static
 * helpers convert game-space points with Coordinates.GameToView and append them to lists the
 * caller owns.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.CompilerServices;
using LANVORIO.Core;
using LANVORIO.Core.Navigation;
using LANVORIO.Formats;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession : IDisposable
{
    /// <summary>
    /// Fills a lane's footprint with two triangles per outline segment, so an outline of n points
    /// yields 2(n-1) triangles. Each vertex takes the height of its outline point plus lift, so the
    /// strip follows the lane's slope.
    /// </summary>
    private static void Ribbon(List<DebugTriangle> fills, TrafficLaneState lane, Vector4 color, float lift)
    {
        // Raises each point by lift before converting it, so the fill can sit above the surface it
        // marks.
        Vector3 V(Vector2 p, float z) => Coordinates.GameToView(new Vector3(p.X, p.Y, z + lift));
        ImmutableArray<Vector3> o = lane.Outline;
        int n = o.Length;
        if (n < 2) { return; }
        // Widths below 1 are clamped to 1, so a zero-width lane still gets a visible strip.
        Vector2[] ring = TrafficGeometry.Polygon(o, Math.Max(lane.Width, 1f));
        // The indexing reads ring as 2n points: one edge of the strip runs forward and the
        // opposite edge follows in reverse. For n = 3 and i = 0, this pairs ring[0] and ring[1]
        // with ring[5] and ring[4].
        for (int i = 0; i + 1 < n; i++)
        {
            Vector3 a0 = V(ring[i], o[i].Z);
            Vector3 b0 = V(ring[i + 1], o[i + 1].Z);
            Vector3 a1 = V(ring[2 * n - 1 - i], o[i].Z);
            Vector3 b1 = V(ring[2 * n - 2 - i], o[i + 1].Z);
            // Both triangles share a1 and b0 and together cover the quad between the outline
            // points i and i+1.
            fills.Add(new DebugTriangle(a0, a1, b0, color));
            fills.Add(new DebugTriangle(b0, a1, b1, color));
        }
    }
    /// <summary>
    /// Both sets come from the same cached Flags() tuple, so reading them twice does not rescan the
    /// outliner.
    /// </summary>
    public IReadOnlySet<string> HiddenIds => Flags().Hidden;
    public IReadOnlySet<string> LockedIds => Flags().Locked;

    /// <summary>Ids fenced in isolation, or null when nothing is fenced.</summary>
    public IReadOnlySet<string>? Isolated => _isolated;
    /// <summary>
    /// Increments on every change to hide, lock or isolation state, so a caller can compare it with
    /// a stored value to learn whether its cached visibility is stale.
    /// </summary>
    public long VisibilityVersion { get; private set; }

    /// <summary>
    /// Returns the outliner together with its hidden and locked id sets, and recomputes the sets
    /// only when Outliner returns a different instance from the cached one.
    /// </summary>
    private (ProjectOutliner Source, IReadOnlySet<string> Hidden, IReadOnlySet<string> Locked) Flags()
    {
        ProjectOutliner outliner = Outliner;
        // The match uses reference equality, so a new outliner instance always triggers a rescan,
        // even if its contents are equal to the old one.
        if (_flags is { } cached && ReferenceEquals(cached.Source, outliner))
        {
            return cached;
        }
        (ProjectOutliner Source, IReadOnlySet<string> Hidden, IReadOnlySet<string> Locked) computed = (outliner, outliner.Flagged(locked: false), outliner.Flagged(locked: true));
        _flags = computed;
        return computed;
    }

    /// <summary>Hidden, or outside isolation: invisible in the viewport and the outliner alike.</summary>
    public bool IsShown(string id)
        => !HiddenIds.Contains(id) && (_isolated is null || _isolated.Contains(id));

    /// <summary>Own lock, an ancestor folder's lock, or a collaborator's.</summary>
    public bool IsLocked(string id) => LockedIds.Contains(id) || RemoteLockOwner?.Invoke(id) is not null;

    /// <summary>The collaborator editing an object, or null when nobody is.</summary>
    public Func<string, string?>? RemoteLockOwner { get; set; }

    /// <summary>Status text for an object the user has no claim on.</summary>
    public string LockedMessage(string id)
    {
        // A null callback or a null result both mean that no collaborator holds the object, which
        // selects the local-lock message.
        string? holder = RemoteLockOwner?.Invoke(id);
        return holder is null
            ? Loc.T("Locked: unlock it to move it (L or the outliner).")
            : Loc.F("{0} is editing it: wait until they select something else.", holder);
    }

    /// <summary>Visible and unlocked: the single gate for clicks, marquees and the ray test.</summary>
    public bool IsPickable(string id) => IsShown(id) && !IsLocked(id);

    /// <summary>The editable selection with its locked members dropped, and a status line
    /// naming what was skipped.</summary>
    private IReadOnlyList<ScenePlacement> EditableSelection(string action)
    {
        // Deleted objects and objects that cannot be edited are dropped silently; only
        // lock-filtered objects count toward the status message.
        ScenePlacement[] editable = SelectedObjects().Where(o => o.CanEdit && !o.Deleted).ToArray();
        ScenePlacement[] movable = editable.Where(o => !IsLocked(o.Id)).ToArray();
        // The status line is written only when at least one editable object was skipped for a
        // lock, and the one from an earlier call is otherwise kept.
        if (movable.Length < editable.Length)
        {
            // Names the first collaborator found among the skipped objects. If none of them is
            // held remotely, the message reports plain locks instead. For example, 5 editable
            // objects with 2 locked locally gives "2 locked objects not moved" when action is
            // "moved".
            string? holder = editable.Where(o => IsLocked(o.Id)).Select(o => RemoteLockOwner?.Invoke(o.Id)).OfType<string>().FirstOrDefault();
            Status = holder is null
                ? Loc.F("{0} locked object{1} not {2} (unlock: L or the outliner).", editable.Length - movable.Length, editable.Length - movable.Length == 1 ? "" : "s", action)
                : Loc.F("{0} object{1} not {2}: {3} is editing {4}.",
                    editable.Length - movable.Length, editable.Length - movable.Length == 1 ? "" : "s", action,
                    holder, editable.Length - movable.Length == 1 ? Loc.T("it") : Loc.T("them"));
        }
        // Returns only the unlocked objects and may be empty when every editable one is locked.
        return movable;
    }

    /// <summary>
    /// Performs an outliner edit under the given history name. VisibilityVersion and the dirty flag
    /// move only when EditOutliner reports that the change was applied.
    /// </summary>
    private bool EditVisibility(Func<ProjectOutliner, ProjectOutliner> change, string name)
    {
        bool applied = EditOutliner(change, name);
        if (applied)
        {
            VisibilityVersion++;
            _sceneDirty = true;
        }
        return applied;
    }

    /// <summary>Removes from the world, not from the project: shown again only by Alt+H or Outliner > Show all.</summary>
    public void HideSelected()
    {
        // Gathers the selected objects, the selected road and the selected lane's entry id into
        // one array, so a single history entry covers all of them.
        string[] ids = _selection.ToArray();
        if (SelectedRoadId is { } road) { ids = [.. ids, road]; }
        if (SelectedLane is { } lane) { ids = [.. ids, LaneEntryId(lane)]; }
        if (ids.Length == 0)
        {
            Status = Loc.T("Select what to hide first.");
            return;
        }
        // One id is named "Hide" and several are named "Hide N objects"; the folder list is empty
        // because only objects are hidden here.
        if (EditVisibility(o => o.SetHidden(ids, System.Array.Empty<string>(), true), ids.Length == 1 ? Loc.T("Hide") : Loc.F("Hide {0} objects", ids.Length)))
        {
            // Clears every kind of selection after a successful hide, so that no tool goes on
            // acting on something that is no longer drawn.
            if (SelectedRoadId is not null) { SelectRoad(null); }
            if (SelectedLane is not null) { SelectLane(null); }
            Select(null);
            Status = Loc.F("{0} object{1} hidden · Alt+H shows everything again.", ids.Length, ids.Length == 1 ? "" : "s");
        }
    }

    /// <summary>Shows or hides by the outliner's own controls; one history entry and one rescan for the whole selection.</summary>
    public bool SetHidden(IReadOnlyCollection<string> objects, IReadOnlyCollection<string> folders, bool hidden)
    {
        // Empty input returns false before any outliner edit is made, so no empty history entry is
        // recorded.
        if (objects.Count + folders.Count == 0) { return false; }
        if (!EditVisibility(o => o.SetHidden(objects, folders, hidden), hidden ? Loc.T("Hide") : Loc.T("Show"))) { return false; }
        if (hidden)
        {
            // What vanished cannot stay selected: an invisible selection is an invisible tool operation.
            IReadOnlySet<string> gone = HiddenIds;
            // Calls SelectMany only when some selected id became hidden. This also catches objects
            // hidden through their folders, as long as HiddenIds includes them.
            if (_selection.Any(gone.Contains)) { SelectMany(_selection.Where(id => !gone.Contains(id)).ToArray()); }
            if (SelectedLane is { } lane && gone.Contains(LaneEntryId(lane))) { SelectLane(null); }
        }
        return true;
    }

    public void RevealAll()
    {
        // Counts hidden objects and hidden folders apart, since a hidden folder may hold no
        // directly hidden ids.
        int hidden = HiddenIds.Count + Outliner.Folders.Values.Count(f => f.Hidden);
        if (hidden == 0 && _isolated is null)
        {
            Status = Loc.T("Nothing is hidden.");
            return;
        }
        // Revealed(true, false) clears hidden flags; UnlockAll passes the opposite pair to clear
        // locks.
        if (hidden != 0) { EditVisibility(o => o.Revealed(true, false), Loc.T("Show everything")); }
        // Ending isolation here is session state only and adds no outliner history entry. The
        // final status is set whether or not the outliner edit applied.
        if (_isolated is not null) { ExitIsolation(); }
        Status = Loc.T("Everything is shown again.");
    }

    /// <summary>Fences the selection inside the world: everything else is off the table until
    /// isolation ends.</summary>
    public void ToggleIsolation()
    {
        if (_isolated is not null)
        {
            ExitIsolation();
            Status = Loc.T("Isolation ended.");
            return;
        }
        // Calling this again while isolated ends isolation instead, so it works as a toggle. The
        // set uses ordinal comparison, and only the object selection and the selected road are
        // fenced, not the selected lane.
        HashSet<string> keep = _selection.ToHashSet(StringComparer.Ordinal);
        if (SelectedRoadId is { } road) { _ = keep.Add(road); }
        if (keep.Count == 0)
        {
            Status = Loc.T("Select what to isolate first.");
            return;
        }
        // Isolation changes state directly instead of through EditVisibility, so it bumps the
        // version and dirties the scene by hand.
        _isolated = keep;
        VisibilityVersion++;
        _sceneDirty = true;
        Status = Loc.F("Isolated: {0} object{1} · Shift+H to see everything.", keep.Count, keep.Count == 1 ? "" : "s");
    }

    public void ExitIsolation()
    {
        // Returns without bumping the version when nothing is isolated, so repeated calls do not
        // force rescans.
        if (_isolated is null) { return; }
        _isolated = null;
        VisibilityVersion++;
        _sceneDirty = true;
    }

    /// <summary>Toggles the lock of every selected object: locks them unless every one is locked already.</summary>
    public void ToggleLockSelected()
    {
        // Collects the same id set as HideSelected: the objects, the road and the lane entry.
        string[] ids = _selection.ToArray();
        if (SelectedRoadId is { } road) { ids = [.. ids, road]; }
        if (SelectedLane is { } lane) { ids = [.. ids, LaneEntryId(lane)]; }
        if (ids.Length == 0)
        {
            Status = Loc.T("Select what to lock first.");
            return;
        }
        // Locks everything unless every id is already locked. For 3 ids with 2 locked, locking is
        // true and all 3 end up locked. IsLocked also counts collaborator locks, so a selection
        // held only by others falls into the unlock branch.
        bool locking = !ids.All(IsLocked);
        if (EditVisibility(o => o.SetLocked(ids, System.Array.Empty<string>(), locking), locking ? Loc.T("Lock") : Loc.T("Unlock")))
        {
            Status = locking
                ? Loc.F("{0} object{1} locked: clicks go through, edits skip {2} · L again or Alt+L to unlock.", ids.Length, ids.Length == 1 ? "" : "s", ids.Length == 1 ? Loc.T("it") : Loc.T("them"))
                : Loc.F("{0} object{1} unlocked.", ids.Length, ids.Length == 1 ? "" : "s");
        }
    }

    /// <summary>Locks or releases by the outliner's own controls; one history entry for the whole selection.</summary>
    public bool SetLocked(IReadOnlyCollection<string> objects, IReadOnlyCollection<string> folders, bool locked)
        => objects.Count + folders.Count != 0 && EditVisibility(o => o.SetLocked(objects, folders, locked), locked ? Loc.T("Lock") : Loc.T("Unlock"));

    public void UnlockAll()
    {
        // Checks folder locks as well as object locks. Collaborator locks are not outliner flags,
        // so this method leaves them untouched.
        if (LockedIds.Count == 0 && !Outliner.Folders.Values.Any(f => f.Locked))
        {
            Status = Loc.T("Nothing is locked.");
            return;
        }
        // The success status appears only when the outliner edit applied.
        if (EditVisibility(o => o.Revealed(false, true), Loc.T("Unlock everything"))) { Status = Loc.T("Everything is unlocked."); }
    }
    /// <summary>
    /// Draws the curve as a polyline with a two-stroke head at its last point, laid flat in the XY
    /// plane. The curve needs at least two points, because the head direction comes from the last
    /// segment.
    /// </summary>
    private static void Arrow(List<DebugLine> lines, Vector3[] curve, Vector4 color, float size)
    {
        for (int i = 1; i < curve.Length; i++)
        {
            lines.Add(new DebugLine(Coordinates.GameToView(curve[i - 1]), Coordinates.GameToView(curve[i]), color));
        }
        Vector3 tip = curve[^1];
        Vector3 along = tip - curve[^2];
        Vector2 dir2 = new(along.X, along.Y);
        // A last segment that is vertical or has zero length leaves the head direction undefined,
        // so only the shaft is drawn.
        if (dir2.LengthSquared() < 1e-8f) { return; }
        dir2 = Vector2.Normalize(dir2);
        // The head strokes reach back 0.7 × size along the curve and spread out 0.45 × size to
        // each side.
        Vector3 d = new Vector3(dir2, 0f) * size * 0.7f;
        Vector3 side = new Vector3(-dir2.Y, dir2.X, 0f) * size * 0.45f;
        lines.Add(new DebugLine(Coordinates.GameToView(tip), Coordinates.GameToView(tip - d + side), color));
        lines.Add(new DebugLine(Coordinates.GameToView(tip), Coordinates.GameToView(tip - d - side), color));
    }
    private static void Knob(List<DebugLine> lines, List<DebugTriangle> fills, Vector3 at, Vector2 direction, Vector4 color, float size, bool hot, bool end)
    {
        // Draws a filled 20-segment disc 0.3 above the point, enlarged when hot (1.15 × size
        // instead of 0.85 × size). If a direction is given, it also adds an arrow in HoverColor.
        float r = size * (hot ? 1.15f : 0.85f);
        Vector3 centre = Coordinates.GameToView(at + new Vector3(0f, 0f, 0.3f));
        for (int i = 0; i < 20; i++)
        {
            float a = i * MathF.PI * 2f / 20, b = (i + 1) * MathF.PI * 2f / 20;
            Vector3 p = Coordinates.GameToView(at + new Vector3(MathF.Cos(a) * r, MathF.Sin(a) * r, 0.3f));
            Vector3 q = Coordinates.GameToView(at + new Vector3(MathF.Cos(b) * r, MathF.Sin(b) * r, 0.3f));
            // The fill keeps the hue but swaps the alpha, 0.55 when hot and 0.3 otherwise, while
            // the outline keeps the color's own alpha.
            fills.Add(new DebugTriangle(centre, p, q, color with { W = hot ? 0.55f : 0.3f }));
            lines.Add(new DebugLine(p, q, color));
        }
        // A zero direction draws the disc alone.
        if (direction.LengthSquared() < 1e-8f) { return; }
        Vector3 d = new Vector3(Vector2.Normalize(direction), 0f) * r * 0.7f;
        Vector3 side = new Vector3(-d.Y, d.X, 0f) * 0.6f;
        // The end flag chooses which half of the shaft is shortened by ArrowShaftShare. The head
        // is always drawn at tail and points along +direction.
        Vector3 tail = end ? d : d * ArrowShaftShare, tip = end ? -d * ArrowShaftShare : -d;
        // The arrow is raised by HoverArrowLift and drawn in HoverColor whatever the knob's color,
        // so it stands out from the disc.
        lines.Add(new DebugLine(Coordinates.GameToView(at + tip + new Vector3(0f, 0f, HoverArrowLift)), Coordinates.GameToView(at + tail + new Vector3(0f, 0f, HoverArrowLift)), HoverColor));
        lines.Add(new DebugLine(Coordinates.GameToView(at + tail + new Vector3(0f, 0f, HoverArrowLift)), Coordinates.GameToView(at + tail - d * 0.5f + side + new Vector3(0f, 0f, HoverArrowLift)), HoverColor));
        lines.Add(new DebugLine(Coordinates.GameToView(at + tail + new Vector3(0f, 0f, HoverArrowLift)), Coordinates.GameToView(at + tail - d * 0.5f - side + new Vector3(0f, 0f, HoverArrowLift)), HoverColor));
    }
    /// <summary>
    /// Draws an unfilled 16-segment circle of radius r, 0.35 above the point, slightly higher than
    /// the knob discs.
    /// </summary>
    private static void Ring(List<DebugLine> lines, Vector3 at, float r, Vector4 color)
    {
        for (int i = 0; i < 16; i++)
        {
            float a = i * MathF.PI * 2f / 16, b = (i + 1) * MathF.PI * 2f / 16;
            lines.Add(new DebugLine(
                Coordinates.GameToView(at + new Vector3(MathF.Cos(a) * r, MathF.Sin(a) * r, 0.35f)),
                Coordinates.GameToView(at + new Vector3(MathF.Cos(b) * r, MathF.Sin(b) * r, 0.35f)),
                color));
        }
    }
    /// <summary>
    /// Marks a lane end with two parallel bars set across the lane's end direction. The outline
    /// must not be empty, because its last point is read.
    /// </summary>
    private static void DeadEnd(List<DebugLine> lines, TrafficLaneState lane, float size)
    {
        ImmutableArray<Vector3> o = lane.Outline;
        Vector3 tip = o[^1];
        Vector2 outward = TrafficGeometry.EndDirection(lane.Outline);
        // Each bar's half-length is the larger of 0.6 × lane width and size, so a narrow lane
        // still gets a readable mark.
        Vector3 side = new Vector3(-outward.Y, outward.X, 0f) * MathF.Max(lane.Width * 0.6f, size);
        Vector3 stroke = new Vector3(outward, 0f) * size * 0.5f;
        // The second bar is pushed outward by half of size and raised by StackedLineStep, so the
        // two bars do not overlap.
        for (int i = 0; i < 2; i++)
        {
            Vector3 u = new Vector3(0f, 0f, 0.3f + i * StackedLineStep);
            lines.Add(new DebugLine(Coordinates.GameToView(tip + stroke * i + side + u), Coordinates.GameToView(tip + stroke * i - side + u), BadColor));
        }
    }
    private static readonly Vector4 SelectedCollision = new(1f, 0.9f, 0.25f, 1f);
    private static readonly Vector4 ProjectCollision = new(0.3f, 0.95f, 1f, 1f);
    private static readonly Vector4 DisabledCollision = new(0.45f, 0.45f, 0.5f, 1f);
    /// <summary>
    /// These tables key derived data on the instance of the source asset. An entry lives only as
    /// long as its key and needs no manual eviction.
    /// </summary>
    private static readonly ConditionalWeakTable<MeshAsset, RoadShapeSet> RoadShapeCache = [];
    private static readonly Vector3 LightDirection = Vector3.Normalize(new Vector3(0.35f, 0.45f, 0.82f));
    private static readonly Vector4 HoverOutline = new(1f, 1f, 1f, 1f);
    private static readonly ConditionalWeakTable<CollisionMeshData, ShapeMesh> CookedShapes = [];
    private static readonly ConditionalWeakTable<MeshAsset, ShapeMesh> OccluderShapes = [];
    /// <summary>
    /// Read once when the type is first used. Unset, non-numeric, zero or negative values fall back
    /// to the defaults: 8 sectors and 12000 placements per sector.
    /// </summary>
    private static readonly int AttachSectors = int.TryParse(Environment.GetEnvironmentVariable("LANVORIO_ATTACH_SECTORS"), out int sectors) && sectors > 0 ? sectors : 8;
    private static readonly int AttachPlacements = int.TryParse(Environment.GetEnvironmentVariable("LANVORIO_ATTACH_PLACEMENTS"), out int perSector) && perSector > 0 ? perSector : 12000;
    private static readonly Vector4 CustomSoundColor = new(1f, 0.62f, 0.22f, 1f);
    private static readonly Vector4 ElevatorShaftColor = new(0.42f, 0.86f, 0.76f, 1f);
    private static readonly Vector4 ElevatorFloorColor = new(0.58f, 0.96f, 0.86f, 1f);
    private static readonly Vector4 ElevatorSelectedFloor = new(1f, 0.78f, 0.18f, 1f);
    private static readonly Vector4 ElevatorCable = new(1f, 0.5f, 0.15f, 1f);
    private static readonly Vector4 InteriorColor = new(0.3f, 0.88f, 0.78f, 1f);
    internal static readonly Vector3 DefaultInteriorSize = new(8f, 8f, 3.2f);
    private static readonly ShapeMesh InteriorBox = BoxMesh(new Vector3(0.5f));
    private static readonly CustomMaterial Highlight = new("highlight") { BaseColor = new Vector4(1f, 0.52f, 0.06f, 1f), Roughness = 0.45f };
    private static readonly Vector4 MeshWire = new(0.35f, 0.85f, 1f, 0.55f);
    private static readonly Vector4 MeshSelectedFill = new(1f, 0.55f, 0.1f, SelectedAlpha);
    private static readonly Vector4 MeshHoverFill = new(1f, 1f, 1f, 0.22f);
    private static readonly Vector4 MeshVertexColor = new(0.35f, 0.85f, 1f, 1f);
    private static readonly Vector4 MeshSelectedVertex = new(1f, 0.55f, 0.1f, 1f);
    private static readonly Vector4 MeshCutColor = new(1f, 0.25f, 0.3f, 1f);
    private static readonly ConditionalWeakTable<NavTileData, NavTile> NavDecoded = [];
    private static readonly ConditionalWeakTable<NavTile, NavTileShape> NavShapes = [];
    /// <summary>
    /// Twelve box edges as index pairs. The two corners in each pair differ in exactly one bit of
    /// the corner index.
    /// </summary>
    private static readonly int[] BoxEdges = [0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6, 5, 7, 0, 4, 1, 5, 2, 6, 3, 7];
    /// <summary>
    /// Six box faces as two triangles each, 36 indices in total, using the same corner numbering as
    /// BoxEdges.
    /// </summary>
    private static readonly int[] BoxFaces = [0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3];
    private static readonly Vector4 SelectionLine = new(1f, 0.78f, 0.18f, 1f);
    private static readonly Vector4 PrimaryLine = new(1f, 0.9f, 0.45f, 1f);
    private static readonly Vector4 HoverLine = new(0.75f, 0.85f, 1f, 0.9f);
    private static readonly Vector4[] LevelLines = [new(0.35f, 0.65f, 1f, 1f), new(0.45f, 0.9f, 0.55f, 1f), new(0.9f, 0.6f, 0.3f, 1f)];
    /// <summary>
    /// Spans -1 to 1 on every axis.
    /// </summary>
    private static readonly Bounds3 UnitBox = new(new Vector3(-1f), new Vector3(1f));
    private static readonly Vector4 RoadGentle = new(0.3f, 0.88f, 1f, 1f);
    private static readonly Vector4 RoadSteep = new(1f, 0.72f, 0.25f, 1f);
    private static readonly Vector4 RoadTooSteep = new(1f, 0.36f, 0.35f, 1f);
    private static readonly Vector4 RoadEdge = new(1f, 1f, 1f, 0.42f);
    private static readonly Vector4 RoadJoint = new(1f, 1f, 1f, 0.75f);
    private static readonly Vector4 OutColor = new(0.25f, 0.95f, 1f, 1f);
    private static readonly Vector4 InColor = new(1f, 0.3f, 0.85f, 1f);
    private static readonly Vector4 HoverColor = new(1f, 1f, 1f, 1f);
    private static readonly Vector4 BadColor = new(1f, 0.3f, 0.25f, 1f);
    private static readonly Vector4 GoodColor = new(0.35f, 1f, 0.45f, 1f);
}
