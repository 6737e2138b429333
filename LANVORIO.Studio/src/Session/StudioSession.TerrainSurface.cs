/*
 * Exposes a terrain surface state's counts and per-entry 2D position arrays as init-only
 * properties over backing fields.
 */
using System.Numerics;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    internal sealed partial record TerrainSurfaceState
    {
        public int[] Counts
        {
            get => jwr;
            init => jwr = value;
        }

        public Vector2[][] Positions
        {
            get => jws;
            init => jws = value;
        }
    }
}
