using System.Globalization;

namespace LANVORIO.Core;

/// <summary>The merged scene: the resident game sectors with the project's edits over them, and the
/// project's own objects.</summary>
public sealed partial class EditorDocument
{
    private readonly Dictionary<ulong, SectorSnapshot> _sectors = [];
    private readonly Dictionary<string, SourcePlacement> _placements = new(StringComparer.Ordinal);
    // Sectors attached for the project (restored from its sources): streaming does not evict them.
    private readonly HashSet<ulong> _committed = [];

    public IReadOnlyDictionary<ulong, SectorSnapshot> ResidentSectors => _sectors;

    /// <summary>Makes a sector's placements part of the scene, replacing an earlier snapshot of it.
    /// A committed sector stays resident until the document is dropped.</summary>
    public void Attach(SectorSnapshot sector, bool committed)
    {
        var hash = sector.Resource.Hash;
        Forget(hash);
        _sectors[hash] = sector;
        // The first of two placements with one id wins, as in SectorSnapshot.Find.
        foreach (var placement in sector.Placements) _placements.TryAdd(placement.Id, placement);
        if (committed) _committed.Add(hash);
        Revision++;
    }

    /// <summary>Drops a streamed sector from the scene; a committed one stays.</summary>
    public void Evict(ulong hash)
    {
        if (_committed.Contains(hash) || !_sectors.ContainsKey(hash)) return;
        Forget(hash);
        Revision++;
    }

    private void Forget(ulong hash)
    {
        if (!_sectors.Remove(hash, out var old)) return;
        foreach (var placement in old.Placements)
            if (_placements.TryGetValue(placement.Id, out var known) && ReferenceEquals(known, placement)) _placements.Remove(placement.Id);
    }

    /// <summary>Every object of the scene: game placements of the resident sectors (deleted ones
    /// only when asked), then the project's added objects, elements and collisions.</summary>
    public IEnumerable<ScenePlacement> Objects(bool includeRemoved = false)
    {
        foreach (var sector in _sectors.Values)
            foreach (var placement in sector.Placements)
                if (Scene(placement) is var scene && (includeRemoved || !scene.Deleted)) yield return scene;
        var changes = Project.Changes;
        foreach (var added in changes.Added.Values) yield return Scene(added);
        foreach (var element in changes.Elements.Values) yield return Scene(element);
        foreach (var collision in changes.Collisions.Values) yield return Scene(collision);
    }

    public ScenePlacement? TryGetObject(string id)
    {
        var changes = Project.Changes;
        if (changes.Added.TryGetValue(id, out var added)) return Scene(added);
        if (changes.Elements.TryGetValue(id, out var element)) return Scene(element);
        if (changes.Collisions.TryGetValue(id, out var collision)) return Scene(collision);
        return PlacementOf(id) is { } placement ? Scene(placement) : null;
    }

    public ScenePlacement GetObject(string id) => TryGetObject(id) ?? throw new KeyNotFoundException("Unknown object: " + id);

    /// <summary>The game placement with this id in a resident sector, collision actors included.</summary>
    public SourcePlacement? PlacementOf(string id) => _placements.GetValueOrDefault(id) ?? SectorOf(id)?.Find(id);

    /// <summary>The resident sector a game id ("s:{sector hash}:…") names.</summary>
    private SectorSnapshot? SectorOf(string id) =>
        id.Length > 19 && id.StartsWith("s:", StringComparison.Ordinal)
        && ulong.TryParse(id.AsSpan(2, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hash)
            ? _sectors.GetValueOrDefault(hash) : null;

    private ScenePlacement Scene(SourcePlacement placement)
    {
        var edit = Project.Changes.Modified.GetValueOrDefault(placement.Id);
        // An edit made against another version of the node is kept but not applied to this one.
        var mismatch = edit is not null && edit.Source != placement.Source;
        return new ScenePlacement(placement.Id, placement.Name, placement.Mesh, mismatch ? placement.Transform : edit?.Transform ?? placement.Transform,
            placement, !mismatch && edit?.Deleted == true, mismatch,
            mismatch ? "The game's node changed since this project edited it." : placement.Diagnostic ?? "");
    }

    private static ScenePlacement Scene(AuthoredPlacement added) =>
        new(added.Id, added.Name, added.Mesh, added.Transform) { Added = added };

    private static ScenePlacement Scene(AuthoredElement element) =>
        new(element.Id, element.Name, null, element.Transform) { Element = element };

    private static ScenePlacement Scene(AuthoredCollision collision) =>
        new(collision.Id, collision.Name, null, collision.Transform) { AuthoredCollision = collision };

    /// <summary>The project collisions attached to an object.</summary>
    public IReadOnlyList<string> AttachedCollisions(string id) =>
        Project.Changes.Collisions.Values.Where(c => c.AttachedTo == id).Select(c => c.Id).ToArray();

    /// <summary>The collision of an object: the project collisions attached to it, and the game
    /// collision actors of its node.</summary>
    public IReadOnlyList<string> CollisionOf(string id)
    {
        var result = AttachedCollisions(id).ToList();
        if (PlacementOf(id) is { IsCollisionActor: false, Source.PlacementId: not 0 and var node } placement
            && _sectors.GetValueOrDefault(placement.Source.Sector.Hash) is { } sector)
            result.AddRange(sector.CollisionActors.Where(a => a.PlacementId == node).Select(a => sector.CollisionPlacement(a).Id));
        return result;
    }

    /// <summary>The game occluder nodes that stand in for an object's node.</summary>
    public IReadOnlyList<string> OccludersOf(string id) =>
        PlacementOf(id) is { Source.PlacementId: not 0 and var node } placement
        && _sectors.GetValueOrDefault(placement.Source.Sector.Hash) is { } sector
            ? sector.Placements.Where(p => p.OccluderNode && p.ProxyOwner == node).Select(p => p.Id).ToArray()
            : [];

    /// <summary>What a collision or occluder belongs to: the object a project collision is attached
    /// to, or the node whose id a game collision actor or occluder carries; null for none.</summary>
    public string? LinkedTo(string id)
    {
        if (Project.Changes.Collisions.TryGetValue(id, out var collision)) return collision.AttachedTo;
        if (PlacementOf(id) is not { } placement || _sectors.GetValueOrDefault(placement.Source.Sector.Hash) is not { } sector) return null;
        var node = placement.Collision?.PlacementId ?? (placement.OccluderNode ? placement.ProxyOwner : 0);
        return node == 0 ? null
            : sector.Placements.FirstOrDefault(p => p.Source.PlacementId == node && !p.OccluderNode && !p.IsCollisionActor)?.Id;
    }
}
