/*
 * Turns one terrain cell's game mesh into a TerrainBase. Read loads the cell file, and Rasterize
 * samples the mesh triangles onto a 257×257 height grid, from which a 128×128 coverage mask is
 * taken. UvSpan and the embedded multilayer mask supply the paint layers. LayerNames reads the
 * shared multilayer setup and caches its material names for every cell.
 */
using LANVORIO.Core.Terrain;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Types;
using Vector2 = System.Numerics.Vector2;

namespace LANVORIO.Formats.Terrain;

/// <summary>The ground per cell, read from the game's terrain meshes and rasterized onto a height grid.</summary>
public sealed class ArchiveTerrainSource(GameArchiveIndex index) : ITerrainSource
{
    public const string SetupPath = @"base\worlds\03_night_city\multilayer_terrain.mlsetup";
    /// <summary>
    /// Null until LayerNames first runs; afterwards it holds that result, even an empty one, so the
    /// setup file is not read again.
    /// </summary>
    private string[]? _layerNames;

    public TerrainBase? Read(TerrainCell cell, CancellationToken cancellation = default)
    {
        using var file = index.ReadTerrainCell(cell);
        // A missing cell file, or one whose root is not a mesh, yields null rather than an
        // exception.
        if (file?.RootChunk is not CMesh mesh) return null;
        cancellation.ThrowIfCancellationRequested();
        var visual = Rasterize(TerrainCellMesh.Read(mesh));
        // Covered where the grid point at the centre of each pair of steps has ground
        var covered = new bool[128 * 128];
        // For example, column 0, row 0 reads grid point (1,1), and column 127 reads point 255, so
        // the outer grid points 0 and 256 are never sampled.
        for (var row = 0; row < 128; row++)
            for (var column = 0; column < 128; column++)
                covered[row * 128 + column] = !float.IsNaN(visual[TerrainBase.Index(column * 2 + 1, row * 2 + 1)]);
        var span = UvSpan(mesh);
        var mask = file.EmbeddedFiles.Select(e => e.Content)
            .OfType<Multilayer_Mask>().FirstOrDefault()?.RenderResourceBlob.RenderResourceBlobPC?.Chunk as rendRenderMultilayerMaskBlob;
        TerrainPaintLayers paint;
        if (mask != null)
        {
            var m = MultilayerMaskCodec.Decode(mask);
            paint = new TerrainPaintLayers { Width = m.Width, Height = m.Height, Span = span, Layers = m.Layers };
        }
        else
        {
            // Without an embedded mask, the cell gets one 16×16 layer filled with 0xFF, so it
            // still has paint.
            var filled = new byte[16 * 16];
            Array.Fill(filled, (byte)0xFF);
            paint = new TerrainPaintLayers { Width = 16, Height = 16, Span = span, Layers = [filled] };
        }
        return new TerrainBase
        {
            Cell = cell, Visual = visual, Covered = covered, UvSpan = span,
            Paint = paint,
            LayerNames = LayerNames(),
        };
    }

    /// <summary>Per cell, from the UV scale of a material on the mesh; 130 when none gives one.</summary>
    public static float UvSpan(CMesh mesh)
    {
        // Returns the reciprocal from the first material whose UVGenScaleOffset X exceeds 1e-5, so
        // X = 0.01 gives 100. A near-zero X is skipped so it is never divided by.
        foreach (var material in mesh.PreloadLocalMaterialInstances.Select(h => h.Chunk).OfType<CMaterialInstance>())
            foreach (var pair in material.Values)
                if (pair.Key == (CName)"UVGenScaleOffset" && pair.Value is Vector4 scale && (float)scale.X > 1e-5f)
                    return 1f / scale.X;
        return 130f;
    }

    /// <summary>Where the layers' materials are stored: one name per layer, in order.</summary>
    public string[] LayerNames()
    {
        if (_layerNames != null) return _layerNames;
        var names = Array.Empty<string>();
        try
        {
            using var file = index.ReadFile(SetupPath);
            if (file?.RootChunk is Multilayer_Setup setup)
                names = [.. setup.Layers.Select(l => Path.GetFileNameWithoutExtension(l.Material.DepotPath.GetResolvedText() ?? ""))];
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or InvalidCastException) { }
        // Read or cast failures leave names empty, and that empty list is cached like any other
        // result.
        return _layerNames = names;
    }

    /// <summary>Barycentric fill; NaN where no triangle covers a vertex.</summary>
    public static float[] Rasterize(TerrainCellMesh geometry)
    {
        var grid = new float[257 * 257];
        Array.Fill(grid, float.NaN);
        foreach (var (a0, b0, c0) in geometry.Triangles())
        {
            // Maps mesh X/Y from -64..64 onto half-unit grid steps: -64 becomes 0, 0 becomes 128
            // and 64 becomes 256, matching the 257 points per side.
            var a = new Vector2((a0.X + 64) / 0.5f, (a0.Y + 64) / 0.5f);
            var b = new Vector2((b0.X + 64) / 0.5f, (b0.Y + 64) / 0.5f);
            var c = new Vector2((c0.X + 64) / 0.5f, (c0.Y + 64) / 0.5f);
            var area = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
            // Near zero-area triangles are skipped because the barycentric weights divide by area.
            if (MathF.Abs(area) < 1e-9f) continue;
            // The box is clamped to 0..256, so triangles reaching past the cell only fill points
            // inside the grid.
            var minX = Math.Max(0, (int)MathF.Floor(MathF.Min(a.X, MathF.Min(b.X, c.X))));
            var maxX = Math.Min(256, (int)MathF.Ceiling(MathF.Max(a.X, MathF.Max(b.X, c.X))));
            var minY = Math.Max(0, (int)MathF.Floor(MathF.Min(a.Y, MathF.Min(b.Y, c.Y))));
            var maxY = Math.Min(256, (int)MathF.Ceiling(MathF.Max(a.Y, MathF.Max(b.Y, c.Y))));
            for (var j = minY; j <= maxY; j++)
                for (var i = minX; i <= maxX; i++)
                {
                    var u = ((b.X - i) * (c.Y - j) - (c.X - i) * (b.Y - j)) / area;
                    var v = ((c.X - i) * (a.Y - j) - (a.X - i) * (c.Y - j)) / area;
                    var w = 1 - u - v;
                    // The small negative tolerance keeps points lying on a shared edge inside.
                    // Where triangles overlap, the later one overwrites the height.
                    if (u < -1e-4f || v < -1e-4f || w < -1e-4f) continue;
                    // At vertex a, u = 1 and v = w = 0, so the height there equals a0.Z.
                    grid[TerrainBase.Index(i, j)] = u * a0.Z + v * b0.Z + w * c0.Z;
                }
        }
        return grid;
    }
}
