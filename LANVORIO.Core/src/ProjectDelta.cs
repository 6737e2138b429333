/*
 * Computes, applies and carries per-entry differences between two ProjectData values. Between
 * compares the name, the sources dictionary and each ChangeSet dictionary. It records an Entry
 * with a null value for every removed key, and an Entry serialized with ProjectStorage.JsonOptions
 * for every added or changed key. ApplyTo replays those entries in order over a project, reading
 * each value back as its collection's record type. Except drops entries another delta also
 * touches, Split cuts the list into size-bounded pieces, and ToJson and FromJson carry it as a
 * JSON array. The set names written by Between must match the switch in Apply, or applying throws.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LANVORIO.Core;

/// <summary>
/// What changed between two versions of a project, entry by entry: the project's name and outliner,
/// and each entry of its sources and change-set collections, set to its new value or removed. It is
/// what a collaboration session sends for one edit, as JSON.
/// </summary>
public sealed class ProjectDelta
{
    /// <summary>One changed entry: <see cref="Key"/> is empty for a whole value such as the name,
    /// and a null <see cref="Value"/> removes the entry.</summary>
    private sealed record Entry(string Set, string Key, JsonNode? Value);

    /// <summary>
    /// Entries are kept in the order they were produced. ApplyTo replays them in that order, so
    /// when two entries share a set and key (possible in a delta read by FromJson) the later one
    /// wins.
    /// </summary>
    private readonly ImmutableArray<Entry> _entries;

    private ProjectDelta(ImmutableArray<Entry> entries) => _entries = entries;

    public bool IsEmpty => _entries.IsEmpty;

    public static ProjectDelta Between(ProjectData before, ProjectData after)
    {
        var entries = ImmutableArray.CreateBuilder<Entry>();
        // The name is a whole value, so its entry uses an empty key. The strings are compared
        // ordinally, so a change of letter case alone counts as a change.
        if (before.Name != after.Name) entries.Add(new("name", "", JsonValue.Create(after.Name)));
        Diff(entries, "sources", before.Sources, after.Sources);
        var (b, a) = (before.Changes, after.Changes);
        // The change set is walked only when its reference differs. Each Diff also returns early
        // on reference equality, so dictionaries that were carried over untouched add no entries.
        if (!ReferenceEquals(b, a))
        {
            Diff(entries, "modified", b.Modified, a.Modified);
            Diff(entries, "added", b.Added, a.Added);
            Diff(entries, "roads", b.Roads, a.Roads);
            Diff(entries, "elements", b.Elements, a.Elements);
            Diff(entries, "collisions", b.Collisions, a.Collisions);
            // The outliner is compared by reference only, so a new instance with equal contents
            // still yields an entry carrying the whole outliner.
            if (!ReferenceEquals(b.Outliner, a.Outliner)) entries.Add(new("outliner", "", Node(a.Outliner)));
            Diff(entries, "traffic", b.Traffic, a.Traffic);
            Diff(entries, "elevators", b.Elevators, a.Elevators);
            Diff(entries, "terrain", b.Terrain, a.Terrain);
            Diff(entries, "materials", b.Materials, a.Materials);
            Diff(entries, "notes", b.Notes, a.Notes);
            Diff(entries, "navZones", b.NavZones, a.NavZones);
            Diff(entries, "navTiles", b.NavTiles, a.NavTiles);
        }
        return new(entries.ToImmutable());
    }

    /// <summary>
    /// Serializes with the same options Read uses, so every value written here deserializes back to
    /// the same record type in Apply.
    /// </summary>
    private static JsonNode? Node<T>(T value) => JsonSerializer.SerializeToNode(value, ProjectStorage.JsonOptions);

    /// <summary>
    /// Turns a key into its invariant text. For example, a ulong source hash 42 becomes "42", which
    /// ulong.Parse in Apply reads back; string keys pass through unchanged.
    /// </summary>
    private static string Key<TKey>(TKey key) => Convert.ToString(key, CultureInfo.InvariantCulture)!;

    private static void Diff<TKey, TValue>(ImmutableArray<Entry>.Builder entries, string set,
        ImmutableDictionary<TKey, TValue> before, ImmutableDictionary<TKey, TValue> after) where TKey : notnull
    {
        // Removals are emitted before sets. For example, before {a:1, b:2} and after {b:3, c:4}
        // give: a removed, b set to 3, c set to 4. A key whose value is equal under
        // EqualityComparer<TValue>.Default gives no entry.
        if (ReferenceEquals(before, after)) return;
        foreach (var key in before.Keys) if (!after.ContainsKey(key)) entries.Add(new(set, Key(key), null));
        foreach (var (key, value) in after)
            if (!before.TryGetValue(key, out var old) || !EqualityComparer<TValue>.Default.Equals(old, value))
                entries.Add(new(set, Key(key), Node(value)));
    }

    /// <summary>The project with this delta's entries applied. Throws <see cref="InvalidDataException"/>
    /// for an entry that does not read as its collection's record.</summary>
    public ProjectData ApplyTo(ProjectData project)
    {
        try
        {
            // Records are rebuilt with `with`, so the project passed in is left as it was; each
            // entry applies to the result of the previous one.
            foreach (var entry in _entries) project = Apply(project, entry);
            return project;
        }
        catch (Exception e) when (e is JsonException or FormatException or OverflowException)
        {
            // Only parse failures are wrapped. InvalidDataException thrown by Apply itself, such
            // as an unknown set or a missing name, passes through unchanged.
            throw new InvalidDataException("An edit of the project cannot be read: " + e.Message, e);
        }
    }

    private static ProjectData Apply(ProjectData p, Entry e)
    {
        // Rebuilds the project with one ChangeSet member replaced, leaving the other collections
        // as they were.
        ProjectData Changes(Func<ChangeSet, ChangeSet> change) => p with { Changes = change(p.Changes) };
        // A null value means removal. For "name" that throws, because a project always needs a
        // name. For "outliner" it resets to ProjectOutliner.Empty.
        return e.Set switch
        {
            "name" => p with { Name = Read<string>(e.Value) ?? throw new InvalidDataException("A project needs a name.") },
            "sources" => p with { Sources = Put(p.Sources, ulong.Parse(e.Key, CultureInfo.InvariantCulture), e.Value) },
            "modified" => Changes(c => c with { Modified = Put(c.Modified, e.Key, e.Value) }),
            "added" => Changes(c => c with { Added = Put(c.Added, e.Key, e.Value) }),
            "roads" => Changes(c => c with { Roads = Put(c.Roads, e.Key, e.Value) }),
            "elements" => Changes(c => c with { Elements = Put(c.Elements, e.Key, e.Value) }),
            "collisions" => Changes(c => c with { Collisions = Put(c.Collisions, e.Key, e.Value) }),
            "outliner" => Changes(c => c with { Outliner = Read<ProjectOutliner>(e.Value) ?? ProjectOutliner.Empty }),
            "traffic" => Changes(c => c with { Traffic = Put(c.Traffic, e.Key, e.Value) }),
            "elevators" => Changes(c => c with { Elevators = Put(c.Elevators, e.Key, e.Value) }),
            "terrain" => Changes(c => c with { Terrain = Put(c.Terrain, e.Key, e.Value) }),
            "materials" => Changes(c => c with { Materials = Put(c.Materials, e.Key, e.Value) }),
            "notes" => Changes(c => c with { Notes = Put(c.Notes, e.Key, e.Value) }),
            "navZones" => Changes(c => c with { NavZones = Put(c.NavZones, e.Key, e.Value) }),
            "navTiles" => Changes(c => c with { NavTiles = Put(c.NavTiles, e.Key, e.Value) }),
            _ => throw new InvalidDataException("Unknown part of a project: " + e.Set),
        };
    }

    /// <summary>
    /// A null node reads as default, which Put then treats as a removal.
    /// </summary>
    private static T? Read<T>(JsonNode? value) => value is null ? default : value.Deserialize<T>(ProjectStorage.JsonOptions);

    /// <summary>
    /// A value that reads as non-null is added or overwritten through SetItem; a null removes the
    /// key. Removing a key that is absent leaves the dictionary as it was.
    /// </summary>
    private static ImmutableDictionary<TKey, TValue> Put<TKey, TValue>(ImmutableDictionary<TKey, TValue> set, TKey key, JsonNode? value)
        where TKey : notnull =>
        Read<TValue>(value) is { } item ? set.SetItem(key, item) : set.Remove(key);

    /// <summary>This delta without the entries any of <paramref name="others"/> also changes.</summary>
    public ProjectDelta Except(IEnumerable<ProjectDelta> others)
    {
        // Matching is by set and key only: if any other delta changed the same entry, to any
        // value, this delta's entry is dropped. With no others, every entry is kept.
        var taken = others.SelectMany(o => o._entries).Select(e => (e.Set, e.Key)).ToHashSet();
        return new([.. _entries.Where(e => !taken.Contains((e.Set, e.Key)))]);
    }

    /// <summary>The delta in pieces, in order, each at most <paramref name="maxBytes"/> of JSON where
    /// one entry alone does not exceed it.</summary>
    public IEnumerable<ProjectDelta> Split(int maxBytes)
    {
        var piece = ImmutableArray.CreateBuilder<Entry>();
        // The count starts at 2 for the array's brackets. Each entry adds the length of its
        // compact JSON plus one for a separating comma, so a piece's total counts one comma more
        // than it writes.
        var bytes = 2;
        foreach (var entry in _entries)
        {
            var size = Json(entry).ToJsonString().Length + 1;
            // A piece is closed before an entry that would push it past maxBytes, but never while
            // it is empty, so an entry larger than the limit travels alone. For example, with
            // maxBytes 100 and entries of size 41: 43, then 84, then 125 is over, so two entries
            // are sent and the third starts a new piece.
            if (piece.Count > 0 && bytes + size > maxBytes)
            {
                yield return new(piece.ToImmutable());
                piece.Clear();
                bytes = 2;
            }
            piece.Add(entry);
            bytes += size;
        }
        // An empty delta yields no pieces at all.
        if (piece.Count > 0) yield return new(piece.ToImmutable());
    }

    /// <summary>
    /// The node is cloned because a JsonNode can have only one parent. Attaching the stored node to
    /// this object would make a second ToJson or Split call fail.
    /// </summary>
    private static JsonObject Json(Entry e) => new() { ["set"] = e.Set, ["key"] = e.Key, ["value"] = e.Value?.DeepClone() };

    /// <summary>The delta as a JSON array of <c>{"set", "key", "value"}</c> entries.</summary>
    public string ToJson() => new JsonArray([.. _entries.Select(Json)]).ToJsonString();

    /// <summary>Reads <see cref="ToJson"/>'s form; throws <see cref="JsonException"/> for any other.</summary>
    public static ProjectDelta FromJson(JsonElement json)
    {
        if (json.ValueKind != JsonValueKind.Array) throw new JsonException("A project delta is a JSON array.");
        var entries = ImmutableArray.CreateBuilder<Entry>();
        foreach (var item in json.EnumerateArray())
        {
            // Each item must be an object with string "set" and "key" properties. Whether the set
            // name is known is checked only by Apply.
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("set", out var set) || set.ValueKind != JsonValueKind.String
                || !item.TryGetProperty("key", out var key) || key.ValueKind != JsonValueKind.String)
                throw new JsonException("A project delta entry needs a set and a key.");
            // A missing value or a JSON null becomes a removal. Any other value is reparsed into a
            // standalone node, and its shape is checked only when ApplyTo reads it.
            var value = item.TryGetProperty("value", out var v) && v.ValueKind != JsonValueKind.Null ? JsonNode.Parse(v.GetRawText()) : null;
            entries.Add(new(set.GetString()!, key.GetString()!, value));
        }
        return new(entries.ToImmutable());
    }
}
