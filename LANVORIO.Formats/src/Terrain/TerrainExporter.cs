/*
 * Turns a project's committed terrain edits into cooked files, new world nodes and deletions of
 * the game's nodes. BuildAsync drives the work. It seeds a TerrainSculptor with the edits and
 * loads the edited cells with a one-cell ring of neighbours, plus the cells under any roads. For
 * each edited cell it rebuilds the mesh with CellMesh and the collision node with CollisionNode.
 * It then rewrites every distant piece that holds an edited cell with ProxyMesh, and hands plants
 * on changed ground to FoliageAsync, which writes one shared resource through FoliageResource.
 * Every file written is read back and compared, and any drift throws InvalidDataException. All
 * height, hole and paint queries go through the one sculptor, so every load must finish before any
 * building starts.
 */
using System.Text.RegularExpressions;
using LANVORIO.Core;
using LANVORIO.Core.Terrain;
using LANVORIO.Formats.CustomMeshes;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;
using System.Text;
using System.Threading;
using Quaternion = System.Numerics.Quaternion;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Formats.Terrain;

/// <summary>
/// Holds no state of its own; the TerrainSculptor passed from method to method carries the loaded
/// ground and the edits.
/// </summary>
public static class TerrainExporter
{
    /// <summary>
    /// Passed to ExtraNodeDeletion with each game collision node, so the deletion only matches a
    /// node of this type.
    /// </summary>
    public const string NodeType = "worldTerrainCollisionNode";

    /// <summary>How many levels of distant terrain the game has, finest to coarsest.</summary>
    public const int ProxyLevels = 5;

    /// <summary>
    /// The type given to deletions of the game's foliage nodes that FoliageAsync replaces.
    /// </summary>
    public const string FoliageNodeType = "worldFoliageNode";

    /// <summary>
    /// Returns the files, the nodes and the deletions together, so the caller ships one cell's
    /// mesh, its new collision and the removal of the old collision as a set. Cancellation is
    /// checked before each cell and each distant piece, and heavy mesh work runs on pool threads.
    /// </summary>
    public static async Task<TerrainExport> BuildAsync(
        GameArchiveIndex index,
        Guid project,
        IReadOnlyDictionary<string, TerrainCellData> terrain,
        IProgress<string>? progress = null,
        CancellationToken cancellation = default,
        IReadOnlyCollection<TerrainShape>? shapes = null)
    {
        // Edits are committed before any load, so the first loads already see them.
        var source = new ArchiveTerrainSource(index);
        var sculptor = new TerrainSculptor(source);
        sculptor.SetCommitted(terrain);

        // The cells under every road and their neighbours are loaded, so the ground under the
        // roads is shaped with the rest.
        if (shapes is { Count: > 0 })
        {
            // Every road point maps to its cell, and each of those cells brings its 3x3 block. For
            // example, a road crossing cells (3,4) and (4,4) loads the 12 distinct cells from x
            // 2..5, y 3..5.
            progress?.Report($"Terrain under {shapes.Count} road(s)...");
            sculptor.Load(shapes.SelectMany(s => s.Line)
                .Select(p => TerrainCell.At(p.X, p.Y)).Distinct()
                .SelectMany(c => Enumerable.Range(-1, 3).SelectMany(dy =>
                    Enumerable.Range(-1, 3).Select(dx => new TerrainCell(c.X + dx, c.Y + dy)))).Distinct(),
                cancellation);
            // Shapes are set only after the ground under them is loaded, and the cells they report
            // as reshaped are then loaded in a second pass.
            sculptor.SetShapes(shapes);
            sculptor.Load(sculptor.ShapedCells.ToArray(), cancellation);
        }

        // Sorted so the cell order, the notes and the file order come out the same on every run.
        // The 3x3 ring around each cell gives queries near a cell edge the ground beyond it.
        var cells = sculptor.EditedCells.Order().ToArray();
        sculptor.Load(cells.SelectMany(c => Enumerable.Range(-1, 3).SelectMany(dy =>
            Enumerable.Range(-1, 3).Select(dx => new TerrainCell(c.X + dx, c.Y + dy)))).Distinct(),
            cancellation);

        var files = new List<CookedFile>();
        var nodes = new List<PreparedNode>();
        var deletions = new List<ExtraNodeDeletion>();
        // One cell can add to sculpted, painted and cut at once; missing counts cells whose look
        // changes but whose collision stays.
        int sculpted = 0, painted = 0, cut = 0, missing = 0;
        var notes = new List<string>();
        foreach (var cell in cells)
        {
            cancellation.ThrowIfCancellationRequested();
            // A cell with no base and a cell with no effective edit are both skipped with the same
            // note and write nothing.
            var @base = sculptor.Base(cell);
            if (@base is null || sculptor.Effective(cell) is not { } edit)
            {
                notes.Add($"Cell {cell}: no game terrain there; skipped.");
                continue;
            }

            // An edit that changes neither height, holes nor paint produces no file and no count.
            if (edit.Height is null && edit.Holes is null && edit.Paint is null) continue;
            progress?.Report($"Terrain cell {cell}: mesh...");
            if (edit.Height is not null) sculpted++;
            if (edit.Paint is not null) painted++;
            if (edit.Holes is not null) cut++;
            // The rebuilt cell is shipped under the same mesh path, so it takes the place of the
            // game's cell.
            files.Add(new CookedFile(cell.MeshPath,
                await Task.Run(() => CellMesh(index, sculptor, @base, edit), cancellation)));

            progress?.Report($"Terrain cell {cell}: collision...");
            // Only a lookup that is Standard and has a node is replaced. Otherwise the mesh is
            // still shipped, but the ground you walk on keeps the old shape.
            var collision = await index.FindTerrainCollisionAsync(cell, cancellation);
            if (collision is not { Standard: true, Node: not null }) { missing++;
                notes.Add($"Cell {cell}: no terrain collision node found; only its look changes."); continue; }
            var (collisionNode, collisionPlacement, collisionBounds) =
                CollisionNode(sculptor, @base, edit, collision);
            // The node is keyed by cell, so one cell yields at most one collision node.
            nodes.Add(new PreparedNode($"terrain-collision-{cell}",
                collisionNode, collisionPlacement, null, collisionBounds));
            // Deleting the game's node by sector, expected node count, placement and type keeps
            // the old and new collision from both standing.
            deletions.Add(new ExtraNodeDeletion(collision.SectorPath, collision.ExpectedNodes,
                collision.Placement, NodeType));
        }

        // The distant horizon. Each larger footprint samples the same sculpted height function,
        // so at a boundary the edited coarse cell and its uncut neighbours agree.
        int proxies = 0;
        // ProxyPaths can name blocks the archive has no file for; only existing pieces are
        // rebuilt.
        foreach (var path in ProxyPaths(cells).Where(index.Contains))
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Report($"Distant terrain: {Path.GetFileNameWithoutExtension(path)}...");
            var proxy = await Task.Run(() => ProxyMesh(index, sculptor, path), cancellation);
            // A null result means the piece would not change, so it is neither shipped nor
            // counted.
            if (proxy is not null) { files.Add(new CookedFile(path, proxy)); proxies++; }
        }

        // Taken before plant nodes join the list, so the summary counts collision nodes only.
        int collisions = nodes.Count;

        // Plants follow the ground they were planted on: every node with an instance moved or
        // removed is replaced here.
        progress?.Report("Terrain: plants on the edited ground...");
        // Uses the sculptor already loaded above, so plants are judged against the same sculpted
        // ground as the meshes.
        var foliage = await FoliageAsync(index, project, sculptor, cells, cancellation);
        if (foliage.File is { } file) files.Add(file);
        nodes.AddRange(foliage.Nodes);
        deletions.AddRange(foliage.Deletions);
        // PlantNodes counts the replaced foliage nodes through their deletions, which includes
        // nodes whose every instance was removed.
        return new TerrainExport(files, nodes, deletions,
            new TerrainExportSummary(cells.Length, collisions, missing, sculpted, painted, cut,
                [.. notes]) with
            {
                Proxies = proxies,
                PlantNodes = foliage.Deletions.Count,
                PlantsMoved = foliage.Moved,
                PlantsRemoved = foliage.Removed,
            });
    }

    /// <summary>
    /// Every distant piece an edited cell appears in: the block that holds it at each level.
    /// </summary>
    public static IEnumerable<string> ProxyPaths(IEnumerable<TerrainCell> cells) =>
        cells.SelectMany(c => Enumerable.Range(1, ProxyLevels)
            .Select(level => (level, Block(c, level))))
            .Distinct().Select(p => ProxyPath(p.level, p.Item2));

    /// <summary>
    /// The block that holds a cell at a distant level: 2^level cells a side, aligned on the
    /// grid's offset.
    /// </summary>
    private static TerrainCell Block(TerrainCell cell, int level)
    {
        // Floors the offset from Origin rather than dividing integers, so cells left of Origin
        // fall in the block below. With size 4, cell Origin+5 maps to Origin+4, and cell Origin-1
        // maps to Origin-4.
        int size = 1 << level;
        return new((int)Math.Floor((cell.X - TerrainCell.Origin) / (double)size) * size
                + TerrainCell.Origin,
            (int)Math.Floor((cell.Y - TerrainCell.Origin) / (double)size) * size
                + TerrainCell.Origin);
    }

    /// <summary>
    /// Level and the block's lower corner are part of the file name; ParseProxy reads the same
    /// three numbers back.
    /// </summary>
    public static string ProxyPath(int level, TerrainCell block) =>
        $"base\\worlds\\03_night_city\\sectors\\_global\\terrain\\terrain_aaayaai_prefab_lod{level}_{block.X}_{block.Y}.mesh";

    private static (int Level, TerrainCell Block)? ParseProxy(string path)
    {
        // Matched at the end of the file name, so "..._prefab_lod3_8_16" gives level 3 and block
        // (8,16). Names that don't match give null, and ProxyMesh skips them.
        var match = Regex.Match(Path.GetFileNameWithoutExtension(path), @"_prefab_lod(\d+)_(\d+)_(\d+)$");
        return match.Success
            ? (int.Parse(match.Groups[1].Value),
               new TerrainCell(int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value)))
            : null;
    }

    /// <summary>
    /// One distant piece's surface, moved by the sculpted ground over its span, and its paint
    /// mask over the painted cells it holds; null when nothing changes.
    /// </summary>
    public static byte[]? ProxyMesh(GameArchiveIndex index, TerrainSculptor sculptor, string path)
    {
        // Returns null for an unparsed name, a missing file or a root that isn't a mesh, and
        // nothing is shipped for them.
        if (ParseProxy(path) is not { } proxy) return null;
        var (level, block) = proxy;
        using var file = index.ReadFile(path);
        if (file?.RootChunk is not CMesh mesh) return null;

        // The piece spans 2^level cells a side, and its vertices sit relative to the block's
        // centre, half that width from the minimum corner.
        int size = 1 << level;
        var centre = block.Minimum + new Vector2(size * TerrainCell.Size / 2f);
        var cmesh = TerrainCellMesh.Read(mesh);

        // The surface itself: each distant piece is its own cut of the same cell, so the part
        // this one covers moves with the rest.
        float moved = 0;
        // Each vertex rises by the sculpted change at its world XY, and moved keeps the largest
        // absolute change. ToArray forces the whole pass, so moved is final before it is tested.
        var chunks = cmesh.Chunks.Select(c => new TerrainCellMesh.ChunkGeometry(c.Positions.Select(p =>
        {
            float delta = sculptor.DeltaAt(centre + new Vector2(p.X, p.Y));
            moved = Math.Max(moved, MathF.Abs(delta));
            return p with { Z = p.Z + delta };
        }).ToArray(), c.Indices)).ToArray();

        // Only painted cells with a base that lie inside this very block at this level feed its
        // mask.
        var painted = sculptor.EditedCells
            .Where(c => sculptor.Edit(c)?.Paint is not null && sculptor.Base(c) is not null
                && Block(c, level) == block).ToArray();
        // Under a millimetre of movement and no paint counts as unchanged.
        if (moved < 0.001f && painted.Length == 0) return null;

        // The world width the piece's textures cover, used to map texels to ground.
        float span = ArchiveTerrainSource.UvSpan(mesh);
        // Geometry and bump maps are rewritten only when the ground moved, so a paint-only change
        // keeps the original surface.
        if (moved >= 0.001f)
        {
            TerrainCellMesh.Write(mesh, chunks);
            // The bump maps share the surface's UVs, so the slope of the new ground over one
            // texel's footprint is what tilts each of them.
            var normals = file.EmbeddedFiles.Select(e => e.Content)
                .OfType<CBitmapTexture>()
                .FirstOrDefault(t => (Enums.ETextureCompression)t.Setup.Compression
                    == Enums.ETextureCompression.TCM_Normalmap);
            // Changed only when the first normal-map texture decodes; otherwise the old bump map
            // stays.
            if (normals is not null && XbmReader.Decode(normals, 4096) is { } normal)
                Replace(normals, XbmWriter.Build(
                    TiltNormals(normal, sculptor, centre, span), TextureKind.Normal,
                    BCnEncoder.Encoder.CompressionQuality.Balanced));
        }

        // The distant piece's paint mask, with the painted cells' layers copied over it, so
        // painted ground carries on into the distance.
        if (painted.Length > 0
            && file.EmbeddedFiles.Select(e => e.Content).OfType<Multilayer_Mask>().FirstOrDefault() is { } multilayer
            && multilayer.RenderResourceBlob.RenderResourceBlobPC?.Chunk is rendRenderMultilayerMaskBlob blob)
        {
            // Planes keep the distant mask's layers, with empty planes added up to the most layers
            // any cell resolves. For example, 3 distant layers and a cell resolving 5 give planes
            // 0–2 as they were and planes 3–4 zeroed.
            var layers = MultilayerMaskCodec.Decode(blob);
            var edits = painted.ToDictionary(c => c, c =>
                (paint: sculptor.Edit(c)!.Paint!, resolved: sculptor.Edit(c)!.Paint!.Resolve(sculptor.Base(c)!)));
            int count = Math.Max(layers.Layers.Length,
                edits.Values.Max(r => r.resolved.Count));
            var planes = Enumerable.Range(0, count).Select(l => l < layers.Layers.Length
                ? layers.Layers[l] : new byte[layers.Width * layers.Height]).ToArray();
            for (int y = 0; y < layers.Height; y++)
                for (int x = 0; x < layers.Width; x++)
                {
                    // Texel centre to world, with row 0 at the top (greatest Y). On a 256-wide
                    // mask, column 0 sits about 0.498 of the span left of centre.
                    var world = centre + new Vector2(
                        ((x + 0.5f) / layers.Width - 0.5f) * span,
                        (0.5f - (y + 0.5f) / layers.Height) * span);
                    // Texels over unpainted cells keep the distant mask's values.
                    if (!edits.TryGetValue(TerrainCell.At(world), out var r)) continue;
                    // Looks up the nearest pixel of that cell's resolved mask, clamped to its
                    // edges.
                    var pixel = r.resolved.PixelOf(world - TerrainCell.At(world).Centre);
                    int px = Math.Clamp((int)MathF.Round(pixel.X), 0, r.resolved.Width - 1);
                    int py = Math.Clamp((int)MathF.Round(pixel.Y), 0, r.resolved.Height - 1);
                    // Only layers the paint actually set overwrite the plane; other layers keep
                    // the distant value.
                    for (int l = 0; l < r.resolved.Count; l++)
                        if (l < r.paint.Layers.Length && r.paint.Layers[l] is not null)
                            planes[l][y * layers.Width + x] = r.resolved.Layers[l][py * r.resolved.Width + px];
                }

            MultilayerMaskCodec.Encode(blob, new MaskLayers(layers.Width, layers.Height, planes), 14);
        }

        // The writer is disposed before ToArray so everything is flushed, and leaveOpen keeps the
        // stream usable afterwards.
        using var stream = new MemoryStream();
        using (var writer = new CR2WWriter(stream, Encoding.UTF8, leaveOpen: true)) writer.WriteFile(file);
        var bytes = stream.ToArray();
        // Checks the written piece against the moved chunks, within Verify's 5 cm tolerance per
        // vertex.
        Verify(bytes, chunks.Select(c => new TerrainMesher.Chunk(c.Positions, c.Indices)).ToArray(),
            painted.Length > 0);
        return bytes;
    }

    /// <summary>
    /// The slope of the new ground, tilting each normal map texel with it.
    /// </summary>
    private static RgbaImage TiltNormals(RgbaImage image, TerrainSculptor sculptor, Vector2 centre, float span)
    {
        // Works on a copy, so the decoded image passed in is left as it was.
        var pixels = (byte[])image.Pixels.Clone();
        // The world width of one texel, the step used for the slopes.
        float pixel = span / image.Width;
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
            {
                // Same texel-to-world mapping as the paint mask: centred on the piece, with Y
                // rising toward row 0.
                var at = centre + new Vector2(
                    (x + 0.5f) / image.Width * span - span / 2,
                    span / 2 - (y + 0.5f) / image.Height * span);
                // The slope of the new ground, one texel either side.
                float dx = (sculptor.DeltaAt(at + new Vector2(pixel, 0))
                    - sculptor.DeltaAt(at - new Vector2(pixel, 0))) / (2 * pixel);
                float dy = (sculptor.DeltaAt(at + new Vector2(0, pixel))
                    - sculptor.DeltaAt(at - new Vector2(0, pixel))) / (2 * pixel);
                // Texels on unchanged ground keep their bytes exactly.
                if (dx == 0 && dy == 0) continue;
                int i = (y * image.Width + x) * 4;
                // Bytes map to -1..1 and z is rebuilt, then the normal becomes a slope, gets the
                // change added, and turns back into a normal. A flat texel (128,128) with dx 0.1
                // comes out with red about 115.
                float nx = pixels[i] / 127.5f - 1, ny = pixels[i + 1] / 127.5f - 1;
                float nz = MathF.Sqrt(Math.Max(0.0001f, 1 - nx * nx - ny * ny));
                var normal = Vector3.Normalize(new Vector3(-(-nx / nz + dx), -(-ny / nz + dy), 1));
                pixels[i] = (byte)Math.Clamp(MathF.Round((normal.X * .5f + .5f) * 255), 0, 255);
                pixels[i + 1] = (byte)Math.Clamp(MathF.Round((normal.Y * .5f + .5f) * 255), 0, 255);
                pixels[i + 2] = (byte)Math.Clamp(MathF.Round((normal.Z * .5f + .5f) * 255), 0, 255);
            }
        // Alpha is never touched, so it carries over from the source image.
        return new RgbaImage(image.Width, image.Height, pixels);
    }

    /// <summary>
    /// A cell's bake, rebuilt from the game's. Only the heightmap, the collision and the paint
    /// masks change; nothing else in the cell does.
    /// </summary>
    public static byte[] CellMesh(GameArchiveIndex index, TerrainSculptor sculptor,
        TerrainBase @base, TerrainCellEdit edit)
    {
        // A cell without a game file throws FileNotFoundException naming its mesh path, ending
        // BuildAsync.
        var cell = @base.Cell;
        using var file = index.ReadTerrainCell(cell) ?? throw new FileNotFoundException(cell.MeshPath);
        var mesh = (CMesh)file.RootChunk;

        // Meshes the sculpted cell from its base and edit; the chunks returned are written as they
        // are and are also what Verify checks against.
        var meshed = TerrainMesher.Build(@base, edit, false);
        // A cell with no geometry left still needs a chunk: a tiny triangle far below the
        // ground stands in.
        if (meshed.Count == 0)
            meshed = [new TerrainMesher.Chunk(
                [new Vector3(0, 0, -5000), new Vector3(0.01f, 0, -5000), new Vector3(0, .01f, -5000)],
                [0, 1, 2])];
        TerrainCellMesh.Write(mesh, meshed.Select(c => new TerrainCellMesh.ChunkGeometry(
            c.Positions, c.Indices)).ToArray());

        var textures = file.EmbeddedFiles.Select(e => e.Content).OfType<CBitmapTexture>().ToArray();
        // The bump map is rebuilt only for height edits; holes or paint alone leave it alone.
        if (edit.Height is not null && textures.FirstOrDefault(t =>
            (Enums.ETextureCompression)t.Setup.Compression == Enums.ETextureCompression.TCM_Normalmap) is { } normals)
        {
            // At least one texel per metre of the cell's UV span, in whole 4x4 blocks.
            int size = Math.Max((int)normals.Width, RoundUp4(@base.UvSpan));
            Replace(normals, XbmWriter.Build(NormalMap(sculptor, @base, size),
                TextureKind.Normal, BCnEncoder.Encoder.CompressionQuality.Balanced));
        }

        if (edit.Paint is not null
            && file.EmbeddedFiles.Select(e => e.Content).OfType<Multilayer_Mask>().FirstOrDefault() is { } multilayer
            && multilayer.RenderResourceBlob.RenderResourceBlobPC?.Chunk is rendRenderMultilayerMaskBlob blob)
        {
            // Paint is resolved over the base, and the whole mask is replaced by the result.
            var layers = edit.Paint.Resolve(@base);
            MultilayerMaskCodec.Encode(blob, new MaskLayers(layers.Width, layers.Height, layers.Layers), 14);
        }

        using var stream = new MemoryStream();
        using (var writer = new CR2WWriter(stream, Encoding.UTF8, leaveOpen: true)) writer.WriteFile(file);
        var bytes = stream.ToArray();
        // The mask is checked only when paint was written.
        Verify(bytes, meshed, edit.Paint is not null);
        return bytes;
    }

    /// <summary>
    /// Rounds up to a whole metre, then up to a multiple of 4: 130.3 gives 132, and 128 stays 128.
    /// </summary>
    private static int RoundUp4(float value) => ((int)MathF.Ceiling(value) + 3) / 4 * 4;

    /// <summary>
    /// Copies the built texture's fields onto the existing one, so it keeps its place among the
    /// file's embedded files. Fields not listed keep their old values.
    /// </summary>
    private static void Replace(CBitmapTexture target, CBitmapTexture built)
    {
        target.Width = built.Width;
        target.Height = built.Height;
        target.Depth = built.Depth;
        target.Setup = built.Setup;
        target.HistBiasMulCoef = built.HistBiasMulCoef;
        target.HistBiasAddCoef = built.HistBiasAddCoef;
        target.RenderTextureResource = built.RenderTextureResource;
    }

    /// <summary>
    /// The sculpted surface's normals over the cell's UV span as an RGBA8 map, from the height
    /// one metre either side of each texel.
    /// </summary>
    public static RgbaImage NormalMap(TerrainSculptor sculptor, TerrainBase @base, int size)
    {
        // Four bytes per texel, row by row, as RGBA8.
        var pixels = new byte[size * size * 4];
        var centre = @base.Cell.Centre;
        // Samples that find no ground fall back to a point clamped into the 128 m square around
        // the cell centre.
        float half = 64f;
        // Rows run in parallel; each row writes only its own slice of the array.
        Parallel.For(0, size, y =>
        {
            for (int x = 0; x < size; x++)
            {
                var world = centre + new Vector2(
                    ((x + 0.5f) / size - 0.5f) * @base.UvSpan,
                    (0.5f - (y + 0.5f) / size) * @base.UvSpan);
                // Height at the point, else at the clamped point, else 0, so an edge texel never
                // lacks a neighbour.
                float Sample(Vector2 at) => sculptor.HeightAt(at)
                    ?? sculptor.HeightAt(centre + Vector2.Clamp(at - centre,
                        new Vector2(-half), new Vector2(half))) ?? 0;
                // Samples one metre either side, so dividing by 2 gives rise per metre.
                float dx = (Sample(world + new Vector2(1, 0)) - Sample(world - new Vector2(1, 0)))
                    / 2f;
                float dy = (Sample(world + new Vector2(0, 1)) - Sample(world - new Vector2(0, 1)))
                    / 2f;
                // A slope of dx 1 gives (-0.707, 0, 0.707), stored as red 37, green 128, blue 218.
                var normal = Vector3.Normalize(new Vector3(-dx, -dy, 1));
                int i = (y * size + x) * 4;
                pixels[i] = (byte)Math.Clamp(MathF.Round((normal.X * .5f + .5f) * 255), 0, 255);
                pixels[i + 1] = (byte)Math.Clamp(MathF.Round((normal.Y * .5f + .5f) * 255), 0, 255);
                pixels[i + 2] = (byte)Math.Clamp(MathF.Round((normal.Z * .5f + .5f) * 255), 0, 255);
                // Alpha is always opaque.
                pixels[i + 3] = 255;
            }
        });
        return new RgbaImage(size, size, pixels);
    }

    /// <summary>
    /// Reads the written bytes back and throws InvalidDataException on any mismatch, so a bad file
    /// never reaches the export.
    /// </summary>
    private static void Verify(byte[] bytes, IReadOnlyList<TerrainMesher.Chunk> chunks, bool painted)
    {
        using var stream = new MemoryStream(bytes);
        using var reader = new CR2WReader(stream);
        // A file that fails to read, or whose root isn't a mesh, is rejected.
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError
            || file?.RootChunk is not CMesh root) throw new InvalidDataException(
                "A terrain cell mesh could not be read back.");
        using (file)
        {
            var meshed = TerrainCellMesh.Read(root);
            // The chunk count must match, including a single placeholder chunk.
            if (meshed.Chunks.Length != chunks.Count)
                throw new InvalidDataException("A terrain cell mesh lost chunks when written.");
            for (int c = 0; c < chunks.Count; c++)
            {
                // Vertex counts and indices must match exactly; positions may drift up to 5 cm
                // each.
                if (meshed.Chunks[c].Positions.Length != chunks[c].Positions.Length
                    || !meshed.Chunks[c].Indices.AsSpan().SequenceEqual(chunks[c].Indices))
                    throw new InvalidDataException("A terrain cell mesh's triangles changed when written.");
                for (int i = 0; i < chunks[c].Positions.Length; i++)
                    if (Vector3.Distance(meshed.Chunks[c].Positions[i], chunks[c].Positions[i]) > 0.05f)
                        throw new InvalidDataException("A terrain cell mesh's heights changed when written.");
            }

            // The decoded layers are discarded; this step only runs the decoder over the written
            // mask.
            if (painted && file.EmbeddedFiles.Select(e => e.Content).OfType<Multilayer_Mask>().FirstOrDefault()
                is { } multilayer && multilayer.RenderResourceBlob.RenderResourceBlobPC?.Chunk
                    is rendRenderMultilayerMaskBlob blob) MultilayerMaskCodec.Decode(blob);
        }
    }

    /// <summary>
    /// The base's collision height field with the sculpted ground carried through the same
    /// half-metre lattice the game's collision uses, and each sample's material set to whatever
    /// the paint says is on top of it there.
    /// </summary>
    public static (worldTerrainCollisionNode Node, PlacementTransform Placement, Bounds3 Bounds)
        CollisionNode(TerrainSculptor sculptor, TerrainBase @base, TerrainCellEdit edit, TerrainCollision collision)
    {
        // The lookup's field is cloned, so its heights and materials stay as the game had them.
        var field = collision.Field.Clone();
        int rows = field.Rows, cols = field.Columns;
        // Heights in metres per sample, gathered first so the new height scale can span their full
        // range.
        float[] world = new float[rows * cols];
        // Null when the edit has no paint; then materials change only where holes are cut.
        var resolved = edit.Paint?.Resolve(@base);
        // The base's own paint at the same size, so a sample's material changes only where the
        // paint changed what dominates there.
        var previous = resolved is null ? null : @base.Paint.Resample(resolved.Width, resolved.Height);
        // The cell centre anchors the paint pixels and the bounds.
        var cell0 = @base.Cell.Centre;
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                // The field's own storage order is used for every array.
                int i = field.Index(r, c);
                var sample = collision.SamplePosition(r, c);
                // Sample positions snap to half-metre lattice indices, so 10.26 m gives 20.52 and
                // then 21, matching the sculptor's lattice keys.
                long lx = (long)MathF.Round(sample.X / 0.5f),
                     ly = (long)MathF.Round(sample.Y / 0.5f);
                // The game's height in metres (actor Z plus raw value times scale), plus the
                // lattice change, or 0 where none is known.
                float z = collision.ActorPosition.Z + field.Heights[i] * collision.HeightScale
                    + (sculptor.LatticeDelta(lx, ly) ?? 0);
                world[i] = z;
                // Keeps the top bit of Material0 when the material below it changes.
                byte flags = (byte)(field.Material0[i] & 128);
                // Holes win over paint.
                if (sculptor.IsHole(sample + new Vector2(0.25f)))
                {
                    // A hole sample gets the hole material in both material bytes.
                    field.Material0[i] = (byte)(flags | PhysxHeightField.HoleMaterial);
                    field.Material1[i] = PhysxHeightField.HoleMaterial;
                }
                else if ((field.Material0[i] & PhysxHeightField.HoleMaterial) != PhysxHeightField.HoleMaterial
                    && resolved is not null && previous is not null)
                {
                    // Relative to the cell centre, at the middle of the sample's lattice square.
                    var p0 = resolved.PixelOf(sample + new Vector2(0.25f) - cell0);
                    // Rounds to the nearest pixel; samples outside the resolved mask keep their
                    // material.
                    int px = (int)MathF.Round(p0.X), py = (int)MathF.Round(p0.Y);
                    if (px >= 0 && py >= 0 && px < resolved.Width && py < resolved.Height)
                    {
                        // Material changes only where the dominant layer differs from the base's.
                        // Indices beyond the collision's material list are left as they were.
                        int now = resolved.Dominant(px, py), before = previous.Dominant(px, py);
                        if (now != before && now < collision.MaterialIndices.Length)
                        {
                            field.Material0[i] = (byte)(flags | now);
                            field.Material1[i] = (byte)now;
                        }
                    }
                }
            }

        // The surface mapping, field units to metres.
        float zMin = world.Min(), zMax = world.Max();
        // Maps the new range onto 0..32766 short steps. A range of 32.766 m gives 0.001 m per
        // step; a flat field is held to 0.00001 so the division stays finite.
        float heightScale = Math.Max((zMax - zMin) / 32766f, 0.00001f);
        for (int i = 0; i < world.Length; i++)
            field.Heights[i] = (short)Math.Clamp(MathF.Round((world[i] - zMin) / heightScale), 0, 32766);
        // A deep copy is edited, so the game's node object is left as it was.
        var node = (worldTerrainCollisionNode)((RedBaseClass)collision.Node).DeepCopy();
        node.HeightfieldGeometry = new SerializationDeferredDataBuffer(field.ToBytes());
        node.HeightScale = heightScale;
        // The actor sits at zMin, so raw height 0 means the lowest new ground.
        node.ActorTransform.Position.Z = zMin;
        // Vertical extents only grow, to half the height range plus a metre, so they always cover
        // the new range.
        float halfHeight = (zMax - zMin) / 2;
        if (halfHeight + 1 > node.Extents.Z)
            node.Extents = new WolvenKit.RED4.Types.Vector4 { X = node.Extents.X, Y = node.Extents.Y,
                Z = halfHeight + 1, W = node.Extents.W };
        // Placed at the game node's XY and the middle of the new heights.
        var placement = PlacementTransform.Identity with
        {
            Position = new Vector3(collision.NodePosition.X, collision.NodePosition.Y,
                (zMin + zMax) / 2),
        };
        // Bounds reach 66 m each way from the cell centre, with Z from the lowest to the highest
        // new sample.
        var bounds = new Bounds3(
            new Vector3(cell0.X - 64 - 2, cell0.Y - 64 - 2, zMin),
            new Vector3(cell0.X + 64 + 2, cell0.Y + 64 + 2, zMax));
        return (node, placement, bounds);
    }

    /// <summary>
    /// Every replaced foliage node in a project points at this one file.
    /// </summary>
    public static string FoliagePath(Guid project) => WorldResourceWriter.Namespace(project) + "\\terrain\\plants.cfoliage";

    /// <summary>
    /// File is null when no instance survives anywhere. Moved and Removed count instances, not
    /// nodes.
    /// </summary>
    public sealed record FoliageExport(CookedFile? File, IReadOnlyList<PreparedNode> Nodes,
        IReadOnlyList<ExtraNodeDeletion> Deletions, int Moved, int Removed);

    /// <summary>
    /// Where the game planted things around the edited cells, followed onto the sculpted
    /// ground. Instances whose ground moved are lifted or lowered with it, those whose ground
    /// is gone are removed, and every node with such an instance is replaced by a copy that
    /// points at the project's own foliage resource.
    /// </summary>
    public static async Task<FoliageExport> FoliageAsync(
        GameArchiveIndex index, Guid project, TerrainSculptor sculptor,
        IReadOnlyCollection<TerrainCell> cells, CancellationToken cancellation = default)
    {
        // With no cells there is nothing to search, and the export is empty.
        if (cells.Count == 0) return new FoliageExport(null, [], [], 0, 0);
        // The search box runs from the lowest cell minimum less 64 m to the highest cell minimum
        // plus a cell and 64 m, on both axes.
        var region = new Vector2(
            cells.Min(c => c.Minimum.X) - 64,
            cells.Min(c => c.Minimum.Y) - 64);
        var end = new Vector2(
            cells.Max(c => c.Minimum.X) + TerrainCell.Size + 64,
            cells.Max(c => c.Minimum.Y) + TerrainCell.Size + 64);
        var found = await index.FindFoliageAsync(region, end, cancellation);

        // The stances of every replaced node, each node's kept together, with their buckets.
        var stances = new List<FoliageStance>();
        // Bucket ranges, each starting from its own node's first stance, with their counts.
        var keys = new List<(int First, int Count)>();
        var nodes = new List<PreparedNode>();
        var deletions = new List<ExtraNodeDeletion>();
        int moved = 0, removed = 0;
        // Zero means no template chosen yet; the first replaced node's resource becomes the
        // template.
        ulong template = 0;
        string path = FoliagePath(project);

        // Ordinal sector order, then placement, fixes where each node's stances land in the shared
        // list and keeps node names stable.
        foreach (var foliage in found.OrderBy(f => f.SectorPath, StringComparer.Ordinal)
            .ThenBy(f => f.Placement))
        {
            cancellation.ThrowIfCancellationRequested();
            var placement = foliage.Transform;
            // Undoes the node's rotation when a world height change becomes a local offset.
            var inverse = Quaternion.Inverse(placement.Rotation);
            var followed = new FoliageStance[foliage.Stances.Length];
            var present = new bool[foliage.Stances.Length];
            int nodeMoved = 0, nodeRemoved = 0;
            for (int s = 0; s < followed.Length; s++)
            {
                var stance = foliage.Stances[s];
                // Instance position in the world: scale, rotate, then add the node's position.
                var world = placement.Position
                    + Vector3.Transform(stance.Position * placement.Scale, placement.Rotation);
                // Each instance starts as kept and unchanged; only a result for edited ground
                // changes that.
                followed[s] = stance;
                present[s] = true;
                // Only when the cell an instance actually stands in was sculpted differently.
                if (TerrainFollow.OnEditedGround(sculptor, world, below: TerrainFollow.FoliageBelow,
                    above: TerrainFollow.FoliageAbove) is not { } follow) continue;
                if (follow.Gone)
                {
                    // Gone instances are marked and counted, and left out or shrunk below.
                    present[s] = false;
                    nodeRemoved++;
                    continue;
                }

                // The height change in the node's own frame, undoing its rotation and scale.
                var drop = Vector3.Transform(new Vector3(0, 0, follow.Delta), inverse)
                    / Vector3.Max(Vector3.Abs(placement.Scale), new Vector3(0.0001f));
                // The scale is floored at 0.0001 before dividing. With no rotation and scale 2,
                // ground that rose 1 m lifts the stance 0.5 local units.
                followed[s] = stance with { Position = stance.Position + drop };
                nodeMoved++;
            }

            // Nodes with no moved or removed instance stay as the game has them.
            if (nodeMoved == 0 && nodeRemoved == 0) continue;
            // The game's node is deleted whether or not a replacement follows.
            deletions.Add(new ExtraNodeDeletion(foliage.SectorPath, foliage.ExpectedNodes,
                foliage.Placement, FoliageNodeType));
            moved += nodeMoved;
            removed += nodeRemoved;

            // Gone instances are dropped where the buckets cover the stances in order;
            // otherwise they stay in place, shrunk to nothing, and the buckets are kept.
            bool contiguous = foliage.Buckets.Length > 0 && foliage.Buckets[0].Index == 0
                && foliage.Buckets.Zip(foliage.Buckets.Skip(1))
                    .All(p => p.First.Index + p.First.Count == p.Second.Index)
                && foliage.Buckets[^1].Index + foliage.Buckets[^1].Count == followed.Length;
            // Bucket starts count from the node's first stance; a bucket left empty is dropped.
            int first = stances.Count, keyCount = keys.Count;
            // With buckets (0,3),(3,2) over 5 stances and stance 1 gone, the keys become
            // (0,2),(2,2).
            if (contiguous)
                foreach (var bucket in foliage.Buckets)
                {
                    int from = stances.Count - first;
                    for (int i = bucket.Index; i < bucket.Index + bucket.Count; i++)
                        if (present[i]) stances.Add(followed[i]);
                    if (stances.Count - first > from) keys.Add((from, stances.Count - first - from));
                }
            else
            {
                // Every stance stays at its index, with gone ones at scale 0.0001, so the game's
                // bucket ranges still fit and are copied as they are.
                for (int i = 0; i < followed.Length; i++)
                    stances.Add(present[i] ? followed[i] : followed[i] with { Scale = 0.0001f });
                keys.AddRange(foliage.Buckets);
            }

            int count = stances.Count - first;
            // A node that lost every instance gets no replacement, so it is only deleted.
            if (count == 0) continue;
            template = template == 0 ? foliage.Resource : template;

            // The node's own extents over its stances: what the game culls it against.
            var node = foliage.Node;
            // The replaced node points at the project's foliage file in place of the game's.
            node.FoliageResource = new CResourceAsyncReference<worldFoliageCompiledResource>(path);
            // StancesBegin and CketBegin are absolute offsets into the shared lists, while each
            // bucket's start counts from the node's first stance.
            node.PopulationSpanInfo = new worldFoliagePopulationSpanInfo
            {
                StancesBegin = (uint)first,
                StancesCount = (uint)count,
                CketBegin = (uint)keyCount,
                CketCount = (uint)(keys.Count - keyCount),
            };
            // Local stance positions, the frame FoliageLocalBounds uses.
            var stancePositions = stances.Skip(first).Take(count).Select(s => s.Position).ToArray();
            var low = stancePositions.Aggregate(Vector3.Min);
            var high = stancePositions.Aggregate(Vector3.Max);
            // Bounds are the union of the old box and the new stances, so they can only grow.
            node.FoliageLocalBounds = new WolvenKit.RED4.Types.Box
            {
                Min = new WolvenKit.RED4.Types.Vector4 { X = MathF.Min((float)node.FoliageLocalBounds.Min.X, low.X),
                    Y = MathF.Min((float)node.FoliageLocalBounds.Min.Y, low.Y),
                    Z = MathF.Min((float)node.FoliageLocalBounds.Min.Z, low.Z),
                    W = node.FoliageLocalBounds.Min.W },
                Max = new WolvenKit.RED4.Types.Vector4 { X = MathF.Max((float)node.FoliageLocalBounds.Max.X, high.X),
                    Y = MathF.Max((float)node.FoliageLocalBounds.Max.Y, high.Y),
                    Z = MathF.Max((float)node.FoliageLocalBounds.Max.Z, high.Z),
                    W = node.FoliageLocalBounds.Max.W },
            };
            // The footprint in the world: the instances' spread, a margin, and room above for
            // the plants' own height.
            var instanceWorld = stancePositions.Select(p => placement.Position
                + Vector3.Transform(p * placement.Scale, placement.Rotation)).ToArray();
            // Room above the instances: four times the mesh height plus 2 m.
            float instanceReach = (float)node.MeshHeight * 4 + 2;
            // World footprint: the instances' spread with 2 m to each side and 1 m below.
            var footprint = new Bounds3(
                instanceWorld.Aggregate(Vector3.Min) - new Vector3(2, 2, 1),
                instanceWorld.Aggregate(Vector3.Max) + new Vector3(2, 2, instanceReach));

            // Named from the FNV-1a 64-bit hash of the sector path as 16 hex digits plus the
            // placement, so each game node gets its own name.
            nodes.Add(new PreparedNode(
                $"terrain-plants-{WolvenKit.Common.FNV1A.FNV1A64HashAlgorithm.HashString(foliage.SectorPath):x16}-{foliage.Placement}",
                node, placement, null, footprint));
        }

        // Nothing replaced means no file and no nodes.
        if (deletions.Count == 0) return new FoliageExport(null, [], [], 0, 0);
        // Built only when stances remain, from the template resource FoliageTemplate returns.
        var file = stances.Count == 0 ? null : new CookedFile(path,
            FoliageResource(index, index.FoliageTemplate(template), stances, keys));
        return new FoliageExport(file, nodes, deletions, moved, removed);
    }

    /// <summary>
    /// The game's compiled foliage resource read from the template, with its population and
    /// buckets replaced.
    /// </summary>
    public static byte[] FoliageResource(
        GameArchiveIndex index, ulong template,
        IReadOnlyList<FoliageStance> stances, IReadOnlyList<(int First, int Count)> buckets)
    {
        // An unreadable template or a wrong root or buffer throws InvalidDataException, ending the
        // export.
        using var file = index.ReadFile(template)
            ?? throw new InvalidDataException("The game's foliage resource could not be read.");
        var root = file.RootChunk as worldFoliageCompiledResource
            ?? throw new InvalidDataException("Not a compiled foliage resource.");
        if (root.DataBuffer?.Buffer is not { Data: WolvenKit.RED4.Archive.Buffer.FoliageBuffer data })
            throw new InvalidDataException("Not a compiled foliage resource.");

        // Only populations and buckets are replaced; the rest of the template is kept as the game
        // wrote it.
        data.Populations.Clear();
        data.Buckets.Clear();
        foreach (var stance in stances)
            data.Populations.Add(new WolvenKit.RED4.Archive.Buffer.Foliage_Class1
            {
                Position = new WolvenKit.RED4.Types.Vector3 { X = stance.Position.X, Y = stance.Position.Y, Z = stance.Position.Z },
                Scale = stance.Scale,
                Rotation = new WolvenKit.RED4.Types.Vector4
                {
                    X = stance.Rotation.X, Y = stance.Rotation.Y, Z = stance.Rotation.Z, W = stance.Rotation.W,
                },
            });
        // Buckets are written in the order given, each with its stored start and count.
        foreach (var (first, count) in buckets)
            data.Buckets.Add(new WolvenKit.RED4.Archive.Buffer.Foliage_BucketClass
            {
                PopulationSubIndex = (uint)first, PopulationCount = (uint)count,
            });
        // The root's counts are set to the new lists' lengths.
        root.PopulationCount = (uint)stances.Count;
        root.BucketCount = (uint)buckets.Count;

        using var stream = new MemoryStream();
        using (var writer = new CR2WWriter(stream, Encoding.UTF8, leaveOpen: true))
            writer.WriteFile(file);
        var bytes = stream.ToArray();

        // Read back, so a resource that was written wrong fails here.
        using var stream2 = new MemoryStream(bytes);
        using var reader = new CR2WReader(stream2);
        // The read-back must give a compiled foliage resource with the same population and bucket
        // counts.
        if (reader.ReadFile(out var written, true) != EFileReadErrorCodes.NoError
            || written?.RootChunk is not worldFoliageCompiledResource
            {
                DataBuffer.Buffer.Data: WolvenKit.RED4.Archive.Buffer.FoliageBuffer back,
            } || back.Populations.Count != stances.Count || back.Buckets.Count != buckets.Count)
            throw new InvalidDataException("The plants' foliage resource could not be read back.");
        // Each instance's height must come back within a centimetre.
        using (written)
            for (int i = 0; i < stances.Count; i++)
                if (MathF.Abs((float)back.Populations[i].Position.Z - stances[i].Position.Z) > 0.01f)
                    throw new InvalidDataException("The plants' heights changed when written.");
        return bytes;
    }
}
