using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio;
using LANVORIO.Studio.Session;
using Xunit;
using static LANVORIO.Tests.Studio.StudioHarness;

namespace LANVORIO.Tests.Studio;

[Collection("Studio")]
public sealed class MaterialJobTests
{
    /// <summary>The crate mesh's one slot.</summary>
    private const string Slot = "crate";

    private static readonly CustomMaterial RedPaint = new("Red paint") { BaseColor = new Vector4(0.8f, 0.1f, 0.1f, 1), Roughness = 0.4f };

    /// <summary>A project material tried on an added crate from the bank's menu: the crate draws dressed while the
    /// trial lasts, only its owner ends it, and the document never changes.</summary>
    [Fact]
    public async Task AMaterialIsTriedOnAnAddedMeshUntilItsOwnerEndsTheTrial()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var crate = await studio.AddCrateAsync(new Vector3(-4, 30, 0));
        var plain = studio.DrawnMesh(crate);
        var window = new object();

        s.TryMaterial(s.TrialOf([crate], null, RedPaint)!, window);
        await studio.UntilAsync(() => studio.DrawnMesh(crate) != plain);
        Assert.Contains("+dressed:", studio.DrawnMesh(crate));
        s.EndTrial(new object());
        Assert.NotNull(s.Trial);

        s.EndTrial(window);
        await studio.UntilAsync(() => studio.DrawnMesh(crate) == plain);
        Assert.Null(s.Trial);
        Assert.Empty(s.Document.Materials);
        Assert.True(s.Document.TryGetObject(crate)!.Materials.IsDefaultOrEmpty);
    }

    /// <summary>The bridge's materials ops: a project material created, tried and put on the crate's slot.</summary>
    [Fact]
    public async Task AProjectMaterialCreatedThroughTheBridgeIsTriedAndAppliedToASlot()
    {
        using var studio = await StudioHarness.StartAsync();
        using var bridge = Bridge();
        var s = studio.Session;
        var crate = await studio.AddCrateAsync(new Vector3(-4, 30, 0));

        var created = await Answer(bridge, studio.View, """{"op":"api.materials.create","name":"Red paint","target":"project","base_color":[0.8,0.1,0.1]}""");
        Assert.True(created.GetProperty("ok").GetBoolean(), created.ToString());
        var id = created.GetProperty("id").GetString()!;
        var tried = await Answer(bridge, studio.View, $$"""{"op":"api.materials.try","ids":["{{crate}}"],"material":"{{id}}"}""");
        Assert.True(tried.GetProperty("ok").GetBoolean(), tried.ToString());
        Assert.NotNull(s.Trial);
        await Answer(bridge, studio.View, """{"op":"api.materials.try","clear":true}""");
        Assert.Null(s.Trial);

        var applied = await Answer(bridge, studio.View, $$"""{"op":"api.materials.apply","ids":["{{crate}}"],"slot":"{{Slot}}","material":"{{id}}"}""");
        Assert.True(applied.GetProperty("ok").GetBoolean(), applied.ToString());
        var (slot, worn) = Assert.Single(s.SlotsOf(crate));
        Assert.Equal((Slot, "Red paint"), (slot.Name, worn?.Name));
        Assert.Equal([crate], s.Document.ObjectsWearing(id));
        await studio.UntilAsync(() => studio.DrawnMesh(crate).Contains("+dressed:"));
    }

    /// <summary>The bank's material put on the selection: a project copy linked to the bank entry, reused by the next
    /// mesh that wears the same state; restoring a slot gives it its mesh's material back.</summary>
    [Fact]
    public async Task ABankMaterialIsWornAsOneProjectCopyAndASlotIsRestored()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var bank = s.SaveBankMaterial(new MaterialAsset(MaterialAsset.NewId("Red paint"), "Red paint", RedPaint))!;
        var first = await studio.AddCrateAsync(new Vector3(-4, 30, 0));
        var second = await studio.AddCrateAsync(new Vector3(-8, 30, 0));

        Assert.Equal([first], s.ApplyBankMaterial([first], null, bank.Id));
        Assert.Equal([second], s.ApplyBankMaterial([second], Slot, bank.Id));
        var copy = Assert.Single(s.Document.Materials.Values);
        Assert.Equal(bank.Id, copy.BankId);
        Assert.Equal(new[] { first, second }.Order(), s.Document.ObjectsWearing(copy.Id).Order());

        Assert.Equal([first], s.ApplyMaterial([first], Slot));
        Assert.Null(Assert.Single(s.SlotsOf(first)).Assigned);
        Assert.Equal([second], s.Document.ObjectsWearing(copy.Id));
    }

    /// <summary>A game mesh can't wear a material itself: it becomes a project copy that does, and undo brings the
    /// game's back; a slot no selected mesh has, or an object that is no mesh, is refused with the reason.</summary>
    [Fact]
    public async Task AGameMeshWearsAMaterialAsAProjectCopyAndWhatCannotWearOneIsRefused()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var material = new ProjectMaterial(ProjectMaterial.NewId(), "Red paint", RedPaint);
        s.AddProjectMaterial(material);
        var game = s.Document.ResidentSectors.Values.SelectMany(x => x.Placements).First(p => p.Transform.Position == new Vector3(6, 30, 0)).Id;

        var worn = Assert.Single(s.ApplyMaterial([game], Slot, material.Id));
        Assert.NotEqual(game, worn);
        Assert.True(s.Document.TryGetObject(game)!.Deleted);
        Assert.Equal([worn], s.Document.ObjectsWearing(material.Id));
        s.Undo();
        Assert.False(s.Document.TryGetObject(game)!.Deleted);
        Assert.Empty(s.Document.ObjectsWearing(material.Id));

        var crate = await studio.AddCrateAsync(new Vector3(-4, 30, 0));
        Assert.Empty(s.ApplyMaterial([crate], "glass", material.Id));
        Assert.Equal("None of the selected objects has this slot.", s.Error);
        var light = s.AddElementAt(new StudioSession.ElementStamp("Lamp", ElementProperties.Preset(ElementKind.Light)), new Vector3(0, 20, 0))!;
        Assert.Empty(s.ApplyMaterial([light], null, material.Id));
        Assert.Contains("only meshes wear materials", s.Error);
        Assert.Empty(s.Document.ObjectsWearing(material.Id));
    }
}
