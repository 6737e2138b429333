using System.Collections.Immutable;
using LANVORIO.Core;

namespace LANVORIO.Studio.Session;

/// <summary>Document changes made many objects at a time, each as one undo step, for the bridge,
/// prefabs, imports and collision fitting.</summary>
internal sealed partial class StudioSession
{
    /// <summary>Runs one change of the document the way the session's own edits run: a refused
    /// change is reported in <see cref="Error"/> instead of thrown. False when it was refused.</summary>
    public bool ApplyDocument(Action change) => Apply(change);

    /// <summary>Adds placements, elements and collisions (with the project materials they wear) as
    /// one undo step, and selects them when asked. Returns their ids, or null when the document
    /// refused them (<see cref="Error"/> says why).</summary>
    public IReadOnlyList<string>? AddBatch(IEnumerable<AuthoredPlacement> added, IEnumerable<AuthoredElement> elements,
        IEnumerable<AuthoredCollision> collisions, string undoName, bool select = true, IReadOnlyList<ProjectMaterial>? materials = null)
    {
        IReadOnlyList<string>? ids = null;
        if (!Apply(() => ids = Document.AddMany(added, elements, collisions, undoName, materials))) return null;
        ElementVersion++;
        _nextPlan = 0;
        if (select) SelectMany(ids!);
        return ids;
    }

    /// <summary>Moves objects, all as one undo step; false when the document refused it.</summary>
    public bool TransformBatch(IReadOnlyDictionary<string, PlacementTransform> transforms) =>
        Apply(() => Document.TransformMany(transforms));

    /// <summary>Deletes objects as one undo step, with the collision and the occluders that stand for
    /// them (those that can be edited); the deleted ones leave the selection.</summary>
    public bool DeleteBatch(IEnumerable<string> ids)
    {
        var given = ids.ToArray();
        var targets = given.Concat(given.SelectMany(id => Document.CollisionOf(id).Concat(Document.OccludersOf(id)))
                .Where(id => Document.TryGetObject(id) is { CanEdit: true, Deleted: false }))
            .Distinct(StringComparer.Ordinal).ToArray();
        if (!Apply(() => Document.DeleteMany(targets))) return false;
        if (targets.Any(_selectionSet.Contains)) SelectMany(_selection.Except(targets, StringComparer.Ordinal).ToArray());
        return true;
    }

    /// <summary>Copies objects in place as one undo step; returns the copies' ids, or null when the
    /// document refused it.</summary>
    public IReadOnlyList<string>? DuplicateBatch(IEnumerable<string> ids)
    {
        var targets = ids.ToArray();
        IReadOnlyList<string>? created = null;
        return Apply(() => created = Document.DuplicateMany(targets)) ? created : null;
    }

    /// <summary>A placed copy's slot materials: one per slot, the last given for it, and none
    /// without a slot or a material.</summary>
    private static ImmutableArray<SlotMaterial> CompactOverrides(ImmutableArray<SlotMaterial> materials) =>
        materials.IsDefaultOrEmpty ? []
        : [.. materials.Where(m => !string.IsNullOrEmpty(m.Slot) && !string.IsNullOrEmpty(m.Material))
            .GroupBy(m => m.Slot, StringComparer.Ordinal).Select(g => g.Last())];
}
