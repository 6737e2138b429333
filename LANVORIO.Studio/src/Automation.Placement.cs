/*
 * Turns one JSON place command into new scene content for the studio session. Each item's archive
 * path is looked up by its FNV-1a 64 hash and becomes an entity element (.ent) or a mesh
 * placement. It may be dropped onto the loaded surface and given a box collision built from the
 * asset's bounds. Extra "elements" and "collisions" arrays go through BuildElements and
 * BuildCollisions, and all three lists reach AddBatch in one call under one undo name. The session
 * gets nothing until that call, so an item that throws leaves the scene unchanged.
 */
using System.Numerics;
using System.Text.Json;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using WolvenKit.Common.FNV1A;

namespace LANVORIO.Studio;

internal sealed partial class Automation : IDisposable
{
    // Places a batch of archive assets (meshes as placements, entity templates as elements) plus any extra elements and collisions,
    // optionally dropped onto the loaded surface below, as one undo step.
    private static async Task<object?> Place(StudioSession s, JsonElement c)
    {
        var index = s.Index ?? throw new InvalidOperationException("Open the game first.");
        var items = c.TryGetProperty("items", out var itemList) ? itemList.EnumerateArray().ToArray() : [];
        // The limit covers the whole call, e.g. 3 items plus 2 elements plus 1 collision counts as
        // 6.
        var extra = (c.TryGetProperty("elements", out var elementsJson) ? elementsJson.GetArrayLength() : 0)
            + (c.TryGetProperty("collisions", out var collisionsJson) ? collisionsJson.GetArrayLength() : 0);
        if (items.Length + extra == 0 || items.Length + extra > MaximumBatch)
            throw new InvalidDataException($"Place 1 to {MaximumBatch} items per call.");

        var placements = new List<AuthoredPlacement>();
        var elements = new List<AuthoredElement>();
        var collisions = new List<AuthoredCollision>();
        var ids = new List<string>();
        var warnings = new List<string>();
        var skip = new HashSet<string>(StringComparer.Ordinal);

        foreach (var item in items)
        {
            // The hash is taken over the exact string, so forward slashes are turned into
            // backslashes first.
            var asset = item.GetProperty("asset").GetString()!.Replace('/', '\\');
            var resource = index.Find(FNV1A64HashAlgorithm.HashString(asset))
                ?? throw new FileNotFoundException("Not in the game archives: " + asset + " (search_assets gives valid paths).");
            var positionJson = item.GetProperty("position");
            var position = V3(positionJson);
            var rotation = Rotation(item, "rotation") ?? Quaternion.Identity;
            var scale = Scale(item) ?? Vector3.One;
            // Only x and y given defaults to "bottom", a full xyz defaults to "none"; the value is
            // lowercased so "Bottom" matches.
            var ground = (Str(item, "ground") ?? (positionJson.GetArrayLength() < 3 ? "bottom" : "none")).ToLowerInvariant();
            var isEntity = asset.EndsWith(".ent", StringComparison.OrdinalIgnoreCase);
            var appearance = Str(item, "appearance") ?? "";
            // JSON true means "box", a string is taken lowercased, and any other value such as
            // false means no collision.
            var collision = item.TryGetProperty("collision", out var collisionJson)
                ? collisionJson.ValueKind switch
                {
                    JsonValueKind.String => collisionJson.GetString()!.ToLowerInvariant(),
                    JsonValueKind.True => "box",
                    _ => "none",
                }
                : "none";

            StudioSession.AssetFacts? facts = null;
            // Facts are loaded only when grounding, when an entity needs its default appearance,
            // or when a collision is wanted. A failed load becomes a warning and the item is still
            // placed, but cancellation propagates.
            if (ground != "none" || (isEntity && appearance.Length == 0) || collision != "none")
            {
                try { facts = await s.AssetFactsAsync(resource.Path, appearance); }
                catch (Exception e) when (e is not OperationCanceledException) { warnings.Add(asset + ": " + e.Message); }
            }

            if (ground != "none")
            {
                // With only x and y, the probe starts 300 above the camera eye's game-space
                // height; with xyz it starts at the given point.
                var from = positionJson.GetArrayLength() < 3
                    ? new Vector3(position.X, position.Y, Coordinates.ViewToGame(s.Camera.Eye).Z + 300f)
                    : position;
                // The probe range is 2000, and probe_above (default 1.5) is passed only for xyz
                // positions. With "bottom", the rotated and scaled lowest point rests on the hit:
                // hit z 10 with a lowest point of -0.5 gives z 10.5. Without facts the origin
                // snaps to the hit, and with no hit z is kept and a warning added.
                if (s.GroundBelow(from, positionJson.GetArrayLength() < 3 ? 0f : Float(item, "probe_above", 1.5f), 2000f, skip) is { } hit)
                    position.Z = hit.Z - (ground == "bottom" && facts is not null ? LowestPoint(facts.Min, facts.Max, rotation, scale) : 0f);
                else
                    warnings.Add($"{Path.GetFileName(asset)} at ({position.X:0.#}, {position.Y:0.#}): no loaded surface below, kept z = {position.Z:0.##}.");
            }

            var transform = new PlacementTransform(position, rotation, scale);
            // The name falls back from "name" to the custom mesh name for this hash, then to the
            // file name without extension.
            var name = Str(item, "name") ?? s.CustomMeshes.ByHash(resource.Hash)?.Name ?? Path.GetFileNameWithoutExtension(resource.Path);
            if (isEntity && ElevatorTypes.FindByTemplate(resource.Path) is not null)
                throw new InvalidDataException(Path.GetFileName(resource.Path) + " is an elevator cabin: use create_elevator, which builds its floors, call panels and landing doors.");

            if (isEntity)
            {
                // An entity is a door if its facts report door settings or its path lies under
                // devices\doors.
                var isDoor = facts?.Door is not null || resource.Path.Contains("\\devices\\doors\\", StringComparison.OrdinalIgnoreCase);
                var properties = ElementProperties.Preset(isDoor ? ElementKind.Door : ElementKind.Entity, default) with { Resource = resource.Path };
                properties = properties with { Appearance = appearance.Length > 0 ? appearance : facts?.DefaultAppearance ?? "" };
                properties = properties with { Door = isDoor ? facts?.Door ?? new DoorSettings() : null };
                // A "door" property reapplies ElementFromJson on top of the preset.
                if (item.TryGetProperty("door", out _)) properties = ElementFromJson(item, properties);
                var element = new AuthoredElement(AuthoredElement.NewId(), name, properties, transform);
                elements.Add(element);
                ids.Add(element.Id);
            }
            else
            {
                if (!resource.Path.EndsWith(".mesh", StringComparison.OrdinalIgnoreCase) && !resource.Path.EndsWith(".w2mesh", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(asset + " is not a mesh or an entity template (.mesh, .ent).");
                var placement = new AuthoredPlacement(EditorDocument.NewObjectId(), name,
                    new MeshReference(resource.Hash, resource.Path, appearance.Length > 0 ? appearance : "default"), transform);
                if (Str(item, "occluder_type") is { } occluder)
                    placement = placement with { Occluder = new MeshOccluder(occluder, Int(item, "autohide", 255)) };
                if (OptFloat(item, "streaming_distance") is { } distance)
                    placement = placement with { StreamingDistance = distance };
                placements.Add(placement);
                ids.Add(placement.Id);

                // A box needs loaded facts and bounds wider than zero on X. Half extents are at
                // least 0.02 and the box sits at the bounds centre: min (0,0,0) and max (2,0,1)
                // give half (1,0.02,0.5) at (1,0,0.5).
                if (collision == "box" && facts is not null && facts.Max.X > facts.Min.X)
                {
                    var half = Vector3.Max((facts.Max - facts.Min) / 2f, new Vector3(0.02f));
                    collisions.Add(new AuthoredCollision(AuthoredCollision.NewId(), name + " collision", transform,
                        [CollisionShape.Box(half, (facts.Min + facts.Max) / 2f) with { Preset = Str(item, "collision_preset") ?? "World Static" }])
                    { AttachedTo = placement.Id });
                }
            }
        }

        // Built elements follow the item elements in the batch.
        var builtElements = c.TryGetProperty("elements", out var elementList) ? BuildElements(s, elementList.EnumerateArray().ToArray()) : new List<AuthoredElement>();
        var builtCollisions = c.TryGetProperty("collisions", out var collisionList) ? BuildCollisions(collisionList.EnumerateArray().ToArray()) : new List<AuthoredCollision>();
        elements.AddRange(builtElements);
        collisions.AddRange(builtCollisions);

        var count = placements.Count + elements.Count + collisions.Count;
        // Selection defaults to true when "select" is absent, and a null result means the batch
        // failed with the reason in s.Error.
        if (s.AddBatch(placements, elements, collisions, Str(c, "undo_name") ?? (count == 1 ? "Place object" : $"Place {count} objects"),
                !c.TryGetProperty("select", out var select) || select.GetBoolean(), null) is null)
            throw new InvalidOperationException(s.Error);

        // ids holds only item results, elements only the built extras, and collisions both
        // automatic and built ones. placed looks up at most the first 40 ids and keeps only scene
        // placements.
        return new
        {
            ok = true,
            ids,
            elements = builtElements.Select(e => e.Id).ToArray(),
            collisions = collisions.Select(x => x.Id).ToArray(),
            warnings,
            placed = ids.Take(40).Select(s.Document.TryGetObject).OfType<ScenePlacement>()
                .Select(o => new { id = o.Id, name = o.Name, position = A(o.Transform.Position) }).ToArray(),
        };
    }
}
