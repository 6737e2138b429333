using LANVORIO.Collab;
using LANVORIO.Collab.Client;
using LANVORIO.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

/// <summary>Cloud projects and shared worlds: each save to the cloud is a new version of the project's
/// cloud project (the settings' CloudProjects link a project file to it), opened back through the same
/// <see cref="RemoteProjectSource"/>; a world in the cloud can be shared with another account by name.</summary>
public sealed partial class MainWindow
{
    /// <summary>The cloud project the open world came from, until its file is saved and linked: (project id, cloud id).</summary>
    private (Guid Project, Guid Cloud)? _cloudOrigin;
    /// <summary>What the cloud last did for the world with this project id, as the Live panel tells it.</summary>
    private (Guid Project, string Text)? _cloudNote;

    private PackageClient Packages => new(SignedIn, JsonProjectPackager.Instance);

    private RemoteProjectSource Remote => new(Packages, Settings.CloudProjects);

    // ── handlers ──

    private void OnSaveToCloud(object sender, RoutedEventArgs e) => RunCollab(async () =>
    {
        _ = SignedIn;
        var note = new TextBox { Header = Loc.T("What changed (optional)") };
        bool save = await Parts.Ask(this, "Save to the cloud", Parts.Stack(Parts.Text("The world is saved as a new version of its cloud project."), note), "Save");
        // A world never saved to a file is saved to one first: the file is what links it to its cloud project.
        if (save && (ProjectSession?.ProjectPath is not null || await SaveProjectAsync(saveAs: false)))
            await SaveToCloudAsync(note.Text.Trim() is { Length: > 0 } text ? text : null);
    }, "The world could not be saved to the cloud: {0}");

    private void OnOpenFromCloud(object sender, RoutedEventArgs e) => RunCollab(() => PickFromCloudAsync(shared: false), "Could not open from the cloud: {0}");

    private void OnJoinSharedWorld(object sender, RoutedEventArgs e) => RunCollab(() => PickFromCloudAsync(shared: true), "Could not open the shared world: {0}");

    private void OnShareWorld(object sender, RoutedEventArgs e) => RunCollab(async () =>
    {
        _ = SignedIn;
        var name = new TextBox { Header = Loc.T("Their account name") };
        if (await Parts.Ask(this, "Share this world", Parts.Stack(Parts.Text("The world is saved to the cloud, and the account you name can open it and save new versions."), name), "Share")
            && name.Text.Trim().Length > 0
            && (ProjectSession?.ProjectPath is not null || await SaveProjectAsync(saveAs: false)))
            await ShareWorldAsync(name.Text.Trim());
    }, "The world could not be shared: {0}");

    /// <summary>Lists the cloud projects (the account's own, or those others shared) and opens the one picked, at the version asked.</summary>
    private async Task PickFromCloudAsync(bool shared)
    {
        Guid me = _account?.AccountId ?? Guid.Empty;
        var projects = (await Packages.ListAsync()).Where(p => (p.OwnerAccountId != me) == shared).OrderByDescending(p => p.SavedAt).ToList();
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 360 };
        foreach (CloudProjectInfo project in projects)
            list.Items.Add(new ListViewItem
            {
                Tag = project,
                Content = Parts.Stack(
                    new TextBlock { Text = project.Name },
                    new TextBlock
                    {
                        Text = Loc.F("Version {0} · {1:g}{2}", project.Version, project.SavedAt.LocalDateTime, project.Note is { } note ? " · " + note : ""),
                        Style = Parts.Resource<Style>("CaptionStyle"),
                    }),
            });
        var version = Parts.Number("Version (empty: the newest)", 1, 100000, 1);
        version.Value = double.NaN;
        UIElement content = projects.Count == 0
            ? Parts.Hint(shared ? "No one has shared a world with this account yet." : "This account has no world in the cloud yet.")
            : Parts.Stack(list, version);
        if (await Parts.Ask(this, shared ? "Open a shared world" : "Open from the cloud", content, projects.Count == 0 ? "" : "Open")
            && (list.SelectedItem as ListViewItem)?.Tag is CloudProjectInfo chosen)
            await OpenFromCloudAsync(chosen.Id, double.IsNaN(version.Value) ? null : (int)version.Value);
    }

    // ── the jobs, shared by the handlers and the bridge's "cloud" ──

    /// <summary>Saves the world as the next version of the cloud project its file is linked to (a new one the first time).</summary>
    private async Task<CloudProjectInfo> SaveToCloudAsync(string? note)
    {
        if (ProjectSession is not { } s) throw new InvalidOperationException(Loc.T("No world is open."));
        string path = s.ProjectPath ?? throw new InvalidOperationException(Loc.T("Save the world to a file first: the file is what links it to its cloud project."));
        // A world opened from the cloud and saved to a file since carries on the project it came from.
        if (_cloudOrigin is { } origin && origin.Project == s.Document.Project.Id && !Settings.CloudProjects.ContainsKey(path))
            Settings.CloudProjects[path] = origin.Cloud;
        CloudProjectInfo saved = await Remote.SaveAsync(s.Document, path, note);
        Settings.Save();
        _cloudNote = (s.Document.Project.Id, Loc.F("In the cloud: version {0}, saved {1:g}.", saved.Version, saved.SavedAt.LocalDateTime));
        s.Status = Loc.F("Saved to the cloud: {0}, version {1}.", saved.Name, saved.Version);
        App.Breadcrumb("Saved to the cloud");
        RefreshCloudText();
        return saved;
    }

    /// <summary>Opens one version (the newest when null) of a cloud project in place of the open world.</summary>
    private async Task OpenFromCloudAsync(Guid cloudId, int? version)
    {
        if (ProjectSession is not { } s) return;
        if (_live is not null) throw new InvalidOperationException(Loc.T("Leave the live session first."));
        EditorDocument document = await Remote.OpenAsync(cloudId, version);
        if (!await s.OpenProjectDataAsync(document.Project, Loc.F("Opened {0} from the cloud.", document.Project.Name)))
            throw new InvalidOperationException(s.Error.Length > 0 ? s.Error : Loc.T("The studio is busy: try again in a moment."));
        _cloudOrigin = (document.Project.Id, cloudId);
        int? opened = version ?? (await Packages.ListAsync()).FirstOrDefault(p => p.Id == cloudId)?.Version;
        _cloudNote = (document.Project.Id, Loc.F("Opened from the cloud: version {0}. Saving to the cloud adds the next one.", opened));
        App.Breadcrumb("Opened from the cloud");
        ShowHome(false);
        RefreshCloudText();
    }

    /// <summary>Saves the world to the cloud, then lets the account named <paramref name="name"/> list and open it.</summary>
    private async Task ShareWorldAsync(string name)
    {
        CloudProjectInfo saved = await SaveToCloudAsync(null);
        await Packages.ShareAsync(saved.Id, name);
        if (ProjectSession is { } s)
            s.Status = Loc.F("{0} is shared with {1}.", saved.Name, name);
    }

    private void RefreshCloudText()
    {
        if (ProjectSession is not { } s) return;
        LiveSaveCloudText.Text = _cloudNote is { } note && note.Project == s.Document.Project.Id ? note.Text
            : s.ProjectPath is { } path && Settings.CloudProjects.ContainsKey(path) ? Loc.T("This world's file is linked to a cloud project: saving adds a version.")
            : Loc.T("This world is not in the cloud yet.");
    }

    /// <summary>The bridge's <c>cloud</c>: state (the account's cloud projects and this world's link), save (with a note),
    /// or open (a project id, at a version or the newest).</summary>
    internal async Task<object> CloudUi(string action, string? note, Guid? project, int? version)
    {
        switch (action)
        {
            case "state":
                break;
            case "save":
                await SaveToCloudAsync(note);
                break;
            case "open":
                await OpenFromCloudAsync(project ?? throw new ArgumentException("project: the cloud project's id."), version);
                break;
            default:
                throw new ArgumentException("action: state, save or open.");
        }
        string? path = ProjectSession?.ProjectPath;
        return new
        {
            ok = true,
            signedIn = _account is not null,
            linked = path is not null && Settings.CloudProjects.TryGetValue(path, out Guid cloud) ? cloud : (Guid?)null,
            last = _cloudNote?.Text,
            projects = _account is null ? Array.Empty<CloudProjectInfo>() : await Packages.ListAsync(),
        };
    }
}
