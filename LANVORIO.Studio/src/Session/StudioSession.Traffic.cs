using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats.Traffic;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    /// <summary>
    /// Records a lane's change and mirrors its outline (reversed) and width onto its twin on the
    /// other side of the road, so that editing either one keeps the pair coherent.
    /// </summary>
    private void WithTwin(Dictionary<string, TrafficLaneState> changes, string key, TrafficLaneState state, bool geometryOnly = true)
    {
        changes[key] = state;
        // The twin runs the opposite way, so it gets the outline reversed. A deleted or missing
        // twin is left alone. Only width, and with geometryOnly false also speed and flags, are
        // copied. The twin keeps its own links.
        if (TwinOf(key) is { } twin && Lane(twin) is { } other && !IsLaneDeleted(twin))
            changes[twin] = geometryOnly
                ? other with { Outline = [.. state.Outline.Reverse()], Width = state.Width }
                : other with { Outline = [.. state.Outline.Reverse()], Width = state.Width, MaxSpeed = state.MaxSpeed, Flags = state.Flags };
    }

    // ---- Editing ----------------------------------------------------------

    /// <summary>Moves a point of the selected lane as the cursor drags it (no undo entry until the drag ends).</summary>
    public void PreviewLanePoint(Vector3 game)
    {
        if (SelectedLane is not { } key || Lane(key) is not { } state || SelectedLanePoint < 0 ||
            SelectedLanePoint >= state.Outline.Length) return;
        // Builds on the earlier preview, so points moved earlier in the same drag are kept.
        _lanePreview = (_lanePreview ?? state) with { Outline = (_lanePreview ?? state).Outline.SetItem(SelectedLanePoint, game) };
    }

    public void CommitLanePreview()
    {
        if (SelectedLane is not { } key || _lanePreview is not { } state) return;
        Dictionary<string, TrafficLaneState> changes = new();
        WithTwin(changes, key, Relink(key, state));
        // A direct link records where the lanes meet over the outline's own length: moving a point
        // must not leave the junction pinned to where it used to be.
        foreach ((string other, TrafficLaneState lane) in changes.ToList())
            if (other != key) changes[other] = Relink(other, lane);
        CommitTraffic(changes, Loc.T("Move lane point"));
    }

    public void CancelLanePreview()
    {
        _lanePreview = null;
        TrafficVersion++;
    }

    /// <summary>Re-derives a lane's direct links after its outline changed length.</summary>
    private TrafficLaneState Relink(string key, TrafficLaneState state)
    {
        // The committed lane gives the old length, so the state passed in must be the edited copy.
        // A lane with no committed state falls back to its own length and keeps its exits.
        float oldLength = Lane(key)?.Length ?? state.Length;
        float length = state.Length;
        // Links that left within 0.05 of the old end follow the new end, and the others are
        // clamped into the new length. With an old length of 30 and a new length of 25, exits at
        // 29.97, 28 and 12 become 25, 25 and 12. With a new length of 40, the exit at 29.97 moves
        // to 40 and one at 20 stays at 20.
        return state with { Out = [.. state.Out.Select(l => l with { ExitPosition = MathF.Abs(l.ExitPosition - oldLength) < 0.05f ? length : MathF.Min(l.ExitPosition, length) })] };
    }

    public void SetLanePoint(int index, Vector3 game)
    {
        if (SelectedLane is not { } key || Lane(key) is not { } state || index < 0 || index >= state.Outline.Length) return;
        Dictionary<string, TrafficLaneState> changes = new();
        WithTwin(changes, key, Relink(key, state with { Outline = state.Outline.SetItem(index, game) }));
        foreach ((string other, TrafficLaneState lane) in changes.ToList())
            if (other != key) changes[other] = Relink(other, lane);
        CommitTraffic(changes, Loc.T("Move lane point"));
    }

    public void InsertLanePoint(Vector3? at = null)
    {
        if (SelectedLane is not { } key || Lane(key) is not { } state) return;
        int index;
        Vector3 point;
        if (at is { } target)
        {
            // Clicking while the insert mode is armed drops a point ON the lane, wherever in it
            // best fits the curve (the nearest segment), rather than in the middle of one chosen by hand.
            index = NearestSegment(state.Outline, target);
            // Relies on the outline keeping at least two points, which deleting and drawing both
            // enforce.
            Vector3 a = state.Outline[index];
            Vector3 along = state.Outline[index + 1] - a;
            // The parameter is clamped to 0.05–0.95, so the new point never lands on either end of
            // the segment. A segment shorter than 1e-4 takes its midpoint. For a segment from
            // (0,0,0) to (10,0,0), a click at (0.1,3,0) gives t 0.01, raised to 0.05, so the point
            // goes to (0.5,0,0).
            float t = along.LengthSquared() < 1e-8f ? 0.5f : Math.Clamp(Vector3.Dot(target - a, along) / along.LengthSquared(), 0.05f, 0.95f);
            point = a + along * t;
        }
        else
        {
            // Keeps index + 1 inside the outline. No selected point (-1) uses the first segment,
            // and the last point uses the last segment.
            index = Math.Clamp(SelectedLanePoint, 0, state.Outline.Length - 2);
            point = (state.Outline[index] + state.Outline[index + 1]) * 0.5f;
        }

        Dictionary<string, TrafficLaneState> changes = new();
        WithTwin(changes, key, state with { Outline = state.Outline.Insert(index + 1, point) });
        if (CommitTraffic(changes, Loc.T("Insert lane point")))
        {
            SelectedLanePoint = index + 1;
            TrafficVersion++;
        }
    }

    /// <summary>The outline's segment (point <c>i</c> → <c>i+1</c>) whose segment passes closest to <paramref name="p"/>.</summary>
    private static int NearestSegment(ImmutableArray<Vector3> outline, Vector3 p)
    {
        int best = 0;
        float bestDist = float.MaxValue;
        for (int i = 0; i + 1 < outline.Length; i++)
        {
            Vector3 a = outline[i];
            Vector3 along = outline[i + 1] - a;
            float t = along.LengthSquared() < 1e-8f ? 0f : Math.Clamp(Vector3.Dot(p - a, along) / along.LengthSquared(), 0f, 1f);
            float dist = Vector3.DistanceSquared(a + along * t, p);
            // A strict comparison means the earlier segment wins a tie. Outlines with fewer than
            // two points give 0.
            if (dist < bestDist)
            {
                bestDist = dist;
                best = i;
            }
        }

        return best;
    }

    public void DeleteLanePoint()
    {
        if (SelectedLane is not { } key || Lane(key) is not { } state || SelectedLanePoint < 0) return;
        if (state.Outline.Length <= 2) { Status = Loc.T("A lane keeps two points at least: delete the lane instead."); return; }
        Dictionary<string, TrafficLaneState> changes = new();
        WithTwin(changes, key, Relink(key, state with { Outline = state.Outline.RemoveAt(SelectedLanePoint) }));
        foreach ((string other, TrafficLaneState lane) in changes.ToList())
            if (other != key) changes[other] = Relink(other, lane);
        if (CommitTraffic(changes, Loc.T("Delete lane point")))
        {
            // state still holds the outline from before the removal, so Length - 2 is the new last
            // index. With 5 points, deleting point 4 selects point 3.
            SelectedLanePoint = Math.Min(SelectedLanePoint, state.Outline.Length - 2);
            TrafficVersion++;
        }
    }

    public void SetLaneProperties(TrafficLaneFlags flags, float width, byte speed, bool bothWays = true)
    {
        if (SelectedLane is not { } key || Lane(key) is not { } state) return;
        TrafficLaneState next = state with { Flags = flags, Width = Math.Clamp(width, 0.2f, 40f), MaxSpeed = Math.Max((byte)1, speed) };
        // An edit that changes nothing after clamping leaves no undo step.
        if (SameLane(next, state)) return;
        Dictionary<string, TrafficLaneState> changes = new();
        if (bothWays) WithTwin(changes, key, next, geometryOnly: false); else changes[key] = next;
        CommitTraffic(changes, Loc.T("Edit lane"));
    }

    /// <summary>
    /// Edits several properties of a lane in one undo step (the inspector working copy, or a
    /// saved preset): <paramref name="outline"/> replaces the whole outline when given.
    /// </summary>
    public bool EditLane(string key, ImmutableArray<Vector3>? outline, float? width, byte? speed, TrafficLaneFlags? flags, bool bothWays)
    {
        if (Lane(key) is not { } state) return false;
        TrafficLaneState next = state with
        {
            Outline = outline ?? state.Outline,
            Width = Math.Clamp(width ?? state.Width, 0.2f, 40f),
            MaxSpeed = Math.Max((byte)1, speed ?? state.MaxSpeed),
            Flags = flags ?? state.Flags
        };
        next = Relink(key, next);
        Dictionary<string, TrafficLaneState> changes = new();
        // The twin mirrors as geometry only when the outline is the sole change. Any other field
        // also copies speed and flags to it.
        if (bothWays) WithTwin(changes, key, next, geometryOnly: outline is not null && width is null && speed is null && flags is null);
        else changes[key] = next;
        foreach ((string other, TrafficLaneState lane) in changes.ToList())
            if (other != key) changes[other] = Relink(other, lane);
        return CommitTraffic(changes, Loc.T("Edit lane"));
    }

    /// <summary>
    /// The slot a new outgoing link should take so the two lanes <b>join</b>: where the source
    /// (travelling forwards) runs into the target, with the junction in the target's travel direction.
    /// </summary>
    private TrafficLink LinkTo(string toKey, TrafficLaneState source, TrafficLaneState to, float? exit = null, float? entry = null)
    {
        Vector3 joinAt = source.Outline[^1];
        Vector2 enteringSource = TrafficGeometry.EndDirection(source.Outline);
        float toEntry = entry ?? TrafficGeometry.Station(to.Outline, joinAt);
        int seg = NearestSegment(to.Outline, joinAt);
        seg = Math.Clamp(seg, 0, to.Outline.Length - 2);
        Vector3 along = to.Outline[seg + 1] - to.Outline[seg];
        // The tiny X offset stops Normalize from dividing by zero when the segment has no
        // horizontal extent. Only X and Y count for the direction.
        Vector2 direction = Vector2.Normalize(new Vector2(along.X, along.Y) + new Vector2(1e-6f, 0));
        // For unit directions, a dot below 0.5 means a turn of more than 60 degrees.
        bool sharp = Vector2.Dot(enteringSource, direction) < 0.5f;
        return new TrafficLink(toKey)
        {
            ExitPosition = exit ?? source.Length,
            EntryPosition = toEntry < 0.5f ? 0f : toEntry,
            Sharp = sharp
        };
    }

    /// <summary>
    /// Links one lane to another, returning whether a change was made. <paramref name="into"/> gathers
    /// several links into one change set that the caller commits, and <paramref name="exit"/>/<paramref name="entry"/>
    /// override where the link leaves the source and joins the target.
    /// </summary>
    public bool LinkLanes(string fromKey, string toKey, Dictionary<string, TrafficLaneState>? into = null, float? exit = null, float? entry = null)
    {
        if (fromKey == toKey) { Status = Loc.T("A lane cannot lead into itself."); return false; }
        Dictionary<string, TrafficLaneState> changes = into ?? new Dictionary<string, TrafficLaneState>();
        // A second link between the same pair is refused before anything is committed.
        if ((changes.GetValueOrDefault(fromKey) ?? Lane(fromKey)) is not { } source ||
            (changes.GetValueOrDefault(toKey) ?? Lane(toKey)) is not { } target) return false;
        if (source.Out.Any(l => l.Lane == toKey)) { Status = Loc.T("These lanes are already linked."); return false; }
        changes[fromKey] = source with { Out = source.Out.Add(LinkTo(toKey, source, target, exit, entry)) };
        changes[toKey] = target with { In = target.In.Contains(fromKey) ? target.In : target.In.Add(fromKey) };
        // When the caller gathers changes, nothing is committed here and the result is always
        // true.
        return into is not null || CommitTraffic(changes, Loc.T("Link lanes"));
    }

    public bool UnlinkLanes(string fromKey, string toKey)
    {
        if (Lane(fromKey) is not { } source || Lane(toKey) is not { } target) return false;
        return CommitTraffic(new Dictionary<string, TrafficLaneState>
        {
            [fromKey] = source with { Out = source.Out.RemoveAll(l => l.Lane == toKey) },
            [toKey] = target with { In = target.In.Remove(fromKey) }
        }, Loc.T("Unlink lanes"));
    }

    /// <summary>
    /// Enters the mode where the next clicked lane is linked to <paramref name="incoming"/> ?
    /// the selected lane's predecessor (into it) : its successor (towards it).
    /// </summary>
    public void StartLinking(bool incoming)
    {
        if (SelectedLane is not { } key) return;
        TrafficLinking = (key, incoming);
        // Linking and drawing are never armed together.
        TrafficDrawing = false;
        TrafficVersion++;
        Status = incoming
            ? Loc.T("Click the lane that should lead into the selected one. Esc cancels.")
            : Loc.T("Click the lane the selected one should lead into (where it joins it). Esc cancels.");
    }

    public void CancelLinking()
    {
        if (TrafficLinking is null) return;
        TrafficLinking = null;
        TrafficVersion++;
        Status = "";
    }

    public void DeleteLane(string key, bool bothWays)
    {
        List<string> targets = [key];
        if (bothWays && TwinOf(key) is { } twin) targets.Add(twin);

        Dictionary<string, TrafficLaneState> changes = new();
        List<string> deleted = [];
        List<string> hidden = [];
        foreach (string target in targets)
        {
            if (Lane(target) is not { } state) continue;
            void Detach(List<string> links, bool outgoing)
            {
                foreach (string other in links)
                    if ((changes.GetValueOrDefault(other) ?? Lane(other)) is { } lane)
                        changes[other] = outgoing ? lane with { In = lane.In.Remove(target) } : lane with { Out = lane.Out.RemoveAll(l => l.Lane == target) };
            }
            Detach(state.Out.Select(l => l.Lane).ToList(), true);
            Detach(state.In.ToList(), false);

            // A lane the game data ships is not removed from its file: it is disabled instead,
            // with its links cleared.
            if (TrafficKeys.IsCreated(target)) deleted.Add(target);
            else
            {
                // This overwrites any detach edit made to this lane as another target's neighbour.
                changes[target] = state with { Out = [], In = [] };
                hidden.Add(target);
            }
        }
        // Created lanes are removed outright, so no updated state of theirs may stay in the change
        // set.
        foreach (string key2 in deleted) changes.Remove(key2);

        foreach (string other in changes.Keys.ToList())
            if (targets.Contains(other) && deleted.Contains(other)) changes.Remove(other);
        if (CommitTraffic(changes, targets.Count > 1 ? Loc.T("Delete lanes") : Loc.T("Delete lane"), hidden, deleted))
        {
            // A deleted selection would point at a lane that is gone.
            if (SelectedLane is { } selected && targets.Contains(selected)) SelectLane(null);
            Status = hidden.Count > 0 ? Loc.T("Game lane disabled: no vehicle or pedestrian uses it any more (Ctrl+Z restores it).") : Loc.T("Lane deleted.");
        }
    }

    /// <summary>Puts a game lane's original geometry and links back.</summary>
    public void RevertLane(string key)
    {
        int index = TrafficKeys.GameIndex(key);
        // Only lanes from the game file that carry edits can be reverted.
        if (Traffic is null || index < 0 || !TrafficEdits.ContainsKey(key)) return;
        TrafficLaneState original = Traffic.Lanes[index];
        Dictionary<string, TrafficLaneState> changes = new();
        // Edited neighbours that have lost their links to this lane get them back from the file.
        foreach (TrafficLink link in original.Out)
            if (TrafficEdits.ContainsKey(link.Lane) && !IsLaneDeleted(link.Lane) &&
                Lane(link.Lane) is { } other && !other.In.Contains(key))
                changes[link.Lane] = other with { In = other.In.Add(key) };
        foreach (string from in original.In)
            if (TrafficEdits.ContainsKey(from) && !IsLaneDeleted(from) && Lane(from) is { } other)
                if (other.Out.All(l => l.Lane != key) && Traffic.Lanes[TrafficKeys.GameIndex(from)].Out.First(l => l.Lane == key) is { } automatic)
                    changes[from] = other with { Out = other.Out.Add(automatic) };

        TrafficLaneState reverted = original with
        {
            Out = [.. original.Out.Where(l => !IsLaneDeleted(l.Lane))],
            In = [.. original.In.Where(k => !IsLaneDeleted(k))]
        };
        changes[key] = reverted;
        CommitTraffic(changes, Loc.T("Revert lane"), []);
    }

    // ---- Drawing ----------------------------------------------------------

    public void StartTrafficDrawing()
    {
        SelectLane(null);
        TrafficLinking = null;
        TrafficDrawing = true;
        _drawPoints.Clear();
        TrafficVersion++;
        Status = Loc.T("Click on the ground to place the lane's points in its direction of travel. Enter finishes, Esc cancels.");
    }

    public void CancelTrafficDrawing()
    {
        TrafficDrawing = false;
        _drawPoints.Clear();
        TrafficVersion++;
    }

    public string? FinishTrafficDrawing()
    {
        // Copied before the buffer is cleared. The mode ends even when too few points were placed.
        List<Vector3> points = _drawPoints.ToList();
        TrafficDrawing = false;
        _drawPoints.Clear();
        TrafficVersion++;
        if (points.Count < 2) { Status = Loc.T("A lane needs two points at least."); return null; }
        return CreateLane(points, TrafficDraw);
    }

    /// <summary>Creates a lane from a clicked outline, with its natural links and its twin, in one undo step.</summary>
    public string? CreateLane(IReadOnlyList<Vector3> points, TrafficDrawSettings settings, string? name = null)
    {
        if (Traffic is null) { Error = Loc.T("The traffic lanes are still loading."); return null; }

        // The two-way flag is set only when a twin is drawn with the lane.
        TrafficLaneFlags flags = (TrafficLaneFlags)((uint)settings.Kind | (settings.BothWays ? (uint)TrafficLaneFlags.TwoWayLanes : 0u));
        string key = TrafficKeys.NewLane();
        TrafficLaneState state = new(points.ToImmutableArray(), Math.Clamp(settings.Width, 0.2f, 40f), Math.Max((byte)1, settings.Speed), flags);
        Dictionary<string, TrafficLaneState> changes = new() { [key] = state };
        Dictionary<string, string> pairs = new();
        string? twin = null;
        if (settings.BothWays)
        {
            twin = TrafficKeys.NewLane();
            // The twin shares width, speed and flags, with the outline reversed.
            changes[twin] = state with { Outline = [.. points.Reverse()] };
            // Recorded both ways so either lane finds the other.
            pairs[key] = twin;
            pairs[twin] = key;
        }

        // Auto-connect threads the new lanes into the network around them.
        int links = 0;
        if (settings.AutoConnect)
            foreach (string created in twin is null ? [key] : new[] { key, twin })
                links += AutoConnect(created, changes);

        Dictionary<string, string>? names = name is null ? null : new() { [key] = name };
        if (twin is not null && name is not null) names![twin] = Loc.F("{0} (reverse)", name);
        if (!CommitTraffic(changes, settings.BothWays ? Loc.T("Draw lanes") : Loc.T("Draw lane"), null, null, pairs, names)) return null;
        // The last point is selected, where the lane was finished.
        SelectLane(key, points.Count - 1);
        Status = Loc.F("{0} lane drawn ({1:0.#} m{2}, {3} link{4}).", Loc.T(LaneKind(flags)), state.Length,
            settings.BothWays ? Loc.T(", both ways") : "", links, links == 1 ? "" : "s");
        return key;
    }
}
