/*
 * Turns a project's placement edits, plus optional extra node deletions, proxy corrections,
 * resource patches and on-screen texts, into one indented JSON manifest string. Build first
 * validates the project against fresh sector snapshots, then groups modified placements by sector
 * hash and placement index, emitting each sector's path, expected node count and its nodeMutations
 * and nodeDeletions arrays. Extra deletions and proxy corrections are then merged into the same
 * sector entries, matched by path without regard to case. Node and Transform supply the shared
 * type/index object and the position, orientation and scale arrays.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Formats.Terrain;

namespace LANVORIO.Export;

public static class ArchiveXlConfiguration
{
    public const string TargetVersion = "1.27.1";

    /// <summary>
    /// freshSources must hold a snapshot for every sector hash among the modified edits, because
    /// the sector lookup below indexes it directly and throws KeyNotFoundException for a missing
    /// hash.
    /// </summary>
    public static string Build(
        ProjectData project,
        IReadOnlyDictionary<ulong, SectorSnapshot> freshSources,
        string? addedBlock,
        IReadOnlyDictionary<string, string>? patches = null,
        string? texts = null,
        IReadOnlyCollection<ExtraNodeDeletion>? extraDeletions = null,
        IReadOnlyCollection<ProxyCorrection>? proxies = null)
    {
        // Validation runs before any JSON is built, and every message it returns is reported at
        // once, joined by newlines.
        var fault = ExportPreparation.Validate(project, freshSources);
        if (fault.Length != 0)
            throw new InvalidDataException(string.Join(Environment.NewLine, (IEnumerable<string>)fault));

        var root = new JsonObject();
        if (addedBlock is not null)
            root["blocks"] = new JsonArray(JsonValue.Create(addedBlock));
        var resources = new JsonArray();
        // Sorting sectors by hash and placements by index keeps the output the same for the same
        // input, whatever order the edits are stored in.
        foreach (var sector in project.Changes.Modified.Values
                                        .GroupBy(e => e.Source.Sector.Hash)
                                        .OrderBy(g => g.Key))
        {
            var source = freshSources[sector.Key];
            var mutations = new JsonArray();
            var deletions = new JsonArray();
            foreach (var anchored in sector.GroupBy(e => e.Source.PlacementIndex).OrderBy(g => g.Key))
            {
                var anchor = anchored.First().Source;
                var instanced = anchor.NodeType == "worldInstancedMeshNode";
                var bended = ExportPreparation.IsBended(anchor.NodeType);
                var collision = anchor.NodeType == "worldCollisionNode";
                var whole = NodeFamilies.WholeNode.Contains(anchor.NodeType);
                // Because && binds tighter than ||, this rejects a node type outside the five
                // handled families, a bended node with any edit other than a deletion, and a group
                // whose edits disagree with the first on type, expected instances or node index.
                // The >= comparison is evaluated first, so an instance index must be non-negative
                // exactly when the node is instanced or collision: a static mesh edit with
                // instance index 3 gives true != false and throws.
                if (!instanced && !bended && !whole && !collision && anchor.NodeType != "worldStaticMeshNode"
                    || bended && anchored.Any(e => !e.Deleted)
                    || anchored.Any(e => e.Source.InstanceIndex >= 0 != (instanced || collision)
                        || e.Source.NodeType != anchor.NodeType
                        || e.Source.ExpectedInstances != anchor.ExpectedInstances
                        || e.Source.NodeIndex != anchor.NodeIndex))
                    throw new NotSupportedException("Unsupported ArchiveXL edit target: " + anchor.ObjectId);

                // For collision nodes the instance index is an actor index. A deleted actor adds
                // its bare index, while a kept actor adds an [actor, shape] pair for each disabled
                // shape, so deleting actor 2 and disabling shapes 0 and 3 of actor 5 gives [2,
                // [5,0], [5,3]].
                if (collision)
                {
                    var shapeDeletions = new JsonArray();
                    foreach (var edit in anchored.OrderBy(e => e.Source.InstanceIndex))
                    {
                        if (edit.Deleted)
                        {
                            shapeDeletions.Add(JsonValue.Create(edit.Source.InstanceIndex));
                            continue;
                        }
                        // A default DisabledShapes is treated as empty rather than enumerated.
                        foreach (var shape in edit.DisabledShapes.IsDefault ? [] : edit.DisabledShapes)
                            shapeDeletions.Add(new JsonArray(edit.Source.InstanceIndex, shape));
                    }
                    if (shapeDeletions.Count != 0)
                    {
                        var node = Node(anchor);
                        node["expectedActors"] = anchor.ExpectedInstances;
                        node["actorDeletions"] = shapeDeletions;
                        deletions.Add(node);
                    }

                    // Mutations and deletions of the same placement go into separate node objects,
                    // so one placement can appear in both lists.
                    var mutated = anchored.Where(e => e.Transform is not null)
                                          .OrderBy(e => e.Source.InstanceIndex).ToArray();
                    if (mutated.Length != 0)
                    {
                        var node = Node(anchor);
                        node["expectedActors"] = anchor.ExpectedInstances;
                        var changes = new JsonArray();
                        foreach (var edit in mutated)
                        {
                            // Actor mutations carry only position and orientation, so the
                            // Transform helper, which also writes scale, is not used here.
                            var value = edit.Transform!.Value.Validated();
                            changes.Add(new JsonObject
                            {
                                ["index"] = edit.Source.InstanceIndex,
                                ["position"] = new JsonArray(value.Position.X, value.Position.Y, value.Position.Z, 0f),
                                ["orientation"] = new JsonArray(value.Rotation.X, value.Rotation.Y, value.Rotation.Z, value.Rotation.W),
                            });
                        }
                        node["actorMutations"] = changes;
                        mutations.Add(node);
                    }
                    // Skips the instanced and single-node branches, which must not see collision
                    // edits.
                    continue;
                }

                // Instanced meshes also get separate mutation and deletion objects, each repeating
                // expectedInstances.
                if (instanced)
                {
                    var mutated = anchored.Where(e => e.Transform is not null)
                                          .OrderBy(e => e.Source.InstanceIndex).ToArray();
                    if (mutated.Length != 0)
                    {
                        var node = Node(anchor);
                        node["expectedInstances"] = anchor.ExpectedInstances;
                        var changes = new JsonArray();
                        foreach (var edit in mutated)
                        {
                            var entry = new JsonObject { ["index"] = edit.Source.InstanceIndex };
                            Transform(entry, edit.Transform!.Value);
                            changes.Add(entry);
                        }
                        node["instanceMutations"] = changes;
                        mutations.Add(node);
                    }
                    var deleted = anchored.Where(e => e.Deleted).OrderBy(e => e.Source.InstanceIndex).ToArray();
                    if (deleted.Length != 0)
                    {
                        var node = Node(anchor);
                        node["expectedInstances"] = anchor.ExpectedInstances;
                        node["instanceDeletions"] = new JsonArray(deleted.Select(e =>
                                                          (JsonNode)JsonValue.Create(e.Source.InstanceIndex)).ToArray());
                        deletions.Add(node);
                    }
                }
                else
                {
                    // Here the guard has forced a negative instance index, so Single throws
                    // InvalidOperationException if a placement carries more than one edit. An edit
                    // that is neither deleted nor transformed adds nothing.
                    var edit = anchored.Single();
                    var node = Node(anchor);
                    if (edit.Deleted)
                    {
                        deletions.Add(node);
                        continue;
                    }
                    if (edit.Transform is not null)
                    {
                        Transform(node, edit.Transform.Value);
                        mutations.Add(node);
                    }
                }
            }
            // A sector with no output is left out entirely, and its expectedNodes comes from the
            // fresh snapshot.
            if (mutations.Count != 0 || deletions.Count != 0)
            {
                var resource = new JsonObject { ["path"] = source.Resource.Path, ["expectedNodes"] = source.NodeCount };
                if (mutations.Count != 0) resource["nodeMutations"] = mutations;
                if (deletions.Count != 0) resource["nodeDeletions"] = deletions;
                resources.Add(resource);
            }
        }

        // GroupBy keeps the path spelling of the first deletion seen in each group, and that
        // spelling is written when a new sector entry is created.
        foreach (var group in (extraDeletions ?? Array.Empty<ExtraNodeDeletion>())
                              .GroupBy(d => d.SectorPath, StringComparer.OrdinalIgnoreCase)
                              .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var expected = group.First().ExpectedNodes;
            // Every deletion for one sector must agree on the node count, and so must any sector
            // entry already built from project edits.
            if (group.Any(d => d.ExpectedNodes != expected))
                throw new InvalidDataException("Conflicting node counts for " + group.Key + ".");
            var existing = resources.OfType<JsonObject>()
                                    .FirstOrDefault(r => string.Equals((string?)r["path"], group.Key, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                existing = new JsonObject { ["path"] = group.Key, ["expectedNodes"] = expected };
                resources.Add(existing);
            }
            else if ((int?)existing["expectedNodes"] != expected)
            {
                throw new InvalidDataException("The project's edits and the terrain disagree on " + group.Key + "'s node count.");
            }

            if (existing["nodeDeletions"] is not JsonArray deletions)
                existing["nodeDeletions"] = deletions = new JsonArray();
            foreach (var deletion in group.OrderBy(d => d.Placement))
            {
                // Duplicates are detected by index alone. An extra deletion is therefore dropped
                // when that placement already has any deletion entry, including a partial instance
                // or actor deletion, and a repeated extra deletion appears once.
                if (deletions.OfType<JsonObject>().Any(d => (int?)d["index"] == deletion.Placement))
                    continue;
                deletions.Add(new JsonObject { ["type"] = deletion.NodeType, ["index"] = deletion.Placement });
            }
        }

        // Proxy corrections follow the same grouping and node-count checks but are appended to
        // nodeMutations, with the node reference written as its string form.
        foreach (var group in (proxies ?? Array.Empty<ProxyCorrection>())
                              .GroupBy(p => p.SectorPath, StringComparer.OrdinalIgnoreCase)
                              .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var expected = group.First().ExpectedNodes;
            if (group.Any(p => p.ExpectedNodes != expected))
                throw new InvalidDataException("Conflicting node counts for " + group.Key + ".");
            var existing = resources.OfType<JsonObject>()
                                    .FirstOrDefault(r => string.Equals((string?)r["path"], group.Key, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                existing = new JsonObject { ["path"] = group.Key, ["expectedNodes"] = expected };
                resources.Add(existing);
            }
            else if ((int?)existing["expectedNodes"] != expected)
            {
                throw new InvalidDataException("The project's edits and the proxies disagree on " + group.Key + "'s node count.");
            }
            if (existing["nodeMutations"] is not JsonArray mutations)
                existing["nodeMutations"] = mutations = new JsonArray();
            // Each correction adds its own entry in node-index order, with no check against
            // entries already in the list.
            foreach (var proxy in group.OrderBy(p => p.NodeIndex))
                mutations.Add(new JsonObject
                {
                    ["type"] = proxy.NodeType,
                    ["index"] = proxy.NodeIndex,
                    ["nodeRefHash"] = proxy.NodeRef.ToString(),
                    ["nbNodesUnderProxyDiff"] = proxy.Diff,
                });
        }
        // Only blocks and sectors decide whether the export is empty, so patches or texts alone
        // still lead to the exception below.
        if (resources.Count != 0) root["sectors"] = resources;
        if (root.Count == 0) throw new InvalidOperationException("The project has no exportable changes.");
        var manifest = new JsonObject { ["streaming"] = root };
        // Patch paths are sorted ordinally, and each maps to a one-element array holding its
        // resource.
        if (patches is not null && patches.Count > 0)
        {
            var assignments = new JsonObject();
            foreach (var (path, resource) in patches.OrderBy(p => p.Key, StringComparer.Ordinal))
                assignments[path] = new JsonArray(JsonValue.Create(resource));
            manifest["resource"] = new JsonObject { ["patch"] = assignments };
        }
        // The same text string is assigned to every language listed in ElevatorNodes.Languages.
        if (texts is not null)
        {
            var replacements = new JsonObject();
            foreach (var language in ElevatorNodes.Languages)
                replacements[language] = texts;
            manifest["localization"] = new JsonObject { ["onscreens"] = replacements };
        }
        return manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Identifies a node by its type and placement index, the shape shared by every mutation and
    /// deletion entry.
    /// </summary>
    private static JsonObject Node(SourceAnchor anchor) => new()
    {
        ["type"] = anchor.NodeType,
        ["index"] = anchor.PlacementIndex,
    };

    /// <summary>
    /// Validates the transform before writing it, pads the position with a fourth component of 0,
    /// writes the rotation in X, Y, Z, W order and writes three scale components.
    /// </summary>
    private static void Transform(JsonObject node, PlacementTransform value)
    {
        value = value.Validated();
        node["position"] = new JsonArray(value.Position.X, value.Position.Y, value.Position.Z, 0f);
        node["orientation"] = new JsonArray(value.Rotation.X, value.Rotation.Y, value.Rotation.Z, value.Rotation.W);
        node["scale"] = new JsonArray(value.Scale.X, value.Scale.Y, value.Scale.Z);
    }
}
