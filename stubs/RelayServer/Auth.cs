// Stand-in for the remote relay server, which is not part of this product: who is calling
// (Bearer access token, or X-Api-Token as an access token or the bootstrap token), e-mail code
// sign-in (codes go to the console), guest accounts, token refresh with rotation, devices and
// the account endpoints. Billing is "free plan, unpaid" and nothing here changes it.
using System.Security.Cryptography;

namespace RelayServer;

/// <summary>The caller: a signed-in device, or a bootstrap (X-Api-Token) caller with no account.</summary>
public sealed record Principal(string? UserId, string? DeviceId, bool Bootstrap);

public static class Auth
{
    /// <summary>Error body in the shape the clients read: <c>{code, reasonCode, error}</c>.</summary>
    public static IResult Error(int status, string code, string? message = null) =>
        Results.Json(new { code, reasonCode = code, error = message ?? code }, statusCode: status);

    public static bool TryAuth(this RelayState s, HttpContext ctx, out Principal principal, out IResult failure)
    {
        var headers = ctx.Request.Headers;
        var authorization = headers.Authorization.ToString();
        var bearer = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization[7..].Trim() : null;
        var apiToken = headers.TryGetValue("X-Api-Token", out var values) ? values.ToString() : null;
        principal = new Principal(null, null, false);
        failure = Results.Empty;
        lock (s.Gate)
        {
            var token = bearer ?? (apiToken is { Length: > 0 } && s.AccessTokens.ContainsKey(apiToken) ? apiToken : null);
            if (token is not null)
            {
                if (!s.AccessTokens.TryGetValue(token, out var session) || session.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                {
                    failure = Error(401, "invalid_token", "The access token is unknown or expired.");
                    return false;
                }
                if (s.Devices.TryGetValue(session.DeviceId, out var device))
                {
                    if (device.Revoked)
                    {
                        failure = Error(401, "device_revoked", "This device was removed from the account.");
                        return false;
                    }
                    device.LastSeenAtUtc = DateTimeOffset.UtcNow;
                }
                principal = new Principal(session.UserId, session.DeviceId, false);
                return true;
            }
            // A dev relay (no bootstrap token configured) takes unauthenticated callers as bootstrap.
            if (s.ApiToken.Length == 0 || string.Equals(apiToken, s.ApiToken, StringComparison.Ordinal))
            {
                principal = new Principal(null, headers["X-Device-Id"].FirstOrDefault(), true);
                return true;
            }
        }
        failure = Error(401, "unauthorized", "Sign in or present the relay API token.");
        return false;
    }

    /// <summary>An account caller; a bootstrap caller names the account with <paramref name="userId"/>.</summary>
    public static bool TryUser(this RelayState s, HttpContext ctx, string? userId, out Principal principal, out IResult failure)
    {
        if (!s.TryAuth(ctx, out principal, out failure)) return false;
        if (principal.Bootstrap && !string.IsNullOrWhiteSpace(userId)) principal = principal with { UserId = userId };
        if (principal.UserId is not null) return true;
        failure = Error(401, "account_required", "This call needs a signed-in account.");
        return false;
    }

    public record EmailStartRequest(string? Email);
    public record EmailVerifyRequest(string? Email, string? Code, string? AuthId, string? Secret, string? DeviceId,
        string? DeviceName, string? Platform, string? DevicePublicKey, string? AccountIntent,
        IReadOnlyList<string>? RebindableEmptyFolderIds = null);
    public record DeviceRequest(string? DeviceId, string? DeviceName, string? Platform);
    public record RefreshRequest(string? DeviceId, string? RefreshToken);
    public record RegisterRequest(string? DeviceId, string? UserId, string? DeviceName, string? DevicePlatform, string? Platform, bool? IsAgent, bool? ClipboardOptIn);
    public record UpsertUserRequest(string? Id, string? Email, string? Name, string? Tier);
    public record NameRequest(string? Name);
    public record RevokeRequest(string? DeviceId, string? Reason);
    public record KeyRequest(string? DeviceId, string? PublicKey, string? E2ePublicKey,
        [property: System.Text.Json.Serialization.JsonPropertyName("device_e2e_public_key")] string? DeviceE2ePublicKey);
    public record KeyStoreStatusRequest(bool Blocked);
    public record CustodyProofRequest(string? DeviceId, string? DeviceKeyProof);
    public record DeleteAccountRequest(string? Email, string? Code);

    static object SessionBody(RelayState s, User user, Device device, IReadOnlyList<object>? retiredFolders = null)
    {
        var t = s.IssueTokens(user.Id, device.Id);
        return new
        {
            userId = user.Id, ownerUserId = user.Id, email = user.Email, deviceId = device.Id,
            accessToken = t.Access, accessTokenExpiresAtUtc = t.AccessExp,
            refreshToken = t.Refresh, refreshTokenExpiresAtUtc = t.RefreshExp,
            // A device that syncs nothing yet, on an account whose other devices sync folders, is offered their selection.
            folderProfileSelectionRequired = !s.Folders.Values.Any(f => s.Syncs(f, device))
                && s.Devices.Values.Any(d => d.UserId == user.Id && d.Id != device.Id && s.Folders.Values.Any(f => s.Syncs(f, d))),
            retiredFolders = retiredFolders ?? [],
        };
    }

    /// <summary>Binds the signing-in device to the account, within the free plan's device cap.</summary>
    static IResult SignIn(RelayState s, User user, EmailVerifyRequest r)
    {
        var deviceId = string.IsNullOrWhiteSpace(r.DeviceId) ? RelayState.NewId() : r.DeviceId.Trim();
        var liveDevices = s.Devices.Values.Count(d => d.UserId == user.Id && !d.Revoked && !d.IsAgent && d.Id != deviceId);
        if (liveDevices >= RelayState.FreeDevices)
            return Error(403, "plan_device_limit", $"The free plan allows {RelayState.FreeDevices} devices.");
        var priorUserId = s.Devices.GetValueOrDefault(deviceId)?.UserId;
        var device = s.UpsertDevice(deviceId, user.Id, r.DeviceName, r.Platform, isAgent: false);
        if (!string.IsNullOrWhiteSpace(r.DevicePublicKey)) device.E2ePublicKey = r.DevicePublicKey;
        return Results.Ok(SessionBody(s, user, device, RetireEmptyGuestFolders(s, user, device, priorUserId, r.RebindableEmptyFolderIds)));
    }

    /// <summary>A device moving from its guest account into another one: each guest folder it holds empty is
    /// retired and replaced by the account's folder of the same name, which this device then syncs.</summary>
    static List<object> RetireEmptyGuestFolders(RelayState s, User user, Device device, string? priorUserId, IReadOnlyList<string>? emptyFolderIds)
    {
        var retired = new List<object>();
        if (priorUserId is null || priorUserId == user.Id) return retired;
        foreach (var id in emptyFolderIds ?? [])
        {
            if (!s.Folders.TryGetValue(id, out var guest) || guest.OwnerUserId != priorUserId) continue;
            var replacement = s.Folders.Values.FirstOrDefault(f => f.Id != guest.Id && f.Members.ContainsKey(user.Id)
                && string.Equals(f.Name, guest.Name, StringComparison.OrdinalIgnoreCase));
            if (replacement is null) continue;
            s.Subscriptions[(replacement.Id, device.Id)] = true;
            device.FoldersChangedAtUtc = DateTimeOffset.UtcNow;
            retired.Add(new { folderId = guest.Id, displayName = replacement.Name, replacedByFolderId = replacement.Id });
        }
        return retired;
    }

    /// <summary>The account an e-mail signs into: an existing one, the signed-in guest adding this
    /// e-mail (<c>link_email_to_guest</c>), or a new one; null when a guest adds an e-mail another
    /// account already has.</summary>
    static User? AccountForEmail(RelayState s, HttpContext ctx, string email, string? intent)
    {
        var existing = s.Users.Values.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        var authorization = ctx.Request.Headers.Authorization.ToString();
        var caller = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && s.AccessTokens.TryGetValue(authorization[7..].Trim(), out var session) ? session.UserId : null;
        if (existing is not null) return intent == "link_email_to_guest" && existing.Id != caller ? null : existing;
        if (intent == "link_email_to_guest" && caller is not null && s.Users.TryGetValue(caller, out var guestUser) && guestUser.Email is null)
        {
            guestUser.Email = email;
            // A name the guest already set stays; only a nameless guest takes the address's local part.
            if (guestUser.Name.Length == 0) guestUser.Name = email.Split('@')[0];
            Invites.OfferByEmail(s, guestUser);
            return guestUser;
        }
        var created = s.EnsureUser(RelayState.NewUserId(), email);
        Invites.OfferByEmail(s, created);
        return created;
    }

    /// <summary>Signs the device in with a link or device-link entry, which is spent (caller holds the lock).</summary>
    static IResult Redeem(RelayState s, HttpContext ctx, string key, EmailCode entry, EmailVerifyRequest r)
    {
        if (entry.ExpiresAtUtc <= DateTimeOffset.UtcNow) return Error(410, "link_expired", "This sign-in link expired.");
        var user = entry.UserId is not null ? s.Users.GetValueOrDefault(entry.UserId) : AccountForEmail(s, ctx, entry.Email, r.AccountIntent);
        if (user is null) return entry.UserId is null ? EmailTaken() : Error(410, "account_gone");
        s.EmailCodes.Remove(key);
        return SignIn(s, user, r);
    }

    static IResult EmailTaken() =>
        Error(409, "email_already_registered", "Another account already uses this e-mail; sign in to it instead.");

    public static void MapAuth(this WebApplication app, RelayState s)
    {
        app.MapPost("/auth/email/start", (EmailStartRequest r) =>
        {
            var email = r.Email?.Trim() ?? "";
            if (email.Length < 3 || !email.Contains('@') || email.Contains(':')) return Error(400, "invalid_email", "Enter a valid e-mail address.");
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            var entry = new EmailCode(email, code, RelayState.NewId(), RelayState.NewSecret(), DateTimeOffset.UtcNow.AddMinutes(15));
            lock (s.Gate) s.EmailCodes[email] = entry;
            Console.WriteLine($"[relay] sign-in code for {email}: {code} (link vellator://auth?authId={entry.AuthId}&secret={entry.Secret})");
            // The authId names the request, so the device that asked knows the e-mailed link as its own.
            return Results.Ok(new { sent = true, authId = entry.AuthId, expiresAtUtc = entry.ExpiresAtUtc });
        });

        app.MapPost("/auth/email/verify", (EmailVerifyRequest r, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var email = r.Email?.Trim() ?? "";
                // A device-link code a signed-in device minted signs the new device into that account with its e-mail.
                var link = s.EmailCodes.FirstOrDefault(e => e.Key.StartsWith("link:", StringComparison.Ordinal) && email.Length > 0
                    && string.Equals(e.Value.Email, email, StringComparison.OrdinalIgnoreCase) && e.Value.Code == r.Code?.Trim());
                if (link.Value is not null) return Redeem(s, ctx, link.Key, link.Value, r);
                // Device-link and deletion codes sit under "link:"/"delete:" keys, which no address reaches.
                if (email.Contains(':') || !s.EmailCodes.TryGetValue(email, out var entry)) return Error(400, "invalid_code", "No code was sent to this address.");
                if (entry.ExpiresAtUtc <= DateTimeOffset.UtcNow) return Error(410, "code_expired", "The code expired; ask for a new one.");
                if (!string.Equals(entry.Code, r.Code?.Trim(), StringComparison.Ordinal)) return Error(400, "invalid_code", "The code is not right.");
                if (AccountForEmail(s, ctx, entry.Email, r.AccountIntent) is not { } user) return EmailTaken();
                s.EmailCodes.Remove(email);
                return SignIn(s, user, r);
            }
        });

        // A link (e-mailed, or minted by a signed-in device for a new one) signs in by authId and secret.
        app.MapPost("/auth/email/link/verify", (EmailVerifyRequest r, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var found = s.EmailCodes.FirstOrDefault(e => !string.IsNullOrEmpty(r.AuthId) && e.Value.AuthId == r.AuthId && e.Value.Secret == r.Secret);
                return found.Value is null ? Error(400, "invalid_link", "This sign-in link is not valid.") : Redeem(s, ctx, found.Key, found.Value, r);
            }
        });

        app.MapGet("/auth/email/link/preview", (string? authId, string? secret) =>
        {
            lock (s.Gate)
            {
                var entry = s.EmailCodes.Values.FirstOrDefault(e => !string.IsNullOrEmpty(authId) && e.AuthId == authId && e.Secret == secret);
                if (entry is null) return Error(404, "invalid_link", "This sign-in link is not valid.");
                return entry.ExpiresAtUtc <= DateTimeOffset.UtcNow
                    ? Error(410, "link_expired", "This sign-in link expired.")
                    : Results.Ok(new { email = entry.Email, expiresAtUtc = entry.ExpiresAtUtc });
            }
        });

        // A signed-in device mints a link and a short code that add a new device to its account.
        app.MapPost("/auth/device-link", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var user = s.EnsureUser(p.UserId!);
                var entry = new EmailCode(user.Email ?? "", RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8"), RelayState.NewId(),
                    RelayState.NewSecret(), DateTimeOffset.UtcNow.AddMinutes(10), user.Id);
                s.EmailCodes["link:" + entry.AuthId] = entry;
                Console.WriteLine($"[relay] device-link code for {user.Email ?? user.Id}: {entry.Code} (link vellator://auth?authId={entry.AuthId}&secret={entry.Secret})");
                return Results.Ok(new { authId = entry.AuthId, authUrl = $"vellator://auth?authId={entry.AuthId}&secret={entry.Secret}", code = entry.Code, expiresAtUtc = entry.ExpiresAtUtc });
            }
        });

        // The new device types the device-link code instead of opening the link.
        app.MapPost("/auth/device-link/verify", (EmailVerifyRequest r, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var found = s.EmailCodes.FirstOrDefault(e => e.Value.UserId is not null && e.Value.Code == r.Code?.Trim());
                return found.Value is null ? Error(400, "invalid_code", "The code is not right.") : Redeem(s, ctx, found.Key, found.Value, r);
            }
        });

        // First-run guest account: no e-mail until the user adds one.
        app.MapPost("/auth/anonymous", (DeviceRequest r) =>
        {
            lock (s.Gate)
            {
                if (!string.IsNullOrWhiteSpace(r.DeviceId) && s.Devices.TryGetValue(r.DeviceId.Trim(), out var known) && !known.Revoked)
                    return Error(409, "existing_device", "This device already belongs to an account.");
                var user = s.EnsureUser(RelayState.NewUserId());
                return SignIn(s, user, new EmailVerifyRequest(null, null, null, null, r.DeviceId, r.DeviceName, r.Platform, null, null));
            }
        });

        // Rotates the refresh token: the one presented is spent.
        app.MapPost("/auth/refresh", (RefreshRequest r) =>
        {
            lock (s.Gate)
            {
                if (string.IsNullOrEmpty(r.RefreshToken) || !s.RefreshTokens.TryGetValue(r.RefreshToken, out var session)
                    || session.ExpiresAtUtc <= DateTimeOffset.UtcNow
                    || (!string.IsNullOrWhiteSpace(r.DeviceId) && r.DeviceId != session.DeviceId))
                    return Error(401, "refresh_token_invalid", "The refresh token is unknown, spent or expired.");
                if (s.Devices.TryGetValue(session.DeviceId, out var device) && device.Revoked)
                    return Error(401, "device_revoked", "This device was removed from the account.");
                s.RefreshTokens.Remove(r.RefreshToken);
                var t = s.IssueTokens(session.UserId, session.DeviceId);
                return Results.Ok(new
                {
                    accessToken = t.Access, accessTokenExpiresAtUtc = t.AccessExp,
                    refreshToken = t.Refresh, refreshTokenExpiresAtUtc = t.RefreshExp,
                    deviceId = session.DeviceId, ownerUserId = session.UserId, userId = session.UserId,
                });
            }
        });

        app.MapPost("/devices/register", (RegisterRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, r.UserId, out var p, out var fail)) return fail;
            if (!p.Bootstrap && !string.IsNullOrWhiteSpace(r.UserId) && r.UserId != p.UserId)
                return Error(403, "account_mismatch", "A device registers only into the caller's account.");
            lock (s.Gate)
            {
                var user = s.EnsureUser(p.UserId!);
                var device = s.UpsertDevice(string.IsNullOrWhiteSpace(r.DeviceId) ? RelayState.NewId() : r.DeviceId.Trim(),
                    user.Id, r.DeviceName, r.DevicePlatform ?? r.Platform, r.IsAgent == true);
                if (r.ClipboardOptIn == true) device.ClipboardEnabled = true;
                var t = s.IssueTokens(user.Id, device.Id);
                return Results.Ok(new
                {
                    deviceId = device.Id, userId = user.Id, deviceName = device.Name, platform = device.Platform,
                    registeredAtUtc = device.RegisteredAtUtc, lastSeenAtUtc = device.LastSeenAtUtc, revoked = device.Revoked,
                    accessToken = t.Access, accessTokenExpiresAtUtc = t.AccessExp,
                    refreshToken = t.Refresh, refreshTokenExpiresAtUtc = t.RefreshExp,
                });
            }
        });

        app.MapPost("/users/upsert", (UpsertUserRequest r, HttpContext ctx) =>
        {
            if (!s.TryAuth(ctx, out var p, out var fail)) return fail;
            if (!p.Bootstrap) return Error(403, "bootstrap_only", "Only the relay API token upserts users.");
            if (string.IsNullOrWhiteSpace(r.Id)) return Error(400, "id_required");
            lock (s.Gate)
            {
                var user = s.EnsureUser(r.Id.Trim(), r.Email);
                user.Email = r.Email ?? user.Email;
                user.Name = r.Name ?? user.Name;
                return Results.Ok(new { id = user.Id, email = user.Email, name = user.Name, tier = user.Tier });
            }
        });

        app.MapGet("/me", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var user = s.EnsureUser(p.UserId!);
                return Results.Ok(new { userId = user.Id, email = user.Email, name = user.Name, deviceId = p.DeviceId, plan = "free", createdAtUtc = user.CreatedAtUtc });
            }
        });

        app.MapGet("/me/quota", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var user = s.EnsureUser(p.UserId!);
                var staged = s.StagedBytes(user.Id);
                var used = staged + s.ShareLinkBytes(user.Id);
                var folders = s.Folders.Values.Where(f => f.OwnerUserId == user.Id).ToList();
                return Results.Ok(new
                {
                    effectiveQuotaBytes = s.FreeRelayBytes, userStagedBytes = staged, userShareLinkBytes = s.ShareLinkBytes(user.Id),
                    userUsedBytes = used, availableBytes = Math.Max(0, s.FreeRelayBytes - used),
                    plan = "free", salesLive = false, paymentsMode = "off", availablePlans = Array.Empty<string>(), founderLifetimeRemaining = 0,
                    limits = new { devices = RelayState.FreeDevices, relayBytes = s.FreeRelayBytes, retentionHours = RelayState.FreeRetentionHours, activeShareLinks = RelayState.FreeShareLinks,
                        transfersPerDay = 0, savedClips = 0, remoteBrowse = false, activeCollaborators = 2 },
                    usage = new
                    {
                        devices = s.Devices.Values.Count(d => d.UserId == user.Id && !d.Revoked && !d.IsAgent),
                        activeShareLinks = s.ActiveShareLinks(user.Id).Count(),
                        activeCollaborators = folders.SelectMany(f => f.Members.Keys).Where(id => id != user.Id).Distinct().Count(),
                    },
                    subscription = new { status = "none", scheduledAction = "none", periodEndsAt = (DateTimeOffset?)null },
                    userId = user.Id, accountEmail = user.Email, accountIdentityIncluded = true,
                });
            }
        });

        app.MapGet("/me/devices", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var online = DateTimeOffset.UtcNow.AddMinutes(-2);
                var devices = s.Devices.Values.Where(d => d.UserId == p.UserId).OrderBy(d => d.RegisteredAtUtc).Select(d => new
                {
                    deviceId = d.Id, deviceName = d.Name, name = d.Name, platform = d.Platform, lastSeenAtUtc = d.LastSeenAtUtc,
                    isRevoked = d.Revoked, clipboardEnabled = d.ClipboardEnabled, isThisDevice = d.Id == p.DeviceId,
                    isServerAgent = d.IsAgent, keyStoreBlocked = d.KeyStoreBlocked, e2ePublicKey = d.E2ePublicKey, keyRevision = d.KeyRevision, hasE2ePublicKey = d.E2ePublicKey is not null,
                    clipboardE2eReady = d.ClipboardEnabled && d.E2ePublicKey is not null, isOnline = d.LastSeenAtUtc >= online,
                    connected = d.LastSeenAtUtc >= online,
                }).ToList();
                return Results.Ok(new { userId = p.UserId, devices });
            }
        });

        app.MapPut("/me/name", (NameRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            var name = r.Name?.Trim() ?? "";
            if (name.Length is 0 or > 50) return Error(400, "invalid_name", "A name has 1 to 50 characters.");
            lock (s.Gate) s.EnsureUser(p.UserId!).Name = name;
            return Results.Ok(new { userId = p.UserId, name });
        });

        app.MapPut("/devices/{id}/name", (string id, NameRequest r, HttpContext ctx) =>
        {
            if (!s.TryAuth(ctx, out var p, out var fail)) return fail;
            var name = r.Name?.Trim() ?? "";
            if (name.Length is 0 or > 50) return Error(400, "invalid_name", "A name has 1 to 50 characters.");
            lock (s.Gate)
            {
                if (!s.Devices.TryGetValue(id, out var device) || (!p.Bootstrap && device.UserId != p.UserId))
                    return Error(404, "device_not_found");
                device.Name = name;
                return Results.Ok(new { deviceId = device.Id, name });
            }
        });

        app.MapPost("/v1/devices/revoke", (RevokeRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (r.DeviceId is null || !s.Devices.TryGetValue(r.DeviceId, out var device) || device.UserId != p.UserId)
                    return Error(404, "device_not_found");
                // Its tokens stay known, so the removed device's next call or refresh answers device_revoked.
                device.Revoked = true;
                Console.WriteLine($"[relay] device {device.Id} revoked ({r.Reason ?? "no reason"})");
                return Results.Ok(new { deviceId = device.Id, revoked = true });
            }
        });

        app.MapPut("/me/key-store-status", (KeyStoreStatusRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (p.DeviceId is null || !s.Devices.TryGetValue(p.DeviceId, out var device)) return Error(404, "device_not_found");
                device.KeyStoreBlocked = r.Blocked;
                return Results.Ok(new { deviceId = device.Id, blocked = r.Blocked });
            }
        });

        // The calling device publishes its E2E public key (two spellings of the same call).
        IResult PublishKey(KeyRequest r, HttpContext ctx)
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            var key = r.DeviceE2ePublicKey ?? r.PublicKey ?? r.E2ePublicKey;
            if (string.IsNullOrWhiteSpace(key)) return Error(400, "public_key_required");
            lock (s.Gate)
            {
                var deviceId = r.DeviceId ?? p.DeviceId;
                if (deviceId is null || !s.Devices.TryGetValue(deviceId, out var device) || device.UserId != p.UserId) return Error(404, "device_not_found");
                device.E2ePublicKey = key;
                return Results.Ok(new { deviceId = device.Id, e2ePublicKey = key });
            }
        }
        app.MapPost("/me/device-e2e-key", PublishKey);
        app.MapPost("/devices/me/e2e-public-key", PublishKey);

        // Custody proof: the device signs "device-custody\n{deviceId}" with the private half of its
        // published key (ECDSA P-256, SHA-256); the signature is checked against that key.
        app.MapPost("/me/device-e2e-key/custody-proof", (CustodyProofRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            if (string.IsNullOrWhiteSpace(r.DeviceKeyProof)) return Error(400, "proof_required");
            var deviceId = r.DeviceId ?? p.DeviceId;
            string? published;
            lock (s.Gate)
            {
                if (deviceId is null || !s.Devices.TryGetValue(deviceId, out var device) || device.UserId != p.UserId) return Error(404, "device_not_found");
                published = device.E2ePublicKey;
            }
            if (published is null) return Error(409, "key_not_published");
            try
            {
                using var ecdsa = System.Security.Cryptography.ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(published), out _);
                var signed = System.Text.Encoding.UTF8.GetBytes("device-custody\n" + deviceId);
                return ecdsa.VerifyData(signed, Convert.FromBase64String(r.DeviceKeyProof), System.Security.Cryptography.HashAlgorithmName.SHA256)
                    ? Results.Ok(new { proven = true })
                    : Error(403, "proof_invalid");
            }
            catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
            {
                return Error(400, "proof_malformed");
            }
        });

        // Account deletion is confirmed with a code sent to the account's e-mail (printed to the console).
        app.MapPost("/v1/account/delete/request-confirm", (DeleteAccountRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var user = s.EnsureUser(p.UserId!);
                if (user.Email is null) return Error(409, "email_required", "Add an e-mail to this account first.");
                if (!string.Equals(user.Email, r.Email?.Trim(), StringComparison.OrdinalIgnoreCase)) return Error(403, "email_mismatch", "That is not this account's e-mail.");
                var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                s.EmailCodes["delete:" + user.Id] = new EmailCode(user.Email, code, "", "", DateTimeOffset.UtcNow.AddMinutes(15));
                Console.WriteLine($"[relay] account deletion code for {user.Email}: {code}");
                return Results.Ok(new { sent = true });
            }
        });

        app.MapPost("/v1/account/delete/confirm", (DeleteAccountRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var userId = p.UserId!;
                if (!s.EmailCodes.TryGetValue("delete:" + userId, out var entry) || entry.ExpiresAtUtc <= DateTimeOffset.UtcNow
                    || !string.Equals(entry.Email, r.Email?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return Error(400, "code_expired", "Ask for a new confirmation code.");
                if (!string.Equals(entry.Code, r.Code?.Trim(), StringComparison.Ordinal)) return Error(400, "invalid_code", "The code is not right.");
                s.EmailCodes.Remove("delete:" + userId);
                foreach (var folder in s.Folders.Values.Where(f => f.OwnerUserId == userId).ToList()) s.Folders.Remove(folder.Id);
                foreach (var folder in s.Folders.Values) folder.Members.Remove(userId);
                foreach (var device in s.Devices.Values.Where(d => d.UserId == userId).ToList())
                {
                    s.DropTokens(device.Id);
                    s.Devices.Remove(device.Id);
                }
                s.Users.Remove(userId);
                Console.WriteLine($"[relay] account {userId} deleted");
                return Results.Ok(new { deleted = true, userId });
            }
        });

        // Start over: the account's folders, memberships and devices go; refused while an owned
        // folder still has other members.
        app.MapPost("/v1/account/reset", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var userId = p.UserId!;
                var owned = s.Folders.Values.Where(f => f.OwnerUserId == userId).ToList();
                if (owned.Any(f => f.Members.Keys.Any(m => m != userId)))
                    return Error(409, "ownership_transfer_required", "Hand over the shared folders first.");
                foreach (var folder in owned) s.Folders.Remove(folder.Id);
                foreach (var folder in s.Folders.Values) folder.Members.Remove(userId);
                foreach (var device in s.Devices.Values.Where(d => d.UserId == userId).ToList())
                {
                    s.DropTokens(device.Id);
                    s.Devices.Remove(device.Id);
                }
                s.Users.Remove(userId);
                Console.WriteLine($"[relay] account {userId} reset");
                return Results.Ok(new { reset = true, userId });
            }
        });

        app.MapGet("/devices/{id}/e2e-public-key", (string id, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
                return s.Devices.TryGetValue(id, out var device) && device.E2ePublicKey is not null && !device.Revoked
                    ? Results.Ok(new { deviceId = id, userId = device.UserId, e2ePublicKey = device.E2ePublicKey })
                    : Error(404, "public_key_not_found");
        });
    }
}
