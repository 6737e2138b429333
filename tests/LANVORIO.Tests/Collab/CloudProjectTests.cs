/*
 * Checks the cloud save path against a running collaboration server. Two saves under one local
 * path become versions 1 and 2 of one cloud project, and the links map records that path's project
 * id. Older versions open without later notes. A second account sees the project only after it is
 * shared.
 */
using System.Numerics;
using LANVORIO.Collab;
using LANVORIO.Collab.Client;
using LANVORIO.Core;
using Xunit;

namespace LANVORIO.Tests.Collab;

public sealed class CloudProjectTests
{
    [Fact]
    public async Task SavedProjectOpensBackAndSharesByName()
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        using CollabClient ada = await harness.SignInAsync("Ada");
        using CollabClient ben = await harness.SignInAsync("Ben");
        var adaPackages = new PackageClient(ada, JsonProjectPackager.Instance);
        var links = new Dictionary<string, Guid>();
        var cloud = new RemoteProjectSource(adaPackages, links);
        var document = new EditorDocument(ProjectData.Create("Harbour"));

        // Both saves use the same local path, so the test expects the second to reuse the id kept
        // in links rather than create a new project.
        CloudProjectInfo first = await cloud.SaveAsync(document, "/worlds/harbour.json", "first");
        ProjectNote note = document.AddNote(NoteKind.Point, "crane", [Vector3.UnitX], null);
        CloudProjectInfo second = await cloud.SaveAsync(document, "/worlds/harbour.json", "crane added");
        Assert.Equal((first.Id, 2), (second.Id, second.Version));
        Assert.Equal(first.Id, links["/worlds/harbour.json"]);

        EditorDocument opened = await cloud.OpenAsync(first.Id, null);
        Assert.Equal("crane", opened.Project.Changes.Notes[note.Id].Text);
        // Version 1 was saved before the note was added, so opening it gives no notes at all.
        Assert.Empty((await cloud.OpenAsync(first.Id, 1)).Project.Changes.Notes);

        var benPackages = new PackageClient(ben, JsonProjectPackager.Instance);
        // Before sharing, the second account gets 404 rather than 403, so an unshared project
        // looks absent to it.
        Assert.Equal(404, (await Assert.ThrowsAsync<CollabApiException>(() => benPackages.OpenAsync(first.Id, null))).Status);
        await adaPackages.ShareAsync(first.Id, "ben");
        Assert.Equal("crane added", Assert.Single(await benPackages.ListAsync()).Note);
        Assert.Equal(document.Project.Id, (await benPackages.OpenAsync(first.Id, 2)).Id);
    }
}
