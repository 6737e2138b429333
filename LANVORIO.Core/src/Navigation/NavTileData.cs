/*
 * Keeps a tile's serialised bytes deflate-compressed alongside a source string, restores the tile
 * on demand, and fingerprints the compressed bytes with a cached short SHA-256 hash.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace LANVORIO.Core.Navigation;

/// <summary>
/// A deflate-compressed navigation tile together with its source.
/// </summary>
public sealed record NavTileData(byte[] Data, string Source)
{
    private string _hash;

    private readonly byte[] _data = Data;

    /// <summary>
    /// Replacing the bytes, as a with-expression can, clears the cached hash so it is recomputed
    /// from the new data.
    /// </summary>
    public byte[] Data { get => _data; init { _data = value; _hash = null; } }

    public string Source { get; init; } = Source;

    /// <summary>
    /// Short hash of the compressed bytes, for fingerprinting.
    /// </summary>
    [JsonIgnore]
    public string Hash => _hash ??= Convert.ToHexString(SHA256.HashData(Data))[..16];

    public static NavTileData From(NavTile tile, string source)
    {
        using var output = new MemoryStream();
        // The deflate stream leaves output open and is disposed before ToArray, so its final
        // compressed block is flushed into output first.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
            deflate.Write(tile.Write());
        return new NavTileData(output.ToArray(), source);
    }

    public NavTile Read() => NavTile.Read(Bytes());

    public byte[] Bytes()
    {
        using var deflate = new DeflateStream(new MemoryStream(Data), CompressionMode.Decompress);
        using var output = new MemoryStream();
        deflate.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>Equal when the stored bytes and the source match.</summary>
    public bool Equals(NavTileData other) =>
        other != null && Source == other.Source && (ReferenceEquals(Data, other.Data) ||
                                                    Data.AsSpan().SequenceEqual(other.Data));

    /// <summary>
    /// Hashes only the data fingerprint, so records with equal bytes get equal hashes whatever
    /// their source, which agrees with Equals.
    /// </summary>
    public override int GetHashCode() => Hash.GetHashCode(StringComparison.Ordinal);
}
