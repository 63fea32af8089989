using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public sealed partial class TransferViewModel : ObservableObject
{
    /// <summary>
    /// Created lazily by ClipboardHistoryActionToken and cancelled once by
    /// RetireClipboardHistoryActions.
    /// </summary>
    private CancellationTokenSource? _clipboardHistoryActions;
    private bool _clipboardHistoryActionsRetired;
    private DateTimeOffset? _presentationNow;

    public string Id { get; set; } = "";
    public string FileName { get; set; } = "";
    public ClipboardHistoryPreviewState ClipboardPreview { get; } = new();

    private Action<TransferViewModel>? _localizeBuiltText;
    private string? _noteText;
    public IReadOnlyList<TransferViewModel> Children { get; set; } = Array.Empty<TransferViewModel>();
    public string DetailsText { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string CounterpartEmail { get; set; } = "";
    public string SizeText { get; set; } = "";
    public string TimeAgo { get; set; } = "";
    public string ExpiresAtUtc { get; set; } = "";
    private string _status = "";
    public string CounterpartUserId { get; set; } = "";
    public string SentFromDeviceName { get; set; } = "";

    // The preview's visibility feeds DetailsNote/HasDetailsNote/HasDetailContent/ShowNoDetailsNote, which are
    // computed values, so its changes have to be re-raised here.
    public TransferViewModel()
    {
        ClipboardPreview.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(ClipboardHistoryPreviewState.IsVisible)) return;
            OnPropertyChanged(nameof(DetailsNote));
            OnPropertyChanged(nameof(HasDetailsNote));
            OnPropertyChanged(nameof(HasDetailContent));
            OnPropertyChanged(nameof(ShowNoDetailsNote));
        };
    }

    /// <summary>
    /// After retirement this returns an already-cancelled token, so work started late stops at once
    /// instead of getting a fresh source. Otherwise the source is created on the first request and
    /// shared by later callers.
    /// </summary>
    internal CancellationToken ClipboardHistoryActionToken
    {
        get
        {
            if (_clipboardHistoryActionsRetired)
                return new CancellationToken(true);
            _clipboardHistoryActions ??= new CancellationTokenSource();
            return _clipboardHistoryActions.Token;
        }
    }

    /// <summary>
    /// Idempotent, and it cascades to child rows. The flag is set before Cancel, so a cancellation
    /// callback that asks for the token again gets a cancelled one.
    /// </summary>
    internal void RetireClipboardHistoryActions()
    {
        if (_clipboardHistoryActionsRetired)
            return;
        _clipboardHistoryActionsRetired = true;
        _clipboardHistoryActions?.Cancel();
        ClipboardPreview.Retire();
        foreach (var child in Children)
            child.RetireClipboardHistoryActions();
    }

    /// <summary>
    /// Old values are captured before the clock moves. Only texts that actually change are
    /// re-raised, which keeps a periodic tick cheap. Before the first call the getters read the
    /// system clock.
    /// </summary>
    internal void RefreshTimeDependentPresentation(DateTimeOffset now)
    {
        var oldExpiry = ExpiryText;
        var oldClock = ClockText;
        var oldCanWithdraw = CanWithdraw;
        _presentationNow = now;

        // CanWithdraw is a computed property with no backing field, so PropertyChanged never self-fires for it; tell
        // bindings explicitly when the expiry passes.
        if (oldCanWithdraw != CanWithdraw)
            OnPropertyChanged(nameof(CanWithdraw));

        var expiryChanged = !string.Equals(oldExpiry, ExpiryText, StringComparison.Ordinal);
        var clockChanged = !string.Equals(oldClock, ClockText, StringComparison.Ordinal);
        if (expiryChanged)
        {
            OnPropertyChanged(nameof(ExpiryText));
            OnPropertyChanged(nameof(HasExpiryText));
            OnPropertyChanged(nameof(ActivityStatusText));
            OnPropertyChanged(nameof(RowStatusText));
            OnPropertyChanged(nameof(DetailFacts));
        }
        bool timeAgoChanged = false;
        // A default CreatedAtUtc means the time is unknown, so TimeAgo is left as stored.
        // FormatTimeAgo is given only CreatedAtUtc, not now.
        if (CreatedAtUtc != default)
        {
            var updated = Helpers.LauncherHelpers.FormatTimeAgo(CreatedAtUtc);
            if (!string.Equals(updated, TimeAgo, StringComparison.Ordinal))
            {
                TimeAgo = updated;
                timeAgoChanged = true;
                OnPropertyChanged(nameof(TimeAgo));
            }
        }
        if (clockChanged || timeAgoChanged)
        {
            if (clockChanged) OnPropertyChanged(nameof(ClockText));
            OnPropertyChanged(nameof(MetadataText));
        }
        // RowWhenText shows either the expiry or the relative time, so any of the three changes
        // can alter it.
        if (expiryChanged || clockChanged || timeAgoChanged)
            OnPropertyChanged(nameof(RowWhenText));
    }

    /// <summary>
    /// Runs the callback now and keeps it, replacing any earlier one, so RelocalizeDerivedText can
    /// rebuild the same text in the new language.
    /// </summary>
    internal TransferViewModel WithLocalizedText(Action<TransferViewModel> apply)
    {
        apply(this);
        _localizeBuiltText = apply;
        return this;
    }

    /// <summary>
    /// Order matters. The callback runs first because it may rewrite FileName and BatchStatusText,
    /// and SizeText is rebuilt before DetailsText, which embeds it for clipboard rows.
    /// </summary>
    public void RelocalizeDerivedText()
    {
        _localizeBuiltText?.Invoke(this);
        if (_localizeBuiltText != null)
        {
            OnPropertyChanged(nameof(FileName));
            OnPropertyChanged(nameof(BatchStatusText));
        }

        foreach (var child in Children)
            child.RelocalizeDerivedText();
        if (CreatedAtUtc != default)
            TimeAgo = LauncherHelpers.FormatTimeAgo(CreatedAtUtc);
        // Overrides the single-item size for a whole batch.
        if (SizeTextSource is { } sizeTextSource)
        {
            SizeText = sizeTextSource();
            OnPropertyChanged(nameof(SizeText));
        }
        else if (!IsClipboard && Children.Count == 0 && !string.IsNullOrWhiteSpace(SizeText) &&
                 SizeBytes is { } sizeBytes)
        {
            // Re-format SizeText after a culture change.
            SizeText = sizeBytes <= 0 ? "0 " + LauncherHelpers.ByteUnit(0) : LauncherHelpers.FormatSize(sizeBytes);
            OnPropertyChanged(nameof(SizeText));
        }

        // DeviceName is the displayed string derived from IsPublicLinkAudience, so re-derive it on language change.
        if (IsPublicLinkAudience)
            DeviceName = Loc.T("Main_ShareLinkPublic");

        OnPropertyChanged(nameof(TimeAgo));
        OnPropertyChanged(nameof(DeviceName));
        OnPropertyChanged(nameof(ClipboardFormatLabel));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(TypeLabel));
        OnPropertyChanged(nameof(ActivityStatusText));
        OnPropertyChanged(nameof(RowStatusText));
        OnPropertyChanged(nameof(TypeBadgeText));
        OnPropertyChanged(nameof(ClockText));
        OnPropertyChanged(nameof(MetadataText));
        OnPropertyChanged(nameof(RowSubText));
        OnPropertyChanged(nameof(RowSubLabelText));
        OnPropertyChanged(nameof(HasRowSubCounter));
        OnPropertyChanged(nameof(RowSubCounterText));
        OnPropertyChanged(nameof(RowWhenText));
        OnPropertyChanged(nameof(DetailFacts));
        OnPropertyChanged(nameof(HasDetailContent));
        OnPropertyChanged(nameof(ShowNoDetailsNote));
        OnPropertyChanged(nameof(NoDetailsText));
        // A localization key takes priority. Encrypted clipboard rows without a key keep their
        // existing DetailsText.
        if (!string.IsNullOrWhiteSpace(DetailsLocalizationKey))
            DetailsText = Loc.T(DetailsLocalizationKey);
        else if (IsClipboard && !ClipboardEncrypted)
            DetailsText = string.IsNullOrWhiteSpace(SizeText)
                ? ClipboardFormatLabel
                : $"{ClipboardFormatLabel} · {SizeText}";
        OnPropertyChanged(nameof(DetailsText));
        OnPropertyChanged(nameof(DetailsNote));
        OnPropertyChanged(nameof(HasDetailsNote));
        OnPropertyChanged(nameof(DeviceLabel));
        OnPropertyChanged(nameof(ExpiryText));
        OnPropertyChanged(nameof(HasExpiryText));
        OnPropertyChanged(nameof(DirectionText));
        OnPropertyChanged(nameof(OutcomeText));
        OnPropertyChanged(nameof(HasOutcome));
        OnPropertyChanged(nameof(NoteToggleText));
        OnPropertyChanged(nameof(NoteLabel));
        OnPropertyChanged(nameof(LocalFileMissingText));
        // The preview localizes its own text, so it is told after this row's properties.
        ClipboardPreview.Relocalize();
    }

    // Section header on the Transfers detail card's "comment" panel; the note itself renders under it.
    public string NoteLabel => Loc.T("Transfers_Comment");

    public string? NoteText
    {
        get => _noteText;
        set
        {
            // SetProperty returns false for an equal value, so HasNote is only raised on a real
            // change.
            if (!SetProperty(ref _noteText, value))
                return;
            OnPropertyChanged(nameof(HasNote));
        }
    }

    public bool HasNote => !string.IsNullOrWhiteSpace(NoteText);

    // Collapsed comment shows at most CollapsedNoteLines lines. 0 = no cap.
    public int NoteMaxLines => _noteExpanded ? 0 : CollapsedNoteLines;

    public string NoteToggleText => Loc.T(_noteExpanded ? "Transfers_ShowLess" : "Transfers_ShowMore");

    private const int CollapsedNoteLines = 3;

    private bool _noteExpanded;
    private bool? _noteFullyRendered;
    private bool _canRecallBatch;

    /// <summary>True once the bound <see cref="NoteText"/> is known to have fully rendered, null until the comment TextBox's LayoutUpdated handler has reported at least once.</summary>
    public bool? NoteFullyRendered
    {
        get => _noteFullyRendered;
        set
        {
            if (_noteFullyRendered == value)
                return;
            _noteFullyRendered = value;
            OnPropertyChanged(nameof(NoteFullyRendered));
            OnPropertyChanged(nameof(HasNoteToggle));
        }
    }

    /// <summary>Whether to show the Show more/Show less toggle at all, so a comment short enough to already fit the 3-line viewport doesn't offer a pointless toggle.</summary>
    public bool HasNoteToggle
    {
        get
        {
            if (!HasNote)
                return false;
            // A layout report from the view overrides the estimate, whichever way it says.
            if (_noteFullyRendered is { } fullyRendered)
                return !fullyRendered;
            return EstimateNoteOverflows(NoteText!);
        }
    }

    public bool NoteExpanded
    {
        get => _noteExpanded;
        set
        {
            if (_noteExpanded == value)
                return;
            _noteExpanded = value;
            OnPropertyChanged(nameof(NoteExpanded));
            OnPropertyChanged(nameof(NoteMaxLines));
            OnPropertyChanged(nameof(NoteToggleText));
        }
    }

    // Cheap pre-render estimate only used until the view's real layout result arrives (see NoteFullyRendered).
    // Deliberately overshoots rather than undershoots since a false "hide the toggle" would strand real
    // overflow text with no way to ever expand it.
    internal static bool EstimateNoteOverflows(string text)
    {
        // Three line breaks mean at least four lines, which is past the three-line cap even if the
        // text is short. Without them, only length counts: 100 characters gives false and 101
        // gives true.
        var lineBreaks = 0;
        foreach (var character in text)
        {
            if (character != '\n')
                continue;
            if (++lineBreaks >= CollapsedNoteLines)
                return true;
        }

        return text.Length > 100;
    }

    public TransferDirection Direction { get; set; }

    public TransferContentKind ContentKind { get; set; }

    // A received file that is still pending keeps the row "waiting" rather than "delivered".
    public bool IsPendingReceive { get; set; }

    public bool IsReceived => Direction == TransferDirection.Received;

    public bool IsSent => Direction == TransferDirection.Sent;

    public DateTimeOffset CreatedAtUtc { get; set; }

    // Inline-sortable, unlike SizeText, which is pre-formatted culture text whose locale-comparison
    // sort order would contradict its own displayed value (2 KB after 10 MB).
    public long? SizeBytes { get; set; }

    public string? LinkId { get; set; }

    public string? LinkUrl { get; set; }

    public string? ClipboardContentType { get; set; }

    public bool ClipboardEncrypted { get; set; }

    public bool IsFile => ContentKind == TransferContentKind.File;

    public bool IsClipboard => ContentKind == TransferContentKind.Clipboard;

    public bool IsLink => ContentKind == TransferContentKind.Link;

    /// <summary>Human label for a clipboard row's content type without exposing raw MIME text.</summary>
    public string ClipboardFormatLabel => ClipboardContentLabel.For(ClipboardContentType);

    internal ReceivedBatchRecordV2? BatchReceipt { get; set; }

    public TransferActivityStatus? BatchStatus { get; set; }

    public string? BatchStatusText { get; set; }

    public string? BatchRemoteId { get; set; }

    public string? BatchHistoryIdentity { get; set; }

    public string? BatchFolderPath { get; set; }

    public bool CanOpenBatchFolder
    {
        get
        {
            return BatchFolderPublicationProven &&
                BatchFolderProof is { } folderProof &&
                BatchFolderPath is { } folderPath &&
                ReceivedTransferMaterialization.PathsEqual(folderPath, folderProof.FolderPath) &&
                ReceivedTransferMaterialization.HasPublishedBatchFolderCandidate(folderProof);
        }
    }

    internal bool BatchFolderPublicationProven { get; set; }

    internal ReceivedBatchFolderProof? BatchFolderProof { get; set; }

    public bool IsBatchSummary => BatchReceipt is not null || Children.Count > 0;

    public bool HasBatchChildren => Children.Count > 0;

    public bool CanAcceptContactBatch { get; set; }

    public bool CanDeclineContactBatch { get; set; }

    public bool CanResumeBatch { get; set; }

    public bool CanStopBatch { get; set; }

    public string? BatchSecurityReviewUserId { get; set; }

    public bool CanReviewBatchSecurity => !string.IsNullOrWhiteSpace(BatchSecurityReviewUserId);

    public bool CanRecallBatch
    {
        get => _canRecallBatch;
        set => SetProperty(ref _canRecallBatch, value);
    }

    public bool CanSendBatchAsNew { get; set; }

    public string? LocalPath { get; set; }

    public bool CanOpen => !IsBatchSummary && ContentKind == TransferContentKind.File && !string.IsNullOrWhiteSpace(LocalPath);

    public bool LocalFileMissing { get; init; }

    public string LocalFileMissingText => Loc.T("Transfers_SavedCopyMissing");

    public string Status
    {
        get => _status;
        // Most displayed properties derive from Status, so a change here re-notifies all of them.
        set
        {
            if (string.Equals(_status, value, StringComparison.Ordinal))
                return;
            _status = value;
            // An empty property name tells bindings that every property may have changed.
            OnPropertyChanged(string.Empty);
        }
    }

    public string DirectionGlyph => Direction == TransferDirection.Account ? "↔" : IsReceived ? "↓" : "↑";

    // Direction label for the chip.
    public string DirectionText
    {
        get => _directionText ?? Loc.T(Direction == TransferDirection.Account ? "Transfers_AccountHistory" : IsReceived ? "Transfers_Direction_Received" : "Transfers_Direction_Sent");
        set => SetProperty(ref _directionText, value);
    }

    // What became of a send: delivered / declined / withdrawn / expired / still waiting.
    public string OutcomeText
    {
        get
        {
            if (IsReceived) return ""; // receivers don't see a recipient outcome; blank, not "Waiting"
            // The lower-cased match makes stored status casing irrelevant. Unknown statuses give
            // an empty string, which hides the chip through HasOutcome.
            return Status.ToLowerInvariant() switch
            {
                "downloaded" => Loc.T("Transfers_Outcome_Delivered"),
                "declined" => Loc.T("Transfers_Outcome_Declined"),
                "withdrawn" => Loc.T("Transfers_Outcome_Withdrawn"),
                "expired" => Loc.T("Transfers_Outcome_Expired"),
                "pending" => Loc.T("Transfers_Outcome_Waiting"),
                _ => ""
            };
        }
    }

    // Hides the chip entirely when there is no outcome to show.
    public bool HasOutcome => !string.IsNullOrEmpty(OutcomeText);

    // Set for a row that arrived through a contact offer.
    public bool IsContactOffer => !string.IsNullOrWhiteSpace(CounterpartUserId);
    public bool IsFromOtherDevice { get; set; }

    /// <summary>
    /// Can the sender yank this offer back: still pending, not already past its expiry,
    /// and not a stale local copy that is only last-known.
    /// </summary>
    public bool CanWithdraw => IsSent && !IsLastKnownOnly && Status.Equals("pending", StringComparison.OrdinalIgnoreCase) && !ExpiryElapsed;

    /// <summary>
    /// An empty or unparsable ExpiresAtUtc never counts as elapsed. The grace is added to the
    /// expiry: with a five-minute grace, an offer expiring at 12:00 is withdrawable until 12:05.
    /// </summary>
    private bool ExpiryElapsed =>
        DateTimeOffset.TryParse(ExpiresAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiry)
        && expiry + ContactOfferPresentation.RelayExpiryGrace <= (_presentationNow ?? DateTimeOffset.UtcNow);

    public bool IsLastKnownOnly { get; set; }

    public bool ReceiverKeyStoreBlocked { get; set; }

    /// <summary>
    /// Applies only to sent, non-contact file rows still waiting. Received, contact and link rows
    /// keep their usual waiting text.
    /// </summary>
    private bool WaitingOnReceiverKeyStore => ReceiverKeyStoreBlocked && !IsReceived && !IsContactOffer
        && !IsPendingReceive && ContentKind == TransferContentKind.File
        && ActivityStatus == TransferActivityStatus.Waiting;

    /// <summary>True once delivery is confirmed.</summary>
    public bool OutcomeIsTerminalGood => Status.Equals("downloaded", StringComparison.OrdinalIgnoreCase);

    /// <summary>Direction arrow plus a short label.</summary>
    public string DirectionIcon => IsReceived ? "↓ RECV" : "↑ SENT";

    /// <summary>
    /// Drops blank parts and exact duplicates, keeping first-seen order. For example ("A", "", "A",
    /// "B") gives "A · B", and all-blank input gives "".
    /// </summary>
    private static string JoinDisplayParts(params string?[] parts)
    {
        var joined = new List<string>(parts.Length);
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part))
                continue;
            // Skip exact duplicates.
            if (joined.Exists(value => string.Equals(value, part, StringComparison.Ordinal)))
                continue;
            joined.Add(part);
        }

        return string.Join(" · ", joined);
    }
}
