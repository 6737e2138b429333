/*
 * Checks two placement aids. One is a modal move held to a single axis, driven first by the
 * pointer and then by a typed value. The other is edge alignment, which snaps a box flush against
 * a neighbour, or gives nothing when no neighbour is within reach.
 */
using System.Numerics;
using LANVORIO.Core;
using Xunit;

namespace LANVORIO.Tests.Core;

public class TransformTests
{
    [Fact]
    public void ModalMoveAlongAnAxisFollowsThePointerOnThatAxisOnly()
    {
        // The camera stands 10 back on +Z looking at the origin; the object sits at the origin.
        var frame = new CameraFrame(Vector3.Zero, Matrix4x4.CreateLookAt(new(0, 0, 10), Vector3.Zero, Vector3.UnitY),
            Matrix4x4.CreatePerspectiveFieldOfView(MathF.PI / 4, 1, 0.1f, 1000));
        var viewport = new Vector2(800, 800);
        // The move starts with the pointer at the viewport centre, 400 by 400.
        var modal = new ModalTransform(ModalKind.Move, Matrix4x4.Identity, viewport / 2);
        // Axis 0 holds the move to X, so Y and Z must stay at zero whatever the pointer does.
        modal.PressAxis(0, false);
        var moved = modal.Update(frame, viewport, new Vector2(100, 60));
        Assert.True(moved.Translation.X > 0.5f);
        Assert.Equal(0f, moved.Translation.Y, 4);
        Assert.Equal(0f, moved.Translation.Z, 4);
        // GameDelta reports the same X shift as the resulting matrix, since the object started at
        // the origin.
        Assert.Equal(moved.Translation.X, modal.GameDelta.X, 4);
        // A typed distance replaces the pointer.
        modal.Type('2');
        // The typed 2 sets the distance along X, ignoring the pointer passed in.
        Assert.Equal(new Vector3(2, 0, 0), modal.Update(frame, viewport, Vector2.Zero).Translation);
    }

    [Fact]
    public void EdgeAlignmentSnapsABoxAgainstItsNeighbour()
    {
        var box = new Bounds3(new(-1), new(1));
        var placed = new PlacementTransform(new(2.3f, 0, 0), Quaternion.Identity, Vector3.One);
        // The two unit boxes are 0.3 apart (faces at 1.3 and 1), so the moved box snaps back to x
        // = 2, where the faces meet.
        var result = EdgeAlignment.Align(box, placed.ViewMatrix, [new EdgeAlignment.Neighbour(box, Matrix4x4.Identity)]);
        Assert.NotNull(result);
        var snapped = EdgeAlignment.Apply(placed, result.Value);
        Assert.Equal(2f, snapped.Position.X, 4);
        Assert.Equal(0f, snapped.Position.Y, 4);
        Assert.Equal(0f, snapped.Position.Z, 4);
        // Nothing in reach: no result.
        Assert.Null(EdgeAlignment.Align(box, Matrix4x4.CreateTranslation(10, 0, 0), [new EdgeAlignment.Neighbour(box, Matrix4x4.Identity)]));
    }
}
