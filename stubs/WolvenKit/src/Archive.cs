// Stand-in for the WolvenKit archive classes and hashing. It does not read the game's .archive files: its own .archive
// is a zip whose entries are named by the FNV-1a 64 hash of their depot path, as 16 lower-case hex digits, with the
// depot path (when known) as the entry's comment. Entries may be stored or deflated. The reader keeps the archives it
// opened, until they are disposed, and a resource reference resolves its depot path through them.
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using System.Text;
using WolvenKit.Common.Services;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace WolvenKit.Common.FNV1A
{
    public static class FNV1A64HashAlgorithm
    {
        /// <summary>FNV-1a 64 over the UTF-8 bytes of the text.</summary>
        public static ulong HashString(string text)
        {
            ulong hash = 14695981039346656037ul;
            foreach (var b in Encoding.UTF8.GetBytes(text)) { hash ^= b; hash *= 1099511628211ul; }
            return hash;
        }
    }
}

namespace WolvenKit.Common.Services
{
    public class HashService(bool compute = true) { }
}

namespace WolvenKit.RED4.Types.Pools
{
    /// <summary>The stand-in's names keep their text, so registering one only gives its hash.</summary>
    public static class CNamePool
    {
        public static ulong AddOrGetHash(string name) => Common.FNV1A.FNV1A64HashAlgorithm.HashString(name);
    }
}

namespace WolvenKit.RED4.Archive
{
    public class FileEntry
    {
        private byte[] _sha1;
        internal FileEntry(IO.Archive archive, ulong key, string fileName, uint size)
        {
            Archive = archive;
            Key = key;
            FileName = fileName;
            Size = size;
        }
        public IO.Archive Archive { get; }
        public ulong Key { get; }
        /// <summary>The depot path, or empty when the archive does not name the entry.</summary>
        public string FileName { get; }
        public string Extension => Path.GetExtension(FileName);
        public uint Size { get; }
        public byte[] SHA1Hash => _sha1 ??= SHA1.HashData(Archive.Read(Key));
        public void Extract(Stream output) => output.Write(Archive.Read(Key));
    }
}

namespace WolvenKit.RED4.Archive.IO
{
    public class Archive : IDisposable
    {
        internal Archive(string path) => ArchiveAbsolutePath = path;
        public string ArchiveAbsolutePath { get; }
        public Dictionary<ulong, FileEntry> Files { get; } = [];

        /// <summary>Copies the entry's content; the stand-in's entries are whole, so <paramref name="decompress"/> changes nothing.</summary>
        public void CopyFileToStream(Stream output, ulong hash, bool decompress, MemoryMappedFile mapping = null) => output.Write(Read(hash));

        public void ReleaseFileHandle() { }

        internal byte[] Read(ulong key)
        {
            using var zip = Open(ArchiveAbsolutePath);
            var entry = zip.GetEntry(key.ToString("x16")) ?? throw new FileNotFoundException($"No entry {key:x16} in {ArchiveAbsolutePath}.");
            using var content = entry.Open();
            var bytes = new MemoryStream((int)entry.Length);
            content.CopyTo(bytes);
            return bytes.ToArray();
        }

        internal static ZipArchive Open(string path) =>
            new(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), ZipArchiveMode.Read, false);

        public void Dispose() => ArchiveReader.Close(this);
    }

    public class ArchiveReader
    {
        /// <summary>The archives read and not disposed yet, in the order they were opened.</summary>
        private static readonly List<Archive> Opened = [];

        /// <summary>The root of the CR2W file at the depot path in the first opened archive that holds it, or null.</summary>
        internal static RedBaseClass Resolve(ResourcePath path)
        {
            Archive archive;
            lock (Opened) archive = Opened.FirstOrDefault(a => a.Files.ContainsKey(path.GetRedHash()));
            if (archive == null) return null;
            using var reader = new CR2WReader(new MemoryStream(archive.Read(path.GetRedHash())));
            return reader.ReadFile(out var file) == EFileReadErrorCodes.NoError ? file.RootChunk : null;
        }

        internal static void Close(Archive archive)
        {
            lock (Opened) Opened.Remove(archive);
        }

        public EFileReadErrorCodes ReadArchive(string path, HashService hashService, out Archive archive)
        {
            archive = null;
            try
            {
                using var zip = Archive.Open(path);
                archive = new Archive(Path.GetFullPath(path));
                foreach (var entry in zip.Entries)
                {
                    if (!ulong.TryParse(entry.FullName, System.Globalization.NumberStyles.HexNumber, null, out var key)) continue;
                    archive.Files[key] = new FileEntry(archive, key, entry.Comment ?? "", (uint)entry.Length);
                }
                lock (Opened) Opened.Add(archive);
                return EFileReadErrorCodes.NoError;
            }
            catch (InvalidDataException)
            {
                return EFileReadErrorCodes.UnsupportedVersion;
            }
        }
    }
}
