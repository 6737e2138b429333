/*
 * Keeps a local editor document in step with a shared collaboration session over a live
 * connection. HostAsync creates a session and starts at sequence zero, while JoinAsync and
 * EnterAsync download the snapshot and return the project, which the caller builds into a document
 * and passes to Start. A background loop connects, reconnects with backoff, and hands each server
 * message to Handle through _post, so state changes run on the thread the caller supplies.
 * Outgoing messages pass through one channel that a send loop drains. Local edits stay pending
 * until the server echoes them, and a resync swaps in a rebuilt document when the sequence can no
 * longer be trusted.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using LANVORIO.Core;

namespace LANVORIO.Collab.Client;

public sealed class LiveProject : IAsyncDisposable
{
    // Edits larger than this travel as several pieces, so each frame stays small.
    private const int OpPieceBytes = 400 * 1024;

    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Only SendLoopAsync reads this channel, and RunAsync awaits each connection's sender before
    /// starting the next. Because the channel is unbounded, TryWrite succeeds unless End or
    /// DisposeAsync has completed the writer.
    /// </summary>
    private readonly Channel<ClientMessage> _outgoing = Channel.CreateUnbounded<ClientMessage>(new UnboundedChannelOptions
    {
        SingleReader = true,
    });
    /// <summary>
    /// Local edits not yet echoed by the server, in the order they were made. Apply removes one
    /// when its echo arrives, and a resync clears them all.
    /// </summary>
    private readonly List<PendingOp> _pending = [];
    /// <summary>
    /// OpApplied frames that arrive while a resync is downloading. ResyncAsync applies those above
    /// the new base sequence in order and drops the rest.
    /// </summary>
    private readonly List<OpApplied> _held = [];
    private readonly Dictionary<string, ParticipantInfo> _participants = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonElement> _presence = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LockInfo> _locks = new(StringComparer.Ordinal);
    private readonly List<ChatPosted> _chat = [];
    private readonly CollabClient _client;
    private readonly IProjectPackager _packager;
    private readonly Action<Action> _post;
    private readonly Func<ProjectData, EditorDocument> _rebuild;
    private EditorDocument? _document;
    /// <summary>
    /// The last server sequence applied to the document. It goes through Interlocked because
    /// RunAsync reads it on a pool thread while posted handlers write it.
    /// </summary>
    private long _seq;
    /// <summary>
    /// Starts true: until ReplayDone arrives, edits, presence and lock changes are only recorded,
    /// not sent.
    /// </summary>
    private bool _replaying = true;
    private bool _resyncing;
    private bool _snapshotWanted;
    private bool _uploadingSnapshot;
    private bool _replayDoneDuringResync;
    /// <summary>
    /// Holds the newest presence JSON even when throttling skipped sending it, so OnReplayDone can
    /// send it again after a reconnect.
    /// </summary>
    private string? _lastPresence;
    private long _lastPresenceAt;
    /// <summary>
    /// The selection the user wants locked. It is kept apart from _locks so OnReplayDone can
    /// request it again on a new connection.
    /// </summary>
    private HashSet<string> _wantedLocks = new(StringComparer.Ordinal);
    private Task? _receiver;
    /// <summary>
    /// Counter used in client op ids, so successive ops from one process get different ids.
    /// </summary>
    private int _opCounter;

    private LiveProject(CollabClient client, SessionInfo session, IProjectPackager packager,
        Action<Action> post, Func<ProjectData, EditorDocument> rebuild, EditorDocument? document)
    {
        _client = client;
        _packager = packager;
        _post = post;
        _rebuild = rebuild;
        _document = document;
        Session = session;
    }

    public CollabClient Client => _client;
    public SessionInfo Session { get; private set; }
    public string Code => Session.Id;
    public ParticipantInfo? You { get; private set; }
    /// <summary>
    /// Prefers the participant record from Welcome, which RoleChanged keeps current, over the role
    /// that came back when joining.
    /// </summary>
    public string Role => You?.Role ?? Session.YourRole;
    public bool IsOwner => Role == "owner";
    public bool CanEdit => SessionRoles.CanEdit(Role);
    public LiveState State { get; private set; } = LiveState.Connecting;
    public string? EndReason { get; private set; }
    /// <summary>
    /// Read through Interlocked, as _seq is, so callers on any thread see a whole value.
    /// </summary>
    public long Seq => Interlocked.Read(ref _seq);
    public int PendingEdits => _pending.Count;
    public Guid? WorldId => Session.ProjectId;
    /// <summary>
    /// Evaluated on every read, so it follows the role and the participant list as they change.
    /// </summary>
    public bool IsSnapshotKeeper => ShouldSnapshot();
    public EditorDocument? Document => _document;
    public IReadOnlyCollection<ParticipantInfo> Participants => _participants.Values;
    public IReadOnlyDictionary<string, JsonElement> Presence => _presence;
    public IReadOnlyDictionary<string, LockInfo> Locks => _locks;
    public IReadOnlyList<ChatPosted> Chat => _chat;

    public event Action? Changed;
    public event Action<ChatPosted>? ChatReceived;
    public event Action<string>? Notice;
    public event Action<EditorDocument>? DocumentReplaced;
    public event Action<ProjectDelta>? RemoteEdit;
    public event Action<ProjectDelta>? LocalEdit;
    public event Action<SnapshotInfo>? SnapshotPublished;

    public static async Task<LiveProject> HostAsync(CollabClient client, CreateSessionRequest request, EditorDocument document, IProjectPackager packager, Action<Action> post, Func<ProjectData, EditorDocument> rebuild, CancellationToken cancellation = default)
    {
        // A new session with no snapshot gets the host's current project uploaded at sequence 0,
        // so later joiners have a base to download.
        SessionInfo created = await client.CreateSessionAsync(request, cancellation).ConfigureAwait(false);
        if (created.Snapshot is null)
        {
            SnapshotInfo first = await client.UploadSnapshotAsync(created.Id, packager.Pack(document.Project), 0, packager.ContentType, cancellation).ConfigureAwait(false);
            created = created with { Snapshot = first };
        }

        var live = new LiveProject(client, created, packager, post, rebuild, document);
        // Start on the session's thread, like any other event.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        post(() =>
        {
            try
            {
                // The host's document already matches sequence 0, so no download or resync is
                // needed before connecting.
                live.Start(0L);
                started.SetResult();
            }
            catch (Exception ex)
            {
                started.SetException(ex);
            }
        });
        // Returns only after Start has run inside post, and rethrows anything Start threw.
        // RunContinuationsAsynchronously keeps this await's continuation off the posted thread.
        await started.Task.ConfigureAwait(false);
        return live;
    }

    public static async Task<(LiveProject Live, ProjectData Project, long BaseSeq)> JoinAsync(CollabClient client, string code, string? password, IProjectPackager packager, Action<Action> post, Func<ProjectData, EditorDocument> rebuild, CancellationToken cancellation = default)
    {
        SessionInfo session = await client.JoinSessionAsync(code, password, cancellation).ConfigureAwait(false);
        return await EnterAsync(client, session, packager, post, rebuild, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// The returned object has no document yet. The caller builds one from Project and calls
    /// Start(document, BaseSeq), and the receive loop runs only after that.
    /// </summary>
    public static async Task<(LiveProject Live, ProjectData Project, long BaseSeq)> EnterAsync(CollabClient client, SessionInfo session, IProjectPackager packager, Action<Action> post, Func<ProjectData, EditorDocument> rebuild, CancellationToken cancellation = default)
    {
        ProjectData project;
        long baseSeq = 0;
        if (session.Snapshot is not null)
        {
            (SnapshotInfo snapshot, byte[] bytes) = await client.DownloadSnapshotAsync(session.Id, cancellation).ConfigureAwait(false);
            project = packager.Unpack(bytes);
            baseSeq = snapshot.Seq;
        }
        else
        {
            // With no snapshot, an empty project named after the session is the base, and BaseSeq
            // stays 0.
            project = ProjectData.Create(session.Name);
        }

        return (new LiveProject(client, session, packager, post, rebuild, null), project, baseSeq);
    }

    public void Start(EditorDocument document, long baseSeq)
    {
        _document = document;
        Start(baseSeq);
    }

    private void Start(long baseSeq)
    {
        // Set before the loop starts: ConnectAsync receives Seq, and OnWelcome compares the
        // server's ReplayFrom with it.
        Interlocked.Exchange(ref _seq, baseSeq);
        Attach(_document!);
        _receiver = Task.Run(() => RunAsync(_stop.Token));
    }

    private void Attach(EditorDocument document)
    {
        document.Edited += OnEdited;
        // The document is read-only for any role that SessionRoles.CanEdit refuses.
        document.ReadOnly = !CanEdit;
    }

    private void Detach(EditorDocument document)
    {
        document.Edited -= OnEdited;
        // Detaching hands the document back as editable, whatever the role was.
        document.ReadOnly = false;
    }

    /// <summary>
    /// Each pass connects, runs a send loop beside the receive loop, and, unless the close is final
    /// or stop was requested, marks the project Reconnecting and waits before trying again.
    /// </summary>
    private async Task RunAsync(CancellationToken stop)
    {
        int attempt = 0;
        while (!stop.IsCancellationRequested)
        {
            CollabLiveConnection? live = null;
            try
            {
                live = await _client.ConnectAsync(Code, Seq, "LANVORIO Studio", stop).ConfigureAwait(false);
                // A successful connect resets the backoff, so the next drop waits 500 ms again.
                attempt = 0;

                using var sending = CancellationTokenSource.CreateLinkedTokenSource(stop);
                Task sender = SendLoopAsync(live, sending.Token);
                try
                {
                    while (await live.ReceiveAsync(stop).ConfigureAwait(false) is { } message)
                    {
                        // Messages are handed to _post instead of handled here, so Handle and
                        // every state it touches stay on the posted thread.
                        _post(() => Handle(message));
                    }
                }
                finally
                {
                    // The sender is stopped before the connection is disposed, so it never writes
                    // to a closed socket. Unsent messages stay in the channel for the next
                    // connection, but ops: OnReplayDone sends those the replay did not echo.
                    sending.Cancel();
                    try { await sender.ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                    List<ClientMessage> unsent = [];
                    while (_outgoing.Reader.TryRead(out ClientMessage? queued)) if (queued is not LANVORIO.Collab.SendOp) unsent.Add(queued);
                    // Writing them back succeeds unless End has completed the writer, in which
                    // case they are dropped with it.
                    unsent.ForEach(m => _outgoing.Writer.TryWrite(m));
                }

                // A null close status becomes 0, which is not in Final, so the loop reconnects.
                int code = (int?)live.CloseStatus ?? 0;
                if (Final.Contains(code))
                {
                    string reason = live.CloseDescription ?? "The connection ended.";
                    // Close codes 4001 and 4003, and any other final code, show the server's close
                    // description, or a fallback when there is none.
                    _post(() => End(code switch
                    {
                        4003 => reason,
                        4004 => "The session was closed.",
                        4005 => "This session was opened again elsewhere with your account.",
                        4010 => "Your Open//77 session ended: sign in again.",
                        4002 => "You are no longer a member of this session.",
                        _ => reason,
                    }));
                    return;
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is WebSocketException or HttpRequestException or IOException or CollabApiException or InvalidOperationException or JsonException)
            {
                if (ex is CollabApiException refused && refused.Status is 401 or 403 or 404)
                {
                    // No reconnecting will fix these: the account, its role, or the session itself is gone.
                    _post(() => End(refused.Status == 404 ? "The session no longer exists." : refused.Message));
                    return;
                }
            }
            finally
            {
                if (live is not null)
                {
                    // The sender has already finished by this point, so disposing cannot cut a
                    // send short.
                    await live.DisposeAsync().ConfigureAwait(false);
                }
            }

            if (stop.IsCancellationRequested)
            {
                return;
            }

            // Marking every pending op unsent lets OnReplayDone resend those whose echo the next
            // replay does not carry.
            _post(() =>
            {
                // A session that ended in the meantime stays Ended and is not reported as
                // reconnecting.
                if (State != LiveState.Ended)
                {
                    State = LiveState.Reconnecting;
                    _replaying = true;
                    foreach (PendingOp op in _pending)
                    {
                        op.Sent = false;
                    }

                    Changed?.Invoke();
                }
            });

            try
            {
                // The first retry waits 500 ms, the second 1000 ms, and so on. From the sixth
                // retry on, attempt is capped at index 5, giving 15000 ms each time.
                await Task.Delay(Backoff[Math.Min(attempt++, Backoff.Length - 1)], stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            live = null;
        }
    }

    private async Task SendLoopAsync(CollabLiveConnection live, CancellationToken cancellation)
    {
        try
        {
            // The loop ends when cancelled or when the writer is completed and the channel is
            // empty.
            await foreach (ClientMessage message in _outgoing.Reader.ReadAllAsync(cancellation).ConfigureAwait(false))
            {
                await live.SendAsync(message, cancellation).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException)
        {
            // The receiver sees the same failure and reconnects.
        }
    }

    private void Send(ClientMessage message)
    {
        // In any other state, including Ended, the message is dropped.
        if (State is LiveState.Connecting or LiveState.Live or LiveState.Reconnecting)
        {
            _outgoing.Writer.TryWrite(message);
        }
    }

    /// <summary>
    /// Handles one server message on the posted thread and raises Changed afterwards. Messages
    /// arriving after End are ignored with no event.
    /// </summary>
    private void Handle(ServerMessage message)
    {
        if (State == LiveState.Ended)
        {
            return;
        }

        switch (message)
        {
            case Welcome welcome:
                OnWelcome(welcome);
                break;
            case ReplayDone:
                OnReplayDone();
                break;
            // This guarded case must stay above the plain OpApplied case, or held frames would be
            // applied onto a document about to be replaced.
            case OpApplied applied when _resyncing:
                // The project is being loaded from the snapshot: apply this once it is in.
                _held.Add(applied);
                break;
            case OpApplied applied:
                Apply(applied);
                break;
            case OpRejected rejected:
                OnRejected(rejected);
                break;
            case ParticipantJoined joined:
                _participants[joined.Participant.ParticipantId] = joined.Participant;
                Notice?.Invoke($"{joined.Participant.DisplayName} joined.");
                break;
            case ParticipantLeft left:
                // A second tab's going must not tell the room anyone left: the account is still here.
                if (_participants.Remove(left.ParticipantId, out ParticipantInfo? gone) && left.Reason != "replaced")
                {
                    Notice?.Invoke(left.Reason switch
                    {
                        "kicked" => $"{gone.DisplayName} was removed.",
                        "banned" => $"{gone.DisplayName} was banned.",
                        _ => $"{gone.DisplayName} left.",
                    });
                }

                // Presence is dropped even when the participant was not in the list.
                _presence.Remove(left.ParticipantId);
                break;
            case PresenceChanged presence:
                _presence[presence.ParticipantId] = presence.Data;
                break;
            case LocksChanged changed:
                // Releases run before acquisitions, so an id in both lists ends up held.
                foreach (string id in changed.Released)
                {
                    _locks.Remove(id);
                }

                foreach (LockInfo lockInfo in changed.Acquired)
                {
                    _locks[lockInfo.Id] = lockInfo;
                }

                break;
            case LockResult result:
                if (result.Denied.Count > 0)
                {
                    // Denials held by this same account produce no notice.
                    LockInfo? first = result.Denied.FirstOrDefault(d => d.AccountId != You?.AccountId);
                    if (first is not null)
                    {
                        // With one denied id the text says "this object"; with three it says "3 of
                        // the selected objects", naming only the first holder from another
                        // account.
                        Notice?.Invoke($"{NameOf(first.AccountId)} is editing {(result.Denied.Count == 1 ? "this object" : $"{result.Denied.Count} of the selected objects")}.");
                    }
                }

                break;
            case ChatPosted posted:
                _chat.Add(posted);
                // Keeps the newest 500: at 501 entries, the oldest one is removed.
                if (_chat.Count > 500)
                {
                    _chat.RemoveRange(0, _chat.Count - 500);
                }

                ChatReceived?.Invoke(posted);
                break;
            case RoleChanged role:
                OnRoleChanged(role);
                break;
            case SessionUpdated updated:
                Session = updated.Session;
                break;
            case SnapshotAvailable available:
                Session = Session with { Snapshot = available.Snapshot };
                SnapshotPublished?.Invoke(available.Snapshot);
                break;
            case SnapshotRequested:
                // Only the snapshot keeper marks a snapshot as wanted. TryUploadSnapshot may hold
                // it until nothing is pending, replaying or resyncing.
                if (ShouldSnapshot())
                {
                    _snapshotWanted = true;
                    TryUploadSnapshot();
                }

                break;
            case ResyncRequired resync:
                // Started without awaiting. The resync reports its own failure by ending the
                // session.
                _ = ResyncAsync(resync.Base);
                break;
            case Kicked kicked:
                string kickReason = kicked.Banned ? $"You were banned from the session{(kicked.Reason is null ? "." : ": " + kicked.Reason)}" : $"You were removed from the session{(kicked.Reason is null ? "." : ": " + kicked.Reason)}";
                End(kickReason);
                break;
            case SessionClosed closed:
                End(closed.Reason == "idle" ? "The session closed after a long idle time." : "The owner closed the session.");
                break;
            case LiveError error:
                // Rate-limit errors stay silent; OnRejected retries refused ops itself.
                if (error.Code != "rate_limited")
                {
                    Notice?.Invoke(error.Message);
                }

                break;
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Uses the first participant with that account, or "Someone" when none is connected.
    /// </summary>
    private string NameOf(Guid account) => _participants.Values.FirstOrDefault(p => p.AccountId == account)?.DisplayName ?? "Someone";

    private void OnWelcome(Welcome welcome)
    {
        Session = welcome.Session;
        You = welcome.You;
        // Participants, presence and locks are replaced wholesale by the server's view, so nothing
        // from the previous connection lingers.
        _participants.Clear();
        foreach (ParticipantInfo participant in welcome.Participants)
        {
            _participants[participant.ParticipantId] = participant;
        }

        _presence.Clear();
        foreach (PresenceState state in welcome.Presence)
        {
            _presence[state.ParticipantId] = state.Data;
        }

        _locks.Clear();
        foreach (LockInfo lockInfo in welcome.Locks)
        {
            _locks[lockInfo.Id] = lockInfo;
        }

        _document!.ReadOnly = !CanEdit;

        // Stays true until ReplayDone, so edits made now are queued, not sent.
        _replaying = true;
        State = LiveState.Live;

        // When the server does not replay from where the document stands, catch up from its base snapshot.
        if (welcome.ReplayFrom != Seq && welcome.Base is { } baseSnapshot)
        {
            _ = ResyncAsync(baseSnapshot, replayFollows: true);
        }
    }

    private void OnReplayDone()
    {
        // ResyncAsync calls this again once the new document is in place.
        if (_resyncing)
        {
            _replayDoneDuringResync = true;
            return;
        }

        _replaying = false;
        // Ops still unsent are those whose echo the replay did not carry; Apply has already
        // removed the echoed ones.
        foreach (PendingOp pending in _pending.Where(p => !p.Sent).ToList())
        {
            SendOp(pending);
        }

        if (_wantedLocks.Count > 0)
        {
            Send(new AcquireLocks("relock", _wantedLocks.ToArray()));
        }

        if (_lastPresence is not null)
        {
            // Clone makes the element independent of the parsed JsonDocument it came from.
            Send(new UpdatePresence(JsonDocument.Parse(_lastPresence).RootElement.Clone()));
        }

        // A snapshot asked for while this connection was replaying goes up now, if nothing is pending.
        TryUploadSnapshot();
    }

    /// <summary>
    /// With Seq at 10, frames 9 and 10 are ignored, frame 11 is applied, and frame 12 triggers
    /// RequestResync(10) without being applied.
    /// </summary>
    private void Apply(OpApplied op)
    {
        long seq = Seq;
        if (op.Seq <= seq)
        {
            return;
        }

        if (op.Seq != seq + 1)
        {
            // A frame went missing somewhere between the server and here: listen again from the last good
            // edit, rather than guessing what the gap held.
            Send(new RequestResync(seq));
            return;
        }

        // An echo is matched by ClientOpId only for this account's ops; ops from other accounts go
        // to the document.
        int index = You is { } self && op.AccountId == self.AccountId
            ? _pending.FindIndex(p => p.Id == op.ClientOpId)
            : -1;
        if (index >= 0)
        {
            // Already in the document from Edited: nothing to redo.
            _pending.RemoveAt(index);
        }
        else if (ReadDelta(op.Ops) is { } remote)
        {
            // With nothing pending, the remote delta is applied as received. Otherwise it first
            // goes through ProjectDelta.Except with the pending deltas.
            ProjectDelta apply = _pending.Count == 0
                ? remote
                : remote.Except(_pending.Select(p => p.Delta));
            try
            {
                _document!.ApplyExternal(apply);
                RemoteEdit?.Invoke(apply);
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException)
            {
                // A frame that does not fit this document: reload the session's project. The sequence
                // still advances.
                Notice?.Invoke("An edit from the session could not be applied: reloading the session's project.");
                _ = ResyncAsync(Session.Snapshot!);
            }
        }

        Interlocked.Exchange(ref _seq, op.Seq);
        // Only with nothing pending; TryUploadSnapshot checks this and the other conditions again.
        if (_pending.Count == 0)
        {
            TryUploadSnapshot();
        }
    }

    private static ProjectDelta? ReadDelta(JsonElement ops)
    {
        try
        {
            // Expects an object with a "delta" property. Anything else, or a JsonException while
            // reading, gives null.
            return ops.ValueKind == JsonValueKind.Object && ops.TryGetProperty("delta", out JsonElement delta)
                ? ProjectDelta.FromJson(delta)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void OnRejected(OpRejected rejected)
    {
        int index = _pending.FindIndex(p => p.Id == rejected.ClientOpId);
        // An unknown id, such as one a resync already cleared, is ignored.
        if (index < 0)
        {
            return;
        }

        PendingOp op = _pending[index];
        if (rejected.Code == "rate_limited")
        {
            // Too many edits too fast: it is not the edit that is wrong, and dropping it would be the worst
            // possible answer. Carry on once the window has moved.
            op.Sent = false;
            // Retries after 1000 ms through _post. The retry is skipped if the op was sent again,
            // dropped by a resync, or a reconnect is replaying, since OnReplayDone sends it then.
            _ = Task.Delay(1000).ContinueWith(_ => _post(() =>
            {
                if (!op.Sent && _pending.Contains(op) && !_replaying)
                {
                    SendOp(op);
                }
            }), TaskScheduler.Default);
            return;
        }

        // Any other refusal means what is on screen is not what the session has: reload the session's
        // project rather than rebuild the pending edits on an unknown base.
        Notice?.Invoke($"Your last edit was refused by the session: {rejected.Message}");
        _ = ResyncAsync(Session.Snapshot!);
    }

    private void OnRoleChanged(RoleChanged role)
    {
        // ToArray lets entries be replaced while iterating. Every participant of that account gets
        // the new role.
        foreach (KeyValuePair<string, ParticipantInfo> pair in _participants.ToArray())
        {
            if (pair.Value.AccountId == role.AccountId)
            {
                _participants[pair.Key] = pair.Value with { Role = role.Role };
            }
        }

        if (You is { } self && self.AccountId == role.AccountId)
        {
            You = self with { Role = role.Role };
            _document!.ReadOnly = !CanEdit;

            Notice?.Invoke(role.Role switch
            {
                "owner" => "You now own the session.",
                "editor" => "You can edit the session now.",
                _ => "You are a viewer now: you can watch and chat.",
            });
        }
    }

    /// <summary>Fetch the session's agreed-upon project and start editing it from there.</summary>
    private async Task ResyncAsync(SnapshotInfo snapshot, bool replayFollows = false)
    {
        // Everything that races a resync defers to it (guards below) or is held for after it (Apply), so no
        // edit is sent from, or applied on top of, the document that is about to be replaced.
        _resyncing = true;
        try
        {
            (SnapshotInfo downloaded, byte[] bytes) = await _client.DownloadSnapshotAsync(Code).ConfigureAwait(false);
            ProjectData project = _packager.Unpack(bytes);
            long baseSeq = downloaded.Seq;

            // Continue on the session's thread, like every other event.
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _post(() =>
            {
                try
                {
                    if (_document is not null)
                    {
                        // The old document is detached first, so its edits no longer reach
                        // OnEdited.
                        Detach(_document);
                    }

                    _document = _rebuild(project);
                    Attach(_document);
                    // Unechoed local edits are dropped with the old document.
                    _pending.Clear();
                    // The project was replaced with nothing above it: replaying edits older than its base
                    // would find their targets gone.
                    Interlocked.Exchange(ref _seq, baseSeq);
                    DocumentReplaced?.Invoke(_document);

                    // With base 120 and held frames 119, 121 and 122, frames 121 and 122 are
                    // applied in order and 119 is dropped.
                    List<OpApplied> held = _held.Where(o => o.Seq > baseSeq).OrderBy(o => o.Seq).ToList();
                    _held.Clear();
                    // Cleared before the held frames are applied, so what Apply triggers, such as
                    // TryUploadSnapshot, is no longer blocked.
                    _resyncing = false;
                    foreach (OpApplied applied in held)
                    {
                        Apply(applied);
                    }

                    if (!replayFollows)
                    {
                        // Nothing past the base is coming down this connection: ask for what the resync
                        // skipped by, rather than leaving this view cut off from whatever came in between.
                        Send(new RequestResync(Seq));
                    }

                    if (_replayDoneDuringResync)
                    {
                        _replayDoneDuringResync = false;
                        OnReplayDone();
                    }

                    Changed?.Invoke();
                }
                finally
                {
                    // Lets the awaiting side finish even if the rebuild throws. That exception
                    // leaves through _post, not through this method's catch.
                    done.TrySetResult();
                }
            });
            await done.Task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The project could not be loaded: carrying on would edit a document the session does not share.
            _post(() =>
            {
                _resyncing = false;
                End("The session's project could not be loaded: " + ex.Message);
            });
        }
    }

    /// <summary>
    /// Handles the document's Edited event. Each piece becomes a pending op, sent at once only when
    /// Live and neither replaying nor resyncing; otherwise OnReplayDone sends it later, or a resync
    /// drops it.
    /// </summary>
    private void OnEdited(ProjectData before, ProjectData after, string name)
    {
        if (State == LiveState.Ended)
        {
            return;
        }

        ProjectDelta delta = ProjectDelta.Between(before, after);
        if (delta.IsEmpty)
        {
            return;
        }

        // A large edit goes out as several pieces, in order.
        foreach (ProjectDelta piece in delta.Split(OpPieceBytes))
        {
            // The id is the process id in hex, the counter, and a random hex number, for example
            // "1a2b-7-5f3c9e1".
            var op = new PendingOp($"{Environment.ProcessId:x}-{++_opCounter}-{Random.Shared.Next():x}", piece, name);
            _pending.Add(op);
            if (State == LiveState.Live && !_replaying && !_resyncing)
            {
                SendOp(op);
            }
        }

        // Listeners get the whole delta, not the pieces.
        LocalEdit?.Invoke(delta);
        Changed?.Invoke();
    }

    private void SendOp(PendingOp op)
    {
        using JsonDocument payload = JsonDocument.Parse($"{{\"v\":1,\"name\":{JsonSerializer.Serialize(op.Name)},\"delta\":{op.Delta.ToJson()}}}");
        // The op stays pending until the session echoes it back.
        op.Sent = true;
        Send(new SendOp(op.Id, payload.RootElement.Clone()));
    }

    public void UpdatePresence(PresenceData presence)
    {
        // Ten updates a second is plenty, and several panes can feed this at once: coalesce.
        string json = JsonSerializer.Serialize(presence, CollabProtocol.Json);
        long now = Environment.TickCount64;
        // Sent at 1000 ms, a different value at 1050 is only stored, and the next call at 1200 or
        // later sends the newest value. An identical value never updates the timestamp.
        if (json == _lastPresence || now - _lastPresenceAt < 100)
        {
            _lastPresence = json;
            return;
        }

        _lastPresence = json;
        _lastPresenceAt = now;
        // When not Live or while replaying, the value is only kept; OnReplayDone sends it.
        if (State == LiveState.Live && !_replaying)
        {
            Send(new UpdatePresence(JsonDocument.Parse(json).RootElement.Clone()));
        }
    }

    public void SetSelection(IEnumerable<string> ids)
    {
        if (!CanEdit)
        {
            return;
        }

        // Keeps only ids of 1 to 256 characters, and at most 256 of them.
        var wanted = ids.Where(id => id.Length is > 0 and <= 256).Take(256).ToHashSet(StringComparer.Ordinal);
        HashSet<string> mine = _locks.Values.Where(l => l.AccountId == You?.AccountId).Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
        string[] release = mine.Where(id => !wanted.Contains(id)).ToArray();
        // Holding {a, b} and selecting {b, c} releases a and acquires c.
        string[] acquire = wanted.Where(id => !mine.Contains(id)).ToArray();
        // Stored before the state check, so a reconnect requests the latest selection.
        _wantedLocks = wanted;
        // While reconnecting the selection is still the intent: the lock set is restored when the room comes back.
        if (State != LiveState.Live || _replaying)
        {
            return;
        }

        if (release.Length > 0)
        {
            Send(new ReleaseLocks(release));
        }

        if (acquire.Length > 0)
        {
            Send(new AcquireLocks("selection", acquire));
        }
    }

    public ParticipantInfo? LockedByOther(string id)
    {
        // Returns null when the id is unlocked or locked by this same account.
        if (!_locks.TryGetValue(id, out LockInfo? lockInfo) || lockInfo.AccountId == You?.AccountId)
        {
            return null;
        }

        return _participants.GetValueOrDefault(lockInfo.ParticipantId) ?? new ParticipantInfo(lockInfo.ParticipantId, lockInfo.AccountId, NameOf(lockInfo.AccountId), "editor", DateTimeOffset.UtcNow, null);
    }

    public void SendChat(string text)
    {
        text = text.Trim();
        if (text.Length == 0)
        {
            return;
        }

        // Empty text after trimming is ignored, and longer text is cut to its first 2000
        // characters.
        Send(new SendChat(text.Length > 2000 ? text[..2000] : text));
    }

    private bool ShouldSnapshot()
    {
        if (!CanEdit || You is null)
        {
            return false;
        }

        if (IsOwner)
        {
            return true;
        }

        if (_participants.Values.Any(p => p.Role == "owner"))
        {
            return false;
        }

        // Only reached when the owner has gone: the longest-standing editor saves on their behalf.
        return _participants.Values.Where(p => SessionRoles.CanEdit(p.Role)).OrderBy(p => p.ConnectedAt).ThenBy(p => p.ParticipantId).FirstOrDefault()?.ParticipantId == You.ParticipantId;
    }

    private void TryUploadSnapshot()
    {
        // A wanted snapshot waits for all of these. Apply, OnReplayDone and RequestSnapshot call
        // this again later.
        if (!_snapshotWanted || _uploadingSnapshot || _pending.Count > 0 || _replaying || _resyncing || State != LiveState.Live)
        {
            return;
        }

        _snapshotWanted = false;
        _uploadingSnapshot = true;
        // UploadSnapshotAsync catches its own failures, so the continuation clears the flag
        // through _post whether or not the upload worked.
        _ = UploadSnapshotAsync().ContinueWith(_ => _post(() => _uploadingSnapshot = false), TaskScheduler.Default);
    }

    /// <summary>Ask for the next quiet moment to upload the session's snapshot, without waiting for it.</summary>
    public void RequestSnapshot()
    {
        // Viewers' requests and requests after the session ended are ignored.
        if (!CanEdit || State == LiveState.Ended)
        {
            return;
        }

        _snapshotWanted = true;
        TryUploadSnapshot();
    }

    /// <summary>Upload the current project as the session's snapshot.</summary>
    public async Task<SnapshotInfo?> UploadSnapshotAsync()
    {
        // Bytes plus the sequence they were taken at: a later edit must not be recorded as part of this snapshot.
        ProjectData project = _document!.Project;
        // The project and sequence are read together before any await, so the pair matches.
        long seq = Seq;
        try
        {
            // Packing runs on the thread pool, off the posted thread.
            byte[] bytes = await Task.Run(() => _packager.Pack(project)).ConfigureAwait(false);
            return await _client.UploadSnapshotAsync(Code, bytes, seq, _packager.ContentType).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failure is reported as a notice and gives null, not an exception.
            _post(() => Notice?.Invoke("The session snapshot could not be saved: " + ex.Message));
            return null;
        }
    }

    /// <summary>
    /// Upload the document now, waiting up to the given time for pending edits to settle. Returns what the
    /// server kept, or null when nothing could be kept.
    /// </summary>
    public async Task<SnapshotInfo?> SnapshotNowAsync(TimeSpan wait)
    {
        DateTime until = DateTime.UtcNow + wait;
        // Polls every 100 ms until things settle, the wait runs out, or the state leaves Live.
        while ((_pending.Count > 0 || _uploadingSnapshot || _replaying || _resyncing) && State == LiveState.Live && DateTime.UtcNow < until)
        {
            await Task.Delay(100);
        }

        if (_pending.Count > 0 || _resyncing || State != LiveState.Live)
        {
            return null;
        }

        SnapshotInfo? current = Session.Snapshot;
        // When the stored snapshot already matches the current sequence, it is returned without
        // uploading again.
        if (current is not null && current.Seq == Seq)
        {
            return current;
        }

        return await UploadSnapshotAsync();
    }

    private void End(string reason)
    {
        // Ending is done once; later calls change nothing.
        if (State == LiveState.Ended)
        {
            return;
        }

        State = LiveState.Ended;
        EndReason = reason;
        if (_document is not null)
        {
            Detach(_document);
        }

        _stop.Cancel();
        // Completing the writer ends SendLoopAsync and makes Send's later writes fail quietly.
        _outgoing.Writer.TryComplete();
        Notice?.Invoke(reason);
        Changed?.Invoke();
    }

    public async Task LeaveAsync()
    {
        try
        {
            // Owners skip the leave request.
            if (!IsOwner)
            {
                await _client.LeaveSessionAsync(Code).ConfigureAwait(false);
            }
        }
        catch (CollabApiException)
        {
            // The session ends here either way.
        }

        // The session ends locally even when the server refused the leave request.
        _post(() => End("You left the session."));
    }

    public async Task CloseAsync()
    {
        // If the close request throws, the exception reaches the caller and End is not posted.
        await _client.CloseSessionAsync(Code).ConfigureAwait(false);
        _post(() => End("You closed the session."));
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _outgoing.Writer.TryComplete();
        if (_receiver is not null)
        {
            // Waits for the receive loop to stop before marking the state.
            try { await _receiver.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        if (State != LiveState.Ended)
        {
            // Sets Ended directly, without the notice or Changed event that End raises.
            State = LiveState.Ended;
            EndReason ??= "Disconnected from the session.";
            if (_document is not null)
            {
                Detach(_document);
            }
        }
    }

    /// <summary>
    /// Reconnect delays in milliseconds, indexed by attempt.
    /// </summary>
    private static readonly int[] Backoff = [500, 1000, 2000, 5000, 10000, 15000];
    /// <summary>
    /// Close codes after which RunAsync ends the session instead of reconnecting.
    /// </summary>
    private static readonly HashSet<int> Final = [4001, 4002, 4003, 4004, 4005, 4010];

    private sealed class PendingOp(string id, ProjectDelta delta, string name)
    {
        public string Id { get; } = id;
        public ProjectDelta Delta { get; } = delta;
        public string Name { get; } = name;
        /// <summary>
        /// Set by SendOp. It is reset on reconnect and on a rate-limit refusal so the op is sent
        /// again.
        /// </summary>
        public bool Sent { get; set; }
    }
}
