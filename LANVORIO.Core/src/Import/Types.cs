using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json.Serialization;

namespace LANVORIO.Core.Import;

/// <summary>One node of an imported world, in world space.</summary>
public sealed record ImportedObject(ImportedKind Kind, string Name, PlacementTransform Transform)
{
    /// <summary>Path of the model to instance.</summary>
    public string Resource { get; init; } = "";

    /// <summary>Optional appearance to select.</summary>
    public string Appearance { get; init; } = "default";

    /// <summary>Source properties when the kind carries a payload.</summary>
    public ElementProperties? Properties { get; init; }

    /// <summary>Collision volumes.</summary>
    public ImmutableArray<CollisionShape> Shapes { get; init; } = ImmutableArray<CollisionShape>.Empty;

    /// <summary>The sector the source expects this node to decode in.</summary>
    public ulong CookedSector { get; init; }

    /// <summary>Authored walkable mesh on a navigation node, in its own coordinates.</summary>
    public MeshOccluder? Occluder { get; init; }

    /// <summary>Source folders this node sat in, outermost first.</summary>
    public ImmutableArray<string> Folder { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>True when the source kept the node but had tagged it away.</summary>
    public bool Hidden { get; init; }
}

/// <summary>One part inside an archive edit, addressed in that source node's own coordinates.</summary>
public sealed record ImportedPartEdit(int Index, bool Deleted)
{
    /// <summary>The source model's mesh switch, when the edit swapped the part for a different one.</summary>
    public int Shape { get; init; } = -1;
    public Vector3? Position { get; init; }
    public Quaternion? Rotation { get; init; }
    public Vector3? Scale { get; init; }
}

/// <summary>A whole-node edit carried through from an archive.</summary>
public sealed record ImportedEdit(string SectorPath, int ExpectedNodes, int Index, string NodeType, bool Deleted)
{
    public string Name { get; init; } = "";
    public Vector3? Position { get; init; }
    public Quaternion? Rotation { get; init; }
    public Vector3? Scale { get; init; }

    /// <summary>
    /// -1 means no part count is expected.
    /// </summary>
    public int ExpectedParts { get; init; } = -1;

    /// <summary>
    /// Per-part overrides for a prefab part-edit. Empty means every part takes the node's edit.
    /// </summary>
    public ImmutableArray<ImportedPartEdit> Parts { get; init; } = ImmutableArray<ImportedPartEdit>.Empty;

    /// <summary>True when the edit carries no per-part overrides.</summary>
    [JsonIgnore]
    public bool WholeNode => Parts.IsDefaultOrEmpty;
}

/// <summary>A source world read into LANVORIO's vocabulary.</summary>
public sealed class WorldImport(string format, string name)
{
    public string Format { get; } = format;
    public string Name { get; set; } = name;

    public List<ImportedObject> Objects { get; } = [];
    public List<ImportedEdit> Edits { get; } = [];

    /// <summary>What the reader could not carry, keyed by skip reason.</summary>
    public SortedDictionary<string, int> Skipped { get; } = new(StringComparer.Ordinal);
    public List<string> Notes { get; } = [];

    /// <summary>
    /// A missing reason counts from zero, so the first Skip of a kind stores count; a zero or
    /// negative count is added as given.
    /// </summary>
    public void Skip(string kind, int count = 1) => Skipped[kind] = Skipped.GetValueOrDefault(kind) + count;
    /// <summary>
    /// Notes keep first-seen order and drop exact duplicates, with a linear scan per call.
    /// </summary>
    public void Note(string text) { if (!Notes.Contains(text)) Notes.Add(text); }

    /// <summary>
    /// Edits are appended without folder changes or deduplication, and skip counts from both
    /// imports are summed per reason.
    /// </summary>
    public void Add(WorldImport other, string? folder = null)
    {
        foreach (var o in other.Objects)
            Objects.Add(folder is null ? o : o with { Folder = o.Folder.Insert(0, folder) });
        Edits.AddRange(other.Edits);
        foreach (var (kind, n) in other.Skipped) Skip(kind, n);
        foreach (var n in other.Notes) Note(n);
    }

    /// <summary>The outliner folders deepest kept for one object.</summary>
    public const int MaximumFolderDepth = 8;

    /// <summary>
    /// A node's source folders as outliner folders: names trimmed, blank ones and a folder named
    /// as its parent dropped, and at most <see cref="MaximumFolderDepth"/> outermost levels.
    /// </summary>
    public static ImmutableArray<string> Shorten(ImmutableArray<string> folder)
    {
        var kept = ImmutableArray.CreateBuilder<string>();
        foreach (var name in folder.IsDefault ? [] : folder)
        {
            var trimmed = name?.Trim() ?? "";
            if (trimmed.Length == 0 || kept.Count > 0 && kept[^1] == trimmed) continue;
            if (kept.Count == MaximumFolderDepth) break;
            kept.Add(trimmed);
        }
        return kept.ToImmutable();
    }

    public (Vector3 Min, Vector3 Max)? Bounds()
    {
        // An empty import has no bounds; returning null avoids handing back the MaxValue/MinValue
        // seeds as a box.
        if (Objects.Count == 0) return null;
        // Seeds start inverted so the first position sets both corners, e.g. a single object at
        // (1,2,3) gives Min = Max = (1,2,3).
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var o in Objects)
        {
            // Only positions count, not scale or collision extents, so the box can be smaller than
            // the objects it holds.
            min = Vector3.Min(min, o.Transform.Position);
            max = Vector3.Max(max, o.Transform.Position);
        }
        return (min, max);
    }
}
