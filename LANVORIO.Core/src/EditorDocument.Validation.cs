/*
 * Checks a whole loaded project and throws InvalidDataException naming the first problem it finds.
 * It first refuses the null collections a JSON file can carry. It then checks that every entry is
 * stored under its own id or hash, and that modified and added objects, elements, collisions,
 * roads, elevators and zones never share an id. Finally it runs each record's own validation,
 * prefixing its message with the entry's id.
 */
namespace LANVORIO.Core;

public sealed partial class EditorDocument
{
    /// <summary>Checks a whole project; throws <see cref="InvalidDataException"/> naming what is wrong.</summary>
    public static void ValidateProject(ProjectData project)
    {
        if (project is null) throw new InvalidDataException("Empty project.");
        // Only schema version 1 is accepted.
        if (project.SchemaVersion != 1) throw new InvalidDataException($"Unsupported project version {project.SchemaVersion}.");
        if (string.IsNullOrWhiteSpace(project.Name)) throw new InvalidDataException("A project needs a name.");
        var c = project.Changes;
        // A JSON file can name any collection null, which the records never do.
        if (project.Sources is null || c is null || c.Modified is null || c.Added is null || c.Roads is null || c.Elements is null
            || c.Collisions is null || c.Outliner is null || c.Traffic is null || c.Elevators is null || c.Terrain is null
            || c.Materials is null || c.Notes is null || c.NavZones is null || c.NavTiles is null)
            throw new InvalidDataException("The project's change set is incomplete.");
        // A null source, or one whose Hash differs from its key, fails. The key is shown in
        // hexadecimal, padded to 16 digits.
        foreach (var (hash, source) in project.Sources)
            if (source is null || source.Hash != hash) throw new InvalidDataException($"Source sector {hash:x16} is stored under another hash.");

        // Objects, roads, elevators and zones share one space of ids.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // A null record or id never equals its key, so it fails here before Check dereferences the
        // record.
        void Id(string key, string? id)
        {
            if (id != key) throw new InvalidDataException($"{key} is stored under another id ({id}).");
            if (!ids.Add(id)) throw new InvalidDataException($"Duplicate id {id}.");
        }
        // Prefixes a record's message with its entry, as in "road3: …". Only InvalidDataException
        // is wrapped; other exceptions pass through unchanged.
        static void Check(string id, Action check)
        {
            try { check(); }
            catch (InvalidDataException e) { throw new InvalidDataException($"{id}: {e.Message}", e); }
        }
        foreach (var (id, edit) in c.Modified)
        {
            Id(id, edit?.Source?.ObjectId);
            // A modified entry without a transform passes.
            Check(id, () => edit!.Transform?.Validated());
        }
        foreach (var (id, added) in c.Added)
        {
            Id(id, added?.Id);
            Check(id, () =>
            {
                // A zero mesh hash is refused just like a missing mesh.
                if (added!.Mesh is null || added.Mesh.Hash == 0) throw new InvalidDataException("An added object needs a mesh.");
                added.Transform.Validated();
                added.Occluder?.Validated();
                // The distance must already equal what ValidStreamingDistance makes of it, so an
                // out-of-range value fails here instead of being changed.
                if (added.StreamingDistance is { } d && ValidStreamingDistance(d) != d)
                    throw new InvalidDataException("The streaming distance is out of range.");
                if (added.MeshEdit is { } meshEdit) MeshEditing.MeshEdits.Validate(meshEdit, added.Mesh);
            });
        }
        foreach (var (id, element) in c.Elements) { Id(id, element?.Id); Check(id, () => element!.Validated()); }
        foreach (var (id, collision) in c.Collisions) { Id(id, collision?.Id); Check(id, () => collision!.Validated()); }
        foreach (var (id, road) in c.Roads) { Id(id, road?.Id); Check(id, () => road!.Validated()); }
        foreach (var (id, elevator) in c.Elevators) { Id(id, elevator?.Id); Check(id, () => elevator!.Validated()); }
        foreach (var (id, zone) in c.NavZones) { Id(id, zone?.Id); Check(id, () => zone!.Validated()); }
        foreach (var (key, lane) in c.Traffic)
        {
            // The key comparison also catches a null lane, so lane is not null on the next line.
            if (lane?.Key != key || !TrafficKeys.IsValid(key)) throw new InvalidDataException($"Traffic lane {key} has an invalid key.");
            Check(key, () => lane.State.Validated());
        }
        foreach (var (id, material) in c.Materials)
        {
            if (material?.Id != id || string.IsNullOrWhiteSpace(material.Name)) throw new InvalidDataException($"Material {id} has an invalid id or no name.");
            Check(id, () => MaterialDefinitions.Validated(material.Material));
        }
        // A default Points array is refused before Any would enumerate it, and any non-finite
        // point fails.
        foreach (var (id, note) in c.Notes)
            if (note?.Id != id || note.Points.IsDefault || note.Points.Any(p => !float.IsFinite(p.X + p.Y + p.Z)))
                throw new InvalidDataException($"Note {id} has an invalid id or point.");
        // Only the presence of the tile's data is checked.
        foreach (var (key, tile) in c.NavTiles)
            if (tile?.Data is null) throw new InvalidDataException($"Navigation tile {key} has no data.");
        c.Outliner.Validated();
    }
}
