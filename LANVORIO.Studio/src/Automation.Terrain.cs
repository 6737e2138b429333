/*
 * Runs the terrain sculptor's automation commands, chosen by the op string, against the open
 * session's sculptor and the viewport. The drag command replays a real pointer drag in timed
 * steps: it waits for a terrain cursor, presses the terrain button, moves the pointer from the
 * start pixel to the end pixel, takes scheduled screenshots, and releases the button. The height
 * and stroke commands read the cells they need inside Task.Run first, then query or stamp after
 * the await. The remaining commands report state, set the brush or clear the terrain.
 */
namespace LANVORIO.Studio;

using System.Numerics;
using System.Text.Json;
using global::LANVORIO.Core.Terrain;
using global::LANVORIO.Studio.Session;
using global::LANVORIO.Studio.Viewport;

/// <summary>The terrain sculptor's automation operations.</summary>
internal sealed partial class Automation : IDisposable
{
    private struct Rect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Returns an anonymous result object per command. It throws InvalidOperationException when no
    /// game is open and ArgumentException for an unknown op or missing required arguments.
    /// </summary>
    private async Task<object?> TerrainOp(string op, JsonElement c, StudioSession s, ViewportController v)
    {
        var sculptor = s.Terrain
            ?? throw new InvalidOperationException("Open the game first.");
        switch (op)
        {
            case "api.terrain.drag":
            {
                var from = Pair(c, "from")
                    ?? throw new ArgumentException("from: [x, y] viewport pixel");
                // Without "to", the pointer stays on the start pixel for the whole drag.
                var to = Pair(c, "to") ?? from;
                var seconds = (float)(OptFloat(c, "seconds") ?? 1.0);
                var alt = c.TryGetProperty("alt", out var a) && a.GetBoolean();
                // Each shot is a [seconds, path] pair. The list is sorted by time, so each tick
                // only checks the head. A missing or non-array "shots" value gives no shots.
                var shots = !c.TryGetProperty("shots", out var sa) || sa.ValueKind != JsonValueKind.Array
                    ? new List<(double At, string Path)>()
                    : sa.EnumerateArray().Select(e => (e[0].GetDouble(), e[1].GetString()!))
                        .OrderBy(e => e.Item1).ToList();
                _window.SetTool(EditorTool.Terrain);
                v.SimulatePointer(from);
                // The pointer is re-sent every 30 ms until the session reports a terrain cursor,
                // for at most 300 tries. After that, the button press below decides whether
                // terrain is there.
                for (var tries = 0; s.TerrainCursor is null && tries < 300; tries++)
                {
                    await Task.Delay(30);
                    v.SimulatePointer(from);
                }
                if (!v.SimulateTerrainButton(true, alt))
                    throw new InvalidOperationException("No terrain under that pixel.");
                var dragWatch = System.Diagnostics.Stopwatch.StartNew();
                var shotsTaken = new List<object[]>();
                try
                {
                // The position is interpolated by elapsed/seconds, capped at 1. With seconds 2 and
                // 0.5 s elapsed, the pointer is a quarter of the way. The Math.Max floor keeps the
                // divisor at least 0.01.
                while (dragWatch.Elapsed.TotalSeconds < seconds)
                {
                    v.SimulatePointer(Vector2.Lerp(from, to, (float)Math.Min(1.0,
                        dragWatch.Elapsed.TotalSeconds / Math.Max(0.01, seconds))));
                    await Task.Delay(16);
                    // At most one shot is taken per tick. Shots scheduled at or after the drag
                    // length are never taken.
                    if (shots.Count > 0 && dragWatch.Elapsed.TotalSeconds >= shots[0].Item1)
                    {
                        Capture(_window, shots[0].Item2);
                        shots.RemoveAt(0);
                        // Records which cells had been edited at the moment of that shot, with the
                        // layer the brush paints.
                        shotsTaken.Add(sculptor.EditedCells.Select(cell =>
                            (object)new { cell = cell.ToString(), name = s.TerrainLayerName(s.TerrainBrush.Layer) }).ToArray());
                    }
                }
                // The pointer ends exactly on the target before release. The finally block
                // releases the button even if a capture or delay throws.
                v.SimulatePointer(to);
                await Task.Delay(32);
                }
                finally { v.SimulateTerrainButton(false, false); }
                // "name" is the document's undo name and "cells" is the summary's Total, both read
                // after the release.
                return new
                {
                    ok = true,
                    name = s.Document.UndoName,
                    cells = s.TerrainSummary().Total,
                    cursor = s.TerrainCursor is { } cu ? new[] { R(cu.X), R(cu.Y), R(cu.Z) } : null,
                    shots = shotsTaken,
                };
            }
            case "api.terrain.status":
            {
                var (total, edited, holes, rows) = s.TerrainSummary();
                return new
                {
                    ok = true,
                    total, edited, holes, rows,
                    loaded = sculptor.LoadedCells.Count(),
                    pending = sculptor.Pending,
                    stroking = s.TerrainStroking,
                    cursor = s.TerrainCursor is { } c2 ? new[] { R(c2.X), R(c2.Y), R(c2.Z) } : null,
                    brush = BrushJson(s.TerrainBrush),
                    list = sculptor.EditedCells.Select(cell => cell.ToString()).Order().ToArray(),
                };
            }
            case "api.terrain.surface":
            {
                // One sculpted cell's baked surface by hash, and what the renderer reports for it.
                var cell = TerrainCell.Parse(Str(c, "cell") ?? throw new ArgumentException("cell: \"x_y\""));
                // The hash is formatted as 16 hex digits. "baked" only checks whether the session
                // holds a surface under that hash.
                var hash = StudioSession.TerrainMeshHash(cell);
                return new
                {
                    ok = true,
                    mesh = hash.ToString("x16"),
                    baked = s.TerrainSurfaces.ContainsKey(hash),
                    diagnostic = (object?)v.Renderer.SurfaceDiagnostic(hash),
                };
            }
            case "api.terrain.layers":
                // Each layer name is paired with its index, the same index a brush's Layer refers
                // to.
                return new { ok = true, layers = s.TerrainLayerNames.Select((n, i) => new { i, name = n }).ToArray() };
            case "api.terrain.brush":
            {
                // The current brush is passed to BrushFrom as the base. The follow flag changes
                // only when "objects_follow" is present.
                s.TerrainBrush = BrushFrom(c, s.TerrainBrush);
                if (c.TryGetProperty("objects_follow", out var follow)) s.TerrainObjectsFollow = follow.GetBoolean();
                return new { ok = true, brush = BrushJson(s.TerrainBrush), objects_follow = s.TerrainObjectsFollow };
            }
            case "api.terrain.height":
            {
                // Heights and hole flags at game-space points; the cells they read
                // are prepared off the pipe thread first.
                var points = Points2(c, "points");
                // Cells within 2 units of each point are collected without duplicates. HasHoleAt
                // is called on each inside Task.Run and its result is discarded, so the reads
                // happen before HeightAt and IsHole run after the await.
                var cells = points
                    .SelectMany(p => TerrainCell.Covering(p, 2f))
                    .Distinct().ToArray();
                await Task.Run(() => { foreach (var cell in cells) sculptor.HasHoleAt(cell); });
                return new
                {
                    ok = true,
                    heights = points.Select(p => sculptor.HeightAt(p) is { } h ? R(h) : (float?)null).ToArray(),
                    holes = points.Select(p => sculptor.IsHole(p)).ToArray(),
                };
            }
            case "api.terrain.stroke":
            {
                // Stamps along game-space points in one stroke.
                var points = Points2(c, "points");
                // A "center" is used only when no points are given, and its Z is dropped.
                if (points.Length == 0 && OptV3(c, "center") is { } center)
                    points = [new Vector2(center.X, center.Y)];
                if (points.Length == 0)
                    throw new ArgumentException("points: [[x, y], ...] (or center) in game space");
                // The limit is inclusive: 4,096 points pass and 4,097 throw.
                if (points.Length > 4096)
                    throw new ArgumentException("A stroke has 4,096 stamps at most.");
                // The fallback base brush here is a Plateau with 8, 1 and 0.35, not the editor's
                // current brush.
                var brush = BrushFrom(c, new TerrainBrush(TerrainBrushKind.Plateau, 8f, 1f, 0.35f));
                var amount = (float)(OptFloat(c, "amount") ?? 1.0);
                // Every cell the brush radius can touch is read in Task.Run before the stroke
                // stamps.
                var cells = points.SelectMany(p => TerrainCell.Covering(p, brush.Radius)).Distinct().ToArray();
                await Task.Run(() => { foreach (var cell in cells) sculptor.ReadCell(cell); });
                int stamped;
                var followsSaved = s.TerrainObjectsFollow;
                // An "objects_follow" value applies only to this stroke.
                if (c.TryGetProperty("objects_follow", out var followO))
                    s.TerrainObjectsFollow = followO.GetBoolean();
                // The editor's follow setting is restored even when the stroke throws.
                try { stamped = s.TerrainStroke(brush, points, amount); }
                finally { s.TerrainObjectsFollow = followsSaved; }
                // "snapped" reports heights at no more than the first 16 points, read after the
                // stroke, with null where HeightAt has no height.
                return new
                {
                    ok = true,
                    stamped,
                    brush = BrushJson(brush),
                    points = points.Length,
                    name = s.Document.UndoName,
                    followers = s.LastTerrainFollowers,
                    snapped = points.Take(16).Select(p => sculptor.HeightAt(p) is { } h ? R(h) : (float?)null).ToArray(),
                };
            }
            case "api.terrain.clear":
                s.ClearTerrain();
                // "edited" reports the summary's Total after the clear.
                return new { ok = true, edited = s.TerrainSummary().Total };
            default:
                throw new ArgumentException("Unknown terrain operation: " + op);
        }
    }
}
