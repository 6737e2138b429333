/*
 * Handles road editing in the studio session: looking roads up by id, moving and inserting control
 * points through a preview, sampling height profiles, keeping terrain carving shapes in step with
 * roads and junctions, and drawing overlay lines. A drag starts in BeginRoadDrag, which records
 * _roadDrag. UpdateRoadDrag rebuilds _roadPreview from the cursor, and EndRoadDrag either commits
 * the preview or cancels it. Because RoadById returns _roadPreview ahead of the stored Roads,
 * SelectedRoad, the handles and the overlay all show an uncommitted drag. UpdateRoadShapes caches
 * carving shapes per road and per junction, and passes the full list to the sculptor only when an
 * entry was added, rebuilt or removed.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using System.Linq;
using LANVORIO.Core.Terrain;
using LANVORIO.Render;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using LANVORIO.Core;
using LANVORIO.Export;
using System;
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices;
using System.Text.Json;


namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{

        public string? SelectedRoadId { get; private set; }

        public MeshReference RoadTemplate { get; set; }

        public bool RoadDrawing { get; private set; }

        public long RoadVersion { get; private set; }

        public IReadOnlyDictionary<string, RoadDefinition> Roads => Document.Project.Changes.Roads;

        public RoadDefinition? SelectedRoad => SelectedRoadId is { } id ? RoadById(id) : null;

        public Vector3? FirstDrawnPoint => _roadFirstPoint;

        private RoadDefinition? RoadById(string id)
        {
            // A preview with a matching id wins over the committed road, so in-progress edits are
            // visible before they are committed.
            if (_roadPreview?.Id == id)
                return _roadPreview;
            return Roads.TryGetValue(id, out var road) ? road : null;
        }

        /// <summary>
        /// Takes the text between the prefix and the last colon, so ids that contain colons
        /// survive: "&lt;prefix&gt;a:b:3" gives "a:b". It returns null when there is no colon after
        /// the prefix or the id between them would be empty.
        /// </summary>
        public static string? RoadIdOf(string? placementId)
        {
            if (placementId is null || !placementId.StartsWith(RoadPrefix, StringComparison.Ordinal))
                return null;
            var end = placementId.LastIndexOf(':');
            if (end <= RoadPrefix.Length)
                return null;
            return placementId[RoadPrefix.Length..end];
        }

        public float? RoadTemplateLength(MeshReference template)
        {
            // On a cache miss it starts a load and returns null, so callers have to ask again once
            // the mesh arrives. The axis for measuring comes from the mesh's resource path.
            if (_roadTemplates.TryGetValue(template.Hash, out var mesh))
                return RoadBending.Length(mesh, RoadBending.AxisOf(mesh.ResourcePath));
            LoadRoadTemplate(template);
            return null;
        }

        public string? RoadTemplateError(MeshReference template) =>
            _roadTemplateErrors.GetValueOrDefault(template.Hash);

        public float? RoadTemplateHalfWidth(MeshReference template) =>
            _roadTemplates.TryGetValue(template.Hash, out var mesh)
                ? RoadBending.HalfWidth(mesh, RoadBending.AxisOf(mesh.ResourcePath))
                : null;

        public bool BeginRoadDrag(Vector2 pixel, Vector2 viewport)
        {
            // Refused while a road is being drawn or when nothing is selected; a false result
            // tells the caller the click was not consumed.
            if (RoadDrawing || SelectedRoad is not { } selected)
                return false;
            var hit = RoadPointAt(pixel, viewport);
            if (hit >= 0)
            {
                // A hit on an existing handle starts a move (Insert false) and remembers the
                // point's original position.
                SelectRoadPoint(hit);
                _roadDrag = (hit, false, selected.Points[hit]);
                return true;
            }
            if (RoadCurveAt(pixel, viewport) is not { } insert)
                return false;
            // Otherwise a hit on the curve inserts a point at insert.Index, shifting the later
            // points up by one, and drags the new point.
            _roadPreview = selected with { Points = selected.Points.Insert(insert.Index, insert.Point) };
            SelectedRoadPoint = insert.Index;
            _roadDrag = (insert.Index, true, insert.Point);
            _sceneDirty = true;
            RoadVersion++;
            return true;
        }

        public void UpdateRoadDrag(Vector2 pixel, Vector2 viewport, bool control)
        {
            // The preview is rebuilt from the committed road on each move rather than from the
            // previous preview, so moves do not accumulate.
            if (_roadDrag is not { } drag || SelectedRoadId is not { } id || !Roads.TryGetValue(id, out var road))
                return;
            var cursor = RoadCursorAt(pixel, viewport, false, false, id);
            if (cursor is null)
                return;
            var point = cursor.Snap?.Point ?? cursor.Point;
            // With control held and no snap, the height stays at the drag's starting Z and the
            // point only moves horizontally.
            if (control && cursor.Snap is null)
            {
                var flat = point;
                flat.Z = drag.Point.Z;
                point = flat;
            }
            int last = road.Points.Length;
            // Only a move of the first or last point of a road with at least two points counts as
            // an end move.
            var loopEnd = !drag.Insert && last >= 2 && (drag.Index == 0 || drag.Index == last - 1);
            // Cases are checked in order: insert; a closed loop, where both ends move together so
            // it stays closed; an end snapped to a joint, which builds a connecting arc; otherwise
            // a plain move.
            if (drag.Insert)
                PreviewRoadPoint(point);
            else if (loopEnd && IsLoop(road))
                _roadPreview = road with { Points = road.Points.SetItem(0, point).SetItem(last - 1, point) };
            else if (loopEnd && cursor.Snap is { } joined)
            {
                // The turn radius comes from the cursor's half width.
                var radius = RoadGeometry.TurnRadius(cursor.HalfWidth);
                if (drag.Index == last - 1)
                {
                    // For the last point, the old end is dropped and the body's end is joined to
                    // the snap point with an arc that arrives against the joint's outward
                    // direction. With fewer than two body points there is no end direction or
                    // previous point to pass.
                    var body = road.Points[..^1];
                    var body2 = body.Length < 2 ? null : (Vector3?)RoadSpline.EndDirection(body);
                    var arc = RoadGeometry.Connect(body[^1], body2, joined.Point, -joined.Outward, radius, body.Length < 2 ? null : body[^2]);
                    _roadPreview = road with
                    {
                        Points = [.. body, .. arc, joined.Point]
                    };
                    // The arc adds points, so the selection moves to the new last index.
                    SelectedRoadPoint = _roadPreview.Points.Length - 1;
                }
                else
                {
                    // The first point mirrors the last-point case. The start direction is negated
                    // because the path leaves body[0] backwards, and the arc is reversed so the
                    // points run from the joint into the body.
                    var body = road.Points[1..];
                    var body2 = body.Length < 2 ? null : (Vector3?)-RoadSpline.StartDirection(body);
                    _roadPreview = road with
                    {
                        Points = [joined.Point, .. Enumerable.Reverse(RoadGeometry.Connect(body[0], body2, joined.Point, -joined.Outward, radius, body.Length < 2 ? null : body[1])), .. body]
                    };
                    SelectedRoadPoint = 0;
                }
            }
            else
            {
                _roadPreview = road with { Points = road.Points.SetItem(drag.Index, point) };
                SelectedRoadPoint = drag.Index;
            }
            _sceneDirty = true;
            // The hover keeps the cursor data but with the point after snapping or flattening.
            RoadHover = cursor with { Point = point };
        }

        /// <summary>
        /// A loop needs more than two points, with the ends closer than 0.05.
        /// </summary>
        private static bool IsLoop(RoadDefinition road) =>
            road.Points.Length > 2 && Vector3.Distance(road.Points[0], road.Points[^1]) < 0.05f;

        public void EndRoadDrag(bool moved)
        {
            if (_roadDrag is not { } drag)
                return;
            _roadDrag = null;
            RoadHover = null;
            // An insert commits even if the pointer never moved, because the point was already
            // added to the preview. A move that did not move just drops the preview.
            if (moved || drag.Insert)
                CommitRoad(_roadPreview ?? SelectedRoad!, drag.Insert ? Loc.T("Insert road point") : Loc.T("Move road point"));
            else
                CancelRoadPreview();
        }

        public void CancelRoadDrag()
        {
            if (_roadDrag is null)
                return;
            _roadDrag = null;
            RoadHover = null;
            CancelRoadPreview();
        }

        /// <summary>
        /// Points that do not project are skipped. The last flag marks the two end points.
        /// </summary>
        public IEnumerable<(Vector2 Position, int Index, bool Selected, bool Hovered, bool Isolated)> RoadHandles(Vector2 viewport)
        {
            if (SelectedRoad is not { } road || _renderer.RenderedWorldCamera is not { } frame)
                yield break;
            for (int index = 0; index < road.Points.Length; index++)
                if (Project(road.Points[index], frame, viewport) is { } position)
                    yield return (position, index, index == SelectedRoadPoint, index == RoadHoverHandle, index == 0 || index == road.Points.Length - 1);
        }

        public Vector2? RoadScreen(Vector3 game, Vector2 viewport) =>
            _renderer.RenderedWorldCamera is { } frame ? Project(game, frame, viewport) : null;

        public (float Along, float Height, float? Ground)[] RoadProfile(RoadDefinition road, int samples = 120)
        {
            // The spline is sampled at 0.5 spacing, and cumulative distances give arc length at
            // each sample.
            var line = RoadSpline.Sample(road.Points, 0.5f);
            if (line.Length < 2)
                return [];
            var length = new float[line.Length];
            for (int index = 1; index < line.Length; index++)
                length[index] = length[index - 1] + Vector3.Distance(line[index - 1], line[index]);

            var result = new (float, float, float?)[samples];
            var cursor = 0;
            for (int index = 0; index < samples; index++)
            {
                // Targets are evenly spaced by arc length. With a total of 59.5 and 120 samples,
                // each step is 0.5.
                var want = length[^1] * index / (samples - 1);
                // The cursor only moves forward and stops at the last segment, so cursor + 1 stays
                // in range and the whole pass is linear.
                while (cursor + 1 < length.Length - 1 && length[cursor + 1] < want)
                    cursor++;
                var segment = length[cursor + 1] - length[cursor];
                // A near-zero segment takes its start point instead of dividing by its length.
                var point = segment < 0.00001f
                    ? line[cursor]
                    : Vector3.Lerp(line[cursor], line[cursor + 1], Math.Clamp((want - length[cursor]) / segment, 0f, 1f));
                // Edited terrain is used first. Otherwise Grid.Ground is queried from a view-space
                // point placed 60 units above the road height.
                var surface = Terrain?.EditedGroundAt(new Vector2(point.X, point.Y));
                surface ??= Grid.Ground(LANVORIO.Core.Coordinates.GameToView(point) with { Y = point.Z + 60f }, 0f, 800f, RoadPrefix);
                result[index] = (want, point.Z, surface);
            }
            return result;
        }

        private void UpdateRoadShapes(TerrainSculptor sculptor, double now)
        {
            // While a ghost or preview exists, rebuilds are throttled to every 0.25 seconds.
            // Otherwise the method runs on every call.
            if ((_roadGhost is not null || _roadPreview is not null) && now < _nextRoadShapes)
                return;
            _nextRoadShapes = now + 0.25;
            // Detects whether new terrain bases have arrived since the last pass.
            bool terrainCameIn = _roadShapesBases != _terrainBasesArrived;
            _roadShapesBases = _terrainBasesArrived;
            var carving = new List<TerrainShape>();
            var live = new HashSet<string>(StringComparer.Ordinal);
            bool changed = false;
            var drawn = new Dictionary<string, RoadDefinition>(StringComparer.Ordinal);
            foreach (var d in DrawnRoads(_roadGhost))
            {
                drawn[d.Id] = d;
                // Roads without Ground or with an unloaded template are skipped, so they drop out
                // of the cache below.
                if (d.Ground is null || RoadTemplateHalfWidth(d.Template) is not { } halfWidth)
                    continue;
                live.Add(d.Id);
                // A cached shape is reused only for the same road object and half width, and when
                // either its stored Changed flag is set or no new terrain came in.
                if (_roadShapes.TryGetValue(d.Id, out var cached) && ReferenceEquals(cached.Road, d)
                    && cached.Width == halfWidth && (cached.Changed || !terrainCameIn)) { carving.Add(cached.Shape); continue; }
                if (RoadGround.Of(d, halfWidth) is not { } shape)
                    continue;
                _roadShapes[d.Id] = (d, halfWidth, Changed(shape.Line), shape);
                carving.Add(shape);
                changed = true;
            }
            foreach (var id in _roadShapes.Keys.Where(id => !live.Contains(id)).ToArray())
            {
                _roadShapes.Remove(id);
                changed = true;
            }
            var liveJunctions = new HashSet<string>(StringComparer.Ordinal);
            // Junctions follow the same cache pattern, keyed by junction.Key. They are resolved
            // against the drawn roads, which include the ghost.
            foreach (var junction in Junctions.Junctions)
            {
                if (RoadJunctions.GroundOf(junction, drawn) is not { } ground)
                    continue;
                liveJunctions.Add(junction.Key);
                if (_junctionShapes.TryGetValue(junction.Key, out var made) && ReferenceEquals(made.Junction, junction)
                        && made.Ground == ground && (made.Changed || !terrainCameIn))
                {
                    carving.AddRange(made.Shapes);
                    continue;
                }
                var shapes = RoadJunctions.Ground(junction, ground).ToArray();
                _junctionShapes[junction.Key] = (junction, ground, Changed(shapes.SelectMany(s => s.Line)), shapes);
                carving.AddRange(shapes);
                changed = true;
            }
            foreach (var key in _junctionShapes.Keys.Where(key => !liveJunctions.Contains(key)).ToArray())
            {
                _junctionShapes.Remove(key);
                changed = true;
            }
            // The sculptor always receives the full carving list, never just the changed entries.
            if (changed)
                sculptor.SetShapes(carving);
        }

        /// <summary>
        /// A grade below 0.06 in size is gentle, below 0.12 is steep, and anything else is too
        /// steep. For example, -0.08 counts as steep.
        /// </summary>
        public static Vector4 GradeColor(float grade) => MathF.Abs(grade) < 0.06f
            ? RoadGentle : MathF.Abs(grade) < 0.12f ? RoadSteep : RoadTooSteep;

        private void BuildRoadOverlay()
        {
            var lines = _renderer.OverlayLines;
            // A drawing underlines the road under the cursor, which is the one being built.
            if (RoadDrawing && _roadGhost is { } hovering && RoadHover is { } hover)
            {
                // While drawing, a ribbon covers only the stretch under the cursor. The half width
                // falls back to 3 if the template is not loaded yet.
                var hovered = RoadTemplateHalfWidth(hovering.Template) ?? 3f;
                var (from, to) = _ghostStretch;
                // The slice is widened by one point on each side so the spline has neighbours. For
                // from=3 and to=5 this gives lo=2 and hi=7, and only spans that map back into 3..4
                // are kept.
                var lo = Math.Max(0, from - 1);
                var hi = Math.Min(hovering.Points.Length, to + 2);
                var line = RoadSpline.SampleSegments(hovering.Points[lo..hi], 0.5f)
                    .Where(s => s.Span + lo >= from && s.Span + lo < Math.Max(to, from + 1))
                    .Select(s => s.Position).ToArray();
                // A hover radius tighter than the half width turns the whole ribbon too-steep. A
                // null color lets each segment be colored by its own grade.
                AddRibbon(line, hovered, hover.Radius is { } r && r < hovered ? RoadTooSteep : null);
            }
            // The ghost is shown when it is the selected road being drawn. Otherwise the selected
            // road is shown, which includes any preview.
            var shown = RoadDrawing && _roadGhost is { } drawing && drawing.Id == SelectedRoadId ? drawing : SelectedRoad;
            if (shown is null)
                return;
            {
                var half = RoadTemplateHalfWidth(shown.Template) ?? 3f;
                // The line is fixed by its control points, not by the terrain.
                if (_overlayLine?.Road != shown)
                    _overlayLine = (shown, RoadSpline.Sample(shown.Points, 1f));
                var line = _overlayLine!.Value.Line;
                for (int index = 1; index < line.Length; index++)
                {
                    var from = line[index - 1];
                    var to = line[index];
                    var grade = RoadGeometry.Grade(from, to);
                    var color = GradeColor(grade);
                    var lift = Vector3.UnitY * 0.3f;
                    lines.Add(new DebugLine(LANVORIO.Core.Coordinates.GameToView(from) + lift, LANVORIO.Core.Coordinates.GameToView(to) + lift, color));
                    // The edges are offset horizontally by the half width and lifted 0.15, which
                    // is below the 0.3 lift of the center line.
                    var side = Right(to - from) * half;
                    var raised = Vector3.UnitY * 0.15f;
                    lines.Add(new DebugLine(LANVORIO.Core.Coordinates.GameToView(from + side) + raised, LANVORIO.Core.Coordinates.GameToView(to + side) + raised, RoadEdge));
                    lines.Add(new DebugLine(LANVORIO.Core.Coordinates.GameToView(from - side) + raised, LANVORIO.Core.Coordinates.GameToView(to - side) + raised, RoadEdge));
                }
                // Section boundaries show where one pair of ends meets the next.
                if (_roadMeshes.TryGetValue(shown.Id, out var meshes))
                    foreach (var (_, _, center, transforms) in meshes.Segments)
                        if (!transforms.IsDefaultOrEmpty)
                        {
                            // The first transform's first row, scaled by the half width, gives the
                            // across direction of a section start placed at center plus its
                            // translation.
                            var start = transforms[0];
                            var off = new Vector3(start.M11, start.M12, start.M13) * half;
                            var at = center + start.Translation;
                            lines.Add(new DebugLine(LANVORIO.Core.Coordinates.GameToView(at - off) + Vector3.UnitY * 0.3f, LANVORIO.Core.Coordinates.GameToView(at + off) + Vector3.UnitY * 0.3f, RoadJoint));
                        }
            }
        }

        // Horizontal side, or a straight road runs out of level ground after a few lengths
        private static Vector3 Right(Vector3 along)
        {
            // The direction is flattened to XY and turned to the right: (x, y) becomes (y, -x).
            // For example, along (1, 0, 0.5) gives (0, -1, 0). A vertical or zero direction falls
            // back to UnitX.
            var flat = new Vector3(along.X, along.Y, 0);
            if (flat.LengthSquared() < 0.00000001f)
                return Vector3.UnitX;
            flat = Vector3.Normalize(flat);
            return new Vector3(flat.Y, -flat.X, 0);
        }

        // A flat ribbon with its edges, lifted over the terrain it explains.
        private void AddRibbon(Vector3[] line, float half, Vector4? color)
        {
            // Each segment adds two fill triangles at 0.26 alpha, two edge lines, and a center
            // line at twice the lift with 0.9 alpha.
            var fills = _renderer.OverlayFills;
            var lines = _renderer.OverlayLines;
            var lift = Vector3.UnitY * 0.12f;
            for (int index = 1; index < line.Length; index++)
            {
                var from = line[index - 1];
                var to = line[index];
                var tint = color ?? GradeColor(RoadGeometry.Grade(from, to));
                var side = Right(to - from) * half;
                var a = LANVORIO.Core.Coordinates.GameToView(from - side) + lift;
                var b = LANVORIO.Core.Coordinates.GameToView(from + side) + lift;
                var c = LANVORIO.Core.Coordinates.GameToView(to - side) + lift;
                var d = LANVORIO.Core.Coordinates.GameToView(to + side) + lift;
                fills.Add(new DebugTriangle(a, b, d, tint with { W = 0.26f }));
                fills.Add(new DebugTriangle(a, d, c, tint with { W = 0.26f }));
                lines.Add(new DebugLine(a, c, tint));
                lines.Add(new DebugLine(b, d, tint));
                lines.Add(new DebugLine(LANVORIO.Core.Coordinates.GameToView(from) + lift * 2, LANVORIO.Core.Coordinates.GameToView(to) + lift * 2, tint with { W = 0.9f }));
            }
        }

}
