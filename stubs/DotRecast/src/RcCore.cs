// Stand-in for DotRecast (not served): the context and vector types the navigation mesher passes to the
// Recast stand-in. Only what RecastMesher calls.
namespace DotRecast.Core
{
    /// <summary>Build context; the stand-in keeps no timers or logs.</summary>
    public sealed class RcContext
    {
    }
}

namespace DotRecast.Core.Numerics
{
    public struct RcVec3f
    {
        public float X;
        public float Y;
        public float Z;

        public RcVec3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
