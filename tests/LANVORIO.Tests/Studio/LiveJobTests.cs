using System.Collections.Concurrent;
using LANVORIO.Collab;
using LANVORIO.Collab.Client;
using LANVORIO.Core;
using LANVORIO.Tests.Collab;
using Xunit;

namespace LANVORIO.Tests.Studio;

/// <summary>
/// Live collaboration between two studios, through the calls MainWindow.Live makes (StartLiveAsync, JoinLiveAsync):
/// the window itself does not open here, so its UI thread is a queue drained between frames.
/// </summary>
[Collection("Studio")]
public sealed class LiveJobTests
{
    private readonly ConcurrentQueue<Action> _posted = new();

    /// <summary>The window's PostLive: the session's events wait for the UI thread.</summary>
    private void Post(Action action) => _posted.Enqueue(action);

    /// <summary>Frames on both studios, with the posted events run between them, until <paramref name="done"/> holds.</summary>
    private async Task Until(StudioHarness a, StudioHarness b, Func<bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(10); ; await Task.Delay(10))
        {
            while (_posted.TryDequeue(out var action)) action();
            a.Frames(1);
            b.Frames(1);
            if (done()) return;
            Assert.True(DateTime.UtcNow < until, $"timed out; {a.Session.Error} {b.Session.Error}");
        }
    }

    private async Task<T> Pumped<T>(StudioHarness a, StudioHarness b, Task<T> task)
    {
        await Until(a, b, () => task.IsCompleted);
        return await task;
    }

    [Fact]
    public async Task AWorldHostedInOneStudioOpensInAnotherAndTheirEditsMeet()
    {
        await using CollabHarness server = await CollabHarness.StartAsync();
        using var a = await StudioHarness.StartAsync();
        using var b = await StudioHarness.StartAsync();
        ScenePlacement crate = a.Session.Document.Objects().First(o => o.Name == "crate");
        string before = a.Session.DuplicateBatch([crate.Id])!.Single();

        // Hosting, as StartLiveAsync does it: the session's own document, rebuilt by the session on a resync.
        CollabClient ada = await server.SignInAsync("Ada");
        await using LiveProject host = await Pumped(a, b, LiveProject.HostAsync(ada,
            new CreateSessionRequest(a.Session.Document.Project.Name, null, null, "editor"), a.Session.Document,
            JsonProjectPackager.Instance, Post, a.Session.BuildDocument));

        // Joining, as JoinLiveAsync does it: the session's world opens in place of this one, and the session starts on it.
        CollabClient ben = await server.SignInAsync("Ben");
        (LiveProject joined, ProjectData project, long baseSeq) = await LiveProject.JoinAsync(ben, host.Code, null,
            JsonProjectPackager.Instance, Post, b.Session.BuildDocument);
        await using LiveProject guest = joined;
        Assert.True(await b.Session.OpenProjectDataAsync(project, "Joined"), b.Session.Error);
        guest.Start(b.Session.Document, baseSeq);

        await Until(a, b, () => guest.State == LiveState.Live && host.Participants.Count == 2
            && b.Drawn(before));
        Assert.Equal(a.Session.Document.Project.Name, b.Session.Document.Project.Name);

        string hosts = a.Session.DuplicateBatch([crate.Id])!.Single();
        Assert.True(b.Session.Rename(before, "Ben's crate"));
        await Until(a, b, () => b.Session.Document.TryGetObject(hosts) is not null
            && a.Session.Document.TryGetObject(before)?.Name == "Ben's crate" && host.PendingEdits == 0 && guest.PendingEdits == 0);
        Assert.Equal(host.Seq, guest.Seq);
    }
}
