// Stand-in for the remote relay server, which is not part of this product: folders, their
// members (pending until accepted), device subscriptions and scope, deletion impact, reset,
// the E2E policy and the file-event log.
namespace RelayServer;

public static class Folders
{
    /// <summary>Finds the folder a call is about (route id, else <c>X-Folder-Id</c>, else
    /// <c>?folderId=</c>) and checks the caller belongs to it; writers must not be viewers.</summary>
    public static bool TryFolder(this RelayState s, HttpContext ctx, string? folderId, bool write,
        out Principal principal, out Folder folder, out IResult failure)
    {
        folder = null!;
        if (!s.TryAuth(ctx, out principal, out failure)) return false;
        folderId ??= ctx.Request.Headers["X-Folder-Id"].FirstOrDefault() ?? ctx.Request.Query["folderId"].FirstOrDefault();
        lock (s.Gate)
        {
            if (string.IsNullOrWhiteSpace(folderId) || !s.Folders.TryGetValue(folderId, out var found))
            {
                failure = Auth.Error(404, "folder_not_found", "No such folder on this relay.");
                return false;
            }
            folder = found;
            if (principal.Bootstrap) return true;
            if (!found.Members.TryGetValue(principal.UserId!, out var member))
            {
                failure = Auth.Error(403, "not_a_member", "This account is not a member of the folder.");
                return false;
            }
            if (write && member.Role == "viewer")
            {
                // The agent reads a role refusal as write_access_denied with the member's role.
                failure = Results.Json(new { code = "read_only_member", reasonCode = "write_access_denied", error = "Viewers cannot change this folder.", role = member.Role }, statusCode: 403);
                return false;
            }
            return true;
        }
    }

    public record CreateFolderRequest(string? Id, string? FolderId, string? OwnerUserId, string? Name, string? DisplayName, string? SourceDeviceId);
    public record RenameRequest(string? Name);
    public record E2eRequest(bool Enabled);
    public record FileEventRequest(string? Path, string? Type, DateTimeOffset? OccurredAt);
    public record EnabledRequest(bool Enabled);
    public record ApplyProfileRequest(string? SourceDeviceId);
    public record ScopeRequest(string? Scope);

    /// <summary>The folders a device syncs (caller holds the lock).</summary>
    static List<Folder> EnabledFolders(RelayState s, Device device) =>
        s.Folders.Values.Where(f => s.Syncs(f, device)).OrderBy(f => f.Name).ToList();

    /// <summary>Upload sessions still running into the folder (caller holds the lock).</summary>
    static List<UploadSession> OpenUploads(RelayState s, Folder f) =>
        s.UploadSessions.Values.Where(u => u.FolderId == f.Id && u.State == "open").ToList();

    /// <summary>What deleting the folder for everyone would affect, stamped with a revision that changes
    /// whenever any count does; <c>refusalCode</c> says why this caller may not delete it (caller holds the lock).</summary>
    static Dictionary<string, object?> Impact(RelayState s, Folder f, Principal p)
    {
        var external = f.Members.Keys.Where(id => id != f.OwnerUserId).ToList();
        var transfers = OpenUploads(s, f).Count;
        var impact = new Dictionary<string, object?>
        {
            ["folderId"] = f.Id, ["displayName"] = f.Name, ["activeExternalAccountCount"] = external.Count,
            ["externalPeople"] = external.Select(id => s.EnsureUser(id)).Select(u => u.Name.Length > 0 ? u.Name : u.Email ?? u.Id).ToList(),
            ["externalDeviceCount"] = s.Devices.Values.Count(d => !d.Revoked && external.Contains(d.UserId)),
            ["ownerDeviceCount"] = s.Devices.Values.Count(d => !d.Revoked && d.UserId == f.OwnerUserId),
            ["pendingInvitationCount"] = s.Invites.Values.Count(i => i.FolderId == f.Id && i.ConsumedAtUtc is null && i.ExpiresAtUtc > DateTimeOffset.UtcNow),
            ["liveShareLinkCount"] = 0, ["activeTransferCount"] = transfers, ["willCancelTransfers"] = transfers > 0,
            ["canRemoveEmptyStray"] = IsEmptyStray(f),
            ["refusalCode"] = p.Bootstrap || f.OwnerUserId == p.UserId ? null : "owner_only",
        };
        impact["impactRevision"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(impact)))[..16].ToLowerInvariant();
        return impact;
    }

    /// <summary>Nobody but the owner uses it and it holds no live files.</summary>
    static bool IsEmptyStray(Folder f) => f.Members.Keys.All(m => m == f.OwnerUserId) && f.Files.Values.All(x => x.IsDeleted);

    static object Item(Folder f, string? userId) => new
    {
        folderId = f.Id, userId = f.OwnerUserId, displayName = f.Name, createdAtUtc = f.CreatedAtUtc,
        role = userId is not null && f.Members.TryGetValue(userId, out var m) ? m.Role : null, e2eEnabled = f.E2eEnabled,
    };

    /// <summary>Every live device of every member has published an E2E public key.</summary>
    static bool AllDevicesSupportE2e(RelayState s, Folder f) =>
        s.Devices.Values.Where(d => !d.Revoked && f.Members.ContainsKey(d.UserId)).All(d => d.E2ePublicKey is not null);

    // A registered device key (base64) as hex; null for none or a key in another form.
    static string? KeyHex(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var bytes = new byte[key.Length];
        return Convert.TryFromBase64String(key, bytes, out var length) ? Convert.ToHexString(bytes, 0, length) : null;
    }

    public static void MapFolders(this WebApplication app, RelayState s)
    {
        // Bootstrap (X-Api-Token, ownerUserId in the body) and account callers (owner = caller).
        IResult Create(CreateFolderRequest r, HttpContext ctx)
        {
            if (!s.TryUser(ctx, r.OwnerUserId, out var p, out var fail)) return fail;
            var id = (r.Id ?? r.FolderId)?.Trim();
            var name = (r.Name ?? r.DisplayName)?.Trim();
            lock (s.Gate)
            {
                s.EnsureUser(p.UserId!);
                if (string.IsNullOrEmpty(id)) id = "f_" + RelayState.NewId()[..12];
                if (s.Folders.TryGetValue(id, out var existing))
                    return existing.OwnerUserId == p.UserId ? Results.Ok(Item(existing, p.UserId)) : Auth.Error(409, "folder_exists", "The folder id is taken.");
                var created = s.CreateFolder(id, p.UserId!, string.IsNullOrEmpty(name) ? id : name);
                // The device that creates the folder syncs it.
                if (p.DeviceId is not null) s.Subscriptions[(created.Id, p.DeviceId)] = true;
                return Results.Ok(Item(created, p.UserId));
            }
        }
        app.MapPost("/folders/create", Create);
        app.MapPost("/folders", Create);

        // The caller's folders; a bootstrap caller names the account with ?userId=, or lists every folder.
        app.MapGet("/folders", (string? userId, HttpContext ctx) =>
        {
            if (!s.TryAuth(ctx, out var p, out var fail)) return fail;
            var who = p.Bootstrap ? userId : p.UserId;
            lock (s.Gate)
                return Results.Ok(s.Folders.Values.Where(f => who is null || f.Members.ContainsKey(who)).OrderBy(f => f.CreatedAtUtc).Select(f => Item(f, who)).ToList());
        });

        app.MapPatch("/folders/{id}", (string id, RenameRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, true, out var p, out var folder, out var fail)) return fail;
            var name = r.Name?.Trim() ?? "";
            if (name.Length is 0 or > 100) return Auth.Error(400, "invalid_name", "A folder name has 1 to 100 characters.");
            if (!p.Bootstrap && folder.OwnerUserId != p.UserId) return Auth.Error(403, "owner_only", "Only the owner renames the folder.");
            lock (s.Gate) folder.Name = name;
            return Results.Ok(new { folderId = folder.Id, displayName = name });
        });

        // Any member reads the impact; only the owner's answer comes without a refusal code.
        app.MapGet("/folders/{id}/deletion-impact", (string id, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out var p, out var folder, out var fail)) return fail;
            lock (s.Gate) return Results.Ok(Impact(s, folder, p));
        });

        // The owner deletes the folder for everyone; ?emptyStrayOnly=true only removes one nobody else uses and that holds no files.
        // ?impactRevision= must still match the impact the owner confirmed; running uploads are only cut with ?cancelTransfers=true.
        app.MapDelete("/folders/{id}", (string id, bool? emptyStrayOnly, string? impactRevision, bool? cancelTransfers, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, true, out var p, out var folder, out var fail)) return fail;
            if (!p.Bootstrap && folder.OwnerUserId != p.UserId) return Auth.Error(403, "owner_only", "Only the owner deletes the folder.");
            lock (s.Gate)
            {
                if (emptyStrayOnly == true && !IsEmptyStray(folder))
                    return Auth.Error(409, "folder_not_empty", "The folder is shared or holds files.");
                if (impactRevision is not null && !string.Equals(impactRevision, (string?)Impact(s, folder, p)["impactRevision"], StringComparison.Ordinal))
                    return Auth.Error(409, "impact_changed", "What the deletion affects changed; review it again.");
                var uploads = OpenUploads(s, folder);
                if (uploads.Count > 0 && emptyStrayOnly != true && cancelTransfers != true)
                    return Auth.Error(409, "active_transfers", "Transfers into the folder are still running.");
                foreach (var upload in uploads) upload.State = "aborted";
                s.Folders.Remove(folder.Id);
                foreach (var key in s.Subscriptions.Keys.Where(k => k.FolderId == folder.Id).ToList()) s.Subscriptions.Remove(key);
                s.SignalChange();
                return Results.Ok(new { folderId = folder.Id, deleted = true, cancelledTransferCount = uploads.Count });
            }
        });

        // The owner wipes the folder's sync state on the relay for everyone (file heads, change feed, cursors,
        // acks, running uploads); devices keep their files and publish them again.
        app.MapPost("/folders/{id}/reset", (string id, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, true, out var p, out var folder, out var fail)) return fail;
            if (!p.Bootstrap && folder.OwnerUserId != p.UserId) return Auth.Error(403, "owner_only", "Only the owner resets the folder.");
            lock (s.Gate)
            {
                foreach (var fileId in folder.Files.Keys) foreach (var ack in s.Acks.Keys.Where(k => k.FileId == fileId).ToList()) s.Acks.Remove(ack);
                foreach (var cursor in s.Cursors.Keys.Where(k => k.FolderId == folder.Id).ToList()) s.Cursors.Remove(cursor);
                foreach (var upload in OpenUploads(s, folder)) upload.State = "aborted";
                var removed = folder.Files.Count;
                folder.Files.Clear();
                folder.RenameHints.Clear();
                folder.ResetAtCursor = s.Changes.Count;
                s.SignalChange();
                return Results.Ok(new { folderId = folder.Id, reset = true, removedFileCount = removed, resetAtCursor = folder.ResetAtCursor });
            }
        });

        // "all": every device of the caller's account syncs the folder; "selected": only the devices switched on
        // (the devices that synced under "all" stay on until switched off).
        app.MapPut("/folders/{id}/scope", (string id, ScopeRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out var p, out var folder, out var fail)) return fail;
            if (r.Scope is not ("all" or "selected")) return Auth.Error(400, "invalid_scope", "The scope is \"all\" or \"selected\".");
            if (p.UserId is null) return Auth.Error(400, "account_required");
            lock (s.Gate)
            {
                var member = folder.Members[p.UserId];
                var devices = s.Devices.Values.Where(d => d.UserId == p.UserId && !d.Revoked).ToList();
                if (member.Scope == "all" && r.Scope == "selected")
                    foreach (var d in devices) s.Subscriptions[(folder.Id, d.Id)] = true;
                if (member.Scope != r.Scope)
                    foreach (var d in devices) d.FoldersChangedAtUtc = DateTimeOffset.UtcNow;
                member.Scope = r.Scope;
                return Results.Ok(new { folderId = folder.Id, scope = member.Scope });
            }
        });

        // Which of the caller's devices sync which folders: every device of the account, each switched on or off.
        app.MapGet("/me/folder-subscriptions", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
                return Results.Ok(new
                {
                    subscriptions = s.Folders.Values.Where(f => f.Members.ContainsKey(p.UserId!))
                        .SelectMany(f => s.Devices.Values.Where(d => d.UserId == p.UserId && !d.Revoked)
                            .Select(d => new
                            {
                                folderId = f.Id, deviceId = d.Id, deviceName = d.Name, enabled = s.Syncs(f, d),
                                platform = d.Platform, lastSeenAtUtc = d.LastSeenAtUtc, online = d.LastSeenAtUtc >= DateTimeOffset.UtcNow.AddMinutes(-2),
                                publicKeyHex = KeyHex(d.E2ePublicKey),
                            }))
                        .ToList(),
                });
        });

        app.MapPut("/folders/{id}/devices/{deviceId}/enabled", (string id, string deviceId, EnabledRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out var p, out var folder, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.Devices.TryGetValue(deviceId, out var device) || device.Revoked || (!p.Bootstrap && device.UserId != p.UserId))
                    return Auth.Error(404, "device_not_found");
                s.Subscriptions[(folder.Id, deviceId)] = r.Enabled;
                device.FoldersChangedAtUtc = DateTimeOffset.UtcNow;
                return Results.Ok(new { folderId = folder.Id, deviceId, enabled = s.Syncs(folder, device) });
            }
        });

        // Folder selections of the account's other devices, offered to a device that just signed in.
        app.MapGet("/me/device-folder-profiles", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
                return Results.Ok(new
                {
                    profiles = s.Devices.Values.Where(d => d.UserId == p.UserId && !d.Revoked && d.Id != p.DeviceId)
                        .Select(d => (Device: d, Folders: EnabledFolders(s, d))).Where(x => x.Folders.Count > 0)
                        .Select(x => new
                        {
                            deviceId = x.Device.Id, deviceName = x.Device.Name, platform = x.Device.Platform, lastSeenAtUtc = x.Device.LastSeenAtUtc,
                            enabledFolderCount = x.Folders.Count, updatedAtUtc = x.Device.FoldersChangedAtUtc ?? x.Device.RegisteredAtUtc, folders = x.Folders.Select(f => new { folderId = f.Id, displayName = f.Name }).ToList(),
                        }).ToList(),
                });
        });

        // Copies another device's folder selection onto the calling device.
        app.MapPost("/me/device-folder-profiles/apply", (ApplyProfileRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (p.DeviceId is null || r.SourceDeviceId is null || !s.Devices.TryGetValue(r.SourceDeviceId, out var source)
                    || source.UserId != p.UserId || source.Revoked)
                    return Auth.Error(404, "source_device_not_found");
                var folders = EnabledFolders(s, source).Where(f => f.Members.ContainsKey(p.UserId!)).ToList();
                if (folders.Count == 0) return Auth.Error(409, "source_has_no_folders", "That device syncs no folders.");
                foreach (var f in folders) s.Subscriptions[(f.Id, p.DeviceId)] = true;
                if (s.Devices.TryGetValue(p.DeviceId, out var target)) target.FoldersChangedAtUtc = DateTimeOffset.UtcNow;
                return Results.Ok(new { sourceDeviceId = source.Id, enabledFolderCount = folders.Count });
            }
        });

        app.MapGet("/folders/{id}/members", (string id, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out _, out var folder, out var fail)) return fail;
            lock (s.Gate)
            {
                var members = folder.Members.Values.Select(m =>
                {
                    var user = s.EnsureUser(m.UserId);
                    var lastSeen = s.Devices.Values.Where(d => d.UserId == m.UserId).Select(d => (DateTimeOffset?)d.LastSeenAtUtc).Max();
                    return new
                    {
                        id = folder.Id + ":" + m.UserId, folderId = folder.Id, userId = m.UserId, role = m.Role,
                        invitedByUserId = m.InvitedByUserId, joinedAtUtc = m.JoinedAtUtc.ToString("O"),
                        userDisplayName = user.Name.Length > 0 ? user.Name : user.Email ?? user.Id, status = m.Pending ? "pending" : "active",
                        lastSeenAtUtc = lastSeen?.ToString("O"), email = user.Email, ownerPending = m.Pending,
                    };
                }).ToList();
                return Results.Ok(new { members });
            }
        });

        // The account accepts its membership (pending since it joined through an invite or was e-mailed one): the answer names its role.
        app.MapPost("/folders/{id}/members/{userId}/accept", (string id, string userId, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out var p, out var folder, out var fail)) return fail;
            if (!p.Bootstrap && p.UserId != userId) return Auth.Error(403, "not_this_account", "Only the member accepts their own membership.");
            lock (s.Gate)
            {
                if (!folder.Members.TryGetValue(userId, out var member)) return Auth.Error(404, "member_not_found");
                var alreadyActive = !member.Pending;
                // The device that accepts joins with it, as a device joining through the link does.
                if (!alreadyActive && p.DeviceId is not null) s.Subscriptions[(folder.Id, p.DeviceId)] = true;
                if (!alreadyActive) Invites.SpendEmailed(s, folder.Id, userId);
                if (!alreadyActive) Contacts.Restore(s, userId, member.InvitedByUserId);
                member.Pending = false;
                return Results.Ok(new { status = "active", folderId = folder.Id, userId, role = member.Role, alreadyActive });
            }
        });

        // The owner removes a member, or a member leaves; the owner cannot leave their own folder.
        app.MapDelete("/folders/{id}/members/{userId}", (string id, string userId, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out var p, out var folder, out var fail)) return fail;
            if (!p.Bootstrap && p.UserId != folder.OwnerUserId && p.UserId != userId)
                return Auth.Error(403, "owner_only", "Only the owner removes other members.");
            if (userId == folder.OwnerUserId) return Auth.Error(409, "owner_cannot_leave", "The owner cannot be removed.");
            lock (s.Gate)
            {
                // Declining a pending membership answers the invites e-mailed for it too.
                if (folder.Members.GetValueOrDefault(userId) is { Pending: true }) Invites.SpendEmailed(s, folder.Id, userId);
                return folder.Members.Remove(userId)
                    ? Results.Ok(new { folderId = folder.Id, userId, removed = true })
                    : Auth.Error(404, "member_not_found");
            }
        });

        app.MapGet("/folders/{id}/e2e-policy", (string id, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out _, out var folder, out var fail)) return fail;
            lock (s.Gate)
                return Results.Ok(new { folderId = folder.Id, e2eEnabled = folder.E2eEnabled, allDevicesSupportE2e = AllDevicesSupportE2e(s, folder) });
        });

        // Encryption is turned on once, by the owner, when every member device can take it.
        app.MapPost("/folders/{id}/e2e", (string id, E2eRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, true, out var p, out var folder, out var fail)) return fail;
            if (!p.Bootstrap && folder.OwnerUserId != p.UserId) return Auth.Error(403, "owner_only", "Only the owner changes encryption.");
            lock (s.Gate)
            {
                if (!r.Enabled && folder.E2eEnabled) return Auth.Error(409, "e2e_cannot_be_disabled", "Encryption stays on once enabled.");
                if (r.Enabled && !AllDevicesSupportE2e(s, folder)) return Auth.Error(409, "devices_not_e2e_ready", "Some member devices have no E2E key yet.");
                if (r.Enabled && !folder.E2eEnabled) folder.E2eKeyMintedByDeviceId = p.DeviceId;
                folder.E2eEnabled = r.Enabled;
                return Results.Ok(new { folderId = folder.Id, e2eEnabled = folder.E2eEnabled, allDevicesSupportE2e = true });
            }
        });

        app.MapPost("/folders/{id}/file-events", (string id, FileEventRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out var p, out var folder, out var fail)) return fail;
            if (string.IsNullOrWhiteSpace(r.Type)) return Auth.Error(400, "type_required");
            lock (s.Gate)
            {
                var deviceName = p.DeviceId is not null && s.Devices.TryGetValue(p.DeviceId, out var d) ? d.Name : "";
                folder.Events.Add(new FileEvent(p.DeviceId ?? "", deviceName, p.UserId ?? "", r.Path ?? "", r.Type, r.OccurredAt ?? DateTimeOffset.UtcNow));
                if (folder.Events.Count > 500) folder.Events.RemoveAt(0);
            }
            return Results.Ok(new { accepted = true });
        });

        app.MapGet("/folders/{id}/file-events", (string id, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out _, out var folder, out var fail)) return fail;
            lock (s.Gate)
                return Results.Ok(new { folderId = folder.Id, events = folder.Events.AsEnumerable().Reverse().Take(200).ToList() });
        });
    }
}
