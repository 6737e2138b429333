// Stand-in for WolvenKit.RED4.Archive.Buffer: the parsed buffers LANVORIO reads and builds (node data, packages,
// foliage, collision). The stand-in's CR2W files store them as objects.
using WolvenKit.RED4.Types;
using WolvenKit.RED4.Archive.IO;
using static WolvenKit.RED4.Types.Enums;

namespace WolvenKit.RED4.Archive.Buffer;

public class worldNodeDataBuffer : List<worldNodeData>, IParseableBuffer { }

/// <summary>Chunks packed into one buffer; <see cref="ChunkDictionary"/> names a chunk by its id.</summary>
public class RedPackage : RedBaseClass, IParseableBuffer
{
    public CArray<RedBaseClass> Chunks { get; set; } = new();
    [RedGraph.Skip] public Dictionary<RedBaseClass, ulong> ChunkDictionary { get; set; } = new(ReferenceEqualityComparer.Instance);
    /// <summary>The ids of <see cref="Chunks"/> in order, as the CR2W stand-in stores them.</summary>
    internal List<ulong> ChunkIds
    {
        get => Chunks.Select(c => ChunkDictionary.GetValueOrDefault(c)).ToList();
        set { for (int i = 0; i < value.Count && i < Chunks.Count; i++) ChunkDictionary[Chunks[i]] = value[i]; }
    }
}

public class FoliageBuffer : IParseableBuffer
{
    public CArray<Foliage_BucketClass> Buckets { get; set; } = new();
    public CArray<Foliage_Class1> Populations { get; set; } = new();
}

public class Foliage_BucketClass { public CUInt32 PopulationCount { get; set; } public CUInt32 PopulationSubIndex { get; set; } }
public class Foliage_Class1 { public Types.Vector3 Position { get; set; } = new(); public Types.Vector4 Rotation { get; set; } = new(); public CFloat Scale { get; set; } }

public class CollisionBuffer : IParseableBuffer { public CArray<CollisionActor> Actors { get; set; } = new(); }
public class CollisionActor { public CUInt32 CollisionFlags { get; set; } public Types.Quaternion Orientation { get; set; } = new(); public WorldPosition Position { get; set; } = new(); public CArray<CollisionBufferShape> Shapes { get; set; } = new(); }

public enum ECollisionShapeType { CST_Box, CST_Sphere, CST_Capsule, CST_Mesh }

public class CollisionBufferShape
{
    public ECollisionShapeType ShapeType { get; set; }
    public System.Numerics.Vector3 Position { get; set; }
    public Types.Quaternion Orientation { get; set; } = new();
    public System.Numerics.Vector3 Size { get; set; }
    public CFloat Radius { get; set; }
    public CFloat Height { get; set; }
    public CBool IsLocal { get; set; }
    public CName Preset { get; set; }
    public physicsProxyType ProxyType { get; set; }
    public physicsShadowType ShadowType { get; set; }
    public CArray<CName> Materials { get; set; } = new();
}
