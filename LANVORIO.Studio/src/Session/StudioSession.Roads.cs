using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    /// <summary>Where a road stroke at the pixel would go, and what it would snap to.</summary>
    public RoadCursor? RoadCursorAt(Vector2 pixel, Vector2 viewport, bool shift, bool control,
        string? excluded = null)
    {
        if (_renderer.RenderedWorldCamera is not { } camera || RoadGroundHit(pixel, viewport) is not { } point)
        {
            return null;
        }
        var anchor = DrawAnchor();
        var extending = RoadDrawing ? SelectedRoadId : null;
        // A stroke does not snap onto its own road, except onto the opposite end,
        // which closes a loop.
        bool Skip(RoadSnapTarget target)
        {
            if (target.RoadId is not { } id) return false;
            if (id == excluded)
            {
                if (_roadDrag is { } drag && !drag.Insert
                    && Roads.TryGetValue(id, out var road) && road.Points.Length > 2 && !IsLoop(road))
                {
                    // When an end point of an open road with more than two points is dragged, it
                    // may snap only onto the opposite end, which closes a loop. The last point may
                    // take the start target and the first point may take the end target. Every
                    // other own-road target is skipped, as are middle points.
                    return !(drag.Index == road.Points.Length - 1 ? target.Start
                        : drag.Index == 0 && !target.Start);
                }
                return true;
            }
            if (id == extending)
            {
                if (anchor is (var previous, _, _, var fromStart, var fromEnd)
                    && (fromEnd ? target.Start : fromStart && !target.Start))
                {
                    // The opposite end counts only when it lies more than 1 unit from the point
                    // being extended from, so a stroke cannot snap back onto that point. The
                    // negated form also skips when the distance is NaN.
                    return !(Vector3.Distance(target.Point, previous) > 1f);
                }
                return true;
            }
            return false;
        }

        // Targets close to the cursor on screen come first.
        RoadSnapTarget? best = null;
        // Screen snapping uses a 16-pixel radius, and the closest projected target wins.
        var bestPixelDistance = 16f;
        foreach (var candidate in SnapTargets())
        {
            if (Skip(candidate)) continue;
            if (Project(candidate.Point, camera, viewport) is not { } projected) continue;
            if (Vector2.Distance(projected, pixel) < bestPixelDistance)
            {
                bestPixelDistance = Vector2.Distance(projected, pixel);
                best = candidate;
            }
        }

        // Otherwise the nearest target in the world, close to the ground hit.
        if (best is null)
        {
            // The world fallback accepts targets within 2.5 units of the ground hit.
            var bestDistance = 2.5f;
            foreach (var candidate in SnapTargets())
            {
                if (!Skip(candidate) && Vector3.Distance(candidate.Point, point) is var distance
                    && distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
        }
        var at = point;
        bool axisLocked = false, heightLocked = false;
        if (best is not null)
        {
            // A snapped point overrides both the angle lock and the height lock. The locks apply
            // only when nothing snapped.
            at = best.Point;
        }
        else
        {
            // Snap to 15-degree steps in the plane around the last point; the height
            // comes from the ground under the snapped point.
            if (shift && anchor is (var last, var tangent, _, _, _)
                && Vector2.Distance(new Vector2(last.X, last.Y), new Vector2(point.X, point.Y)) > 0.5f)
            {
                // Angle snapping needs the cursor more than 0.5 from the last point in plan;
                // closer, the direction is undefined.
                at = RoadGeometry.SnapAngle(last, tangent, point, 15f);
                // Where there is no ground under the snapped point, the raw hit height is kept.
                at.Z = GroundHeightAt(at) ?? point.Z;
                axisLocked = true;
            }
            // Hold the road's altitude constant: every new point is placed at the height
            // of the point it continues from (the last placed point while extending, the
            // point being moved while dragging) - flattening uphill and downhill runs.
            if (control && (anchor is (var fixedPoint, _, _, _, _) ? fixedPoint : _roadDrag?.Point) is { } level)
            {
                // This runs after the angle snap, so the held height replaces the ground height,
                // and both locks can be set together.
                at.Z = level.Z;
                heightLocked = true;
            }
        }

        var template = SelectedRoad?.Template ?? RoadTemplate;
        var halfWidth = template is null ? 0f : RoadTemplateHalfWidth(template) ?? 0f;
        // This is a straight-line figure; it is replaced below when a stretch exists.
        var length = anchor is (var origin, _, _, _, _) ? Vector3.Distance(origin, at) : 0f;
        var grade = anchor is (var origin2, _, _, _, _)
            ? RoadGeometry.Grade(origin2, at) : (float?)null;
        var cursor = new RoadCursor(at, best, axisLocked, heightLocked, length, grade, null, halfWidth);
        // While drawing, the figures describe the stretch that the click would add.
        if (anchor is not null && Extended(cursor) is (var points, _, var fromIndex, var toIndex))
        {
            // Slice length is toIndex + 1 - fromIndex, so the span is inclusive: fromIndex 3 and
            // toIndex 5 give points 3, 4 and 5.
            var samples = RoadSpline.Sample(points.Slice(fromIndex, toIndex + 1 - fromIndex), 0.5f);
            var run = 0f;
            for (var s = 1; s < samples.Length; s++)
            {
                // Run is measured in the horizontal plane only, so grade is rise over run: a 2
                // rise over a 40 run gives 0.05.
                run += new Vector2(samples[s].X - samples[s - 1].X, samples[s].Y - samples[s - 1].Y).Length();
            }
            // One neighbour on each side is included so the radius also reflects the bends at the
            // joins. The range is clamped to 0 and to the array's end.
            var around = Math.Max(0, fromIndex - 1);
            var tightest = RoadSpline.TightestRadius(
                points.Slice(around, Math.Min(points.Length, toIndex + 2) - around), 2f);
            // A straight stretch has an infinite tightest radius, which is shown as no radius.
            // Runs of 0.5 or less keep the straight-line grade rather than dividing by almost
            // zero.
            cursor = cursor with
            {
                Length = RoadSpline.Length(samples),
                Grade = run > 0.5f ? (samples[^1].Z - samples[0].Z) / run : grade,
                Radius = float.IsFinite(tightest) ? tightest : null,
            };
        }
        return cursor;
    }

    /// <summary>True when the stroke ends on the road being drawn, where it began.</summary>
    bool ClosesLoop(RoadSnapTarget? snap) =>
        snap?.RoadId is { } id && RoadDrawing && id == SelectedRoadId;

    /// <summary>The stroke with the cursor applied: the road gaining points, or the new one,
    /// with the finger and the span of points that the click changes.</summary>
    (ImmutableArray<Vector3> Points, int FingerIndex, int FromIndex, int ToIndex)? Extended(RoadCursor cursor)
    {
        if (DrawAnchor() is not (var last, var tangent, var finger, var atStart, var atEnd)) return null;
        var point = cursor.Snap?.Point ?? cursor.Point;
        // Within 0.5 of the anchor in plan there is no stretch, so a click there adds nothing.
        if (Vector2.Distance(new Vector2(last.X, last.Y), new Vector2(point.X, point.Y)) < 0.5f)
        {
            return null;
        }
        var radius = RoadGeometry.TurnRadius(cursor.HalfWidth);
        // Arriving against the snapped piece's outward direction.
        Vector3? arrive = cursor.Snap is { } target ? -target.Outward : null;
        if (SelectedRoad is { } road)
        {
            // Extending from the first point: the new points go in front of it, reversed.
            if (atStart)
            {
                // The anchor's tangent constrains the departure only when the arrival is
                // constrained by a snap as well.
                var leave = arrive.HasValue ? tangent : null;
                // Round runs from the first point outward, so it is reversed to fit in front of
                // index 0. After insertion, the old first point sits at index rounded.Length, which
                // closes the span.
                var rounded = Enumerable.Reverse(Round(last, point, leave, arrive,
                    road.Points.Length > 1 ? road.Points[1] : null, radius)).ToArray();
                return (road.Points.InsertRange(0, rounded), 0, 0, rounded.Length);
            }
            // Extending from the last point: the new points follow it.
            if (atEnd)
            {
                var leave = arrive.HasValue ? tangent : null;
                var rounded = Round(last, point, leave, arrive,
                    road.Points.Length > 1 ? road.Points[^2] : null, radius);
                var added = road.Points.AddRange(rounded);
                // The finger is the new last point. The span starts at the old last point, which
                // is now where the added piece joins.
                return (added, added.Length - 1, road.Points.Length - 1, added.Length - 1);
            }

            // A new middle point at the finger, between its neighbours.
            var points = road.Points.Insert(finger, point);
            // The span is the inserted point with one neighbour each side. The end is clamped to
            // the old length, which is the new last index.
            return (points, finger, finger - 1, Math.Min(finger + 1, road.Points.Length));
        }

        // The first click stands in for the start point; the stretch leaves it along
        // the outward direction of what that click snapped to.
        if (_roadFirstPoint is { } first)
        {
            var rounded = Round(first, point, _roadFirstOutward, arrive, null, radius);
            var points = new[] { first }.Concat(rounded).ToArray();
            return (ImmutableArray.Create(points), points.Length - 1, 0, points.Length - 1);
        }
        return null;
    }

    /// <summary>Hover feedback for the other cursors (handle pick, insert line/point).</summary>
    public void UpdateRoadHover(Vector2? pixel, Vector2 viewport, bool shift, bool control)
    {
        // Cleared first so no stale handle or insert marker survives any early return.
        RoadHoverHandle = -1;
        RoadInsertHover = null;
        if (RoadDrawing)
        {
            RoadHover = pixel is { } p ? RoadCursorAt(p, viewport, shift, control) : null;
            // The ghost shows the road as the click would leave it.
            if (RoadHover is { } hover && Extended(hover) is (var ghost, _, var fromIndex, var toIndex)
                && (SelectedRoad?.Template ?? RoadTemplate) is { } template)
            {
                _ghostStretch = (fromIndex, toIndex);
                // The ghost keeps the selected road's id when extending. A new road uses
                // GhostRoadId, which clicks never select.
                _roadGhost = SelectedRoad is { } drawn ? drawn with { Points = ghost }
                    : new RoadDefinition(GhostRoadId, Loc.T("New road"), template, ghost)
                        { Ground = NewRoadGround };
                return;
            }
            _roadGhost = null;
            return;
        }
        RoadHover = null;
        _roadGhost = null;
        // No handle or insert hover while a point is being dragged.
        if (pixel is not { } q || _roadDrag is not null || SelectedRoad is null) return;
        RoadHoverHandle = RoadPointAt(q, viewport);
        // The insert line shows only when no handle is under the cursor.
        if (RoadHoverHandle >= 0) return;
        RoadInsertHover = RoadCurveAt(q, viewport);
    }

    /// <summary>Hover feedback while picking pieces: the road is the hit, so the
    /// walls and pillars that stand near the line do not catch the highlight.</summary>
    public void UpdateRoadPickHover(Vector2? pixel, Vector2 viewport)
    {
        UpdateHover(pixel, viewport);
        // A hit that is already a road keeps the highlight.
        if (HoverId is not { } id || RoadIdOf(id) is not null) return;
        var placement = Document.PlacementOf(id);
        // Only a bent road piece keeps the highlight: anything else, a road's
        // props included, loses it.
        if (placement is null || placement.Deformation.IsDefaultOrEmpty
            || placement.Mesh is not { } mesh || !RoadBending.IsRoadPiece(mesh.Path))
        {
            HoverId = null;
            _hover = null;
        }
    }

    /// <summary>One road click: add a point, continue a road, start a road, or pick.</summary>
    public void RoadClick(Vector2 pixel, Vector2 viewport, bool shift = false, bool control = false)
    {
        if (!RoadDrawing)
        {
            var handle = RoadPointAt(pixel, viewport);
            if (handle >= 0)
            {
                SelectRoadPoint(handle);
                return;
            }
            if (SelectedRoad is { } selected
                && RoadCurveAt(pixel, viewport) is var (at, line))
            {
                // Clicking the line between two points inserts a new point there.
                var updated = selected with { Points = selected.Points.Insert(at, line) };
                CommitRoad(updated, Loc.T("Insert road point"));
                // The inserted point becomes the selected point at its new index.
                SelectedRoadPoint = at;
                return;
            }
            // Nothing under the cursor: empty space deselects (a road or the piece
            // alike), and anything else picks like the selection tools do.
            var hit = HitTest(pixel, viewport, false);
            if (RoadIdOf(hit) is { } otherId && otherId != GhostRoadId)
            {
                SelectRoad(otherId);
                return;
            }
            SelectRoad(null);
            Select(hit);
            return;
        }
        var now = Environment.TickCount64 / 1000.0;
        // Times are in seconds: a double-click needs under 0.45 s between presses and under 8
        // pixels of movement.
        var isDouble = now - _lastDrawClick.At < 0.45
            && Vector2.Distance(pixel, _lastDrawClick.Pixel) < 8f;
        // A close pair of presses is a double-click and ends the drawing; the stored
        // click is cleared so that a third press does not count as another one.
        _lastDrawClick = isDouble
            ? (double.NegativeInfinity, default)
            : (now, pixel);
        if (isDouble)
        {
            FinishRoadDrawing();
            return;
        }
        var cursor = RoadCursorAt(pixel, viewport, shift, control);
        if (cursor is null)
        {
            Status = Loc.T("Point at the ground to place the road.");
            return;
        }
        // Extending the selected road.
        if (SelectedRoad is { } road)
        {
            // Too close to the anchor to add a stretch, so the click is ignored.
            if (Extended(cursor) is not (var points, var finger, _, _)) return;
            var closes = ClosesLoop(cursor.Snap);
            CommitRoad(road with { Points = points },
                closes ? Loc.T("Close the road's loop") : Loc.T("Add road point"));
            SelectedRoadPoint = finger;
            _roadGhost = null;
            // Snapping to another road is an invitation to stop there: the connection
            // is made, and the next click should not be a new piece behind it.
            if (cursor.Snap is { } snap)
            {
                StopRoadDrawing();
                Status = closes ? Loc.F("Loop closed: {0} ends where it starts.", road.Name)
                    : Loc.F("Connected to {0}.", snap.Label);
            }
            return;
        }
        // Continuing the in-progress stretch: its second point creates the road.
        if (_roadFirstPoint is { } first)
        {
            if (Extended(cursor) is not (var points, _, _, _)
                || RoadTemplate is not { } template) return;
            var created = new RoadDefinition(EditorDocument.NewRoadId(),
                Loc.F("Road {0}", Roads.Count + 1), template, points)
                { Ground = NewRoadGround };
            // If adding fails, the first point is kept so the next click can try again.
            if (!Apply(() => Document.AddRoad(created))) return;
            if (SelectedId != null) Select(null);
            SelectedRoadId = created.Id;
            // The new road's last point is the finger for further clicks.
            SelectedRoadPoint = points.Length - 1;
            _roadFirstPoint = null;
            _roadFirstOutward = null;
            _roadGhost = null;
            // Remembered so that backspace can take the new road back again.
            _roadCreatedNow = created.Id;
            _roadsDirty = true;
            _sceneDirty = true;
            RoadVersion++;
            // Both ends of the stroke snap: a road laid between two connected ones ends,
            // rather than inviting a click that would start a new road on top of them.
            if (cursor.Snap is { } snap)
            {
                StopRoadDrawing();
                Status = Loc.F("Connected to {0}.", snap.Label);
            }
            else
            {
                Status = Loc.T("Road started: keep clicking to extend it. Double-click or Enter finishes.");
            }
            return;
        }
        // Starting on a road's end continues that road from the end.
        if (cursor.Snap is { RoadId: { } id, Start: var atStart } && Roads.TryGetValue(id, out var continued))
        {
            if (SelectedId != null) Select(null);
            SelectedRoadId = id;
            // Continuing adds no point; it only makes the snapped end the finger.
            SelectedRoadPoint = atStart ? 0 : continued.Points.Length - 1;
            _roadPreview = null;
            _sceneDirty = true;
            RoadVersion++;
            Status = Loc.F("Continuing {0}: click to add points.", continued.Name);
            return;
        }
        // The first point of a new stretch; the road itself is created by the next click.
        _roadFirstPoint = cursor.Point;
        _roadFirstOutward = cursor.Snap?.Outward;
        RoadVersion++;
        Status = cursor.Snap is { } snapAfter
            ? Loc.F("Starting from {0}: click the next point.", snapAfter.Label)
            : Loc.T("Click the next point: the stretch follows the cursor.");
    }

    public void FinishRoadDrawing()
    {
        var road = SelectedRoad;
        StopRoadDrawing();
        if (road is not null)
        {
            Status = Loc.F("{0}: {1:F0} m, {2} points.", road.Name,
                RoadSpline.Length(RoadSpline.Sample(road.Points, 0.25f)), road.Points.Length);
        }
    }

    /// <summary>Remove the last placed point (or everything, when only the start exists).</summary>
    public void RoadBackspace()
    {
        if (!RoadDrawing) return;
        if (SelectedRoad is { } road)
        {
            // With no selected point, the last point is removed.
            var finger = SelectedRoadPoint < 0 ? road.Points.Length - 1 : SelectedRoadPoint;
            // Roads keep at least two points, so only longer roads lose one here.
            if (road.Points.Length > 2)
            {
                // Removing the placed point leaves its neighbour as the finger again.
                CommitRoad(road with { Points = road.Points.RemoveAt(finger) }, Loc.T("Remove road point"));
                // Removing point 0 shifts its neighbour into index 0, so the finger stays there.
                SelectedRoadPoint = finger == 0 ? 0 : finger - 1;
            }
            else if (_roadCreatedNow == road.Id)
            {
                // A road this stroke created, down to two points: take the road back and
                // keep its other point as the start of the stretch.
                var backTo = finger == 0 ? road.Points[1] : road.Points[0];
                // If deleting fails, the road and the selection are left as they were.
                if (Apply(() => Document.DeleteRoad(road.Id)))
                {
                    SelectedRoadId = null;
                    SelectedRoadPoint = -1;
                    _roadFirstPoint = backTo;
                    _roadFirstOutward = null;
                    RoadVersion++;
                }
            }
            else
            {
                Status = Loc.T("A road keeps two points: delete the road instead.");
            }
            _roadGhost = null;
        }
        else if (_roadFirstPoint is { } first)
        {
            // Nothing placed yet: start the stretch again.
            _roadFirstPoint = null;
            _roadFirstOutward = null;
            _roadGhost = null;
            RoadVersion++;
        }
    }

    /// <summary>The curve between two points that the cursor hovers, with where to insert.</summary>
    public (int Index, Vector3 Point)? RoadCurveAt(Vector2 pixel, Vector2 viewport)
    {
        if (SelectedRoad is not { } road || _renderer.RenderedWorldCamera is not { } viewCamera) return null;
        // The sample polyline, taken once per road (points do not move while the
        // mouse moves); each sample keeps the control-point segment it came from.
        if (_curveSamples is not { Item1: var sampled } || sampled != road)
        {
            _curveSamples = (road, RoadSpline.SampleSegments(road.Points, 1f));
        }
        // Near a point itself: the handle's, not an insert.
        foreach (var p in road.Points)
        {
            // Within 16 pixels of a control point, the handle takes precedence over inserting.
            if (Project(p, viewCamera, viewport) is { } near && Vector2.Distance(near, pixel) < 16f)
            {
                return null;
            }
        }
        (int, Vector3)? best = null;
        // A curve sample must project within 10 pixels to offer an insert.
        var bestDistance = 10f;
        foreach (var (segment, sample) in _curveSamples!.Value.Item2)
        {
            if (Project(sample, viewCamera, viewport) is not { } near) continue;
            if (Vector2.Distance(near, pixel) < bestDistance)
            {
                bestDistance = Vector2.Distance(near, pixel);
                // A sample on segment 2, between points 2 and 3, inserts at index 3.
                best = (segment + 1, sample);
            }
        }
        return best;
    }
}
