/*
 * Builds the outliner's flat item list from the project's change set, elevators and traffic edits,
 * and caches it per content revision and per whether traffic is loaded. Folder membership, labels
 * and colours come from ProjectOutliner and are layered on top. OutlinerItems adds mod objects
 * first, then edited game placements, skipping deleted ones that a replacement retires, then
 * hidden or locked game objects not listed otherwise, and applies outliner labels last. ObjectsIn
 * and MembersOf filter that list by folder. Every folder edit goes through EditOutliner, which
 * applies a named document update and bumps OutlinerVersion when it succeeds.
 */
using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats.Traffic;

namespace LANVORIO.Studio.Session;

/// <summary>
/// The outliner: folders, names, colours and member listing. Folders are pure outliner metadata.
/// </summary>
internal sealed partial class StudioSession
{
    /// <summary>Every object the outliner lists, mod or game.</summary>
    public IReadOnlyList<OutlinerItem> OutlinerItems()
    {
        // The cache is reused only while both the content revision and the traffic-loaded flag
        // match the snapshot. Lane detail lines read Traffic, so loading or unloading it forces a
        // rebuild even at the same revision.
        if (_outlinerItems is { } cached && cached.Revision == Document.ContentRevision
            && cached.TrafficLoaded == (Traffic is not null))
        {
            return cached.Items;
        }

        ChangeSet changes = Document.Project.Changes;
        ProjectOutliner o = Outliner;
        // The capacity covers the change-set collections only; elevators, lanes and game entries
        // can grow the list past it.
        var items = new List<OutlinerItem>(changes.Added.Count + changes.Elements.Count
            + changes.Collisions.Count + changes.Roads.Count + changes.Modified.Count);

        foreach (AuthoredPlacement placement in changes.Added.Values)
        {
            items.Add(new OutlinerItem(placement.Id, placement.Name, OutlinerKind.Mesh,
                Path.GetFileNameWithoutExtension(placement.Mesh.Path), placement.Transform.Position));
        }

        foreach (AuthoredElement element in changes.Elements.Values)
        {
            items.Add(new OutlinerItem(element.Id, element.Name, KindOf(element.Properties.Kind),
                ElementDetail(element.Properties), element.Transform.Position));
        }

        foreach (AuthoredCollision collision in changes.Collisions.Values)
        {
            // A free collision shows its shape count, pluralised: 1 gives "1 shape", 3 gives "3
            // shapes". One attached to a mesh shows that it follows the mesh instead.
            items.Add(new OutlinerItem(collision.Id, collision.Name, OutlinerKind.Collision,
                collision.AttachedTo is null ? Loc.F("{0} shape{1}", collision.Shapes.Length,
                    collision.Shapes.Length == 1 ? "" : "s") : Loc.T("follows its mesh"),
                collision.Transform.Position));
        }

        foreach (RoadDefinition road in changes.Roads.Values)
        {
            // A road is placed at its middle point: with 5 points that is index 2. With no points
            // the position is null.
            items.Add(new OutlinerItem(road.Id, road.Name, OutlinerKind.Road,
                Path.GetFileNameWithoutExtension(road.Template.Path),
                road.Points.IsDefaultOrEmpty ? null : road.Points[road.Points.Length / 2]));
        }

        foreach (ElevatorDefinition elevator in Elevators.Values)
        {
            // The height shown is that of the last entry in Floors, for example "… · 4 floors ·
            // 12.5 m".
            items.Add(new OutlinerItem(elevator.Id, elevator.Name, OutlinerKind.Elevator,
                Loc.F("{0} · {1} floors · {2:0.#} m", elevator.TypeInfo.Name, elevator.Floors.Length,
                    elevator.Floors[^1].Height), elevator.Position));
        }

        ImmutableDictionary<string, TrafficLaneEdit> edits = TrafficEdits;
        foreach ((string key, TrafficLaneEdit edit) in edits)
        {
            TrafficLaneState baked = edit.State;
            // A lane is placed at the middle outline point, or at null when the outline is empty.
            Vector3? place = baked.Outline.IsDefaultOrEmpty ? null : baked.Outline[baked.Outline.Length / 2];
            // An edited game lane keeps its given name, else it is named from its kind and game
            // index; GameLaneChange supplies its detail.
            if (!edit.IsCreated)
            {
                items.Add(new OutlinerItem(key, edit.Name.Length > 0
                    ? edit.Name : Loc.F("{0} lane {1}", Loc.T(LaneKind(baked.Flags)), TrafficKeys.GameIndex(key)),
                    OutlinerKind.GameLane, GameLaneChange(key, edit), place));
            }
            else if (LaneEntryId(key) == key)
            {
                // One entry per one-way pair, not two: the reverse half is handed to the satellite and
                // never exists as a lane entry in its own right.
                TrafficLaneEdit? satellite = edit.Twin is { } twin ? edits.GetValueOrDefault(twin) : null;
                // Links count both halves of a two-way pair. Out 2 and In 1 here, plus Out 1 and
                // In 0 on the twin, gives "4 links"; 0 gives "not linked".
                int links = baked.Out.Length + baked.In.Length
                    + (satellite?.State is { } mine ? mine.Out.Length + mine.In.Length : 0);
                items.Add(new OutlinerItem(key, edit.Name.Length > 0
                    ? edit.Name : Loc.F("{0} lane", Loc.T(LaneKind(baked.Flags))), OutlinerKind.Lane,
                    $"{baked.Length:0.#} m · {(satellite is null ? Loc.T("one way") : Loc.T("both ways"))} · " +
                    (links == 0 ? Loc.T("not linked") : Loc.F("{0} link{1}", links, links == 1 ? "" : "s")),
                    place));
            }
        }

        // The game's copies every replacement retires: once deleted, their own entries leave the outliner.
        HashSet<string> supersededIds = [];
        // Replaces is checked with IsDefault because a default ImmutableArray cannot be enumerated
        // by UnionWith.
        foreach (AuthoredElement authored in changes.Elements.Values)
        {
            if (!authored.Replaces.IsDefault)
            {
                supersededIds.UnionWith(authored.Replaces);
            }
        }

        foreach (AuthoredCollision collision in changes.Collisions.Values)
        {
            if (!collision.Replaces.IsDefault)
            {
                supersededIds.UnionWith(collision.Replaces);
            }
        }

        foreach (RoadDefinition road in changes.Roads.Values)
        {
            if (!road.Replaces.IsDefault)
            {
                supersededIds.UnionWith(road.Replaces);
            }
        }

        foreach (AuthoredPlacement placement in changes.Added.Values)
        {
            if (!placement.Replaces.IsDefault)
            {
                supersededIds.UnionWith(placement.Replaces);
            }
        }

        foreach ((string id, PlacementEdit edit) in changes.Modified)
        {
            // Only a deleted edit of a superseded id is dropped; a moved or shape-disabled game
            // copy stays listed even when something replaces it.
            if (edit.Deleted && supersededIds.Contains(id))
            {
                continue;
            }

            ScenePlacement? original = Document.TryGetObject(id);
            // Without a loaded object, the name falls back to the source address, such as
            // "{NodeType} #12 / 3"; the instance part appears only when its index is non-negative.
            string source = original?.Name ?? $"{edit.Source.NodeType} #{edit.Source.PlacementIndex}" +
                (edit.Source.InstanceIndex >= 0 ? $" / {edit.Source.InstanceIndex}" : "");
            // Deleted wins over the others, then "moved" when no shapes are disabled, else "shapes
            // off". The sector file name follows.
            string detail = (edit.Deleted
                    ? Loc.T("deleted · ")
                    : edit.DisabledShapes.IsDefaultOrEmpty
                        ? Loc.T("moved · ")
                        : Loc.T("shapes off · "))
                + Path.GetFileNameWithoutExtension(edit.Source.Sector.Path);
            // The position prefers the edit's own transform and falls back to the original
            // placement's.
            items.Add(new OutlinerItem(id, source, edit.Deleted ? OutlinerKind.GameDeleted : OutlinerKind.Game,
                detail, (edit.Transform ?? original?.Original?.Transform)?.Position));
        }

        // Meshes handed to a folder and touched by nothing else still belong in its list, dimmed.
        foreach ((string id, OutlinerEntry entry) in o.Entries)
        {
            // Only hidden or locked entries are listed here, and never one already listed from
            // Modified, so a game object is not shown twice.
            if ((!entry.Hidden && !entry.Locked) || changes.Modified.ContainsKey(id))
            {
                continue;
            }

            // Only ids with the "s:" prefix are treated as scene objects in this loop.
            if (!id.StartsWith("s:", StringComparison.Ordinal))
            {
                continue; // A folder entry adorns an empty folder: there is no object to list.
            }

            ScenePlacement? placement = Document.TryGetObject(id);
            string detail = entry.Hidden && entry.Locked ? Loc.T("hidden, locked")
                : entry.Hidden ? Loc.T("hidden") : Loc.T("locked");
            // When the object cannot be found, the name becomes "Game object", the detail ends in
            // " · not loaded", and the position is null.
            items.Add(new OutlinerItem(id, placement?.Name ?? Loc.T("Game object"), OutlinerKind.Game,
                detail + (placement?.Original is { } source
                    ? " · " + Path.GetFileNameWithoutExtension(source.Source.Sector.Path)
                    : Loc.T(" · not loaded")),
                placement?.Transform.Position));
        }

        // Labels are applied last, so an outliner rename overrides the name of every kind of item,
        // lanes included.
        for (int i = 0; i < items.Count; i++)
        {
            string? label = o.Entries.GetValueOrDefault(items[i].Id)?.Label;
            if (label is not null)
            {
                items[i] = items[i] with { Name = label };
            }
        }

        // Later calls return this same list until the revision or the traffic-loaded flag changes.
        _outlinerItems = (Document.ContentRevision, Traffic is not null, items);
        return items;
    }

    /// <summary>The outliner detail line for one edited game lane.</summary>
    private string GameLaneChange(string key, TrafficLaneEdit edit)
    {
        // A disabled lane is reported before any lookup. A missing network or an out-of-range
        // index falls back to a generic "edited".
        if (edit.Deleted)
        {
            return Loc.T("disabled · game lane");
        }

        int index = TrafficKeys.GameIndex(key);
        TrafficNetwork? network = Traffic;
        if (network is null || index < 0 || index >= network.Count)
        {
            return Loc.T("edited · game lane");
        }

        TrafficLaneState source = network.Lanes[index];
        TrafficLaneState lane = edit.State;
        // The checks run in order: a changed outline reads as reshaped, then changed flags, width
        // or speed read as edited. Otherwise only links are taken to differ.
        string reading = !lane.Outline.SequenceEqual(source.Outline)
            ? "reshaped"
            : lane.Flags != source.Flags || lane.Width != source.Width || lane.MaxSpeed != source.MaxSpeed
                ? Loc.T("edited")
                : Loc.T("links changed");
        return Loc.F("{0} · game lane", reading);
    }

    /// <summary>
    /// Element kinds not listed here fall through to Effect.
    /// </summary>
    public static OutlinerKind KindOf(ElementKind kind) => kind switch
    {
        ElementKind.Light => OutlinerKind.Light,
        ElementKind.AudioEmitter or ElementKind.IstStaticSound => OutlinerKind.Sound,
        ElementKind.InteriorZone => OutlinerKind.Interior,
        ElementKind.Decal => OutlinerKind.Decal,
        ElementKind.Door => OutlinerKind.Door,
        ElementKind.EntityProxy => OutlinerKind.Entity,
        ElementKind.Occluder => OutlinerKind.Occluder,
        _ => OutlinerKind.Effect,
    };

    /// <summary>
    /// The 0.# format drops a zero fraction, so a radius of 12 shows as "sound · 12 m" and 7.5 as
    /// "7.5 m". Light intensity is rounded to whole lumens.
    /// </summary>
    private static string ElementDetail(ElementProperties p) => p.Kind switch
    {
        ElementKind.Light => Loc.F("{0} · {1:0} lm", p.LightType, p.Intensity),
        ElementKind.AudioEmitter => Loc.F("sound · {0:0.#} m", p.Radius),
        ElementKind.IstStaticSound => Loc.F("custom sound · {0:0.#} m{1}", p.Radius,
            p.Audio is { Synced: true } ? Loc.T(" · synced") : ""),
        ElementKind.Door or ElementKind.EntityProxy => Path.GetFileNameWithoutExtension(p.Resource),
        ElementKind.Occluder => Loc.F("occluder · {0}", p.OccluderType),
        ElementKind.InteriorZone => Loc.T("interior zone"),
        _ => Path.GetFileNameWithoutExtension(p.Resource),
    };

    /// <summary>An object's outliner name: its own, unless renamed in the outliner.</summary>
    public string DisplayName(ScenePlacement o) => Outliner.Entries.GetValueOrDefault(o.Id)?.Label ?? o.Name;

    /// <summary>Everything in <paramref name="folder"/>, its own meshes and its descendants'.</summary>
    public IReadOnlyList<string> ObjectsIn(string folder)
    {
        // An item counts when its folder is anywhere in the subtree; items with no folder are
        // never included. Only ids that OutlinerItems lists can appear.
        IReadOnlySet<string> tree = Outliner.Subtree(folder);
        ProjectOutliner o = Outliner;
        return OutlinerItems().Where(i => o.FolderOf(i.Id) is { } h && tree.Contains(h)).Select(i => i.Id).ToArray();
    }

    /// <summary>The folder's own meshes, in outliner order.</summary>
    public IReadOnlyList<OutlinerItem> MembersOf(string folder)
    {
        ProjectOutliner o = Outliner;
        // Only direct members count. Entry Order sorts first, with a case-insensitive name as the
        // tie-break. A null folder matches items whose FolderOf is null, which MoveInto relies on
        // for a null target.
        return OutlinerItems().Where(i => o.FolderOf(i.Id) == folder)
            .OrderBy(i => o.EntryOf(i.Id).Order).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// OutlinerVersion rises only when the edit applied, so the sidebar redraws only on a real
    /// change.
    /// </summary>
    private bool EditOutliner(Func<ProjectOutliner, ProjectOutliner> change, string name)
    {
        bool applied = Apply(() => Document.UpdateOutliner(change, name));
        if (applied)
        {
            OutlinerVersion++;
        }

        return applied;
    }

    /// <summary>Outliner edits. Bumps even when only a colour or name moved, for the sidebar.</summary>
    public long OutlinerVersion { get; set; }

    public string? NewFolder(string name, string? parent,
        IReadOnlyCollection<string>? objects = null, IReadOnlyCollection<string>? folders = null)
    {
        // A parent that no longer exists is dropped, so the folder is created with a null parent.
        string id = ProjectOutliner.NewFolderId();
        if (parent is not null && !Outliner.Folders.ContainsKey(parent))
        {
            parent = null;
        }

        // Adding the folder and moving objects and folders into it happen in one change, under one
        // edit name.
        if (!EditOutliner(o =>
        {
            o = o.AddFolder(id, UniqueFolderName(o, name, parent), parent);
            if (objects is { Count: > 0 })
            {
                o = o.MoveObjects(objects, id);
            }

            if (folders is { Count: > 0 })
            {
                o = o.MoveFolders(folders, id);
            }

            return o;
        }, Loc.T("New folder")))
        {
            return null;
        }

        // Nothing else says that new names go here now, so say it once.
        Status = Loc.T("Folder created: new objects go into the active folder (click a folder to make it active).");
        return id;
    }

    private static string UniqueFolderName(ProjectOutliner o, string name, string? parent)
    {
        // A blank name becomes "Folder". Clashes are checked case-insensitively among folders with
        // the same parent: if "Props" and "Props 2" are taken, the result is "Props 3".
        name = name.Trim().Length == 0 ? Loc.T("Folder") : name.Trim();
        HashSet<string> taken = o.Folders.Values.Where(f => f.Parent == parent)
            .Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name))
        {
            return name;
        }

        for (int n = 2; ; n++)
        {
            if (!taken.Contains($"{name} {n}"))
            {
                return $"{name} {n}";
            }
        }
    }

    /// <summary>
    /// Blank names are refused; unlike NewFolder, no uniqueness suffix is applied.
    /// </summary>
    public bool RenameFolder(string id, string name) => name.Trim().Length > 0
        && EditOutliner(o => o.RenameFolder(id, name), Loc.T("Rename folder"));

    /// <summary>
    /// A null colour clears it. Folders are coloured one by one, and objects are updated together,
    /// skipped when there are none.
    /// </summary>
    public bool SetColor(IReadOnlyCollection<string> objects, IReadOnlyCollection<string> folders, string? color) =>
        EditOutliner(o =>
        {
            foreach (string folder in folders)
            {
                o = o.SetFolderColor(folder, color);
            }

            return objects.Count == 0 ? o : o.Update(objects, e => e with { Color = color });
        }, color is null ? Loc.T("Clear colour") : Loc.T("Set colour"));

    /// <summary>Renames an object or folder; false for a blank name, or when the edit failed.</summary>
    public bool Rename(string id, string name)
    {
        if (name.Trim().Length == 0)
        {
            return false;
        }

        // A folder id goes to RenameFolder. Any other rename bumps every per-kind version, since
        // the id may be an element, road, lane or elevator.
        if (Outliner.Folders.ContainsKey(id))
        {
            return RenameFolder(id, name);
        }

        bool applied = Apply(() => Document.RenameObject(id, name));
        if (applied)
        {
            OutlinerVersion++;
            ElementVersion++;
            RoadVersion++;
            TrafficVersion++;
            ElevatorVersion++;
        }

        return applied;
    }

    /// <summary>Moves mods and folders, alone or together. One undo step.</summary>
    public bool MoveInto(IReadOnlyCollection<string> objects, IReadOnlyCollection<string> folders,
        string? target, string? before = null)
    {
        if (target is not null && !Outliner.Folders.ContainsKey(target))
        {
            return false;
        }

        // Placed among the target's current direct members, which is what the drop position means.
        List<string> members = MembersOf(target).Select(i => i.Id).Where(id => !objects.Contains(id)).ToList();
        int at = before is null ? members.Count : members.IndexOf(before);
        if (at < 0)
        {
            at = members.Count;
        }

        // Only ids the outliner lists enter the order list, though MoveObjects still receives
        // every requested object.
        HashSet<string> known = OutlinerItems().Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        members.InsertRange(at, objects.Where(known.Contains));

        // Moved folders always go after the target's remaining child folders; there is no drop
        // position for folders.
        List<string> siblings = Outliner.ChildFolders(target).Select(f => f.Id)
            .Where(id => !folders.Contains(id)).ToList();
        siblings.AddRange(folders);

        // For example, two objects and one folder give "Move 3 items".
        string name = folders.Count > 0 && objects.Count == 0 ? Loc.T("Move folder")
            : objects.Count + folders.Count == 1 ? Loc.T("Move to folder")
            : Loc.F("Move {0} items", objects.Count + folders.Count);

        // Folders move first, then objects, then both order lists are applied, all in one edit.
        return EditOutliner(o => o.MoveFolders(folders, target).MoveObjects(objects, target)
            .Reorder(siblings, members), name);
    }

    /// <summary>Removes a folder: its contents lose their place but keep everything else, or
    /// (<paramref name="withContents"/>) go with it too.</summary>
    public bool DeleteFolder(string id, bool withContents)
    {
        if (!Outliner.Folders.ContainsKey(id))
        {
            return false;
        }

        if (withContents)
        {
            // Only editable, not-deleted placements, roads, traffic edits and elevators are
            // deleted with the folder.
            string[] members = ObjectsIn(id).Where(o =>
                (Document.TryGetObject(o) is { CanEdit: true } placement && !placement.Deleted)
                || Document.Project.Changes.Roads.ContainsKey(o) || TrafficEdits.ContainsKey(o)
                || Elevators.ContainsKey(o)).ToArray();
            HashSet<string> lanes = members.Where(TrafficEdits.ContainsKey).ToHashSet(StringComparer.Ordinal);
            // Lanes are deleted only when traffic is ready, and only those still present and not
            // already deleted.
            if (lanes.Count > 0 && TrafficReady())
            {
                foreach (string lane in lanes)
                {
                    if (Lane(lane) is not null && !IsLaneDeleted(lane))
                    {
                        DeleteLane(lane, TrafficKeys.IsCreated(lane));
                    }
                }
            }

            foreach (string road in members.Where(Document.Project.Changes.Roads.ContainsKey))
            {
                Apply(() => Document.DeleteRoad(road));
            }

            foreach (string lift in members.Where(Elevators.ContainsKey))
            {
                Apply(() => Document.DeleteElevator(lift));
            }

            // Roads, lanes and elevators were handled above. The rest go in one DeleteMany, and a
            // failure there returns before the folder is removed.
            string[] rest = members.Where(o => !Document.Project.Changes.Roads.ContainsKey(o)
                && !lanes.Contains(o) && !Document.Elevators.ContainsKey(o)).ToArray();
            if (rest.Length > 0 && !Apply(() => Document.DeleteMany(rest)))
            {
                return false;
            }

            // The active folder moves to the deleted folder's parent when it lay in the subtree;
            // Folders[id] is read here while the folder still exists.
            Select(null);
            RoadVersion++;
            if (ActiveFolder is { } active && Outliner.Subtree(id).Contains(active))
            {
                ActiveFolder = Outliner.Folders[id].Parent;
            }

            return EditOutliner(o => o.DeleteSubtree(id), Loc.T("Delete folder"));
        }

        // Without contents, only this exact folder resets the active folder; members simply lose
        // their folder.
        if (ActiveFolder == id)
        {
            ActiveFolder = Outliner.Folders[id].Parent;
        }

        return EditOutliner(o => o.DeleteFolder(id), Loc.T("Delete folder"));
    }

    /// <summary>Selects everything inside a folder. Returns how many were selected.</summary>
    public int SelectFolder(string folder)
    {
        // Ids that TryGetObject cannot resolve to a non-deleted object are left out of the
        // selection and the count.
        string[] ids = ObjectsIn(folder).Where(id => Document.TryGetObject(id) is { Deleted: false }).ToArray();
        SelectMany(ids);
        return ids.Length;
    }
}
