/*
 * Applies the project edits for navigation zones and tiles, notes, materials, mesh edits, the
 * outliner and traffic. Each edit checks its input, builds a new immutable project through With or
 * WithAdded over Project.Changes, and hands it to Commit under a name, so one call makes one
 * commit. When a check throws, nothing is committed. The dictionaries at the top read the current
 * Project, so they show the latest commit. Material assignment and mesh editing first pass the
 * object through Adopt, and the object record it returns is what WithAdded stores.
 */
using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Core.Navigation;

namespace LANVORIO.Core;

/// <summary>Edits of the project's navigation, notes, materials, mesh edits, outliner and traffic.</summary>
public sealed partial class EditorDocument
{
    public ImmutableDictionary<string, ElevatorDefinition> Elevators => Project.Changes.Elevators;
    public ImmutableDictionary<string, NavZone> NavZones => Project.Changes.NavZones;
    public ImmutableDictionary<string, NavTileData> NavTiles => Project.Changes.NavTiles;
    public ImmutableDictionary<string, ProjectNote> Notes => Project.Changes.Notes;
    public ImmutableDictionary<string, ProjectMaterial> Materials => Project.Changes.Materials;

    /// <summary>
    /// Index 0 is the one zone's id, since AddNavZones returns the ids in input order.
    /// </summary>
    public string AddNavZone(NavZone zone, string name) => AddNavZones([zone], name)[0];

    public IReadOnlyList<string> AddNavZones(IEnumerable<NavZone> zones, string name)
    {
        // Every zone is validated before the lookup, so an invalid zone throws before the
        // duplicate check.
        var valid = zones.Select(z => z.Validated()).ToArray();
        // The first zone whose id is already stored stops the whole batch, so no zone of the batch
        // is added.
        if (valid.FirstOrDefault(z => NavZones.ContainsKey(z.Id)) is { } known) throw new InvalidOperationException("The zone already exists: " + known.Id);
        var ids = valid.Select(z => z.Id).ToArray();
        // One commit for the whole batch, under the caller's name.
        Commit(Filed(With(Project, c => c with { NavZones = c.NavZones.AddRange(valid.Select(z => KeyValuePair.Create(z.Id, z))) }), ids), name);
        return ids;
    }

    public void UpdateNavZone(NavZone zone, string name)
    {
        if (!NavZones.ContainsKey(zone.Id)) throw new InvalidOperationException("Unknown navigation zone: " + zone.Id);
        var valid = zone.Validated();
        Commit(With(Project, c => c with { NavZones = c.NavZones.SetItem(valid.Id, valid) }), name);
    }

    /// <summary>
    /// Ids that are not stored are ignored, and the commit happens even when none of them existed.
    /// </summary>
    public void RemoveNavZones(IEnumerable<string> ids, string name) =>
        Commit(With(Project, c => c with { NavZones = c.NavZones.RemoveRange(ids) }), name);

    /// <summary>Stores baked navigation tiles by key; a null tile gives the game's own back.</summary>
    public void SetNavTiles(IReadOnlyDictionary<string, NavTileData?> tiles)
    {
        var next = NavTiles;
        // A null tile removes its key and any other tile replaces it. For example, {a: tile, b:
        // null} stores a and drops b.
        foreach (var (key, tile) in tiles) next = tile is null ? next.Remove(key) : next.SetItem(key, tile);
        // Removing a missing key or setting an equal value leaves the same dictionary instance, so
        // a batch that changes nothing makes no commit.
        if (!ReferenceEquals(next, NavTiles)) Commit(With(Project, c => c with { NavTiles = next }), "Navigation");
    }

    public ProjectNote AddNote(NoteKind kind, string text, IEnumerable<Vector3> points, IEnumerable<string>? objectIds)
    {
        // The id comes from NextId over the existing keys. The note is built before it is checked,
        // so a refused note commits nothing.
        var note = ProjectNote.Create(ProjectNote.NextId(Notes.Keys), kind, text, points, objectIds);
        if (note.Text.Length == 0) throw new InvalidDataException("A note needs a text.");
        // Adding the three axes tests them at once: any NaN or infinity makes the sum non-finite,
        // so (1, NaN, 0) is refused.
        if (note.Points.Any(p => !float.IsFinite(p.X + p.Y + p.Z))) throw new InvalidDataException("A note's points must be finite.");
        Commit(With(Project, c => c with { Notes = c.Notes.Add(note.Id, note) }), "Add note");
        return note;
    }

    public void RemoveNote(string id)
    {
        // Removing an unknown id makes no commit.
        if (Notes.ContainsKey(id)) Commit(With(Project, c => c with { Notes = c.Notes.Remove(id) }), "Delete note");
    }

    public void ResolveNote(string id, string reply)
    {
        if (!Notes.TryGetValue(id, out var note)) throw new InvalidOperationException("Unknown note: " + id);
        // The reply is trimmed before it is stored, and resolving an already resolved note
        // overwrites its reply.
        Commit(With(Project, c => c with { Notes = c.Notes.SetItem(id, note with { Resolved = true, Reply = reply.Trim() }) }), "Resolve note");
    }

    /// <summary>The material as given, once it passes its checks: callers find it again by equality.</summary>
    private static ProjectMaterial ValidMaterial(ProjectMaterial material)
    {
        if (string.IsNullOrWhiteSpace(material.Id) || string.IsNullOrWhiteSpace(material.Name))
            throw new InvalidDataException("A material needs an id and a name.");
        // Throws for an invalid definition. Its result is discarded, so the material is stored
        // exactly as given.
        MaterialDefinitions.Validated(material.Material);
        return material;
    }

    /// <summary>Adds or replaces project materials.</summary>
    public void SetMaterials(IEnumerable<ProjectMaterial> materials, string name) =>
        Commit(With(Project, c => c with { Materials = c.Materials.SetItems(materials.Select(ValidMaterial).Select(m => KeyValuePair.Create(m.Id, m))) }), name);

    public void UpdateMaterial(ProjectMaterial material)
    {
        // Unlike SetMaterials, this refuses an id that is not stored yet.
        if (!Materials.ContainsKey(material.Id)) throw new InvalidOperationException("Unknown material: " + material.Id);
        SetMaterials([material], "Edit material " + material.Name);
    }

    /// <summary>Deletes a material; the slots wearing it wear their mesh's material again.</summary>
    public void RemoveMaterial(string id)
    {
        if (!Materials.TryGetValue(id, out var material)) throw new InvalidOperationException("Unknown material: " + id);
        // Starts from the project without the material, then strips the material's slots from
        // every added object wearing it, all in one commit.
        var project = With(Project, c => c with { Materials = c.Materials.Remove(id) });
        foreach (var wearing in ObjectsWearing(id))
        {
            // Read from the current Project rather than the project being built. Each wearing
            // object is visited once, so no strip overwrites another.
            var added = Project.Changes.Added[wearing];
            // Slots wearing other materials keep them.
            project = WithAdded(project, added with { Materials = [.. added.Materials.Where(m => m.Material != id)] });
        }
        Commit(project, "Delete material " + material.Name);
    }

    /// <summary>
    /// Objects whose Materials array is default are passed over, since enumerating a default
    /// ImmutableArray throws.
    /// </summary>
    public IEnumerable<string> ObjectsWearing(string materialId) =>
        Project.Changes.Added.Values.Where(a => !a.Materials.IsDefault && a.Materials.Any(m => m.Material == materialId)).Select(a => a.Id);

    /// <summary>Whether an object's slots can wear project materials: an added mesh, or a game mesh that
    /// can become a project copy. <paramref name="reason"/> says why not.</summary>
    public bool CanWearMaterials(string id, out string reason)
    {
        var scene = TryGetObject(id);
        // Cases are tried in order, so a deleted object reports its removal before any edit
        // diagnostic. An empty reason means the object can wear materials.
        reason = scene switch
        {
            null => "Unknown object.",
            { Deleted: true } => $"{scene.Name} was removed.",
            { CanEdit: false } => scene.Diagnostic.Length > 0 ? scene.Diagnostic : $"{scene.Name} cannot be edited.",
            { Added: not null } => "",
            _ when Copyable(scene) => "",
            _ => $"{scene.Name} is not a mesh of its own: only meshes wear materials.",
        };
        return reason.Length == 0;
    }

    /// <summary>Puts a material on the given slots of each object (null takes them back to the mesh's
    /// own), adding <paramref name="add"/> first. Game meshes become project copies. Returns the ids
    /// of the objects that wear it, in order.</summary>
    public IReadOnlyList<string> AssignMaterial(IEnumerable<string> ids, IReadOnlyList<string> slots, string? materialId,
        IReadOnlyList<ProjectMaterial>? add)
    {
        // Materials in add are validated and put into the project being built, so materialId may
        // name one of them.
        var project = add is null ? Project
            : With(Project, c => c with { Materials = c.Materials.SetItems(add.Select(ValidMaterial).Select(m => KeyValuePair.Create(m.Id, m))) });
        if (materialId is not null && !project.Changes.Materials.ContainsKey(materialId))
            throw new InvalidOperationException("Unknown material: " + materialId);
        var result = new List<string>();
        // Repeated ids are handled once, and result keeps the order in which each id first
        // appears.
        foreach (var id in ids.Distinct(StringComparer.Ordinal))
        {
            // Any object that cannot wear materials aborts the whole call before the commit,
            // including the materials from add.
            if (!CanWearMaterials(id, out var reason)) throw new InvalidOperationException(reason);
            (project, var copy) = Adopt(project, GetObject(id));
            // Entries for the named slots are dropped first, so each slot wears one material. For
            // example, slots [a, c] over {a: M1, b: M2} with C give {b: M2, a: C, c: C}, and with
            // null they give {b: M2}.
            var kept = copy.Materials.IsDefault ? [] : copy.Materials.Where(m => !slots.Contains(m.Slot));
            var worn = materialId is null ? kept : kept.Concat(slots.Select(s => new SlotMaterial(s, materialId)));
            project = WithAdded(project, copy with { Materials = [.. worn] });
            // The id recorded is the one of the object Adopt returned.
            result.Add(copy.Id);
        }
        Commit(project, materialId is null ? "Clear material" : "Assign material");
        return result;
    }

    /// <summary>Starts editing an object's mesh; a game mesh becomes a project copy. Returns the id of
    /// the object whose mesh is edited.</summary>
    public string BeginMeshEdit(string id)
    {
        var (project, copy) = Adopt(Project, Editable(id));
        // Returns without a commit only when an edit already exists and Adopt left the project
        // unchanged, so a repeated call is a no-op.
        if (copy.MeshEdit is not null && ReferenceEquals(project, Project)) return copy.Id;
        // A new edit gets a fresh Guid in 32 hex digits as its id, and starts from the object's
        // name and current mesh.
        var edit = copy.MeshEdit ?? new MeshEditDefinition(Guid.NewGuid().ToString("N"), copy.Name, copy.Mesh);
        Commit(WithAdded(project, copy with { MeshEdit = edit }), "Edit mesh");
        return copy.Id;
    }

    /// <summary>Adds operations to an object's mesh edit.</summary>
    public void EditMesh(string id, IEnumerable<MeshEditOp> ops, string? name)
    {
        // Only added objects whose mesh edit has been started accept operations.
        if (Project.Changes.Added.GetValueOrDefault(id) is not { MeshEdit: { } edit } added)
            throw new InvalidOperationException("Edit a mesh first.");
        // A default Ops array is replaced rather than appended to. SetMeshEdit then validates the
        // whole edit again.
        SetMeshEdit(id, edit with { Ops = edit.Ops.IsDefault ? [.. ops] : edit.Ops.AddRange(ops) }, name ?? "Edit mesh");
    }

    /// <summary>Replaces an added object's mesh edit (null for none).</summary>
    public void SetMeshEdit(string id, MeshEditDefinition? edit, string name)
    {
        if (Project.Changes.Added.GetValueOrDefault(id) is not { } added) throw new InvalidOperationException("Unknown object: " + id);
        // Checked against the object's own mesh; a null edit clears it without checks.
        if (edit is not null) MeshEdits.Validate(edit, added.Mesh);
        Commit(WithAdded(Project, added with { MeshEdit = edit }), name);
    }

    public void UpdateOutliner(Func<ProjectOutliner, ProjectOutliner> change, string name)
    {
        // The changed outliner is validated first, and the commit is skipped only when change
        // returns the very same instance.
        var next = change(Project.Changes.Outliner).Validated();
        if (!ReferenceEquals(next, Project.Changes.Outliner)) Commit(With(Project, c => c with { Outliner = next }), name);
    }

    /// <summary>Stores edited or created lanes and drops the edits of <paramref name="removed"/>.</summary>
    public void UpdateTraffic(IEnumerable<TrafficLaneEdit> edits, IEnumerable<string> removed, string name)
    {
        var traffic = Project.Changes.Traffic;
        foreach (var edit in edits)
        {
            // The first invalid key or state throws, with nothing committed.
            if (!TrafficKeys.IsValid(edit.Key)) throw new InvalidDataException("Invalid traffic lane: " + edit.Key);
            traffic = traffic.SetItem(edit.Key, edit with { State = edit.State.Validated() });
        }
        // Removal runs after the edits, so a key that is both edited and removed ends up removed.
        traffic = traffic.RemoveRange(removed);
        Commit(With(Project, c => c with { Traffic = traffic }), name);
    }
}
