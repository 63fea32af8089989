using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Net.Http;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using DeviceViewModel = VellaTor.Launcher.Cross.DeviceViewModel;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView : UserControl
{
    readonly ObservableCollection<DeviceViewModel> _sendTargets = [];
    readonly ObservableCollection<DeviceViewModel> _allDevices = [];

    readonly ObservableCollection<SendContactTargetViewModel> _contactTargets = [];
    readonly ObservableCollection<SendContactTargetViewModel> _allContacts = [];
    readonly ContactReachabilityMarks _unreachableContacts = new();
    readonly SendComposerViewModel _composer = new();
    string? _selectedFilePath;
    SendRecipientSelection _recipients = new(SendRecipientSelection.RecordedMaxCapacity);

    // Whether the account roster has been identified at least once in this
    // session. Contacts are the account's protected roster and are never
    // routed from stale or unknown cache state.
    bool _accountRosterKnown;

    // Whether contact sends are available; CrossApp hands the verdict down
    // like the other capability flags.
    bool _contactSendAvailable;

    // Contact Send-from-Clipboard capability verdicts handed down by CrossApp.
    // With either gate closed the Clipboard button stays absent and contacts
    // remain file-only.
    bool _contactClipboardAvailable;
    bool _contactClipboardImagesAvailable;
    bool _fileNotesAvailable;
    bool _contactClipboardCommentsAvailable;
    bool _ownClipboardCommentsAvailable;

    bool _devicesSectionExpanded;
    bool _contactsSectionExpanded;

    // Security test-gate state for an inline contact send (Send-from-
    // Clipboard always; send-file too for a second recipient not yet
    // identity-proven). A contact whose key remains unproven while Security
    // is Test or Production is blocked at SEND time until CrossApp reports
    // either proven identity or temporary server-enforced catch-up transfer.
    string? _contactClipboardSecurityContactId;
    /// <summary>
    /// Contact ids compare case-insensitively, so ids differing only in letter case count as the
    /// same contact for readiness and pending checks.
    /// </summary>
    readonly HashSet<string> _contactSecurityReadyIds =
        new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _contactSecurityPendingIds =
        new(StringComparer.OrdinalIgnoreCase);
    bool _sendQueuedForSecurityCheck;

    // Share-link block state.
    bool _linkSelected;
    string? _activeShareLinkId;
    ShareLinkSummaryViewModel? _activeShareLink;

    // A Contact selected from the Contact Book but not yet in the account's
    // Contact list. The click lands here and becomes the INVITE-ONLY target
    // of the next SEND.
    string? _pendingContactId;
    bool _preservePendingContactOnNextReset;

    // "Pick a destination, not a device" resolution -> single
    // calm notice for contact/device switches.
    string? _destinationNotice;

    // One active composer: exactly one of clipboard/file. The mode is swapped
    // ONLY by the explicit pills (no device/capability event writes it).
    VellaTor.Launcher.Cross.State.SendContentMode _contentMode
        = VellaTor.Launcher.Cross.State.SendContentMode.File;
    string? _contentSwitchNoticeKey;

    // Clipboard acquisition state (CrossApp assigns SnapshotToken and copies
    // the selected representations; the OS clipboard is never re-read here).
    ClipboardBundle? _clipboardBundle;
    bool _clipboardRichWasDiscarded;
    ManualSendOperationKind _operationKind;

    // Destination search; count of targets the current mode could
    // actually execute is drawn by RenderDestinationList.
    string _destinationQuery = "";
    int _modeEligibleDeviceCount;

    // Re-tap guard. True only while a clipboard send is actually in
    // flight (button disabled during that window) — never a blanket lock
    // after a verbatim send.
    bool _sendInFlight;
    long _draftRevision;
    long _fileDraftGeneration;

    // A failure/cancel may resurrect only the exact draft and target.
    bool _sendFailureVisible;
    string? _sentHeadline;

    // One held banner may cross the immediate returnViewModeChanged repaint.
    bool _preserveStatusOnNextReturn;

    /// Visible Contact collection update requests which entered through the
    /// single-contact send path. Retry ordinarily starts the complete staged-
    /// folder fan-out, but this exact ticket must collect its remaining files
    /// into the same archive instead of creating a second folder envelope.
    bool _singleCollectionRetryOnly;

    long _statusRevision;
    string? _statusMessage;

    string? _clipboardSnapshotFailedKey;

    // Contact clipboard Security test-gate notice: renders the already
    // user-facing message.
    Func<string>? _contactSecurityRender;

    // Completed drag/drop selections awaiting SEND (or a re-drop / Clear).
    // Kept verbatim so a form RE-entry repaint (ShowSend) preserves the held
    // selection without re-staging, and the encryption-recovery return can
    // restore it.
    IReadOnlyList<(string Path, string DisplayName)>? _pendingDrop;

    // Security notice actions name the contact whose evidence the Re-pair sheet
    // records. The copy is generic, but the proof remains per contact.
    string? _securityReviewContactId;

    // Encryption recovery: the recovery code of a self-heal retry blocked by
    // ongoing enrollments; null when no recovery prompt is active. Rides the
    // status banner (one primary "Fix this on my device" action beside
    // Close).
    string? _keyRecoveryCode;
    bool _keyRecoveryInFlight;
    bool _destinationClearedDuringOperation;

    // Single-column collapse: below SingleColumnBreakpoint the destination
    // rail stacks and the content column drops to Star.
    const double SingleColumnBreakpoint = 560;
    bool _workbenchIsStacked;
    bool _workbenchLaidOut;

    // Contact / multi-recipient fan-out orchestration.
    FanOutRun? _fanOut;

    /// Status managed for a multi-target command until its final action is an
    /// explainable collapsed receipt or an operation-specific manual action.
    IReadOnlyList<SendFanOutOutcome>? _fanOutResult;
    bool _fanOutResultHadComment;
    int? _sentHeadlineCount;
    SendFanOutTransferIds _fanOutTransferIds;

    bool _fanOutRetryPending;
    bool _fanOutRetryAllFailed;

    // Batch routing is two independent operations: selecting sources is local,
    // choosing recipients may require a server round-trip, while SEND needs
    // both plus any in-flight picker/drop before it unlocks.
    bool _fanOutPreparing;
    long _fanOutPreparingRevision;

    // The latest file-source change owns a CancellationTokenSource.
    long _fileAcquisitionId;
    CancellationTokenSource? _fileAcquisitionCancellation;
    bool _checkingFiles;
    readonly DesktopFileSelectionValidator _fileValidator = new();

    // Restored sources default to trusted Desktop so drop-only index state does
    // not hide files the user explicitly restored.
    readonly DesktopFileSelectionValidator _restoredSourceValidator = new();
    int? _dailySendCap;

    // Share-link result: recipient email and whether it was sent or is pending.
    string? _shareLinkResultRecipientEmail;
    bool _shareLinkResultEmailSent;
    bool _shareLinkResultEmailPending;
    string? _lastRaisedTargetsSignature;

    // The file in the shared drop zone becomes the honest upload
    // indicator while an upload is running — name plus real
    // cumulative byte progress, never an invented percentage.
    UploadByteProgress? _fileUploadProgress;
    string? _fileUploadName;

    // Batch progress headline ("3 of 12 · 1.2 MB"), composed by
    // CrossApp from the queue's transfer records — empty outside a
    // >1-file run.
    string? _batchStatusText;

    public event EventHandler<ManualSendTarget>? SendRequested;
    public event EventHandler? FinishedOperationDismissed;
    public event EventHandler? ClipboardSnapshotRequested;
    public event EventHandler<TargetedClipboardSendRequest>? ClipboardSendRequested;
    public event EventHandler? ClipboardModeSelected;
    public event EventHandler<ContactClipboardSendRequest>? ContactClipboardSendRequested;
    internal event EventHandler<SendFanOutRequest>? FanOutRequested;
    public event EventHandler<string>? ContactClipboardSecurityRequested;
    public event EventHandler<string>? ContactSecurityReviewRequested;
    public event EventHandler<string>? FileSecurityReviewRequested;
    public event EventHandler<string>? KeyRecoveryRequested;
    public event EventHandler? CancelSendRequested;
    public event EventHandler? RetrySendRequested;
    public event EventHandler? ShareLinkRequested;
    public event EventHandler<ShareLinkSummaryViewModel>? ShareLinkRevokeRequested;
    public event EventHandler? ShareLinkDetailsRequested;
    public event EventHandler<ShareLinkSummaryViewModel>? ShareLinkCopyRequested;
    public event EventHandler<ShareLinkSummaryViewModel>? ShareLinkRevealFileRequested;
    public event EventHandler<string>? FilePickerFailed;

    internal Func<long>? PickedFileMaxUploadBytesProvider { get; set; }

    /// <summary>
    /// The clock is a settable delegate so time-dependent logic can run against a fixed instant.
    /// </summary>
    internal Func<DateTimeOffset> NowUtc { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Multi-recipient mode depends only on selection capacity, not on how many recipients are
    /// currently chosen.
    /// </summary>
    bool MultiSelect => _recipients.Capacity > 1;

    SendRecipientSelection Recipients => _recipients;

    ManualSendTarget _selectedTarget => _recipients.Single;

    internal SendRecipientSelection RecipientsForTest => _recipients;

    internal void UseSingleRecipientSelectionForTest()
    {
        // Replacing the selection discards any recipients already held. The repaint and UpdateUi
        // keep the lists and buttons consistent with the empty single-slot selection.
        _recipients = new SendRecipientSelection(1);
        RepaintSelection();
        UpdateUi();
    }

    internal IReadOnlyList<ManualSendTarget> SelectedTargets => _recipients.Members;

    void InvalidateFileAcquisitions()
    {
        // Bumping the generation distinguishes file acquisitions started before this call from
        // those started after it.
        _fileDraftGeneration++;
    }

    internal bool RetainsSingleCollectionFailure => _singleCollectionRetryOnly;

    internal long DraftRevision => _draftRevision;

    /// <summary>
    /// Every draft edit drops the previous send's result, retry state and share-link panel. It also
    /// bumps _draftRevision, which makes any capture begun under the old revision stale.
    /// </summary>
    void BeginDraftEdit()
    {
        HideFanOutResult();
        ForgetFanOutRetry();
        // A fresh edit must not inherit the single-collection retry ticket of the previous failed
        // send.
        _singleCollectionRetryOnly = false;
        _sendFailureVisible = false;
        _preserveStatusOnNextReturn = false;
        ClearFinishedOperationStatus();
        _draftRevision++;
        _operationKind = ManualSendOperationKind.None;
        SendProgressPanel.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        ManualSendCancelButton.IsVisible = false;
        LinkResultPanel.IsVisible = false;
        _activeShareLink = null;
        _activeShareLinkId = null;
    }

    internal long BeginClipboardCapture()
    {
        // -1 means no capture was started. It can never match, because IsCurrentClipboardCapture
        // rejects negative revisions and a started capture returns the already-incremented
        // revision.
        if (_sendInFlight || _contentMode != VellaTor.Launcher.Cross.State.SendContentMode.Clipboard)
            return -1;

        BeginDraftEdit();
        ClearClipboardSnapshot();
        UpdateUi();
        return _draftRevision;
    }

    /// <summary>
    /// A capture result counts only while no later draft edit has bumped the revision. If capture
    /// returned 5 and an edit moved the revision to 6, the result for 5 is discarded. A send going
    /// in flight or leaving Clipboard mode also rejects it.
    /// </summary>
    internal bool IsCurrentClipboardCapture(long revision) =>
        revision >= 0
        && revision == _draftRevision
        && !_sendInFlight
        && _contentMode == VellaTor.Launcher.Cross.State.SendContentMode.Clipboard;

    public SendView()
    {
        InitializeComponent();

        // The security-review button tracks the retry button's visibility, so any show or hide of
        // retry resyncs it.
        ManualSendRetryButton.PropertyChanged += (_, change) =>
        {
            if (change.Property == Visual.IsVisibleProperty)
                SyncSecurityReviewButton();
        };

        // The expiry getter falls back to 168 hours unless the item at this index carries one of
        // the accepted tags.
        LinkExpiryComboBox.SelectedIndex = 3;
        TargetDevicesList.ItemsSource = _sendTargets;
        TargetContactsList.ItemsSource = _contactTargets;
        UseDestinationRowTemplates();

        DragDrop.SetAllowDrop(this, true);
        // handledEventsToo is true so drag-over and drop still reach this view after a child
        // control marked them handled. Drag-leave only reacts to unhandled events.
        AddHandler(DragDrop.DragOverEvent, OnDragOver,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(DragDrop.DropEvent, OnDrop,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);

        AttachedToVisualTree += (_, _) =>
        {
            // Unsubscribing first keeps repeated attach cycles from stacking duplicate culture
            // handlers.
            Loc.Instance.CultureChanged -= RelocalizeCodeDrivenText;
            Loc.Instance.CultureChanged += RelocalizeCodeDrivenText;
            // Re-render on attach so the drop zone shows the current upload progress, not what it
            // held when the view was last shown.
            RenderFileUploadProgress();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Loc.Instance outlives this control, so the handler is removed on detach to stop the
            // shared instance from keeping a detached view reachable.
            Loc.Instance.CultureChanged -= RelocalizeCodeDrivenText;
        };
        PropertyChanged += (_, e) =>
        {
            // Upload progress may change while the view is hidden, so it is redrawn on the
            // transition to visible.
            if (e.Property == Visual.IsVisibleProperty && IsVisible)
                RenderFileUploadProgress();
        };

        // The initial state is drawn once all handlers and item sources are wired.
        UpdateUi();
    }

    public string? SelectedFilePath => _selectedFilePath;

    public ManualSendTarget? SelectedTarget => _selectedTarget;

    public bool IsLinkDestination => _linkSelected;

    /// <summary>
    /// Details count as visible only when the result panel, the details text and an active link are
    /// all present. Hiding either panel or clearing the link makes this false.
    /// </summary>
    internal bool HasVisibleShareLinkDetails =>
        LinkResultPanel.IsVisible && LinkDetailsText.IsVisible && _activeShareLink != null;

    public bool IsClipboardDestination =>
        _contentMode == VellaTor.Launcher.Cross.State.SendContentMode.Clipboard;

    internal ManualSendOperationKind OperationKind => _operationKind;

    internal bool IsSendInFlight => _sendInFlight;

    internal bool HasSendStatus => SendProgressPanel.IsVisible;

    /// <summary>
    /// A recovery action exists only while the status banner is shown and a recovery code is held.
    /// A code with a hidden banner does not count.
    /// </summary>
    internal bool HasKeyRecoveryAction => HasSendStatus && _keyRecoveryCode != null;

    internal void SelectContactFromRailForTest(SendContactTargetViewModel contact)
    {
        SelectContact(contact, null);
    }

    internal IReadOnlyList<SendContactTargetViewModel> ContactTargetsForTest => _contactTargets;

    public VellaTor.Launcher.Cross.State.SendDraftState Draft => _composer.Draft;

    public int SelectedLinkExpiryHours
    {
        get
        {
            var tag = (LinkExpiryComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // Only the four tagged durations of 1, 24, 48 and 168 hours are accepted. A missing,
            // unparsable or other tag falls back to 168, so a tag of "72" yields 168.
            if (int.TryParse(tag, out var hours) && hours is 1 or 24 or 48 or 168)
                return hours;
            return 168;
        }
    }

    /// <summary>
    /// Empty or whitespace-only input means no recipient email. Anything else is returned with
    /// surrounding whitespace trimmed.
    /// </summary>
    public string? SelectedLinkEmail =>
        string.IsNullOrWhiteSpace(LinkEmailTextBox.Text) ? null : LinkEmailTextBox.Text.Trim();
}
