/*
 * Points named material slots of a mesh at external depot paths. Write parses the mesh bytes and
 * passes the root mesh to Apply, which changes it in place. Write then serializes it and parses
 * the result again to check each slot. Apply reuses an external material whose path matches
 * case-insensitively, or appends a new reference. It then marks the slot as non-local and sets it
 * to that index.
 */
using System.IO;
using LANVORIO.Formats.CustomMeshes;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

public static class MaterialVariants
{
    /// <summary>
    /// Points each named slot of a copy of the mesh at the given depot path.
    /// </summary>
    public static byte[] Write(byte[] mesh, IReadOnlyDictionary<string, string> slots)
    {
        using var file = CustomCr2w.Read(mesh);
        if (file.RootChunk is not CMesh meshbase)
        {
            throw new InvalidDataException("Not a mesh.");
        }

        // The root chunk is edited in place, so the writer below serializes the changed slots.
        Apply(meshbase, slots);

        using var buffer = new MemoryStream();
        // The writer is disposed in its own block, flushing it before ToArray; leaveOpen keeps the
        // buffer readable afterwards.
        using (var writer = new CR2WWriter(buffer, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.WriteFile(file);
        }
        var bytes = buffer.ToArray();

        // Parsing the output again confirms it reads as a mesh and keeps every requested slot.
        using var written = CustomCr2w.Read(bytes);
        if (written.RootChunk is not CMesh result)
        {
            throw new InvalidDataException("A mesh variant cannot be read back.");
        }
        foreach (var (slot, path) in slots)
        {
            var entry = result.MaterialEntries.FirstOrDefault(x => x.Name.ToString() == slot);
            // A slot passes only if it exists, is non-local, has an in-range index and that
            // material's path matches. An empty slot map passes unchecked.
            if (entry is not null
                && !(bool)entry.IsLocalInstance
                && (ushort)entry.Index < result.ExternalMaterials.Count
                && string.Equals(result.ExternalMaterials[(ushort)entry.Index].DepotPath.GetResolvedText(), path, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            throw new InvalidDataException($"The mesh variant's slot {slot} does not refer to {path}.");
        }
        return bytes;
    }

    public static void Apply(CMesh mesh, IReadOnlyDictionary<string, string> slots)
    {
        foreach (var (slot, path) in slots)
        {
            // A missing slot throws, but slots handled before it stay changed.
            var entry = mesh.MaterialEntries.FirstOrDefault(e => e.Name.ToString() == slot)
                ?? throw new InvalidDataException($"The mesh has no slot {slot}.");
            // With no match, FirstOrDefault yields index 0, so the check below rechecks the path.
            // With materials [a, b] and path c, index 0 holds a, so c is appended at index 2.
            var index = mesh.ExternalMaterials
                .Select((m, i) => (Material: m, Index: i))
                .FirstOrDefault(x => string.Equals(x.Material.DepotPath.GetResolvedText(), path, StringComparison.OrdinalIgnoreCase))
                .Index;
            if (index >= mesh.ExternalMaterials.Count
                || !string.Equals(mesh.ExternalMaterials[index].DepotPath.GetResolvedText(), path, StringComparison.OrdinalIgnoreCase))
            {
                index = mesh.ExternalMaterials.Count;
                mesh.ExternalMaterials.Add(new CResourceAsyncReference<IMaterial>(path));
            }
            entry.IsLocalInstance = false;
            entry.Index = (ushort)index;
        }
    }
}
