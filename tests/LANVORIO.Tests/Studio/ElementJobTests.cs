/*
 * Tests element, elevator, occluder and collision editing in a studio session. Objects are placed
 * in two ways: by arming a stamp and clicking with a tool, or by calling the session's Add…At
 * methods with a world position. Edits go through UpdateSelectedElement or SetTransform; when an
 * edit is refused, the session's Error carries the reason. The tests read back the session's
 * element, elevator and collision maps and the renderer's preview lists. Several check that one
 * Undo reverses a compound change, such as a replaced game node or a collision that moved with its
 * mesh.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Xunit;
using Install = LANVORIO.Stubs.GameInstall;

namespace LANVORIO.Tests.Studio;

[Collection("Studio")]
public sealed class ElementJobTests
{
    /// <summary>The middle of the shop's crate at (6, 30), in view from the start: its front is a surface a decal can lie on.</summary>
    private static readonly Vector3 Crate = new(6, 30, 0.5f);

    /// <summary>
    /// An element armed as the Add panel and the inspector arm it, placed with a click of the Element tool, edited
    /// through the inspector's call, and the edit found in the document and, where the element draws, on the renderer.
    /// </summary>
    [Theory]
    [InlineData("light")]
    [InlineData("sound")]
    [InlineData("decal")]
    [InlineData("door")]
    [InlineData("interior")]
    [InlineData("effect")]
    public async Task AnElementIsPlacedWithAClickAndEditedInTheInspector(string kind)
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        studio.View.Renderer.NightPreview = true;
        // Each kind gets its own stamp: a lamp preset, a copy of the first game sound emitter
        // along with its source, presets given a decal, door or effect resource, and an interior
        // stamp with the default interior scale.
        var stamp = kind switch
        {
            "light" => new StudioSession.ElementStamp("Point light", ElementProperties.Preset(ElementKind.Light, LightKind.Point)),
            // The Add panel's sound list offers copies of the game's emitters.
            "sound" => s.SoundTemplates().Select(t => new StudioSession.ElementStamp(t.Text, t.Source.Element!, t.Source.Source)).First(),
            "decal" => new StudioSession.ElementStamp("Stain", ElementProperties.Preset(ElementKind.Decal) with { Resource = Install.DecalMaterial }),
            "door" => new StudioSession.ElementStamp("Door", ElementProperties.Preset(ElementKind.Door) with { Resource = Install.DoorTemplate }),
            "interior" => new StudioSession.ElementStamp("Interior zone", ElementProperties.Preset(ElementKind.Interior)) { Scale = StudioSession.DefaultInteriorSize },
            _ => new StudioSession.ElementStamp("Smoke", ElementProperties.Preset(ElementKind.Effect) with { Resource = @"base\fx\smoke.effect" }),
        };
        // The stamp is armed before the Element tool is chosen, and the click on the crate places
        // one element and selects it.
        s.ArmElement(stamp);
        studio.View.Tool = EditorTool.Element;
        studio.Click(Crate);

        var id = s.SelectedId;
        // s.Error is used as the failure message, so a refused placement shows its reason.
        Assert.True(id is not null && s.Elements.ContainsKey(id), s.Error);
        var placed = s.Elements[id];
        Assert.Equal(stamp.Properties.Kind, placed.Properties.Kind);
        // Each kind changes one property through a with-copy; for doors and interiors the nested
        // record is copied the same way, which requires it to be non-null.
        var edited = kind switch
        {
            "light" => placed.Properties with { Radius = 9 },
            "sound" => placed.Properties with { Radius = 25 },
            "decal" => placed.Properties with { Alpha = 0.5f },
            "door" => placed.Properties with { Door = placed.Properties.Door! with { InitialState = "LOCKED" } },
            "interior" => placed.Properties with { Interior = placed.Properties.Interior! with { Priority = 40 } },
            _ => placed.Properties with { Resource = @"base\fx\steam.effect" },
        };
        Assert.True(s.UpdateSelectedElement(edited, "Edit element"), s.Error);
        studio.Frames();

        // The stored properties are compared with edited.Validated() rather than edited itself.
        Assert.Equal(edited.Validated(), s.Elements[id].Properties);
        switch (kind)
        {
            case "light":
                // With NightPreview on, the edited light must show up in the renderer's preview
                // lights with radius 9.
                Assert.Contains(studio.View.Renderer.PreviewLights, l => l.Radius == 9);
                break;
            case "decal":
                // On the crate's face, and drawn with the new opacity.
                Assert.InRange(s.Elements[id].Transform.Position.Y, 29.4f, 29.5f);
                // The crate's centre is at y 30, and the decal must end up between 29.4 and 29.5.
                // The renderer's decal groups must also hold this id drawn at the new opacity.
                Assert.Contains(studio.View.Renderer.Decals.SelectMany(g => g.Items), d => d.Id == id && d.Alpha == 0.5f);
                break;
            case "door":
                // The door takes its template's settings and look, and draws its leaf.
                Assert.Equal("AUTOMATIC", placed.Properties.Door!.DoorType);
                // The leaf is drawn some time after the edit, so the test waits for a drawn
                // placement whose id starts with the element's id.
                await studio.UntilAsync(() => studio.View.Renderer.DrawnPlacements.Any(p => p.Id.StartsWith(id)));
                break;
        }
    }

    [Fact]
    public async Task APlaneOccluderIsAddedAndItsTypeEdited()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        // The new occluder becomes the selection, which is why the next line can edit it through
        // SelectedElementProperties.
        var id = s.AddOccluderAt(plane: true, new Vector3(0, 20, 0));

        Assert.True(id is not null, s.Error);
        Assert.Equal(ElementProperties.PlaneOccluder, s.Elements[id].Properties.Resource);
        Assert.True(s.UpdateSelectedElement(s.SelectedElementProperties! with { OccluderType = "Building" }), s.Error);
        Assert.Equal("Building", s.Elements[id].Properties.OccluderType);
    }

    [Fact]
    public async Task AnElevatorIsPlacedWithTheElevatorToolAndGetsAThirdFloor()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        // The stamp uses the default elevator type with an empty second argument.
        s.ArmElevator(new StudioSession.ElevatorStamp(ElevatorTypes.Default, ""));
        studio.View.Tool = EditorTool.Elevator;
        studio.Click(new Vector3(-4, 30, 0));

        var elevator = Assert.Single(s.Elevators.Values);
        Assert.Equal(elevator.Id, s.SelectedElevatorId);
        // The armed stamp is cleared after one placement, so the next click does not place a
        // second elevator.
        Assert.Null(s.ArmedElevator);
        Assert.Equal(2, elevator.Floors.Length);
        s.AddElevatorFloor(above: true);
        // The two starting floors are at 0 and 4, and a floor added above comes at 8, keeping the
        // 4-unit spacing.
        Assert.Equal([0f, 4f, 8f], s.Elevators[elevator.Id].Floors.Select(f => f.Height));
    }

    [Fact]
    public async Task CollisionIsAddedAndFittedToASelectedMesh()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var box = s.AddCollisionAt(CollisionShapeKind.Box, new Vector3(0, 20, 0));
        Assert.True(box is not null, s.Error);
        // The box was asked for at z 0 but is stored at z 1.
        Assert.Equal(new Vector3(0, 20, 1), s.Document.Project.Changes.Collisions[box].Transform.Position);

        var crate = await studio.AddCrateAsync(new Vector3(-4, 30, 0));
        // AddCrateAsync leaves the crate selected. Fitting returns how many collisions it made and
        // selects the new one, which is attached to the crate.
        Assert.Equal(1, s.FitCollisionToSelection());
        var fitted = s.Document.Project.Changes.Collisions[s.SelectedId!];
        Assert.Equal(crate, fitted.AttachedTo);
        // The fitted box must have exactly one shape, compared within 1e-3 because the mesh is
        // quantized.
        var shape = Assert.Single(fitted.Shapes);
        // The crate stands 1 m tall on a half-metre square (the install's mesh, quantized).
        Assert.Equal(new Vector3(0.5f, 0.5f, 0.5f), shape.Size, (a, b) => Vector3.Distance(a, b) < 1e-3f);
    }

    [Fact]
    public async Task AFittedCollisionFollowsItsMeshAndUndoesWithIt()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var crate = await studio.AddCrateAsync(new Vector3(-4, 30, 0));
        s.FitCollisionToSelection();
        // Fitting selected the new collision, so its id is read here, before the crate is selected
        // again.
        var box = s.SelectedId!;
        var before = s.Document.Project.Changes.Collisions[box].Transform;

        s.Select(crate);
        var turned = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2);
        // The crate is moved to (2, 30, 1), turned 90 degrees about Z and scaled by 2, all in one
        // call.
        s.SetTransform(new PlacementTransform(new Vector3(2, 30, 1), turned, new Vector3(2)));
        var moved = s.Document.Project.Changes.Collisions[box].Transform;
        Assert.Equal(new Vector3(2, 30, 1), moved.Position, (a, b) => Vector3.Distance(a, b) < 1e-4f);
        Assert.Equal(new Vector3(2), moved.Scale);
        // q and -q are the same rotation, so the absolute value of the dot product is compared
        // against 1.
        Assert.True(MathF.Abs(Quaternion.Dot(turned, moved.Rotation)) > 0.9999f);

        // One undo of the crate's transform must also put the attached collision back to its
        // earlier transform.
        s.Undo();
        Assert.Equal(before, s.Document.Project.Changes.Collisions[box].Transform);
    }

    /// <summary>
    /// The shop's lamp edited in the inspector: a project element takes the game node's place (its name and
    /// transform, the node as its template), the node is deleted, and undo brings the lamp back.
    /// </summary>
    [Fact]
    public async Task EditingAGameElementReplacesItWithAProjectElementThatUndoRestores()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        // The lamp is found among the placements of the resident sectors: a light element at (0,
        // 24, 3).
        var lamp = s.Document.ResidentSectors.Values.SelectMany(x => x.Placements)
            .First(p => p.Element?.Kind == ElementKind.Light && p.Transform.Position == new Vector3(0, 24, 3));
        s.Select(lamp.Id);
        // The game's lamp starts at intensity 10.
        Assert.Equal(10f, s.SelectedElementProperties!.Intensity);

        // Editing a game element does not change the node in place. It adds exactly one project
        // element, which becomes the selection.
        Assert.True(s.UpdateSelectedElement(s.SelectedElementProperties with { Intensity = 50 }), s.Error);
        var replacing = Assert.Single(s.Elements.Values);
        Assert.Equal(replacing.Id, s.SelectedId);
        Assert.Equal(50f, replacing.Properties.Intensity);
        // The new element lists the lamp as the one node it replaces, uses the lamp's source as
        // its template and copies its transform, and the lamp is marked deleted.
        Assert.Equal(lamp.Id, Assert.Single(replacing.Replaces));
        Assert.Equal(lamp.Source, replacing.Template);
        Assert.Equal(lamp.Transform, replacing.Transform);
        Assert.True(s.Document.TryGetObject(lamp.Id)!.Deleted);

        // One undo removes the project element and restores the lamp.
        s.Undo();
        Assert.Empty(s.Elements);
        Assert.False(s.Document.TryGetObject(lamp.Id)!.Deleted);
    }

    /// <summary>Properties the game can't take are refused with the reason on screen, and nothing changes.</summary>
    [Fact]
    public async Task InvalidElementEditsAreRefusedWithAnError()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        // AddElementAt returns the new door's id and selects it, so the edits below apply to this
        // door.
        var door = s.AddElementAt(new StudioSession.ElementStamp("Door", ElementProperties.Preset(ElementKind.Door) with { Resource = Install.DoorTemplate }), new Vector3(0, 20, 0))!;
        var properties = s.Elements[door].Properties;
        var undo = s.Document.UndoName;

        // An unknown door type is refused, and the error names it.
        Assert.False(s.UpdateSelectedElement(properties with { Door = properties.Door! with { DoorType = "REVOLVING" } }));
        Assert.Equal("Unknown door type REVOLVING.", s.Error);
        Assert.False(s.UpdateSelectedElement(properties with { Resource = @"base\gameplay\devices\doors\door_a.mesh" }));
        // A .mesh path is refused as a door resource, and the error mentions .ent.
        Assert.Contains(".ent", s.Error);
        // A negative radius is refused as well; its message is not checked.
        Assert.False(s.UpdateSelectedElement(properties with { Radius = -1 }));

        // The properties are unchanged and UndoName is the same, so no refused edit left an undo
        // step.
        Assert.Equal(properties, s.Elements[door].Properties);
        Assert.Equal(undo, s.Document.UndoName);
    }

    /// <summary>A door stamp whose template is an elevator kind's cabin (a library entry) places the whole elevator.</summary>
    [Fact]
    public async Task PlacingAnElevatorCabinTemplateBringsTheElevatorWhole()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var type = ElevatorTypes.Default;

        // A door stamp whose resource is the elevator type's template is used here, and
        // AddElementAt returns an id.
        var id = s.AddElementAt(new StudioSession.ElementStamp("Cabin", ElementProperties.Preset(ElementKind.Door) with { Resource = type.Template }), new Vector3(0, 20, 0));

        // No door element is created: the returned id belongs to the new elevator, which has the
        // stamp's type and two floors.
        Assert.Empty(s.Elements);
        var elevator = Assert.Single(s.Elevators.Values);
        Assert.Equal(elevator.Id, id);
        Assert.Equal(type.Key, elevator.Type);
        Assert.Equal(2, elevator.Floors.Length);
    }
}
