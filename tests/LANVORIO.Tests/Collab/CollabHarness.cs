/*
 * Runs the collaboration server in process on a loopback port and builds signed-in clients and
 * live members for the tests. Each member owns a Pump, one background thread that is handed to its
 * LiveProject as the way to run work. Tests touch session state only through Run, Get and Until,
 * so everything happens on that thread. One CollabStore is passed to every start, so stopping and
 * restarting the server keeps what it holds.
 */
extern alias CollabServer;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using LANVORIO.Collab;
using LANVORIO.Collab.Client;
using LANVORIO.Core;
using Xunit;
using Microsoft.AspNetCore.Builder;
using Server = CollabServer::LANVORIO.Collab.Server;

namespace LANVORIO.Tests.Collab;

/// <summary>The collaboration server stand-in on a free loopback port, and Studio-like members around it:
/// each with its own session thread, as the Studio's UI thread is.</summary>
internal sealed class CollabHarness : IAsyncDisposable
{
    private readonly Server.CollabStore _store = new();
    private readonly List<IAsyncDisposable> _owned = [];
    private WebApplication? _app;

    /// <summary>
    /// The port is picked once, so the URL stays the same across StopServerAsync and
    /// StartServerAsync.
    /// </summary>
    public string Url { get; } = $"http://{IPAddress.Loopback}:{FreePort()}";

    public static async Task<CollabHarness> StartAsync()
    {
        var harness = new CollabHarness();
        await harness.StartServerAsync();
        return harness;
    }

    /// <summary>Start the server (again), keeping what it holds.</summary>
    public async Task StartServerAsync()
    {
        _app = Server.Program.Create(["--urls", Url], _store);
        await _app.StartAsync();
    }

    public async Task StopServerAsync()
    {
        // _app is null-forgiven here, so calling this while the server is stopped throws;
        // DisposeAsync checks _app before calling it.
        await _app!.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    public async Task<CollabClient> SignInAsync(string name)
    {
        var client = new CollabClient(Url);
        await client.SignInAsync(name);
        return client;
    }

    public async Task<Member> HostAsync(string name, ProjectData project)
    {
        CollabClient client = await SignInAsync(name);
        var pump = new Pump();
        // The live session gets pump.Post, so whatever it posts runs on this member's own thread.
        LiveProject live = await LiveProject.HostAsync(client, new CreateSessionRequest(project.Name), new EditorDocument(project),
            JsonProjectPackager.Instance, pump.Post, p => new EditorDocument(p));
        return Own(new Member(client, pump, live));
    }

    /// <summary>Join by code; the document is built and started unless <paramref name="start"/> is false.</summary>
    public async Task<(Member Member, ProjectData Project, long BaseSeq)> JoinAsync(string name, string code, bool start = true)
    {
        CollabClient client = await SignInAsync(name);
        var pump = new Pump();
        (LiveProject live, ProjectData project, long baseSeq) = await LiveProject.JoinAsync(client, code, null,
            JsonProjectPackager.Instance, pump.Post, p => new EditorDocument(p));
        var member = Own(new Member(client, pump, live));
        // With start false, the caller gets the join snapshot and its base sequence and must call
        // Start itself, on the member's thread.
        if (start)
        {
            await member.Run(() => live.Start(new EditorDocument(project), baseSeq));
        }

        return (member, project, baseSeq);
    }

    /// <summary>Ada hosts a new world and Ben joins it by its code; once Ben is live.</summary>
    public async Task<(Member Host, Member Guest)> HostAndJoinAsync()
    {
        Member host = await HostAsync("Ada", ProjectData.Create("Harbour"));
        (Member guest, _, _) = await JoinAsync("Ben", host.Live.Code);
        await guest.Until(l => l.State == LiveState.Live);
        return (host, guest);
    }

    private Member Own(Member member)
    {
        _owned.Add(member);
        return member;
    }

    public async ValueTask DisposeAsync()
    {
        // Members go first, each disposing its live session, then its client, then its pump; the
        // server stops after them.
        foreach (IAsyncDisposable owned in _owned)
        {
            await owned.DisposeAsync();
        }

        if (_app is not null)
        {
            await StopServerAsync();
        }
    }

    private static int FreePort()
    {
        // Port 0 makes the OS choose an unused port, which is read back from the bound endpoint
        // before the listener stops.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

internal sealed record Member(CollabClient Client, Pump Pump, LiveProject Live) : IAsyncDisposable
{
    public EditorDocument Document => Live.Document!;

    /// <summary>
    /// The action is wrapped as a function returning true so it can use Pump.Run; the task
    /// completes once the action has run on the session thread.
    /// </summary>
    public Task Run(Action action) => Pump.Run(() => { action(); return true; });

    public Task<T> Get<T>(Func<T> read) => Pump.Run(read);

    /// <summary>Wait, up to ten seconds, until the condition holds on the session thread.</summary>
    public async Task Until(Func<LiveProject, bool> condition)
    {
        // Each round runs the condition on the session thread and then waits 20 ms on the test
        // side. The assert fails the test once ten seconds pass without the condition holding.
        for (DateTime until = DateTime.UtcNow.AddSeconds(10); !await Pump.Run(() => condition(Live));)
        {
            Assert.True(DateTime.UtcNow < until, "The session did not get there in time.");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Live.DisposeAsync();
        Client.Dispose();
        Pump.Dispose();
    }
}

/// <summary>A session thread: runs posted actions one at a time, in order.</summary>
internal sealed class Pump : IDisposable
{
    private readonly BlockingCollection<Action> _queue = [];

    /// <summary>
    /// A background thread does not keep the process alive; the loop ends once CompleteAdding has
    /// been called and the queue is drained.
    /// </summary>
    public Pump() => new Thread(() =>
    {
        foreach (Action action in _queue.GetConsumingEnumerable())
        {
            action();
        }
    }) { IsBackground = true }.Start();

    public void Post(Action action)
    {
        // After Dispose, Add throws InvalidOperationException; it is caught, so late posts are
        // dropped instead of failing.
        try { _queue.Add(action); }
        catch (InvalidOperationException) { }
    }

    public Task<T> Run<T>(Func<T> read)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from continuing inline on the
        // pump thread, where it would hold up the queue.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { done.SetResult(read()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    public void Dispose() => _queue.CompleteAdding();
}
