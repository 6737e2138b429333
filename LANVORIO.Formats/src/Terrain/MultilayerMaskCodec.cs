using System.Numerics;
using System.Runtime.InteropServices;
using BCnEncoder.Decoder;
using BCnEncoder.Encoder;
using BCnEncoder.Shared;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats.Terrain
{
    /// <summary>A decoded multilayer mask: weights per layer in [0..255].</summary>
    public sealed record MaskLayers(int Width, int Height, byte[][] Layers)
    {
        public byte this[int layer, int x, int y] => Layers[layer][y * Width + x];
    }

    /// <summary>
    /// Decodes rendRenderMultilayerMaskBlob. The table pairs an entry offset with a layer bitmask and lists
    /// one atlas cell per set bit, in layer order. Each entry carries its cell's column and row and a shift
    /// per axis, so a coarse tile can cover a wider area.
    /// </summary>
    public static class MultilayerMaskCodec
    {
        private const int AtlasWidth = 512;

        public static MaskLayers Decode(rendRenderMultilayerMaskBlob blob)
        {
            rendRenderMultilayerMaskBlobHeader h = blob.Header;
            int atlasWidth = (int)h.AtlasWidth, atlasHeight = (int)h.AtlasHeight;
            int width = (int)h.MaskWidth, height = (int)h.MaskHeight;
            int tile = (int)h.MaskTileSize;
            int numLayers = (int)h.NumLayers;

            if (tile == 0 || width == 0 || height == 0)
                throw new InvalidDataException("Empty multilayer mask.");

            // Every layer holds one byte per texel, and a layer index has to fit the 32 bit layer mask.
            if (width < 0 || height < 0 || tile < 0 || numLayers is < 0 or > 32 || (long)width * height > Array.MaxLength)
                throw new InvalidDataException("Multilayer mask header is out of range.");

            // BC4 stores eight bytes per 4x4 block, so the atlas can't be larger than its data describes.
            byte[] atlasBytes = blob.AtlasData!.Buffer.GetBytes();
            // With a 512x34 atlas that is 128 * 9 * 8 = 9216 bytes. The arithmetic runs in long so
            // that a large header can't overflow.
            if (atlasWidth < 0 || atlasHeight < 0 || ((atlasWidth + 3L) / 4) * ((atlasHeight + 3L) / 4) * 8 > atlasBytes.Length)
                throw new InvalidDataException("Multilayer mask atlas is larger than its data.");

            byte[] atlas = DecodeAtlas(atlasBytes, atlasWidth, atlasHeight);
            uint[] table = MemoryMarshal.Cast<byte, uint>(blob.TilesData!.Buffer.GetBytes()).ToArray();

            int tilesX = DivCeil(width, tile);
            int lowOffset = tilesX * DivCeil(height, tile);
            // The coarse level's scale is the mask width over the low width. A missing low width,
            // or one wider than the mask, counts as scale 1.
            int scale = h.MaskWidthLow == 0 || width < h.MaskWidthLow ? 1 : width / (int)h.MaskWidthLow;
            int lowTilesX = DivCeil(width / scale, tile);

            // Each layer is independent once decoded, and a large mask holds millions of texels per
            // layer, so the rows fan out across the cores.
            byte[][] layers = new byte[numLayers][];
            for (int l = 0; l < numLayers; l++)
            {
                byte[] values = layers[l] = new byte[width * height];

                Parallel.For(0, height, y =>
                {
                    // A layer the fine cell leaves out falls back to the coarse cell, and to zero
                    // weight when neither has it.
                    for (int x = 0; x < width; x++)
                        values[y * width + x] = Sample(x, y, l, 0, 1, tilesX, out byte sampled)
                            || Sample(x, y, l, lowOffset, scale, lowTilesX, out sampled) ? sampled : (byte)0;
                });
            }

            return new MaskLayers(width, height, layers);

            // Locates the cell and the layer's slot within it, or returns false when the layer isn't drawn.
            bool Sample(int x, int y, int layer, int offset, int smallScale, int widthInTiles, out byte value)
            {
                value = 0;
                // The table holds all fine cells first, so the coarse level starts at offset
                // tilesX * tilesY and divides the coordinate by its scale before it picks a tile.
                int cell = widthInTiles * (y / tile / smallScale) + (x / tile / smallScale) + offset;
                // The product is taken in long so that a large cell index can't wrap around.
                if (cell < 0 || ((long)cell * 2) + 1 >= table.Length) return false;    // Falls off the table, leaving it empty.

                uint entry = table[cell * 2], mask = table[(cell * 2) + 1];

                if (((mask >> layer) & 1) == 0) return false;
                // The slot is the number of set bits below this layer. With mask 0b1011 and layer
                // 3, bits 0 and 1 are below it, so the layer reads the third entry after the
                // offset.
                uint index = (uint)BitOperations.PopCount(mask & ((1u << layer) - 1));

                if (entry + index >= table.Length) return false;
                uint e = table[entry + index];

                int cellX = (int)(e & 1023), cellY = (int)((e >> 10) & 1023);
                int shiftX = (int)((e >> 20) & 15), shiftY = (int)((e >> 24) & 15);

                // The cell carries a one texel border around the tile.
                int stride = tile + 2;
                // The remainder walks the texel inside the tile once the shift has coarsened the
                // coordinate, and the +1 steps past the border. With tile 14, x 100 and shift 2:
                // 100 >> 2 is 25, 25 % 14 is 11, so the texel is column 12 of the cell.
                int ax = cellX * stride + Math.Min((x >> shiftX) % tile, tile - 1) + 1;
                int ay = cellY * stride + Math.Min((y >> shiftY) % tile, tile - 1) + 1;

                // A cell can land beyond the rows that were decoded.
                long cellIndex = ax + (long)ay * atlasWidth;
                if (cellIndex < 0 || cellIndex >= atlas.Length) return false;

                value = atlas[cellIndex];
                return true;
            }
        }

        public static void Encode(rendRenderMultilayerMaskBlob blob, MaskLayers mask, int tileSize = 14)
        {
            int width = mask.Width, height = mask.Height, numLayers = mask.Layers.Length;
            int tile = tileSize, stride = tile + 2;
            if (numLayers > 32 || numLayers == 0) throw new ArgumentException("A multilayer mask holds 1 to 32 layers.");

            int tilesX = DivCeil(width, tile), tilesY = DivCeil(height, tile);
            // 512 / 16 leaves 32 cells per row when the tile is 14, with no spare columns.
            int tilesPerRow = AtlasWidth / stride;

            // Atlas cells are allocated on the fly, and single coloured tiles are stored once no matter
            // how many cells reference them.
            var atlasTiles = new List<byte[]>();
            var shared = new Dictionary<byte, int>();

            int AddTile(byte[] pixels)
            {
                byte first = pixels[0];
                bool box = Array.TrueForAll(pixels, v => v == first);
                // Only tiles of a single value are shared. Tiles with any variation each get their
                // own cell.
                if (box && shared.TryGetValue(first, out int hit)) return hit;

                atlasTiles.Add(pixels);
                if (box) shared[first] = atlasTiles.Count - 1;
                return atlasTiles.Count - 1;
            }

            // A layer with no weight at all stays out of the mask of every cell. If no layer has any
            // weight, the first one is kept.
            bool[] used = new bool[numLayers];
            for (int l = 0; l < numLayers; l++)
                used[l] = Array.Exists(mask.Layers[l], v => v != 0);
            // A mask with no layer bits would leave every cell without entries.
            if (!used.Any(u => u)) used[0] = true;

            uint Entry(int index, int x, int y)
            {
                int column = index % tilesPerRow, row = index / tilesPerRow;
                // Decode masks the row to ten bits, so row 1024 or more would point at the wrong
                // cell.
                if (row > 1023)
                    throw new InvalidOperationException("The multilayer mask needs more atlas tiles than its table can address.");
                // The column and row take ten bits each, bits 20 to 23 hold the x shift and bits
                // 24 to 27 the y shift. Decode reads the same layout back.
                return (uint)column | (uint)(row << 10) | (uint)(x << 20) | (uint)(y << 24);
            }

            uint layerMask = 0;
            for (int l = 0; l < numLayers; l++) if (used[l]) layerMask |= 1u << l;

            // The coarse level steps 2^levels texels per texel, enough for one tile to span the larger side.
            int levels = 0;
            while (tile << levels < Math.Max(width, height)) levels++;

            int lowSize = 4;
            int low = Math.Max(1, width / lowSize);
            // The coarse cell count uses the same scale, width over low width, that Decode derives
            // from MaskWidthLow. Taking low from the width alone keeps both sides in step.
            int lowTilesX = DivCeil(width / low, tile), lowTilesY = DivCeil(height / low, tile);
            int highCells = tilesX * tilesY, lowCells = lowTilesX * lowTilesY;

            // The header pairs for every cell are reserved up front, and the entries are added
            // after them.
            var table = new List<uint>(new uint[(highCells + lowCells) * 2]);

            // One row per tile, high detail tiles first and the coarse ones after, each pointing at its
            // cells in the trailing block.
            for (int y = 0; y < tilesY; y++) for (int x = 0; x < tilesX; x++)
            {
                int cell = (y * tilesX) + x;
                // The entry offset is the table's length before this cell's entries are appended,
                // so entries follow the header pairs in cell order.
                table[cell * 2] = (uint)table.Count;
                // Every cell shares the one layer mask, so each cell has one entry per used layer,
                // in layer order, as Decode's popcount expects.
                table[(cell * 2) + 1] = layerMask;

                for (int l = 0; l < numLayers; l++) if (used[l])
                {
                    int index = AddTile(ExtractTile(mask.Layers[l], width, height, x * tile, y * tile, tile, 0));
                    table.Add(Entry(index, 0, 0));
                }
            }

            for (int y = 0; y < lowTilesY; y++) for (int x = 0; x < lowTilesX; x++)
            {
                int cell = highCells + (y * lowTilesX) + x;
                table[cell * 2] = (uint)table.Count;
                table[(cell * 2) + 1] = layerMask;

                for (int l = 0; l < numLayers; l++) if (used[l])
                {
                    int index = AddTile(ExtractTile(mask.Layers[l], width, height, x * (tile << levels), y * (tile << levels), tile, levels));
                    table.Add(Entry(index, levels, levels));
                }
            }

            int atlasRows = DivCeil(atlasTiles.Count, tilesPerRow);
            // BC4 encodes whole 4x4 blocks, so the atlas keeps at least four rows even when no
            // tiles were added.
            int atlasHeight = Math.Max(4, atlasRows * stride);
            byte[] atlas = new byte[AtlasWidth * atlasHeight];

            for (int i = 0; i < atlasTiles.Count; i++)
            {
                int ax = (i % tilesPerRow) * stride, ay = (i / tilesPerRow) * stride;
                for (int y = 0; y < stride; y++)
                    atlasTiles[i].AsSpan(y * stride, stride).CopyTo(atlas.AsSpan((ay + y) * AtlasWidth + ax));
            }

            // The buffers keep their previous flags, or take the default when none were set.
            blob.Header.AtlasWidth = (uint)AtlasWidth;
            blob.Header.AtlasHeight = (uint)atlasHeight;
            blob.Header.NumLayers = (uint)numLayers;
            blob.Header.MaskWidth = (uint)width;
            blob.Header.MaskHeight = (uint)height;
            blob.Header.MaskWidthLow = (uint)Math.Min(lowSize, width);
            blob.Header.MaskHeightLow = (uint)Math.Min(lowSize, height);
            blob.Header.MaskTileSize = (uint)tile;

            // A zero or missing flag value falls back to 131072.
            uint atlasFlags = blob.AtlasData?.Buffer.Flags is > 0 ? (uint)blob.AtlasData.Buffer.Flags : 131072;
            uint tilesFlags = blob.TilesData?.Buffer.Flags is > 0 ? (uint)blob.TilesData.Buffer.Flags : 131072;

            // The flags are read before the buffers are replaced, because the new buffers don't
            // carry the old ones.
            blob.AtlasData = new SerializationDeferredDataBuffer(EncodeAtlas(atlas, AtlasWidth, atlasHeight));
            blob.TilesData = new SerializationDeferredDataBuffer(MemoryMarshal.AsBytes(table.ToArray().AsSpan()).ToArray());
            blob.AtlasData.Buffer.Flags = atlasFlags;
            blob.TilesData.Buffer.Flags = tilesFlags;
        }

        /// <summary>A weight map tile with a one texel border from its neighbours, stepped by 2^shift texels per texel.</summary>
        private static byte[] ExtractTile(byte[] layer, int width, int height, int x0, int y0, int tile, int shift)
        {
            int s = tile + 2;
            byte[] pixels = new byte[s * s];
            for (int ty = 0; ty < s; ty++) for (int tx = 0; tx < s; tx++)
            {
                // Each texel samples the centre of the span it covers, clamped to the mask.
                int x = Math.Clamp(x0 + ((tx - 1) << shift) + ((1 << shift) >> 1), 0, width - 1);
                int y = Math.Clamp(y0 + ((ty - 1) << shift) + ((1 << shift) >> 1), 0, height - 1);
                pixels[ty * s + tx] = layer[y * width + x];
            }
            return pixels;
        }

        /// <summary>A BC4 texture to one byte of weight per texel.</summary>
        private static byte[] DecodeAtlas(byte[] data, int width, int height)
        {
            var decoder = new BcDecoder();
            using var stream = new MemoryStream(data);
            ColorRgba32[] pixels = decoder.DecodeRaw(stream, width, height, CompressionFormat.Bc4);

            // The weight comes back in the red channel.
            byte[] result = new byte[width * height];
            // The decoder can return fewer pixels than the atlas size, and the rest of the result
            // stays zero.
            for (int i = 0; i < result.Length && i < pixels.Length; i++)
                result[i] = pixels[i].r;
            return result;
        }

        private static byte[] EncodeAtlas(byte[] atlas, int width, int height)
        {
            byte[] rgba = new byte[width * height * 4];

            for (int i = 0; i < atlas.Length; i++)
            {
                // Red, green and blue all take the weight, and BC4 keeps the red channel, which
                // Decode reads back.
                rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = atlas[i];
                rgba[i * 4 + 3] = 255;
            }

            var encoder = new BcEncoder(CompressionFormat.Bc4);
            encoder.OutputOptions.GenerateMipMaps = false;
            encoder.OutputOptions.Quality = CompressionQuality.Balanced;

            return encoder.EncodeToRawBytes(rgba, width, height, PixelFormat.Rgba32)[0];
        }

        public static IEnumerable<string> Describe(rendRenderMultilayerMaskBlob blob)
        {
            rendRenderMultilayerMaskBlobHeader h = blob.Header;
            uint[] table = MemoryMarshal.Cast<byte, uint>(blob.TilesData!.Buffer.GetBytes()).ToArray();

            int tile = (int)h.MaskTileSize;
            int tilesX = DivCeil((int)h.MaskWidth, tile), tilesY = DivCeil((int)h.MaskHeight, tile);
            // Unlike Decode, a low width wider than the mask isn't clamped here, which gives a
            // scale of zero.
            int low = h.MaskWidthLow == 0 ? 1 : (int)h.MaskWidth / (int)h.MaskWidthLow;
            int lowX = DivCeil((int)h.MaskWidth / low, tile), lowY = DivCeil((int)h.MaskHeight / low, tile);

            yield return $"v{h.Version} flags {h.Flags} layers {h.NumLayers} mask {h.MaskWidth}x{h.MaskHeight} " +
                $"low {h.MaskWidthLow}x{h.MaskHeightLow} tile {tile} atlas {h.AtlasWidth}x{h.AtlasHeight} " +
                $"high cells {tilesX}x{tilesY} low cells {lowX}x{lowY} table words {table.Length}";

            // Counts the entries by level, stored shifts and top bits.
            var shifts = new Dictionary<string, int>();
            int highCells = tilesX * tilesY;
            var intsPerLayer = new int[32];

            // The loop also stops where the table runs out, so a short table cuts the report
            // short.
            for (int cell = 0; cell < highCells + lowX * lowY && cell * 2 + 1 < table.Length; cell++)
            {
                uint offset = table[cell * 2], bits = table[cell * 2 + 1];
                int entries = BitOperations.PopCount(bits);
                for (int i = 0; i < entries && offset + i < table.Length; i++)
                {
                    uint e = table[offset + i];
                    // The top four bits, 28 to 31, are unused by the entry layout and are counted
                    // to show any stored values.
                    string key = $"{(cell < highCells ? "high" : "low")} shift {(e >> 20) & 15}/{(e >> 24) & 15} top {e >> 28}";
                    shifts[key] = shifts.GetValueOrDefault(key) + 1;
                }
                if (cell < highCells)
                    for (int l = 0; l < 32; l++)
                        if (((int)bits & (1 << l)) != 0)
                            intsPerLayer[l]++;
            }

            foreach (var kv in shifts.OrderBy(s => s.Key))
                yield return $"  {kv.Key}: {kv.Value}";

            yield return "  high cells per layer: " + string.Join(" ", intsPerLayer.Take((int)h.NumLayers).Select((c, i) => $"{i}:{c}"));
        }

        /// <summary>
        /// Rounds up for positive values, for example DivCeil(100, 14) gives 8.
        /// </summary>
        private static int DivCeil(int l, int r) => (l + r - 1) / r;
    }
}
