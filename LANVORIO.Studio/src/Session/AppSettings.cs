using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

/// <summary>A saved camera view.</summary>
/// <param name="Name">The view's display name.</param>
/// <param name="X">Camera position, world units.</param>
/// <param name="Y">Camera position, world units.</param>
/// <param name="Z">Camera position, world units.</param>
/// <param name="Yaw">Heading, degrees.</param>
/// <param name="Pitch">Look elevation, degrees.</param>
public sealed record CameraBookmark(string Name, float X, float Y, float Z, float Yaw, float Pitch);

/// <summary>One recently opened project folder.</summary>
/// <param name="Path">The project folder's full path.</param>
/// <param name="Name">The project's display name.</param>
/// <param name="Opened">The local time the project was last opened here.</param>
public sealed record RecentProject(string Path, string Name, DateTime Opened);

/// <summary>The single store for the studio's preferences, last-used game and scene camera, so each
/// opening starts where the last one stopped. Persisted as <c>studio-settings.json</c> in
/// <see cref="StateDirectory"/>.</summary>
internal sealed class StudioSettings
{
    /// <summary>The longest the recent-project list is allowed to grow.</summary>
    public const int MaxRecentProjects = 10;

    /// <summary>Where the settings live.</summary>
    private static string FilePath => Path.Combine(StateDirectory, "studio-settings.json");

    /// <summary>The last-used game id.</summary>
    public string? Game { get; set; }

    /// <summary>The viewer's last camera frame, so a relaunch returns to it.</summary>
    public CameraBookmark? Camera { get; set; }

    /// <summary>Whether the viewer shows every variant at once.</summary>
    public bool AllVariants { get; set; }

    /// <summary>The viewer's camera-navigation preset.</summary>
    public NavigationMode Navigation { get; set; }

    /// <summary>The asset contents' draw-distance cap.</summary>
    public float DrawDistance { get; set; }

    /// <summary>The asset objects' draw-distance cap.</summary>
    public ViewDistance ViewDistance { get; set; } = ViewDistance.Medium;

    /// <summary>Whether the editor toolbar is docked vertically.</summary>
    public bool ToolbarVertical { get; set; }

    /// <summary>Whether edits snap to the grid.</summary>
    public bool Snap { get; set; }

    /// <summary>Whether Blender-style keys are used; null until chosen.</summary>
    public bool? BlenderKeys { get; set; }

    /// <summary>The transform pivot mode.</summary>
    public PivotMode Pivot { get; set; }

    /// <summary>Whether the viewport draws marker icons.</summary>
    public bool ShowMarkerIcons { get; set; }

    /// <summary>The variants the viewer has shown at least once.</summary>
    public List<string> ShownVariants { get; set; } = new();

    /// <summary>Walk-mode travel speed, world units per second.</summary>
    public float FlySpeed { get; set; } = 25f;

    /// <summary>The viewer camera's vertical field of view, degrees.</summary>
    public float FieldOfView { get; set; } = 45f;

    /// <summary>Shading model for the scene viewport.</summary>
    public LANVORIO.Render.SceneShading Shading { get; set; } = SceneShading.Render;

    /// <summary>Night atmosphere over the scene viewport: emissive lighting, bloom halos, image tone.</summary>
    public bool Atmosphere { get; set; } = true;

    /// <summary>Whether scene-viewport meshes show the game's own faces.</summary>
    public bool GameFaces { get; set; } = true;

    /// <summary>Whether the viewport shows a scene file's own decal placements.</summary>
    public bool ShowDecals { get; set; } = true;

    /// <summary>Whether the viewport plays a scene file's own effect placements.</summary>
    public bool PlayEffects { get; set; } = true;

    /// <summary>The material streaming range, world units from the camera.</summary>
    public float MaterialRange { get; set; } = 120f;

    /// <summary>The texture-size ceiling, in texels.</summary>
    public int TextureLimit { get; set; } = 1024;

    /// <summary>Whether checks run before an export.</summary>
    public bool Preflight { get; set; } = true;

    /// <summary>The hold radius around the camera, in world units.</summary>
    public float HoldRadius { get; set; } = 300f;

    /// <summary>The sidebar's width in device-independent units.</summary>
    public double SidebarWidth { get; set; } = 400;

    /// <summary>The outliner's height in the sidebar, in device-independent units.</summary>
    public double OutlinerHeight { get; set; } = 340;

    /// <summary>The sidebar's remembered tab.</summary>
    public string SidebarTab { get; set; } = "Inspector";

    /// <summary>The sidebar Add tab's remembered category.</summary>
    public string AddCategory { get; set; } = "Props";

    /// <summary>Side-panel sections collapsed to their headers, by section name.</summary>
    public List<string> CollapsedSections { get; set; } = new();

    /// <summary>The editor toolbar's dragged position, density-independent units; <see cref="double.NaN"/> until first dragged.</summary>
    public double ToolbarX { get; set; } = double.NaN;

    /// <summary>The editor toolbar's dragged vertical position (<see cref="ToolbarX"/>'s other axis).</summary>
    public double ToolbarY { get; set; } = 16;

    /// <summary>The move translation snap grid, world units.</summary>
    public float TranslateSnap { get; set; } = 0.5f;

    /// <summary>The rotate angle snap grid, degrees.</summary>
    public float RotateSnap { get; set; } = 15f;

    /// <summary>Object-level snapping for move/rotate drags.</summary>
    public bool SnapObjects { get; set; } = true;

    /// <summary>Whether a placed part aligns to the surface it lands on.</summary>
    public bool AlignPlaced { get; set; } = true;

    /// <summary>The move/rotate gizmo space: Local rides the object, Global the world axes.</summary>
    public bool LocalSpace { get; set; } = true;

    /// <summary>The saved views.</summary>
    public List<CameraBookmark> Bookmarks { get; set; } = new();

    /// <summary>Action bindings beyond the defaults, as action -> chord text.</summary>
    public Dictionary<string, string> Shortcuts { get; set; } = new();

    /// <summary>The draw range of object icons, in world units.</summary>
    public float IconRange { get; set; } = 50;

    /// <summary>The traffic-path draw range, in world units.</summary>
    public float TrafficRange { get; set; } = 150;

    /// <summary>Whether the viewport draws project icons.</summary>
    public bool ShowProjectIcons { get; set; } = true;

    /// <summary>The project icon draw range, in world units.</summary>
    public float ProjectIconRange { get; set; } = 75;

    /// <summary>Whether the viewport draws door icons.</summary>
    public bool ShowDoorIcons { get; set; } = true;

    /// <summary>Learned resource-path maps, key to path.</summary>
    public Dictionary<string, string> Open77Resources { get; set; } = new();

    /// <summary>The studio's cloud projects: project path to its cloud id.</summary>
    public Dictionary<string, Guid> CloudProjects { get; set; } = new();

    /// <summary>The AI bridge toggle.</summary>
    public bool AiBridge { get; set; } = true;

    /// <summary>The studio's display language.</summary>
    public string Language { get; set; } = "en";

    /// <summary>Whether a launch opens the home page.</summary>
    public bool ShowHomeAtStartup { get; set; } = true;

    /// <summary>The last session code used.</summary>
    public string? LastSessionCode { get; set; }

    /// <summary>The collaboration server's address; LANVORIO_COLLAB_URL overrides it.</summary>
    public string? CollabServer { get; set; }

    /// <summary>The home page's recent-project list, newest-first with exact-path dedup
    /// (<see cref="RememberProject"/>), capped at <see cref="MaxRecentProjects"/>.</summary>
    public List<RecentProject> RecentProjects { get; set; } = new();

    /// <summary>Bumped by every recent-list mutation — add (<see cref="RememberProject"/>), forget
    /// (<see cref="ForgetProject"/>), clear (<see cref="ClearRecentProjects"/>) — in one step with
    /// its <see cref="Save"/>. The home page watches it to refresh a still-open window.</summary>
    [JsonIgnore]
    public int RecentRevision { get; private set; }

    /// <summary>
    /// Named literals let the NaN default of ToolbarX be written and read back. Without them
    /// serializing NaN throws ArgumentException, which Save swallows, so nothing would ever be
    /// saved.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    /// <summary>The machine-state directory. Defaults to <c>LocalApplicationData/LANVORIO</c>.</summary>
    public static string StateDirectory { get; set; } = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "LANVORIO");

    /// <summary>The studio's default shortcut chords.</summary>
    public static readonly IReadOnlyList<(string Action, string Description, string Chord)> DefaultShortcuts = new (string Action, string Description, string Chord)[]
    {
        ("Select", "Select tool", "Number1"),
        ("Move", "Move tool", "Number2"),
        ("Rotate", "Rotate tool", "Number3"),
        ("Scale", "Scale tool", "Number4"),
        ("Place", "Place tool", "Number5"),
        ("Road", "Roads tool", "Number6"),
        ("Element", "Elements tool (lights, effects, sounds, decals)", "Number7"),
        ("Traffic", "Traffic paths tool", "Number8"),
        ("Elevator", "Elevators tool", "Number9"),
        ("Terrain", "Terrain tool (sculpt and paint the ground)", "Number0"),
        ("Focus", "Focus selection", "F"),
        ("Delete", "Delete selection", "Delete"),
        ("Drop", "Drop to ground", "End"),
        ("ToggleWalk", "Switch fly / walk", "Tab"),
        ("Deselect", "Deselect / cancel", "Escape"),
        ("Finish", "Finish drawing a road", "Enter"),
        ("Hide", "Hide selection (Shift: isolate it, Alt: show everything)", "H"),
        ("Lock", "Lock / unlock selection (Alt: unlock everything)", "L"),
        ("Radial", "Radial menu of shortcuts (hold it over the 3D view)", "R"),
        ("MeshEdit", "Edit the selected mesh (openings, vertices, faces, UVs)", "M"),
    };

    /// <summary>The chord an action runs: its stored binding, else the built-in default.</summary>
    public string KeyFor(string action) => Shortcuts.TryGetValue(action, out var chord) ? chord : DefaultShortcuts.First(d => d.Action == action).Chord;

    /// <summary>Restore from disk; any unreadable file means defaults. Without a settings file of its
    /// own, the last-used game is folded forward from a legacy <c>settings.json</c>.</summary>
    public static StudioSettings Load()
    {
        try
        {
            // Properties missing from the file keep their initializer defaults, because the object
            // is built with its parameterless constructor first. A file holding the literal null,
            // or one that fails to parse, falls through to the legacy fold below rather than
            // returning defaults directly.
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<StudioSettings>(File.ReadAllText(FilePath), Options) is { } settings)
                return settings;
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        // Everything but Game starts from the initializer defaults.
        var forwarded = new StudioSettings();
        string? game = null;
        try
        {
            // The legacy file is read as a string-to-string map. A non-string value there throws
            // JsonException, which is caught, so Game stays null.
            var legacyShared = Path.Combine(StateDirectory, "settings.json");
            // TryGetValue only reports success when the key exists, so a legacy file without
            // "game" leaves Game unset.
            if (File.Exists(legacyShared)
                && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(legacyShared))?.TryGetValue("game", out game) == true)
                forwarded.Game = game;
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        // Nothing is written here. The new settings file first appears on the next Save.
        return forwarded;
    }

    /// <summary>Persist atomically: write a temporary file, then move it over the settings file.</summary>
    public void Save()
    {
        // Any failure is swallowed, so the in-memory settings stay as they are and the caller is
        // never told that the change failed to reach disk.
        try
        {
            // This does nothing when the directory already exists, and it is needed on the very
            // first save.
            Directory.CreateDirectory(StateDirectory);
            // Writing to a sibling file first means a crash mid-write leaves the previous settings
            // file untouched. A leftover temporary file is simply overwritten by the next save.
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, Options));
            // Without overwrite the move throws IOException once the settings file exists, and
            // every save after the first would then be lost silently.
            File.Move(temporary, FilePath, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    /// <summary>Adds (or re-ranks to newest-first) an opened project's folder path and name in the
    /// recent list, dedup by exact full path, cap at <see cref="MaxRecentProjects"/>, and bump
    /// <see cref="RecentRevision"/> so an open home page refreshes.</summary>
    public void RememberProject(string path, string name)
    {
        // Normalizing lets relative and full spellings of one folder match. An empty or invalid
        // path throws here, before the list is touched.
        path = Path.GetFullPath(path);
        // The match ignores case, so two paths that differ only in letter case count as one entry.
        RecentProjects.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        // Local time, matching the Opened field's meaning. The newest entry always sits at index
        // 0.
        RecentProjects.Insert(0, new RecentProject(path, name, DateTime.Now));
        // An insert grows the list by one, but a loaded file may already hold more than the cap.
        if (RecentProjects.Count > MaxRecentProjects)
        {
            // Trims every entry past the cap. For example, 13 entries give RemoveRange(10, 3),
            // keeping the newest 10.
            RecentProjects.RemoveRange(MaxRecentProjects, RecentProjects.Count - MaxRecentProjects);
        }
        // The revision rises even if the save below fails. It is never persisted, so it restarts
        // at zero each launch.
        RecentRevision++;
        Save();
    }

    /// <summary>Drops a project from the recent list. Bumps <see cref="RecentRevision"/> only
    /// when something was actually forgotten.</summary>
    public void ForgetProject(string path)
    {
        // The path is not normalized here, so it only matches entries stored under that same full
        // path, ignoring case. When nothing matches, the method neither bumps the revision nor
        // saves.
        if (RecentProjects.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            return;
        }
        // Bumped before saving, so a still-open home page refreshes even when the write fails.
        RecentRevision++;
        Save();
    }

    /// <summary>Empties the whole recent list in one <see cref="RecentRevision"/>-bumping step.
    /// Never deletes a project folder.</summary>
    public void ClearRecentProjects()
    {
        // An empty list returns early, so watchers see no revision change and no file is
        // rewritten.
        if (RecentProjects.Count == 0)
        {
            return;
        }
        // Only the list entries go away. The project folders on disk are not touched.
        RecentProjects.Clear();
        RecentRevision++;
        Save();
    }
}
