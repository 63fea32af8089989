// Stand-in for the remote relay server, which is not part of this product: manual transfer batches
// to a contact (prefix /manual-transfer-contact-batches/v1): preflight (targets), create, lookup,
// manifest, per-item encrypted uploads, commit, recall, cancel, sent list, and the recipient's side
// (incoming list, decline, download, ack). A contact is anyone sharing a folder with the caller,
// neither side blocking the other. A key set is an account device's published E2E public key.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RelayServer;

public sealed class ContactBatchSlot
{
    public int Index { get; init; }
    public string ClientTransferId { get; init; } = "";
    public string EnvelopeDigest { get; init; } = "";
    public long WireLength { get; init; }
    public string WireHash { get; init; } = "";
    public string? TransferId { get; set; }
    public string? BlobHash { get; set; }
    public string State { get; set; } = "pending";
    public long StateRevision { get; set; }
    public DateTimeOffset? VerifiedAtUtc { get; set; }
}

public sealed class ContactBatch
{
    public required string Id { get; init; }
    public required string ClientBatchId { get; init; }
    public required string SenderUserId { get; init; }
    public required string RecipientUserId { get; init; }
    public required JsonElement Selection { get; init; }
    public required JsonElement Admission { get; init; }
    public required JsonElement Envelopes { get; init; }
    public required string ManifestIdentity { get; init; }
    public required string SelectionIdentity { get; init; }
    public required long Generation { get; init; }
    public required object SenderKeys { get; init; }
    public required object RecipientKeys { get; init; }
    public required List<ContactBatchSlot> Slots { get; init; }
    public DateTimeOffset CreatedAtUtc { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAtUtc => CreatedAtUtc.AddDays(7);
    public string Status { get; set; } = "open";
    public long Revision { get; set; } = 1;
}

public static class ContactBatchRoutes
{
    const string Prefix = "/manual-transfer-contact-batches/v1";
    const int MaxItems = 100;

    static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    static void Touch(ContactBatch b, ContactBatchSlot slot, string state) { slot.State = state; slot.StateRevision++; b.Revision++; }

    static object Summary(ContactBatch b) => new
    {
        batchId = b.Id, manifestIdentity = b.ManifestIdentity, status = b.Status, createdAtUtc = b.CreatedAtUtc.ToString("O"), originalItemCount = b.Slots.Count,
    };

    static string SelectedName(ContactBatch b, int index) =>
        b.Selection.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array && index < items.GetArrayLength()
            ? Str(items[index], "fileName") ?? "" : "";

    static object Manifest(ContactBatch b, bool recipient) => new
    {
        batchId = b.Id, manifestIdentity = b.ManifestIdentity, recipientUserId = b.RecipientUserId, selection = b.Selection, admission = b.Admission,
        slots = b.Slots.Select(x => new
        {
            index = x.Index, clientTransferId = x.ClientTransferId, transferId = x.TransferId, envelopeDigest = x.EnvelopeDigest, state = x.State,
            stateRevision = x.StateRevision, deliveryEvidence = x.State == "delivered" ? "receiver-ack" : null, verifiedAtUtc = x.VerifiedAtUtc,
            path = SelectedName(b, x.Index), declaredByteLength = x.WireLength,
            // What the viewer may still do with the slot: the sender recalls until delivery, the recipient downloads an offered one.
            allowedActions = recipient
                ? (x.State == "offered" ? new[] { "download" } : Array.Empty<string>())
                : (x.State is "pending" or "uploaded" or "offered" ? new[] { "recall" } : Array.Empty<string>()),
        }),
        status = b.Status, createdAtUtc = b.CreatedAtUtc, expiresAtUtc = b.ExpiresAtUtc, manifestRevision = b.Revision,
        // Only the recipient gets the sealed item keys.
        envelopes = recipient && b.Status != "open" ? b.Envelopes : (JsonElement?)null,
    };

    public static void MapContactBatches(this WebApplication app, RelayState s)
    {
        var batches = s.ContactBatches;

        bool TryDevice(HttpContext ctx, out Principal p, out IResult fail)
        {
            if (!s.TryUser(ctx, null, out p, out fail)) return false;
            if (p.DeviceId is not null) return true;
            fail = Auth.Error(401, "device_required", "This call needs a signed-in device.");
            return false;
        }
        ContactBook? Book(string userId) => s.ContactBooks.GetValueOrDefault(userId);
        bool AreContacts(string a, string b) =>
            a != b && s.Folders.Values.Any(f => f.Members.ContainsKey(a) && f.Members.ContainsKey(b))
            && Book(a)?.Blocked.Contains(b) != true && Book(b)?.Blocked.Contains(a) != true
            && Book(a)?.Removed.Contains(b) != true;
        long Generation(string a, string b) => (Book(a)?.Revision ?? 0) + (Book(b)?.Revision ?? 0);
        // The account's key set: the given device's key, else its most recently seen device with one.
        Device? KeyDevice(string userId, string? deviceId) =>
            s.Devices.Values.Where(d => d.UserId == userId && !d.Revoked && d.E2ePublicKey is not null)
                .OrderByDescending(d => d.Id == deviceId).ThenByDescending(d => d.LastSeenAtUtc).FirstOrDefault();
        object Keys(string userId, Device d) => new
        {
            participantId = userId, keySetId = d.Id, keySetHash = Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(d.E2ePublicKey!))).ToLowerInvariant(),
            epoch = d.KeyRevision, receivePublicKey = d.E2ePublicKey,
        };
        ContactBatch? Sent(Principal p, string id) => batches.TryGetValue(id, out var b) && b.SenderUserId == p.UserId ? b : null;
        ContactBatch? Offered(Principal p, string id) =>
            batches.TryGetValue(id, out var b) && b.RecipientUserId == p.UserId && b.Status != "open" ? b : null;
        IResult Page(IEnumerable<ContactBatch> list, int? limit, string? cursor)
        {
            var skip = int.TryParse(cursor, out var c) ? c : 0;
            var take = Math.Clamp(limit ?? MaxItems, 1, MaxItems);
            var all = list.OrderByDescending(b => b.CreatedAtUtc).ToList();
            return Results.Ok(new { batches = all.Skip(skip).Take(take).Select(Summary).ToList(), nextCursor = skip + take < all.Count ? (skip + take).ToString() : null });
        }

        app.MapGet(Prefix + "/targets", (HttpContext ctx, string recipientUserId, string? trust) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var sender = KeyDevice(p.UserId!, p.DeviceId);
                var recipient = KeyDevice(recipientUserId, null);
                var eligible = AreContacts(p.UserId!, recipientUserId) && sender is not null && recipient is not null;
                return Results.Ok(new
                {
                    eligible, recipientUserId, maxItemsPerBatch = MaxItems, maxWireBytesPerItem = RelayState.MaxUploadBytes,
                    maxWireBytesPerBatch = s.FreeRelayBytes, relationshipPermissionGeneration = Generation(p.UserId!, recipientUserId),
                    sender = sender is null ? null : Keys(p.UserId!, sender), recipient = recipient is null ? null : Keys(recipientUserId, recipient),
                });
            }
        });

        // Create: ManualContactBatchCreate {clientBatchId, recipientUserId, selection, admission, envelopes}.
        // The manifest identity is the SHA-256 of the admission's JSON as sent; a repeated client batch id returns its batch.
        app.MapPost(Prefix, async (HttpContext ctx) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var body = doc.RootElement;
            var clientBatchId = Str(body, "clientBatchId");
            var recipientUserId = Str(body, "recipientUserId");
            if (clientBatchId is null || recipientUserId is null || !body.TryGetProperty("selection", out var selection)
                || !body.TryGetProperty("admission", out var admission) || !body.TryGetProperty("envelopes", out var envelopes)
                || envelopes.ValueKind != JsonValueKind.Array || !admission.TryGetProperty("items", out var admitted)
                || admitted.ValueKind != JsonValueKind.Array || !selection.TryGetProperty("items", out var selected) || selected.ValueKind != JsonValueKind.Array)
                return Auth.Error(400, "invalid_batch");
            var selectionIdentity = Sha(selection.GetRawText());
            var count = selected.GetArrayLength();
            if (count is 0 or > MaxItems || admitted.GetArrayLength() != count || envelopes.GetArrayLength() != count
                || Str(admission, "selectionIdentity") != selectionIdentity || Str(selection, "clientBatchId") != clientBatchId
                || Str(selection, "senderAccount") != p.UserId || Str(selection, "receiverAccount") != recipientUserId)
                return Auth.Error(400, "invalid_batch_items");
            var slots = new List<ContactBatchSlot>();
            for (var n = 0; n < count; n++)
            {
                var item = admitted[n];
                var envelopeAdmission = envelopes[n].TryGetProperty("admission", out var ea) ? ea : default;
                if (item.GetProperty("index").GetInt32() != n || selected[n].GetProperty("index").GetInt32() != n
                    || envelopeAdmission.ValueKind != JsonValueKind.Object || Str(item, "envelopeDigest") != Sha(envelopeAdmission.GetRawText())
                    || item.GetProperty("wireLength").GetInt64() != selected[n].GetProperty("wireLength").GetInt64())
                    return Auth.Error(400, "invalid_batch_items");
                if (item.GetProperty("wireLength").GetInt64() > RelayState.MaxUploadBytes) return Auth.Error(413, "max_upload_size_exceeded");
                slots.Add(new ContactBatchSlot
                {
                    Index = n, ClientTransferId = Str(selected[n], "clientTransferId") ?? "", EnvelopeDigest = Str(item, "envelopeDigest")!,
                    WireLength = item.GetProperty("wireLength").GetInt64(), WireHash = Str(item, "wireHash") ?? "",
                });
            }
            lock (s.Gate)
            {
                var existing = batches.Values.FirstOrDefault(b => b.SenderUserId == p.UserId && b.ClientBatchId == clientBatchId);
                if (existing is not null) return Results.Ok(new { id = existing.Id });
                if (!AreContacts(p.UserId!, recipientUserId)) return Auth.Error(404, "batch_contact_not_ready");
                var sender = KeyDevice(p.UserId!, p.DeviceId);
                var recipient = KeyDevice(recipientUserId, null);
                var generation = Generation(p.UserId!, recipientUserId);
                var recipientHash = recipient is null ? null : Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(recipient.E2ePublicKey!))).ToLowerInvariant();
                // The selection must be sealed to the keys and permission generation in force now.
                if (sender is null || recipient is null || Str(selection, "receiverKeyHash") != recipientHash
                    || !selection.TryGetProperty("relationshipPermissionGeneration", out var g) || g.GetInt64() != generation)
                    return Auth.Error(409, "batch_key_or_permission_changed");
                var batch = new ContactBatch
                {
                    Id = RelayState.NewId(), ClientBatchId = clientBatchId, SenderUserId = p.UserId!, RecipientUserId = recipientUserId,
                    Selection = selection.Clone(), Admission = admission.Clone(), Envelopes = envelopes.Clone(), ManifestIdentity = Sha(admission.GetRawText()),
                    SelectionIdentity = selectionIdentity, Generation = generation, SenderKeys = Keys(p.UserId!, sender),
                    RecipientKeys = Keys(recipientUserId, recipient), Slots = slots,
                };
                batches[batch.Id] = batch;
                return Results.Ok(new { id = batch.Id });
            }
        });

        app.MapGet(Prefix + "/lookup", (HttpContext ctx, string clientBatchId) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var b = batches.Values.FirstOrDefault(x => x.SenderUserId == p.UserId && x.ClientBatchId == clientBatchId);
                return b is null
                    ? Results.Ok(new { outcome = "not_found", clientBatchId })
                    : Results.Ok(new
                    {
                        outcome = "found", clientBatchId, batchId = b.Id, recipientUserId = b.RecipientUserId, manifestIdentity = b.ManifestIdentity,
                        selectionIdentity = b.SelectionIdentity, relationshipPermissionGeneration = b.Generation, sender = b.SenderKeys, recipient = b.RecipientKeys,
                        status = b.Status,
                        // The sender's recovery view of the same batch (as /history lists it): its slots and their states.
                        route = "contact-account", itemCount = b.Slots.Count, createdAtUtc = b.CreatedAtUtc,
                        committedAtUtc = b.Status == "open" ? (DateTimeOffset?)null : b.CreatedAtUtc, expiresAtUtc = b.ExpiresAtUtc,
                        retainUntilUtc = b.ExpiresAtUtc, manifestRevision = b.Revision,
                        slots = b.Slots.Select(x => new
                        {
                            index = x.Index, clientTransferId = x.ClientTransferId, transferId = x.TransferId, wireLength = x.WireLength,
                            wireHash = x.WireHash, envelopeDigest = x.EnvelopeDigest, state = x.State, stateRevision = x.StateRevision,
                            deliveryEvidence = x.State == "delivered" ? "receiver-ack" : null, verifiedAtUtc = x.VerifiedAtUtc,
                        }),
                    });
            }
        });

        app.MapGet(Prefix + "/sent", (HttpContext ctx, int? limit, string? cursor) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate) return Page(batches.Values.Where(b => b.SenderUserId == p.UserId), limit, cursor);
        });

        // The sender's batches as recovery lookups (newest first, optionally to one recipient); the
        // cursor is the number of batches already listed.
        app.MapGet(Prefix + "/history", (HttpContext ctx, int? limit, string? cursor, string? recipientUserId) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            var skip = int.TryParse(cursor, out var c) ? c : 0;
            var take = Math.Clamp(limit ?? MaxItems, 1, MaxItems);
            string FileName(ContactBatch b, int index) =>
                b.Selection.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array && index < items.GetArrayLength()
                && items[index].TryGetProperty("fileName", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString()! : "";
            lock (s.Gate)
            {
                var mine = batches.Values.Where(b => b.SenderUserId == p.UserId && (recipientUserId is null || b.RecipientUserId == recipientUserId))
                    .OrderByDescending(b => b.CreatedAtUtc).ToList();
                var page = mine.Skip(skip).Take(take).Select(b => new
                {
                    schemaVersion = 1, outcome = "found", clientBatchId = b.ClientBatchId, route = "contact-account", receiverDeviceId = (string?)null,
                    batchId = b.Id, manifestIdentity = b.ManifestIdentity, itemCount = b.Slots.Count, createdAtUtc = b.CreatedAtUtc,
                    committedAtUtc = b.Status == "open" ? (DateTimeOffset?)null : b.CreatedAtUtc, expiresAtUtc = b.ExpiresAtUtc, retainUntilUtc = b.ExpiresAtUtc,
                    manifestRevision = b.Revision, status = b.Status,
                    slots = b.Slots.Select(x => new
                    {
                        index = x.Index, clientTransferId = x.ClientTransferId, transferId = x.TransferId, fileName = FileName(b, x.Index), wireLength = x.WireLength,
                        wireHash = x.WireHash, envelopeDigest = x.EnvelopeDigest, state = x.State, stateRevision = x.StateRevision,
                        deliveryEvidence = x.State == "delivered" ? "receiver-ack" : null, verifiedAtUtc = x.VerifiedAtUtc,
                    }),
                }).ToList();
                return Results.Ok(new { batches = page, nextCursor = skip + take < mine.Count ? (skip + take).ToString() : null });
            }
        });

        app.MapGet(Prefix + "/incoming", (HttpContext ctx, int? limit, string? cursor) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate) return Page(batches.Values.Where(b => b.RecipientUserId == p.UserId && b.Status != "open"), limit, cursor);
        });

        app.MapGet(Prefix + "/{id}", (HttpContext ctx, string id) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (Sent(p, id) is { } mine) return Results.Ok(Manifest(mine, false));
                return Offered(p, id) is { } offered ? Results.Ok(Manifest(offered, true)) : Auth.Error(404, "batch_not_found");
            }
        });

        app.MapPost(Prefix + "/{id}/items/{index:int}", async (HttpContext ctx, string id, int index) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            if (ctx.Request.Headers["X-VellaTor-Manual-Admission"].FirstOrDefault() is not { Length: > 0 }) return Auth.Error(400, "admission_required");
            var form = await ctx.Request.ReadFormAsync();
            var upload = form.Files.GetFile("file");
            if (upload is null) return Auth.Error(400, "file_required");
            lock (s.Gate)
            {
                var b = Sent(p, id);
                if (b is null) return Auth.Error(404, "batch_not_found");
                if (b.Status != "open") return Auth.Error(409, "batch_not_open");
                if (index < 0 || index >= b.Slots.Count || form["clientTransferId"] != b.Slots[index].ClientTransferId
                    || form["admissionDigest"] != b.Slots[index].EnvelopeDigest)
                    return Auth.Error(400, "batch_binding_mismatch");
            }
            var temp = Path.Combine(s.DataDir, "blobs", "tmp-" + RelayState.NewId());
            await using (var file = File.Create(temp)) await upload.CopyToAsync(file);
            string hash;
            await using (var read = File.OpenRead(temp)) hash = Convert.ToHexString(await SHA256.HashDataAsync(read)).ToLowerInvariant();
            lock (s.Gate)
            {
                var b = batches[id];
                var slot = b.Slots[index];
                if (upload.Length != slot.WireLength || !string.Equals(hash, slot.WireHash, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temp);
                    return Auth.Error(422, "wire_mismatch", "The uploaded bytes differ from the admitted length or hash.");
                }
                File.Move(temp, s.BlobPath(hash), overwrite: true);
                slot.BlobHash = hash;
                slot.TransferId ??= RelayState.NewId();
                slot.VerifiedAtUtc = DateTimeOffset.UtcNow;
                Touch(b, slot, "uploaded");
                return Results.Ok(new { transferId = slot.TransferId });
            }
        });

        // Commit and recall name the manifest identity they act on ({manifestIdentity}); a different one is refused.
        async Task<bool> SameManifest(HttpContext ctx, ContactBatch b)
        {
            if (ctx.Request.ContentLength is null or 0) return true;
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var named = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("manifestIdentity", out var m) ? m : default;
            return named.ValueKind is not JsonValueKind.String || named.GetString() == b.ManifestIdentity;
        }

        app.MapPost(Prefix + "/{id}/commit", async (HttpContext ctx, string id) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            ContactBatch? b;
            lock (s.Gate) b = Sent(p, id);
            if (b is null) return Auth.Error(404, "batch_not_found");
            if (!await SameManifest(ctx, b)) return Auth.Error(409, "manifest_identity_mismatch");
            lock (s.Gate)
            {
                if (b.Status == "offered") return Results.Ok(new { id = b.Id, status = b.Status });
                if (b.Status != "open") return Auth.Error(409, "batch_not_open");
                if (b.Slots.Any(x => x.State != "uploaded")) return Auth.Error(409, "batch_incomplete");
                foreach (var slot in b.Slots) Touch(b, slot, "offered");
                // A committed contact batch is offered to its recipient until it accepts (downloads) or declines.
                b.Status = "offered";
                return Results.Ok(new { id = b.Id, status = b.Status });
            }
        });

        app.MapPost(Prefix + "/{id}/recall", async (HttpContext ctx, string id) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            ContactBatch? b;
            lock (s.Gate) b = Sent(p, id);
            if (b is null) return Auth.Error(404, "batch_not_found");
            if (!await SameManifest(ctx, b)) return Auth.Error(409, "manifest_identity_mismatch");
            lock (s.Gate)
            {
                foreach (var slot in b.Slots.Where(x => x.State is "pending" or "uploaded" or "offered")) Touch(b, slot, "recalled");
                if (b.Slots.All(x => x.State == "recalled")) b.Status = "recalled";
                return Results.Ok(Manifest(b, false));
            }
        });

        app.MapDelete(Prefix + "/{id}", (HttpContext ctx, string id) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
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

        app.MapPost(Prefix + "/{id}/decline", (HttpContext ctx, string id) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var b = Offered(p, id);
                if (b is null) return Auth.Error(404, "batch_not_found");
                foreach (var slot in b.Slots.Where(x => x.State == "offered")) Touch(b, slot, "declined");
                if (b.Slots.All(x => x.State is "declined" or "recalled")) b.Status = "declined";
                return Results.Ok(new { id = b.Id, status = b.Status });
            }
        });

        app.MapGet(Prefix + "/{id}/items/{index:int}/content", (HttpContext ctx, string id, int index) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var b = Offered(p, id);
                if (b is null || index < 0 || index >= b.Slots.Count || b.Slots[index].State != "offered") return Auth.Error(404, "transfer_not_found");
                return Results.File(s.BlobPath(b.Slots[index].BlobHash!), "application/octet-stream");
            }
        });

        app.MapPost(Prefix + "/{id}/items/{index:int}/ack", (HttpContext ctx, string id, int index) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var b = Offered(p, id);
                if (b is null || index < 0 || index >= b.Slots.Count) return Auth.Error(404, "transfer_not_found");
                var slot = b.Slots[index];
                if (slot.State == "offered") Touch(b, slot, "delivered");
                if (b.Slots.All(x => x.State == "delivered")) b.Status = "delivered";
                return Results.Ok(new { transferId = slot.TransferId, state = slot.State });
            }
        });
    }
}
