/*
 * Checks scene picking with a ray through the centre of an 800 by 600 perspective view, using an
 * identity view matrix. The ray is tested against the synthetic cube, against one-sided faces, and
 * in a nearest search that tests boxes first.
 */
using System.Numerics;
using LANVORIO.Core;
using Xunit;

namespace LANVORIO.Tests.Core;

public class PickingTests
{
    static readonly Vector2 Viewport = new(800, 600);
    /// <summary>
    /// A 45 degree field of view at the viewport's aspect, with near plane 0.1 and far plane 1000.
    /// </summary>
    static readonly Matrix4x4 Projection = Matrix4x4.CreatePerspectiveFieldOfView(MathF.PI / 4, 800f / 600f, 0.1f, 1000f);

    /// <summary>
    /// With the identity view, the centre pixel's ray runs from the camera down -Z.
    /// </summary>
    static Ray3 CentreRay() => ScenePicking.ViewRay(Viewport / 2, Viewport, Matrix4x4.Identity, Projection);

    [Fact]
    public void ViewRayThroughTheCentreHitsAMeshInFrontAndMissesOneBehind()
    {
        var cube = SyntheticMesh.Cube();
        var ray = CentreRay();
        // The camera looks down -Z: the cube's near face is 9 away.
        Assert.Equal(9f, ScenePicking.Intersect(ray, cube, Matrix4x4.CreateTranslation(0, 0, -10), 1, true)!.Value, 3);
        // IntersectPart also reports which part was hit, here the cube's only part.
        Assert.Equal(0, ScenePicking.IntersectPart(ray, cube, Matrix4x4.CreateTranslation(0, 0, -10))!.Value.Part);
        // A cube at +10 lies behind the camera.
        Assert.Null(ScenePicking.Intersect(ray, cube, Matrix4x4.CreateTranslation(0, 0, 10)));
        // A LOD tier that was not drawn is not hit.
        Assert.Null(ScenePicking.Intersect(ray, cube, Matrix4x4.CreateTranslation(0, 0, -10), 2));
    }

    [Fact]
    public void OneSidedFacesAreHitOnlyFromTheFrontWhenPickingFronts()
    {
        var cube = SyntheticMesh.Cube();
        var oneSided = cube with { Parts = [cube.Parts[0] with { OneSided = true }] };
        var ray = CentreRay();
        // From inside the cube every face shows its back.
        Assert.Null(ScenePicking.Intersect(ray, oneSided, Matrix4x4.Identity, 1, fronts: true));
        // Without the front test, the first face is hit from inside at distance 1.
        Assert.Equal(1f, ScenePicking.Intersect(ray, oneSided, Matrix4x4.Identity, 1, fronts: false)!.Value, 3);
    }

    [Fact]
    public void NearestTestsBoxesByEntryAndStopsPastTheBestHit()
    {
        var ray = new Ray3(Vector3.Zero, -Vector3.UnitZ);
        // A ray that starts inside the box enters it at 0.
        Assert.Equal(0f, ScenePicking.Enter(ray, Vector3.Zero, Vector3.One));
        // A box behind the ray and a box beside it give no entry.
        Assert.Null(ScenePicking.Enter(ray, new Vector3(0, 0, 5), Vector3.One));
        Assert.Null(ScenePicking.Enter(ray, new Vector3(5, 0, -5), Vector3.One));
        var boxes = new List<(int, float)> { (2, ScenePicking.Enter(ray, new(0, 0, -30), Vector3.One)!.Value), (1, ScenePicking.Enter(ray, new(0, 0, -10), Vector3.One)!.Value) };
        var tested = new List<int>();
        // Nearest tests boxes in order of entry distance. Box 1 is tested first, and its hit at
        // 9.5 is nearer than box 2's entry of about 29, so box 2 is never tested.
        var nearest = ScenePicking.Nearest(boxes, index => { tested.Add(index); return index == 1 ? 9.5f : 29.5f; });
        Assert.Equal((1, 9.5f), nearest);
        Assert.Equal([1], tested);
    }
}
