/*
 * Lists a mesh entry's named material slots, each with the surface material and string from
 * ViewedSlot and how often the chosen appearance names it. A missing entry, a failed CR2W parse or
 * a non-mesh root returns an empty list.
 */
using LANVORIO.Core;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex
{
    public IReadOnlyList<MeshMaterialInfo> MeshMaterials(ulong meshHash, CancellationToken cancellation = default, string appearance = "default")
    {
        IReadOnlyList<MeshMaterialInfo> empty = [];
        if (!_entries.TryGetValue(meshHash, out var entry))
            return empty;
        using var stream = ExtractEntry(entry, cancellation);
        using var reader = new CR2WReader(stream);
        reader.ParsingError += SectorReader.TolerateSectorParsingError;
        if (reader.ReadFile(out var file, true) != EFileReadErrorCodes.NoError || file is null)
            return empty;
        using (file)
        {
        if (file.RootChunk is not CMesh mesh)
            return empty;
        var appearances = mesh.Appearances.Select(a => a.Chunk).OfType<meshMeshAppearance>().ToArray();
        // Falls back from the exact name (null means "default") to the first appearance using
        // "pants" or "pants_dirt", then to the first appearance; with none, every count is zero.
        var chosen = appearances.FirstOrDefault(a => a.Name.ToString() == (appearance ?? "default"))
                     ?? appearances.FirstOrDefault(a => a.ChunkMaterials.Select(m => m.ToString()).Any(m => m is "pants" or "pants_dirt"))
                     ?? appearances.FirstOrDefault();
        var clothMarked = (chosen?.ChunkMaterials.Select(m => m.ToString()).ToList()) ?? [];
        var slots = new List<MeshMaterialInfo>();

        foreach (var slot in mesh.MaterialEntries.Select(m => m.Name.ToString()).Where(n => n.Length > 0).Distinct(StringComparer.Ordinal))
        {
            cancellation.ThrowIfCancellationRequested();
            SurfaceMaterial? viewed = null;
            string mve = "";
            // These exceptions leave that slot with a null material and an empty string instead of
            // dropping the other slots.
            try { viewed = ViewedSlot(mesh, slot, meshHash, entry.FileName, out mve); }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or InvalidCastException) { }
            // Chunk materials ["a","b","a"] give slot "a" a count of 2.
            slots.Add(new MeshMaterialInfo(slot, viewed, mve,
                clothMarked.Count(c => c == slot)));
        }
        return slots;
        }
    }
}
