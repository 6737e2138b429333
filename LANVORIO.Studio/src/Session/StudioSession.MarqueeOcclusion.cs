using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json;
using ImGuiNET;
using LANVORIO.Core;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Core.Navigation;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession : IDisposable
{
    private sealed partial class MarqueeOccluders
    {
        private (float Distance, string? Id) Nearest(
            Ray3 ray, Vector2 pixel, string? ignore, float limit)
        {
            // Bins are 32 pixels wide, and Floor sends pixel (-5, 70) to bin (-1, 2) instead of
            // truncating to 0.
            var x = (int)MathF.Floor(pixel.X / 32f);
            var y = (int)MathF.Floor(pixel.Y / 32f);
            // No bin entry means no occluder rect covers this pixel.
            if (!_bins.TryGetValue((x, y), out var indexes)) return (float.PositiveInfinity, null);
            // Starting at limit means only hits closer than limit replace it, so Id stays null
            // when nothing occludes.
            var result = limit;
            string? identity = null;
            foreach (var index in indexes)
            {
                var item = _items[index];
                // Skips the placement under test so it can't hide itself.
                if (ignore != null && item.Id == ignore) continue;
                var rect = _rects[index];
                if (pixel.X < rect.Min.X || pixel.Y < rect.Min.Y ||
                    pixel.X > rect.Max.X || pixel.Y > rect.Max.Y) continue;
                var distance = ScenePicking.Intersect(ray, _meshes[index]!, item.RelativeModel, item.LodMask, _fronts);
                if (distance is { } hit && hit < result) { result = hit; identity = item.Id; }
            }
            return (result, identity);
        }
        public bool PointVisible(Vector2 pixel, float distance, float tolerance) =>
            Nearest(Ray(pixel), pixel, null, distance - tolerance).Id == null;
        public bool PlacementVisible(int index, Vector2 min, Vector2 max)
        {
            var item = _items[index];
            var mesh = _meshes[index]!;
            var rect = _rects[index];
            var box = new Rect(Vector2.Max(rect.Min, min), Vector2.Min(rect.Max, max));
            // There are at most five samples: the projected center and four interior points.
            var points = new List<Vector2>(5);
            if (ProjectRelative(Vector3.Transform(mesh.Bounds.Center, item.RelativeModel), _frame, _viewport) is { } center)
                points.Add(center);
            // Samples the quarter points of the clipped box. A non-finite box contributes only the
            // center.
            if (float.IsFinite(box.Min.X) && float.IsFinite(box.Max.X) && float.IsFinite(box.Min.Y) && float.IsFinite(box.Max.Y))
                foreach (var (ux, uy) in new (float X, float Y)[] { (.25f, .25f), (.75f, .25f), (.25f, .75f), (.75f, .75f) })
                    points.Add(new(box.Min.X + (box.Max.X - box.Min.X) * ux, box.Min.Y + (box.Max.Y - box.Min.Y) * uy));
            foreach (var point in points)
            {
                var ray = Ray(point);
                // A ray that misses the triangles falls back to where it enters the bounding box.
                var distance = ScenePicking.Intersect(ray, mesh, item.RelativeModel, item.LodMask, _fronts)
                               ?? EntryDistance(ray, mesh.Bounds, item.RelativeModel);
                if (!float.IsFinite(distance)) continue;
                // The margin is max(0.25, 2% of distance): 0.8 at distance 40, 0.25 at distance 5.
                // The placement counts as visible once one sample has nothing nearer than that.
                if (Nearest(ray, point, item.Id, distance - MathF.Max(0.25f, distance * .02f)).Id == null) return true;
            }
            return false;
        }
        private static float EntryDistance(Ray3 ray, Bounds3 bounds, Matrix4x4 model)
        {
            // A singular model yields infinity, and the caller skips that sample.
            if (!Matrix4x4.Invert(model, out var inverse)) return float.PositiveInfinity;
            var origin = Vector3.Transform(ray.Origin, inverse);
            // TransformNormal leaves the direction unnormalized, so the returned t stays measured
            // along the world ray and compares directly with mesh hit distances.
            var direction = Vector3.TransformNormal(ray.Direction, inverse);
            // start begins at 0, so an origin inside the box returns 0 and slabs behind the origin
            // are ignored.
            var start = 0f; var end = float.PositiveInfinity;
            for (var axis = 0; axis < 3; axis++)
            {
                // A ray parallel to a slab misses unless its origin lies between that slab's
                // planes.
                if (MathF.Abs(direction[axis]) < 1e-10f) { if (origin[axis] < bounds.Min[axis] || origin[axis] > bounds.Max[axis]) return float.PositiveInfinity; continue; }
                var t0 = (bounds.Min[axis] - origin[axis]) / direction[axis];
                var t1 = (bounds.Max[axis] - origin[axis]) / direction[axis];
                start = MathF.Max(start, MathF.Min(t0, t1)); end = MathF.Min(end, MathF.Max(t0, t1));
                if (end < start) return float.PositiveInfinity;
            }
            return start;
        }
        private readonly record struct Rect(Vector2 Min, Vector2 Max);
    }

    /// <summary>
    /// Exact material(s), one shader-variant signature, selection order, repeated slots,
    /// and immutable surface configuration shared by every placement in a trial undo step.
    /// </summary>
    public sealed record MaterialTrial(
        IReadOnlyList<string> Ids, IReadOnlyCollection<string> Slots,
        SurfaceMaterial Surface, string Signature);

    // Edit evaluation memo. Rebuilding the stack against B meshes costs O(N*B) and
    // runs on every frame the user drags guide weights or sliders, so the committed
    // stack is evaluated onto a *cached base* (re-triangulated only when ops change,
    // lod changes or the base animates) and the throwaway screening op rides that base
    // alone. The published mesh is still identical to the full stack because every op
    // touches exactly one block and kinematic ops depend on the base alone.
    private sealed class EditedState
    {
        public required ulong Key;
        public ulong SourceHash;
        public ImmutableArray<MeshEditOp> Ops = ImmutableArray<MeshEditOp>.Empty;
        public EditableMesh? Committed;
        public MeshEditOp? PreviewOp;
        public EditableMesh? Result;
        public MeshAsset? Asset;
        /// <summary>
        /// Editable source, set whether or not <see cref="Asset"/> could be evaluated.
        /// Pick and metrics use it instead of <see cref="Error"/>, so animating a part
        /// whose every block is empty can't wipe the evaluation error they're reporting on.
        /// </summary>
        public EditableSource? Source;
        public string? Error;
    }

    private sealed record NavShown(NavTileKey Key, NavTile Tile, bool Changed);

    private sealed record NavTileShape(DebugTriangle[] Fills, DebugLine[] Outline,
        DebugLine[] Inner, DebugLine[] Links, int Triangles);

    /// <summary>
    /// Exact inputs for <see cref="BakeNavAsync"/>. Captured when a shown tile changes, so
    /// that a later edit of the knob/reject fields can't retroactively re-key a tile that's
    /// already cooking at the old values - the result still lands under these inputs. Carries the
    /// *unshifted* tile: the world-space shift for that revision is layered on at publish.
    /// </summary>
    private sealed record NavJob(NavTileKey Key, NavTile Original,
        float MinimumUp, float MaximumUp, NavZone[] Zones, string Signature);
}
