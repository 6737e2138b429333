using System.Numerics;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using WolvenKit.RED4.Archive.Buffer;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

public sealed record FoliagePopulation(
    FoliageStance[] Stances,
    (int Index, int Count)[] Buckets)
{
    /// <summary>
    /// The population of a resource, written by the decoder itself: positions, scales and rotations are the
    /// buffer's own, and the buckets keep the cell grid undecoded.
    /// </summary>
    public static FoliagePopulation Of(RedBaseClass? resource)
    {
        // Only a compiled foliage resource whose data buffer decodes as a FoliageBuffer has a
        // population; anything else, including null, yields null.
        if (resource is not worldFoliageCompiledResource { DataBuffer.Buffer.Data: FoliageBuffer buffer })
        {
            return null;
        }

        return new FoliagePopulation(
            buffer.Populations.Select(static p => new FoliageStance(
                new Vector3((float)p.Position.X, (float)p.Position.Y, (float)p.Position.Z),
                (float)p.Scale,
                Quaternion.Normalize(new Quaternion(
                    (float)p.Rotation.X, (float)p.Rotation.Y, (float)p.Rotation.Z, (float)p.Rotation.W)))).ToArray(),
            buffer.Buckets.Select(static b => ((int)(uint)b.PopulationSubIndex, (int)(uint)b.PopulationCount)).ToArray());
    }

    /// <summary>The population a host carries as one of its files, under the recorded hash.</summary>
    public static FoliagePopulation Carried(WolvenKit.RED4.Archive.CR2W.CR2WFile holder, ulong hash)
    {
        foreach (var file in holder.EmbeddedFiles)
        {
            // The first embedded file whose name hashes to the value wins; later duplicates are
            // ignored.
            if (file.FileName.GetRedHash() == hash)
            {
                return Of(file.Content);
            }
        }

        // No embedded file matched the hash.
        return null;
    }
}
