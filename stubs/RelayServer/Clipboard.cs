// Stand-in for the remote relay server, which is not part of this product: the account
// clipboard (publish, targeted publish to chosen devices and its delivery status, long-poll for the newest event from another device, fetch, applied and
// skipped receipts) and its E2E policy (enable when every device has a key, rotate).
namespace RelayServer;

public sealed record ClipboardEvent(long Id, string UserId, string OriginPlatform, string OriginDeviceId, string Text, string ContentType,
    string PayloadBase64, bool Encrypted, string? ClientEventId, int KeyVersion, DateTimeOffset CreatedAtUtc,
    IReadOnlyList<string>? RecipientDeviceIds = null, NoteBody? Note = null);

/// <summary>A targeted send's sealed note (opaque to the relay).</summary>
public sealed record NoteBody(string? Ciphertext, string? ClientEventId, int KeyVersion);

public sealed class ClipboardPolicy
{
    public bool Enabled { get; set; }
    public int KeyVersion { get; set; }
    /// <summary>The device that minted the current key (enable or rotate), so it holds it.</summary>
    public string? MintedByDeviceId { get; set; }
}

public static class Clipboard
{
    public record PublishRequest(string? OriginPlatform, string? Text, string? ContentType, string? PayloadBase64, bool Encrypted,
        string? ClientEventId, int KeyVersion);
    public record ReceiptRequest(long Id, string? DeviceId, string? Reason, string? AppliedFormat = null);
    public record PolicyRequest(bool? Enabled, bool? ClipboardE2eEnabled);
    public record TargetedRequest(string? Text, string? ContentType, string? PayloadBase64, string? OriginPlatform, bool Encrypted,
        string? ClientEventId, int KeyVersion, List<string>? RecipientDeviceIds, NoteBody? Note);

    /// <summary>How long a targeted clip stays deliverable to its recipients.</summary>
    static readonly TimeSpan TargetedDeliveryWindow = TimeSpan.FromHours(24);
    // Receipt and fetch times per (event, device), for the delivery status.
    static readonly System.Collections.Concurrent.ConcurrentDictionary<(long, string), DateTimeOffset> ReceiptTimes = new();
    static readonly System.Collections.Concurrent.ConcurrentDictionary<(long, string), DateTimeOffset> ServedTimes = new();
    static readonly System.Collections.Concurrent.ConcurrentDictionary<(long, string), string> AppliedFormats = new();

    /// <summary>A targeted event reaches only its recipients.</summary>
    static bool ReachesDevice(ClipboardEvent e, string? deviceId) =>
        e.RecipientDeviceIds is null || deviceId is not null && e.RecipientDeviceIds.Contains(deviceId);

    static object Payload(ClipboardEvent e) => new
    {
        id = e.Id, originPlatform = e.OriginPlatform, originDeviceId = e.OriginDeviceId, text = e.Text, contentType = e.ContentType,
        payloadBase64 = e.PayloadBase64, encrypted = e.Encrypted, clientEventId = e.ClientEventId, keyVersion = e.KeyVersion, createdAtUtc = e.CreatedAtUtc,
        recipientDeviceIds = e.RecipientDeviceIds, note = e.Note,
    };

    /// <summary>The policy in both spellings the clients read (camelCase and snake_case).</summary>
    static Dictionary<string, object> PolicyBody(RelayState s, string userId)
    {
        var policy = s.ClipboardPolicies.TryGetValue(userId, out var p) ? p : new ClipboardPolicy();
        var all = s.Devices.Values.Where(d => d.UserId == userId && !d.Revoked).All(d => d.E2ePublicKey is not null);
        return new()
        {
            ["clipboardE2eEnabled"] = policy.Enabled, ["allDevicesSupport"] = all, ["keyVersion"] = policy.KeyVersion,
            ["clipboard_e2e_enabled"] = policy.Enabled, ["all_devices_support"] = all, ["key_version"] = policy.KeyVersion,
        };
    }

    public static void MapClipboard(this WebApplication app, RelayState s)
    {
        app.MapPost("/clipboard", (PublishRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var policy = s.ClipboardPolicies.GetValueOrDefault(p.UserId!);
                if (policy is { Enabled: true } && (!r.Encrypted || r.KeyVersion != policy.KeyVersion))
                    return Auth.Error(409, "clipboard_e2e_required", "The account clipboard is encrypted; send it encrypted with the current key.");
                var same = s.ClipboardEvents.FirstOrDefault(e => e.UserId == p.UserId && r.ClientEventId is not null && e.ClientEventId == r.ClientEventId);
                if (same is not null) return Results.Ok(Payload(same));
                var item = new ClipboardEvent(s.ClipboardEvents.Count + 1, p.UserId!, r.OriginPlatform ?? "", p.DeviceId ?? "", r.Text ?? "",
                    r.ContentType ?? "text/plain", r.PayloadBase64 ?? "", r.Encrypted, r.ClientEventId, r.KeyVersion, DateTimeOffset.UtcNow);
                s.ClipboardEvents.Add(item);
                s.SignalChange();
                return Results.Ok(Payload(item));
            }
        });

        // Targeted publish: sealed content for chosen devices of the account. The same client event id
        // for the same recipients is the same send and answers with the first event.
        app.MapPost("/clipboard/targeted", (TargetedRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            var recipients = (r.RecipientDeviceIds ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
            if (recipients.Count == 0 || string.IsNullOrWhiteSpace(r.ClientEventId)) return Auth.Error(400, "invalid_targeted_clipboard");
            lock (s.Gate)
            {
                var policy = s.ClipboardPolicies.GetValueOrDefault(p.UserId!);
                if (policy is { Enabled: true } && (!r.Encrypted || r.KeyVersion != policy.KeyVersion))
                    return Auth.Error(409, "clipboard_e2e_required", "The account clipboard is encrypted; send it encrypted with the current key.");
                foreach (var id in recipients)
                {
                    if (!s.Devices.TryGetValue(id, out var device) || device.UserId != p.UserId || device.Revoked)
                        return Auth.Error(404, "target_device_not_found");
                    if (!device.ClipboardEnabled) return Auth.Error(409, "clipboard_disabled", "The target device has clipboard sync off.");
                }
                var same = s.ClipboardEvents.FirstOrDefault(e => e.UserId == p.UserId && e.ClientEventId == r.ClientEventId
                    && e.RecipientDeviceIds is { } ids && ids.SequenceEqual(recipients));
                var item = same ?? new ClipboardEvent(s.ClipboardEvents.Count + 1, p.UserId!, r.OriginPlatform ?? "", p.DeviceId ?? "", r.Text ?? "",
                    r.ContentType ?? "text/plain", r.PayloadBase64 ?? "", r.Encrypted, r.ClientEventId, r.KeyVersion, DateTimeOffset.UtcNow,
                    recipients, string.IsNullOrWhiteSpace(r.Note?.Ciphertext) ? null : r.Note);
                if (same is null) { s.ClipboardEvents.Add(item); s.SignalChange(); }
                // Agents have no clipboard surface, so they never show the note.
                var notShown = item.Note is null ? [] : recipients.Where(id => s.Devices[id].IsAgent).ToList();
                return Results.Ok(new { eventId = item.Id, commentNotShownDeviceIds = notShown });
            }
        });

        app.MapGet("/clipboard/{id:long}/delivery", (long id, string deviceId, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var e = s.ClipboardEvents.FirstOrDefault(x => x.Id == id && x.UserId == p.UserId);
                if (e is null || !ReachesDevice(e, deviceId)) return Auth.Error(404, "event_not_found");
                var receipt = s.ClipboardReceipts.GetValueOrDefault((id, deviceId));
                DateTimeOffset? at = ReceiptTimes.TryGetValue((id, deviceId), out var t) ? t : null;
                var until = e.CreatedAtUtc + TargetedDeliveryWindow;
                s.Devices.TryGetValue(deviceId, out var device);
                return Results.Ok(new
                {
                    applied = receipt == "applied", appliedAtUtc = receipt == "applied" ? at : null,
                    appliedFormat = receipt == "applied" ? AppliedFormats.GetValueOrDefault((id, deviceId)) : null,
                    skipped = receipt?.StartsWith("skipped") == true, skippedAtUtc = receipt?.StartsWith("skipped") == true ? at : null,
                    expired = receipt is null && DateTimeOffset.UtcNow > until, deliverableUntilUtc = until,
                    served = ServedTimes.ContainsKey((id, deviceId)),
                    targetCanFetch = device is { Revoked: false, ClipboardEnabled: true } && device.UserId == p.UserId,
                    targetRecentlySeen = device is not null && DateTimeOffset.UtcNow - device.LastSeenAtUtc < TimeSpan.FromMinutes(5),
                });
            }
        });

        // Long poll: 200 with the newest event from another device after afterId, else 204 after waitSeconds.
        app.MapGet("/clipboard/latest", async (long? afterId, int? waitSeconds, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(waitSeconds ?? 0, 0, 60));
            while (true)
            {
                var next = s.NextChange();
                ClipboardEvent? latest;
                lock (s.Gate)
                    latest = s.ClipboardEvents.LastOrDefault(e => e.UserId == p.UserId && e.Id > (afterId ?? 0) && e.OriginDeviceId != p.DeviceId
                        && ReachesDevice(e, p.DeviceId));
                if (latest is not null)
                {
                    ServedTimes[(latest.Id, p.DeviceId ?? "")] = DateTimeOffset.UtcNow;
                    return Results.Ok(Payload(latest));
                }
                var left = deadline - DateTimeOffset.UtcNow;
                if (left <= TimeSpan.Zero) return Results.NoContent();
                try { await next.WaitAsync(left, ctx.RequestAborted); }
                catch (TimeoutException) { }
                catch (OperationCanceledException) { return Results.Empty; } // the caller hung up
            }
        });

        app.MapGet("/clipboard/{id:long}", (long id, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (s.ClipboardEvents.FirstOrDefault(e => e.Id == id && e.UserId == p.UserId) is not { } item)
                    return Auth.Error(404, "event_not_found");
                ServedTimes[(id, p.DeviceId ?? "")] = DateTimeOffset.UtcNow;
                return Results.Ok(Payload(item));
            }
        });

        // Clipboard history, newest first: the account's events and the receipts devices gave them.
        app.MapGet("/clipboard/recent", (int? limit, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            var take = Math.Clamp(limit ?? 50, 1, 200);
            lock (s.Gate)
            {
                var events = s.ClipboardEvents.Where(e => e.UserId == p.UserId).OrderByDescending(e => e.Id).Take(take).ToList();
                var ids = events.Select(e => e.Id).ToHashSet();
                return Results.Ok(new
                {
                    limit = take,
                    events = events.Select(e => new
                    {
                        id = e.Id, originPlatform = e.OriginPlatform, originDeviceId = e.OriginDeviceId, contentType = e.ContentType,
                        createdAtUtc = e.CreatedAtUtc, textLength = e.Text.Length, payloadBase64Length = e.PayloadBase64.Length,
                        encrypted = e.Encrypted, clientEventId = e.ClientEventId ?? "", keyVersion = e.KeyVersion,
                        recipientDeviceIds = e.RecipientDeviceIds, note = e.Note,
                    }),
                    applies = s.ClipboardReceipts.Where(r => ids.Contains(r.Key.EventId) && r.Value == "applied").Select(r => new
                    {
                        eventId = r.Key.EventId, receiverPlatform = "", receiverDeviceId = r.Key.DeviceId,
                        contentType = events.First(e => e.Id == r.Key.EventId).ContentType, appliedAtUtc = DateTimeOffset.UtcNow,
                    }),
                });
            }
        });

        IResult Receipt(ReceiptRequest r, HttpContext ctx, string outcome)
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.ClipboardEvents.Any(e => e.Id == r.Id && e.UserId == p.UserId)) return Auth.Error(404, "event_not_found");
                s.ClipboardReceipts[(r.Id, r.DeviceId ?? p.DeviceId ?? "")] = outcome == "skipped" ? "skipped:" + (r.Reason ?? "") : outcome;
                ReceiptTimes[(r.Id, r.DeviceId ?? p.DeviceId ?? "")] = DateTimeOffset.UtcNow;
                if (outcome == "applied" && !string.IsNullOrWhiteSpace(r.AppliedFormat)) AppliedFormats[(r.Id, r.DeviceId ?? p.DeviceId ?? "")] = r.AppliedFormat;
                return Results.Ok(new { id = r.Id, status = outcome });
            }
        }
        app.MapPost("/clipboard/applied", (ReceiptRequest r, HttpContext ctx) => Receipt(r, ctx, "applied"));
        app.MapPost("/clipboard/skipped", (ReceiptRequest r, HttpContext ctx) => Receipt(r, ctx, "skipped"));

        app.MapGet("/me/clipboard-e2e-policy", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate) return Results.Ok(PolicyBody(s, p.UserId!));
        });

        app.MapPost("/me/clipboard-e2e", (PolicyRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            var enable = r.Enabled ?? r.ClipboardE2eEnabled ?? false;
            lock (s.Gate)
            {
                if (!s.ClipboardPolicies.TryGetValue(p.UserId!, out var policy)) s.ClipboardPolicies[p.UserId!] = policy = new ClipboardPolicy();
                if (enable && !policy.Enabled)
                {
                    if (!(bool)PolicyBody(s, p.UserId!)["allDevicesSupport"])
                        return Auth.Error(409, "devices_not_e2e_ready", "Some devices have no E2E key yet.");
                    policy.KeyVersion++;
                    policy.MintedByDeviceId = p.DeviceId;
                }
                policy.Enabled = enable;
                return Results.Ok(PolicyBody(s, p.UserId!));
            }
        });

        app.MapPost("/me/clipboard-e2e/rotate", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!s.ClipboardPolicies.TryGetValue(p.UserId!, out var policy) || !policy.Enabled)
                    return Auth.Error(409, "clipboard_e2e_not_enabled", "Turn clipboard encryption on before rotating its key.");
                policy.KeyVersion++;
                policy.MintedByDeviceId = p.DeviceId;
                return Results.Ok(PolicyBody(s, p.UserId!));
            }
        });
    }
}
