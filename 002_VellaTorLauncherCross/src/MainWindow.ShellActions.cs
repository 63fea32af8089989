/*
 * Handles requests from the operating system's file-manager context menu. Each entry point checks
 * the paths, sign-in state and any busy flag, then reports every outcome through
 * ShowShellActionResult as a notification card plus a log line. Sends to a chosen recipient run
 * one at a time through _shellSendGate and RunShellSendAsync, which listens to
 * _manualSendView.SendSettled for the result. Successful recipients are stored in
 * ShellRecentsStore, and QueueShellMenuRefresh merges requests into one menu rebuild whose writes
 * are chained on _shellMenuWrite. _shellActionsSince limits how long cold-start retries and target
 * waits may keep trying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ShellActions;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// File-manager menu actions: share links, sends to devices and contacts, folder sharing and the recent-recipient list.

public partial class MainWindow
{
    /// <summary>
    /// Creates a public link for exactly one existing file and copies it to the clipboard.
    /// BeginShareUpload hands out an attempt number, and IsCurrentShareUpload(attempt) is checked
    /// after each await so a newer upload's UI is never overwritten by this one.
    /// </summary>
    private async Task ShareViaLinkFromShellAsync(IReadOnlyList<string> paths)
    {
        var failedTitle = Loc.T("Shell_Link_FailedTitle");
        if (paths.Count != 1)
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Link_OneFileOnly"), true);
            return;
        }
        var filePath = paths[0];
        if (Directory.Exists(filePath))
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Link_NotAFile"), true);
            return;
        }
        if (!File.Exists(filePath))
        {
            ShowShellActionResult(failedTitle, Loc.T("Main_FileNoLongerAvailable"), true);
            return;
        }
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowShellActionResult(failedTitle, Loc.T("Main_ServerUrlInvalid"), true);
            return;
        }
        if (ShareLinkOverlay.IsVisible)
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Link_DialogOpen"), true);
            return;
        }
        if (_uploadInProgress)
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Link_Busy"), true);
            return;
        }
        // An attempt number of 0 means the upload was not started, and it is reported the same way
        // as an upload already running.
        var attempt = BeginShareUpload(new ShareUploadRequest(serverUrl, filePath, null, ShareLinkDefaultExpiryHours, null, false), false);
        if (attempt == 0)
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Link_Busy"), true);
            return;
        }
        var fileName = Path.GetFileName(filePath);
        ShareLinkUploadOutcome result;
        try
        {
            var upload = _shareLinkCoordinator.UploadAsync(serverUrl, filePath, null, ShareLinkDefaultExpiryHours, ShareUploadProgress(attempt), null);
            // If the upload finishes within ShellLinkPreparingNoticeDelay, no "preparing" card
            // appears. If it takes longer, the card appears only while this attempt is still
            // current.
            if (await Task.WhenAny(upload, Task.Delay(ShellLinkPreparingNoticeDelay)) != upload && IsCurrentShareUpload(attempt))
                ShowNotificationCard(NotificationCategory.ShellActionWorking, Loc.T("Shell_Link_PreparingTitle"), fileName, 1);
            result = await upload;
            // A missing session soon after startup may just mean sign-in has not finished yet. The
            // upload is retried once, only inside the ShellColdStartSessionGrace window, and only
            // if the attempt is still current both before and after the wait.
            if (result.NoSession && _shellActionsSince.Elapsed < ShellColdStartSessionGrace && IsCurrentShareUpload(attempt))
            {
                DiagLog.Step("SHELL", "no account session yet on a fresh start; retrying once");
                await Task.Delay(ShellColdStartSessionRetryDelay);
                if (!IsCurrentShareUpload(attempt)) return;
                result = await _shareLinkCoordinator.UploadAsync(serverUrl, filePath, null, ShareLinkDefaultExpiryHours, ShareUploadProgress(attempt), null);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation resets the upload UI without showing a result card.
            CancelShareUploadUi(attempt);
            return;
        }
        catch (Exception exception)
        {
            var unreadable = exception is IOException or UnauthorizedAccessException;
            // IO and access errors get the "unreadable" message, and anything else gets a generic
            // one. The exception is rethrown after the UI is marked failed, so the caller still
            // sees it.
            FailShareUploadUi(attempt, unreadable ? Loc.T("Shell_Link_Unreadable") : Loc.T("Shell_Link_Unexpected"), true, null);
            throw;
        }
        // A result from a superseded attempt is dropped without touching the UI.
        if (!IsCurrentShareUpload(attempt)) return;
        // Both cases reset the UI, but only an explicit cancel shows a card. A result whose
        // lifecycle ended stays silent.
        if (result.LifecycleEnded || result.Cancelled)
        {
            CancelShareUploadUi(attempt);
            if (result.Cancelled)
                ShowShellActionResult(failedTitle, Loc.T("Main_UploadCancelled"), true);
            return;
        }
        // A missing session and an HTTP 401 are treated the same way: the upload fails and the
        // session-expired banner is shown.
        if (result.NoSession || result.Status == System.Net.HttpStatusCode.Unauthorized)
        {
            FailShareUploadUi(attempt, Loc.T("Main_SessionExpiredCreateLink"), true, null);
            SetSessionExpiredBannerVisible(true);
            ShowShellActionResult(failedTitle, Loc.T("Shell_Link_SignIn"), true);
            return;
        }
        if (result.PriorAttemptUnconfirmed)
        {
            FailShareUploadUi(attempt, Loc.T("Main_ShareLinkPriorAttemptUnconfirmed"), true, null);
            ShowShellActionResult(failedTitle, Loc.T("Main_ShareLinkPriorAttemptUnconfirmed"), true);
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Share-link upload blocked: an earlier attempt for this file was never confirmed",
                "sharelink", new[] { "sharelink-prior-attempt-unconfirmed" });
            return;
        }
        if (result.RetryStateUnavailable)
        {
            FailShareUploadUi(attempt, Loc.T("Main_ShareLinkLocalStateUnavailable"), true, null);
            ShowShellActionResult(failedTitle, Loc.T("Main_ShareLinkLocalStateUnavailable"), true);
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Share-link upload blocked: the local retry-intent store is unavailable",
                "sharelink", new[] { "sharelink-retry-intent-unavailable" });
            return;
        }
        var link = result.Link;
        if (link is null)
        {
            // With no link and none of the earlier flags set, ShareLinkUploadPresentation turns
            // status, body and no-response into the message and decides whether a retry is
            // offered.
            var failure = ShareLinkUploadPresentation.Failure(result.Status, result.Body, result.NoResponse);
            FailShareUploadUi(attempt, failure, ShareLinkUploadPresentation.AllowsRetry(result.Status, result.Body, result.NoResponse), null);
            ShowShellActionResult(failedTitle, failure, true);
            ShareLinkUploadPresentation.RecordFailure(result.Status, result.Body, result.NoResponse);
            return;
        }
        DiagLog.Ok("SHELL", "share link created id=" + link.Id);
        Funnel.Event("first_value_done", "kind=b");
        // The file size is read only for the analytics size bucket. If the file has gone or cannot
        // be read, the size stays 0 and the exception is swallowed, because the link already
        // exists.
        long sizeBytes = 0;
        try
        {
            if (File.Exists(filePath))
                sizeBytes = new FileInfo(filePath).Length;
        }
        catch
        {
        }
        VellaTor.Core.Diagnostics.ProductAnalytics.Capture("share_link_created", new Dictionary<string, object?>
        {
            ["origin_surface"] = "shell_menu",
            ["expiry_set"] = true,
            ["size_bucket"] = VellaTor.Core.Diagnostics.ProductAnalytics.SizeBucket(sizeBytes)
        });
        // The public URL carries the E2E fragment, so the clipboard copy is the only full link the
        // user receives here.
        var url = PublicShareLinkUrl.Format(serverUrl, link.Token, link.E2eFragment);
        ApplyShareLinkCreatedUi(link, serverUrl, string.Empty);
        CompleteShareUploadUi(attempt, link.Id);
        var copied = await ClipboardCopy.TrySetTextAsync(TopLevel.GetTopLevel(this)?.Clipboard, url);
        AppendUserLog($"[sharelink] created id={link.Id} expires={link.ExpiresAtUtc:u} from the file menu");
        if (copied)
            DiagLog.Ok("SHELL", $"link copied to the clipboard id={link.Id} saved-on-device={result.LocalRecoverySaved}");
        else
            DiagLog.Fail("SHELL", "copy link", "clipboard refused the link id=" + link.Id, null);
        // A refused clipboard write still counts as a created link. It is reported under the
        // "created" title and as telemetry, not as a failure.
        if (!copied)
        {
            ShowShellActionResult(Loc.T("Shell_Link_CreatedTitle"), Loc.TF("Shell_Link_CopyFailed", new object[] { fileName }), true);
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Share link from the file menu was created but could not be copied to the clipboard",
                "shell-action", new[] { "shell-sharelink-copy-failed" });
        }
        else
        {
            // The remaining lifetime is computed from now, so a link expiring in 24 hours shows
            // about "24 hours" at creation time.
            var body = Loc.TF("Shell_Link_CopiedBody", new object[]
            {
                fileName, LauncherHelpers.FormatDurationWords(link.ExpiresAtUtc - DateTimeOffset.UtcNow)
            });
            // The body warns the user when the coordinator could not save local recovery data for
            // this link.
            if (!result.LocalRecoverySaved)
                body = body + " " + Loc.T("Shell_Link_RecoveryNotSaved");
            ShowShellActionResult(Loc.T("Shell_Link_CopiedTitle"), body, false);
        }
        // A failed list refresh is only logged, so it cannot turn a created and copied link into
        // an error.
        try
        {
            await RefreshShareLinksAsync(null, true, null);
        }
        catch (Exception exception)
        {
            DiagLog.Fail("SHELL", "refresh links", "after a menu share link", exception);
        }
    }
    /// <summary>
    /// Sends every outcome both to a notification card and to the log. isError chooses between the
    /// failed and done card categories.
    /// </summary>
    private void ShowShellActionResult(string title, string body, bool isError)
    {
        ShowNotificationCard(isError ? NotificationCategory.ShellActionFailed : NotificationCategory.ShellActionDone, title, body, 1);
        AppendLog(body);
    }
    /// <summary>
    /// Created on first use and reused afterwards. It is backed by shell-recents.json in the app
    /// data folder.
    /// </summary>
    private ShellRecents ShellRecentsStore =>
        _shellRecents ??= new ShellRecents(Path.Combine(LauncherRuntimeOptions.GetAppDataFolder(), "shell-recents.json"));
    /// <summary>
    /// Rebuilds the menu whenever send targets change. Sends that settle from the normal composer
    /// are recorded as recent recipients. This is skipped while a menu send is running, for sends
    /// that failed, and for File or Link operations.
    /// </summary>
    private void InitializeShellSend()
    {
        _manualSendView.TargetsChanged += (_, _) => QueueShellMenuRefresh();
        _manualSendView.SendSettled += (_, settled) =>
        {
            if (_shellSendRunning || !settled.Sent
                || settled.Kind is ManualSendOperationKind.File or ManualSendOperationKind.Link)
                return;
            NoteShellRecent(settled.Target);
        };
    }
    /// <summary>
    /// Repeated calls before the posted callback runs produce one rebuild, and calls during closing
    /// are ignored. The flag is cleared at the start of the callback, so changes made after that
    /// queue another rebuild.
    /// </summary>
    private void QueueShellMenuRefresh()
    {
        if (_shellMenuRefreshQueued || _isClosing) return;
        _shellMenuRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _shellMenuRefreshQueued = false;
            // The roster counts as known only when the account roster is known and, with contacts
            // enabled, the contact snapshot is fresh and both contact capabilities have been
            // determined.
            var rosterKnown = _accountRosterKnown
                && (!FeatureFlags.Contacts
                    || _contactStore.Health == ContactSnapshotHealth.Fresh
                        && _contactSendCapability.HasValue && _contactClipboardCapability.HasValue);
            var model = ShellMenuModel.ComposeForRefresh(AccountSessionForUi, !string.IsNullOrEmpty(_verifiedUserId),
                _signedOutDeliberately, rosterKnown, ShellRecentsStore.Load(_verifiedUserId),
                _manualSendView.OwnDeviceTargets, _manualSendView.ContactSendTargets, _manualSendView.ContactClipboardAvailable);
            // Each install continues from the previous one on the UI context, so menu writes run
            // one after another in queue order. The continuation runs whatever the earlier write's
            // outcome, so one failed write does not block later ones.
            _shellMenuWrite = _shellMenuWrite.ContinueWith(_ => ShellMenuInstaller.RefreshAsync(model),
                TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
        }, DispatcherPriority.Background);
    }
    /// <summary>
    /// Recents are stored per verified user. The menu is refreshed even when saving fails, and it
    /// then keeps its previous order.
    /// </summary>
    private void NoteShellRecent(ManualSendTarget target)
    {
        if (!target.IsSet) return;
        if (!ShellRecentsStore.Record(_verifiedUserId, ShellTarget.Token(target)))
            DiagLog.Warn("SHELL", "recent recipient not saved; the menu keeps its previous order");
        QueueShellMenuRefresh();
    }
    /// <summary>
    /// Sends files from the menu. Without a target, the files are loaded into the send composer
    /// unless it holds a draft or does not accept files. With a target, the send runs through
    /// _shellSendGate, one at a time.
    /// </summary>
    private async Task SendFromShellAsync(ShellActionRequest request)
    {
        var failedTitle = Loc.T("Shell_Send_FailedTitle");
        if (!IsSignedIn)
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Send_SignIn"), true);
            return;
        }
        // A single folder or a single missing path rejects the whole request.
        if (request.Paths.Any(Directory.Exists))
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Send_FilesOnly"), true);
            return;
        }
        if (!request.Paths.All(File.Exists))
        {
            ShowShellActionResult(failedTitle, Loc.T("Main_FileNoLongerAvailable"), true);
            return;
        }
        if (request.Target is null)
        {
            if (_manualSendView.HoldsDraft || !_manualSendView.AcceptsFiles)
            {
                BringWindowUp(SendRoute);
                ShowShellActionResult(failedTitle, Loc.T("Shell_Send_ComposerBusy"), true);
                return;
            }
            await _manualSendView.AcquireFilesAsync(request.Paths.Select(path => (path, Path.GetFileName(path))).ToArray(), false, default);
            BringWindowUp(SendRoute);
            return;
        }
        await _shellSendGate.RunAsync(() => SendToShellTargetAsync(request, failedTitle));
    }
    /// <summary>
    /// Loads the files into the composer before sending. If the composer holds a different count
    /// than was requested, for example 2 of 3 paths, or any invalid file, the batch is marked
    /// failed instead of sending only part of it. The method returns Settled either way.
    /// </summary>
    private async Task<ManualSendEnd> SendCollectionFromShellAsync(IReadOnlyList<string> paths, ManualSendTarget target)
    {
        await _manualSendView.AcquireFilesAsync(paths.Select(path => (path, Path.GetFileName(path))).ToArray(), false, default);
        if (_manualSendView.SelectedFiles.Count != paths.Count || _manualSendView.SelectedFiles.Any(file => !file.IsValid))
        {
            _manualSendView.SetSendFailed(Loc.T("Send_BatchPreparationFailed"), false, true);
            return ManualSendEnd.Settled;
        }
        await SendManualFileAsync(target);
        return ManualSendEnd.Settled;
    }
    private async Task SendClipboardFromShellAsync(ShellActionRequest request)
    {
        var failedTitle = Loc.T("Shell_Clip_FailedTitle");
        if (!IsSignedIn)
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Send_SignIn"), true);
            return;
        }
        // Without a chosen contact, the window opens on the contacts view for the user to pick
        // one.
        if (request.Target is null)
        {
            BringWindowUp(ContactsRoute);
            return;
        }
        if (request.Paths.Count != 1)
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Clip_OneFileOnly"), true);
            return;
        }
        var filePath = request.Paths[0];
        if (Directory.Exists(filePath))
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Clip_NotAFile"), true);
            return;
        }
        if (!File.Exists(filePath))
        {
            ShowShellActionResult(failedTitle, Loc.T("Main_FileNoLongerAvailable"), true);
            return;
        }
        await _shellSendGate.RunAsync(() => SendClipboardToShellTargetAsync(request, filePath, failedTitle));
    }
    /// <summary>
    /// Opens the folder view first, then returns quietly if signed out, leaving the user on that
    /// view. A folder not yet synced is added under the add-folder busy flag. The invite overlay
    /// opens only if the folder can then be found.
    /// </summary>
    private async Task ShareFolderFromShellAsync(ShellActionRequest request)
    {
        var failedTitle = Loc.T("Shell_Folder_FailedTitle");
        if (request.Paths.Count != 1 || !Directory.Exists(request.Paths[0]))
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Folder_OneOnly"), true);
            return;
        }
        var folderPath = request.Paths[0];
        BringWindowUp(FolderUpdatesRoute);
        if (!IsSignedIn) return;
        if (FindFolderByRoot(folderPath) is null)
        {
            if (_addFolderInProgress)
            {
                ShowShellActionResult(failedTitle, Loc.T("Shell_Folder_AddBusy"), true);
                return;
            }
            // Trailing separators are trimmed first, because Path.GetFileName returns an empty
            // string for "C:\Photos\" but "Photos" for "C:\Photos".
            var name = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            _addFolderInProgress = true;
            SetAddFolderBusy(true);
            try
            {
                await AddFolderCoreAsync(new AddFolderPick(folderPath, name));
            }
            finally
            {
                // Cleared in finally so a failed add does not leave later adds refused as busy.
                _addFolderInProgress = false;
                SetAddFolderBusy(false);
            }
        }
        // Looked up again because the add may have failed or produced no entry.
        var folder = FindFolderByRoot(folderPath);
        if (folder is not null)
            OpenInviteOverlayForFolder(folder.FolderId, false);
    }
    private void SignInFromShell()
    {
        BringWindowUp(HomeRoute);
    }
    /// <summary>
    /// Matches only a folder whose root is the same path under SyncRootOverlapPolicy. Parent or
    /// child folders do not match, and entries without a local path are skipped.
    /// </summary>
    private FolderEntry? FindFolderByRoot(string localPath)
    {
        return _folders.FirstOrDefault(folder =>
            !string.IsNullOrWhiteSpace(folder.LocalPath)
            && SyncRootOverlapPolicy.Relate(folder.LocalPath, localPath, null) == SyncRootRelation.Same);
    }
    /// <summary>
    /// Shows the window if hidden, restores it if minimized, and brings it to front before
    /// navigating.
    /// </summary>
    private void BringWindowUp(string route)
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Shell.NavigateTo(route);
    }
    /// <summary>
    /// Polls until the token resolves among the current targets, calling available() on every pass
    /// for a fresh list. It returns null once the window is closing or the cold-start grace has
    /// passed, so later requests get one lookup and no wait.
    /// </summary>
    private async Task<ManualSendTarget?> WaitForShellTargetAsync(string token, Func<IEnumerable<ManualSendTarget>> available)
    {
        while (true)
        {
            if (ShellTarget.Find(token, available()) is { } target) return target;
            if (_isClosing || _shellActionsSince.Elapsed >= ShellColdStartSessionGrace) return null;
            await Task.Delay(ShellTargetWaitPoll);
        }
    }
    private async Task<ShellSendResult> RunShellSendAsync(string label, Func<Task<ManualSendEnd>> send)
    {
        // The handler is attached before the send starts so an early settle is not missed, and
        // link operations are ignored. RunContinuationsAsynchronously keeps the awaiting code off
        // the thread that raises the event.
        var settled = new TaskCompletionSource<SendSettledEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<SendSettledEventArgs> handler = (_, e) =>
        {
            if (e.Kind != ManualSendOperationKind.Link) settled.TrySetResult(e);
        };
        _manualSendView.SendSettled += handler;
        _shellSendRunning = true;
        try
        {
            var task = send();
            // If the delay wins, a "sending" card is shown and the race continues between the send
            // and the settle event. If the event wins, the send task is not awaited, and a later
            // fault is only logged.
            var first = await Task.WhenAny(task, settled.Task, Task.Delay(ShellLinkPreparingNoticeDelay));
            if (first != task && first != settled.Task)
            {
                ShowNotificationCard(NotificationCategory.ShellActionWorking, Loc.T("Shell_Send_SendingTitle"), label, 1);
                first = await Task.WhenAny(task, settled.Task);
            }
            var end = ManualSendEnd.Settled;
            if (first == task)
                end = await task;
            else
                task.ContinueWith(t => DiagLog.Fail("SHELL", "menu send", "failed after it was handed over", t.Exception),
                    CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            // Settled args are included only if the event had fired by now. A send that returned
            // without the event yields null here.
            return new ShellSendResult(settled.Task.IsCompleted ? settled.Task.Result : null, end);
        }
        finally
        {
            // Detaching and clearing the flag in finally lets the composer's own settle events
            // record recents again, even after an exception.
            _manualSendView.SendSettled -= handler;
            _shellSendRunning = false;
        }
    }
    /// <summary>
    /// Turns a menu send's verdict into a card. Only a successful hand-over records the recipient
    /// as recent. A superseded send is only logged, because a newer one owns the UI.
    /// </summary>
    private void ReportShellSend(ShellSendResult result, ManualSendTarget target, string sentTitle, string failedTitle)
    {
        var settled = result.Settled;
        switch (result.Verdict)
        {
            case ShellSendVerdict.Busy:
                DiagLog.Warn("SHELL", "menu send refused: another send is running");
                ShowShellActionResult(failedTitle, Loc.T("Shell_Send_ComposerBusy"), true);
                return;
            case ShellSendVerdict.Unconfirmed:
                DiagLog.Warn("SHELL", $"menu send superseded before it reported kind={target.Kind}");
                return;
            case ShellSendVerdict.NoResult:
                DiagLog.Warn("SHELL", "menu send ended without a result");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice($"Right-click menu send ended without a result (target kind {target.Kind})",
                    "shell-action", new[] { "shell-send-no-result" });
                ShowShellActionResult(failedTitle, Loc.T("Shell_Send_NotStarted"), true);
                return;
            case ShellSendVerdict.NotSent:
                DiagLog.Warn("SHELL", $"menu send not sent kind={target.Kind}");
                ShowShellActionResult(failedTitle, settled.Message, true);
                return;
            default:
                DiagLog.Ok("SHELL", $"menu send handed over kind={target.Kind}");
                NoteShellRecent(target);
                ShowShellActionResult(sentTitle, settled.Message, false);
                return;
        }
    }
    /// <summary>
    /// Builds a diagnostic snapshot of device presence, clipboard devices, composer presence,
    /// folder chips and presence facts with the server clock offset. Every list is copied with
    /// ToArray, so later changes to the source collections do not alter it.
    /// </summary>
    internal object CaptureStatusTruthEvidence()
    {
        return new
        {
            Devices = _devices.Select(d => new { d.DeviceId, d.IsOnline, Status = d.StatusLabel }).ToArray(),
            ClipboardDevices = _clipboardDevices.Select(d => new { d.DeviceId, d.IsOnline, Status = d.StatusText }).ToArray(),
            ManualSend = _manualSendView.CapturePresenceEvidence(),
            Folders = _folderViewModels.Select(f => new
            {
                f.FolderId,
                f.StatusText,
                f.DeviceSummary,
                f.ProgressText,
                Chips = f.DeviceChips.Select(d => new { d.DeviceId, d.IsOnline, d.IsPresenceKnown }).ToArray()
            }).ToArray(),
            PresenceFacts = _presenceFacts.Facts.Select(pair => new
            {
                DeviceId = pair.Key,
                pair.Value.HeartbeatUtc,
                pair.Value.LearnedUtc
            }).ToArray(),
            ServerClockOffsetMs = _presenceFacts.ServerClockOffset.TotalMilliseconds
        };
    }
    /// <summary>
    /// Captures the account generation now. The returned check turns false once the account
    /// changes, so pasted text from an older session can be dropped.
    /// </summary>
    internal Func<bool> CaptureTextPasteLifetime()
    {
        var generation = _accountGeneration.Capture();
        return () => _accountGeneration.IsCurrent(generation);
    }
    /// <summary>
    /// Shows the paste-failed message as a toast under the send title.
    /// </summary>
    internal void ReportTextPasteUnavailable()
    {
        ShowToast(Loc.T("Main_ToastTitle_Send"), Loc.T("Main_PasteFailed"));
    }
}
