/*
 * Loads and saves a project as JSON and validates it both on reading and before writing. A save
 * writes to a uniquely named temporary file beside the target and flushes it to disk. It then
 * swaps that file in, keeping the old copy as ".bak", or moves it into place when there is no
 * existing file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LANVORIO.Core;

public static class ProjectStorage
{
    public static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, IncludeFields = true };

    public static ProjectData Read(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // The size check runs before deserialising, so oversized files are rejected without being
        // parsed.
        if (stream.Length > 64 * 1024 * 1024) throw new InvalidDataException("Project exceeds the 64 MiB change-set limit.");
        ProjectData project = JsonSerializer.Deserialize<ProjectData>(stream, JsonOptions) ?? throw new InvalidDataException("Empty project.");
        EditorDocument.ValidateProject(project);
        return project;
    }

    public static void WriteAtomic(string path, ProjectData project)
    {
        // Validation happens before any file is touched, so an invalid project never replaces the
        // saved one.
        EditorDocument.ValidateProject(project);
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits in the target's directory, which keeps the final Replace or Move
        // within one volume.
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, project, JsonOptions);
                // Flush(true) pushes the operating system's buffers to disk before the swap.
                stream.Flush(true);
            }
            // The finally block deletes the temporary file only when this swap did not consume it.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
