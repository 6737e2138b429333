using System.Numerics;
using LANVORIO.Core;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    /// <summary>What the marquee asks of the models drawn last: which screen points and icons its
    /// rectangle holds, and which of them nothing nearer hides.</summary>
    private sealed partial class MarqueeOccluders
    {
        /// <summary>The marquee's corners, in pixels.</summary>
        private readonly Vector2 _min, _max;

        public bool Inside(Vector2 pixel) =>
            pixel.X >= _min.X && pixel.Y >= _min.Y && pixel.X <= _max.X && pixel.Y <= _max.Y;

        public bool Inside(MarkerIcon icon) => Inside(icon.Screen);

        /// <summary>Whether some of the placement shows inside the marquee, past every model in front of it.</summary>
        public bool IsExposed(int index) => PlacementVisible(index, _min, _max);

        /// <summary>Whether nothing drawn stands between the eye and the icon's marker; the same
        /// margin as for placements, 2 % of the distance and at least 0.25.</summary>
        public bool IconIsExposed(MarkerIcon icon) => PointVisible(icon.Screen, icon.Depth, MathF.Max(0.25f, icon.Depth * .02f));

        /// <summary>The pointer's ray through a pixel, in the frame's origin-relative space that
        /// <see cref="DrawnPlacement.RelativeModel"/> is in.</summary>
        private Ray3 Ray(Vector2 pixel) => ScenePicking.ViewRay(pixel, _viewport, _frame.View, _frame.Projection);

        /// <summary>The pixels a model's box covers. A box reaching behind the eye covers every
        /// pixel; one wholly behind it covers none.</summary>
        private Rect ScreenRect(Bounds3 bounds, Matrix4x4 model)
        {
            var min = new Vector2(float.PositiveInfinity);
            var max = new Vector2(float.NegativeInfinity);
            var behind = 0;
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? bounds.Min.X : bounds.Max.X, (i & 2) == 0 ? bounds.Min.Y : bounds.Max.Y,
                    (i & 4) == 0 ? bounds.Min.Z : bounds.Max.Z);
                if (ProjectRelative(Vector3.Transform(corner, model), _frame, _viewport) is not { } pixel) { behind++; continue; }
                min = Vector2.Min(min, pixel);
                max = Vector2.Max(max, pixel);
            }
            return behind == 0 ? new(min, max)
                : behind == 8 ? new(new Vector2(float.PositiveInfinity), new Vector2(float.NegativeInfinity))
                : new(new Vector2(float.NegativeInfinity), new Vector2(float.PositiveInfinity));
        }
    }
}
