using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace LANVORIO.Core;

/// <summary>A project's outliner: its folders and the metadata kept per object.</summary>
public sealed partial record ProjectOutliner
{
    /// <summary>The documented preset bank, in switch order.</summary>
    public static readonly ImmutableArray<(string Layer, string Fill)> Palette = ImmutableCollectionsMarshal.AsImmutableArray(new[]
    {
        ("Red",     "#E05D5D"),
        ("Orange",  "#E8934A"),
        ("Yellow",  "#D9C24A"),
        ("Green",   "#6DBA6A"),
        ("Teal",    "#4FB8B0"),
        ("Blue",    "#4F8FE0"),
        ("Violet",  "#9C7BE0"),
        ("Pink",    "#DE6FB4"),
    });

    /// <summary>Every folder by id.</summary>
    public ImmutableDictionary<string, OutlinerFolder> Folders { get; init; }

    /// <summary>Folder metadata by object reference.</summary>
    public ImmutableDictionary<string, OutlinerEntry> Entries { get; init; }

    public ProjectOutliner(ImmutableDictionary<string, OutlinerFolder> Folders, ImmutableDictionary<string, OutlinerEntry> Entries) { this.Folders = Folders; this.Entries = Entries; }

    public void Deconstruct(out ImmutableDictionary<string, OutlinerFolder> Folders, out ImmutableDictionary<string, OutlinerEntry> Entries)
    {
        Folders = this.Folders;
        Entries = this.Entries;
    }

    public static ProjectOutliner Empty { get; } = new(ImmutableDictionary<string, OutlinerFolder>.Empty,
        ImmutableDictionary<string, OutlinerEntry>.Empty);

    /// <summary>The id a new folder row carries: one the document has never
    /// seen, which is what keeps folder identity independent of label and
    /// position.</summary>
    public static string NewFolderId() => "f:" + Guid.NewGuid().ToString("N");

    /// <summary>The documented folder/object colour: #RRGGBB.</summary>
    [GeneratedRegex(@"^#[0-9A-Fa-f]{6}$")]
    private static partial Regex ColorPattern();

    /// <summary>Whether a colour string is #RRGGBB (a missing one is clear).</summary>
    public static bool IsColor(string color) => color == null || ColorPattern().IsMatch(color);

    /// <summary>What the document keeps of an object: never absent.</summary>
    public OutlinerEntry EntryOf(string id) => Entries.GetValueOrDefault(id) ?? new OutlinerEntry();

    /// <summary>The folder holding an object, when it still exists.</summary>
    public string FolderOf(string id)
    {
        var folder = Entries.GetValueOrDefault(id)?.Folder;
        // A folder id pointing at a deleted folder reads as no folder.
        return folder != null && Folders.ContainsKey(folder) ? folder : null;
    }

    /// <summary>Child folders of one parent (root when null), in stored order.</summary>
    public IEnumerable<OutlinerFolder> ChildFolders(string parent) =>
        Folders.Values.Where(f => f.Parent == parent)
            .OrderBy(f => f.Order)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>The ids of one folder and everything beneath it.</summary>
    public IReadOnlySet<string> Subtree(string folder)
    {
        // Grows to a fixed point: each pass adds the children of folders already collected and
        // stops after a pass adds nothing. This keeps it finite even when parents form a cycle.
        var ids = new HashSet<string> { folder };
        var grew = true;
        for (; grew;)
        {
            grew = false;
            foreach (var folders in Folders.Values)
            {
                var parent = folders.Parent;
                if (parent != null && ids.Contains(parent) && ids.Add(folders.Id))
                    grew = true;
            }
        }
        return ids;
    }

    /// <summary>The root first folder path, "A / B / C".</summary>
    public string PathOf(string folder)
    {
        var parts = new List<string>();
        // The guard of 64 caps the walk, so a parent cycle in an unrepaired document yields a
        // partial path instead of looping forever.
        for (var guard = 0; folder != null && Folders.TryGetValue(folder, out var f) && guard < 64; guard++)
        {
            parts.Insert(0, f.Name);
            folder = f.Parent;
        }
        return string.Join(" / ", parts);
    }

    /// <summary>Adds one new empty folder under <paramref name="parent"/> (root
    /// when null), at the end of the sibling order.</summary>
    public ProjectOutliner AddFolder(string id, string name, string parent, string color = null)
    {
        if (!id.StartsWith("f:", StringComparison.Ordinal) || Folders.ContainsKey(id))
            throw new InvalidOperationException("A new folder needs a new f: identity.");
        if (parent != null && !Folders.ContainsKey(parent))
            throw new InvalidOperationException("The parent folder no longer exists.");
        // DefaultIfEmpty makes an empty parent start at 0, so its first folder gets Order 1;
        // otherwise the new folder takes the highest sibling order plus one, for example 3 for
        // siblings 1 and 2.
        var next = Folders.Values.Where(f => f.Parent == parent).Select(f => f.Order).DefaultIfEmpty().Max() + 1;
        return this with
        {
            Folders = Folders.Add(id, new OutlinerFolder(id, CleanName(name))
            {
                Parent = parent,
                Color = CheckedColor(color),
                Order = next,
            }),
        };
    }

    /// <summary>Renames one folder.</summary>
    public ProjectOutliner RenameFolder(string id, string name) =>
        WithFolder(id, f => f with { Name = CleanName(name) });

    /// <summary>Recolours one folder; null clears it.</summary>
    public ProjectOutliner SetFolderColor(string id, string color) =>
        WithFolder(id, f => f with { Color = CheckedColor(color) });

    /// <summary>Reparents folders; refuses moving one into its own subtree.</summary>
    public ProjectOutliner MoveFolders(IEnumerable<string> ids, string parent)
    {
        var next = this;
        foreach (var id in ids)
        {
            if (!Folders.ContainsKey(id)) continue;
            // Checks against this instance's tree, not the accumulated one, so each folder in the
            // batch is tested against the layout before the move.
            if (parent != null && (!Folders.ContainsKey(parent) || Subtree(id).Contains(parent)))
                throw new InvalidOperationException("A folder cannot be moved inside itself.");
            next = next.WithFolder(id, f => f with { Parent = parent });
        }
        return next;
    }

    /// <summary>Deletes one folder; its children and objects move up to the parent.</summary>
    public ProjectOutliner DeleteFolder(string id)
    {
        if (!Folders.TryGetValue(id, out var removed)) return this;
        var folders = Folders.Remove(id);
        // ToArray fixes the child list before the loop starts, because folders is reassigned
        // during it.
        foreach (var child in folders.Values.Where(f => f.Parent == id).ToArray())
            folders = folders.SetItem(child.Id, child with { Parent = removed.Parent });
        var entries = Entries;
        // Enumerates the original dictionary while entries is rebuilt. An entry left with no
        // folder can drop out through Set when nothing else remains on it.
        foreach (var (key, entry) in entries.Where(e => e.Value.Folder == id))
            entries = Set(entries, key, entry with { Folder = removed.Parent });
        return this with { Folders = folders, Entries = entries };
    }

    /// <summary>Deletes one whole subtree; its objects become plain again.</summary>
    public ProjectOutliner DeleteSubtree(string id)
    {
        if (!Folders.ContainsKey(id)) return this;
        var doomed = Subtree(id);
        var folders = Folders.RemoveRange(doomed);
        // Objects in any removed folder lose their whole entry, including colour, label and flags,
        // not just the folder link.
        var entries = Entries.RemoveRange(Entries
            .Where(e => e.Value.Folder is string f && doomed.Contains(f)).Select(e => e.Key).ToArray());
        return this with { Folders = folders, Entries = entries };
    }

    /// <summary>Applies one change to a set of object rows, dropping any that
    /// land back on the "no metadata" shape.</summary>
    public ProjectOutliner Update(IEnumerable<string> ids, Func<OutlinerEntry, OutlinerEntry> change)
    {
        var entries = Entries;
        foreach (var id in ids)
            entries = Set(entries, id, change(entries.GetValueOrDefault(id) ?? new OutlinerEntry()));
        return this with { Entries = entries };
    }

    /// <summary>Applies visibility to rows and folders alike: the "menu affects
    /// this folder" switch, and right-click over a whole selection.</summary>
    public ProjectOutliner SetHidden(IEnumerable<string> objects, IEnumerable<string> folders, bool hidden)
    {
        var next = Update(objects, e => e with { Hidden = hidden });
        foreach (var id in folders)
            if (Folders.ContainsKey(id))
                next = next.WithFolder(id, f => f with { Hidden = hidden });
        return next;
    }

    /// <summary>Applies locking to rows and folders alike.</summary>
    public ProjectOutliner SetLocked(IEnumerable<string> objects, IEnumerable<string> folders, bool locked)
    {
        var next = Update(objects, e => e with { Locked = locked });
        foreach (var id in folders)
            if (Folders.ContainsKey(id))
                next = next.WithFolder(id, f => f with { Locked = locked });
        return next;
    }

    /// <summary>Clears every folder and object bit in one pass: Show All /
    /// Unlock All.</summary>
    public ProjectOutliner Revealed(bool hidden, bool locked)
    {
        var next = this;
        foreach (var folder in Folders.Values.Where(f => (hidden && f.Hidden) || (locked && f.Locked)).ToArray())
            next = next.WithFolder(folder.Id, x => x with { Hidden = !hidden && x.Hidden, Locked = !locked && x.Locked });
        var objects = Entries.Where(e => (hidden && e.Value.Hidden) || (locked && e.Value.Locked))
            .Select(e => e.Key).ToArray();
        return next.Update(objects, e => e with { Hidden = !hidden && e.Hidden, Locked = !locked && e.Locked });
    }

    /// <summary>The object ids hidden (or locked) by their own bit or by a
    /// covering folder's.</summary>
    public IReadOnlySet<string> Flagged(bool locked)
    {
        var memo = new Dictionary<string, bool?>();

        bool Covered(string folder)
        {
            if (folder == null || !Folders.TryGetValue(folder, out var f)) return false;
            // Each folder is resolved at most once per call, so many objects sharing a deep folder
            // cost one walk up its chain.
            if (memo.TryGetValue(folder, out var known)) return known.Value;
            // Marking the folder false before recursing makes a parent cycle end with false
            // instead of overflowing the stack; the real answer then overwrites this entry.
            memo[folder] = false;      // a cycle stops recursing here
            return (memo[folder] = (locked ? f.Locked : f.Hidden) || Covered(f.Parent)).Value;
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (key, entry) in Entries)
            if ((locked ? entry.Locked : entry.Hidden) || Covered(entry.Folder))
                ids.Add(key);
        return ids;
    }

    /// <summary>Whether a folder hides or locks by itself or through an
    /// ancestor, which disables its own bit toggle.</summary>
    public bool FolderFlagged(string id, bool locked)
    {
        // Same 64-step cap as PathOf, so a cycle ends the walk with false.
        for (var guard = 0; id != null && Folders.TryGetValue(id, out var f) && guard < 64; guard++)
        {
            if (locked ? f.Locked : f.Hidden) return true;
            id = f.Parent;
        }
        return false;
    }

    /// <summary>Moves object rows into a folder (null is Uncategorized).</summary>
    public ProjectOutliner MoveObjects(IEnumerable<string> ids, string folder)
    {
        if (folder != null && !Folders.ContainsKey(folder))
            throw new InvalidOperationException("The folder no longer exists.");
        return Update(ids, e => e with { Folder = folder });
    }

    /// <summary>Accepts a drag's destination order: folder rows renumber
    /// 1..n in their new sibling order, object rows 1..m in the visible list.</summary>
    public ProjectOutliner Reorder(IReadOnlyList<string> folderIds, IReadOnlyList<string> objectIds)
    {
        var next = this;
        for (var i = 0; i < folderIds.Count; i++)
            if (Folders.ContainsKey(folderIds[i]))
                next = next.WithFolder(folderIds[i], f => f with { Order = i + 1 });
        for (var i = 0; i < objectIds.Count; i++)
        {
            // Copies the loop index into a fresh variable for the lambda, and each row is updated
            // one at a time through Set.
            var order = i + 1;
            next = next.Update(new[] { objectIds[i] }, e => e with { Order = order });
        }
        return next;
    }

    /// <summary>Drops metadata for objects that no longer exist.</summary>
    public ProjectOutliner Pruned(Func<string, bool> exists)
    {
        var missing = Entries.Keys.Where(k => !exists(k)).ToArray();
        return missing.Length == 0 ? this : this with { Entries = Entries.RemoveRange(missing) };
    }

    /// <summary>Repairs what old or edited documents can carry: a folder whose
    /// parent chain reaches a missing folder or closes a circle is moved to the
    /// root.</summary>
    public ProjectOutliner Repaired()
    {
        var folders = Folders;
        foreach (var (id, folder) in Folders)
        {
            if (folder.Parent == null) continue;
            var seen = new HashSet<string> { id };
            var cycle = false;
            var a = folder.Parent;
            while (a != null)
            {
                // A parent that no longer exists and a parent already seen on this walk are both
                // treated as broken, so a chain that dangles and a chain that loops are repaired
                // the same way.
                if (!folders.ContainsKey(a) || !seen.Add(a)) { cycle = true; break; }
                // Reads the working copy rather than the original, so a folder already moved to
                // the root earlier in this loop ends the walk for later folders.
                a = folders.GetValueOrDefault(a)?.Parent;
            }
            if (cycle)
                folders = folders.SetItem(id, folder with { Parent = null });
        }
        // Returns the same instance when nothing was broken, so reference comparison can tell
        // whether the repair changed anything.
        return folders != Folders ? this with { Folders = folders } : this;
    }

    /// <summary>An exception where the document cannot be made safe, so a
    /// crafted file is never accepted.</summary>
    public ProjectOutliner Validated()
    {
        foreach (var (id, f) in Folders)
        {
            // The dictionary key must equal the folder's own id, otherwise lookups and Subtree
            // would disagree about identity.
            if (id != f.Id || !id.StartsWith("f:", StringComparison.Ordinal))
                throw new InvalidDataException("An outliner folder has an invalid identity.");
            if (string.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 200)
                throw new InvalidDataException("An outliner folder needs a name.");
            if (!IsColor(f.Color))
                throw new InvalidDataException("An outliner colour must be #RRGGBB.");
            if (!double.IsFinite(f.Order))
                throw new InvalidDataException("An outliner order must be finite.");
            var seen = new HashSet<string>();
            // Validation only throws; Repaired is the step that can turn a dangling or circular
            // parent into a root folder.
            for (var a = f.Parent; a != null; a = Folders.GetValueOrDefault(a)?.Parent)
                if (!Folders.ContainsKey(a) || !seen.Add(a) || a == id)
                    throw new InvalidDataException("An outliner folder has a missing or circular parent.");
        }
        foreach (var (id, entry) in Entries)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new InvalidDataException("An outliner entry has no object.");
            if (!IsColor(entry.Color))
                throw new InvalidDataException("An outliner colour must be #RRGGBB.");
            if (!double.IsFinite(entry.Order))
                throw new InvalidDataException("An outliner order must be finite.");
            if (entry.Label is { Length: > 200 })
                throw new InvalidDataException("An outliner name is too long.");
        }
        return this;
    }

    // --- helpers ---------------------------------------------------------

    private ProjectOutliner WithFolder(string id, Func<OutlinerFolder, OutlinerFolder> change)
    {
        if (!Folders.TryGetValue(id, out var folder))
            throw new InvalidOperationException("The folder no longer exists.");
        return this with { Folders = Folders.SetItem(id, change(folder)) };
    }

    private static ImmutableDictionary<string, OutlinerEntry> Set(
        ImmutableDictionary<string, OutlinerEntry> entries, string id, OutlinerEntry entry) =>
        entry.IsEmpty ? entries.Remove(id) : entries.SetItem(id, entry);

    private static string CleanName(string name)
    {
        name = name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("A folder needs a name.");
        // Names are trimmed and cut to the same 200-character limit that Validated enforces, so an
        // edited name always passes validation.
        return name.Length <= 200 ? name : name[..200];
    }

    private static string CheckedColor(string color)
    {
        // Null passes through as "no colour", matching IsColor.
        if (!IsColor(color)) throw new InvalidOperationException("A colour must be #RRGGBB.");
        return color;
    }
}
