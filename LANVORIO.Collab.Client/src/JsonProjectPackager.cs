/*
 * Packs projects as UTF-8 JSON using the shared storage options, and validates the project both
 * before serializing and after deserializing, so invalid data is rejected in both directions.
 */
#nullable enable
using System.IO;
using System.Text.Json;
using LANVORIO.Core;

namespace LANVORIO.Collab.Client;

public sealed class JsonProjectPackager : IProjectPackager
{
    public static readonly JsonProjectPackager Instance = new();
    public string ContentType => "application/json";

    public byte[] Pack(ProjectData project)
    {
        EditorDocument.ValidateProject(project);
        return JsonSerializer.SerializeToUtf8Bytes(project, ProjectStorage.JsonOptions);
    }

    public ProjectData Unpack(byte[] content)
    {
        // A JSON null literal deserializes to null, which becomes an InvalidDataException instead
        // of a null project.
        var data = JsonSerializer.Deserialize<ProjectData>(content, ProjectStorage.JsonOptions)
                   ?? throw new InvalidDataException("Empty project.");
        EditorDocument.ValidateProject(data);
        return data;
    }
}
