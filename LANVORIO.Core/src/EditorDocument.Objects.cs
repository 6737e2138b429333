using System.Collections.Immutable;

namespace LANVORIO.Core;

/// <summary>Edits of the scene's objects: each public edit is one undoable step.</summary>
public sealed partial class EditorDocument
{
    private static ProjectData With(ProjectData project, Func<ChangeSet, ChangeSet> change) =>
        project with { Changes = change(project.Changes) };

    private static ProjectData WithAdded(ProjectData project, AuthoredPlacement added) =>
        With(project, c => c with { Added = c.Added.SetItem(added.Id, added) });

    /// <summary>The object, when it exists, is not removed and may be edited (a bent or cable mesh may
    /// still be deleted).</summary>
    private ScenePlacement Editable(string id, bool deleting = false)
    {
        var scene = TryGetObject(id) ?? throw new InvalidOperationException("Unknown object: " + id);
        if (scene.Deleted) throw new InvalidOperationException($"{scene.Name} was removed.");
        if (!scene.CanEdit && !(deleting && !scene.SourceMismatch && scene.Original is { } o && ExportPreparation.IsBended(o.Source.NodeType)))
            throw new InvalidOperationException(scene.Diagnostic.Length > 0 ? scene.Diagnostic : $"{scene.Name} cannot be edited.");
        return scene;
    }

    /// <summary>The project with one game node's edit changed; its sector becomes a source of the project.</summary>
    private static ProjectData EditGame(ProjectData project, SourcePlacement source, Func<PlacementEdit, PlacementEdit> change)
    {
        var edit = project.Changes.Modified.GetValueOrDefault(source.Id) is { } known && known.Source == source.Source
            ? known : new PlacementEdit(source.Source);
        return With(project with { Sources = project.Sources.SetItem(source.Source.Sector.Hash, source.Source.Sector) },
            c => c with { Modified = c.Modified.SetItem(source.Id, change(edit)) });
    }

    /// <summary>New objects go to the folder of <paramref name="like"/>, or else to the default folder.</summary>
    private ProjectData Filed(ProjectData project, IEnumerable<string> ids, string? like = null)
    {
        var outliner = project.Changes.Outliner;
        var folder = like is null ? null : outliner.FolderOf(like);
        folder ??= DefaultFolder is { } f && outliner.Folders.ContainsKey(f) ? f : null;
        return folder is null ? project : With(project, c => c with { Outliner = outliner.MoveObjects(ids, folder) });
    }

    /// <summary>A game mesh that can become a project copy of its node: one mesh, no instances or parts.</summary>
    private static bool Copyable(ScenePlacement scene) =>
        scene is { Element: null, AuthoredCollision: null, IsCollision: false, Original: { Mesh: not null } source }
        && source.Element is null && source.InstanceOffsets.IsDefaultOrEmpty && source.EntityParts.IsDefaultOrEmpty;

    /// <summary>An added object as it is, or a game mesh turned into a project copy that replaces its
    /// node (the node is deleted, so undo restores it).</summary>
    private (ProjectData Project, AuthoredPlacement Copy) Adopt(ProjectData project, ScenePlacement scene)
    {
        if (scene.Added is { } added) return (project, project.Changes.Added.GetValueOrDefault(added.Id) ?? added);
        if (!Copyable(scene)) throw new InvalidOperationException($"{scene.Name} is not a mesh of its own.");
        var source = scene.Original!;
        var copy = new AuthoredPlacement(NewObjectId(), source.Name, source.Mesh!, scene.Transform)
        {
            Template = source.Source,
            Replaces = [source.Id],
            Occluder = source.Occluder,
        };
        project = WithAdded(EditGame(project, source, e => e with { Deleted = true }), copy);
        return (Filed(project, [copy.Id], source.Id), copy);
    }

    private static ProjectData Delete(ProjectData project, ScenePlacement scene) => scene switch
    {
        { Added: { } a } => With(project, c => c with { Added = c.Added.Remove(a.Id) }),
        { Element: { } e } => With(project, c => c with { Elements = c.Elements.Remove(e.Id) }),
        { AuthoredCollision: { } k } => With(project, c => c with { Collisions = c.Collisions.Remove(k.Id) }),
        _ => EditGame(project, scene.Original!, e => e with { Deleted = true }),
    };

    /// <summary>Places a mesh; returns the new object's id.</summary>
    public string Add(MeshReference mesh, PlacementTransform transform, string? name)
    {
        if (mesh.Hash == 0) throw new InvalidDataException("An added object needs a mesh.");
        var added = new AuthoredPlacement(NewObjectId(),
            string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(mesh.Path.Replace('\\', '/')) : name.Trim(),
            mesh, transform.Validated());
        Commit(Filed(WithAdded(Project, added), [added.Id]), "Add " + added.Name);
        return added.Id;
    }

    /// <summary>Moves an object just added as part of the step that added it (no step of its own).
    /// False when the document is read-only, or the object is no longer an added one or already
    /// stands there.</summary>
    public bool AmendAdded(string id, PlacementTransform transform)
    {
        var t = transform.Validated();
        if (ReadOnly || Project.Changes.Added.GetValueOrDefault(id) is not { } added || added.Transform == t) return false;
        var next = WithAdded(Project, added with { Transform = t });
        if (_undo.Count == 0 || !ReferenceEquals(_undo[^1].After, Project))
        {
            Commit(next, "Move " + added.Name);
            return true;
        }
        _undo[^1] = _undo[^1] with { After = next };
        Move(next, _undo[^1].Name);
        return true;
    }

    public void TransformMany(IReadOnlyDictionary<string, PlacementTransform> transforms) =>
        Commit(Transformed(Project, transforms), transforms.Count == 1 ? "Move" : $"Move {transforms.Count} objects");

    /// <summary>The project with the objects moved, each where its kind keeps its transform.</summary>
    private ProjectData Transformed(ProjectData project, IReadOnlyDictionary<string, PlacementTransform> transforms)
    {
        foreach (var (id, given) in transforms)
        {
            var t = given.Validated();
            var scene = Editable(id);
            project = scene switch
            {
                { Added: { } a } => WithAdded(project, a with { Transform = t }),
                { Element: { } e } => With(project, c => c with { Elements = c.Elements.SetItem(id, (e with { Transform = t }).Validated()) }),
                { AuthoredCollision: { } k } => With(project, c => c with { Collisions = c.Collisions.SetItem(id, k with { Transform = t }) }),
                { Original: { } source } => EditGame(project, source, e => e with { Transform = t }),
                _ => project,
            };
            // The collisions attached to the object keep their place on it, unless the same change places them too.
            foreach (var attached in AttachedCollisions(id).Where(k => !transforms.ContainsKey(k)))
                project = With(project, c => c with { Collisions = c.Collisions.SetItem(attached,
                    c.Collisions[attached] with { Transform = t.Apply(scene.Transform.Local(c.Collisions[attached].Transform)) }) });
        }
        return project;
    }

    public void DeleteMany(IEnumerable<string> ids)
    {
        var project = Project;
        var count = 0;
        foreach (var id in ids.Distinct(StringComparer.Ordinal))
        {
            project = Delete(project, Editable(id, deleting: true));
            count++;
        }
        Commit(project, count == 1 ? "Delete" : $"Delete {count} objects");
    }

    public void RemoveObject(string id)
    {
        var scene = Editable(id, deleting: true);
        Commit(Delete(Project, scene), "Remove " + scene.Name);
    }

    /// <summary>Copies objects in place; returns the copies' ids in order.</summary>
    public IReadOnlyList<string> DuplicateMany(IEnumerable<string> ids)
    {
        var project = Project;
        var created = new List<string>();
        foreach (var id in ids.Distinct(StringComparer.Ordinal))
        {
            var scene = Editable(id);
            string copy;
            switch (scene)
            {
                case { Added: { } a }:
                    copy = NewObjectId();
                    project = WithAdded(project, a with { Id = copy, Replaces = [] });
                    break;
                case { Element: { } e }:
                    copy = AuthoredElement.NewId();
                    project = With(project, c => c with { Elements = c.Elements.Add(copy, e with { Id = copy, Replaces = [] }) });
                    break;
                case { AuthoredCollision: { } k }:
                    copy = AuthoredCollision.NewId();
                    project = With(project, c => c with { Collisions = c.Collisions.Add(copy, k with { Id = copy, Replaces = [] }) });
                    break;
                case { Original: { Element: { } properties } source }:
                    var element = new AuthoredElement(AuthoredElement.NewId(), source.Name, properties, scene.Transform) { Template = source.Source }.Validated();
                    copy = element.Id;
                    project = With(project, c => c with { Elements = c.Elements.Add(copy, element) });
                    break;
                case { Original: { Mesh: { } mesh } source } when Copyable(scene):
                    copy = NewObjectId();
                    project = WithAdded(project, new AuthoredPlacement(copy, source.Name, mesh, scene.Transform) { Template = source.Source, Occluder = source.Occluder });
                    break;
                default:
                    throw new InvalidOperationException($"{scene.Name} cannot be copied.");
            }
            project = Filed(project, [copy], id);
            created.Add(copy);
        }
        Commit(project, created.Count == 1 ? "Duplicate" : $"Duplicate {created.Count} objects");
        return created;
    }

    /// <summary>Renames an added object, element, collision, road, elevator, lane or zone; a game object
    /// gets the name as its outliner label.</summary>
    public void RenameObject(string id, string name)
    {
        name = name?.Trim() ?? "";
        if (name.Length == 0) throw new InvalidDataException("A name cannot be empty.");
        var c = Project.Changes;
        var next =
            c.Added.TryGetValue(id, out var added) ? c with { Added = c.Added.SetItem(id, added with { Name = name }) }
            : c.Elements.TryGetValue(id, out var element) ? c with { Elements = c.Elements.SetItem(id, (element with { Name = name }).Validated()) }
            : c.Collisions.TryGetValue(id, out var collision) ? c with { Collisions = c.Collisions.SetItem(id, collision with { Name = name }) }
            : c.Roads.TryGetValue(id, out var road) ? c with { Roads = c.Roads.SetItem(id, road with { Name = name }) }
            : c.Elevators.TryGetValue(id, out var elevator) ? c with { Elevators = c.Elevators.SetItem(id, (elevator with { Name = name }).Validated()) }
            : c.Traffic.TryGetValue(id, out var lane) ? c with { Traffic = c.Traffic.SetItem(id, lane with { Name = name }) }
            : c.NavZones.TryGetValue(id, out var zone) ? c with { NavZones = c.NavZones.SetItem(id, (zone with { Name = name }).Validated()) }
            : PlacementOf(id) is not null ? c with { Outliner = c.Outliner.Update([id], e => e with { Label = name }) }
            : throw new InvalidOperationException("Unknown object: " + id);
        Commit(Project with { Changes = next }, "Rename " + name);
    }

    /// <summary>Renames the project.</summary>
    public void Rename(string name)
    {
        name = name?.Trim() ?? "";
        if (name.Length == 0) throw new InvalidDataException("A project needs a name.");
        if (name != Project.Name) Commit(Project with { Name = name }, "Rename project");
    }

    /// <summary>Sets an added object's streaming distance (see <see cref="ValidStreamingDistance"/>);
    /// false when the id is no added object or nothing changed.</summary>
    public bool SetStreamingDistance(string id, float? distance)
    {
        var d = ValidStreamingDistance(distance);
        if (Project.Changes.Added.GetValueOrDefault(id) is not { } added || added.StreamingDistance == d) return false;
        Commit(WithAdded(Project, added with { StreamingDistance = d }), "Streaming distance");
        return true;
    }

    /// <summary>Sets a mesh's occluder settings (null for none); a game mesh becomes a project copy.
    /// Returns the id of the object that carries them.</summary>
    public string SetOccluder(string id, MeshOccluder? occluder)
    {
        var valid = occluder?.Validated();
        var (project, copy) = Adopt(Project, Editable(id));
        Commit(WithAdded(project, copy with { Occluder = valid }), "Mesh occlusion");
        return copy.Id;
    }

    /// <summary>Places an element; returns its id.</summary>
    public string AddElement(AuthoredElement element)
    {
        var valid = element.Validated();
        if (Project.Changes.Elements.ContainsKey(valid.Id)) throw new InvalidOperationException("The element already exists: " + valid.Id);
        Commit(Filed(With(Project, c => c with { Elements = c.Elements.Add(valid.Id, valid) }), [valid.Id]), "Add " + valid.Name);
        return valid.Id;
    }

    public void UpdateElement(AuthoredElement element, string name)
    {
        if (!Project.Changes.Elements.ContainsKey(element.Id)) throw new InvalidOperationException("Unknown element: " + element.Id);
        var valid = element.Validated();
        Commit(With(Project, c => c with { Elements = c.Elements.SetItem(valid.Id, valid) }), name);
    }

    /// <summary>A game element replaced by a project element (a copy of its node); returns the new id.</summary>
    public string ReplaceGame(SourcePlacement original, AuthoredElement element)
    {
        var scene = Editable(original.Id);
        var valid = (element with { Template = element.Template ?? original.Source, Replaces = [original.Id] }).Validated();
        var project = EditGame(Project, scene.Original!, e => e with { Deleted = true });
        project = With(project, c => c with { Elements = c.Elements.Add(valid.Id, valid) });
        Commit(Filed(project, [valid.Id], original.Id), "Edit " + valid.Name);
        return valid.Id;
    }

    /// <summary>A game node replaced by project elements; returns their ids.</summary>
    public IReadOnlyList<string> ReplaceWithElements(string id, IEnumerable<AuthoredElement> elements)
    {
        var scene = Editable(id);
        if (scene.Original is not { } source) throw new InvalidOperationException($"{scene.Name} is not a game node.");
        var valid = elements.Select(e => (e with { Replaces = [id] }).Validated()).ToArray();
        var project = EditGame(Project, source, e => e with { Deleted = true });
        project = With(project, c => c with { Elements = c.Elements.AddRange(valid.Select(e => KeyValuePair.Create(e.Id, e))) });
        var ids = valid.Select(e => e.Id).ToArray();
        Commit(Filed(project, ids, id), "Replace " + scene.Name);
        return ids;
    }

    public string AddElevator(ElevatorDefinition elevator)
    {
        var valid = elevator.Validated();
        if (Project.Changes.Elevators.ContainsKey(valid.Id)) throw new InvalidOperationException("The elevator already exists: " + valid.Id);
        Commit(Filed(With(Project, c => c with { Elevators = c.Elevators.Add(valid.Id, valid) }), [valid.Id]), "Add " + valid.Name);
        return valid.Id;
    }

    public void UpdateElevator(ElevatorDefinition elevator, string name)
    {
        if (!Project.Changes.Elevators.ContainsKey(elevator.Id)) throw new InvalidOperationException("Unknown elevator: " + elevator.Id);
        var valid = elevator.Validated();
        Commit(With(Project, c => c with { Elevators = c.Elevators.SetItem(valid.Id, valid) }), name);
    }

    public void DeleteElevator(string id)
    {
        if (!Project.Changes.Elevators.TryGetValue(id, out var elevator)) throw new InvalidOperationException("Unknown elevator: " + id);
        Commit(With(Project, c => c with { Elevators = c.Elevators.Remove(id) }), "Delete " + elevator.Name);
    }

    /// <summary>A project element (a placed cabin) replaced by a working elevator; returns its id.</summary>
    public string ReplaceElementWithElevator(string elementId, ElevatorDefinition elevator)
    {
        if (!Project.Changes.Elements.ContainsKey(elementId)) throw new InvalidOperationException("Unknown element: " + elementId);
        var valid = elevator.Validated();
        var project = With(Project, c => c with { Elements = c.Elements.Remove(elementId), Elevators = c.Elevators.Add(valid.Id, valid) });
        Commit(Filed(project, [valid.Id], elementId), "Make elevator");
        return valid.Id;
    }

    public string AddRoad(RoadDefinition road)
    {
        var valid = road.Validated();
        if (Project.Changes.Roads.ContainsKey(valid.Id)) throw new InvalidOperationException("The road already exists: " + valid.Id);
        Commit(Filed(With(Project, c => c with { Roads = c.Roads.Add(valid.Id, valid) }), [valid.Id]), "Add " + valid.Name);
        return valid.Id;
    }

    /// <summary>A project road replaced by its edited definition, as one undo step.</summary>
    public void UpdateRoad(RoadDefinition road, string name)
    {
        var valid = road.Validated();
        if (!Project.Changes.Roads.ContainsKey(valid.Id)) throw new InvalidOperationException("Unknown road: " + valid.Id);
        Commit(With(Project, c => c with { Roads = c.Roads.SetItem(valid.Id, valid) }), name);
    }

    public void DeleteRoad(string id)
    {
        if (!Project.Changes.Roads.TryGetValue(id, out var road)) throw new InvalidOperationException("Unknown road: " + id);
        Commit(With(Project, c => c with { Roads = c.Roads.Remove(id) }), "Delete " + road.Name);
    }

    /// <summary>Game road pieces replaced by one project road that lists them; returns the road's id.</summary>
    public string ReplaceWithRoad(IEnumerable<string> ids, RoadDefinition road)
    {
        var pieces = ids.Distinct(StringComparer.Ordinal).ToArray();
        var valid = (road with { Replaces = [.. pieces] }).Validated();
        var project = Project;
        foreach (var id in pieces) project = Delete(project, Editable(id, deleting: true));
        project = With(project, c => c with { Roads = c.Roads.Add(valid.Id, valid) });
        Commit(Filed(project, [valid.Id], pieces.FirstOrDefault()), "Road from " + pieces.Length + " pieces");
        return valid.Id;
    }

    public string AddCollision(AuthoredCollision collision, string name)
    {
        var valid = collision.Validated();
        if (Project.Changes.Collisions.ContainsKey(valid.Id)) throw new InvalidOperationException("The collision already exists: " + valid.Id);
        Commit(Filed(With(Project, c => c with { Collisions = c.Collisions.Add(valid.Id, valid) }), [valid.Id], valid.AttachedTo), name);
        return valid.Id;
    }

    /// <summary>A project collision replaced by its edited version, as one undo step.</summary>
    public void UpdateCollision(AuthoredCollision collision, string name)
    {
        if (!Project.Changes.Collisions.ContainsKey(collision.Id)) throw new InvalidOperationException("Unknown collision: " + collision.Id);
        var valid = collision.Validated();
        Commit(With(Project, c => c with { Collisions = c.Collisions.SetItem(valid.Id, valid) }), name);
    }

    /// <summary>Turns one shape of a game collision actor off or back on (the exported mod leaves the
    /// disabled ones out).</summary>
    public void SetShapeEnabled(string id, int index, bool enabled)
    {
        var (scene, source) = GameCollision(id);
        if (index < 0 || index >= scene.CollisionShapes.Length) throw new InvalidOperationException($"{scene.Name} has no shape {index}.");
        Commit(EditGame(Project, source, e =>
        {
            var off = e.DisabledShapes.IsDefault ? [] : e.DisabledShapes;
            return e with { DisabledShapes = enabled ? off.Remove(index) : off.Contains(index) ? off : off.Add(index).Sort() };
        }), enabled ? "Enable collision shape" : "Disable collision shape");
    }

    /// <summary>A game collision actor replaced by a project collision (its node is deleted, so undo
    /// restores it); returns the new id.</summary>
    public string ReplaceWithCollision(string id, AuthoredCollision collision)
    {
        var (_, source) = GameCollision(id);
        var valid = (collision with { Replaces = [id] }).Validated();
        var project = EditGame(Project, source, e => e with { Deleted = true });
        project = With(project, c => c with { Collisions = c.Collisions.Add(valid.Id, valid) });
        Commit(Filed(project, [valid.Id], id), "Make collision editable");
        return valid.Id;
    }

    /// <summary>A game collision actor that is still there: it has no mesh, so it is never editable as an
    /// object, yet its shapes can be switched off and it can be replaced.</summary>
    private (ScenePlacement Scene, SourcePlacement Source) GameCollision(string id)
    {
        var scene = TryGetObject(id) ?? throw new InvalidOperationException("Unknown object: " + id);
        if (scene.Deleted) throw new InvalidOperationException($"{scene.Name} was removed.");
        if (scene.SourceMismatch) throw new InvalidOperationException(scene.Diagnostic);
        return scene.Original is { IsCollisionActor: true } source ? (scene, source)
            : throw new InvalidOperationException($"{scene.Name} is not a game collision: edit a project collision's shapes instead.");
    }

    /// <summary>Adds placements, elements and collisions, the project materials they wear (those the
    /// project lacks) and edits of game nodes, all as one step; <paramref name="outliner"/> then files
    /// them. Returns the new objects' ids in order.</summary>
    public IReadOnlyList<string> AddMany(IEnumerable<AuthoredPlacement> added, IEnumerable<AuthoredElement> elements,
        IEnumerable<AuthoredCollision> collisions, string name, IEnumerable<ProjectMaterial>? materials = null,
        IEnumerable<PlacementEdit>? edits = null, Func<ProjectOutliner, ProjectOutliner>? outliner = null)
    {
        var placements = added.Select(a => a.Mesh is null || a.Mesh.Hash == 0
            ? throw new InvalidDataException($"{a.Name}: an added object needs a mesh.") : a with { Transform = a.Transform.Validated() }).ToArray();
        var valid = elements.Select(e => e.Validated()).ToArray();
        var shapes = collisions.Select(k => k.Validated()).ToArray();
        string[] ids = [.. placements.Select(p => p.Id), .. valid.Select(e => e.Id), .. shapes.Select(k => k.Id)];
        var known = Project.Changes;
        var used = new HashSet<string>(StringComparer.Ordinal);
        if (ids.FirstOrDefault(id => !used.Add(id) || known.Added.ContainsKey(id) || known.Elements.ContainsKey(id) || known.Collisions.ContainsKey(id)) is { } taken)
            throw new InvalidOperationException("The object already exists: " + taken);
        var project = With(Project, c => c with
        {
            Added = c.Added.AddRange(placements.Select(p => KeyValuePair.Create(p.Id, p))),
            Elements = c.Elements.AddRange(valid.Select(e => KeyValuePair.Create(e.Id, e))),
            Collisions = c.Collisions.AddRange(shapes.Select(k => KeyValuePair.Create(k.Id, k))),
            Materials = c.Materials.AddRange((materials ?? []).Where(m => !c.Materials.ContainsKey(m.Id)).Select(ValidMaterial)
                .DistinctBy(m => m.Id).Select(m => KeyValuePair.Create(m.Id, m))),
        });
        foreach (var edit in edits ?? [])
        {
            var transform = edit.Transform?.Validated();
            project = project with
            {
                Sources = project.Sources.SetItem(edit.Source.Sector.Hash, edit.Source.Sector),
                Changes = project.Changes with { Modified = project.Changes.Modified.SetItem(edit.Source.ObjectId, edit with { Transform = transform }) },
            };
        }
        project = Filed(project, ids);
        if (outliner is not null) project = With(project, c => c with { Outliner = outliner(c.Outliner).Validated() });
        Commit(project, name);
        return ids;
    }

    /// <summary>Removes the project collisions whose object was deleted; returns how many.</summary>
    public int DeleteOrphanCollision()
    {
        var c = Project.Changes;
        // A game object out of the resident sectors still exists: only its deletion orphans it.
        bool Gone(string target) => c.Modified.GetValueOrDefault(target)?.Deleted == true
            || !target.StartsWith("s:", StringComparison.Ordinal) && !c.Added.ContainsKey(target) && !c.Elements.ContainsKey(target);
        var orphans = c.Collisions.Values.Where(k => k.AttachedTo is { } target && Gone(target)).Select(k => k.Id).ToArray();
        if (orphans.Length > 0) Commit(With(Project, c => c with { Collisions = c.Collisions.RemoveRange(orphans) }), "Remove orphan collision");
        return orphans.Length;
    }
}
