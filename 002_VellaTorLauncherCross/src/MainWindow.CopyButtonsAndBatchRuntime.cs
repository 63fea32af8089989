/*
 * Handles the copy buttons for logs and remote-access commands, and opening the share-link dialog;
 * it also assembles the per-operation batch-send runtime. The copy handlers follow one pattern:
 * reset the button label, start an attempt on that button's gate, fetch a validated remote-access
 * snapshot, then run the copy through the gate and show "Copied" only when the gate reports
 * success. Log copying captures the account generation first and shows a result only if that
 * generation is still current when the copy finishes. The batch runtime takes ownership of the
 * operation lease and disposes it itself if construction throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Copies the log text to the clipboard (or the injected override). The result is only shown
    /// while the account generation captured at the start is still the current one.
    /// </summary>
    private async Task CopyLogsAsync()
    {
        // Captured before any await so that an account switch during the copy stops a stale result
        // from being shown.
        var generation = _accountGeneration.Capture();
        CopyLogsButton.IsEnabled = false;
        try
        {
            try
            {
                var entries = GetLogTextEntries().ToList();
                if (entries.Count == 0)
                {
                    // The second flag marks the empty case, so it shows differently from a failed
                    // copy, which passes false for both flags.
                    ShowCopyLogsResult(false, true);
                    return;
                }
                var text = BuildLogTextFrom(entries, entries.Count);
                bool copied;
                if (CopyLogsClipboardOverride is { } copyOverride)
                {
                    copied = await copyOverride(text);
                }
                else
                {
                    var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                    // A missing clipboard only records a notice here; the copy is still attempted
                    // and the helper's return value decides what the user sees.
                    if (clipboard is null)
                        Telemetry.CaptureNotice(
                            "Copy logs could not access a system clipboard.",
                            "clipboard",
                            new[] { "logs-copy-clipboard-unavailable" });
                    copied = await ClipboardCopy.TrySetTextAsync(clipboard, text);
                }
                if (IsCurrentGeneration())
                    ShowCopyLogsResult(copied, false);
            }
            catch (Exception ex)
            {
                Telemetry.CaptureNotice("Copy logs failed: " + ex.GetType().Name, "clipboard", new[] { "logs-copy-failed" });
                if (IsCurrentGeneration())
                    ShowCopyLogsResult(false, false);
            }
        }
        finally
        {
            // The button is re-enabled after success, failure or an early return, unless the
            // window is closing.
            if (!_isClosing)
                CopyLogsButton.IsEnabled = true;
        }

        bool IsCurrentGeneration() => _accountGeneration.IsCurrent(generation);
    }

    private async void RemoteAccessCopyCommandButton_Click(object? sender, RoutedEventArgs e)
    {
        // Resets a "Copied" label left over from an earlier click before the new attempt starts.
        RemoteAccessCopyCommandButton.Content = Loc.T("Main_Copy");
        var attempt = _copyCommandGate.Begin();
        var snapshot = await GetValidatedRemoteAccessCommandSurfaceAsync();
        // Without a validated snapshot the handler stops here, so neither the text box nor the
        // label changes.
        if (snapshot is null)
            return;
        RemoteAccessCommandTextBox.Text = snapshot.SshCommand;
        if (await _copyCommandGate.CompleteAsync(attempt, () => TryCopyRemoteAccessCommandAsync(snapshot.SshCommand)))
        {
            // Only this handler sets the copied flag; the desktop handlers change just their
            // button labels.
            _remoteAccessCommandCopied = true;
            RemoteAccessCopyCommandButton.Content = Loc.T("Main_Copied");
        }
    }

    private async void RemoteDesktopCopyCommandButton_Click(object? sender, RoutedEventArgs e)
    {
        RemoteDesktopCopyCommandButton.Content = Loc.T("Main_Copy");
        var attempt = _desktopCopyCommandGate.Begin();
        var snapshot = await GetValidatedRemoteAccessCommandSurfaceAsync();
        if (snapshot is null)
            return;
        RefreshRemoteDesktopBridgeFrom(snapshot);
        // The text is read from the box after the refresh, so the copy uses what the refresh
        // placed there; a null box value becomes an empty string.
        if (await _desktopCopyCommandGate.CompleteAsync(attempt,
                () => TryCopyRemoteAccessCommandAsync(RemoteDesktopCommandTextBox.Text ?? string.Empty)))
            RemoteDesktopCopyCommandButton.Content = Loc.T("Main_Copied");
    }

    private async void RemoteDesktopCopyViewerAddressButton_Click(object? sender, RoutedEventArgs e)
    {
        RemoteDesktopCopyViewerAddressButton.Content = Loc.T("Main_CopyAddress");
        var attempt = _desktopCopyAddressGate.Begin();
        var snapshot = await GetValidatedRemoteAccessCommandSurfaceAsync();
        if (snapshot is null)
            return;
        RefreshRemoteDesktopBridgeFrom(snapshot);
        // Same flow as the desktop command copy, but it copies the viewer address box through its
        // own gate.
        if (await _desktopCopyAddressGate.CompleteAsync(attempt,
                () => TryCopyRemoteAccessCommandAsync(RemoteDesktopViewerAddressTextBox.Text ?? string.Empty)))
            RemoteDesktopCopyViewerAddressButton.Content = Loc.T("Main_Copied");
    }

    /// <summary>
    /// Builds the batch-send runtime for one operation: a verified transfer service, an
    /// authenticated executor, and the own-account or contact-account batch client. The operation
    /// lease is handed to the runtime's lifetime, or released when construction fails.
    /// </summary>
    private async Task<BatchSendRuntime> CreateBatchSendRuntimeAsync(
        BatchSendOperationSnapshot operation,
        CancellationToken ct,
        Action<CancellationToken> leaseCheck,
        CancellationToken initToken = default)
    {
        // Initialization uses initToken only when it can be cancelled; with the default token, for
        // example, CanBeCanceled is false and ct is used instead.
        var initCt = initToken.CanBeCanceled ? initToken : ct;
        // Checked before the lease is taken, so a stale operation fails before anything needs
        // disposing.
        leaseCheck(initCt);
        var service = GetManualTransferE2eClient().CreateVerifiedOperation(out var lease);
        try
        {
            // Only the exact route kind "contact-account" gets a contact client; any other value
            // leaves contact null and selects the own-account client below.
            var contact = operation.RouteKind == "contact-account" ? service.CreateContactBatchClient() : null;
            var (bearerProvider, refreshBearerProvider, _) =
                CreateManualTransferBearerProviders(service.BaseUrl, ct, false, initCt);
            // A null executor becomes a sign-in-required exception, which the catch below turns
            // into a lease release before rethrowing.
            var executor = await AuthenticatedRequestExecutor.CreateAsync(bearerProvider, CreateExecutorClient, refreshBearerProvider)
                ?? throw new ManualTransferE2eException("manual_e2e_sign_in_required");
            // On success the lease moves into BatchRuntimeLifetime together with the executor, so
            // the runtime's lifetime owns its release from then on.
            var control = BatchSendControl.Create(executor, CheckLease, null);
            return new BatchSendRuntime(
                contact is null
                    ? (IBatchTransferClient)new OwnBatchTransferClient(service.BaseUrl, control, CheckLease)
                    : new ContactBatchTransferClient(contact, control, CheckLease),
                new BatchPayloadProvider(service, control, contact),
                CheckLease,
                new BatchRuntimeLifetime(executor, lease));

            // The executor calls this with an access token whenever it needs an HTTP client, so
            // each client is built with the same contact, service, lease check and token.
            HttpClient CreateExecutorClient(string accessToken)
                => CreateBatchSendClient(accessToken, contact, service, CheckLease, ct);
        }
        catch
        {
            lease.Dispose();
            throw;
        }

        // Each check first runs the caller's lease check with the given token, then confirms the
        // operation is still current using the outer ct rather than that token.
        void CheckLease(CancellationToken token)
        {
            leaseCheck(token);
            EnsureBatchSendOperationCurrent(operation, ct);
        }
    }

    private async void ShareLinkButton_Click(object? sender, RoutedEventArgs e)
    {
        // While an upload is running, the button opens the upload pill instead of starting a new
        // share.
        if (_uploadInProgress)
        {
            UploadPillOpenClicked(sender, e);
            return;
        }
        if (_manualSendView.SelectedFiles.Count > 1)
        {
            ShowToast(Loc.T("Send_Title"), Loc.T("Send_BatchLinkUnavailable"));
            return;
        }

        (string path, string name)? picked;
        var selectedPath = _manualSendView.SelectedFilePath;
        // Source order is the selected file if it still exists on disk, then a queued QA pick,
        // then the system file picker.
        if (!string.IsNullOrWhiteSpace(selectedPath) && File.Exists(selectedPath))
        {
            picked = (selectedPath, Path.GetFileName(selectedPath));
        }
        else if (QaPickerBridge.TryDequeue(QaPickerBridge.PickKind.File, out var qaPath))
        {
            picked = (qaPath, Path.GetFileName(qaPath));
        }
        else
        {
            try
            {
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = Loc.T("Main_Picker_ChooseFileToShare"),
                    AllowMultiple = false
                });
                var file = files.FirstOrDefault();
                var localPath = file is not null ? file.TryGetLocalPath() : null;
                DiagLog.Step("SHARE",
                    $"file picker: count={files.Count} name={file?.Name ?? "(none)"} "
                    + $"path={(string.IsNullOrEmpty(localPath) ? "(empty)" : localPath)}");
                // A cancelled picker returns nothing and ends the handler quietly.
                if (file is null)
                    return;
                NoteRelayForTransferLimits();
                var verdict = PickedFilePolicy.Evaluate(localPath, file.Name);
                // A rejected item is logged, reported with the verdict's fingerprint, and shown to
                // the user through the verdict's localized message and arguments.
                if (!verdict.Accepted)
                {
                    DiagLog.Warn("SHARE", $"picked file rejected reason={verdict.Rejection} name={verdict.DisplayName}");
                    Telemetry.CaptureNotice(
                        $"Share-link creation refused a picked item ({verdict.Rejection}).",
                        TransfersRoute,
                        new[] { verdict.Fingerprint });
                    ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.TF(verdict.MessageKey, verdict.FormatArgs));
                    return;
                }
                picked = (localPath!, file.Name);
            }
            catch (Exception ex)
            {
                DiagLog.Fail("SHARELINK", "pick", "exception", ex);
                ShowToast(Loc.T("Main_ToastTitle_Link"),
                    Loc.TF("Main_CouldntOpenFile", TransferFileAccess.DescribeFailure(ex)));
                return;
            }
        }

        // Whitespace and trailing slashes are stripped before the emptiness check; for example "
        // / " trims to "/" and then to "", which counts as no server address.
        if (string.IsNullOrWhiteSpace((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/')))
        {
            ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.T("Main_NoServerAddress"));
            AppendUserLog("Couldn't create link: no Server URL set.");
            return;
        }
        // Checked again because an upload can start while the picker is awaited.
        if (_uploadInProgress)
        {
            UploadPillOpenClicked(sender, e);
            return;
        }

        HideUploadPill();
        _shareUploadRequest = null;
        ShareLinkFileNameText.Text = picked.Value.name;
        ShareLinkRecipientEmailTextBox.Text = string.Empty;
        // If the default expiry is not among the options, IndexOf returns -1 and the combo box
        // shows no selection.
        ShareLinkExpiryComboBox.SelectedIndex = Array.IndexOf(ShareLinkExpiryHourOptions, ShareLinkDefaultExpiryHours);
        ShareLinkResultPanel.IsVisible = false;
        ShareLinkStatusText.Text = string.Empty;
        ShareLinkStatusText.IsVisible = false;
        ShareLinkEventsPanel.IsVisible = false;
        ShareLinkEventsList.ItemsSource = null;
        _shareLinkId = null;
        ShareLinkCreateButton.IsEnabled = true;
        // The chosen path is kept in the create button's Tag for the later create step, and the
        // dialog is reset to its initial state before it is shown.
        ShareLinkCreateButton.Tag = picked.Value.path;
        SetShareLinkStage(false);
        ShareLinkOverlay.IsVisible = true;
    }
}
