/*
 * Pins the names that enum values print with across the Core, Fx, Import, Navigation and Terrain
 * enums. Each case goes through xUnit's Theory as an Enum and compares ToString with the expected
 * text. For flag combinations ToString joins member names with a comma and a space, so each
 * expected string fixes both which names appear and their order.
 */
using LANVORIO.Core;
using LANVORIO.Core.Fx;
using LANVORIO.Core.Import;
using LANVORIO.Core.Navigation;
using LANVORIO.Core.Terrain;
using Xunit;

namespace LANVORIO.Tests.Core;

/// <summary>
/// Renaming a Core member, or adding a member that shares its value, can change the printed name,
/// and these cases then fail.
/// </summary>
public class EnumNameTests
{
    // The names the other parts use are aliases: a value still prints (in reports, the automation's
    // JSON, default names) under its Core name.
    [Theory]
    [InlineData(ElementKind.ParticleSystem, "Particle")]
    [InlineData(ElementKind.PropEffect, "Effect")]
    [InlineData(ElementKind.SpeakerEmitter, "Sound")]
    [InlineData(ElementKind.WorldEntity, "Entity")]
    [InlineData(ElementKind.IstStaticSound, "CustomSound")]
    [InlineData(ElementKind.Trigger, "Interior")]
    [InlineData(TrafficLaneFlags.UnkA, "FromRoadSpline")]
    [InlineData(TrafficLaneFlags.TwoWay, "Bidirectional")]
    [InlineData(TrafficLaneFlags.Driving | TrafficLaneFlags.TwoWayLanes | TrafficLaneFlags.Crosswalk, "Bidirectional, Road, CrossWalk")]
    [InlineData(TrafficLaneFlags.UnkH | TrafficLaneFlags.UnkF | TrafficLaneFlags.Ped, "Pavement, Intersection, TrafficDisabled")]
    [InlineData(TextureEncoding.Dxt3, "BC2")]
    [InlineData(TextureEncoding.Uncompressed32, "Rgba8")]
    [InlineData(FxModuleKind.Lifetime, "LifeTime")]
    [InlineData(FxModuleKind.Box, "SpawnBox")]
    [InlineData(FxModuleKind.Sphere, "SpawnSphere")]
    [InlineData(FxModuleKind.Circle, "SpawnCircle")]
    [InlineData(FxModuleKind.Turbulize, "VelocityTurbulize")]
    [InlineData(TerrainBrushKind.Height, "Raise")]
    [InlineData(TerrainBrushKind.Plateau, "Flatten")]
    [InlineData(TerrainBrushKind.Add, "Mountain")]
    [InlineData(LightKind.Omni, "Point")]
    [InlineData(NoteKind.Measure, "Box")]
    [InlineData(CustomMaterialKind.GameFile, "Game")]
    [InlineData(SurfaceKind.WindowCard, "Window")]
    [InlineData(ImportedKind.Element, "Entity")]
    [InlineData(FxDrawer.Generic, "Billboard")]
    public void AnAliasPrintsAsItsCoreName(Enum value, string name) => Assert.Equal(name, value.ToString());
}
