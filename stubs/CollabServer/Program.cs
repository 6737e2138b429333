// Stands in for the collaboration/cloud server: a small in-memory ASP.NET Core server on 127.0.0.1 with a
// plain sign-in stand-in (a name gives a token). Run: dotnet run --project stubs/CollabServer -- --urls http://127.0.0.1:5080
using System.Buffers;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LANVORIO.Collab.Server;

public static class Program
{
    public static void Main(string[] args) => Create(args, new CollabStore()).Run();

    public static WebApplication Create(string[] args, CollabStore store)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        WebApplication app = builder.Build();
        if (builder.Configuration["urls"] is null)
        {
            app.Urls.Add("http://127.0.0.1:5080");
        }

        app.UseWebSockets();
        CancellationToken stopping = app.Lifetime.ApplicationStopping;

        app.MapPost("/api/auth/sign-in", async (HttpContext context) =>
        {
            SignInRequest? request = await context.Request.ReadFromJsonAsync<SignInRequest>(CollabProtocol.Json);
            if (request?.Name.Trim() is not { Length: > 0 } name)
            {
                return Results.Text("A name is needed to sign in.", statusCode: 400);
            }

            var account = new Account(CollabStore.AccountIdOf(name), name, Convert.ToHexString(Guid.NewGuid().ToByteArray()));
            lock (store.Gate)
            {
                store.Tokens[account.Token] = account;
            }

            return Json(new AccountInfo(account.Id, account.Name, account.Token));
        });

        app.MapPost("/api/auth/sign-out", (HttpContext context) => Locked(store, context, account =>
        {
            store.Tokens.Remove(account.Token);
            foreach (Room room in store.Sessions.Values)
            {
                foreach (Connection connection in room.Live.Values.Where(c => c.Account.Token == account.Token).ToList())
                {
                    connection.Close(4010, "Signed out.");
                    room.Drop(connection, "left");
                }
            }

            return Results.NoContent();
        }));

        app.MapPost("/api/sessions", async (HttpContext context) =>
        {
            CreateSessionRequest request = (await context.Request.ReadFromJsonAsync<CreateSessionRequest>(CollabProtocol.Json))!;
            return Locked(store, context, account =>
            {
                string code;
                do
                {
                    code = new string(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[Random.Shared.Next(32)]).ToArray());
                }
                while (store.Sessions.ContainsKey(code));

                var room = new Room(code, request);
                room.Members[account.Id] = "owner";
                room.Names[account.Id] = account.Name;
                store.Sessions[code] = room;
                return Json(room.Info(account.Id));
            });
        });

        app.MapPost("/api/sessions/{code}/join", async (HttpContext context, string code) =>
        {
            JoinSessionRequest? request = await context.Request.ReadFromJsonAsync<JoinSessionRequest>(CollabProtocol.Json);
            return InRoom(store, context, code, null, (account, room) =>
            {
                if (room.Banned.Contains(account.Id))
                {
                    return Results.Text("You are banned from this session.", statusCode: 403);
                }

                if (!room.Members.ContainsKey(account.Id))
                {
                    if (room.Settings.Locked)
                    {
                        return Results.Text("The session is locked: no one new can join.", statusCode: 403);
                    }

                    if (room.Settings.MaxParticipants > 0 && room.Members.Count >= room.Settings.MaxParticipants)
                    {
                        return Results.Text("The session is full.", statusCode: 403);
                    }

                    if (room.Settings.Password is { Length: > 0 } password && password != request?.Password)
                    {
                        return Results.Text("Wrong session password.", statusCode: 403);
                    }

                    room.Members[account.Id] = SessionRoles.CanEdit(room.Settings.DefaultRole) ? "editor" : "viewer";
                    room.Names[account.Id] = account.Name;
                }

                return Json(room.Info(account.Id));
            });
        });

        app.MapPost("/api/sessions/{code}/leave", (HttpContext context, string code) => InRoom(store, context, code, "member", (account, room) =>
        {
            room.Members.Remove(account.Id);
            foreach (Connection connection in room.Live.Values.Where(c => c.Account.Id == account.Id).ToList())
            {
                connection.Close(4002, "You left the session.");
                room.Drop(connection, "left");
            }

            return Results.NoContent();
        }));

        app.MapDelete("/api/sessions/{code}", (HttpContext context, string code) => InRoom(store, context, code, "owner", (account, room) =>
        {
            room.Broadcast(new SessionClosed("closed"));
            foreach (Connection connection in room.Live.Values)
            {
                connection.Close(4004, "The session was closed.");
            }

            room.Live.Clear();
            store.Sessions.Remove(room.Id);
            return Results.NoContent();
        }));

        app.MapPut("/api/sessions/{code}/settings", async (HttpContext context, string code) =>
        {
            SessionSettingsRequest? request = await context.Request.ReadFromJsonAsync<SessionSettingsRequest>(CollabProtocol.Json);
            return InRoom(store, context, code, "owner", (account, room) =>
            {
                if (request is null || request.DefaultRole is not (null or "editor" or "viewer") || request.MaxParticipants < 0)
                {
                    return Results.Text("Those settings cannot be given.", statusCode: 400);
                }

                room.Settings = room.Settings with
                {
                    DefaultRole = request.DefaultRole ?? room.Settings.DefaultRole,
                    Locked = request.Locked ?? room.Settings.Locked,
                    MaxParticipants = request.MaxParticipants ?? room.Settings.MaxParticipants,
                    Password = request.Password is null ? room.Settings.Password : request.Password.Length == 0 ? null : request.Password,
                };
                room.Updated();
                return Json(room.Info(account.Id));
            });
        });

        app.MapGet("/api/sessions/{code}/bans", (HttpContext context, string code) => InRoom(store, context, code, "owner", (account, room) =>
            Json(room.Banned.Select(id => new BanInfo(id, room.Names.GetValueOrDefault(id, "Someone"))).ToList())));

        app.MapDelete("/api/sessions/{code}/bans/{member:guid}", (HttpContext context, string code, Guid member) => InRoom(store, context, code, "owner", (account, room) =>
            room.Banned.Remove(member) ? Results.NoContent() : Results.Text("This account is not banned.", statusCode: 404)));

        app.MapPut("/api/sessions/{code}/members/{member:guid}/role", async (HttpContext context, string code, Guid member) =>
        {
            RoleRequest? request = await context.Request.ReadFromJsonAsync<RoleRequest>(CollabProtocol.Json);
            return InRoom(store, context, code, "owner", (account, room) =>
                !room.Members.ContainsKey(member) ? Results.Text("Not a member of this session.", statusCode: 404)
                : request?.Role is not ("editor" or "viewer") || member == account.Id ? Results.Text("That role cannot be given.", statusCode: 400)
                : Do(() => room.SetRole(member, request.Role)));
        });

        app.MapPost("/api/sessions/{code}/members/{member:guid}/kick", async (HttpContext context, string code, Guid member) =>
        {
            KickRequest request = await context.Request.ReadFromJsonAsync<KickRequest>(CollabProtocol.Json) ?? new KickRequest(false, null);
            return InRoom(store, context, code, "owner", (account, room) =>
            {
                if (member == account.Id || !room.Members.Remove(member))
                {
                    return Results.Text("Not a member of this session.", statusCode: 404);
                }

                if (request.Ban)
                {
                    room.Banned.Add(member);
                }

                foreach (Connection connection in room.Live.Values.Where(c => c.Account.Id == member).ToList())
                {
                    connection.Send(new Kicked(request.Ban, request.Reason));
                    connection.Close(request.Ban ? 4003 : 4002, request.Reason ?? (request.Ban ? "You were banned from the session." : "You were removed from the session."));
                    room.Drop(connection, request.Ban ? "banned" : "kicked");
                }

                return Results.NoContent();
            });
        });

        app.MapPut("/api/sessions/{code}/snapshot", async (HttpContext context, string code, long seq) =>
        {
            byte[] bytes = await ReadBytesAsync(context.Request);
            return InRoom(store, context, code, "editor", (account, room) => seq < 0 || seq > room.Seq
                ? Results.Text("The snapshot's seq is not in this session.", statusCode: 400)
                : Json(room.Keep(seq, context.Request.ContentType ?? "application/octet-stream", bytes)));
        });

        app.MapGet("/api/sessions/{code}/snapshot", (HttpContext context, string code) => InRoom(store, context, code, "member", (account, room) =>
        {
            if (room.Snapshot is not { } snapshot)
            {
                return Results.Text("The session has no snapshot yet.", statusCode: 404);
            }

            context.Response.Headers["X-Snapshot-Seq"] = snapshot.Seq.ToString();
            return Results.Bytes(room.SnapshotBytes!, snapshot.ContentType);
        }));

        app.Map("/api/sessions/{code}/live", async (HttpContext context, string code, long since, string? client) =>
        {
            Room? room = null;
            Connection? connection = null;
            IResult refused = InRoom(store, context, code, "member", (account, found) =>
            {
                room = found;
                return context.WebSockets.IsWebSocketRequest ? Results.Empty : Results.Text("A WebSocket is expected.", statusCode: 400);
            });
            if (room is null || refused != Results.Empty)
            {
                await refused.ExecuteAsync(context);
                return;
            }

            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            lock (store.Gate)
            {
                Account account = Authenticate(store, context)!;
                if (store.Sessions.GetValueOrDefault(code) == room && room.Members.TryGetValue(account.Id, out string? role))
                {
                    connection = new Connection(account, socket, new ParticipantInfo(Guid.NewGuid().ToString("N")[..12], account.Id, account.Name, role, DateTimeOffset.UtcNow, client));
                    room.Enter(connection, since);
                }
            }

            if (connection is null)
            {
                await socket.CloseOutputAsync((WebSocketCloseStatus)4004, "The session was closed.", default);
                return;
            }

            Task writer = connection.WriteAsync();
            try
            {
                await ReadAsync(room, connection, store, stopping);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                // The client went away, or the server is stopping: the room carries on without it.
                socket.Abort();
            }

            lock (store.Gate)
            {
                room.Drop(connection, "left");
            }

            connection.Stop();
            await writer;
        });

        app.MapPost("/api/projects/{id:guid?}", async (HttpContext context, Guid? id, string name, string? note) =>
        {
            byte[] bytes = await ReadBytesAsync(context.Request);
            return Locked(store, context, account =>
            {
                CloudProject? project = id is { } known ? store.Projects.GetValueOrDefault(known) : new CloudProject(Guid.NewGuid(), account.Id);
                if (project is null || !project.Visible(account.Id))
                {
                    return Results.Text("No cloud project of yours has this id.", statusCode: project is null ? 404 : 403);
                }

                var info = new CloudProjectInfo(project.Id, name, project.Versions.Count + 1, note, context.Request.ContentType ?? "application/octet-stream", DateTimeOffset.UtcNow, project.Owner);
                project.Versions.Add((info, bytes));
                store.Projects[project.Id] = project;
                return Json(info);
            });
        });

        app.MapGet("/api/projects", (HttpContext context) => Locked(store, context, account =>
            Json(store.Projects.Values.Where(p => p.Visible(account.Id)).Select(p => p.Versions[^1].Info).ToList())));

        app.MapGet("/api/projects/{id:guid}/versions/{version}", (HttpContext context, Guid id, string version) => Locked(store, context, account =>
        {
            if (store.Projects.GetValueOrDefault(id) is not { } project || !project.Visible(account.Id))
            {
                return Results.Text("No cloud project of yours has this id.", statusCode: 404);
            }

            int index = version == "latest" ? project.Versions.Count : int.TryParse(version, out int number) ? number : 0;
            return index < 1 || index > project.Versions.Count
                ? Results.Text("The project has no such version.", statusCode: 404)
                : Results.Bytes(project.Versions[index - 1].Bytes, project.Versions[index - 1].Info.ContentType);
        }));

        app.MapPost("/api/projects/{id:guid}/share", async (HttpContext context, Guid id) =>
        {
            ShareRequest? request = await context.Request.ReadFromJsonAsync<ShareRequest>(CollabProtocol.Json);
            return Locked(store, context, account =>
                store.Projects.GetValueOrDefault(id) is not { } project || project.Owner != account.Id ? Results.Text("Only the project's owner can share it.", statusCode: 403)
                : request?.Name.Trim() is not { Length: > 0 } name ? Results.Text("A name is needed to share.", statusCode: 400)
                : Do(() => project.Shared.Add(CollabStore.AccountIdOf(name))));
        });

        return app;
    }

    private static async Task ReadAsync(Room room, Connection connection, CollabStore store, CancellationToken stopping)
    {
        var buffer = new ArrayBufferWriter<byte>();
        while (true)
        {
            ValueWebSocketReceiveResult result = await connection.Socket.ReceiveAsync(buffer.GetMemory(16 * 1024), stopping);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return;
            }

            buffer.Advance(result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }

            ClientMessage? message = null;
            try
            {
                message = JsonSerializer.Deserialize<ClientMessage>(buffer.WrittenSpan, CollabProtocol.Json);
            }
            catch (JsonException)
            {
                connection.Send(new LiveError("bad_message", "The server could not read a message."));
            }

            buffer.ResetWrittenCount();
            if (message is not null)
            {
                lock (store.Gate)
                {
                    if (room.Live.GetValueOrDefault(connection.Info.ParticipantId) == connection)
                    {
                        room.Handle(connection, message);
                    }
                }
            }
        }
    }

    private static Account? Authenticate(CollabStore store, HttpContext context) =>
        context.Request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal)
            ? store.Tokens.GetValueOrDefault(header["Bearer ".Length..])
            : null;

    /// <summary>Run <paramref name="action"/> under the store's lock for a signed-in account.</summary>
    private static IResult Locked(CollabStore store, HttpContext context, Func<Account, IResult> action)
    {
        lock (store.Gate)
        {
            return Authenticate(store, context) is { } account ? action(account) : Results.Text("Sign in first.", statusCode: 401);
        }
    }

    /// <summary>As <see cref="Locked"/>, in session <paramref name="code"/>, for a caller holding at least <paramref name="needs"/>.</summary>
    private static IResult InRoom(CollabStore store, HttpContext context, string code, string? needs, Func<Account, Room, IResult> action) => Locked(store, context, account =>
    {
        if (!store.Sessions.TryGetValue(code, out Room? room))
        {
            return Results.Text("No session has this code.", statusCode: 404);
        }

        string? role = room.Members.GetValueOrDefault(account.Id);
        bool allowed = needs switch
        {
            null => true,
            "member" => role is not null,
            "editor" => role is not null && SessionRoles.CanEdit(role),
            _ => role == needs,
        };
        return allowed ? action(account, room) : Results.Text("You are not allowed to do this in the session.", statusCode: 403);
    });

    private static IResult Do(Action action)
    {
        action();
        return Results.NoContent();
    }

    private static IResult Json(object value) => Results.Json(value, CollabProtocol.Json);

    private static async Task<byte[]> ReadBytesAsync(HttpRequest request)
    {
        using var memory = new MemoryStream();
        await request.Body.CopyToAsync(memory);
        return memory.ToArray();
    }
}
