using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANVORIO.Core;
using LANVORIO.Studio;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using LANVORIO.Tests.GameInstall;
using Xunit;
using Install = LANVORIO.Stubs.GameInstall;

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

    /// <summary>The install's ground: its terrain cell spans 0..128 on both axes and rises half a metre every 16 to the east.</summary>
    public static Vector3 Ground(float x, float y) => new(x, y, x / 32f);

    /// <summary>Looks down on the terrain cell from the south, until its ground is drawn.</summary>
    public async Task LookDownOnTheGroundAsync()
    {
        Session.SetCameraGame(new(35, -15, 40), 0, -45);
        var ground = StudioSession.TerrainMeshHash(Install.Cell);
        await UntilAsync(() => View.Renderer.DrawnPlacements.Any(p => p.MeshHash == ground));
    }

    /// <summary>A left click at <paramref name="pixel"/>, the pointer moved there and a frame drawn first; what is selected after it.</summary>
    public string? Click(Vector2 pixel)
    {
        View.SimulatePointer(pixel);
        Frames(1);
        View.SimulateButton(down: true);
        View.SimulateButton(down: false);
        return Session.SelectedId;
    }

    /// <summary>A left click where the last frame drew the game point <paramref name="game"/>.</summary>
    public void Click(Vector3 game) => Click(PixelOf(game));

    /// <summary>A pixel on the middle of the Move gizmo's X arrow at <paramref name="pivot"/>, and the arrow's direction on screen.</summary>
    public (Vector2 Grip, Vector2 Along) XArrow(Vector3 pivot)
    {
        var centre = PixelOf(pivot);
        var along = Vector2.Normalize(PixelOf(pivot + Vector3.UnitX) - centre);
        return (centre + along * 55, along);
    }

    /// <summary>The install's crate added at <paramref name="at"/> as the Add panel adds it, selected; its id, once it is drawn.</summary>
    public async Task<string> AddCrateAsync(Vector3 at)
    {
        Session.AddMesh(Session.Index!.Meshes.First(m => m.Path == Install.CrateMesh), at);
        var id = Session.SelectedId!;
        await UntilAsync(() => Drawn(id));
        return id;
    }

    /// <summary>Whether the last frame drew the object <paramref name="id"/>.</summary>
    public bool Drawn(string id) => View.Renderer.DrawnPlacements.Any(p => p.Id == id);

    /// <summary>The fingerprint of the mesh the last frame drew the object <paramref name="id"/> with.</summary>
    public string DrawnMesh(string id) => View.Renderer.DrawnPlacements.First(p => p.Id == id).MeshFingerprint;

    /// <summary>A bridge on a pipe of its own, with no window behind it.</summary>
    public static Automation Bridge() => new("lanvorio-test-" + Guid.NewGuid().ToString("N"), null!, new BridgeActivity());

    /// <summary>The bridge's reply options: named floats, no nulls, compact (its failure check reads the first property).</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        IncludeFields = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>One bridge command answered as the pipe loop answers it: the result serialised, or a thrown failure as ok:false with its message.</summary>
    public static async Task<JsonElement> Answer(Automation bridge, ViewportController view, string command)
    {
        var c = JsonDocument.Parse(command).RootElement;
        string reply;
        try { reply = JsonSerializer.Serialize(await bridge.Execute(view, c.GetProperty("op").GetString()!, c), Options); }
        catch (Exception error) { reply = JsonSerializer.Serialize(new { ok = false, error = error.Message }); }
        return JsonDocument.Parse(reply).RootElement;
    }

    public void Dispose() => View.Dispose();
}
