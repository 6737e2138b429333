/*
 * Converts a parsed streaming sector into a SectorSnapshot for the editor. Convert walks the node
 * data buffer in order, finds each entry's node by index and branches on the node's class.
 * Mesh-like nodes become placements whose MeshReference is found through the find callback, and
 * foliage expands into one placement per stance. Lights, sounds and effects become editable
 * elements with debug markers, while collision nodes yield actor records rather than placements.
 * Each entry is tagged with the variant range its index falls in, taken from RangeStarts, and
 * unknown node classes are counted and reported once per class at the end.
 */
using System.Collections.Immutable;
using LANVORIO.Core;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace LANVORIO.Formats;

/// <summary>
/// Turns a streaming sector into the editor's <see cref="SectorSnapshot"/>: one placement per node data
/// entry (per instance for foliage), its collision actors, and the node ranges the sector's variants
/// switch.
/// </summary>
public static class SectorReader
{
    /// <summary>
    /// Marker colours for node kinds that draw no mesh, as RGBA in 0..1, shared by every sector
    /// read.
    /// </summary>
    private static readonly Vector4 SoundColor = new(0.3f, 0.7f, 1f, 1f);
    private static readonly Vector4 EffectColor = new(1f, 0.4f, 0.9f, 1f);
    private static readonly Vector4 AreaColor = new(0.4f, 1f, 0.5f, 1f);
    private static readonly Vector4 MarkerColor = new(0.8f, 0.8f, 0.8f, 1f);

    /// <summary>
    /// Sectors carry classes the reader may not know; an unknown one is skipped (read as empty) so
    /// the rest of the sector still loads.
    /// </summary>
    public static bool TolerateSectorParsingError(ParsingErrorEventArgs args) => true;

    /// <param name="find">Resolves a depot path hash to the archive entry.</param>
    /// <param name="maximumPlacements">Placements past this count are left out, with a diagnostic.</param>
    /// <param name="foliage">The stances of a foliage population, by its hash.</param>
    /// <param name="bendedTemplate">A mesh standing in for a bended mesh the archives do not hold, by file name.</param>
    /// <param name="resolveEntity">An entity template's look, by template hash and appearance.</param>
    public static SectorSnapshot Convert(
        worldStreamingSector sector,
        ResourceIdentity identity,
        Func<ulong, ArchiveResource?> find,
        CancellationToken cancellation,
        int maximumPlacements,
        Func<ulong, FoliageStance[]?> foliage,
        Func<string, ArchiveResource?> bendedTemplate,
        Func<ulong, string, EntityVisual?> resolveEntity)
    {
        // The builders collect the snapshot's parts as the loop runs. Unsupported counts node
        // classes by name, sorted ordinally, so the closing diagnostics come out in a stable
        // order.
        var placements = ImmutableArray.CreateBuilder<SourcePlacement>();
        var actors = ImmutableArray.CreateBuilder<CollisionActorRecord>();
        var diagnostics = ImmutableArray.CreateBuilder<string>();
        var unsupported = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // The buffer is null when the sector's node data is not a worldNodeDataBuffer; count then
        // falls to 0, and the snapshot is empty apart from one diagnostic.
        var nodeData = sector.NodeData.Buffer.Data as worldNodeDataBuffer;
        if (nodeData is null)
            diagnostics.Add("The sector carries no node data.");
        int count = nodeData?.Count ?? 0;
        var starts = RangeStarts(sector, count);
        // The local Add sets this once maximumPlacements is reached, and it stops both the outer
        // loop and the foliage instance loop.
        bool full = false;

        for (int i = 0; i < count && !full; i++)
        {
            // Checked once per node data entry, so a cancelled read throws
            // OperationCanceledException instead of returning a partial snapshot.
            cancellation.ThrowIfCancellationRequested();
            worldNodeData data = nodeData![i];
            // The index is read as unsigned 16 bits, so it is never negative. An entry naming an
            // index past the node list, or a null handle, is skipped with a diagnostic.
            int nodeIndex = (ushort)data.NodeIndex;
            if (nodeIndex >= sector.Nodes.Count || sector.Nodes[nodeIndex]?.Chunk is not { } node)
            {
                diagnostics.Add($"Node data {i} names missing node {nodeIndex}.");
                continue;
            }
            // The runtime class name serves as the placement's type label and as the key for the
            // unsupported counts.
            string type = node.GetType().Name;
            var transform = Transform(data);
            // Example: with range starts [0, 5, 12], entry 7 lies in range 1 and entry 12 in range
            // 2.
            int range = RangeOf(starts, i);
            // This is the same field WorldResourceWriter.Build fills with the FNV-1a 64 hash of an
            // authored id, and it goes into the placement's anchor.
            ulong id = data.UkHash1;
            string debugName = node.DebugName?.ToString() ?? "";

            // Builds a placement anchored to this entry. The name falls back from an explicit
            // name, to the node's debug name, to the mesh file stem, and finally to the node class
            // name. Nodes that are not expanded per instance keep instance -1 of 1.
            SourcePlacement Place(MeshReference? mesh, PlacementTransform at, PlacementSupport support,
                int instance = -1, int instances = 1, string? name = null, string? diagnostic = null) =>
                new(new SourceAnchor(identity, nodeIndex, i, instance, id, type, count, instances),
                    name ?? (debugName.Length > 0 ? debugName : mesh is null ? type : Stem(mesh.Path)),
                    mesh, at, support, diagnostic)
                {
                    RangeIndex = range,
                    QuestPrefabRef = data.QuestPrefabRefHash,
                    MaxStreamingDistance = data.MaxStreamingDistance,
                };

            void Add(SourcePlacement placement)
            {
                // The cap is checked before adding, so exactly maximumPlacements placements are
                // kept. The first overflow adds one diagnostic and sets full, which ends both
                // loops, so the message is written only once. Collision actors are not counted.
                if (placements.Count >= maximumPlacements)
                {
                    diagnostics.Add($"Placements past {maximumPlacements} are left out.");
                    full = true;
                    return;
                }
                placements.Add(placement);
            }

            // The first matching type pattern wins, so a node class that derives from another must
            // stay above its base in this switch.
            switch (node)
            {
                // Foliage expands into one placement per stance in its population slice, stances
                // begin..begin+length-1 of the array the foliage callback returns, each composed
                // into the node's frame.
                case worldFoliageNode foliageNode:
                {
                    var mesh = Mesh(foliageNode.Mesh.DepotPath, find);
                    var stances = foliage(foliageNode.FoliageResource.DepotPath.GetRedHash());
                    var span = foliageNode.PopulationSpanInfo;
                    // Both fields pass through uint before int, so a value above int.MaxValue
                    // turns negative and is rejected by the check below.
                    int begin = (int)(uint)span.StancesBegin, length = (int)(uint)span.StancesCount;
                    // A missing mesh or population, or a slice reaching past the stance array,
                    // drops the whole node with one diagnostic rather than placing part of it.
                    if (mesh is null || stances is null || begin < 0 || begin + length > stances.Length)
                    {
                        diagnostics.Add($"Foliage node {nodeIndex}: population or mesh not found.");
                        break;
                    }
                    for (int s = 0; s < length && !full; s++)
                        Add(Place(mesh, Compose(transform, stances[begin + s]), PlacementSupport.InstancedMesh, s, length));
                    break;
                }
                case worldBendedMeshNode bended:
                {
                    var mesh = Mesh(bended.Mesh.DepotPath, find);
                    string? note = null;
                    // This is only tried when the path resolves to text, since a hash-only path
                    // has no file name to look up.
                    if (mesh is null && bended.Mesh.DepotPath.GetResolvedText() is { Length: > 0 } path
                        && bendedTemplate(Stem(path) + ".mesh") is { } stand)
                    {
                        mesh = new MeshReference(stand.Hash, stand.Path);
                        note = "Bended mesh shown through " + Stem(stand.Path);
                    }
                    Add(Place(mesh, transform, mesh is null ? PlacementSupport.Unsupported : PlacementSupport.StaticMesh, diagnostic: note));
                    break;
                }
                case worldInstancedMeshNode instanced:
                    // Only one placement is made for the entry, as instance 0 of 1.
                    Add(Place(Mesh(instanced.Mesh.DepotPath, find), transform, PlacementSupport.InstancedMesh, 0, 1));
                    break;
                case worldMeshNode meshNode:
                {
                    var mesh = Mesh(meshNode.Mesh.DepotPath, find);
                    // The occluder is kept only when its enum name appears in MeshOccluder.Types,
                    // and the autohide scale is narrowed to a byte.
                    string occluder = meshNode.OccluderType.ToString();
                    var placement = Place(mesh, transform, mesh is null ? PlacementSupport.Unsupported : PlacementSupport.StaticMesh,
                        diagnostic: mesh is null ? "Mesh not in the archives: " + meshNode.Mesh.DepotPath : null);
                    if (MeshOccluder.Types.Contains(occluder))
                        placement = placement with { Occluder = new MeshOccluder(occluder, (byte)meshNode.OccluderAutohideDistanceScale) };
                    Add(placement);
                    break;
                }
                case worldStaticOccluderMeshNode occluderNode:
                    // Static occluder meshes are placed as ordinary static meshes flagged
                    // OccluderNode, with StaticMesh support even when the mesh is not found.
                    Add(Place(Mesh(occluderNode.Mesh.DepotPath, find), transform, PlacementSupport.StaticMesh) with { OccluderNode = true });
                    break;
                case worldEntityNode entity:
                {
                    // A zero hash means no template, so resolveEntity is not called. The shown
                    // path falls back from resolved text, to the archive entry's path, to the hash
                    // as 16 hex digits.
                    ulong template = entity.EntityTemplate.DepotPath.GetRedHash();
                    string templatePath = entity.EntityTemplate.DepotPath.GetResolvedText() ?? find(template)?.Path ?? template.ToString("x16");
                    string appearance = entity.AppearanceName.ToString() ?? "default";
                    var visual = template == 0 ? null : resolveEntity(template, appearance);
                    var placement = Place(null, transform, PlacementSupport.EditableEntity,
                        name: debugName.Length > 0 ? debugName : Stem(templatePath),
                        diagnostic: visual is null ? "Entity template could not be resolved: " + templatePath : null);
                    // A resolved look's appearance wins over the node's appearance name. When the
                    // look carries door data, it is merged with this node's instance data.
                    var info = new EntityInfo(templatePath, visual?.Appearance ?? appearance);
                    if (visual is not null)
                    {
                        info = info with
                        {
                            EntityClass = visual.EntityClass,
                            Door = visual.Door is { } door ? GameArchiveIndex.ApplyInstanceData(door, entity) : null!,
                        };
                        placement = placement with { EntityParts = visual.Parts };
                    }
                    // The element preset follows IsDoor: a resolved door becomes a Door element
                    // and anything else an Entity element.
                    Add(placement with
                    {
                        Entity = info,
                        Element = ElementProperties.Preset(info.IsDoor ? ElementKind.Door : ElementKind.Entity) with
                            { Resource = templatePath, Appearance = info.Appearance, Door = info.Door },
                    });
                    break;
                }
                case worldStaticDecalNode decal:
                    // Decals have no mesh. The material path names both the placement and the
                    // element, and the flip flags, autohide distance and order number go into
                    // DecalInfo.
                    Add(Place(null, transform, PlacementSupport.EditableDecal,
                        name: debugName.Length > 0 ? debugName : Stem(decal.Material.DepotPath.GetResolvedText() ?? "decal")) with
                    {
                        Element = ElementProperties.Preset(ElementKind.Decal) with { Resource = decal.Material.DepotPath.GetResolvedText() ?? "" },
                        Decal = new DecalInfo(decal.Material.DepotPath.GetRedHash(), decal.HorizontalFlip, decal.VerticalFlip,
                            decal.AutoHideDistance, (byte)decal.OrderNo, decal.IsStretchingEnabled)
                        {
                            NormalThreshold = decal.EnableNormalTreshold ? decal.NormalThreshold : 1,
                        },
                    });
                    break;
                case worldCollisionNode collision:
                {
                    // Collision nodes add actor records rather than placements, so they never
                    // count toward maximumPlacements.
                    if (collision.CompiledData.Buffer.Data is not CollisionBuffer buffer)
                    {
                        diagnostics.Add($"Collision node {nodeIndex}: no readable actors.");
                        break;
                    }
                    string name = debugName.Length > 0 ? debugName : $"collision {nodeIndex}";
                    for (int a = 0; a < buffer.Actors.Count; a++)
                    {
                        var actor = buffer.Actors[a];
                        // Actor positions are stored as fixed point and converted by
                        // GameArchiveIndex.F. Actors carry no scale and are named by the node's
                        // debug name or "collision N".
                        var at = new PlacementTransform(
                            new Vector3(GameArchiveIndex.F(actor.Position.X), GameArchiveIndex.F(actor.Position.Y), GameArchiveIndex.F(actor.Position.Z)),
                            Rotation(actor.Orientation), Vector3.One);
                        // Each record keeps the node and node data indices, the entry id, the
                        // actor's position a among its siblings, the sector hash, and its shapes
                        // converted through Shape.
                        actors.Add(new CollisionActorRecord(nodeIndex, i, id, a, buffer.Actors.Count, name, at,
                            [.. actor.Shapes.Select(Shape)], identity.Hash));
                    }
                    break;
                }
                // The game's lights, sounds and effects are elements: edited in the inspector (a project element then
                // replaces the node) and copied as templates.
                case worldStaticLightNode light:
                {
                    // Colour bytes are scaled into 0..1, and the light's marker uses that colour.
                    var color = new Vector3(light.Color.Red, light.Color.Green, light.Color.Blue) / 255f;
                    // Spot and Directional map across directly; every other light type is edited
                    // as a point light.
                    Add(Place(null, transform, PlacementSupport.EditableEntity) with
                    {
                        Marker = new DebugMarker("Light", new Vector4(color, 1f), 0.25f),
                        // The element ElementNodes writes back: the same fields, read the other way.
                        Element = ElementProperties.Preset(ElementKind.Light, (Enums.ELightType)light.Type switch
                        {
                            Enums.ELightType.Spot => LightKind.Spot,
                            Enums.ELightType.Directional => LightKind.Directional,
                            _ => LightKind.Point,
                        }) with
                        {
                            Color = color, Temperature = light.Temperature, Intensity = light.Intensity, Radius = light.Radius,
                            InnerAngle = light.InnerAngle, OuterAngle = light.OuterAngle, Shadows = light.EnableLocalShadows,
                        },
                    });
                    break;
                }
                case worldStaticSoundEmitterNode sound:
                    // The marker is sized by the emitter's radius, the same value the element
                    // carries.
                    Add(Place(null, transform, PlacementSupport.EditableEntity) with
                    {
                        Marker = new DebugMarker("Sound", SoundColor, sound.Radius),
                        Element = new ElementProperties(ElementKind.Sound) { Radius = sound.Radius },
                    });
                    break;
                case worldStaticParticleNode particle:
                    // Particle and effect nodes share the effect marker and differ only in element
                    // kind and the resource they carry.
                    Add(Place(null, transform, PlacementSupport.EditableEntity) with
                    {
                        Marker = new DebugMarker("Effect", EffectColor, 0.25f),
                        Element = new ElementProperties(ElementKind.Particle) { Resource = particle.ParticleSystem.DepotPath.GetResolvedText() ?? "" },
                    });
                    break;
                case worldEffectNode effect:
                    Add(Place(null, transform, PlacementSupport.EditableEntity) with
                    {
                        Marker = new DebugMarker("Effect", EffectColor, 0.25f),
                        Element = new ElementProperties(ElementKind.Effect) { Resource = effect.Effect.DepotPath.GetResolvedText() ?? "" },
                    });
                    break;
                case worldAreaShapeNode:
                    // Area shapes and static markers keep only their transform, shown as small
                    // markers.
                    Add(Place(null, transform, PlacementSupport.InvisibleBoundary) with { Marker = new DebugMarker("Area", AreaColor, 0.25f) });
                    break;
                case worldStaticMarkerNode:
                    Add(Place(null, transform, PlacementSupport.NodeTransform) with { Marker = new DebugMarker("Marker", MarkerColor, 0.15f) });
                    break;
                default:
                    // Any other class is counted by name and reported once after the loop, not
                    // once per node.
                    unsupported[type] = unsupported.GetValueOrDefault(type) + 1;
                    break;
            }
        }

        foreach (var (type, number) in unsupported)
            diagnostics.Add($"{number} {type} node(s) are not shown.");
        // Count is the full node data count, including entries that were skipped or left out. The
        // level is narrowed to a byte, and the category comes from the file name.
        return new SectorSnapshot(identity, count, (byte)sector.Level, Category(identity.Path),
            placements.ToImmutable(), diagnostics.ToImmutable())
        {
            CollisionActors = actors.ToImmutable(),
            RangeStarts = starts,
        };
    }

    /// <summary>The node data index each variant range starts at; range 0 starts at 0.</summary>
    private static ImmutableArray<int> RangeStarts(worldStreamingSector sector, int count)
    {
        // Variant indices are kept only within 1..count, then deduplicated and sorted, with 0 put
        // first. Example: indices [12, 5, 0, 5, 99] with 20 entries give [0, 5, 12].
        var starts = sector.VariantIndices.Select(v => (int)(uint)v).Where(v => v > 0 && v <= count).Distinct().Order();
        return [0, .. starts];
    }

    private static int RangeOf(ImmutableArray<int> starts, int placement)
    {
        // Picks the last start not above the index. Because starts ascend and begin with 0, every
        // index maps to some range. Example: with starts [0, 5, 12], index 4 gives 0 and index 5
        // gives 1.
        int range = 0;
        for (int r = 0; r < starts.Length; r++)
            if (starts[r] <= placement) range = r;
        return range;
    }

    /// <summary>
    /// Compared case-insensitively against the first word of the file name; only these names are
    /// ever returned.
    /// </summary>
    private static readonly string[] Categories = ["Exterior", "Interior", "Quest", "Navigation", "AlwaysLoaded"];

    /// <summary>A game sector's file name starts with its category (exterior_…, interior_…, quest_…); any
    /// other sector counts as exterior.</summary>
    private static string Category(string path)
    {
        // Example: interior_x.streamingsector yields the word "interior" and category Interior. A
        // stem with no underscore is compared whole.
        string word = Stem(path).Split('_')[0];
        return Categories.FirstOrDefault(c => c.Equals(word, StringComparison.OrdinalIgnoreCase)) ?? "Exterior";
    }

    /// <summary>A depot path's file name without extension; depot paths use '\\' on every system.</summary>
    private static string Stem(string depotPath) => Path.GetFileNameWithoutExtension(depotPath.Replace('\\', '/'));

    /// <summary>
    /// Returns null for a zero hash or a hash the archives do not hold, which the callers treat as
    /// a missing mesh. The path prefers resolved text over the archive entry's path.
    /// </summary>
    private static MeshReference? Mesh(ResourcePath path, Func<ulong, ArchiveResource?> find)
    {
        ulong hash = path.GetRedHash();
        if (hash == 0 || find(hash) is not { } resource) return null;
        return new MeshReference(hash, path.GetResolvedText() ?? resource.Path);
    }

    private static PlacementTransform Transform(worldNodeData data) => new(
        new Vector3(data.Position.X, data.Position.Y, data.Position.Z),
        Rotation(data.Orientation),
        new Vector3(data.Scale.X, data.Scale.Y, data.Scale.Z));

    /// <summary>A RED quaternion (I, J, K, R); a near-zero one reads as no rotation.</summary>
    private static Quaternion Rotation(WolvenKit.RED4.Types.Quaternion q) => GameArchiveIndex.Normalize(new Quaternion(q.I, q.J, q.K, q.R));

    /// <summary>A foliage stance placed in its node's frame.</summary>
    private static PlacementTransform Compose(PlacementTransform node, FoliageStance stance) => new(
        node.Position + Vector3.Transform(stance.Position * node.Scale, node.Rotation),
        Quaternion.Normalize(node.Rotation * stance.Rotation),
        node.Scale * stance.Scale);

    private static CollisionShape Shape(CollisionBufferShape shape)
    {
        // Mesh shapes are read as triangle meshes, and any unknown shape type falls back to Box.
        var kind = shape.ShapeType switch
        {
            ECollisionShapeType.CST_Sphere => CollisionShapeKind.Sphere,
            ECollisionShapeType.CST_Capsule => CollisionShapeKind.Capsule,
            ECollisionShapeType.CST_Mesh => CollisionShapeKind.TriangleMesh,
            _ => CollisionShapeKind.Box,
        };
        // Reverse of WorldResourceWriter.Shape. Example: a capsule with radius 0.5 and height 3
        // gives size (0.5, 0.5, 1.5), and a sphere of radius 2 gives (2, 2, 2).
        var size = kind switch
        {
            CollisionShapeKind.Sphere => new Vector3(shape.Radius, shape.Radius, shape.Radius),
            CollisionShapeKind.Capsule => new Vector3(shape.Radius, shape.Radius, shape.Height * 0.5f),
            _ => shape.Size,
        };
        // Missing preset or material names fall back to "World Static" and "default.physmat", and
        // only the first material is kept.
        return new CollisionShape(kind, shape.Position, Rotation(shape.Orientation), size)
        {
            Preset = shape.Preset.ToString() ?? "World Static",
            Material = shape.Materials.Count > 0 ? shape.Materials[0].ToString() ?? "default.physmat" : "default.physmat",
        };
    }
}
