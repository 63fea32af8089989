using Avalonia.Automation;
using Avalonia.Controls;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using DeviceViewModel = VellaTor.Launcher.Cross.DeviceViewModel;

namespace VellaTor.Launcher.Cross.Controls;

// The composer's state read back, and the repaint that puts every panel in step with it.
public partial class SendView
{
    /// <summary>The account generation the host is in; a file check that outlives a change is dropped.</summary>
    internal Func<long>? SelectionOwnerGeneration { get; set; }

    /// <summary>The transfer context (account, device) the host is in, compared like the generation.</summary>
    internal Func<string>? SelectionOwnerIdentity { get; set; }

    /// <summary>The draft's file rows, in the order they were added.</summary>
    internal IReadOnlyList<SendFileDraftItem> SelectedFiles => _composer.Draft.Files.Items;

    bool HasSelectedFiles => SelectedFiles.Count > 0;

    /// <summary>The window's picker service; null while the view is not in a window.</summary>
    Avalonia.Platform.Storage.IStorageProvider? StorageProvider => TopLevel.GetTopLevel(this)?.StorageProvider;

    /// <summary>Starts a new file selection: checks begun before it can no longer write their results.</summary>
    long BeginFileSelection()
    {
        InvalidateFileAcquisitions();
        return _fileDraftGeneration;
    }

    /// <summary>Contacts are offered only once the account roster is known and contact sends are on.</summary>
    bool ContactsVisible => _contactSendAvailable && _accountRosterKnown;

    DeviceViewModel? DeviceFor(ManualSendTarget target) => target.Kind == ManualSendTargetKind.Device
        ? _allDevices.FirstOrDefault(device => string.Equals(device.DeviceId, target.Id, StringComparison.OrdinalIgnoreCase))
        : null;

    SendContactTargetViewModel? SelectedContactRow() => _selectedTarget.IsContact
        ? _allContacts.FirstOrDefault(contact => string.Equals(contact.ContactUserId, _selectedTarget.Id, StringComparison.Ordinal))
        : null;

    private void ClearPickedFileError()
    {
        PickedFileErrorText.Text = string.Empty;
        PickedFileErrorPanel.IsVisible = false;
    }

    /// <summary>Drops the captured clipboard bundle (it is disposed here, the view owns it) and its status line.</summary>
    private void ClearClipboardSnapshot()
    {
        _clipboardBundle?.Dispose();
        _clipboardBundle = null;
        _clipboardRichWasDiscarded = false;
        _clipboardSnapshotFailedKey = null;
        ClipboardSnapshotStatusText.Text = string.Empty;
        ClipboardSnapshotStatusText.IsVisible = false;
        SetClipboardSnapshotTone(ready: false, error: false);
        ClearClipboardButton.IsVisible = false;
        if (_composer.CanEdit && _composer.Draft.Clipboard is not null) _composer.ClearContent();
    }

    /// <summary>Forgets every contact's clipboard security verdict and hides the notice.</summary>
    private void ResetContactClipboardSecurity()
    {
        _contactClipboardSecurityContactId = null;
        _contactSecurityRender = null;
        _contactSecurityReadyIds.Clear();
        _contactSecurityPendingIds.Clear();
        _sendQueuedForSecurityCheck = false;
        ContactClipboardSecurityText.Text = string.Empty;
        ContactClipboardSecurityNotice.IsVisible = false;
        ContactSecurityReviewButton.IsVisible = false;
        ContactSecurityRecheckButton.IsVisible = false;
    }

    /// <summary>The notice while a contact's security verdict is being fetched.</summary>
    private void SetContactSecurityChecking()
    {
        _contactSecurityRender = () => Loc.T("Send_SecurityChecking");
        ContactClipboardSecurityText.Text = _contactSecurityRender();
        ContactSecurityReviewButton.IsVisible = false;
        ContactSecurityRecheckButton.IsVisible = false;
    }

    private void HideFanOutResult()
    {
        _fanOutResult = null;
        _fanOutResultHadComment = false;
        _sentHeadlineCount = null;
        FanOutResultRows.Children.Clear();
        FanOutResultPanel.IsVisible = false;
    }

    /// <summary>A new draft starts a new fan-out: no retry of the last one, fresh transfer ids.</summary>
    private void ForgetFanOutRetry()
    {
        _fanOutRetryPending = false;
        _fanOutRetryAllFailed = false;
        _fanOutTransferIds = null;
    }

    private void PaintModeButtons()
    {
        var file = _contentMode == SendContentMode.File;
        FileModeButton.Classes.Set("selected", file);
        ClipboardModeButton.Classes.Set("selected", !file);
        AutomationProperties.SetItemStatus(FileModeButton, file ? "selected" : "not-selected");
        AutomationProperties.SetItemStatus(ClipboardModeButton, file ? "not-selected" : "selected");
    }

    /// <summary>The key-recovery action shows while a recovery code rides the status, and waits while one runs.</summary>
    private void ApplyKeyCapabilityAvailability()
    {
        ManualSendKeyRecoveryButton.IsVisible = HasKeyRecoveryAction;
        ManualSendKeyRecoveryButton.IsEnabled = !_keyRecoveryInFlight && !_sendInFlight;
    }

    /// <summary>Text the code sets (not bound through loc:Tr) is written again in the new language.</summary>
    private void RelocalizeCodeDrivenText()
    {
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(RelocalizeCodeDrivenText);
            return;
        }
        foreach (var contact in _allContacts) contact.RelocalizeText();
        RenderFileCollection();
        RenderShareLinkResultStatus();
        if (_contactSecurityRender is not null) ContactClipboardSecurityText.Text = _contactSecurityRender();
        if (_clipboardBundle is not null)
            ClipboardSnapshotStatusText.Text = ClipboardSnapshotReadyText(_clipboardBundle, _clipboardRichWasDiscarded);
        UpdateUi();
    }

    /// <summary>Puts every panel, list note and button in step with the composer's state.</summary>
    private void UpdateUi()
    {
        var fileMode = _contentMode == SendContentMode.File;
        var editable = !_sendInFlight && _composer.CanEdit;
        PaintModeButtons();
        FileModeButton.IsEnabled = ClipboardModeButton.IsEnabled = editable;

        // Step 1: the content.
        DropZone.IsVisible = fileMode;
        BrowseButton.IsVisible = fileMode && !HasSelectedFiles;
        AddFilesButton.IsVisible = fileMode && HasSelectedFiles;
        BrowseButton.IsEnabled = AddFilesButton.IsEnabled = ReplaceFileButton.IsEnabled = editable && !_checkingFiles;
        SelectedFilesCollection.IsVisible = fileMode && HasSelectedFiles;
        BatchLinkNotice.IsVisible = fileMode && _linkSelected && SelectedFiles.Count > 1;
        ClipboardContractPanel.IsVisible = !fileMode;
        TakeClipboardButton.IsEnabled = editable;
        ClearClipboardButton.IsVisible = !fileMode && _clipboardBundle is not null;
        ClearClipboardButton.IsEnabled = editable;
        var commentError = UpdateCommentUi();

        // Step 2: the destination.
        ContactTargetsSection.IsVisible = ContactsVisible;
        UpdateRailSections();
        var queried = _destinationQuery.Length > 0;
        NoTargetDevicesText.IsVisible = _allDevices.Count == 0;
        NoClipboardCapableDevicesText.IsVisible = !fileMode && _allDevices.Count > 0 && _modeEligibleDeviceCount == 0;
        NoRichClipboardCapableDevicesText.IsVisible = false;
        NoMatchingDevicesText.IsVisible = queried && _modeEligibleDeviceCount > 0 && _sendTargets.Count == 0;
        TargetDevicesUnknownText.IsVisible = false;
        NoContactTargetsText.IsVisible = ContactsVisible && _allContacts.Count == 0;
        NoMatchingContactsText.IsVisible = ContactsVisible && queried && _allContacts.Count > 0 && _contactTargets.Count == 0;
        ClearDestinationSearchButton.IsVisible = queried;
        DestinationSearchTextBox.IsEnabled = editable;
        UpdateContactRowAccessibility();

        var hasRecipient = !Recipients.IsEmpty || _linkSelected;
        SelectedRecipientPanel.IsVisible = hasRecipient;
        ChangeDestinationButton.IsEnabled = editable;
        SelectedRecipientText.Text = _linkSelected
            ? Loc.T("Send_ShareLinkEntry")
            : Recipients.Count > 1
                ? string.Join(", ", Recipients.Members.Select(target => target.DisplayName))
                : _selectedTarget.IsSet ? _selectedTarget.DisplayName + SelectedContactAddressSuffix() : string.Empty;
        SelectedRecipientRouteText.Text = _selectedTarget.IsContact && Recipients.Count == 1 ? SelectedContactRouteText() : string.Empty;
        SelectedRecipientRouteText.IsVisible = SelectedRecipientRouteText.Text.Length > 0;
        ShareLinkTick.IsVisible = _linkSelected;
        ShareLinkFileOnlyHint.IsVisible = !fileMode;
        ShareLinkEntryButton.IsEnabled = editable && fileMode && SelectedFiles.Count <= 1;
        LinkSettingsPanel.IsVisible = fileMode && _linkSelected;

        // Step 3: review and send. A notice about the last change wins over the plain review line.
        var notice = _destinationNotice ?? (_contentSwitchNoticeKey is { } key ? Loc.T(key) : null);
        SendHintText.Text = notice ?? commentError ?? string.Empty;
        SendHintText.IsVisible = SendHintText.Text.Length > 0;
        SendReviewText.Text = _sentHeadline is { } headline && !_sendInFlight
            ? Loc.TF(fileMode ? "Send_SentTo" : "Send_ClipboardSentTo", headline)
            : string.Empty;
        SendReviewText.IsVisible = SendReviewText.Text.Length > 0;
        ContactClipboardSecurityNotice.IsVisible = !fileMode && _contactSecurityRender is not null
            && Recipients.Members.Any(target => target.IsContact);
        SendButton.IsEnabled = editable && !_keyRecoveryInFlight && CanSubmit();
        ApplyKeyCapabilityAvailability();
        SyncSecurityReviewButton();
    }
}
