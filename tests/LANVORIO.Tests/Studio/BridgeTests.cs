/*
 * Drives the studio through its JSON command bridge. Answer sends one request against the harness
 * view and returns the JSON reply. Each test then checks the session document directly, so that a
 * reply claiming success matches a real change and a refusal matches none. The Studio collection
 * stops xUnit from running these tests in parallel with the other studio tests.
 */
using System.Numerics;
using System.Text.Json;
using Xunit;
using static LANVORIO.Tests.Studio.StudioHarness;

namespace LANVORIO.Tests.Studio;

[Collection("Studio")]
public sealed class BridgeTests
{
    [Fact]
    public async Task APlacedObjectIsFoundByAQueryAndMovedByATransform()
    {
        using var studio = await StudioHarness.StartAsync();
        using var bridge = Bridge();
        var s = studio.Session;

        // Positions are written as [x, y, z] arrays, and a successful place answers with the new
        // objects' ids in request order.
        var placed = await Answer(bridge, studio.View,
            """{"op":"api.place","items":[{"asset":"base/environment/props/crate_a.mesh","position":[20,-10,0],"name":"Bridge crate"}]}""");
        Assert.True(placed.GetProperty("ok").GetBoolean(), placed.ToString());
        var id = placed.GetProperty("ids")[0].GetString()!;
        Assert.Equal(new Vector3(20, -10, 0), s.Document.TryGetObject(id)!.Transform.Position);

        // The query covers a 3-unit radius around the crate and only project objects, so the new
        // crate must be the only match.
        var found = await Answer(bridge, studio.View, """{"op":"api.query","center":[20,-10,0],"radius":3,"source":"project"}""");
        Assert.Equal(1, found.GetProperty("total").GetInt32());
        Assert.Equal("Bridge crate", found.GetProperty("objects")[0].GetProperty("name").GetString());

        // The $$ raw string leaves single braces as literal JSON, and only {{id}} is interpolated;
        // "all" is true when every item applied.
        var moved = await Answer(bridge, studio.View, $$"""{"op":"api.transform","items":[{"id":"{{id}}","offset":[0,5,0]}]}""");
        Assert.True(moved.GetProperty("all").GetBoolean(), moved.ToString());
        // The offset is added to the position: (20, -10, 0) + (0, 5, 0) gives (20, -5, 0).
        Assert.Equal(new Vector3(20, -5, 0), s.Document.TryGetObject(id)!.Transform.Position);

        var status = await Answer(bridge, studio.View, """{"op":"api.status"}""");
        // After the place and transform, the project must report itself dirty, and its undo label
        // must match the document's UndoName.
        Assert.True(status.GetProperty("project").GetProperty("dirty").GetBoolean());
        Assert.Equal(s.Document.UndoName, status.GetProperty("project").GetProperty("undo").GetString());
    }

    [Fact]
    public async Task AnUnknownCommandOrAMissingParameterAnswersOkFalseAndChangesNothing()
    {
        using var studio = await StudioHarness.StartAsync();
        using var bridge = Bridge();
        // The object count is taken before any command, so it can show afterwards that nothing was
        // added.
        var objects = studio.Session.Document.Objects().Count();

        var unknown = await Answer(bridge, studio.View, """{"op":"api.levitate"}""");
        var noPath = await Answer(bridge, studio.View, """{"op":"api.sounds.import"}""");
        var noPosition = await Answer(bridge, studio.View, """{"op":"api.place","items":[{"asset":"base/environment/props/crate_a.mesh"}]}""");

        // The error text is compared exactly, as is the one for the import sent without a path.
        Assert.Equal((false, "Unknown command api.levitate"), (unknown.GetProperty("ok").GetBoolean(), unknown.GetProperty("error").GetString()));
        Assert.Equal((false, "path is required."), (noPath.GetProperty("ok").GetBoolean(), noPath.GetProperty("error").GetString()));
        // Only the failure flag is checked for an item without a position; the error message is
        // not compared.
        Assert.False(noPosition.GetProperty("ok").GetBoolean());
        Assert.Equal(objects, studio.Session.Document.Objects().Count());
        // CanUndo stays false, which shows that none of the three refused commands recorded an
        // undo step.
        Assert.False(studio.Session.Document.CanUndo);
    }

    [Fact]
    public async Task AFolderListingAndAMeasureTakeTheirParametersAsWritten()
    {
        using var studio = await StudioHarness.StartAsync();
        using var bridge = Bridge();

        var folder = await Answer(bridge, studio.View, """{"op":"api.assets.folder","folder":"base/environment/props/"}""");
        // The folder is given with forward slashes and a trailing slash, but the listing answers
        // with backslash-separated paths.
        Assert.Contains(folder.GetProperty("files").EnumerateArray(), f => f.GetString() == @"base\environment\props\crate_a.mesh");

        var space = await Answer(bridge, studio.View, """{"op":"api.measure.space","position":[0,0,1.2],"heading":10,"directions":4,"max_distance":1,"show":false}""");
        // Four directions from heading 10 are 90 degrees apart: 10, 100, 190 and 280. All four
        // must come back as open within a max_distance of 1.
        Assert.Equal([10f, 100f, 190f, 280f], space.GetProperty("open_headings").EnumerateArray().Select(h => h.GetSingle()));
    }

    [Fact]
    public async Task AModelWhoseTexturesShareAFileNameIsAnalyzed()
    {
        using var studio = await StudioHarness.StartAsync();
        using var bridge = Bridge();
        // The temporary folder is deleted in the finally block, even if an assertion fails.
        var folder = Directory.CreateTempSubdirectory("lanvorio-model-").FullName;
        try
        {
            // The two subfolders each get an empty diffuse.png, so two different texture paths
            // share one file name.
            foreach (var sub in new[] { "a", "b" }) File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, sub)).FullName, "diffuse.png"), []);
            File.WriteAllText(Path.Combine(folder, "box.mtl"), "newmtl one\nmap_Kd a/diffuse.png\nnewmtl two\nmap_Kd b/diffuse.png\n");
            // Each face uses a different material, so both texture references are in use by the
            // model.
            File.WriteAllText(Path.Combine(folder, "box.obj"), "mtllib box.mtl\nv 0 0 0\nv 1 0 0\nv 0 1 0\nusemtl one\nf 1 2 3\nusemtl two\nf 1 3 2\n");

            // JsonSerializer builds the request so that backslashes in the temporary path are
            // escaped in the JSON.
            var analysis = await Answer(bridge, studio.View, JsonSerializer.Serialize(new { op = "api.custom.analyze", path = Path.Combine(folder, "box.obj") }));
            Assert.True(analysis.GetProperty("ok").GetBoolean(), analysis.ToString());
            // Textures are keyed by file name, and the shared name must come back true rather than
            // making the analysis fail.
            Assert.True(analysis.GetProperty("textures").GetProperty("diffuse.png").GetBoolean());
        }
        finally { Directory.Delete(folder, true); }
    }
}
