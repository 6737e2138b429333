using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using LANVORIO.Tests.GameInstall;
using Xunit;

namespace LANVORIO.Tests.Studio;

/// <summary>The Studio's settings live in one static state directory, so its tests run one at a time.</summary>
[CollectionDefinition("Studio", DisableParallelization = true)]
public sealed class StudioCollection;

/// <summary>
/// The viewport as MainWindow creates it (settings loaded from a fresh state directory, the session inside,
/// the renderer stand-in), with no window: frames, input and size go through the same calls the panel's
/// events make.
/// </summary>
internal sealed class StudioHarness : IDisposable
{
    public ViewportController View { get; }
    public StudioSession Session => View.Session;
    public string State { get; }

    private StudioHarness(string state)
    {
        State = state;
        StudioSettings.StateDirectory = state;
        // The synthetic world lies around the origin; the camera starts south of it, looking north (a negative pitch tilts the view a little up).
        var settings = StudioSettings.Load();
        settings.Camera = new CameraBookmark("Plaza", 0, -30, 8, 0, -0.2f);
        View = new ViewportController(settings);
        View.Resize(1280, 720);
    }

    /// <summary>A new Studio; with <paramref name="game"/>, the synthetic install opened and the sectors around the camera streamed.</summary>
    public static async Task<StudioHarness> StartAsync(bool game = true)
    {
        var studio = new StudioHarness(TestGame.Scratch());
        if (game)
        {
            await studio.Session.OpenGameAsync(TestGame.Directory);
            Assert.True(studio.Session.Index is not null, studio.Session.Error);
            await studio.UntilAsync(() => studio.Session.Document.ResidentSectors.Count > 0 && studio.View.Renderer.DrawnPlacements.Count > 0);
        }
        return studio;
    }

    /// <summary>Draws frames until <paramref name="done"/> holds, failing after <paramref name="seconds"/>.</summary>
    public async Task UntilAsync(Func<bool> done, double seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            View.RenderFrame();
            if (done()) return;
            Assert.True(DateTime.UtcNow < until, $"timed out; status: {Session.Status} error: {Session.Error}");
            await Task.Delay(10);
        }
    }

    /// <summary>A few frames, for what the session settles on the next ticks.</summary>
    public void Frames(int count = 3)
    {
        for (var i = 0; i < count; i++) View.RenderFrame();
    }

    /// <summary>Where the last frame drew the game point <paramref name="game"/>, in pixels.</summary>
    public Vector2 PixelOf(Vector3 game) => Session.ScreenOf(game) ?? throw new InvalidOperationException("behind the camera");

    public void Dispose() => View.Dispose();
}
