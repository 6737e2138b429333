using System.Runtime.InteropServices;
using LANVORIO.Core;

namespace LANVORIO.Formats;

public sealed partial class TextureDiskCache {
    /// <summary>
    /// Stores a decoded texture: the header (count = mips, third = encoding), one row pitch and length per mip,
    /// the mip bytes, then the digest of all that. Written through a temporary file, so a reader sees the old or
    /// the new entry whole; a failed write leaves no entry.
    /// </summary>
    public void Store(string key, TextureData texture) {
        if (texture.Mips.Length is 0 or > MaximumMips || texture.RowPitches.Length != texture.Mips.Length) return;
        var body = new byte[24 + texture.Mips.Length * 8 + texture.Mips.Sum(m => m.Length)];
        Head(body, false, texture.Srgb, texture.Width, texture.Height, (int)texture.Encoding, texture.Mips.Length);
        int at = 24;
        for (int i = 0; i < texture.Mips.Length; i++) {
            MemoryMarshal.Write(body.AsSpan(at), texture.RowPitches[i]); MemoryMarshal.Write(body.AsSpan(at + 4), texture.Mips[i].Length);
            at += 8;
        }
        foreach (byte[] mip in texture.Mips) { mip.CopyTo(body, at); at += mip.Length; }
        Write(key, body);
    }

    /// <summary>Stores a decoded mask: the header (third = layers, count = 1), the planes, then the digest.</summary>
    public void Store(string key, MaskData mask) {
        if (mask.Layers is <= 0 or > MaximumLayers) return;
        var body = new byte[24 + mask.Pixels.Length];
        Head(body, true, false, mask.Width, mask.Height, mask.Layers, 1);
        mask.Pixels.CopyTo(body, 24);
        Write(key, body);
    }

    /// <summary>The entry as a <see cref="TextureData"/> or a <see cref="MaskData"/>, as <paramref name="mask"/>
    /// asks; null when absent or of the other kind. An entry that fails its digest or layout is deleted.</summary>
    object? Read(string key, bool mask) {
        string path = System.IO.Path.Combine(_directory, key + ".tex");
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Interlocked.Increment(ref _misses); return null; }
        object? value = null;
        try {
            if (bytes.Length < 32 || MemoryMarshal.Read<uint>(bytes) != Magic || MemoryMarshal.Read<ulong>(bytes.AsSpan(bytes.Length - 8)) != Sum(bytes.AsSpan(0, bytes.Length - 8), Magic))
                throw new InvalidDataException("Damaged texture cache entry.");
            bool isMask = bytes[4] == 1, srgb = bytes[5] == 1;
            int width = MemoryMarshal.Read<int>(bytes.AsSpan(8)), height = MemoryMarshal.Read<int>(bytes.AsSpan(12));
            int third = MemoryMarshal.Read<int>(bytes.AsSpan(16)), count = MemoryMarshal.Read<int>(bytes.AsSpan(20));
            int end = bytes.Length - 8;
            if (isMask == mask && isMask) {
                if (third is <= 0 or > MaximumLayers || (long)width * height * third != end - 24) throw new InvalidDataException("Damaged mask entry.");
                value = new MaskData(width, height, third, bytes.AsSpan(24, end - 24).ToArray());
            } else if (isMask == mask) {
                if (count is <= 0 or > MaximumMips || 24 + count * 8 > end) throw new InvalidDataException("Damaged texture entry.");
                var pitches = new int[count];
                var mips = new byte[count][];
                int at = 24 + count * 8;
                for (int i = 0; i < count; i++) {
                    pitches[i] = MemoryMarshal.Read<int>(bytes.AsSpan(24 + i * 8));
                    int length = MemoryMarshal.Read<int>(bytes.AsSpan(28 + i * 8));
                    if (length < 0 || at + length > end) throw new InvalidDataException("Damaged texture entry.");
                    mips[i] = bytes.AsSpan(at, length).ToArray();
                    at += length;
                }
                value = new TextureData(width, height, (TextureEncoding)third, srgb, mips, pitches);
            }
        } catch (InvalidDataException) {
            try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        if (value is null) Interlocked.Increment(ref _misses);
        else {
            Interlocked.Increment(ref _hits);
            // Trimming drops the oldest write time first, so a read keeps an entry in use.
            try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return value;
    }

    void Write(string key, byte[] body) {
        string destination = System.IO.Path.Combine(_directory, key + ".tex"), temporary = $"{destination}.tmp-{Guid.NewGuid():N}";
        try {
            using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                output.Write(body);
                Span<byte> digest = stackalloc byte[8];
                MemoryMarshal.Write(digest, Sum(body, Magic));
                output.Write(digest);
            }
            File.Move(temporary, destination, true);
            if (Interlocked.Add(ref _bytes, body.Length + 8) > _budget || Interlocked.Increment(ref _writes) % 1024 == 0) ScheduleTrim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }
}
