#nullable enable
using System.Net.Http;
using System.Net.Http.Json;
using LANVORIO.Collab;
using LANVORIO.Core;

namespace LANVORIO.Collab.Client;

/// <summary>
/// Cloud projects on the account: each save is a new numbered version, packed by the packager, and a
/// project can be shared with another account, which can then list and open it.
/// </summary>
public sealed class PackageClient(CollabClient client, IProjectPackager packager)
{
    /// <summary>Save the project as the next version of cloud project <paramref name="cloudId"/>, or as a new cloud project.</summary>
    public async Task<CloudProjectInfo> SaveAsync(ProjectData project, Guid? cloudId, string? note, CancellationToken cancellation = default)
    {
        var content = new ByteArrayContent(packager.Pack(project));
        content.Headers.ContentType = new(packager.ContentType);
        string path = (cloudId is { } id ? $"api/projects/{id}" : "api/projects") + $"?name={Uri.EscapeDataString(project.Name)}"
            + (note is null ? "" : "&note=" + Uri.EscapeDataString(note));
        using HttpResponseMessage response = await client.SendAsync(HttpMethod.Post, path, content, cancellation).ConfigureAwait(false);
        return await CollabClient.ReadAsync<CloudProjectInfo>(response, cancellation).ConfigureAwait(false);
    }

    /// <summary>The newest version of every cloud project the account owns or was given.</summary>
    public async Task<IReadOnlyList<CloudProjectInfo>> ListAsync(CancellationToken cancellation = default)
    {
        using HttpResponseMessage response = await client.SendAsync(HttpMethod.Get, "api/projects", null, cancellation).ConfigureAwait(false);
        return await CollabClient.ReadAsync<CloudProjectInfo[]>(response, cancellation).ConfigureAwait(false);
    }

    /// <summary>Download one version, the newest when <paramref name="version"/> is null.</summary>
    public async Task<ProjectData> OpenAsync(Guid cloudId, int? version, CancellationToken cancellation = default)
    {
        using HttpResponseMessage response = await client.SendAsync(HttpMethod.Get, $"api/projects/{cloudId}/versions/{version?.ToString() ?? "latest"}", null, cancellation).ConfigureAwait(false);
        return packager.Unpack(await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false));
    }

    /// <summary>Let the account signed in under <paramref name="name"/> list and open the project.</summary>
    public async Task ShareAsync(Guid cloudId, string name, CancellationToken cancellation = default)
    {
        using HttpResponseMessage response = await client.SendAsync(HttpMethod.Post, $"api/projects/{cloudId}/share", CollabClient.JsonBody(new ShareRequest(name)), cancellation).ConfigureAwait(false);
    }
}
