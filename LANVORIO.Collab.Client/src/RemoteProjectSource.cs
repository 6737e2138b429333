#nullable enable
using System.Net.Http;
using System.Net.Http.Json;
using LANVORIO.Collab;
using LANVORIO.Core;

namespace LANVORIO.Collab.Client;

/// <summary>
/// The cloud as a place the Studio opens documents from and saves them to. It keeps the link from each
/// local project path to its cloud project (the settings' CloudProjects), so saving again adds a version.
/// </summary>
public sealed class RemoteProjectSource(PackageClient packages, IDictionary<string, Guid> cloudProjects)
{
    public async Task<CloudProjectInfo> SaveAsync(EditorDocument document, string path, string? note, CancellationToken cancellation = default)
    {
        CloudProjectInfo saved = await packages.SaveAsync(document.Project, cloudProjects.TryGetValue(path, out Guid id) ? id : null, note, cancellation).ConfigureAwait(false);
        cloudProjects[path] = saved.Id;
        return saved;
    }

    public async Task<EditorDocument> OpenAsync(Guid cloudId, int? version, CancellationToken cancellation = default) =>
        new(await packages.OpenAsync(cloudId, version, cancellation).ConfigureAwait(false));
}
