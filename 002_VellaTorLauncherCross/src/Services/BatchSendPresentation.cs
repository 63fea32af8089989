using VellaTor.Core.Transfers;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>What the Send screen and the Transfers list say about a batch send, from its journal snapshot.</summary>
internal static class BatchSendPresentation
{
    private static readonly string[] ReceivedSlotStates = ["delivered", "received", "claimed", "completed"];

    /// <summary>The send gets its text from the roster: key store and presence of the receiving device.</summary>
    internal static BatchSendOperationSnapshot ForDisplay(BatchSendOperationSnapshot batch, bool receiverKeyStoreBlocked, bool receiverKnownOffline)
        => batch with { ReceiverKeyStoreBlocked = receiverKeyStoreBlocked, ReceiverKnownOffline = receiverKnownOffline };

    /// <summary>Offline only when the roster names the device and says so; unknown presence is not offline.</summary>
    internal static bool ReceiverKnownOffline(bool isOnline, string? statusLabel, string? statusText, string? deviceName)
        => !isOnline
           && !string.IsNullOrWhiteSpace(deviceName)
           && !string.IsNullOrWhiteSpace(statusLabel)
           && !string.Equals(statusLabel, "UNKNOWN", StringComparison.Ordinal)
           && !string.IsNullOrWhiteSpace(statusText);

    /// <summary>The user cancelled and the relay has not yet said how the batch ended.</summary>
    internal static bool AwaitingCancelledOutcome(BatchSendOperationSnapshot batch)
        => batch.CancelIntent && !batch.IsTerminal;

    /// <summary>Ended before the relay ever admitted a batch: nothing reached it.</summary>
    internal static bool RefusedBeforeAdmission(BatchSendOperationSnapshot batch)
        => batch.Phase == "FailedTerminal" && batch.RemoteBatchId is null;

    internal static bool ReachedRecipient(BatchSendOperationSnapshot batch)
        => batch.Phase == "Delivered"
           || batch.Items.Any(item => ReceivedSlotStates.Contains(item.SlotState, StringComparer.OrdinalIgnoreCase));

    /// <summary>An own-device send that waits while the receiving device cannot open its key store.</summary>
    internal static bool WaitingOnReceiverKeyStore(BatchSendOperationSnapshot batch)
        => batch.RouteKind == "own-device"
           && batch.ReceiverKeyStoreBlocked
           && batch.Phase is "WaitingForDevice" or "Receiving";

    internal static string RefusalText(BatchSendOperationSnapshot batch) => batch.LastErrorCode switch
    {
        null or "batch_preparation_failed" => Loc.T("Send_BatchPreparationFailed"),
        "relay_quota_exceeded" or "global_staged_cap_exceeded" => Loc.T("Send_RefusedRelayStorage"),
        "manual_e2e_sign_in_required" or "sign_in_required" => Loc.T("Send_BatchSignInRequired"),
        "batch_too_large" => Loc.T("Send_BatchTooLarge"),
        "batch_too_many_items" => Loc.T("Send_BatchTooMany"),
        "relay_not_https" => Loc.T("Send_BatchRelayNotHttps"),
        var code => Loc.TF("Send_RefusedWithCause", code),
    };

    /// <summary>The status line for the batch; with <paramref name="withCount"/> it leads with the file count.</summary>
    internal static string StatusText(BatchSendOperationSnapshot batch, bool withCount)
    {
        var delivered = batch.Items.Count(item => ReceivedSlotStates.Contains(item.SlotState, StringComparer.OrdinalIgnoreCase));
        var status = batch.Phase switch
        {
            "Initial" or "Fingerprinted" => Loc.T("Send_BatchChecking"),
            "Committing" => Loc.T("Send_BatchConfirming"),
            "WaitingForDevice" when WaitingOnReceiverKeyStore(batch) => Loc.T("Transfers_Status_WaitingForDeviceKeysUnnamed"),
            "WaitingForDevice" => Loc.T("Send_BatchWaitingDevice"),
            "WaitingForAccept" => Loc.T("Transfers_Status_SentWaitingForAccept"),
            "Receiving" => Loc.TF("Send_BatchDeliveredCount", delivered, batch.Items.Count),
            "Delivered" when batch.Items.Count > 1 => Loc.TF("Send_BatchDeliveredCount", batch.Items.Count, batch.Items.Count),
            "Delivered" => Loc.T("Transfers_Outcome_Delivered"),
            "Declined" => Loc.T("Transfers_Outcome_Declined"),
            "Expired" => Loc.T("Transfers_Outcome_Expired"),
            "Recalled" or "Cancelled" => Loc.T("Transfers_Withdraw_Toast"),
            "FailedTerminal" or "Revoked" => RefusalText(batch),
            "Paused" or "OutcomeUnknown" => Loc.T("Transfers_Status_DeliveryUnconfirmed"),
            _ => Loc.T("Main_Sending"),
        };
        return withCount ? Loc.TF("Send_BatchSelectionSummary", batch.Items.Count, status) : status;
    }

    /// <summary>
    /// The Transfers row of a live batch send; its commands address the operation id. Delivery the
    /// account history already reports for the same batch is shown too, so a batch the recipient
    /// got does not read as still sending. Stop is offered while this device drives the batch,
    /// resume once it stopped short, recall once the relay holds it and until it ends, and
    /// send-as-new once it ended without reaching the recipient; a contact send refused before
    /// admission is offered again only after the contact's key was confirmed since.
    /// </summary>
    internal static TransferViewModel WithFreshDelivery(
        BatchSendOperationSnapshot batch, TransferViewModel? historyRow, DateTimeOffset contactKeyConfirmedAt, bool driving)
    {
        var stoppedShort = batch.Phase is "Paused" or "OutcomeUnknown";
        var endedUnsent = batch.IsTerminal && !ReachedRecipient(batch);
        var row = new TransferViewModel
        {
            Id = "batch-send:" + batch.OperationId,
            BatchRemoteId = batch.OperationId,
            BatchHistoryIdentity = batch.RemoteBatchId is null ? null : batch.RouteKind + ":" + batch.RemoteBatchId,
            FileName = batch.Items.Count == 1 ? batch.Items[0].LogicalFileName : Loc.TF("Send_BatchHistoryTitle", batch.Items.Count),
            Direction = TransferDirection.Sent,
            CreatedAtUtc = batch.CreatedAtUtc,
            TimeAgo = Helpers.LauncherHelpers.FormatTimeAgo(batch.CreatedAtUtc),
            SizeBytes = batch.Items.Sum(item => item.LogicalLength),
            BatchStatusText = StatusText(batch, batch.Items.Count > 1),
            ReceiverKeyStoreBlocked = batch.ReceiverKeyStoreBlocked,
            CanStopBatch = driving && !batch.IsTerminal,
            CanResumeBatch = !driving && stoppedShort,
            CanRecallBatch = batch.CommitConfirmedAtUtc is not null && !batch.IsTerminal && !batch.RecallIntent,
            CanSendBatchAsNew = endedUnsent
                && (batch.RouteKind != "contact-account" || !RefusedBeforeAdmission(batch) || contactKeyConfirmedAt > batch.CreatedAtUtc),
            Children = ItemRows(batch.RemoteBatchId ?? batch.OperationId, batch.RouteKind,
                batch.Items.Select(item => (item.RemoteTransferId, item.LogicalFileName, item.LogicalLength, (string?)item.SlotState)).ToArray()),
        };
        if (historyRow?.BatchStatus is TransferActivityStatus.Delivered && !batch.IsTerminal)
        {
            row.BatchStatus = TransferActivityStatus.Delivered;
            row.CanRecallBatch = false;
            row.BatchStatusText = historyRow.BatchStatusText ?? Loc.T("Transfers_Outcome_Delivered");
            row.BatchManifestRevision = historyRow.BatchManifestRevision;
        }
        return row;
    }

    /// <summary>
    /// A Transfers row for one batch of the account's send history. The row counts as delivered
    /// once every slot reached the recipient, and a batch of several reads how many did until it
    /// ended otherwise (declined, withdrawn, ...); the device name is read when the row is built. A
    /// batch another device of the account sent to this one reads as received here; a sent one is
    /// offered for recall until it ends.
    /// </summary>
    internal static TransferViewModel AccountHistoryRow(ManualBatchRecoveryLookup batch, Func<string> deviceName, string? deviceId)
    {
        var receivedHere = deviceId is not null && string.Equals(batch.ReceiverDeviceId, deviceId, StringComparison.Ordinal);
        var delivered = batch.Slots.Count(slot => ReceivedSlotStates.Contains(slot.State, StringComparer.OrdinalIgnoreCase));
        var created = batch.CreatedAtUtc ?? default;
        var status = batch.Status?.ToLowerInvariant() switch
        {
            "recalled" or "cancelled" or "withdrawn" => TransferActivityStatus.Withdrawn,
            "expired" => TransferActivityStatus.Expired,
            "declined" => TransferActivityStatus.Declined,
            "failed" => TransferActivityStatus.Failed,
            _ when batch.Slots.Count > 0 && delivered == batch.Slots.Count => TransferActivityStatus.Delivered,
            _ => TransferActivityStatus.Active,
        };
        return new TransferViewModel
        {
            Id = "account-batch:" + batch.Route + ":" + batch.BatchId,
            BatchRemoteId = batch.BatchId,
            FileName = batch.Slots.Count == 1 ? batch.Slots[0].FileName : Loc.TF("Send_BatchHistoryTitle", batch.ItemCount),
            Direction = receivedHere ? TransferDirection.Received : TransferDirection.Sent,
            // A row sent from this device names it; a contact route has no local device.
            SentFromDeviceName = deviceId is null || receivedHere ? string.Empty : deviceName(),
            CreatedAtUtc = created,
            TimeAgo = created == default ? string.Empty : Helpers.LauncherHelpers.FormatTimeAgo(created),
            ExpiresAtUtc = batch.ExpiresAtUtc?.ToString("O") ?? string.Empty,
            SizeBytes = batch.Slots.Sum(slot => slot.WireLength),
            BatchStatus = status,
            CanRecallBatch = !receivedHere && status is TransferActivityStatus.Active,
            // The count reads while the files are on their way or delivered; an ended batch reads its status.
            BatchStatusText = batch.Slots.Count > 1 && status is TransferActivityStatus.Active or TransferActivityStatus.Delivered
                ? Loc.TF("Send_BatchDeliveredCount", delivered, batch.Slots.Count) : null,
            BatchManifestRevision = batch.ManifestRevision,
            Children = ItemRows(batch.BatchId ?? batch.ClientBatchId, batch.Route,
                batch.Slots.Select(slot => (slot.TransferId, slot.FileName, slot.WireLength, (string?)slot.State)).ToArray()),
        };
    }

    /// <summary>
    /// The files of a batch of several as its row's children, each under the relay's transfer id
    /// once it has one, so the sent history's row for the same transfer folds into the batch
    /// (WithoutRecipientTwins). A batch of one file is a file row, not a summary: it has none.
    /// </summary>
    private static TransferViewModel[] ItemRows(string batchId, string route,
        IReadOnlyCollection<(string? TransferId, string Name, long Size, string? State)> items)
        => items.Count < 2 ? [] : items.Select((item, index) =>
        {
            var child = FolderHistoryRowMapper.ChildRow(batchId, index, item.Name, null,
                BatchItemPresentation.WireStatusToActivity(item.State, route), sizeBytes: item.Size);
            if (item.TransferId is { } transferId) child.Id = transferId;
            FolderHistoryRowMapper.LocalizeChild(child);
            return child;
        }).ToArray();

    /// <summary>
    /// The line left on the Send screen when the batch leaves the foreground, and whether the send
    /// stopped short (the draft is kept for another try).
    /// </summary>
    internal static BatchForegroundRelease ForegroundRelease(BatchSendOperationSnapshot batch)
        => new(StatusText(batch, false), batch.Phase is "FailedTerminal" or "Revoked" or "Paused" or "OutcomeUnknown");

    /// <summary>A released line is followed for rewording while the send (to a device or a contact) still runs and it did not stop short.</summary>
    internal static bool TracksReleasedLine(BatchSendOperationSnapshot batch, bool stopped)
        => !stopped && !batch.IsTerminal;

    /// <summary>The new wording for a released line still on screen, or null when nothing should change.</summary>
    internal static string? ReleasedRewording(BatchSendOperationSnapshot current, string trackedText, bool sameLine, bool stopped)
    {
        if (!sameLine || stopped) return null;
        var text = StatusText(current, false);
        return string.Equals(text, trackedText, StringComparison.Ordinal) ? null : text;
    }

    /// <summary>
    /// Drops top-level rows that are also listed as a child of a batch row. The relay lists a
    /// batch's files under the batch's identity: a batch of several is its batch row, and the row
    /// of a batch of one file gives way to the relay's row of that file.
    /// </summary>
    internal static IEnumerable<TransferViewModel> WithoutRecipientTwins(IEnumerable<TransferViewModel> rows)
    {
        var list = rows.ToList();
        var childIds = list.SelectMany(row => row.Children).Select(child => child.Id).ToHashSet(StringComparer.Ordinal);
        static HashSet<string> Identities(IEnumerable<TransferViewModel> rows) =>
            rows.Select(row => row.BatchHistoryIdentity).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var listedFiles = Identities(list.Where(row => row.BatchRemoteId is null));
        var batchesOfSeveral = Identities(list.Where(row => row.BatchRemoteId is not null && row.Children.Count > 0));
        return list.Where(row => row.Children.Count > 0 || !childIds.Contains(row.Id))
            .Where(row => row.BatchHistoryIdentity is not { } identity
                || (row.BatchRemoteId is null
                    ? !batchesOfSeveral.Contains(identity)
                    : row.Children.Count > 0 || !listedFiles.Contains(identity)));
    }
}

/// <summary>The released status line and whether the send stopped short.</summary>
internal readonly record struct BatchForegroundRelease(string Text, bool RequestLost)
{
    public bool Model => RequestLost;

    public static implicit operator (string Text, bool Model)(BatchForegroundRelease release) => (release.Text, release.RequestLost);
}
