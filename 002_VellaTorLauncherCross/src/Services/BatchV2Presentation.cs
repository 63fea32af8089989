using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>How a received batch (second journal format) reads on the Transfers screen.</summary>
internal static class BatchV2Presentation
{
    /// <summary>Received once every item is saved; until then the batch is still active.</summary>
    internal static TransferActivityStatus Status(ReceivedBatchRecordV2 batch)
    {
        var (saved, total) = Counts(batch);
        return total > 0 && saved == total ? TransferActivityStatus.Received : TransferActivityStatus.Active;
    }

    /// <summary>"N of M files received".</summary>
    internal static string Label(ReceivedBatchRecordV2 batch)
    {
        var (saved, total) = Counts(batch);
        return Loc.TF("Batch_ReceivedCount", saved, total);
    }

    /// <summary>The count line, then the folder the batch was saved in.</summary>
    internal static string Details(ReceivedBatchRecordV2 batch)
        => string.IsNullOrWhiteSpace(batch.FinalFolder) ? Label(batch) : Label(batch) + Environment.NewLine + batch.FinalFolder;

    /// <summary>
    /// A history row id that stays the same across refreshes and never collides between routes or
    /// between relays, accounts and devices.
    /// </summary>
    internal static string HistoryId(TransferOperationContext context, string route, string batchId)
        => "batch:" + route + ":" + ReceivedBatchV2Store.Hash(string.Join("\n", context.RelayBaseUrl, context.AccountId, context.DeviceId))[..16] + ":" + batchId;

    private static (int Saved, int Total) Counts(ReceivedBatchRecordV2 batch)
    {
        var slots = batch.LocalSlots ?? [];
        var saved = slots.Count(slot => slot?.MaterializedReceipt is { } receipt && ReceivedTransferMaterialization.CountsAsSaved(receipt));
        return (saved, slots.Length);
    }
}
