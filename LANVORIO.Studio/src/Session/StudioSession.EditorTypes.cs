using System.Numerics;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Core.Navigation;
using LANVORIO.Core.Terrain;
using LANVORIO.Formats;
using LANVORIO.Render;
using ImGuiNET;

namespace LANVORIO.Studio.Session;

/// <summary>The Studio's single source of truth.</summary>
internal sealed partial class StudioSession : IDisposable
{
    /// <summary>Everything the navmesh bake produced.</summary>
    private sealed partial record NavBakeResult(Dictionary<string, NavTileData> Tiles, Dictionary<string, string> Unchanged, List<string> Errors, int Rebuilt, double Seconds);

    /// <summary>
    /// Position is null for entries with no place in the world.
    /// </summary>
    public sealed record OutlinerItem(string Id, string Name, OutlinerKind Kind, string Detail, Vector3? Position);

    /// <summary>One thing the cursor can prolong or meet.</summary>
    public sealed record RoadSnapTarget(Vector3 Point, Vector3 Outward, string Label, string RoadId, bool Start);

    /// <summary>Where the next corner would go, and what it would extend.</summary>
    public sealed record RoadCursor(Vector3 Point, RoadSnapTarget? Snap, bool Angled, bool Level, float Length, float? Grade, float? Radius, float HalfWidth);

    private sealed record RoadMeshes(RoadDefinition Road, System.Collections.Immutable.ImmutableArray<(float End, float Width)> Gaps, (ulong Hash, MeshAsset Mesh, Vector3 Offset, System.Collections.Immutable.ImmutableArray<Matrix4x4> Transforms)[] Segments);

    private sealed class TerrainPreview
    {
        /// <summary>
        /// Null until a preview mesh has been built.
        /// </summary>
        public MeshAsset? Asset;
        public Bounds3 Bounds;
        /// <summary>
        /// Generation and BuiltAt start below any non-negative generation and any finite time, so
        /// the first check finds the preview out of date.
        /// </summary>
        public int Generation = -1;
        public double BuiltAt = double.NegativeInfinity;
        /// <summary>
        /// Textures keep their own time and generation, so they can be refreshed apart from the
        /// mesh.
        /// </summary>
        public double TexturesAt = double.NegativeInfinity;
        public int TexturesGeneration = -1;
    }

    /// <summary>What a terrain's surface actually is: its cell grid and mask.</summary>
    internal sealed partial record TerrainSurfaceState(TerrainCell Cell, ulong Mask, int[] Counts, Vector2[][] Positions);
}
