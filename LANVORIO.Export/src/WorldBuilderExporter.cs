/*
 * Turns a project's added mesh placements into one JSON document for the entSpawner import script
 * and writes it to disk with a report. Build validates the project, sorts the added objects,
 * checks each mesh through the optional resolver and emits a single sector whose bounds enclose
 * every position plus a margin. Write rejects output folders inside the game directory, calls
 * Build, writes the file and lists the limitations. GroupName supplies both the document name and
 * the file name.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LANVORIO.Core;

namespace LANVORIO.Export;

/// <summary>
/// The outcome of a World Builder export: the written file, its group, the node
/// counts and the limitations the user should know about.
/// </summary>
public sealed record WorldBuilderReport(
    string JsonPath,
    string GroupName,
    int ExportedNodes,
    int SkippedTransforms,
    int SkippedDeletions,
    string TargetImporter,
    string[] Limitations);

public static partial class WorldBuilderExporter
{
    /// <summary>The WorldBuilder toolchain version the format targets.</summary>
    public const string ImporterVersion = "1.0.4";

    /// <summary>Human-readable identification of the consuming toolchain.</summary>
    public const string TargetImporter = "CP77_entSpawner import_object_spawner.wscript 1.0.4 (commit d9680f4d7caaaf001c214e4614cc6d68cceeb0d3)";

    /// <summary>
    /// These values are copied unchanged into every emitted node.
    /// </summary>
    private const float PrimaryRange = 120f;
    private const float SecondaryRange = 100f;
    private const int Uk10 = 1024;
    private const int Uk11 = 512;
    /// <summary>
    /// Pads the sector bounds on each axis: added positions with x from 10 to 30 give a sector min
    /// x of -140 and a max x of 180.
    /// </summary>
    private const float StreamingMargin = 150f;

    public static string GroupName(string projectName)
    {
        // Runs of characters outside a-z, 0-9 and underscore collapse to one underscore before the
        // ends are trimmed, so " My World! " becomes "my_world".
        var sanitized = InvalidName().Replace(projectName.Trim().ToLowerInvariant(), "_").Trim('_');
        // A name made only of invalid characters, such as "!!!", falls back to this fixed name.
        if (sanitized.Length == 0) sanitized = "lanvorio_world";
        if (sanitized.Length <= 48) return sanitized;
        // The cut happens after trimming, so a 48-character prefix can still end in an underscore.
        return sanitized[..48];
    }

    public static JsonObject Build(ProjectData project, Func<MeshReference, bool>? resolves = null)
    {
        EditorDocument.ValidateProject(project);
        // Ordinal sorting by Id gives the same node order on every run, whatever the dictionary
        // order.
        var added = project.Changes.Added.Values.OrderBy(a => a.Id, StringComparer.Ordinal).ToArray();
        if (added.Length == 0)
            throw new InvalidOperationException("World Builder export needs at least one added object; it cannot express edits to existing placements.");

        foreach (var placement in added)
        {
            // With a resolver, the first mesh it rejects aborts the export before any node is
            // built; with null, meshes go unchecked.
            if (resolves is not null && !resolves(placement.Mesh))
                throw new FileNotFoundException("Added mesh is not present in this archive profile: " + placement.Mesh.Path);
        }

        var group = GroupName(project.Name);
        var origins = added.Select(a => a.Transform.Position).ToArray();
        // Aggregate needs a non-empty sequence, which the earlier check guarantees.
        var min = origins.Aggregate(Vector3.Min) - new Vector3(StreamingMargin);
        var max = origins.Aggregate(Vector3.Max) + new Vector3(StreamingMargin);
        var nodes = new JsonArray();
        foreach (var placement in added)
        {
            // The rotation quaternion's X, Y, Z and W are written as i, j, k and r, and the
            // position doubles as the streaming reference point.
            var transform = placement.Transform.Validated();
            // An empty or null appearance is written as "default".
            nodes.Add(new JsonObject
            {
                ["type"] = "worldMeshNode", ["name"] = placement.Name, ["position"] = Vector(transform.Position), ["streamingRefPoint"] = Vector(transform.Position),
                ["rotation"] = new JsonObject { ["i"] = transform.Rotation.X, ["j"] = transform.Rotation.Y, ["k"] = transform.Rotation.Z, ["r"] = transform.Rotation.W }, ["scale"] = Vector(transform.Scale), ["primaryRange"] = PrimaryRange, ["secondaryRange"] = SecondaryRange, ["uk10"] = Uk10, ["uk11"] = Uk11, ["nodeRef"] = "",
                ["data"] = new JsonObject { ["mesh"] = new JsonObject { ["DepotPath"] = new JsonObject { ["$storage"] = "string", ["$value"] = placement.Mesh.Path } },
                    ["meshAppearance"] = new JsonObject { ["$storage"] = "string", ["$value"] = string.IsNullOrEmpty(placement.Mesh.Appearance) ? "default" : placement.Mesh.Appearance } },
            });
        }

        // The document holds exactly one level-1 Exterior sector, named after the group with a
        // "_0" suffix.
        return new JsonObject
        {
            ["version"] = ImporterVersion,
            ["name"] = group,
            ["xlFormat"] = 0,
            ["sectors"] = new JsonArray(new JsonObject { ["name"] = group + "_0", ["category"] = "Exterior", ["level"] = 1, ["min"] = Vector(min), ["max"] = Vector(max), ["variantIndices"] = new JsonArray(0), ["nodes"] = nodes }),
        };
    }

    private static JsonObject Vector(Vector3 v) => new() { ["x"] = v.X, ["y"] = v.Y, ["z"] = v.Z };

    public static WorldBuilderReport Write(ProjectData project, string outputDirectory, string gameDirectory, Func<MeshReference, bool>? resolves = null)
    {
        var path = Path.GetFullPath(outputDirectory);
        // Both sides end in a separator, so a game folder "C:\Game" does not match "C:\GameMods",
        // while the game folder itself and its subfolders are rejected.
        var game = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameDirectory)) + Path.DirectorySeparatorChar;
        if ((path + Path.DirectorySeparatorChar).StartsWith(game, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose an export folder outside the game installation.");
        // Build runs before the directory is created, so a failed build leaves nothing on disk.
        var document = Build(project, resolves);
        var group = document["name"]!.GetValue<string>();
        Directory.CreateDirectory(path);
        var target = Path.Combine(path, group + "_exported.json");
        var temporary = target + ".tmp";
        // The JSON is written to a .tmp file and then moved over the target, so an earlier export
        // is replaced only by a completed file.
        File.WriteAllText(temporary, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, target, overwrite: true);

        // Modified entries that are not deleted are counted as moved.
        var moved = project.Changes.Modified.Values.Count(m => !m.Deleted);
        var deleted = project.Changes.Modified.Values.Count(m => m.Deleted);
        var limitations = new List<string>
        {
            "Only added static meshes are exported, as worldMeshNode entries in one Exterior level-1 sector.",
            "Run the entSpawner import script inside WolvenKit to build the sectors, block and .xl file; LANVORIO does not pack them for this backend.",
            "Compatibility with the importer is structural until verified in WolvenKit.",
        };
        // Inserting at index 0 puts these notes ahead of the fixed ones; when both are added, the
        // materials note ends up first.
        if (moved + deleted > 0)
            limitations.Insert(0, $"Skipped {moved} moved and {deleted} deleted vanilla placements: World Builder cannot patch existing sectors. Use the ArchiveXL export for them.");
        var materialized = project.Changes.Added.Values.Count(a => !a.Materials.IsDefaultOrEmpty);
        if (materialized > 0)
            limitations.Insert(0, $"{materialized} mesh(es) wear project materials: this backend exports them with their own materials. Use the ArchiveXL or Open77 export to keep the materials.");

        // Every added placement becomes one node, so the added count equals the node count.
        return new(target, group, project.Changes.Added.Count, moved, deleted, TargetImporter, limitations.ToArray());
    }

    [GeneratedRegex("[^a-z0-9_]+")] private static partial Regex InvalidName();
}
