/*
 * Reads the "streaming" object of an ArchiveXL JSON project: its "blocks" strings are returned,
 * and each sector's node deletions and mutations become ImportedEdit entries appended to
 * import.Edits. Any other top-level key is only reported through import.Note. Read walks the
 * sectors and hands each node object to Edit. Edit collects the per-part edits and uses Vector and
 * Turn to parse positions, scales and orientations given as arrays or as objects. Nodes without a
 * non-negative index, and mutations with nothing to change, are dropped.
 */
using System.Numerics;
using System.Text.Json.Nodes;

namespace LANVORIO.Core.Import;

/// <summary>
/// ArchiveXL's world changes - its streaming array. (The project's other
/// systems restyle the game in ways with no global representation; those are
/// noted, not imported.)
/// </summary>
public static class ArchiveXlReader
{
    public static IReadOnlyList<string> Read(JsonNode root, WorldImport import)
    {
        var blocks = new List<string>();
        if (root is not JsonObject project)
            return blocks;

        // Keys are sorted ordinally so the note does not depend on JSON key order, e.g. keys
        // "streaming", "factories", "animations" yield "animations, factories".
        string[] others = project.Select(p => p.Key).Where(k => k != "streaming").Order(StringComparer.Ordinal).ToArray();
        if (others.Length > 0)
            import.Note("Only the world changes of an ArchiveXL file are imported (streaming); it also has: " + string.Join(", ", others) + ".");

        if (project["streaming"] is not JsonObject block)
            return blocks;

        // A missing or non-array "blocks" falls back to an empty collection, so the loop simply
        // does nothing; null, empty or non-text entries are skipped.
        foreach (JsonNode? value in block["blocks"] as JsonArray ?? [])
        {
            string? text = WorldBuilderReader.Text(value);
            if (!string.IsNullOrEmpty(text))
                blocks.Add(text);
        }

        foreach (JsonNode? value in block["sectors"] as JsonArray ?? [])
        {
            if (value is not JsonObject i) continue;
            string? path = WorldBuilderReader.Text(i["path"]);
            if (string.IsNullOrEmpty(path)) continue;
            // Defaults to -1 when absent and is passed unchanged to every edit read from this
            // sector.
            int expected = (int)WorldBuilderReader.Number(i["expectedNodes"], -1);

            foreach (JsonNode? delete in i["nodeDeletions"] as JsonArray ?? [])
            {
                if (delete is not JsonObject edit) continue;
                // All of a sector's deletions are appended before its mutations.
                ImportedEdit? read = Edit(path, expected, edit, true);
                if (read != null) import.Edits.Add(read);
            }
            foreach (JsonNode? mutation in i["nodeMutations"] as JsonArray ?? [])
            {
                if (mutation is not JsonObject edit) continue;
                ImportedEdit? read = Edit(path, expected, edit, false);
                if (read != null) import.Edits.Add(read);
            }
        }
        return blocks;
    }

    private static ImportedEdit? Edit(string sector, int expected, JsonObject node, bool deletion)
    {
        // A missing index reads as -1, so the node is rejected just like an explicitly negative
        // one.
        int index = (int)WorldBuilderReader.Number(node["index"], -1);
        if (index < 0) return null;
        string type = WorldBuilderReader.Text(node["type"]) ?? "";
        string name = WorldBuilderReader.Text(node["debugName"]) ?? "";

        var items = System.Collections.Immutable.ImmutableArray.CreateBuilder<ImportedPartEdit>();
        int expectedParts = -1;

        if (deletion)
        {
            foreach (JsonNode? part in node["actorDeletions"] as JsonArray ?? [])
            {
                // An actor deletion is either an [actor, shape] pair or a bare number, e.g. [3, 1]
                // gives part 3 with Shape 1 while 5 gives part 5 with no Shape; any other form is
                // ignored.
                if (part is JsonArray pair && pair.Count >= 2)
                    items.Add(new ImportedPartEdit((int)WorldBuilderReader.Number(pair[0], -1), true) { Shape = (int)WorldBuilderReader.Number(pair[1], -1) });
                else if (part is JsonValue)
                    items.Add(new ImportedPartEdit((int)WorldBuilderReader.Number(part, -1), true));
            }
            foreach (JsonNode? part in node["instanceDeletions"] as JsonArray ?? [])
            {
                if (part is JsonValue)
                    items.Add(new ImportedPartEdit((int)WorldBuilderReader.Number(part, -1), true));
            }
            // The expected part count is read only when some part was listed; the actor count is
            // preferred and the instance count is the fallback.
            if (items.Count > 0)
                expectedParts = (int)WorldBuilderReader.Number(node["expectedActors"] ?? node["expectedInstances"], -1);
            // The last argument is true only when neither deletion list yielded a part.
            return new ImportedEdit(sector, expected, index, type, items.Count == 0) { Name = name, ExpectedParts = expectedParts, Parts = items.ToImmutable() };
        }

        // The actor list wins when present; the instance list is read only when "actorMutations"
        // is absent.
        foreach (JsonNode? part in (node["actorMutations"] ?? node["instanceMutations"]) as JsonArray ?? [])
        {
            if (part is not JsonObject mutation) continue;
            items.Add(new ImportedPartEdit((int)WorldBuilderReader.Number(mutation["index"], -1), false)
            {
                Position = Vector(mutation["position"]),
                Rotation = Turn(mutation["orientation"]),
                Scale = Vector(mutation["scale"]),
            });
        }
        if (items.Count > 0)
            expectedParts = (int)WorldBuilderReader.Number(node["expectedActors"] ?? node["expectedInstances"], -1);

        Vector3? position = Vector(node["position"]);
        Vector3? scale = Vector(node["scale"]);
        Quaternion? rotation = Turn(node["orientation"]);
        // A mutation that changes nothing returns null, so Read adds no edit for it.
        if (items.Count == 0 && position == null && rotation == null && scale == null)
            return null;
        return new ImportedEdit(sector, expected, index, type, false)
        {
            Name = name,
            Position = position,
            Rotation = rotation,
            Scale = scale,
            ExpectedParts = expectedParts,
            Parts = items.ToImmutable(),
        };
    }

    private static Vector3? Vector(JsonNode? node)
    {
        // The array form needs at least three elements and reads missing numbers as 0; the object
        // form is delegated to WorldBuilderReader.Vector.
        if (node is JsonArray axis && axis.Count >= 3)
            return new Vector3((float)WorldBuilderReader.Number(axis[0], 0), (float)WorldBuilderReader.Number(axis[1], 0), (float)WorldBuilderReader.Number(axis[2], 0));
        if (node is JsonObject)
            return WorldBuilderReader.Vector(node);
        return null;
    }

    private static Quaternion? Turn(JsonNode? node)
    {
        Quaternion value;
        // The array order is x, y, z, w with w defaulting to 1; the object form uses i, j, k, r
        // and is accepted only when it has an "r" key.
        if (node is JsonArray turn && turn.Count >= 4)
            value = new Quaternion((float)WorldBuilderReader.Number(turn[0], 0), (float)WorldBuilderReader.Number(turn[1], 0), (float)WorldBuilderReader.Number(turn[2], 0), (float)WorldBuilderReader.Number(turn[3], 1));
        else if (node is JsonObject o && o.ContainsKey("r"))
            value = new Quaternion((float)WorldBuilderReader.Number(o["i"], 0), (float)WorldBuilderReader.Number(o["j"], 0), (float)WorldBuilderReader.Number(o["k"], 0), (float)WorldBuilderReader.Number(o["r"], 1));
        else
            return null;
        // A near-zero quaternion (squared length under 1e-8) becomes the identity rather than
        // being divided by its tiny length; anything else is normalized, e.g. [0, 0, 0, 2] becomes
        // (0, 0, 0, 1).
        return value.LengthSquared() < 1e-8f ? Quaternion.Identity : Quaternion.Normalize(value);
    }
}
