// Stand-in for the program's Direct3D 11 scene renderer (LANVORIO.Render.D3DRenderer), which
// draws the world, overlays, decals, particles and previews into a composition swap chain. It
// has no device: it keeps what it is handed, and RenderScene "draws" the world sets it holds,
// recording the camera frame and the placements in view so that picking works. Counters and
// diagnostics are plain values.
using System.Numerics;
using LANVORIO.Core;
using Vortice.DXGI;

namespace LANVORIO.Render;

public sealed class D3DRenderer : IDisposable
{
    /// <summary>A light of the night preview, in view space; a spot when CosOuter is above -1.</summary>
    public struct PreviewLight
    {
        public Vector3 Position;
        public float Radius;
        public Vector3 Color;
        public Vector3 Direction;
        public float CosOuter;
        public float CosInner;
    }

    IReadOnlyDictionary<ulong, MeshAsset> _world = new Dictionary<ulong, MeshAsset>();
    RenderGroupSet[] _sets = [];
    readonly List<DrawnPlacement> _visible = [];
    readonly List<InstanceBounds> _visibleBounds = [];
    readonly Dictionary<int, List<DebugLine>> _staticXray = [];
    readonly Dictionary<int, List<DebugTriangle>> _staticFills = [];

    D3DRenderer(int width, int height) => (Width, Height) = (width, height);

    /// <summary>A renderer for a swap-chain panel (here, one with no device).</summary>
    public static D3DRenderer ForComposition(int width, int height, int samples) => new(width, height);

    /// <summary>Adds the twelve edges of the box placed by <paramref name="model"/>.</summary>
    public static void AddBox(List<DebugLine> lines, Bounds3 box, Matrix4x4 model, Vector4 color)
    {
        Vector3 Corner(int i) => Vector3.Transform(new Vector3((i & 1) == 0 ? box.Min.X : box.Max.X,
            (i & 2) == 0 ? box.Min.Y : box.Max.Y, (i & 4) == 0 ? box.Min.Z : box.Max.Z), model);
        for (int i = 0; i < 8; i++)
            for (int axis = 1; axis < 8; axis <<= 1)
                if ((i & axis) == 0) lines.Add(new DebugLine(Corner(i), Corner(i | axis), color));
    }

    public int Width { get; private set; }
    public int Height { get; private set; }
    public IDXGISwapChain1? SwapChain => null;
    public void Resize(int width, int height) => (Width, Height) = (width, height);
    public void ResizeScene(int width, int height) => (Width, Height) = (width, height);
    public string? RemovedReason() => null;
    public void Present() { }
    public void PresentSceneAsBackground() { }
    public (byte[] Bgra, int Width, int Height) Capture(bool opaque) => (new byte[Width * Height * 4], Width, Height);
    public void Dispose() { }

    // What it is handed.
    public List<DebugLine> OverlayLines { get; } = [];
    public List<DebugTriangle> OverlayFills { get; } = [];
    public List<DebugLine> SceneLines { get; } = [];
    public List<DebugLine> XrayLines { get; } = [];
    public MeshAsset? Mesh { get; private set; }
    public IReadOnlyList<RenderDecalGroup> Decals { get; private set; } = [];
    public PreviewLight[] PreviewLights { get; private set; } = [];
    public IMaterialSource? MaterialSource { get; set; }
    public Func<ulong, Task<MeshAsset?>>? ParticleMeshSource { get; set; }
    public IReadOnlyList<ParticleBatch> Particles { get; set; } = [];

    public void SetMesh(MeshAsset? mesh) => Mesh = mesh;
    public void SetWorld(IReadOnlyDictionary<ulong, MeshAsset> assets) => _world = assets;
    public void UpdateWorld(IReadOnlyDictionary<ulong, MeshAsset> assets, IReadOnlyList<ulong> removed, IReadOnlyList<ulong> added) => _world = assets;
    public bool UpdateWorldMeshInPlace(ulong hash, MeshAsset mesh)
    {
        if (!_world.ContainsKey(hash)) return false;
        _world = new Dictionary<ulong, MeshAsset>(_world) { [hash] = mesh };
        return true;
    }
    public void SetWorldSets(IReadOnlyList<RenderGroupSet> sets) => _sets = [.. sets];
    public void SetDecals(IReadOnlyList<RenderDecalGroup> groups) => Decals = [.. groups];
    public void ForgetDecalMaterial(ulong material) { }
    public void SetPreviewLights(PreviewLight[] lights) => PreviewLights = lights;
    public void SetStaticXray(int slot, List<DebugLine>? lines, int version, bool xray) => _staticXray[slot] = lines ?? [];
    public void SetStaticFill(int slot, List<DebugTriangle>? fills, int version) => _staticFills[slot] = fills ?? [];
    /// <summary>The traffic overlay hands its fills without a slot; they keep slot 0.</summary>
    public void SetStaticFill(List<DebugTriangle>? fills, int version) => SetStaticFill(0, fills, version);
    public int StaticXrayLines(int slot) => _staticXray.TryGetValue(slot, out var lines) ? lines.Count : 0;
    public int StaticXrayCount => _staticXray.Values.Sum(l => l.Count);
    public void ResetMaterials() { }
    public void ReloadTexture(ulong hash, bool force) { }
    public void PumpReloadedTextures() { }
    public void AliasSurface(ulong key, ulong mesh) { }

    // Display settings.
    public SceneShading Shading { get; set; }
    public float DrawDistance { get; set; }
    public float DecalRange { get; set; } = 100f;
    public float MaterialRange { get; set; }
    public int TextureLimit { get; set; }
    public int DecalDebug { get; set; }
    /// <summary>Exposure offsets, in stops, of the particle effects and of the light gradients.</summary>
    public float EffectExposure { get; set; }
    public float LightGradientExposure { get; set; }
    public bool Atmosphere { get; set; } = true;
    public bool Wireframe { get; set; }
    public bool GameFaces { get; set; } = true;
    public bool GameMaterials { get; set; } = true;
    public bool NightPreview { get; set; }
    public bool ShowDecals { get; set; } = true;
    public bool ShowDistantProxies { get; set; } = true;

    /// <summary>
    /// Draws a frame from <paramref name="camera"/>: records it as <see cref="RenderedWorldCamera"/>
    /// and keeps the world placements in view (meshes it holds, inside the frustum and the draw
    /// distance) with the LOD their size on screen picks.
    /// </summary>
    public void RenderScene(SceneCamera camera, uint cube, bool[] visibility)
    {
        var frame = new CameraFrame(camera.Eye, camera.View, camera.Projection(Width / (float)Math.Max(1, Height)));
        var frustum = new ViewFrustum(frame.ViewProjection);
        RenderedWorldCamera = frame;
        _visible.Clear();
        _visibleBounds.Clear();
        foreach (var set in _sets)
            foreach (var group in set.Groups)
                foreach (var p in group.Items)
                {
                    if (!_world.TryGetValue(p.MeshHash, out var mesh)) continue;
                    var box = InstanceBounds.From(mesh.Bounds, p.Transform);
                    if (!frustum.Intersects(box, frame.Origin)
                        || DrawDistance > 0 && Vector3.Distance(box.Center, frame.Origin) - box.Extents.Length() > DrawDistance) continue;
                    var lods = mesh.LodMasks;
                    uint lod = lods.Length == 0 ? 0 : MeshLodPolicy.Choose(lods, box.ProjectedDiameter(frame, Height), p.Selected);
                    _visible.Add(new DrawnPlacement(p.Id, p.MeshHash, mesh.SourceHash, frame.Relative(p.Transform), lod));
                    _visibleBounds.Add(box);
                }
    }

    public bool RenderMaterialBall(SurfaceMaterial material, float yaw, float pitch, float distance, float light) => true;

    // What it drew.
    public CameraFrame? RenderedWorldCamera { get; private set; }
    public IReadOnlyList<DrawnPlacement> DrawnPlacements => _visible;
    public int VisibleCount => _visible.Count;
    public int VisiblePlacements => _visible.Count;
    /// <summary>One draw for each placement the last frame drew.</summary>
    public int DrawCalls => _visible.Count;
    public DrawnPlacement? VisibleAt(int index) => index < _visible.Count ? _visible[index] : null;
    public InstanceBounds VisibleBounds(int index) => _visibleBounds[index];

    // Counters and diagnostics: no device, so plain values.
    public int PendingWorldUploads => 0;
    public int DrawThreads => 1;
    public int LightGradientDraws => 0;
    public int MaterialLoads => 0;
    public int MaterialDraws => 0;
    public int MaterialBindsSkipped => 0;
    public int SurfaceCount => 0;
    public int TextureCount => 0;
    public long TextureBytes => 0;
    public long TextureBudget => 0;
    public long TextureBudgetNow => 0;
    public ulong DedicatedVideoMemory => 0;
    public string Adapter => "none (renderer stand-in)";
    public (long Free, long Total)? VideoMemory() => null;
    public object? SurfaceDiagnostic(ulong key, string appearance = "default") => null;
    public object DecalDiagnostic() => new { groups = Decals.Count, decals = Decals.Sum(g => g.Items.Length), shown = ShowDecals };
    public object? DecalMaterialStates(bool onlyFailed) => null;
    public object ParticleDiagnostic() => new { batches = Particles.Count, particles = Particles.Sum(b => b.Count) };
}
