using System.Collections.Immutable;

namespace LANVORIO.Core;

/// <summary>The editable project: its data, the resident scene and the undo history.</summary>
public sealed partial class EditorDocument
{
    /// <summary>One undoable step: the project before and after it, and its name.</summary>
    private sealed record Step(ProjectData Before, ProjectData After, string Name);

    private readonly List<Step> _undo = [];
    private readonly List<Step> _redo = [];
    private ProjectData _saved;

    public EditorDocument(ProjectData project)
    {
        Project = _saved = project;
    }

    public static string NewObjectId() => "a:" + Guid.NewGuid().ToString("N");
    public static string NewRoadId() => "r:" + Guid.NewGuid().ToString("N");
    public static string NewElevatorId() => "l:" + Guid.NewGuid().ToString("N");

    /// <summary>A placement's streaming distance as it is stored: null for none (or a value that is
    /// not a positive number), and at most <see cref="AuthoredPlacement.MaxStreamingDistance"/>.</summary>
    public static float? ValidStreamingDistance(float? distance) =>
        distance is { } d && float.IsFinite(d) && d > 0 ? MathF.Min(d, AuthoredPlacement.MaxStreamingDistance) : null;

    public ProjectData Project { get; private set; }

    /// <summary>Advances on every change of the project or of the resident scene.</summary>
    public long Revision { get; private set; }

    /// <summary>Advances only when the project itself changes.</summary>
    public long ContentRevision { get; private set; }

    /// <summary>True while the project differs from the one last saved.</summary>
    public bool IsDirty => !ReferenceEquals(Project, _saved);

    public void MarkSaved() => _saved = Project;

    /// <summary>A read-only document refuses every edit; changes from the session still apply.</summary>
    public bool ReadOnly { get; set; }

    /// <summary>Raised once per step, undo and redo included, with the project before and after it
    /// and the step's name. Changes applied from elsewhere (<see cref="ApplyExternal"/>) do not raise it.</summary>
    public event Action<ProjectData, ProjectData, string>? Edited;

    public bool CanUndo => !ReadOnly && _undo.Count > 0;
    public bool CanRedo => !ReadOnly && _redo.Count > 0;
    public string? UndoName => _undo.Count > 0 ? _undo[^1].Name : null;

    /// <summary>Ids the document last selected for the editor (an import's new objects).</summary>
    public IReadOnlyList<string> Selection { get; set; } = [];

    /// <summary>The outliner folder new objects are filed in; null for none.</summary>
    public string? DefaultFolder { get; set; }

    public void Undo()
    {
        if (!CanUndo) return;
        var step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _redo.Add(step);
        Move(Patch(Project, step.After, step.Before), step.Name);
    }

    public void Redo()
    {
        if (!CanRedo) return;
        var step = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(step);
        Move(Patch(Project, step.Before, step.After), step.Name);
    }

    /// <summary>Applies a change made elsewhere (a collaboration session's edit), read-only or not. It
    /// records no step and raises no <see cref="Edited"/>; undo keeps taking back only this document's
    /// own steps. Throws <see cref="InvalidDataException"/> when the result is no valid project.</summary>
    public void ApplyExternal(ProjectDelta delta)
    {
        if (delta.IsEmpty) return;
        var next = delta.ApplyTo(Project);
        ValidateProject(next);
        Project = next;
        Revision++;
        ContentRevision++;
    }

    /// <summary>Records one step; a change that changes nothing records none.</summary>
    private void Commit(ProjectData next, string name)
    {
        if (ReadOnly) throw new InvalidOperationException("This world is read-only.");
        if (ReferenceEquals(next, Project)) return;
        _undo.Add(new Step(Project, next, name));
        _redo.Clear();
        Move(next, name);
    }

    private void Move(ProjectData next, string name)
    {
        var before = Project;
        Project = next;
        Revision++;
        ContentRevision++;
        Edited?.Invoke(before, next, name);
    }

    /// <summary>The current project with what changed from <paramref name="from"/> to
    /// <paramref name="to"/> applied entry by entry, so changes made in between by others stay.</summary>
    private static ProjectData Patch(ProjectData current, ProjectData from, ProjectData to)
    {
        if (ReferenceEquals(current, from)) return to;
        var (c, f, t) = (current.Changes, from.Changes, to.Changes);
        return current with
        {
            Name = from.Name == to.Name ? current.Name : to.Name,
            Sources = Patch(current.Sources, from.Sources, to.Sources),
            Changes = ReferenceEquals(c, f) ? t : c with
            {
                Modified = Patch(c.Modified, f.Modified, t.Modified),
                Added = Patch(c.Added, f.Added, t.Added),
                Roads = Patch(c.Roads, f.Roads, t.Roads),
                Elements = Patch(c.Elements, f.Elements, t.Elements),
                Collisions = Patch(c.Collisions, f.Collisions, t.Collisions),
                Outliner = ReferenceEquals(f.Outliner, t.Outliner) ? c.Outliner : t.Outliner,
                Traffic = Patch(c.Traffic, f.Traffic, t.Traffic),
                Elevators = Patch(c.Elevators, f.Elevators, t.Elevators),
                Terrain = Patch(c.Terrain, f.Terrain, t.Terrain),
                Materials = Patch(c.Materials, f.Materials, t.Materials),
                Notes = Patch(c.Notes, f.Notes, t.Notes),
                NavZones = Patch(c.NavZones, f.NavZones, t.NavZones),
                NavTiles = Patch(c.NavTiles, f.NavTiles, t.NavTiles),
            },
        };
    }

    private static ImmutableDictionary<TKey, TValue> Patch<TKey, TValue>(ImmutableDictionary<TKey, TValue> current,
        ImmutableDictionary<TKey, TValue> from, ImmutableDictionary<TKey, TValue> to) where TKey : notnull
    {
        if (ReferenceEquals(from, to)) return current;
        if (ReferenceEquals(current, from)) return to;
        foreach (var key in from.Keys) if (!to.ContainsKey(key)) current = current.Remove(key);
        foreach (var (key, value) in to)
            if (!from.TryGetValue(key, out var old) || !EqualityComparer<TValue>.Default.Equals(old, value))
                current = current.SetItem(key, value);
        return current;
    }
}
