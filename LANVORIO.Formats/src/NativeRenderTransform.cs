using System.Numerics;
using LANVORIO.Core;
using WolvenKit.RED4.Types;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Formats;

/// <summary>A resolved layer's flat colour, shown where its texture cannot be read: RGB in bytes, and
/// <see cref="Ba"/> with the layer's blend weight (its opacity) in X and its brightness in Y.</summary>
public readonly record struct NativeLayerColor(byte R, byte G, byte B, Vector2 Ba);

/// <summary>One multilayer layer as the renderer applies it: which texture (by its layer template), how often it
/// tiles, where it is shifted to, its flat colour and its colour scale.</summary>
public sealed record NativeLayer(ulong ColorHash, float TilingFactor, Vector2 LocalOffset, NativeLayerColor Color, Vector3 ColorScale);

/// <summary>Resolves the layers of a multilayer setup for a placement, as the game's renderer lays them out.</summary>
public static class NativeRenderTransform
{
    /// <summary>Neutral grey, so an unreadable layer still shows where it lies.</summary>
    private const byte Grey = 128;

    /// <summary>The layers in order, each with its template's colour texture, tiling and the colour scale the layer
    /// names, and its own UV offset; the one caller bakes a setup for no placement (the unknown one).</summary>
    internal static IEnumerable<NativeLayer> ResolveSetup(PlacementTransform placement, IEnumerable<Multilayer_Layer> layers,
        Func<ulong, GameArchiveIndex.LayerTemplate?> templates)
    {
        foreach (var layer in layers)
        {
            if (layer is null) continue;
            var template = templates(layer.Material.DepotPath.GetRedHash());
            float tile = layer.MatTile;
            float opacity = Math.Clamp((float)layer.Opacity, 0f, 1f);
            yield return new NativeLayer(
                template?.ColorTexture ?? 0,
                (tile > 0 ? tile : 1f) * (template?.Tiling ?? 1f),
                new Vector2(layer.OffsetU, layer.OffsetV),
                new NativeLayerColor(Grey, Grey, Grey, new Vector2(opacity, 1f)),
                template?.Scales.GetValueOrDefault(layer.ColorScale.ToString() ?? "", Vector3.One) ?? Vector3.One);
        }
    }
}
