using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace LANVORIO.Core.Terrain;

/// <summary>A self‑contained terrain save: <b>data objects</b>, not file names.  Height deltas, holes, paint
/// and foliage masks are a piece of bytes that names the landscape cell it applies to, so two edits to the
/// same cell overlap by construction and can be resolved.</summary>
public sealed class TerrainCellEdit
{
    /// <summary>
    /// Header checked on read so non-terrain bytes are rejected before any field is decoded.
    /// </summary>
    private const uint Magic = 0x4554434Eu;
    private const int Version = 1;
    /// <summary>
    /// Version 2 is written only when NoPlants is present, so edits without it stay readable by
    /// version 1 readers.
    /// </summary>
    private const int PlantsVersion = 2;

    public required TerrainCell Cell { get; init; }

    /// <summary>Height deltas over the cell: dense 257 × 257, shared border samples included, row‑major.
    /// Dense rather than sparse because sculpting touches nearly every sample it covers and the whole lot
    /// compresses well.</summary>
    public float[]? Height { get; set; }

    /// <summary>128 × 128 quad holes, row‑major; true = no ground or collision.</summary>
    public bool[]? Holes { get; set; }

    /// <summary>The cell's paint image at its own resolution — resampled to the painted world's if they
    /// differ, exactly as heightmaps may differ between editions.</summary>
    public TerrainPaintEdit? Paint { get; set; }

    /// <summary>128 × 128 quad stamps forbidding procedural foliage; true = no plants grow there.</summary>
    public bool[]? NoPlants { get; set; }

    public bool IsEmpty => Height is null && Holes is null && Paint is null && NoPlants is null;

    /// <summary>A deep copy, so anything that publishes a stack hands it a snapshot later edits never
    /// touch.</summary>
    public TerrainCellEdit Clone() => new()
    {
        Cell = Cell,
        Height = (float[]?)Height?.Clone(),
        Holes = (bool[]?)Holes?.Clone(),
        NoPlants = (bool[]?)NoPlants?.Clone(),
        Paint = Paint is {} p ? new() { Width = p.Width, Height = p.Height, Span = p.Span,
            Layers = p.Layers.Select(l => (byte[]?)l?.Clone()).ToArray() } : null
    };

    /// <summary>Drops anything that adds up to nothing — a stroke undone back to its start, a fork left
    /// untouched — so applying, publishing and merging all see one canonical shape for "no edit".  A height
    /// delta of nothing, a hole grid that punches no hole, a paint layer that agrees with the cell the edit is
    /// weighed against (or covers no ground where the cell has no such layer): all nothing.</summary>
    public void Normalize(TerrainBase? @base)
    {
        // Deltas under 0.0005 count as nothing, so a stroke undone to within float noise leaves no
        // height data.
        if (Height is {} h && Array.TrueForAll(h, v => MathF.Abs(v) < 0.0005f))
            Height = null;
        if (Holes is {} holes && !Array.Exists(holes, x => x))
            Holes = null;
        if (NoPlants is {} noPlants && !Array.Exists(noPlants, x => x))
            NoPlants = null;
        if (Paint is {} p)
        {
            if (@base is not null)
            {
                // The base paint is resampled to this edit's resolution so the layers can be
                // compared byte for byte.
                var cell = @base.Paint.Resample(p.Width, p.Height);
                for (var k = 0; k < p.Layers.Length; k++)
                    if (p.Layers[k] is { } l && (k < cell.Count ? l.AsSpan().SequenceEqual(cell.Layers[k]) : !Array.Exists(l, v => v != 0)))
                        p.Layers[k] = null;
            }
            // The paint edit is dropped only when every layer has matched the base or was null to
            // begin with.
            if (Array.TrueForAll(p.Layers, l => l is null))
                Paint = null;
        }
    }

    /// <summary>Snapshot of the dense fields as a hashable data object, so equal edits dedupe.</summary>
    public TerrainCellData ToData() => new(Serialize());

    public byte[] Serialize()
    {
        using var raw = new MemoryStream();
        using (var w = new BinaryWriter(raw, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(Magic);
            w.Write(NoPlants is null ? Version : PlantsVersion);
            w.Write(Cell.X);
            w.Write(Cell.Y);
            // One presence bit per field: 1 height, 2 holes, 4 paint, 8 no-plants; Deserialize
            // reads the sections in this same order.
            var present = (Height is not null ? 1 : 0) | (Holes is not null ? 2 : 0)
                          | (Paint is not null ? 4 : 0) | (NoPlants is not null ? 8 : 0);
            w.Write((byte)present);
            if (Height is { } h)
            {
                if (h.Length != 257 * 257)
                    throw new InvalidDataException("Terrain height edits hold 257 × 257 samples.");
                // Step is scaled so the largest magnitude quantises to about ±32000; the 0.0001
                // floor stops a division by zero on an all-zero grid.
                var step = Math.Max(h.Max(MathF.Abs) / 32000f, 0.0001f);
                w.Write(step);
                short prev = 0;
                foreach (var v in h)
                {
                    var q = (short)Math.Clamp(MathF.Round(v / step), -32767, 32767);
                    // Unchecked short arithmetic wraps, and the reader's matching wrapping sum
                    // restores q exactly.
                    w.Write((short)(q - prev)); // successive deltas compress far better than raw heights
                    prev = q;
                }
            }
            if (Holes is { } holes)
            {
                if (holes.Length != 128 * 128)
                    throw new InvalidDataException("Terrain holes cover 128 × 128 quads.");
                w.Write(Bits(holes));
            }
            if (Paint is { } p)
            {
                w.Write(p.Width);
                w.Write(p.Height);
                w.Write(p.Span);
                w.Write(p.Layers.Length);
                foreach (var l in p.Layers)
                {
                    w.Write(l is not null);
                    if (l is null)
                        continue;
                    if (l.Length != p.Width * p.Height)
                        throw new InvalidDataException("A paint layer does not match its size.");
                    // Coverage maps are smooth, so horizontal deltas compress even better than raw pixels.
                    var xor = new byte[l.Length];
                    for (var i = 0; i < l.Length; i++)
                        xor[i] = (byte)(l[i] - (i % p.Width == 0 ? (i < p.Width ? 0 : l[i - p.Width]) : l[i - 1]));
                    w.Write(xor);
                }
            }
            if (NoPlants is { } plants)
                w.Write(Bits(plants));
        }
        using var packed = new MemoryStream();
        // The zlib stream must be disposed before packed is read, or its final block is never
        // flushed.
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true))
        {
            raw.Position = 0;
            raw.CopyTo(z);
        }
        return packed.ToArray();
    }

    public static TerrainCellEdit Deserialize(byte[] data)
    {
        using var raw = new MemoryStream();
        using (var z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
            z.CopyTo(raw);
        raw.Position = 0;
        using var r = new BinaryReader(raw);
        if (r.ReadUInt32() != Magic)
            throw new InvalidDataException("Not LANVORIO terrain data.");
        var version = r.ReadInt32();
        // Both known versions share one layout; the no-plants section is read only when its
        // presence bit is set.
        if (version is not (Version or PlantsVersion))
            throw new InvalidDataException($"Terrain data version {version} is newer than this LANVORIO Studio.");
        var e = new TerrainCellEdit { Cell = new TerrainCell(r.ReadInt32(), r.ReadInt32()) };
        var present = r.ReadByte();
        if ((present & 1) != 0)
        {
            var step = r.ReadSingle();
            var n = 257 * 257;
            var h = new float[n];
            short prev = 0;
            for (var i = 0; i < n; i++)
            {
                // Adds the deltas back up in short arithmetic, wrapping exactly as the writer's
                // subtraction did.
                prev = (short)(prev + r.ReadInt16());
                h[i] = prev * step;
            }
            e.Height = h;
        }
        if ((present & 2) != 0)
            e.Holes = Quads(r);
        if ((present & 4) != 0)
        {
            var w = r.ReadInt32();
            var h = r.ReadInt32();
            var span = r.ReadSingle();
            var count = r.ReadInt32();
            // Bounds are checked before any allocation, so a corrupt header cannot request huge
            // buffers.
            if (w is < 1 or > 4096 || h is < 1 or > 4096 || count is < 1 or > 32)
                throw new InvalidDataException("Invalid terrain paint size.");
            var layers = new byte[count][];
            for (var k = 0; k < count; k++)
            {
                if (!r.ReadBoolean())
                    continue;
                // ReadBytes may return fewer bytes at the end of the stream; the layer then takes
                // that shorter length.
                var xor = r.ReadBytes(w * h);
                var l = new byte[xor.Length];
                for (var i = 0; i < l.Length; i++)
                    l[i] = (byte)(xor[i] + (i % w == 0 ? (i < w ? 0 : l[i - w]) : l[i - 1]));
                layers[k] = l;
            }
            e.Paint = new TerrainPaintEdit { Width = w, Height = h, Span = span, Layers = layers };
        }
        if ((present & 8) != 0)
            e.NoPlants = Quads(r);
        return e;
    }

    private static byte[] Bits(bool[] quads)
    {
        if (quads.Length != 128 * 128)
            throw new InvalidDataException("Terrain quad masks cover 128 × 128 quads.");
        // Eight quads per byte, least significant bit first: 16384 quads pack into 2048 bytes.
        var bits = new byte[quads.Length / 8];
        for (var i = 0; i < quads.Length; i++)
            if (quads[i])
                bits[i >> 3] |= (byte)(1 << (i & 7));
        return bits;
    }

    private static bool[] Quads(BinaryReader r)
    {
        var bits = r.ReadBytes(128 * 128 / 8);
        if (bits.Length != 128 * 128 / 8)
            throw new InvalidDataException("Truncated terrain data.");
        var quads = new bool[128 * 128];
        for (var i = 0; i < quads.Length; i++)
            quads[i] = (bits[i >> 3] & (1 << (i & 7))) != 0;
        return quads;
    }
}

/// <summary>A handle and hash for terrain content nodes.  <c>Hash</c> is derived from the bytes.</summary>
public sealed record TerrainCellData(byte[] Data)
{
    private readonly byte[] _data = Data;

    public byte[] Data { get => _data; init { _data = value; _hash = null; } }

    [JsonIgnore]
    public string Hash => _hash ??= Convert.ToHexString(SHA256.HashData(Data))[..16];

    private string? _hash;

    /// <summary>The edit each node contains, decoded for consumption; throws on malformed input.</summary>
    public TerrainCellEdit Read() => TerrainCellEdit.Deserialize(Data);

    /// <summary>
    /// Equality compares the contents, so separately built but identical edits dedupe; reference
    /// equality is only a shortcut.
    /// </summary>
    public bool Equals(TerrainCellData? other) =>
        other is not null && (Data == other.Data || Data.AsSpan().SequenceEqual(other.Data));

    public override int GetHashCode() => Hash.GetHashCode(StringComparison.Ordinal);
}

/// <summary>The paint half of a cell save: the cell's <b>native</b> splatmaps as stored on disk — sized
/// like its authored paint — so a later edit resamples once, from the player's painted image, rather than
/// through a chain of lossy round trips.  <c>Layers[i]</c> is coverage of material <c>i</c>, row‑major
/// at <c>Paint Image Size</c>; <c>null</c> leaves that layer's painted image alone.</summary>
public sealed class TerrainPaintEdit
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required float Span { get; init; }
    public required byte[][] Layers { get; set; }

    /// <summary>The full stack: this edit's layers over the other resolved cell's.  The layer count grows as
    /// paint acquires materials; comparisons and clones use this resolved stack, not the authored prefix.</summary>
    public TerrainPaintLayers Resolve(TerrainBase @base)
    {
        // The base is needed only when this edit has fewer layers than the base or leaves some
        // layer null.
        var cell = Layers.Length >= @base.Paint.Count && Array.TrueForAll(Layers, l => l is not null)
            ? null : @base.Paint.Resample(Width, Height);
        if (cell is null)
            return new()
            {
                Width = Width,
                Height = Height,
                Span = Span,
                Layers = Layers.Select(l => l).ToArray()
            };
        var count = Math.Max(Layers.Length, cell.Count);
        var layers = new byte[count][];
        for (var k = 0; k < count; k++)
            layers[k] = k < Layers.Length && Layers[k] is { } l ? l : k >= cell.Count
                ? new byte[Width * Height] : cell.Layers[k];
        return new TerrainPaintLayers { Width = Width, Height = Height, Span = Span, Layers = layers };
    }
}
