/*
 * Turns the relay's refused incoming transfers into failed Transfers rows. Parse reads the JSON
 * list and treats a blank or malformed one as empty, Row builds one received row per item, and
 * AfterVerified appends those rows after the verified ones, matched by id.
 */
using System.Text.Json;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Incoming transfers the relay left out (refused hand-over), as Transfers rows.</summary>
internal static class IncomingRefusalPresentation
{
    /// <summary>
    /// Case-insensitive names let camelCase relay fields bind to the DTO's properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The refused list of an incoming poll; a missing or unreadable list means none.</summary>
    internal static IReadOnlyList<ManualTransferDto> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            // Null entries and entries with a blank id are dropped, so every returned item has an
            // id for AfterVerified to match on.
            return JsonSerializer.Deserialize<List<ManualTransferDto?>>(json, Json)?
                       .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.Id))
                       .Select(item => item!)
                       .ToArray()
                   ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    internal static TransferViewModel Row(ManualTransferDto item, Func<string> senderName)
    {
        // A missing or unparsable time becomes default (0001-01-01), and the time-ago text is
        // formatted from that.
        var when = DateTimeOffset.TryParse(item.CreatedAtUtc, out var parsed) ? parsed : default;
        return new TransferViewModel
        {
            Id = item.Id,
            Direction = TransferDirection.Received,
            FileName = item.OriginalFileName,
            CreatedAtUtc = when,
            TimeAgo = LauncherHelpers.FormatTimeAgo(when),
            DeviceName = senderName(),
            SizeBytes = item.SizeBytes,
            SizeText = ContactOfferPresentation.FormatOfferSize(item.SizeBytes),
            NoteText = item.NoteText,
            Status = "failed",
            DetailsText = item.E2eRefusal is { } code ? ManualTransferE2eRefusal.DescribeReceive(code) : string.Empty,
        };
    }

    /// <summary>Verified rows first; a refused row is added only when no verified row has its id.</summary>
    internal static IEnumerable<TransferViewModel> AfterVerified(IEnumerable<TransferViewModel> verified, IEnumerable<TransferViewModel> refused)
    {
        var rows = verified.ToList();
        var ids = rows.Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
        // HashSet.Add returns false for an id already present, so verified {a} plus refused {a, b,
        // b} yields a, then b once.
        rows.AddRange(refused.Where(row => ids.Add(row.Id)));
        return rows;
    }
}
