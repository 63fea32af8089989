// Stand-in relay: the invite and device calls around joining a folder — resolving a link before
// it is spent, a folder's devices, the owner's open invites (list, revoke), member roles, and a
// device's clipboard sharing switch.
namespace RelayServer;

public static class InviteManagement
{
    public record RoleRequest(string? Role);
    public record RevokeRequest(string? Reason);
    public record ClipboardRequest(bool Enabled, bool RequireE2eReady);

    public static void MapInviteManagement(this WebApplication app, RelayState s)
    {
        // Revokes an open invite; only its creator (or the folder owner) may.
        app.MapPost("/api/invites/{id}/revoke", (string id, RevokeRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.Invites.TryGetValue(id, out var invite)) return Auth.Error(404, "invite_not_found");
                var owner = s.Folders.TryGetValue(invite.FolderId, out var folder) ? folder.OwnerUserId : null;
                if (!p.Bootstrap && invite.CreatedByUserId != p.UserId && owner != p.UserId) return Auth.Error(403, "owner_only");
                if (invite.ConsumedAtUtc is not null) return Auth.Error(409, "invite_consumed");
                s.Invites.Remove(id);
                // The membership the invite offered to the e-mailed account goes with it while still pending.
                if (folder is not null && s.Users.Values.FirstOrDefault(u => invite.Email is not null && string.Equals(u.Email, invite.Email, StringComparison.OrdinalIgnoreCase)) is { } invitee
                    && folder.Members.GetValueOrDefault(invitee.Id) is { Pending: true })
                    folder.Members.Remove(invitee.Id);
                Console.WriteLine($"[relay] invite {id} revoked ({r.Reason})");
                return Results.Ok(new { inviteId = id, revoked = true });
            }
        });

        // The folder's open (unspent, unexpired) invites.
        app.MapGet("/folders/{id}/invites", (string id, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out _, out var folder, out var fail)) return fail;
            lock (s.Gate)
            {
                var now = DateTimeOffset.UtcNow;
                var invites = s.Invites.Values
                    .Where(i => i.FolderId == folder.Id && i.ConsumedAtUtc is null && i.ExpiresAtUtc > now)
                    .Select(i => new { inviteId = i.InviteId, folderId = folder.Id, folderDisplayName = folder.Name, email = i.Email, scope = i.Scope, expiresAtUtc = i.ExpiresAtUtc.ToString("O") })
                    .ToList();
                return Results.Ok(new { invites });
            }
        });

        // The devices of the folder's members that sync it.
        app.MapGet("/folders/{id}/devices", (string id, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out _, out var folder, out var fail)) return fail;
            lock (s.Gate)
            {
                var devices = s.Devices.Values
                    .Where(d => folder.Members.ContainsKey(d.UserId) && s.Subscriptions.GetValueOrDefault((folder.Id, d.Id), true))
                    .Select(d => new { deviceId = d.Id, deviceName = d.Name, platform = d.Platform, lastSeenAtUtc = d.LastSeenAtUtc, isRevoked = d.Revoked, isServerAgent = d.IsAgent })
                    .ToList();
                return Results.Ok(new { devices });
            }
        });

        // The owner changes a member's role ("editor" or "viewer"; the launcher's shareable wire role "member" is the editor).
        app.MapPut("/folders/{id}/members/{userId}/role", (string id, string userId, RoleRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, true, out var p, out var folder, out var fail)) return fail;
            if (!p.Bootstrap && p.UserId != folder.OwnerUserId) return Auth.Error(403, "owner_only", "Only the folder owner changes roles.");
            var role = r.Role?.Trim().ToLowerInvariant() switch { "editor" or "member" or "sender" => "editor", "viewer" or "reader" or "downloader" => "viewer", _ => null };
            if (role is null) return Auth.Error(400, "invalid_role");
            lock (s.Gate)
            {
                if (userId == folder.OwnerUserId) return Auth.Error(409, "owner_role_fixed");
                if (!folder.Members.TryGetValue(userId, out var member)) return Auth.Error(404, "member_not_found");
                folder.Members[userId] = member with { Role = role };
                return Results.Ok(new { folderId = folder.Id, userId, role });
            }
        });

        // Turns clipboard sharing on or off for one of the account's devices; switching on can require
        // the device's encryption key to be published first. Answers the change's time in ms.
        app.MapPut("/devices/{id}/clipboard", (string id, ClipboardRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.Devices.TryGetValue(id, out var device) || device.UserId != p.UserId || device.Revoked)
                    return Auth.Error(404, "device_not_found");
                if (r.Enabled && r.RequireE2eReady && device.E2ePublicKey is null)
                    return Auth.Error(409, "clipboard_e2e_device_not_ready", "The device has not published its encryption key yet.");
                device.ClipboardEnabled = r.Enabled;
                return Results.Ok(new { deviceId = id, clipboardEnabled = r.Enabled, updatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            }
        });
    }
}
