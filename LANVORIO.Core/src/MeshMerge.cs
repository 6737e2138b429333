/*
 * Bakes placed mesh instances into one MeshAsset with pre-transformed geometry. From each source
 * it keeps only the nearest-tier parts. Their positions go through the placement's ViewMatrix and
 * their normals through its inverse-transpose. Each kept part's texture and tint are appended to
 * lists kept parallel to the merged part list. All tints end up under a single "default" key, and
 * PartTextures stays null unless at least one kept part had a texture.
 */
using System.Numerics;

namespace LANVORIO.Core;

public static class MeshMerge
{
    /// <summary>
    /// Bakes several placed instances into one mesh. Vertices go through each instance's view
    /// matrix once, here, and each kept part carries its texture and appearance tint along.
    /// </summary>
    public static MeshAsset Merge(
        string resourcePath,
        IEnumerable<(MeshAsset asset, PlacementTransform transform, string appearance)> sources)
    {
        var parts = new List<MeshPart>();
        var textures = new List<SurfaceTexture?>();
        var parts_colors = new List<Vector4>();
        var anyTextures = false;
        foreach (var (asset, placement, appearance) in sources)
        {
            var m = placement.ViewMatrix;
            Matrix4x4.Invert(m, out var inv);
            var normalMatrix = Matrix4x4.Transpose(inv); // normals through the inverse-transpose
            // The tint table is looked up by the named appearance first, then by "default"; with
            // neither, every kept part gets a zero tint.
            var colors = asset.AppearanceColors is { } colorMap
                ? (colorMap.GetValueOrDefault(appearance) ?? colorMap.GetValueOrDefault("default"))
                : null;
            // A merged object is one frame of geometry: where the source has several distance
            // tiers, keep only its nearest.
            var nearest = asset.Parts.Length == 0 ? 1u : asset.Parts.Min(p => p.LodMask);
            for (var slot = 0; slot < asset.Parts.Length; slot++)
            {
                var p = asset.Parts[slot];
                if (p.LodMask != nearest) continue;
                var vertices = new MeshVertex[p.Vertices.Length];
                for (var i = 0; i < vertices.Length; i++)
                {
                    var n = Vector3.TransformNormal(p.Vertices[i].Normal, normalMatrix);
                    vertices[i] = new MeshVertex(Vector3.Transform(p.Vertices[i].Position, m),
                        n.LengthSquared() > 1e-12f ? Vector3.Normalize(n) : Vector3.UnitY);
                }
                // Every kept part becomes tier 1, so the merged asset's LodMasks reads [1].
                parts.Add(p with { Vertices = vertices, LodMask = 1 });
                var textureList = asset.PartTextures;
                // A missing or short texture list yields null, which keeps the textures list
                // aligned with parts.
                var texture = textureList is not null && slot < textureList.Count ? textureList[slot] : null;
                textures.Add(texture);
                anyTextures |= texture is not null;
                parts_colors.Add(colors is not null && slot < colors.Length ? colors[slot] : default);
            }
        }
        if (parts.Count == 0)
            throw new InvalidDataException("Nothing to merge: the entity has no displayable mesh.");
        return new MeshAsset(resourcePath, "merged:" + resourcePath + ":" + parts.Count, [.. parts],
            Bounds3.From(parts.SelectMany(p => p.Vertices.Select(v => v.Position))), "", 0)
        {
            PartTextures = anyTextures ? textures : null,
            AppearanceColors = new Dictionary<string, Vector4[]> { ["default"] = [.. parts_colors] },
        };
    }
}
