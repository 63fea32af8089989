// Stand-in for the relay's managed Remote Desktop: targets publish their capability and key and
// long-poll for session offers; an initiator reads a target's info and opens a session socket whose
// first message is the offer; the relay pairs it with the target's accept socket and carries the
// (end-to-end sealed) frames both ways.
using System.Net.WebSockets;
using System.Text.Json;

namespace RelayServer;

public static class RemoteDesktopRoutes
{
    sealed class Target
    {
        public JsonElement Capability;
        public string? PublicKey;
        public DateTimeOffset SeenAtUtc;
    }

    sealed class Session
    {
        public required string SessionId { get; init; }
        public required string TargetDeviceId { get; init; }
        public required string Offer { get; init; }
        public bool Offered { get; set; }
        public TaskCompletionSource<WebSocket> Accepted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    // A target that has not published or polled for this long reads as offline.
    static readonly TimeSpan TargetFreshness = TimeSpan.FromSeconds(60);

    public record CapabilityRequest(JsonElement Capability, string? PublicKey);

    public static void MapRemoteDesktop(this WebApplication app, RelayState s)
    {
        var targets = new Dictionary<string, Target>(StringComparer.Ordinal);
        var sessions = new Dictionary<string, Session>(StringComparer.Ordinal);

        app.MapPut("/remote/desktop/capability", (CapabilityRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            if (p.DeviceId is null) return Auth.Error(400, "device_required");
            lock (s.Gate)
                targets[p.DeviceId] = new Target { Capability = r.Capability.Clone(), PublicKey = r.PublicKey, SeenAtUtc = DateTimeOffset.UtcNow };
            return Results.NoContent();
        });

        app.MapGet("/remote/desktop/targets/{id}", (string id, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.Devices.TryGetValue(id, out var device) || device.UserId != p.UserId)
                    return Auth.Error(404, "device_not_found");
                if (device.Revoked) return Auth.Error(403, "target_revoked");
                targets.TryGetValue(id, out var target);
                object? capability = target is null ? null
                    : DateTimeOffset.UtcNow - target.SeenAtUtc <= TargetFreshness ? target.Capability
                    : new { state = "disabled", reasonCode = "target_offline", protocolVersion = 1, viewerGatewayVersion = 1, managedAuthorization = true, backendProfileId = "standard_vnc.loopback" };
                string? initiatorKey = p.DeviceId is { } own
                    ? (targets.TryGetValue(own, out var self) ? self.PublicKey : null) ?? (s.Devices.TryGetValue(own, out var d) ? d.E2ePublicKey : null)
                    : null;
                return Results.Ok(new { capability, targetPublicKey = target?.PublicKey ?? device.E2ePublicKey, initiatorPublicKey = initiatorKey });
            }
        });

        app.MapGet("/remote/desktop/offers/next", async (int? waitSeconds, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(waitSeconds ?? 25, 0, 60));
            while (true)
            {
                var next = s.NextChange();
                lock (s.Gate)
                {
                    if (p.DeviceId is not null && targets.TryGetValue(p.DeviceId, out var self)) self.SeenAtUtc = DateTimeOffset.UtcNow;
                    if (sessions.Values.FirstOrDefault(x => x.TargetDeviceId == p.DeviceId && !x.Offered) is { } session)
                    {
                        session.Offered = true;
                        return Results.Ok(new { sessionId = session.SessionId, offer = JsonDocument.Parse(session.Offer).RootElement });
                    }
                }
                var left = deadline - DateTimeOffset.UtcNow;
                if (left <= TimeSpan.Zero) return Results.NoContent();
                try { await next.WaitAsync(left, ctx.RequestAborted); }
                catch (TimeoutException) { }
                catch (OperationCanceledException) { return Results.Empty; }
            }
        });

        // The initiator's socket: the first text message is the offer, then frames until either side closes.
        app.Map("/remote/desktop/sessions", async (string? target, HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Auth.Error(400, "websocket_required");
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
                if (target is null || !s.Devices.TryGetValue(target, out var device) || device.UserId != p.UserId || device.Revoked)
                    return Auth.Error(404, "device_not_found");
            using var initiator = await ctx.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[64 * 1024];
            var first = await initiator.ReceiveAsync(buffer, ctx.RequestAborted);
            if (first.MessageType != WebSocketMessageType.Text || !first.EndOfMessage)
            {
                await initiator.CloseAsync(WebSocketCloseStatus.ProtocolError, "offer_malformed", CancellationToken.None);
                return Results.Empty;
            }
            var session = new Session
            {
                SessionId = RelayState.NewId(), TargetDeviceId = target!,
                Offer = System.Text.Encoding.UTF8.GetString(buffer, 0, first.Count),
            };
            lock (s.Gate)
            {
                sessions[session.SessionId] = session;
                s.SignalChange();
            }
            try
            {
                var targetSocket = await session.Accepted.Task.WaitAsync(TimeSpan.FromSeconds(30), ctx.RequestAborted);
                await Task.WhenAll(Pump(initiator, targetSocket, ctx.RequestAborted), Pump(targetSocket, initiator, ctx.RequestAborted));
            }
            catch (TimeoutException)
            {
                await initiator.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "target_offline", CancellationToken.None);
            }
            catch (OperationCanceledException) { }
            finally
            {
                lock (s.Gate) sessions.Remove(session.SessionId);
                session.Done.TrySetResult();
            }
            return Results.Empty;
        });

        app.Map("/remote/desktop/sessions/{id}/accept", async (string id, HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Auth.Error(400, "websocket_required");
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            Session? session;
            lock (s.Gate) sessions.TryGetValue(id, out session);
            if (session is null || session.TargetDeviceId != p.DeviceId || session.Accepted.Task.IsCompleted)
                return Auth.Error(404, "session_not_found");
            using var targetSocket = await ctx.WebSockets.AcceptWebSocketAsync();
            session.Accepted.TrySetResult(targetSocket);
            await session.Done.Task;
            return Results.Empty;
        });
    }

    /// <summary>Carries messages one way until either side closes; the close reason is passed on.</summary>
    static async Task Pump(WebSocket from, WebSocket to, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        string reason = "disconnected";
        try
        {
            while (true)
            {
                var received = await from.ReceiveAsync(buffer, token);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    reason = from.CloseStatusDescription ?? reason;
                    break;
                }
                await to.SendAsync(buffer.AsMemory(0, received.Count), received.MessageType, received.EndOfMessage, token);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        if (to.State is WebSocketState.Open or WebSocketState.CloseReceived)
            try { await to.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None); }
            catch (WebSocketException) { }
    }
}
