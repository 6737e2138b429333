/*
 * Drives the viewport controller directly to check camera flight, marquee selection, the agent
 * lock, device loss, route profiling and the keeper counters. Tests that need no scene start the
 * harness with game set to false, and the other tests rely on the plaza objects.
 */
using System.Numerics;
using System.Reflection;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Windows.System;
using Xunit;

namespace LANVORIO.Tests.Studio;

/// <summary>The viewport's own jobs: flying the camera, the marquee, the agent's hold, a lost device, the route profiler and the keeper.</summary>
[Collection("Studio")]
public sealed class ViewportJobTests
{
    /// <summary>
    /// The right button reaches the view only through the panel's PointerRoutedEventArgs, which only WinUI makes:
    /// this calls the two methods the panel's handler hands the button's pixel to.
    /// </summary>
    private static void RightButton(ViewportController view, Vector2 pixel, bool down)
    {
        Type type = typeof(ViewportController);
        // Button is a private nested enum; Enum.Parse turns the name Right into its boxed value so
        // it can be passed to Invoke.
        object right = Enum.Parse(type.GetNestedType("Button", BindingFlags.NonPublic)!, "Right");
        // Both methods take the same two arguments, the pixel and then the button: PointerDown on
        // press, Release on release.
        type.GetMethod(down ? "PointerDown" : "Release", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(view, [pixel, right]);
    }

    /// <summary>Frames for a little while, so the camera's per-frame motion has time to add up.</summary>
    private static async Task FramesFor(StudioHarness studio, double seconds)
    {
        // Each pass renders one frame and then waits 10 ms, until the deadline passes, so the
        // number of frames depends on the machine and callers check distances with margins.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(10)) studio.View.RenderFrame();
    }

    [Fact]
    public async Task FlyKeysMoveTheEyeWhileLookingAndTheWheelSetsSpeedAndFieldOfView()
    {
        using var studio = await StudioHarness.StartAsync(game: false);
        var view = studio.View;
        var camera = studio.Session.Camera;
        Vector2 centre = view.ViewportPixels / 2;

        // Without the right button held, W is the window's shortcut, not the view's.
        Assert.False(view.KeyDown(VirtualKey.W, false, false, false));
        RightButton(view, centre, true);
        float yaw = camera.Yaw;
        // Moving the pointer 40 px to the right with the right button held turns the camera and
        // lowers its yaw.
        view.SimulatePointer(centre + new Vector2(40, 0));
        Assert.True(camera.Yaw < yaw);

        Vector3 start = camera.Eye, forward = camera.Forward;
        Assert.True(view.KeyDown(VirtualKey.W, false, false, false));
        await FramesFor(studio, 0.3);
        view.KeyUp(VirtualKey.W, false, false, false);
        Vector3 moved = camera.Eye - start;
        // The move must be more than half a metre along the starting forward direction, and a
        // cross product near zero shows it is parallel to forward.
        Assert.True(Vector3.Dot(moved, forward) > 0.5f, $"moved {moved}");
        Assert.True(Vector3.Cross(Vector3.Normalize(moved), forward).Length() < 0.01f);

        start = camera.Eye;
        studio.Frames();
        // With no key held, frames must leave the eye still, which shows that releasing W stopped
        // the motion.
        Assert.Equal(start, camera.Eye);
        Assert.True(view.KeyDown(VirtualKey.E, false, false, false));
        await FramesFor(studio, 0.2);
        // E raises the eye along Y by more than half a metre in 0.2 s.
        Assert.True(camera.Eye.Y - start.Y > 0.5f);
        RightButton(view, centre, false);
        start = camera.Eye;
        studio.Frames();
        // Releasing the right button stops flight even though E was never released.
        Assert.Equal(start, camera.Eye);

        float speed = view.FlySpeed, fov = camera.FieldOfView;
        view.Wheel(120, control: false);
        // One wheel notch of 120 multiplies fly speed by 1.25 (for example, 10 becomes 12.5) and
        // leaves the field of view alone.
        Assert.Equal(speed * 1.25f, view.FlySpeed, 3);
        Assert.Equal(fov, camera.FieldOfView);
        view.Wheel(-240, control: true);
        // With Control held, -240 (two notches back) widens the field of view by 10, that is 5 a
        // notch, and the new value is stored in the session settings.
        Assert.Equal(fov + 10, camera.FieldOfView);
        Assert.Equal(camera.FieldOfView, studio.Session.Settings.FieldOfView);
        view.Wheel(-120 * 100, control: true);
        // A hundred notches back would go far past the top, so the field of view is held at 120.
        Assert.Equal(120f, camera.FieldOfView);
    }

    [Fact]
    public async Task ADragWithTheSelectToolSelectsTheObjectsInside()
    {
        using var studio = await StudioHarness.StartAsync();
        var view = studio.View;
        // Single proves that exactly one object stands at the pillar position; First takes any
        // object at (4, 2, 0).
        ScenePlacement pillar = studio.Session.Document.Objects().Single(o => o.Transform.Position == new Vector3(-10, -10, 0));
        ScenePlacement crate = studio.Session.Document.Objects().First(o => o.Transform.Position == new Vector3(4, 2, 0));
        // Looking down on the plaza, so the pillar and the crates are both in the picture.
        studio.Session.GoTo(new CameraBookmark("Plaza", 0, -30, 8, 0, 0.3f));
        // Waits until both objects are drawn, so the pixel projection below matches what the
        // renderer shows.
        await studio.UntilAsync(() => studio.View.Renderer.DrawnPlacements.Count(p => p.Id == pillar.Id || p.Id == crate.Id) == 2);
        // The pillar stands 4 m tall: the box goes round its middle.
        Vector2 at = studio.PixelOf(pillar.Transform.Position + new Vector3(0, 0, 2));
        Assert.Equal(EditorTool.Select, view.Tool);

        // The press is 40 px up and left of the pillar's middle and the release 40 px down and
        // right, giving an 80 px square.
        view.SimulatePointer(at - new Vector2(40, 40));
        view.SimulateButton(true);
        view.SimulatePointer(at + new Vector2(40, 40));
        // One frame runs while the drag is still held, before the button is released.
        studio.Frames(1);
        view.SimulateButton(false);

        // Only the pillar is selected, because the crate lies outside the box.
        Assert.Equal([pillar.Id], studio.Session.SelectedIds);
        Assert.DoesNotContain(crate.Id, studio.Session.SelectedIds);
    }

    [Fact]
    public async Task WhileAnAgentHoldsTheViewTheUsersKeysAreIgnoredAndSimulatedInputGoesThrough()
    {
        using var studio = await StudioHarness.StartAsync(game: false);
        var view = studio.View;
        view.Tool = EditorTool.Place;
        var placed = new List<Vector2>();
        // Placing records every pixel the Place tool reports, so the test can see simulated clicks
        // arrive.
        view.Placing = (pixel, _) => placed.Add(pixel);

        view.LockForAgent("agent", "showing the plaza");
        Assert.True(view.Ai.Locked);
        // The user's Escape is refused while the view is locked, so the Placing handler stays set.
        Assert.False(view.KeyDown(VirtualKey.Escape, false, false, false));
        Assert.NotNull(view.Placing);

        view.SimulatePointer(new Vector2(300, 200));
        view.SimulateButton(true);
        view.SimulateButton(false);
        // A simulated press and release at one pixel places exactly once.
        Assert.Equal([new Vector2(300, 200)], placed);
        float speed = view.FlySpeed;
        view.Wheel(120, control: false);
        // The wheel still changes fly speed while the view is locked.
        Assert.NotEqual(speed, view.FlySpeed);

        view.Ai.Release("agent");
        // After release under the same name, Escape is handled again and clears Placing.
        Assert.True(view.KeyDown(VirtualKey.Escape, false, false, false));
        Assert.Null(view.Placing);
    }

    [Fact]
    public async Task ALostDeviceStopsTheViewAndSaysSo()
    {
        using var studio = await StudioHarness.StartAsync(game: false);
        studio.Frames();

        studio.View.LoseDevice("simulated", null);

        Assert.True(studio.View.DeviceLost);
        // The reason passed to LoseDevice appears in the session error.
        Assert.Contains("simulated", studio.Session.Error);
        Vector3 eye = studio.Session.Camera.Eye;
        // A route set after the loss must not move the camera, which the unchanged eye after more
        // frames shows.
        studio.View.Route = new RouteProfiler([Vector3.Zero, new Vector3(0, 50, 0)], 100, 0, 6, 0);
        studio.Frames();
        Assert.Equal(eye, studio.Session.Camera.Eye);
    }

    [Fact]
    public async Task AShortRouteFliesToItsEndAndReportsItsDistance()
    {
        using var studio = await StudioHarness.StartAsync(game: false);
        // The points are in game coordinates: 10 m from the first to the second, then sqrt(36 +
        // 64) = 10 m to the third, so 20 m in all.
        Vector3[] points = [new(0, -30, 8), new(0, -20, 8), new(6, -12, 8)];
        studio.View.Route = new RouteProfiler(points, 40, 0, 6, 0.25f);

        // Done is polled for up to five seconds, and two more frames run before the report is
        // taken.
        await studio.UntilAsync(() => studio.View.Route.Done, seconds: 5);
        studio.Frames(2);

        RouteReport report = studio.View.Route.Report(studio.View.Renderer, studio.Session, 1280, 720);
        Assert.Equal(20, report.DistanceMeters, 3);
        Assert.True(report.CpuFrame.Frames > 1);
        // The camera eye is in view space, so it is converted back to game coordinates before it
        // is compared with the last point.
        Vector3 end = Coordinates.ViewToGame(studio.Session.Camera.Eye);
        Assert.True(Vector3.Distance(end, points[^1]) < 0.01f, $"ended at {end}");
    }

    [Fact]
    public async Task TheKeeperCountsItsSpellsAndTheFramesItHeld()
    {
        using var studio = await StudioHarness.StartAsync(game: false);
        var view = studio.View;
        studio.Frames();
        // Before any hold, the keeper is off and no frames or spells are counted.
        Assert.Equal((false, 0, 0), (view.KeeperOn, view.KeptFrames, view.KeptSpells));

        view.HoldKeeper();
        view.HoldKeeper();
        studio.Frames(2);
        // Holds nest: two holds need two releases, so the keeper is still on after this first
        // release.
        view.ReleaseKeeper();
        Assert.True(view.KeeperOn);
        studio.Frames(1);
        view.ReleaseKeeper();
        studio.Frames(4);
        view.ReleaseKeeper();

        // The two frames and then one frame while held make 3 kept frames; the four frames after
        // the last release and the extra ReleaseKeeper add nothing, and the whole hold counts as
        // one spell.
        Assert.Equal((false, 3, 1), (view.KeeperOn, view.KeptFrames, view.KeptSpells));
        view.HoldKeeper();
        // A new hold starts a second spell at once.
        Assert.Equal(2, view.KeptSpells);
    }
}
