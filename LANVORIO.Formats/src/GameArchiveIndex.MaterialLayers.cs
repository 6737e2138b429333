/*
 * Turns a multilayer setup resource into an array of MaterialLayer values. Each source layer names
 * overrides for colour scale, normal strength, roughness levels and metalness levels, and these
 * are looked up in a surface template found by hashing the layer's material depot path. ReadLevels
 * builds the name-to-pair tables that LookupLevels searches, and LevelKey gives every lookup the
 * same key form. The file also declares a rounding-up division helper and two records.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Numerics;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using System.Text.Json;
using DotRecast.Core;
using DotRecast.Recast;
using WolvenKit.Common;
using WolvenKit.Common.Extensions;
using WolvenKit.Common.FNV1A;
using WolvenKit.Common.Model.Arguments;
using WolvenKit.Common.Services;
using WolvenKit.Core.Extensions;
using WolvenKit.Modkit.Extensions;
using WolvenKit.Modkit.RED4.Tools;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.CR2W;
using WolvenKit.RED4.CR2W.Archive;
using WolvenKit.RED4.Materials;
using WolvenKit.RED4.Types;
using LANVORIO.Core;
namespace LANVORIO.Formats;
public sealed partial class GameArchiveIndex : IDisposable {
  /// <summary>
  /// Returns null when the root chunk is not a multilayer setup; otherwise returns one entry per
  /// source layer, in source order.
  /// </summary>
  private MaterialLayer[]? ReadMaterialLayers(CR2WFile @file) {
    var setup = @file.RootChunk as Multilayer_Setup;
    if (setup is null) return null;
    var result = new List<MaterialLayer>(setup.Layers.Count);
    foreach (var source in setup.Layers) {
      // The template may be null; every later use then falls back, so texture hashes become 0 and
      // scales and levels take their neutral defaults.
      var template = SurfaceTemplate(source.Material.DepotPath.GetRedHash());
      // A named scale that the template does not carry falls back to the neutral factor.
      var colorScale = template?.ColorScales.GetValueOrDefault(LevelKey(source.ColorScale), Vector3.One) ?? Vector3.One;
      // Unlike colour scale, normal strength first tries the layer's name, then the "null" entry,
      // and only then falls back to 1.
      var normalStrength = template is not null && (template.NormalStrengths.TryGetValue(LevelKey(source.NormalStrength), out var strength) || template.NormalStrengths.TryGetValue("null", out strength))
        ? strength : 1.0f;
      var roughnessIn = LookupLevels(template?.RoughIn, source.RoughLevelsIn);
      var roughnessOut = LookupLevels(template?.RoughOut, source.RoughLevelsOut);
      var metalnessIn = LookupLevels(template?.MetalIn, source.MetalLevelsIn);
      var metalnessOut = LookupLevels(template?.MetalOut, source.MetalLevelsOut);
      // Template tiling multiplies the layer's own tile count, e.g. MatTile 4 with tiling 0.5
      // gives 2; each level pair is packed as (in.X, in.Y, out.X, out.Y).
      result.Add(new MaterialLayer(
        template?.Color ?? 0ul,
        template?.Normal ?? 0ul,
        template?.Roughness ?? 0ul,
        template?.Metalness ?? 0ul,
        colorScale,
        source.MatTile * (template?.Tiling ?? 1.0f),
        new Vector2(source.OffsetU, source.OffsetV),
        source.Opacity,
        normalStrength,
        new Vector4(roughnessIn.X, roughnessIn.Y, roughnessOut.X, roughnessOut.Y),
        new Vector4(metalnessIn.X, metalnessIn.Y, metalnessOut.X, metalnessOut.Y)
      ));
    }
    return result.ToArray();
  }
  /// <summary>
  /// A CName whose ToString yields null becomes the literal key "null".
  /// </summary>
  internal static string LevelKey(CName n) => n.ToString() ?? "null";
  /// <summary>
  /// Falls back to (1, 0) when the table is null or holds neither the name nor a "null" entry.
  /// </summary>
  internal static Vector2 LookupLevels(Dictionary<string, Vector2>? table, CName name) =>
    table is not null && (table.TryGetValue(LevelKey(name), out var levels) || table.TryGetValue("null", out levels)) ? levels : new Vector2(1.0f, 0.0f);
  /// <summary>
  /// Keeps the first two values of each entry and skips entries with fewer; a repeated name
  /// overwrites the earlier pair.
  /// </summary>
  internal static Dictionary<string, Vector2> ReadLevels(CArray<Multilayer_LayerTemplateOverridesLevels> list) {
    var result = new Dictionary<string, Vector2>(StringComparer.Ordinal);
    foreach (var entry in list) {
      if (entry.V.Count >= 2)
        result[entry.N.ToString() ?? ""] = new Vector2(entry.V[0], entry.V[1]);
    }
    return result;
  }
  /// <summary>
  /// Rounds the quotient up, e.g. CeilDiv(10, 4) = (10 + 3) / 4 = 3; an r of zero throws
  /// DivideByZeroException.
  /// </summary>
  internal static uint CeilDiv(uint l, uint r) => (l + r - 1) / r;
  public sealed record CableFacts(string Mesh, bool MeshIndexed, int Frames, float CableLength, float CableRadius, float Polyline, float TangentError, float SideTilt, float SideDrift, float Handedness, float RowScale, bool IdentitySetup, string Flags, float BoxSlack, float Streaming, float Secondary, float Diagonal, float CentreOffset, int Level);
  private sealed record ComponentInfo(string Name, MeshReference Mesh, PlacementTransform Local, string? Parent, bool Platform = false) {
    public string? Slot { get; init; }
    public IReadOnlyDictionary<string, string>? Slots { get; init; }
    public ulong Rig { get; init; }
  }
}
