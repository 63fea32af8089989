// Stand-in for the remote relay server, which is not part of this product: folders, their
// members, the E2E policy and the file-event log.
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
                failure = Auth.Error(403, "read_only_member", "Viewers cannot change this folder.");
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

    /// <summary>The folders a device has switched on (caller holds the lock).</summary>
    static List<Folder> EnabledFolders(RelayState s, string deviceId) =>
        s.Subscriptions.Where(x => x.Key.DeviceId == deviceId && x.Value && s.Folders.ContainsKey(x.Key.FolderId))
            .Select(x => s.Folders[x.Key.FolderId]).OrderBy(f => f.Name).ToList();

    /// <summary>What deleting the folder for everyone would affect (caller holds the lock).</summary>
    static object Impact(RelayState s, Folder f)
    {
        var external = f.Members.Keys.Where(id => id != f.OwnerUserId).ToList();
        return new
        {
            folderId = f.Id, displayName = f.Name, activeExternalAccountCount = external.Count,
            externalPeople = external.Select(id => s.EnsureUser(id)).Select(u => u.Name.Length > 0 ? u.Name : u.Email ?? u.Id).ToList(),
            externalDeviceCount = s.Devices.Values.Count(d => !d.Revoked && external.Contains(d.UserId)),
            ownerDeviceCount = s.Devices.Values.Count(d => !d.Revoked && d.UserId == f.OwnerUserId),
            pendingInvitationCount = s.Invites.Values.Count(i => i.FolderId == f.Id && i.ConsumedAtUtc is null && i.ExpiresAtUtc > DateTimeOffset.UtcNow),
            liveShareLinkCount = 0, activeTransferCount = 0, willCancelTransfers = false,
            canRemoveEmptyStray = IsEmptyStray(f),
        };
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
                return Results.Ok(Item(s.CreateFolder(id, p.UserId!, string.IsNullOrEmpty(name) ? id : name), p.UserId));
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

        app.MapGet("/folders/{id}/deletion-impact", (string id, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out var p, out var folder, out var fail)) return fail;
            if (!p.Bootstrap && folder.OwnerUserId != p.UserId) return Auth.Error(403, "owner_only", "Only the owner deletes the folder.");
            lock (s.Gate) return Results.Ok(Impact(s, folder));
        });

        // The owner deletes the folder for everyone; ?emptyStrayOnly=true only removes one nobody else uses and that holds no files.
        app.MapDelete("/folders/{id}", (string id, bool? emptyStrayOnly, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, true, out var p, out var folder, out var fail)) return fail;
            if (!p.Bootstrap && folder.OwnerUserId != p.UserId) return Auth.Error(403, "owner_only", "Only the owner deletes the folder.");
            lock (s.Gate)
            {
                if (emptyStrayOnly == true && !IsEmptyStray(folder))
                    return Auth.Error(409, "folder_not_empty", "The folder is shared or holds files.");
                s.Folders.Remove(folder.Id);
                foreach (var key in s.Subscriptions.Keys.Where(k => k.FolderId == folder.Id).ToList()) s.Subscriptions.Remove(key);
                s.SignalChange();
                return Results.Ok(new { folderId = folder.Id, deleted = true });
            }
        });

        // Which of the caller's devices sync which folders.
        app.MapGet("/me/folder-subscriptions", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
                return Results.Ok(new
                {
                    subscriptions = s.Subscriptions.Where(x => s.Devices.TryGetValue(x.Key.DeviceId, out var d) && d.UserId == p.UserId && s.Folders.ContainsKey(x.Key.FolderId))
                        .Select(x => new { folderId = x.Key.FolderId, deviceId = x.Key.DeviceId, enabled = x.Value }).ToList(),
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
                return Results.Ok(new { folderId = folder.Id, deviceId, enabled = r.Enabled });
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
                        .Select(d => (Device: d, Folders: EnabledFolders(s, d.Id))).Where(x => x.Folders.Count > 0)
                        .Select(x => new
                        {
                            deviceId = x.Device.Id, deviceName = x.Device.Name, platform = x.Device.Platform, lastSeenAtUtc = x.Device.LastSeenAtUtc,
                            enabledFolderCount = x.Folders.Count, folders = x.Folders.Select(f => new { folderId = f.Id, displayName = f.Name }).ToList(),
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
                var folders = EnabledFolders(s, source.Id).Where(f => f.Members.ContainsKey(p.UserId!)).ToList();
                if (folders.Count == 0) return Auth.Error(409, "source_has_no_folders", "That device syncs no folders.");
                foreach (var f in folders) s.Subscriptions[(f.Id, p.DeviceId)] = true;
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
                        userDisplayName = user.Name.Length > 0 ? user.Name : user.Email ?? user.Id, status = "active",
                        lastSeenAtUtc = lastSeen?.ToString("O"), email = user.Email,
                    };
                }).ToList();
                return Results.Ok(new { members });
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
                return folder.Members.Remove(userId)
                    ? Results.Ok(new { folderId = folder.Id, userId, removed = true })
                    : Auth.Error(404, "member_not_found");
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
