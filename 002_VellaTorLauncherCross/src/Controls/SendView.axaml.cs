/*
 * Manages the Send view's recipient rail, contact availability, link upload results, dropped or
 * picked files and the switch between file and clipboard content. Changes land in shared state:
 * the _composer draft, the Recipients set, _contentMode, _linkSelected and notice fields, and the
 * controls are then repainted through RepaintSelection and UpdateUi. While _sendInFlight is true,
 * most handlers here return early or put a row's toggle back, so the draft cannot change under a
 * running operation. Methods that change which targets can be chosen call RaiseTargetsChanged
 * after they repaint.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView
{
    /// <summary>Update the count badges and section visibility.</summary>
    private void UpdateRailSections()
    {
        // DevicesSectionBody stands in for all the rail controls; the other named controls below
        // are used without their own null checks.
        if (DevicesSectionBody == null)
            return;
        // Each badge pairs the section's row count with the ticked recipients of that kind. For
        // example, three device rows with one device ticked in multi-select gives "3 · 1
        // selected".
        DevicesCountText.Text = GroupCountText(
            _sendTargets.Count, Recipients.Members.Count(target => target.Kind == ManualSendTargetKind.Device));
        ContactsCountText.Text = GroupCountText(
            _contactTargets.Count, Recipients.Members.Count(target => target.IsContact));
        DevicesSectionBody.IsVisible = _devicesSectionExpanded;
        ContactsSectionBody.IsVisible = _contactsSectionExpanded;
        // A down-pointing glyph marks an expanded section and a right-pointing glyph a collapsed
        // one.
        DevicesSectionGlyph.Text = _devicesSectionExpanded ? "▾" : "▸";
        ContactsSectionGlyph.Text = _contactsSectionExpanded ? "▾" : "▸";
        // The accessible name describes the action the header will perform next, collapse or
        // expand, with the section title as the format argument.
        AutomationProperties.SetName(DevicesSectionHeader, Loc.TF(_devicesSectionExpanded
            ? "Send_CollapseSection" : "Send_ExpandSection", Loc.T("Send_MyDevices")));
        AutomationProperties.SetName(ContactsSectionHeader, Loc.TF(_contactsSectionExpanded
            ? "Send_CollapseSection" : "Send_ExpandSection", Loc.T("Send_Contacts")));
    }

    /// <summary>"3" when nothing is ticked, "3 · 1 selected" when a multi-recipient selection holds, so
    /// the rail shows the group size at a glance.</summary>
    private string GroupCountText(int rows, int ticked)
        => ticked == 0 || !MultiSelect
            ? rows.ToString(CultureInfo.CurrentCulture)
            : Loc.TF("Send_GroupCountSelected", rows, ticked);

    private void ClearComposerDraft()
    {
        // Pending file acquisitions are invalidated and the single-collection retry flag is reset
        // before the composer draft is cleared, and the comment box is then refreshed from the
        // cleared note.
        InvalidateFileAcquisitions();
        _singleCollectionRetryOnly = false;
        _composer.ClearDraft();
        SyncCommentBoxToDraft();
    }

    private void SyncCommentBoxToDraft()
    {
        if (CommentTextBox == null)
            return;
        var note = _composer.Draft.NoteText;
        // Null box text counts as empty and the comparison is ordinal, so the box is written only
        // when the note really differs.
        if (!string.Equals(CommentTextBox.Text ?? string.Empty, note, StringComparison.Ordinal))
            CommentTextBox.Text = note;
    }

    public void SetContactSendAvailable(bool available)
    {
        // Contacts are dropped only when contact sending turns off and either the draft is a file
        // or contact clipboard is also unavailable. In clipboard mode with contact clipboard still
        // available, selected contacts stay.
        var removeUnavailableContacts = !available && Recipients.Members.Any(target => target.IsContact)
            && (_contentMode == SendContentMode.File || !_contactClipboardAvailable);
        // Nothing is done when the flag is unchanged, the section visibility already matches
        // ContactsVisible and no contact has to be removed.
        if (_contactSendAvailable == available
            && ContactTargetsSection.IsVisible == ContactsVisible
            && !removeUnavailableContacts)
            return;
        _contactSendAvailable = available;
        // ContactsVisible is read only after the new flag has been stored.
        ContactTargetsSection.IsVisible = ContactsVisible;
        if (removeUnavailableContacts)
            RemoveRecipients(target => target.IsContact, Loc.T("Send_ContactUnavailable"));
        UpdateUi();
        RaiseTargetsChanged();
    }

    public void SetContactClipboardAvailable(bool available, bool imagesAvailable)
    {
        // Contact image clipboard counts as available only when both flags are true.
        var contactImagesAvailable = available && imagesAvailable;
        var hasContacts = Recipients.Members.Any(target => target.IsContact);
        // Both removal cases apply only in clipboard mode with at least one contact selected. The
        // image case also needs the current snapshot to be an image.
        var textContactsCleared = !available
            && _contentMode == SendContentMode.Clipboard
            && hasContacts;
        var imageContactsCleared = !contactImagesAvailable
            && _contentMode == SendContentMode.Clipboard
            && hasContacts && ClipboardSnapshotIsImage;
        if (_contactClipboardAvailable == available
            && _contactClipboardImagesAvailable == contactImagesAvailable
            && !textContactsCleared
            && !imageContactsCleared)
            return;
        _contactClipboardAvailable = available;
        _contactClipboardImagesAvailable = contactImagesAvailable;
        // Both branches remove every contact and differ only in the notice. For example, available
        // true, imagesAvailable false, an image snapshot and one contact selected clears only the
        // image case, so the image-specific notice is shown.
        if (textContactsCleared)
            RemoveRecipients(target => target.IsContact, Loc.T("Send_ClipboardOwnDevicesOnly"));
        else if (imageContactsCleared)
            RemoveRecipients(target => target.IsContact, Loc.T("Send_ClipboardImageOwnDevicesOnly"));
        ApplySearch();
        UpdateUi();
        RaiseTargetsChanged();
    }

    /// <summary>
    /// A fixed message is wrapped in a delegate that returns it, so both overloads share one path.
    /// </summary>
    public void SetContactClipboardSecurity(string contactUserId, string message, bool canProceed)
        => SetContactClipboardSecurity(contactUserId, () => message, canProceed);

    public void SetContactClipboardSecurity(string contactUserId, Func<string> render, bool canProceed)
    {
        // Results for a contact that is no longer a recipient are ignored.
        if (!Recipients.ContainsContact(contactUserId))
            return;
        _contactClipboardSecurityContactId = contactUserId;
        // _contactSecurityReadyIds tracks which selected contacts passed the check; a failing
        // result removes an earlier pass.
        if (canProceed)
            _contactSecurityReadyIds.Add(contactUserId);
        else
            _contactSecurityReadyIds.Remove(contactUserId);
        // Remove returns true only if this contact was still waiting. Auto-send also needs a
        // queued send and no selected contact still pending after this removal. With two contacts
        // pending, the first result alone does not send.
        var wasPending = _contactSecurityPendingIds.Remove(contactUserId);
        var autoSend = _sendQueuedForSecurityCheck && wasPending
            && !ContactSecurityCheckPendingForSelection;
        // The queued send is dropped once nothing is pending or when this contact cannot proceed.
        // autoSend was captured beforehand, so clearing the flag does not stop a send that is due.
        if (!ContactSecurityCheckPendingForSelection || !canProceed)
            _sendQueuedForSecurityCheck = false;
        // The delegate is stored in _contactSecurityRender as well as run now for the notice text.
        _contactSecurityRender = render;
        ContactClipboardSecurityText.Text = render();
        // The notice and review button appear only in clipboard mode; the recheck button appears
        // only there and only when the check failed.
        ContactClipboardSecurityNotice.IsVisible = _contentMode == SendContentMode.Clipboard;
        ContactSecurityReviewButton.IsVisible = _contentMode == SendContentMode.Clipboard;
        ContactSecurityRecheckButton.IsVisible = !canProceed && _contentMode == SendContentMode.Clipboard;
        UpdateUi();
        // The user already clicked Send while the check was pending, so the send goes ahead now.
        if (autoSend && canProceed)
            SendClicked(this, new RoutedEventArgs());
    }

    // A contact that refused a relay offer leaves the recipient list immediately.
    public void SetContactUnreachable(string contactUserId, bool unreachable)
    {
        // Blank ids are ignored.
        if (string.IsNullOrWhiteSpace(contactUserId))
            return;
        // A refusal is recorded with the current UTC time; a reachable report clears the contact's
        // entry.
        if (unreachable)
            _unreachableContacts.Refused(contactUserId, NowUtc());
        else
            _unreachableContacts.Reachable(contactUserId);
        // The first roster entry with this id gets the flag, so its row can reflect the state.
        var match = _allContacts.FirstOrDefault(c => c.ContactUserId == contactUserId);
        if (match != null)
            match.IsUnreachable = unreachable;
        // Only this contact is removed, matched by ordinal id, and only when the report says
        // unreachable.
        if (unreachable && Recipients.ContainsContact(contactUserId))
            RemoveRecipients(target => target.IsContact && string.Equals(target.Id, contactUserId, StringComparison.Ordinal),
                Loc.T("Send_ContactUnreachable"));
        UpdateUi();
    }

    /// <summary>Ask this view to select a contact the next time it's visible and idle (the recipient
    /// dialog doing "Reach out to a contact…"): the contact list loads asynchronously, so selection has
    /// to wait until it has. <see cref="ApplyPendingContactSelection"/> is the consumer.</summary>
    public void PreselectContact(string contactUserId)
    {
        if (_sendInFlight)
            return; // do not let a background refresh replace the visible draft
        _pendingContactId = contactUserId;
        // A new request starts with _preservePendingContactOnNextReset cleared.
        _preservePendingContactOnNextReset = false;
        // An immediate attempt is made; if the contact is not in the list yet, the id stays
        // pending.
        ApplyPendingContactSelection();
    }

    /// <summary>Run a <see cref="PreselectContact"/> request once the list has the contact. Called on that
    /// request, after every contacts load, and when a send goes idle.</summary>
    private void ApplyPendingContactSelection()
    {
        if (_sendInFlight)
            return; // never reset the draft while an upload or link request is using its current owner
        if (string.IsNullOrWhiteSpace(_pendingContactId))
            return;
        // A recipient already chosen wins over a stale "Reach out" request still waiting for its contact.
        if (!Recipients.IsEmpty || _linkSelected)
        {
            _pendingContactId = null;
            return;
        }
        var contact = _allContacts.FirstOrDefault(
            c => string.Equals(c.ContactUserId, _pendingContactId, StringComparison.Ordinal));
        if (contact == null)
            return; // roster not loaded yet; a later contacts load retries this
        if (!_contactSendAvailable)
            return; // keep the request until contact sending is available
        SelectContact(contact);
        // If SelectContact did not add the contact, the request stays pending for a later attempt.
        if (Recipients.ContainsContact(_pendingContactId))
            _pendingContactId = null;
    }

    public void SetAccountRosterKnown(bool known)
    {
        // The new flag is stored and the UI repainted.
        _accountRosterKnown = known;
        UpdateUi();
    }

    public void LoadRecentSends(ObservableCollection<TransferViewModel> transfers)
    {
    }

    /// <summary>Load the device's link inventory, keeping the result open in place if its link still exists.</summary>
    public void LoadShareLinks(IEnumerable<ShareLinkSummaryViewModel> links)
    {
        // Only an open link result is refreshed; with no active id the list is ignored.
        if (_activeShareLinkId == null)
            return;
        // The open result is found by ordinal id match. A list without it leaves the result as it
        // is.
        var active = links.FirstOrDefault(link => string.Equals(link.Id, _activeShareLinkId, StringComparison.Ordinal));
        if (active == null)
            return;
        if (!active.IsActive)
        {
            // The link is no longer active, so its result is retired.
            RetireShareLinkResult(active.Id);
            return;
        }
        // A still-active link refreshes its stored summary, its details line and which buttons it
        // allows.
        _activeShareLink = active;
        LinkDetailsText.Text = $"{active.FileName} · {active.StatsText} · {active.MetaText}";
        LinkRevokeButton.IsVisible = active.CanRevoke;
        LinkRevealButton.IsVisible = active.CanRevealFile;
    }

    public void SetLinkUploadPending(string message)
    {
        // Any file acquisition in progress is invalidated and _draftRevision is bumped before the
        // operation starts, as ClearFinishedOperationStatus also bumps it.
        InvalidateFileAcquisitions();
        _draftRevision++;
        ClearFileUploadProgress();
        // From here, most handlers in this file return early until a result or failure clears the
        // flag.
        _sendInFlight = true;
        _operationKind = ManualSendOperationKind.Link;
        ManualSendRetryButton.IsVisible = false;
        LinkResultPanel.IsVisible = false; // a retried upload cannot also show the previous URL
        SendProgressPanel.IsVisible = true;
        PaintStatusText(message, false); // a string built from exception text must not parse markup
        SendProgressBar.IsVisible = true;
        // No byte progress exists yet, so the bar is indeterminate and the percent text is empty.
        SendProgressBar.IsIndeterminate = true;
        SendProgressBar.Value = 0;
        SendProgressPercent.Text = string.Empty;
        ManualSendRetryButton.IsVisible = false;
        // Send is disabled and only cancel is offered while the link request runs.
        SendButton.IsEnabled = false;
        ManualSendCancelButton.IsVisible = true;
        UpdateUi();
    }

    public void SetLinkUploadFailed(string message, bool canRetry = true)
    {
        // Editing is allowed again, and the progress panel stays visible to hold the failure
        // message.
        _sendInFlight = false;
        _operationKind = ManualSendOperationKind.Link;
        SendProgressPanel.IsVisible = true;
        ShowStatusWithoutProgress();
        // A string built from exception text must not be parsed as markup.
        PaintStatusText(message, false);
        ManualSendCancelButton.IsVisible = false;
        // Retry is offered only when the caller allows it.
        ManualSendRetryButton.IsVisible = canRetry;
        UpdateUi();
    }

    public void SetShareLinkResult(ShareLinkSummaryViewModel link, string url, string recipientEmail = null,
        bool emailSent = false, bool emailPending = false)
    {
        _sendInFlight = false;
        _activeShareLink = link;
        _activeShareLinkId = link.Id;
        LinkUrlTextBox.Text = url;
        _shareLinkResultRecipientEmail = recipientEmail;
        _shareLinkResultEmailSent = emailSent;
        _shareLinkResultEmailPending = emailPending;
        RenderShareLinkResultStatus();
        LinkDetailsText.Text = $"{link.FileName} · {link.StatsText} · {link.MetaText}";
        // The details line is filled but kept hidden in the result view; LoadShareLinks refreshes
        // it later.
        LinkDetailsText.IsVisible = false;
        LinkRevokeButton.IsVisible = link.CanRevoke;
        LinkRevealButton.IsVisible = link.CanRevealFile;
        // Copy is enabled only for a non-blank URL.
        LinkCopyButton.IsEnabled = !string.IsNullOrWhiteSpace(url);
        LinkResultPanel.IsVisible = true;
        LinkSettingsPanel.IsVisible = false;
        SendProgressPanel.IsVisible = false;
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        // After a link is made, the operation kind is cleared and the draft resets: file,
        // recipients, link choice and notices are cleared.
        _operationKind = ManualSendOperationKind.None;
        _selectedFilePath = null;
        Recipients.Clear();
        _destinationNotice = null;
        _linkSelected = false;
        ClearComposerDraft();
        // The composer is put back into the current content mode, so the mode survives the reset.
        _composer.SelectMode(_contentMode);
        SelectedFilePanel.IsVisible = false;
        RepaintSelection();
        UpdateUi();
    }

    public void SetLinkResultError(string message)
    {
        // The result panel is hidden first, then the failure path shows the message with retry
        // allowed.
        LinkResultPanel.IsVisible = false;
        SetLinkUploadFailed(message, true);
    }

    /// <summary>
    /// Drops are accepted when idle and either in file mode or in clipboard mode with no bundle
    /// captured. A captured clipboard bundle blocks the drop.
    /// </summary>
    internal bool WouldAcceptDroppedFiles
        => !_sendInFlight && (_contentMode == SendContentMode.File || _clipboardBundle == null);

    internal void SetExternalDragActive(bool active)
        => DropZone.Classes.Set("dragActive", active);

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Drags that carry no files are left unhandled.
        if (!FileDropData.HasFiles(e.DataTransfer))
            return;
        var accept = WouldAcceptDroppedFiles;
        // The copy effect and the highlight both follow whether the drop would be accepted.
        e.DragEffects = accept ? DragDropEffects.Copy : DragDropEffects.None;
        DropZone.Classes.Set("dragActive", accept);
        e.Handled = true;
    }

    private void OnDragLeave(object sender, RoutedEventArgs e)
        => DropZone.Classes.Set("dragActive", false);

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (!FileDropData.HasFiles(e.DataTransfer))
            return;
        // The highlight is cleared and the event marked handled before the acceptance check, so a
        // refused file drop is still consumed.
        DropZone.Classes.Set("dragActive", false);
        e.Handled = true;
        if (!WouldAcceptDroppedFiles)
            return;
        // Reading is passed as a delegate so that errors while reading the drag data are caught by
        // the wrapper too.
        await AcceptDroppedFilesSafelyAsync(() => FileDropData.Read(e.DataTransfer));
    }

    internal async Task AcceptDroppedFilesSafelyAsync(Func<IReadOnlyList<(string, string)>> readFiles)
    {
        // The drop handler is async void, so errors are sent to telemetry here instead of leaving
        // the handler.
        try
        {
            await AcceptDroppedFilesAsync(readFiles());
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("Dropped files could not be added to Send", ex);
        }
    }

    internal async Task<bool> AcceptDroppedFilesAsync(IReadOnlyList<(string, string)> files)
    {
        // False when busy or when the drop holds no files.
        if (_sendInFlight || files.Count == 0)
            return false;
        // Outside file mode, the drop switches to file mode through the button's handler, unless a
        // clipboard bundle exists.
        if (_contentMode != SendContentMode.File)
        {
            if (_clipboardBundle != null)
                return false;
            FileModeClicked(null, new RoutedEventArgs());
        }
        // A drop that arrives while an earlier one is still being acquired is merged with it: with
        // A pending, dropping B acquires A followed by B.
        var pending = _pendingDrop;
        IReadOnlyList<(string, string)> batch = pending == null ? files : pending.Concat(files).ToList();
        _pendingDrop = batch;
        try
        {
            await AcquireFilesAsync(batch, HasSelectedFiles, CancellationToken.None);
        }
        finally
        {
            // _pendingDrop is cleared only if no later drop has replaced it with a bigger batch.
            if (ReferenceEquals(_pendingDrop, batch))
                _pendingDrop = null;
        }
        // True means the drop was taken in, once acquisition has finished without throwing.
        return true;
    }

    private void FileModeClicked(object sender, RoutedEventArgs e)
    {
        if (_sendInFlight)
            return;
        _sentHeadline = null;
        // Clicking the mode already shown only clears a mode-switch notice.
        if (_contentMode == SendContentMode.File)
        {
            ClearContentSwitchNotice();
            return;
        }
        InvalidateFileAcquisitions();
        BeginDraftEdit();
        _contentSwitchNoticeKey = null;
        _pendingContactId = null;
        _preservePendingContactOnNextReset = false;
        _contentMode = SendContentMode.File;
        // Moving to file mode discards the clipboard snapshot, every recipient, contact security
        // state and any pending contact request.
        ClearClipboardSnapshot();
        ClearPickedFileError();
        _composer.SelectMode(SendContentMode.File);
        SyncCommentBoxToDraft();
        Recipients.Clear();
        ResetContactClipboardSecurity();
        _destinationNotice = null;
        _linkSelected = false;
        LinkSettingsPanel.IsVisible = false;
        RepaintSelection();
        PaintModeButtons();
        ApplySearch();
        UpdateUi();
    }

    private void ClearContentSwitchNotice()
    {
        // UpdateUi runs only when a notice was actually shown.
        if (_contentSwitchNoticeKey == null)
            return;
        _contentSwitchNoticeKey = null;
        UpdateUi();
    }

    private void ClipboardModeClicked(object sender, RoutedEventArgs e)
    {
        if (_sendInFlight || _contentMode == SendContentMode.Clipboard)
            return;
        _sentHeadline = null;
        // A chosen file blocks the switch; a notice asks the user to remove it first.
        if (HasSelectedFiles)
        {
            _contentSwitchNoticeKey = "Send_RemoveFileFirst";
            UpdateUi();
            return;
        }
        InvalidateFileAcquisitions();
        BeginDraftEdit();
        _pendingContactId = null;
        _preservePendingContactOnNextReset = false;
        _contentMode = SendContentMode.Clipboard;
        ClearPickedFileError();
        _composer.SelectMode(SendContentMode.Clipboard);
        SyncCommentBoxToDraft();
        // In multi-select, clipboard-eligible devices are kept, and contacts are kept only while
        // contact clipboard is available and the contact is not currently marked unreachable.
        // Single-select keeps none.
        var kept = MultiSelect
            ? Recipients.Members.Where(target => target.Kind == ManualSendTargetKind.Device
                ? IsDeviceClipboardEligible(target.Id)
                : _contactClipboardAvailable && !_unreachableContacts.IsUnreachable(target.Id, NowUtc())).ToArray()
            : Array.Empty<ManualSendTarget>();
        // SelectAll replaces the recipient set with the kept targets.
        Recipients.SelectAll(kept);
        ResetContactClipboardSecurity();
        SyncComposerDestination();
        _destinationNotice = null;
        _linkSelected = false;
        LinkSettingsPanel.IsVisible = false;
        RepaintSelection();
        ClipboardModeSelected?.Invoke(this, EventArgs.Empty);
        PaintModeButtons();
        ApplySearch();
        UpdateUi();
        // Security checks for kept contacts start after the repaint, then a fresh snapshot is
        // requested.
        foreach (var contact in kept.Where(target => target.IsContact))
            RequestContactSecurity(contact.Id);
        ClipboardSnapshotRequested?.Invoke(this, EventArgs.Empty);
    }

    private void TakeClipboardClicked(object sender, RoutedEventArgs e)
    {
        // A snapshot is requested only when idle and in clipboard mode.
        if (!_sendInFlight && _contentMode == SendContentMode.Clipboard)
            ClipboardSnapshotRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ClearClipboardClicked(object sender, RoutedEventArgs e)
    {
        if (_sendInFlight)
            return;
        BeginDraftEdit();
        ClearClipboardSnapshot();
        UpdateUi();
    }

    private async void BrowseClicked(object sender, RoutedEventArgs e)
        => await BrowseCollectionAsync(false);

    internal bool TryAcceptPickedFile(string localPath, string displayName, string source)
    {
        // Acquisitions are invalidated even when the file is then refused.
        InvalidateFileAcquisitions();
        if (_sendInFlight || _contentMode != SendContentMode.File)
            return false;
        // A provider, when set, overrides the relay upload limit used by the policy.
        var maxUploadBytes = PickedFileMaxUploadBytesProvider?.Invoke()
            ?? RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer();
        var verdict = PickedFilePolicy.Evaluate(localPath, displayName, maxUploadBytes);
        if (verdict.Accepted)
        {
            // An accepted file uses the policy's display name and its formatted size.
            SetSelectedFile(localPath, verdict.DisplayName, ContactOfferPresentation.FormatOfferSize(verdict.SizeBytes));
            return true;
        }
        // A rejected file clears any chosen file and content, shows the localized reason, scrolls
        // to it and logs the rejection reason.
        BeginDraftEdit();
        _selectedFilePath = null;
        _composer.ClearContent();
        RenderFileCollection();
        SelectedFilePanel.IsVisible = false;
        PickedFileErrorText.Text = Loc.TF(verdict.MessageKey, verdict.FormatArgs);
        PickedFileErrorPanel.IsVisible = true;
        UpdateUi();
        PickedFileErrorPanel.BringIntoView();
        DiagLog.Warn("SEND", $"picked file rejected source={source} reason={verdict.Rejection}");
        return false;
    }

    public void SetSelectedFile(string filePath, string fileName, string sizeText)
    {
        InvalidateFileAcquisitions();
        if (_sendInFlight)
            return;
        BeginDraftEdit();
        // Coming from clipboard mode, the snapshot, recipients, link choice, security state,
        // notices and pending contact are dropped.
        if (_contentMode != SendContentMode.File)
        {
            ClearClipboardSnapshot();
            Recipients.Clear();
            _linkSelected = false;
            ResetContactClipboardSecurity();
            _destinationNotice = null;
            _pendingContactId = null;
        }
        _contentSwitchNoticeKey = null;
        _contentMode = SendContentMode.File;
        _selectedFilePath = filePath;
        // The size is zero when the path does not exist at this moment.
        var sizeBytes = File.Exists(filePath) ? new FileInfo(filePath).Length : 0L;
        _composer.SetFileDraft(new SendFileDraft(filePath, fileName, sizeBytes));
        RenderFileCollection();
        SelectedFileNameText.Text = fileName;
        SelectedFileSizeText.Text = sizeText;
        SelectedFilePanel.IsVisible = true;
        // The link settings show only when the link destination is still chosen; after a mode
        // change it has just been cleared.
        LinkSettingsPanel.IsVisible = _linkSelected;
        LinkResultPanel.IsVisible = false;
        ClearFinishedOperationStatus();
        ClearPickedFileError();
        PaintModeButtons();
        ApplySearch();
        RepaintSelection();
        UpdateUi();
    }

    private void ClearFinishedOperationStatus()
    {
        // Only a finished operation's visible status is dismissed; a running one is left alone.
        if (_sendInFlight || !SendProgressPanel.IsVisible)
            return;
        _sendFailureVisible = false;
        _preserveStatusOnNextReturn = false;
        // The revision bump and FinishedOperationDismissed mark that the old result no longer
        // belongs to the draft.
        _draftRevision++;
        _operationKind = ManualSendOperationKind.None;
        SendProgressPanel.IsVisible = false;
        ManualSendCancelButton.IsVisible = false;
        ManualSendRetryButton.IsVisible = false;
        FinishedOperationDismissed?.Invoke(this, EventArgs.Empty);
    }

    private void ClearFileClicked(object sender, RoutedEventArgs e)
    {
        InvalidateFileAcquisitions();
        if (_sendInFlight)
            return;
        BeginDraftEdit();
        // Only the file content is cleared; recipients and mode stay.
        _selectedFilePath = null;
        _composer.ClearContent();
        SyncCommentBoxToDraft();
        RepaintSelection();
        RenderFileCollection();
        SelectedFilePanel.IsVisible = false;
        ClearPickedFileError();
        UpdateUi();
    }

    private void TargetDeviceClicked(object sender, RoutedEventArgs e)
    {
        // During a send, the row's toggle is put back to its model state and nothing changes.
        if (_sendInFlight)
        {
            ResyncRowCheck(sender);
            return;
        }
        if ((sender as Button)?.DataContext is DeviceViewModel device)
        {
            _contentSwitchNoticeKey = null;
            _destinationNotice = null;
            // Toggle returns false when it refuses the change, which is reported as the recipient
            // limit.
            if (!Recipients.Toggle(ManualSendTarget.Device(device.DeviceId, device.DeviceName)))
            {
                RefuseRecipientLimit(sender);
                return;
            }
            // In single-select the device replaces any contact, so contact security state is
            // reset.
            if (!MultiSelect)
                ResetContactClipboardSecurity();
            BeginDraftEdit();
            // Multi-select takes the destination from the recipient list; single-select uses this
            // device.
            if (MultiSelect)
                SyncComposerDestination();
            else
                _composer.SetDestination(new SendDestination.OwnDevice(device.DeviceId, device.DeviceName));
            _linkSelected = false;
            LinkSettingsPanel.IsVisible = false;
            RepaintSelection();
            UpdateUi();
        }
        // The toggle is resynced in every case, including rows whose DataContext is not a device.
        ResyncRowCheck(sender);
    }

    /// <summary>Put a row's toggle back in step with its target's selection state.</summary>
    private static void ResyncRowCheck(object sender)
    {
        if (sender is not ToggleButton toggle)
            return;
        // Device and contact rows report their selection; any other DataContext leaves the toggle
        // as it is.
        bool? selected = toggle.DataContext switch
        {
            DeviceViewModel device => device.IsSelectedTarget,
            SendContactTargetViewModel contact => contact.IsSelectedTarget,
            _ => null,
        };
        // SetCurrentValue changes the checked state without replacing a binding on it.
        if (selected.HasValue)
            toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, selected);
    }

    private void RefuseRecipientLimit(object sender)
    {
        // The notice names the limit of ten recipients.
        _destinationNotice = Loc.TF("Send_RecipientLimit", 10);
        ResyncRowCheck(sender);
        UpdateUi();
    }

    private void SyncComposerDestination()
    {
        // Nothing changes while the composer refuses edits.
        if (!_composer.CanEdit)
            return;
        if (Recipients.IsEmpty)
        {
            // With no recipients the destination is cleared, unless the link destination is
            // chosen.
            if (!_linkSelected)
                _composer.ClearDestination();
            return;
        }
        // The composer follows the last member: recipients [DeviceA, ContactB] give a Contact
        // destination for B.
        var members = Recipients.Members;
        var last = members[members.Count - 1];
        SendDestination destination = last.IsContact
            ? new SendDestination.Contact(last.Id, last.DisplayName)
            : new SendDestination.OwnDevice(last.Id, last.DisplayName);
        _composer.SetDestination(destination);
    }
}
