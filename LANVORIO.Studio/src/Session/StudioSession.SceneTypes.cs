namespace LANVORIO.Studio.Session;

using System.Collections.Immutable;
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;
using LANVORIO.Render;
using DebugMarker = LANVORIO.Core.DebugMarker;

/// <summary>
/// The open project, the library, the selection, and the inspector. Everything the toolbar and shell
/// panels operate on.
/// </summary>
sealed partial class StudioSession : IDisposable
{
    public sealed partial record Prefab;

    /// <summary>
    /// One element of a prefab. A mesh element (<see cref="Kind"/> set) carries the reference to its
    /// model and, when it has one, its ready collision. A catalogued feature (<see cref="Kind"/> null)
    /// carries its full definition.
    /// </summary>
    public sealed record PrefabItem(string? Kind, string Name, PlacementTransform Transform)
    {
        public MeshReference? Mesh { get; init; }
        public ElementProperties? Element { get; init; }

        /// <summary>
        /// Defaults to Empty rather than default(ImmutableArray), because a default array throws on
        /// Length or enumeration. An item without collision therefore reads as zero shapes.
        /// </summary>
        public ImmutableArray<CollisionShape> Shapes { get; init; } =
            ImmutableArray<CollisionShape>.Empty;

        public ulong CookedSector { get; init; }
        public MeshOccluder? Occluder { get; init; }

        /// <summary>
        /// The slot materials of the element's model.
        /// </summary>
        public ImmutableArray<SlotMaterial> Materials { get; init; } =
            ImmutableArray<SlotMaterial>.Empty;
    }

    /// <summary>
    /// What the clipboard holds: a prefab, the pivot its items are placed around, and the format and
    /// version it was written with.
    /// </summary>
    public sealed record ClipboardContent(string? Format, int Version, Vector3 Pivot, Prefab Prefab);

    /// <summary>The road paths' collision shapes for one world sector, bundled as they are stored.</summary>
    private sealed record RoadShapeSet(ImmutableArray<CollisionShape> Shapes);

    /// <summary>
    /// One collision mesh as line-list geometry: its vertices, its triangles as index triples, and the
    /// edges for the wireframe.
    /// </summary>
    private sealed record ShapeMesh(Vector3[] Vertices, int[] Triangles, int[] Edges);

    /// <summary>
    /// The four required fields must be given when a SectorRender is created. The others start
    /// empty, null, false or -1.
    /// </summary>
    private sealed class SectorRender
    {
        public required SectorSnapshot Sector;
        public required Dictionary<ulong, RenderPlacement[]> ByMesh;
        public required RenderPlacement[] Placeholders;
        public required MarkerEntry[] Markers;
        /// <summary>
        /// Readonly fixes only the dictionary reference, so its entries can still change in place.
        /// </summary>
        public readonly Dictionary<ulong, RenderGroup> Groups = new();
        /// <summary>
        /// Starts as an empty array rather than null, so it can be iterated before any group is
        /// drawn.
        /// </summary>
        public RenderGroup[] Drawn = Array.Empty<RenderGroup>();
        /// <summary>
        /// -1 means no version has been recorded for Drawn yet.
        /// </summary>
        public long DrawnVersion = -1;
        public RenderDecalGroup? Decals;
        public RenderGroup? PlaceholderGroup;
        public RenderGroupSet? Set;
        public bool SetPlaceholders;
        public HashSet<TerrainCell>? FoliageCells;
    }

    /// <summary>
    /// One marker: identity to attribute findings to, where it appears, the marker itself, whether it
    /// can be edited, and its authored fields.
    /// </summary>
    internal readonly record struct MarkerEntry(
        string Id,
        System.Numerics.Vector3 Position,
        DebugMarker Marker,
        bool Editable,
        ElementProperties? Properties = null,
        System.Numerics.Quaternion Rotation = default);

    public sealed partial record ElementStamp(
        string Name,
        ElementProperties Properties,
        SourceAnchor? Template = null);
}
