// Stand-in for the WolvenKit CR2W file classes and their reader and writer. It does not read the game's files: its own
// format is the magic "CR2W" followed by the object graph as UTF-8 JSON, {"root": ..., "embedded": [{"name", "content"}]},
// where an object whose class differs from the declared one carries "$type" (see RedGraph). Dump writes any object's
// graph the same way, as text.
using System.Text;
using System.Text.Json.Nodes;
using WolvenKit.Core.Interfaces;
using WolvenKit.RED4.Archive.CR2W;
using WolvenKit.RED4.Archive.IO;
using WolvenKit.RED4.Types;

namespace WolvenKit.RED4.Archive.CR2W
{
    /// <summary>A file embedded in a CR2W file under its depot path.</summary>
    public class CR2WEmbeddedFile
    {
        public CName FileName { get; set; }
        public RedBaseClass Content { get; set; }
    }

    public class CR2WFile : IDisposable
    {
        public RedBaseClass RootChunk { get; set; }
        public List<CR2WEmbeddedFile> EmbeddedFiles { get; set; } = [];
        public void Dispose() { }
    }

    public struct CR2WExportInfo { public ushort className; }
    public struct CR2WNameInfo { public uint offset; }

    /// <summary>The header: one export (the root) whose class name is the first string.</summary>
    public class CR2WFileInfo
    {
        public CR2WExportInfo[] ExportInfo { get; set; } = [];
        public CR2WNameInfo[] NameInfo { get; set; } = [];
        public Dictionary<uint, string> StringDict { get; set; } = [];
    }
}

namespace WolvenKit.RED4.Archive.IO
{
    public enum EFileReadErrorCodes { NoError, NoCr2w, UnsupportedVersion }

    public class ParsingErrorEventArgs : EventArgs { }

    /// <summary>Asked when a class in the file is unknown; true skips it (read as null), false fails the read.</summary>
    public delegate bool ParsingErrorEventHandler(ParsingErrorEventArgs args);

    public class CR2WReader(Stream stream) : IDisposable
    {
        public ILoggerService LoggerService { get; set; }
        public event ParsingErrorEventHandler ParsingError;

        public EFileReadErrorCodes ReadFile(out CR2WFile file, bool parseBuffers = true)
        {
            file = null;
            if (Load() is not JsonObject graph) return EFileReadErrorCodes.NoCr2w;
            var reader = new RedGraph(Unknown);
            file = new CR2WFile { RootChunk = (RedBaseClass)reader.Read(graph["root"], typeof(RedBaseClass)) };
            foreach (var embedded in graph["embedded"]?.AsArray() ?? [])
                file.EmbeddedFiles.Add(new CR2WEmbeddedFile
                {
                    FileName = (string)embedded["name"],
                    Content = (RedBaseClass)reader.Read(embedded["content"], typeof(RedBaseClass)),
                });
            return EFileReadErrorCodes.NoError;
        }

        public EFileReadErrorCodes ReadFileInfo(out CR2WFileInfo info)
        {
            info = null;
            if (Load() is not JsonObject graph) return EFileReadErrorCodes.NoCr2w;
            var root = graph["root"] is JsonObject o ? (string)o["$type"] : null;
            info = new CR2WFileInfo();
            if (root == null) return EFileReadErrorCodes.NoError;
            info.StringDict[0] = root[(root.LastIndexOfAny(['.', '+']) + 1)..];
            info.NameInfo = [new CR2WNameInfo { offset = 0 }];
            info.ExportInfo = [new CR2WExportInfo { className = 0 }];
            return EFileReadErrorCodes.NoError;
        }

        private JsonNode Load()
        {
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            var data = bytes.GetBuffer().AsSpan(0, (int)bytes.Length);
            if (data.Length < 4 || !data[..4].SequenceEqual("CR2W"u8)) return null;
            try { return JsonNode.Parse(data[4..]); }
            catch (System.Text.Json.JsonException) { return null; }
        }

        private bool Unknown(string message)
        {
            LoggerService?.Warning(message);
            return ParsingError?.Invoke(new ParsingErrorEventArgs()) == true;
        }

        public void Dispose() { }
    }

    public class CR2WWriter(Stream stream, Encoding encoding = null, bool leaveOpen = false) : IDisposable
    {
        public void WriteFile(CR2WFile file)
        {
            var writer = new RedGraph(null);
            var graph = new JsonObject
            {
                ["root"] = writer.Write(file.RootChunk, typeof(RedBaseClass)),
                ["embedded"] = new JsonArray([.. file.EmbeddedFiles.Select(e => new JsonObject
                {
                    ["name"] = (string)e.FileName,
                    ["content"] = writer.Write(e.Content, typeof(RedBaseClass)),
                })]),
            };
            stream.Write("CR2W"u8);
            var json = Encoding.UTF8.GetBytes(graph.ToJsonString(RedGraph.Options));
            stream.Write(json);
            // Padded to the least size of a real CR2W header, which readers check before parsing.
            for (int i = json.Length + 4; i < 160; i++) stream.WriteByte((byte)' ');
            stream.Flush();
        }

        public void Dispose()
        {
            if (!leaveOpen) stream.Dispose();
        }
    }
}

namespace WolvenKit.RED4.CR2W
{
    /// <summary>Declares <see cref="Dump"/>'s one member, as C# lets no member share the name of its own type.</summary>
    public abstract class RedDump
    {
        /// <summary>The object's graph as JSON, written as the stand-in's CR2W files write it.</summary>
        public static string Dump(object value, System.Text.Json.JsonSerializerOptions options) =>
            new RedGraph(null).Write(value, typeof(object))?.ToJsonString(options) ?? "null";
    }

    /// <summary>An object's graph as JSON, for diagnostics.</summary>
    public sealed class Dump : RedDump
    {
        private Dump() { }
    }
}
