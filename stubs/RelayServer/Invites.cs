// Stand-in for the remote relay server, which is not part of this product: folder invites.
// The owner creates an invite (optionally e-mailed: the link goes to the console), may attach the
// sealed folder key later; anyone may preview it by id, and whoever holds the link's secret joins
// the folder with one device (a pending membership the account then accepts).
using System.Security.Cryptography;
using System.Text;

namespace RelayServer;

public sealed class Invite
{
    public required string InviteId { get; init; }
    public required string SecretHash { get; init; }
    public required string FolderId { get; init; }
    public required string CreatedByUserId { get; init; }
    public required string Role { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    public string? Email { get; init; }
    /// <summary>"folder" (join the folder) or "account" (link a device to the inviter's account).</summary>
    public string Scope { get; init; } = "folder";
    public string? CreatedByDeviceName { get; init; }
    public string? Ciphertext { get; set; }
    public string? Nonce { get; set; }
    public DateTimeOffset? ConsumedAtUtc { get; set; }
    public string? ConsumedByUserId { get; set; }
}

public static class Invites
{
    public record CreateRequest(string? FolderId, string? CreatedByDeviceId, string? CreatedByDeviceName, int ExpiresInMinutes, string? Email,
        string? E2eFolderKeyCiphertext, string? E2eFolderKeyNonce, string? Scope, string? Role, bool? ServerAgentEnroll);
    public record EnvelopeRequest(string? Ciphertext, string? Nonce);
    public record ConsumeRequest(string? Secret, string? DeviceId, string? DeviceName, string? Platform, string? E2ePublicKey);

    static string Hash(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    /// <summary>The invite when the secret matches and it is still open (caller holds the lock).</summary>
    static IResult? Open(RelayState s, string id, string? secret, out Invite invite)
    {
        if (!s.Invites.TryGetValue(id, out invite!) || secret is null
            || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(invite.SecretHash), Encoding.ASCII.GetBytes(Hash(secret))))
            return Auth.Error(404, "invite_not_found", "This invite link is not valid.");
        if (invite.ExpiresAtUtc <= DateTimeOffset.UtcNow) return Auth.Error(410, "invite_expired", "This invite expired.");
        if (invite.ConsumedAtUtc is not null) return Auth.Error(409, "invite_consumed", "This invite was already used.");
        return s.Folders.ContainsKey(invite.FolderId) ? null : Auth.Error(410, "folder_gone", "The folder no longer exists.");
    }

    /// <summary>Each open folder invite e-mailed to the account's address is offered to it as a pending membership in
    /// the invite's role, which the account's contact list shows and it accepts or declines there; the link still
    /// joins as before (caller holds the lock).</summary>
    public static void OfferByEmail(RelayState s, User user)
    {
        foreach (var invite in s.Invites.Values.Where(i => i.Scope == "folder" && i.ConsumedAtUtc is null && i.ExpiresAtUtc > DateTimeOffset.UtcNow
                     && user.Email is not null && string.Equals(i.Email, user.Email, StringComparison.OrdinalIgnoreCase)))
            if (s.Folders.TryGetValue(invite.FolderId, out var folder) && !folder.Members.ContainsKey(user.Id))
                folder.Members[user.Id] = new Member(user.Id, invite.Role, invite.CreatedByUserId, DateTimeOffset.UtcNow) { Pending = true, SourceInvitationId = invite.InviteId };
    }

    /// <summary>The account answered the invites e-mailed to it for this folder (accepted or declined the membership
    /// they offered): they are spent, and leave the owner's open invites (caller holds the lock).</summary>
    public static void SpendEmailed(RelayState s, string folderId, string userId)
    {
        foreach (var invite in OpenEmailed(s, folderId, userId))
            (invite.ConsumedAtUtc, invite.ConsumedByUserId) = (DateTimeOffset.UtcNow, userId);
    }

    /// <summary>The owner withdrew the pending membership the invites e-mailed to the account offered: every one of
    /// them goes with it, so none offers it again (caller holds the lock).</summary>
    public static void WithdrawEmailed(RelayState s, string folderId, string userId)
    {
        foreach (var invite in OpenEmailed(s, folderId, userId))
            s.Invites.Remove(invite.InviteId);
    }

    static List<Invite> OpenEmailed(RelayState s, string folderId, string userId) =>
        s.Users.GetValueOrDefault(userId)?.Email is not { } email ? []
        : s.Invites.Values.Where(i => i.FolderId == folderId && i.ConsumedAtUtc is null
              && string.Equals(i.Email, email, StringComparison.OrdinalIgnoreCase)).ToList();

    public static void MapInvites(this WebApplication app, RelayState s)
    {
        // Role "sender" may change the folder; "downloader" (the default) only receives.
        app.MapPost("/api/invites/create-v3", (CreateRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, r.FolderId ?? "", true, out var p, out var folder, out var fail)) return fail;
            if (!p.Bootstrap && folder.OwnerUserId != p.UserId) return Auth.Error(403, "owner_only", "Only the folder owner invites.");
            var role = (r.Role ?? "downloader") switch { "sender" => "editor", "downloader" => "viewer", _ => null };
            if (role is null) return Auth.Error(400, "invalid_role");
            var secret = RelayState.NewSecret();
            lock (s.Gate)
            {
                var invite = new Invite
                {
                    InviteId = RelayState.NewId(), SecretHash = Hash(secret), FolderId = folder.Id, CreatedByUserId = p.UserId ?? folder.OwnerUserId,
                    Role = role, ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(Math.Clamp(r.ExpiresInMinutes, 5, 60 * 24 * 30)),
                    Email = r.Email, Scope = r.Scope ?? "folder", CreatedByDeviceName = r.CreatedByDeviceName, Ciphertext = r.E2eFolderKeyCiphertext, Nonce = r.E2eFolderKeyNonce,
                };
                s.Invites[invite.InviteId] = invite;
                if (s.Users.Values.FirstOrDefault(u => string.Equals(u.Email, r.Email, StringComparison.OrdinalIgnoreCase)) is { } invitee)
                {
                    OfferByEmail(s, invitee);
                    Contacts.Restore(s, invite.CreatedByUserId, invitee.Id);
                }
                var joinUrl = $"vellator://invite?id={invite.InviteId}#secret={secret}";
                if (r.Email is not null) Console.WriteLine($"[relay] invite e-mail to {r.Email} for folder {folder.Name}: {joinUrl}");
                return Results.Ok(new { inviteId = invite.InviteId, expiresAtUtc = invite.ExpiresAtUtc, joinUrl, emailSent = r.Email is not null,
                    shortCode = invite.InviteId[..8].ToUpperInvariant(), emailPending = false });
            }
        });

        app.MapPost("/api/invites/{id}/envelope", (string id, EnvelopeRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            if (string.IsNullOrWhiteSpace(r.Ciphertext) || string.IsNullOrWhiteSpace(r.Nonce)) return Auth.Error(400, "envelope_required");
            lock (s.Gate)
            {
                if (!s.Invites.TryGetValue(id, out var invite) || invite.CreatedByUserId != p.UserId) return Auth.Error(404, "invite_not_found");
                if (invite.ConsumedAtUtc is not null) return Auth.Error(409, "invite_consumed");
                invite.Ciphertext = r.Ciphertext;
                invite.Nonce = r.Nonce;
                return Results.Ok(new { inviteId = id, envelope = true });
            }
        });

        app.MapGet("/api/invites/{id}", (string id, string? secret) =>
        {
            lock (s.Gate)
            {
                if (Open(s, id, secret, out var invite) is { } refused) return refused;
                var folder = s.Folders[invite.FolderId];
                var inviter = s.EnsureUser(invite.CreatedByUserId);
                return Results.Ok(new { status = "ok", inviteId = id, folderId = folder.Id, folderName = folder.Name, role = invite.Role, expiresAtUtc = invite.ExpiresAtUtc,
                    invitedBy = inviter.Name.Length > 0 ? inviter.Name : inviter.Email, e2eEnabled = folder.E2eEnabled,
                    scope = invite.Scope, createdByDeviceName = invite.CreatedByDeviceName });
            }
        });

        // What an invite opens, read by id before the secret is spent; a used or expired invite answers its refusal.
        app.MapGet("/api/invites/{id}/preview", (string id) =>
        {
            lock (s.Gate)
            {
                if (!s.Invites.TryGetValue(id, out var invite)) return Auth.Error(404, "invite_not_found", "This invite link is not valid.");
                if (invite.ExpiresAtUtc <= DateTimeOffset.UtcNow) return Auth.Error(410, "invite_expired", "This invite expired.");
                if (invite.ConsumedAtUtc is not null) return Auth.Error(409, "invite_consumed", "This invite was already used.");
                if (!s.Folders.TryGetValue(invite.FolderId, out var folder)) return Auth.Error(410, "folder_gone", "The folder no longer exists.");
                return Results.Ok(new { inviteId = id, scope = invite.Scope, folderDisplayName = folder.Name, createdByDeviceName = invite.CreatedByDeviceName });
            }
        });

        // Joins the folder (the membership stays pending until the account accepts it): the signed-in account when a Bearer is sent, else a new guest account; the
        // joining device gets its own session either way.
        app.MapPost("/api/invites/{id}/consume", (string id, ConsumeRequest r, HttpContext ctx) =>
        {
            string? userId = null;
            if (ctx.Request.Headers.Authorization.Count > 0)
            {
                if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
                userId = p.UserId;
            }
            lock (s.Gate)
            {
                if (Open(s, id, r.Secret, out var invite) is { } refused) return refused;
                if (invite.Scope == "account")
                {
                    // An account link waits for a device of the inviting account to approve it.
                    var joiningDeviceId = string.IsNullOrWhiteSpace(r.DeviceId) ? RelayState.NewId() : r.DeviceId.Trim();
                    var (joinRequestId, pollToken) = JoinRequests.Open(s, invite, joiningDeviceId, r.DeviceName, r.Platform, r.E2ePublicKey);
                    invite.ConsumedAtUtc = DateTimeOffset.UtcNow;
                    return Results.Ok(new { status = "pending_approval", inviteId = id, folderId = invite.FolderId, consumedAtUtc = invite.ConsumedAtUtc, joinRequestId, pollToken });
                }
                var folder = s.Folders[invite.FolderId];
                var user = s.EnsureUser(userId ?? RelayState.NewUserId());
                var already = folder.Members.ContainsKey(user.Id);
                if (!already) folder.Members[user.Id] = new Member(user.Id, invite.Role, invite.CreatedByUserId, DateTimeOffset.UtcNow) { Pending = true };
                var device = s.UpsertDevice(string.IsNullOrWhiteSpace(r.DeviceId) ? RelayState.NewId() : r.DeviceId.Trim(), user.Id, r.DeviceName, r.Platform, isAgent: false);
                if (!string.IsNullOrWhiteSpace(r.E2ePublicKey)) device.E2ePublicKey = r.E2ePublicKey;
                s.Subscriptions[(folder.Id, device.Id)] = true; // the joining device syncs the folder
                invite.ConsumedAtUtc = DateTimeOffset.UtcNow;
                invite.ConsumedByUserId = user.Id;
                var t = s.IssueTokens(user.Id, device.Id);
                return Results.Ok(new
                {
                    status = "joined", inviteId = id, folderId = folder.Id, consumedAtUtc = invite.ConsumedAtUtc,
                    device = new
                    {
                        deviceId = device.Id, userId = user.Id, deviceName = device.Name, platform = device.Platform,
                        registeredAtUtc = device.RegisteredAtUtc, lastSeenAtUtc = device.LastSeenAtUtc, revoked = device.Revoked,
                        accessToken = t.Access, accessTokenExpiresAtUtc = t.AccessExp, refreshToken = t.Refresh, refreshTokenExpiresAtUtc = t.RefreshExp,
                    },
                    e2eFolderKeyCiphertext = invite.Ciphertext, e2eFolderKeyNonce = invite.Nonce,
                    membershipStatus = folder.Members[user.Id].Pending ? "pending" : "already_active",
                });
            }
        });
    }
}
