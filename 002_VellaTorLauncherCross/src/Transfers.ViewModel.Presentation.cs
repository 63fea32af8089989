/*
 * Turns a row's raw Status string, content kind, direction and batch data into one
 * TransferActivityStatus, then derives the localized status line and the tone flags the list binds
 * to from that value. ActivityStatus is the hub: ActivityStatusText, ShowsExpiryInStatus,
 * RowStatusText and every StatusIs flag read it again on each access, so nothing here is cached.
 * The partial class's Status setter raises PropertyChanged for all properties, which is what
 * refreshes these computed values when the raw status moves. RowStatusText depends on
 * ActivityStatusText and ShowsExpiryInStatus agreeing on when the expiry suffix was appended.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public sealed partial class TransferViewModel
{
    /// <summary>
    /// Whether the row's detail panel is open; the clipboard preview follows it (see <see cref="ClipboardPreview"/>).
    /// </summary>
    [ObservableProperty]
    private bool _isDetailsExpanded;

    /// <summary>
    /// Runs after the generated setter has stored a changed value; the preview's SetExpandedAsync
    /// call is started here and its result is not awaited.
    /// </summary>
    partial void OnIsDetailsExpandedChanged(bool value) => ClipboardPreview.SetExpandedAsync(value);

    [ObservableProperty]
    private bool _isUnread;

    /// <summary>True when the row should collapse its actions into a single overflow trigger instead of
    /// rendering them inline, set by the view from the measured row width.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDirectRevoke), nameof(ShowMenuRevoke), nameof(ShowMoreActions))]
    private bool _useCompactActions;

    /// <summary>
    /// Batch summaries ignore the content kind. A file row shows FileName even when it is empty, a
    /// link falls back to the links filter label, and clipboard or any other kind joins its format
    /// label with the size, so label L and size "2 KB" give "L · 2 KB".
    /// </summary>
    public string Title => IsBatchSummary
        ? Loc.T("Batch_Title")
        : ContentKind switch
        {
            TransferContentKind.File => FileName,
            TransferContentKind.Link => string.IsNullOrWhiteSpace(FileName) ? Loc.T("Transfers_Filter_Links") : FileName,
            _ => string.IsNullOrWhiteSpace(SizeText) ? ClipboardFormatLabel : $"{ClipboardFormatLabel} · {SizeText}"
        };

    /// <summary>
    /// Any kind other than Clipboard or Link, File included, takes the file key.
    /// </summary>
    public string TypeLabel => Loc.T(ContentKind switch
    {
        TransferContentKind.Clipboard => "Transfers_Type_Clipboard",
        TransferContentKind.Link => "Transfers_Type_Link",
        _ => "Transfers_Type_File"
    });

    public TransferActivityStatus ActivityStatus
    {
        get
        {
            // A locally set BatchStatus takes priority over a batch receipt, and either one
            // bypasses the Status string entirely.
            if (BatchStatus is { } localBatchStatus)
                return localBatchStatus;
            if (BatchReceipt is { } batch)
                return BatchV2Presentation.Status(batch);

            // Arms are checked top to bottom with case-insensitive matching. An unrecognized
            // clipboard status becomes Waiting, and any link status other than revoked or expired,
            // empty included, counts as Active. A received file with Status "completed" falls
            // through to Delivered, while a sent file with the same status falls through to
            // Waiting.
            return ContentKind switch
            {
                TransferContentKind.Clipboard when Status.Equals("Applied", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Applied,
                TransferContentKind.Clipboard when Status.Equals("copied", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Copied,
                TransferContentKind.Clipboard when Status.Equals("declined", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Declined,
                TransferContentKind.Clipboard when Status.Equals("withdrawn", StringComparison.OrdinalIgnoreCase)
                    || Status.Equals("recalled", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Withdrawn,
                TransferContentKind.Clipboard when Status.Equals("expired", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Expired,
                TransferContentKind.Clipboard when Status.Equals("deleted", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Deleted,
                TransferContentKind.Clipboard when Status.Equals("failed", StringComparison.OrdinalIgnoreCase)
                    || Status.Equals("receipt_invalid", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Failed,
                TransferContentKind.Clipboard when Status.Equals("apply_unknown", StringComparison.OrdinalIgnoreCase)
                    || Status.Equals("unconfirmed", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Unconfirmed,
                TransferContentKind.Clipboard when Status.Equals("Locked", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Locked,
                TransferContentKind.Clipboard => TransferActivityStatus.Waiting,
                TransferContentKind.Link when Status.Equals("revoked", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Revoked,
                TransferContentKind.Link when Status.Equals("expired", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Expired,
                TransferContentKind.Link => TransferActivityStatus.Active,
                _ when IsReceived && Status.Equals("withdrawn", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Withdrawn,
                _ when IsReceived && Status.Equals("expired", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Expired,
                _ when IsReceived && Status.Equals("declined", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Declined,
                _ when IsReceived && Status.Equals("pending", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Waiting,
                _ when IsReceived && IsPendingReceive
                    => TransferActivityStatus.Waiting,
                _ when IsReceived
                    => TransferActivityStatus.Delivered,
                _ when Status.Equals("downloaded", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Delivered,
                _ when Status.Equals("declined", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Declined,
                _ when Status.Equals("withdrawn", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Withdrawn,
                _ when Status.Equals("expired", StringComparison.OrdinalIgnoreCase)
                    => TransferActivityStatus.Expired,
                _ => TransferActivityStatus.Waiting
            };
        }
    }

    // Short localized state name, with a last-known or expiry suffix when that applies.
    public string ActivityStatusText
    {
        get
        {
            // Batch text follows the same precedence as ActivityStatus: the local text first, then
            // the receipt's label.
            if (BatchStatusText is not null) return BatchStatusText;
            if (BatchReceipt is { } batch) return BatchV2Presentation.Label(batch);
            // Only a sent, non-contact, non-pending file row that is still Waiting gets this
            // key-store message, and it comes ahead of the normal mapping.
            if (WaitingOnReceiverKeyStore)
                return string.IsNullOrWhiteSpace(DeviceName)
                    ? Loc.T("Transfers_Status_WaitingForDeviceKeysUnnamed")
                    : Loc.TF("Transfers_Status_WaitingForDeviceKeys", DeviceName);
            // Delivered on a received contact offer reads as accepted. Waiting is resolved in this
            // order: a pending receive first, then a sent contact offer, then any other contact
            // offer, then the plain device wait.
            var baseText = ActivityStatus switch
            {
                TransferActivityStatus.Delivered => IsReceived && IsContactOffer ?
                    Loc.T("Transfers_Status_Accepted") :
                    Loc.T("Transfers_Outcome_Delivered"),
                TransferActivityStatus.Declined => Loc.T("Transfers_Outcome_Declined"),
                TransferActivityStatus.Withdrawn => Loc.T("Transfers_Outcome_Withdrawn"),
                TransferActivityStatus.Expired => Loc.T("Transfers_Outcome_Expired"),
                TransferActivityStatus.Active => Loc.T("Transfers_Link_Active"),
                TransferActivityStatus.Revoked => Loc.T("Transfers_Link_Revoked"),
                TransferActivityStatus.Locked => Loc.T("Transfers_Locked"),
                TransferActivityStatus.Applied => AppliedOnManualDevice
                    ? Loc.T("Transfers_Status_CopiedOnDevice")
                    : Loc.T("Transfers_Status_AppliedAutomatically"),
                TransferActivityStatus.Copied => Loc.T("Transfers_Status_Copied"),
                TransferActivityStatus.Deleted => Loc.T("Transfers_Status_Deleted"),
                TransferActivityStatus.Failed => Loc.T("Transfers_Status_Failed"),
                TransferActivityStatus.Unconfirmed => Loc.T("Transfers_Status_Unconfirmed"),
                TransferActivityStatus.Waiting => IsPendingReceive
                    ? Loc.T("Transfers_Status_ReceivingFile")
                    : IsContactOffer && IsSent
                        ? Loc.T("Transfers_Status_SentWaitingForAccept")
                        : IsContactOffer
                            ? Loc.T("Transfers_Status_WaitingForAccept")
                            : Loc.T("Transfers_Status_WaitingForDevice"),
                _ => Loc.T("Transfers_Status_WaitingForDevice")
            };

            var statusText = baseText;
            // The last-known suffix takes the place of the expiry suffix. ShowsExpiryInStatus is
            // false in exactly this case, so the two suffixes are never appended together.
            if (IsLastKnownOnly && ActivityStatus == TransferActivityStatus.Waiting)
                return $"{statusText} · {Loc.T("Transfers_Status_LastKnown")}";
            return ShowsExpiryInStatus ? $"{statusText} · {ExpiryText}" : statusText;
        }
    }

    /// <summary>
    /// The expiry is shown only for Active rows, or for Waiting rows whose expiry text is not the
    /// localized Transfers_Offers_Expired string. Batch rows and last-known waiting rows never
    /// carry it.
    /// </summary>
    private bool ShowsExpiryInStatus => !(IsLastKnownOnly && ActivityStatus == TransferActivityStatus.Waiting)
        && BatchStatusText is null
        && BatchReceipt is null
        && HasExpiryText
        && (ActivityStatus == TransferActivityStatus.Active || (ActivityStatus == TransferActivityStatus.Waiting &&
                ExpiryText != Loc.T("Transfers_Offers_Expired")));

    /// <summary>
    /// <see cref="ActivityStatusText"/> without the expiry suffix appended via <see cref="ShowsExpiryInStatus"/>;
    /// the row shows the expiry separately (<see cref="RowWhenText"/>).
    /// </summary>
    public string RowStatusText
    {
        get
        {
            // ActivityStatusText and ExpiryText are each recomputed here, so both read the same
            // presentation clock.
            var full = ActivityStatusText;
            // This must match the separator and spacing that ActivityStatusText uses, otherwise
            // EndsWith fails and the suffix stays.
            var suffix = $" · {ExpiryText}";
            // A suffix is stripped only when ShowsExpiryInStatus holds and the text ends with it
            // exactly. If ActivityStatusText is "S · E" and ExpiryText is "E", the row shows "S".
            return ShowsExpiryInStatus && full.EndsWith(suffix, StringComparison.Ordinal)
                ? full[..^suffix.Length]
                : full;
        }
    }

    /// <summary>Successful outcomes.</summary>
    public bool StatusIsPositive => ActivityStatus is TransferActivityStatus.Delivered
        or TransferActivityStatus.Applied or TransferActivityStatus.Active;

    /// <summary>Not yet resolved.</summary>
    public bool StatusIsWaiting => ActivityStatus is TransferActivityStatus.Waiting or TransferActivityStatus.ConfirmationPending;

    /// <summary>
    /// Revoked appears both here and in StatusIsClosed, so these flags can overlap and a view
    /// should not assume only one is true.
    /// </summary>
    public bool StatusIsAttention => ActivityStatus is TransferActivityStatus.Declined or TransferActivityStatus.Withdrawn
        or TransferActivityStatus.Revoked or TransferActivityStatus.Expired;

    /// <summary>
    /// Failed covers the clipboard "failed" and "receipt_invalid" statuses; Unconfirmed covers
    /// "apply_unknown" and "unconfirmed".
    /// </summary>
    public bool StatusIsDanger => ActivityStatus is TransferActivityStatus.Failed or TransferActivityStatus.Unconfirmed;

    /// <summary>Copied, Deleted, Locked, Revoked: reached their own conclusion, no investigation needed</summary>
    public bool StatusIsClosed => ActivityStatus is TransferActivityStatus.Copied or TransferActivityStatus.Deleted
        or TransferActivityStatus.Locked or TransferActivityStatus.Revoked;

    /// <summary>
    /// True only for a status that none of the five lists above contains.
    /// </summary>
    public bool StatusIsNeutral => !StatusIsPositive && !StatusIsWaiting && !StatusIsAttention && !StatusIsDanger && !StatusIsClosed;

    /// <summary>
    /// When non-blank, RelocalizeDerivedText re-reads DetailsText from this key, in place of the
    /// built clipboard label.
    /// </summary>
    public string? DetailsLocalizationKey { get; set; }
    /// <summary>
    /// A plain settable flag with no change notification, so a binding only sees a new value after
    /// some other broad refresh.
    /// </summary>
    public bool CanRetryContactClipboardAcknowledgement { get; set; }
}
