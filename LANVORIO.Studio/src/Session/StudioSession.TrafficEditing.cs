/*
 * Creates, picks and displays traffic lanes in the Studio viewport. CreateLanesAlongRoad offsets
 * driving lanes from a road's resampled centreline, links their ends to nearby lanes through
 * AutoConnect and commits everything as one change. TrafficClick sends a click to drawing,
 * linking, point selection or lane selection, in that order of precedence, and uses the
 * screen-space pickers TrafficPointAt and TrafficLaneAt, which project outlines with the last
 * rendered camera. BuildTrafficOverlay keys the overlay on the camera's cell and the edit state,
 * builds the geometry on a background task and uploads it once finished. _trafficKey,
 * _trafficBuild and _trafficVisible carry that build state from one call to the next.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Numerics;
using System.Text.Json;
using NAudio.Wave;
using LANVORIO.Collab;
using LANVORIO.Collab.Client;
using LANVORIO.Core;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Formats.Traffic;
using LANVORIO.Render;
using WinRT;
using WolvenKit.Common.Conversion;

namespace LANVORIO.Studio.Session;

/// <summary>The Studio's editing state for one project: document + archives + scene + gizmo.</summary>
internal sealed partial class StudioSession : IDisposable
{
    /// <summary>
    /// Returns how many lanes were committed, or 0 when traffic is not loaded, the road is unknown,
    /// both counts clamp to zero, the centreline is under 1 m or the commit fails. Forward lanes
    /// sit at negative offsets and backward lanes are reversed copies at positive offsets. With
    /// width 3.5 and two forward lanes the offsets are -1.75 and -5.25. Backward lanes are numbered
    /// after the forward ones, so two forward and one backward gives "lane 3 (back)".
    /// </summary>
    public int CreateLanesAlongRoad(string roadId, int forward, int backward, float laneWidth, byte speed)
    {
        if (Traffic is null)
        {
            // Starts loading the lane network so a later call can succeed, and reports the failure
            // for now.
            EnsureTraffic();
            Error = Loc.T("The traffic lanes are still loading: try again in a moment."); return 0;
        }
        if (!Roads.TryGetValue(roadId, out var road)) return 0;
        forward = Math.Clamp(forward, 0, 6);
        backward = Math.Clamp(backward, 0, 6);
        if (forward + backward == 0) return 0;
        laneWidth = Math.Clamp(laneWidth, 1.5f, 8f);
        // The spline is sampled every 0.25 and resampled to 4 m spacing, so each lane gets evenly
        // spaced points. The points are lifted by RoadLaneLift before the offsets are taken.
        var centre = TrafficGeometry.Resample(RoadSpline.Sample(road.Points, .25f), 4f)
            .Select(p => p + new Vector3(0, 0, RoadLaneLift)).ToArray();
        if (TrafficGeometry.Length(centre) < 1f) return 0;
        const TrafficLaneFlags flags = TrafficLaneFlags.UnkA | TrafficLaneFlags.Driving;
        var changes = new Dictionary<string, TrafficLaneState>();
        var names = new Dictionary<string, string>();
        var created = new List<string>();
        void Make(Vector3[] edge, string name)
        {
            // Every point takes the height of the middle point, so each new lane is flat at that
            // height.
            var at = edge[edge.Length / 2];
            var state = new TrafficLaneState([.. edge.Select(p => new Vector3(p.X, p.Y, at.Z))], laneWidth, speed, flags);
            var key = TrafficKeys.NewLane();
            // A key already used by an edit or by this batch is skipped, and that lane is not
            // created. The returned count then falls short of the lane count asked for.
            if (TrafficEdits.ContainsKey(key) || changes.ContainsKey(key)) return;
            changes[key] = state;
            names[key] = name;
            created.Add(key);
        }
        for (int i = 0; i < forward; i++)
            Make(TrafficGeometry.Offset(centre, -(i + .5f) * laneWidth), Loc.F("{0} lane {1}", road.Name, i + 1));
        for (int i = 0; i < backward; i++)
            Make(Enumerable.Reverse(TrafficGeometry.Offset(centre, (i + .5f) * laneWidth)).ToArray(),
                 Loc.F("{0} lane {1} (back)", road.Name, forward + i + 1));
        // Linking runs against the pending changes before the commit, so the links between new
        // lanes and existing ones go into the same single commit.
        int chained = created.Sum(key => AutoConnect(key, changes));
        if (!CommitTraffic(changes, Loc.T("Traffic lanes along road"), names: names)) return 0;
        Status = Loc.F("{0} traffic lane{1} along {2} ({3} link{4} to the lanes their ends meet). " +
            "The Traffic tool shows and edits them.",
            created.Count, created.Count == 1 ? "" : "s", road.Name, chained, chained == 1 ? "" : "s");
        return created.Count;
    }

    /// <summary>Link a fresh lane's ends to every nearby lane whose end or body touches
    /// them, keeping to the lane's vehicle class when it has one.</summary>
    private int AutoConnect(string key, Dictionary<string, TrafficLaneState> changes)
    {
        // Only the Rail and Driving bits decide compatibility. A lane with either bit links only
        // to lanes sharing one of them, and a lane with neither links to any class.
        var lane = changes[key];
        var flags = lane.Flags & (TrafficLaneFlags.Rail | TrafficLaneFlags.Driving);
        var (start, end) = (lane.Outline[0], lane.Outline[^1]);
        // An end counts as meeting another end within 3 m. It counts as meeting a lane's body
        // within 1.5 m, and only when it is more than 3 m from that lane's nearer end, so
        // end-to-end joins win.
        const float cap = 3f, body = 1.5f;
        int links = 0;
        // Candidates are the lanes within 5 m of either end, each taken once even when both ends
        // find it.
        foreach (var other in LanesNear(start, 5f).Concat(LanesNear(end, 5f)).Distinct()
            .Where(k => (!changes.TryGetValue(k, out _)) || k != key))
        {
            if (other == key || IsLaneDeleted(other)) continue;
            // The pending state comes first, so lanes created in the same batch see each other
            // before they are committed.
            var state = changes.GetValueOrDefault(other) ?? Lane(other);
            if (state is null) continue;
            if (flags != 0 && (state.Flags & flags) == 0) continue;
            // Their end meets my start: I am reached.
            if (Vector3.Distance(state.Outline[^1], start) <= cap)
                links += LinkLanes(other, key, changes) ? 1 : 0;
            else if (DistanceToLine(state.Outline, start) <= body
                && Vector3.Distance(state.Outline[0], start) > cap
                && LinkLanes(other, key, changes, TrafficGeometry.Station(state.Outline, start), 0f))
                links++;
            // My end meets their start: there is my way out.
            if (Vector3.Distance(state.Outline[0], end) <= cap)
                links += LinkLanes(key, other, changes, default, 0f) ? 1 : 0;
            else if (DistanceToLine(state.Outline, end) <= body
                && Vector3.Distance(state.Outline[^1], end) > cap)
                links += LinkLanes(key, other, changes) ? 1 : 0;
        }
        return links;
    }

    /// <summary>
    /// Distance from p to the outline's nearest segment, with the projection clamped to the
    /// segment's ends. A zero-length segment measures from its first point. Example: segment
    /// (0,0,0)–(10,0,0) and p (4,2,0) give at 0.4 and a distance of 2.
    /// </summary>
    private static float DistanceToLine(ImmutableArray<Vector3> outline, Vector3 p)
    {
        int a = NearestSegment(outline, p);
        var (pa, pb) = (outline[a], outline[a + 1]);
        var ab = pb - pa;
        var at = ab.LengthSquared() < 1e-8f ? 0f : Math.Clamp(Vector3.Dot(p - pa, ab) / ab.LengthSquared(), 0f, 1f);
        return Vector3.Distance(pa + ab * at, p);
    }

    /// <summary>
    /// Precedence: loading, drawing, a pending link, Alt-click, a point of the selected lane,
    /// Ctrl-insert, double-click, and finally lane selection. Each branch returns, so only one
    /// action happens per click.
    /// </summary>
    public void TrafficClick(Vector2 pixel, Vector2 viewport, bool control, bool alt = false)
    {
        if (Traffic is null) { EnsureTraffic(); return; }
        if (TrafficDrawing)
        {
            // Every end of a lane within 3 m is tested, and the last end within 1.2 m replaces the
            // point, so a new lane can start or finish exactly on an existing end.
            var g = RoadGroundPoint(pixel, viewport);
            // A point close to another lane's end snaps onto it.
            foreach (var other in LanesNear(g, 3f))
            {
                var state = Lane(other);
                if (state is null || IsLaneDeleted(other)) continue;
                foreach (var end in new[] { state.Outline[0], state.Outline[^1] })
                    if (Vector3.Distance(end, g) < 1.2f) g = end;
            }
            _drawPoints.Add(g);
            // Bumping TrafficVersion changes the overlay key, so the drawing is redrawn with the
            // new point.
            TrafficVersion++;
            Status = Loc.F("{0} point{1} · Enter finishes the lane, Backspace removes the last point, Esc cancels.",
                _drawPoints.Count, _drawPoints.Count == 1 ? "" : "s");
            return;
        }
        if (TrafficLinking is { } linking)
        {
            var target = TrafficLaneAt(pixel, viewport);
            if (target is null) { Status = Loc.T("Click a lane (Esc cancels)."); return; }
            // Linking mode is cleared before the link is made, so each pick links at most once,
            // even when the link fails.
            TrafficLinking = null;
            // In start mode the clicked lane becomes the source that flows into the lane being
            // linked.
            if (linking.AsStart) LinkLanes(target, linking.From);
            else if (Lane(linking.From) is not null && Lane(target) is { } targetState)
            {
                // A click within 2 m of the target's start joins it at its start.
                var station = TrafficGeometry.Station(targetState.Outline, RoadGroundPoint(pixel, viewport));
                LinkLanes(linking.From, target, null, null, station < 2f ? 0f : station);
            }
            SelectLane(linking.From);
            return;
        }
        if (alt && TrafficAltClick(pixel, viewport)) return;
        int hit = TrafficPointAt(pixel, viewport);
        if (hit >= 0) { SelectLanePoint(hit); return; }
        var laneKey = TrafficLaneAt(pixel, viewport);
        // Ctrl-click on the selected lane adds a point on its line.
        if (control && laneKey is not null && laneKey == SelectedLane)
        { InsertLanePoint(RoadGroundPoint(pixel, viewport)); return; }
        if (TrafficDoubleClick(laneKey, pixel, viewport)) return;
        // Clicking the already selected lane clears its point selection instead of reselecting it.
        if (laneKey != SelectedLane) SelectLane(laneKey);
        else if (SelectedLanePoint >= 0) SelectLanePoint(-1);
        if (laneKey is not null && Lane(laneKey) is { } laneState)
            Status = Loc.F("{0} lane · {1:0.#} m · drag its cyan end onto a lane to link it " +
                "(or onto the ground to extend it), drag points to reshape, " +
                "double-click adds a point, Alt+click deletes a point or a link.",
                Loc.T(LaneKind(laneState.Flags)), laneState.Length);
    }

    public void TrafficBackspace()
    {
        // Has no effect outside drawing or with no points left. Otherwise it removes the newest
        // point and bumps the version so the overlay redraws.
        if (TrafficDrawing && _drawPoints.Count > 0) { _drawPoints.RemoveAt(_drawPoints.Count - 1); TrafficVersion++; }
    }

    public int TrafficPointAt(Vector2 pixel, Vector2 viewport)
    {
        // Returns the index of the selected lane's outline point nearest the click on screen
        // within 12 px, or -1. Points that do not project into the view are skipped.
        if (SelectedLaneState is not { } lane || _renderer.RenderedWorldCamera is not { } camera) return -1;
        int best = -1; float bestDistance = 12f;
        for (int i = 0; i < lane.Outline.Length; i++)
            if (Project(lane.Outline[i], camera, viewport) is { } projected)
                if (Vector2.Distance(projected, pixel) < bestDistance)
                { best = i; bestDistance = Vector2.Distance(projected, pixel); }
        return best;
    }

    public string? TrafficLaneAt(Vector2 pixel, Vector2 viewport, string? exclude = null)
    {
        if (_renderer.RenderedWorldCamera is not { } camera) return null;
        // Each lane is scored per segment and its best segment decides. For example, a 4 px miss
        // against a 10 px tolerance scores 0.4, and a lane 100 m away adds 0.1, so depth only
        // settles near ties.
        string? best = null;
        float bestScore = float.MaxValue;
        var eye = Coordinates.ViewToGame(Camera.Eye);
        var locked = LockedIds;
        // The closest lane near the click: the tolerance reaches out to the lane's width on
        // screen, and a small depth term breaks ties between lanes close together.
        foreach (var view in _trafficVisible)
        {
            if (view.Key == exclude) continue;
            if (locked.Count > 0 && locked.Contains(LaneEntryId(view.Key))) continue;
            for (int i = 0; i + 1 < view.Outline.Length; i++)
            {
                if (Project(view.Outline[i], camera, viewport) is not { } a) continue;
                if (Project(view.Outline[i + 1], camera, viewport) is not { } b) continue;
                var ab = b - a;
                // t is the click's position along the projected segment, clamped to 0..1. A
                // segment that collapses on screen uses its first point.
                float t = ab.LengthSquared() < 1e-6f ? 0f : Math.Clamp(Vector2.Dot(pixel - a, ab) / ab.LengthSquared(), 0f, 1f);
                float off = Vector2.Distance(a + ab * t, pixel);
                var point = Vector3.Lerp(view.Outline[i], view.Outline[i + 1], t);
                // Tolerance is the lane's projected half width, kept between 8 px and
                // MaximumLanePickRadius. Only lanes in the built overlay can be picked, and locked lanes
                // never are.
                float radius = 8f;
                // A point half the lane's width to the side is projected, and its pixel distance
                // from the nearest point is the lane's half width on screen. If it does not
                // project, the tolerance stays at 8 px.
                if (Project(point + Perpendicular(view.Outline[i], view.Outline[i + 1]) * view.Width * .5f,
                        camera, viewport) is { } plate)
                    radius = Math.Clamp(Vector2.Distance(plate, a + ab * t), 8f, MaximumLanePickRadius);
                if (off > radius) continue;
                float score = off / radius + Vector3.Distance(point, eye) * .001f;
                if (score < bestScore) { bestScore = score; best = view.Key; }
            }
        }
        return best;
    }

    /// <summary>
    /// Returns the left-hand horizontal normal of the segment, ignoring height. A vertical or
    /// zero-length segment falls back to UnitX. Example: a (0,0,0) and b (0,5,0) give (-1,0,0).
    /// </summary>
    private static Vector3 Perpendicular(Vector3 a, Vector3 b)
    {
        var flat = new Vector2(b.X - a.X, b.Y - a.Y);
        if (flat.LengthSquared() < 1e-8f) return Vector3.UnitX;
        flat = Vector2.Normalize(flat);
        return new Vector3(-flat.Y, flat.X, 0);
    }

    private void BuildTrafficOverlay()
    {
        // With both the mode and the overlay off, the uploaded lines are cleared once. A default
        // key marks that nothing is shown, so later calls do nothing.
        if (!TrafficMode && !ShowTrafficOverlay)
        {
            // Leaving the mode on a populated city: drop the lines, on screen and in the cache.
            if (_trafficKey != default)
            {
                _renderer.SetStaticXray(2, null, 0, true);
                _renderer.SetStaticFill(null, 0);
                _trafficKey = default; _trafficVisible = []; TrafficShown = 0;
            }
            return;
        }
        EnsureTraffic();
        var network = Traffic;
        if (network is not null && !_trafficAnnounced)
        {
            _trafficAnnounced = true;
            Status = Loc.F("{0:N0} traffic lanes loaded: the ones within {1:0} m of the camera " +
                "are shown (Traffic tool panel: range and filters).", network.Count, TrafficRange);
        }
        var eye = Coordinates.ViewToGame(Camera.Eye);
        // The cell is never under 4 m. Moving the camera within one cell keeps the same key, so no
        // rebuild happens.
        int cell = Math.Max(4, (int)(TrafficRange / TrafficCellsPerRange)); // metres: the overlay rebuilds once per cell the camera moves
        var hidden = HiddenIds;
        // Any change in this tuple triggers a rebuild. During a drag, the eighth slot reuses the
        // version from the current key, so drag steps that bump TrafficVersion do not start a new
        // build each time.
        var key = ((int)MathF.Floor(eye.X / cell), (int)MathF.Floor(eye.Y / cell),
            (int)MathF.Floor(eye.Z / cell), TrafficRange, (object)(Document.Project.Changes.Traffic, hidden),
            SelectedLane, SelectedLanePoint,
            (_drag is null ? TrafficVersion : _trafficKey.Item8),
            TrafficRoads, TrafficPavements, TrafficShowDisabled, network is not null,
            TrafficShowLinks, TrafficShowDeadEnds);
        // A faulted or cancelled build is dropped without changing _trafficKey, so the differing
        // key starts a new build on this same call.
        if (_trafficBuild is { IsCompleted: true })
        {
            if (_trafficBuild.IsCompletedSuccessfully)
            {
                (_trafficLines, _trafficFills, _trafficVisible) = _trafficBuild.Result;
                _trafficKey = _trafficBuildKey;
                TrafficShown = _trafficVisible.Length;
                // The incremented counters tell the renderer the data changed. unchecked lets them
                // wrap instead of throwing.
                _renderer.SetStaticXray(2, _trafficLines, unchecked(++_xrayVersion), false);
                _renderer.SetStaticFill(_trafficFills, unchecked(++_trafficUpload));
            }
            _trafficBuild = null;
        }
        // Only one build runs at a time. A key that changes mid-build is picked up by a later call
        // after this build finishes.
        if (key != _trafficKey && _trafficBuild is null && network is not null)
        {
            _trafficBuildKey = key;
            var edits = TrafficEdits;
            // Lane states, edits and pairs are gathered here on the calling thread. Only these
            // copies and the locals below reach the background task.
            var lanes = LanesNear(eye, TrafficRange)
                .Select(k => (k, state: Lane(k), edit: edits.GetValueOrDefault(k), pair: PairOf(k)))
                .Where(x => x.state is not null && (hidden.Count == 0 ||
                    !hidden.Contains(LaneEntryId(x.k))))
                .ToList();
            var selected = SelectedLane;
            int point = SelectedLanePoint;
            var selectedState = selected is null ? null : Lane(selected);
            var linked = new List<(string, bool, TrafficLaneState)>();
            if (selectedState is not null)
            {
                foreach (var link in selectedState.Out)
                    if (Lane(link.Lane) is { } outLane) linked.Add((link.Lane, true, outLane));
                foreach (var inKey in selectedState.In)
                    if (Lane(inKey) is { } inLane) linked.Add((inKey, false, inLane));
            }
            bool roads = TrafficRoads, pavements = TrafficPavements, disabled = TrafficShowDisabled,
                showLinks = TrafficShowLinks, deadEnds = TrafficShowDeadEnds;
            var states = new Dictionary<string, TrafficLaneState>(StringComparer.Ordinal);
            foreach (var (k, state, _, _) in lanes) states[k] = state!;
            // Lanes reached by links but outside the range are added, so link lines can be drawn
            // to their targets.
            if (showLinks)
                foreach (var (_, st, _, _) in lanes)
                    foreach (var link in st!.Out)
                        if (!states.ContainsKey(link.Lane) && Lane(link.Lane) is { } linkLane)
                            states[link.Lane] = linkLane;
            _trafficBuild = Task.Run(() => TrafficGeometryBuild(lanes, eye, selected, point,
                selectedState, linked, roads, pavements, disabled, states, showLinks, deadEnds));
        }
        // Points of a lane still being drawn are drawn directly on every call as yellow boxes
        // joined by lines, apart from the cached overlay.
        if (TrafficDrawing && _drawPoints.Count > 0)
        {
            var colour = new Vector4(1, .85f, .25f, 1);
            for (int i = 0; i < _drawPoints.Count; i++)
            {
                var view = Coordinates.GameToView(_drawPoints[i] + new Vector3(0, 0, LaneLineLift));
                D3DRenderer.AddBox(_renderer.OverlayLines, new Bounds3(view - new Vector3(.25f), view + new Vector3(.25f)), Matrix4x4.Identity, colour);
                if (i > 0) _renderer.OverlayLines.Add(new(Coordinates.GameToView(_drawPoints[i - 1] + new Vector3(0, 0, LaneLineLift)), view, colour));
            }
        }
        DrawTrafficFeedback();
        // Points of the selected lane are drawn only while no preview is shown. The selected point
        // gets a larger yellow box.
        if (_lanePreview is null && SelectedLaneState is { } lane)
        {
            var dot = new Vector4(1, .6f, .15f, 1);
            for (int i = 0; i < lane.Outline.Length; i++)
            {
                var view = Coordinates.GameToView(lane.Outline[i] + new Vector3(0, 0, .15f));
                float off = i == SelectedLanePoint ? .35f : LanePointHalfSize;
                D3DRenderer.AddBox(_renderer.OverlayLines, new Bounds3(view - new Vector3(off), view + new Vector3(off)),
                    Matrix4x4.Identity, i == SelectedLanePoint ? new Vector4(1, .9f, .25f, 1) : new Vector4(1, 1, 1, 1));
                if (i > 0) _renderer.OverlayLines.Add(new(Coordinates.GameToView(lane.Outline[i - 1] + new Vector3(0, 0, .15f)), view, dot));
            }
        }
        if (_lanePreview is { } preview)
            for (int i = 1; i < preview.Outline.Length; i++)
                _renderer.OverlayLines.Add(new(Coordinates.GameToView(preview.Outline[i - 1] + new Vector3(0, 0, LaneLineLift)), Coordinates.GameToView(preview.Outline[i] + new Vector3(0, 0, LaneLineLift)), new Vector4(1, .6f, .15f, 1)));
    }

    /// <summary>1 or −1 for the two lanes of a live twin pair (ordered by the game's lane
    /// data, else by key), 0 for a lane without a live twin.</summary>
    private int PairOf(string key)
    {
        // Returns 0 if there is no twin or either lane is deleted. A game lane uses its Reversed
        // flag. Otherwise ordinal order decides: with keys "a" and "b", "b" gets -1 and "a" gets
        // 1.
        var partner = TwinOf(key);
        if (partner is null || IsLaneDeleted(partner) || IsLaneDeleted(key)) return 0;
        int keyIndex = LANVORIO.Core.TrafficKeys.GameIndex(key);
        bool keyHigher = keyIndex >= 0 ? Traffic!.Ids[keyIndex].Reversed
            : string.CompareOrdinal(key, partner) > 0;
        return keyHigher ? -1 : 1;
    }

    public static Vector4 LaneColor(TrafficLaneFlags flags, bool deleted)
    {
        // The first matching test wins, so a lane with both Ped and Driving is coloured as Ped.
        // Restricted only switches the shade within Driving and Rail.
        if (deleted || (flags & TrafficLaneFlags.UnkF) != 0) return new Vector4(.95f, .22f, .25f, 1);
        if ((flags & TrafficLaneFlags.UnkH) != 0) return new Vector4(.92f, .92f, .96f, 1);
        if ((flags & TrafficLaneFlags.Ped) != 0) return new Vector4(.15f, .85f, .78f, 1);
        if ((flags & TrafficLaneFlags.Driving) != 0)
            return (flags & TrafficLaneFlags.Restricted) == 0
                ? new Vector4(.25f, .88f, .30f, 1)
                : new Vector4(.97f, .82f, .15f, 1);
        if ((flags & TrafficLaneFlags.Rail) != 0)
            return (flags & TrafficLaneFlags.Restricted) == 0
                ? new Vector4(.2f, .58f, 1f, 1)
                : new Vector4(.55f, .45f, 1f, 1);
        if ((flags & TrafficLaneFlags.UnkB) != 0) return new Vector4(.8f, .35f, .95f, 1);
        return new Vector4(.6f, .62f, .68f, 1);
    }
}
