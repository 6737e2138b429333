using System.Numerics;
using System.Text.Json.Nodes;

namespace LANVORIO.Core.Import;

/// <summary>Reads the world-builder JSON (and its object groups) into a <see cref="WorldImport"/>.</summary>
public static class WorldBuilderReader
{
    public static string? Text(JsonNode? node) => throw new NotImplementedException();

    public static double Number(JsonNode? node, double fallback) => throw new NotImplementedException();

    public static Vector3? Vector(JsonNode? node) => throw new NotImplementedException();
}
