/*
 * Places a scaled cube in a placement grid and fits a camera to its bounds. It checks that all
 * eight corners project inside the clip volume and that picking rays through chosen pixels hit or
 * miss the cube as expected. Positions are taken relative to the frame origin, so ray origins are
 * moved back into world space before the raycast.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Render;
using Xunit;

namespace LANVORIO.Tests.Studio;

public sealed class ViewportPickingTests
{
    [Fact]
    public void CameraFramesAPlacedCubeAndTheCentreRayHitsIt()
    {
        var cube = SyntheticMesh.Cube();
        var model = Matrix4x4.CreateScale(2f) * Matrix4x4.CreateTranslation(Coordinates.GameToView(new Vector3(100, 200, 5)));
        var grid = new PlacementGrid();
        grid.Add("crate", cube, model);
        var box = InstanceBounds.From(cube.Bounds, model);
        var camera = new SceneCamera { Yaw = 0.6f, Pitch = 0.4f };
        camera.Fit(new Bounds3(box.Center - box.Extents, box.Center + box.Extents), 16f / 9f, false, 1.1f);

        // Every corner of the box lands inside the picture.
        var frame = new CameraFrame(camera.Eye, camera.View, camera.Projection(16f / 9f));
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i pick -1 or +1 for each axis; for example, i = 5 gives (1, -1,
            // 1).
            var corner = box.Center + box.Extents * new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1);
            var clip = Vector4.Transform(new Vector4(corner - frame.Origin, 1), frame.ViewProjection);
            Assert.InRange(clip.X / clip.W, -1f, 1f);
            Assert.InRange(clip.Y / clip.W, -1f, 1f);
            // Depth must fall between 0 and 1, not between -1 and 1 as X and Y do.
            Assert.InRange(clip.Z / clip.W, 0f, 1f);
        }

        var viewport = new Vector2(1600, 900);
        Ray3 Through(Vector2 pixel)
        {
            var local = ScenePicking.ViewRay(pixel, viewport, frame.View, frame.Projection);
            return new(local.Origin + frame.Origin, local.Direction);
        }
        var hit = grid.Raycast(Through(viewport / 2), 400f);
        Assert.NotNull(hit);
        // The centre ray hits the near side, so the hit distance falls short of camera.Distance by
        // between 2 and 2√3 ≈ 3.46.
        Assert.InRange(hit.Value, camera.Distance - 2f * MathF.Sqrt(3), camera.Distance - 2f);
        // Passing "crate" as the third argument leaves that placement out, so the same ray then
        // misses.
        Assert.Null(grid.Raycast(Through(viewport / 2), 400f, "crate"));
        Assert.Null(grid.Raycast(Through(Vector2.Zero), 400f));
        // A maximum range of half the camera distance stops short of the cube.
        Assert.Null(grid.Raycast(Through(viewport / 2), camera.Distance / 2));
    }
}
