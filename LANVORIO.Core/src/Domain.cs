/*
 * Defines the submesh and geometry records with a binary round trip, plus metadata for an imported
 * sound. Write emits a header (a fixed tag, version 1, submesh count), then per submesh its
 * material, vertex and index counts followed by position, normal, tangent, UV and index blocks.
 * Read expects exactly this order and checks every count and index before building the records.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Text.Json.Serialization;

namespace LANVORIO.Core;

public sealed record CustomSubmesh(
    int Material,
    Vector3[] Positions,
    Vector3[] Normals,
    Vector4[] Tangents,
    Vector2[] Uv,
    uint[] Indices)
{
    /// <summary>
    /// Integer division over a triangle list, so 7 indices count as 2 triangles.
    /// </summary>
    public int TriangleCount => Indices.Length / 3;
}

public sealed record CustomGeometry(ImmutableArray<CustomSubmesh> Submeshes)
{
    /// <summary>
    /// Recomputed on each access from the positions of all submeshes.
    /// </summary>
    public Bounds3 Bounds => Bounds3.From(Submeshes.SelectMany(s => s.Positions));

    public void Write(Stream stream)
    {
        // leaveOpen keeps the caller's stream usable after the writer is disposed and flushed.
        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        // The tag and version written here are what Read checks first, so both must change
        // together.
        writer.Write(0x4F45434E); writer.Write(1); writer.Write(Submeshes.Length);
        foreach (var submesh in Submeshes)
        {
            writer.Write(submesh.Material); writer.Write(submesh.Positions.Length); writer.Write(submesh.Indices.Length);
            foreach (var p in submesh.Positions) { writer.Write(p.X); writer.Write(p.Y); writer.Write(p.Z); }
            foreach (var n in submesh.Normals) { writer.Write(n.X); writer.Write(n.Y); writer.Write(n.Z); }
            foreach (var t in submesh.Tangents) { writer.Write(t.X); writer.Write(t.Y); writer.Write(t.Z); writer.Write(t.W); }
            foreach (var uv in submesh.Uv) { writer.Write(uv.X); writer.Write(uv.Y); }
            foreach (var index in submesh.Indices) writer.Write(index);
        }
    }

    public static CustomGeometry Read(Stream stream)
    {
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        // The version is read only when the tag matched, because || short-circuits.
        if (reader.ReadInt32() != 0x4F45434E || reader.ReadInt32() != 1) throw new InvalidDataException("Not an LANVORIO custom geometry file.");
        var submeshCount = reader.ReadInt32();
        // Caps the count before the builder reserves capacity from it.
        if (submeshCount is < 0 or > 4096) throw new InvalidDataException("Invalid submesh count.");
        var submeshes = ImmutableArray.CreateBuilder<CustomSubmesh>(submeshCount);
        for (var s = 0; s < submeshCount; s++)
        {
            var material = reader.ReadInt32(); var vertexCount = reader.ReadInt32(); var indexCount = reader.ReadInt32();
            // Limits the allocation sizes before the arrays are created; 10,000,000 vertices
            // already need 120 MB for positions alone.
            if (vertexCount is < 0 or > 10_000_000 || indexCount is < 0 or > 60_000_000) throw new InvalidDataException("Invalid submesh size.");
            // Every attribute array takes the vertex count, so the stream must hold that many
            // entries of each kind.
            var positions = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var tangents = new Vector4[vertexCount]; var uv = new Vector2[vertexCount]; var indices = new uint[indexCount];
            for (var i = 0; i < vertexCount; i++) positions[i] = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            for (var i = 0; i < vertexCount; i++) normals[i] = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            for (var i = 0; i < vertexCount; i++) tangents[i] = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            for (var i = 0; i < vertexCount; i++) uv[i] = new(reader.ReadSingle(), reader.ReadSingle());
            // Each index must name an existing vertex: with 3 vertices, only 0 to 2 pass.
            for (var i = 0; i < indexCount; i++) { indices[i] = reader.ReadUInt32(); if (indices[i] >= vertexCount) throw new InvalidDataException("Index out of range."); }
            submeshes.Add(new(material, positions, normals, tangents, uv, indices));
        }
        // MoveToImmutable needs the count to equal the capacity, and the loop adds exactly
        // submeshCount items.
        return new(submeshes.MoveToImmutable());
    }
}

public sealed record CustomSoundInfo(string Id, string Name)
{
    public int Version { get; init; } = 1;
    public string File { get; init; } = "";
    public string SourceFile { get; init; } = "";
    /// <summary>
    /// Both timestamps default to the moment of construction in UTC unless an initializer sets
    /// them.
    /// </summary>
    public DateTimeOffset Created { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset Modified { get; init; } = DateTimeOffset.UtcNow;
    public double Duration { get; init; }
    public int SampleRate { get; init; }
    public int Channels { get; init; }
    public long Bytes { get; init; }
    public bool Converted { get; init; }
    public string Credits { get; init; } = "";
    public ImmutableArray<string> Warnings { get; init; } = ImmutableArray<string>.Empty;
    [JsonIgnore]
    public string Extension => Path.GetExtension(File).ToLowerInvariant();
    [JsonIgnore]
    public string PublishedPath => $"sounds/{Id}{Extension}";
    [JsonIgnore]
    public string DurationText => Duration >= 60 ? $"{(int)(Duration / 60)}:{(Duration % 60):00}" : $"{Duration:0.0} s";
}
