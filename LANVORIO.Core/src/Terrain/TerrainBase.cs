/*
 * Reads and writes cooked PhysX height fields, and holds one terrain cell's height grids. Parse
 * checks the header, keeps a copy of it, and splits each four-byte sample into a height and two
 * material bytes. Callers edit those public arrays in place, and ToBytes writes the kept header
 * back with recomputed height bounds, followed by the samples. Clone gives an independent copy to
 * edit. TerrainBase stores 257 by 257 visual heights and optional collision heights in row-major
 * order, and each grid fills in for the other's missing values.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace LANVORIO.Core.Terrain;

/// <summary>
/// Cooked PhysX height field: an 86-byte header followed by one
/// little-endian Int16 and two material bytes per sample, row-major.
/// </summary>
public sealed class PhysxHeightField
{
    /// <summary>
    /// IsHole masks Material0 with this value, so only the low seven bits decide and a sample with
    /// all of them set is a hole whatever its top bit.
    /// </summary>
    public const byte HoleMaterial = 127; // PX_HEIGHTFIELD_HOLE
    const int HeaderSize = 86;
    readonly byte[] _header;
    public int Rows { get; }
    public int Columns { get; }

    public short[] Heights { get; }
    public byte[] Material0 { get; }
    public byte[] Material1 { get; }

    PhysxHeightField(int rows, int columns, byte[] header, short[] heights, byte[] m0, byte[] m1)
    {
        Rows = rows;
        Columns = columns;
        _header = header;
        Heights = heights;
        Material0 = m0;
        Material1 = m1;
    }

    public PhysxHeightField Clone() => new(Rows, Columns, (byte[])_header.Clone(),
        (short[])Heights.Clone(), (byte[])Material0.Clone(), (byte[])Material1.Clone());

    public static PhysxHeightField Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize || data[0] != 'N' || data[1] != 'X' || data[2] != 'S'
            || data[4] != 'H' || data[5] != 'F' || data[6] != 'H' || data[7] != 'F')
            throw new InvalidDataException("Not a cooked PhysX height field.");
        if (data[3] != 1) throw new InvalidDataException("Big-endian height fields are not supported.");
        var version = BinaryPrimitives.ReadUInt32LittleEndian(data[8..]);
        if (version != 1) throw new InvalidDataException($"Height field version {version} is not supported.");
        // The checked cast throws OverflowException for a value above int.MaxValue instead of
        // wrapping to a negative size.
        var rows = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(data[12..]));
        var columns = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(data[16..]));
        var format = BinaryPrimitives.ReadUInt32LittleEndian(data[42..]);
        var stride = BinaryPrimitives.ReadUInt32LittleEndian(data[70..]);
        var count = BinaryPrimitives.ReadUInt32LittleEndian(data[74..]);
        // PxHeightFieldFormat::eS16_TM is the only built-in format and each
        // sample's stride is exactly four bytes.
        if (format != 1 || stride != 4) throw new InvalidDataException($"Height field format {format}, stride {stride} is not supported.");
        // The grid must be at least 2 by 2, the stored count must equal rows times columns, and
        // the buffer must hold four bytes per sample after the header, so the loop below never
        // reads past the end.
        if (rows < 2 || columns < 2 || count != rows * columns || data.Length < HeaderSize + count * 4)
            throw new InvalidDataException("Height field sample count does not match its size.");
        var heights = new short[count];
        var m0 = new byte[count];
        var m1 = new byte[count];
        var body = data[HeaderSize..];
        for (var i = 0; i < count; i++)
        {
            heights[i] = BinaryPrimitives.ReadInt16LittleEndian(body[(i * 4)..]);
            m0[i] = body[i * 4 + 2];
            m1[i] = body[i * 4 + 3];
        }
        // Only the header is copied here; ToBytes later writes it back unchanged except for the
        // fields it rewrites.
        return new(rows, columns, data[..HeaderSize].ToArray(), heights, m0, m1);
    }

    /// <summary>
    /// Row-major: row 1, column 0 of a 3-column field is index 3.
    /// </summary>
    public int Index(int row, int column) => row * Columns + column;
    public bool IsHole(int row, int column) => (Material0[Index(row, column)] & HoleMaterial) == HoleMaterial;

    public byte[] ToBytes()
    {
        var bytes = new byte[HeaderSize + Heights.Length * 4];
        _header.CopyTo(bytes, 0);
        // Refresh the derived bounds and metadata changed by sample edits.
        short min = short.MaxValue, max = short.MinValue;
        // Parse always leaves at least four samples, so min and max always end as real sample
        // heights.
        foreach (var h in Heights) { if (h < min) min = h; if (h > max) max = h; }
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteSingleLittleEndian(span[46..], 0);
        BinaryPrimitives.WriteSingleLittleEndian(span[50..], min);
        BinaryPrimitives.WriteSingleLittleEndian(span[54..], 0);
        // The grid extents are written as rows - 1 and columns - 1 sample steps, beside the min
        // and max heights; header fields not rewritten keep their parsed values.
        BinaryPrimitives.WriteSingleLittleEndian(span[58..], Rows - 1);
        BinaryPrimitives.WriteSingleLittleEndian(span[62..], max);
        BinaryPrimitives.WriteSingleLittleEndian(span[66..], Columns - 1);
        BinaryPrimitives.WriteSingleLittleEndian(span[78..], min);
        BinaryPrimitives.WriteSingleLittleEndian(span[82..], max);
        for (var i = 0; i < Heights.Length; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(span[(HeaderSize + i * 4)..], Heights[i]);
            bytes[HeaderSize + i * 4 + 2] = Material0[i];
            bytes[HeaderSize + i * 4 + 3] = Material1[i];
        }
        return bytes;
    }

    /// <summary>
    /// Reads a float from the header as it was parsed, without the bounds ToBytes refreshes.
    /// </summary>
    public float HeaderSingle(int offset) => BinaryPrimitives.ReadSingleLittleEndian(_header.AsSpan(offset));
}

public sealed class TerrainBase
{
    public required TerrainCell Cell { get; init; }

    public required float[] Visual { get; init; }
    public float[]? Collision { get; init; }

    public required bool[] Covered { get; init; }
    public required float UvSpan { get; init; }
    public required TerrainPaintLayers Paint { get; init; }
    public required string[] LayerNames { get; init; }
    /// <summary>
    /// Samples equals Quads * QuadSamples + 1 = 257, so a cell spans 256 intervals of Step, 128
    /// units across.
    /// </summary>
    public const float Step = 0.5f;
    public const int Samples = 257;
    public const int Quads = 128;
    public const int QuadSamples = 2;

    /// <summary>
    /// x is the column: x 2, y 1 is index 1 * 257 + 2 = 259.
    /// </summary>
    public static int Index(int x, int y) => y * Samples + x;

    /// <summary>
    /// A NaN visual height borrows the collision height when that grid exists; without Collision
    /// the NaN is returned as is.
    /// </summary>
    public float VisualAt(int x, int y) => float.IsNaN(Visual[Index(x, y)]) && Collision is not null
        ? Collision[Index(x, y)]
        : Visual[Index(x, y)];

    /// <summary>
    /// Without a collision grid, the visual height stands in, NaN included.
    /// </summary>
    public float CollisionAt(int x, int y) => Collision?[Index(x, y)] ?? VisualAt(x, y);
}
