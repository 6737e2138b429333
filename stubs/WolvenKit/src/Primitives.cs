// Stand-in for the WolvenKit.RED4.Types primitives LANVORIO uses: value wrappers that convert to and from their plain .NET values.
using System.Globalization;
using WolvenKit.Common.FNV1A;

namespace WolvenKit.RED4.Types;

public interface IRedType { }
public interface IRedArray : IRedType, System.Collections.IList { }
public interface IRedBaseHandle : IRedType { RedBaseClass GetValue(); }
public interface IRedHandle : IRedBaseHandle { }
public interface IRedRef : IRedType { ResourcePath DepotPath { get; } }
public interface IRedResourceReference : IRedRef { }
public interface IRedCurvePoint : IRedType { float GetPoint(); object GetValue(); }
public interface IRedMultiChannelCurve : IRedType { byte[] Data { get; } uint NumChannels { get; } }
public interface IParseableBuffer { }

/// <summary>A primitive whose plain value the CR2W stand-in stores.</summary>
internal interface IRedValue { object Raw { get; } }

public readonly record struct CFloat(float Value) : IRedType, IRedValue { object IRedValue.Raw => Value; public static implicit operator float(CFloat v) => v.Value; public static implicit operator CFloat(float v) => new(v); public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture); }
public readonly record struct CBool(bool Value) : IRedType, IRedValue { object IRedValue.Raw => Value; public static implicit operator bool(CBool v) => v.Value; public static implicit operator CBool(bool v) => new(v); public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture); }
public readonly record struct CUInt8(byte Value) : IRedType, IRedValue { object IRedValue.Raw => Value; public static implicit operator byte(CUInt8 v) => v.Value; public static implicit operator CUInt8(byte v) => new(v); public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture); }
public readonly record struct CUInt16(ushort Value) : IRedType, IRedValue { object IRedValue.Raw => Value; public static implicit operator ushort(CUInt16 v) => v.Value; public static implicit operator CUInt16(ushort v) => new(v); public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture); }
public readonly record struct CUInt32(uint Value) : IRedType, IRedValue { object IRedValue.Raw => Value; public static explicit operator int(CUInt32 v) => (int)v.Value; public static explicit operator byte(CUInt32 v) => (byte)v.Value; public static implicit operator uint(CUInt32 v) => v.Value; public static implicit operator CUInt32(uint v) => new(v); public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture); }
public readonly record struct CUInt64(ulong Value) : IRedType, IRedValue { object IRedValue.Raw => Value; public static implicit operator ulong(CUInt64 v) => v.Value; public static implicit operator CUInt64(ulong v) => new(v); public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture); }
public readonly record struct CInt16(short Value) : IRedType, IRedValue { object IRedValue.Raw => Value; public static implicit operator short(CInt16 v) => v.Value; public static implicit operator CInt16(short v) => new(v); public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture); }
public readonly record struct CInt32(int Value) : IRedType, IRedValue { object IRedValue.Raw => Value; public static implicit operator int(CInt32 v) => v.Value; public static implicit operator CInt32(int v) => new(v); public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture); }

/// <summary>A name; its hash is the FNV-1a 64 of its text.</summary>
public readonly struct CName(string text) : IRedType, IRedValue, IEquatable<CName>
{
    /// <summary>
    /// The name keeps only its text, and its hash is worked out from that text when asked for. In
    /// WolvenKit a name can also be built from a hash alone, and then its text may stay unresolved.
    /// </summary>
    private string Text => text;
    object IRedValue.Raw => Text;
    public bool Equals(CName other) => Text == other.Text;
    public override bool Equals(object obj) => obj is CName other && Equals(other);
    public override int GetHashCode() => Text?.GetHashCode() ?? 0;
    public static CName Empty => new(null);
    public ulong GetRedHash() => string.IsNullOrEmpty(Text) ? 0 : FNV1A64HashAlgorithm.HashString(Text);
    public string GetResolvedText() => Text;
    public static implicit operator string(CName v) => v.Text;
    public static implicit operator CName(string v) => new(v);
    public override string ToString() => Text;
}

/// <summary>A depot path: its text when known, and its hash (FNV-1a 64 of the lower-case path with '\' separators).</summary>
public readonly record struct ResourcePath : IRedType
{
    private readonly ulong _hash;
    private readonly string _text;
    public ResourcePath(string text) { _text = text; _hash = string.IsNullOrEmpty(text) ? 0 : FNV1A64HashAlgorithm.HashString(text.Replace('/', '\\').ToLowerInvariant()); }
    public ResourcePath(ulong hash) { _hash = hash; _text = null; }
    public ulong GetRedHash() => _hash;
    public string GetResolvedText() => _text;
    public static implicit operator ResourcePath(string v) => new(v);
    public static implicit operator ResourcePath(ulong v) => new(v);
    public override string ToString() => _text ?? _hash.ToString(CultureInfo.InvariantCulture);
}

public readonly record struct CEnum<T>(T Value) : IRedType, IRedValue where T : struct, Enum
{
    object IRedValue.Raw => Value;
    public static implicit operator T(CEnum<T> v) => v.Value;
    public static implicit operator CEnum<T>(T v) => new(v);
    public override string ToString() => Value.ToString();
}

public readonly record struct CBitField<T>(T Value) : IRedType, IRedValue where T : struct, Enum
{
    object IRedValue.Raw => Value;
    public static implicit operator T(CBitField<T> v) => v.Value;
    public static implicit operator CBitField<T>(T v) => new(v);
    public override string ToString() => Value.ToString();
}

public class CString : IRedType, IRedValue
{
    public string Value { get; set; } = "";
    object IRedValue.Raw => Value;
    public static implicit operator CString(string v) => new() { Value = v };
    public override string ToString() => Value;
}

/// <summary>A node reference path; as a number it is the FNV-1a 64 of the path.</summary>
public class NodeRef : IRedType, IRedValue
{
    public string Value { get; set; } = "";
    object IRedValue.Raw => Value;
    public static implicit operator NodeRef(string v) => new() { Value = v };
    public static implicit operator ulong(NodeRef v) => string.IsNullOrEmpty(v?.Value) ? 0 : FNV1A64HashAlgorithm.HashString(v.Value);
    public override string ToString() => Value;
}
