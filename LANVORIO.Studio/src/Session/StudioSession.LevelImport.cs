using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using LANVORIO.Core;
using LANVORIO.Core.Import;
using LANVORIO.Formats;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    /// <summary>Imports an external level into the open project: the decoded import model
    /// (<see cref="WorldImport"/>) becomes authored objects, elements and collision, and the
    /// file's placement edits become edits of the game's own nodes, all applied together.</summary>
    public async Task<ImportReport?> ImportWorldAsync(WorldImport import, bool select = false)
    {
        var index = Index ?? throw new InvalidOperationException("Open the game first.");
        var objects = new List<AuthoredPlacement>();
        var elements = new List<AuthoredElement>();
        var collisions = new List<AuthoredCollision>();
        var folders = new Dictionary<string, ImmutableArray<string>>(StringComparer.Ordinal);
        var hidden = new HashSet<string>(StringComparer.Ordinal);
        var missing = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var skipped = new SortedDictionary<string, int>(import.Skipped, StringComparer.Ordinal);
        var notes = new List<string>(import.Notes);
        int meshes = 0, entities = 0, lights = 0, decals = 0, effects = 0, occluders = 0;
        // Names already in use, so imported ones get fresh names.
        var elementNames = Elements.Values.Select(e => e.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var collisionNames = Document.Project.Changes.Collisions.Values.Select(c => c.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in import.Objects)
        {
            PlacementTransform transform;
            try { transform = item.Transform.Validated(); }
            // An invalid position leaves its object out of the import rather than refusing
            // the whole of it.
            catch (InvalidDataException) { skipped["objects with an invalid position"] = skipped.GetValueOrDefault("objects with an invalid position") + 1; continue; }
            var placed = item with { Transform = transform };
            if (item.Kind is ImportedKind.Mesh)
            {
                var path = CookPath(item.Resource);
                if (path is null) { Missing(item.Resource); continue; }
                var instance = new AuthoredPlacement(EditorDocument.NewObjectId(),
                    string.IsNullOrWhiteSpace(item.Name) ? Path.GetFileNameWithoutExtension(path) : item.Name,
                    new MeshReference(CustomMeshInfo.Fnv1a64(path), path, string.IsNullOrEmpty(item.Appearance) ? "default" : item.Appearance),
                    transform)
                { Occluder = item.Occluder };
                objects.Add(instance);
                Sort(instance.Id, placed);
                meshes++;
            }
            else if (item.Kind is ImportedKind.Element)
            {
                // An entity is named by its resource: one that carries its own entity
                // properties keeps them, any other starts from fresh properties.
                var classname = CookPath(item.Resource);
                if (classname is null) { Missing(item.Resource); continue; }
                var properties = item.Properties is { Kind: ElementKind.Entity } entity
                    ? entity with { Resource = classname }
                    : new ElementProperties(ElementKind.Spawner)
                    { Resource = classname, Appearance = item.Appearance is "" or "default" ? "" : item.Appearance };
                // Add returns false when the element's validation fails, so the counter only
                // counts elements that were kept.
                if (Add(placed, properties)) entities++;
            }
            else if (item.Kind is ImportedKind.Light)
            {
                if (Add(placed, item.Properties ?? ElementProperties.Preset(ElementKind.Light, LightKind.Omni))) lights++;
            }
            else if (item.Kind is ImportedKind.Decal)
            {
                var material = CookPath(item.Resource);
                if (material is null) { Missing(item.Resource); continue; }
                if (Add(placed, (item.Properties ?? new ElementProperties(ElementKind.Decal)) with { Resource = material })) decals++;
            }
            else if (item.Kind is ImportedKind.Item or ImportedKind.Prop)
            {
                var effect = CookPath(item.Resource);
                if (effect is null) { Missing(item.Resource); continue; }
                if (Add(placed, new ElementProperties(item.Kind == ImportedKind.Item ? ElementKind.PickupEffect : ElementKind.PropEffect) { Resource = effect })) effects++;
            }
            else if (item.Kind is ImportedKind.Occluder)
            {
                // The occluder's mesh must have a cook path; its type and autohide scale come
                // from the file.
                var mesh = CookPath(item.Resource);
                if (mesh is null) { Missing(item.Resource); continue; }
                // When the file gives no occluder data, the type defaults to "Default" and the
                // autohide scale to 255.
                if (Add(placed, new ElementProperties(ElementKind.Occluder) { Resource = mesh, OccluderType = item.Occluder?.Type ?? "Default", AutohideScale = item.Occluder?.AutohideScale ?? 255 })) occluders++;
            }
            else if (item.Kind is ImportedKind.Collision)
            {
                // A mesh shape without the game's cooked mesh cannot be placed; an object with
                // no shape left is left out of the import.
                var editable = item.Shapes.Where(s => !s.IsMesh || (s.MeshHash != 0 && item.CookedSector != 0))
                    .Select(s => s.Kind switch
                    {
                        CollisionShapeKind.Box => s with { Size = Vector3.Max(s.Size, new Vector3(0.005f)) },
                        CollisionShapeKind.Capsule or CollisionShapeKind.Plane => s with { Size = new Vector3(MathF.Max(s.Size.X, 0.005f), MathF.Max(s.Size.Y, 0f), 0) },
                        _ => s,
                    })
                    .Take(64)
                    .ToImmutableArray();
                if (editable.Length < item.Shapes.Length)
                    skipped["collision shapes whose cooked mesh is not the game's"] = skipped.GetValueOrDefault("collision shapes whose cooked mesh is not the game's") + item.Shapes.Length - editable.Length;
                if (editable.IsEmpty) continue;
                // Collision names are made unique against the project's collisions, ignoring case,
                // and the chosen name is held at once, so two collisions in the same file cannot
                // get the same name.
                var collision = new AuthoredCollision(AuthoredCollision.NewId(), UniqueName(item.Name, collisionNames), placed.Transform, editable)
                { CookedSector = item.CookedSector };
                try { collision = collision.Validated(); }
                // A collision the editor refuses is left out with a note, the rest of the file
                // is not.
                catch (InvalidDataException ex)
                {
                    var note = "collisions the editor refuses: " + ex.Message;
                    skipped[note] = skipped.GetValueOrDefault(note) + 1; continue;
                }
                collisions.Add(collision); Sort(collision.Id, placed);
            }
        }
        // A placement edit does not make an object: it moves or deletes a node one of the
        // game's own sectors already has. Each edit is checked against the sector's node count,
        // the node's class and its part count, so an edit written for another version of the
        // game, or a node that lacks what it carries, is left out.
        var edits = new List<PlacementEdit>();
        int moved = 0, deleted = 0, editsLeftOut = 0;
        if (import.Edits.Count > 0)
        {
            Status = Loc.T("Finding the game nodes the file changes…");
            var sectors = index.Sectors
                .GroupBy(s => s.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Hash, StringComparer.OrdinalIgnoreCase);
            var leftOut = new SortedSet<string>(StringComparer.Ordinal);
            // Sector paths from the file may use forward slashes, while the index uses
            // backslashes. Both the grouping and the lookup ignore case, so edits differing only
            // in case land in one sector and it is loaded once.
            foreach (var group in import.Edits.GroupBy(e => e.SectorPath.Replace('/', '\\'), StringComparer.OrdinalIgnoreCase))
            {
                if (!sectors.TryGetValue(group.Key, out var sectorHash))
                {
                    editsLeftOut += group.Count();
                    notes.Add(Loc.F("The game has no sector {0}: its {1} change(s) are left out.", Path.GetFileName(group.Key), group.Count())); continue;
                }
                var snapshot = await index.LoadSectorAsync(sectorHash);
                foreach (var edit in group)
                {
                    // A negative expected count means the file gives none, and the edit is not
                    // checked against the sector. The same holds for ExpectedParts further down.
                    if (edit.ExpectedNodes >= 0 && edit.ExpectedNodes != snapshot.NodeCount)
                    {
                        editsLeftOut++;
                        var note = Loc.F("{0} was changed for another version of the game (it expects {1} nodes, the game has {2}): its changes are left out.", Path.GetFileName(group.Key), edit.ExpectedNodes, snapshot.NodeCount);
                        // Every edit in a sector of the wrong version would give the same note, so
                        // it is added only once.
                        if (!notes.Contains(note)) notes.Add(note);
                        continue;
                    }
                    var nodes = snapshot.Placements.Where(p => p.Source.PlacementIndex == edit.Index).ToArray();
                    var actors = snapshot.CollisionActors.Where(a => a.PlacementIndex == edit.Index).ToArray();
                    // A node with no placement but collision bodies is a collision node.
                    var kind = nodes.FirstOrDefault()?.Source.NodeType ?? (actors.Length > 0 ? "worldCollisionNode" : "");
                    // An edit that names no node type is taken for whatever node sits at its
                    // index; one that names a type must match the node's type exactly.
                    if (kind.Length == 0 || edit.NodeType.Length > 0 && !edit.NodeType.Equals(kind, StringComparison.Ordinal))
                    {
                        editsLeftOut++; continue;
                    }
                    var before = edits.Count;
                    // Editing a whole collision node only deletes all of its bodies; moving the
                    // whole node is not turned into an edit and counts as left out.
                    if (edit.WholeNode && kind == "worldCollisionNode")
                    {
                        if (edit.Deleted) foreach (var actor in actors)
                                edits.Add(new PlacementEdit(snapshot.CollisionPlacement(actor).Source, null, Deleted: true));
                    }
                    else if (edit.WholeNode && nodes.All(p => p.CanEdit))
                    {
                        if (edit.Deleted) foreach (var part in nodes) edits.Add(new PlacementEdit(part.Source, null, Deleted: true));
                        else if (nodes is [{ Source.InstanceIndex: < 0 } model])
                            edits.Add(new PlacementEdit(model.Source, new PlacementTransform(edit.Position ?? model.Transform.Position, edit.Rotation ?? model.Transform.Rotation, edit.Scale ?? model.Transform.Scale), Deleted: false));
                    }
                    else if (edit.WholeNode) leftOut.Add(kind);
                    else foreach (var part in edit.Parts)
                        {
                            if (kind == "worldCollisionNode")
                            {
                                // A collision node's parts are whole bodies, not instances.
                                var actor = actors.FirstOrDefault(a => a.ActorIndex == part.Index);
                                if (actor is null || edit.ExpectedParts >= 0 && edit.ExpectedParts != actor.ActorCount) continue;
                                var placement = snapshot.CollisionPlacement(actor);
                                // A part that is deleted and names a shape disables only that
                                // primitive and keeps the body; a part with no shape, a negative
                                // one, deletes the body.
                                if (part.Deleted && part.Shape >= 0)
                                    // Only this body's own primitive is taken out of the game.
                                    edits.Add(new PlacementEdit(placement.Source, null, Deleted: false) { DisabledShapes = [part.Shape] });
                                else if (part.Deleted) edits.Add(new PlacementEdit(placement.Source, null, Deleted: true));
                                else edits.Add(new PlacementEdit(placement.Source,
                                    new PlacementTransform(part.Position ?? actor.Transform.Position, part.Rotation ?? actor.Transform.Rotation, actor.Transform.Scale), Deleted: false));
                                continue;
                            }
                            var node = nodes.FirstOrDefault(p => p.Source.InstanceIndex == part.Index);
                            // What the part does not give is taken from the node's transform.
                            if (node is null || !node.CanEdit) continue;
                            if (edit.ExpectedParts >= 0 && edit.ExpectedParts != node.Source.ExpectedInstances) continue;
                            edits.Add(part.Deleted ? new PlacementEdit(node.Source, null, Deleted: true)
                                : new PlacementEdit(node.Source, new PlacementTransform(part.Position ?? node.Transform.Position, part.Rotation ?? node.Transform.Rotation, part.Scale ?? node.Transform.Scale), Deleted: false));
                        }
                    // An edit that produced no placement edit, for example a part index or part
                    // count that matches nothing, is counted as left out once, however many parts
                    // it named.
                    if (edits.Count == before) { editsLeftOut++; continue; }
                    // An edit that produced both deletions and moves counts once, as a deletion.
                    if (edits.Skip(before).Any(e => e.Deleted)) deleted++;
                    else moved++;
                }
            }
            if (leftOut.Count > 0) notes.Add(Loc.F("Changes to nodes the editor does not edit are left out ({0}).", string.Join(", ", leftOut)));
        }
        IReadOnlyList<string> added = [];
        var title = string.IsNullOrWhiteSpace(import.Name) ? import.Format : import.Name;
        // When every folder path starts with the level's own title, that first level is dropped,
        // so the objects do not sit one folder deeper than needed. The check needs every entry to
        // agree: a single object outside the title folder keeps all paths whole.
        if (folders.Count != 0 && folders.Values.All(f => f.Length > 0 && f[0] == title)) foreach (var resource in folders.Keys.ToArray()) folders[resource] = folders[resource].RemoveAt(0);
        // Nothing reaches the document unless there is something to add or edit, and everything
        // goes in one apply. When the apply fails, null is returned and no report or status is
        // set.
        if (objects.Count + elements.Count + collisions.Count + edits.Count > 0) if (!Apply(() =>
        {
            // Each edited game node's sector becomes a source of the project; the objects go into
            // the outliner folders the file sorts them in, and the nodes it had tagged away are
            // hidden.
            added = Document.AddMany(objects, elements, collisions, Loc.F("Import {0}", title), null, edits, Filed);
            Document.Selection = [.. added];
        })) return null;
        Vector3? centre = null;
        var placed3 = objects.Select(o => o.Transform.Position).Concat(elements.Select(e => e.Transform.Position)).Concat(collisions.Select(c => c.Transform.Position)).ToArray();
        // The framing is worked out only when the apply ran and something new was placed; edits
        // alone move the game's nodes but give no centre, and the report's centre stays null.
        if (added.Count > 0 && placed3.Length > 0)
        {
            // Centre on where the file puts its scene: the bulk of the placements is a
            // distance measured from their middle, so a few units sited absurdly far off
            // cannot throw the framing to the middle of nowhere.
            var middle = new Vector3(Median(placed3.Select(p => p.X)), Median(placed3.Select(p => p.Y)), Median(placed3.Select(p => p.Z)));
            var arm = placed3.Select(p => Vector3.Distance(p, middle)).Order().ToArray();
            // Reach is the distance below which about four fifths of the placements lie, never
            // under 8 units. With 10 placements the index is Math.Min(9, 8), so the ninth smallest
            // distance is used and the farthest one is ignored.
            var reach = MathF.Max(8, arm[Math.Min(arm.Length - 1, arm.Length * 4 / 5)]);
            centre = middle;
            if (select)
            {
                // More than 400 new objects are framed but not selected one by one.
                if (added.Count <= 400) SelectMany(added);
                FrameFromAbove([middle - new Vector3(reach), middle + new Vector3(reach)], title);
            }
        }
        var imported = new ImportReport(import.Format, title)
        { Meshes = meshes, Entities = entities, Lights = lights, Decals = decals, Effects = effects, Collisions = collisions.Count, Occluders = occluders,
            Deleted = deleted, Moved = moved, EditsLeftOut = editsLeftOut,
            MissingResources = missing.ToImmutableSortedDictionary(StringComparer.OrdinalIgnoreCase),
            Skipped = skipped.ToImmutableSortedDictionary(StringComparer.Ordinal),
            Notes = [.. notes], Created = [.. added], Centre = centre };
        LastImport = imported;
        Status = imported.Empty ? Loc.F("{0}: nothing to import.", title)
            : Loc.F("Imported {0}: {1} object(s) added, {2} game node(s) deleted, {3} moved, {4} left out.", title, imported.Added, imported.Deleted, imported.Moved, imported.LeftOut + editsLeftOut + skipped.Values.Sum());
        return imported;

        void Missing(string resource) { missing[resource] = missing.GetValueOrDefault(resource) + 1; }

        // A resource's path as the game's archives (or the custom libraries) hold it, whatever
        // slashes and case the file writes; one the game does not have is missing.
        string? CookPath(string resource) => index.Find(GameArchiveIndex.ResourceHash(resource))?.Path;

        // A name not already used, the incoming one extended with a number until it is.
        string UniqueName(string given, HashSet<string> used)
        {
            var stem = string.IsNullOrWhiteSpace(given) ? "collision" : given.Trim();
            var name = stem;
            // Numbering starts at 2, so a second "Crate" becomes "Crate 2". Since the used set
            // ignores case, "crate" counts as taken too.
            for (var n = 2; used.Contains(name); n++) name = $"{stem} {n}";
            used.Add(name);
            return name;
        }

        bool Add(ImportedObject item, ElementProperties properties)
        {
            var element = new AuthoredElement(AuthoredElement.NewId(),
                UniqueName(string.IsNullOrWhiteSpace(item.Name) ? properties.Kind.ToString() : item.Name, elementNames), properties, item.Transform);
            try { elements.Add(element.Validated()); }
            catch (InvalidDataException ex)
            {
                skipped["objects the editor refuses: " + ex.Message] = skipped.GetValueOrDefault("objects the editor refuses: " + ex.Message) + 1; return false;
            }
            Sort(element.Id, item); return true;
        }

        void Sort(string id, ImportedObject item)
        {
            var folder = WorldImport.Shorten(item.Folder);
            // Objects with no folder get no entry and stay at the project's top level.
            if (folder.Length > 0) folders[id] = folder;
            if (item.Hidden) hidden.Add(id);
        }

        // Each folder path is found, or made, level by level under the outliner's root.
        ProjectOutliner Filed(ProjectOutliner outliner)
        {
            foreach (var (id, path) in folders)
            {
                if (path.Length == 0) continue;
                string? parent = null;
                foreach (var name in path)
                {
                    var known = outliner.ChildFolders(parent!).FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (known is null)
                    {
                        var made = ProjectOutliner.NewFolderId();
                        outliner = outliner.AddFolder(made, name, parent!);
                        parent = made;
                    }
                    else parent = known.Id;
                }
                outliner = outliner.MoveObjects([id], parent!);
            }
            return outliner.SetHidden(hidden, [], true);
        }
    }
}
