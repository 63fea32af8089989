// Stand-in for the remote relay server, which is not part of this product: own-device manual
// transfer batches (targets, create, per-item encrypted uploads, commit, lookup, history, recall,
// cancel), staged item bodies, and the receiving device's side (incoming list, download, ack).
using System.Security.Cryptography;
using System.Text.Json;

namespace RelayServer;

public sealed record BatchSlot(int Index, string FileName, long WireLength, string WireHash, string? EnvelopeDigest)
{
    public string ClientTransferId { get; set; } = "";
    public string? TransferId { get; set; }
    public string? BlobHash { get; set; }
    public string? Envelope { get; set; }
    public string State { get; set; } = "pending";
    public long StateRevision { get; set; }
    public DateTimeOffset? VerifiedAtUtc { get; set; }
}

public sealed class TransferBatch
{
    public required string Id { get; init; }
    public required string ClientBatchId { get; init; }
    public required string UserId { get; init; }
    public required string SenderDeviceId { get; init; }
    public required string ReceiverDeviceId { get; init; }
    public required List<BatchSlot> Slots { get; init; }
    public DateTimeOffset CreatedAtUtc { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CommittedAtUtc { get; set; }
    public string Status { get; set; } = "open";
    public long Revision { get; set; } = 1;
    public DateTimeOffset ExpiresAtUtc => CreatedAtUtc.AddHours(72);
}

public static class TransferRoutes
{
    const string Prefix = "/manual-transfer-batches";
    const int MaxItems = 100;

    static object Lookup(TransferBatch b) => new
    {
        schemaVersion = 1, outcome = "found", clientBatchId = b.ClientBatchId, route = "own-device", receiverDeviceId = b.ReceiverDeviceId,
        batchId = b.Id, manifestIdentity = (string?)null, itemCount = b.Slots.Count, createdAtUtc = b.CreatedAtUtc, committedAtUtc = b.CommittedAtUtc,
        expiresAtUtc = b.ExpiresAtUtc, retainUntilUtc = b.ExpiresAtUtc.AddDays(30), manifestRevision = b.Revision, status = b.Status,
        slots = b.Slots.Select(x => new
        {
            index = x.Index, clientTransferId = x.ClientTransferId, transferId = x.TransferId, fileName = x.FileName, wireLength = x.WireLength,
            wireHash = x.WireHash, envelopeDigest = x.EnvelopeDigest, state = x.State, stateRevision = x.StateRevision,
            deliveryEvidence = x.State == "delivered" ? "receiver-ack" : null, verifiedAtUtc = x.VerifiedAtUtc,
        }),
    };

    static void Touch(TransferBatch b, BatchSlot slot, string state) { slot.State = state; slot.StateRevision++; b.Revision++; }

    public static void MapTransfers(this WebApplication app, RelayState s)
    {
        var batches = s.Batches;
        var stagedDir = Directory.CreateDirectory(Path.Combine(s.DataDir, "staged-bodies")).FullName;

        // The caller's own batch (sender side) or null.
        TransferBatch? Sent(Principal p, string id) => batches.TryGetValue(id, out var b) && b.UserId == p.UserId && b.SenderDeviceId == p.DeviceId ? b : null;

        app.MapGet(Prefix + "/targets", (HttpContext ctx) =>
        {
            if (!s.TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
                return Results.Ok(new
                {
                    devices = s.Devices.Values.Where(d => d.UserId == p.UserId && !d.Revoked && d.Id != p.DeviceId).Select(d => new
                    {
                        deviceId = d.Id, name = d.Name, platform = d.Platform, capabilities = new[] { "manual-transfer-batch-v1" },
                        maxItemsPerBatch = MaxItems, maxBytesPerItem = RelayState.MaxUploadBytes, maxBytesPerBatch = s.FreeRelayBytes,
                    }),
                });
        });

        // Create: {batch_identity, recipient_identity, item_count, items[{index, file, wire_length, digest, admission, envelope_digest}]}.
        // A repeated batch_identity returns the batch already made for it.
        app.MapPost(Prefix, async (HttpContext ctx) =>
        {
            if (!s.TryDevice(ctx, out var p, out var fail)) return fail;
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var body = doc.RootElement;
            string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var clientBatchId = Str(body, "batch_identity");
            var receiver = Str(body, "recipient_identity");
            if (clientBatchId is null || receiver is null || !body.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                return Auth.Error(400, "invalid_batch");
            var slots = items.EnumerateArray().Select(i => new BatchSlot(i.GetProperty("index").GetInt32(), Str(i, "file") ?? "",
                i.GetProperty("wire_length").GetInt64(), Str(i, "digest") ?? "", Str(i, "envelope_digest"))).ToList();
            if (slots.Count is 0 or > MaxItems || body.GetProperty("item_count").GetInt32() != slots.Count
                || slots.Select((x, n) => x.Index == n && x.FileName.Length > 0 && x.WireHash.Length > 0).Contains(false))
                return Auth.Error(400, "invalid_batch_items");
            if (slots.Any(x => x.WireLength > RelayState.MaxUploadBytes)) return Auth.Error(413, "max_upload_size_exceeded");
            lock (s.Gate)
            {
                var existing = batches.Values.FirstOrDefault(b => b.UserId == p.UserId && b.ClientBatchId == clientBatchId);
                if (existing is not null) return Results.Ok(new { id = existing.Id });
                if (!s.Devices.TryGetValue(receiver, out var device) || device.UserId != p.UserId || device.Revoked || device.Id == p.DeviceId)
                    return Auth.Error(404, "batch_target_unavailable");
                var batch = new TransferBatch { Id = RelayState.NewId(), ClientBatchId = clientBatchId, UserId = p.UserId!, SenderDeviceId = p.DeviceId!, ReceiverDeviceId = receiver, Slots = slots };
                batches[batch.Id] = batch;
                return Results.Ok(new { id = batch.Id });
            }
        });

        app.MapGet(Prefix + "/lookup", (HttpContext ctx, string clientBatchId) =>
        {
            if (!s.TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var b = batches.Values.FirstOrDefault(x => x.UserId == p.UserId && x.ClientBatchId == clientBatchId);
                return b is not null ? Results.Ok(Lookup(b))
                    : Results.Ok(new { schemaVersion = 1, outcome = "not_found", clientBatchId, route = "own-device", itemCount = 0, slots = Array.Empty<object>() });
            }
        });

        // Newest first; the cursor is the number of batches already listed.
        app.MapGet(Prefix + "/history", (HttpContext ctx, int? limit, string? cursor) =>
        {
            if (!s.TryDevice(ctx, out var p, out var fail)) return fail;
            var skip = int.TryParse(cursor, out var c) ? c : 0;
            var take = Math.Clamp(limit ?? MaxItems, 1, MaxItems);
            lock (s.Gate)
            {
                var mine = batches.Values.Where(b => b.UserId == p.UserId).OrderByDescending(b => b.CreatedAtUtc).ToList();
                var page = mine.Skip(skip).Take(take).Select(Lookup).ToList();
                return Results.Ok(new { batches = page, nextCursor = skip + take < mine.Count ? (skip + take).ToString() : null });
            }
        });

        // A staged multipart body, named later by an item upload's X-VellaTor-Staged-Body header.
        app.MapPut("/manual-transfer-staged-bodies/{id}", async (HttpContext ctx, string id) =>
        {
            if (!s.TryDevice(ctx, out _, out var fail)) return fail;
            if (id.Length != 64 || !id.All(Uri.IsHexDigit)) return Auth.Error(400, "invalid_staged_body");
            await using (var file = File.Create(Path.Combine(stagedDir, id))) await ctx.Request.Body.CopyToAsync(file);
            await File.WriteAllTextAsync(Path.Combine(stagedDir, id + ".type"), ctx.Request.ContentType ?? "");
            return Results.Ok(new { id });
        });

        app.MapPost(Prefix + "/{id}/items/{index:int}", async (HttpContext ctx, string id, int index) =>
        {
            if (!s.TryDevice(ctx, out var p, out var fail)) return fail;
            if (ctx.Request.Headers["X-VellaTor-Manual-Admission"].FirstOrDefault() is not { Length: > 0 }) return Auth.Error(400, "admission_required");
            if (ctx.Request.Headers["X-VellaTor-Staged-Body"].FirstOrDefault() is { } stagedId)
            {
                var path = Path.Combine(stagedDir, Path.GetFileName(stagedId));
                if (!File.Exists(path)) return Auth.Error(404, "staged_body_missing");
                ctx.Request.ContentType = await File.ReadAllTextAsync(path + ".type");
                ctx.Request.Body = File.OpenRead(path);
                ctx.Response.RegisterForDispose(ctx.Request.Body);
            }
            var form = await ctx.Request.ReadFormAsync();
            var upload = form.Files.GetFile("file");
            if (upload is null) return Auth.Error(400, "file_required");
            lock (s.Gate)
            {
                var b = Sent(p, id);
                if (b is null) return Auth.Error(404, "batch_not_found");
                if (b.Status != "open") return Auth.Error(409, "batch_not_open");
                if (index < 0 || index >= b.Slots.Count || form["batchIndex"] != index.ToString() || form["clientBatchId"] != b.ClientBatchId
                    || form["receiverDeviceId"] != b.ReceiverDeviceId)
                    return Auth.Error(400, "batch_binding_mismatch");
            }
            var temp = Path.Combine(s.DataDir, "blobs", "tmp-" + RelayState.NewId());
            await using (var file = File.Create(temp)) await upload.CopyToAsync(file);
            string hash;
            await using (var read = File.OpenRead(temp)) hash = Convert.ToHexString(await SHA256.HashDataAsync(read));
            lock (s.Gate)
            {
                var slot = batches[id].Slots[index];
                if (upload.Length != slot.WireLength || !string.Equals(hash, slot.WireHash, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temp);
                    return Auth.Error(422, "wire_mismatch", "The uploaded bytes differ from the admitted length or hash.");
                }
                File.Move(temp, s.BlobPath(hash), overwrite: true);
                slot.ClientTransferId = form["clientTransferId"].ToString();
                slot.Envelope = form["e2e"].ToString();
                slot.BlobHash = hash;
                slot.TransferId ??= RelayState.NewId();
                slot.VerifiedAtUtc = DateTimeOffset.UtcNow;
                Touch(batches[id], slot, "uploaded");
                return Results.Ok(new { id = slot.TransferId });
            }
        });

        app.MapPost(Prefix + "/{id}/commit", (HttpContext ctx, string id) =>
        {
            if (!s.TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var b = Sent(p, id);
                if (b is null) return Auth.Error(404, "batch_not_found");
                if (b.Status == "committed") return Results.Ok(new { id = b.Id, status = b.Status });
                if (b.Status != "open") return Auth.Error(409, "batch_not_open");
                if (b.Slots.Any(x => x.State != "uploaded")) return Auth.Error(409, "batch_incomplete");
                foreach (var slot in b.Slots) Touch(b, slot, "offered");
                b.Status = "committed";
                b.CommittedAtUtc = DateTimeOffset.UtcNow;
                return Results.Ok(new { id = b.Id, status = b.Status });
            }
        });

        // Withdraws every slot the receiver has not acknowledged yet.
        app.MapPost(Prefix + "/{id}/recall", (HttpContext ctx, string id) =>
        {
            if (!s.TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var b = Sent(p, id);
                if (b is null) return Auth.Error(404, "batch_not_found");
                foreach (var slot in b.Slots.Where(x => x.State is "pending" or "uploaded" or "offered")) Touch(b, slot, "recalled");
                if (b.Slots.All(x => x.State == "recalled")) b.Status = "recalled";
                return Results.Ok(Lookup(b));
            }
        });

        app.MapDelete(Prefix + "/{id}", (HttpContext ctx, string id) =>
        {
            if (!s.TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var b = Sent(p, id);
                if (b is null) return Auth.Error(404, "batch_not_found");
                if (b.Status != "open") return Auth.Error(409, "batch_not_open");
                foreach (var slot in b.Slots) Touch(b, slot, "cancelled");
                b.Status = "cancelled";
                return Results.Ok(new { id = b.Id, status = b.Status });
            }
        });

        // Receiving device: committed batches addressed to it, with the slots still offered.
        app.MapGet(Prefix + "/incoming", (HttpContext ctx) =>
        {
            if (!s.TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
                return Results.Ok(new
                {
                    batches = batches.Values.Where(b => b.Status == "committed" && b.ReceiverDeviceId == p.DeviceId && b.UserId == p.UserId)
                        .Select(b => new
                        {
                            batchId = b.Id, senderDeviceId = b.SenderDeviceId, committedAtUtc = b.CommittedAtUtc,
                            items = b.Slots.Where(x => x.State == "offered").Select(x => new
                            {
                                index = x.Index, transferId = x.TransferId, clientTransferId = x.ClientTransferId, fileName = x.FileName,
                                wireLength = x.WireLength, wireHash = x.WireHash, e2e = x.Envelope,
                            }),
                        }),
                });
        });

        TransferBatch? Received(Principal p, string id) =>
            batches.TryGetValue(id, out var b) && b.Status == "committed" && b.ReceiverDeviceId == p.DeviceId && b.UserId == p.UserId ? b : null;

        app.MapGet(Prefix + "/{id}/items/{index:int}/content", (HttpContext ctx, string id, int index) =>
        {
            if (!s.TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var b = Received(p, id);
                if (b is null || index < 0 || index >= b.Slots.Count || b.Slots[index].State != "offered") return Auth.Error(404, "transfer_not_found");
                return Results.File(s.BlobPath(b.Slots[index].BlobHash!), "application/octet-stream");
            }
        });

        app.MapPost(Prefix + "/{id}/items/{index:int}/ack", (HttpContext ctx, string id, int index) =>
        {
            if (!s.TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var b = Received(p, id);
                if (b is null || index < 0 || index >= b.Slots.Count) return Auth.Error(404, "transfer_not_found");
                var slot = b.Slots[index];
                if (slot.State == "offered") Touch(b, slot, "delivered");
                if (b.Slots.All(x => x.State == "delivered")) b.Status = "delivered";
                return Results.Ok(new { id = slot.TransferId, state = slot.State });
            }
        });
    }
}
