/*
 * Handles the mesh-editing tools: drawing a cut rectangle with the pointer, making a cut box from
 * that rectangle or from selected faces, projecting UVs onto faces, and building the wireframe,
 * selection and cut overlays. The cut being drawn lives in _meshCut as (first corner, far corner,
 * normal, axisX, axisY). UpdateMeshCut moves the far corner, and EndMeshCut or CancelMeshCut
 * clears the cut; each change bumps MeshEditVersion. Geometry is worked out in the edit frame:
 * pointer rays come in through EditFrame's inverse matrix, and overlay points go out through V
 * with its model matrix. Edits are applied by passing a CutBoxOp from CutOp, or a UvProjectOp, to
 * MeshEditDo.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.ApplicationModel.Resources;
using LANVORIO.Core;
using LANVORIO.Core.Navigation;
using LANVORIO.Export;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Formats;
using LANVORIO.Formats.Navigation;
using LANVORIO.Render;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT;

namespace LANVORIO.Studio.Session;

/// <summary>Edit-mesh overlays and operations (the Mesh Editing tools) · the 'mesh edit' part of the session.</summary>
internal sealed partial class StudioSession
{
    /// <summary>Moves the drawn cut's far corner to where the pointer ray meets the cut plane, snapped to the cut grid.</summary>
    public void UpdateMeshCut(Vector2 pixel, Vector2 viewport)
    {
        // Rounds to the nearest multiple of CutGrid, so with CutGrid 0.25 a value of 0.37 becomes
        // round(1.48)·0.25 = 0.25. A grid of zero or less leaves the value unsnapped.
        float Snap(float v) => CutGrid > 0f ? MathF.Round(v / CutGrid) * CutGrid : v;

        // Does nothing unless a cut is being drawn, an edit frame exists and the renderer has a
        // camera.
        if (_meshCut is not (var first, _, var normal, var axisX, var axisY)
            || EditFrame() is not (_, var inverse)
            || _renderer.RenderedWorldCamera is not { } camera)
            return;

        var ray = ScenePicking.ViewRay(pixel, viewport, camera.View, camera.Projection);
        // The view ray is offset by the camera origin before it goes into the edit frame. The
        // direction uses TransformNormal so the frame's translation does not act on it.
        var origin = Vector3.Transform(ray.Origin + camera.Origin, inverse);
        var direction = Vector3.TransformNormal(ray.Direction, inverse);
        var facing = Vector3.Dot(direction, normal);
        // A ray almost parallel to the cut plane has no usable hit, so the corner stays where it
        // was.
        if (MathF.Abs(facing) < 1e-6f)
            return;
        // This is the ray–plane parameter t = ((first − origin)·n) / (d·n). A value of zero or
        // less means the plane is behind the ray, so the pointer is ignored.
        var distance = Vector3.Dot(first - origin, normal) / facing;
        if (distance <= 0f)
            return;

        var offset = origin + direction * distance - first;
        // The hit's offset is split along the two in-plane axes and each part is snapped, so the
        // corner stays on the plane. With a 0.5 grid, an X component of 1.13 becomes 1.0.
        var corner = first + axisX * Snap(Vector3.Dot(offset, axisX)) + axisY * Snap(Vector3.Dot(offset, axisY));
        _meshCut = (first, corner, normal, axisX, axisY);
        MeshEditVersion++;
    }

    /// <summary>Finishes the drawn cut · applies it unless the rectangle is too thin to open.</summary>
    public bool EndMeshCut()
    {
        if (_meshCut is not (var first, var second, var normal, var axisX, var axisY))
            return false;
        // The cut is cleared before the size check, so a rejected thin cut still ends the drag.
        _meshCut = null;
        MeshEditVersion++;

        var span = second - first;
        var width = MathF.Abs(Vector3.Dot(span, axisX));
        var height = MathF.Abs(Vector3.Dot(span, axisY));
        // Either side below 0.02 rejects the cut; a 0.5 × 0.01 rectangle opens nothing.
        if (width < 0.02f || height < 0.02f)
            return false;
        // The centre is the midpoint of the two corners, and the sizes are absolute values, so the
        // direction of the drag does not matter.
        return MeshEditDo(CutOp((first + second) / 2f, axisX, axisY, normal, width, height, CutDepth, CutJambs), null);
    }

    /// <summary>Opens a cut box fitted around the given faces, facing along their summed normal.</summary>
    public bool MeshCutAround(ImmutableArray<PartIndices> faces)
    {
        // Needs a mesh, an edit frame and a non-empty selection.
        if (MeshEditResult is not { } mesh || EditFrame() is not (_, var inverse) || faces.IsDefaultOrEmpty)
            return false;

        var sum = Vector3.Zero;
        // Sums each face's FaceCross scaled by its part's WindingSign. Faces whose part or face
        // index is out of range are skipped.
        foreach (var (part, face) in MeshSelection.Flatten(faces))
            if (part < mesh.Parts.Count && face < mesh.Parts[part].TriangleCount)
                sum += mesh.Parts[part].FaceCross(face) * (float)mesh.Parts[part].WindingSign();
        var normal = EditablePart.Unit(sum);
        // axisX is perpendicular to both the normal and the frame's up direction (world Y carried
        // into the edit frame). When the normal is nearly parallel to that up direction, the cross
        // product collapses, so UnitX is used instead.
        var axisX = Vector3.Cross(EditablePart.Unit(Vector3.TransformNormal(Vector3.UnitY, inverse)), normal);
        axisX = axisX.LengthSquared() < 1e-6f
            ? EditablePart.Unit(Vector3.Cross(Vector3.UnitX, normal))
            : Vector3.Normalize(axisX);
        // normal × axisX completes the basis, matching the axes CutOp puts in its rotation rows.
        var axisY = Vector3.Normalize(Vector3.Cross(normal, axisX));

        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
        var depth = 0f;
        var count = 0;
        // Each vertex is projected onto the two axes to find the box extent, and its depth along
        // the normal is summed to give a mean.
        foreach (var (part, vertex) in MeshSelection.Flatten(MeshSelection.VerticesOfFaces(mesh, faces)))
        {
            var position = mesh.Parts[part].Positions[vertex];
            minX = Math.Min(minX, Vector3.Dot(position, axisX));
            maxX = Math.Max(maxX, Vector3.Dot(position, axisX));
            minY = Math.Min(minY, Vector3.Dot(position, axisY));
            maxY = Math.Max(maxY, Vector3.Dot(position, axisY));
            depth += Vector3.Dot(position, normal);
            count++;
        }
        // An empty vertex set, or an extent under 0.02 on either axis, reports an error instead of
        // cutting.
        if (count == 0 || maxX - minX < 0.02f || maxY - minY < 0.02f)
        {
            Error = Loc.T("The selected faces are too small to open.");
            return false;
        }

        // The axes are orthonormal, so the middle of each axis range plus the mean depth along the
        // normal rebuilds the centre point in the edit frame.
        var center = axisX * ((minX + maxX) / 2f) + axisY * ((minY + maxY) / 2f) + normal * (depth / count);
        return MeshEditDo(CutOp(center, axisX, axisY, normal, maxX - minX, maxY - minY, CutDepth, CutJambs), null);
    }

    /// <summary>The mean first-channel UV of the given faces' vertices.</summary>
    public Vector2 MeshUvCenter(ImmutableArray<PartIndices> faces)
    {
        if (MeshEditResult is not { } mesh)
            return Vector2.Zero;

        var sum = default(Vector2);
        var count = 0;
        foreach (var (part, vertex) in MeshSelection.Flatten(MeshSelection.VerticesOfFaces(mesh, faces)))
        {
            sum += mesh.Parts[part].Uv0[vertex];
            count++;
        }
        return count > 0 ? sum / count : Vector2.Zero;
    }

    /// <summary>Projects UVs onto the given faces along an axis (their summed normal by default), turned by the given degrees.</summary>
    public bool MeshUvProject(ImmutableArray<PartIndices> faces, Vector3? axis = null, Vector2? scale = null,
        Vector2 offset = default, float degrees = 0f, int channel = 0)
    {
        if (MeshEditResult is not { } mesh || EditFrame() is not (_, var inverse) || faces.IsDefaultOrEmpty)
            return false;

        Vector3 normal;
        // A given axis is normalised with Unit; without one, the normal is the winding-corrected
        // face sum used by MeshCutAround.
        if (axis is { } given)
            normal = EditablePart.Unit(given);
        else
        {
            var sum = Vector3.Zero;
            foreach (var (part, face) in MeshSelection.Flatten(faces))
                if (part < mesh.Parts.Count && face < mesh.Parts[part].TriangleCount)
                    sum += mesh.Parts[part].FaceCross(face) * (float)mesh.Parts[part].WindingSign();
            normal = EditablePart.Unit(sum);
        }

        // This is the same up-based basis as MeshCutAround, but it falls back to UnitZ and negates
        // v, so the V direction here is opposite to the cut's axisY.
        var u = Vector3.Cross(EditablePart.Unit(Vector3.TransformNormal(Vector3.UnitY, inverse)), normal);
        u = u.LengthSquared() < 1e-6f
            ? EditablePart.Unit(Vector3.Cross(Vector3.UnitZ, normal))
            : Vector3.Normalize(u);
        var v = -Vector3.Normalize(Vector3.Cross(normal, u));
        // Degrees become radians (90° → π/2), and u and v turn together about the normal so they
        // stay perpendicular.
        if (degrees != 0f)
        {
            var turn = Quaternion.CreateFromAxisAngle(normal, degrees * MathF.PI / 180f);
            u = Vector3.Transform(u, turn);
            v = Vector3.Transform(v, turn);
        }

        // The faces are known to be non-empty, so this is the part of the first selected face.
        var firstPart = MeshSelection.Flatten(faces).Select(static f => f.Part).FirstOrDefault();
        // The default scale is that part's TexelDensity on both axes, or 1 if the part index is
        // out of range.
        var density = firstPart < mesh.Parts.Count ? mesh.Parts[firstPart].TexelDensity() : 1f;
        return MeshEditDo(new UvProjectOp(faces, Vector3.Zero, u, v, scale ?? new Vector2(density), offset, channel), null);
    }

    public void CancelMeshCut()
    {
        // The version is only bumped when a cut actually existed.
        if (_meshCut is null)
            return;
        _meshCut = null;
        MeshEditVersion++;
    }

    /// <summary>A cut box centred on the given point, oriented by its axes and normal.</summary>
    internal static CutBoxOp CutOp(Vector3 center, Vector3 x, Vector3 y, Vector3 normal, float width, float height, float depth, bool jambs)
    {
        // x, y and normal are the matrix rows, so in System.Numerics' row-vector convention they
        // are where the local X, Y and Z axes map. The quaternion is normalised afterwards.
        var rotation = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
            x.X, x.Y, x.Z, 0f,
            y.X, y.Y, y.Z, 0f,
            normal.X, normal.Y, normal.Z, 0f,
            0f, 0f, 0f, 1f)));
        // The box takes half extents. Half the depth is kept at least 0.01, so a CutDepth of zero
        // still gives a box 0.02 thick.
        return new CutBoxOp(center, rotation, new Vector3(width / 2f, height / 2f, Math.Max(0.01f, depth / 2f)), jambs);
    }

    private void BuildMeshEditOverlay()
    {
        // The overlay is only built when there is a mesh and an edit frame.
        if (MeshEditResult is not { } mesh || EditFrame() is not (var model, _))
            return;

        // The body as a wireframe debug pass over the model's parts · the selection drawn on top,
        // so the whole body stays visible around the edit.
        var wire = new HashSet<long>();
        // Caps the wireframe at 90,000 lines; both loops stop once the budget is spent.
        var budget = 90_000;
        for (var part = 0; part < mesh.Parts.Count && budget > 0; part++)
        {
            var current = mesh.Parts[part];
            for (var face = 0; face < current.TriangleCount && budget > 0; face++)
            for (var corner = 0; corner < 3; corner++)
            {
                var a = current.Indices[face * 3 + corner];
                var b = current.Indices[face * 3 + (corner + 1) % 3];
                // The key packs the part above bit 52, the smaller index at bit 26 and the larger
                // in the low bits. Ordering the indices makes a→b and b→a the same key, so each
                // shared edge is drawn once. The key only stays unique while indices are below
                // 2^26.
                var edge = ((long)part << 52) | ((long)Math.Min(a, b) << 26) | (uint)Math.Max(a, b);
                if (!wire.Add(edge))
                    continue;
                _renderer.XrayLines.Add(new DebugLine(V(current.Positions[a], model), V(current.Positions[b], model), MeshWire));
                budget--;
            }
        }

        // In face mode, up to 200,000 selected faces are filled, then the hovered face is filled
        // in its own colour on top. Other modes mark up to 20,000 vertices, with bounds checks.
        if (MeshSelectMode == MeshSelectMode.Face)
        {
            foreach (var (part, face) in MeshSelection.Flatten(MeshSelected).Take(200_000))
                Fill(part, face, MeshSelectedFill, model);
            if (MeshHover is (var hoverPart, var hoverFace))
                Fill(hoverPart, hoverFace, MeshHoverFill, model);
        }
        else
        {
            foreach (var (part, vertex) in MeshSelection.Flatten(MeshSelected).Take(20_000))
                if (part < mesh.Parts.Count && vertex < mesh.Parts[part].VertexCount)
                    Point(mesh.Parts[part].Positions[vertex], MeshSelectedVertex, model);
            if (MeshHover is (var hoverPart, var hoverVertex)
                && hoverPart < mesh.Parts.Count && hoverVertex < mesh.Parts[hoverPart].VertexCount)
                Point(mesh.Parts[hoverPart].Positions[hoverVertex], MeshVertexColor, model);
        }

        // The drawn mesh-cut box · its rectangle at three depths and the corner edges joining them.
        if (_meshCut is (var first, var second, var cutNormal, var cutX, var cutY))
        {
            // The rectangle in the cut's local coordinates: the first corner is at (0, 0), and e1
            // and e3 are the signed offsets of the far corner along cutX and cutY.
            var e0 = 0f;
            var e1 = Vector3.Dot(second - first, cutX);
            var e2 = 0f;
            var e3 = Vector3.Dot(second - first, cutY);
            var half = CutDepth / 2;
            // The middle layer uses the full colour; the layers at ±half depth use alpha 0.45.
            foreach (var depth in new[] { -half, 0f, half })
            {
                var color = depth == 0f ? MeshCutColor : MeshCutColor with { W = 0.45f };
                _renderer.OverlayLines.Add(new DebugLine(W(e0, e2, depth), W(e1, e2, depth), color));
                _renderer.OverlayLines.Add(new DebugLine(W(e1, e2, depth), W(e1, e3, depth), color));
                _renderer.OverlayLines.Add(new DebugLine(W(e1, e3, depth), W(e0, e3, depth), color));
                _renderer.OverlayLines.Add(new DebugLine(W(e0, e3, depth), W(e0, e2, depth), color));
            }
            // Four corner posts join the back layer to the front layer.
            foreach (var (u, v) in new[] { (e0, e2), (e1, e2), (e1, e3), (e0, e3) })
                _renderer.OverlayLines.Add(new DebugLine((W(u, v, -half)), (W(u, v, half)), MeshCutColor with { W = 0.45f }));
            // Turns local (u, v, depth) into an edit-frame point, then passes it to V with the
            // model.
            Vector3 W(float u, float v, float depth) => V(first + cutX * u + cutY * v + cutNormal * depth, model);
        }
    }

    /// <summary>The drawn mesh-cut rectangle's width and height in metres, for the tool panel.</summary>
    public (float Width, float Height)? MeshCutSize =>
        _meshCut is (var first, var second, _, var cutX, var cutY)
            ? (MathF.Abs(Vector3.Dot(second - first, cutX)), MathF.Abs(Vector3.Dot(second - first, cutY)))
            : null;

}
