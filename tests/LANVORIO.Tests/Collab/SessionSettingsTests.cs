/*
 * Checks the owner's session settings over the collaboration API. Each refusal setting blocks a
 * newcomer with 403 and its own message, while a current member can still join again and keeps its
 * role. Only the owner may change settings, and those changes reach the guest's live session. A
 * ban lasts until the owner lifts it.
 */
using LANVORIO.Collab;
using LANVORIO.Collab.Client;
using Xunit;

namespace LANVORIO.Tests.Collab;

/// <summary>The owner's session settings (default role, lock, participant limit, password) and bans.</summary>
public sealed class SessionSettingsTests
{
    /// <summary>
    /// MaxParticipants 2 counts the host and the guest already in, so the third account is the one
    /// refused.
    /// </summary>
    public static TheoryData<SessionSettingsRequest, string> Refusals => new()
    {
        { new SessionSettingsRequest(Locked: true), "The session is locked: no one new can join." },
        { new SessionSettingsRequest(MaxParticipants: 2), "The session is full." },
        { new SessionSettingsRequest(Password: "tide"), "Wrong session password." },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task ANewcomerIsRefusedWhileAMemberStillGetsBackIn(SessionSettingsRequest settings, string refusal)
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        (Member host, Member guest) = await harness.HostAndJoinAsync();

        await host.Client.UpdateSessionAsync(host.Live.Code, settings);

        CollabClient newcomer = await harness.SignInAsync("Cal");
        CollabApiException refused = await Assert.ThrowsAsync<CollabApiException>(() => newcomer.JoinSessionAsync(host.Live.Code, null));
        Assert.Equal((403, refusal), (refused.Status, refused.Message));
        // The existing guest's repeat join succeeds under each of these settings and returns its
        // current role.
        Assert.Equal("editor", (await guest.Client.JoinSessionAsync(host.Live.Code, null)).YourRole);
    }

    [Fact]
    public async Task TheOwnersChangeReachesTheGuestAndAGuestsChangeIsRefused()
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        (Member host, Member guest) = await harness.HostAndJoinAsync();

        SessionInfo changed = await host.Client.UpdateSessionAsync(host.Live.Code, new SessionSettingsRequest("viewer", MaxParticipants: 5, Password: "tide"));
        // The guest's role stays editor even though the default is now viewer; the default applies
        // only to later joins.
        Assert.Equal(("viewer", 5, true, "owner"), (changed.DefaultRole, changed.MaxParticipants, changed.HasPassword, changed.YourRole));
        await guest.Until(l => l.Session is { DefaultRole: "viewer", MaxParticipants: 5, HasPassword: true, Locked: false });
        Assert.Equal("editor", await guest.Get(() => guest.Live.Session.YourRole));

        CollabApiException refused = await Assert.ThrowsAsync<CollabApiException>(() =>
            guest.Client.UpdateSessionAsync(host.Live.Code, new SessionSettingsRequest(Locked: true)));
        Assert.Equal(403, refused.Status);
        // Owner as the default role is refused with 400, which differs from the 403 a guest gets
        // for lacking the right.
        Assert.Equal(400, (await Assert.ThrowsAsync<CollabApiException>(() =>
            host.Client.UpdateSessionAsync(host.Live.Code, new SessionSettingsRequest("owner")))).Status);

        // An empty password takes it away; the new default role is what a newcomer gets.
        await host.Client.UpdateSessionAsync(host.Live.Code, new SessionSettingsRequest(Password: ""));
        await guest.Until(l => !l.Session.HasPassword && !l.Session.Locked);
        CollabClient newcomer = await harness.SignInAsync("Cal");
        Assert.Equal("viewer", (await newcomer.JoinSessionAsync(host.Live.Code, null)).YourRole);
    }

    [Fact]
    public async Task ABanIsListedUntilTheOwnerLetsThemBackIn()
    {
        await using CollabHarness harness = await CollabHarness.StartAsync();
        (Member host, Member guest) = await harness.HostAndJoinAsync();
        Guid ben = (await guest.Get(() => guest.Live.You))!.AccountId;
        string code = host.Live.Code;

        // Banning both removes the guest and records the account and display name on the owner's
        // ban list.
        await host.Client.KickAsync(code, ben, ban: true, null);

        Assert.Equal([new BanInfo(ben, "Ben")], await host.Client.BansAsync(code));
        Assert.Equal(403, (await Assert.ThrowsAsync<CollabApiException>(() => guest.Client.BansAsync(code))).Status);
        Assert.Equal(403, (await Assert.ThrowsAsync<CollabApiException>(() => guest.Client.JoinSessionAsync(code, null))).Status);

        await host.Client.UnbanAsync(code, ben);
        Assert.Empty(await host.Client.BansAsync(code));
        // A second unban of the same account finds nothing and gives 404. After the first unban,
        // the guest rejoins as editor.
        Assert.Equal(404, (await Assert.ThrowsAsync<CollabApiException>(() => host.Client.UnbanAsync(code, ben))).Status);
        Assert.Equal("editor", (await guest.Client.JoinSessionAsync(code, null)).YourRole);
    }
}
