// Part of the game-install stand-in: what the authoring jobs start from beside the world. A static decoration mesh the
// custom mesh cook starts its record from, the traffic lanes' spatial file the traffic export rewrites, and a steam
// effect with the particle system it plays, for the Add panel's effects.
using LANVORIO.Formats.Traffic;
using WolvenKit.RED4.Types;

namespace LANVORIO.Stubs;

public static partial class GameInstall
{
    /// <summary>The first of the static decoration meshes the custom mesh cook tries.</summary>
    public const string DeskLampMesh = @"base\environment\decoration\lighting\residential\poor_desk_lamp\poor_desk_lamp_f.mesh";
    public const string SteamEffect = @"base\fx\environment\steam\steam_vent.effect";
    public const string SteamParticles = @"base\fx\environment\steam\steam_vent.particle";
    /// <summary>The generic particle material, named for its shader; the readers take only its name.</summary>
    private const string ParticleMaterial = @"base\fx\_materials\particles_generic.mt";

    private static IEnumerable<(string, byte[])> Authoring()
    {
        yield return (DeskLampMesh, Cr2w(Mesh(Cuboid(0.1f, 0.1f, 0.4f), "lamp", local: Material(0.8f, 0.8f, 0.75f))));
        yield return (SteamParticles, Cr2w(new CParticleSystem
        {
            AutoHideDistance = 50f,
            BoundingBox = Box(-1, -1, 0, 1, 1, 4),
            Emitters =
            {
                new CParticleEmitter
                {
                    EditorName = "steam", IsEnabled = true, MaxParticles = 64u, Material = new(ParticleMaterial),
                    Lods =
                    {
                        new CParticleEmitterLOD
                        {
                            IsEnabled = true, BirthRate = new CEvaluatorFloatConst { Value = 8f },
                            EmitterDurationSettings = { EmitterDuration = 2f },
                        },
                    },
                    Modules =
                    {
                        new CParticleInitializerLifeTime { IsEnabled = true, LifeTime = new CEvaluatorFloatConst { Value = 2f } },
                        new CParticleInitializerVelocity { IsEnabled = true, Scale = 1f, Velocity = new CEvaluatorVectorConst { Value = V4(0, 0, 1, 0) } },
                        new CParticleInitializerSize { IsEnabled = true, Scale = 1f, Size = new CEvaluatorVectorConst { Value = V4(0.4f, 0.4f, 0, 0) } },
                    },
                },
            },
        }));
        yield return (SteamEffect, Cr2w(new worldEffect
        {
            Length = 2f,
            EffectLoops = { new effectLoopData { StartTime = 0f, EndTime = 2f } },
            TrackRoot = new effectTrackGroup
            {
                Tracks = { new effectTrack { Items = { new effectTrackItemParticles { ParticleSystem = new(SteamParticles), TimeDuration = 2f } } } },
            },
        }));
    }

    /// <summary>The lanes' spatial file, in the traffic reader's own layout: one identity per lane in lane order, and
    /// the lanes of the one road in one group, which is also the neighbour group every lane names (index 0).</summary>
    private static (string, byte[]) Spatial(params worldTrafficLanePersistent[] lanes)
    {
        var grid = new TrafficSpatialData();
        grid.Identities.AddRange(lanes.Select((lane, i) => (TrafficExporter.Id(lane), i)));
        List<ushort> road = [.. lanes.Select((_, i) => (ushort)i)];
        grid.Groups.Add((road, 0));
        var spatial = new worldTrafficPersistentSpatialResource { Buffer = grid.Write() };
        spatial.NeighborGroups.Add(new CArray<CUInt16>(road.Select(i => (CUInt16)i).ToList()));
        return (TrafficNetwork.SpatialPath, Cr2w(spatial));
    }
}
