using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.State;

/// <summary>One file of a persisted batch send. Fields up to SourceStamp are fixed at planning;
/// the nullable bindings are filled once while fingerprinting and preparing.</summary>
internal sealed record BatchSendItem(
    int Index,
    string ClientTransferId,
    string LogicalFileName,
    long LogicalLength,
    string? SourceIdentity,
    string SourcePath,
    long SourceStamp,
    string? LogicalHash,
    string? EnvelopeDigest,
    string? PreparedPayloadRef,
    JsonElement? Envelope,
    string? WireHash,
    long? WireLength,
    string? RemoteTransferId,
    string PayloadState,
    string SlotState,
    string UploadState,
    string? LastErrorCode,
    long UploadedBytes = 0L);

/// <summary>
/// Journal row of one batch send (own device or contact account). Persisted as JSON by
/// BatchSendJournalStore; JournalRevision/LeaseRevision only grow.
/// </summary>
internal sealed record BatchSendOperationSnapshot(
    int SchemaVersion,
    long JournalRevision,
    string OperationId,
    string ClientBatchId,
    string RouteKind,
    int CryptoVersion,
    BatchSendOwner Owner,
    BatchSendDestination Destination,
    long CreatedSessionGeneration,
    long DraftRevision,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<BatchSendItem> Items,
    long WireTotal,
    string? NoteReference,
    bool NotePresence,
    string Phase,
    string? Fingerprint = null,
    string? SelectionIdentity = null,
    string? ManifestIdentity = null,
    string? SenderRootHash = null,
    long? SenderRootEpoch = null,
    string? RecipientRootHash = null,
    long? RecipientRootEpoch = null,
    long? RecipientDeviceRevision = null,
    JsonElement? CreateBody = null,
    string? RemoteBatchId = null,
    DateTimeOffset? AdmissionExpiresAtUtc = null,
    DateTimeOffset? CommitConfirmedAtUtc = null,
    DateTimeOffset? NextRetryAtUtc = null,
    DateTimeOffset? LookupRetainUntilUtc = null,
    string? LastErrorCode = null,
    string? LeaseOwner = null,
    long ExecutionGeneration = 0L)
{
    public long LeaseRevision { get; init; }
    public bool CreateIntentRecorded { get; init; }
    public bool RecallIntent { get; init; }
    /// <summary>The user cancelled before the commit; a resumed run only withdraws the relay batch.</summary>
    public bool CancelIntent { get; init; }
    public bool CleanupCompleted { get; init; }
    /// <summary>Display only (never persisted): the receiving device cannot open its key store.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool ReceiverKeyStoreBlocked { get; init; }
    /// <summary>Display only (never persisted): the roster shows the receiving device offline.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool ReceiverKnownOffline { get; init; }

    /// <summary>Phases after which the batch is never executed again (Paused and OutcomeUnknown can resume).</summary>
    public bool IsTerminal => Phase is "Delivered" or "Declined" or "Expired" or "Revoked" or "Recalled" or "Cancelled" or "FailedTerminal";

    /// <summary>The relay confirmed the commit: the files are in its hands and survive this app.</summary>
    public bool HasDurableHandoff => CommitConfirmedAtUtc is not null;

    /// <summary>The send this row performs: its files in item order to the device or contact, with <paramref name="note"/>.</summary>
    public SendOperation TypedOperation(string? note)
    {
        var files = Items.OrderBy(item => item.Index)
            .Select(item => new SendFileIdentity(item.SourcePath, item.LogicalFileName, item.LogicalLength, item.LogicalHash))
            .ToArray();
        return RouteKind == "own-device"
            ? new SendOperation.FilesToOwnDevice(files,
                new SendDestination.OwnDevice(Destination.Id, Destination.DisplayName), note)
            : new SendOperation.FilesToContact(files,
                new SendDestination.Contact(Destination.Id, Destination.DisplayName), note);
    }

    /// <summary>Rejects a row that no run could have written; a journal failing this is never trusted.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(OperationId) || string.IsNullOrWhiteSpace(ClientBatchId) || string.IsNullOrWhiteSpace(Phase)
            || Owner is null || Destination is null || Items is null
            || RouteKind is not ("own-device" or "contact-account")
            || Destination.Kind != (RouteKind == "own-device" ? "ownDevice" : "contactAccount")
            || JournalRevision < 0 || LeaseRevision < 0 || WireTotal < 0 || NoteReference is not null && !NotePresence)
            throw new InvalidDataException("Invalid batch journal.");
        for (var i = 0; i < Items.Count; i++)
        {
            var item = Items[i];
            if (item is null || item.Index != i || string.IsNullOrWhiteSpace(item.ClientTransferId) || item.LogicalLength < 0 || item.WireLength < 0)
                throw new InvalidDataException("Invalid batch journal item.");
        }
        if (Items.Select(item => item.ClientTransferId).Distinct(StringComparer.Ordinal).Count() != Items.Count)
            throw new InvalidDataException("Duplicate batch transfer id.");
    }
}
