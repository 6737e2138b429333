/*
 * Declares nested records for chunk sides, layer templates and layers that pair a linear colour
 * image with a byte mask, plus a logger that gathers read issues.
 */
namespace LANVORIO.Formats;

using System.Numerics;

using WolvenKit.Common;
using WolvenKit.Core.Interfaces;

public sealed partial class GameArchiveIndex : IDisposable
{
    public sealed partial record OccluderGeometry;

    public sealed record ChunkSide(int Index, uint Lod,
        string Mask, bool OneSided,
        string Material, string Template,
        string Alpha = "");

    /// <summary>
    /// Warning and both Error overloads append to Issues, with an exception reduced to its Message;
    /// Info, Success and Debug calls are dropped.
    /// </summary>
    private sealed class CatalogReadLog : ILoggerService
    {
        public LoggerVerbosity LoggerVerbosity { get; private set; }

        /// <summary>
        /// Nothing here clears this list, so messages accumulate for the logger's lifetime.
        /// </summary>
        public List<string> Issues { get; } = [];

        /// <summary>
        /// The stored verbosity is not consulted by any method here.
        /// </summary>
        public void SetLoggerVerbosity(LoggerVerbosity v) => LoggerVerbosity = v;
        public void Info(string s) { }
        public void Warning(string s) => Issues.Add(s);
        public void Error(string s) => Issues.Add(s);
        public void Error(Exception e) => Issues.Add(e.Message);
        public void Success(string s) { }
        public void Debug(string s) { }
    }

    private sealed partial record LinearImage(int Width, int Height, Vector3[] Pixels);

    private sealed partial record MaskImage(int Width, int Height, byte[] Values);

    internal sealed record LayerTemplate(ulong ColorTexture, float Tiling, Dictionary<string, Vector3> Scales);
    private sealed record Layer(
        LinearImage Color,
        Vector3 Scale,
        Vector2 Tile,
        Vector2 Offset,
        float Opacity,
        MaskImage Mask);
}
