using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using LANVORIO.Core;
using WolvenKit.Common.FNV1A;
using WolvenKit.RED4.Archive;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Types;
using static WolvenKit.Common.FNV1A.FNV1A64HashAlgorithm;
using Vector3 = System.Numerics.Vector3;

namespace LANVORIO.Formats;

/// <summary>
/// An elevator as world data: the cabin with its lift controller, a static marker per floor as the
/// travel target, one call panel per floor, and a landing door wherever the layout places one.
/// Alongside the nodes it collects the device entries, the persistent states and the floor-name
/// texts, and writes the devices, states and text resources that hold them.
/// </summary>
public static class ElevatorNodes
{
    public const string WorldDevices = "base\\worlds\\03_night_city\\_compiled\\default\\03_night_city.devices";

    public const string WorldStates = "base\\worlds\\03_night_city\\_compiled\\default\\03_night_city.psrep";

    public static string DevicesPath(Guid project) => WorldResourceWriter.Namespace(project) + "\\elevators.devices";

    public static string StatesPath(Guid project) => WorldResourceWriter.Namespace(project) + "\\elevators.psrep";

    public static string TextsPath(Guid project) => WorldResourceWriter.Namespace(project) + "\\elevators.json";

    /// <summary>The text key of a floor's name, unique per project, elevator and floor.</summary>
    public static string FloorTextKey(Guid project, ElevatorDefinition e, int floor)
    {
        // The "l:" prefix is dropped, so "l:lobby" and "lobby" give the same key. For floor 2 of
        // "l:lobby" the key is "lanvorio-<project as 32 hex digits>-lobby-floor-2".
        var local = e.Id.StartsWith("l:", StringComparison.Ordinal) ? e.Id[2..] : e.Id;
        return $"lanvorio-{project:N}-{local}-floor-{floor}";
    }

    /// <summary>The numeric text id of a key: its FNV-1a hash folded into a fixed range.</summary>
    public static ulong FloorTextId(string key) => 1_500_000_000UL + FNV1A64HashAlgorithm.HashString(key) % 600_000_000UL;

    /// <summary>
    /// The persistent id of a device component: the FNV-1a hash of the component's name, mixed and
    /// combined with the entity's hash.
    /// </summary>
    public static ulong PersistentId(ulong entity, string component)
    {
        // The component hash is multiplied, then xor-shifted by 47 bits and multiplied again
        // before it is xored with the entity hash. The outer multiply spreads that result over all
        // 64 bits. Every step wraps modulo 2^64 rather than overflowing.
        const ulong Multiplier = 14313749767032793493UL;
        var b = Multiplier * FNV1A64HashAlgorithm.HashString(component);
        return Multiplier * (entity ^ Multiplier * (b ^ (b >> 47)));
    }

    /// <summary>The hash a resource writes for a <c>NodeRef</c>.</summary>
    public static ulong ReferenceHash(string path) => (ulong)(NodeRef)path;

    /// <summary>Every node in a shaft is named from the shaft's path: <c>&lt;n&gt;_lift</c>, <c>&lt;n&gt;_marker_&lt;i&gt;</c>, <c>&lt;n&gt;_floor_&lt;i&gt;</c>, <c>&lt;n&gt;_door_&lt;i&gt;</c>.</summary>
    public static string Reference(Guid project, ElevatorDefinition e, string part)
        => WorldResourceWriter.NodeReferencePath(project, e.Id.StartsWith("l:", StringComparison.Ordinal)
            ? e.Id[2..] : e.Id, e.Name) + "_" + part;

    public static ElevatorExport Build(Guid project, ElevatorDefinition elevator, Func<string, entEntityTemplate> templates)
    {
        // Everything below reads only the validated elevator, never the one passed in.
        var e = elevator.Validated();
        var type = e.TypeInfo;
        var style = ElevatorTypes.Style(type, e.CabinAppearance);

        var cabin = templates(type.Template)
            ?? throw new FileNotFoundException($"Elevator \"{e.Name}\": its cabin template is missing: {type.Template}");
        var panel = templates("base\\gameplay\\devices\\elevators\\terminals\\elevator_floor_terminal_1.ent")
            ?? throw new FileNotFoundException($"Elevator \"{e.Name}\": the call panel template is missing.");

        var liftTemplate = cabin.Components.Select(c => c.Chunk).OfType<LiftController>().FirstOrDefault()
            ?? throw new InvalidDataException($"{type.Template} has no LiftController.");
        var panelTemplate = panel.Components.Select(c => c.Chunk).OfType<ElevatorFloorTerminalController>().FirstOrDefault()
            ?? throw new InvalidDataException("The call panel has no ElevatorFloorTerminalController.");

        var bounds = ElevatorLayout.Bounds(e);
        var floorCount = e.Floors.Length;

        // References may point ahead, so every path is worked out before any node is written.
        var liftReference = Reference(project, e, "lift");
        // Index i in these arrays is floor i, so marker, panel and door references line up by
        // floor.
        var floorReferences = Enumerable.Range(0, floorCount).Select(i => Reference(project, e, $"marker_{i}")).ToArray();
        var panelReferences = Enumerable.Range(0, floorCount).Select(i => Reference(project, e, $"floor_{i}")).ToArray();
        // The entry is null where the layout places no landing door at that floor; later steps
        // skip the door for such floors.
        var doorReferences = Enumerable.Range(0, floorCount)
            .Select(i => ElevatorLayout.LandingDoor(e, i) is null ? null : Reference(project, e, $"door_{i}")).ToArray();

        var shaftName = e.Id[2..];
        var nodes = ImmutableArray.CreateBuilder<PreparedNode>();
        var devices = ImmutableArray.CreateBuilder<DeviceEntry>();
        var states = ImmutableArray.CreateBuilder<PersistentEntry>();
        var texts = ImmutableArray.CreateBuilder<(string Key, string Value)>();

        // The cabin: a copy of the template's controller, set to the elevator's start floor and speed.
        var controller = (LiftController)liftTemplate.DeepCopy();
        // When the template's persistent state is not a LiftControllerPS, the start floor and
        // speed are not applied and the template's values stay.
        var setup = controller.PersistentState?.Chunk as LiftControllerPS;
        if (setup is not null)
        {
            setup.LiftSetup ??= new LiftSetup();
            setup.LiftSetup.StartingFloorTerminal = e.StartFloor;
            setup.LiftSetup.LiftSpeed = e.Speed;
        }
        var lift = new worldDeviceNode { EntityTemplate = new CResourceAsyncReference<entEntityTemplate>(type.Template) };

        // An empty cabin appearance falls back to "default".
        lift.AppearanceName = e.CabinAppearance.Length > 0 ? e.CabinAppearance : "default";
        lift.DebugName = e.Name;
        lift.InstanceData = Instance(controller);
        // Each cabin names only its own floor panels.
        lift.DeviceConnections.Add(Connections("ElevatorFloorTerminalControllerPS", panelReferences));
        // The cabin is placed at the start floor, which matches the StartingFloorTerminal set
        // above.
        var liftTransform = ElevatorLayout.Cabin(e, e.StartFloor);

        // Every node of the elevator carries the same bounds, those of the whole layout.
        nodes.Add(new PreparedNode(e.Id + ":lift", lift, liftTransform, liftReference, bounds));
        var liftHash = ReferenceHash(liftReference);
        devices.Add(new DeviceEntry(liftHash, "LiftControllerPS", liftTransform.Position, ImmutableArray<ulong>.Empty,
            panelReferences.Select(ReferenceHash).ToImmutableArray()));

        // This copy is taken after the start floor and speed were written, so the saved state
        // carries them too. When the template has no LiftControllerPS, no state entry is added for
        // the cabin.
        if (controller.PersistentState?.Chunk is LiftControllerPS liftState)
            states.Add(new PersistentEntry(PersistentId(liftHash, liftTemplate.Name.GetResolvedText() ?? "controller"), (IRedType)liftState.DeepCopy()));

        for (var i = 0; i < floorCount; i++)
        {
            var floor = e.Floors[i];

            // The travel target, and the panel's own destination for it.
            var marker = new worldStaticMarkerNode { DebugName = e.Name + " · " + floor.Name };

            nodes.Add(new PreparedNode($"{e.Id}:marker:{i}", marker, ElevatorLayout.Marker(e, i), floorReferences[i], bounds));

            // Every floor gets its own deep copy, so changing one panel's state leaves the
            // template and the other panels untouched.
            var panelController = (ElevatorFloorTerminalController)panelTemplate.DeepCopy();
            var panelState = panelController.PersistentState?.Chunk as ElevatorFloorTerminalControllerPS
                ?? throw new InvalidDataException("The call panel has no persistent state.");
            var textKey = FloorTextKey(project, e, i);
            texts.Add((textKey, floor.Name));
            panelState.ElevatorFloorSetup = FloorSetup(floorReferences[i], floor.Name, textKey, type.CabinDoors);

            var panelNode = new worldDeviceNode { EntityTemplate = new CResourceAsyncReference<entEntityTemplate>("base\\gameplay\\devices\\elevators\\terminals\\elevator_floor_terminal_1.ent"),
                AppearanceName = ElevatorTypes.PanelAppearance(style),
                DebugName = e.Name + " · " + floor.Name + " · panel",
                InstanceData = Instance(panelController) };

            if (doorReferences[i] is { } floorDoor)
                panelNode.DeviceConnections.Add(Connections("DoorControllerPS", [floorDoor]));
            var panelTransform = ElevatorLayout.Panel(e, i);

            nodes.Add(new PreparedNode($"{e.Id}:panel:{i}", panelNode, panelTransform, panelReferences[i], bounds));
            var panelHash = ReferenceHash(panelReferences[i]);
            // The panel's parent is the cabin, and its child is its landing door if it has one.
            // This mirrors the cabin's own list of panels as children.
            devices.Add(new DeviceEntry(panelHash, "ElevatorFloorTerminalControllerPS", panelTransform.Position,
                ImmutableArray.Create(liftHash),
                doorReferences[i] is { } pd ? ImmutableArray.Create(ReferenceHash(pd)) : ImmutableArray<ulong>.Empty));

            // The panel state is copied after its floor setup was assigned, so the saved state
            // holds this floor's marker, name and doors.
            states.Add(new PersistentEntry(PersistentId(panelHash, panelTemplate.Name.GetResolvedText() ?? "controller"), (IRedType)panelState.DeepCopy()));

            // LandingDoor is asked again here to get the placement, and a door is written only
            // when both checks give a value.
            if (doorReferences[i] is { } door
                && ElevatorLayout.LandingDoor(e, i) is { } doorPlacement)
            {
                var doorNode = new worldEntityNode { EntityTemplate = new CResourceAsyncReference<entEntityTemplate>(type.LandingDoor),
                    AppearanceName = ElevatorTypes.LandingDoorLook(type, style),
                    DebugName = e.Name + " · " + floor.Name + " · door" };

                nodes.Add(new PreparedNode($"{e.Id}:door:{i}", doorNode, doorPlacement, door, bounds));
                // The door's only parent is the panel of its floor, and it has no children.
                devices.Add(new DeviceEntry(ReferenceHash(door), "DoorControllerPS", doorPlacement.Position,
                    ImmutableArray.Create(panelHash), ImmutableArray<ulong>.Empty));
            }
        }

        // Collision is produced only when the elevator asks for a shaft; otherwise the export
        // carries null.
        var shaftBox = e.Shaft
            ? new AuthoredCollision("c:elevator-" + shaftName + "-shaft", e.Name + " shaft",
                new(e.Position, ElevatorLayout.Rotation(e, 0), Vector3.One), ElevatorLayout.ShaftShapes(e)).Validated()
            : null;

        return new ElevatorExport(nodes.ToImmutable(), devices.ToImmutable(), states.ToImmutable(), shaftBox, texts.ToImmutable());
    }

    /// <summary>
    /// What a floor says about itself: its marker, its name, the text id it is displayed with, and
    /// which of the cabin's front, left and right doors open there.
    /// </summary>
    static ElevatorFloorSetup FloorSetup(string marker, string name, string textKey, (bool F, bool L, bool R) cabinDoors)
    {
        var setup = new ElevatorFloorSetup
        {
            FloorMarker = marker,
            FloorName = name
        };

        // The id written here must equal the PrimaryKey that TextResource gives the same key,
        // since both call FloorTextId on it; that is what lets the panel find its floor name.
        setup.FloorDisplayName = "LocKey#" + FloorTextId(textKey);
        // The three flags are added in the order front, left, right, which the field's name
        // implies.
        setup.DoorShouldOpenFrontLeftRight.Add(cabinDoors.F);
        setup.DoorShouldOpenFrontLeftRight.Add(cabinDoors.L);
        setup.DoorShouldOpenFrontLeftRight.Add(cabinDoors.R);
        return setup;
    }

    static worldDeviceConnections Connections(string className, IEnumerable<string> references)
    {
        var connections = new worldDeviceConnections { DeviceClassName = className };

        foreach (var reference in references)
            connections.NodeRefs.Add(reference);
        return connections;
    }

    static CHandle<entEntityInstanceData> Instance(entIComponent controller)
    {
        var package = new RedPackage();
        package.Chunks.Add(controller);
        return new CHandle<entEntityInstanceData>(new entEntityInstanceData { Buffer = new DataBuffer { Data = package } });
    }

    /// <summary>The devices resource: every device with its class, position, parents and children.</summary>
    public static CR2WFile DeviceResource(IEnumerable<DeviceEntry> devices)
    {
        var root = new gameDeviceResourceData { Version = 2 };

        foreach (var device in devices)
        {
            var entry = new gameDeviceResourceData_Cls1
            {
                Hash = device.Hash,
                ClassName = device.ClassName,
                NodePosition = new WolvenKit.RED4.Types.Vector3 { X = device.Position.X, Y = device.Position.Y, Z = device.Position.Z }
            };

            foreach (var parent in device.Parents) entry.Parents.Add(parent);
            foreach (var child in device.Children) entry.Children.Add(child);
            root.Unk1.Add(entry);
        }

        return new CR2WFile
        {
            RootChunk = new gameDeviceResource { Data = new CHandle<gameDeviceResourceData>(root) }
        };
    }

    /// <summary>
    /// Our own text for our own labels: one on-screen entry per key, under its numeric id, with the
    /// same words for both variants.
    /// </summary>
    public static CR2WFile TextResource(IEnumerable<(string Key, string Value)> texts)
    {
        var root = new localizationPersistenceOnScreenEntries();

        foreach (var (secondary, value) in texts)
        {
            root.Entries.Add(new localizationPersistenceOnScreenEntry
            {
                PrimaryKey = FloorTextId(secondary),
                SecondaryKey = secondary,
                FemaleVariant = value,
                MaleVariant = value
            });
        }

        return new CR2WFile
        {
            RootChunk = new JsonResource { Root = new CHandle<ISerializable>(root) }
        };
    }

    /// <summary>
    /// The persistent states, packed into one <see cref="RedPackage"/> as the <c>.psrep</c> resource
    /// holds them, each chunk under its id.
    /// </summary>
    public static CR2WFile StateResource(IEnumerable<PersistentEntry> states)
    {
        var package = new RedPackage();

        foreach (var state in states)
        {
            var chunk = (RedBaseClass)state.State;

            package.Chunks.Add(chunk);
            package.ChunkDictionary[chunk] = state.Id;
        }

        return new CR2WFile
        {
            RootChunk = new gamePersistentStateDataResource
            {
                Buffer = new DataBuffer { Data = package }
            }
        };
    }

    /// <summary>Every language the game ships.</summary>
    public static readonly ImmutableArray<string> Languages = ["en-us", "fr-fr", "de-de", "es-es", "es-mx", "it-it", "pl-pl",
        "pt-br", "ru-ru", "zh-cn", "zh-tw", "jp-jp", "kr-kr", "ar-ar", "cz-cz", "hu-hu", "th-th", "tr-tr", "ua-ua"];
}
