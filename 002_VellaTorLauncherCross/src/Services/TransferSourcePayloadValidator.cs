namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Shape checks for transfer source payloads. A list that parsed as JSON but holds a null row, a row
/// without an id or a negative size is a fault, never an empty or partial list.
/// </summary>
internal static partial class TransferSourcePayloadValidator
{
    internal static bool IsValidManualHistory(IEnumerable<ManualTransferDto?> transfers)
        => transfers.All(item => item is not null
                                 && !string.IsNullOrWhiteSpace(item.Id)
                                 && item.SizeBytes >= 0
                                 && item.BatchIndex is null or >= 0);

    /// <summary>Both lists present, every event with a positive id and every apply naming an event.</summary>
    internal static bool IsValidClipboardHistory(ClipboardRecentResponse? recent)
        => recent is { Events: not null, Applies: not null }
           && recent.Events.All(item => item is not null && item.Id > 0)
           && recent.Applies.All(item => item is not null && item.EventId > 0);
}
