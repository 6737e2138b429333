/*
 * Checks mesh edits on the synthetic cube turned into editable geometry. MeshEditor.Apply runs a
 * list of ops and returns a new mesh, MeshSelection grows face selections by links or by plane,
 * and MeshEdits.ExportPath names the file an edit exports to.
 */
using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.MeshEditing;
using Xunit;

namespace LANVORIO.Tests.Core;

public class MeshEditTests
{
    // The synthetic cube as editable geometry: six faces of two triangles, +X first.
    private static EditableMesh Cube()
    {
        // Only the first part is used: indices are widened to int and UVs are set to zero.
        MeshPart part = SyntheticMesh.Cube().Parts[0];
        return new EditableMesh
        {
            Parts =
            [
                new EditablePart
                {
                    Name = part.Name,
                    Positions = [.. part.Vertices.Select(v => v.Position)],
                    Normals = [.. part.Vertices.Select(v => v.Normal)],
                    Uv0 = [.. part.Vertices.Select(_ => Vector2.Zero)],
                    Indices = [.. part.Indices.Select(i => (int)i)],
                },
            ],
        };
    }

    /// <summary>
    /// A selection of triangle indices within part 0.
    /// </summary>
    private static ImmutableArray<PartIndices> Faces(params int[] faces) => [new PartIndices(0, [.. faces])];

    [Fact]
    public void ExtrudingAFacePushesItOutAndWallsItsEdges()
    {
        EditableMesh cube = Cube();
        EditableMesh edited = MeshEditor.Apply(cube, [new ExtrudeFacesOp(Faces(0, 1), 1f)]);
        // Four boundary edges get two wall triangles each.
        Assert.Equal(12 + 8, edited.TriangleCount);
        // The +X faces at x = 1 move out by 1, to x = 2.
        Assert.Equal(2f, edited.Bounds.Max.X, 4);
        // The source mesh is left as it was.
        Assert.Equal((12, 1f), (cube.TriangleCount, cube.Bounds.Max.X));

        EditableMesh opened = MeshEditor.Apply(edited, [new DeleteFacesOp(Faces(0, 1))]);
        // Deleting the two pushed-out faces leaves 20 - 2 = 18 triangles and opens the end of the
        // walls.
        Assert.Equal(18, opened.TriangleCount);
    }

    [Fact]
    public void SelectionGrowsOverTheWholeCubeButCoplanarStaysOnOneSide()
    {
        EditableMesh cube = Cube();
        // All 12 triangles are connected, so growing from face 0 takes the whole cube, while
        // coplanar growth stops at the other +X triangle.
        Assert.Equal(12, MeshSelection.Count(MeshSelection.Linked(cube, Faces(0))));
        Assert.Equal([0, 1], MeshSelection.Coplanar(cube, Faces(0)).Single().Indices.ToArray());
        // A face out of range is no seed.
        Assert.Equal(0, MeshSelection.Count(MeshSelection.Linked(cube, Faces(99))));
    }

    [Fact]
    public void TheSameEditOnTwoMeshesOfOneNameExportsToTwoPaths()
    {
        var first = new MeshEditDefinition("a", "crate", new MeshReference(1, @"base\a\crate.mesh")) { Ops = [new DeleteFacesOp(Faces(0, 1))] };
        var second = first with { Source = new MeshReference(2, @"ep1\b\crate.mesh") };
        // Same definition and name but different source paths must give different paths, or both
        // exports would share one file.
        Assert.NotEqual(MeshEdits.ExportPath(Guid.Empty, first, first.Source.Path), MeshEdits.ExportPath(Guid.Empty, second, second.Source.Path));
    }
}
