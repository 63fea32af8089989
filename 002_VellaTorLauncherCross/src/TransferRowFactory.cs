using System.Globalization;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

/// <summary>Transfers rows built from local records.</summary>
internal static class TransferRowFactory
{
    /// <summary>
    /// A received file's row. It opens the saved copy at filePath while the receipt counts as saved
    /// and the file is there, and flags a saved copy that is gone. A share link of the owner that
    /// names the file adds its link facts.
    /// </summary>
    internal static TransferViewModel ReceivedTransferRow(
        ReceivedTransferRecord record,
        string filePath,
        TransferOperationContext context,
        ShareLinkSummary? share)
    {
        var when = DateTimeOffset.TryParse(record.ReceivedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : default;
        var (path, missing) = MainWindow.ReceivedRowFile(record with { LocalPath = filePath });
        return new TransferViewModel
        {
            Id = record.Id,
            Direction = TransferDirection.Received,
            ContentKind = TransferContentKind.File,
            FileName = record.FileName,
            CreatedAtUtc = when,
            TimeAgo = LauncherHelpers.FormatTimeAgo(when),
            DeviceName = string.IsNullOrWhiteSpace(record.SenderDisplayName)
                ? Loc.T("Transfers_Offers_UnknownSender")
                : record.SenderDisplayName,
            SizeBytes = record.SizeBytes,
            SizeText = ContactOfferPresentation.FormatOfferSize(record.SizeBytes),
            NoteText = record.NoteText,
            Status = "received",
            LocalPath = path,
            LocalFileMissing = missing,
            LinkId = share?.Id,
            LinkUrl = share?.Url,
            DownloadCount = share?.DownloadCount ?? 0,
            MaxDownloads = share?.MaxDownloads,
        };
    }

    /// <summary>Applies set to the row and returns it, so a built row can be finished inline.</summary>
    internal static TransferViewModel With(this TransferViewModel row, Action<TransferViewModel> set)
    {
        set(row);
        return row;
    }
}
