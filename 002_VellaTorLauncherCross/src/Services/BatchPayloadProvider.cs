/*
 * Prepares, recovers, checks and releases encrypted batch-send payloads for either a personal
 * destination or a contact destination; the contact path is taken whenever a contact client was
 * supplied, and there is no mixing of the two. PrepareAsync fingerprints every source file,
 * registers outbox references, runs a preflight, prepares and verifies each item's wire file, then
 * hands off to CompletePreparedAsync to build the create body. Every stage passes a new snapshot
 * through the caller's checkpoint function and carries on with the snapshot it returns.
 * RecoverPreparedAsync rebuilds the same prepared state from locally stored items instead of
 * minting new admissions. ValidateForMutationAsync, LoadItemAsync and VerifyWireAsync recheck
 * keys, epochs, digests and wire files before later use, while CanReleaseExpired,
 * SweepExpiredAsync and ReleaseAsync handle cleanup.
 */
using System.Text.Json;
using System.Security.Cryptography;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Personal or contact provider with no mixed fallback.</summary>
internal sealed class BatchPayloadProvider(
    ManualTransferE2eClient own,
    ManualTransferControl control,
    ManualContactBatchE2eClient? contact = null) : IBatchPayloadProvider
{
    /// <summary>
    /// Personal client; used on both paths for CheckCurrent, Relay and DeviceId, and for every
    /// other call when no contact client is set.
    /// </summary>
    private readonly ManualTransferE2eClient _own = own;
    /// <summary>
    /// When non-null, every branch in this class takes the contact path.
    /// </summary>
    private readonly ManualContactBatchE2eClient? _contact = contact;
    /// <summary>
    /// Passed through to each preflight, preparation and binding lookup call.
    /// </summary>
    private readonly ManualTransferControl _control = control;

    /// <summary>
    /// Rejects a link before comparing, so a link never counts as unchanged even if the size and
    /// stamp happen to match.
    /// </summary>
    internal static bool SourceUnchanged(string path, long length, long stamp) =>
        !DesktopFileSelectionValidator.IsLink(path) && SourceUnchanged(new FileInfo(path), length, stamp);

    /// <summary>
    /// Runs the read and turns an access denial into BatchSourceUnreadableException only when a
    /// fresh open of the source is also denied. Otherwise the exception filter is false and the
    /// original exception propagates untouched.
    /// </summary>
    internal static async Task<T> ReadSourceAsync<T>(
        string sourcePath,
        Func<Task<T>> read)
    {
        try { return await read(); }
        catch (UnauthorizedAccessException cause) when (SourceUnreadable(sourcePath))
        { throw new BatchSourceUnreadableException(cause); }
    }
    private static bool SourceUnreadable(string sourcePath)
    {
        // A link is never reclassified. Only a source that the sequential
        // read itself refuses with an access denial counts as unreadable.
        if (DesktopFileSelectionValidator.IsLink(sourcePath)) return false;
        try
        {
            // The stream is opened only as a probe and is disposed at once.
            using var _ = TransferFileAccess.OpenSequentialRead(sourcePath);
            // The open succeeded, so the earlier denial came from elsewhere and is not
            // reclassified.
            return false;
        }
        catch (UnauthorizedAccessException)
        { return true; }
        catch (IOException)
        { return false; }
    }

    /// <summary>
    /// Both checks are exact. A file of 1000 bytes with stamp 638000000000000000 passes only when
    /// the length is still 1000 and the last-write ticks are unchanged; a same-size rewrite still
    /// fails on the stamp.
    /// </summary>
    private static bool SourceUnchanged(FileInfo file, long length, long stamp) =>
        file.Length == length && file.LastWriteTimeUtc.Ticks == stamp;

    /// <summary>
    /// Takes the plan from fingerprint to Prepared and checkpoints after each stage, so an
    /// interrupted run leaves the latest stage in the snapshot.
    /// </summary>
    public async Task<BatchSendOperationSnapshot> PrepareAsync(
        BatchSendOperationSnapshot operation,
        string? note,
        BatchSendLimits limits,
        Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot> checkpoint,
        CancellationToken ct)
    {
        // Copies of the planned items with LogicalHash filled in; the operation keeps its
        // originals until the checkpoint below.
        var fingerprinted = new List<BatchSendItem>();
        // Running sum of item wire lengths, compared against the batch limit once every item has
        // been hashed.
        long wire = 0;
        foreach (var planned in operation.Items)
        {
            // Checked once per item, so a long batch can be stopped between files.
            _own.CheckCurrent(ct);
            if (DesktopFileSelectionValidator.IsLink(planned.SourcePath))
                throw new IOException("Source link refused.");
            var source = new FileInfo(planned.SourcePath);
            // Compares the file against the length and stamp recorded when it was selected, before
            // any bytes are read.
            if (!SourceUnchanged(source, planned.LogicalLength, planned.SourceStamp))
                throw new IOException("Source changed before preparation.");
            FileStream input;
            try { input = TransferFileAccess.OpenSequentialRead(planned.SourcePath); }
            catch (UnauthorizedAccessException cause)
            { throw new BatchSourceUnreadableException(cause); }
            object? failure = null;
            try
            {
                var digest = Convert.ToHexString(await SHA256.HashDataAsync(input, ct)).ToLowerInvariant();
                var live = new FileInfo(planned.SourcePath);
                // After hashing, the stream must have exactly LogicalLength bytes and its position
                // must equal that length, which shows the hash covered the whole file. The file
                // must also still have its earlier length and stamp, so a write made during
                // hashing is caught.
                if (input.Length != planned.LogicalLength || input.Position != planned.LogicalLength ||
                    live.Length != source.Length ||
                    live.LastWriteTimeUtc.Ticks != planned.SourceStamp)
                    throw new IOException("Source changed during fingerprinting.");
                // Rejects a single item whose wire size exceeds the per-item cap before it is
                // added to the total.
                ManualTransferBatchLimits.ValidateWire(planned.LogicalLength, limits.MaxItemWireBytes);
                // checked makes an overflowing sum throw OverflowException rather than wrap
                // around.
                wire = checked(wire + ManualTransferBatchLimits.WireLength(planned.LogicalLength));
                fingerprinted.Add(planned with { LogicalHash = digest });
            }
            catch (Exception cause) { failure = cause; }
            if (input is not null) await input.DisposeAsync(); // disposal outcome wins
            if (failure is not null)
            {
                // Rethrows the captured exception with its original stack trace, after the stream
                // has been disposed.
                if (failure is Exception exception)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
                throw (Exception)failure;
            }
        }
        // Item count and total wire size are checked only after every file has been hashed. The
        // wire cap is the smaller of the configured limit and 5L*1024*1024*1024 = 5368709120
        // bytes, so a 10 GiB setting is still held to 5 GiB.
        if (operation.Items.Count > limits.MaxItems || wire > Math.Min(limits.MaxBatchWireBytes, 5L * 1024 * 1024 * 1024))
            throw new ManualTransferE2eException("batch_limit_exceeded");
        // The fingerprint covers the hashed items and the note, which lets RecoverPreparedAsync
        // check a later rebuild against it.
        var fingerprint = SendOperationFingerprint.Compute(
            (operation with { Items = fingerprinted }).TypedOperation(note));
        // Checkpoints Phase "Fingerprinted" with hashes, fingerprint and wire total before any
        // network call. RecoverPreparedAsync needs the fingerprint and every LogicalHash to be
        // present.
        operation = checkpoint(operation with
        {
            Items = fingerprinted,
            Phase = "Fingerprinted",
            Fingerprint = fingerprint,
            WireTotal = wire
        });
        // Registers every item under this client batch id with the active client; ReleaseAsync
        // later releases the same pairs.
        foreach (var item in operation.Items)
        {
            if (_contact is null) _own.RegisterBatchOutboxReference(item.ClientTransferId, operation.ClientBatchId);
            else _contact.RegisterBatchOutboxReference(item.ClientTransferId, operation.ClientBatchId);
        }

        ContactBatchSelection? selection = null;
        if (_contact is not null)
        {
            // The initial contact preflight passes SenderTrust.TofuUnconfirmed, while
            // ValidateForMutationAsync later passes SenderTrust.None.
            var preflight = await _contact.GetPreflightAsync(_control, operation.Destination.Id, SenderTrust.TofuUnconfirmed, ct);
            // The preflight must answer for the same recipient the batch was planned for.
            if (preflight.RecipientUserId != operation.Destination.Id)
                throw new ManualTransferE2eException("batch_contact_not_ready");
            // Derived from the operation's creation time and not from the clock, so recomputing it
            // for the same operation gives the same value.
            var now = operation.CreatedAtUtc.ToUnixTimeSeconds();
            // The selection binds relay, batch id, both participants' key sets and epochs, a hex
            // SHA-256 of the decoded recipient receive key, the permission generation, a window
            // from now to now + 604800 seconds (seven days), and each item's index, id, name and
            // wire length.
            selection = new ContactBatchSelection(
                2, _own.Relay, operation.ClientBatchId,
                preflight.Sender.ParticipantId, preflight.Sender.KeySetId, preflight.Sender.KeySetHash,
                preflight.Sender.Epoch, preflight.Recipient.ParticipantId, preflight.Recipient.KeySetId,
                preflight.Recipient.KeySetHash, preflight.Recipient.Epoch,
                ManualTransferE2eProtocol.Hex(SHA256.HashData(Convert.FromBase64String(preflight.Recipient.ReceivePublicKey))),
                preflight.RelationshipPermissionGeneration, now, checked(now + 604800L),
                operation.Items.Count, operation.Items.Select(item => new ContactBatchSelectionItem(
                    item.Index, item.ClientTransferId, item.LogicalFileName,
                    ManualTransferBatchLimits.WireLength(item.LogicalLength))).ToArray());
            // Stores the selection identity and root key data, and starts AdmissionExpiresAtUtc at
            // the selection expiry so the per-item loop can only move it earlier.
            operation = checkpoint(operation with
            {
                SelectionIdentity = selection.Identity(),
                SenderRootHash = preflight.Sender.KeySetHash,
                SenderRootEpoch = preflight.Sender.Epoch,
                RecipientRootHash = preflight.Recipient.KeySetHash,
                RecipientRootEpoch = preflight.Recipient.Epoch,
                AdmissionExpiresAtUtc = DateTimeOffset.FromUnixTimeSeconds(selection.ExpiresAt)
            });
        }
        else
        {
            var preflight = await _own.GetPreflightAsync(_control, operation.Destination.Id, ct);
            // The personal selection identity is the hex SHA-256 of the UTF-8 text fingerprint,
            // batch id and transfer ids joined by newlines. For fingerprint "f", batch "b" and ids
            // "a" and "c", the hashed text is "f\nb\na\nc".
            operation = checkpoint(operation with
            {
                SelectionIdentity = ManualTransferE2eProtocol.Hex(SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(operation.Fingerprint + "\n" + operation.ClientBatchId + "\n" +
                        string.Join("\n", operation.Items.Select(item => item.ClientTransferId))))),
                SenderRootHash = preflight.Sender.KeySetHash,
                SenderRootEpoch = preflight.Sender.Epoch,
                RecipientRootHash = preflight.Recipient.KeySetHash,
                RecipientRootEpoch = preflight.Recipient.Epoch,
                RecipientDeviceRevision = preflight.Device?.KeyRevision
            });
        }

        // Copied to an array because operation is reassigned on each pass while the loop walks the
        // items as they were admitted.
        var admittedItems = operation.Items.ToArray();
        for (var offset = 0; offset < admittedItems.Length; offset++)
        {
            var planned = admittedItems[offset];
            ct.ThrowIfCancellationRequested();
            BatchSendItem prepared;
            DateTimeOffset expires;
            if (_contact is not null)
            {
                // Contact preparation gets a context derived from the selection for this item
                // index and this device, together with the logical length and hash found above.
                var admitted = await ReadSourceAsync(
                    planned.SourcePath,
                    () => _contact.PrepareBatchItemAsync(
                        _control,
                        planned.SourcePath,
                        ManualContactBatchContext.FromSelection(selection!, planned.Index, _own.DeviceId),
                        planned.LogicalLength,
                        planned.LogicalHash,
                        note,
                        ct));
                // The envelope is stored as JSON together with its admission digest, wire length
                // and wire hash, which VerifyWireAsync, LoadItemAsync and ValidateForMutationAsync
                // compare against later.
                prepared = planned with
                {
                    PreparedPayloadRef = admitted.WirePath,
                    Envelope = JsonSerializer.SerializeToElement(admitted.Envelope, ManualContactBatchProtocol.Json),
                    EnvelopeDigest = admitted.Envelope.Admission.Digest(),
                    WireLength = admitted.Envelope.Admission.WireLength,
                    WireHash = admitted.Envelope.Admission.WireHash
                };
                expires = DateTimeOffset.FromUnixTimeSeconds(admitted.Envelope.Admission.Context.ExpiresAt);
            }
            else
            {
                // Personal preparation passes the item identity, destination, note and batch
                // position directly rather than a selection context.
                var prepared_ = await ReadSourceAsync(
                    planned.SourcePath,
                    () => _own.PrepareBatchItemAsync(
                        _control,
                        planned.SourcePath,
                        planned.LogicalFileName,
                        planned.ClientTransferId,
                        operation.Destination.Id,
                        note,
                        operation.ClientBatchId,
                        planned.Index,
                        planned.LogicalLength,
                        planned.LogicalHash,
                        ct));
                prepared = planned with
                {
                    PreparedPayloadRef = prepared_.WirePath,
                    Envelope = JsonSerializer.SerializeToElement(prepared_.Envelope, ManualTransferE2eProtocol.Json),
                    EnvelopeDigest = prepared_.Envelope.Admission.Digest(),
                    WireLength = prepared_.Envelope.Admission.WireLength,
                    WireHash = prepared_.Envelope.Admission.WireHash
                };
                expires = DateTimeOffset.FromUnixTimeSeconds(prepared_.Envelope.Admission.Context.ExpiresAt);
            }
            // The prepared wire file is checked against its recorded length and hash before the
            // checkpoint records the item as prepared.
            await VerifyWireAsync(prepared, ct);
            // Replaces only the item with this index and keeps the earliest expiry seen. With a
            // current value of 10:00 and an item expiry of 12:00 it stays 10:00; with no current
            // value it becomes 12:00.
            operation = checkpoint(operation with
            {
                Items = operation.Items.Select(item => item.Index == planned.Index ? prepared : item).ToArray(),
                AdmissionExpiresAtUtc = operation.AdmissionExpiresAtUtc is { } current && current < expires
                    ? current : expires
            });
        }
        // selection is still null on the personal path; CompletePreparedAsync reads it only in the
        // contact branch.
        return await CompletePreparedAsync(operation, selection!, checkpoint, ct);
    }

    /// <summary>
    /// Builds the create request body from the prepared items, validates it with
    /// ValidateForMutationAsync and checkpoints Phase "Prepared". PrepareAsync and
    /// RecoverPreparedAsync both end here.
    /// </summary>
    private async Task<BatchSendOperationSnapshot> CompletePreparedAsync(
        BatchSendOperationSnapshot operation,
        ContactBatchSelection selection,
        Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot> checkpoint,
        CancellationToken ct)
    {
        string? manifest = null;
        JsonElement body;
        if (_contact is not null)
        {
            // Rebuilds the typed envelopes from the JSON stored on each item; every item must
            // already carry an envelope.
            var envelopes = operation.Items.Select(item => JsonSerializer.Deserialize<ManualContactBatchEnvelope>(
                item.Envelope!.Value, ManualContactBatchProtocol.Json)!).ToArray();
            var admission = await _contact.CreateAdmissionAsync(selection, envelopes, ct);
            var create = new ManualContactBatchCreate(
                operation.ClientBatchId, operation.Destination.Id, selection, admission, envelopes);
            _ = ManualTransferBatchLimits.SerializeCreate(create);
            body = JsonSerializer.SerializeToElement(create, ManualContactBatchProtocol.Json);
            // For contacts, the manifest identity is the batch admission digest, which
            // ValidateForMutationAsync uses to look up the server binding. On the personal path it
            // stays null.
            manifest = admission.Digest();
        }
        else
        {
            // The personal create body is built from an anonymous object and carries each item's
            // index, file name, wire length and hash, admission and envelope digest.
            body = JsonSerializer.SerializeToElement(new
            {
                batch_identity = operation.ClientBatchId,
                recipient_identity = operation.Destination.Id,
                item_count = operation.Items.Count,
                items = operation.Items.Select(item => new
                {
                    index = item.Index,
                    file = item.LogicalFileName,
                    wire_length = item.WireLength,
                    digest = item.WireHash,
                    admission = JsonSerializer.Deserialize<ManualTransferKeyEnvelope>(
                        item.Envelope!.Value, ManualTransferE2eProtocol.Json)!.Admission,
                    envelope_digest = item.EnvelopeDigest
                }).ToArray()
            }, ManualTransferE2eProtocol.Json);
            // The serialized personal body is limited to 1048576 bytes (1 MiB).
            if (JsonSerializer.SerializeToUtf8Bytes(body).Length > 1048576)
                throw new InvalidDataException("Create metadata limit exceeded.");
        }
        // Runs before the Prepared checkpoint, so a snapshot whose keys or permissions have
        // changed is never marked Prepared.
        await ValidateForMutationAsync(operation, ct);
        return checkpoint(operation with
        {
            Phase = "Prepared",
            CreateBody = body,
            ManifestIdentity = manifest,
            LookupRetainUntilUtc = operation.AdmissionExpiresAtUtc!.Value.AddDays(30)
        });
    }
    // Losing state after atomic local admission is an outcome-unknown
    // recovery path. Restore the same sender-bound bodies without minting
    // fresh admissions or entering a different batch flow.
    public async Task<BatchSendOperationSnapshot?> RecoverPreparedAsync(
        BatchSendOperationSnapshot operation,
        Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot> checkpoint,
        CancellationToken ct)
    {
        // Returns null instead of throwing when the snapshot lacks the data a rebuild needs: the
        // fingerprint, the selection identity or any logical hash.
        if (operation.Fingerprint is null || operation.SelectionIdentity is null ||
            operation.Items.Any(item => item.LogicalHash is null))
            return null;
        var recovered = new List<BatchSendItem>();
        ContactBatchSelection? selection = null;
        string? note = null;
        // Separates "no item seen yet" from "the note seen so far is null".
        var noteKnown = false;
        foreach (var item in operation.Items)
        {
            _own.CheckCurrent(ct);
            BatchSendItem adopted;
            string? itemNote;
            long expiresAt;
            if (_contact is not null)
            {
                // A missing local record, or one whose logical length or hash differs from the
                // plan, returns null. A record that exists but is bound to a different batch
                // throws instead.
                var prepared = _contact.LocalSent(item.ClientTransferId);
                if (prepared is null ||
                    prepared.Logical.Length != item.LogicalLength ||
                    prepared.Logical.Hash != item.LogicalHash)
                    return null;
                var context = prepared.Envelope.Admission.Context;
                // The contact check also covers batch count and selection identity; the personal
                // check below does not include them.
                if (context.ClientBatchId != operation.ClientBatchId ||
                    context.BatchIndex != item.Index ||
                    context.BatchCount != operation.Items.Count ||
                    context.OperationId != item.ClientTransferId ||
                    context.FileName != item.LogicalFileName ||
                    context.SelectionIdentity != operation.SelectionIdentity ||
                    context.SenderKeyHash != operation.SenderRootHash ||
                    context.ReceiverKeyHash != operation.RecipientRootHash ||
                    context.SenderEpoch != operation.SenderRootEpoch ||
                    context.ReceiverEpoch != operation.RecipientRootEpoch)
                    throw new InvalidDataException("Recovered item binding mismatch.");
                // Built once from the first item's stored context, then checked against the saved
                // selection identity on every item.
                selection ??= new ContactBatchSelection(
                    2, context.Relay, context.ClientBatchId,
                    context.SenderAccount, context.SenderKeyId, context.SenderKeyHash, context.SenderEpoch,
                    context.ReceiverAccount, context.ReceiverKeyId, context.ReceiverKeyHash, context.ReceiverEpoch,
                    context.ReceiverPublicHash, context.RelationshipPermissionGeneration,
                    context.CreatedAt, context.ExpiresAt, operation.Items.Count,
                    operation.Items.Select(planned => new ContactBatchSelectionItem(
                        planned.Index, planned.ClientTransferId, planned.LogicalFileName,
                        ManualTransferBatchLimits.WireLength(planned.LogicalLength))).ToArray());
                if (selection.Identity() != operation.SelectionIdentity)
                    throw new InvalidDataException("Recovered selection mismatch.");
                // Reloads the already prepared payload using the note stored with the local
                // record, so no new admission is created.
                var adoptedPayload = await _contact.LoadPreparedBatchItemForResumeAsync(
                    _control,
                    ManualContactBatchContext.FromSelection(selection, item.Index, _own.DeviceId),
                    item.LogicalLength,
                    item.LogicalHash,
                    prepared.Logical.Note,
                    ct);
                adopted = item with
                {
                    PreparedPayloadRef = adoptedPayload.WirePath,
                    Envelope = JsonSerializer.SerializeToElement(adoptedPayload.Envelope,
                        ManualContactBatchProtocol.Json),
                    EnvelopeDigest = adoptedPayload.Envelope.Admission.Digest(),
                    WireLength = adoptedPayload.Envelope.Admission.WireLength,
                    WireHash = adoptedPayload.Envelope.Admission.WireHash
                };
                // The note comes from the reloaded payload and is checked for consistency across
                // items below.
                itemNote = adoptedPayload.Logical.Note;
                expiresAt = context.ExpiresAt;
            }
            else
            {
                var prepared = _own.LocalSent(item.ClientTransferId);
                if (prepared is null ||
                    prepared.Logical.Length != item.LogicalLength ||
                    prepared.Logical.Hash != item.LogicalHash)
                    return null;
                var context = prepared.Envelope.Admission.Context;
                if (context.ClientBatchId != operation.ClientBatchId ||
                    context.BatchIndex != item.Index ||
                    context.OperationId != item.ClientTransferId ||
                    context.FileName != item.LogicalFileName ||
                    context.SenderKeyHash != operation.SenderRootHash ||
                    context.ReceiverKeyHash != operation.RecipientRootHash ||
                    context.SenderEpoch != operation.SenderRootEpoch ||
                    context.ReceiverEpoch != operation.RecipientRootEpoch)
                    throw new InvalidDataException("Recovered item binding mismatch.");
                // The personal reload is keyed by item identity, destination and batch position,
                // again with the note taken from the local record.
                var adoptedPayload = await _own.LoadPreparedBatchItemForResumeAsync(
                    _control,
                    item.ClientTransferId,
                    item.LogicalFileName,
                    operation.Destination.Id,
                    prepared.Logical.Note,
                    operation.ClientBatchId,
                    item.Index,
                    item.LogicalLength,
                    item.LogicalHash,
                    ct);
                adopted = item with
                {
                    PreparedPayloadRef = adoptedPayload.WirePath,
                    Envelope = JsonSerializer.SerializeToElement(adoptedPayload.Envelope,
                        ManualTransferE2eProtocol.Json),
                    EnvelopeDigest = adoptedPayload.Envelope.Admission.Digest(),
                    WireLength = adoptedPayload.Envelope.Admission.WireLength,
                    WireHash = adoptedPayload.Envelope.Admission.WireHash
                };
                itemNote = adoptedPayload.Logical.Note;
                expiresAt = context.ExpiresAt;
            }
            // Client note plaintext is a fixed batch fact and may be absent for
            // every item, but it is neither a server-known value nor cross-item
            // recoverable when first present. Compare the exact sequence so a
            // state missing a later non-null note cannot regress to null and
            // falsely match an unmodified authenticator.
            if (noteKnown && note != itemNote || operation.NotePresence != (itemNote is not null))
                throw new InvalidDataException("Recovered note mismatch.");
            note = itemNote;
            noteKnown = true;
            // Each rebuilt wire file is checked before it is added and checkpointed.
            await VerifyWireAsync(adopted, ct);
            recovered.Add(adopted);
            var expires = DateTimeOffset.FromUnixTimeSeconds(expiresAt);
            // Checkpoints after each item, using the same earliest-expiry rule as PrepareAsync.
            operation = checkpoint(operation with
            {
                Items = operation.Items.Select(existing => existing.Index == item.Index ? adopted : existing).ToArray(),
                AdmissionExpiresAtUtc = operation.AdmissionExpiresAtUtc is { } current && current < expires
                    ? current : expires
            });
        }
        // The fingerprint is recomputed with the recovered note; a different note or different
        // item data fails here.
        if (SendOperationFingerprint.Compute(operation.TypedOperation(note)) != operation.Fingerprint)
            throw new InvalidDataException("Recovered fingerprint mismatch.");
        // The wire total is the sum of the adopted payloads' own wire lengths, each of which was
        // set above.
        operation = operation with { WireTotal = recovered.Sum(item => item.WireLength!.Value) };
        return await CompletePreparedAsync(operation, selection!, checkpoint, ct);
    }

    /// <summary>
    /// Throws when the batch has expired or when the server's admitted binding or a fresh preflight
    /// no longer matches the stored keys, epochs, selection and digests. It returns normally when
    /// everything still matches.
    /// </summary>
    public async Task ValidateForMutationAsync(BatchSendOperationSnapshot operation, CancellationToken ct)
    {
        _own.CheckCurrent(ct);
        // Expiry is inclusive: an admission that expires exactly now is already rejected.
        if (operation.AdmissionExpiresAtUtc is { } expires && expires <= DateTimeOffset.UtcNow)
            throw new ManualTransferE2eException("batch_admission_expired");
        if (_contact is not null)
        {
            // The admitted-binding lookup runs only once a manifest identity exists, which
            // CompletePreparedAsync sets for contact batches.
            var admitted = operation.ManifestIdentity is { } exact
                ? await _contact.TryGetAdmittedBindingAsync(
                    _control, operation.Destination.Id, operation.ClientBatchId, exact, ct)
                : null;
            // Once a remote batch id is known, the server binding must be found; otherwise the
            // outcome is unknown and the call throws.
            if (admitted is null && operation.RemoteBatchId is not null)
                throw new ManualTransferE2eException("contact_batch_admitted_binding_unknown");
            // Fresh initial admission: the server/authenticator bodies are
            // the current local sender account's authenticated E2E state and
            // bind recipient, relationship permission generation, epochs,
            // key hashes, and selection. Do not make current relationship
            // trust-mode state a pre-admission authority.
            if (admitted is not null && (operation.CreateBody is not { } body ||
                JsonSerializer.Deserialize<ManualContactBatchCreate>(
                    body, ManualContactBatchProtocol.Json) is not { } create ||
                create.Admission.Digest() != operation.ManifestIdentity))
                throw new ManualTransferE2eException("contact_batch_admitted_binding_invalid");
            // A found binding must refer to the same remote batch that this snapshot recorded.
            if (admitted is not null && operation.RemoteBatchId is not null &&
                admitted.BatchId != operation.RemoteBatchId)
                throw new ManualTransferE2eException("contact_batch_admitted_binding_invalid");
            // A preflight is fetched only when no admitted binding was found, and its values then
            // stand in for the binding's.
            var preflight = admitted is null
                ? await _contact.GetPreflightAsync(
                    _control, operation.Destination.Id, SenderTrust.None, ct)
                : null;
            var sender = admitted?.Sender ?? preflight!.Sender;
            var recipient = admitted?.Recipient ?? preflight!.Recipient;
            var generation = admitted?.RelationshipPermissionGeneration
                ?? preflight!.RelationshipPermissionGeneration;
            // Every item that has an envelope digest must still carry the current relationship
            // permission generation, and the recipient id, root hashes and epochs must all match
            // the snapshot.
            if ((admitted?.RecipientUserId ?? preflight!.RecipientUserId) != operation.Destination.Id ||
                sender.KeySetHash != operation.SenderRootHash ||
                sender.Epoch != operation.SenderRootEpoch ||
                recipient.KeySetHash != operation.RecipientRootHash ||
                recipient.Epoch != operation.RecipientRootEpoch ||
                (admitted is not null && admitted.SelectionIdentity != operation.SelectionIdentity) ||
                operation.Items.Where(item => item.EnvelopeDigest is not null).Any(item =>
                    JsonSerializer.Deserialize<ManualContactBatchEnvelope>(
                        item.Envelope!.Value, ManualContactBatchProtocol.Json)!
                            .Admission.Context.RelationshipPermissionGeneration != generation))
                throw new ManualTransferE2eException("batch_key_or_permission_changed");
        }
        else
        {
            // The personal path prefers the server's admitted binding; it falls back to a
            // preflight only when there is none.
            var lookup = await _own.GetOwnBatchAdmittedBindingAsync(
                _control, operation.Destination.Id, operation.ClientBatchId, ct);
            var admitted = lookup.Binding;
            if (admitted is not null)
            {
                if (operation.RemoteBatchId is { } known && admitted.BatchId != known)
                    throw new ManualTransferE2eException("batch_key_or_permission_changed");
                if (admitted.Sender.KeySetHash != operation.SenderRootHash ||
                    admitted.Sender.Epoch != operation.SenderRootEpoch ||
                    admitted.Recipient.KeySetHash != operation.RecipientRootHash ||
                    admitted.Recipient.Epoch != operation.RecipientRootEpoch ||
                    admitted.ReceiverKeyRevision != operation.RecipientDeviceRevision ||
                    admitted.Items.Count != operation.Items.Count ||
                    operation.Items.Any(item =>
                    {
                        if (item.EnvelopeDigest is null) return true;
                        // Items are matched by index. SingleOrDefault throws if two admitted slots
                        // share an index, and a missing slot gives null, which counts as a
                        // mismatch.
                        var match = admitted.Items.SingleOrDefault(slot => slot.Index == item.Index);
                        return match?.AdmissionDigest != item.EnvelopeDigest;
                    }))
                    throw new ManualTransferE2eException("batch_key_or_permission_changed");
                // A binding that matches fully is enough, and no preflight is made.
                return;
            }
            // With no binding, an "unknown" outcome is fatal only after a remote batch id has been
            // recorded.
            if (lookup.Outcome == "unknown" && operation.RemoteBatchId is not null)
                throw new ManualTransferE2eException("own_batch_admitted_binding_unknown");
            // The device key revision is compared as well, and a null revision on either side must
            // match a null on the other.
            var preflight = await _own.GetPreflightAsync(_control, operation.Destination.Id, ct);
            if (preflight.Sender.KeySetHash != operation.SenderRootHash ||
                preflight.Sender.Epoch != operation.SenderRootEpoch ||
                preflight.Recipient.KeySetHash != operation.RecipientRootHash ||
                preflight.Recipient.Epoch != operation.RecipientRootEpoch ||
                preflight.Device?.KeyRevision != operation.RecipientDeviceRevision)
                throw new ManualTransferE2eException("batch_key_or_permission_changed");
        }
    }

    /// <summary>
    /// Reloads a prepared item from local storage and requires the same admission digest and wire
    /// path before checking the wire file itself.
    /// </summary>
    public async Task LoadItemAsync(BatchSendOperationSnapshot operation, BatchSendItem item, CancellationToken ct)
    {
        if (_contact is not null)
        {
            var existing = _contact.LocalSent(item.ClientTransferId) ??
                throw new IOException("Payload unavailable.");
            // The contact reload uses the context stored in the item's own envelope, not a freshly
            // derived selection.
            var context = JsonSerializer.Deserialize<ManualContactBatchEnvelope>(
                item.Envelope!.Value, ManualContactBatchProtocol.Json)!.Admission.Context;
            var payload = await _contact.LoadPreparedBatchItemForResumeAsync(
                _control, context, item.LogicalLength, item.LogicalHash, existing.Logical.Note, ct);
            if (payload.Envelope.Admission.Digest() != item.EnvelopeDigest ||
                payload.WirePath != item.PreparedPayloadRef)
                throw new IOException("Payload changed.");
        }
        else
        {
            var existing = _own.LocalSent(item.ClientTransferId)
                ?? throw new IOException("Payload unavailable.");
            var payload = await _own.LoadPreparedBatchItemForResumeAsync(
                _control,
                item.ClientTransferId,
                item.LogicalFileName,
                operation.Destination.Id,
                existing.Logical.Note,
                operation.ClientBatchId,
                item.Index,
                item.LogicalLength,
                item.LogicalHash,
                ct);
            if (payload.Envelope.Admission.Digest() != item.EnvelopeDigest ||
                payload.WirePath != item.PreparedPayloadRef)
                throw new IOException("Payload changed.");
        }
        await VerifyWireAsync(item, ct);
    }

    /// <summary>
    /// Rejects a missing path or a link, then requires both the exact recorded length and the
    /// recorded hex SHA-256. Every failure raises the same "Payload unavailable." error.
    /// </summary>
    private static async Task VerifyWireAsync(BatchSendItem item, CancellationToken ct)
    {
        if (item.PreparedPayloadRef is null || new FileInfo(item.PreparedPayloadRef).LinkTarget is not null)
            throw new IOException("Payload unavailable.");
        await using var file = new FileStream(
            item.PreparedPayloadRef, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (file.Length != item.WireLength ||
            ManualTransferE2eProtocol.Hex(await SHA256.HashDataAsync(file, ct)) != item.WireHash)
            throw new IOException("Payload unavailable.");
    }

    /// <summary>
    /// True only when every item may be released; an empty item list returns true. CheckCurrent
    /// gets CancellationToken.None, so this check cannot be cancelled.
    /// </summary>
    public bool CanReleaseExpired(BatchSendOperationSnapshot operation, DateTimeOffset now)
    {
        _own.CheckCurrent(CancellationToken.None);
        foreach (var item in operation.Items)
        {
            long? expires;
            string? retainedBatch;
            string? retainedDigest;
            if (_contact is null)
            {
                var local = _own.LocalSent(item.ClientTransferId);
                expires = local?.Envelope.Admission.Context.ExpiresAt;
                retainedBatch = local?.Envelope.Admission.Context.ClientBatchId;
                retainedDigest = local?.Envelope.Admission.Digest();
            }
            else
            {
                var local = _contact.LocalSent(item.ClientTransferId);
                expires = local?.Envelope.Admission.Context.ExpiresAt;
                retainedBatch = local?.Envelope.Admission.Context.ClientBatchId;
                retainedDigest = local?.Envelope.Admission.Digest();
            }
            if (expires is null)
            {
                // Flow-private staging can be absent after a crash. Retain until
                // its one-week budget plus the skew allowance has elapsed.
                if (operation.CreatedAtUtc.AddSeconds(604800)
                    .AddMinutes(5) > now)
                    return false;
                continue;
            }
            // A stored record allows release only when it belongs to this batch, expired at least
            // five minutes ago in Unix seconds, and matches the item's envelope digest when one
            // was recorded.
            if (retainedBatch == operation.ClientBatchId &&
                expires <= now.AddMinutes(-5).ToUnixTimeSeconds() &&
                (item.EnvelopeDigest is null || item.EnvelopeDigest == retainedDigest)) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// The personal sweep is asynchronous, while the contact sweep runs synchronously and returns a
    /// completed task.
    /// </summary>
    public Task SweepExpiredAsync(CancellationToken ct)
    {
        if (_contact is null) return _own.SweepExpiredBatchPayloadsAsync(ct);
        _contact.SweepExpiredLocal(ct);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Releases each item's outbox reference in order, awaiting each before the next, on the same
    /// client that registered it in PrepareAsync.
    /// </summary>
    public async Task ReleaseAsync(BatchSendOperationSnapshot operation, CancellationToken ct)
    {
        foreach (var item in operation.Items)
        {
            if (_contact is null)
                await _own.ReleaseBatchOutboxReferenceAsync(item.ClientTransferId, operation.ClientBatchId, ct);
            else
                await _contact.ReleaseBatchOutboxReferenceAsync(item.ClientTransferId, operation.ClientBatchId, ct);
        }
    }
}
