#nullable enable
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LANVORIO.Collab;

/// <summary>
/// The wire format shared by the client and the server: plain JSON over HTTP for accounts, sessions,
/// snapshots and cloud projects, and one WebSocket per live room carrying one message per frame.
/// </summary>
public static class CollabProtocol
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { AllowOutOfOrderMetadataProperties = true };
}

public static class SessionRoles
{
    public static bool CanEdit(string role) => role is "owner" or "editor";
}

public sealed record SignInRequest(string Name);

public sealed record AccountInfo(Guid AccountId, string DisplayName, string Token);

/// <summary>A new session. Locked keeps out anyone not yet a member; a MaxParticipants of 0 sets no limit.</summary>
public sealed record CreateSessionRequest(string Name, Guid? ProjectId = null, string? Password = null, string DefaultRole = "editor",
    bool Locked = false, int MaxParticipants = 0);

/// <summary>The owner's change to a session's settings: a null value stays as it is, an empty password removes it.</summary>
public sealed record SessionSettingsRequest(string? DefaultRole = null, bool? Locked = null, int? MaxParticipants = null, string? Password = null);

public sealed record JoinSessionRequest(string? Password);

public sealed record SessionInfo(string Id, string Name, Guid? ProjectId, string YourRole, SnapshotInfo? Snapshot,
    string DefaultRole = "editor", bool Locked = false, int MaxParticipants = 0, bool HasPassword = false);

public sealed record SnapshotInfo(long Seq, string ContentType);

public sealed record ParticipantInfo(string ParticipantId, Guid AccountId, string DisplayName, string Role, DateTimeOffset ConnectedAt, string? Client);

public sealed record LockInfo(string Id, Guid AccountId, string ParticipantId, string Reason);

public sealed record PresenceState(string ParticipantId, JsonElement Data);

public sealed record RoleRequest(string Role);

public sealed record KickRequest(bool Ban, string? Reason);

/// <summary>An account banned from a session, which the owner can let back in.</summary>
public sealed record BanInfo(Guid AccountId, string DisplayName);

public sealed record ShareRequest(string Name);

/// <summary>One saved version of a cloud project, as the caller sees it.</summary>
public sealed record CloudProjectInfo(Guid Id, string Name, int Version, string? Note, string ContentType, DateTimeOffset SavedAt, Guid OwnerAccountId);

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(SendOp), "sendOp")]
[JsonDerivedType(typeof(UpdatePresence), "updatePresence")]
[JsonDerivedType(typeof(AcquireLocks), "acquireLocks")]
[JsonDerivedType(typeof(ReleaseLocks), "releaseLocks")]
[JsonDerivedType(typeof(SendChat), "sendChat")]
[JsonDerivedType(typeof(RequestResync), "requestResync")]
public record ClientMessage;

public sealed record SendOp(string ClientOpId, JsonElement Ops) : ClientMessage;

public sealed record UpdatePresence(JsonElement Data) : ClientMessage;

public sealed record AcquireLocks(string Reason, string[] Ids) : ClientMessage;

public sealed record ReleaseLocks(string[] Ids) : ClientMessage;

public sealed record SendChat(string Text) : ClientMessage;

public sealed record RequestResync(long SinceSeq) : ClientMessage;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(Welcome), "welcome")]
[JsonDerivedType(typeof(ReplayDone), "replayDone")]
[JsonDerivedType(typeof(OpApplied), "opApplied")]
[JsonDerivedType(typeof(OpRejected), "opRejected")]
[JsonDerivedType(typeof(ParticipantJoined), "participantJoined")]
[JsonDerivedType(typeof(ParticipantLeft), "participantLeft")]
[JsonDerivedType(typeof(PresenceChanged), "presenceChanged")]
[JsonDerivedType(typeof(LocksChanged), "locksChanged")]
[JsonDerivedType(typeof(LockResult), "lockResult")]
[JsonDerivedType(typeof(ChatPosted), "chatPosted")]
[JsonDerivedType(typeof(RoleChanged), "roleChanged")]
[JsonDerivedType(typeof(SessionUpdated), "sessionUpdated")]
[JsonDerivedType(typeof(SnapshotAvailable), "snapshotAvailable")]
[JsonDerivedType(typeof(SnapshotRequested), "snapshotRequested")]
[JsonDerivedType(typeof(ResyncRequired), "resyncRequired")]
[JsonDerivedType(typeof(Kicked), "kicked")]
[JsonDerivedType(typeof(SessionClosed), "sessionClosed")]
[JsonDerivedType(typeof(LiveError), "error")]
public record ServerMessage;

/// <summary>First message of a connection. Ops after ReplayFrom follow, then ReplayDone; Base is set when the
/// replay starts from the snapshot rather than from the seq the client asked for.</summary>
public sealed record Welcome(SessionInfo Session, ParticipantInfo You, IReadOnlyList<ParticipantInfo> Participants,
    IReadOnlyList<PresenceState> Presence, IReadOnlyList<LockInfo> Locks, long ReplayFrom, SnapshotInfo? Base) : ServerMessage;

public sealed record ReplayDone : ServerMessage;

public sealed record OpApplied(long Seq, Guid AccountId, string ParticipantId, string? ClientOpId, JsonElement Ops, DateTimeOffset At) : ServerMessage;

public sealed record OpRejected(string ClientOpId, string Code, string Message) : ServerMessage;

public sealed record ParticipantJoined(ParticipantInfo Participant) : ServerMessage;

public sealed record ParticipantLeft(string ParticipantId, string? Reason) : ServerMessage;

public sealed record PresenceChanged(string ParticipantId, JsonElement Data) : ServerMessage;

public sealed record LocksChanged(IReadOnlyList<string> Released, IReadOnlyList<LockInfo> Acquired) : ServerMessage;

public sealed record LockResult(IReadOnlyList<LockInfo> Denied) : ServerMessage;

public sealed record ChatPosted(long Id, string ParticipantId, Guid AccountId, string DisplayName, string Text, DateTimeOffset At) : ServerMessage;

public sealed record RoleChanged(Guid AccountId, string Role) : ServerMessage;

public sealed record SessionUpdated(SessionInfo Session) : ServerMessage;

public sealed record SnapshotAvailable(SnapshotInfo Snapshot) : ServerMessage;

public sealed record SnapshotRequested : ServerMessage;

public sealed record ResyncRequired(SnapshotInfo Base) : ServerMessage;

public sealed record Kicked(bool Banned, string? Reason) : ServerMessage;

public sealed record SessionClosed(string Reason) : ServerMessage;

public sealed record LiveError(string Code, string Message) : ServerMessage;
