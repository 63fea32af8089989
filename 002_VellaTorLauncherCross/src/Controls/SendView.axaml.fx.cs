using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core.Auth;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Helpers;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView : UserControl
{
internal IReadOnlyList<ManualSendTarget> ContactSendTargets =>
    _contactSendAvailable
        ? _allContacts
            .Where(contact => !contact.IsUnreachable)
            .Select(contact => ManualSendTarget.Contact(contact.ContactUserId, contact.DisplayName))
            .ToList()
        : [];

internal bool DiscardShellFiles(IReadOnlyList<string> menuPaths)
{
    if (_sendInFlight || _checkingFiles)
        return false;
    if (!Services.ShellActions.ShellSendFlow.HoldsOnly(
            SelectedFiles.Select(file => file.SourcePath).ToList(),
            menuPaths))
        return false;
    ClearFileClicked(this, new RoutedEventArgs());
    return true;
}

private void RaiseTargetsChanged()
{
    string signature = BuildTargetsSignature();
    if (string.Equals(_lastRaisedTargetsSignature, signature, StringComparison.Ordinal))
        return;
    _lastRaisedTargetsSignature = signature;
    TargetsChanged?.Invoke(this, EventArgs.Empty);
}

private string BuildTargetsSignature()
{
    var builder = new System.Text.StringBuilder();
    builder.Append(_contactSendAvailable ? '1' : '0')
        .Append(_contactClipboardAvailable ? '1' : '0')
        .Append('|');
    foreach (var device in _allDevices)
        builder.Append(device.DeviceId).Append('\u001F').Append(device.DeviceName).Append('\u001E');
    builder.Append('|');
    if (_contactSendAvailable)
    {
        foreach (var contact in _allContacts)
        {
            if (contact.IsUnreachable)
                continue;
            builder.Append(contact.ContactUserId).Append('\u001F')
                .Append(contact.DisplayName).Append('\u001E');
        }
    }
    return builder.ToString();
}

private void RaiseSendSettled(
    bool sent,
    string message,
    ManualSendTarget target,
    ManualSendOperationKind kind)
{
    SendSettled?.Invoke(this, new SendSettledEventArgs(sent, message ?? string.Empty, target, kind));
}

internal static string BatchProgressLine(string status, int percent)
    => status + " · " + percent + "%";

// Live progress for the file currently streaming within a file send.
public void SetFileUploadProgress(UploadByteProgress progress, string fileName, string? batchStatus = null)
{
    if (!_sendInFlight || _operationKind != ManualSendOperationKind.File)
        return;
    _fileUploadProgress = progress;
    _fileUploadName = fileName;
    _batchStatusText = batchStatus;
    RenderFileUploadProgress();
}

private void RenderFileUploadProgress()
{
    if (!_sendInFlight || _operationKind != ManualSendOperationKind.File
        || _fileUploadProgress is not { } progress)
    {
        return;
    }
    SendProgressBar.IsVisible = true;
    SendProgressBar.IsIndeterminate = false;
    SendProgressBar.Value = progress.Percent;

    string? batchStatus = _batchStatusText;
    if (batchStatus is not null)
    {
        SendProgressPercent.Text = string.Empty;
        PaintStatusText(BatchProgressLine(batchStatus, progress.Percent), error: false);
    }
    else
    {
        SendProgressPercent.Text = $"{progress.Percent}%";
        PaintStatusText(Loc.TF("Main_SendingFile", _fileUploadName ?? string.Empty), error: false);
    }
}

private bool TryRefreshBatchStatus(string status)
{
    if (!_sendInFlight || _operationKind != ManualSendOperationKind.File
        || _fileUploadProgress is null || _batchStatusText is null)
    {
        return false;
    }
    _batchStatusText = status;
    RenderFileUploadProgress();
    return true;
}

internal void SetLinkUploadProgress(int percent)
{
    if (!_sendInFlight || _operationKind != ManualSendOperationKind.Link)
        return;
    int clamped = Math.Clamp(percent, 0, 99);
    SendProgressBar.IsVisible = true;
    SendProgressBar.IsIndeterminate = false;
    SendProgressBar.Value = clamped;
    SendProgressPercent.Text = $"{clamped}%";
    PaintStatusText(Loc.TF("Main_UploadingPercent", clamped), error: false);
}

private void ClearFileUploadProgress()
{
    _fileUploadProgress = null;
    _fileUploadName = null;
    _batchStatusText = null;
}

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.9.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);

        var nameScope = this.FindNameScope();
        EncryptionRecoveryBanner = nameScope?.Find<StateBannerView>("EncryptionRecoveryBanner");
        SendModeTitleText = nameScope?.Find<TextBlock>("SendModeTitleText");
        SendSubtitleText = nameScope?.Find<TextBlock>("SendSubtitleText");
        SendWorkbench = nameScope?.Find<Grid>("SendWorkbench");
        SendContentColumn = nameScope?.Find<ScrollViewer>("SendContentColumn");
        FanOutResultPanel = nameScope?.Find<Border>("FanOutResultPanel");
        FanOutResultHeadline = nameScope?.Find<TextBlock>("FanOutResultHeadline");
        FanOutResultSubline = nameScope?.Find<TextBlock>("FanOutResultSubline");
        FanOutResultRows = nameScope?.Find<StackPanel>("FanOutResultRows");
        SendPaneStep1Badge = nameScope?.Find<Border>("SendPaneStep1Badge");
        SendPaneStep1Mark = nameScope?.Find<TextBlock>("SendPaneStep1Mark");
        FileModeButton = nameScope?.Find<Button>("FileModeButton");
        ClipboardModeButton = nameScope?.Find<Button>("ClipboardModeButton");
        DropZone = nameScope?.Find<Border>("DropZone");
        DropZoneStack = nameScope?.Find<StackPanel>("DropZoneStack");
        DropZoneIcon = nameScope?.Find<TextBlock>("DropZoneIcon");
        BrowseButton = nameScope?.Find<Button>("BrowseButton");
        PickedFileErrorPanel = nameScope?.Find<Border>("PickedFileErrorPanel");
        PickedFileErrorText = nameScope?.Find<TextBlock>("PickedFileErrorText");
        SelectedFilePanel = nameScope?.Find<Border>("SelectedFilePanel");
        SelectedFileNameText = nameScope?.Find<TextBlock>("SelectedFileNameText");
        SelectedFileSizeText = nameScope?.Find<TextBlock>("SelectedFileSizeText");
        ReplaceFileButton = nameScope?.Find<Button>("ReplaceFileButton");
        SelectedFilesCollection = nameScope?.Find<Border>("SelectedFilesCollection");
        SelectedFilesSummary = nameScope?.Find<TextBlock>("SelectedFilesSummary");
        SelectedFilesPanel = nameScope?.Find<StackPanel>("SelectedFilesPanel");
        AddFilesButton = nameScope?.Find<Button>("AddFilesButton");
        BatchLinkNotice = nameScope?.Find<TextBlock>("BatchLinkNotice");
        CommentPanel = nameScope?.Find<Border>("CommentPanel");
        CommentOptionalText = nameScope?.Find<TextBlock>("CommentOptionalText");
        CommentCountText = nameScope?.Find<TextBlock>("CommentCountText");
        CommentTextBox = nameScope?.Find<TextBox>("CommentTextBox");
        CommentErrorText = nameScope?.Find<TextBlock>("CommentErrorText");
        ClipboardContractPanel = nameScope?.Find<Border>("ClipboardContractPanel");
        TakeClipboardButton = nameScope?.Find<Button>("TakeClipboardButton");
        ClearClipboardButton = nameScope?.Find<Button>("ClearClipboardButton");
        ClipboardSnapshotStatusText = nameScope?.Find<TextBlock>("ClipboardSnapshotStatusText");
        LinkSettingsPanel = nameScope?.Find<Border>("LinkSettingsPanel");
        LinkExpiryComboBox = nameScope?.Find<ComboBox>("LinkExpiryComboBox");
        LinkEmailTextBox = nameScope?.Find<TextBox>("LinkEmailTextBox");
        LinkEmailErrorText = nameScope?.Find<TextBlock>("LinkEmailErrorText");
        LinkFootnoteText = nameScope?.Find<TextBlock>("LinkFootnoteText");
        LinkResultPanel = nameScope?.Find<Border>("LinkResultPanel");
        LinkResultStatusText = nameScope?.Find<TextBlock>("LinkResultStatusText");
        LinkUrlTextBox = nameScope?.Find<TextBox>("LinkUrlTextBox");
        LinkCopyButton = nameScope?.Find<Button>("LinkCopyButton");
        LinkRevealButton = nameScope?.Find<Button>("LinkRevealButton");
        LinkDetailsButton = nameScope?.Find<Button>("LinkDetailsButton");
        LinkRevokeButton = nameScope?.Find<Button>("LinkRevokeButton");
        LinkDetailsText = nameScope?.Find<TextBlock>("LinkDetailsText");
        SendDestinationRail = nameScope?.Find<Border>("SendDestinationRail");
        SendPaneStep2Badge = nameScope?.Find<Border>("SendPaneStep2Badge");
        SendPaneStep2Mark = nameScope?.Find<TextBlock>("SendPaneStep2Mark");
        DestinationSearchTextBox = nameScope?.Find<TextBox>("DestinationSearchTextBox");
        SelectedRecipientPanel = nameScope?.Find<Border>("SelectedRecipientPanel");
        ChangeDestinationButton = nameScope?.Find<Button>("ChangeDestinationButton");
        SelectedRecipientText = nameScope?.Find<TextBlock>("SelectedRecipientText");
        SelectedRecipientRouteText = nameScope?.Find<TextBlock>("SelectedRecipientRouteText");
        ClearDestinationSearchButton = nameScope?.Find<Button>("ClearDestinationSearchButton");
        ShareLinkEntryButton = nameScope?.Find<Button>("ShareLinkEntryButton");
        ShareLinkTick = nameScope?.Find<Border>("ShareLinkTick");
        ShareLinkTickGlyph = nameScope?.Find<TextBlock>("ShareLinkTickGlyph");
        ShareLinkFileOnlyHint = nameScope?.Find<TextBlock>("ShareLinkFileOnlyHint");
        SendDestinationScroll = nameScope?.Find<ScrollViewer>("SendDestinationScroll");
        DevicesSectionHeader = nameScope?.Find<Button>("DevicesSectionHeader");
        DevicesSectionGlyph = nameScope?.Find<TextBlock>("DevicesSectionGlyph");
        DevicesCountText = nameScope?.Find<TextBlock>("DevicesCountText");
        DevicesSectionBody = nameScope?.Find<StackPanel>("DevicesSectionBody");
        TargetDevicesList = nameScope?.Find<ItemsControl>("TargetDevicesList");
        NoTargetDevicesText = nameScope?.Find<TextBlock>("NoTargetDevicesText");
        NoMatchingDevicesText = nameScope?.Find<TextBlock>("NoMatchingDevicesText");
        NoClipboardCapableDevicesText = nameScope?.Find<TextBlock>("NoClipboardCapableDevicesText");
        NoRichClipboardCapableDevicesText = nameScope?.Find<TextBlock>("NoRichClipboardCapableDevicesText");
        TargetDevicesUnknownText = nameScope?.Find<TextBlock>("TargetDevicesUnknownText");
        ContactTargetsSection = nameScope?.Find<StackPanel>("ContactTargetsSection");
        ContactsSectionHeader = nameScope?.Find<Button>("ContactsSectionHeader");
        ContactsSectionGlyph = nameScope?.Find<TextBlock>("ContactsSectionGlyph");
        ContactsCountText = nameScope?.Find<TextBlock>("ContactsCountText");
        ContactsSectionBody = nameScope?.Find<StackPanel>("ContactsSectionBody");
        TargetContactsList = nameScope?.Find<ItemsControl>("TargetContactsList");
        NoContactTargetsText = nameScope?.Find<TextBlock>("NoContactTargetsText");
        NoMatchingContactsText = nameScope?.Find<TextBlock>("NoMatchingContactsText");
        SendPaneStep3Badge = nameScope?.Find<Border>("SendPaneStep3Badge");
        SendPaneStep3Mark = nameScope?.Find<TextBlock>("SendPaneStep3Mark");
        SendReviewText = nameScope?.Find<TextBlock>("SendReviewText");
        SendHintText = nameScope?.Find<TextBlock>("SendHintText");
        ContactClipboardSecurityNotice = nameScope?.Find<Border>("ContactClipboardSecurityNotice");
        ContactClipboardSecurityText = nameScope?.Find<TextBlock>("ContactClipboardSecurityText");
        ContactSecurityReviewButton = nameScope?.Find<Button>("ContactSecurityReviewButton");
        ContactSecurityRecheckButton = nameScope?.Find<Button>("ContactSecurityRecheckButton");
        SendProgressPanel = nameScope?.Find<Border>("SendProgressPanel");
        SendProgressText = nameScope?.Find<TextBlock>("SendProgressText");
        SendProgressPercent = nameScope?.Find<TextBlock>("SendProgressPercent");
        SendProgressBar = nameScope?.Find<ProgressBar>("SendProgressBar");
        ManualSendCancelButton = nameScope?.Find<Button>("ManualSendCancelButton");
        ManualSendSecurityReviewButton = nameScope?.Find<Button>("ManualSendSecurityReviewButton");
        ManualSendKeyRecoveryButton = nameScope?.Find<Button>("ManualSendKeyRecoveryButton");
        ManualSendRetryButton = nameScope?.Find<Button>("ManualSendRetryButton");
        SendButton = nameScope?.Find<Button>("SendButton");
    }
    private void SendView_OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
    {
        if (change.Property == Visual.IsVisibleProperty)
            SyncSecurityReviewButton();
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs args)
    {
        Loc.Instance.CultureChanged -= RelocalizeCodeDrivenText;
        Loc.Instance.CultureChanged += RelocalizeCodeDrivenText;
        RenderFileUploadProgress();
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs args)
    {
        Loc.Instance.CultureChanged -= RelocalizeCodeDrivenText;
    }

    private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == IsVisibleProperty && IsVisible)
            RenderFileUploadProgress();
    }

    private bool IsDeviceTarget(ManualSendTarget target)
        => target.Kind == ManualSendTargetKind.Device && !IsDeviceClipboardEligible(target.Id);

    private DeviceViewModel? FindDevice(ManualSendTarget target)
        => _allDevices.FirstOrDefault(d => string.Equals(d.DeviceId, target.Id, StringComparison.Ordinal));

    private bool IsActiveShareLink(ShareLinkSummaryViewModel link)
        => string.Equals(link.Id, _activeShareLinkId, StringComparison.Ordinal);
}
