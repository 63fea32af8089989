/*
 * Manages the send view's status area, its reset paths and its device and contact target lists.
 * SetSendInProgress locks the composer and shows an indeterminate bar. Completion paths go through
 * ReleaseComposerAfterSend, which clears the draft and the recipients. Failure and cancel paths go
 * through PaintSendFailure, which keeps the draft and can offer retry. Any fan-out step gets first
 * chance through TrySettleFanOutStep. Each painted status bumps a revision counter, so a delayed
 * ClearSendStatus(long) clears only the status its caller painted; most entry points finish by
 * calling UpdateUi.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Core.Transfers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Threading;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView
{
    /// <summary>
    /// Two one-shot flags are read into locals and cleared at once, so each affects only this one
    /// reset. The status panel and share link are torn down only when nothing is in flight, no
    /// failure is being kept visible, and no caller asked to preserve status.
    /// </summary>
    public void ResetForGenericNavigation()
    {
        // Set by PrepareContactNavigation; when false the pending contact id is dropped along with
        // it.
        bool preserveContactSelection = _preservePendingContactOnNextReset;
        _preservePendingContactOnNextReset = false;
        if (!preserveContactSelection)
        {
            _pendingContactId = null;
        }
        _contentSwitchNoticeKey = null;
        _destinationNotice = null;
        ClearPickedFileError();
        bool preserveStatus = _preserveStatusOnNextReturn;
        _preserveStatusOnNextReturn = false;
        if (!_sendInFlight && !_sendFailureVisible && !preserveStatus)
        {
            _activeShareLink = null;
            _activeShareLinkId = null;
            _operationKind = ManualSendOperationKind.None;
            LinkResultPanel.IsVisible = false;
            SendProgressPanel.IsVisible = false;
            ManualSendCancelButton.IsVisible = false;
            ManualSendRetryButton.IsVisible = false;
        }
        // Navigating toward a contact clears the current destination while keeping
        // _pendingContactId, but never while a send is running.
        if (preserveContactSelection && !_sendInFlight)
        {
            BeginDraftEdit();
            Recipients.Clear();
            _linkSelected = false;
            _composer.ClearDestination();
            // Falls back to File mode only when there is neither a clipboard bundle nor selected
            // files, so existing content is not discarded.
            if (_clipboardBundle is null && !HasSelectedFiles)
            {
                _contentMode = SendContentMode.File;
                _composer.SelectMode(SendContentMode.File);
            }
        }
        LinkSettingsPanel.IsVisible = _linkSelected;
        PaintModeButtons();
        RepaintSelection();
        ApplySearch();
        UpdateUi();
    }
    /// <summary>
    /// Unlike ResetForGenericNavigation, this clears everything unconditionally, including the
    /// in-flight flag, fan-out state, clipboard snapshot, share link and the contact lists.
    /// </summary>
    public void ResetForSignOut()
    {
        InvalidateFileAcquisitions();
        _singleCollectionRetryOnly = false;
        _sendFailureVisible = false;
        _preserveStatusOnNextReturn = false;
        _draftRevision++;
        ClearFileUploadProgress();
        _pendingContactId = null;
        _preservePendingContactOnNextReset = false;
        _sendInFlight = false;
        _fanOut = null;
        HideFanOutResult();
        ForgetFanOutRetry();
        ClearClipboardSnapshot();
        _contentMode = SendContentMode.File;
        _composer.ResetForOwnerChange();
        SyncCommentBoxToDraft();
        RenderFileCollection();
        Recipients.Clear();
        _destinationNotice = null;
        _contentSwitchNoticeKey = null;
        _linkSelected = false;
        _activeShareLink = null;
        _activeShareLinkId = null;
        _selectedFilePath = null;
        _operationKind = ManualSendOperationKind.None;
        // Contacts and contact targets are emptied here, while _allDevices is left as it is.
        _allContacts.Clear();
        _contactTargets.Clear();
        ResetContactClipboardSecurity();
        LinkEmailTextBox.Text = string.Empty;
        LinkResultPanel.IsVisible = false;
        LinkSettingsPanel.IsVisible = false;
        SendProgressPanel.IsVisible = false;
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        SelectedFilePanel.IsVisible = false;
        ClearPickedFileError();
        PaintModeButtons();
        RepaintSelection();
        ApplySearch();
        UpdateUi();
    }
    /// <summary>
    /// An editable composer means no operation holds it, so there is nothing to abandon.
    /// </summary>
    internal void AbandonBatchForegroundForAccountChange()
    {
        if (_composer.CanEdit)
        {
            return;
        }
        _composer.ResetForOwnerChange();
        _destinationClearedDuringOperation = false;
        _sendInFlight = false;
        UpdateUi();
    }
    /// <summary>
    /// A blank id cancels any pending navigation. Otherwise the id is stored with a one-shot flag
    /// that the next ResetForGenericNavigation consumes.
    /// </summary>
    public void PrepareContactNavigation(string contactUserId)
    {
        if (string.IsNullOrWhiteSpace(contactUserId))
        {
            _pendingContactId = null;
            _preservePendingContactOnNextReset = false;
            return;
        }
        _pendingContactId = contactUserId;
        _preservePendingContactOnNextReset = true;
    }
    public void SetSendInProgress(string message, bool keepBatchProgress = false, bool? isFile = null)
    {
        InvalidateFileAcquisitions();
        // With keepBatchProgress, a successful TryRefreshBatchStatus leaves retry flags, draft
        // revision and progress untouched.
        if (keepBatchProgress && TryRefreshBatchStatus(message))
        {
            return;
        }
        _singleCollectionRetryOnly = false;
        _sendFailureVisible = false;
        _preserveStatusOnNextReturn = false;
        _draftRevision++;
        ClearFileUploadProgress();
        // An existing kind, for example Link, is kept. Example: isFile null in Clipboard mode
        // gives ClipboardSend, isFile false gives ClipboardSend in any mode, and isFile true gives
        // File.
        if (_operationKind == ManualSendOperationKind.None)
        {
            // A caller naming the payload (isFile) overrides the content mode.
            _operationKind = (isFile is null ? _contentMode == SendContentMode.Clipboard : isFile == false)
                ? ManualSendOperationKind.ClipboardSend
                : ManualSendOperationKind.File;
        }
        SendProgressPanel.IsVisible = true;
        SendProgressBar.IsVisible = true;
        // Indeterminate at zero until upload progress is reported; percent text is blanked to
        // match.
        SendProgressBar.IsIndeterminate = true;
        SendProgressBar.Value = 0;
        PaintStatusText(message);
        SendProgressPercent.Text = string.Empty;
        // Marks the send in flight, which blocks ClearSendStatus, destination changes and new
        // clipboard snapshots until a settle method runs.
        _sendInFlight = true;
        ManualSendCancelButton.IsVisible = true;
        ManualSendRetryButton.IsVisible = false;
        SendButton.IsEnabled = false;
        UpdateUi();
    }
    public void SetSendCompleted(string message)
    {
        ReleaseComposerAfterSend(message);
    }
    public void SetSendWaiting(string message)
    {
        ReleaseComposerAfterSend(message);
    }

    /// <summary>
    /// ReleaseComposerAfterSend sets _sentHeadline to the target name on success; clearing it
    /// afterwards shows the message without that headline.
    /// </summary>
    private void SetSendWaitingNotHandedOff(string message)
    {
        ReleaseComposerAfterSend(message);
        _sentHeadline = null;
        UpdateUi();
    }

    /// <summary>
    /// Passing sent false yields no headline and reports the settle as unsuccessful, but the draft
    /// is still cleared.
    /// </summary>
    internal void SetSendStopped(string message)
    {
        ReleaseComposerAfterSend(message, sent: false);
    }

    /// <summary>
    /// Only replaces text on a panel that is already visible with no send running. A false return
    /// tells the caller nothing was shown.
    /// </summary>
    public bool SetSendStatusMessage(string message)
    {
        if (_sendInFlight || !(SendProgressPanel?.IsVisible ?? false))
        {
            return false;
        }
        ClearFileUploadProgress();
        SendProgressPanel.IsVisible = true;
        ShowStatusWithoutProgress();
        PaintStatusText(message);
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        UpdateUi();
        return true;
    }
    private void ShowStatusWithoutProgress()
    {
        SendProgressBar.IsVisible = false;
        SendProgressBar.IsIndeterminate = false;
        SendProgressBar.Value = 0;
        SendProgressPercent.Text = string.Empty;
    }
    /// <summary>
    /// A fan-out step that absorbs the result returns early. Otherwise the target and operation
    /// kind are captured first, because _operationKind is reset and Recipients cleared below, yet
    /// RaiseSendSettled needs the originals.
    /// </summary>
    private void ReleaseComposerAfterSend(string message, bool sent = true, ManualSendTarget? settledTarget = null)
    {
        if (TrySettleFanOutStep(sent, message, sent ? SendFanOutState.Success : SendFanOutState.Failed))
        {
            return;
        }
        var target = settledTarget ?? _selectedTarget;
        var operationKind = _operationKind;
        _sendFailureVisible = false;
        _preserveStatusOnNextReturn = false;
        ClearFileUploadProgress();
        _sendInFlight = false;
        SendProgressPanel.IsVisible = true;
        ShowStatusWithoutProgress();
        PaintStatusText(message);
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        _operationKind = ManualSendOperationKind.None;
        _selectedFilePath = null;
        ClearClipboardSnapshot();
        Recipients.Clear();
        _destinationNotice = null;
        _linkSelected = false;
        ClearComposerDraft();
        // Headline only for a successful send to a set target; failures and unset targets leave it
        // null.
        _sentHeadline = sent && target.IsSet ? target.DisplayName : null;
        // _contentMode itself survives the reset, so the cleared composer reopens in the same
        // mode.
        _composer.SelectMode(_contentMode);
        RenderFileCollection();
        SelectedFilePanel.IsVisible = false;
        LinkSettingsPanel.IsVisible = false;
        RepaintSelection();
        UpdateUi();
        RaiseSendSettled(sent, message, target, operationKind);
    }
    /// <summary>
    /// Unlike the completion path, the draft and recipients are kept, so a retry can reuse them.
    /// </summary>
    public void SetSendFailed(string message, bool canRetry = true, bool danger = false, bool showClose = false)
    {
        if (TrySettleFanOutStep(false, message, SendFanOutState.Failed))
        {
            return;
        }
        PaintSendFailure(message, canRetry, danger, showClose);
        RaiseSendSettled(false, message, _selectedTarget, _operationKind);
    }
    private void PaintSendFailure(string message, bool canRetry, bool danger = false, bool showClose = false)
    {
        if (TrySettleFanOutStep(false, message, SendFanOutState.Failed))
        {
            return;
        }
        _sentHeadline = null;
        // True only in single-collection retry mode; that flag makes ResetForGenericNavigation
        // keep this failure on screen.
        _sendFailureVisible = _singleCollectionRetryOnly;
        _preserveStatusOnNextReturn = false;
        _securityReviewContactId = null;
        ClearFileUploadProgress();
        _sendInFlight = false;
        // Infers the kind when none was recorded: a selected link gives Link, then Clipboard mode
        // gives ClipboardSend, otherwise File.
        if (_operationKind == ManualSendOperationKind.None)
        {
            _operationKind = _linkSelected
                ? ManualSendOperationKind.Link
                : _contentMode == SendContentMode.Clipboard
                    ? ManualSendOperationKind.ClipboardSend
                    : ManualSendOperationKind.File;
        }
        SendProgressPanel.IsVisible = true;
        ShowStatusWithoutProgress();
        PaintStatusText(message, danger);
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = canRetry;
        // Must follow PaintStatusText, which hides the close button on every paint.
        ManualSendCloseButton.IsVisible = showClose;
        UpdateUi();
    }

    /// <summary>
    /// Clearing the flag first makes PaintSendFailure set _sendFailureVisible to false, so this
    /// failure is not held across navigation.
    /// </summary>
    internal void AbandonSingleCollectionRetry(string message)
    {
        _singleCollectionRetryOnly = false;
        SetSendFailed(message, canRetry: false, danger: true);
    }

    /// <summary>
    /// No-op outside single-collection mode; otherwise drops the retry button and the kept failure.
    /// </summary>
    internal void ReleaseSingleCollectionRetry()
    {
        if (!_singleCollectionRetryOnly) return;
        _singleCollectionRetryOnly = false;
        _sendFailureVisible = false;
        ManualSendRetryButton.IsVisible = false;
        UpdateUi();
    }

    internal void SetSingleCollectionFailed(string message, bool canRetry)
    {
        // Set before SetSendFailed so PaintSendFailure keeps the failure visible and CanRetrySend
        // checks the note against file-note support.
        _singleCollectionRetryOnly = true;
        SetSendFailed(message, canRetry, danger: true);
    }
    public void SetSendCancelled(string message, bool canRetry = true,
        bool preserveOnNextReturn = false)
    {
        if (TrySettleFanOutStep(false, message, SendFanOutState.Cancelled))
        {
            return;
        }
        PaintSendFailure(message, canRetry, danger: false);
        // Applied after PaintSendFailure, which always resets this flag.
        if (preserveOnNextReturn)
        {
            _preserveStatusOnNextReturn = true;
        }
        RaiseSendSettled(false, message, _selectedTarget, _operationKind);
    }
    /// <summary>
    /// Callers capture StatusRevision after painting. Example: capture 5; a later failure paints
    /// and the value becomes 6; ClearSendStatus(5) then does nothing.
    /// </summary>
    public void ClearSendStatus(long ownedRevision)
    {
        if (StatusRevision != ownedRevision) return;
        ClearSendStatus();
    }
    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic.
    /// </summary>
    public long StatusRevision => Interlocked.Read(ref _statusRevision);
    private void ApplyStatusText(string message)
    {
        _statusMessage = message;
        // _statusMessage keeps the raw message, while the displayed text passes through
        // WithFanOutStepLine.
        SendProgressText.Text = WithFanOutStepLine(message);
    }
    private void PaintStatusText(string message, bool danger = false)
    {
        // Every new status drops any key recovery code and close button from the previous one.
        _keyRecoveryCode = null;
        ManualSendCloseButton.IsVisible = false;
        SendProgressText.Classes.Set("danger", danger);
        ApplyStatusText(message);
        Interlocked.Increment(ref _statusRevision);
    }
    public void ClearSendStatus()
    {
        // A running send's status cannot be cleared.
        if (_sendInFlight) return;
        _sendFailureVisible = false;
        _preserveStatusOnNextReturn = false;
        _securityReviewContactId = null;
        _sentHeadline = null;
        ClearFileUploadProgress();
        SendProgressPanel.IsVisible = false;
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        UpdateUi();
    }
    /// <summary>
    /// Compares against the displayed text, which ApplyStatusText builds through
    /// WithFanOutStepLine. The match is ordinal and exact, and only applies to a visible panel with
    /// no send running.
    /// </summary>
    public bool ReplaceSendFailure(string shownFailure, string replacement)
    {
        if (_sendInFlight || SendProgressPanel?.IsVisible != true ||
            !string.Equals(SendProgressText?.Text, shownFailure, StringComparison.Ordinal))
        {
            return false;
        }
        SetSendFailed(replacement);
        return true;
    }
    /// <summary>
    /// Silently ignored unless a finished status is showing; the replacement is always painted as
    /// danger.
    /// </summary>
    public void SetSendStatusFailure(string message, bool canRetry = true)
    {
        if (_sendInFlight || !(SendProgressPanel?.IsVisible ?? false))
        {
            return;
        }
        SetSendFailed(message, canRetry, danger: true);
    }
    /// <summary>
    /// Takes ownership of the bundle. It is disposed when rejected; otherwise it replaces the
    /// previous snapshot, which ClearClipboardSnapshot releases first.
    /// </summary>
    public void SetClipboardSnapshot(ClipboardBundle bundle, bool richWasDiscarded = false)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        if (_sendInFlight || _contentMode != SendContentMode.Clipboard)
        {
            bundle.Dispose();
            return;
        }
        BeginDraftEdit();
        ClearClipboardSnapshot();
        _clipboardBundle = bundle;
        _clipboardRichWasDiscarded = richWasDiscarded;
        // The composer tracks the snapshot by version, narrowed to int, plus its SHA-256.
        _composer.SetClipboard(new SendClipboardIdentity((int)bundle.Version, bundle.BundleSha256));
        _clipboardSnapshotFailedKey = null;
        ClipboardSnapshotStatusText.Text = ClipboardSnapshotReadyText(bundle, richWasDiscarded);
        SetClipboardSnapshotTone(ready: true, error: false);
        ClipboardSnapshotStatusText.IsVisible = true;
        ClearClipboardButton.IsVisible = true;
        SendProgressPanel.IsVisible = false;
        // Image snapshots drop every contact recipient, with a notice, when contacts cannot
        // receive clipboard images.
        if (bundle.IsImage && !_contactClipboardImagesAvailable)
        {
            RemoveRecipients(
                target => target.IsContact,
                Loc.T("Send_ClipboardImageOwnDevicesOnly"));
        }
        if (_contentMode == SendContentMode.Clipboard)
        {
            // Device recipients that fail IsDeviceClipboardEligible are removed with a notice.
            RemoveRecipients(
                target => target.Kind == ManualSendTargetKind.Device
                          && !IsDeviceClipboardEligible(target.Id),
                Loc.T("Send_ClipboardTargetUnavailable"));
            ApplySearch();
        }
        UpdateUi();
    }
    /// <summary>
    /// Image takes priority over rich; plain text gets a distinct message when rich content was
    /// discarded.
    /// </summary>
    private static string ClipboardSnapshotReadyText(ClipboardBundle bundle, bool richWasDiscarded)
    {
        if (bundle.IsImage) return Loc.T("Send_ClipboardImageReady");
        if (bundle.IsRich) return Loc.T("Send_ClipboardRichReady");
        return Loc.T(richWasDiscarded
            ? "Send_ClipboardPlainFallbackReady"
            : "Send_ClipboardPlainReady");
    }
    internal bool ClipboardSnapshotIsImage => _clipboardBundle?.IsImage == true;
    public void SetClipboardSnapshotFailed(
        string message,
        bool isError = true,
        string? resourceKey = null)
    {
        if (_sendInFlight || _contentMode != SendContentMode.Clipboard)
        {
            return;
        }
        // A failed capture still counts as a draft edit and drops any previous snapshot, so a
        // stale bundle cannot be sent.
        BeginDraftEdit();
        ClearClipboardSnapshot();
        _clipboardSnapshotFailedKey = resourceKey;
        ClipboardSnapshotStatusText.Text = message;
        SetClipboardSnapshotTone(false, isError);
        ClipboardSnapshotStatusText.IsVisible = true;
        UpdateUi();
    }
    /// <summary>
    /// The three classes are mutually exclusive: ready gives snapshotReady, not ready with error
    /// gives danger, otherwise muted.
    /// </summary>
    private void SetClipboardSnapshotTone(bool ready, bool error)
    {
        ClipboardSnapshotStatusText.Classes.Set("snapshotReady", ready);
        ClipboardSnapshotStatusText.Classes.Set("danger", !ready && error);
        ClipboardSnapshotStatusText.Classes.Set("muted", !ready && !error);
    }
    /// <summary>
    /// Returns a new array of (DeviceId, IsOnline, StatusLabel) tuples for every loaded device,
    /// typed as object.
    /// </summary>
    internal object CapturePresenceEvidence()
        => _allDevices.Select(d => (d.DeviceId, d.IsOnline, d.StatusLabel)).ToArray();
    /// <summary>
    /// Excludes this device and orders online devices first, then by name ignoring case. The
    /// reconcile matches by id ignoring case and updates existing view models in place through
    /// UpdateFrom.
    /// </summary>
    public void LoadDevices(ObservableCollection<DeviceViewModel> devices)
    {
        var source = devices.Where(d => !d.IsThisDevice)
            .OrderByDescending(d => d.IsOnline).ThenBy(d => d.DeviceName, StringComparer.OrdinalIgnoreCase).ToList();
        ObservableCollectionReconciler.ReconcileByKey(
            _allDevices, source, device => device.DeviceId,
            (existing, updated) => existing.UpdateFrom(updated), StringComparer.OrdinalIgnoreCase);
        ApplySearch();
        ApplyPendingContactSelection();
        // Recipients are pruned only while the composer is editable, not during an operation.
        if (Recipients.Members.Any(target => target.Kind == ManualSendTargetKind.Device) && _composer.CanEdit)
        {
            // Removes recipients whose device vanished. Only when that call returns false in
            // Clipboard mode are devices without clipboard enabled or E2E readiness removed, so at
            // most one notice is raised.
            if (!RemoveRecipients(target => target.Kind == ManualSendTargetKind.Device &&
                DeviceFor(target) is null,
                Loc.T("Send_DeviceRemoved")) && _contentMode == SendContentMode.Clipboard)
            {
                RemoveRecipients(
                    target => target.Kind == ManualSendTargetKind.Device &&
                              DeviceFor(target) is { } device &&
                              (!device.ClipboardEnabled || !device.ClipboardE2eReady),
                    Loc.T("Send_ClipboardTargetUnavailable"));
            }
            // Re-adds each remaining device recipient under its current name so renames show up.
            foreach (var recipient in Recipients.Members
                .Where(target => target.Kind == ManualSendTargetKind.Device))
            {
                if (DeviceFor(recipient) is { } deviceViewModel)
                {
                    Recipients.Refresh(
                        ManualSendTarget.Device(deviceViewModel.DeviceId, deviceViewModel.DeviceName));
                }
            }
            // The composer destination is synced only while recipients remain.
            if (!Recipients.IsEmpty)
            {
                SyncComposerDestination();
            }
        }
        RepaintSelection();
        UpdateUi();
        RaiseTargetsChanged();
    }
    /// <summary>
    /// Contacts are sorted by display name ignoring case and reconciled by id with ordinal
    /// matching. Unreachability is computed for the current time on the incoming items before
    /// reconciling.
    /// </summary>
    public void LoadContactTargets(IEnumerable<SendContactTargetViewModel> contacts)
    {
        var source = contacts.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var target in source)
        {
            target.IsUnreachable = _unreachableContacts.IsUnreachable(target.ContactUserId, NowUtc());
        }
        ObservableCollectionReconciler.ReconcileByKey(
            _allContacts, source, contact => contact.ContactUserId,
            (existing, updated) => existing.UpdateFrom(updated), StringComparer.Ordinal);
        ApplySearch();
        ApplyPendingContactSelection();
        // Mirrors LoadDevices: vanished contacts are removed first. Only if none were removed,
        // Clipboard mode with contact clipboard unavailable drops all contact recipients.
        if (!RemoveRecipients(target => target.IsContact && !_allContacts.Any(c =>
            string.Equals(c.ContactUserId, target.Id, StringComparison.Ordinal)),
            Loc.T("Send_ContactRemoved")) &&
            _contentMode == SendContentMode.Clipboard &&
            !_contactClipboardAvailable)
        {
            RemoveRecipients(target => target.IsContact,
                Loc.T("Send_ClipboardOwnDevicesOnly"));
        }
        RepaintSelection();
        UpdateUi();
        RaiseTargetsChanged();
    }
    /// <summary>
    /// These setters return early when the value is unchanged, avoiding a redundant UpdateUi.
    /// </summary>
    public void SetFileNotesAvailable(bool available)
    {
        if (_fileNotesAvailable == available) return;
        _fileNotesAvailable = available;
        UpdateUi();
    }
    public void SetContactClipboardCommentsAvailable(bool available)
    {
        if (_contactClipboardCommentsAvailable == available) return;
        _contactClipboardCommentsAvailable = available;
        UpdateUi();
    }
    public void SetOwnClipboardCommentsAvailable(bool available)
    {
        if (_ownClipboardCommentsAvailable == available) return;
        _ownClipboardCommentsAvailable = available;
        UpdateUi();
    }

    /// <summary>
    /// With no recipients, either channel suffices; otherwise every recipient's channel must allow
    /// comments. Example: a device and a contact, with own true and contact false, gives false.
    /// </summary>
    private bool ClipboardCommentChannelAvailable => Recipients.IsEmpty
        ? _ownClipboardCommentsAvailable || _contactClipboardCommentsAvailable
        : Recipients.Members.All(target => target.Kind switch
        {
            ManualSendTargetKind.Device => _ownClipboardCommentsAvailable,
            ManualSendTargetKind.Contact => _contactClipboardCommentsAvailable,
            _ => _ownClipboardCommentsAvailable || _contactClipboardCommentsAvailable
        });

    /// <summary>
    /// An empty note never needs a channel.
    /// </summary>
    internal bool CanSendClipboardNote(string note)
        => string.IsNullOrEmpty(note) || ClipboardCommentChannelAvailable;
    private bool CanSendDraftNote(string note)
        => _contentMode == SendContentMode.Clipboard
            ? CanSendClipboardNote(note)
            : CanSendFileNote(note);
    internal bool CanSendFileNote(string note)
    {
        return _fileNotesAvailable || string.IsNullOrEmpty(note);
    }
    /// <summary>
    /// In single-collection retry mode a retry also requires the current note to be sendable as a
    /// file note.
    /// </summary>
    private bool CanRetrySend =>
        !_sendInFlight && !_keyRecoveryInFlight &&
        (!_singleCollectionRetryOnly || CanSendFileNote(_composer.Draft.NoteText));
    /// <summary>
    /// The comparison uses the note after SetNote stored it, so BeginDraftEdit runs only when the
    /// stored note actually changed and no send is running.
    /// </summary>
    private void CommentChanged(object? sender, TextChangedEventArgs e)
    {
        var previous = _composer.Draft.NoteText;
        _composer.SetNote(CommentTextBox.Text);
        if (!_sendInFlight &&
            !string.Equals(previous, _composer.Draft.NoteText, StringComparison.Ordinal))
        {
            BeginDraftEdit();
        }
        UpdateUi();
    }
    private void ReplaceFileClicked(object? sender, RoutedEventArgs e)
    {
        BrowseClicked(sender, e);
    }
    /// <summary>
    /// Ignored during a send. Clears recipients, link choice and contact clipboard security, then
    /// moves focus to the search box.
    /// </summary>
    private void ChangeDestinationClicked(object? sender, RoutedEventArgs e)
    {
        if (_sendInFlight)
        {
            return;
        }

        BeginDraftEdit();
        Recipients.Clear();
        _destinationNotice = null;
        _linkSelected = false;
        _composer.ClearDestination();
        LinkSettingsPanel.IsVisible = false;
        ResetContactClipboardSecurity();
        RepaintSelection();
        UpdateUi();
        DestinationSearchTextBox.Focus();
    }
    private void ToggleDevicesSectionClicked(object? sender, RoutedEventArgs e)
    {
        _devicesSectionExpanded = !_devicesSectionExpanded;
        UpdateUi();
    }
    private void ToggleContactsSectionClicked(object? sender, RoutedEventArgs e)
    {
        _contactsSectionExpanded = !_contactsSectionExpanded;
        UpdateUi();
    }
    /// <summary>
    /// Returns the shown error, or null. A note already typed keeps the panel visible and editable
    /// even when no channel supports it, so the user sees why. A too-long note is reported before
    /// an unsupported channel.
    /// </summary>
    private string? UpdateCommentUi()
    {
        if (CommentPanel is null) return null;
        var draft = _composer.Draft;
        var note = draft.Note;
        var hasNote = !string.IsNullOrEmpty(CommentTextBox.Text);
        var clipboardMode = _contentMode == SendContentMode.Clipboard;
        var channelAvailable = clipboardMode
            ? ClipboardCommentChannelAvailable
            : _fileNotesAvailable;
        CommentPanel.IsVisible = draft.SupportsNote && (channelAvailable || hasNote);
        CommentTextBox.IsEnabled = (channelAvailable || hasNote) && !_sendInFlight;
        // The displayed limit is 4096; the over state comes from note.IsTooLong.
        CommentCountText.Text = Loc.TF("Send_CommentCount",
            note.Length.ToString(CultureInfo.CurrentCulture),
            4096.ToString(CultureInfo.CurrentCulture));
        CommentCountText.Classes.Set("over", note.IsTooLong);
        string? error = note.IsTooLong
            ? Loc.T("Send_ShortenComment")
            : hasNote && !channelAvailable
                ? Loc.T(clipboardMode
                    ? "Send_CommentUnsupportedByRelayClipboard"
                    : "Send_CommentUnsupportedByRelay")
                : null;
        CommentErrorText.Text = error ?? string.Empty;
        CommentErrorText.IsVisible = error != null && CommentPanel.IsVisible;
        // The help text carries the count and any error, so assistive tools read both.
        AutomationProperties.SetHelpText(CommentTextBox,
            error is null ? CommentCountText.Text ?? string.Empty : $"{CommentCountText.Text} — {error}");
        return error;
    }
}
