using System.Linq;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Pure durable-state path rebasing for Profile Sharing.
/// </summary>
/// <remarks>
/// Received roots, final/work/staging folders, and each item's or receipt's local path
/// are local absolute paths. Moving a profile must rewrite every one of those strings
/// under the destination account. Other fields are preserved verbatim; no path is
/// interpreted or opened here.
/// </remarks>
internal static class ReceivedBatchPathRebase
{
    /// <summary>
    /// Only LocalPath changes. Every other field is copied by the record "with".
    /// </summary>
    private static ReceivedTransferRecord Item(
        ReceivedTransferRecord item,
        System.Func<string, string> rebase)
    {
        return item with { LocalPath = rebase(item.LocalPath) };
    }

    internal static ReceivedBatchRecordV1 Apply(
        ReceivedBatchRecordV1 record,
        System.Func<string, string> rebase)
    {
        // A record whose item array is null comes back unchanged, roots and folders included.
        if (record.Items is null)
            return record;

        return record with
        {
            ReceivedRoot = rebase(record.ReceivedRoot),
            FinalFolder = rebase(record.FinalFolder),
            WorkFolder = rebase(record.WorkFolder),
            Items = record.Items
                .Select(item => item is null ? item : Item(item, rebase))
                .ToArray(),
        };
    }

    internal static ReceivedBatchRecordV2 Apply(
        ReceivedBatchRecordV2 record,
        System.Func<string, string> rebase)
    {
        if (record.LocalSlots is null)
            return record;

        return record with
        {
            ReceivedRoot = rebase(record.ReceivedRoot),
            FinalFolder = rebase(record.FinalFolder),
            WorkFolder = rebase(record.WorkFolder),
            LegacyStagingFolder = record.LegacyStagingFolder is { } legacy
                ? rebase(legacy)
                : null,
            LocalSlots = record.LocalSlots
                .Select(slot => slot?.MaterializedReceipt is { } materialized
                    ? slot with { MaterializedReceipt = Item(materialized, rebase) }
                    : slot)
                .ToArray(),
        };
    }

    internal static ReceivedContactBatchRecord Apply(
        ReceivedContactBatchRecord record,
        System.Func<string, string> rebase)
    {
        if (record.Slots is null)
            return record;

        return record with
        {
            ReceivedRoot = rebase(record.ReceivedRoot),
            FinalFolder = rebase(record.FinalFolder),
            WorkFolder = rebase(record.WorkFolder),
            Slots = record.Slots
                .Select(slot => slot?.Receipt is { } receipt
                    ? slot with { Receipt = Item(receipt, rebase) }
                    : slot)
                .ToArray(),
        };
    }
}
