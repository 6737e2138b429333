using System.Numerics;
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

        var placed = await Answer(bridge, studio.View,
            """{"op":"api.place","items":[{"asset":"base/environment/props/crate_a.mesh","position":[20,-10,0],"name":"Bridge crate"}]}""");
        Assert.True(placed.GetProperty("ok").GetBoolean(), placed.ToString());
        var id = placed.GetProperty("ids")[0].GetString()!;
        Assert.Equal(new Vector3(20, -10, 0), s.Document.TryGetObject(id)!.Transform.Position);

        var found = await Answer(bridge, studio.View, """{"op":"api.query","center":[20,-10,0],"radius":3,"source":"project"}""");
        Assert.Equal(1, found.GetProperty("total").GetInt32());
        Assert.Equal("Bridge crate", found.GetProperty("objects")[0].GetProperty("name").GetString());

        var moved = await Answer(bridge, studio.View, $$"""{"op":"api.transform","items":[{"id":"{{id}}","offset":[0,5,0]}]}""");
        Assert.True(moved.GetProperty("all").GetBoolean(), moved.ToString());
        Assert.Equal(new Vector3(20, -5, 0), s.Document.TryGetObject(id)!.Transform.Position);

        var status = await Answer(bridge, studio.View, """{"op":"api.status"}""");
        Assert.True(status.GetProperty("project").GetProperty("dirty").GetBoolean());
        Assert.Equal(s.Document.UndoName, status.GetProperty("project").GetProperty("undo").GetString());
    }

    [Fact]
    public async Task AnUnknownCommandOrAMissingParameterAnswersOkFalseAndChangesNothing()
    {
        using var studio = await StudioHarness.StartAsync();
        using var bridge = Bridge();
        var objects = studio.Session.Document.Objects().Count();

        var unknown = await Answer(bridge, studio.View, """{"op":"api.levitate"}""");
        var noPath = await Answer(bridge, studio.View, """{"op":"api.sounds.import"}""");
        var noPosition = await Answer(bridge, studio.View, """{"op":"api.place","items":[{"asset":"base/environment/props/crate_a.mesh"}]}""");

        Assert.Equal((false, "Unknown command api.levitate"), (unknown.GetProperty("ok").GetBoolean(), unknown.GetProperty("error").GetString()));
        Assert.Equal((false, "path is required."), (noPath.GetProperty("ok").GetBoolean(), noPath.GetProperty("error").GetString()));
        Assert.False(noPosition.GetProperty("ok").GetBoolean());
        Assert.Equal(objects, studio.Session.Document.Objects().Count());
        Assert.False(studio.Session.Document.CanUndo);
    }
}
