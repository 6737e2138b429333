/*
 * Drives the project and game workflow from menu, button and bridge handlers, each of which first
 * takes the current session and does nothing when there is none. Pickers supply paths, the session
 * does the work, and results come back through the session's Status and Error text rather than
 * through return values. Long reads and imports run on background threads with Task.Run, while
 * dialogs and panel updates stay on the UI thread. Project actions end in RefreshShell or
 * ShowHome, and imports end by showing the Add tab on the newly imported item.
 */
using LANVORIO.Core;
using LANVORIO.Core.Import;
using LANVORIO.Export;
using LANVORIO.Formats;
using LANVORIO.Formats.CustomDecals;
using LANVORIO.Formats.CustomMeshes;
using LANVORIO.Formats.CustomSounds;
using LANVORIO.Formats.Import;
using LANVORIO.Studio.Session;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

// The project and the game, through the session: new, open, recent, recover, save, rename, undo and redo; the
// game install; imports of worlds, mods, models, sounds and decals; the exports, the install and the removal.
public sealed partial class MainWindow
{
    /// <summary>The project's name before the title box opened, to restore on Escape.</summary>
    private string? _titleBefore;

    /// <summary>
    /// Null when there is no controller or the controller has no session, so every handler below
    /// that tests it becomes a no-op before any session exists.
    /// </summary>
    private StudioSession? ProjectSession => Controller?.Session;

    // ── pickers ──

    private async Task<string[]> PickOpenPathsAsync(bool multiple, params string[] extensions)
    {
        // On cancel the single pick yields an empty array and the multiple pick an empty list, so
        // callers only need to test for no entries.
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        foreach (var extension in extensions) picker.FileTypeFilter.Add(extension);
        // A picker opened from a desktop window must be tied to that window's handle before it is
        // shown, so this call comes before the pick.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        if (!multiple)
            return (await picker.PickSingleFileAsync()) is { } file ? [file.Path] : [];
        return (await picker.PickMultipleFilesAsync()).Select(f => f.Path).ToArray();
    }

    private async Task<string?> PickFolderPathAsync()
    {
        // Returns the chosen folder's path, or null when the user cancels.
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        // The folder picker needs at least one type filter, and the wildcard lets every folder be
        // chosen.
        picker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        return (await picker.PickSingleFolderAsync())?.Path;
    }

    private async Task<string?> PickSavePathAsync(string name, string extension, string kind)
    {
        // The suggested file name is the project's name, and the single type choice limits the
        // save to the given extension.
        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary, SuggestedFileName = name };
        picker.FileTypeChoices.Add(kind, [extension]);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        return (await picker.PickSaveFileAsync())?.Path;
    }

    // ── new, open, recent, recover ──

    private void OnHomeNew(object sender, RoutedEventArgs e) => NewProject();

    private void OnNewProject(object sender, RoutedEventArgs e) => NewProject();

    /// <summary>
    /// Starts a fresh project in the session and leaves the home screen; there is no prompt about
    /// unsaved changes here.
    /// </summary>
    private void NewProject()
    {
        if (ProjectSession is not { } s)
            return;
        s.NewProject();
        ShowHome(false);
        App.Breadcrumb("New project");
    }

    private async void OnHomeOpen(object sender, RoutedEventArgs e) => await OpenProjectPickedAsync();

    private async void OnOpenProject(object sender, RoutedEventArgs e) => await OpenProjectPickedAsync();

    private async Task OpenProjectPickedAsync()
    {
        // A cancelled pick gives an empty array, so FirstOrDefault is null and nothing opens.
        if ((await PickOpenPathsAsync(false, ".lanvorio")).FirstOrDefault() is { } path)
            await OpenProjectPathAsync(path);
    }

    /// <summary>Opens a project file; the home screen closes once it is open, a failure shows in the status bar.</summary>
    private async Task OpenProjectPathAsync(string path)
    {
        if (ProjectSession is not { } s)
            return;
        App.Breadcrumb("Open project " + Path.GetFileName(path));
        // The session reports a failed open through its Error text rather than an exception, so
        // success is judged after this call.
        await s.OpenProjectAsync(path);
        // Leaves the home screen only when the open left no error and the session now holds a
        // project path, which means it really loaded.
        if (s.Error.Length == 0 && s.ProjectPath is not null)
            ShowHome(false);
        // The shell refreshes on failure too, so the status bar can show the session's error.
        RefreshShell();
    }

    /// <summary>Opens a recent project; one whose file is gone leaves the list.</summary>
    internal void OpenRecent(string path)
    {
        if (ProjectSession is not { } s)
            return;
        // A missing file is removed from the recent list and reported in the status bar; the open
        // is never tried.
        if (!File.Exists(path))
        {
            Settings.ForgetProject(path);
            s.Error = Loc.F("The project is no longer at {0}.", path);
            return;
        }
        // The task is discarded because this method is synchronous; the open reports its own
        // failures through the session's error.
        _ = OpenProjectPathAsync(path);
    }

    /// <summary>What File ▸ Open recent lists, as its items read.</summary>
    internal string[] RecentMenuEntries() => RecentMenu.Items.OfType<MenuFlyoutItem>().Select(i => i.Text).ToArray();

    /// <summary>Lists the recent projects on the home screen, the welcome card, the Project tab and File ▸ Open recent.</summary>
    private void FillRecent()
    {
        var recent = Settings.RecentProjects;
        // Rebuilds all three panels from scratch on each call, so repeated calls never duplicate
        // entries.
        foreach (var list in new[] { HomeRecentList, RecentList, WelcomeRecentList })
        {
            list.Children.Clear();
            // The welcome card shows at most four projects, and the other lists show up to
            // StudioSettings.MaxRecentProjects.
            foreach (var project in recent.Take(list == WelcomeRecentList ? 4 : StudioSettings.MaxRecentProjects))
            {
                var entry = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Style = Parts.Resource<Style>("SubtleButtonStyle"),
                    Content = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = project.Name, TextTrimming = TextTrimming.CharacterEllipsis },
                            new TextBlock { Text = Loc.F("{0} · {1:g}", project.Path, project.Opened), Style = Parts.Resource<Style>("HintStyle"), TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis },
                        },
                    },
                };
                ToolTipService.SetToolTip(entry, project.Path);
                // Each button captures its own project path, so a click opens exactly the entry it
                // shows.
                entry.Click += (_, _) => OpenRecent(project.Path);
                list.Children.Add(entry);
            }
        }
        // With no recent projects the two lists show their empty hints and the welcome card's
        // panel is hidden.
        bool none = recent.Count == 0;
        HomeRecentEmpty.Visibility = none ? Visibility.Visible : Visibility.Collapsed;
        RecentEmpty.Visibility = none ? Visibility.Visible : Visibility.Collapsed;
        WelcomeRecentPanel.Visibility = none ? Visibility.Collapsed : Visibility.Visible;

        // The menu lists every recent project without a cap, unlike the on-screen lists.
        RecentMenu.Items.Clear();
        foreach (var project in recent)
        {
            var item = new MenuFlyoutItem { Text = project.Name + " — " + project.Path };
            item.Click += (_, _) => OpenRecent(project.Path);
            RecentMenu.Items.Add(item);
        }
        // The separator and the Clear item are added only when there are entries; with none the
        // whole submenu is disabled below.
        if (!none)
        {
            RecentMenu.Items.Add(new MenuFlyoutSeparator());
            var clear = new MenuFlyoutItem { Text = Loc.T("Clear the list") };
            clear.Click += (_, _) => Settings.ClearRecentProjects();
            RecentMenu.Items.Add(clear);
        }
        RecentMenu.IsEnabled = !none;
    }

    /// <summary>Lists the autosaved projects of the recovery folder, newest first, and opens the one chosen.</summary>
    private async void OnRecover(object sender, RoutedEventArgs e)
    {
        if (ProjectSession is not { } s)
            return;
        // A recovery folder that does not exist counts as no files. The listing sorts newest
        // first, so the default selection below is the latest autosave.
        var files = Directory.Exists(s.RecoveryDirectory)
            ? new DirectoryInfo(s.RecoveryDirectory).GetFiles("*.lanvorio.json").OrderByDescending(f => f.LastWriteTime).ToArray()
            : [];
        if (files.Length == 0)
        {
            await ShowMessageAsync(Loc.T("Recover unsaved work"), Loc.T("There is no unsaved work to recover."));
            return;
        }
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 360 };
        var projects = new List<(ProjectData Project, FileInfo File)>();
        foreach (var file in files)
        {
            // A file that cannot be read or parsed is skipped, and its list row is never added, so
            // list rows and projects stay index-aligned and SelectedIndex picks the right entry.
            try { projects.Add((ProjectStorage.Read(file.FullName), file)); }
            catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException) { continue; }
            // The tuple just added is read back so that its project fills the row.
            var (project, _) = projects[^1];
            list.Items.Add(Loc.F("{0} — {1:g} · {2:N0} objects added, {3:N0} changed", project.Name, file.LastWriteTime,
                project.Changes.Added.Count, project.Changes.Modified.Count));
        }
        // Files exist but none could be read, which is reported apart from the case with no files.
        if (projects.Count == 0)
        {
            await ShowMessageAsync(Loc.T("Recover unsaved work"), Loc.T("The recovery files could not be read."));
            return;
        }
        // The newest entry starts out selected, so pressing Open at once recovers the latest
        // autosave.
        list.SelectedIndex = 0;
        // Cancelling the dialog, or clearing the selection, leaves the session untouched.
        if (!await Parts.Ask(this, "Recover unsaved work", list, "Open") || list.SelectedIndex < 0)
            return;
        var chosen = projects[list.SelectedIndex];
        App.Breadcrumb("Recover " + chosen.File.Name);
        // The recovered data opens with no project path, and the message tells the user to save
        // it; the home screen closes only when the session reports that the open succeeded.
        if (await s.OpenProjectDataAsync(chosen.Project, Loc.F("Recovered \"{0}\" from {1:g}: save it to keep it.", chosen.Project.Name, chosen.File.LastWriteTime)))
            ShowHome(false);
    }

    // ── save, save as, rename ──

    private async void OnSaveProject(object sender, RoutedEventArgs e) => await SaveProjectAsync(saveAs: false);

    private async void OnSaveProjectAs(object sender, RoutedEventArgs e) => await SaveProjectAsync(saveAs: true);

    /// <summary>Saves to the project's file, or to one the user picks (always for Save as); false when nothing was saved.</summary>
    private async Task<bool> SaveProjectAsync(bool saveAs)
    {
        if (ProjectSession is not { } s)
            return false;
        // Save as always forces the picker. A normal save uses the project's path, which is null
        // for a project never saved, so it also falls through to the picker.
        string? path = saveAs ? null : s.ProjectPath;
        path ??= await PickSavePathAsync(s.Document.Project.Name, ".lanvorio", Loc.T("LANVORIO project"));
        // A cancelled picker means nothing was saved, and callers see false.
        if (path is null)
            return false;
        try
        {
            s.SaveProject(path);
            // A successful save clears any earlier error, so an old failure does not stay in the
            // status bar.
            s.Error = "";
            App.Breadcrumb("Saved " + Path.GetFileName(path));
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            s.Error = Loc.F("The project could not be saved: {0}", error.Message);
            return false;
        }
    }

    /// <summary>Clicking the title turns it into a text box holding the name.</summary>
    private void OnProjectTitleClick(object sender, RoutedEventArgs e)
    {
        if (ProjectSession is not { } s)
            return;
        // The current name is kept so that Escape can restore it.
        _titleBefore = s.Document.Project.Name;
        ProjectTitleBox.Text = _titleBefore;
        ProjectTitleButton.Visibility = Visibility.Collapsed;
        ProjectTitleBox.Visibility = Visibility.Visible;
        // Focus and select-all let typing replace the whole name at once.
        ProjectTitleBox.Focus(FocusState.Programmatic);
        ProjectTitleBox.SelectAll();
    }

    private void OnProjectTitleEnter(object sender, PointerRoutedEventArgs e) => ProjectTitleIcon.Opacity = 0.7;

    private void OnProjectTitleExit(object sender, PointerRoutedEventArgs e) => ProjectTitleIcon.Opacity = 0;

    private void OnProjectTitleKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            // The box gets the old name back, so the rename that CloseTitleBox runs finds it equal
            // to the current name and changes nothing.
            ProjectTitleBox.Text = _titleBefore ?? ProjectTitleBox.Text;
            CloseTitleBox();
            // Marking the key handled keeps Escape and Enter from reaching other handlers.
            e.Handled = true;
        }
        else if (e.Key == VirtualKey.Enter)
        {
            CloseTitleBox();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Losing focus commits like Enter, so clicking elsewhere keeps the typed name.
    /// </summary>
    private void OnProjectTitleLost(object sender, RoutedEventArgs e) => CloseTitleBox();

    /// <summary>Renames the project to the title box's text (when it changed) and shows the title again.</summary>
    private void CloseTitleBox()
    {
        // Enter followed by the focus loss both call here; the second finds the box already
        // collapsed and returns, so the rename runs only once.
        if (ProjectTitleBox.Visibility != Visibility.Visible)
            return;
        ProjectTitleBox.Visibility = Visibility.Collapsed;
        ProjectTitleButton.Visibility = Visibility.Visible;
        // The box is hidden before renaming, and RenameProject rejects blank or unchanged names
        // itself.
        RenameProject(ProjectTitleBox.Text);
    }

    private void OnProjectNameKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter)
            return;
        // The project name box on the Project tab commits through the same rename path as the
        // title box.
        RenameProject(ProjectNameBox.Text);
        e.Handled = true;
    }

    private void OnProjectNameCommit(object sender, RoutedEventArgs e) => RenameProject(ProjectNameBox.Text);

    private void RenameProject(string name)
    {
        // Blank, whitespace-only and unchanged names are ignored. The name is trimmed before it is
        // compared, so "  Docks " on a project named "Docks" changes nothing.
        if (ProjectSession is not { } s || string.IsNullOrWhiteSpace(name) || name.Trim() == s.Document.Project.Name)
            return;
        s.Document.Rename(name.Trim());
        App.Breadcrumb("Renamed the project");
        // The refresh shows the new name wherever the shell displays it.
        RefreshShell();
    }

    /// <summary>The title box as the bridge's <c>rename-title</c> drives it: opened, and given a name to commit when there is one.</summary>
    internal object RenameFromTitle(string? name)
    {
        // Without a session the click handler returns early and the box stays hidden, so the
        // CloseTitleBox below returns too and editing reports false.
        OnProjectTitleClick(ProjectTitleButton, new RoutedEventArgs());
        if (name is not null)
        {
            // Setting the text and closing commits the name through the same path as pressing
            // Enter.
            ProjectTitleBox.Text = name;
            CloseTitleBox();
        }
        // The answer reports the resulting name, whether the box is still open (no name was given)
        // and whether the document has unsaved changes.
        return new
        {
            ok = true,
            name = ProjectSession?.Document.Project.Name,
            editing = ProjectTitleBox.Visibility == Visibility.Visible,
            dirty = ProjectSession?.Document.IsDirty,
        };
    }

    /// <summary>The problems of the project, checked against the game each time the expander opens.</summary>
    private async void OnIssuesExpanding(Expander sender, ExpanderExpandingEventArgs args)
    {
        if (ProjectSession is not { } s)
            return;
        // The placeholder shows while validation runs, and each expansion runs a new check.
        IssuesText.Text = Loc.T("Checking…");
        try
        {
            var problems = await s.ValidateAsync();
            // An empty problem list gives a single message, and otherwise each problem becomes one
            // bulleted line.
            IssuesText.Text = problems.Count == 0 ? Loc.T("No problems found.") : string.Join("\n", problems.Select(p => "• " + p));
        }
        catch (Exception error) when (error is IOException or InvalidDataException or KeyNotFoundException or InvalidOperationException)
        {
            IssuesText.Text = Loc.F("The project could not be checked: {0}", error.Message);
        }
    }

    /// <summary>
    /// Undo and redo do nothing while there is no session.
    /// </summary>
    private void OnUndo(object sender, RoutedEventArgs e) => ProjectSession?.Undo();

    private void OnRedo(object sender, RoutedEventArgs e) => ProjectSession?.Redo();

    // ── the game ──

    private async void OnUseDetectedGame(object sender, RoutedEventArgs e)
    {
        // Does nothing when no install was detected.
        if (_detectedGame is { } path)
            await OpenGameReportingAsync(path);
    }

    private async void OnBrowseGame(object sender, RoutedEventArgs e)
    {
        if (await PickFolderPathAsync() is { } path)
            await OpenGameReportingAsync(path);
    }

    /// <summary>Opens the game from a button: a folder that holds no game is reported in the status bar.</summary>
    private async Task OpenGameReportingAsync(string path)
    {
        // OpenGame signals its two failures by exception type, and this wrapper turns each into
        // status-bar text so that button handlers never throw.
        try { await OpenGame(path); }
        catch (ArgumentException error)
        {
            if (ProjectSession is { } s) s.Error = error.Message;
        }
        // A failed open has already put its reason in the session's error, which the status bar shows.
        catch (InvalidOperationException) { }
    }

    /// <summary>Indexes the game installed at <paramref name="path"/> and starts streaming its world (the bridge's <c>open-game</c>).</summary>
    internal async Task OpenGame(string path)
    {
        if (ProjectSession is not { } s)
            return;
        // Checked before any session work, so choosing a wrong folder leaves the currently open
        // game untouched.
        if (!GameLocator.IsInstallation(path))
            throw new ArgumentException(Loc.F("No game in {0}: choose the folder that holds bin\\x64\\Cyberpunk2077.exe.", path));
        App.Breadcrumb("Open game " + path);
        // The full path is passed, so a relative path from the bridge is resolved before the
        // session keeps it.
        await s.OpenGameAsync(Path.GetFullPath(path));
        RefreshShell();
        // The session reports a failed open only through Error, so a missing index plus an error
        // text is turned into an exception for bridge callers.
        if (s.Index is null && s.Error.Length > 0)
            throw new InvalidOperationException(s.Error);
    }

    // ── imports ──

    private async void OnImportWorldBuilder(object sender, RoutedEventArgs e)
    {
        if ((await PickOpenPathsAsync(false, ".json")).FirstOrDefault() is { } path)
            ImportWorld(path, preview: true);
    }

    private async void OnImportMod(object sender, RoutedEventArgs e)
    {
        // Mods can arrive as several file types, and all of them go through the same previewed
        // world import.
        if ((await PickOpenPathsAsync(false, ".xl", ".yaml", ".yml", ".archive", ".zip", ".streamingsector")).FirstOrDefault() is { } path)
            ImportWorld(path, preview: true);
    }

    private async void OnImportFolder(object sender, RoutedEventArgs e)
    {
        if (await PickFolderPathAsync() is { } path)
            ImportWorld(path, preview: true);
    }

    /// <summary>Imports a world file, mod or folder into the project; with <paramref name="preview"/>, after a dialog that shows what it holds.</summary>
    internal void ImportWorld(string path, bool preview) => _ = ImportWorldAsync(path, preview);

    private async Task ImportWorldAsync(string path, bool preview)
    {
        if (ProjectSession is not { } s)
            return;
        App.Breadcrumb("Import " + Path.GetFileName(Path.TrimEndingDirectorySeparator(path)));
        // Without a preview the session reads and imports the path itself, skipping the game check
        // and the dialog below.
        if (!preview)
        {
            await s.ImportWorldAsync(path);
            return;
        }
        // The preview reads files against the game's index, so it needs an open game.
        if (s.Index is not { } index)
        {
            s.Error = Loc.T("Open the game first.");
            return;
        }
        WorldImport loaded;
        s.Status = Loc.F("Reading {0}…", Path.GetFileName(Path.TrimEndingDirectorySeparator(path)));
        // The file is read on a worker thread. Any of the listed read failures ends the import
        // with a status-bar message, before the project is changed.
        try { loaded = await Task.Run(() => WorldImportFiles.Read(index, path)); }
        catch (Exception error) when (error is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException or FormatException or ArgumentException or KeyNotFoundException)
        {
            s.Error = Loc.F("Import failed: {0}", error.Message);
            return;
        }
        // The summary's first line names the source and its format. Then comes one count line per
        // object kind, so 3 objects of one kind and 2 of another give two lines, followed by the
        // edit count, the skipped counts and any notes.
        var lines = new List<string> { Loc.F("{0} · {1}", loaded.Name, loaded.Format) };
        lines.AddRange(loaded.Objects.GroupBy(o => o.Kind).Select(g => Loc.F("{0:N0} × {1}", g.Count(), g.Key)));
        lines.Add(Loc.F("{0:N0} edits of the game's own objects", loaded.Edits.Count));
        lines.AddRange(loaded.Skipped.Select(k => Loc.F("Left out: {0:N0} {1}", k.Value, k.Key)));
        lines.AddRange(loaded.Notes);
        var answer = await ShowShellDialogAsync(new ContentDialog
        {
            Title = Loc.T("Import into the project"),
            Content = new ScrollViewer { MaxHeight = 420, Content = new TextBlock { Text = string.Join("\n", lines), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } },
            PrimaryButtonText = Loc.T("Import"),
            CloseButtonText = Loc.T("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = loaded.Objects.Count + loaded.Edits.Count > 0,
        });
        if (answer != ContentDialogResult.Primary)
            return;
        // Imports what was already read, so the files are not read a second time, and the new
        // objects are selected.
        try { await s.ImportWorldAsync(loaded, select: true); }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or IOException or KeyNotFoundException)
        {
            s.Error = Loc.F("Import failed: {0}", error.Message);
        }
    }

    private async void OnImportModel(object sender, RoutedEventArgs e)
    {
        // Multiple files can be picked, but the naming dialog appears only when exactly one is
        // chosen.
        var paths = await PickOpenPathsAsync(true, [.. ModelImporter.Extensions, ".zip"]);
        if (paths.Length > 0)
            await ImportModelsAsync(paths, null, dialog: paths.Length == 1);
    }

    /// <summary>
    /// Imports 3D models (or zips holding one) as custom meshes, named <paramref name="name"/> or after their
    /// source; with <paramref name="dialog"/> each first shows what it holds and asks for its name and scale.
    /// The last one imported is selected in the Add panel.
    /// </summary>
    internal async Task ImportModelsAsync(string[] paths, string? name, bool dialog)
    {
        if (ProjectSession is not { } s)
            return;
        // Model import needs an open game, as does the world preview.
        if (s.Index is null)
        {
            s.Error = Loc.T("Open the game first.");
            return;
        }
        var library = s.CustomMeshes;
        CustomMeshInfo? last = null;
        // Each path is handled on its own: a failure or a cancelled dialog moves on to the next,
        // and last keeps the most recent success.
        foreach (var path in paths)
        {
            PreparedSource? source = null;
            bool imported = false;
            try
            {
                s.Status = Loc.F("Reading {0}…", Path.GetFileName(path));
                // Preparing and analysing run off the UI thread; a zip may be unpacked into a
                // folder at this step.
                source = await Task.Run(() => library.Prepare(path));
                var analysis = await Task.Run(() => library.Analyze(source));
                var settings = analysis.Detected;
                // An explicit name applies to every path, and otherwise each model keeps its
                // source's name.
                string chosenName = name ?? source.Name;
                if (dialog)
                {
                    var nameBox = new TextBox { Header = Loc.T("Name"), Text = chosenName };
                    // The scale starts at the detected value, and its minimum keeps it above zero.
                    var scaleBox = new NumberBox { Header = Loc.T("Scale"), Value = settings.Scale, Minimum = 0.0001, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
                    var size = analysis.SourceBounds.Size;
                    var facts = Loc.F("{0:N0} vertices · {1:N0} triangles · {2} meshes · {3:0.##} × {4:0.##} × {5:0.##}", analysis.Vertices, analysis.Triangles, analysis.Meshes, size.X, size.Y, size.Z);
                    var body = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = facts, TextWrapping = TextWrapping.Wrap }, nameBox, scaleBox } };
                    foreach (var warning in analysis.Warnings)
                        body.Children.Add(new TextBlock { Text = "⚠ " + warning, TextWrapping = TextWrapping.Wrap, Foreground = Parts.Brush("WarningBrush") });
                    if (source.License is { Length: > 0 } license)
                        body.Children.Add(new TextBlock { Text = license, TextWrapping = TextWrapping.Wrap, MaxHeight = 120, Style = Parts.Resource<Style>("HintStyle") });
                    // Cancelling skips this model, but the finally block still runs and cleans up
                    // an unpacked zip.
                    if (!await Parts.Ask(this, Loc.F("Import {0}", Path.GetFileName(path)), new ScrollViewer { MaxHeight = 480, Content = body }, "Import"))
                        continue;
                    chosenName = nameBox.Text;
                    // An empty box gives NaN, and that or a non-positive value keeps the detected
                    // scale.
                    if (!double.IsNaN(scaleBox.Value) && scaleBox.Value > 0)
                        settings = settings with { Scale = (float)scaleBox.Value };
                }
                // The progress object is created here on the UI thread, so its messages reach the
                // status text on that thread.
                var progress = new Progress<string>(message => s.Status = message);
                // The lambda below captures this local copy of the prepared source.
                var prepared = source;
                last = await Task.Run(() => library.Import(prepared, chosenName, settings, progress));
                // Set only after the import returns, so a failure or a skip leaves it false and
                // triggers the cleanup.
                imported = true;
                s.Status = Loc.F("Imported the 3D model \"{0}\": place it from the Add panel's Custom category.", last.Name);
                App.Breadcrumb("Imported model " + Path.GetFileName(path));
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or ArgumentException or InvalidOperationException)
            {
                s.Error = Loc.F("{0} could not be imported: {1}", Path.GetFileName(path), error.Message);
            }
            finally
            {
                // An unpacked zip not taken into the library is removed.
                if (!imported && source is { Unpacked: true })
                {
                    // A folder that cannot be deleted is left behind without an error.
                    try { Directory.Delete(source.Folder, true); }
                    catch (IOException) { }
                }
            }
        }
        // When nothing was imported, the panels stay as they were.
        if (last is null)
            return;
        ShowTab("Add");
        ShowAddCategory("Custom");
        // Only the last imported model is selected, even when several were imported.
        SelectCustom(last.Id);
    }

    private async void OnImportSound(object sender, RoutedEventArgs e)
    {
        var paths = await PickOpenPathsAsync(true, AudioFiles.Extensions);
        if (paths.Length > 0 && ProjectSession is { } s)
            await ImportSoundsAsync(s, paths);
    }

    /// <summary>Imports sound files as custom sounds (decoded off the UI thread) and selects the last in the Add panel.</summary>
    private async Task ImportSoundsAsync(StudioSession s, string[] paths)
    {
        CustomSoundInfo? last = null;
        foreach (var path in paths)
        {
            try
            {
                s.Status = Loc.F("Reading {0}…", Path.GetFileName(path));
                last = await Task.Run(() => s.CustomSounds.Import(path));
                s.Status = Loc.F("Imported the sound \"{0}\".", last.Name);
                App.Breadcrumb("Imported sound " + Path.GetFileName(path));
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                s.Error = Loc.F("{0} could not be imported: {1}", Path.GetFileName(path), error.Message);
            }
        }
        if (last is null)
            return;
        // The sound list is updated before the Add panel is switched, so the new sound is there to
        // be selected.
        CustomSoundsChanged();
        ShowTab("Add");
        ShowAddCategory("Sound");
        SelectSound(last.Id, false);
    }

    private async void OnImportDecal(object sender, RoutedEventArgs e)
    {
        var paths = await PickOpenPathsAsync(true, ".png");
        if (paths.Length > 0 && ProjectSession is { } s)
            await ImportDecalsAsync(s, paths);
    }

    /// <summary>Imports PNG images as custom decals (trimmed to their visible pixels) and selects the last in the Add panel.</summary>
    private async Task ImportDecalsAsync(StudioSession s, string[] paths)
    {
        CustomDecalInfo? last = null;
        foreach (var path in paths)
        {
            try
            {
                // Each PNG is read and trimmed on a worker thread; an image decode error is caught
                // along with the file errors.
                last = await Task.Run(() => s.CustomDecals.ImportPng(path, trim: true));
                s.Status = Loc.F("Imported the decal \"{0}\".", last.Name);
                App.Breadcrumb("Imported decal " + Path.GetFileName(path));
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or ArgumentException
                or SixLabors.ImageSharp.ImageFormatException)
            {
                s.Error = Loc.F("{0} could not be imported: {1}", Path.GetFileName(path), error.Message);
            }
        }
        if (last is null)
            return;
        // Unlike sounds, the decal change passes the new id.
        CustomDecalsChanged(last.Id);
        ShowTab("Add");
        ShowAddCategory("Decal");
        SelectDecal(last.Id, fromOperation: true);
    }

    // ── exports, install, removal ──

    private async void OnExport(object sender, RoutedEventArgs e)
    {
        if (await PickFolderPathAsync() is { } folder)
            ExportWithWindow(folder);
    }

    private async void OnExportOpen77(object sender, RoutedEventArgs e)
    {
        if (await PickFolderPathAsync() is { } folder)
            ExportOpen77WithWindow(folder);
    }

    /// <summary>Exports the ArchiveXL mod into <paramref name="folder"/> in a window that shows its progress and can cancel it.</summary>
    internal void ExportWithWindow(string folder) => _ = ExportInWindowAsync(folder, open77: false);

    /// <summary>Exports the Open77 resource into <paramref name="folder"/> (named as the resource) in the same window.</summary>
    internal void ExportOpen77WithWindow(string folder) => _ = ExportInWindowAsync(folder, open77: true);

    /// <summary>
    /// The dialog opens first and stays up for the whole export, so Cancel can stop it and the
    /// result can be shown in place.
    /// </summary>
    private async Task ExportInWindowAsync(string folder, bool open77)
    {
        if (ProjectSession is not { } s)
            return;
        var stage = new TextBlock { Text = Loc.T("Preparing…"), TextWrapping = TextWrapping.Wrap };
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, IsIndeterminate = true };
        var detail = new TextBlock { Style = Parts.Resource<Style>("HintStyle"), TextWrapping = TextWrapping.Wrap };
        var dialog = new ContentDialog
        {
            Title = open77 ? Loc.T("Export for Open77") : Loc.T("Export the ArchiveXL mod"),
            Content = new StackPanel { Spacing = 8, MinWidth = 420, Children = { stage, bar, detail } },
            CloseButtonText = Loc.T("Cancel"),
        };
        // Cancel stops the export only while it runs; afterwards the same button just closes the
        // dialog.
        bool running = true;
        dialog.CloseButtonClick += (_, _) => { if (running) s.CancelExport(); };
        // Progress reports arrive on the UI thread where this object was made, so the controls can
        // be updated directly.
        var progress = new Progress<ExportProgress>(p =>
        {
            // The stage title changes only when the current index falls inside the stage list, so
            // an index of -1 or one past the end keeps the previous title.
            if (p.Current >= 0 && p.Current < p.Stages.Count) stage.Text = Loc.T(p.Stages[p.Current].Title);
            bar.IsIndeterminate = p.Indeterminate;
            bar.Value = p.Fraction;
            // A known total adds a count, so a detail with 12 done of 40 reads with "(12 of 40)"
            // after it.
            detail.Text = p.Total > 0 ? Loc.F("{0} ({1:N0} of {2:N0})", p.Detail, p.Done, p.Total) : p.Detail;
        });
        // The dialog task is kept, not awaited, so the export runs while the dialog is showing.
        var shown = ShowShellDialogAsync(dialog);
        App.Breadcrumb((open77 ? "Export for Open77 to " : "Export to ") + folder);
        // A null result means nothing was written; the two exports return different folders, the
        // resource's own folder for open77 and the mod's folder otherwise.
        string? written = open77
            ? (await s.ExportOpen77Async(folder, progress))?.ResourceDirectory
            : (await s.ExportAsync(folder, progress))?.Directory;
        running = false;
        bar.IsIndeterminate = false;
        // The bar ends full on success and empty on failure or cancel.
        bar.Value = written is null ? 0 : 1;
        // An error from the export takes priority over the status line.
        stage.Text = s.Error.Length > 0 ? s.Error : s.Status;
        detail.Text = written ?? "";
        dialog.CloseButtonText = Loc.T("Close");
        // The extra buttons are added only when something was written; Install in the game is
        // offered only for the mod export.
        if (written is not null)
        {
            dialog.PrimaryButtonText = Loc.T("Open the folder");
            dialog.PrimaryButtonClick += (_, _) => Brand.OpenUrl(written);
            if (!open77)
            {
                dialog.SecondaryButtonText = Loc.T("Install in the game");
                dialog.SecondaryButtonClick += (_, _) => _ = s.InstallLastExportAsync();
            }
        }
        // Awaiting the dialog keeps this method alive until the user closes it.
        await shown;
    }

    private async void OnExportWorldBuilder(object sender, RoutedEventArgs e)
    {
        // Does nothing without a session or when the folder pick is cancelled.
        if (ProjectSession is not { } s || await PickFolderPathAsync() is not { } folder)
            return;
        App.Breadcrumb("World Builder export to " + folder);
        // A null result means the export failed or wrote nothing, and then no dialog is shown.
        if (s.ExportWorldBuilder(folder) is not null)
            await ShowMessageAsync(Loc.T("World Builder file"), s.Status);
    }

    private void OnOpenExportFolder(object sender, RoutedEventArgs e)
    {
        // Opens the last export's folder only when it is known and still exists on disk.
        if (ProjectSession?.LastExportDirectory is { } folder && Directory.Exists(folder))
            Brand.OpenUrl(folder);
    }

    /// <summary>Copies the last export into the game folder, after the user agrees.</summary>
    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        if (ProjectSession is not { } s)
            return;
        // The install copies the last export into the open game, so both must exist.
        if (s.LastExportDirectory is null || s.Index is null)
        {
            s.Error = Loc.T("Export the mod first: the install copies the last export into the game.");
            return;
        }
        // Nothing is copied unless the user confirms in the dialog.
        if (await Parts.AskYes(this, "Install in the game", Loc.F("Copy the mod exported to {0} into {1}?", s.LastExportDirectory, s.Index.GameDirectory), "Install", ContentDialogButton.Primary))
        {
            App.Breadcrumb("Install the last export");
            await s.InstallLastExportAsync();
        }
    }

    /// <summary>Removes this project's installed mod from the game, by the receipt its install wrote.</summary>
    private async void OnRemoveMod(object sender, RoutedEventArgs e)
    {
        if (ProjectSession is not { } s)
            return;
        // The receipt is named after the project's id in the N format, 32 hex digits with no
        // hyphens, so only this project's install is found.
        string receipt = Path.Combine(StudioSettings.StateDirectory, "InstalledMods", $"{s.Document.Project.Id:N}.json");
        // No receipt means this project has nothing installed, and the removal is never offered.
        if (!File.Exists(receipt))
        {
            s.Error = Loc.T("This project's mod is not installed.");
            return;
        }
        if (await Parts.AskYes(this, "Remove the mod", Loc.F("Remove the files \"{0}\" installed in the game? Files changed since are kept.", s.Document.Project.Name), "Remove", ContentDialogButton.Primary))
        {
            App.Breadcrumb("Remove the installed mod");
            s.RemoveMod(receipt);
        }
    }

}
