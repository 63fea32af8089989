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
        PaintStatusText(BatchProgressLine(batchStatus, progress.Percent), danger: false);
    }
    else
    {
        SendProgressPercent.Text = $"{progress.Percent}%";
        PaintStatusText(Loc.TF("Main_SendingFile", _fileUploadName ?? string.Empty), danger: false);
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
    PaintStatusText(Loc.TF("Main_UploadingPercent", clamped), danger: false);
}

private void ClearFileUploadProgress()
{
    _fileUploadProgress = null;
    _fileUploadName = null;
    _batchStatusText = null;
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
        => target.Kind == ManualSendTargetKind.Device;

    private DeviceViewModel? FindDevice(ManualSendTarget target)
        => _allDevices.FirstOrDefault(d => string.Equals(d.DeviceId, target.Id, StringComparison.Ordinal));

    private bool IsActiveShareLink(ShareLinkSummaryViewModel link)
        => string.Equals(link.Id, _activeShareLinkId, StringComparison.Ordinal);
}
