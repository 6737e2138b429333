/*
 * Collect walks every emitter of every system in a playback and fills one reused ParticleBatch per
 * (emitter, slot) pair. Sprite drawers use a single slot, and mesh drawers use one slot per mesh.
 * Fill writes sprite instances, adding plane axes for plane drawers and velocity stretch for the
 * common drawer. FillMeshes writes one instance per particle in its slot and packs a rotation
 * quaternion into the Axis and Pivot channels. Batches live on in the caller's cache between
 * calls, so their instance arrays are reused. Coverage reports how many of a system's emitters are
 * drawable.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Core.Fx;
using LANVORIO.Render;

namespace LANVORIO.Studio.Viewport;

/// <summary>
/// Turns live emitter particles into <see cref="ParticleBatch"/> draw descriptions. Spawn
/// positions are simulated in the emitter's local space (where the spawn shape samples well-ordered
/// coordinates); the emitter's own world transform takes them the last step.
/// </summary>
internal static class FxBatches
{
    /// <summary>Batches of every emitter in <paramref name="playback"/>; <paramref name="particles"/> counts the budget.</summary>
    public static void Collect(
        FxPlayback playback, Dictionary<(FxEmitterInstance emitter, int slot), ParticleBatch> cache,
        in Matrix4x4 toWorld, List<ParticleBatch> output, ref int particles, int budget)
    {
        // Every batch gets the view-space position of the transform's translation as its Center.
        Vector3 centre = Coordinates.GameToView(toWorld.Translation);
        foreach (FxSystemInstance system in playback.Systems)
        foreach (FxEmitterInstance emitter in system.Emitters)
        {
            // The budget is tested against the emitter's whole count, so an emitter that does not
            // fit is skipped whole. For example, with particles 900, a count of 200 and a budget
            // of 1000, the emitter draws nothing, even if one of its mesh slots alone would fit.
            if (emitter.Count == 0 || particles + emitter.Count > budget || !emitter.Emitter.Drawable) continue;
            bool meshDrawer = emitter.Emitter.Drawer == FxDrawer.Mesh;
            int slots = meshDrawer ? emitter.Emitter.Meshes.Length : 1;
            for (int slot = 0; slot < slots; slot++)
            {
                // A batch is made once per pair and its Mesh hash is set only then. Non-mesh
                // drawers use Mesh 0.
                if (!cache.TryGetValue((emitter, slot), out ParticleBatch? batch))
                    cache[(emitter, slot)] = batch = new ParticleBatch { Emitter = emitter.Emitter, Mesh = meshDrawer ? CustomMeshInfo.Fnv1a64(emitter.Emitter.Meshes[slot]) : 0 };
                if (meshDrawer) FillMeshes(batch, emitter, slot, in toWorld, centre);
                else Fill(batch, emitter, in toWorld, centre);
                // A mesh slot that no particle chose fills to zero and is left out of the output
                // and the count.
                if (batch.Count == 0) continue;
                particles += batch.Count;
                output.Add(batch);
            }
        }
        // The purge runs only once the cache holds more than 64 entries, and it removes only
        // entries whose emitter has finished.
        if (cache.Count > 64)
            foreach ((FxEmitterInstance emitter, int slot) key in cache.Keys.Where(e => e.emitter.Finished).ToList())
                cache.Remove(key);
    }

    private static void Fill(ParticleBatch batch, FxEmitterInstance emitter, in Matrix4x4 toWorld, Vector3 centre)
    {
        int count = emitter.Count;
        FxEmitter settings = emitter.Emitter;
        if (batch.Instances.Length < count)
            batch.Instances = new ParticleInstance[Math.Max(count, Math.Min(settings.MaxParticles, 4096))];
        batch.Count = count;
        batch.Center = centre;

        bool stretched = settings.Drawer == FxDrawer.Common;
        if (settings.Drawer == FxDrawer.Plane)
        {
            Vector3 o = settings.Orientation;
            // The orientation is applied before the world transform. The plane axes are that
            // frame's X and Y unit vectors, renormalized and converted to view space.
            Matrix4x4 frame = Matrix4x4.CreateFromQuaternion(new EulerAngles(o.Y, o.X, o.Z).ToQuaternion()) * toWorld;
            batch.PlaneU = Coordinates.GameToView(Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, frame)));
            batch.PlaneV = Coordinates.GameToView(Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, frame)));
        }

        for (int p = 0; p < count; p++)
        {
            ref FxParticle particle = ref emitter.Particles[p];
            ref ParticleInstance into = ref batch.Instances[p];
            into.Position = Coordinates.GameToView(emitter.WorldPosition(ref particle, in toWorld));
            into.Rotation = particle.Rotation;
            // Negative sizes are made positive here.
            into.Size = new Vector2(MathF.Abs(particle.Size.X), MathF.Abs(particle.Size.Y));
            into.Frame = particle.Frame;
            into.Color = new Vector4(particle.Color, particle.Alpha);
            into.Pivot = settings.PivotOffset;
            if (stretched)
            {
                Vector3 dir = Coordinates.GameToView(emitter.WorldDirection(particle.Velocity, in toWorld));
                into.Axis = dir;
                // Stretch grows linearly with view-space speed. For example, a speed of 4 with
                // StretchPerVelocity 0.25 gives a stretch of 2.
                into.Stretch = 1f + dir.Length() * settings.StretchPerVelocity;
            }
            else
            {
                into.Axis = default;
                into.Stretch = 1f;
            }
        }
    }

    /// <summary>Mesh-emitter particles grouped under one slot's mesh: position, scale and a faced quaternion packed into the batch's pivot/axis channels (the mesh renderer reads them as such).</summary>
    private static void FillMeshes(ParticleBatch batch, FxEmitterInstance emitter, int mesh, in Matrix4x4 toWorld, Vector3 centre)
    {
        FxEmitter settings = emitter.Emitter;
        int count = 0;
        if (batch.Instances.Length < emitter.Count)
            batch.Instances = new ParticleInstance[Math.Max(emitter.Count, Math.Min(settings.MaxParticles, 4096))];
        batch.Center = centre;
        Quaternion emitterRotation = Quaternion.CreateFromRotationMatrix(toWorld);
        for (int p = 0; p < emitter.Count; p++)
        {
            ref FxParticle particle = ref emitter.Particles[p];
            // With a single mesh, every particle lands in slot 0 whatever its Mesh value is.
            if (settings.Meshes.Length > 1 && particle.Mesh != mesh) continue;
            ref ParticleInstance into = ref batch.Instances[count++];
            into.Position = Coordinates.GameToView(emitter.WorldPosition(ref particle, in toWorld));
            // A three-axis scale spread across channels: X and Z go in Size, and Y goes in Frame.
            into.Size = new Vector2(MathF.Abs(particle.Size.X), MathF.Abs(particle.Size.Z));
            into.Frame = MathF.Abs(particle.Size.Y);
            into.Rotation = 0;
            into.Stretch = 1f;
            into.Color = new Vector4(Vector3.Clamp(particle.Color, Vector3.Zero, Vector3.One), particle.Alpha);

            Quaternion facing;
            if (settings.MeshOrientation == FxMeshOrientation.Emitter)
                facing = emitterRotation;
            else if (settings.MeshOrientation == FxMeshOrientation.Velocity)
            {
                Vector3 v = emitter.WorldDirection(particle.Velocity, in toWorld);
                // Near-zero velocities fall back to the emitter rotation, because normalizing them
                // would give non-finite values.
                facing = v.LengthSquared() > 1e-8f ? Between(Vector3.UnitY, Vector3.Normalize(v)) : emitterRotation;
            }
            else facing = emitterRotation * new EulerAngles(particle.Rotation3D.Z * 180f / MathF.PI, particle.Rotation3D.X * 180f / MathF.PI, particle.Rotation3D.Y * 180f / MathF.PI).ToQuaternion();
            // The quaternion's vector part goes to Axis in view coordinates, and its W goes to
            // Pivot.
            into.Axis = Coordinates.GameToView(new Vector3(facing.X, facing.Y, facing.Z));
            into.Pivot = facing.W;
        }
        batch.Count = count;
    }

    private static Quaternion Between(Vector3 from, Vector3 to)
    {
        float dot = Vector3.Dot(from, to);
        // For nearly opposite vectors the cross product vanishes, so a half turn about Z is used,
        // which is perpendicular to the UnitY source.
        if (dot < -0.9999f) return Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI);
        // A quaternion of (cross, 1 + dot), once normalized, rotates from onto to. For example,
        // from Y to X gives (0, 0, -1, 1), which normalizes to -90° about Z.
        return Quaternion.Normalize(new Quaternion(Vector3.Cross(from, to), 1f + dot));
    }

    /// <summary>What the emitter list should say about how much of a system the viewport can draw.</summary>
    public static string Coverage(FxSystem system)
    {
        int drawn = system.Emitters.Count(e => e.Drawable);
        return drawn == system.Emitters.Length
            ? Loc.F("{0} emitters", drawn)
            : Loc.F("{0} of {1} emitters shown", drawn, system.Emitters.Length);
    }
}
