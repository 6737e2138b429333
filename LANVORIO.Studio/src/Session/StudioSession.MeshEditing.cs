using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>
/// The mode decides what item indices in MeshSelected and MeshHover mean: vertices in Vertex mode,
/// triangles in Face mode.
/// </summary>
internal enum MeshSelectMode
{
    Vertex,
    Face
}

/// <summary>The live editing scene: document, selection, command history, and a GPU-ready snapshot.</summary>
internal sealed partial class StudioSession : IDisposable
{
    /// <summary>Leave mesh editing.</summary>
    public void EndMeshEditing()
    {
        // Outside mesh editing this returns without bumping the version.
        if (MeshEditId == null)
        {
            return;
        }

        MeshEditId = null;
        MeshSelected = ImmutableArray<PartIndices>.Empty;
        MeshHover = null;
        _meshCut = null;
        _sceneDirty = true;   // the viewport mesh returns to its normal rendering
        if (_meshEditPreview != null)
        {
            _meshEditPreview = null;
            // The preview flag is raised only when a preview actually existed.
            _editPreviewChanged = true;
        }
        MeshEditVersion++;
    }

    /// <summary>The edited object's view matrix (local → view) and its inverse.</summary>
    private (Matrix4x4 View, Matrix4x4 ViewInverse)? EditFrame()
    {
        if (MeshEditId is not { } id || Document.TryGetObject(id) is not { } obj)
        {
            return null;
        }

        // A live transform preview takes precedence over the stored transform, so picking and
        // pivots follow an object mid-drag.
        var view = (_previews is not null && _previews.TryGetValue(id, out var p) ? p : obj.Transform)
            .ViewMatrix;
        // A view that cannot be inverted yields no frame, and callers then act as if nothing were
        // being edited.
        return Matrix4x4.Invert(view, out var viewInverse) ? (view, viewInverse) : null;
    }

    /// <summary>Apply a mesh edit to the edited object as one undoable gesture, keeping the selection the op dictates.</summary>
    public bool MeshEditDo(MeshEditOp op, string? name = null)
    {
        if (MeshEditId is not { } id)
        {
            Error = Loc.T("Edit a mesh first.");
            return false;
        }
        var prior = MeshSelected;
        if (!Apply(() => Document.EditMesh(id, [op], name)))
        {
            return false;
        }

        // Vertex-granularity ops keep the vertex selection; whole-face ops keep faces that still exist as faces.
        MeshSelected = op switch
        {
            TransformVerticesOp or UvProjectOp or UvTransformOp or UvMoveOp => prior,
            FlipFacesOp or NormalsOp or ExtrudeFacesOp when MeshSelectMode == MeshSelectMode.Face => prior,
            _ => ImmutableArray<PartIndices>.Empty
        };
        MeshHover = null;
        MeshEditVersion++;
        return true;
    }

    /// <summary>Replace, add to, or subtract from the selection.</summary>
    public void MeshSelect(ImmutableArray<PartIndices> items, bool additive = false, bool subtract = false)
    {
        // Replace starts empty; add and subtract start from the current selection. With both flags
        // set, subtract wins. Duplicates collapse in the set.
        var current = additive || subtract
            ? MeshSelection.Flatten(MeshSelected).ToHashSet()
            : new HashSet<(int Part, int Item)>();
        foreach (var item in MeshSelection.Flatten(items))
        {
            if (subtract)
            {
                current.Remove(item);
            }
            else
            {
                current.Add(item);
            }
        }

        MeshSelected = MeshSelection.Group(current);
        MeshEditVersion++;
    }

    public void MeshSelectAll()
    {
        if (MeshEditResult is not { } mesh)
        {
            return;
        }

        MeshSelected = MeshSelectMode == MeshSelectMode.Face
            ? MeshSelection.Group(MeshSelection.AllFaces(mesh))
            : MeshSelection.Group(mesh.Parts.SelectMany((p, i) => MeshSelection.UsedVertices(p).Select(v => (i, v))));
        MeshEditVersion++;
    }

    public void MeshSelectNone()
    {
        MeshSelected = ImmutableArray<PartIndices>.Empty;
        MeshEditVersion++;
    }

    public void MeshSelectLinked(bool coplanar)
    {
        if (MeshEditResult is not { } mesh || MeshSelectedFaces is not { IsDefaultOrEmpty: false } seed)
        {
            return;
        }

        // Seeds come from MeshSelectedFaces, so in Vertex mode a selection covering no whole
        // triangle does nothing.
        var faces = coplanar ? MeshSelection.Coplanar(mesh, seed, 2f, 0.01f) : MeshSelection.Linked(mesh, seed);
        MeshSelected = MeshSelectMode == MeshSelectMode.Face ? faces : MeshSelection.VerticesOfFaces(mesh, faces);
        MeshEditVersion++;
    }

    /// <summary>The selection as faces — a vertex selection is reinterpreted as the faces it wholly covers, so one
    /// vertex alone picks nothing.</summary>
    public ImmutableArray<PartIndices> MeshSelectedFaces
    {
        get
        {
            if (MeshSelectMode == MeshSelectMode.Face || MeshEditResult is not { } mesh)
            {
                return MeshSelected;
            }

            var current = MeshSelection.Flatten(MeshSelected).ToHashSet();
            var faces = new List<(int Part, int Item)>();
            for (var p = 0; p < mesh.Parts.Count; p++)
            {
                for (var f = 0; f < mesh.Parts[p].TriangleCount; f++)
                {
                    var (a, b, c) = mesh.Parts[p].Triangle(f);
                    // All three corners must be selected in the same part. Selecting corners 0, 1
                    // and 2 of triangle (0, 1, 2) picks it; two of them do not.
                    if (current.Contains((p, a)) && current.Contains((p, b)) && current.Contains((p, c)))
                    {
                        faces.Add((p, f));
                    }
                }
            }

            return MeshSelection.Group(faces);
        }
    }

    /// <summary>The selection as vertices, including every vertex coincident with a selected one, so a selection
    /// never splits a welded corner.</summary>
    public ImmutableArray<PartIndices> MeshSelectedVertices
    {
        get
        {
            if (MeshEditResult is not { } mesh || MeshSelected.IsDefaultOrEmpty)
            {
                return ImmutableArray<PartIndices>.Empty;
            }

            var verts = MeshSelectMode == MeshSelectMode.Vertex
                ? MeshSelected
                : MeshSelection.VerticesOfFaces(mesh, MeshSelected);
            return MeshSelection.Coincident(mesh, verts);
        }
    }

    /// <summary>Blender's V→F / F→V: carry the selection between vertex and face granularity. Faces go out as the
    /// vertices they touch; vertices come back as the whole faces they cover — the conversion is lossy on purpose.</summary>
    /// <param name="next">The mode being switched to.</param>
    private void ConvertMeshSelection(MeshSelectMode next)
    {
        if (MeshEditResult is not { } mesh || MeshSelected.IsDefaultOrEmpty)
        {
            return;
        }

        // This must run while MeshSelectMode still holds the old mode. Once the mode reads Face,
        // MeshSelectedFaces returns MeshSelected unchanged, so vertex indices would be taken as
        // triangle indices.
        MeshSelected = next == MeshSelectMode.Vertex
            ? MeshSelection.VerticesOfFaces(mesh, MeshSelected)
            : MeshSelectedFaces;
    }

    /// <summary>The selection's center in view space — the pivot that scales and rotates it in place.</summary>
    public Vector3? MeshSelectionCenter
    {
        get
        {
            if (MeshEditResult is not { } mesh || EditFrame() is not ({ } view, _))
            {
                return null;
            }

            // The center is taken over the selection itself, not the coincident-expanded set.
            var local = MeshSelection.Center(mesh,
                MeshSelectMode == MeshSelectMode.Vertex ? MeshSelected : MeshSelection.VerticesOfFaces(mesh, MeshSelected));
            return local is { } l ? Vector3.Transform(l, view) : null;
        }
    }

    /// <summary>The edited-mesh triangle under a viewport pixel, with the hit point and the face normal in local space.</summary>
    public (int Part, int Triangle, Vector3 Local, Vector3 Normal)? MeshPick(Vector2 pixel, Vector2 viewport)
    {
        if (MeshEditResult is not { } mesh ||
            EditFrame() is not ({ } view, var viewInverse) ||
            _renderer.RenderedWorldCamera is not { } cam)
        {
            return null;
        }

        var ray = ScenePicking.ViewRay(pixel, viewport, cam.View, cam.Projection);
        // The ray is offset by the camera origin before entering local space. TransformNormal
        // leaves translation out of the direction, so t measures along the local direction.
        var origin = Vector3.Transform(ray.Origin + cam.Origin, viewInverse);
        var direction = Vector3.TransformNormal(ray.Direction, viewInverse);
        if (MeshSelection.Raycast(mesh, origin, direction) is not var (part, triangle, t))
        {
            return null;
        }

        var editPart = mesh.Parts[part];
        // The winding sign keeps the normal consistent with the part's winding rather than raw
        // vertex order.
        var normal = EditablePart.Unit(editPart.FaceCross(triangle) * editPart.WindingSign());
        return (part, triangle, origin + direction * t, normal);
    }

    private Vector2? ScreenOfLocal(Vector3 local, Matrix4x4 model, CameraFrame frame, Vector2 viewport)
        => ProjectView(Vector3.Transform(local, model), frame, viewport);

    /// <summary>A vertex near a viewport pixel: a corner of the face under the cursor first, else the screen-nearest
    /// used vertex within reach.</summary>
    private (int Part, int Vertex)? PickVertex(Vector2 pixel, Vector2 viewport)
    {
        if (MeshEditResult is not { } mesh ||
            EditFrame() is not ({ } view, var viewInverse) ||
            _renderer.RenderedWorldCamera is not { } cam)
        {
            return null;
        }

        (int, int)? best = null;
        // 14 pixels is the reach of the fallback search. Corners of the face under the cursor are
        // accepted up to 14 + 16 = 30 pixels, so a corner 25 pixels away beats a vertex of another
        // face 5 pixels away.
        var bestDistance = 14f;
        if (MeshPick(pixel, viewport) is var (part, triangle, _, _))
        {
            var (a, b, c) = mesh.Parts[part].Triangle(triangle);
            foreach (var v in new[] { a, b, c })
            {
                if (ScreenOfLocal(mesh.Parts[part].Positions[v], view, cam, viewport) is { } pos &&
                    Vector2.Distance(pos, pixel) is var d && d < bestDistance + 16f)
                {
                    var candidate = Vector2.Distance(pos, pixel);
                    if (best == null || candidate < bestDistance)
                    {
                        best = (part, v);
                        bestDistance = candidate;
                    }
                }
            }

            // Any accepted corner ends the search. The scan below runs only when the cursor misses
            // every face or no corner is within reach.
            if (best != null)
            {
                return best;
            }
        }

        // The fallback keeps the screen-nearest used vertex across all parts, strictly closer than
        // 14 pixels.
        for (var p = 0; p < mesh.Parts.Count; p++)
        {
            foreach (var v in MeshSelection.UsedVertices(mesh.Parts[p]))
            {
                if (ScreenOfLocal(mesh.Parts[p].Positions[v], view, cam, viewport) is { } pos &&
                    Vector2.Distance(pos, pixel) is var d && d < bestDistance)
                {
                    bestDistance = d;
                    best = (p, v);
                }
            }
        }

        return best;
    }

    /// <summary>Hover feedback: update which element the cursor is over (a repaint only when it changes).</summary>
    public void UpdateMeshEditHover(Vector2? pixel, Vector2 viewport)
    {
        var before = MeshHover;
        // The pair means (part, vertex) in Vertex mode and (part, triangle) in Face mode. A null
        // pixel clears the hover.
        var hit = pixel is { } p ? MeshSelectMode == MeshSelectMode.Vertex ? PickVertex(p, viewport) : MeshPick(p, viewport) is var m && m is var (part, triangle, _, _) ? (part, triangle) : ((int, int)?)null : null;
        MeshHover = hit;
        // The version is bumped only on change, so a still cursor forces no repaint.
        if (before != MeshHover)
        {
            MeshEditVersion++;
        }
    }

    public void MeshEditClick(Vector2 pixel, Vector2 viewport, bool additive, bool subtract)
    {
        var hit = MeshSelectMode == MeshSelectMode.Vertex
            ? PickVertex(pixel, viewport)
            : MeshPick(pixel, viewport) is var (faceHit, t, _, _) ? (faceHit, t) : ((int, int)?)null;
        if (hit is not var (part, item))
        {
            // A miss clears the selection only on a plain click; with add or subtract held it is
            // kept.
            if (!additive && !subtract)
            {
                MeshSelectNone();
            }

            return;
        }

        MeshSelect([new PartIndices(part, [item])], additive, subtract);
    }

    /// <summary>Box-select: vertices that face the camera and whose screen position is in the box; in Face mode,
    /// faces that face the camera and whose center is in the box.</summary>
    public int MeshEditRectangle(Vector2 a, Vector2 b, Vector2 viewport, bool additive, bool subtract)
    {
        if (MeshEditResult is not { } mesh ||
            EditFrame() is not ({ } view, var viewInverse) ||
            _renderer.RenderedWorldCamera is not { } frame)
        {
            return 0;
        }

        // Min and max let the box be dragged from any corner.
        var min = Vector2.Min(a, b);
        var max = Vector2.Max(a, b);
        bool Inside(Vector3 local) => ScreenOfLocal(local, view, frame, viewport) is { } s && s.X >= min.X && s.X <= max.X && s.Y >= min.Y && s.Y <= max.Y;
        // The inverted view's translation plus frame.Origin applies the same origin offset
        // MeshPick adds to its ray.
        Matrix4x4.Invert(frame.View, out var through);
        // The camera position, carried into local space.
        var cameraLocal = Vector3.Transform(through.Translation + frame.Origin, viewInverse);
        var picked = new List<(int Part, int Item)>();
        for (var p = 0; p < mesh.Parts.Count; p++)
        {
            var edit = mesh.Parts[p];
            var winding = edit.WindingSign();
            if (MeshSelectMode == MeshSelectMode.Face)
            {
                for (var f = 0; f < edit.TriangleCount; f++)
                {
                    var center = edit.FaceCenter(f);
                    // A face counts only when its winding-corrected normal points strictly toward
                    // the camera, and its center, not its corners, lies in the box.
                    if (Vector3.Dot(edit.FaceCross(f) * winding, cameraLocal - center) > 0f && Inside(center))
                    {
                        picked.Add((p, f));
                    }
                }
            }
            else
            {
                foreach (var v in MeshSelection.UsedVertices(edit))
                {
                    // The slight negative tolerance keeps vertices seen exactly edge-on.
                    if (Vector3.Dot(edit.Normals[v], cameraLocal - edit.Positions[v]) > -0.0001f && Inside(edit.Positions[v]))
                    {
                        picked.Add((p, v));
                    }
                }
            }
        }

        MeshSelect(MeshSelection.Group(picked), additive, subtract);
        // This counts the elements inside the box, not the net change; with subtract it counts
        // candidates for removal.
        return picked.Count;
    }

    /// <summary>Preview the dragged selection (view-space delta) without committing it.</summary>
    public void MeshEditPreviewTransform(Matrix4x4 viewDelta)
    {
        if (MeshEditId is not { } id ||
            EditFrame() is not ({ } view, var viewInverse) ||
            MeshSelectedVertices is not { IsDefaultOrEmpty: false } selection)
        {
            return;
        }

        var localDelta = view * viewDelta * viewInverse;   // local → its view → the dragged view → back
        // Only the preview is stored, and the document is unchanged until commit. The
        // coincident-expanded selection is captured here, so welded corners move together.
        _meshEditPreview = (id, new TransformVerticesOp(selection, localDelta));
        _editPreviewChanged = true;
    }

    /// <summary>Commit the previewed transform as one undoable edit.</summary>
    public void MeshEditCommitTransform()
    {
        if (_meshEditPreview is not var (_, op))
        {
            return;
        }

        // Commit the already-computed preview directly — the edit is exactly what the gesture showed.
        _meshEditPreview = null;
        _editPreviewChanged = true;
        // An identity matrix, such as a click with no drag, commits nothing, so no empty undo step
        // is recorded.
        if (op is TransformVerticesOp transform && transform.Matrix != Matrix4x4.Identity)
        {
            MeshEditDo(transform);
        }
    }

    public void MeshEditCancelPreview()
    {
        if (_meshEditPreview is null)
        {
            return;
        }

        _meshEditPreview = null;
        _editPreviewChanged = true;
    }

    /// <summary>Transform the selection by a view-space delta as one undoable edit.</summary>
    public bool MeshEditTransformView(Matrix4x4 viewDelta)
    {
        if (EditFrame() is not ({ } view, var viewInverse))
        {
            Error = Loc.T("Edit a mesh first.");
            return false;
        }

        if (MeshSelectedVertices is not { IsDefaultOrEmpty: false } selection)
        {
            Error = Loc.T("Select vertices or faces first.");
            return false;
        }

        return MeshEditDo(new TransformVerticesOp(selection, view * viewDelta * viewInverse));
    }

    public bool MeshEditStale
    {
        get
        {
            // Stale when the recorded edit no longer matches the live edit stack.
            if (MeshEditId is not { } id
                || !Document.Project.Changes.Added.TryGetValue(id, out var authored)
                || authored.MeshEdit is not { } record)
            {
                return false;
            }

            // A default ImmutableArray never equals Empty, so a record with default ops is
            // normalized before the comparison. A record with no live entry in _edited counts as
            // stale.
            return !_edited.TryGetValue(id, out var e) || e.Ops != (record.Ops.IsDefault ? ImmutableArray<MeshEditOp>.Empty : record.Ops);
        }
    }

    // Start a cut at the picked surface point: the plane's normal faces the camera, with up and right axes in the plane.
    public bool BeginMeshCut(Vector2 pixel, Vector2 viewport)
    {
        if (MeshPick(pixel, viewport) is not var (_, _, p, normal) ||
            EditFrame() is not (_, var viewInverse) ||
            _renderer.RenderedWorldCamera is not { } frame)
        {
            return false;
        }

        Matrix4x4.Invert(frame.View, out var through);
        var cameraLocal = Vector3.Transform(through.Translation + frame.Origin, viewInverse);
        // The normal is flipped toward the camera so the cut plane faces the viewer whichever side
        // was hit.
        var n = Vector3.Dot(normal, cameraLocal - p) < 0f ? -normal : normal;
        // The view's up axis carried into local space; up is built perpendicular to both it and n.
        var o = EditablePart.Unit(Vector3.TransformNormal(Vector3.UnitY, viewInverse));
        var up = Vector3.Cross(o, n);
        // With o and n of unit length, the squared cross length is sin² of their angle, so below
        // 1e-6 means within about 0.06° of parallel. The local X axis is crossed instead so up
        // stays defined.
        up = up.LengthSquared() < 1e-6f ? EditablePart.Unit(Vector3.Cross(Vector3.UnitX, n)) : Vector3.Normalize(up);
        var right = Vector3.Normalize(Vector3.Cross(n, up));

        _meshCut = (p, p, n, up, right);
        MeshEditVersion++;
        return true;
    }
}
