/*
 * Runs the mesh-edit automation commands that arrive as JSON. `begin` and `end` open and close an
 * editing session. Every other command first makes sure the named or current object is being
 * edited, waits for its edited mesh to settle, then applies an optional selection mode and
 * selection before dispatching on the op name. Points and directions arrive in game space: they
 * are mapped to view axes with Coordinates.GameToView, then into the mesh's own frame with the
 * inverse of its model matrix. Results are mapped back the same way. Mutating commands share Do,
 * which submits the op, waits through WaitEdited and reports triangle counts before and after.
 */
namespace LANVORIO.Studio;

using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;

internal sealed partial class Automation
{
    /// <summary>
    /// Takes the "ids" array when present. Otherwise it falls back to a single "id" and throws if
    /// neither exists. Null entries in the array become empty strings.
    /// </summary>
    private static string[] Ids(JsonElement c)
    {
        if (!c.TryGetProperty("ids", out var list) || list.ValueKind != JsonValueKind.Array)
            return [Str(c, "id") ?? throw new ArgumentException("ids (or id) is required.")];
        return list.EnumerateArray().Select(i => i.GetString() ?? "").ToArray();
    }

    /// <summary>
    /// Dispatches one command for session s. Every path returns an anonymous object that is
    /// serialised back to the caller, and failures reported by the session come back as ok = false
    /// with s.Error.
    /// </summary>
    private async Task<object> MeshEdit(StudioSession s, ViewportController v, string op,
        JsonElement c)
    {
        if (op == "api.meshedit.begin")
        {
            // With no "id" in the command, the object currently selected in the session is edited.
            var id = Str(c, "id") ?? s.SelectedId
                     ?? throw new InvalidOperationException("id: the mesh to edit");
            if (!s.BeginMeshEditing(id)) return new { ok = false, error = s.Error };
            // Any mode string starting with "v" selects vertices, and anything else selects faces.
            if (Str(c, "mode") is { } m) s.MeshSelectMode = Mode(m);
            await WaitEdited(s);
            return Info(s);
        }

        if (op == "api.meshedit.end")
        {
            s.EndMeshEditing();
            return new { ok = true };
        }

        // Naming a different object switches the session to it. Naming the object already being
        // edited does not restart its session.
        if (Str(c, "id") is { } target && target != s.MeshEditId && !s.BeginMeshEditing(target))
            return new { ok = false, error = s.Error };
        if (s.MeshEditId is null)
            throw new InvalidOperationException("Start with api.meshedit.begin {id}.");

        // Waiting here means the selection and the op below work on a loaded mesh that is no
        // longer stale.
        await WaitEdited(s);
        if (Str(c, "mode") is { } mode) s.MeshSelectMode = Mode(mode);
        if (c.TryGetProperty("select", out var sel) && sel.ValueKind == JsonValueKind.Object)
            Select(s, sel);

        switch (op)
        {
            case "api.meshedit.info":
                return Info(s);

            case "api.meshedit.select":
                return new { ok = true, selected = SelectionJson(s) };

            case "api.meshedit.faces":
            {
                var mesh = s.MeshEditResult;
                var model = Model(s);
                var faces = s.MeshSelectedFaces;
                // An empty selection reports every face of the mesh, grouped the same way a real
                // selection is.
                var selection = faces.IsDefaultOrEmpty
                    ? MeshSelection.Group(MeshSelection.AllFaces(mesh))
                    : s.MeshSelectedFaces;
                // The limit only trims the listed faces; count still gives the full total. For
                // example, 200 selected faces with the default limit list 60 and report count 200.
                var limit = Int(c, "limit", 60);
                return new
                {
                    ok = true,
                    count = MeshSelection.Count(selection),
                    faces = MeshSelection.Flatten(selection).Take(limit).Select(Face).ToArray()
                };

                object Face((int Part, int Face) x)
                {
                    var part = mesh.Parts[x.Part];
                    var (a, b, cc) = part.Triangle(x.Face);
                    // The centroid is the mean of the three corners in the mesh frame. It is
                    // mapped through the model matrix before conversion to game axes.
                    var center = (part.Positions[a] + part.Positions[b] + part.Positions[cc]) / 3;
                    var game = Vector3.Transform(center, model);
                    return new
                    {
                        part = x.Part, face = x.Face,
                        position = A(Game(game)),
                        normal = A(GameDirection(Vector3.TransformNormal(part.FaceCross(x.Face) *
                            part.WindingSign(), model))),
                        area = part.FaceCross(x.Face).Length() / 2
                    };
                }
            }

            // Builds a local frame at the surface point (normal, plus two in-plane axes), scales
            // the game-space sizes into the mesh frame and submits a single cut op.
            case "api.meshedit.cut_opening":
            {
                // Open a window or a door: a box pierces the surface at the point.
                // Width, height and depth are in game space; the depth runs along the normal.
                var center = OptV3(c, "center") ?? throw new ArgumentException(
                    "center: [x, y, z], a point of the surface to open (game space)");
                var width = Float(c, "width", float.NaN);
                var height = Float(c, "height", float.NaN);
                // Depth falls back to the session's own cut depth. "jambs" stays true unless the
                // command passes false explicitly.
                var depth = OptFloat(c, "depth") ?? s.CutDepth;
                var jambs = !c.TryGetProperty("jambs", out var j) || j.GetBoolean();

                var mesh = s.MeshEditResult;
                var model = Model(s);
                Matrix4x4.Invert(model, out var inv);
                // The centre goes from game axes to view axes, then into the mesh frame through
                // the inverse model matrix.
                var view = Vector3.Transform(Coordinates.GameToView(center), inv);

                Vector3 normal;
                if (OptV3(c, "normal") is { } given)
                {
                    normal = EditablePart.Unit(Vector3.TransformNormal(
                        Coordinates.GameToView(given), inv));
                }
                else
                {
                    // No normal: the nearest face's, turned toward the camera.
                    var face = NearestFace(mesh, view)
                               ?? throw new InvalidOperationException("The mesh has no face.");
                    // FaceCross times WindingSign gives the face's outward direction for that
                    // part's winding. Unit turns it into a normal.
                    normal = EditablePart.Unit(mesh.Parts[face.Part].FaceCross(face.Face)
                                               * mesh.Parts[face.Part].WindingSign());
                    var camera = Vector3.Transform(s.Camera.Eye, inv);
                    // A negative dot product means the eye is behind the face, so the normal is
                    // reversed to point at the viewer.
                    if (Vector3.Dot(normal, camera - view) < 0) normal = -normal;
                }

                // The reference up (game Z unless given) is crossed with the normal, giving an
                // axis that lies in the surface plane.
                var up = Vector3.Cross(EditablePart.Unit(Vector3.TransformNormal(
                    Coordinates.GameToView(OptV3(c, "up") ?? Vector3.UnitZ), inv)), normal);
                // If the reference up is nearly parallel to the normal, as when cutting into a
                // floor, the cross product is almost zero. The X axis is used instead, with the
                // threshold at a length of about 0.001.
                if (up.LengthSquared() < 1e-6f)
                    up = EditablePart.Unit(Vector3.Cross(Vector3.UnitX, normal));
                else
                    up = Vector3.Normalize(up);
                // normal × up completes a right-handed frame, so all three axes are unit length
                // and mutually perpendicular.
                var right = Vector3.Normalize(Vector3.Cross(normal, up));

                // Game dimensions back to view ones.
                var sx = Vector3.TransformNormal(up, model).Length();
                var sy = Vector3.TransformNormal(right, model).Length();
                var sz = Vector3.TransformNormal(normal, model).Length();
                var cutOp = StudioSession.CutOp(view, up, right, normal,
                    width / sx, height / sy, depth / sz, jambs);
                // Triangle counts before and after let the caller see whether the cut changed the
                // mesh.
                var before = mesh.TriangleCount;
                if (!s.MeshEditDo(cutOp, null)) return new { ok = false, error = s.Error };
                await WaitEdited(s);
                return new
                {
                    ok = true,
                    before,
                    after = s.MeshEditResult?.TriangleCount,
                    normal = A(GameDirection(Vector3.TransformNormal(normal, model))),
                    result = Info(s)
                };
            }

            case "api.meshedit.transform":
            {
                // Everything done in view space.
                var vertices = s.MeshSelectedVertices;
                // The transform moves the selected vertices, so it needs a non-empty vertex
                // selection.
                if (vertices.IsDefaultOrEmpty)
                    throw new InvalidOperationException(
                        "Select vertices or faces first (select: {...}).");
                // Without a pivot, the session's selection centre is used, or the origin when
                // there is none.
                var pivot = OptV3(c, "pivot") is { } p
                    ? Coordinates.GameToView(p)
                    : s.MeshSelectionCenter ?? Vector3.Zero;
                var offset = OptV3(c, "offset") is { } o
                    ? Coordinates.GameToView(o) : Vector3.Zero;
                // Euler degrees, applied in game space (yaw, then pitch, then roll)
                // before the flip to view space.
                var rotation = OptV3(c, "rotation") is { } r
                    ? (Quaternion.CreateFromAxisAngle(Vector3.UnitY, r.Z * MathF.PI / 180)
                     * Quaternion.CreateFromAxisAngle(Vector3.UnitX, r.X * MathF.PI / 180)
                     * Quaternion.CreateFromAxisAngle(-Vector3.UnitZ, r.Y * MathF.PI / 180))
                    : Quaternion.Identity;
                // A single number scales all three axes evenly, while an array is read as game
                // axes and reordered.
                var scale = c.TryGetProperty("scale", out var sc)
                    ? (sc.ValueKind == JsonValueKind.Number
                        ? new Vector3(sc.GetSingle())
                        // View space swaps Y and Z.
                        : ViewScale(V3(sc)))
                    : Vector3.One;
                // Row-vector order: move the pivot to the origin, scale, rotate, then move back
                // and add the offset. With pivot (1,0,0) and scale 2, the point (2,0,0) becomes
                // (1,0,0), then (2,0,0), then (3,0,0).
                var xform = Matrix4x4.CreateTranslation(-pivot) *
                            Matrix4x4.CreateScale(scale) *
                            Matrix4x4.CreateFromQuaternion(rotation) *
                            Matrix4x4.CreateTranslation(pivot + offset);
                // This applies the matrix directly instead of going through Do. The reply
                // therefore has no before and after counts, and "moved" counts the selection held
                // before the call.
                if (!s.MeshEditTransformView(xform)) return new { ok = false, error = s.Error };
                return new
                {
                    ok = true,
                    moved = MeshSelection.Count(vertices),
                    result = Info(s)
                };
            }

            case "api.meshedit.delete_faces":
                return await Do(s, new DeleteFacesOp(Faces(s)));

            case "api.meshedit.extrude":
                // An absent direction is passed as null, while a given one is mapped into the mesh
                // frame as a direction, without translation.
                return await Do(s, new ExtrudeFacesOp(Faces(s), Float(c, "distance", float.NaN),
                    OptV3(c, "direction") is { } d
                        ? Vector3.TransformNormal(Coordinates.GameToView(d), Inverse(s))
                        : null));

            case "api.meshedit.subdivide":
                return await Do(s, new SubdivideFacesOp(Faces(s)));

            case "api.meshedit.flip":
                return await Do(s, new FlipFacesOp(Faces(s)));

            case "api.meshedit.two_sided":
                // With "all", the op receives an empty face list and its flag set, so no selection
                // is needed.
                return await Do(s, c.TryGetProperty("all", out var all) && all.GetBoolean()
                    ? new TwoSidedOp(ImmutableArray<PartIndices>.Empty, true)
                    : new TwoSidedOp(Faces(s), false));

            case "api.meshedit.normals":
                // Smooth normals are the default, and only an explicit false asks for the other
                // kind.
                return await Do(s, new NormalsOp(Faces(s),
                    !c.TryGetProperty("smooth", out var smooth) || smooth.GetBoolean()));

            case "api.meshedit.set_part":
                return await Do(s, new MoveFacesToPartOp(Faces(s), Int(c, "part", -1)));

            case "api.meshedit.uv_project":
            {
                var faces = Faces(s);
                var mesh = s.MeshEditResult;
                var inverse = Inverse(s);
                // Along the given axis, or the selection's summed normal.
                var direction = OptV3(c, "axis") is { } camera
                    ? EditablePart.Unit(Vector3.TransformNormal(
                        Coordinates.GameToView(camera), inverse))
                    : EditablePart.Unit(MeshSelection.Flatten(faces).Aggregate(
                        Vector3.Zero, (sum, x) => sum +
                            mesh.Parts[x.Part].FaceCross(x.Index) *
                            mesh.Parts[x.Part].WindingSign()));
                // View Y, which is game Z, mapped into the mesh frame and crossed with the
                // direction gives a horizontal in-plane axis. The Z axis takes over when the two
                // are nearly parallel.
                var up = Vector3.Cross(EditablePart.Unit(Vector3.TransformNormal(
                    Vector3.UnitY, inverse)), direction);
                up = up.LengthSquared() < 1e-6f
                    ? EditablePart.Unit(Vector3.Cross(Vector3.UnitZ, direction))
                    : Vector3.Normalize(up);
                var right = -Vector3.Normalize(Vector3.Cross(direction, up));
                var angle = (OptFloat(c, "rotation") ?? 0) * MathF.PI / 180;
                // A nonzero rotation spins both projection axes about the projection direction,
                // which turns the mapping on the surface.
                if (angle != 0)
                {
                    var twist = Quaternion.CreateFromAxisAngle(direction, angle);
                    up = Vector3.Transform(up, twist);
                    right = Vector3.Transform(right, twist);
                }
                // Faces has already rejected an empty selection, so this is the part of the first
                // selected face. Its texel density becomes the default scale, or 1 if that part
                // index is out of range.
                var firstPart = MeshSelection.Flatten(faces).Select(x => x.Part).FirstOrDefault();
                var avg = mesh.Parts.Count > firstPart ? mesh.Parts[firstPart].TexelDensity() : 1;
                var scale = c.TryGetProperty("scale", out var sc)
                    ? (sc.ValueKind == JsonValueKind.Number
                        ? new Vector2(sc.GetSingle())
                        : new Vector2(sc[0].GetSingle(), sc[1].GetSingle()))
                    : new Vector2(avg);
                var offset = c.TryGetProperty("offset", out var off)
                    ? new Vector2(off[0].GetSingle(), off[1].GetSingle()) : Vector2.Zero;
                // The projection is always anchored at the mesh-frame origin, and UV channel 0 is
                // the default.
                return await Do(s, new UvProjectOp(faces, Vector3.Zero, up, right, scale,
                    offset, Int(c, "channel", 0)));
            }

            case "api.meshedit.uv_transform":
            {
                var faces = Faces(s);
                var mesh = s.MeshEditResult;
                var channel = Int(c, "channel", 0);
                // Around the selection center by default.
                var pivot = c.TryGetProperty("pivot", out var pv)
                    ? new Vector2(pv[0].GetSingle(), pv[1].GetSingle())
                    : UvCenter(mesh, faces, channel);
                var scale = c.TryGetProperty("scale", out var sc)
                    ? (sc.ValueKind == JsonValueKind.Number
                        ? new Vector2(sc.GetSingle())
                        : new Vector2(sc[0].GetSingle(), sc[1].GetSingle()))
                    : Vector2.One;
                var offset = c.TryGetProperty("offset", out var off)
                    ? new Vector2(off[0].GetSingle(), off[1].GetSingle()) : Vector2.Zero;
                var angle = (OptFloat(c, "rotation") ?? 0) * MathF.PI / 180;
                // Same order as the 3D transform. With pivot (0.5,0.5) and scale 2, the UV (1,0.5)
                // goes to (0.5,0), then (1,0), then (1.5,0.5).
                var matrix = Matrix3x2.CreateTranslation(-pivot) *
                             Matrix3x2.CreateScale(scale) *
                             Matrix3x2.CreateRotation(angle) *
                             Matrix3x2.CreateTranslation(pivot + offset);
                return await Do(s, new UvTransformOp(faces, matrix, channel));
            }

            case "api.meshedit.add_faces":
            {
                // Three corners per face, in game space like everything else.
                if (!c.TryGetProperty("corners", out var faces) ||
                    faces.ValueKind != JsonValueKind.Array)
                    throw new ArgumentException(
                        "corners: [[x, y, z], ...], three per face (game space)");
                var inverse = Inverse(s);
                Vector3 Point(JsonElement p) =>
                    Vector3.Transform(Coordinates.GameToView(new Vector3(
                        p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle())), inverse);
                // The corners form one flat list of mesh-frame points, and the op reads them three
                // at a time as triangles.
                var points = ImmutableArray.ToImmutableArray(faces.EnumerateArray().Select(Point));
                // The optional facing direction is mapped into the mesh frame; when it is absent,
                // null is passed.
                var facing = OptV3(c, "facing") is { } g
                    ? Vector3.TransformNormal(Coordinates.GameToView(g), inverse) : default(Vector3?);
                // New triangles go into part 0 unless "part" says otherwise.
                return await Do(s, new AddTrianglesOp(
                    Int(c, "part", 0), points, facing));
            }

            case "api.meshedit.revert":
            {
                var id = s.MeshEditId!;
                var edit = s.Document.Project.Changes.Added[id].MeshEdit!;
                // The stored edit is kept, but its op list is emptied. The change goes through
                // ApplyDocument under the label "Revert mesh edit".
                if (!s.ApplyDocument(() => s.Document.SetMeshEdit(id,
                        edit with { Ops = [] }, "Revert mesh edit")))
                    return new { ok = false, error = s.Error };
                await WaitEdited(s);
                return Info(s);
            }

            case "api.meshedit.click":
            {
                var pixel = Pixel(c, "pixel") ?? throw new ArgumentException("pixel: [x, y]");
                var viewport = v.ViewportPixels;
                // With a "to" pixel, the command replays a whole drag in one call: start, one
                // update and finish.
                if (Pixel(c, "to") is { } to)
                {
                    // A cut: a rectangle dragged across the surface.
                    if (!s.BeginMeshCut(pixel, viewport))
                        return new { ok = false, error = "No surface of the mesh under that pixel." };
                    s.UpdateMeshCut(to, viewport);
                    // EndMeshCut's result becomes ok, so a drag that started on the surface can
                    // still report false.
                    var cut = s.EndMeshCut();
                    await WaitEdited(s);
                    return new { ok = cut, result = Info(s) };
                }
                // Without "to", this is a plain pick. The additive and subtract flags default to
                // false, which asks the session for a plain, non-modified click.
                s.MeshEditClick(pixel, viewport,
                    c.TryGetProperty("additive", out var ad) && ad.GetBoolean(),
                    c.TryGetProperty("subtract", out var su) && su.GetBoolean());
                return new { ok = true, selected = SelectionJson(s) };
            }

            default:
                throw new InvalidOperationException("Unknown mesh edit command: " + op);
        }
    }

    /// <summary>
    /// Returns null unless the property is an array with at least two numbers; extra elements are
    /// ignored.
    /// </summary>
    private static Vector2? Pixel(JsonElement c, string name) =>
        c.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array
        && p.GetArrayLength() >= 2
            ? new Vector2(p[0].GetSingle(), p[1].GetSingle()) : null;

    /// <summary>
    /// Case-insensitive check: "Vertex" and "v" both pick vertex mode, while anything else,
    /// including an empty string, picks face mode.
    /// </summary>
    private static MeshSelectMode Mode(string mode) =>
        mode.StartsWith("v", StringComparison.OrdinalIgnoreCase)
            ? MeshSelectMode.Vertex : MeshSelectMode.Face;

    private static async Task WaitEdited(StudioSession s)
    {
        var i = 0;
        // Polls up to 600 times, 30 ms apart, or about 18 seconds.
        for (; i < 600; i++)
        {
            var id = s.MeshEditId;
            // The loop stops when no session is open. It also stops once loading is over and
            // either editing is off, an error was recorded, or the result is no longer stale.
            if (id is null || (!s.MeshEditLoading(id) &&
                (!s.MeshEditing || s.MeshEditError(id) is not null || !s.MeshEditStale))) break;
            await Task.Delay(30);
        }

        // Errors are raised before the timeout check. A mesh that is merely still stale after the
        // wait returns without an exception.
        if (s.MeshEditId is { } edited && s.MeshEditError(edited) is { } error)
            throw new InvalidOperationException(error);
        if (s.MeshEditId is { } id2 && s.MeshEditLoading(id2))
            throw new TimeoutException("The mesh is still loading: try again.");
    }

    private async Task<object> Do(StudioSession s, MeshEditOp op)
    {
        // When there is no result yet, the before count is 0.
        var before = s.MeshEditResult?.TriangleCount ?? 0;
        if (!s.MeshEditDo(op, null)) return new { ok = false, error = s.Error };
        await WaitEdited(s);
        return new
        {
            ok = true,
            op = op.Describe(),
            before,
            after = s.MeshEditResult?.TriangleCount,
            selected = SelectionJson(s)
        };
    }

    /// A game space scale in view axes: Y and Z swap.
    private static Vector3 ViewScale(Vector3 game) => new(game.X, game.Z, game.Y);

    /// <summary>
    /// The face-based ops reject an empty selection up front instead of sending an empty op.
    /// </summary>
    private static ImmutableArray<PartIndices> Faces(StudioSession s)
    {
        var faces = s.MeshSelectedFaces;
        if (faces.IsDefaultOrEmpty)
            throw new InvalidOperationException("Select faces first (select: {...}).");
        return faces;
    }

    /// <summary>
    /// Requires an open session, and uses the edited object's view matrix as the mesh-to-view model
    /// matrix.
    /// </summary>
    private static Matrix4x4 Model(StudioSession s) =>
        s.Document.TryGetObject(s.MeshEditId!)!.Transform.ViewMatrix;

    private static Matrix4x4 Inverse(StudioSession s)
    {
        Matrix4x4.Invert(Model(s), out var inverse);
        return inverse;
    }

    private static Vector3 Game(Vector3 view) => Coordinates.ViewToGame(view);

    /// <summary>
    /// The converted direction is scaled to unit length so callers get a clean normal.
    /// </summary>
    private static Vector3 GameDirection(Vector3 view) =>
        EditablePart.Unit(Coordinates.ViewToGame(view));

    /// Centre of a selection in its current UV.
    private static Vector2 UvCenter(EditableMesh mesh, ImmutableArray<PartIndices> faces,
        int channel)
    {
        var sum = Vector2.Zero;
        var count = 0;
        foreach (var (part, vertex) in MeshSelection.Flatten(
                     MeshSelection.VerticesOfFaces(mesh, faces)))
        {
            // Channel 1 reads Uv1 when the part has one. Every other case, including any other
            // channel number, reads Uv0.
            var uvs = channel == 1 && mesh.Parts[part].Uv1 is { } u1
                ? u1 : mesh.Parts[part].Uv0;
            sum += uvs[vertex];
            count++;
        }

        // With no vertices, the result is (0,0) rather than a division by zero.
        return count > 0 ? sum / count : Vector2.Zero;
    }

    /// The face of the base mesh closest to a view space point.
    private static (int Part, int Face)? NearestFace(EditableMesh mesh, Vector3 point)
    {
        (int Part, int Face)? best = null;
        var bestDist = float.PositiveInfinity;
        // Brute force over every triangle of every part, comparing squared distances.
        for (var part = 0; part < mesh.Parts.Count; part++)
            for (var face = 0; face < mesh.Parts[part].TriangleCount; face++)
            {
                var (ia, ib, ic) = mesh.Parts[part].Triangle(face);
                var closest = ClosestOnTriangle(point, mesh.Parts[part].Positions[ia],
                    mesh.Parts[part].Positions[ib], mesh.Parts[part].Positions[ic]);
                var dist = Vector3.DistanceSquared(closest, point);
                // The strict comparison keeps the first face on a tie and also skips NaN
                // distances. The result is null only when no distance is ever smaller than
                // infinity, as in a mesh with no triangles.
                if (!(dist < bestDist)) continue;
                bestDist = dist;
                best = (part, face);
            }

        return best;
    }

    /// The closest point on a triangle, clamped to its edges and
    /// corners rather than projected onto the plane.
    private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        var ab = b - a;
        var ac = c - a;
        var ap = p - a;
        var d1 = Vector3.Dot(ab, ap);
        var d2 = Vector3.Dot(ac, ap);
        // Both dot products non-positive means p lies in the region beyond corner a.
        if (d1 <= 0 && d2 <= 0) return a;

        var bp = p - b;
        var d3 = Vector3.Dot(ab, bp);
        var d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b;

        // vc, vb and va are the barycentric weights of c, b and a. A non-positive weight with the
        // matching edge tests places p beside that edge, and p is projected onto the edge.
        var vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3)); // on ab

        var cp = p - c;
        var d5 = Vector3.Dot(ab, cp);
        var d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;

        var vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6)); // on ac

        var va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            // on bc
            return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));

        // Inside the triangle, p is projected onto the plane. For a=(0,0,0), b=(1,0,0), c=(0,1,0)
        // and p=(0.25,0.25,1): vb=0.25, vc=0.25, va=0.5, so the result is (0.25,0.25,0).
        var denom = 1 / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }
}
