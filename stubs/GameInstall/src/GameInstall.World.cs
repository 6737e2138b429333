// Part of the game-install stand-in: the streaming world, its two blocks and their three sectors, with the kinds of
// nodes the editor shows and edits.
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Types;
using static WolvenKit.RED4.Types.Enums;
using Point = System.Numerics.Vector3;

namespace LANVORIO.Stubs;

public static partial class GameInstall
{
    public static readonly string ExteriorBlock = WorldFolder + "exterior.streamingblock";
    public static readonly string InteriorBlock = WorldFolder + "interior.streamingblock";
    /// <summary>Sectors are named category first, then their grid coordinates and level.</summary>
    public static readonly string PlazaSector = WorldFolder + "exterior_0_0_0_0.streamingsector";
    public static readonly string StreetSector = WorldFolder + "exterior_1_0_0_0.streamingsector";
    public static readonly string ShopSector = WorldFolder + "interior_0_0_0_1.streamingsector";

    private static IEnumerable<(string, byte[])> World()
    {
        yield return (WorldPath, Cr2w(new worldStreamingWorld { Blocks = { new(ExteriorBlock), new(InteriorBlock) } }));
        yield return (ExteriorBlock, Cr2w(new worldStreamingBlock
        {
            Descriptors =
            {
                Descriptor(PlazaSector, Box(-64, -64, -16, 64, 64, 48), 0, worldStreamingSectorCategory.Exterior),
                Descriptor(StreetSector, Box(64, -64, -16, 192, 64, 48), 0, worldStreamingSectorCategory.Exterior),
            },
        }));
        yield return (InteriorBlock, Cr2w(new worldStreamingBlock
        {
            Descriptors = { Descriptor(ShopSector, Box(-16, 8, 0, 16, 40, 8), 1, worldStreamingSectorCategory.Interior) },
        }));
        yield return (PlazaSector, Cr2w(Plaza()));
        yield return (StreetSector, Cr2w(Street()));
        yield return (ShopSector, Cr2w(Shop()));
    }

    private static worldStreamingSectorDescriptor Descriptor(string sector, Box bounds, byte level, worldStreamingSectorCategory category) => new()
    {
        Data = new(sector), StreamingBox = bounds, Level = level, Category = category, NumNodeRanges = 1,
    };

    /// <summary>The plaza: two crates and a pillar, a lamp, a stain on the ground, a fountain's sound, the collision
    /// of the crates and the terrain cell's mesh, laid on its cell as the game lays its ground.</summary>
    private static worldStreamingSector Plaza()
    {
        var collision = new CollisionBuffer();
        collision.Actors.Add(new CollisionActor
        {
            Position = Fixed(new(4, 2, 0)),
            Shapes = { new CollisionBufferShape { ShapeType = ECollisionShapeType.CST_Box, Position = new(0, 0, 0.5f), Size = new(0.5f, 0.5f, 0.5f), Preset = "World Static" } },
        });
        return Sector(
            [
                new worldMeshNode { Mesh = new(CrateMesh), DebugName = "crate" },
                new worldMeshNode { Mesh = new(PillarMesh) },
                new worldStaticLightNode { Type = ELightType.Point, Color = { Red = 255, Green = 200, Blue = 120, Alpha = 255 }, Intensity = 40f, Radius = 12f },
                new worldStaticDecalNode { Material = new(DecalMaterial), AutoHideDistance = 50f, OrderNo = 1 },
                new worldStaticSoundEmitterNode { Radius = 15f, DebugName = "fountain" },
                new worldCollisionNode { CompiledData = { Buffer = { Data = collision } }, BoundingBox = Box(3, 1, 0, 5, 3, 1) },
                new worldEntityNode { EntityTemplate = new(KioskTemplate), AppearanceName = "red", DebugName = "kiosk" },
                new worldMeshNode { Mesh = new(Cell.MeshPath) },
            ],
            Place(0, new(4, 2, 0), id: 1), Place(0, new(4.6f, 3.2f, 0), 30, id: 2), Place(1, new(-10, -10, 0), id: 3),
            Place(2, new(-10, -9, 3.5f), id: 4), Place(3, new(0, 0, 0.05f), id: 5), Place(4, new(-6, 6, 0.5f), id: 6),
            Place(5, new(0, 0, 0), id: 7), Place(6, new(8, -6, 0), 90, id: 8),
            Place(7, new(Cell.Centre.X, Cell.Centre.Y, 0), id: 9));
    }

    /// <summary>The street east of the plaza: two pillars along the road the traffic lanes follow.</summary>
    private static worldStreamingSector Street() => Sector(
        [new worldMeshNode { Mesh = new(PillarMesh) }, new worldMeshNode { Mesh = new(CrateMesh) }],
        Place(0, new(80, -8, 0), id: 11), Place(0, new(120, -8, 0), id: 12), Place(1, new(100, 8, 0), 15, id: 13));

    /// <summary>The shop inside the plaza: its door, a lamp and a crate.</summary>
    private static worldStreamingSector Shop() => Sector(
        [
            new worldDeviceNode { EntityTemplate = new(DoorTemplate), AppearanceName = "default", DebugName = "shop door" },
            new worldStaticLightNode { Type = ELightType.Point, Color = { Red = 200, Green = 220, Blue = 255, Alpha = 255 }, Intensity = 10f, Radius = 6f },
            new worldMeshNode { Mesh = new(CrateMesh) },
        ],
        Place(0, new(0, 10, 0), id: 21), Place(1, new(0, 24, 3), id: 22), Place(2, new(6, 30, 0), id: 23));

    private static worldStreamingSector Sector(worldNode[] nodes, params worldNodeData[] placements)
    {
        var data = new worldNodeDataBuffer();
        data.AddRange(placements);
        var sector = new worldStreamingSector { NodeData = { Data = data } };
        foreach (var node in nodes) sector.Nodes.Add(node);
        return sector;
    }

    /// <summary>One placement of node <paramref name="node"/>, turned about the up axis by <paramref name="yaw"/> degrees.</summary>
    private static worldNodeData Place(int node, Point at, float yaw = 0, ulong id = 0)
    {
        var half = yaw * MathF.PI / 360f;
        return new()
        {
            NodeIndex = (ushort)node, Position = V4(at.X, at.Y, at.Z), Scale = V3(1, 1, 1),
            Orientation = new Quaternion { K = MathF.Sin(half), R = MathF.Cos(half) },
            MaxStreamingDistance = 200f, UkHash1 = id,
        };
    }

    private static WorldPosition Fixed(Point at) => new()
    {
        X = { Bits = (int)(at.X * 131072) }, Y = { Bits = (int)(at.Y * 131072) }, Z = { Bits = (int)(at.Z * 131072) },
    };
}
