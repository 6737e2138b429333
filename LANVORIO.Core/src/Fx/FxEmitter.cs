/*
 * Describes one particle emitter as init-only settings: drawer, material, modules, meshes, timing
 * and spawn values, with defaults such as 100 max particles, a duration of 1 and a zero birth
 * rate. Drawable combines Drawer, Meshes and Material.Shader to decide whether the emitter can be
 * rendered.
 */
using System.Numerics;

namespace LANVORIO.Core.Fx;

public sealed class FxEmitter
{
    public string Name { get; init; } = "";

    public FxDrawer Drawer { get; init; }

    public int MaxParticles { get; init; } = 100;

    public float PivotOffset { get; init; }

    public float StretchPerVelocity { get; init; }

    public FxModule[] Modules { get; init; } = Array.Empty<FxModule>();

    public string[] Meshes { get; init; } = Array.Empty<string>();

    public FxMaterial Material { get; init; } = new();

    public Vector3 Orientation { get; init; }

    public FxMeshOrientation MeshOrientation { get; init; }

    public int Loops { get; init; }

    public float Duration { get; init; } = 1f;

    public float DurationLow { get; init; } = -1f;

    public float Delay { get; init; }

    public float DelayLow { get; init; } = -1f;

    public bool DelayOnce { get; init; }

    public int InitialParticles { get; init; }

    public FxValue BirthRate { get; init; } = FxValue.Zero;

    public FxBurst[] Bursts { get; init; } = Array.Empty<FxBurst>();

    public float TexturesPerUnit { get; init; } = 1f;

    public bool Local { get; init; }

    public bool Sorted { get; init; }
    /// <summary>
    /// Only mesh emitters with at least one mesh and a mesh shader, or other drawers whose shader
    /// is one the reader knows (generic or blackbody), count as drawable.
    /// </summary>
    public bool Drawable
    {
        get
        {
            switch (Drawer)
            {
                // Both conditions must hold, so a mesh emitter with the Mesh shader but an empty
                // Meshes array is not drawable.
                case FxDrawer.Mesh: return Meshes.Length > 0 && Material.Shader == FxShader.Mesh;
                // These drawers return false whatever their material or shader.
                case FxDrawer.Screen:
                case FxDrawer.Trail: case FxDrawer.FacingTrail:
                case FxDrawer.Beam: case FxDrawer.FacingBeam:
                    return false;
                // Any unlisted drawer value also lands here; for example, a Mesh shader on such a
                // drawer gives false.
                default: return Material.Shader is FxShader.Generic or FxShader.Blackbody;
            }
        }
    }
}
