using System.Numerics;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex
{
    private sealed partial record LinearImage
    {
        /// <summary>Bilinear colour at (u, v) in 0..1, rows top-down; the image repeats, as a tiling layer does.</summary>
        public Vector3 Sample(float u, float v)
        {
            if (Width <= 0 || Height <= 0) return Vector3.Zero;
            float x = (u - MathF.Floor(u)) * Width - 0.5f, y = (v - MathF.Floor(v)) * Height - 0.5f;
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float fx = x - x0, fy = y - y0;
            Vector3 At(int px, int py) => Pixels[((py % Height + Height) % Height) * Width + (px % Width + Width) % Width];
            return Vector3.Lerp(Vector3.Lerp(At(x0, y0), At(x0 + 1, y0), fx), Vector3.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), fx), fy);
        }
    }

    private sealed partial record MaskImage
    {
        /// <summary>Bilinear strength in 0..1 at (u, v) in 0..1, rows top-down; the edges are held.</summary>
        public float Sample(float u, float v)
        {
            if (Width <= 0 || Height <= 0) return 0f;
            float x = Math.Clamp(u, 0f, 1f) * Width - 0.5f, y = Math.Clamp(v, 0f, 1f) * Height - 0.5f;
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float fx = x - x0, fy = y - y0;
            float At(int px, int py) => Values[Math.Clamp(py, 0, Height - 1) * Width + Math.Clamp(px, 0, Width - 1)] / 255f;
            float top = At(x0, y0) + (At(x0 + 1, y0) - At(x0, y0)) * fx;
            float bottom = At(x0, y0 + 1) + (At(x0 + 1, y0 + 1) - At(x0, y0 + 1)) * fx;
            return top + (bottom - top) * fy;
        }
    }
}
