/*
 * Holds a light gradient's parameters as a record with value equality, and recognizes its two mesh
 * resources, regular and cyberspace, either by path or by a precomputed hash.
 */
using System.Numerics;

namespace LANVORIO.Core
{
    public sealed record LightGradient(
        Vector3 Bottom,
        Vector3 Top,
        float AdditiveAlphaBlend,
        float LerpGradient,
        float Multiplier,
        float MinProximityAlpha,
        float MaxProximityAlpha,
        float GroundPosition,
        float TopPosition,
        float GradientDirection,
        float RoundGradientPosition,
        float RoundGradientScale,
        float DistanceToSurface)
    {
        public const string MeshPath = "base\\fx\\environment\\lights_env\\fx_light_gradient.mesh";
        public const string CyberspaceMeshPath = "base\\fx\\environment\\lights_env\\fx_light_gradient_cyberspace.mesh";

        /// <summary>
        /// Both hashes are computed once, at type initialization, so IsMesh(ulong) only compares
        /// numbers.
        /// </summary>
        public static readonly ulong MeshHash = CustomMeshInfo.Fnv1a64(MeshPath);
        public static readonly ulong CyberspaceMeshHash = CustomMeshInfo.Fnv1a64(CyberspaceMeshPath);

        public static bool IsMesh(ulong hash) => hash == MeshHash || hash == CyberspaceMeshHash;

        /// <summary>
        /// A null path gives false, and the match ignores case, whereas the hash overload matches
        /// only the hashes of the paths exactly as written here.
        /// </summary>
        public static bool IsMesh(string? path) =>
            path != null && (path.Equals(MeshPath, System.StringComparison.OrdinalIgnoreCase)
                          || path.Equals(CyberspaceMeshPath, System.StringComparison.OrdinalIgnoreCase));
    }
}
