using System.Numerics;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>Copy and paste of objects as clipboard text, and object snap: a moved selection's box
/// lines up with the boxes around it, a pointer snaps to the vertices it is near.</summary>
internal sealed partial class StudioSession
{
    /// <summary>The format name clipboard text carries, so other text is never taken for objects.</summary>
    private const string ClipboardFormat = "lanvorio.objects";

    /// <summary>While a move snaps: the moving selection's box as it started, and the boxes of what
    /// stands around it.</summary>
    private (Bounds3 Moving, List<Bounds3> Targets)? _objectSnap;

    /// <summary>The selection as clipboard text: a prefab of it around the middle of its footprint
    /// at its lowest point. Empty when nothing selected can be copied (<see cref="Error"/> or
    /// <see cref="Status"/> says why).</summary>
    public string CopySelection()
    {
        var objects = SelectedObjects().Where(o => !o.Deleted).ToArray();
        if (objects.Length == 0)
        {
            Status = Loc.T("Select what to copy first.");
            return "";
        }
        // The pivot CapturePrefab takes by default, kept so a paste without a point lands where the
        // objects were copied from.
        var pivot = new Vector3(objects.Average(o => o.Transform.Position.X), objects.Average(o => o.Transform.Position.Y),
            objects.Min(o => o.Transform.Position.Z));
        try
        {
            var (prefab, skipped) = CapturePrefab(objects.Select(o => o.Id), Loc.T("Clipboard"), pivot);
            Status = Loc.F("{0} object{1} copied{2}", prefab.Items.Length, prefab.Items.Length == 1 ? "" : "s",
                skipped.Count == 0 ? "." : Loc.F("; {0} left out.", skipped.Count));
            return JsonSerializer.Serialize(new ClipboardContent(ClipboardFormat, 1, pivot, prefab), ProjectStorage.JsonOptions);
        }
        catch (InvalidOperationException e)
        {
            Error = e.Message;
            return "";
        }
    }

    /// <summary>The objects clipboard text holds; null for any other text.</summary>
    public static ClipboardContent? ParseClipboard(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.TrimStart().StartsWith('{')) return null;
        try
        {
            var content = JsonSerializer.Deserialize<ClipboardContent>(text, ProjectStorage.JsonOptions);
            return content is { Format: ClipboardFormat, Version: 1, Prefab.Items.IsDefaultOrEmpty: false } ? content : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Places copied objects as one undo step, around <paramref name="at"/> or where they
    /// were copied from, and selects them. Null when nothing was placed (<see cref="Error"/>).</summary>
    public IReadOnlyList<string>? Paste(ClipboardContent content, Vector3? at)
    {
        try
        {
            var pasted = PlacePrefabs(content.Prefab, [PlacementTransform.Identity with { Position = at ?? content.Pivot }], Loc.T("Paste"));
            if (pasted is not null) Status = Loc.F("{0} object{1} pasted.", pasted.Count, pasted.Count == 1 ? "" : "s");
            return pasted;
        }
        catch (Exception e) when (e is InvalidDataException or InvalidOperationException)
        {
            Error = e.Message;
            return null;
        }
    }

    /// <summary>Starts snapping a move of the selection: takes its box and the boxes of the shown
    /// objects within reach of it.</summary>
    public void BeginObjectSnap()
    {
        if (GroupBounds(_selection) is not { } moving) { _objectSnap = null; return; }
        // Anything whose origin lies within the selection's size plus 30 m may be met.
        var reach = moving.Radius + 30f;
        var targets = Document.Objects()
            .Where(o => !_selectionSet.Contains(o.Id) && Vector3.Distance(o.Transform.Position, moving.Center) <= reach && IsShown(o.Id))
            .Select(GameBounds).OfType<Bounds3>().ToList();
        _objectSnap = (moving, targets);
    }

    public void EndObjectSnap() => _objectSnap = null;

    /// <summary>A game-space move of the selection, changed on each axis where that brings a face of
    /// its box within <paramref name="threshold"/> metres onto a face of a box beside it; the move
    /// as given outside <see cref="BeginObjectSnap"/>.</summary>
    public Vector3 SnapMove(Vector3 move, float threshold)
    {
        if (_objectSnap is not { } snap) return move;
        var moved = new Bounds3(snap.Moving.Min + move, snap.Moving.Max + move);
        var result = move;
        for (var axis = 0; axis < 3; axis++)
        {
            float? best = null;
            foreach (var target in snap.Targets)
            {
                // Only a box beside the moving one (within reach on the other two axes) is met.
                var beside = Enumerable.Range(0, 3).Where(k => k != axis).All(k =>
                    Get(moved.Min, k) - threshold <= Get(target.Max, k) && Get(target.Min, k) <= Get(moved.Max, k) + threshold);
                if (!beside) continue;
                foreach (var face in new[] { Get(moved.Min, axis), Get(moved.Max, axis) })
                    foreach (var other in new[] { Get(target.Min, axis), Get(target.Max, axis) })
                        if (other - face is var delta && MathF.Abs(delta) <= threshold && (best is null || MathF.Abs(delta) < MathF.Abs(best.Value)))
                            best = delta;
            }
            if (best is { } shift) result += Axis(axis) * shift;
        }
        return result;
    }

    /// <summary>The point a pointer snaps to, in view space: the nearest vertex of the drawn model
    /// under it within <paramref name="radius"/> pixels (exact), else where the pointer meets that
    /// model. The selection is met only when <paramref name="selected"/> asks; null over nothing.</summary>
    public (Vector3 Point, bool Exact)? SnapPoint(Vector2 pixel, Vector2 viewport, bool selected, float radius)
    {
        if (_renderer.RenderedWorldCamera is not { } frame) return null;
        var ray = ScenePicking.ViewRay(pixel, viewport, frame.View, frame.Projection);
        if (NearestDrawn(ray, frame, d => selected || !_selectionSet.Contains(d.Id)) is not ({ } drawn, var distance)) return null;
        Vector3? nearest = null;
        var best = radius;
        if (_assets.TryGetValue(drawn.MeshHash, out var mesh))
            foreach (var part in mesh.Parts)
            {
                if (drawn.LodMask != 0 && (part.LodMask & drawn.LodMask) == 0) continue;
                foreach (var vertex in part.Vertices)
                {
                    var relative = Vector3.Transform(vertex.Position, drawn.RelativeModel);
                    if (ProjectRelative(relative, frame, viewport) is { } screen && Vector2.Distance(screen, pixel) is var d && d <= best)
                        (best, nearest) = (d, relative);
                }
            }
        return nearest is { } vertexPoint ? (vertexPoint + frame.Origin, true) : (ray.Origin + ray.Direction * distance + frame.Origin, false);
    }
}
