using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public sealed partial class TransferViewModel
{
    public int DownloadCount { get; set; }
    public int? MaxDownloads { get; set; }

    /// <summary>
    /// Blank for non-links, so it drops out of JoinDisplayParts and leaves HasRowSubCounter false.
    /// </summary>
    public string DownloadsText =>
        IsLink ? $"⬇ {DownloadCount}{VellaTor.Launcher.Cross.Services.ShareLinkCapText.Suffix(MaxDownloads)}" : "";

    // Time only for today, otherwise compact month/day plus time.
    public string ClockText
    {
        get
        {
            if (CreatedAtUtc == default)
                return "";
            var local = CreatedAtUtc.ToLocalTime();
            var culture = SelectedLanguageCulture();
            // Compares calendar dates in local time, using the presentation clock when one has
            // been set.
            if (local.Date == (_presentationNow ?? DateTimeOffset.Now).ToLocalTime().Date)
                return local.ToString("t", culture);
            // A pattern such as "MMMM d" becomes "MMM d", so the date stays short.
            return local.ToString(CompactMonthDayPattern(culture), culture) + " " + local.ToString("t", culture);
        }
    }

    // Direction glyph plus content-type label.
    public string TypeBadgeText => $"{DirectionGlyph} {TypeLabel}";

    // Who this transfer came from (received) or was sent to (sent).
    private string CounterpartyText => IsLink ? DeviceName : DeviceLabel;

    public bool IsLockedClipboard => ContentKind == TransferContentKind.Clipboard && ActivityStatus == TransferActivityStatus.Locked;

    // Counterparty, their email when known, time, relative time (today only), size and download count.
    public string MetadataText => JoinDisplayParts(
        CounterpartyText,
        CounterpartEmailText,
        ClockText,
        CreatedAtUtc != default && CreatedAtUtc.ToLocalTime().Date != DateTimeOffset.Now.Date ? "" : TimeAgo,
        ContentKind == TransferContentKind.Clipboard ? "" : SizeText,
        DownloadsText);

    /// <summary>Row metadata: the label part (<see cref="RowSubLabelText"/>) plus the download counter (<see cref="RowSubCounterText"/>).</summary>
    public string RowSubText => JoinDisplayParts(RowSubLabelText, DownloadsText);

    /// <summary>Everything RowSubText carries except the download counter.</summary>
    public string RowSubLabelText => JoinDisplayParts(
        CapitalizeFirst(CounterpartyText),
        CounterpartEmailText,
        ContentKind == TransferContentKind.Clipboard ? "" : SizeText);

    public bool HasRowSubCounter => DownloadsText.Length > 0;

    /// <summary>The download counter, with its own middot separator folded into the text and omitted when the counter is the only thing in the row sub-line.</summary>
    public string RowSubCounterText => DownloadsText.Length == 0 ? "" : RowSubLabelText.Length == 0 ? DownloadsText : "· " + DownloadsText;

    // The list's compact time cell: the expiry countdown when the status shows one, otherwise the relative time.
    public string RowWhenText => ShowsExpiryInStatus ? ExpiryText : RelativeWhenText;

    // TimeAgo for today, "yesterday", then a date.
    private string RelativeWhenText
    {
        get
        {
            if (CreatedAtUtc == default)
                return "";
            var now = (_presentationNow ?? DateTimeOffset.Now).ToLocalTime();
            var local = CreatedAtUtc.ToLocalTime();
            // Counts calendar days, not elapsed hours: 23:50 yesterday against 00:10 today gives 1
            // and shows "yesterday". Zero or negative (a future time) falls back to TimeAgo.
            var days = (now.Date - local.Date).Days;
            if (days <= 0) return TimeAgo;
            if (days == 1) return Loc.T("Time_Yesterday");
            var culture = SelectedLanguageCulture();
            // Dates from another year use the culture's short date, which includes the year.
            // Same-year dates drop it.
            return local.Year != now.Year ? local.ToString("d", culture) : local.ToString(CompactMonthDayPattern(culture), culture);
        }
    }

    private static string CapitalizeFirst(string text) =>
        string.IsNullOrEmpty(text) || !char.IsLower(text[0])
            ? text
            : char.ToUpper(text[0], SelectedLanguageCulture()) + text[1..];

    private string FullTimestampText =>
        CreatedAtUtc == default ? "" : CreatedAtUtc.ToLocalTime().ToString("f", SelectedLanguageCulture());

    /// <summary>
    /// An app language code that .NET does not recognise falls back to the thread's current culture
    /// instead of throwing.
    /// </summary>
    private static System.Globalization.CultureInfo SelectedLanguageCulture()
    {
        try { return System.Globalization.CultureInfo.GetCultureInfo(Loc.Instance.CurrentCode); }
        catch (System.Globalization.CultureNotFoundException) { return System.Globalization.CultureInfo.CurrentCulture; }
    }

    // The culture's month/day pattern with a full month name shortened to its abbreviation.
    private static string CompactMonthDayPattern(System.Globalization.CultureInfo culture) =>
        culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM", StringComparison.Ordinal);

    /// <summary>
    /// Built fresh on every read. Blank values are skipped by AddFact, and the link fact is either
    /// the URL or the unavailable notice, never both.
    /// </summary>
    public IReadOnlyList<TransferDetailFact> DetailFacts
    {
        get
        {
            var facts = new List<TransferDetailFact>();
            AddFact(facts, "Transfers_Col_Time", FullTimestampText);
            if (IsFromOtherDevice)
                AddFact(facts, "Transfers_Col_SentFrom", SentFromDeviceName);
            AddFact(facts, "Transfers_Col_Size", SizeText);
            AddFact(facts, "Transfers_Col_File", LocalPath, isSelectable: true);
            if (CanCopyLink)
                AddFact(facts, "Transfers_Type_Link", LinkUrl, isSelectable: true);
            else if (LinkUrlUnavailable)
                AddFact(facts, "Transfers_Type_Link", Loc.T("Main_LinkUrlUnavailable"));
            // Waiting and active rows already show their expiry in the status text.
            if (HasExpiryText && ActivityStatus is not (TransferActivityStatus.Waiting or TransferActivityStatus.Active))
                AddFact(facts, "Send_Expires", ExpiryText);
            return facts;
        }
    }

    private static void AddFact(List<TransferDetailFact> facts, string labelKey, string? value, bool isSelectable = false)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        facts.Add(new TransferDetailFact(Loc.T(labelKey), value, isSelectable));
    }

    // Lets the detail panel drop its empty sub-card when the row has nothing to show.
    public bool HasDetailContent => DetailFacts.Count > 0 || HasDetailsNote || HasBatchChildren || ClipboardPreview.IsVisible;

    public bool ShowNoDetailsNote => !HasDetailContent;

    public string NoDetailsText => Loc.T("Transfers_Details_NothingElse");

    public string DetailsNote
    {
        get
        {
            // The clipboard preview replaces the note while it is visible.
            if (ClipboardPreview.IsVisible) return string.Empty;
            // A batch without child rows shows its aggregate details.
            return BatchReceipt is not null && !HasBatchChildren
                ? BatchV2Presentation.Details(BatchReceipt)
                : DetailsText;
        }
    }
    public bool HasDetailsNote => !string.IsNullOrWhiteSpace(DetailsNote);
    public bool CanCopyLink => ContentKind == TransferContentKind.Link &&
                               !string.IsNullOrWhiteSpace(LinkUrl) &&
                               ActivityStatus == TransferActivityStatus.Active;

    public bool CanRevokeLink => ContentKind == TransferContentKind.Link && ActivityStatus == TransferActivityStatus.Active;
    public bool ShowCopyLink => CanCopyLink;
    /// <summary>
    /// An active link whose URL is blank, so it can be revoked but not copied.
    /// </summary>
    public bool LinkUrlUnavailable => CanRevokeLink && !CanCopyLink;

    // The clipboard history entry that Copy again and Delete act on.
    public ClipboardHistorySource? HistorySource { get; set; }

    // Shorthand for an own-event HistorySource.
    public long? ClipboardHistoryEventId
    {
        // Setting this replaces any HistorySource, including an accepted-contact one, and null
        // clears it.
        get => HistorySource is ClipboardHistorySource.OwnEvent own ? own.EventId : null;
        set => HistorySource = value is { } eventId ? new ClipboardHistorySource.OwnEvent(eventId) : null;
    }

    public bool CopyIsFirst { get; set; }

    public bool AppliedOnManualDevice { get; set; }

    public string CopyActionText => Loc.T(CopyIsFirst ? "Transfers_Copy" : "Transfers_CopyAgain");

    /// <summary>
    /// Accepted-contact entries need Copied and own entries need Applied. Unconfirmed allows
    /// copying for both.
    /// </summary>
    public bool CanCopyAgain
    {
        get
        {
            if (!(IsClipboard && HistorySource?.ContentAvailable == true))
                return false;
            return HistorySource is ClipboardHistorySource.AcceptedContact
                ? ActivityStatus is TransferActivityStatus.Copied or TransferActivityStatus.Unconfirmed
                : ActivityStatus is TransferActivityStatus.Applied or TransferActivityStatus.Unconfirmed;
        }
    }

    /// <summary>
    /// Accepted-contact entries can be deleted in any status. Own entries cannot while still
    /// Waiting.
    /// </summary>
    public bool CanDeleteClipboard
    {
        get => IsClipboard &&
            HistorySource?.ContentAvailable == true &&
            (HistorySource is ClipboardHistorySource.AcceptedContact ||
                ActivityStatus != TransferActivityStatus.Waiting);
    }

    public bool CanReveal => IsFile && CanOpen;

    /// <summary>
    /// Ignores compact mode. ShowMoreActions counts revoke only when it is shown in the menu.
    /// </summary>
    public bool HasMoreActions => CanReveal || CanRevokeLink || CanDeleteClipboard;
    public bool ShowDirectRevoke => CanRevokeLink && !UseCompactActions;
    public bool ShowMenuRevoke => CanRevokeLink && UseCompactActions;
    public bool ShowMoreActions => CanReveal || ShowMenuRevoke || CanDeleteClipboard;

}
