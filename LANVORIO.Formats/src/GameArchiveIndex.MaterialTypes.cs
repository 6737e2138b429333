/*
 * Declares the records nested in GameArchiveIndex that carry template, slot, imported-material,
 * material-chain, surface-layer and occluder data.
 */
using LANVORIO.Core;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex : IDisposable
{
    /// <summary>
    /// Each appearance is a tuple of name, 64-bit id and path, kept in an array beside the
    /// components.
    /// </summary>
    private sealed record TemplateInfo(string? EntityClass, DoorSettings? Door, string? DefaultAppearance,
        (string Name, ulong Id, string Path)[] Appearances, ComponentInfo[] Components);
    public sealed record SlotInfo(string Name, string? Material, bool Local, int Parts);
    public sealed record ImportedMaterial(CustomMaterial Material, string Source, int Skipped);

    private sealed record MaterialChain(string Template, Dictionary<string, IRedType> Values)
    {
        /// <summary>
        /// Masked is set only through an initializer, so it stays false unless a creator sets it.
        /// </summary>
        public bool Masked { get; init; }
    }
    /// <summary>
    /// Besides four ulong values and a tiling factor, each dictionary maps a string key to one
    /// per-key setting.
    /// </summary>
    private sealed record SurfaceLayerTemplate(ulong Color, ulong Normal, ulong Roughness, ulong Metalness,
        float Tiling, Dictionary<string, System.Numerics.Vector3> ColorScales, Dictionary<string, float> NormalStrengths,
        Dictionary<string, System.Numerics.Vector2> RoughIn, Dictionary<string, System.Numerics.Vector2> RoughOut,
        Dictionary<string, System.Numerics.Vector2> MetalIn, Dictionary<string, System.Numerics.Vector2> MetalOut);

    public sealed partial record OccluderGeometry(System.Numerics.Vector3[] Positions, uint[] Indices,
        bool TwoSided, string DefaultType, int VertexBytes, int IndexBytes);
}
