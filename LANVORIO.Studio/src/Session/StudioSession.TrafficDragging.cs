using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using LANVORIO.Collab;
using LANVORIO.Core;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession : IDisposable
{
    // Continuous dragging: each mouse-move call carries a pixel and turns it into a point.

    /// <summary>The caller decides where the height comes from: with <c>vertical</c>, the pointer's vertical motion carries it.</summary>
    /// <remarks><c>followGround</c> re-reads what is under the pointer as it moves, so the point rides the buildings and the terrain instead of holding the height it had when the drag started.</remarks>
    public void UpdateTrafficDrag(Vector2 pixel, Vector2 viewport, bool vertical, bool followGround = false)
    {
        if (_drag is not { } drag || Lane(drag.Lane) is not { } lane)
            return;
        // In vertical mode the ground point stays where the last horizontal move left it.
        var ground = vertical ? drag.Last : DragPoint(drag, pixel, viewport, followGround);
        drag.Ground = ground;
        switch (drag.Kind)
        {
            case DragKind.Point:
                Vector3 point;
                if (vertical)
                {
                    // The height change scales with the distance from the eye, and starts from the
                    // point as the preview last left it.
                    var vertScale = Vector3.Distance(Coordinates.ViewToGame(Camera.Eye), lane.Outline[drag.Point]) * 0.0025f;
                    point = (_lanePreview ?? lane).Outline[drag.Point];
                    // Screen Y grows downward, so moving the pointer up raises the point. At 200 m
                    // from the eye the scale is 0.5 m per pixel, so 20 px up gives +10 m.
                    point.Z = drag.StartZ + (drag.Press.Y - pixel.Y) * vertScale;
                    drag.Message = Loc.F("Height {0:+0.0;-0.0} m", point.Z - drag.StartZ);
                }
                else
                {
                    // An end of the lane snaps to the end of another lane nearby.
                    point = ground;
                    var whence = "";
                    // Only the first and last points snap; interior points always follow the
                    // ground or the held height.
                    if (drag.Point == 0 || drag.Point == lane.Outline.Length - 1)
                        foreach (var id in LanesNear(ground, 3f))
                        {
                            // The lane itself, its twin, and missing or deleted lanes are never
                            // snap candidates.
                            if (id == drag.Lane || id == TwinOf(drag.Lane) ||
                                Lane(id) is not { } other || IsLaneDeleted(id))
                                continue;
                            // Every end within 1.2 m overwrites the one before, so the last match
                            // found wins, not the nearest.
                            foreach (var end in new[] { other.Outline[0], other.Outline[^1] })
                                if (Vector3.Distance(end, ground) < 1.2f)
                                {
                                    point = end;
                                    whence = Loc.T(" · snapped to a lane end");
                                }
                        }
                    drag.Message = Loc.F("Point {0}{1}{2}",
                        drag.Point + 1, whence,
                        followGround ? Loc.T(" · on the ground")
                                     : Loc.F(" · height kept ({0:0.0} m), Ctrl: follow the ground, Shift: height", point.Z));
                }
                PreviewLanePoint(point);
                break;

            case DragKind.Lane:
                var delta = ground - drag.Anchor;
                // The lane moves only horizontally; every point keeps its own height.
                delta.Z = 0;
                _lanePreview = lane with { Outline = lane.Outline.Select(p => p + delta).ToArray().ToImmutableArray() };
                drag.Message = Loc.F("Moved {0:0.0} m", new Vector2(delta.X, delta.Y).Length());
                TrafficVersion++;
                break;

            default:
                // Cleared on every move so a target from an earlier pixel doesn't survive once the
                // pointer leaves that lane.
                drag.Target = null;
                drag.Valid = false;
                if (TrafficLaneAt(pixel, viewport, drag.Lane) is { } target && Lane(target) is { } other2 && !IsLaneDeleted(target))
                {
                    drag.Target = target;
                    var station = TrafficGeometry.Station(other2.Outline, ground);
                    var entering = drag.Kind == DragKind.End;
                    // Both cases use a 2.5 m snap. Entering a lane near its start joins at 0;
                    // leaving a lane near its end leaves from its full length. For example,
                    // station 38.2 on a 40 m lane becomes 40.
                    station = entering ? (station < 2.5f ? 0 : station) : (station > other2.Length - 2.5f ? other2.Length : station);
                    drag.TargetStation = station;
                    // For an End drag, this checks whether the dragged lane already leads into the
                    // target. For a Start drag, it checks whether the target already leads into
                    // the dragged lane.
                    var taken = entering ? lane.Out.Any(l => l.Lane == target) : other2.Out.Any(l => l.Lane == drag.Lane);
                    var twin = TwinOf(drag.Lane) == target;
                    drag.Valid = !taken && !twin;
                    drag.Message = taken ? Loc.T("Already linked")
                        : twin ? Loc.T("That is this lane's other direction")
                        : entering ? Loc.F("Link -> {0}{1}", Loc.T(LaneKind(other2.Flags)).ToLowerInvariant(),
                            station > 0 ? Loc.F(", joining it at {0:0} m", station) : Loc.T(", at its start"))
                        : Loc.F("Link <- {0}{1}", Loc.T(LaneKind(other2.Flags)).ToLowerInvariant(),
                            station < other2.Length ? Loc.F(", leaving it at {0:0} m", station) : Loc.T(", from its end"));
                }
                else
                {
                    var at = drag.Kind == DragKind.End ? lane.Outline[^1] : lane.Outline[0];
                    var gap = Vector3.Distance(at, ground);
                    // A drop closer than 1.5 m to the dragged end is rejected rather than making a
                    // near-zero-length lane.
                    drag.Valid = gap >= 1.5f;
                    drag.Message = drag.Valid
                        ? Loc.F("Extend: new {0} lane, {1:0} m, linked", Loc.T(LaneKind(lane.Flags)).ToLowerInvariant(), gap)
                        : Loc.T("Release on a lane to link · on the ground to extend");
                }
                // The panel repeats what the handles aren't showing while the cursor is elsewhere.
                HoverLabel = drag.Message;
                TrafficVersion++;
                break;
        }

        // An empty message leaves the previous hover label in place.
        HoverLabel = drag.Message.Length > 0 ? drag.Message : HoverLabel;
    }

    /// <summary>Finishes the drag: commits the moved point or lane, or links or extends the lane at the dragged end.</summary>
    public void EndTrafficDrag()
    {
        if (_drag is not { } drag)
            return;
        // The drag is cleared first, so any update arriving after release returns early.
        _drag = null;
        HoverLabel = null;
        if (Lane(drag.Lane) is not { } lane)
        {
            // If the lane vanished during the drag, its preview is dropped instead of committed.
            CancelLanePreview();
            return;
        }
        switch (drag.Kind)
        {
            case DragKind.Point:
                CommitLanePreview();
                Status = Loc.T("Point moved.");
                break;

            case DragKind.Lane:
                // The whole lane moves, and its twin with it.
                if (_lanePreview is not { } previewed)
                    break;
                var moves = new Dictionary<string, TrafficLaneState>();
                WithTwin(moves, drag.Lane, previewed, true);
                CommitTraffic(moves, Loc.T("Move lane"));
                Status = Loc.T("Lane moved (its links follow).");
                break;

            default:
                TrafficVersion++;
                if (!drag.Valid)
                {
                    // The hint messages mean nothing was targeted. Any other invalid message, such
                    // as already linked or the twin, is shown as the reason.
                    Status = drag.Message == Loc.T("Release on a lane to link · on the ground to extend") ||
                             drag.Message == Loc.T("Release on the lane that leads here · on the ground to extend")
                        ? Loc.T("Nothing done: drag farther, onto a lane or the ground.")
                        : drag.Message + ".";
                }
                else if (drag.Kind == DragKind.End && drag.Target is { } back)
                {
                    // The dragged lane leads into the target, joining it at the snapped station.
                    if (LinkLanes(drag.Lane, back, null, null, drag.TargetStation))
                        Status = Loc.T("Linked: traffic continues into that lane.");
                }
                else if (drag.Kind == DragKind.End)
                    ExtendLane(drag.Lane, lane, drag.Ground, forward: true);
                else if (drag.Target is { } into)
                {
                    // Here the target leads into the dragged lane, and the station is where the
                    // link leaves the target.
                    if (LinkLanes(into, drag.Lane, null, drag.TargetStation))
                        Status = Loc.T("Linked: that lane now leads into this one.");
                }
                else
                    ExtendLane(drag.Lane, lane, drag.Ground, forward: false);
                break;
        }
    }

    public void CancelTrafficDrag()
    {
        if (_drag == null)
            return;
        _drag = null;
        HoverLabel = null;
        _lanePreview = null;
        TrafficVersion++;
    }

    /// <summary>
    /// Grows a new lane out of the end that was dragged and links the two.
    /// </summary>
    private void ExtendLane(string key, TrafficLaneState lane, Vector3 to, bool forward)
    {
        // The new lane runs from the end that was dragged to the point it was dropped on.
        var from = forward ? lane.Outline[^1] : lane.Outline[0];
        var id = TrafficKeys.NewLane();
        // The points follow the flow. A forward extension starts at the lane's end, and a backward
        // one ends at the lane's start so it leads into it.
        var outline = forward ? new[] { from, to } : new[] { to, from };
        var extension = new TrafficLaneState(outline.ToImmutableArray(), lane.Width, lane.MaxSpeed,
            lane.Flags & ~(TrafficLaneFlags.Clear | TrafficLaneFlags.Unknown));
        var moves = new Dictionary<string, TrafficLaneState> { [id] = extension };
        if (forward) LinkLanes(key, id, moves, null, 0);
        else LinkLanes(id, key, moves, null);

        // And to every lane of its own kind the new end touches.
        var linked = AutoConnect(id, moves);
        // Nothing is selected and no status is set if the commit fails.
        if (!CommitTraffic(moves, Loc.T("Extend lane")))
            return;
        // The new lane has two points. Index 1 forward and index 0 backward are both the point
        // that was dropped on.
        SelectLane(id, forward ? 1 : 0);
        Status = Loc.F("New lane ({0:0} m) linked to the one it continues{1} Drag its end again to keep going.",
            Vector3.Distance(from, to),
            linked > 1 ? Loc.F(" and to {0} other{1} its end meets.", linked - 1, linked == 2 ? "" : "s") : ".");
    }

    private bool TrafficAltClick(Vector2 pixel, Vector2 viewport)
    {
        var hit = HitTraffic(pixel, viewport);
        // Alt-click deletes a point only on the selected lane; points on other lanes fall through
        // to the link check.
        if (hit.Kind == TrafficHandle.Point && hit.Lane == SelectedLane)
        {
            SelectLanePoint(hit.Point);
            DeleteLanePoint();
            return true;
        }
        // A link under the pointer goes away on the same click.
        if (hit.Kind == TrafficHandle.Link && hit.Target != null)
        {
            if (UnlinkLanes(hit.Lane, hit.Target))
                Status = Loc.T("Link removed.");
            // The click is consumed even if the unlink fails.
            return true;
        }
        return false;
    }

    /// <summary>A second click on the lane that is already selected adds a point where it was clicked: the point is worked out where the cursor sits, not where the lane is nearest to it - those differ as soon as the lane curves.</summary>
    private bool TrafficDoubleClick(string? hit, Vector2 pixel, Vector2 viewport)
    {
        var now = Environment.TickCount64 / 1000.0;
        // A double click means the same lane, within 0.4 s and 8 px of the previous click.
        var clicked = hit != null && _lastLaneClick is { } last
            && last.Lane == hit && now - last.At < 0.4 && Vector2.Distance(last.Pixel, pixel) < 8f;
        // Every click is remembered; a click on no lane forgets the previous one.
        _lastLaneClick = hit == null ? null : (hit, now, pixel);
        if (!clicked || hit != SelectedLane)
            return false;
        // Forgotten after use, so a third quick click doesn't count as another double click.
        _lastLaneClick = null;
        InsertLanePoint(RoadGroundPoint(pixel, viewport));
        Status = Loc.T("Point added: drag it to shape the lane.");
        return true;
    }

    /// <summary>
    /// Links the selected lane to every lane of the same kind its ends come within three metres
    /// of: the step after drawing a lane whose ends should meet the network.
    /// </summary>
    public void AutoLinkSelected()
    {
        if (SelectedLane is not { } key || Lane(key) is not { } lane)
            return;
        // The lane is seeded into the moves so AutoConnect works from its current state.
        var moves = new Dictionary<string, TrafficLaneState> { [key] = lane };
        var linked = AutoConnect(key, moves);
        if (linked == 0)
        {
            Status = Loc.T("No lane of its kind starts or ends within 3 m of its ends.");
            return;
        }
        if (CommitTraffic(moves, Loc.T("Auto-link lane")))
            Status = Loc.F("{0} link{1} added to the lanes its ends meet.", linked, linked == 1 ? "" : "s");
    }

    /// <summary>Turns the selected lane end for end: the outline first point for last and every link with it, so the traffic it carries flows the way it is drawn again.</summary>
    public void ReverseSelectedLane()
    {
        if (SelectedLane is not { } key || Lane(key) is not { } lane)
            return;
        // A game lane keeps its direction: only a lane created in this project has no game record
        // that a reversed copy would leave stale.
        if (!TrafficKeys.IsCreated(key))
        {
            Status = Loc.T("Only lanes drawn in this project can be reversed (game lanes keep their direction; disable one and draw it again).");
            return;
        }
        var moves = new Dictionary<string, TrafficLaneState>();
        // The old links are dropped on both sides; new ones are laid from the reversed ends.
        foreach (var link in lane.Out)
            if (Lane(link.Lane) is { } target)
                moves[link.Lane] = target with { In = target.In.Remove(key) };
        // Each neighbour drops its side of the link: successors lose it from In, predecessors from
        // Out.
        foreach (var pred in lane.In)
            if (Lane(pred) is { } source)
                moves[pred] = source with { Out = source.Out.RemoveAll(l => l.Lane == key) };
        // The links are emptied together with the reversal so AutoConnect relinks only from the
        // new ends.
        moves[key] = lane with
        {
            Outline = lane.Outline.Reverse().ToArray().ToImmutableArray(),
            Out = ImmutableArray<TrafficLink>.Empty,
            In = ImmutableArray<string>.Empty,
        };
        var connected = AutoConnect(key, moves);
        if (CommitTraffic(moves, Loc.T("Reverse lane")))
            Status = Loc.F("Lane reversed ({0} link{1} to the lanes its ends meet).", connected, connected == 1 ? "" : "s");
    }

    /// <summary>
    /// The previews: the lane under the pointer, the selection's links and handles, the link being dragged,
    /// and while a lane is being drawn a cable from the last point laid to the cursor.
    /// </summary>
    private void DrawTrafficFeedback()
    {
        var lines = _renderer.OverlayLines;
        var fills = _renderer.OverlayFills;
        var eye = Coordinates.ViewToGame(Camera.Eye);

        // A lane under the pointer, other than the selected one, is washed over lightly.
        if (TrafficHovered is { Lane: { } hovered, Kind: TrafficHandle.Lane or TrafficHandle.End } && hovered != SelectedLane &&
            Lane(hovered) is { } hoveredLane)
            Ribbon(fills, hoveredLane, new Vector4(1, 1, 1, 0.22f), 0.1f);

        if (SelectedLane is not null and var key && SelectedLaneState is { } selected)
        {
            foreach (var link in selected.Out)
                if (Lane(link.Lane) is { } target)
                {
                    var highlighted = HighlightedLink == (key, link.Lane) ||
                        TrafficHovered is { Kind: TrafficHandle.Link } over && over.Lane == key && over.Target == link.Lane;
                    // Highlighted links draw at 0.3 alpha and the rest at 0.14.
                    var channel = OutColor; channel.W = highlighted ? 0.3f : 0.14f;
                    Ribbon(fills, target, channel, LaneOverlayLift);
                    Arrow(lines, LinkCurve(selected, target, link, 0.45f), highlighted ? HoverColor : OutColor,
                        HandleScale(eye, target.Outline[0]));
                }
            foreach (var pred in selected.In)
                if (Lane(pred) is { } source && source.Out.FirstOrDefault(l => l.Lane == key) is { } link)
                {
                    var highlighted = HighlightedLink == (pred, key) ||
                                      TrafficHovered is { Kind: TrafficHandle.Link } over && over.Lane == pred && over.Target == key;
                    var channel = InColor; channel.W = highlighted ? 0.3f : 0.14f;
                    Ribbon(fills, source, channel, LaneOverlayLift);
                    Arrow(lines, LinkCurve(source, selected, link, 0.45f), highlighted ? HoverColor : InColor,
                        HandleScale(eye, selected.Outline[0]));
                }
            Knob(lines, fills, selected.Outline[^1], TrafficGeometry.EndDirection(selected.Outline),
                OutColor, HandleScale(eye, selected.Outline[^1]),
                TrafficHovered is { Kind: TrafficHandle.End } here && here.Lane == key, true);
            Knob(lines, fills, selected.Outline[0], TrafficGeometry.StartDirection(selected.Outline),
                InColor, HandleScale(eye, selected.Outline[0]),
                TrafficHovered is { Kind: TrafficHandle.Start } there && there.Lane == key, false);
            // The dead-end mark appears only on a one-way lane with no outgoing link.
            if (selected.Out.Length == 0 && (selected.Flags & TrafficLaneFlags.TwoWay) == 0)
                DeadEnd(lines, selected, HandleScale(eye, selected.Outline[^1]));
            // The hovered index can exceed a shortened outline, so it is range-checked before use.
            if (TrafficHovered is { Kind: TrafficHandle.Point } pt && pt.Lane == key && pt.Point < selected.Outline.Length)
                Ring(lines, selected.Outline[pt.Point],
                    HandleScale(eye, selected.Outline[pt.Point]) * 0.9f, HoverColor);
        }

        // Hover on an end that isn't already shown (the two above always are).
        if (TrafficHovered is { Kind: TrafficHandle.End } hovering && hovering.Lane != SelectedLane &&
            Lane(hovering.Lane) is { } other)
            Knob(lines, fills, other.Outline[^1], TrafficGeometry.EndDirection(other.Outline),
                OutColor, HandleScale(eye, other.Outline[^1]), true, true);

        // The ring says where the endpoint will land before the mouse is let go: on the target lane
        // at the station it joins, or on the ground.
        if (_drag is { Kind: DragKind.Start or DragKind.End } arrow && Lane(arrow.Lane) is { } dragged)
        {
            var entering = arrow.Kind == DragKind.End;
            var origin = entering ? dragged.Outline[^1] : dragged.Outline[0];
            // Yellow means extending onto the ground, the good colour means linking, and the bad
            // colour means the drop would be rejected.
            var channel = arrow.Valid ? arrow.Target == null ? new Vector4(1f, 0.85f, 0.2f, 1f) : GoodColor : BadColor;
            var where = arrow.Ground;
            if (arrow.Target is { } removal && Lane(removal) is { } into)
            {
                where = Along(into.Outline.ToArray(), arrow.TargetStation).Tip;
                Ribbon(fills, into, channel with { W = 0.3f }, 0.14f);
            }
            // Both ends are lifted above the road, and the arc leaves the origin along the lane's direction.
            var from = origin + new Vector3(0, 0, 0.5f);
            var to = where + new Vector3(0, 0, 0.5f);
            // A Start drag points away from the lane's start, so the arc bulges back out of it.
            var heading = entering
                ? TrafficGeometry.EndDirection(dragged.Outline)
                : -TrafficGeometry.StartDirection(dragged.Outline);
            // The bulge is 40% of the span, kept between 0.5 and 15 m. For example, 20 m gives 8 m
            // and 50 m gives 15 m.
            var lift = Math.Clamp(Vector3.Distance(from, to) * 0.4f, 0.5f, 15f);
            var curve = new Vector3[12];
            for (var i = 0; i < curve.Length; i++)
            {
                var t = i / (curve.Length - 1f);
                var s = 1 - t;
                // This is a quadratic Bézier, with the control point pushed out along the heading
                // by the lift.
                curve[i] = s * s * from + 2 * s * t * (from + new Vector3(heading, 0) * lift) + t * t * to;
            }
            // For a Start drag the curve is reversed so the arrowhead lands on the lane's start,
            // since traffic flows from the target into it.
            Arrow(lines, entering ? curve : Enumerable.Reverse(curve).ToArray(), channel, HandleScale(eye, where));
            Ring(lines, where, HandleScale(eye, where) * 0.8f, channel);
        }

        if (TrafficDrawing && _drawPoints.Count > 0 && _trafficCursor is { } cursor)
        {
            // The cable the next point would be laid over: it leaves where the lane is.
            var channel = new Vector4(1f, 0.85f, 0.2f, 0.8f);
            // Both ends sit 0.2 m up so the cable isn't hidden in the surface.
            lines.Add(new DebugLine(Coordinates.GameToView(_drawPoints[^1] + new Vector3(0, 0, 0.2f)),
                Coordinates.GameToView(cursor + new Vector3(0, 0, 0.2f)), channel));
            Ring(lines, cursor, HandleScale(eye, cursor) * 0.6f, channel);
        }
    }
}
