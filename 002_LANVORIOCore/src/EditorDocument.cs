namespace LANVORIO.Core;

/// <summary>The editable project: its data, the resident scene and the undo history.</summary>
public sealed partial class EditorDocument
{
    /// <summary>Checks a whole project; throws <see cref="InvalidDataException"/> naming what is wrong.</summary>
    public static void ValidateProject(ProjectData project) => throw new NotImplementedException();
}
