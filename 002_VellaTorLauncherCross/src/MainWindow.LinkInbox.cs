using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The link inbox (pads behind relay codes), its outbox and the send panel that targets a pad.
public partial class MainWindow
{
    private readonly List<Inbox.IncomingFile> _inbox = [];

    // The pad rows as shown; rebuilt by RefreshInbox.
    private readonly ObservableCollection<UpdateRawItem> _inboxItems = [];

    // Relay codes of pads opened this session.
    private readonly HashSet<string> _visitedSecretPads = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds an entry, replacing one with the same alias, and repaints.</summary>
    private void IngestInbox(Inbox.IncomingFile file)
    {
        _inbox.RemoveAll(entry => entry.Alias == file.Alias);
        _inbox.Add(file);
        RefreshInbox();
    }

    /// <summary>A row per live entry, newest first; entries this device published (with a link) are pinned.</summary>
    private List<UpdateRawItem> BuildRawUpdateItems()
    {
        var now = DateTimeOffset.UtcNow;
        return _inbox
            .Where(file => !file.IsExpired(now))
            .Reverse()
            .Select(file => new UpdateRawItem(
                file.Alias,
                file.RelayCode,
                Pinned: !string.IsNullOrWhiteSpace(file.ShareLink),
                IsSelected: file.Alias == _selectedInboxAlias))
            .ToList();
    }

    /// <summary>Drops expired entries, rebuilds the rows and the send controls.</summary>
    private void RefreshInbox()
    {
        var now = DateTimeOffset.UtcNow;
        _inbox.RemoveAll(file => file.IsExpired(now));
        if (_selectedInboxAlias is not null && _inbox.All(file => file.Alias != _selectedInboxAlias)) _selectedInboxAlias = null;
        _inboxItems.Clear();
        foreach (var item in BuildRawUpdateItems()) _inboxItems.Add(item);
        SyncSendControls();
    }

    private void RemoveInboxItem(UpdateRawItem item)
    {
        _inbox.RemoveAll(file => file.Alias == item.Alias);
        if (_selectedInboxAlias == item.Alias) ClearAndLockSendPanel(clearOutbox: false);
        RefreshInbox();
    }

    /// <summary>Declines a pending entry by alias, pinned or not.</summary>
    private void RejectPendingItem(string? alias)
    {
        if (string.IsNullOrWhiteSpace(alias)) return;
        if (_inbox.RemoveAll(file => file.Alias == alias) == 0) return;
        if (_selectedInboxAlias == alias) ClearAndLockSendPanel(clearOutbox: false);
        RefreshInbox();
    }

    private bool TryGetSelectedInboxFile(out Inbox.IncomingFile selected)
    {
        selected = _inbox.FirstOrDefault(file => file.Alias == _selectedInboxAlias)!;
        return selected is not null;
    }

    /// <summary>The code the panel shows, else the selected pad's.</summary>
    private string? CurrentRelayCode =>
        !string.IsNullOrWhiteSpace(RelayCodeText.Text) ? RelayCodeText.Text.Trim()
        : TryGetSelectedInboxFile(out var selected) ? selected.RelayCode
        : null;

    /// <summary>Clears the target and locks sending; with clearOutbox the target's finished outbox entries go too.</summary>
    private void ClearAndLockSendPanel(bool clearOutbox)
    {
        var code = CurrentRelayCode;
        if (clearOutbox && !string.IsNullOrWhiteSpace(code))
            _app.RemoveOutbox(item => string.Equals(item.RelayCode, code, StringComparison.OrdinalIgnoreCase) && item.Status != "Uploading");
        _selectedInboxAlias = null;
        EditTargetCode.Text = "";
        RelayCodeText.Text = "";
        UploadFileButton.IsEnabled = false;
        SyncSendControls();
    }

    /// <summary>Forgets a finished outbox entry and deletes the temporary sources queued for explicit delete.</summary>
    private void RemoveOutboxItem(OutboxItem item)
    {
        if (item.Status == "Uploading") return;
        _app.RemoveOutbox(entry => entry.TransferId == item.TransferId);
        foreach (var path in _explicitDeleteSources.ToArray())
        {
            TryDeletePreparedPath(path);
            _explicitDeleteSources.Remove(path);
        }
        RefreshInbox();
    }

    /// <summary>A target is a code of a live pad; the upload button follows it.</summary>
    private bool ValidateSendTarget(bool showMessage)
    {
        var code = (EditTargetCode.Text ?? "").Trim();
        var valid = code.Length > 0 && _inbox.Any(file => string.Equals(file.RelayCode, code, StringComparison.OrdinalIgnoreCase));
        UploadFileButton.IsEnabled = valid && !_sendConfirmationInFlight;
        if (!valid && showMessage) _app.SetStatus(Loc.T("SendConfirm_NoTarget"));
        return valid;
    }

    /// <summary>False, with the reason shown, when the selected pad is gone or expired.</summary>
    private bool IsSelectedLinkAvailable()
    {
        if (!TryGetSelectedInboxFile(out var selected))
        {
            _app.SetStatus(Loc.T("SendConfirm_NoTarget"));
            return false;
        }
        if (!selected.IsExpired(DateTimeOffset.UtcNow)) return true;
        _app.SetStatus(Loc.T("Main_ShareLinkExpired"));
        RefreshInbox();
        return false;
    }

    /// <summary>Claims the one send confirmation slot; false while another holds it.</summary>
    private bool TryClaimNextSendConfirmation()
    {
        if (_sendConfirmationInFlight) return false;
        _sendConfirmationInFlight = true;
        return true;
    }

    private void SyncSendControls()
    {
        var selected = TryGetSelectedInboxFile(out _);
        SendMessageCheckBox.IsEnabled = selected;
        EditTargetCode.IsEnabled = !_sendConfirmationInFlight;
        if (!selected) UploadFileButton.IsEnabled = false;
    }

    private void ShowUploadSuccess(string message)
    {
        _app.SetStatus(message);
        ShowToast(Loc.T("Main_ToastTitle_Link"), message);
    }

    private void MarkSecretPadVisited(string relayCode)
    {
        if (!string.IsNullOrWhiteSpace(relayCode) && _visitedSecretPads.Add(relayCode.Trim()))
            AppPaths.LogDebugEvent("Secret pad opened");
    }

    /// <summary>Copies the link the code's collection manifest records.</summary>
    private ShareLinkCopyResult CopySingleCollectionLink(string relayCode)
    {
        var link = SingleTransferCollection.TryReadManifestLink(relayCode);
        if (string.IsNullOrWhiteSpace(link) || Clipboard is not { } clipboard) return ShareLinkCopyResult.Failed;
        _ = ClipboardCopy.TrySetTextAsync(clipboard, link);
        return ShareLinkCopyResult.Copied;
    }

    private string GetSendMessage() => _app.CurrentSendMessage;

    /// <summary>Puts the panel's target and message switch into the state; true when either changed.</summary>
    private bool SaveCurrentSendTargetSettings(bool save)
    {
        var alias = _selectedInboxAlias ?? "";
        var messageOn = SendMessageCheckBox.IsChecked.GetValueOrDefault();
        var changed = false;
        _app.UpdateStatePreservingInstallationProof(s =>
        {
            changed = s.SendTargetAlias != alias || s.SendMessageEnabled != messageOn;
            s.SendTargetAlias = alias;
            s.SendMessageEnabled = messageOn;
        });
        if (changed && save)
            lock (_app._stateWriteLock) _app.SaveState();
        return changed;
    }

    /// <summary>
    /// Highlights the pad of the code, confirms the files with the user, then uploads them to the
    /// code as one batch with the message as note.
    /// </summary>
    private async Task ConfirmAndSendWithHighlightAsync(string? relayCode, List<(string Path, string ContextPath)> items, string message)
    {
        if (string.IsNullOrWhiteSpace(relayCode) || items.Count == 0)
        {
            _app.SetStatus(Loc.T("SendConfirm_NoTarget"));
            return;
        }
        var target = _inbox.FirstOrDefault(file => string.Equals(file.RelayCode, relayCode, StringComparison.OrdinalIgnoreCase));
        if (target is not null && _selectedInboxAlias != target.Alias)
        {
            _selectedInboxAlias = target.Alias;
            RefreshInbox();
        }
        var names = items.Select(item => string.IsNullOrEmpty(item.ContextPath) ? Path.GetFileName(item.Path) : item.ContextPath);
        if (!await ConfirmListAsync(Loc.T("Main_SendFile"), string.Join("\n", names), Loc.T("Main_SendFile"))) return;
        var cancellation = ReplaceFileTransferCancellation();
        var batchId = Guid.NewGuid().ToString("N");
        try
        {
            foreach (var item in items)
            {
                await _controller.UploadPrivateToLinkAsync(
                    item.Path,
                    relayCode,
                    target?.ReceiverVerificationHash ?? "",
                    password: "",
                    replaceMailbox: false,
                    batchId: batchId,
                    showProgress: true,
                    progressPhase: Loc.TF("Main_SendingFile", Path.GetFileName(item.Path)),
                    cancellationToken: cancellation,
                    noteText: message);
            }
            ShowUploadSuccess(Loc.TF("Send_SentTo", target?.CollectionName is { Length: > 0 } name ? name : relayCode));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppPaths.LogEvent("Link send failed", ex);
            _app.SetStatus(Loc.T("Transfers_Status_Failed"));
        }
        finally
        {
            RefreshInbox();
        }
    }

    /// <summary>Sends to a pad: the given files, else the ones the user picks.</summary>
    private async Task ShareByAliasAsync(UpdateRawItem item, IReadOnlyList<string>? paths)
    {
        if (paths is null)
        {
            var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Loc.T("Main_BrowseFilesTitle"),
                AllowMultiple = true,
            });
            paths = picked.Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
        }
        if (paths.Count == 0 || !TryClaimNextSendConfirmation()) return;
        try
        {
            var (prepared, folderZipCleanup, stagingCleanup) = await ResolveDropItemsAsync(paths.ToArray());
            QueueSourceCleanupForExplicitFileDelete(prepared);
            CleanupPreparedDropItems([], folderZipCleanup, stagingCleanup);
            var sendItems = prepared.Select((path, index) => (Path: path, ContextPath: ResolveFileContextPath(path, paths[index]) ?? "")).ToList();
            await ConfirmAndSendWithHighlightAsync(item.RelayCode, sendItems, GetSendMessage());
        }
        finally
        {
            _sendConfirmationInFlight = false;
        }
    }
}
