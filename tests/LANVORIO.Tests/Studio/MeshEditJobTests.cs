using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core.MeshEditing;
using LANVORIO.Studio.Session;
using Xunit;

namespace LANVORIO.Tests.Studio;

[Collection("Studio")]
public sealed class MeshEditJobTests
{
    /// <summary>The front of a crate added at (-4, 30): a 1 m square facing the camera, at y 29.5.</summary>
    private static readonly Vector3 Front = new(-4, 29.5f, 0.5f);

    /// <summary>
    /// Editing an added crate: its front picked with a click in face mode and grown to the coplanar face, then a face
    /// operation of the panel run on it; the edited mesh has the faces the operation leaves (a subdivision splits the
    /// four neighbours along the shared edges too), and the view draws it.
    /// </summary>
    [Theory]
    [InlineData("delete", 10)]
    [InlineData("extrude", 20)]
    [InlineData("subdivide", 22)]
    public async Task FacesOfAnAddedMeshAreSelectedAndChangedByAnOperation(string operation, int triangles)
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var crate = await EditCrate(studio);
        var plain = studio.DrawnMesh(crate);

        s.MeshSelectMode = MeshSelectMode.Face;
        s.MeshEditClick(studio.PixelOf(Front + new Vector3(0.2f, 0, 0.1f)), studio.View.ViewportPixels, additive: false, subtract: false);
        Assert.Equal(1, MeshSelection.Count(s.MeshSelectedFaces));
        s.MeshSelectLinked(coplanar: true);
        var faces = s.MeshSelectedFaces;
        Assert.Equal(2, MeshSelection.Count(faces));
        Assert.True(s.MeshEditDo(operation switch
        {
            "delete" => new DeleteFacesOp(faces),
            "extrude" => new ExtrudeFacesOp(faces, 0.5f),
            _ => new SubdivideFacesOp(faces),
        }), s.Error);

        await studio.UntilAsync(() => !s.MeshEditStale && studio.DrawnMesh(crate) != plain);
        Assert.Equal(triangles, s.MeshEditResult!.TriangleCount);
        Assert.Single(s.Document.Project.Changes.Added[crate].MeshEdit!.Ops);
    }

    /// <summary>A rectangle dragged across the crate's front with the cut tool opens it through.</summary>
    [Fact]
    public async Task ACutDrawnAcrossAFaceOpensIt()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var crate = await EditCrate(studio);
        var viewport = studio.View.ViewportPixels;
        s.MeshTool = MeshEditTool.Cut;
        s.CutJambs = false;

        Assert.True(s.BeginMeshCut(studio.PixelOf(Front + new Vector3(-0.2f, 0, -0.2f)), viewport));
        s.UpdateMeshCut(studio.PixelOf(Front + new Vector3(0.2f, 0, 0.2f)), viewport);
        Assert.True(s.EndMeshCut(), s.Error);

        await studio.UntilAsync(() => !s.MeshEditStale);
        Assert.IsType<CutBoxOp>(Assert.Single(s.Document.Project.Changes.Added[crate].MeshEdit!.Ops));
        Assert.True(s.MeshEditResult!.TriangleCount > 12);
        // A click on the front's middle now goes through the opening; beside it, it still meets the front.
        await studio.UntilAsync(() => MathF.Abs(s.PlacementPoint(studio.PixelOf(Front), viewport).Y - Front.Y) > 0.1f);
        Assert.Equal(Front.Y, s.PlacementPoint(studio.PixelOf(Front + new Vector3(0.4f, 0, 0.4f)), viewport).Y, 0.01f);
    }

    /// <summary>A game crate edited in place becomes a project copy that takes its place; reverting empties its
    /// operations and the mesh is whole again; and no operation runs outside mesh editing.</summary>
    [Fact]
    public async Task EditingAGameMeshMakesAProjectCopyAndRevertRestoresIt()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        var game = s.Document.ResidentSectors.Values.SelectMany(x => x.Placements).First(p => p.Transform.Position == new Vector3(6, 30, 0)).Id;
        s.Select(game);

        Assert.True(s.BeginMeshEditing(), s.Error);
        var copy = s.MeshEditId!;
        Assert.NotEqual(game, copy);
        Assert.Equal(copy, s.SelectedId);
        Assert.True(s.Document.TryGetObject(game)!.Deleted);
        await studio.UntilAsync(() => !s.MeshEditLoading(copy));
        s.MeshSelectMode = MeshSelectMode.Face;
        s.MeshSelectAll();
        Assert.True(s.MeshEditDo(new DeleteFacesOp([s.MeshSelectedFaces[0] with { Indices = [0, 1] }])));
        await studio.UntilAsync(() => !s.MeshEditStale);
        Assert.Equal(10, s.MeshEditResult!.TriangleCount);

        var edit = s.Document.Project.Changes.Added[copy].MeshEdit!;
        Assert.True(s.ApplyDocument(() => s.Document.SetMeshEdit(copy, edit with { Ops = [] }, "Revert mesh edit")), s.Error);
        await studio.UntilAsync(() => !s.MeshEditStale);
        Assert.Equal(12, s.MeshEditResult!.TriangleCount);

        s.EndMeshEditing();
        Assert.False(s.MeshEditDo(new FlipFacesOp([])));
        Assert.Equal("Edit a mesh first.", s.Error);
    }

    /// <summary>Adds the install's crate at (-4, 30) as the Add panel does, waits for it to draw, and starts editing it.</summary>
    private static async Task<string> EditCrate(StudioHarness studio)
    {
        var s = studio.Session;
        var id = await studio.AddCrateAsync(new Vector3(-4, 30, 0));
        Assert.True(s.BeginMeshEditing(), s.Error);
        Assert.Equal(id, s.MeshEditId);
        await studio.UntilAsync(() => !s.MeshEditLoading(id));
        Assert.Equal(12, s.MeshEditResult!.TriangleCount);
        studio.Frames();
        return id;
    }

    /// <summary>In vertex mode a click beside a corner of the crate's front picks that corner.</summary>
    [Fact]
    public async Task AClickInVertexModePicksTheNearestCornerOfTheFace()
    {
        using var studio = await StudioHarness.StartAsync();
        var s = studio.Session;
        await EditCrate(studio);
        s.MeshSelectMode = MeshSelectMode.Vertex;
        s.MeshEditClick(studio.PixelOf(Front + new Vector3(-0.45f, 0, -0.45f)), studio.View.ViewportPixels, additive: false, subtract: false);
        var picked = Assert.Single(s.MeshSelectedVertices);
        var corner = s.MeshEditResult!.Parts[picked.Part].Positions[Assert.Single(picked.Indices)];
        Assert.Equal((-0.5f, 0f), (MathF.Round(corner.X, 2), MathF.Round(corner.Y, 2)));
    }
}
