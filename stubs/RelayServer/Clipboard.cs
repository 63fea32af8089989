// Stand-in for the remote relay server, which is not part of this product: the account
// clipboard (publish, long-poll for the newest event from another device, fetch, applied and
// skipped receipts) and its E2E policy (enable when every device has a key, rotate).
namespace RelayServer;

public sealed record ClipboardEvent(long Id, string UserId, string OriginPlatform, string OriginDeviceId, string Text, string ContentType,
    string PayloadBase64, bool Encrypted, string? ClientEventId, int KeyVersion, DateTimeOffset CreatedAtUtc);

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
    public record ReceiptRequest(long Id, string? DeviceId, string? Reason);
    public record PolicyRequest(bool? Enabled, bool? ClipboardE2eEnabled);

    static object Payload(ClipboardEvent e) => new
    {
        id = e.Id, originPlatform = e.OriginPlatform, originDeviceId = e.OriginDeviceId, text = e.Text, contentType = e.ContentType,
        payloadBase64 = e.PayloadBase64, encrypted = e.Encrypted, clientEventId = e.ClientEventId, keyVersion = e.KeyVersion, createdAtUtc = e.CreatedAtUtc,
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
                    latest = s.ClipboardEvents.LastOrDefault(e => e.UserId == p.UserId && e.Id > (afterId ?? 0) && e.OriginDeviceId != p.DeviceId);
                if (latest is not null) return Results.Ok(Payload(latest));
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
                return s.ClipboardEvents.FirstOrDefault(e => e.Id == id && e.UserId == p.UserId) is { } item
                    ? Results.Ok(Payload(item))
                    : Auth.Error(404, "event_not_found");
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
