namespace VellaTor.Launcher.Cross.Services;

/// <summary>One contact batch in a relay listing (offered to or sent by this account).</summary>
public sealed record ManualContactBatchOfferSummary(
    string BatchId,
    string? ManifestIdentity,
    string? Status,
    string? CreatedAtUtc,
    int OriginalItemCount);

/// <summary>One page of a contact batch listing; <see cref="NextCursor"/> is null on the last page.</summary>
public sealed record ManualContactBatchOfferPage(IReadOnlyList<ManualContactBatchOfferSummary> Batches, string? NextCursor);
