// Stands in for the collaboration/cloud server: the in-memory state of accounts (a plain sign-in stand-in),
// live sessions and cloud projects. One lock guards it all.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace LANVORIO.Collab.Server;

public sealed class CollabStore
{
    internal readonly object Gate = new();
    internal readonly Dictionary<string, Account> Tokens = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, Room> Sessions = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<Guid, CloudProject> Projects = new();

    /// <summary>The same name always gives the same account.</summary>
    internal static Guid AccountIdOf(string name) => new(MD5.HashData(Encoding.UTF8.GetBytes(name.Trim().ToLowerInvariant())));
}

internal sealed record Account(Guid Id, string Name, string Token);

internal sealed class CloudProject(Guid id, Guid owner)
{
    public Guid Id { get; } = id;
    public Guid Owner { get; } = owner;
    public HashSet<Guid> Shared { get; } = [];
    public List<(CloudProjectInfo Info, byte[] Bytes)> Versions { get; } = [];
    public bool Visible(Guid account) => account == Owner || Shared.Contains(account);
}

internal sealed class Room(string id, CreateSessionRequest request)
{
    private const int SnapshotEvery = 50;

    public string Id { get; } = id;
    public CreateSessionRequest Settings { get; set; } = request;
    public Dictionary<Guid, string> Members { get; } = [];
    /// <summary>The name each account had when it came in, so a ban can be listed by name.</summary>
    public Dictionary<Guid, string> Names { get; } = [];
    public HashSet<Guid> Banned { get; } = [];
    public Dictionary<string, Connection> Live { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, LockInfo> Locks { get; } = new(StringComparer.Ordinal);
    public List<OpApplied> Log { get; } = [];
    private readonly HashSet<string> _opIds = new(StringComparer.Ordinal);
    public long Seq { get; private set; }
    /// <summary>Ops up to here are dropped from the log: they are inside the snapshot.</summary>
    public long Trimmed { get; private set; }
    public SnapshotInfo? Snapshot { get; private set; }
    public byte[]? SnapshotBytes { get; private set; }
    private long _requestedAt;
    private long _chatId;

    public SessionInfo Info(Guid account) => new(Id, Settings.Name, Settings.ProjectId, Members.GetValueOrDefault(account, "viewer"), Snapshot,
        Settings.DefaultRole, Settings.Locked, Settings.MaxParticipants, Settings.Password is { Length: > 0 });

    /// <summary>Tell every connection the session's new settings, each with its own role.</summary>
    public void Updated()
    {
        foreach (Connection connection in Live.Values)
        {
            connection.Send(new SessionUpdated(Info(connection.Account.Id)));
        }
    }

    public void Broadcast(ServerMessage message, Connection? except = null)
    {
        foreach (Connection connection in Live.Values)
        {
            if (connection != except)
            {
                connection.Send(message);
            }
        }
    }

    /// <summary>Register a connection and queue its welcome, the replay and ReplayDone.</summary>
    public void Enter(Connection connection, long since)
    {
        foreach (Connection old in Live.Values.Where(c => c.Account.Id == connection.Account.Id).ToList())
        {
            old.Close(4005, "Opened again elsewhere.");
            Drop(old, "replaced");
        }

        Live[connection.Info.ParticipantId] = connection;
        long replayFrom = since >= Trimmed && since <= Seq ? since : Snapshot?.Seq ?? 0;
        connection.Send(new Welcome(Info(connection.Account.Id), connection.Info, Live.Values.Select(c => c.Info).ToList(),
            Live.Values.Where(c => c.Presence is not null).Select(c => new PresenceState(c.Info.ParticipantId, c.Presence!.Value)).ToList(),
            Locks.Values.ToList(), replayFrom, replayFrom != since ? Snapshot : null));
        foreach (OpApplied op in Log.Where(o => o.Seq > replayFrom))
        {
            connection.Send(op);
        }

        connection.Send(new ReplayDone());
        Broadcast(new ParticipantJoined(connection.Info), connection);
    }

    /// <summary>Take a connection out of the room, with its locks and presence.</summary>
    public void Drop(Connection connection, string reason)
    {
        if (!Live.Remove(connection.Info.ParticipantId))
        {
            return;
        }

        ReleaseLocks(Locks.Values.Where(l => l.ParticipantId == connection.Info.ParticipantId).Select(l => l.Id));
        Broadcast(new ParticipantLeft(connection.Info.ParticipantId, reason));
    }

    public void ReleaseLocks(IEnumerable<string> ids)
    {
        List<string> released = ids.Where(Locks.Remove).ToList();
        if (released.Count > 0)
        {
            Broadcast(new LocksChanged(released, []));
        }
    }

    public void SetRole(Guid account, string role)
    {
        Members[account] = role;
        foreach (Connection connection in Live.Values.Where(c => c.Account.Id == account))
        {
            connection.Info = connection.Info with { Role = role };
        }

        Broadcast(new RoleChanged(account, role));
        if (!SessionRoles.CanEdit(role))
        {
            ReleaseLocks(Locks.Values.Where(l => l.AccountId == account).Select(l => l.Id).ToList());
        }
    }

    public SnapshotInfo Keep(long seq, string contentType, byte[] bytes)
    {
        if (Snapshot is null || seq >= Snapshot.Seq)
        {
            Snapshot = new SnapshotInfo(seq, contentType);
            SnapshotBytes = bytes;
            Trimmed = seq;
            Log.RemoveAll(o => o.Seq <= seq);
            Broadcast(new SnapshotAvailable(Snapshot));
        }

        return Snapshot;
    }

    public void Handle(Connection from, ClientMessage message)
    {
        bool canEdit = SessionRoles.CanEdit(from.Info.Role);
        string participant = from.Info.ParticipantId;
        switch (message)
        {
            case SendOp op when !canEdit:
                from.Send(new OpRejected(op.ClientOpId, "forbidden", "Viewers cannot edit the session."));
                break;
            case SendOp op:
                // An op id already numbered is a copy sent again after a reconnect: it is not applied twice.
                if (!_opIds.Add($"{from.Account.Id}/{op.ClientOpId}"))
                {
                    break;
                }

                var applied = new OpApplied(++Seq, from.Account.Id, participant, op.ClientOpId, op.Ops.Clone(), DateTimeOffset.UtcNow);
                Log.Add(applied);
                Broadcast(applied);
                if (Seq - Math.Max(Snapshot?.Seq ?? 0, _requestedAt) >= SnapshotEvery)
                {
                    _requestedAt = Seq;
                    Broadcast(new SnapshotRequested());
                }

                break;
            case UpdatePresence presence:
                from.Presence = presence.Data.Clone();
                Broadcast(new PresenceChanged(participant, from.Presence.Value), from);
                break;
            case AcquireLocks _ when !canEdit:
                from.Send(new LiveError("forbidden", "Viewers cannot take objects."));
                break;
            case AcquireLocks acquire:
                var granted = new List<LockInfo>();
                var denied = new List<LockInfo>();
                foreach (string id in acquire.Ids.Distinct())
                {
                    if (Locks.TryGetValue(id, out LockInfo? held) && held.AccountId != from.Account.Id)
                    {
                        denied.Add(held);
                    }
                    else
                    {
                        granted.Add(Locks[id] = new LockInfo(id, from.Account.Id, participant, acquire.Reason));
                    }
                }

                from.Send(new LockResult(denied));
                if (granted.Count > 0)
                {
                    Broadcast(new LocksChanged([], granted));
                }

                break;
            case ReleaseLocks release:
                ReleaseLocks(release.Ids.Where(id => Locks.TryGetValue(id, out LockInfo? held) && held.AccountId == from.Account.Id).ToList());
                break;
            case SendChat chat when chat.Text.Trim() is { Length: > 0 } text:
                Broadcast(new ChatPosted(++_chatId, participant, from.Account.Id, from.Account.Name, text.Length > 2000 ? text[..2000] : text, DateTimeOffset.UtcNow));
                break;
            case RequestResync resync when resync.SinceSeq >= Trimmed:
                foreach (OpApplied op in Log.Where(o => o.Seq > resync.SinceSeq))
                {
                    from.Send(op);
                }

                break;
            case RequestResync:
                from.Send(new ResyncRequired(Snapshot!));
                break;
        }
    }
}

/// <summary>One live WebSocket. Messages are queued and written in order by one writer.</summary>
internal sealed class Connection(Account account, WebSocket socket, ParticipantInfo info)
{
    private readonly Channel<object> _out = Channel.CreateUnbounded<object>(new UnboundedChannelOptions { SingleReader = true });

    public Account Account { get; } = account;
    public WebSocket Socket { get; } = socket;
    public ParticipantInfo Info { get; set; } = info;
    public JsonElement? Presence { get; set; }

    public void Send(ServerMessage message) => _out.Writer.TryWrite(message);

    /// <summary>Send what is queued, then close with this code.</summary>
    public void Close(int code, string reason)
    {
        _out.Writer.TryWrite((code, reason));
        _out.Writer.TryComplete();
    }

    public async Task WriteAsync()
    {
        try
        {
            await foreach (object item in _out.Reader.ReadAllAsync())
            {
                if (item is (int code, string reason))
                {
                    await Socket.CloseOutputAsync((WebSocketCloseStatus)code, reason, default);
                    return;
                }

                await Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes((ServerMessage)item, CollabProtocol.Json), WebSocketMessageType.Text, true, default);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
            // The socket went away: the reader sees it too.
        }
    }

    public void Stop() => _out.Writer.TryComplete();
}
