// Stand-in for the WolvenKit / CP77 codecs LANVORIO calls: block decompression (through BCnEncoder.Net), the DXGI
// format numbers, Wwise media, PhysX cooked geometry and the Oodle loader. None of them reads the game's own data:
// - a stand-in .wem is a RIFF file whose "data" chunk holds a whole Ogg Vorbis stream;
// - a stand-in cooked geometry buffer is a list of meshes, little-endian: int32 count, then per mesh a byte kind;
//   kind 0 (triangle mesh): int32 n, n x (3 floats), int32 t, t x (3 uint32); kind 1 (convex hull): int32 n,
//   n x (3 floats), int32 p, p x (byte vertex count, uint16 start in the index bytes), int32 b, b index bytes.
using System.Buffers.Binary;
using System.Numerics;
using BCnEncoder.Decoder;
using BCnEncoder.Shared;
using WolvenKit.RED4.Types;
using Vector3 = System.Numerics.Vector3;

namespace CP77.Common.Image
{
    public static class BlockCompression
    {
        public enum BlockCompressionType { BC1, BC2, BC3, BC4, BC5, BC6H, BC7, RGBA }

        /// <summary>Decodes blocks into 1 (BC4), 2 (BC5) or 4 (RGBA) bytes per pixel.</summary>
        public static bool DecodeBC(byte[] source, ref byte[] destination, uint width, uint height, BlockCompressionType type)
        {
            int w = (int)width, h = (int)height, pixels = w * h;
            try
            {
                if (type == BlockCompressionType.RGBA)
                {
                    destination = source[..(pixels * 4)];
                    return true;
                }
                var decoder = new BcDecoder();
                int channels = type switch { BlockCompressionType.BC4 => 1, BlockCompressionType.BC5 => 2, _ => 4 };
                if (destination == null || destination.Length != pixels * channels) destination = new byte[pixels * channels];
                if (type == BlockCompressionType.BC6H)
                {
                    var hdr = decoder.DecodeRawHdr(source, w, h, CompressionFormat.Bc6U);
                    for (int i = 0; i < pixels; i++)
                    {
                        destination[i * 4] = Byte(hdr[i].r);
                        destination[i * 4 + 1] = Byte(hdr[i].g);
                        destination[i * 4 + 2] = Byte(hdr[i].b);
                        destination[i * 4 + 3] = 255;
                    }
                    return true;
                }
                var format = type switch
                {
                    BlockCompressionType.BC1 => CompressionFormat.Bc1WithAlpha,
                    BlockCompressionType.BC2 => CompressionFormat.Bc2,
                    BlockCompressionType.BC3 => CompressionFormat.Bc3,
                    BlockCompressionType.BC4 => CompressionFormat.Bc4,
                    BlockCompressionType.BC5 => CompressionFormat.Bc5,
                    _ => CompressionFormat.Bc7,
                };
                var colors = decoder.DecodeRaw(source, w, h, format);
                for (int i = 0; i < pixels; i++)
                {
                    var c = colors[i];
                    if (channels == 1) destination[i] = c.r;
                    else if (channels == 2) { destination[i * 2] = c.r; destination[i * 2 + 1] = c.g; }
                    else { destination[i * 4] = c.r; destination[i * 4 + 1] = c.g; destination[i * 4 + 2] = c.b; destination[i * 4 + 3] = c.a; }
                }
                return true;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
            {
                return false;
            }
        }

        private static byte Byte(float value) => (byte)Math.Clamp(value * 255 + 0.5f, 0, 255);
    }
}

namespace WolvenKit.Common.DDS
{
    /// <summary>The DXGI format numbers, as DDS headers store them.</summary>
    public enum DXGI_FORMAT : uint
    {
        DXGI_FORMAT_R8G8B8A8_UNORM = 28, DXGI_FORMAT_R8G8B8A8_UNORM_SRGB = 29, DXGI_FORMAT_R8_UNORM = 61,
        DXGI_FORMAT_BC1_TYPELESS = 70, DXGI_FORMAT_BC1_UNORM = 71, DXGI_FORMAT_BC1_UNORM_SRGB = 72,
        DXGI_FORMAT_BC2_TYPELESS = 73, DXGI_FORMAT_BC2_UNORM = 74, DXGI_FORMAT_BC2_UNORM_SRGB = 75,
        DXGI_FORMAT_BC3_TYPELESS = 76, DXGI_FORMAT_BC3_UNORM = 77, DXGI_FORMAT_BC3_UNORM_SRGB = 78,
        DXGI_FORMAT_BC4_TYPELESS = 79, DXGI_FORMAT_BC4_UNORM = 80, DXGI_FORMAT_BC4_SNORM = 81,
        DXGI_FORMAT_BC5_TYPELESS = 82, DXGI_FORMAT_BC5_UNORM = 83, DXGI_FORMAT_BC5_SNORM = 84,
        DXGI_FORMAT_B8G8R8A8_UNORM = 87, DXGI_FORMAT_B8G8R8A8_UNORM_SRGB = 91,
        DXGI_FORMAT_BC6H_TYPELESS = 94, DXGI_FORMAT_BC6H_UF16 = 95, DXGI_FORMAT_BC6H_SF16 = 96,
        DXGI_FORMAT_BC7_TYPELESS = 97, DXGI_FORMAT_BC7_UNORM = 98, DXGI_FORMAT_BC7_UNORM_SRGB = 99,
    }
}

namespace WolvenKit.Core.Wwise
{
    public static class Wem
    {
        /// <summary>The Ogg stream in the RIFF "data" chunk; false when there is none.</summary>
        public static bool TryConvert(byte[] wem, out byte[] ogg)
        {
            ogg = null;
            if (wem.Length < 12 || !wem.AsSpan(0, 4).SequenceEqual("RIFF"u8)) return false;
            for (int at = 12; at + 8 <= wem.Length;)
            {
                int size = BinaryPrimitives.ReadInt32LittleEndian(wem.AsSpan(at + 4));
                if (size < 0 || at + 8 + size > wem.Length) return false;
                if (wem.AsSpan(at, 4).SequenceEqual("data"u8))
                {
                    ogg = wem.AsSpan(at + 8, size).ToArray();
                    return ogg.AsSpan().StartsWith("OggS"u8);
                }
                at += 8 + size + (size & 1);
            }
            return false;
        }
    }
}

namespace WolvenKit.Core.Compression
{
    public static class Oodle { }

    /// <summary>The stand-in's containers are not Oodle-compressed: loading only checks that the library is there.</summary>
    public static class OodleLib
    {
        public static bool Load(string path) => File.Exists(path);
    }

    public class CompressionSettings
    {
        private static readonly CompressionSettings Instance = new();
        public static CompressionSettings Get() => Instance;
        public bool UseOodle { get; set; }
    }
}

namespace WolvenKit.Common.PhysX
{
    public class PhysXMesh { }

    public class BV4TriangleMesh : PhysXMesh
    {
        public List<Vector3> Vertices { get; set; } = [];
        public List<uint[]> Triangles { get; set; } = [];
    }

    public class ConvexMesh : PhysXMesh
    {
        public ConvexHullData HullData { get; set; } = new();
    }

    public class ConvexHullData
    {
        public List<Vector3> HullVertices { get; set; } = [];
        public List<HullPolygonData> Polygons { get; set; } = [];
        public byte[] VertexData8 { get; set; } = [];
    }

    public class HullPolygonData
    {
        public byte NbVerts { get; set; }
        public ushort VRef8 { get; set; }
    }

    public static class GeometryCacheReader
    {
        public static List<PhysXMesh> ReadBuffer(RedBuffer buffer)
        {
            var reader = new BinaryReader(new MemoryStream(buffer.GetBytes()));
            List<Vector3> Points() => [.. Enumerable.Range(0, reader.ReadInt32()).Select(_ => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()))];
            List<PhysXMesh> meshes = [];
            for (int count = reader.ReadInt32(); meshes.Count < count;)
            {
                if (reader.ReadByte() == 0)
                    meshes.Add(new BV4TriangleMesh
                    {
                        Vertices = Points(),
                        Triangles = [.. Enumerable.Range(0, reader.ReadInt32()).Select(_ => new[] { reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32() })],
                    });
                else
                {
                    var hull = new ConvexHullData { HullVertices = Points() };
                    hull.Polygons = [.. Enumerable.Range(0, reader.ReadInt32()).Select(_ => new HullPolygonData { NbVerts = reader.ReadByte(), VRef8 = reader.ReadUInt16() })];
                    hull.VertexData8 = reader.ReadBytes(reader.ReadInt32());
                    meshes.Add(new ConvexMesh { HullData = hull });
                }
            }
            return meshes;
        }
    }
}
