// Stand-in relay: a device that opens an account link ("account" invite) does not join at once;
// it waits while a device of the inviting account approves or denies it, polling with its token.
using System.Security.Cryptography;
using System.Text;

namespace RelayServer;

public sealed class JoinRequest
{
    public required string Id { get; init; }
    public required string PollTokenHash { get; init; }
    public required string InviteId { get; init; }
    public required string FolderId { get; init; }
    public required string OwnerUserId { get; init; }
    public required string DeviceId { get; init; }
    public string DeviceName { get; init; } = "";
    public string Platform { get; init; } = "";
    public string? E2ePublicKey { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>pending, approved, denied or cancelled.</summary>
    public string Status { get; set; } = "pending";
    public object? ApprovedDevice { get; set; }
    /// <summary>Made from the requesting device's own session (a key request of a device already on the account).</summary>
    public bool BearerBound { get; init; }
}

public static class JoinRequests
{
    public record CancelRequest(string? PollToken, string? DeviceId);
    public record AbandonRequest(string? PollToken, string? DeviceId, string? OwnerUserId);

    public record WithdrawBody(string? DeviceId, string? E2ePublicKey);
    public record KeyRequestBody(string? FolderId, string? DeviceId, string? DeviceName, string? Platform, string? E2ePublicKey);

    static readonly Dictionary<string, (string UserId, DateTimeOffset ExpiresAtUtc)> Nonces = new(StringComparer.Ordinal);

    static string Hash(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    /// <summary>Opens a request for an account-link consume (caller holds the state lock); returns its id and poll token.</summary>
    public static (string Id, string PollToken) Open(RelayState s, Invite invite, string deviceId, string? deviceName, string? platform, string? e2ePublicKey)
    {
        var pollToken = RelayState.NewSecret();
        var request = new JoinRequest
        {
            Id = RelayState.NewId(), PollTokenHash = Hash(pollToken), InviteId = invite.InviteId, FolderId = invite.FolderId,
            OwnerUserId = invite.CreatedByUserId, DeviceId = deviceId, DeviceName = deviceName ?? "", Platform = platform ?? "",
            E2ePublicKey = e2ePublicKey,
        };
        s.JoinRequestsById[request.Id] = request;
        return (request.Id, pollToken);
    }

    static bool PollTokenMatches(JoinRequest request, string? pollToken) =>
        pollToken is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(request.PollTokenHash), Encoding.ASCII.GetBytes(Hash(pollToken)));

    public static void MapJoinRequests(this WebApplication app, RelayState s)
    {
        // The inviting account's requests still waiting for a decision.
        app.MapGet("/api/join-requests", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var requests = s.JoinRequestsById.Values
                    .Where(r => r.OwnerUserId == p.UserId && r.Status == "pending")
                    .OrderBy(r => r.CreatedAtUtc)
                    .Select(r => new
                    {
                        joinRequestId = r.Id, joiningDeviceId = r.DeviceId, joiningDeviceName = r.DeviceName, joiningPlatform = r.Platform,
                        createdAtUtc = r.CreatedAtUtc, joiningE2ePublicKey = r.E2ePublicKey, bearerBound = r.BearerBound, inviteId = r.InviteId, isServerAgent = false,
                    })
                    .ToList();
                return Results.Ok(new { requests });
            }
        });

        // The joining device asks how its request stands; an approved one carries its session.
        app.MapGet("/api/join-requests/{id}", (string id, string? pollToken) =>
        {
            lock (s.Gate)
            {
                if (!s.JoinRequestsById.TryGetValue(id, out var request) || !PollTokenMatches(request, pollToken))
                    return Auth.Error(404, "join_request_not_found");
                var email = s.Users.TryGetValue(request.OwnerUserId, out var owner) ? owner.Email : null;
                return Results.Ok(new { status = request.Status, joinRequestId = request.Id, device = request.ApprovedDevice, folderId = request.FolderId, accountEmail = email });
            }
        });

        // A device of the inviting account lets the new device in: it becomes one of the account's devices.
        app.MapPost("/api/join-requests/{id}/approve", (string id, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.JoinRequestsById.TryGetValue(id, out var request) || request.OwnerUserId != p.UserId) return Auth.Error(404, "join_request_not_found");
                if (request.Status == "approved") return Results.Ok(new { joinRequestId = id, status = "approved" });
                if (request.Status != "pending") return Auth.Error(409, "join_request_" + request.Status);
                if (request.BearerBound)
                {
                    // A key request's device is already on the account; approval hands it keys, not a session.
                    request.Status = "approved";
                    return Results.Ok(new { joinRequestId = id, status = "approved" });
                }
                var device = s.UpsertDevice(request.DeviceId, request.OwnerUserId, request.DeviceName, request.Platform, isAgent: false);
                if (!string.IsNullOrWhiteSpace(request.E2ePublicKey)) device.E2ePublicKey = request.E2ePublicKey;
                var t = s.IssueTokens(request.OwnerUserId, device.Id);
                request.ApprovedDevice = new
                {
                    deviceId = device.Id, userId = request.OwnerUserId, deviceName = device.Name, platform = device.Platform,
                    registeredAtUtc = device.RegisteredAtUtc, lastSeenAtUtc = device.LastSeenAtUtc, revoked = false,
                    accessToken = t.Access, accessTokenExpiresAtUtc = t.AccessExp, refreshToken = t.Refresh, refreshTokenExpiresAtUtc = t.RefreshExp,
                };
                request.Status = "approved";
                return Results.Ok(new { joinRequestId = id, status = "approved" });
            }
        });

        app.MapPost("/api/join-requests/{id}/deny", (string id, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.JoinRequestsById.TryGetValue(id, out var request) || request.OwnerUserId != p.UserId) return Auth.Error(404, "join_request_not_found");
                if (request.Status != "pending") return Auth.Error(409, "join_request_" + request.Status);
                request.Status = "denied";
                return Results.Ok(new { joinRequestId = id, status = "denied" });
            }
        });

        // The joining device gives up a device the approval registered but it never adopted: the
        // device and its sessions go, and the request ends cancelled.
        app.MapPost("/api/join-requests/{id}/abandon-device", (string id, AbandonRequest r) =>
        {
            lock (s.Gate)
            {
                if (!s.JoinRequestsById.TryGetValue(id, out var request) || !PollTokenMatches(request, r.PollToken)
                    || r.DeviceId != request.DeviceId || r.OwnerUserId != request.OwnerUserId)
                    return Auth.Error(404, "join_request_not_found");
                if (request.Status != "approved") return Auth.Error(409, "join_request_" + request.Status);
                if (s.Devices.TryGetValue(request.DeviceId, out var device) && device.UserId == request.OwnerUserId)
                    s.Devices.Remove(request.DeviceId);
                foreach (var token in s.AccessTokens.Where(t => t.Value.DeviceId == request.DeviceId).Select(t => t.Key).ToList()) s.AccessTokens.Remove(token);
                foreach (var token in s.RefreshTokens.Where(t => t.Value.DeviceId == request.DeviceId).Select(t => t.Key).ToList()) s.RefreshTokens.Remove(token);
                request.ApprovedDevice = null;
                request.Status = "cancelled";
                return Results.Ok(new { joinRequestId = id, status = request.Status });
            }
        });

        // The joining device withdraws its request; one already approved stays approved (the answer says so).
        app.MapPost("/api/join-requests/{id}/cancel", (string id, CancelRequest r) =>
        {
            lock (s.Gate)
            {
                if (!s.JoinRequestsById.TryGetValue(id, out var request) || !PollTokenMatches(request, r.PollToken)
                    || (r.DeviceId is not null && r.DeviceId != request.DeviceId))
                    return Auth.Error(404, "join_request_not_found");
                if (request.Status == "pending") request.Status = "cancelled";
                return Results.Ok(new { joinRequestId = id, status = request.Status });
            }
        });

        // A device of the account asks its other devices for the account's keys, from its own
        // session; an open request of the same device and key is reused.
        app.MapPost("/api/join-requests/key-request", (KeyRequestBody body, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            if (string.IsNullOrWhiteSpace(body.DeviceId) || string.IsNullOrWhiteSpace(body.E2ePublicKey))
                return Auth.Error(400, "invalid_request");
            lock (s.Gate)
            {
                var open = s.JoinRequestsById.Values.FirstOrDefault(r => r.OwnerUserId == p.UserId && r.BearerBound && r.Status == "pending"
                    && r.DeviceId == body.DeviceId && r.E2ePublicKey == body.E2ePublicKey);
                if (open is not null) return Results.Ok(new { joinRequestId = open.Id, reused = true });
                var request = new JoinRequest
                {
                    Id = RelayState.NewId(), PollTokenHash = Hash(RelayState.NewSecret()), InviteId = "", FolderId = body.FolderId ?? "",
                    OwnerUserId = p.UserId!, DeviceId = body.DeviceId, DeviceName = body.DeviceName ?? "", Platform = body.Platform ?? "",
                    E2ePublicKey = body.E2ePublicKey, BearerBound = true,
                };
                s.JoinRequestsById[request.Id] = request;
                return Results.Ok(new { joinRequestId = request.Id, reused = false });
            }
        });

        // A one-time nonce (two minutes) a following own-request read may present.
        app.MapPost("/api/join-requests/nonce", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            var nonce = RelayState.NewSecret();
            lock (s.Gate)
            {
                foreach (var expired in Nonces.Where(n => n.Value.ExpiresAtUtc < DateTimeOffset.UtcNow).Select(n => n.Key).ToList()) Nonces.Remove(expired);
                Nonces[nonce] = (p.UserId!, DateTimeOffset.UtcNow.AddMinutes(2));
            }
            return Results.Ok(new { nonce });
        });

        // The requesting device reads its own key request's status with its session (and, if it
        // presents one, a nonce that must be fresh and its own).
        app.MapGet("/api/join-requests/{id}/own", (string id, string? nonce, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (nonce is not null && (!Nonces.Remove(nonce, out var issued) || issued.UserId != p.UserId || issued.ExpiresAtUtc < DateTimeOffset.UtcNow))
                    return Auth.Error(409, "nonce_invalid");
                if (!s.JoinRequestsById.TryGetValue(id, out var request) || request.OwnerUserId != p.UserId || !request.BearerBound)
                    return Auth.Error(404, "join_request_not_found");
                return Results.Ok(new { joinRequestId = id, status = request.Status, deviceId = request.DeviceId, e2ePublicKey = request.E2ePublicKey });
            }
        });

        // The requesting device withdraws its own key request (only its own device's).
        app.MapPost("/api/join-requests/{id}/withdraw", (string id, WithdrawBody body, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.JoinRequestsById.TryGetValue(id, out var request) || request.OwnerUserId != p.UserId || !request.BearerBound
                    || !(request.DeviceId == body.DeviceId || (body.E2ePublicKey is not null && request.E2ePublicKey == body.E2ePublicKey)))
                    return Auth.Error(404, "join_request_not_found");
                if (request.Status == "pending") request.Status = "cancelled";
                return Results.Ok(new { joinRequestId = id, status = request.Status });
            }
        });
    }
}
