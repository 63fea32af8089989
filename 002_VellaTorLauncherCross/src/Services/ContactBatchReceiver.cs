using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Receives contact batches: downloads each offered item, checks its wire bytes against the
/// admission, opens it with this device's key, saves it to the batch folder, records the receipt
/// and acks it; the batch journal keeps where every slot stands.
/// </summary>
internal static class ContactBatchReceiver
{
    private const string Prefix = ManualContactBatchE2eClient.Prefix;

    /// <summary>Relay slot states after which the slot never changes.</summary>
    internal static bool IsTerminal(string? state) =>
        state?.Trim().ToLowerInvariant() is "delivered" or "declined" or "recalled" or "cancelled" or "expired" or "failed" or "revoked";

    /// <summary>
    /// One contact batch call under <paramref name="baseUrl"/> + the contact prefix. The body is read
    /// up to <paramref name="maximumBytes"/> with at most <paramref name="bodyIdleTimeout"/> between reads;
    /// with <paramref name="notFoundAsDefault"/> a 404 answers default instead of throwing.
    /// </summary>
    internal static async Task<T?> RequestJsonAsync<T>(
        ManualTransferControl control, string baseUrl, HttpMethod method, string path, object? body, CancellationToken ct,
        int maximumBytes, bool notFoundAsDefault, TimeSpan bodyIdleTimeout)
    {
        using var response = await control.Invoke(() =>
        {
            var request = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + Prefix + path);
            request.Headers.Add("X-VellaTor-Manual-E2E", "2");
            if (body is not null)
                request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, ManualContactBatchProtocol.Json))
                { Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") } };
            return request;
        }, ct);
        using var buffer = new MemoryStream();
        await CopyBodyAsync(response, buffer, maximumBytes, bodyIdleTimeout, ct);
        if (notFoundAsDefault && response.StatusCode == HttpStatusCode.NotFound) return default;
        if (!response.IsSuccessStatusCode)
        {
            string? code = null;
            try
            {
                using var error = JsonDocument.Parse(buffer.ToArray());
                code = RelayErrorBody.ReadString(error.RootElement, "code");
            }
            catch (JsonException) { }
            throw new ManualTransferE2eHttpException(response.StatusCode, code is null ? "relay_rejected" : "relay_" + code);
        }
        return JsonSerializer.Deserialize<T>(buffer.ToArray(), ManualContactBatchProtocol.Json);
    }

    private static async Task CopyBodyAsync(HttpResponseMessage response, Stream target, long maximumBytes, TimeSpan idle, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > maximumBytes) throw new InvalidDataException("Response limit exceeded.");
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        var chunk = new byte[81920];
        long total = 0;
        while (true)
        {
            // Each read gets its own idle deadline; a stalled body ends as an IOException.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(idle);
            int read;
            try { read = await source.ReadAsync(chunk, deadline.Token); }
            catch (OperationCanceledException timeout) when (!ct.IsCancellationRequested)
            {
                throw new IOException("Contact batch response body stalled.", timeout);
            }
            if (read == 0) return;
            total += read;
            if (total > maximumBytes) throw new InvalidDataException("Response limit exceeded.");
            await target.WriteAsync(chunk.AsMemory(0, read), ct);
        }
    }

    /// <summary>
    /// Re-reads a batch this account already has a journal for and brings the journal up to the
    /// relay's slot states; with <paramref name="accept"/> it also receives slots still offered.
    /// A batch the relay no longer knows keeps its journal as it is.
    /// </summary>
    internal static async Task<ContactBatchReceiveResult> ReconcileKnownAsync(
        ManualContactBatchE2eClient client, ManualTransferControl control, string batchId, TransferOperationContext context,
        ReceivedTransferStore items, ReceivedContactBatchStore batches, CancellationToken ct,
        Func<CancellationToken, Task<bool>> current, Func<string, CancellationToken, Task<bool>> mutate,
        Func<ReceivedContactBatchRecord, Task> outcome, bool accept)
    {
        var journal = batches.Find(batchId, context);
        if (journal is null) return new(null, "batch_not_received");
        try
        {
            var (manifest, envelopes) = await client.LoadOfferAsync(control, batchId, ct);
            return await ReceiveAsync(client, control, manifest, envelopes, context, items, batches, journal.ReceivedRoot,
                journal.SenderLabel, current, mutate, outcome, accept, ct);
        }
        catch (ManualTransferE2eHttpException http) when (http.Status == HttpStatusCode.NotFound)
        {
            return new(journal, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new(null, ContactBatchPollingService.DescribeCause(ex));
        }
    }

    /// <summary>Receives the offered slots of <paramref name="manifest"/> into <paramref name="receivedRoot"/> (when accepted) and journals the batch.</summary>
    internal static async Task<ContactBatchReceiveResult> ReceiveAsync(
        ManualContactBatchE2eClient client, ManualTransferControl control, ManualContactBatchManifest manifest,
        IReadOnlyList<ManualContactBatchEnvelope>? envelopes, TransferOperationContext context,
        ReceivedTransferStore items, ReceivedContactBatchStore batches, string receivedRoot, string? senderLabel,
        Func<CancellationToken, Task<bool>> current, Func<string, CancellationToken, Task<bool>> mutate,
        Func<ReceivedContactBatchRecord, Task> outcome, bool accept, CancellationToken ct)
    {
        if (!string.Equals(manifest.RecipientUserId, context.Owner, StringComparison.Ordinal))
            return new(null, "manual_e2e_batch_membership_invalid");
        var id = ManualTransferE2eProtocol.Id(manifest.BatchId);
        var journal = batches.Find(manifest.BatchId, context) ?? new ReceivedContactBatchRecord
        {
            ReceivedRoot = receivedRoot,
            FinalFolder = Path.Combine(receivedRoot, "Contact batch " + id),
            WorkFolder = Path.Combine(receivedRoot, ".vellator-receiving", id),
            SenderLabel = senderLabel,
            OwnerAccountId = context.Owner,
            RelayBaseUrl = context.Server,
            OwnerDeviceId = context.Device,
        };
        var slots = journal.Slots is { } known && known.Length == manifest.Slots.Count
            ? known.ToArray() : new ReceivedContactBatchSlot?[manifest.Slots.Count];
        var before = journal with { Slots = journal.Slots?.ToArray() };

        var pending = manifest.Slots.Where(slot => slot.State == "offered" && slots[slot.Index]?.Receipt is null).ToArray();
        if (accept && pending.Length != 0)
        {
            if (envelopes is null) return new(null, "manual_e2e_batch_membership_invalid");
            // Local files change only while the account session and lifecycle still allow it.
            if (!await mutate(manifest.Selection.SenderAccount, ct)) return new(null, "account_context_changed");
            Directory.CreateDirectory(journal.WorkFolder);
            Directory.CreateDirectory(journal.FinalFolder);
            foreach (var slot in pending)
            {
                if (!await current(ct)) return new(null, "account_context_changed");
                try
                {
                    var receipt = await ReceiveItemAsync(client, control, manifest, envelopes[slot.Index], slot, journal, context,
                        senderLabel, ct);
                    items.Add(receipt, context);
                    slots[slot.Index] = new ReceivedContactBatchSlot
                    {
                        Receipt = receipt,
                        Logical = new ContactBatchLogicalItem(receipt.OriginalFileName, receipt.SizeBytes, null),
                        Status = slot.State,
                    };
                    batches.Save(journal with { Manifest = manifest, Slots = slots });
                    // The file is saved and journaled before the relay hears about it.
                    var acked = await RequestJsonAsync<JsonElement>(control, client.BaseUrl, HttpMethod.Post,
                        "/" + id + "/items/" + slot.Index + "/ack", null, ct, 65_536, false, client.BodyIdleTimeout);
                    items.MarkAckConfirmed(receipt.Id, context);
                    slots[slot.Index] = slots[slot.Index]! with
                    {
                        Receipt = receipt with { AckState = ReceivedTransferAckState.AckComplete },
                        Status = acked.TryGetProperty("state", out var state) ? state.GetString() : "delivered",
                    };
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or CryptographicException or ManualTransferE2eException
                    or ManualTransferE2eHttpException)
                {
                    slots[slot.Index] = new ReceivedContactBatchSlot { Status = slot.State, Failed = true, Error = ContactBatchPollingService.DescribeCause(ex) };
                }
            }
            TryDelete(journal.WorkFolder);
        }
        for (var index = 0; index < slots.Length; index++)
        {
            var state = manifest.Slots[index].State;
            if (slots[index] is { } slot && slot.Receipt is not null) { if (slot.Receipt.AckState == ReceivedTransferAckState.AckComplete) slots[index] = slot with { Status = state }; }
            else if (!accept || state != "offered") slots[index] = (slots[index] ?? new ReceivedContactBatchSlot()) with { Status = state };
        }
        var saved = slots.Count(slot => slot?.Receipt is not null);
        var record = journal with
        {
            Manifest = manifest,
            Slots = slots,
            LocalVerifiedCount = saved,
            Outcome = saved == slots.Length ? "complete"
                : slots.All(slot => slot?.Receipt is not null || IsTerminal(slot?.Status) || slot?.Failed == true) ? "partial" : "pending",
        };
        batches.Save(record);
        // The outcome is published once per change of the journal.
        if (before.Manifest is null || before.Outcome != record.Outcome || before.LocalVerifiedCount != record.LocalVerifiedCount)
            await outcome(record);
        return new(record, null);
    }

    private static async Task<ReceivedTransferRecord> ReceiveItemAsync(
        ManualContactBatchE2eClient client, ManualTransferControl control, ManualContactBatchManifest manifest,
        ManualContactBatchEnvelope envelope, ManualContactBatchSlot slot, ReceivedContactBatchRecord journal,
        TransferOperationContext context, string? senderLabel, CancellationToken ct)
    {
        var admitted = manifest.Admission.Items[slot.Index];
        var item = envelope.Admission.Context;
        var wirePath = Path.Combine(journal.WorkFolder, slot.Index + ".tbe");
        var plainPath = Path.Combine(journal.WorkFolder, slot.Index + ".part");
        using (var response = await control.Invoke(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, client.BaseUrl + Prefix + "/" + ManualTransferE2eProtocol.Id(manifest.BatchId)
                + "/items/" + slot.Index + "/content");
            request.Headers.Add("X-VellaTor-Manual-E2E", "2");
            return request;
        }, ct))
        {
            if (!response.IsSuccessStatusCode) throw new ManualTransferE2eHttpException(response.StatusCode, "relay_rejected");
            await using var wire = new FileStream(wirePath, FileMode.Create, FileAccess.Write, FileShare.None);
            await CopyBodyAsync(response, wire, admitted.WireLength, client.BodyIdleTimeout, ct);
        }
        // The wire bytes must be exactly the ones the sender admitted.
        var (length, hash) = await ManualTransferOutbox.HashFileAsync(wirePath, ct);
        if (length != admitted.WireLength || hash != admitted.WireHash)
        {
            File.Delete(wirePath);
            throw new InvalidDataException("Contact batch item does not match its admission.");
        }
        var key = client.OpenItemKey(envelope).AsSpan().ToArray();
        long size;
        try { size = await ManualTransferOutbox.DecryptAsync(wirePath, plainPath, key, item.OperationId, ct); }
        catch
        {
            // A payload that does not open leaves nothing behind.
            File.Delete(plainPath);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            File.Delete(wirePath);
        }
        var (_, contentHash) = await ManualTransferOutbox.HashFileAsync(plainPath, ct);
        var target = FreePath(journal.FinalFolder, SafeName(item.FileName, slot.Index));
        File.Move(plainPath, target);
        return new ReceivedTransferRecord(slot.TransferId ?? slot.ClientTransferId, Path.GetFileName(target), senderLabel, size,
            DateTimeOffset.UtcNow.ToString("O"), target, context.Owner, context.Server, ReceivedTransferAckState.AckOwed, null,
            context.Device, context.Generation, contentHash);
    }

    private static string SafeName(string name, int index)
    {
        var file = Path.GetFileName(name.Replace('\\', '/'));
        foreach (var bad in Path.GetInvalidFileNameChars()) file = file.Replace(bad, '_');
        return string.IsNullOrWhiteSpace(file) || file is "." or ".." ? "item-" + index : file;
    }

    /// <summary>A path in <paramref name="folder"/> that no existing file uses: "name (2).ext" and so on.</summary>
    private static string FreePath(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        for (var n = 2; File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
        return path;
    }

    private static void TryDelete(string folder)
    {
        try { if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
