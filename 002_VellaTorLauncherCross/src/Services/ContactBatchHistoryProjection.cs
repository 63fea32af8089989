using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The status of received contact batches and their offers on the Transfers list.</summary>
internal static class ContactBatchHistoryProjection
{
    /// <summary>An offer held back because the sender's keys changed needs the user's security review.</summary>
    internal static bool OfferNeedsSecurityReview(string? error) => ManualTransferE2eRefusal.IsContactKeyChanged(error);

    internal static TransferActivityStatus OfferParent(ManualContactBatchOfferSummary summary, string? error)
        => error is null
            ? BatchItemPresentation.WireStatusToActivity(summary.Status, "contact-v1")
            : OfferNeedsSecurityReview(error) ? TransferActivityStatus.Waiting : TransferActivityStatus.Failed;

    internal static TransferActivityStatus Parent(ReceivedContactBatchRecord batch) => batch.Outcome switch
    {
        "complete" => TransferActivityStatus.Received,
        "partial" or "failed" => TransferActivityStatus.Failed,
        "declined" => TransferActivityStatus.Declined,
        "expired" => TransferActivityStatus.Expired,
        "withdrawn" or "recalled" => TransferActivityStatus.Withdrawn,
        _ => batch.Published ? TransferActivityStatus.Received : TransferActivityStatus.Active,
    };
}

/// <summary>Maps a batch item's wire state to the Transfers activity status.</summary>
internal static class BatchItemPresentation
{
    /// <summary>On the receiving route ("contact-v1") a finished item reads as received, otherwise as delivered.</summary>
    internal static TransferActivityStatus WireStatusToActivity(string? status, string route)
        => status?.Trim().ToLowerInvariant() switch
        {
            "uploading" or "staged" or "claimed" or "accepted" or "receiving" => TransferActivityStatus.Active,
            "delivered" or "received" or "completed" or "materialized" => route == "contact-v1"
                ? TransferActivityStatus.Received
                : TransferActivityStatus.Delivered,
            "declined" => TransferActivityStatus.Declined,
            "expired" => TransferActivityStatus.Expired,
            "withdrawn" or "recalled" or "cancelled" => TransferActivityStatus.Withdrawn,
            "failed" or "rejected" => TransferActivityStatus.Failed,
            _ => TransferActivityStatus.Queued,
        };
}

/// <summary>The status word for an activity status, as batch rows show it.</summary>
internal static class TransferActivityStatusText
{
    internal static string For(TransferActivityStatus status) => Loc.T(status switch
    {
        TransferActivityStatus.Delivered => "Transfers_Outcome_Delivered",
        TransferActivityStatus.Received => "Transfers_Received",
        TransferActivityStatus.Declined => "Transfers_Outcome_Declined",
        TransferActivityStatus.Withdrawn => "Transfers_Outcome_Withdrawn",
        TransferActivityStatus.Expired => "Transfers_Outcome_Expired",
        TransferActivityStatus.Active => "Transfers_Status_ReceivingFile",
        TransferActivityStatus.Failed => "Transfers_Status_Failed",
        TransferActivityStatus.Unconfirmed => "Transfers_Status_Unconfirmed",
        TransferActivityStatus.ConfirmationPending => "Transfers_Status_DeliveryUnconfirmed",
        TransferActivityStatus.Revoked => "Transfers_Link_Revoked",
        TransferActivityStatus.Locked => "Transfers_Locked",
        TransferActivityStatus.Applied => "Transfers_Status_AppliedAutomatically",
        TransferActivityStatus.Copied => "Transfers_Status_Copied",
        TransferActivityStatus.Deleted => "Transfers_Status_Deleted",
        _ => "Transfers_Outcome_Waiting",
    });
}

/// <summary>Child rows (one per batch item) under a batch row.</summary>
internal static class FolderHistoryRowMapper
{
    internal static TransferViewModel ChildRow(
        string batchId,
        int index,
        string name,
        string? localPath,
        TransferActivityStatus status,
        bool failed = false,
        string? error = null,
        long sizeBytes = 0)
        => new()
        {
            Id = batchId + ":" + index.ToString(System.Globalization.CultureInfo.InvariantCulture),
            FileName = name,
            LocalPath = localPath,
            BatchStatus = failed ? TransferActivityStatus.Failed : status,
            SizeBytes = sizeBytes,
            SizeText = sizeBytes > 0 ? LauncherHelpers.FormatSize(sizeBytes) : string.Empty,
            DetailsText = error ?? string.Empty,
        };

    internal static void LocalizeChild(TransferViewModel child)
        => child.StatusText = TransferActivityStatusText.For(child.BatchStatus ?? TransferActivityStatus.Queued);
}
