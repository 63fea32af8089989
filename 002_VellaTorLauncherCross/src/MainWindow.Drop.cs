/*
 * Handles the ways files and links leave the main window: confirmation dialogs, share-link
 * revocation, a single-link collection upload, window drag-and-drop, the file-browse dialog, pad
 * and inbox row buttons, and the end-to-end key backup export. Revocation deletes the local
 * manifest, cancels queued or P2P outbox transfers for that code, records the revoked relay
 * hostname in saved state and pushes the new identity to the relay client. The collection upload
 * stores each file, uploads one announcement ciphertext, then adds the result to the inbox and
 * copies the link. Several fields tie these flows together: cancellation sources, the active
 * collection store, the selected inbox alias, and the flags that block a second revoke dialog or a
 * second send confirmation.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Drag-and-drop, share delivery (full vs. update-only), file dialogs, link open.
public partial class MainWindow
{
    /// <summary>
    /// Modal that offers to send to only the first `affordable` of `total` recipients, for example
    /// 3 of 5. The primary button closes with true and Cancel with false. Closing the window any
    /// other way makes ShowDialog&lt;bool&gt; return default(bool), which is false.
    /// </summary>
    private async Task<bool> ConfirmFanOutDailyShortAsync(int affordable, int total)
    {
        var dialog = new Window
        {
            Title = Loc.T("Send_FanOutDailyShortTitle"),
            Width = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
        };
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 16 };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.TF("Send_FanOutDailyShortBody", affordable, total),
            TextWrapping = TextWrapping.Wrap,
        });
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        var sendToFirst = new Button { Content = Loc.TF("Send_FanOutSendToFirst", affordable) };
        sendToFirst.Classes.Add("primary");
        var cancel = new Button { Content = Loc.T("Send_Cancel") };
        sendToFirst.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        actions.Children.Add(sendToFirst);
        actions.Children.Add(cancel);
        panel.Children.Add(actions);
        dialog.Content = panel;
        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Returns false without showing anything if a revoke dialog is already open or the window is
    /// closing, so repeated clicks cannot stack dialogs. The finally block clears the flag even
    /// when the dialog throws.
    /// </summary>
    private async Task<bool> ConfirmShareLinkRevokeAsync(string? fileName)
    {
        if (this._shareLinkRevokeConfirmationOpen || this._isClosing) return false;
        this._shareLinkRevokeConfirmationOpen = true;
        try
        {
            var dialog = new Window
            {
                Title = Loc.T("Main_ShareLinkRevokeTitle"),
                Width = 460,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            // Background and text colours are bound as dynamic resources, so the dialog follows
            // theme resource changes while it is open.
            dialog.Bind(BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Ink2Brush"));
            var panel = new StackPanel { Margin = new Thickness(22), Spacing = 16 };
            var title = new TextBlock { Text = Loc.T("Main_ShareLinkRevokeTitle"), FontSize = 18, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
            var body = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(fileName)
                    ? Loc.T("Main_ShareLinkRevokeBody")
                    : $"{fileName}\n{Loc.T("Main_ShareLinkRevokeBody")}",
                TextWrapping = TextWrapping.Wrap,
            };
            title.Bind(TextBlock.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Fg0Brush"));
            body.Bind(TextBlock.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Fg0Brush"));
            panel.Children.Add(title);
            panel.Children.Add(body);
            var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10 };
            var cancel = new Button { Content = Loc.T("Main_Cancel") };
            var revoke = new Button { Content = Loc.T("Main_Revoke"), Classes = { "danger" } };
            AutomationProperties.SetAutomationId(cancel, "ShareLinkRevokeCancelButton");
            AutomationProperties.SetAutomationId(revoke, "ShareLinkRevokeConfirmButton");
            cancel.Click += (_, _) => dialog.Close(false);
            EscapeDismiss.Bind(dialog, cancel);
            revoke.Click += (_, _) => dialog.Close(true);
            // Keyboard focus starts on Cancel rather than on the destructive Revoke button.
            dialog.Opened += (_, _) => cancel.Focus();
            actions.Children.Add(cancel);
            actions.Children.Add(revoke);
            panel.Children.Add(actions);
            dialog.Content = panel;
            return await dialog.ShowDialog<bool>(this);
        }
        finally
        {
            this._shareLinkRevokeConfirmationOpen = false;
        }
    }

    /// <summary>
    /// Describes one single-link collection upload. LogicalFiles and FileSourcePaths are paired by
    /// index: entry i of FileSourcePaths is stored under the name LogicalFiles[i]. The upload loop
    /// runs over LogicalFiles.Count, so FileSourcePaths needs at least that many entries.
    /// </summary>
    private sealed class PendingSingleLinkUpload
    {
        public required string Code { get; init; }
        public required string Link { get; init; }
        public required string CollectionName { get; init; }
        public required string ReceiverVerificationHash { get; init; }
        public required string Password { get; init; }
        public IReadOnlyList<string> LogicalFiles { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> FileSourcePaths { get; init; } = Array.Empty<string>();
        public int UploadStarted;
    }

    /// <summary>
    /// The button Tag carries the relay code. If the selected inbox file uses that code
    /// (case-insensitive), the send panel is cleared and locked before revoking, so it no longer
    /// targets the link. Cancellation is ignored and other failures are logged, not rethrown,
    /// because an exception escaping an async void handler is raised on the UI synchronization
    /// context.
    /// </summary>
    private async void ShareLinkRevokeClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string code } || string.IsNullOrWhiteSpace(code)) return;
        if (this.TryGetSelectedInboxFile(out var selected)
            && string.Equals(selected.RelayCode, code, StringComparison.OrdinalIgnoreCase))
        {
            this.ClearAndLockSendPanel(clearOutbox: true);
        }
        try
        {
            await this.RevokeShareLinkAsync(code);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppPaths.LogEvent("Share link revoke failed", ex);
        }
    }

    /// <summary>
    /// Cancels whatever token this field handed out before, then replaces the source. Callers
    /// holding the old token see it cancelled, and only the newest token stays live.
    /// </summary>
    private CancellationToken ReplaceTransferCancellation()
    {
        this._transferCancellation?.Cancel();
        this._transferCancellation = new CancellationTokenSource();
        return this._transferCancellation.Token;
    }

    private void CancelCurrentTransfer()
    {
        // Nulling the field makes a second call a no-op and lets the next
        // ReplaceTransferCancellation start fresh.
        this._transferCancellation?.Cancel();
        this._transferCancellation = null;
    }


    /// <summary>
    /// Stores each file into a new collection, uploads the collection's announcement ciphertext to
    /// the link's mailbox, completes the collection under the returned relay code, then adds it to
    /// the inbox and reports how the link reached the clipboard. A cancellation request ends the
    /// flow quietly, and the finally block always releases the store and ends maintenance progress.
    /// </summary>
    private async Task SingleLinkUploadAsync(
        System.Threading.CancellationTokenSource cancellation,
        PendingSingleLinkUpload pending)
    {
        var logicalFiles = pending.LogicalFiles;
        var fileSourcePaths = pending.FileSourcePaths;
        // A fresh batch id is shared by the upload call and the cancel callback, so cancelling
        // aborts only this upload's outgoing batch.
        var batchId = Guid.NewGuid().ToString("N");
        // Starts as default so the finally block can dispose it even if CreateAsync throws before
        // Register runs.
        System.Threading.CancellationTokenRegistration registration = default;
        global::VellaTor.Launcher.Cross.Services.SingleTransferCollection? store = null;
        try
        {
            store = await global::VellaTor.Launcher.Cross.Services.SingleTransferCollection.CreateAsync(pending.Code, pending.Link, pending.CollectionName);
            // Publishes the active store. Every later reset compares against this instance first,
            // so a newer upload's store is never cleared by this one.
            this._singleTransferCollection = store;
            this.BeginMaintenanceProgress();
            // On cancellation the callback stops the relay batch and disposes the store, so both
            // the network side and the local store are released.
            registration = cancellation.Token.Register(() =>
            {
                this._controller.CancelOutgoingBatch(batchId);
                store.Dispose();
            });
            // Each file reports text progress and then numeric progress. With 3 files the counts
            // run 1/3, 2/3, 3/3.
            for (var index = 0; index < logicalFiles.Count; index++)
            {
                this.ChangeMaintenanceProgress(Loc.TF("Main_SingleCollectionStoringFile", index + 1, logicalFiles.Count));
                await store.StoreFileAsync(fileSourcePaths[index], logicalFiles[index]);
                // Checked after each stored file. Returning here skips the upload, and the finally
                // block still cleans up.
                if (cancellation.IsCancellationRequested) return;
                this.ChangeMaintenanceProgress(new TransferProgress(index + 1, logicalFiles.Count, 0, 0));
            }
            this.ChangeMaintenanceProgress(Loc.T("Main_SingleCollectionUploading"));
            // Only the announcement's CiphertextPath is uploaded. The files themselves reach the
            // relay through it.
            var announcement = await store.BuildAnnouncementAsync(1, 0);
            var actual = await this._controller.UploadPrivateToLinkAsync(
                announcement.CiphertextPath,
                pending.Code,
                pending.ReceiverVerificationHash,
                pending.Password,
                replaceMailbox: true,
                batchId: batchId,
                showProgress: true,
                progressPhase: Loc.T("Main_ProgressPhaseReceiverTransfer"),
                cancellationToken: cancellation.Token);
            if (cancellation.IsCancellationRequested) return;
            // From here on the relay code returned by the upload (actual.RelayCode) is used
            // everywhere, not pending.Code.
            await store.CompleteAsync(actual.RelayCode);
            if (this._singleTransferCollection == store) this._singleTransferCollection = null;
            this.EndPhaseProgress();
            var files = await global::VellaTor.Launcher.Cross.Services.SingleTransferCollection.ListFilesAsync(actual.RelayCode);
            var manifestPath = store.ResultManifestPath;
            // The copy result decides two things. The inbox entry keeps pending.Link only when it
            // was Copied, otherwise it stores an empty link. The success text also picks one of
            // three messages.
            var copyResult = this.CopySingleCollectionLink(actual.RelayCode);
            this.EditTargetCode.Text = actual.RelayCode;
            this.RelayCodeText.Text = actual.RelayCode;
            this.ValidateSendTarget(showMessage: false);
            // The collection appears in the inbox as a "folder" item backed by its result
            // manifest. sizeBytes is the manifest's size on disk, and the file count comes from
            // listing the completed collection.
            this.IngestInbox(new Inbox.IncomingFile(
                actual.RelayCode,
                actual.RelayCode,
                Path.GetFileName(manifestPath),
                manifestPath,
                actual.ExpiresAtUnixSeconds,
                actual.ReceiverVerificationHash,
                shareLink: copyResult == ShareLinkCopyResult.Copied ? pending.Link : "",
                itemKind: "folder",
                sizeBytes: new FileInfo(manifestPath).Length,
                collectionName: pending.CollectionName,
                collectionFileCount: files.Count,
                releaseNotes: Loc.T("Main_SingleCollectionMessageLabel")));
            this.ShowUploadSuccess(copyResult == ShareLinkCopyResult.Copied
                ? Loc.T("Main_SingleCollectionClipboardCopied")
                : copyResult == ShareLinkCopyResult.CaptureBlocked
                    ? Loc.T("Main_ClipboardBlockedByCaptureWarning")
                    : Loc.T("Main_SingleCollectionClipboardManual"));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppPaths.LogEvent("Single collection upload failed", ex);
        }
        finally
        {
            // The registration is disposed first so the cancel callback can no longer fire while
            // the store is disposed and the field is reset.
            registration.Dispose();
            store?.Dispose();
            if (this._singleTransferCollection == store) this._singleTransferCollection = null;
            this.EndMaintenanceProgress();
        }
    }

    /// <summary>
    /// A separate token source from _transferCancellation, using the same cancel-then-replace
    /// pattern.
    /// </summary>
    private CancellationToken ReplaceFileTransferCancellation()
    {
        this._fileTransferCancellation?.Cancel();
        this._fileTransferCancellation = new CancellationTokenSource();
        return this._fileTransferCancellation.Token;
    }

    /// <summary>
    /// Re-checks _isClosing after the dialog, because the window may close while the dialog is
    /// shown. The code to revoke is read from CurrentRelayCode only after the user confirms.
    /// </summary>
    private async Task ShareLinkRevokeAsync(string? fileName)
    {
        if (this._shareLinkRevokeConfirmationOpen || this._isClosing) return;
        if (!await this.ConfirmShareLinkRevokeAsync(fileName)) return;
        if (this._isClosing) return;
        var code = this.CurrentRelayCode;
        if (string.IsNullOrWhiteSpace(code)) return;
        await this.RevokeShareLinkAsync(code);
    }

    /// <summary>
    /// Deletes the local share manifest, cancels matching outbox transfers, asks the controller to
    /// revoke the link, then records the revoked relay hostname in state and saves it. Each
    /// ThrowIfCancellationRequested raises OperationCanceledException, which ShareLinkRevokeClick
    /// ignores.
    /// </summary>
    private async Task RevokeShareLinkAsync(string code)
    {
        var trimmedCode = code.Trim();
        if (string.IsNullOrWhiteSpace(trimmedCode)) return;
        // Uses the folder-share lifecycle token rather than either transfer token.
        var cancellation = this._folderShareLifecycleCancellation;
        cancellation.Token.ThrowIfCancellationRequested();
        _ = await this._controller.RunSynchronously(() => this._app.DeleteLocalShareManifest(trimmedCode));
        cancellation.Token.ThrowIfCancellationRequested();
        var outbox = await this._app.ListOutboxItemsAsync(this._state);
        // An item is stale when its relay code matches case-insensitively and it is either a P2P
        // carrier or still "Queued".
        var staleItems = outbox.Where(item =>
                string.Equals(item.RelayCode, trimmedCode, StringComparison.OrdinalIgnoreCase)
                && (item.IsP2pCarrier || string.Equals(item.Status, "Queued", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var cancelled = false;
        foreach (var item in staleItems)
        {
            // Items without a TransferId cannot be cancelled through the controller and are
            // skipped.
            if (string.IsNullOrWhiteSpace(item.TransferId))
            {
                continue;
            }

            // `|=` always evaluates the awaited call, so every stale item is cancelled.
            // `cancelled` ends true if any call returned true, for example false, true, false
            // gives true.
            cancelled |= await this._controller.CancelOutgoingTransfer(item.TransferId!);
        }
	    var revokedReceiverUrl = await this._controller.RevokeShareLinkAsync(trimmedCode, cancellationToken: cancellation.Token);
        cancellation.Token.ThrowIfCancellationRequested();
        // When no hostname can be parsed from the returned URL, or the state relay URL is blank,
        // only a status is shown and the inbox refreshed. State is left unchanged.
        var revokedHostname = TryGetHostnameFromUrl(revokedReceiverUrl);
        if (revokedHostname is null || string.IsNullOrWhiteSpace(this._app.StateRelayUrl))
        {
            this._app.SetStatus(Loc.T("Main_RevokeCloudLinkUnavailable"));
            this.RefreshInbox();
            return;
        }

        if (cancellation.IsCancellationRequested) return;
        // Sets P2pRelayUrl to the trimmed relay URL. RevocationRevision increases only when the
        // hostname is new to the set, so revoking the same host twice moves it once, for example
        // from 4 to 5 and then it stays at 5.
        this._app.UpdateStatePreservingInstallationProof(s =>
        {
            s.P2pRelayUrl = this._app.StateRelayUrl.Trim();
            if (s.RevokedRelayHostnames.Add(revokedHostname)) s.RevocationRevision++;
        });
        if (cancellation.IsCancellationRequested) return;
        // Saves under the app's state write lock, then rereads state so _state and the relay
        // client's identity both include the new revoked hostname. The presence hint is not
        // awaited.
        lock (this._app._stateWriteLock)
            this._app.SaveState();
        this._state = this._app.ReadState();
        if (this._app.RelayWsClient is not null)
        {
            this._app.RelayWsClient.ReplaceIdentity(this._state);
            _ = this._app.RelayWsClient.SendPresenceHintAsync();
        }
        // The status text tells whether any outgoing transfer was cancelled along with the link.
        this._app.SetStatus(cancelled
            ? Loc.T("Main_RevokedShareLinkCancelledTransfer")
            : Loc.T("Main_RevokedShareLink"));
        if (!cancellation.IsCancellationRequested) this.RefreshInbox();
        if (!cancellation.IsCancellationRequested && this._folderShareSettingsOpen) this.RefreshFolderShareSettings();
    }

    private void RemoveOutboxClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: OutboxItem item }) this.RemoveOutboxItem(item);
    }

    /// <summary>
    /// Returns true for every item, including null. The argument is ignored.
    /// </summary>
    private bool ShouldShowUpdateAction(UpdateRawItem? _)
        => true;

    /// <summary>
    /// Selecting a row records its alias, clears the typed target and collapses the add-files panel
    /// to its minimum height. BrowseFilesClick refuses to run while the panel is at that height.
    /// Pinned rows are also marked as visited pads.
    /// </summary>
    private void SelectInboxItem(UpdateRawItem item)
    {
        this._selectedInboxAlias = item.Alias;
        this.EditTargetCode.Text = "";
        this.AddFilesPanel.Height = this.AddFilesPanel.MinHeight;
        this.UploadFileButton.IsEnabled = false;
        this.SyncSendControls();
        if (item.Pinned) this.MarkSecretPadVisited(item.RelayCode);
        this.RefreshInbox();
    }

    /// <summary>
    /// A Tag that is not a string is passed as null.
    /// </summary>
    private void UpdateActionCancel(object? sender, RoutedEventArgs e)
        => this.RejectPendingItem(((Button)sender!).Tag as string);

    /// <summary>Send button on a pad row → same end as dragging a file onto this row: one external default share target.</summary>
    private async void UpdateActionSendFilesClick(object? sender, RoutedEventArgs e)
    {
        // The row is found again by alias in a freshly built list. Only pinned rows share, and no
        // path list is passed.
        if (((Button)sender!).Tag is not string alias || string.IsNullOrWhiteSpace(alias)) return;
        if (this.BuildRawUpdateItems().FirstOrDefault(i => i.Alias == alias) is not { } item) return;
        if (!item.Pinned) return;
        await this.ShareByAliasAsync(item, null);
    }

    private void RemoveUpdateClick(object? sender, RoutedEventArgs e)
    {
        if (((Button)sender!).Tag is not string alias || string.IsNullOrWhiteSpace(alias)) return;
        // Only unpinned rows are removed. A pinned row's button does nothing here.
        if (this.BuildRawUpdateItems().FirstOrDefault(i => i.Alias == alias) is { Pinned: false } item)
            this.RemoveInboxItem(item);
    }

    private void OnWindowDragEnter(object? sender, DragEventArgs e)
    {
        // Payloads without files leave DragEffects unchanged, so no copy drop is offered for them.
        if (!e.Data.Contains(DataFormats.Files)) return;
        AppPaths.LogEvent($"Window drop enter: formats={string.Join(",", e.Data.GetDataFormats())}");

        e.DragEffects = DragDropEffects.Copy;
    }

    private void OnWindowDragOver(object? sender, DragEventArgs e)
    {
        if (!e.Data.Contains(DataFormats.Files)) return;

        e.DragEffects = DragDropEffects.Copy;
    }

    private async void OnDropFiles(object? sender, DragEventArgs e)
    {
        if (!e.Data.Contains(DataFormats.Files)) return;
        AppPaths.LogEvent($"Window drop received: formats={string.Join(",", e.Data.GetDataFormats())}");

        var paths = this.GetDroppedPaths(e.Data);
        AppPaths.LogEvent($"Window drop paths: {paths.Count}");
        // Holding any modifier key while dropping passes true as the second argument.
        await this.HandleDroppedPathsAsync(paths, e.KeyModifiers != KeyModifiers.None);
        e.Handled = true;
    }

    private async void BrowseFilesClick(object? sender, RoutedEventArgs e)
    {
        // A 0.1 tolerance treats a panel at, or within rounding of, its minimum height as
        // collapsed.
        if (this.AddFilesPanel.Height <= this.AddFilesPanel.MinHeight + 0.1) return;
        if (this._inboxItems.Count == 0 || string.IsNullOrWhiteSpace(this._selectedInboxAlias)) return;
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("Main_BrowseFilesTitle"),
            AllowMultiple = true,
        };

        // A cancelled dialog returns null, which becomes an empty array.
        string[] results = await dialog.ShowAsync(this) ?? Array.Empty<string>();

        if (results is not { Length: > 0 })
            return;

        var relayCode = this._inboxItems.FirstOrDefault(i => i.IsSelected)?.RelayCode;
        // Each chosen path is kept as the context path next to its resolved delivery path. If any
        // delivery file is missing, the whole selection is dropped without a message.
        var confirmedPaths = results
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => (
                ContextPath: path,
                DeliveryPath: ExternalSelectionResolver.ResolveForUpload(path)))
            .ToList();
        if (confirmedPaths.Count == 0 || confirmedPaths.Any(path => !File.Exists(path.DeliveryPath))) return;
        if (string.IsNullOrWhiteSpace(this._selectedInboxAlias)
            || this._inboxItems.All(i => string.IsNullOrWhiteSpace(i.RelayCode)))
        {
            this._app.SetStatus(Loc.T("SendConfirm_NoTarget"));
            return;
        }

        if (!this.IsSelectedLinkAvailable())
        {
            return;
        }

        // Blocks a second confirmation while one is in progress. The finally block clears
        // _sendConfirmationInFlight so the next browse can claim it.
        if (!this.TryClaimNextSendConfirmation())
        {
            AppPaths.LogDebugEvent("Ignored re-entrant BrowseFiles send confirmation");
            return;
        }

        try
        {
            this._app.SetStatus(Loc.T("Main_UploadPreparing"));
            await Task.Delay(NativeMethods.GetUploadCompletionFeedbackDelay());
            var (items, folderZipCleanup, stagingCleanup) = await this.ResolveDropItemsAsync(confirmedPaths.Select(path => path.DeliveryPath).ToArray());
            if (items.Length == 0)
            {
                // With no resolved items, everything prepared is cleaned up and nothing is sent.
                this.CleanupPreparedDropItems(items, folderZipCleanup, stagingCleanup);
                return;
            }

            this.QueueSourceCleanupForExplicitFileDelete(items);
            // Passes an empty item list so only the folder-zip and staging cleanups run. The
            // resolved items stay in place for sending.
            this.CleanupPreparedDropItems([], folderZipCleanup, stagingCleanup);
            // Resolved item i is paired with confirmedPaths[i]. An unresolved context path becomes
            // "".
            var sendItems = items.Select((item, index) => (
                Path: item,
                ContextPath: this.ResolveFileContextPath(confirmedPaths[index].DeliveryPath, confirmedPaths[index].ContextPath) ?? ""
            )).ToList();
            var targetAlias = this._selectedInboxAlias ?? "";
            var message = this.GetSendMessage();
            // True when the message checkbox is enabled but unchecked. In that case the app's
            // current message is cleared without persisting, and an empty message is sent.
            var persistMessageRequested = this.SendMessageCheckBox.IsEnabled && !this.SendMessageCheckBox.IsChecked.GetValueOrDefault();
            // save: false only reports whether target settings changed. State is then saved once,
            // and only if they did.
            var changedTargetSettings = this.SaveCurrentSendTargetSettings(save: false);
            if (persistMessageRequested)
            {
                this._app.SetCurrentSendMessage(true, "", persist: false);
                message = "";
            }
            if (changedTargetSettings)
            {
                this._app.SaveState();
            }
            await this.ConfirmAndSendWithHighlightAsync(relayCode, items: sendItems, message: message);
        }
        finally
        {
            this._sendConfirmationInFlight = false;
        }
    }


    private async void E2eKeysClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            this._app.SetStatus(Loc.T("Main_E2eBackupStarted"));
            // The export runs on the thread pool. The folder that holds the backup is opened, or
            // the path itself if it has no directory part.
            var path = await Task.Run(() => this._app.ExportE2eKeyBackup());
            NativeMethods.OpenShellTarget(Path.GetDirectoryName(path) ?? path);
            this._app.SetStatus(Loc.TF("Main_E2eBackupSaved", path));
        }
        catch (Exception ex)
        {
            // Any failure shows its message in the status line. RefreshUi below runs whether or
            // not the export succeeded.
            this._app.SetStatus(Loc.TF("Main_E2eBackupFailed", ex.Message));
        }

        this.RefreshUi();
    }
}
