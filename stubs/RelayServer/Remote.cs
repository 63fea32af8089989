// Stand-in for the remote relay server, which is not part of this product: relayed remote
// browse jobs (launcher enqueues, the target device's agent picks up and answers, fetched files
// come up in resumable segments), agent commands, remote-access listeners, the remote-connect authorization probe, and
// byte tunnels. The target device's remote-access host is no part of this product either: this stand-in plays it
// plainly, carrying a tunnel's bytes to the target port on this machine (127.0.0.1), whichever device is named.
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;

namespace RelayServer;

public sealed class BrowseJob
{
    public required string RequestId { get; init; }
    public required string TargetDeviceId { get; init; }
    public required string RequesterUserId { get; init; }
    public string Kind { get; init; } = "list";
    public string Path { get; init; } = "";
    public string? NewName { get; init; }
    public string? FolderId { get; init; }
    public string? Scope { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; } = DateTimeOffset.UtcNow.AddMinutes(10);
    public bool PickedUp { get; set; }
    public JsonElement? Result { get; set; }
    public long ReceivedBytes { get; set; }
    public long? TotalBytes { get; set; }
    public string? FileName { get; set; }
}

public sealed class AgentCommand
{
    public required string CommandId { get; init; }
    public required string TargetDeviceId { get; init; }
    public required string Kind { get; init; }
    public JsonElement Payload { get; init; }
    public string Status { get; set; } = "pending";
    public string? ErrorCode { get; set; }
    public string? Error { get; set; }
}

public static class Remote
{
    /// <summary>Carries a tunnel's bytes: the socket's messages to the TCP stream and the stream's bytes back, until either side ends.</summary>
    static async Task CarryAsync(WebSocket socket, NetworkStream stream, CancellationToken token)
    {
        var up = Task.Run(async () =>
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (true)
                {
                    var received = await socket.ReceiveAsync(buffer, token);
                    if (received.MessageType == WebSocketMessageType.Close) break;
                    await stream.WriteAsync(buffer.AsMemory(0, received.Count), token);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException) { }
            stream.Socket.Shutdown(SocketShutdown.Send);
        });
        var buffer = new byte[64 * 1024];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, token)) > 0)
                await socket.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, true, token);
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException) { }
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "target closed", CancellationToken.None); }
            catch (WebSocketException) { }
        await up;
    }

    public record BrowseRequest(string? Path, string? Kind, string? NewName, string? FolderId, string? Scope);
    public record CommandRequest(string? Kind, JsonElement Payload);
    public record CommandResult(bool Ok, string? ErrorCode, string? Error);

    static string FilePath(RelayState s, string requestId) => System.IO.Path.Combine(s.DataDir, "browse-" + requestId);

    /// <summary>The target is one of the caller's devices, or (folder-scoped) a device of a member
    /// of a folder the caller also belongs to.</summary>
    static bool MayReach(RelayState s, Principal p, Device target, string? folderId) =>
        p.Bootstrap || target.UserId == p.UserId
        || (folderId is not null && s.Folders.TryGetValue(folderId, out var f) && f.Members.ContainsKey(p.UserId!) && f.Members.ContainsKey(target.UserId));

    /// <summary>A job on a shared folder (it names the folder, or asks for folder scope), not on the device's approved roots.</summary>
    static bool IsSharedFolderJob(string? folderId, string? scope) =>
        !string.IsNullOrWhiteSpace(folderId) || string.Equals(scope, "folder", StringComparison.OrdinalIgnoreCase);

    public record ListenerRequest(string? SshUsername, string? BrowseRoots);

    public static void MapRemote(this WebApplication app, RelayState s)
    {
        // Devices whose remote-access listener is up, with the login name a tunnel's ssh command uses.
        var listeners = new Dictionary<string, ListenerRequest>(StringComparer.Ordinal);

        app.MapPut("/remote/listener", (ListenerRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            if (p.DeviceId is null) return Auth.Error(400, "device_required");
            lock (s.Gate) listeners[p.DeviceId] = r;
            return Results.NoContent();
        });

        app.MapDelete("/remote/listener", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            if (p.DeviceId is not null)
                lock (s.Gate) listeners.Remove(p.DeviceId);
            return Results.NoContent();
        });

        app.MapPost("/devices/{id}/browse", (string id, BrowseRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.Devices.TryGetValue(id, out var target) || target.Revoked || !MayReach(s, p, target, r.FolderId))
                    return Auth.Error(404, "device_not_found", "No such device on this account.");
                // The switch is about shared folders: a browse of the device's approved roots (remote access) still goes through.
                if (s.BrowseOff.Contains(id) && IsSharedFolderJob(r.FolderId, r.Scope))
                    return Auth.Error(409, "browse_off", "Remote browsing is off on that device.");
                var job = new BrowseJob
                {
                    RequestId = RelayState.NewId(), TargetDeviceId = id, RequesterUserId = p.UserId!, Kind = r.Kind ?? "list",
                    Path = r.Path ?? "", NewName = r.NewName, FolderId = r.FolderId, Scope = r.Scope,
                };
                s.Jobs[job.RequestId] = job;
                return Results.Ok(new { requestId = job.RequestId, expiresAtUtc = job.ExpiresAtUtc });
            }
        });

        // The target agent takes the oldest waiting job addressed to it (204 when none).
        app.MapGet("/devices/{id}/browse/next", (string id, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (p.DeviceId != id) return Auth.Error(403, "not_this_device");
                s.BrowseOff.Remove(id);
                var job = s.Jobs.Values.FirstOrDefault(j => j.TargetDeviceId == id && !j.PickedUp && j.ExpiresAtUtc > DateTimeOffset.UtcNow);
                if (job is null) return Results.NoContent();
                job.PickedUp = true;
                return Results.Ok(new { requestId = job.RequestId, kind = job.Kind, path = job.Path, newName = job.NewName,
                    folderId = job.FolderId, scope = job.Scope, expiresAtUtc = job.ExpiresAtUtc });
            }
        });

        // The agent's answer: {ok, error, entries:[{name, path, isDirectory, sizeBytes, modifiedAtUtc}]}.
        app.MapPost("/browse/{requestId}/result", (string requestId, JsonElement body, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.Jobs.TryGetValue(requestId, out var job) || job.TargetDeviceId != p.DeviceId) return Auth.Error(404, "browse_request_not_found");
                job.Result = body.Clone();
                return Results.Ok(new { requestId, status = "done" });
            }
        });

        app.MapGet("/browse/{requestId}", (string requestId, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.Jobs.TryGetValue(requestId, out var job) || job.RequesterUserId != p.UserId) return Auth.Error(404, "browse_request_not_found");
                var fileReady = job.TotalBytes is { } total && job.ReceivedBytes == total;
                // A fetch is done once all its file bytes are in, even before the agent posts a result.
                if (job.Result is null && fileReady)
                    return Results.Ok(new { requestId, status = "done", ok = true, fileReady, fileName = job.FileName, sizeBytes = job.TotalBytes });
                if (job.Result is not { } result)
                    return job.ExpiresAtUtc <= DateTimeOffset.UtcNow
                        ? Results.Ok(new { requestId, status = "done", ok = false, error = "The server agent did not answer in time." })
                        : Results.Ok(new { requestId, status = job.PickedUp ? "in_progress" : "pending" });
                var answer = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(result.GetRawText())!;
                answer["requestId"] = JsonSerializer.SerializeToElement(requestId);
                answer["status"] = JsonSerializer.SerializeToElement("done");
                answer["fileReady"] = JsonSerializer.SerializeToElement(fileReady);
                return Results.Ok(answer);
            }
        });

        // The device announces that shared-folder browsing is off: its waiting shared-folder jobs fail, new ones are refused.
        app.MapPost("/devices/{id}/browse/folders-off", (string id, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.Devices.TryGetValue(id, out var device) || device.UserId != p.UserId) return Auth.Error(404, "device_not_found");
                s.BrowseOff.Add(id);
                foreach (var job in s.Jobs.Values.Where(j => j.TargetDeviceId == id && j.Result is null && IsSharedFolderJob(j.FolderId, j.Scope)))
                    job.Result = JsonSerializer.SerializeToElement(new { ok = false, error = "Remote browsing was turned off on that device." });
                return Results.Ok(new { deviceId = id, browse = "off" });
            }
        });

        // A fetched file's bytes, appended at ?offset= (which must be the bytes already held) until ?total=.
        app.MapPut("/browse/{requestId}/file/segments", async (string requestId, long offset, long total, string? fileName, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            BrowseJob? job;
            lock (s.Gate) s.Jobs.TryGetValue(requestId, out job);
            if (job is null || job.TargetDeviceId != p.DeviceId) return Auth.Error(404, "browse_request_not_found");
            if (job.ExpiresAtUtc <= DateTimeOffset.UtcNow) return Auth.Error(410, "browse_request_expired");
            if (offset != job.ReceivedBytes || (job.TotalBytes is { } known && known != total) || total < 0)
                return Results.Json(new { code = "offset_mismatch", receivedBytes = job.ReceivedBytes, expiresAtUtc = job.ExpiresAtUtc }, statusCode: 409);
            await using (var file = new FileStream(FilePath(s, requestId), FileMode.Append))
            {
                await ctx.Request.Body.CopyToAsync(file);
                lock (s.Gate)
                {
                    job.TotalBytes = total;
                    job.FileName = fileName ?? job.FileName;
                    job.ReceivedBytes = file.Length;
                }
            }
            if (job.ReceivedBytes > total) return Auth.Error(400, "segment_past_total");
            return Results.Ok(new { receivedBytes = job.ReceivedBytes, completed = job.ReceivedBytes == total, expiresAtUtc = job.ExpiresAtUtc });
        });

        app.MapGet("/browse/{requestId}/file/segments", (string requestId, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
                return s.Jobs.TryGetValue(requestId, out var job) && (job.TargetDeviceId == p.DeviceId || job.RequesterUserId == p.UserId)
                    ? Results.Ok(new { receivedBytes = job.ReceivedBytes, completed = job.TotalBytes is { } t && job.ReceivedBytes == t, expiresAtUtc = job.ExpiresAtUtc })
                    : Auth.Error(404, "browse_request_not_found");
        });

        // The requester downloads the fetched file once all its bytes are in.
        app.MapGet("/browse/{requestId}/file", (string requestId, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.Jobs.TryGetValue(requestId, out var job) || job.RequesterUserId != p.UserId) return Auth.Error(404, "browse_request_not_found");
                if (job.TotalBytes is not { } total || job.ReceivedBytes != total) return Auth.Error(409, "file_not_ready");
                return Results.File(FilePath(s, requestId), "application/octet-stream", job.FileName, enableRangeProcessing: true);
            }
        });

        app.MapPost("/devices/{id}/agent-commands", (string id, CommandRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            if (string.IsNullOrWhiteSpace(r.Kind)) return Auth.Error(400, "kind_required");
            lock (s.Gate)
            {
                if (!s.Devices.TryGetValue(id, out var target) || target.Revoked || target.UserId != p.UserId) return Auth.Error(404, "device_not_found");
                var command = new AgentCommand { CommandId = RelayState.NewId(), TargetDeviceId = id, Kind = r.Kind, Payload = r.Payload.Clone() };
                s.Commands[command.CommandId] = command;
                return Results.Ok(new { commandId = command.CommandId, status = command.Status });
            }
        });

        app.MapGet("/devices/{id}/agent-commands/next", (string id, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (p.DeviceId != id) return Auth.Error(403, "not_this_device");
                var command = s.Commands.Values.FirstOrDefault(c => c.TargetDeviceId == id && c.Status == "pending");
                if (command is null) return Results.NoContent();
                command.Status = "delivered";
                return Results.Ok(new { commandId = command.CommandId, kind = command.Kind, payload = command.Payload });
            }
        });

        app.MapPost("/agent-commands/{id}/result", (string id, CommandResult r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.Commands.TryGetValue(id, out var command) || command.TargetDeviceId != p.DeviceId) return Auth.Error(404, "command_not_found");
                command.Status = r.Ok ? "completed" : "failed";
                command.ErrorCode = r.ErrorCode;
                command.Error = r.Error;
                return Results.Ok(new { commandId = id, status = command.Status });
            }
        });

        app.MapGet("/agent-commands/{id}", (string id, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
                return s.Commands.TryGetValue(id, out var c) && s.Devices.TryGetValue(c.TargetDeviceId, out var d) && d.UserId == p.UserId
                    ? Results.Ok(new { commandId = id, kind = c.Kind, status = c.Status, errorCode = c.ErrorCode, error = c.Error })
                    : Auth.Error(404, "command_not_found");
        });

        // A client opens a tunnel to a port on one of its account's devices; the stand-in host carries it to that
        // port on this machine, and closes the socket (endpoint unavailable) when nothing listens there.
        app.Map("/remote/tunnel", async (string? target, int? port, HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Auth.Error(400, "websocket_required");
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
                if (target is null || !s.Devices.TryGetValue(target, out var device) || device.UserId != p.UserId || device.Revoked)
                    return Auth.Error(404, "device_not_found");
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            using var tcp = new TcpClient();
            try
            {
                await tcp.ConnectAsync(System.Net.IPAddress.Loopback, port ?? 22, ctx.RequestAborted);
            }
            catch (SocketException)
            {
                await socket.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "target_port_closed", CancellationToken.None);
                return Results.Empty;
            }
            catch (OperationCanceledException) { return Results.Empty; } // the client hung up first
            await CarryAsync(socket, tcp.GetStream(), ctx.RequestAborted);
            return Results.Empty;
        });

        // Remote-connect keeps checking that the caller may still reach the target device.
        app.MapGet("/remote/info", (string? target, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (target is null || !s.Devices.TryGetValue(target, out var device) || device.UserId != p.UserId)
                    return Auth.Error(404, "device_not_found");
                if (device.Revoked) return Auth.Error(403, "target_revoked", "That device was removed from the account.");
                var listener = listeners.GetValueOrDefault(device.Id);
                return Results.Ok(new { deviceId = p.DeviceId, targetDeviceId = device.Id, deviceName = device.Name, platform = device.Platform,
                    online = listener is not null || device.LastSeenAtUtc >= DateTimeOffset.UtcNow.AddMinutes(-2),
                    listening = listener is not null, sshUsername = listener?.SshUsername });
            }
        });
    }
}
