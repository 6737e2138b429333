using System.Collections.Immutable;
using LANVORIO.Core;

namespace LANVORIO.Formats;

/// <summary>
/// Authored output for one selected elevator cabin, shared by `.lanvorio` share exports and runtime bundle
/// overlays.
///
/// `Nodes` and `Devices` carry the device-template data for the controller, doors, and call panels.
/// `States` are optional mid-motion persistent-state overrides consumed by the runtime during
/// selection-aware hydration.
/// </summary>
public sealed record ElevatorExport(
    ImmutableArray<PreparedNode> Nodes,
    ImmutableArray<DeviceEntry> Devices,
    ImmutableArray<PersistentEntry> States,
    AuthoredCollision Shaft,
    ImmutableArray<(string Locator, string Text)> Texts = default);
