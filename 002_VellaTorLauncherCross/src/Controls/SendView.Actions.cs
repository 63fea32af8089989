/*
 * Handles user actions in the send panel: picking device or contact recipients, choosing a share
 * link, sending, retrying, cancelling, key recovery, security review and destination search. Each
 * action updates the recipient set, the composer destination and the notice text, then repaints
 * selection flags and refreshes the UI. Work outside the view is handed off by raising events that
 * carry ids, requests or the active link. Clipboard sends to contacts depend on a per-contact
 * security check tracked in pending and ready id sets. While any selected contact is still
 * pending, Send is queued instead of raised.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;
using VellaTor.Core.Transfers;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using MA = Avalonia.Automation.AutomationProperties;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView : UserControl
{
    /// <summary>
    /// Removes every recipient matching the predicate and returns false when nothing matched. If
    /// the set ends up empty, it falls back to ClearDestination, which resets all contact clipboard
    /// security. Otherwise it forgets security state only for the removed contacts and shows the
    /// reason.
    /// </summary>
    private bool RemoveRecipients(Func<ManualSendTarget, bool> predicate, string reason)
    {
        // Contact ids are captured before removal, because afterwards they can no longer be read
        // from Members.
        var removedContacts = Recipients.Members.Where(target => target.IsContact && predicate(target)).Select(target => target.Id).ToArray();
        if (Recipients.RemoveWhere(predicate) == 0)
            return false;
        if (Recipients.IsEmpty)
        {
            ClearDestination(reason);
            return true;
        }
        foreach (var contactId in removedContacts)
            ForgetContactSecurity(contactId);
        _destinationNotice = reason;
        // The composer destination is resynced only while the composer accepts edits. This mirrors
        // the deferred path used by ClearDestination.
        if (_composer.CanEdit)
            SyncComposerDestination();
        SendHintText.Text = reason;
        RepaintSelection();
        return true;
    }

    /// <summary>
    /// Only a Button whose DataContext is a contact row selects anything. ResyncRowCheck runs in
    /// every case, so a refused click still gets its row check state resynced.
    /// </summary>
    private void TargetContactClicked(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is SendContactTargetViewModel contact)
            SelectContact(contact, sender);
        ResyncRowCheck(sender);
    }

    /// <summary>
    /// Refusals are checked in order: a send in flight, clipboard not allowed for contacts,
    /// clipboard images not allowed for contacts, then a contact marked unreachable at the current
    /// time. Each refusal sets a notice and returns with Recipients unchanged.
    /// </summary>
    private void SelectContact(SendContactTargetViewModel contact, object? row = null)
    {
        if (_sendInFlight) return;
        if (_contentMode == SendContentMode.Clipboard && !_contactClipboardAvailable)
        {
            _destinationNotice = Loc.T("Send_ClipboardOwnDevicesOnly");
            SendHintText.Text = _destinationNotice;
            UpdateUi();
            return;
        }
        if (_contentMode == SendContentMode.Clipboard && ClipboardSnapshotIsImage && !_contactClipboardImagesAvailable)
        {
            _destinationNotice = Loc.T("Send_ClipboardImageOwnDevicesOnly");
            SendHintText.Text = _destinationNotice;
            UpdateUi();
            return;
        }
        // The row is flagged unreachable so it can show that state. The flag is cleared again
        // further down once the contact passes this check.
        if (_unreachableContacts.IsUnreachable(contact.ContactUserId, NowUtc()))
        {
            contact.IsUnreachable = true;
            _destinationNotice = Loc.T("Send_ContactUnreachable");
            UpdateUi();
            return;
        }
        contact.IsUnreachable = false;
        _contentSwitchNoticeKey = null;
        // Toggle returns false when the contact could not be added, and RefuseRecipientLimit
        // handles that case.
        if (!Recipients.Toggle(ManualSendTarget.Contact(contact.ContactUserId, contact.DisplayName)))
        {
            RefuseRecipientLimit(row);
            return;
        }
        // This is read after the toggle: true means the contact was just added, false means it was
        // just removed.
        var selected = Recipients.ContainsContact(contact.ContactUserId);
        BeginDraftEdit();
        _destinationNotice = null;
        // In multi-select the whole recipient set is pushed to the composer. In single-select the
        // destination becomes this contact alone.
        if (MultiSelect)
            SyncComposerDestination();
        else
            _composer.SetDestination(new SendDestination.Contact(contact.ContactUserId, contact.DisplayName));
        // Picking a contact always deselects the share link and hides its settings.
        _linkSelected = false;
        LinkSettingsPanel.IsVisible = false;
        RepaintSelection();
        UpdateUi();
        // A contact that was just deselected has its security state forgotten, so a queued send
        // cannot stay blocked on it.
        if (!selected)
        {
            ForgetContactSecurity(contact.ContactUserId);
            UpdateUi();
            return;
        }
        ContactsSectionBody.BringIntoView();
        // A security check is requested only in clipboard mode, and only for a contact that was
        // just added.
        if (_contentMode == SendContentMode.Clipboard)
            RequestContactSecurity(contact.ContactUserId);
    }

    /// <summary>
    /// Single-select resets all clipboard security state. Multi-select forgets only this contact's
    /// previous result, so other contacts keep theirs. The id is added to the pending set before
    /// the event is raised, so a Send click made while the check runs is queued.
    /// </summary>
    private void RequestContactSecurity(string contactUserId)
    {
        if (!MultiSelect)
            ResetContactClipboardSecurity();
        else
            ForgetContactSecurity(contactUserId);
        SetContactSecurityChecking();
        ContactClipboardSecurityNotice.IsVisible = true;
        _contactClipboardSecurityContactId = contactUserId;
        _contactSecurityPendingIds.Add(contactUserId);
        UpdateUi();
        ContactClipboardSecurityRequested?.Invoke(this, contactUserId);
    }

    /// <summary>
    /// Removes the contact from both the ready and pending sets. If no selected contact is still
    /// pending, the queued send is dropped. If the security notice pointed at this contact, it
    /// moves to the last contact still among the recipients.
    /// </summary>
    private void ForgetContactSecurity(string contactUserId)
    {
        _contactSecurityReadyIds.Remove(contactUserId);
        _contactSecurityPendingIds.Remove(contactUserId);
        if (!ContactSecurityCheckPendingForSelection)
            _sendQueuedForSecurityCheck = false;
        if (string.Equals(_contactClipboardSecurityContactId, contactUserId, StringComparison.Ordinal))
            _contactClipboardSecurityContactId = Recipients.Members.LastOrDefault(target => target.IsContact).Id;
    }

    /// <summary>
    /// Link sharing is offered only in file mode with at most one file selected.
    /// </summary>
    private void ShareLinkEntryClicked(object? sender, RoutedEventArgs e)
    {
        if (_sendInFlight) return;
        if (_contentMode != SendContentMode.File)
            return;
        if (SelectedFiles.Count > 1)
        {
            _destinationNotice = Loc.T("Send_BatchLinkUnavailable");
            UpdateUi();
            return;
        }
        _contentSwitchNoticeKey = null;
        // In multi-select, clicking the link entry while it is already selected toggles it off and
        // clears the composer destination.
        if (MultiSelect && _linkSelected)
        {
            BeginDraftEdit();
            _linkSelected = false;
            _destinationNotice = null;
            _composer.ClearDestination();
            LinkSettingsPanel.IsVisible = false;
            RepaintSelection();
            UpdateUi();
            return;
        }
        // Otherwise the link replaces every recipient, so contacts and their security state are
        // cleared first. Any previous link result is hidden.
        ResetContactClipboardSecurity();
        Recipients.Clear();
        _destinationNotice = null;
        _linkSelected = true;
        _composer.SetDestination(new SendDestination.ShareLink(new SendShareLinkOptions(SelectedLinkExpiryHours, 10, SelectedLinkEmail)));
        LinkSettingsPanel.IsVisible = true;
        LinkResultPanel.IsVisible = false;
        RepaintSelection();
        UpdateUi();
    }

    /// <summary>
    /// After the guards, exactly one request is raised, or none when the send is queued or a
    /// refusal applies.
    /// </summary>
    private void SendClicked(object? sender, RoutedEventArgs e)
    {
        if (_sendInFlight || _keyRecoveryInFlight || !CanSubmit()) return;
        // The send is only queued here. The flag is cleared by ForgetContactSecurity or a recheck.
        if (ContactSecurityCheckPendingForSelection)
        {
            _sendQueuedForSecurityCheck = true;
            UpdateUi();
            return;
        }
        // With several recipients only the ineligible ones are dropped; a single recipient clears
        // the whole destination. Either way nothing is sent, so the user sees the notice and has
        // to click again.
        if (_contentMode == SendContentMode.Clipboard && !IsCurrentClipboardTargetEligible())
        {
            if (Recipients.Count > 1)
                RemoveRecipients(target => !IsClipboardTargetEligible(target), Loc.T("Send_ClipboardTargetUnavailable"));
            else
                ClearDestination(Loc.T("Send_ClipboardTargetUnavailable"));
            UpdateUi();
            return;
        }
        if (_contentMode == SendContentMode.Clipboard && ClipboardSnapshotIsImage && !_contactClipboardImagesAvailable
            && Recipients.Members.Any(target => target.IsContact))
        {
            RemoveRecipients(target => target.IsContact, Loc.T("Send_ClipboardImageOwnDevicesOnly"));
            UpdateUi();
            return;
        }
        // A selected link overrides everything else. Fan-out is used for more than one recipient,
        // or when a fan-out retry is pending even if only one recipient remains.
        var multiTarget = !_linkSelected && (Recipients.Count > 1 || _fanOutRetryPending);
        HideFanOutResult();
        BeginNewSendOperation();
        if (multiTarget)
        {
            // The run is kept in _fanOut, and its Request is what handlers receive.
            FanOutRequested?.Invoke(this, (_fanOut = new FanOutRun(FreezeFanOutPlan())).Request);
            return;
        }
        if (_linkSelected)
        {
            ShareLinkRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        // The clipboard paths need a captured bundle. Without one, control falls through to the
        // plain SendRequested.
        if (_contentMode == SendContentMode.Clipboard && _clipboardBundle != null
            && _selectedTarget.Kind == ManualSendTargetKind.Device)
        {
            ClipboardSendRequested?.Invoke(this, new TargetedClipboardSendRequest(
                _clipboardBundle, _selectedTarget.Id, _selectedTarget.DisplayName,
                _clipboardRichWasDiscarded, _composer.Draft.Note.Text));
            return;
        }
        if (_contentMode == SendContentMode.Clipboard && _clipboardBundle != null
            && _selectedTarget.Kind == ManualSendTargetKind.Contact)
        {
            ContactClipboardSendRequested?.Invoke(this, new ContactClipboardSendRequest(
                _clipboardBundle, _selectedTarget.Id, _selectedTarget.DisplayName,
                _clipboardRichWasDiscarded, _composer.Draft.Note.Text));
            return;
        }
        SendRequested?.Invoke(this, _selectedTarget);
    }

    /// <summary>
    /// File entries are snapshotted only in file mode; otherwise the list is empty. The transfer id
    /// holder is created once and reused by every later plan while the field stays set, so a
    /// fan-out retry carries the same ids. The clipboard bundle is included only in clipboard mode.
    /// </summary>
    private SendFanOutRequest FreezeFanOutPlan()
    {
        var files = _contentMode == SendContentMode.File
            ? SelectedFiles.Select(file => new SendFanOutFile(file.SourcePath, file.FileName, file.SizeBytes)).ToArray()
            : [];
        _fanOutTransferIds ??= new SendFanOutTransferIds();
        return new SendFanOutRequest(new SendFanOutPlan(_contentMode, Recipients.Members, files,
                _composer.Draft.Note.Text, _fanOutTransferIds),
            _contentMode == SendContentMode.Clipboard ? _clipboardBundle : null, _clipboardRichWasDiscarded);
    }

    private void ContactSecurityReviewClicked(object? sender, RoutedEventArgs e)
    {
        if (_contentMode == SendContentMode.Clipboard
            && SecurityNoticeContactId() is { } contactId)
            ContactSecurityReviewRequested?.Invoke(this, contactId);
    }

    /// <summary>
    /// Prefers the contact remembered for the notice if it is still a recipient. Otherwise it uses
    /// the last contact recipient, and returns null when there is none.
    /// </summary>
    private string? SecurityNoticeContactId()
    {
        if (_contactClipboardSecurityContactId is { } contactId
            && Recipients.ContainsContact(contactId))
            return contactId;
        var contact = Recipients.Members.LastOrDefault(target => target.IsContact);
        return contact.IsContact ? contact.Id : null;
    }

    /// <summary>
    /// A recheck hides the recheck button and drops any queued send, so finishing the recheck does
    /// not send automatically. It then marks the contact pending and raises the request.
    /// </summary>
    private void ContactSecurityRecheckClicked(object? sender, RoutedEventArgs e)
    {
        if (_contentMode != SendContentMode.Clipboard
            || SecurityNoticeContactId() is not { } contactId)
            return;
        SetContactSecurityChecking();
        ContactSecurityRecheckButton.IsVisible = false;
        _sendQueuedForSecurityCheck = false;
        _contactSecurityPendingIds.Add(contactId);
        UpdateUi();
        ContactClipboardSecurityRequested?.Invoke(this, contactId);
    }

    /// <summary>
    /// A selected link wins over the content mode. Any mode other than clipboard maps to File.
    /// </summary>
    private void BeginNewSendOperation()
    {
        _operationKind = _linkSelected
            ? ManualSendOperationKind.Link
            : _contentMode == SendContentMode.Clipboard
                ? ManualSendOperationKind.ClipboardSend : ManualSendOperationKind.File;
    }

    /// <summary>
    /// The code is kept only when it needs local key repair, or own-device approval; a null
    /// accountScoped counts as false. The button label is set even when the code is rejected:
    /// "Repair" for local repair, otherwise "Approve".
    /// </summary>
    public void OfferKeyRecovery(string code, bool? accountScoped = null)
    {
        _keyRecoveryCode = ManualTransferE2eRefusal.NeedsLocalKeyRecovery(code)
            || ManualTransferE2eRefusal.NeedsOwnDeviceApproval(code, accountScoped == true) ? code : null;
        ManualSendKeyRecoveryButton.Content = Loc.T(ManualTransferE2eRefusal.NeedsLocalKeyRecovery(code)
            ? "KeyRecovery_Repair" : "KeyRecovery_Approve");
        UpdateUi();
    }

    public void SetKeyRecoveryInFlight(bool busy)
    {
        _keyRecoveryInFlight = busy;
        UpdateUi();
    }

    /// <summary>
    /// The message is shown as a send failure only while the recovery action is still offered and
    /// no send is running.
    /// </summary>
    public void CompleteKeyRecovery(string message)
    {
        if (HasKeyRecoveryAction && !_sendInFlight)
            SetSendFailed(message, true, false);
    }

    private void KeyRecoveryClicked(object? sender, RoutedEventArgs e)
    {
        if (ManualSendKeyRecoveryButton.IsVisible && !_keyRecoveryInFlight && !_sendInFlight
            && _keyRecoveryCode is { } code)
            KeyRecoveryRequested?.Invoke(this, code);
    }

    public void OfferSecurityReview(string contactUserId)
    {
        _securityReviewContactId = contactUserId;
        SyncSecurityReviewButton();
    }

    /// <summary>
    /// Returns whether the failure text was replaced. That happens only when no send is running,
    /// the progress panel is visible and the contact matches the one from OfferSecurityReview.
    /// </summary>
    public bool ReplaceSecurityReviewFailure(string contactUserId, string failure)
    {
        if (_sendInFlight || !SendProgressPanel.IsVisible
            || !string.Equals(_securityReviewContactId, contactUserId, StringComparison.Ordinal))
            return false;
        PaintStatusText(failure, false);
        return true;
    }

    private void SyncSecurityReviewButton()
    {
        // The review button appears only for file sends that failed with a retry offered, and only
        // while the contact is still a recipient.
        ManualSendSecurityReviewButton.IsVisible = _securityReviewContactId != null && !_sendInFlight
            && ManualSendRetryButton.IsVisible && _contentMode == SendContentMode.File
            && Recipients.ContainsContact(_securityReviewContactId);
    }

    private void FileSecurityReviewClicked(object? sender, RoutedEventArgs e)
    {
        if (ManualSendSecurityReviewButton.IsVisible
            && _securityReviewContactId is { } contactId)
            FileSecurityReviewRequested?.Invoke(this, contactId);
    }

    private void CancelSendClicked(object? sender, RoutedEventArgs e)
    {
        // Cancelling file acquisition takes priority. The cancel event is raised only when there
        // was nothing to cancel there.
        if (!CancelFileAcquisition())
            CancelSendRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RetrySendClicked(object? sender, RoutedEventArgs e)
    {
        // A fan-out result is retried by running SendClicked again, which rebuilds the plan and
        // reuses the transfer ids. Other retries raise RetrySendRequested.
        if (_fanOutResult != null && ManualSendRetryButton.IsVisible && !_sendInFlight)
            SendClicked(sender, e);
        else if (CanRetrySend && ManualSendRetryButton.IsVisible)
            RetrySendRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CopyLinkClicked(object? sender, RoutedEventArgs e)
    {
        if (_activeShareLink != null)
            ShareLinkCopyRequested?.Invoke(this, _activeShareLink);
    }

    private void RevealLinkFileClicked(object? sender, RoutedEventArgs e)
    {
        if (_activeShareLink != null)
            ShareLinkRevealFileRequested?.Invoke(this, _activeShareLink);
    }

    private void RevokeLinkClicked(object? sender, RoutedEventArgs e)
    {
        if (_activeShareLink != null)
            ShareLinkRevokeRequested?.Invoke(this, _activeShareLink);
    }

    private void LinkDetailsClicked(object? sender, RoutedEventArgs e)
    {
        // Details are requested only when the panel is being opened, not when it closes.
        LinkDetailsText.IsVisible = !LinkDetailsText.IsVisible;
        if (LinkDetailsText.IsVisible)
            ShareLinkDetailsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void LinkEmailChanged(object? sender, TextChangedEventArgs e)
    {
        // An empty email is valid because it is optional. The link destination is updated only
        // when the email is valid, so an invalid entry leaves the previous options in place.
        var emailText = LinkEmailTextBox.Text?.Trim() ?? string.Empty;
        var valid = emailText.Length == 0 || ShareLinkCoordinator.TryNormalizeOptionalEmail(emailText, out _);
        LinkEmailErrorText.IsVisible = !valid;
        if (_linkSelected && valid)
            _composer.SetDestination(new SendDestination.ShareLink(new SendShareLinkOptions(
                SelectedLinkExpiryHours, 10, SelectedLinkEmail)));
        UpdateUi();
    }

    private void DestinationSearchChanged(object? sender, TextChangedEventArgs e) => ApplySearch();

    private void ClearDestinationSearchClicked(object? sender, RoutedEventArgs e)
    {
        if (DestinationSearchTextBox != null)
            DestinationSearchTextBox.Text = string.Empty;
        ApplySearch();
    }

    /// <summary>
    /// The clipboard eligibility filter runs before the text query, so _modeEligibleDeviceCount
    /// counts eligible devices regardless of what is typed. For example, the query " mac " trims to
    /// "mac" and matches a device named "MacBook" or one whose platform text is "macOS".
    /// </summary>
    private void ApplySearch()
    {
        var query = DestinationSearchTextBox?.Text?.Trim() ?? string.Empty;
        _destinationQuery = query;
        IEnumerable<DeviceViewModel> filteredDevices = _allDevices;
        if (_contentMode == SendContentMode.Clipboard)
            filteredDevices = filteredDevices.Where(CanReceiveCurrentClipboard);
        // The sequence is materialized once so that Count and the later query work on a fixed
        // list.
        var selectableDevices = filteredDevices as IList<DeviceViewModel> ?? filteredDevices.ToList();
        _modeEligibleDeviceCount = selectableDevices.Count;
        filteredDevices = selectableDevices;
        if (!string.IsNullOrEmpty(query))
            filteredDevices = filteredDevices.Where(d =>
                d.DeviceName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                d.PlatformText.Contains(query, StringComparison.OrdinalIgnoreCase));
        var filteredContacts = string.IsNullOrEmpty(query)
            ? _allContacts
            : _allContacts.Where(c => c.Matches(query));
        // Results are reconciled into the existing bound collections by key. Device ids compare
        // case-insensitively here, while contact ids compare ordinally.
        ObservableCollectionReconciler.ReconcileByKey(_sendTargets, filteredDevices.ToList(),
            device => device.DeviceId,
            (existing, updated) => existing.UpdateFrom(updated), StringComparer.OrdinalIgnoreCase);
        ObservableCollectionReconciler.ReconcileByKey(_contactTargets, filteredContacts.ToList(),
            contact => contact.ContactUserId,
            (existing, updated) => existing.UpdateFrom(updated), StringComparer.Ordinal);
        RepaintSelection();
        UpdateUi();
    }

    /// <summary>
    /// Applies a clear that was deferred while the composer was locked, once it can be edited
    /// again. It clears only if nothing was picked in the meantime.
    /// </summary>
    private void ApplyDestinationClearedDuringOperation()
    {
        if (!_destinationClearedDuringOperation || !_composer.CanEdit)
            return;
        _destinationClearedDuringOperation = false;
        if (Recipients.IsEmpty && !_linkSelected)
            _composer.ClearDestination();
    }

    /// <summary>
    /// A draft edit starts only when no send is running. A locked composer gets the deferred flag
    /// instead of being cleared now.
    /// </summary>
    private void ClearDestination(string reason)
    {
        if (!_sendInFlight)
            BeginDraftEdit();
        Recipients.Clear();
        _destinationNotice = reason;
        _linkSelected = false;
        if (_composer.CanEdit)
            _composer.ClearDestination();
        else
            _destinationClearedDuringOperation = true;
        ResetContactClipboardSecurity();
        SendHintText.Text = reason;
        RepaintSelection();
    }

    private bool CanReceiveCurrentClipboard(DeviceViewModel device)
        => device.ClipboardEnabled && device.ClipboardE2eReady;

    /// <summary>
    /// The emptiness check is needed because All returns true on an empty set.
    /// </summary>
    private bool IsCurrentClipboardTargetEligible()
        => !Recipients.IsEmpty && Recipients.Members.All(IsClipboardTargetEligible);

    private bool IsDeviceClipboardEligible(string deviceId)
        => _allDevices.Any(device => string.Equals(device.DeviceId, deviceId, StringComparison.Ordinal)
            && CanReceiveCurrentClipboard(device));

    /// <summary>
    /// A contact is eligible only when contact clipboard is available, its security check is ready,
    /// and it is a known contact that is not unreachable. Any other target kind is ineligible.
    /// </summary>
    private bool IsClipboardTargetEligible(ManualSendTarget target)
        => target.Kind switch
        {
            ManualSendTargetKind.Device => IsDeviceClipboardEligible(target.Id),
            ManualSendTargetKind.Contact => _contactClipboardAvailable
                && _contactSecurityReadyIds.Contains(target.Id)
                && _allContacts.Any(contact => string.Equals(
                    contact.ContactUserId, target.Id, StringComparison.Ordinal)
                    && !contact.IsUnreachable),
            _ => false,
        };

    /// <summary>
    /// Row selection flags are derived from Recipients alone, so they stay consistent after any
    /// add, remove or reconcile.
    /// </summary>
    private void RepaintSelection()
    {
        foreach (var d in _allDevices)
            d.IsSelectedTarget = Recipients.ContainsDevice(d.DeviceId);
        foreach (var c in _allContacts)
            c.IsSelectedTarget = Recipients.ContainsContact(c.ContactUserId);
    }

    /// <summary>
    /// This applies only in clipboard mode, and only to contacts that are currently recipients.
    /// </summary>
    private bool ContactSecurityCheckPendingForSelection
        => _contentMode == SendContentMode.Clipboard
           && Recipients.Members.Any(target => target.IsContact
                                            && _contactSecurityPendingIds.Contains(target.Id));

    /// <summary>
    /// While a selected contact's check is still pending, submit stays allowed so that Send can be
    /// queued. Once nothing is pending, any contact that is not ready blocks submit.
    /// </summary>
    private bool CanSubmit()
    {
        if (_fanOutPreparing || _checkingFiles || _singleCollectionRetryOnly
            || !_composer.Draft.CanSubmit)
            return false;
        if (!CanSendDraftNote(_composer.Draft.NoteText))
            return false;
        var contacts = Recipients.Members.Where(target => target.IsContact).ToArray();
        if (_contentMode == SendContentMode.Clipboard && contacts.Length > 0
            && (!_contactClipboardAvailable
                || (!ContactSecurityCheckPendingForSelection
                    && contacts.Any(contact => !_contactSecurityReadyIds.Contains(contact.Id)))))
            return false;
        var linkEmail = SelectedLinkEmail;
        // The link email is checked only when a link is selected and the email is not blank.
        return !_linkSelected || string.IsNullOrWhiteSpace(linkEmail)
            || ShareLinkCoordinator.TryNormalizeOptionalEmail(linkEmail, out _);
    }

    private void UpdateContactRowAccessibility()
    {
        // Unreachable flags are recomputed only when some entries expired. Help text is then
        // applied to the contact buttons currently in the visual tree.
        if (_unreachableContacts.DropExpired(NowUtc()))
            foreach (var contact in _allContacts)
                contact.IsUnreachable = _unreachableContacts.IsUnreachable(contact.ContactUserId, NowUtc());
        foreach (var button in TargetContactsList.GetVisualDescendants().OfType<Button>())
        {
            if (button.DataContext is not SendContactTargetViewModel contact)
                continue;
            MA.SetHelpText(button, contact.IsUnreachable ? Loc.T("Send_ContactUnreachable") : string.Empty);
        }
    }

    /// <summary>
    /// When the selected row has no subtitle, only the prefix is returned; otherwise the result is
    /// the prefix and the address joined by " · ".
    /// </summary>
    private string SelectedContactRouteText()
    {
        var prefix = Loc.T("Send_Contact");
        var address = SelectedContactRow()?.Subtitle ?? string.Empty;
        return address.Length == 0 ? prefix : $"{prefix} · {address}";
    }

    /// <summary>
    /// Returns an empty string when the target is not a contact or no email line is produced.
    /// </summary>
    private string SelectedContactAddressSuffix()
    {
        if (!_selectedTarget.IsContact)
            return string.Empty;
        var contact = SelectedContactRow();
        var email = ContactEmailLine.Inline(contact?.Email, contact?.DisplayName);
        return email.Length == 0 ? string.Empty : $" · {email}";
    }
}
