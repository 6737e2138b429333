/*
 * Turns one of three JSON shapes into a WorldImport: an export of sectors holding typed nodes, a
 * project listing group names, or one saved group tree. Read detects the shape from its top-level
 * array. ReadNode maps each exported node's type to an imported kind, while ReadGroup walks nested
 * groups and carries the folder path and hidden flag down to ReadSpawnable, which maps each
 * object's module path. Entries that cannot be placed are counted through import.Skip rather than
 * failing the read. The helpers accept values wrapped in objects or written as text, and fall back
 * to defaults for anything missing or unreadable.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LANVORIO.Core.Import;

/// <summary>Reads the world-builder JSON (and its object groups) into a <see cref="WorldImport"/>.</summary>
public static class WorldBuilderReader
{
    /// <summary>What a world-builder .json holds.</summary>
    public enum FileKind
    {
        /// <summary>Not a world-builder file.</summary>
        None,
        /// <summary>An exported world: sectors holding nodes (what the export writes).</summary>
        Export,
        /// <summary>A project that names its object groups, each saved in objects/NAME.json.</summary>
        Project,
        /// <summary>One saved object group: a tree of groups and spawned objects.</summary>
        Group,
    }

    /// <summary>The collision presets a world-builder collider names, by its index.</summary>
    public static readonly ImmutableArray<string> Presets =
    [
        "World Static", "World Dynamic", "Player Collision", "Player Blocker", "Vehicle Blocker",
        "Block Player and Vehicles", "Vehicle Chassis", "NPC Collision", "Ragdoll", "Terrain", "Water",
        "Foliage Trunk", "Foliage Low Trunk", "Foliage Debris", "Interaction Object", "Item Collision",
        "Moving Kinematic", "Simple Environment Collision", "Complex Environment Collision", "Sight Blocker",
    ];

    /// <summary>The physics materials a world-builder collider names, by its index.</summary>
    public static readonly ImmutableArray<string> Materials =
    [
        "default.physmat", "concrete.physmat", "asphalt.physmat", "metal.physmat", "wood.physmat",
        "glass.physmat", "plastic.physmat", "dirt.physmat", "grass.physmat", "sand.physmat", "stone.physmat",
        "water.physmat", "rubber.physmat", "fabric.physmat", "ceramic.physmat", "cardboard.physmat",
    ];

    /// <summary>A string, or the text inside a {"$value"} or {"DepotPath"} wrapper.</summary>
    public static string? Text(JsonNode? node) => node switch
    {
        JsonValue value when value.TryGetValue(out string? text) => text,
        JsonObject o when o.ContainsKey("$value") => Text(o["$value"]),
        JsonObject o when o.ContainsKey("DepotPath") => Text(o["DepotPath"]),
        _ => null,
    };

    /// <summary>A finite number, given as a number or as text (YAML gives every scalar as text); else the fallback.</summary>
    public static double Number(JsonNode? node, double fallback)
    {
        // A JSON number is parsed from its raw text and anything else goes through Text, so 2.5
        // and "2.5" both give 2.5. NaN, infinity or unparseable text give the fallback.
        string? text = node is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? v.ToJsonString() : Text(node);
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
            ? value : fallback;
    }

    /// <summary>
    /// True only for JSON numbers, not numeric text; Shape and Named use it to tell an index from a
    /// name.
    /// </summary>
    private static bool IsNumber(JsonNode? node) => node is JsonValue v && v.GetValueKind() == JsonValueKind.Number;

    /// <summary>An {x, y, z} object (a missing axis reads as 0), or null when the node has none of them.</summary>
    public static Vector3? Vector(JsonNode? node)
    {
        // An object without x, y or z gives null, so callers use their own default, such as
        // Vector3.One for scale.
        if (node is not JsonObject o || !(o.ContainsKey("x") || o.ContainsKey("y") || o.ContainsKey("z")))
            return null;
        // For example, {x: 2, z: "3"} gives (2, 0, 3).
        return new Vector3((float)Number(o["x"], 0), (float)Number(o["y"], 0), (float)Number(o["z"], 0));
    }

    public static FileKind Detect(JsonNode document)
    {
        // Tried in order, so an object with both sectors and groups counts as an export.
        if (document is not JsonObject o) return FileKind.None;
        if (o["sectors"] is JsonArray) return FileKind.Export;
        if (o["groups"] is JsonArray) return FileKind.Project;
        if (o["childs"] is JsonArray) return FileKind.Group;
        return FileKind.None;
    }

    /// <summary>Reads an exported world, a project (its groups through <paramref name="loadGroup"/>, by name) or one
    /// group. Throws InvalidDataException when the document is none of them.</summary>
    public static WorldImport Read(JsonNode document, string fileName, Func<string, JsonNode?> loadGroup)
    {
        FileKind kind = Detect(document);
        if (kind == FileKind.None)
            throw new InvalidDataException($"{fileName} is not a World Builder file (it has no sectors, groups or objects).");
        // The document's name field wins; otherwise the file name without extension is used, so
        // city.json gives city.
        string name = Text(document["name"]) is { Length: > 0 } given ? given : Path.GetFileNameWithoutExtension(fileName);
        // Project and Group files share one source label.
        WorldImport import = new(kind == FileKind.Export ? "World Builder export" : "World Builder project", name);
        if (kind == FileKind.Export)
        {
            // Entries in sectors that are not objects are ignored.
            var sectors = document["sectors"]!.AsArray().OfType<JsonObject>().ToArray();
            foreach (JsonObject sector in sectors)
            {
                // Sectors become folders only when there are several.
                ImmutableArray<string> folder = sectors.Length > 1 && Text(sector["name"]) is { Length: > 0 } s ? [s] : [];
                // A sector without a nodes array adds nothing.
                foreach (JsonObject node in sector["nodes"] as JsonArray is { } nodes ? nodes.OfType<JsonObject>() : [])
                    ReadNode(node, folder, import);
            }
        }
        else if (kind == FileKind.Group)
            ReadGroup(document.AsObject(), [], false, import);
        else
            foreach (JsonNode? entry in document["groups"]!.AsArray())
            {
                // An entry may be a plain string or an object with a name. Entries with neither
                // are passed over without a skip.
                string? group = Text(entry) ?? Text(entry?["name"]);
                if (string.IsNullOrEmpty(group)) continue;
                // When loadGroup returns null or anything other than an object, a skip and a note
                // are recorded instead of failing.
                if (loadGroup(group) is JsonObject objects)
                    ReadGroup(objects, [], false, import);
                else
                {
                    import.Skip("groups whose objects file is missing");
                    import.Note($"The objects of group {group} were not found (objects/{group}.json).");
                }
            }
        return import;
    }

    // An exported node: a game node type with its data.
    private static void ReadNode(JsonObject node, ImmutableArray<string> folder, WorldImport import)
    {
        // A missing type becomes empty, matches no case below, and is skipped as a node without a
        // type.
        string type = Text(node["type"]) ?? "";
        // A node without data reads every field from an empty object, which gives empty resources.
        var data = node["data"] as JsonObject ?? [];
        // The quaternion is used only when its r is present, with missing i, j and k reading 0 and
        // r reading 1. Unlike in ReadSpawnable, it is not normalized.
        Quaternion rotation = node["rotation"] is JsonObject r && r.ContainsKey("r")
            ? new Quaternion((float)Number(r["i"], 0), (float)Number(r["j"], 0), (float)Number(r["k"], 0), (float)Number(r["r"], 1))
            : Quaternion.Identity;
        // Missing position and scale fall back to the origin and unit scale.
        PlacementTransform transform = new(Vector(node["position"]) ?? Vector3.Zero, rotation, Vector(node["scale"]) ?? Vector3.One);
        string name = Text(node["name"]) ?? type;
        // Named node types are matched first. Any other type ending in MeshNode and not containing
        // Proxy reads as a plain mesh.
        ImportedObject? read = type switch
        {
            "worldStaticOccluderMeshNode" => new(ImportedKind.Occluder, name, transform)
            {
                Resource = Text(data["mesh"]) ?? "",
                Occluder = Occluder(Text(data["occluderType"]), data["autohideDistanceScale"]),
            },
            "worldStaticLightNode" => new(ImportedKind.Light, name, transform) { Properties = Light(data) },
            "worldStaticDecalNode" => new(ImportedKind.Decal, name, transform) { Resource = Text(data["material"]) ?? "" },
            "worldStaticParticleNode" => new(ImportedKind.Particle, name, transform) { Resource = Text(data["particleSystem"]) ?? "" },
            "worldEffectNode" => new(ImportedKind.Effect, name, transform) { Resource = Text(data["effect"]) ?? "" },
            "worldEntityNode" or "worldDeviceNode" => new(ImportedKind.Entity, name, transform)
            {
                Resource = Text(data["entityTemplate"]) ?? "",
                Appearance = Text(data["appearanceName"]) is { Length: > 0 } a and not "None" ? a : "default",
            },
            _ when type.EndsWith("MeshNode", StringComparison.Ordinal) && !type.Contains("Proxy", StringComparison.Ordinal) =>
                new(ImportedKind.Mesh, name, transform)
                {
                    Resource = Text(data["mesh"]) ?? "",
                    Appearance = Text(data["meshAppearance"]) is { Length: > 0 } a ? a : "default",
                },
            _ => null,
        };
        // Every kind but Light needs a resource, so a mesh node without data.mesh is skipped under
        // its type name.
        if (read is null || read.Resource.Length == 0 && read.Kind != ImportedKind.Light)
            import.Skip(type.Length > 0 ? type : "nodes without a type");
        else
            import.Objects.Add(read with { Folder = folder });
    }

    // A saved group: groups nest in "childs"; an object carries its "spawnable".
    private static void ReadGroup(JsonObject group, ImmutableArray<string> folder, bool hidden, WorldImport import)
    {
        // Hidden is inherited: once a group is invisible, every descendant is hidden. Only a
        // boolean false counts as invisible.
        hidden |= group["visible"] is JsonValue v && v.TryGetValue(out bool visible) && !visible;
        // An unnamed group adds no folder level, so its children land in the parent's folder.
        if (Text(group["name"]) is { Length: > 0 } name) folder = folder.Add(name);
        foreach (JsonObject child in group["childs"] as JsonArray is { } childs ? childs.OfType<JsonObject>() : [])
        {
            // An entry with a childs array is read as a group even if it also has a spawnable.
            if (child["childs"] is JsonArray) ReadGroup(child, folder, hidden, import);
            else if (child["spawnable"] is JsonObject spawnable)
                ReadSpawnable(spawnable, Text(child["name"]) ?? "", folder,
                    hidden || child["visible"] is JsonValue c && c.TryGetValue(out bool shown) && !shown, import);
            else import.Skip("entries that are neither a group nor an object");
        }
    }

    private static void ReadSpawnable(JsonObject s, string name, ImmutableArray<string> folder, bool hidden, WorldImport import)
    {
        // The module path names the object's class, such as "mesh/mesh" or "physics/collider".
        string module = Text(s["modulePath"]) ?? Text(s["dataType"]) ?? "";
        // The last path segment in lower case, so physics/collider gives collider; a path without
        // a slash is used whole.
        string type = module[(module.LastIndexOf('/') + 1)..].ToLowerInvariant();
        // spawnData is preferred over resource.
        string resource = Text(s["spawnData"]) ?? Text(s["resource"]) ?? "";
        var turn = s["rotation"] as JsonObject;
        // A quaternion with r is normalized. Otherwise yaw, pitch and roll are read, each
        // defaulting to 0, so a missing rotation gives the angles (0, 0, 0).
        Quaternion rotation = turn is not null && turn.ContainsKey("r") ? Quaternion.Normalize(new Quaternion((float)Number(turn["i"], 0),
                (float)Number(turn["j"], 0), (float)Number(turn["k"], 0), (float)Number(turn["r"], 1)))
            : new EulerAngles((float)Number(turn?["yaw"], 0), (float)Number(turn?["pitch"], 0), (float)Number(turn?["roll"], 0)).ToQuaternion();
        PlacementTransform transform = new(Vector(s["position"]) ?? Vector3.Zero, rotation, Vector(s["scale"]) ?? Vector3.One);
        // An unnamed object takes its resource's file name without extension.
        ImportedObject o = new(ImportedKind.Mesh, name.Length > 0 ? name : Path.GetFileNameWithoutExtension(resource), transform)
        {
            Resource = resource,
            Appearance = Text(s["app"]) is { Length: > 0 } app ? app : "default",
            Folder = folder,
            Hidden = hidden,
        };
        // Substring tests decide the kind in this order, so a class such as occludermesh reads as
        // an occluder and meshcollider as a collision.
        ImportedObject? read = type switch
        {
            _ when type.Contains("occluder") => o with { Kind = ImportedKind.Occluder, Occluder = Occluder(Text(s["occluderType"]), s["autohideDistanceScale"]) },
            _ when type.Contains("collider") || type.Contains("collision") => o with { Kind = ImportedKind.Collision, Shapes = [Shape(s)] },
            _ when type.Contains("mesh") => o,
            _ when type.Contains("entity") => o with { Kind = ImportedKind.Entity },
            _ when type.Contains("light") => o with { Kind = ImportedKind.Light, Properties = Light(s) },
            _ when type.Contains("decal") => o with { Kind = ImportedKind.Decal },
            _ when type.Contains("particle") => o with { Kind = ImportedKind.Particle },
            _ when type.Contains("effect") => o with { Kind = ImportedKind.Effect },
            _ => null,
        };
        // Lights and collisions may lack a resource. Any other kind without one is skipped under
        // its module path.
        if (read is null || resource.Length == 0 && read.Kind is not (ImportedKind.Light or ImportedKind.Collision))
            import.Skip(module.Length > 0 ? module : "objects without a class");
        else
            import.Objects.Add(read);
    }

    // A collider: its shape by index (box, capsule, sphere) or by name, with its preset and material by index or name.
    private static CollisionShape Shape(JsonObject s)
    {
        string? named = Text(s["shape"]);
        // A numeric shape is an index: 1 is a capsule, 2 a sphere, anything else a box. A name is
        // parsed case-insensitively, and an unknown name gives a box.
        CollisionShapeKind kind = IsNumber(s["shape"])
            ? (int)Number(s["shape"], 0) switch { 1 => CollisionShapeKind.Capsule, 2 => CollisionShapeKind.Sphere, _ => CollisionShapeKind.Box }
            : Enum.TryParse(named, true, out CollisionShapeKind parsed) ? parsed : CollisionShapeKind.Box;
        float radius = (float)Number(s["radius"], 0.5);
        // A sphere keeps its radius in X, and a capsule keeps its radius in X and half its height
        // in Z, so radius 0.3 with height 2 gives (0.3, 0, 1). A box takes its extents, or 0.5 on
        // each axis.
        Vector3 size = kind switch
        {
            CollisionShapeKind.Sphere => new Vector3(radius, 0, 0),
            CollisionShapeKind.Capsule => new Vector3(radius, 0, (float)Number(s["height"], 1) / 2),
            _ => Vector(s["extents"]) ?? new Vector3(0.5f),
        };
        return new CollisionShape(kind, Vector3.Zero, Quaternion.Identity, size)
        {
            Preset = Named(s["preset"], Presets),
            Material = Named(s["material"], Materials),
        };
    }

    private static string Named(JsonNode? node, ImmutableArray<string> names)
    {
        // An index past either end of the table gives names[0], so 3 gives the fourth entry while
        // 25 or -1 gives the first. A name is kept as given even when the table lacks it.
        if (IsNumber(node))
            return names.ElementAtOrDefault((int)Number(node, 0)) ?? names[0];
        return Text(node) is { Length: > 0 } name ? name : names[0];
    }

    /// <summary>
    /// Unknown occluder types become Default. The scale defaults to 255 and is clamped to 0..255
    /// before truncation, so 300 gives 255 and 12.7 gives 12.
    /// </summary>
    private static MeshOccluder Occluder(string? type, JsonNode? scale) =>
        new(type is not null && MeshOccluder.Types.Contains(type) ? type : "Default", (int)Math.Clamp(Number(scale, 255), 0, 255));

    // A light's colour (0..1, or 0..255 channels), intensity, radius and spot angles; the rest keeps the preset.
    private static ElementProperties Light(JsonObject data)
    {
        // lightType is preferred over type. It is matched by substring, so SpotLight reads as
        // spot, and anything that is neither spot nor area is a point light.
        string type = (Text(data["lightType"]) ?? Text(data["type"]) ?? "").ToLowerInvariant();
        LightKind light = type.Contains("spot") ? LightKind.Spot : type.Contains("area") ? LightKind.Area : LightKind.Point;
        ElementProperties preset = ElementProperties.Preset(ElementKind.Light, light);
        Vector3 color = preset.Color;
        // Red, Green and Blue channels are scaled down from 0..255, with a missing channel reading
        // 255. An x/y/z object is taken as 0..1 with missing axes at 0, and a three-element array
        // as 0..1 with unreadable entries at 1.
        if (data["color"] is JsonObject c)
            color = c.ContainsKey("Red")
                ? new Vector3((float)Number(c["Red"], 255), (float)Number(c["Green"], 255), (float)Number(c["Blue"], 255)) / 255
                : Vector(c) ?? color;
        else if (data["color"] is JsonArray a && a.Count >= 3)
            color = new Vector3((float)Number(a[0], 1), (float)Number(a[1], 1), (float)Number(a[2], 1));
        // Every value absent from data keeps the preset's. A radius that is missing or null falls
        // back to attenuationDistanceMax.
        return preset with
        {
            Color = color,
            // A given colour is shown as given, not through the preset's temperature.
            Temperature = data["color"] is null ? (float)Number(data["temperature"], preset.Temperature) : -1,
            Intensity = (float)Number(data["intensity"], preset.Intensity),
            Radius = (float)Number(data["radius"] ?? data["attenuationDistanceMax"], preset.Radius),
            InnerAngle = (float)Number(data["innerAngle"], preset.InnerAngle),
            OuterAngle = (float)Number(data["outerAngle"], preset.OuterAngle),
        };
    }
}
