/*
 * Exercises the editable document over a project. Each test builds a fresh document whose one
 * attached sector holds one game mesh, then drives edits, undo and redo, material assignment,
 * saved state, validation and replication through the Edited event. Edits replace the immutable
 * Project record, so Assert.Same shows that undo and redo return the exact snapshot instances.
 * Replication pairs a host with a guest: the host's Edited handler turns each before and after
 * pair into a JSON delta, and the guest applies it as an outside change.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.Navigation;
using Xunit;

namespace LANVORIO.Tests.Core;

public class EditorDocumentTests
{
    /// <summary>
    /// The sector every fixture snapshot and anchor points to; tests later look it up in Sources by
    /// its Hash.
    /// </summary>
    private static readonly ResourceIdentity Sector = new(0x1234, @"base\worlds\sector_0.streamingsector", "v1");

    /// <summary>A document over a new project with one resident sector holding one game mesh.</summary>
    private static (EditorDocument Document, string GameId) Document()
    {
        // The anchor ties the rock to this sector, and the edit methods take the rock's Id rather
        // than its name.
        var rock = new SourcePlacement(new SourceAnchor(Sector, 3, 0, 0, 77, "worldStaticMeshNode", 8, 1), "Rock",
            new MeshReference(0xBEEF, @"base\rock.mesh"), PlacementTransform.Identity, PlacementSupport.StaticMesh);
        var document = new EditorDocument(ProjectData.Create("Test"));
        // Attaching leaves no undo step and no dirty flag, so a fresh document starts with CanUndo
        // and IsDirty false, as RefusedEditsChangeNothing relies on.
        document.Attach(new SectorSnapshot(Sector, 8, 0, "Exterior", [rock], []), committed: false);
        return (document, rock.Id);
    }

    /// <summary>
    /// Identity transform moved to x on the X axis, so transforms can be told apart by a single
    /// number.
    /// </summary>
    private static PlacementTransform At(float x) => PlacementTransform.Identity with { Position = new(x, 0, 0) };

    [Fact]
    public void EditsUndoAndRedoBackToTheSameProject()
    {
        var (document, game) = Document();
        var start = document.Project;
        var steps = new List<string>();
        // Edited fires for every edit, and also for each undo and redo, with the step name.
        document.Edited += (before, after, name) => steps.Add(name);

        var id = document.Add(new MeshReference(0xCAFE, @"base\crate.mesh"), At(1), "Crate");
        // Two entries in one call make a single step, named after the count: "Move 2 objects".
        document.TransformMany(new Dictionary<string, PlacementTransform> { [id] = At(2), [game] = At(5) });
        document.RenameObject(id, "Big crate");
        // Deleting a game object marks it Deleted rather than removing it, so TryGetObject still
        // finds it afterwards.
        document.DeleteMany([game]);
        document.AddElement(new AuthoredElement(AuthoredElement.NewId(), "Lamp", ElementProperties.Preset(ElementKind.Light), At(3)));
        document.AddNavZone(new NavZone(NavZone.NewId(), "Zone", NavZoneKind.Block, Vector3.Zero, new(4, 4, 3), 0), "Add zone");
        var end = document.Project;

        Assert.Equal(["Add Crate", "Move 2 objects", "Rename Big crate", "Delete", "Add Lamp", "Add zone"], steps);
        Assert.Equal("Big crate", document.GetObject(id).Name);
        Assert.Equal(At(2), document.GetObject(id).Transform);
        Assert.True(document.TryGetObject(game)!.Deleted);
        // After these edits the project's Sources hold the sector under its hash.
        Assert.Equal(Sector, end.Sources[Sector.Hash]);
        Assert.Single(end.Changes.Elements);
        Assert.Single(end.Changes.NavZones);
        // ValidateProject throws on a bad project, so getting past this line means the edited
        // project passes.
        EditorDocument.ValidateProject(end);

        while (document.CanUndo) document.Undo();
        // Undoing every step gives back the very start instance, not just an equal copy.
        Assert.Same(start, document.Project);
        Assert.Null(document.TryGetObject(id));
        Assert.False(document.TryGetObject(game)!.Deleted);
        while (document.CanRedo) document.Redo();
        Assert.Same(end, document.Project);
        // Six edits, six undos and six redos make 18 Edited events.
        Assert.Equal(18, steps.Count);
    }

    [Fact]
    public void RefusedEditsChangeNothing()
    {
        var (document, game) = Document();
        // The delete of an id the document refuses throws; ReadOnly then makes even a valid
        // transform throw.
        Assert.Throws<InvalidOperationException>(() => document.DeleteMany(["s:0000000000001234:9:0:0"]));
        document.ReadOnly = true;
        Assert.Throws<InvalidOperationException>(() => document.TransformMany(new Dictionary<string, PlacementTransform> { [game] = At(1) }));
        // Neither refused call left a trace: no dirty flag, no undo step and no Modified entry.
        Assert.False(document.IsDirty);
        Assert.False(document.CanUndo);
        Assert.Empty(document.Project.Changes.Modified);
    }

    [Fact]
    public void GameMeshWearingAMaterialBecomesAProjectCopy()
    {
        var (document, game) = Document();
        var paint = new ProjectMaterial(ProjectMaterial.NewId(), "Paint", new CustomMaterial("Paint"));
        Assert.True(document.CanWearMaterials(game, out _));

        // AssignMaterial on a game mesh deletes the game object and adds a project copy whose
        // Added.Replaces names it; it returns the copy's id.
        var copy = Assert.Single(document.AssignMaterial([game], ["body"], paint.Id, [paint]));
        Assert.True(document.GetObject(game).Deleted);
        Assert.Equal(game, Assert.Single(document.GetObject(copy).Added!.Replaces));
        Assert.Equal([copy], document.ObjectsWearing(paint.Id));
        Assert.Same(paint, document.Materials[paint.Id]);

        // Removing the material also clears it from the copy that wore it.
        document.RemoveMaterial(paint.Id);
        Assert.Empty(document.GetObject(copy).Materials);
        // The first undo brings the material back; the second reverts the assignment, restoring
        // the game mesh and dropping the copy.
        document.Undo();
        document.Undo();
        Assert.False(document.GetObject(game).Deleted);
        Assert.Null(document.TryGetObject(copy));
    }

    [Fact]
    public void SavedDocumentIsDirtyAgainAfterAnEdit()
    {
        var (document, game) = Document();
        document.DeleteMany([game]);
        // MarkSaved clears IsDirty, and any later edit, even renaming the project, sets it again.
        document.MarkSaved();
        Assert.False(document.IsDirty);
        document.Rename("Other");
        Assert.True(document.IsDirty);
    }

    [Fact]
    public void ValidateProjectRefusesDuplicateIdsAndBrokenTransforms()
    {
        var project = ProjectData.Create("Test");
        var element = new AuthoredElement("e:twice", "Lamp", ElementProperties.Preset(ElementKind.Light), At(0));
        // One id used both for an added placement and for an element; ValidateProject must name
        // that id in its message.
        var twice = project with
        {
            Changes = project.Changes with
            {
                Added = project.Changes.Added.Add("e:twice", new AuthoredPlacement("e:twice", "Crate", new MeshReference(1, "a.mesh"), At(0))),
                Elements = project.Changes.Elements.Add("e:twice", element),
            },
        };
        Assert.Contains("e:twice", Assert.Throws<InvalidDataException>(() => EditorDocument.ValidateProject(twice)).Message);

        // A NaN position is refused even though the id is used only once.
        var broken = project with
        {
            Changes = project.Changes with
            {
                Elements = project.Changes.Elements.Add("e:twice", element with { Transform = At(float.NaN) }),
            },
        };
        Assert.Throws<InvalidDataException>(() => EditorDocument.ValidateProject(broken));
    }
    [Fact]
    public void RemoteEditsApplyAsJsonAndLocalUndoKeepsThem()
    {
        var (host, game) = Document();
        var (guest, _) = Document();
        guest.AddNote(NoteKind.Point, "Mine", [Vector3.Zero], null);
        var heard = 0;
        guest.Edited += (_, _, _) => heard++;
        // Each host edit travels as a delta between the before and after projects, written to JSON
        // and parsed back before the guest applies it.
        host.Edited += (before, after, name) =>
        {
            using var json = System.Text.Json.JsonDocument.Parse(ProjectDelta.Between(before, after).ToJson());
            guest.ApplyExternal(ProjectDelta.FromJson(json.RootElement));
        };
        var crate = host.Add(new MeshReference(0xCAFE, @"base\crate.mesh"), At(1), "Crate");
        host.TransformMany(new Dictionary<string, PlacementTransform> { [game] = At(4) });

        // ApplyExternal does not raise the guest's own Edited event.
        Assert.Equal(0, heard);
        Assert.Equal(At(1), guest.GetObject(crate).Transform);
        Assert.Equal(At(4), guest.GetObject(game).Transform);
        // Remote edits never enter the guest's undo history, so Undo takes back only the guest's
        // note and keeps the host's changes.
        guest.Undo();
        Assert.Empty(guest.Notes);
        Assert.Equal(At(4), guest.GetObject(game).Transform);
        Assert.True(guest.Project.Changes.Added.ContainsKey(crate));

        // A delta whose result has a blank name fails validation, so ApplyExternal throws instead
        // of applying it.
        var invalid = ProjectDelta.Between(host.Project, host.Project with { Name = " " });
        Assert.Throws<InvalidDataException>(() => guest.ApplyExternal(invalid));
    }
}
