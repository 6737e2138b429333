/*
 * Turns JSON command arguments into studio session actions and builds the anonymous reply objects
 * for mesh selection, mesh info, navigation zones and tiles, project notes and custom sounds.
 * Select reads a selection request and converts game-space positions to view space with
 * Coordinates.GameToView, then into mesh-local space with the inverse of Model(s). It collects the
 * matches as grouped part/index lists and passes them to the session with the additive and
 * subtract flags, optionally followed by a grow step. The small parsers map accepted words,
 * case-insensitively, to enum values and throw ArgumentException listing the words they accept.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Core.Navigation;
using LANVORIO.Formats;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

internal sealed partial class Automation : IDisposable
{
    /// <summary>Selects mesh elements, with positions and directions in game coordinates. "by" is all, none, box, facing,
    /// ray, part, or faces, vertices or indices for a list of items, plus the modifiers additive, subtract and grow.</summary>
    private static void Select(StudioSession s, JsonElement select)
    {
        // Selection needs the edited mesh, so the call fails while it is still loading.
        EditableMesh mesh = s.MeshEditResult ?? throw new InvalidOperationException("The mesh is still loading.");
        // `world` is the inverse of Model(s), so it maps view-space points and directions into the
        // mesh's own space, where MeshSelection tests them.
        Matrix4x4.Invert(Model(s), out Matrix4x4 world);
        // A missing flag counts as false, and GetBoolean throws if the value is not a JSON
        // boolean.
        bool add = select.TryGetProperty("additive", out JsonElement a) && a.GetBoolean();
        bool subtract = select.TryGetProperty("subtract", out JsonElement b) && b.GetBoolean();
        // The mode is stored on the session before `faces` is read, so a "mode" in this request
        // decides whether this selection works on faces or vertices and stays in effect
        // afterwards.
        if (Str(select, "mode") is { } m) s.MeshSelectMode = Mode(m);
        bool faces = s.MeshSelectMode == MeshSelectMode.Face;
        ImmutableArray<PartIndices> hit;
        // A missing "by" means "all", and the word is matched case-insensitively.
        switch ((Str(select, "by") ?? "all").ToLowerInvariant())
        {
            case "all":
                // Face level takes every face; vertex level pairs each vertex used by each part
                // with that part's index i.
                hit = faces ? MeshSelection.Group(MeshSelection.AllFaces(mesh))
                    : MeshSelection.Group(mesh.Parts.SelectMany((p, i) => MeshSelection.UsedVertices(p).Select(v => (i, v))));
                break;
            case "none":
                // Clearing returns straight away, so the modifiers and "grow" are not applied.
                s.MeshSelectNone();
                return;
            case "part":
            {
                int part = Int(select, "part", 0);
                // With a mesh that has no parts, every index fails and the message reads "0 to
                // -1".
                if (part < 0 || part >= mesh.Parts.Count)
                    throw new ArgumentException($"select.part: 0 to {mesh.Parts.Count - 1}");
                // Face level takes triangle indices 0 to TriangleCount - 1 of the one part.
                hit = faces ? MeshSelection.Group(Enumerable.Range(0, mesh.Parts[part].TriangleCount).Select(t => (part, t)))
                    : MeshSelection.Group(MeshSelection.UsedVertices(mesh.Parts[part]).Select(v => (part, v)));
                break;
            }
            case "box":
            {
                Vector3 center = OptV3(select, "center") is { } bc ? Coordinates.GameToView(bc)
                    : throw new ArgumentException("select.center: [x, y, z]");
                // A single number gives a cube, an array gives one size per axis, and a missing
                // size gives a unit cube, so "size": 2 becomes (2, 2, 2).
                Vector3 size = select.TryGetProperty("size", out JsonElement sz)
                    ? sz.ValueKind == JsonValueKind.Number ? new Vector3(sz.GetSingle()) : V3(sz) : Vector3.One;
                // Yaw is given in degrees and turns the box about the vertical Y axis, so 90
                // becomes π/2 radians.
                float yaw = (OptFloat(select, "yaw") ?? 0f) * float.Pi / 180f;
                Quaternion turn = Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw);
                Vector3[] axes = [Vector3.Transform(Vector3.UnitX, turn), Vector3.UnitY, Vector3.Transform(Vector3.UnitZ, turn)];
                // Y and Z are swapped before halving so that size.Z goes with the unturned UnitY
                // axis; size (4, 2, 6) gives half (2, 3, 1).
                Vector3 half = new Vector3(size.X, size.Z, size.Y) / 2f;
                Vector3[] directions = new Vector3[3];
                float[] extents = new float[3];
                for (int i = 0; i < 3; i++)
                {
                    // Each box axis is carried into mesh space. Its length there is the scale
                    // along that axis, so the direction is normalised and the half size grows by
                    // the same factor; a scale of 0.5 turns a half size of 3 into 1.5.
                    Vector3 axis = Vector3.TransformNormal(axes[i], world);
                    float length = axis.Length();
                    directions[i] = axis / length;
                    extents[i] = half[i] * length;
                }
                // The three normalised axes become the rows of a rotation matrix, which gives the
                // box's orientation in mesh space.
                Quaternion rotation = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
                    directions[0].X, directions[0].Y, directions[0].Z, 0f,
                    directions[1].X, directions[1].Y, directions[1].Z, 0f,
                    directions[2].X, directions[2].Y, directions[2].Z, 0f,
                    0f, 0f, 0f, 1f)));
                // The centre is a point, so it is moved with the full matrix, translation
                // included.
                Vector3 local = Vector3.Transform(center, world);
                Vector3 extent = new(extents[0], extents[1], extents[2]);
                hit = faces ? MeshSelection.FacesInBox(mesh, local, rotation, extent)
                    : MeshSelection.VerticesInBox(mesh, local, rotation, extent);
                break;
            }
            case "facing":
            {
                Vector3 direction = OptV3(select, "direction") is { } d ? d
                    : throw new ArgumentException("select.direction: [x, y, z]");
                // The direction goes from game to view space and then through `world`, and is
                // normalised. The angle defaults to 30. The current face selection is passed only
                // when this request is additive and something is already selected.
                ImmutableArray<PartIndices> facing = MeshSelection.FacesFacing(mesh,
                    EditablePart.Unit(Vector3.TransformNormal(Coordinates.GameToView(direction), world)),
                    OptFloat(select, "angle") ?? 30f,
                    s.MeshSelectedFaces.IsDefaultOrEmpty || !add ? default : s.MeshSelectedFaces);
                // At vertex level, the matching faces are swapped for the vertices they use.
                hit = faces ? facing : MeshSelection.VerticesOfFaces(mesh, facing);
                break;
            }
            case "ray":
            {
                // The origin is transformed as a point, while the direction uses TransformNormal,
                // which leaves out translation.
                Vector3 origin = OptV3(select, "origin") is { } o ? Vector3.Transform(Coordinates.GameToView(o), world)
                    : throw new ArgumentException("select.origin");
                Vector3 direction = OptV3(select, "direction") is { } d ? Vector3.TransformNormal(Coordinates.GameToView(d), world)
                    : throw new ArgumentException("select.direction");
                (int part, int face, _) = MeshSelection.Raycast(mesh, origin, direction)
                    ?? throw new InvalidOperationException("The ray misses the mesh.");
                // Raycast returns null on a miss, and that throws. A hit selects exactly one face
                // of one part.
                hit = [new PartIndices(part, [face])];
                if (!faces) hit = MeshSelection.VerticesOfFaces(mesh, hit);
                break;
            }
            case "faces":
            case "vertices":
            case "indices":
                // All three words read the same list of [part, index] pairs. The current mode, not
                // the word used, decides whether the indices mean faces or vertices. Indices are
                // not range-checked here.
                hit = select.TryGetProperty("items", out JsonElement items)
                    ? MeshSelection.Group(items.EnumerateArray().Select(e => (e[0].GetInt32(), e[1].GetInt32())))
                    : throw new ArgumentException("select.items: [[part, index], ...]");
                break;
            default:
                throw new ArgumentException("select.by: all, none, box, facing, ray, part or items");
        }
        // The session merges the hits according to the add and subtract flags.
        s.MeshSelect(hit, add, subtract);
        // Growing runs after the selection is made. "linked" passes false and "coplanar" passes
        // true. Any other value, or none, does nothing.
        switch (Str(select, "grow"))
        {
            case "linked": s.MeshSelectLinked(false); break;
            case "coplanar": s.MeshSelectLinked(true); break;
        }
    }

    /// <summary>What is selected: the pick level, the counts on both levels, and the centre of the pick in game
    /// coordinates.</summary>
    private static object SelectionJson(StudioSession s)
    {
        // "selected" counts at the current level, while "faces" and "vertices" report both levels.
        // The centre is null when the session gives none.
        MeshSelectMode level = s.MeshSelectMode;
        return new
        {
            level = level.ToString().ToLowerInvariant(),
            selected = MeshSelection.Count(s.MeshSelected),
            faces = MeshSelection.Count(s.MeshSelectedFaces),
            vertices = MeshSelection.Count(s.MeshSelectedVertices),
            center = s.MeshSelectionCenter is { } c ? A(Game(c)) : null
        };
    }

    /// <summary>
    /// Builds the reply describing the mesh being edited: its source path, load state, counts,
    /// bounds in game space, per-part slot names, the edit operations and the current selection.
    /// </summary>
    private object Info(StudioSession s)
    {
        string id = s.MeshEditId;
        ScenePlacement placement = s.Document.TryGetObject(id);
        EditableMesh? edited = s.MeshEditResult;
        EditableSource? source = s.EditedSource(id);
        // Edit operations are only found for placements in the project's added set; otherwise the
        // list is empty.
        MeshEditDefinition? def = s.Document.Project.Changes.Added.TryGetValue(id, out AuthoredPlacement? a) ? a.MeshEdit : null;
        MeshReference? mesh = placement.Mesh;
        // Slots stay null when the placement has no mesh or the session has no index.
        IReadOnlyDictionary<string, string[]>? slots = mesh is null ? null : s.Index?.PartSlots(mesh.Hash);
        object? bounds = null;
        if (edited is not null)
        {
            Matrix4x4 model = placement.Transform.ViewMatrix;
            Bounds3 box = edited.Bounds;
            // Bits 0, 1 and 2 of i choose Min or Max for X, Y and Z. For example, i = 5 gives
            // (Max.X, Min.Y, Max.Z). Taking the component-wise min and max of the eight
            // transformed corners gives an axis-aligned box in game coordinates around the placed
            // mesh.
            Vector3[] corners = Enumerable.Range(0, 8).Select(i => Game(Vector3.Transform(new Vector3(
                (i & 1) == 0 ? box.Min.X : box.Max.X,
                (i & 2) == 0 ? box.Min.Y : box.Max.Y,
                (i & 4) == 0 ? box.Min.Z : box.Max.Z), model))).ToArray();
            bounds = new { min = A(corners.Aggregate(Vector3.Min)), max = A(corners.Aggregate(Vector3.Max)) };
        }
        // Each part maps every slot key to the entry at source.SurfaceParts[p.Chunk]. The value is
        // null when there is no source, the chunk is out of range, or that entry is negative or
        // past the end of the slot's array.
        return new
        {
            success = true,
            id, name = placement.Name,
            path = source?.Path ?? placement.Mesh?.Path,
            reference = s.MeshEditError(id),
            loading = s.MeshEditLoading(id),
            triangles = edited?.TriangleCount,
            vertices = edited?.VertexCount,
            bounds,
            parts = edited is { } me ? me.Parts.Select((p, i) => new
            {
                index = i, chunk = p.Chunk, triangles = p.TriangleCount, vertices = p.VertexCount,
                slots = slots is null
                    ? null
                    : slots.ToDictionary(x => x.Key, x => source is not null && p.Chunk < source.SurfaceParts.Length
                        && source.SurfaceParts[p.Chunk] is var u && u >= 0 && u < x.Value.Length ? x.Value[u] : null!)
            }).ToArray() : null,
            ops = def is null ? Array.Empty<string>() : MeshEdits.Ops(def).Select(o => o.Describe()).ToArray(),
            selection = SelectionJson(s)
        };
    }

    /// <summary>
    /// A missing "agent" returns the fallback, and an unknown word throws.
    /// </summary>
    private static NavAgent AgentOf(JsonElement c, NavAgent fallback) =>
        Str(c, "agent")?.ToLowerInvariant() is { } name ? name switch
        {
            "people" or "human" => NavAgent.Human,
            "vehicles" or "vehicle" => NavAgent.Vehicle,
            _ => throw new ArgumentException($"agent: people or vehicles, not {name}")
        } : fallback;

    /// <summary>
    /// "kind" is accepted as another word for the area zone kind.
    /// </summary>
    private static NavZoneKind ZoneKindOf(string kind) => kind.ToLowerInvariant() switch
    {
        "rebuild" => NavZoneKind.Rebuild,
        "block" => NavZoneKind.Block,
        "walkable" => NavZoneKind.Walkable,
        "area" or "kind" => NavZoneKind.Area,
        _ => throw new ArgumentException("kind: rebuild, block, walkable or area")
    };

    private static NavArea AreaOf(string area) => area.ToLowerInvariant() switch
    {
        "regular" => NavArea.Regular,
        "road" => NavArea.Road,
        "pavement" => NavArea.Pavement,
        "terrain" => NavArea.Terrain,
        "stairs" => NavArea.Stairs,
        "crouch" or "crouchable" => NavArea.Crouchable,
        "drones" => NavArea.Drones,
        _ => throw new ArgumentException("area: regular, road, pavement, terrain, stairs, crouch or drones")
    };

    private static NavAgents AgentsOf(string agents) => agents.ToLowerInvariant() switch
    {
        "both" or "all" => NavAgents.Both,
        "people" or "human" => NavAgents.Human,
        "vehicles" or "vehicle" => NavAgents.Vehicle,
        _ => throw new ArgumentException("agents: both, people or vehicles")
    };

    /// <summary>
    /// "area" is only reported for walkable and area zones. Any agents value other than Both or
    /// Vehicle is reported as "people".
    /// </summary>
    private static object ZoneJson(NavZone z) => new
    {
        id = z.Id, name = z.Name, kind = z.Kind.ToString().ToLowerInvariant(),
        position = A(z.Position), size = A(z.Size), yaw = R(z.Yaw),
        area = z.Kind is NavZoneKind.Walkable or NavZoneKind.Area ? z.Area.ToString().ToLowerInvariant() : null,
        agents = z.Agents == NavAgents.Both ? "both" : z.Agents == NavAgents.Vehicle ? "vehicles" : "people"
    };

    /// <summary>
    /// Only the arguments that are present replace fields on the record copy. An empty name is
    /// ignored. "area" is parsed and stored whatever the zone kind is.
    /// </summary>
    private static NavZone WithArguments(NavZone zone, JsonElement c)
    {
        if (Str(c, "kind") is { } kind) zone = zone with { Kind = ZoneKindOf(kind) };
        if (OptV3(c, "position") is { } p) zone = zone with { Position = p };
        if (OptV3(c, "size") is { } s) zone = zone with { Size = s };
        if (OptFloat(c, "yaw") is { } yaw) zone = zone with { Yaw = yaw };
        if (Str(c, "area") is { } area) zone = zone with { Area = AreaOf(area) };
        if (Str(c, "agents") is { } agents) zone = zone with { Agents = AgentsOf(agents) };
        if (Str(c, "name") is { Length: > 0 } name) zone = zone with { Name = name };
        return zone;
    }

    /// <summary>
    /// Summarises the first GroundCount polygons of a tile: their planar area, how many sides have
    /// a Neighbour value of 0, and how many polygons fall in each area. It adds a short hash of the
    /// written bytes and the lowest and highest vertex Z.
    /// </summary>
    private static object TileJson(NavTileKey key, NavTile tile, bool changed)
    {
        float area = 0; int edge = 0;
        SortedDictionary<string, int> areas = new(StringComparer.Ordinal);
        for (int i = 0; i < tile.GroundCount; i++)
        {
            NavPoly p = tile.Polys[i];
            Vector3 a = tile.Vertices[p.A], b = tile.Vertices[p.B], c = tile.Vertices[p.C];
            // This is the triangle area from the 2D cross product in X and Y. For (0,0), (2,0) and
            // (0,2), it gives |2·2 − 0·0| / 2 = 2.
            area += MathF.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2;
            string name = p.Area.ToString().ToLowerInvariant();
            areas[name] = areas.GetValueOrDefault(name) + 1;
            for (int e = 0; e < 3; e++) if (p.Neighbour(e) == 0) edge++;
        }
        // The hash is the first 16 hex characters, that is 8 bytes, of the SHA-256 of these bytes.
        // The Z range is null for a tile with no vertices.
        byte[] bytes = tile.Write();
        return new
        {
            tile = key.ToString(), coordinates = new[] { key.X, key.Y }, slot = key.Slot, changed,
            ground = tile.GroundCount, vertices = tile.Vertices.Length, links = tile.Links.Length,
            area = R(area), edges = edge, areas, bytes = bytes.Length,
            sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..16],
            minimum = tile.Vertices.Length == 0 ? (float?)null : R(tile.Vertices.Min(v => v.Z)),
            maximum = tile.Vertices.Length == 0 ? (float?)null : R(tile.Vertices.Max(v => v.Z))
        };
    }

    private static object NoteJson(ProjectNote note) => new
    {
        id = note.Id, n = note.Number, kind = note.Kind.ToString().ToLowerInvariant(), text = note.Text,
        points = note.Points.Select(p => new[] { p.X, p.Y, p.Z }).ToArray(),
        attached = note.ObjectIds.ToArray(), resolved = note.Resolved, reply = note.Reply
    };

    private static object Notes(StudioSession s, string op, JsonElement c)
    {
        switch (op)
        {
            case "api.notes.list":
            {
                // Resolved notes are included unless "include_resolved" is the literal JSON false.
                bool includeResolved = !c.TryGetProperty("include_resolved", out JsonElement i) || i.ValueKind != JsonValueKind.False;
                // Open notes come first, because false sorts before true, and then the notes are
                // ordered by number.
                object[] notes = s.Document.Notes.Values.Where(n => includeResolved || !n.Resolved)
                    .OrderBy(n => n.Resolved).ThenBy(n => n.Number).Select(NoteJson).ToArray();
                // "open" counts all unresolved notes, whatever filter was applied.
                return new { success = true, total = notes.Length, open = s.Document.Notes.Values.Count(n => !n.Resolved), notes };
            }
            case "api.notes.resolve":
            {
                string id = Str(c, "id") ?? throw new InvalidDataException("resolve_note needs the note id (for example n3).");
                string reply = Str(c, "reply") ?? throw new InvalidDataException("resolve_note needs a reply for the user.");
                s.Document.ResolveNote(id, reply);
                return new { success = true, note = NoteJson(s.Document.Notes[id]) };
            }
            case "api.notes.add":
            {
                // The kind defaults to "point" and is parsed case-insensitively. An unknown name
                // makes Enum.Parse throw.
                NoteKind k = Enum.Parse<NoteKind>(Str(c, "kind") ?? "point", true);
                string text = Str(c, "text") ?? throw new InvalidDataException("A note needs a text.");
                // "points" is required, and each point must have three numbers. They are stored as
                // given, with no coordinate conversion.
                Vector3[] pts = c.GetProperty("points").EnumerateArray().Select(p => new Vector3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle())).ToArray();
                ProjectNote n = s.Document.AddNote(k, text, pts, null);
                return new { success = true, note = NoteJson(n) };
            }
            default:
                throw new InvalidDataException($"Unknown notes operation {op}.");
        }
    }

    /// <summary>
    /// Kilobytes use integer division, so 1536 bytes reports 1.
    /// </summary>
    private static object SoundInfo(StudioSession s, CustomSoundInfo info) => new
    {
        info.Id, info.Name, info.File, info.SourceFile, duration = info.Duration, sample_rate = info.SampleRate, channels = info.Channels,
        kilobytes = info.Bytes / 1024, info.Converted, info.Warnings, published = info.PublishedPath, uses = s.CustomSoundUses(info.Id)
    };
}
