// Stand-in for the remote relay server, which is not part of this product: the account's sent
// manual-transfer history and the lookup of one transfer by its client transfer id. Each uploaded
// batch item is one transfer row (the launcher's ManualTransferDto shape).
namespace RelayServer;

public static class ManualTransferRoutes
{
    // The row's status in the sent history's words: "pending" until the receiving device acks the
    // slot ("downloaded"), "withdrawn" once recalled or its batch cancelled, "expired" once an
    // undelivered batch is past its expiry.
    static string Status(TransferBatch b, BatchSlot x) => x.State switch
    {
        "pending" or "uploaded" or "offered" => b.ExpiresAtUtc <= DateTimeOffset.UtcNow ? "expired" : "pending",
        "delivered" => "downloaded",
        "recalled" or "cancelled" => "withdrawn",
        var state => state,
    };

    static IEnumerable<(TransferBatch Batch, BatchSlot Slot)> Sent(RelayState s, string userId) =>
        s.Batches.Values.Where(b => b.UserId == userId).SelectMany(b => b.Slots.Where(x => x.TransferId is not null).Select(x => (b, x)));

    // The receiving device's rows carry the item's key envelope (e2e), which only that device opens.
    static object Row(RelayState s, TransferBatch b, BatchSlot x, bool withEnvelope = false)
    {
        var sender = s.Devices.GetValueOrDefault(b.SenderDeviceId);
        var receiver = s.Devices.GetValueOrDefault(b.ReceiverDeviceId);
        var name = s.Users.GetValueOrDefault(b.UserId)?.Name is { Length: > 0 } n ? n : null;
        return new
        {
            id = x.TransferId, originalFileName = x.FileName, sizeBytes = x.WireLength, contentHash = x.WireHash, status = Status(b, x),
            createdAtUtc = b.CreatedAtUtc.ToString("O"), expiresAtUtc = b.ExpiresAtUtc.ToString("O"), counterpartUserId = (string?)null,
            senderDisplayName = name, senderDeviceId = b.SenderDeviceId, senderDeviceName = sender?.Name, recipientDisplayName = name,
            receiverDeviceId = b.ReceiverDeviceId, receiverDeviceName = receiver?.Name, receiverKeyStoreBlocked = receiver?.KeyStoreBlocked,
            batchId = b.Id, batchIndex = x.Index, e2e = withEnvelope ? x.Envelope : null,
        };
    }

    public static void MapManualTransfers(this WebApplication app, RelayState s)
    {
        // ?ids=a,b: those transfers of the account. Otherwise newest first, sent by deviceId, or by
        // every device of the account with scope=account.
        app.MapGet("/manual-transfers/sent", (string? deviceId, string? ids, string? scope, int? limit, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var rows = Sent(s, p.UserId!);
                if (!string.IsNullOrWhiteSpace(ids))
                {
                    var wanted = ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
                    rows = rows.Where(r => wanted.Contains(r.Slot.TransferId!));
                    // The account's transfers to contacts are named by id too, with the receipt their state gives.
                    var toContacts = s.ContactBatches.Values.Where(b => b.SenderUserId == p.UserId).SelectMany(b => b.Slots
                        .Where(x => x.TransferId is not null && wanted.Contains(x.TransferId)).Select(x => new
                        {
                            id = x.TransferId, status = x.State switch { "delivered" => "downloaded", "offered" => "pending", var state => state },
                            counterpartUserId = b.RecipientUserId, batchId = b.Id, batchIndex = x.Index,
                        }));
                    return Results.Ok(rows.Select(r => Row(s, r.Batch, r.Slot)).Concat<object>(toContacts).ToList());
                }
                else
                {
                    var device = deviceId ?? p.DeviceId;
                    if (scope != "account") rows = rows.Where(r => r.Batch.SenderDeviceId == device);
                    rows = rows.OrderByDescending(r => r.Batch.CreatedAtUtc).ThenBy(r => r.Slot.Index).Take(Math.Clamp(limit ?? 50, 1, 200));
                }
                return Results.Ok(rows.Select(r => Row(s, r.Batch, r.Slot)).ToList());
            }
        });

        app.MapGet("/manual-transfers/lookup", (string clientTransferId, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var found = Sent(s, p.UserId!).FirstOrDefault(r => r.Slot.ClientTransferId == clientTransferId);
                if (found.Batch is null) return Auth.Error(404, "transfer_not_found");
                var (b, x) = found;
                return Results.Ok(new
                {
                    operationId = x.ClientTransferId, status = Status(b, x), activityId = x.TransferId, sizeBytes = x.WireLength,
                    contentHash = x.WireHash, batchId = b.Id, batchIndex = x.Index, senderDeviceId = b.SenderDeviceId,
                });
            }
        });

        // The receiving device's side, one transfer at a time: what is offered to it, the bytes,
        // and the ack that marks the transfer delivered.
        IEnumerable<(TransferBatch Batch, BatchSlot Slot)> Offered(Principal p, string? deviceId) =>
            s.Batches.Values.Where(b => b.Status == "committed" && b.UserId == p.UserId && b.ReceiverDeviceId == (deviceId ?? p.DeviceId))
                .SelectMany(b => b.Slots.Where(x => x.TransferId is not null && x.State == "offered").Select(x => (b, x)));

        app.MapGet("/manual-transfers/incoming", (string? deviceId, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
                return Results.Ok(Offered(p, deviceId).Where(r => r.Batch.ExpiresAtUtc > DateTimeOffset.UtcNow)
                    .OrderBy(r => r.Batch.CommittedAtUtc).ThenBy(r => r.Slot.Index).Select(r => Row(s, r.Batch, r.Slot, withEnvelope: true)).ToList());
        });

        app.MapGet("/manual-transfers/{id}/content", (string id, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var found = Offered(p, null).FirstOrDefault(r => r.Slot.TransferId == id);
                return found.Slot?.BlobHash is { } hash && File.Exists(s.BlobPath(hash))
                    ? Results.File(s.BlobPath(hash), "application/octet-stream")
                    : Auth.Error(404, "transfer_not_found");
            }
        });

        app.MapPost("/manual-transfers/{id}/ack", (string id, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var found = s.Batches.Values.Where(b => b.UserId == p.UserId && b.ReceiverDeviceId == p.DeviceId)
                    .SelectMany(b => b.Slots.Where(x => x.TransferId == id).Select(x => (Batch: b, Slot: x))).FirstOrDefault();
                if (found.Batch is null) return Auth.Error(404, "transfer_not_found");
                var (b, x) = found;
                if (x.State == "offered") { x.State = "delivered"; x.StateRevision++; b.Revision++; }
                if (b.Slots.All(slot => slot.State == "delivered")) b.Status = "delivered";
                return x.State == "delivered" ? Results.Ok(new { id, state = x.State }) : Auth.Error(409, "transfer_" + x.State);
            }
        });

        // Offers come only from contacts; this stand-in holds own-device transfers alone, so the
        // list is empty and no offer can be accepted.
        app.MapGet("/manual-transfers/offers", (HttpContext ctx) =>
            s.TryUser(ctx, null, out _, out var fail) ? Results.Ok(Array.Empty<object>()) : fail);
        app.MapPost("/manual-transfers/{id}/accept", (string id, HttpContext ctx) =>
            s.TryUser(ctx, null, out _, out var fail) ? Auth.Error(404, "offer_not_found") : fail);
        app.MapPost("/manual-transfers/{id}/decline", (string id, HttpContext ctx) =>
            s.TryUser(ctx, null, out _, out var fail) ? Auth.Error(404, "offer_not_found") : fail);

        // The sender withdraws a transfer no device has taken yet.
        app.MapPost("/manual-transfers/{id}/withdraw", (string id, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var found = Sent(s, p.UserId!).FirstOrDefault(r => r.Slot.TransferId == id);
                if (found.Batch is null) return Auth.Error(404, "transfer_not_found");
                var (b, x) = found;
                if (x.State is not ("pending" or "uploaded" or "offered"))
                    return Results.Json(new { error = "transfer_" + x.State, status = Status(b, x) }, statusCode: 409);
                x.State = "recalled"; x.StateRevision++; b.Revision++;
                if (b.Slots.All(slot => slot.State == "recalled")) b.Status = "recalled";
                return Results.Ok(new { id, status = x.State });
            }
        });
    }
}
