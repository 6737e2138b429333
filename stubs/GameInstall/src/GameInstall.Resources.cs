// Part of the game-install stand-in: the resources the sectors name (meshes, materials, entity templates), a terrain
// cell with its layer setup, a road piece for the road tools, the traffic lanes and a navigation sector with its tile.
using LANVORIO.Core.Navigation;
using LANVORIO.Core.Terrain;
using LANVORIO.Formats.Navigation;
using LANVORIO.Formats.Terrain;
using LANVORIO.Formats.Traffic;
using WolvenKit.RED4.Types;
using static WolvenKit.RED4.Types.Enums;
using Vector3 = WolvenKit.RED4.Types.Vector3;
using Point = System.Numerics.Vector3;

namespace LANVORIO.Stubs;

public static partial class GameInstall
{
    public const string CrateMesh = @"base\environment\props\crate_a.mesh";
    public const string CrateMaterial = @"base\environment\props\crate_a.mi";
    public const string PillarMesh = @"base\environment\props\pillar_a.mesh";
    public const string KioskMesh = @"base\environment\props\kiosk_a.mesh";
    public const string KioskTemplate = @"base\environment\props\kiosk_a.ent";
    public const string KioskLooks = @"base\environment\props\kiosk_a.app";
    public const string DoorMesh = @"base\gameplay\devices\doors\door_a.mesh";
    public const string DoorTemplate = @"base\gameplay\devices\doors\door_a.ent";
    public const string DecalMaterial = @"base\environment\decals\stain_a.mi";
    /// <summary>A straight road piece the road tools draw roads with.</summary>
    public const string RoadPiece = @"base\environment\architecture\street\br_street_10m.mesh";
    private const string BaseMaterial = @"engine\materials\metal_base.remt";

    /// <summary>The terrain cell whose south-west corner is the world's origin.</summary>
    public static readonly TerrainCell Cell = TerrainCell.At(1, 1);
    /// <summary>The meshblock at the world's origin, carved for people.</summary>
    public static readonly (NavAgent Agent, int X, int Y) NavBlock = (NavAgent.Human, 0, 0);

    private static IEnumerable<(string, byte[])> Resources()
    {
        foreach (var material in HandedDownMaterials()) yield return material;
        yield return (CrateMaterial, Cr2w(Material(0.45f, 0.3f, 0.15f)));
        yield return (CrateMesh, Cr2w(Mesh(Cuboid(0.5f, 0.5f, 1f), "crate", external: CrateMaterial)));
        yield return (PillarMesh, Cr2w(Mesh(Cuboid(0.4f, 0.4f, 4f), "concrete", local: Material(0.6f, 0.6f, 0.62f))));
        yield return (KioskMesh, Cr2w(Mesh(Cuboid(1f, 0.8f, 2.2f), "kiosk", local: Material(0.7f, 0.1f, 0.1f), appearances: ["default", "red"])));
        yield return (DoorMesh, Cr2w(Mesh(Cuboid(0.6f, 0.05f, 2.1f), "door", local: Material(0.3f, 0.32f, 0.35f))));
        yield return (DecalMaterial, Cr2w(Material(0.1f, 0.1f, 0.1f)));
        yield return (RoadPiece, Cr2w(RoadPieceMesh()));
        yield return (KioskTemplate, Cr2w(new entEntityTemplate
        {
            Entity = new gameObject(),
            DefaultAppearance = "default",
            Appearances = { Look("default", KioskLooks), Look("red", KioskLooks) },
        }));
        yield return (KioskLooks, Cr2w(new appearanceAppearanceResource
        {
            Appearances = { Looks("default", Part("body", KioskMesh, "default")), Looks("red", Part("body", KioskMesh, "red")) },
        }));
        yield return (DoorTemplate, Cr2w(new entEntityTemplate
        {
            Entity = new Door { DoorOpeningType = EDoorOpeningType.SLIDING_HORIZONTALLY, AutomaticCloseDelay = 2f },
            DefaultAppearance = "default",
            Components =
            {
                new DoorController
                {
                    Name = "controller",
                    PersistentState = new DoorControllerPS
                    {
                        DoorProperties = { DoorType = EDoorType.AUTOMATIC, InitialDoorState = EDoorStatus.CLOSED, OpeningSpeed = 1.5f, AutomaticallyClosesItself = true },
                    },
                },
                Part("door", DoorMesh, "default"),
            },
        }));
        yield return (Cell.MeshPath, Cr2w(Terrain()));
        yield return (ArchiveTerrainSource.SetupPath, Cr2w(new Multilayer_Setup
        {
            Layers =
            {
                new Multilayer_Layer { Material = new(@"base\surfaces\materials\ground\grass_a.mltemplate"), Opacity = 1f, MatTile = 1f },
                new Multilayer_Layer { Material = new(@"base\surfaces\materials\ground\asphalt_a.mltemplate"), Opacity = 1f, MatTile = 1f },
            },
        }));
        foreach (var traffic in Traffic()) yield return traffic;
        yield return Navigation();
    }

    private static entTemplateAppearance Look(string name, string resource) => new()
    {
        Name = name, AppearanceName = name, AppearanceResource = new(resource),
    };

    private static appearanceAppearanceDefinition Looks(string name, params entIComponent[] components)
    {
        var look = new appearanceAppearanceDefinition { Name = name };
        foreach (var component in components) look.Components.Add(component);
        return look;
    }

    private static entMeshComponent Part(string name, string mesh, string appearance) => new()
    {
        Name = name, Mesh = new(mesh), MeshAppearance = appearance,
        LocalTransform = { Orientation = { R = 1 } },
    };

    private static CMaterialInstance Material(float r, float g, float b) => new()
    {
        BaseMaterial = new(BaseMaterial),
        Values = { new CKeyValuePair("BaseColorScale", V4(r, g, b)) },
    };

    /// <summary>A mesh of one chunk whose positions and indices go through the project's own render-buffer writer.</summary>
    private static CMesh Mesh((Point[] Positions, ushort[] Indices) geometry, string slot,
        string? external = null, CMaterialInstance? local = null, string[]? appearances = null)
    {
        var chunk = new rendChunk { LodMask = 1, ChunkIndices = { Pe = GpuWrapApieIndexBufferChunkType.IBCT_Uint16 } };
        chunk.ChunkVertices.ByteOffsets.Add(0);
        chunk.ChunkVertices.VertexLayout.Elements.Add(new GpuWrapApiVertexPackingPackingElement
        {
            Usage = GpuWrapApiVertexPackingePackingUsage.VPU_Position,
            Type = GpuWrapApiVertexPackingePackingType.VPT_Short4_norm,
        });
        var mesh = new CMesh { RenderResourceBlob = new rendRenderMeshBlob { Header = { RenderChunkInfos = { chunk } } } };
        foreach (var name in appearances ?? ["default"])
            mesh.Appearances.Add(new meshMeshAppearance { Name = name, ChunkMaterials = { slot } });
        mesh.MaterialEntries.Add(new CMeshMaterialEntry { Name = slot, Index = 0, IsLocalInstance = local is not null });
        if (local is not null) mesh.LocalMaterialBuffer.Materials.Add(local);
        if (external is not null) mesh.ExternalMaterials.Add(new(external));
        TerrainCellMesh.Write(mesh, [new(geometry.Positions, geometry.Indices)]);
        return mesh;
    }

    /// <summary>A flat slab 8 m wide running 10 m south of its origin, rigged as the game's road pieces are: a
    /// RoadBone every 5 m down its length.</summary>
    private static CMesh RoadPieceMesh()
    {
        var (points, faces) = Cuboid(4f, 5f, 0.2f);
        var mesh = Mesh(([.. points.Select(p => p - new Point(0, 5, 0))], faces), "asphalt", local: Material(0.2f, 0.2f, 0.22f));
        for (int i = 0; i < 3; i++)
        {
            mesh.BoneNames.Add("RoadBone" + i);
            mesh.BoneRigMatrices.Add(new CMatrix { X = V4(1, 0, 0, 0), Y = V4(0, 1, 0, 0), Z = V4(0, 0, 1, 0), W = V4(0, -5f * i, 0) });
        }
        return mesh;
    }

    /// <summary>A box standing on the origin: half extents across, full height up.</summary>
    private static (Point[], ushort[]) Cuboid(float x, float y, float height)
    {
        Point[] corners = [.. Enumerable.Range(0, 8).Select(i => new Point((i & 1) == 0 ? -x : x, (i & 2) == 0 ? -y : y, (i & 4) == 0 ? 0 : height))];
        ushort[] faces = [0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5];
        return (corners, faces);
    }

    /// <summary>The cell's ground: a 9 by 9 grid over its 128 units, centred on the cell, with a gentle rise to the east.</summary>
    private static CMesh Terrain()
    {
        const int n = 9;
        var points = new Point[n * n];
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
                points[j * n + i] = new Point(-64 + 16 * i, -64 + 16 * j, i * 0.5f);
        var indices = new List<ushort>();
        for (int j = 0; j + 1 < n; j++)
            for (int i = 0; i + 1 < n; i++)
            {
                ushort a = (ushort)(j * n + i), b = (ushort)(a + 1), c = (ushort)(a + n), d = (ushort)(c + 1);
                indices.AddRange([a, b, c, b, d, c]);
            }
        var mesh = Mesh((points, [.. indices]), "Terrain_material", local: Material(0.34f, 0.27f, 0.19f));
        mesh.Parameters.Add(new meshMeshParamTerrain());
        return mesh;
    }

    /// <summary>Two lanes of one road along the x axis, one each way, joined at the road's ends.</summary>
    private static IEnumerable<(string, byte[])> Traffic()
    {
        var road = new NodeRef { Value = WorldFolder + "road_0" };
        worldTrafficLanePersistent Lane(ushort number, bool reversed) => new()
        {
            NodeRefHash = (ulong)road, LaneNumber = number, IsReversed = reversed, Width = 3.5f, MaxSpeed = 50, Length = 120f,
        };
        worldTrafficPersistentLanePolygonResource_Data Shape(ushort index, float y, float from, float to) => new()
        {
            Index = index,
            Value = { Outline = { V3(from, y, 0.1f), V3((from + to) / 2, y, 0.1f), V3(to, y, 0.1f) } },
        };
        worldTrafficPersistentLaneConnectionsResource_Data Link(ushort index, ushort other) => new()
        {
            Index = index,
            Value =
            {
                InLanes = { new worldTrafficConnectivityInLane { LaneIndex = other } },
                Outlanes = { new worldTrafficConnectivityOutLane { LaneIndex = other, ThisLaneExitPosition = 120f, ExitProbabilityCompressed = 255 } },
            },
        };
        yield return (TrafficNetwork.PersistentPath, Cr2w(new worldTrafficPersistentResource { Data = { Lanes = { Lane(0, false), Lane(0, true) } } }));
        yield return (TrafficNetwork.PolygonsPath, Cr2w(new worldTrafficPersistentLanePolygonResource { Data = { Shape(0, -2f, -60f, 60f), Shape(1, 2f, 60f, -60f) } }));
        yield return (TrafficNetwork.ConnectionsPath, Cr2w(new worldTrafficPersistentLaneConnectionsResource { Data = { Link(0, 1), Link(1, 0) } }));
        yield return Spatial(Lane(0, false), Lane(0, true));
    }

    /// <summary>The sector that carves the meshblock at the origin: a navigation node and, embedded, its tile resource
    /// holding one flat tile written in the project's own tile format.</summary>
    private static (string, byte[]) Navigation()
    {
        var resource = GameNavigation.ResourcePath(NavBlock.Agent, NavBlock.X, NavBlock.Y);
        float size = NavTile.Size;
        Point[] corners = [new(0, 0, 0), new(size, 0, 0), new(0, size, 0), new(size, size, 0)];
        // Wound clockwise seen from above, as the game's ground polygons are.
        var tile = NavTileBuilder.Build(0, 0, NavAgentSettings.Of(NavBlock.Agent), -1f, 3f, corners,
            [new NavTriangle(0, 2, 1, NavArea.Regular), new NavTriangle(1, 2, 3, NavArea.Regular)], []);
        var tiles = new worldNavigationTileResource
        {
            LocalBoundingBox = Box(0, 0, -1, size, size, 3),
            TileBuffers = { new DataBuffer(tile.Write()) },
            TilesData = { new worldNavigationTileData { BufferIndex = 0, TileX = 0, TileY = 0, AgentSize = NavGenAgentSize.NGAS_Human } },
        };
        var sector = Sector([new worldNavigationNode { NavigationTileResource = new(resource) }], Place(0, new(0, 0, 0)));
        return (GameNavigation.SectorPath(0, 0, 0), Cr2w(sector, (resource, tiles)));
    }
}
