using System.Numerics;
using BCnEncoder.Encoder;
using BCnEncoder.Shared;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace LANVORIO.Formats.CustomMeshes;

/// <summary>
/// Texture importing: ordinary image files read through SixLabors.ImageSharp.
/// </summary>
public static class TextureFiles
{
    /// <summary>
    /// Compared against a lower-cased extension, so entries must stay lower case with the leading
    /// dot.
    /// </summary>
    public static readonly string[] ImageExtensions =
        [".png", ".jpg", ".jpeg", ".tga", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".pbm"];

    public static bool IsImage(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// <paramref name="image"/> as the renderer treats its alpha.
    /// <paramref name="cutout"/> false draws it solid as it then is; true
    /// draws what falls below <paramref name="threshold"/> as not drawn.
    /// </summary>
    public static RgbaImage PreviewAlpha(RgbaImage image, bool cutout, float threshold)
    {
        var pixels = (byte[])image.Pixels.Clone();
        // Threshold 0.5 gives 128 (127.5 rounds to even); values outside 0 to 1 clamp to 0 or 255.
        var limit = (byte)Math.Clamp(MathF.Round(threshold * 255), 0, 255);
        for (var i = 3; i < pixels.Length; i += 4)
            pixels[i] = !cutout || pixels[i] >= limit ? (byte)255 : (byte)0;
        return image with { Pixels = pixels };
    }

    public static RgbaImage Load(string path)
    {
        using var image = Image.Load<Rgba32>(path);
        return ToRgba(image);
    }

    public static RgbaImage Load(byte[] encoded)
    {
        using var image = Image.Load<Rgba32>(encoded);
        return ToRgba(image);
    }

    public static (int Width, int Height)? Size(string path)
    {
        // Unreadable or unrecognised files give null rather than throwing; other exceptions still
        // propagate.
        try { var info = Image.Identify(path); return (info.Width, info.Height); }
        catch (Exception ex) when (ex is IOException or UnknownImageFormatException
            or InvalidImageContentException or NotSupportedException) { return null; }
    }

    private static RgbaImage ToRgba(Image<Rgba32> image)
    {
        var pixels = new byte[image.Width * image.Height * 4];
        image.CopyPixelDataTo(pixels);
        return new RgbaImage(image.Width, image.Height, pixels);
    }

    /// <summary>
    /// <paramref name="source"/> within the resolutions textures are made at:
    /// the nearest power of two to what was imported (a 10-pixel image
    /// becomes 8, a 12-pixel one 16), at least 4 and never beyond
    /// <paramref name="maxSize"/> - an image already at a power of two
    /// imports as is, one big enough to exceed it is downsized rather than
    /// rejected.
    /// </summary>
    public static RgbaImage Fit(RgbaImage source, int maxSize)
    {
        // Doubles while the next power stays within 1.5 times the side and the maximum: side 10
        // allows up to 15, giving 8; side 12 allows 18, giving 16; side 2 still gives 4.
        static int Pow2(int v, int max)
        {
            var p = 4;
            while (p * 2 <= Math.Min(v * 1.5, (double)max)) p *= 2;
            return p;
        }

        var w = Pow2(source.Width, maxSize);
        var h = Pow2(source.Height, maxSize);
        // Returns the same instance, not a copy, when nothing changes.
        if (w == source.Width && h == source.Height) return source;
        using var image = Image.LoadPixelData<Rgba32>(source.Pixels, source.Width, source.Height);
        image.Mutate(x => x.Resize(new ResizeOptions
        {
            Size = new SixLabors.ImageSharp.Size(w, h),
            Mode = ResizeMode.Stretch,
            Sampler = KnownResamplers.Lanczos3
        }));
        return ToRgba(image);
    }

    /// <summary>
    /// <paramref name="source"/> scaled so its longer side is at most
    /// <paramref name="maxSide"/> - never larger, and untouched when it
    /// already fits. Unlike <see cref="Fit"/> the sides stay as they are
    /// rather than moving to powers of two: a painted mask is a drawing, and
    /// a preview texture needs none of the game's size rules.
    /// </summary>
    public static RgbaImage Shrink(RgbaImage source, int maxSide)
    {
        // Returns the same instance when already small enough.
        if (Math.Max(source.Width, source.Height) <= maxSide) return source;
        var s = (float)maxSide / Math.Max(source.Width, source.Height);
        using var image = Image.LoadPixelData<Rgba32>(source.Pixels, source.Width, source.Height);
        // Truncation can lose a pixel; Max(1, ...) keeps a very thin image at least one pixel
        // wide.
        image.Mutate(x => x.Resize(Math.Max(1, (int)(source.Width * s)), Math.Max(1, (int)(source.Height * s))));
        return ToRgba(image);
    }

    /// <summary>
    /// One channel of <paramref name="source"/>, picked by
    /// <paramref name="channel"/>, as grey at full opacity;
    /// <paramref name="invert"/> turns it negative.
    /// </summary>
    public static RgbaImage Channel(RgbaImage source, int channel, bool invert)
    {
        var pixels = new byte[source.Pixels.Length];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Out-of-range channel numbers clamp to red (below 0) or alpha (above 3).
            var value = source.Pixels[i + Math.Clamp(channel, 0, 3)];
            if (invert) value = (byte)(255 - value);
            pixels[i] = pixels[i + 1] = pixels[i + 2] = value;
            pixels[i + 3] = 255;
        }
        return source with { Pixels = pixels };
    }

    /// <summary>Each channel multiplied by the matching component of <paramref name="tint"/>. An all-ones tint leaves the image alone.</summary>
    public static RgbaImage Tint(RgbaImage source, Vector4 tint)
    {
        // Exact comparison; an all-ones tint returns the same instance, not a copy.
        if (tint == Vector4.One) return source;
        var pixels = (byte[])source.Pixels.Clone();
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Components above 1 saturate at 255 and negatives clamp to 0.
            pixels[i] = (byte)Math.Clamp(pixels[i] * tint.X, 0, 255);
            pixels[i + 1] = (byte)Math.Clamp(pixels[i + 1] * tint.Y, 0, 255);
            pixels[i + 2] = (byte)Math.Clamp(pixels[i + 2] * tint.Z, 0, 255);
            pixels[i + 3] = (byte)Math.Clamp(pixels[i + 3] * tint.W, 0, 255);
        }
        return source with { Pixels = pixels };
    }

    /// <summary>
    /// Fills the colour under transparent pixels by repeatedly spreading the
    /// colour of opaque neighbours outward.
    /// </summary>
    public static RgbaImage Bleed(RgbaImage source)
    {
        var width = source.Width;
        var height = source.Height;
        var pixelCount = width * height;
        var pix = (byte[])source.Pixels.Clone();
        var solid = new bool[pixelCount];
        var remaining = 0;
        // Alpha 8 or above counts as solid; only those pixels seed the fill.
        for (var i = 0; i < pixelCount; i++)
            if (pix[i * 4 + 3] >= 8) { solid[i] = true; remaining++; }
        // Nothing to spread from, or nowhere to spread to, returns the image unchanged.
        if (remaining == 0 || remaining == pixelCount) return source;

        var candidates = new List<int>();
        var next = new List<int>();
        var added = new bool[pixelCount];
        // First four entries are the edge neighbours, the last four the diagonals; loops use 4 or
        // 8 of them.
        ReadOnlySpan<int> dx = [-1, 1, 0, 0, -1, 1, -1, 1];
        ReadOnlySpan<int> dy = [0, 0, -1, 1, -1, -1, 1, 1];

        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = y * width + x;
                if (solid[i]) continue;
                // Only edge-adjacent pixels join the first ring; diagonal-only pixels wait for a
                // later ring.
                for (var n = 0; n < 4; n++)
                {
                    var nx = x + dx[n];
                    var ny = y + dy[n];
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                    if (!solid[ny * width + nx]) continue;
                    // added marks a pixel as queued so no ring lists it twice.
                    candidates.Add(i);
                    added[i] = true;
                    break;
                }
            }

        while (candidates.Count > 0)
        {
            foreach (var i in candidates)
            {
                var px = i % width;
                var py = i / width;
                int r = 0, g = 0, b = 0, count = 0;
                // Colour averages all eight neighbours that were solid before this ring, so rings
                // do not read each other's new colours within one pass.
                for (var n = 0; n < 8; n++)
                {
                    var nx = px + dx[n];
                    var ny = py + dy[n];
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                    var j = ny * width + nx;
                    if (!solid[j]) continue;
                    r += pix[j * 4];
                    g += pix[j * 4 + 1];
                    b += pix[j * 4 + 2];
                    count++;
                }
                if (count == 0) continue;
                // Only RGB changes; alpha keeps its transparent value.
                pix[i * 4] = (byte)(r / count);
                pix[i * 4 + 1] = (byte)(g / count);
                pix[i * 4 + 2] = (byte)(b / count);
            }

            // The ring becomes solid only after every pixel in it has been coloured.
            foreach (var i in candidates) solid[i] = true;

            next.Clear();
            foreach (var i in candidates)
            {
                var px = i % width;
                var py = i / width;
                for (var n = 0; n < 4; n++)
                {
                    var nx = px + dx[n];
                    var ny = py + dy[n];
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                    var j = ny * width + nx;
                    if (solid[j] || added[j]) continue;
                    added[j] = true;
                    next.Add(j);
                }
            }
            (candidates, next) = (next, candidates);
        }

        return source with { Pixels = pix };
    }

    /// <summary>
    /// A normal map written for a left-handed renderer's tangent space,
    /// carried into the other: the green (up-down) channel is mirrored.
    /// </summary>
    public static RgbaImage FlipGreen(RgbaImage source)
    {
        var pixels = (byte[])source.Pixels.Clone();
        // Green is the second byte of each pixel: 0 becomes 255, 128 becomes 127.
        for (var i = 1; i < pixels.Length; i += 4)
            pixels[i] = (byte)(255 - pixels[i]);
        return source with { Pixels = pixels };
    }

    /// <summary>
    /// <paramref name="source"/> turned top to bottom - glTF textures run
    /// down from the top left, the game's bitmaps up from it.
    /// </summary>
    public static RgbaImage FlipRows(RgbaImage source)
    {
        var pixels = new byte[source.Pixels.Length];
        var rowBytes = source.Width * 4;
        for (var y = 0; y < source.Height; y++)
            source.Pixels.AsSpan(y * rowBytes, rowBytes)
                .CopyTo(pixels.AsSpan((source.Height - 1 - y) * rowBytes));
        return source with { Pixels = pixels };
    }

    /// <summary>A cooked texture as a .png - for checking a cook by hand.</summary>
    public static void SavePng(RgbaImage source, string path)
    {
        using var image = Image.LoadPixelData<Rgba32>(source.Pixels, source.Width, source.Height);
        image.SaveAsPng(path);
    }
}
