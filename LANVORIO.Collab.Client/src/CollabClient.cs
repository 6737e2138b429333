/*
 * Talks to the collaboration server over HTTP for accounts, sessions and snapshots, and over a
 * WebSocket for the live room. CollabClient keeps one HttpClient whose base address comes from the
 * environment override or the given setting, and whose default Authorization header holds the
 * bearer token. SignInAsync sets that token and SignOutAsync clears it, so requests made before
 * sign-in carry none. Every REST call goes through the internal SendAsync, which turns a refused
 * status into CollabApiException with the status and the server's text. ConnectAsync reuses the
 * same base address and token to open a CollabLiveConnection, which carries one JSON message per
 * WebSocket frame.
 */
#nullable enable
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using LANVORIO.Collab;

namespace LANVORIO.Collab.Client;

/// <summary>
/// The account's way into the collaboration server: sign-in, sessions, snapshots and the live room.
/// The server address is the Studio's setting, which the LANVORIO_COLLAB_URL environment variable overrides.
/// </summary>
public sealed class CollabClient : IDisposable
{
    /// <summary>
    /// Shared by every request. Its base address always ends in a slash, so relative paths such as
    /// api/sessions are appended to the last path segment instead of replacing it.
    /// </summary>
    private readonly HttpClient _http;

    public CollabClient(string? serverSetting)
    {
        // The environment variable wins over the setting, and an empty value in either counts as
        // unset. With neither, the constructor throws before any HttpClient exists.
        string address = Environment.GetEnvironmentVariable("LANVORIO_COLLAB_URL") is { Length: > 0 } overridden ? overridden
            : serverSetting is { Length: > 0 } ? serverSetting
            : throw new InvalidOperationException("No collaboration server is set: set CollabServer in the settings or LANVORIO_COLLAB_URL.");
        _http = new HttpClient { BaseAddress = new Uri(address.TrimEnd('/') + "/") };
    }

    /// <summary>
    /// The token lives only in the default Authorization header, so every later HTTP request
    /// carries it. Reading it back gives the header's parameter, or null when no header is set.
    /// </summary>
    private string? Token
    {
        get => _http.DefaultRequestHeaders.Authorization?.Parameter;
        set => _http.DefaultRequestHeaders.Authorization = value is null ? null : new("Bearer", value);
    }

    public async Task<AccountInfo> SignInAsync(string name, CancellationToken cancellation = default)
    {
        // The token is stored only after a successful answer. A refused sign-in throws from
        // SendAsync and leaves any earlier token in place.
        AccountInfo account = await SendAsync<AccountInfo>(HttpMethod.Post, "api/auth/sign-in", new SignInRequest(name), cancellation).ConfigureAwait(false);
        Token = account.Token;
        return account;
    }

    public async Task SignOutAsync(CancellationToken cancellation = default)
    {
        await SendAsync(HttpMethod.Post, "api/auth/sign-out", null, cancellation).ConfigureAwait(false);
        // Cleared only after the server accepts the sign-out. If the request throws, the old token
        // stays in the header.
        Token = null;
    }

    public Task<SessionInfo> CreateSessionAsync(CreateSessionRequest request, CancellationToken cancellation = default) =>
        SendAsync<SessionInfo>(HttpMethod.Post, "api/sessions", request, cancellation);

    /// <summary>
    /// The code is escaped as one path segment, so a code holding a slash or a question mark cannot
    /// change the route; the other session calls do the same.
    /// </summary>
    public Task<SessionInfo> JoinSessionAsync(string code, string? password, CancellationToken cancellation = default) =>
        SendAsync<SessionInfo>(HttpMethod.Post, $"api/sessions/{Uri.EscapeDataString(code)}/join", new JoinSessionRequest(password), cancellation);

    public Task LeaveSessionAsync(string code, CancellationToken cancellation = default) =>
        SendAsync(HttpMethod.Post, $"api/sessions/{Uri.EscapeDataString(code)}/leave", null, cancellation);

    public Task CloseSessionAsync(string code, CancellationToken cancellation = default) =>
        SendAsync(HttpMethod.Delete, $"api/sessions/{Uri.EscapeDataString(code)}", null, cancellation);

    public Task SetRoleAsync(string code, Guid account, string role, CancellationToken cancellation = default) =>
        SendAsync(HttpMethod.Put, $"api/sessions/{Uri.EscapeDataString(code)}/members/{account}/role", new RoleRequest(role), cancellation);

    /// <summary>
    /// Ban and reason travel together in the KickRequest body, and reason may be null.
    /// </summary>
    public Task KickAsync(string code, Guid account, bool ban, string? reason, CancellationToken cancellation = default) =>
        SendAsync(HttpMethod.Post, $"api/sessions/{Uri.EscapeDataString(code)}/members/{account}/kick", new KickRequest(ban, reason), cancellation);

    /// <summary>Change the session's settings (the owner only); the room is told through SessionUpdated.</summary>
    public Task<SessionInfo> UpdateSessionAsync(string code, SessionSettingsRequest request, CancellationToken cancellation = default) =>
        SendAsync<SessionInfo>(HttpMethod.Put, $"api/sessions/{Uri.EscapeDataString(code)}/settings", request, cancellation);

    public Task<BanInfo[]> BansAsync(string code, CancellationToken cancellation = default) =>
        SendAsync<BanInfo[]>(HttpMethod.Get, $"api/sessions/{Uri.EscapeDataString(code)}/bans", null, cancellation);

    public Task UnbanAsync(string code, Guid account, CancellationToken cancellation = default) =>
        SendAsync(HttpMethod.Delete, $"api/sessions/{Uri.EscapeDataString(code)}/bans/{account}", null, cancellation);

    /// <summary>
    /// The snapshot is sent as raw bytes under the caller's content type rather than as JSON, so it
    /// uses the HttpContent overload of SendAsync; seq goes in the query string.
    /// </summary>
    public async Task<SnapshotInfo> UploadSnapshotAsync(string code, byte[] bytes, long seq, string contentType, CancellationToken cancellation = default)
    {
        var content = new ByteArrayContent(bytes);
        // An invalid media type string throws FormatException here, before anything is sent.
        content.Headers.ContentType = new(contentType);
        using HttpResponseMessage response = await SendAsync(HttpMethod.Put, $"api/sessions/{Uri.EscapeDataString(code)}/snapshot?seq={seq}", content, cancellation).ConfigureAwait(false);
        return await ReadAsync<SnapshotInfo>(response, cancellation).ConfigureAwait(false);
    }

    public async Task<(SnapshotInfo Snapshot, byte[] Bytes)> DownloadSnapshotAsync(string code, CancellationToken cancellation = default)
    {
        using HttpResponseMessage response = await SendAsync(HttpMethod.Get, $"api/sessions/{Uri.EscapeDataString(code)}/snapshot", null, cancellation).ConfigureAwait(false);
        byte[] bytes = await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false);
        // The sequence number comes from the X-Snapshot-Seq response header. GetValues throws when
        // the header is absent, and long.Parse throws when its first value is not a number.
        long seq = long.Parse(response.Headers.GetValues("X-Snapshot-Seq").First());
        // A response without a content type is reported as application/octet-stream.
        return (new SnapshotInfo(seq, response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream"), bytes);
    }

    /// <summary>Open the session's live room, asking for the ops after <paramref name="since"/>.</summary>
    public async Task<CollabLiveConnection> ConnectAsync(string code, long since, string clientName, CancellationToken cancellation = default)
    {
        // Built from the HTTP base address, so the socket reaches the same host and path prefix as
        // the REST calls.
        var builder = new UriBuilder(new Uri(_http.BaseAddress!, $"api/sessions/{Uri.EscapeDataString(code)}/live"))
        {
            Query = $"since={since}&client={Uri.EscapeDataString(clientName)}",
        };
        builder.Scheme = builder.Scheme == "https" ? "wss" : "ws";
        var socket = new ClientWebSocket();
        // This fills in HttpStatusCode when the handshake is refused; the catch filter below reads
        // it.
        socket.Options.CollectHttpResponseDetails = true;
        if (Token is { } token)
        {
            // The WebSocket does not use HttpClient's default headers, so the bearer token is
            // copied onto the handshake here. With no token, the handshake goes out without
            // Authorization.
            socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        }

        try
        {
            await socket.ConnectAsync(builder.Uri, cancellation).ConfigureAwait(false);
        }
        catch (WebSocketException) when (socket.HttpStatusCode is >= System.Net.HttpStatusCode.BadRequest and var status)
        {
            // Only a handshake answered with a status of 400 or above becomes CollabApiException.
            // Other failures, such as an unreachable host, propagate as WebSocketException.
            socket.Dispose();
            // 401 and 403 have their own wording. Any other refusal, such as 404, reads "The
            // server refused the session (404)."
            throw new CollabApiException((int)status, status switch
            {
                System.Net.HttpStatusCode.Unauthorized => "Sign in again to rejoin the session.",
                System.Net.HttpStatusCode.Forbidden => "You are not allowed in this session.",
                _ => $"The server refused the session ({(int)status}).",
            });
        }

        // The connection takes the socket over and disposes it in DisposeAsync.
        return new CollabLiveConnection(socket);
    }

    /// <summary>
    /// Sends the body as JSON (no body when it is null) and reads the success body as T. The
    /// response is disposed once it has been read.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellation)
    {
        using HttpResponseMessage response = await SendAsync(method, path, JsonBody(body), cancellation).ConfigureAwait(false);
        return await ReadAsync<T>(response, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// For calls whose answer body is not needed: the response is only checked for success and then
    /// disposed.
    /// </summary>
    private async Task SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellation)
    {
        using HttpResponseMessage response = await SendAsync(method, path, JsonBody(body), cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// The body is serialized by its runtime type rather than as object, so every property of the
    /// actual request record is written.
    /// </summary>
    internal static HttpContent? JsonBody(object? body) => body is null ? null
        : new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), CollabProtocol.Json)) { Headers = { ContentType = new("application/json") } };

    /// <summary>
    /// A body holding the JSON literal null turns into InvalidDataException. An empty body makes
    /// the deserializer throw JsonException instead.
    /// </summary>
    internal static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellation) =>
        JsonSerializer.Deserialize<T>(await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false), CollabProtocol.Json)
        ?? throw new InvalidDataException("The server sent an empty answer.");

    /// <summary>
    /// The common path for every REST call. On success, the caller owns the returned response and
    /// must dispose it. On failure, the body is read for the error text, the response is disposed,
    /// and CollabApiException is thrown with that text, or with the reason phrase when the body is
    /// empty.
    /// </summary>
    internal async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellation)
    {
        // Disposing the request also disposes its content, including the bytes built by JsonBody
        // or UploadSnapshotAsync.
        using var request = new HttpRequestMessage(method, path) { Content = content };
        HttpResponseMessage response = await _http.SendAsync(request, cancellation).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            string text = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
            response.Dispose();
            throw new CollabApiException((int)response.StatusCode, text.Length > 0 ? text : response.ReasonPhrase ?? "The server refused the request.");
        }

        return response;
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>The server refused a request; Status is its HTTP status.</summary>
public sealed class CollabApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>One live-room WebSocket: one JSON message per frame.</summary>
public sealed class CollabLiveConnection : IAsyncDisposable
{
    /// <summary>
    /// Owned by this connection and disposed with it.
    /// </summary>
    private readonly ClientWebSocket _socket;

    internal CollabLiveConnection(ClientWebSocket socket) => _socket = socket;

    /// <summary>
    /// Set once a close has been received, for example after ReceiveAsync returned null; null while
    /// the room is open.
    /// </summary>
    public WebSocketCloseStatus? CloseStatus => _socket.CloseStatus;
    public string? CloseDescription => _socket.CloseStatusDescription;

    /// <summary>The next message, or null once the server has closed the room.</summary>
    public async Task<ServerMessage?> ReceiveAsync(CancellationToken cancellation)
    {
        // A fresh growable buffer for each message, so a message split over several frames is put
        // together before it is parsed.
        var buffer = new ArrayBufferWriter<byte>();
        while (true)
        {
            // GetMemory asks for at least 16 KiB of free space after what is already written. A
            // larger message grows the buffer over several reads instead of being cut.
            ValueWebSocketReceiveResult result = await _socket.ReceiveAsync(buffer.GetMemory(16 * 1024), cancellation).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // Answers the server's close so the close handshake completes. A
                // WebSocketException while answering is ignored, and null is returned either way.
                try { await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellation).ConfigureAwait(false); }
                catch (WebSocketException) { }
                return null;
            }

            // Only the bytes actually received are counted, so the next GetMemory starts right
            // after them.
            buffer.Advance(result.Count);
            if (result.EndOfMessage)
            {
                // Parsed only once the last fragment has arrived. Malformed JSON throws
                // JsonException to the caller.
                return JsonSerializer.Deserialize<ServerMessage>(buffer.WrittenSpan, CollabProtocol.Json);
            }
        }
    }

    /// <summary>Send one message; one sender at a time.</summary>
    public Task SendAsync(ClientMessage message, CancellationToken cancellation) =>
        _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, CollabProtocol.Json), WebSocketMessageType.Text, true, cancellation);

    public ValueTask DisposeAsync()
    {
        // Disposing does not send a close message of its own.
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
