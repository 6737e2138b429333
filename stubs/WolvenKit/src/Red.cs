// Stand-in for the WolvenKit.RED4.Types base class, containers, references and buffers that LANVORIO uses.
using System.Reflection;
using WolvenKit.RED4.Archive.IO;

namespace WolvenKit.RED4.Types;

/// <summary>Base of every RED class; a copy goes through the stand-in's CR2W object graph.</summary>
public class RedBaseClass : IRedType
{
    public RedBaseClass DeepCopy() => (RedBaseClass)RedGraph.Copy(this);

    /// <summary>The property of that RTTI name (first letter either case), or null.</summary>
    public object GetProperty(string name) =>
        GetType().GetProperty(char.ToUpperInvariant(name[0]) + name[1..], BindingFlags.Public | BindingFlags.Instance)?.GetValue(this);
}

public class CArray<T> : List<T>, IRedArray
{
    public CArray() { }
    public CArray(IEnumerable<T> items) : base(items) { }
}

public class CStatic<T> : List<T>, IRedArray { }

public class CHandle<T> : IRedHandle where T : RedBaseClass
{
    public CHandle() { }
    public CHandle(T chunk) => Chunk = chunk;
    public T Chunk { get; set; }
    public RedBaseClass GetValue() => Chunk;
    public static implicit operator CHandle<T>(T chunk) => new(chunk);
}

public class CResourceReference<T> : IRedResourceReference where T : RedBaseClass
{
    public CResourceReference() { }
    public CResourceReference(ResourcePath path) => DepotPath = path;
    public ResourcePath DepotPath { get; set; }
}

public class CResourceAsyncReference<T> : IRedResourceReference where T : RedBaseClass
{
    public CResourceAsyncReference() { }
    public CResourceAsyncReference(ResourcePath path) => DepotPath = path;
    public ResourcePath DepotPath { get; set; }
    /// <summary>The resource, read from the archives the reader opened; null when none holds it.</summary>
    public T Chunk => ArchiveReader.Resolve(DepotPath) as T;
}

public class CKeyValuePair : RedBaseClass
{
    public CKeyValuePair() { }
    public CKeyValuePair(CName key, IRedType value) { Key = key; Value = value; }
    public CName Key { get; set; }
    public IRedType Value { get; set; }
}

/// <summary>One key of a single-channel curve: its time and value.</summary>
public class CurvePoint<T> : IRedCurvePoint
{
    public float Point { get; set; }
    public T Value { get; set; }
    public float GetPoint() => Point;
    public object GetValue() => Value;
}

public class CLegacySingleChannelCurve<T> : List<CurvePoint<T>>, IRedType { }

/// <summary>A packed multi-channel curve: per channel a 12-byte header (count, times offset, values offset), then the data.</summary>
public class multiChannelCurve<T> : IRedMultiChannelCurve
{
    public byte[] Data { get; set; } = [];
    public uint NumChannels { get; set; }
}

/// <summary>Raw bytes, or a parsed buffer (<see cref="Data"/>) that the CR2W stand-in stores as objects.</summary>
public class RedBuffer
{
    internal byte[] Bytes { get; set; } = [];
    public IParseableBuffer Data { get; set; }
    public uint Flags { get; set; }
    public uint MemSize => (uint)Bytes.Length;
    public byte[] GetBytes() => Bytes;
}

public class DataBuffer : IRedType
{
    public DataBuffer() { }
    public DataBuffer(byte[] bytes) => Buffer.Bytes = bytes;
    public RedBuffer Buffer { get; set; } = new();
    [RedGraph.Skip] public IParseableBuffer Data { get => Buffer.Data; set => Buffer.Data = value; }
    public CUInt32 EntryOffset { get; set; }
}

public class SerializationDeferredDataBuffer : IRedType
{
    public SerializationDeferredDataBuffer() { }
    public SerializationDeferredDataBuffer(byte[] bytes) => Buffer.Bytes = bytes;
    public RedBuffer Buffer { get; set; } = new();
    [RedGraph.Skip] public IParseableBuffer Data { get => Buffer.Data; set => Buffer.Data = value; }
}

public class SharedDataBuffer : IRedType
{
    public RedBuffer Buffer { get; set; } = new();
}
