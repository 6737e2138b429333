using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Formats.Traffic;
using LANVORIO.Render;


namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession : IDisposable
{
    /// <summary>
    /// Everything the traffic viewport draws: the lines, the filled triangles and the views
    /// of the lanes that were drawn.
    /// </summary>
    static (List<DebugLine> Lines, List<DebugTriangle> Triangles, TrafficLaneView[] Views) TrafficGeometryBuild(List<(string Key, TrafficLaneState Lane, TrafficLaneEdit? Edit, int Index)> lanes, Vector3 eye, string? selected, int point, TrafficLaneState? selectedState, List<(string Key, bool Out, TrafficLaneState Lane)> linked, bool roads, bool pavements, bool disabled, Dictionary<string, TrafficLaneState> states, bool showLinks, bool deadEnds)
    {
        var lift = new Vector3(0, 0, 0.08f);
        Vector3 Up(Vector3 game) => Coordinates.GameToView(game + lift);
        var lines = new List<DebugLine>(lanes.Count * 24);
        var triangles = new List<DebugTriangle>(lanes.Count * 24);
        var views = new List<TrafficLaneView>(lanes.Count);

        // The nearest lanes first, and a cap on how many are drawn at all.
        foreach (var (key, lane, edit, i) in lanes.OrderBy(candidate =>
            Vector3.DistanceSquared(Coordinates.GameToView(candidate.Lane.Outline[0]), eye)).Take(9000))
        {
            var deleted = edit?.Deleted == true;
            // A lane flagged both road and pavement counts only as a road lane and follows the roads
            // toggle alone.
            var vehicle = (lane.Flags & TrafficLaneFlags.Road) != 0;
            var pavement = !vehicle && (lane.Flags & TrafficLaneFlags.Pavement) != 0;
            if (vehicle && !roads)
            {
                continue;
            }
            if (pavement && !pavements)
            {
                continue;
            }
            // With disabled off, deleted and manually disabled lanes are hidden entirely.
            if (!disabled && (deleted || (lane.Flags & TrafficLaneFlags.TrafficDisabled) != 0))
            {
                continue;
            }
            var outline = lane.Outline.ToArray();

            // The view is added before the index check below. Lanes that get no fill or outline
            // still appear in the views.
            views.Add(new TrafficLaneView(key, outline, lane.Width, lane.Flags, deleted, edit != null));
            bool isSelected = key == selected;

            // Lanes the game can never pick up get no paint.
            var dormant = deleted || (lane.Flags & TrafficLaneFlags.TrafficDisabled) != 0;

            // Links: golden curves to each lane this one leads to, an arrowhead at the target.
            if (showLinks && !dormant && !isSelected)
            {
                foreach (var link in lane.Out)
                {
                    // Links to lanes missing from states are skipped.
                    if (!states.TryGetValue(link.Lane, out var to))
                    {
                        continue;
                    }
                    var curve = LinkCurve(lane, to, link, 0.35f);
                    var linkColour = new Vector4(1.0f, 0.82f, 0.30f, 0.6f);
                    for (int p = 1; p < curve.Length; p++)
                    {
                        lines.Add(new DebugLine(Coordinates.GameToView(curve[p - 1]), Coordinates.GameToView(curve[p]), linkColour));
                    }

                    var arrow = curve[^1];
                    var travel = arrow - curve[^2];
                    var flat = new Vector2(travel.X, travel.Y);
                    // A vertical last step has no flat direction, so no arrowhead is drawn.
                    if (flat.LengthSquared() > 1e-8f)
                    {
                        // The arrowhead reaches 0.45 back from the tip, with sides 0.315 out.
                        flat = Vector2.Normalize(flat) * 0.45f;
                        var side = new Vector3(-flat.Y, flat.X, 0) * 0.7f;
                        lines.Add(new DebugLine(Coordinates.GameToView(arrow), Coordinates.GameToView(arrow - new Vector3(flat, 0) + side), linkColour));
                        lines.Add(new DebugLine(Coordinates.GameToView(arrow), Coordinates.GameToView(arrow - new Vector3(flat, 0) - side), linkColour));
                    }
                }
            }

            // Dead ends: the lane leads nowhere and does not leave the district - cars
            // spawned or warped here turn around. A red bar across it (edited roads are always
            // drawn, to check an extension).
            var deadEnd = !dormant && lane.Out.Length == 0 && (lane.Flags & TrafficLaneFlags.NeverDeadEnd) == 0;
            // The bar needs at least two points to take an end direction.
            if (deadEnd && (deadEnds || edit != null) && outline.Length > 1)
            {
                var last = outline[^1];
                var travel = TrafficGeometry.EndDirection(outline);
                // Each half of the bar is 0.55 of the lane width, at least 0.8. A 4 m lane gets a
                // bar 4.4 long.
                var across = new Vector3(-travel.Y, travel.X, 0) * MathF.Max(lane.Width * 0.55f, 0.8f);
                var barColour = new Vector4(1.0f, 0.30f, 0.25f, 1.0f);
                lines.Add(new DebugLine(Up(last + across + new Vector3(0, 0, 0.25f)), Up(last - across + new Vector3(0, 0, 0.25f)), barColour));
                // The second bar sits 0.3 further along the travel direction. Both bars are raised
                // 0.25.
                lines.Add(new DebugLine(Up(last + across + new Vector3(travel * 0.3f, 0.25f)), Up(last - across + new Vector3(travel * 0.3f, 0.25f)), barColour));
            }
            // A lane with a negative index stops here unless it is selected. Its links and
            // dead-end bar have already been drawn.
            if (!(i >= 0 || isSelected))
            {
                continue;
            }
            var colour = LaneColor(lane.Flags, deleted);
            var polygon = TrafficGeometry.Polygon(outline, lane.Width);
            int n = outline.Length;
            // Corner t of the footprint: its left side, or with at: n the right side, which runs back.
            Vector3 V(int t, int at = 0) => Up(new Vector3(at == 0 ? polygon[t] : polygon[2 * at - 1 - t], outline[t].Z));

            // The fill: translucent, in the view-space the rest of the scene uses. Selected
            // lanes get a brighter, more opaque fill so the whole route stands out.
            float fillAlpha = isSelected ? 0.45f : (deleted ? 0.14f : 0.24f);
            var fillColour = colour with { W = fillAlpha };
            for (int t = 0; t + 1 < n; t++)
            {
                triangles.Add(new DebugTriangle(V(t), V(t, at: n), V(t + 1), fillColour));
                triangles.Add(new DebugTriangle(V(t + 1), V(t, at: n), V(t + 1, at: n), fillColour));
            }

            // A line along the lane's outline makes it readable at a glance, and chevrons along
            // the flow make the direction unmistakable.
            var outlineColour = isSelected ? new Vector4(1.0f, 0.6f, 0.15f, 1.0f)
                : edit == null ? colour with { W = 0.85f }
                : new Vector4(1.0f, 0.55f, 0.20f, 0.95f);
            for (int a = 1; a < n; a++)
            {
                lines.Add(new DebugLine(Up(outline[a - 1]), Up(outline[a]), outlineColour));
            }

            float length = TrafficGeometry.Length(outline);
            // Chevrons sit a third of the lane apart, never closer than 12, and the first one is
            // half a step in. A 60 m lane gets spacing 20 and chevrons at 10, 30 and 50. An 8 m
            // lane gets one chevron at 4. Lanes of 2 m or less get none.
            float spacing = MathF.Max(12f, length / 3f);
            // Chevron size is a fifth of the lane width, kept within 0.3 to 0.8. A 3 m lane gets
            // 0.6.
            float chevron = Math.Clamp(lane.Width * 0.2f, 0.3f, 0.8f);
            for (float chevronAt = MathF.Min(spacing * 0.5f, length * 0.5f); length > 2.0f && chevronAt < length; chevronAt += spacing)
            {
                var (tip, flow) = Along(outline, chevronAt);
                var across = new Vector3(-flow.Y, flow.X, 0) * chevron;
                var along = new Vector3(flow.X, flow.Y, 0) * chevron;
                var chevronColour = new Vector4(1.0f, 1.0f, 1.0f, deleted ? 0.35f : 0.9f);
                lines.Add(new DebugLine(Up(tip - along + across), Up(tip), chevronColour));
                lines.Add(new DebugLine(Up(tip - along - across), Up(tip), chevronColour));

                // Lanes with an index above zero get a second chevron, 2.2 to 3.2 chevron sizes
                // behind the tip. Index 0 gets a single one.
                if (i > 0)
                {
                    lines.Add(new DebugLine(Up(tip - along * 2.2f + across), Up(tip - along * 3.2f), chevronColour));
                    lines.Add(new DebugLine(Up(tip - along * 2.2f - across), Up(tip - along * 3.2f), chevronColour));
                }
            }

            if (isSelected)
            {
                // A knob on every point, larger and yellow on the selected one.
                for (int p = 0; p < n; p++)
                {
                    // A point of -1 or out of range enlarges no knob.
                    float knobSize = p == point ? 0.45f : 0.30f;
                    var knobColour = p == point ? new Vector4(1.0f, 0.9f, 0.2f, 1.0f) : new Vector4(1, 1, 1, 1);
                    var knob = outline[p] + new Vector3(0, 0, LaneOverlayLift);
                    var k0 = Up(knob + new Vector3(-knobSize, -knobSize, 0));
                    var k1 = Up(knob + new Vector3(knobSize, -knobSize, 0));
                    var k2 = Up(knob + new Vector3(knobSize, knobSize, 0));
                    var k3 = Up(knob + new Vector3(-knobSize, knobSize, 0));
                    triangles.Add(new DebugTriangle(k0, k1, k2, knobColour));
                    triangles.Add(new DebugTriangle(k0, k2, k3, knobColour));
                }
            }
        }

        return (lines, triangles, views.ToArray());
    }

    static (Vector3 Tip, Vector2 Flow) Along(Vector3[] outline, float distance)
    {
        float covered = 0;
        for (int i = 1; i < outline.Length; i++)
        {
            var segment = outline[i] - outline[i - 1];
            float length = segment.Length();
            // A distance past the end lands on the end of the last segment, and a distance of 0 or
            // less lands on the first point. A vertical segment has no flat direction, so UnitX
            // stands in for it.
            if (covered + length >= distance || i == outline.Length - 1)
            {
                // A zero-length segment gives t = 0 rather than dividing by zero.
                float t = length < 1e-6f ? 0 : Math.Clamp((distance - covered) / length, 0, 1);
                var flat = new Vector2(segment.X, segment.Y);
                return (outline[i - 1] + segment * t, flat.LengthSquared() > 1e-8f ? Vector2.Normalize(flat) : Vector2.UnitX);
            }
            covered += length;
        }
        // Reached only for a one-point outline.
        return (outline[0], Vector2.UnitX);
    }

    public TrafficHover TrafficHovered { get; private set; }

    public (string From, string To)? HighlightedLink { get; set; }

    /// <summary>Marks every dead end, not only those of edited lanes.</summary>
    public bool TrafficShowDeadEnds { get; set; }

    public bool TrafficDragging => _drag != null;

    TrafficHover HitTraffic(Vector2 pixel, Vector2 viewport)
    {
        if (_renderer.RenderedWorldCamera is not { } frame)
        {
            return default;
        }

        // The selected lane's handles come first, so a click reaches
        // them before the lane underneath.
        if (SelectedLaneState is { } selected && SelectedLane is { } selectedKey)
        {
            int point = TrafficPointAt(pixel, viewport);
            // Interior points are tested before the knobs, so they win over a nearby start or end
            // knob. The first and last points fall to the knobs instead.
            if (point is > 0 and var interior && interior < selected.Outline.Length - 1)
            {
                return new TrafficHover(TrafficHandle.Point, selectedKey, interior);
            }
            if (KnobAt(selected, pixel, viewport, frame) is { } knob)
            {
                return new TrafficHover(knob, selectedKey, knob == TrafficHandle.End ? selected.Outline.Length - 1 : 0);
            }
            // The first or last point is returned as a plain point only when neither knob is
            // within KnobPixels.
            if (point >= 0)
            {
                return new TrafficHover(TrafficHandle.Point, selectedKey, point);
            }
            if (LinkAt(selectedKey, selected, pixel, viewport, frame) is { } link)
            {
                return link;
            }
        }

        if (TrafficLaneAt(pixel, viewport) is not { } key || Lane(key) is not { } lane)
        {
            return default;
        }
        // The end of a lane under the pointer can be grabbed without selecting the lane first.
        if (Project(lane.Outline[^1], frame, viewport) is { } marker && Vector2.Distance(marker, pixel) < KnobPixels)
        {
            return new TrafficHover(TrafficHandle.End, key, lane.Outline.Length - 1);
        }
        return new TrafficHover(TrafficHandle.Lane, key);
    }

    /// <summary>How close, in pixels, the pointer must be to a knob for a click to grab it.</summary>
    private static float KnobPixels => 16f;

    /// <summary>
    /// The end or start knob of the selected lane, the nearer one when both are within reach
    /// (on short lanes the two overlap; a tie goes to the end).
    /// </summary>
    TrafficHandle? KnobAt(TrafficLaneState lane, Vector2 pixel, Vector2 viewport, CameraFrame frame)
    {
        // An end that does not project gets float.MaxValue, so it can never be the nearer knob.
        float end = Project(lane.Outline[^1], frame, viewport) is { } e ? Vector2.Distance(e, pixel) : float.MaxValue;
        float start = Project(lane.Outline[0], frame, viewport) is { } s ? Vector2.Distance(s, pixel) : float.MaxValue;
        return Math.Min(end, start) > KnobPixels
            ? null
            : end <= start ? TrafficHandle.End : TrafficHandle.Start;
    }

    /// <summary>
    /// The link of this lane under the pointer, outgoing or incoming: the curve is the
    /// same Bezier the links are drawn along, sampled in view space.
    /// </summary>
    TrafficHover? LinkAt(string key, TrafficLaneState lane, Vector2 pixel, Vector2 viewport, CameraFrame frame)
    {
        TrafficHover? best = null;
        // Only segments closer than 9 by SegmentDistance count. The nearest segment over all
        // curves wins, and an earlier one keeps a tie.
        float bestDistance = 9f;

        void Candidate(string from, string to, Vector3[] curve)
        {
            for (int i = 1; i < curve.Length; i++)
            {
                if (SegmentDistance(pixel, Coordinates.GameToView(curve[i - 1]), Coordinates.GameToView(curve[i]), viewport, frame) is { } distance && distance < bestDistance)
                {
                    best = new TrafficHover(TrafficHandle.Link, from, -1, to);
                    bestDistance = distance;
                }
            }
        }

        foreach (var link in lane.Out)
        {
            if (Lane(link.Lane) is { } target)
            {
                Candidate(key, link.Lane, LinkCurve(lane, target, link, 0.45f));
            }
        }
        foreach (var entry in lane.In)
        {
            // For an incoming link, only the source's first link back to this lane is tested.
            if (Lane(entry) is { } source && source.Out.FirstOrDefault(candidate => candidate.Lane == key) is { } link)
            {
                Candidate(entry, key, LinkCurve(source, lane, link, 0.45f));
            }
        }
        return best;
    }

    /// <summary>
    /// The curve a link is drawn along, source to target: a Bezier from the link's exit
    /// position on the source lane to just past its entry position on the target, lifted
    /// by <paramref name="lift"/>.
    /// </summary>
    internal static Vector3[] LinkCurve(TrafficLaneState from, TrafficLaneState to, TrafficLink link, float lift)
    {
        // An exit within 0.05 of the source's end starts the curve 1.2 back from the end, floored
        // at 0, so the curve leaves from on the lane rather than from its tip. Otherwise it starts
        // at the exit position itself.
        var (p0, startTangent) = Along(from.Outline.ToArray(), link.ExitPosition >= from.Length - 0.05f
            ? Math.Max(0, from.Length - 1.2f) : link.ExitPosition);
        // The curve ends 1.2 past the entry position, capped at the target's length.
        var (p3, endTangent) = Along(to.Outline.ToArray(), Math.Min(to.Length, link.EntryPosition + 1.2f));
        // The control handles reach 0.45 of the end-to-end distance, kept within 0.4 to 12. A 10 m
        // gap gives 4.5, and a 40 m gap gives 12.
        float bulge = Math.Clamp(Vector3.Distance(p0, p3) * 0.45f, 0.4f, 12.0f);
        var p1 = p0 + new Vector3(startTangent, 0) * bulge;
        var p2 = p3 - new Vector3(endTangent, 0) * bulge;

        // Lifted a touch off the ground.
        var curve = new Vector3[10];
        for (int i = 0; i < curve.Length; i++)
        {
            // Ten samples at t = 0, 1/9, ... 1, so the curve runs exactly from p0 to p3.
            float t = i / (curve.Length - 1f), u = 1 - t;
            curve[i] = u * u * u * p0 + 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t * p3 + new Vector3(0, 0, lift);
        }
        return curve;
    }

    /// <summary>Classifies what is under the pointer and sets the hover label; a drag keeps the hover unchanged.</summary>
    public void UpdateTrafficHover(Vector2? pixel, Vector2 viewport)
    {
        if (Traffic == null || pixel is not { } p)
        {
            TrafficHovered = default;
            // During a drag the label keeps the drag's message.
            if (_drag == null)
            {
                HoverLabel = null;
            }
            _trafficCursor = null;
            return;
        }
        if (TrafficDrawing)
        {
            _trafficCursor = RoadGroundPoint(p, viewport);
            HoverLabel = DrawLabel();
            TrafficHovered = default;
            return;
        }
        if (_drag != null)
        {
            HoverLabel = _drag.Message;
            return;
        }
        if (TrafficLinking is not null)
        {
            TrafficHovered = TrafficLaneAt(p, viewport) is { } lane ? new TrafficHover(TrafficHandle.Lane, lane) : default;
            HoverLabel = TrafficHovered.Lane == null
                ? Loc.T("Click a lane (Esc cancels)") : Loc.T("Click to link");
            return;
        }
        var hovered = HitTraffic(p, viewport);
        if (hovered != TrafficHovered)
        {
            TrafficHovered = hovered;
        }
        HoverLabel = hovered.Kind switch
        {
            TrafficHandle.Point => Loc.F("Point {0}: drag to move it flat (Ctrl: on the ground, Shift: height) · the gizmo moves it along one axis · Alt+click deletes it", hovered.Point + 1),
            TrafficHandle.End => Loc.F("{0}\nEnd: drag onto a lane to link, onto the ground to extend", Describe(hovered.Lane)),
            TrafficHandle.Start => Loc.T("Start: drag onto the lane that should lead here, or onto the ground to extend backwards"),
            TrafficHandle.Link => Loc.F("Link -> {0} · Alt+click removes it", Lane(hovered.Target) is { } to ? Loc.T(LaneKind(to.Flags)).ToLowerInvariant() : Loc.T("lane")),
            TrafficHandle.Lane => Describe(hovered.Lane) + (hovered.Lane == SelectedLane ? Loc.T("\ndrag to move it · double-click adds a point") : ""),
            _ => null,
        };
    }

    /// <summary>
    /// What the status bar says while a lane is being drawn: points and the running length,
    /// so how long a lane must be to span an intersection is visible while drawing.
    /// </summary>
    string DrawLabel()
    {
        if (_drawPoints.Count == 0)
        {
            return Loc.T("Click the lane's first point (on a lane's end: it continues it)");
        }
        var points = new Vector3[_drawPoints.Count + 1];
        _drawPoints.CopyTo(points);
        // The cursor counts as the pending point. Without a cursor the last point repeats and adds
        // no length.
        points[^1] = _trafficCursor ?? _drawPoints[^1];
        return Loc.F("Point {0} · {1:0} m · Enter finishes · Backspace undoes a point", _drawPoints.Count + 1, TrafficGeometry.Length(points));
    }

    string Describe(string key)
    {
        if (Lane(key) is not { } lane)
        {
            return key;
        }
        bool dead = lane.Out.Length == 0 && (lane.Flags & TrafficLaneFlags.NeverDeadEnd) == 0;
        // 3.6 turns metres per second into km/h, so 13.9 shows as 50. Deleted outranks drawn,
        // which outranks edited.
        return Loc.F("{0} · {1:0} m · {2:0} km/h · {3} out, {4} in{5}{6}", Loc.T(LaneKind(lane.Flags)), lane.Length, lane.MaxSpeed * 3.6, lane.Out.Length, lane.In.Length, dead ? Loc.T(" · dead end") : "", IsLaneDeleted(key) ? Loc.T(" · deleted") : TrafficKeys.IsCreated(key) ? Loc.T(" · drawn") : TrafficEdits.ContainsKey(key) ? Loc.T(" · edited") : "");
    }

    /// <summary>
    /// Where the plane at <paramref name="z"/> is hit by the pointer's ray; on a ray that
    /// never reaches it (looking level or up) or reaches it only farther away, the point
    /// <paramref name="reach"/> from the ray's origin along the ray's flat direction.
    /// </summary>
    Vector3? PlanePoint(Vector2 pixel, Vector2 viewport, float z, float reach = 5000)
    {
        if (GameRay(pixel, viewport) is not var (origin, direction))
        {
            return null;
        }
        var flat = new Vector2(direction.X, direction.Y);
        // A ray within 1e-4 of level gets t = -1 and takes the fallback below. Example: origin z
        // 100, direction z -0.5 and plane z 0 give t = 200. A flat length of 0.8 puts the hit 160
        // away, inside the default reach.
        float t = MathF.Abs(direction.Z) < 1e-4f ? -1 : (z - origin.Z) / direction.Z;
        if (t > 0 && flat.Length() * t <= reach)
        {
            return origin + direction * t;
        }
        // A vertical ray that misses the plane has no flat direction to fall back along.
        if (flat.LengthSquared() < 1e-8f)
        {
            return null;
        }
        flat = Vector2.Normalize(flat) * reach;
        return new Vector3(origin.X + flat.X, origin.Y + flat.Y, z);
    }

    Vector3 DragPoint(TrafficDrag d, Vector2 pixel, Vector2 viewport, bool ground)
    {
        var point = ground
            ? RoadGroundPoint(pixel, viewport)
            : PlanePoint(pixel, viewport, d.PlaneZ, d.Reach) ?? d.Last;
        d.Last = point;
        return point;
    }

    /// <summary>
    /// Starts dragging the thing under the pointer: a point, an end/start knob onto the
    /// ground or a lane, or the whole selected lane.
    /// </summary>
    /// <returns>Whether there was anything to drag.</returns>
    public bool BeginTrafficDrag(Vector2 pixel, Vector2 viewport)
    {
        if (Traffic == null || TrafficDrawing || TrafficLinking is not null)
        {
            return false;
        }
        var hovered = HitTraffic(pixel, viewport);
        DragKind? kind = hovered.Kind switch
        {
            TrafficHandle.Point => DragKind.Point,
            TrafficHandle.End => DragKind.End,
            TrafficHandle.Start => DragKind.Start,
            TrafficHandle.Lane when hovered.Lane == SelectedLane && !IsLaneDeleted(hovered.Lane) => DragKind.Lane,
            _ => null,
        };
        if (kind is not { } drag || Lane(hovered.Lane) is not { } lane)
        {
            return false;
        }
        if (IsLocked(LaneEntryId(hovered.Lane)))
        {
            Status = Loc.T("This lane is locked: L or the outliner's lock unlocks it.");
            return false;
        }
        if (hovered.Lane != SelectedLane)
        {
            // The lane is selected before the drag, so SelectLanePoint below applies to it.
            SelectLane(hovered.Lane);
        }
        if (drag == DragKind.Point)
        {
            SelectLanePoint(hovered.Point);
        }
        // A point drag moves on the plane at that point's height. A whole-lane drag uses the
        // average height of the outline.
        float height = hovered.Point >= 0 && hovered.Point < lane.Outline.Length ? lane.Outline[hovered.Point].Z : lane.Outline.Average(point => point.Z);
        var eye = Coordinates.ViewToGame(Camera.Eye);
        // The drag plane reaches at least MinimumDragReach, or four times the flat distance from
        // the eye to the grabbed point. With the eye 50 away, that is 200. A whole-lane grab has
        // Point -1 and clamps to the first point.
        float reach = Math.Max(MinimumDragReach, 4 * Vector2.Distance(new Vector2(eye.X, eye.Y), new Vector2(lane.Outline[Math.Clamp(hovered.Point, 0, lane.Outline.Length - 1)].X, lane.Outline[Math.Clamp(hovered.Point, 0, lane.Outline.Length - 1)].Y)));
        // If the ray gives no plane point, the drag anchors on the grabbed point itself.
        var ground = PlanePoint(pixel, viewport, height, reach) ?? lane.Outline[Math.Clamp(hovered.Point, 0, lane.Outline.Length - 1)];
        _drag = new TrafficDrag
        {
            Kind = drag, Lane = hovered.Lane, Point = hovered.Point, Press = pixel, Anchor = ground, Ground = ground, Last = ground,
            PlaneZ = height, Reach = reach,
            StartZ = hovered.Point >= 0 && hovered.Point < lane.Outline.Length ? lane.Outline[hovered.Point].Z : 0,
            Message = drag switch
            {
                DragKind.End => Loc.T("Release on a lane to link · on the ground to extend"),
                DragKind.Start => Loc.T("Release on the lane that leads here · on the ground to extend"),
                _ => "",
            },
        };
        return true;
    }
}
