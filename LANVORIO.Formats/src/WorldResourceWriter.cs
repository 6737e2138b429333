/*
 * Turns authored objects, roads, elements, collisions and prepared nodes into game resources and
 * packs them. Build appends one node and one node data entry per input through its local Add,
 * which also records where each authored id landed and grows the box the sector must stream in. It
 * then wraps everything in one sector, a streaming block naming that sector, and any element
 * templates. Pack writes those resources and extra cooked files into a raw folder under their
 * depot paths, packs that folder into one archive with WolvenKit's ModTools, and reports a hash
 * per file.
 */
using System.Security.Cryptography;
using LANVORIO.Core;
using LANVORIO.Formats.CustomMeshes;
using WolvenKit.Common.FNV1A;
using WolvenKit.Common.Services;
using WolvenKit.Core.Interfaces;
using WolvenKit.Core.Services;
using WolvenKit.Modkit.RED4;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.CR2W;
using WolvenKit.RED4.Types;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Formats;

/// <summary>
/// Writes the authored world as game resources: one streaming sector holding a node for every authored object,
/// road, element, collision and prepared node, the streaming block that lists it, and the templates the
/// elements need; then packs them with any cooked files into one .archive.
/// </summary>
public static class WorldResourceWriter
{
    /// <summary>Nodes stream in no nearer than this, so small pieces do not pop in at the viewer's feet.</summary>
    private const float MinimumStreaming = 50f;

    /// <summary>The depot folder every generated resource of a project lives under.</summary>
    public static string Namespace(Guid project) => $@"lanvorio\projects\{project:N}";

    /// <summary>The node reference an authored node is known by: the project's namespace, its name and its id.</summary>
    public static string NodeReferencePath(Guid project, string id, string name) =>
        $"$/lanvorio/{project:N}/{Slug(name)}_{Slug(id)}";

    /// <summary>How far a node's bounds reach from its position: the distance to the farthest corner. A node
    /// must stream in at least this far away or its far side pops in.</summary>
    public static float StreamingRange(Bounds3 bounds, Vector3 position) =>
        Corners(bounds).Aggregate(0f, (range, point) => MathF.Max(range, Vector3.Distance(point, position)));

    /// <summary>The eight corners of a box.</summary>
    public static IEnumerable<Vector3> Corners(Bounds3 bounds) => Enumerable.Range(0, 8).Select(corner => new Vector3(
        (corner & 1) == 0 ? bounds.Min.X : bounds.Max.X, (corner & 2) == 0 ? bounds.Min.Y : bounds.Max.Y, (corner & 4) == 0 ? bounds.Min.Z : bounds.Max.Z));

    public static GeneratedWorld Build(
        Guid project,
        IReadOnlyCollection<AuthoredPlacement> objects,
        IReadOnlyDictionary<ulong, ExportMeshInfo> meshes,
        IReadOnlyCollection<AuthoredRoadSegment>? roads = null,
        IReadOnlyCollection<(AuthoredElement Element, worldNode Node, entEntityTemplate Template)>? elements = null,
        IReadOnlyCollection<AuthoredCollision>? collisions = null,
        IReadOnlyDictionary<string, worldNode>? objectTemplates = null,
        IReadOnlyCollection<PreparedNode>? prepared = null,
        IReadOnlyCollection<GeneratedResource>? extraResources = null)
    {
        // Every generated path sits under the project's namespace, so different projects never
        // share a sector path.
        string root = Namespace(project);
        string sectorPath = root + @"\world\authored.streamingsector";
        string blockPath = root + @"\world\authored.streamingblock";
        var nodes = new CArray<CHandle<worldNode>>();
        var data = new worldNodeDataBuffer();
        var locations = new List<AuthoredResourceLocation>();
        var resources = new List<GeneratedResource>();
        // The corners start inverted so the first Add sets both of them. They are used only when
        // at least one node was added.
        Vector3 low = new(float.MaxValue), high = new(float.MinValue);

        void Add(string id, worldNode node, PlacementTransform at, float streaming)
        {
            // The authored id's FNV-1a 64 hash goes into both UkHash1 and the location record, and
            // SectorReader.Convert reads it back as the placement id.
            ulong placementId = FNV1A64HashAlgorithm.HashString(id);
            nodes.Add(new CHandle<worldNode>(node));
            // The node and its node data are appended together, so for every entry written here
            // the data index equals the node index. NodeIndex is narrowed to 16 bits.
            data.Add(new worldNodeData
            {
                NodeIndex = (ushort)(nodes.Count - 1),
                Position = new WolvenKit.RED4.Types.Vector4 { X = at.Position.X, Y = at.Position.Y, Z = at.Position.Z, W = 1 },
                Orientation = new WolvenKit.RED4.Types.Quaternion { I = at.Rotation.X, J = at.Rotation.Y, K = at.Rotation.Z, R = at.Rotation.W },
                Scale = new WolvenKit.RED4.Types.Vector3 { X = at.Scale.X, Y = at.Scale.Y, Z = at.Scale.Z },
                MaxStreamingDistance = streaming,
                UkHash1 = placementId,
            });
            locations.Add(new AuthoredResourceLocation(id, sectorPath, data.Count - 1, placementId));
            // The sector must load while the viewer is within reach of any node.
            low = Vector3.Min(low, at.Position - new Vector3(streaming));
            // Example: a node at (100, 0, 0) streaming at 50 widens the box to at least (50, -50,
            // -50)..(150, 50, 50).
            high = Vector3.Max(high, at.Position + new Vector3(streaming));
        }

        foreach (var o in objects)
        {
            // Without mesh bounds the object counts as a point at its position, so its reach is 0
            // and its streaming distance falls to MinimumStreaming.
            var bounds = meshes.TryGetValue(o.Mesh.Hash, out var info) ? Transformed(info.ViewBounds, o.Transform) : new Bounds3(o.Transform.Position, o.Transform.Position);
            // An explicit distance wins; otherwise the reach is multiplied by ten and clamped.
            // Example: a box of -1..1 around its position reaches √3 ≈ 1.73, times ten is 17.3,
            // which is raised to 50.
            float streaming = o.StreamingDistance ?? Math.Clamp(StreamingRange(bounds, o.Transform.Position) * 10f, MinimumStreaming, AuthoredPlacement.MaxStreamingDistance);
            worldNode node;
            if (objectTemplates?.GetValueOrDefault(o.Id) is { } template)
            {
                // The template is deep-copied, so setting the debug name below leaves the shared
                // template unchanged.
                node = (worldNode)template.DeepCopy();
            }
            else
            {
                // An occluder type name that does not parse as visWorldOccluderType falls back to
                // the enum's default.
                node = new worldMeshNode
                {
                    Mesh = new CResourceAsyncReference<CMesh>(o.Mesh.Path),
                    MeshAppearance = o.Mesh.Appearance,
                    CastShadows = true,
                    OccluderType = Enum.TryParse<Enums.visWorldOccluderType>(o.Occluder?.Type, out var occluder) ? occluder : default,
                    OccluderAutohideDistanceScale = (byte)(o.Occluder?.AutohideScale ?? 0),
                };
            }
            node.DebugName = o.Name;
            Add(o.Id, node, o.Transform, streaming);
        }

        foreach (var road in roads ?? [])
        {
            // Frames become the deformation matrices in order. IsBendedRoad is set for roads and
            // cleared for cables.
            var node = new worldBendedMeshNode
            {
                Mesh = new CResourceAsyncReference<CMesh>(road.Mesh.Path),
                DeformationData = [.. road.Frames.Select(Matrix)],
                DeformedBox = Box(road.DeformedBox),
                IsBendedRoad = !road.Cable,
                DebugName = road.Name,
            };
            // The reach is measured from the zero point to the deformed box and clamped directly,
            // without the tenfold factor used for objects.
            float streaming = road.StreamingDistance ?? Math.Clamp(StreamingRange(road.DeformedBox, Vector3.Zero) , MinimumStreaming, AuthoredPlacement.MaxStreamingDistance);
            // Roads are placed at their origin with no rotation or scale, since their shape lies
            // in the deformation data.
            Add(road.Id, node, new PlacementTransform(road.Origin, Quaternion.Identity, Vector3.One), streaming);
        }

        foreach (var (element, node, template) in elements ?? [])
        {
            node.DebugName = element.Name;
            // Elements and collisions stream at a fixed 100, twice MinimumStreaming.
            Add(element.Id, node, element.Transform, MinimumStreaming * 2);
            // An entity's template travels with it when the element made its own.
            if (template is not null && node is worldEntityNode entity && entity.EntityTemplate.DepotPath.GetResolvedText() is { Length: > 0 } path)
                resources.Add(new GeneratedResource(path, new CR2WFile { RootChunk = template }));
        }

        foreach (var collision in collisions ?? [])
        {
            // Positions are fixed point. Example: x = 1.5 becomes Bits 196608, which is 1.5 ×
            // 131072.
            var actor = new CollisionActor
            {
                Position = new WorldPosition { X = Fixed(collision.Transform.Position.X), Y = Fixed(collision.Transform.Position.Y), Z = Fixed(collision.Transform.Position.Z) },
                Orientation = new WolvenKit.RED4.Types.Quaternion { I = collision.Transform.Rotation.X, J = collision.Transform.Rotation.Y, K = collision.Transform.Rotation.Z, R = collision.Transform.Rotation.W },
                Shapes = [.. collision.Shapes.Select(Shape)],
            };
            var node = new worldCollisionNode { DebugName = collision.Name };
            // Each authored collision becomes its own node, holding one actor that carries all its
            // shapes.
            node.CompiledData.Buffer.Data = new CollisionBuffer { Actors = [actor] };
            Add(collision.Id, node, collision.Transform, MinimumStreaming * 2);
        }

        // Prepared nodes bring their own bounds and use the same tenfold streaming rule as
        // objects.
        foreach (var node in prepared ?? [])
            Add(node.Id, node.Node, node.Transform, Math.Clamp(StreamingRange(node.Bounds, node.Transform.Position) * 10f, MinimumStreaming, AuthoredPlacement.MaxStreamingDistance));

        // Level 1 matches the level written into the block's descriptor below.
        var sector = new worldStreamingSector { Nodes = nodes, Level = 1 };
        sector.NodeData.Buffer.Data = data;
        // The sector goes first and the block second, ahead of the element templates. An empty
        // world still writes its empty sector, but no block, and its GeneratedWorld names no block
        // path.
        resources.Insert(0, new GeneratedResource(sectorPath, new CR2WFile { RootChunk = sector }));
        if (nodes.Count > 0)
        {
            var block = new worldStreamingBlock();
            block.Descriptors.Add(new worldStreamingSectorDescriptor
            {
                Data = new CResourceAsyncReference<worldStreamingSector>(sectorPath),
                StreamingBox = Box(new Bounds3(low, high)),
                Level = 1,
                Category = Enums.worldStreamingSectorCategory.Exterior,
            });
            resources.Insert(1, new GeneratedResource(blockPath, new CR2WFile { RootChunk = block }));
        }
        // Extra resources come last, so in Pack one that repeats an earlier depot path replaces
        // the earlier file.
        resources.AddRange(extraResources ?? []);
        return new GeneratedWorld(nodes.Count > 0 ? blockPath : "", [.. resources], [.. locations]);
    }

    /// <summary>
    /// Writes the world's resources and the cooked files into <paramref name="rawDirectory"/> (emptied first)
    /// under their depot paths and packs that folder into <paramref name="archivePath"/>, compressed with the
    /// game's own Oodle library. A depot path given twice keeps its last file, with a diagnostic.
    /// </summary>
    public static PackedWorld Pack(string gameDirectory, GeneratedWorld world, string rawDirectory, string archivePath,
        CancellationToken cancellation = default, IReadOnlyCollection<CookedFile>? files = null)
    {
        // The Oodle library is loaded from the game folder before anything is written.
        OodleBootstrap.LoadFromGame(gameDirectory);
        // The raw folder is emptied first, so files left from an earlier pack are not packed
        // again.
        if (Directory.Exists(rawDirectory)) Directory.Delete(rawDirectory, true);
        Directory.CreateDirectory(rawDirectory);
        var written = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var diagnostics = new List<string>();
        void Write(string path, byte[] bytes)
        {
            cancellation.ThrowIfCancellationRequested();
            string depot = path.Replace('/', '\\');
            // Depot paths compare case-insensitively. A repeat overwrites both the recorded bytes
            // and the file on disk, and adds a diagnostic.
            if (written.ContainsKey(depot)) diagnostics.Add("Written twice, the last one kept: " + depot);
            written[depot] = bytes;
            // Depot separators become the host's directory separator to lay out the raw folder.
            string target = Path.Combine(rawDirectory, depot.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, bytes);
        }
        // World resources are written before cooked files, so a cooked file with the same path
        // wins.
        foreach (var resource in world.Resources) Write(resource.Path, Bytes(resource.File));
        foreach (var file in files ?? []) Write(file.Path, file.Bytes);

        string output = Path.GetDirectoryName(Path.GetFullPath(archivePath))!;
        Directory.CreateDirectory(output);
        string name = Path.GetFileNameWithoutExtension(archivePath);
        // The packer is built directly from its services, and PackLog keeps only the errors.
        var hash = new HashService(compute: false);
        var hook = new HookService();
        var logger = new PackLog();
        var tools = new ModTools(logger, null, hash, new Red4ParserService(hash, logger, hook), null, hook);
        using (var archive = tools.Pack(new DirectoryInfo(rawDirectory), new DirectoryInfo(output), name))
        {
            // A null archive means packing failed, and the collected errors form the exception
            // message.
            if (archive is null) throw new IOException("The archive could not be packed: " + string.Join("; ", logger.Errors));
            string packed = archive.ArchiveAbsolutePath;
            // The packer chooses the archive's path itself. When that path differs from the
            // requested one, the handle is released and the file is moved over any existing file.
            if (!string.Equals(Path.GetFullPath(packed), Path.GetFullPath(archivePath), StringComparison.OrdinalIgnoreCase))
            {
                archive.ReleaseFileHandle();
                File.Move(packed, archivePath, true);
            }
        }
        // Errors the packer logged during a successful pack still reach the diagnostics.
        diagnostics.AddRange(logger.Errors);
        // The manifest is sorted by depot path. Each file gets its FNV-1a 64 path hash, its
        // SHA-256 in hex and its byte length.
        var resources = written.OrderBy(w => w.Key, StringComparer.OrdinalIgnoreCase)
            .Select(w => new PackedResource(w.Key, FNV1A64HashAlgorithm.HashString(w.Key),
                Convert.ToHexString(SHA256.HashData(w.Value)), w.Value.Length))
            .ToArray();
        return new PackedWorld(resources, world.Objects, [.. diagnostics]);
    }

    private static byte[] Bytes(CR2WFile file)
    {
        using var stream = new MemoryStream();
        // The writer is disposed in its own scope before ToArray reads the stream.
        using (var writer = new CR2WWriter(stream, System.Text.Encoding.UTF8, true)) writer.WriteFile(file);
        return stream.ToArray();
    }

    private static string Slug(string text)
    {
        // Example: "Big Tree #2" becomes "big_tree__2". Leading and trailing underscores are
        // trimmed, and an empty result becomes "node".
        var chars = text.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray();
        string slug = new string(chars).Trim('_');
        return slug.Length == 0 ? "node" : slug;
    }

    /// <summary>A view-space box moved, turned and scaled by a placement, as the box around the result.</summary>
    private static Bounds3 Transformed(Bounds3 bounds, PlacementTransform at)
    {
        // Each corner is scaled, then rotated, then moved, and the result is the box around the
        // eight points, which grows under rotation.
        var placed = Corners(bounds).Select(point => Vector3.Transform(point * at.Scale, at.Rotation) + at.Position).ToArray();
        return new Bounds3(placed.Aggregate(Vector3.Min), placed.Aggregate(Vector3.Max));
    }

    private static Box Box(Bounds3 bounds) => new()
    {
        Min = new WolvenKit.RED4.Types.Vector4 { X = bounds.Min.X, Y = bounds.Min.Y, Z = bounds.Min.Z, W = 1 },
        Max = new WolvenKit.RED4.Types.Vector4 { X = bounds.Max.X, Y = bounds.Max.Y, Z = bounds.Max.Z, W = 1 },
    };

    /// <summary>
    /// Row n of the matrix (Mn1..Mn4) becomes the n-th vector, X through W.
    /// </summary>
    private static CMatrix Matrix(System.Numerics.Matrix4x4 m) => new()
    {
        X = new WolvenKit.RED4.Types.Vector4 { X = m.M11, Y = m.M12, Z = m.M13, W = m.M14 },
        Y = new WolvenKit.RED4.Types.Vector4 { X = m.M21, Y = m.M22, Z = m.M23, W = m.M24 },
        Z = new WolvenKit.RED4.Types.Vector4 { X = m.M31, Y = m.M32, Z = m.M33, W = m.M34 },
        W = new WolvenKit.RED4.Types.Vector4 { X = m.M41, Y = m.M42, Z = m.M43, W = m.M44 },
    };

    /// <summary>World coordinates as fixed point with 17 fractional bits.</summary>
    private static FixedPoint Fixed(float value) => new() { Bits = (int)MathF.Round(value * 131072f) };

    /// <summary>
    /// Convex and triangle meshes both become CST_Mesh, so SectorReader reads both back as triangle
    /// meshes. Radius is size X and height is twice size Z, the reverse of SectorReader's capsule
    /// sizing.
    /// </summary>
    private static CollisionBufferShape Shape(CollisionShape shape) => new()
    {
        ShapeType = shape.Kind switch
        {
            CollisionShapeKind.Sphere => ECollisionShapeType.CST_Sphere,
            CollisionShapeKind.Capsule => ECollisionShapeType.CST_Capsule,
            CollisionShapeKind.ConvexMesh or CollisionShapeKind.TriangleMesh => ECollisionShapeType.CST_Mesh,
            _ => ECollisionShapeType.CST_Box,
        },
        Position = shape.Position,
        Orientation = new WolvenKit.RED4.Types.Quaternion { I = shape.Rotation.X, J = shape.Rotation.Y, K = shape.Rotation.Z, R = shape.Rotation.W },
        Size = shape.Size,
        Radius = shape.Size.X,
        Height = shape.Size.Z * 2,
        Preset = shape.Preset,
        Materials = [shape.Material],
    };

    /// <summary>Collects what the packer reports as failed; other messages are not kept.</summary>
    private sealed class PackLog : ILoggerService
    {
        /// <summary>
        /// Warnings are dropped, and exceptions are kept only by their message.
        /// </summary>
        public List<string> Errors { get; } = new();
        public void Warning(string message) { }
        public void Error(string message) => Errors.Add(message);
        public void Error(Exception exception) => Errors.Add(exception.Message);
    }
}
