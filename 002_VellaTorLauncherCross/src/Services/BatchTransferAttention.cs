namespace VellaTor.Launcher.Cross.Services;

/// <summary>What a batch attention update reports.</summary>
public enum BatchTransferAttentionStage
{
    /// <summary>The first listing of incoming batch items in a poll: they replace the attention set.</summary>
    ObserveFirst,
    /// <summary>Items were saved: they leave batch attention.</summary>
    Materialized,
    /// <summary>A second-format batch finished; its receipt says which items ended.</summary>
    V2Outcome,
    /// <summary>A saved batch file no longer matches what was received.</summary>
    LocalCopyChanged,
}

/// <summary>One slot of a second-format own-device batch manifest.</summary>
public sealed record ManualTransferBatchV2Slot(int Index, string State, string? TransferId);

/// <summary>The parts of a second-format own-device batch manifest the receiver reports on.</summary>
public sealed record ManualTransferBatchV2Manifest(
    string BatchId,
    string? SenderDeviceName,
    int OriginalItemCount,
    IReadOnlyList<ManualTransferBatchV2Slot> Slots);

/// <summary>How a received second-format batch ended: the manifest, the outcome key and how many items arrived.</summary>
public sealed record ReceivedBatchV2Outcome(ManualTransferBatchV2Manifest Manifest, string OutcomeKey, int ReceivedCount);

/// <summary>Slot states of second-format own-device batches.</summary>
public static class ManualTransferBatchV2
{
    public static bool IsTerminal(string? state)
        => state?.Trim().ToLowerInvariant() is "delivered" or "received" or "materialized" or "declined"
            or "expired" or "withdrawn" or "recalled" or "cancelled" or "failed";
}

/// <summary>A change to the incoming batch items that need the user's attention, for one identity.</summary>
public sealed record BatchTransferAttentionUpdate(
    TransferOperationContext Context,
    BatchTransferAttentionStage Stage,
    IReadOnlyList<ManualTransferDto> Items,
    DateTimeOffset SnapshotStartedUtc,
    ReceivedBatchV2Outcome? V2Receipt = null);
