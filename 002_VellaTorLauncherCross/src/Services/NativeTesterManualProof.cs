namespace VellaTor.Launcher.Cross.Services;

/// <summary>Relay lookup of one manual send by its client transfer id.</summary>
internal sealed record NativeTesterManualLookup(
    bool Found,
    DateTimeOffset FetchedAtUtc,
    string OperationId,
    string Status,
    string? ActivityId,
    long? SizeBytes,
    string? ContentHash);

/// <summary>The relay's sent record for the looked-up activity.</summary>
internal sealed record NativeTesterManualSent(
    bool Found,
    DateTimeOffset FetchedAtUtc,
    string Id,
    string Status,
    long SizeBytes,
    string ContentHash,
    string? DownloadedAtUtc,
    string? CounterpartUserId,
    string? ReceiverDeviceId);

/// <summary>One received-store record, with its file hash when a single transfer was asked.</summary>
internal sealed record NativeTesterRecipientRow(
    string Id,
    string FileName,
    long SizeBytes,
    string LocalPath,
    string? Sha256,
    long? HashedSizeBytes,
    string Ack,
    string OwnerAccountId,
    string RelayBaseUrl,
    string OwnerDeviceId,
    long OwnerGeneration);

/// <summary>The received-store journal; Mode is "inventory" or "transfer".</summary>
internal sealed record NativeTesterRecipientJournal(
    string Mode,
    bool Succeeded,
    DateTimeOffset ReadAtUtc,
    IReadOnlyList<NativeTesterRecipientRow> Rows);

internal sealed record NativeTesterManualProduct(
    DateTimeOffset ProducedAtUtc,
    NativeTesterManualOperation? Operation,
    NativeTesterManualLookup? Lookup,
    NativeTesterManualSent? Sent,
    NativeTesterRecipientJournal RecipientJournal);

internal sealed record NativeTesterManualProof(
    NativeTesterIdentityProof Identity,
    NativeTesterManualProduct Product);
