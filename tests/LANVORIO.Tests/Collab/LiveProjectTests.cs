/*
 * Drives live members through the harness and checks what each one sees. It covers joining by code
 * with a password, edits and chat going both ways, presence, roles and kicks, and selection locks.
 * It also covers reconnecting after a server restart, a late Start that resyncs from a kept
 * snapshot, and the endings caused by signing out and by the owner closing. Every read or change
 * of a LiveProject or its document goes through a member's pump. Waits use Until because updates
 * arrive asynchronously through the server.
 */
using System.Numerics;
using LANVORIO.Collab;
using LANVORIO.Collab.Client;
using LANVORIO.Core;
using Xunit;

namespace LANVORIO.Tests.Collab;

public sealed class LiveProjectTests
{
    /// <summary>
    /// This touches the member's document, so tests call it inside Get to run it on the session
    /// thread.
    /// </summary>
    private static ProjectNote Note(Member member, string text) => member.Document.AddNote(NoteKind.Point, text, [Vector3.Zero], null);

    [Fact]
    public async Task HostAndJoinByCode()
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        var world = new EditorDocument(ProjectData.Create("Harbour"));
        world.AddNote(NoteKind.Point, "pier", [Vector3.One], null);
        CollabClient hostClient = await harness.SignInAsync("Ada");
        // The host is built by hand here so it can have a password; the guest below reuses this
        // pump, so both share one session thread.
        var pump = new Pump();
        await using var host = new Member(hostClient, pump, await LiveProject.HostAsync(hostClient, new CreateSessionRequest("Harbour", Password: "tide"),
            world, JsonProjectPackager.Instance, pump.Post, p => new EditorDocument(p)));

        CollabClient guest = await harness.SignInAsync("Ben");
        // A wrong password is refused with 403 at the join request itself.
        var refused = await Assert.ThrowsAsync<CollabApiException>(() => guest.JoinSessionAsync(host.Live.Code, "wrong"));
        Assert.Equal(403, refused.Status);
        SessionInfo session = await guest.JoinSessionAsync(host.Live.Code, "tide");
        (LiveProject live, ProjectData project, long baseSeq) = await LiveProject.EnterAsync(guest, session, JsonProjectPackager.Instance, pump.Post, p => new EditorDocument(p));
        await using var joined = new Member(guest, pump, live);
        // The joined snapshot is wrapped in a new document and started from baseSeq on the session
        // thread.
        await joined.Run(() => live.Start(new EditorDocument(project), baseSeq));

        await joined.Until(l => l.State == LiveState.Live && l.Participants.Count == 2);
        Assert.Equal("pier", Assert.Single(project.Changes.Notes.Values).Text);
        // The host set no default role, and the guest joins as editor.
        Assert.Equal("editor", await joined.Get(() => live.Role));
        await host.Until(l => l.Participants.Any(p => p.DisplayName == "Ben"));
    }

    [Fact]
    public async Task EditsReachTheOtherDocument()
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        (Member host, Member guest) = await harness.HostAndJoinAsync();

        ProjectNote hosts = await host.Get(() => Note(host, "crane"));
        await guest.Until(l => l.Document!.Project.Changes.Notes.ContainsKey(hosts.Id));
        ProjectNote guests = await guest.Get(() => Note(guest, "boat"));
        await host.Until(l => l.Document!.Project.Changes.Notes.ContainsKey(guests.Id));

        // One note from each side makes Seq 2 on both, and PendingEdits 0 means neither side has
        // edits left pending.
        await guest.Until(l => l.Seq == 2 && l.PendingEdits == 0);
        await host.Until(l => l.Seq == 2 && l.PendingEdits == 0);
    }

    [Fact]
    public async Task ChatReachesEveryone()
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        (Member host, Member guest) = await harness.HostAndJoinAsync();

        // The padded text arrives trimmed, and the sender's own Chat list also gets the message.
        await guest.Run(() => guest.Live.SendChat("  ready?  "));
        await host.Until(l => l.Chat.Count == 1);
        await guest.Until(l => l.Chat.Count == 1);
        ChatPosted posted = await host.Get(() => host.Live.Chat[0]);
        Assert.Equal(("Ben", "ready?"), (posted.DisplayName, posted.Text));
    }

    [Fact]
    public async Task PresenceReachesTheOthers()
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        (Member host, Member guest) = await harness.HostAndJoinAsync();
        await guest.Until(l => l.You is not null);

        // On the host the presence is keyed by the guest's participant id, and only its tool field
        // is checked here.
        await guest.Run(() => guest.Live.UpdatePresence(new PresenceData([1, 2, 3], 90, 0, ["a:1"], "Move")));
        string ben = (await guest.Get(() => guest.Live.You))!.ParticipantId;
        await host.Until(l => l.Presence.TryGetValue(ben, out var seen) && seen.GetProperty("tool").GetString() == "Move");
    }

    [Fact]
    public async Task ViewerRoleAndKick()
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        (Member host, Member guest) = await harness.HostAndJoinAsync();
        Guid ben = (await guest.Get(() => guest.Live.You))!.AccountId;

        // Only the owner may change roles. Once the guest is a viewer, its document turns
        // read-only.
        await Assert.ThrowsAsync<CollabApiException>(() => guest.Client.SetRoleAsync(host.Live.Code, ben, "viewer"));
        await host.Client.SetRoleAsync(host.Live.Code, ben, "viewer");
        await guest.Until(l => l.Role == "viewer" && l.Document!.ReadOnly);
        await host.Until(l => l.Participants.Single(p => p.AccountId == ben).Role == "viewer");

        // A kick with ban true ends the guest's session with the ban reason, drops it from the
        // host's participants, and makes a later join fail with 403.
        await host.Client.KickAsync(host.Live.Code, ben, true, null);
        await guest.Until(l => l.State == LiveState.Ended);
        Assert.Equal("You were banned from the session.", guest.Live.EndReason);
        await host.Until(l => l.Participants.Count == 1);
        Assert.Equal(403, (await Assert.ThrowsAsync<CollabApiException>(() => guest.Client.JoinSessionAsync(host.Live.Code, null))).Status);
    }

    [Fact]
    public async Task SelectionLocksObjects()
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        (Member host, Member guest) = await harness.HostAndJoinAsync();
        var notices = new List<string>();
        await host.Run(() => host.Live.Notice += notices.Add);

        // Selected ids become locks seen by the others. When the host then selects a:2 and a:3,
        // a:2 stays the guest's and a Notice reports it, while a:3 becomes the host's.
        await guest.Run(() => guest.Live.SetSelection(["a:1", "a:2"]));
        await host.Until(l => l.LockedByOther("a:1")?.DisplayName == "Ben" && l.LockedByOther("a:2") is not null);
        await host.Run(() => host.Live.SetSelection(["a:2", "a:3"]));
        await host.Until(l => l.Locks.ContainsKey("a:3") && notices.Contains("Ben is editing this object."));
        Assert.Equal("Ben", (await host.Get(() => host.Live.LockedByOther("a:2")))?.DisplayName);

        // An empty selection releases all of the guest's locks, and the guest still sees a:3 held
        // by the host.
        await guest.Run(() => guest.Live.SetSelection([]));
        await host.Until(l => l.LockedByOther("a:1") is null && l.LockedByOther("a:2") is null);
        await guest.Until(l => l.LockedByOther("a:3")?.DisplayName == "Ada");
    }

    [Fact]
    public async Task ReconnectSendsQueuedEditsOnceAndCatchesUp()
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        (Member host, Member guest) = await harness.HostAndJoinAsync();

        // While the server is down, the host is Reconnecting and its note waits. After the restart
        // it is sent once, so Seq is 1 on both sides rather than 2.
        await harness.StopServerAsync();
        await host.Until(l => l.State == LiveState.Reconnecting);
        ProjectNote made = await host.Get(() => Note(host, "made offline"));
        await harness.StartServerAsync();

        await host.Until(l => l.State == LiveState.Live && l.PendingEdits == 0 && l.Seq == 1);
        await guest.Until(l => l.State == LiveState.Live && l.Seq == 1 && l.Document!.Project.Changes.Notes.ContainsKey(made.Id));
    }

    [Fact]
    public async Task LateStartResyncsFromTheKeptSnapshot()
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        Member host = await harness.HostAsync("Ada", ProjectData.Create("Harbour"));
        await host.Until(l => l.State == LiveState.Live);
        (Member guest, ProjectData atJoin, long baseSeq) = await harness.JoinAsync("Ben", host.Live.Code, start: false);

        ProjectNote made = await host.Get(() => Note(host, "after the join"));
        await host.Until(l => l.PendingEdits == 0);
        SnapshotInfo? kept = await host.Live.SnapshotNowAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(1, kept?.Seq);

        EditorDocument? replaced = null;
        // The handler is attached in the same pump action as Start, so no replacement raised
        // during Start is missed. The member's document must then be the replacement, holding the
        // note made after the join.
        await guest.Run(() =>
        {
            guest.Live.DocumentReplaced += d => replaced = d;
            guest.Live.Start(new EditorDocument(atJoin), baseSeq);
        });
        await guest.Until(l => replaced is not null && l.Seq == 1 && l.PendingEdits == 0);
        Assert.Same(replaced, guest.Document);
        Assert.True(replaced!.Project.Changes.Notes.ContainsKey(made.Id));
    }

    [Fact]
    public async Task SigningOutEndsTheLiveSession()
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        Member host = await harness.HostAsync("Ada", ProjectData.Create("Harbour"));
        await host.Until(l => l.State == LiveState.Live);

        // Signing the client out ends the live session, with an end reason asking to sign in
        // again.
        await host.Client.SignOutAsync();
        await host.Until(l => l.State == LiveState.Ended);
        Assert.Equal("Your Open//77 session ended: sign in again.", host.Live.EndReason);
    }

    [Fact]
    public async Task CloseEndsTheOthersSession()
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        (Member host, Member guest) = await harness.HostAndJoinAsync();

        // Only the owner may close. Closing ends the guest's session but leaves its document
        // editable, and the code then gives 404.
        await Assert.ThrowsAsync<CollabApiException>(() => guest.Live.CloseAsync());
        await host.Live.CloseAsync();
        await guest.Until(l => l.State == LiveState.Ended);
        Assert.Equal("The owner closed the session.", guest.Live.EndReason);
        Assert.False(guest.Document.ReadOnly);
        Assert.Equal(404, (await Assert.ThrowsAsync<CollabApiException>(() => guest.Client.JoinSessionAsync(host.Live.Code, null))).Status);
    }
}
