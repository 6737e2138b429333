/*
 * Feeds parsed JSON to the World Builder and ArchiveXL readers and checks what they make of it.
 * WorldBuilderReader.Read takes a file, its name and a callback that returns a group's objects
 * file or null. It detects whether the file is a project or an export and returns imported objects
 * with kind, resource, transform, folder and hidden flag, counting anything it cannot use in
 * Skipped. ArchiveXlReader.Read fills a WorldImport with notes and node edits and returns the
 * streaming block paths.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using LANVORIO.Core;
using LANVORIO.Core.Import;
using Xunit;

namespace LANVORIO.Tests.Core;

public class ImportTests
{
    [Fact]
    public void WorldBuilderProjectReadsItsGroupsIntoObjects()
    {
        // A project file only lists group names; the objects come from the callback, and "gone"
        // gets null.
        var project = JsonNode.Parse("""{ "name": "Plaza", "groups": ["street", "gone"] }""")!;
        var street = JsonNode.Parse("""
            { "name": "street", "childs": [
                { "name": "lamp", "spawnable": { "modulePath": "mesh/mesh", "spawnData": "base\\lamp.mesh", "app": "red",
                    "position": { "x": 1, "y": 2, "z": 3, "w": 1 }, "rotation": { "roll": 0, "pitch": 0, "yaw": 90 } } },
                { "name": "walls", "visible": false, "childs": [
                    { "name": "wall", "spawnable": { "modulePath": "physics/collider", "shape": 0, "preset": 1, "material": "metal.physmat",
                        "extents": { "x": 2, "y": 0.5, "z": 1 } } },
                    { "name": "odd", "spawnable": { "modulePath": "meta/weather" } } ] } ] }
            """);
        var read = WorldBuilderReader.Read(project, "plaza.json", group => group == "street" ? street : null);

        Assert.Equal("Plaza", read.Name);
        Assert.Equal(2, read.Objects.Count);
        // The lamp is read first and the collider second; the weather object is skipped, so 2 of
        // the 3 spawnables become objects.
        var lamp = read.Objects[0];
        // The module path mesh/mesh makes a mesh, spawnData becomes its resource and app its
        // appearance.
        Assert.Equal((ImportedKind.Mesh, "base\\lamp.mesh", "red"), (lamp.Kind, lamp.Resource, lamp.Appearance));
        // The position's w is dropped.
        Assert.Equal(new Vector3(1, 2, 3), lamp.Transform.Position);
        // A yaw of 90 becomes a quarter turn about Z; only the Z component is compared.
        Assert.Equal(Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2).Z, lamp.Transform.Rotation.Z, 4);
        Assert.Equal("street", string.Join("/", lamp.Folder));
        var wall = read.Objects[1];
        Assert.Equal(ImportedKind.Collision, wall.Kind);
        // The wall's own entry has no visible field; it is hidden because the walls group above it
        // has visible false.
        Assert.True(wall.Hidden);
        // Folder holds the group name and then each nesting level down to the object.
        Assert.Equal("street/walls", string.Join("/", wall.Folder));
        // Shape 0 reads as Box, preset 1 picks entry 1 of Presets, and the extents become the
        // size.
        Assert.Equal((CollisionShapeKind.Box, WorldBuilderReader.Presets[1], "metal.physmat", new Vector3(2, 0.5f, 1)),
            (wall.Shapes[0].Kind, wall.Shapes[0].Preset, wall.Shapes[0].Material, wall.Shapes[0].Size));
        // The object of an unknown class and the group without a file are counted, not lost silently.
        Assert.Equal(1, read.Skipped["meta/weather"]);
        Assert.Equal(1, read.Skipped["groups whose objects file is missing"]);
    }

    [Fact]
    public void WorldBuilderExportReadsItsNodes()
    {
        // The shape the project's own World Builder export writes.
        var export = JsonNode.Parse("""
            { "version": "1.0.4", "name": "plaza", "xlFormat": 0, "sectors": [ { "name": "plaza_0", "nodes": [
                { "type": "worldMeshNode", "name": "bench", "position": { "x": 5, "y": 6, "z": 7 },
                  "rotation": { "i": 0, "j": 0, "k": 0.7071068, "r": 0.7071068 }, "scale": { "x": 2, "y": 2, "z": 2 },
                  "data": { "mesh": { "DepotPath": { "$storage": "string", "$value": "base\\bench.mesh" } },
                            "meshAppearance": { "$storage": "string", "$value": "default" } } },
                { "type": "worldTerrainProxyMeshNode", "data": {} } ] } ] }
            """)!;
        // A file with sectors of typed nodes is detected as an export.
        Assert.Equal(WorldBuilderReader.FileKind.Export, WorldBuilderReader.Detect(export));
        var read = WorldBuilderReader.Read(export, "plaza_exported.json", _ => null);
        var bench = Assert.Single(read.Objects);
        Assert.Equal((ImportedKind.Mesh, "bench", "base\\bench.mesh"), (bench.Kind, bench.Name, bench.Resource));
        // The fields i, j, k and r map to the quaternion's X, Y, Z and W, and the mesh path is
        // taken from DepotPath's $value.
        Assert.Equal(new PlacementTransform(new(5, 6, 7), new(0, 0, 0.7071068f, 0.7071068f), new(2)), bench.Transform);
        // Node types the reader does not turn into objects are counted under their type.
        Assert.Equal(1, read.Skipped["worldTerrainProxyMeshNode"]);
    }

    [Fact]
    public void AFileThatIsNotAWorldBuilderFileIsRefused()
    {
        var other = JsonNode.Parse("""{ "streaming": { } }""")!;
        // A file of neither shape is detected as None, and Read throws rather than return an empty
        // import.
        Assert.Equal(WorldBuilderReader.FileKind.None, WorldBuilderReader.Detect(other));
        Assert.Throws<InvalidDataException>(() => WorldBuilderReader.Read(other, "mod.json", _ => null));
    }

    [Fact]
    public void ArchiveXlReadsBlocksAndNodeEdits()
    {
        // YAML gives every scalar as text, so numbers come as strings too.
        var file = JsonNode.Parse("""
            { "factories": [], "streaming": { "blocks": ["mod\\a.streamingblock", ""], "sectors": [ { "path": "base\\x.streamingsector", "expectedNodes": "12",
                "nodeDeletions": [ { "index": 3, "type": "worldCollisionNode", "actorDeletions": [[1, 2], 4], "expectedActors": 5 }, { "index": 4 } ],
                "nodeMutations": [ { "index": "5", "position": [1, 2, 3], "orientation": { "i": 0, "j": 0, "k": 0, "r": 2 } }, { "index": 6 }, { "type": "x" } ] } ] } }
            """)!;
        var import = new WorldImport("ArchiveXL file", "mod");
        // Read returns the block paths and records notes and edits in import.
        var blocks = ArchiveXlReader.Read(file, import);

        // The empty block entry is dropped.
        Assert.Equal(["mod\\a.streamingblock"], blocks);
        // Factories are not imported, but they leave a note.
        Assert.Contains(import.Notes, n => n.Contains("factories"));
        // A mutation that changes nothing and one without an index give no edit.
        Assert.Equal(3, import.Edits.Count);
        var parts = import.Edits[0];
        // The string "12" parses to 12; this deletion lists actorDeletions, so it removes only
        // parts, WholeNode is false and ExpectedParts takes expectedActors.
        Assert.Equal(("base\\x.streamingsector", 12, 3, false, 5), (parts.SectorPath, parts.ExpectedNodes, parts.Index, parts.WholeNode, parts.ExpectedParts));
        // A pair gives an index and a shape; a bare number gives the index with shape -1.
        Assert.Equal([(1, 2), (4, -1)], parts.Parts.Select(p => (p.Index, p.Shape)));
        // A deletion with only an index removes the whole node.
        Assert.True(import.Edits[1] is { Deleted: true, WholeNode: true, Index: 4 });
        var moved = import.Edits[2];
        // The index "5" is parsed from text, and the orientation with r of 2 comes out as
        // identity.
        Assert.Equal((5, new Vector3(1, 2, 3), Quaternion.Identity), (moved.Index, moved.Position, moved.Rotation));
    }
}
