/*
 * Handles the main window's remote-desktop clipboard and viewer actions, saving settings, banner
 * and account-state decisions, and a few folder lookups. Saving starts in CaptureSettingsRecord,
 * which turns the committed settings-view values and window fields into one LauncherSettings
 * record. SaveSettingsCore queues a background write of that record and returns at once.
 * SaveSettingsVerifiedCoreAsync instead runs a staged commit through the save protocol and then
 * clears persisted folder-removal generations that the commit observation allows. Banner methods
 * read _settingsService.Raw, banner visibility and _folders, so UpdateEmailReminderBanner sets the
 * signed-out banner before it evaluates the backup nudge, account status and sync UI.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    // ==========================================================
    // REMOTE DESKTOP
    // ==========================================================

    private async void CopyRemoteAccessCommandClicked(object? sender, RoutedEventArgs e)
    {
        // Uses the command the remote-access component is holding; when that command is blank or
        // there is no clipboard, the helper returns false and this handler leaves StatusText
        // unchanged.
        await TryCopyRemoteAccessCommandAsync(_remoteAccess.WaitingCommand);
    }

    /// <summary>
    /// Copies the installed "desktop" command and reports the result in StatusText, using separate
    /// messages for a missing clipboard, a successful copy and a failed copy.
    /// </summary>
    private async void CopyRemoteDesktopCommandClicked(object? sender, RoutedEventArgs e)
    {
        // The token comes from the first folder with a non-blank FolderId; if no folder has one,
        // including when there are no folders, DrawTokenFor receives the empty string.
        var command = BuildInstalledCommand("desktop", Support.DrawTokenFor(_folders.FirstOrDefault(folder => !string.IsNullOrWhiteSpace(folder.FolderId))?.FolderId ?? string.Empty));
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // A window not attached to a TopLevel has no clipboard, so the status says so and no copy
        // is attempted.
        if (clipboard is null)
        {
            StatusText.Text = Loc.T("Main_RemoteDesktopClipboardUnavailable");
            return;
        }
        if (await ClipboardCopy.TrySetTextAsync(clipboard, command))
            StatusText.Text = Loc.T("Main_RemoteDesktopCommandCopied");
        else StatusText.Text = Loc.T("Main_RemoteDesktopCopyFailed");
    }

    /// <summary>
    /// Copies the friendly machine label built from _deviceName; on success the status message
    /// includes that label through the format key.
    /// </summary>
    private async void CopyRemoteDesktopViewerAddressClicked(object? sender, RoutedEventArgs e)
    {
        var computer = RemoteAccessSupport.FriendlyMachineLabel(_deviceName);
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            StatusText.Text = Loc.T("Main_RemoteDesktopClipboardUnavailable");
            return;
        }
        if (await ClipboardCopy.TrySetTextAsync(clipboard, computer))
            StatusText.Text = Loc.F("Main_RemoteDesktopViewerAddressCopied", computer);
        else StatusText.Text = Loc.T("Main_RemoteDesktopCopyFailed");
    }

    /// <summary>
    /// AlreadyRunning and OpenedExisting each get their own message, and every other outcome shows
    /// the open-failure text. Only the exception path also submits telemetry, with the program
    /// name, the message and the exception type name.
    /// </summary>
    private async void OpenRemoteDesktopViewerClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            var result = await _remoteAccess.OpenViewerAsync("desktop");
            StatusText.Text = result.Outcome switch
            {
                RemoteAccessOutcome.AlreadyRunning => Loc.T("Main_RemoteDesktopAlreadyRunning"),
                RemoteAccessOutcome.OpenedExisting => Loc.T("Main_RemoteDesktopEnabled"),
                _ => Loc.T("Main_RemoteDesktopOpenFailed")
            };
        }
        catch (Exception ex)
        {
            TrySubmitOpenFailureTelemetry(Support.RemoteDesktopProgramName(), ex.Message, ex.GetType().Name);
            StatusText.Text = Loc.T("Main_RemoteDesktopOpenFailed");
        }
    }

    /// <summary>
    /// Returns whether the command reached the clipboard; a blank command or a missing clipboard
    /// returns false before any clipboard call is made.
    /// </summary>
    internal async Task<bool> TryCopyRemoteAccessCommandAsync(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return false;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return false;
        return await ClipboardCopy.TrySetTextAsync(clipboard, command);
    }

    /// <summary>
    /// Writes to the in-window log first, then appends a local-time line with milliseconds to
    /// remote-access.log under the runtime path. Any failure in the file step is swallowed, so
    /// callers never see an exception from logging.
    /// </summary>
    private void LogRemoteAccess(string message)
    {
        AppendLog(message);
        try
        {
            var path = LauncherRuntimeOptions.GetVellaTorPath("remote-access.log");
            // Creating a directory that already exists does nothing; the null-forgiving operator
            // assumes the log path has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            BoundedLogWriter.Append(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// The default save path, which also rebuilds the folder view models after queuing the write.
    /// </summary>
    private void SaveSettings()
    {
        SaveSettingsWithFolderRefresh(refreshFolderViewModels: true);
    }

    /// <summary>
    /// A verified user id in memory forces emailSkipped to false; without one, the flag already
    /// stored on disk carries over. The backup-nudge flag is always read from disk, so this path
    /// never changes it. Example: _verifiedUserId empty and stored EmailSkipped true saves true;
    /// _verifiedUserId "u1" saves false.
    /// </summary>
    private void SaveSettingsWithFolderRefresh(bool refreshFolderViewModels)
    {
        // Carry the EmailSkipped flag already persisted on disk alongside the
        // UserId, so the data-loss warning still fires after a transient
        // sign-in mishap.
        var emailSkippedPersisted = _settingsService.Raw?.EmailSkipped ?? false;
        var emailSkipped = string.IsNullOrEmpty(_verifiedUserId) ? emailSkippedPersisted : false;
        var backupNudgeDismissedPersisted = _settingsService.Raw?.BackupNudgeDismissed ?? false;
        SaveSettingsCore(emailSkipped, backupNudgeDismissedPersisted, refreshFolderViewModels);
    }

    /// <summary>
    /// Saves a caller-chosen emailSkipped value through the one-argument overload, which keeps the
    /// stored backup-nudge flag and refreshes the view models by default.
    /// </summary>
    private void SaveSettingsWithEmailSkipped(bool emailSkipped)
    {
        SaveSettingsCore(emailSkipped);
    }

    /// <summary>
    /// Uses the same emailSkipped rule as SaveSettingsWithFolderRefresh but forces the
    /// backup-nudge-dismissed flag to true. The nudge code reads this flag from
    /// _settingsService.Raw rather than from this call.
    /// </summary>
    private void PersistBackupNudgeDismissed()
    {
        var emailSkipped =
            string.IsNullOrEmpty(_verifiedUserId) ? _settingsService.Raw?.EmailSkipped ?? false : false;
        SaveSettingsCore(emailSkipped, backupNudgeDismissed: true, refreshFolderViewModels: true);
    }

    private void SaveSettingsCore(bool emailSkipped)
    {
        SaveSettingsCore(
            emailSkipped,
            _settingsService.Raw?.BackupNudgeDismissed ?? false);
    }

    /// <summary>
    /// Fire-and-forget save: the method returns after queuing, and nothing reports whether the
    /// write succeeded. During account teardown it returns at the start, so no normalization,
    /// capture, save or view-model refresh happens.
    /// </summary>
    private void SaveSettingsCore(
        bool emailSkipped,
        bool backupNudgeDismissed,
        bool refreshFolderViewModels = true)
    {
        if (_accountTeardownInProgress) return;
        // The normalized list is written back to _folders, so the captured record and the
        // in-memory list agree from this point on.
        _folders = NormalizeFolderEntries(_folders);
        var record = CaptureSettingsRecord(emailSkipped, backupNudgeDismissed);
        // The record is captured now, on the calling thread, but it is written when the
        // coordinator drains its queue, which may be after other queued saves.
        _receivedFolderSaveCoordinator.EnqueueBackgroundSave(async () =>
        {
            // Re-read the committed value at drain time: receipt-index failures
            // can commit Settings folder moves while normal saves are queued.
            var commitPath = _settingsService.Raw is { } committedSettings
                ? committedSettings.ReceivedFolder
                : record.ReceivedFolder;
            // PreserveCommitted combines the captured record with whatever is stored at drain
            // time; the merge rules belong to ImmediateSettingChange.
            await _settingsService.SaveRawAsync(
                ImmediateSettingChange.PreserveCommitted(
                    record with { ReceivedFolder = commitPath },
                    _settingsService.Raw));
        });
        if (refreshFolderViewModels)
        {
            RefreshFolderViewModels();
        }
    }

    /// <summary>
    /// Runs a verified save with no expected transfer context, so a superseded context cannot be
    /// the reason this save fails.
    /// </summary>
    private Task<bool> SaveSettingsVerifiedAsync()
    {
        return SaveSettingsVerifiedCoreAsync(expectedContext: null);
    }

    /// <summary>
    /// Passing the context lets the publisher report ExpectedContextSuperseded, which makes the
    /// save return false with nothing cleared.
    /// </summary>
    private Task<bool> SaveSettingsVerifiedForContextAsync(TransferOperationContext expectedContext)
    {
        return SaveSettingsVerifiedCoreAsync(expectedContext);
    }

    /// <summary>
    /// Returns false during teardown. Otherwise it captures a record using the stored EmailSkipped
    /// and backup-nudge flags and normalizes the received folder. Through the save protocol it then
    /// commits the record, publishes the folder operation and clears the removal generations the
    /// commit shows are settled. It returns false when a commit fails or is superseded, and true
    /// once every clearing step has finished. The optional arguments are for callers that edit a
    /// single folder binding.
    /// </summary>
    private async Task<bool> SaveSettingsVerifiedCoreAsync(TransferOperationContext? expectedContext,
        Func<bool>? bindingCurrent = null, FolderEntry? folderOverride = null,
        string? expectedPreviousBindingPath = null)
    {
        if (IsAccountTeardownInProgress)
        {
            return false;
        }
        _folders = NormalizeFolderEntries(_folders);
        var record = CaptureSettingsRecord(
            emailSkipped: _settingsService.Raw?.EmailSkipped ?? false,
            backupNudgeDismissed: _settingsService.Raw?.BackupNudgeDismissed ?? false);
        // A verified save that only removes folders must verify their absence;
        // do not converge an intentional empty folder list to the receive default.
        var regeneratedReceivedFolder = ParsedReceivedFolderMigration.FromPath(record.ReceivedFolder);
        var received = string.IsNullOrWhiteSpace(record.ReceivedFolder)
            || regeneratedReceivedFolder.Matches(record.ReceivedFolder)
            ? record.ReceivedFolder
            : regeneratedReceivedFolder.ToSettingsPath();
        // Captured once before any awaits, so every commit in this attempt carries the same
        // account epoch.
        var operationEpoch = _accountTeardownEpoch;
        // Picks the single folder this save edits. An explicit override wins; otherwise it is the
        // folder whose local path equals expectedPreviousBindingPath. It is null when neither
        // applies, which makes this a whole-roster save and changes several branches below.
        var editedFolderId = folderOverride?.FolderId
            ?? (string.IsNullOrWhiteSpace(expectedPreviousBindingPath)
                ? null
                : _folders.FirstOrDefault(folder => RestingProjectRootGuard.PathsEqual(
                    folder.LocalPath,
                    expectedPreviousBindingPath))?.FolderId);
        return await _settingsSaveProtocol.SaveVerifiedAsync(async () =>
        {
            // Tombstone first, but never clear one created after this attempt
            // captured its roster: a forbidden removal can become current again.
            if (!await _settingsCommit.CommitAsync(record with { ReceivedFolder = received }, operationEpoch)) return false;
            // Roster saves always use the normalized received path. Single-folder edits keep the
            // captured record unchanged when normalization did not alter the path.
            var operationRecord = editedFolderId is null
                ? record with { ReceivedFolder = received }
                : received == record.ReceivedFolder ? record
                : record with { ReceivedFolder = regeneratedReceivedFolder.Matches(record.ReceivedFolder)
                    ? regeneratedReceivedFolder.ConvergeTo(record.ReceivedFolder)
                    : received };
            var publisher = new FolderSettingsOperationPublisher(_settingsService);
            // The publisher checks the edited folder's binding predicate, the expected context,
            // and the previous and current binding paths, then reports what it observed around its
            // freeze.
            var commit = await publisher.CommitAsync(operationRecord, new FolderSettingsOperation(
                editedFolderId, operationEpoch, bindingCurrent,
                expectedContext: expectedContext,
                expectedPreviousBindingPath: expectedPreviousBindingPath,
                currentFolderBindingPath: ExpectedFolderBindingPath(editedFolderId)));
            if (commit.ExpectedContextSuperseded) return false;
            // When another accepter won, the attempt always returns false. If the pending removals
            // flush, it stops there; otherwise the removals still committed are tombstoned first.
            if (commit.AccepterSuperseded)
            {
                if (await PersistPendingFolderRemovalsAsync()) return false;
                await _settingsCommit.CommitAsync(commit.Record.TombstoneRemainingCommittedFolderRemovals(),
                    acceptedAbortOnCutover: false, accountEpoch: operationEpoch);
                return false;
            }
            // Clear only generations excluded by this operation's exact freeze.
            // Crash-durable lifecycle clears remain stronger; resume markers are exact host locators.
            var before = new HashSet<string>(commit.Observation.BeforeFreezeRemovals.Select(row => row.FolderId),
                StringComparer.Ordinal);
            // Combines the pre-freeze removals with committed pending removals that this
            // operation's record does not list. Example: pre-freeze {A}, committed pending {B, C},
            // operation pending {C} gives {A, B}.
            var intentGenerations = commit.Observation.BeforeFreezeRemovals.Select(row => row.FolderId)
                .Concat(commit.Record.PendingFolderIdRemovals.Select(row => row.FolderId)
                    .Where(durableId => !operationRecord.PendingFolderIdRemovals
                        .Any(operationRow => string.Equals(operationRow.FolderId, durableId, StringComparison.Ordinal))))
                .ToHashSet(StringComparer.Ordinal);
            // The resume host locator is the first removed server binding's local path. Without an
            // accepted result it is the edited id and the previous binding path joined by a colon,
            // for example "f1" and "/data/x" give "f1:/data/x".
            var operationRemovalHost = commit.Accepted?.RemovedServerBindings.FirstOrDefault()?.LocalPath
                ?? editedFolderId + ":" + expectedPreviousBindingPath;
            // Only single-folder edits plan exact resume removals; roster saves get an empty
            // array, so the resume clear further down is skipped for them.
            var exactResumeRemovals = editedFolderId is null
                ? Array.Empty<PendingFolderRemoval>()
                : PlanPersistedFolderRemovalResume(
                    operationRecord.PendingFolderIdRemovals,
                    intentGenerations, editedFolderId, operationRemovalHost);
            // Resting records for the predecessor's unresolved removals are cleared here, and the
            // same clear runs again after the awaited removal clear.
            _folderRestingStates.ClearExactFolderRestingRecords(commit.PredecessorUnresolved.Records);
            await ClearPersistedFolderRemovalsExactAsync(
                commit.PredecessorUnresolved.Records, CancellationToken.None,
                mutateClearedRemovals: _ =>
                {
                    // The folder list is replaced with the committed folders only if it still
                    // equals the predecessor's snapshot; a list the user changed meanwhile is left
                    // alone.
                    if (SharedBytes.DictionaryEqual(_folders, commit.PredecessorUnresolved.FolderSnapshot))
                        _folders = NormalizeFolderEntries(commit.Record.Folders); // coordinator retry for later-cleared rows.
                });
            _folderRestingStates.ClearExactFolderRestingRecords(commit.PredecessorUnresolved.Records);
            // During teardown nothing from the observation's clearable set is cleared; otherwise
            // only generations accepted by GenerationMayBeCleared are kept.
            var clearableRemovals = IsAccountTeardownInProgress
                ? Array.Empty<PersistedFolderRemovalObservation>()
                : commit.Observation.ClearableServerFolderIdRemovals.Where(GenerationMayBeCleared).ToArray();
            // Keep any persisted host-destructive attempt resumable after an
            // intentional same-host Settings cancel; durable exact scoped clears
            // are terminal and may converge whether or not the projection held.
            // Pending and stopped refreshed rows are distinct lifecycle gates: pending
            // clears apply only to exact pending generations, and stopped clears only
            // exact stopped rows, independent of pending convergence failures.
            var holdFreezeProjection = _factoryResetHoldDuringLocalProjection;
            // A held projection uses the predecessor's unresolved set as it is. Otherwise the
            // freeze refresh is used, and for single-folder edits it is narrowed to the identity
            // formed by this device, the baseline account generation and the edited folder id.
            var unresolved = holdFreezeProjection
                ? commit.PredecessorUnresolved
                : (editedFolderId is null
                    ? commit.PredecessorFreezeRefresh
                    : commit.PredecessorFreezeRefresh.ProjectExactScopedRemovalGenerations(new AccountFolderIdentity(
                        _deviceId, commit.FreezeRefreshBaseline.AccountGeneration, editedFolderId)));
            // True when any queued removal request had its confirmation starved.
            var requestedDuringStarvedConfirmation = _pendingFolderRemovalRequests
                .Any(request => request.ConfirmationStarved);
            // Ids that the freeze baseline either removed or kept unresolved.
            var retained = new HashSet<string>(
                commit.FreezeRefreshBaseline.RemovedFolderIds.Concat(commit.FreezeRefreshBaseline.RetainedUnresolvedIds),
                StringComparer.Ordinal);
            // proof holds if any of these is true: the current outcome is a missed proof; in a
            // non-held save, the edited folder is retained; in a non-held save, a pre-freeze
            // removal is missing from the refresh's removed ids; or a starved confirmation exists
            // and the current generation has no budget left.
            var proof = RefreshFreezeProjectionDecision.MissedProofs.Contains(commit.CurrentOutcome)
                || (!holdFreezeProjection && retained.Contains(editedFolderId!))
                || (!holdFreezeProjection && before.Except(
                    commit.PredecessorFreezeRefresh.RemovedFolderIds, StringComparer.Ordinal).Any())
                || (requestedDuringStarvedConfirmation
                    && !ServerFolderRemovalConfirmationStarvation.HasGenerationBudgetRemaining(_accountGeneration.CurrentId));
            // With proof, the refresh outcome is recorded for starvation tracking, current
            // confirmation requests are rejected, and intentGenerations stays whole. Without
            // proof, ids covered by the pre-freeze set or the predecessor's unresolved removals
            // are dropped. Example: intent {A, B}, pre-freeze {A}, unresolved {} leaves {B} to
            // clear.
            if (proof)
            {
                _serverFolderRemovalStarvation.RecordRefreshOutcomeAsProof(
                    commit.PredecessorFreezeRefresh.Outcome);
                _serverFolderRemovalStarvation.RejectConfirmationRequestsFrom(ObservePendingFolderRemovalRequests());
            }
            else
            {
                intentGenerations.ExceptWith(before);
                intentGenerations.ExceptWith(commit.PredecessorUnresolved.RemovedFolderIds);
            }
            if (intentGenerations.Count > 0)
            {
                await ClearPersistedFolderRemovalsExactAsync(
                    intentGenerations, CancellationToken.None,
                    mutateClearedRemovals: _ =>
                    {
                        // In a held projection this callback never replaces the folder list.
                        if (!holdFreezeProjection
                        && SharedBytes.DictionaryEqual(_folders, commit.PredecessorUnresolved.FolderSnapshot))
                            _folders = NormalizeFolderEntries(commit.Record.Folders);
                    });
            }
            // No list-presence clear: a durable row would normally be exactly one.
            // This is bounded to non-held saves with no generation-scoped confirmation request.
            if (editedFolderId is not null && exactResumeRemovals.Length > 0
                && !_pendingFolderRemovalRequests.Any(request => request.HasResumableGeneration)
                && !holdFreezeProjection)
            {
                // This clear runs only for a single-folder edit that has planned resume rows,
                // while no request holds a resumable generation and the projection is not held.
                // additionalGuard then requires the folder list to still equal the predecessor
                // snapshot and Decide to return None.
                await ClearPersistedFolderRemovalsExactAsync(
                    exactResumeRemovals.Select(row => row.FolderId),
                    CancellationToken.None,
                    mutateClearedRemovals: _ =>
                    {
                        if (SharedBytes.DictionaryEqual(_folders, commit.PredecessorUnresolved.FolderSnapshot))
                            _folders = NormalizeFolderEntries(commit.Record.Folders);
                    },
                    additionalGuard: () => SharedBytes.DictionaryEqual(_folders, commit.PredecessorUnresolved.FolderSnapshot)
                        ? RefreshFreezeProjectionDecision.Decide(_accountGeneration.CurrentId,
                            commit.FreezeRefreshBaseline.AccountGeneration,
                            commit.FreezeRefreshBaseline.RetainedUnresolvedIds,
                            commit.FreezeRefreshBaseline.RemovedFolderIds, retained, exactResumeRemovals)
                            == RefreshFreezeProjectionOutcome.None
                        : false);
            }
            // Clears resting records for whichever unresolved set was chosen above, before the
            // clearable removals are handled.
            _folderRestingStates.ClearExactFolderRestingRecords(unresolved.Records);
            if (clearableRemovals.Length > 0)
            {
                // Both equality checks and the postSaveFolders copy are taken before the await.
                // The callback restores that copy, not the committed folders, and persists it only
                // when the committed record also matched the snapshot.
                var baselineProjection = SharedBytes.DictionaryEqual(_folders, commit.PredecessorUnresolved.FolderSnapshot);
                var persistedProjection = SharedBytes.DictionaryEqual(commit.Record.Folders, commit.PredecessorUnresolved.FolderSnapshot);
                var postSaveFolders = _folders.ToList();
                await ClearPersistedFolderRemovalsExactAsync(
                    clearableRemovals.Select(row => row.FolderId), CancellationToken.None,
                    mutateClearedRemovals: _ =>
                    {
                        if (!IsAccountTeardownInProgress && baselineProjection)
                        {
                            _folders = postSaveFolders;
                            if (persistedProjection) PersistFolders(preservePendingStartupMenu: true);
                        }
                    },
                    afterClear: removed =>
                    {
                        // This callback acts only when the edited folder's generation was among
                        // those removed. The sync worker present at that moment resumes that
                        // folder, and the call is not awaited.
                        if (!removed.Any(row => string.Equals(row.FolderId, editedFolderId, StringComparison.Ordinal))) return;
                        // Sibling-before Edit can dispose SyncWorker; ordered path is defined.
                        var resumeWorker = _syncWorker;
                        if (resumeWorker != null) _ = resumeWorker.ResumeAfterServerRemovalAsync(editedFolderId);
                    });
            }
            else
            {
                // With nothing clearable, pending removals are still persisted through the
                // protocol, but without triggering another settings save.
                await _settingsSaveProtocol.PersistPendingFolderRemovalsAsync(saveSettings: false);
            }
            // True means the commit and every clearing step ran to completion, not that any
            // removal was actually cleared.
            return true;
        });
    }

    /// <summary>
    /// The flush callback removes each folder id, rebuilds the view models and runs a verified save
    /// whose result goes back to the persistence component. A successful flush resets the warning
    /// latch and returns true. On failure, one user log line and one telemetry notice are emitted
    /// per run of failures, and the method returns false.
    /// </summary>
    private async Task<bool> PersistPendingFolderRemovalsAsync()
    {
        if (await _folderRemovalPersistence.TryFlushAsync(async folderIds =>
        {
            foreach (var folderId in folderIds)
            {
                RemoveFolder(folderId);
            }

            RefreshFolderViewModels();
            return await SaveSettingsVerifiedAsync();
        }))
        {
            _folderRemovalPersistenceWarningShown = false;
            return true;
        }

        // This latch keeps repeated failures from logging again until a successful flush resets
        // it.
        if (!_folderRemovalPersistenceWarningShown)
        {
            _folderRemovalPersistenceWarningShown = true;
            AppendUserLog("The folder was removed, but its durable removal state could not be fully committed; Pelverel will retry it during the next server reconciliation.");
            Telemetry.CaptureNotice(
                "A server-folder removal remains pending because its durable local state was not fully committed; reconciliation will retry it.",
                "launcher-sync",
                "launcher-folder-removal-persistence-pending");
        }

        return false;
    }

    /// <summary>
    /// Runs the flush on the UI thread: directly when already there, otherwise by marshalling it
    /// and awaiting the result.
    /// </summary>
    private async Task<bool> PersistPendingFolderRemovalsOnUiThreadAsync()
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            return await PersistPendingFolderRemovalsAsync();
        }

        return await Dispatcher.UIThread.InvokeAsync(
            () => PersistPendingFolderRemovalsAsync());
    }

    /// <summary>
    /// Saves the record and reports whether the stored settings read back
    /// equal to it.
    /// </summary>
    private static async Task<bool> SaveWithReadbackAsync(ISettingsService settings, LauncherSettings record)
    {
        // Equals uses member-wise equality, so list-typed members are compared by reference: a
        // stored copy holding different list instances with equal contents reads back as unequal.
        await settings.SaveRawAsync(record);
        return Equals(settings.Raw, record);
    }

    private LauncherSettings BuildReceivedFolderRecord(string path)
    {
        // When nothing is stored, this builds a default record with the default server URL, a poll
        // of 3 seconds, the default exclude patterns and this device id. Only ReceivedFolder is
        // changed from that record or from the stored one.
        var current = _settingsService.Raw ?? new LauncherSettings(
            UseDefaultServerUrl(null), string.Empty, 3, DefaultExcludePatterns, false, _deviceId,
            null, null, null, null, null, false, null, null, false, null, false, false, true,
            null, null, null, 0L, null, true, null, null, false, null, null, null, 0L, true);
        return current with
        {
            ReceivedFolder = NormalizeReceivedFolderForSave(path)
        };
    }

    /// <summary>
    /// The positional arguments must stay in LauncherSettings' constructor order. firstLaunchDone
    /// takes the emailSkipped value, and serverAddress and lastServerIp are always saved as null.
    /// </summary>
    private LauncherSettings CaptureSettingsRecord(bool emailSkipped, bool backupNudgeDismissed)
    {
        var serverUrl = _settingsView.CommittedServerUrl.Trim();
        var token = _settingsView.CommittedToken;
        // Example: "  10 " gives 10, while "0", "-5" or "abc" fall back to 3.
        var poll = int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var parsedPoll) && parsedPoll > 0 ? parsedPoll : 3;
        var exclude = _settingsView.CommittedExcludePatterns.Trim();
        // IsChecked is nullable, so an indeterminate check box counts as enabled.
        var wantClipboard = ClipboardSyncCheckBox.IsChecked != false;
        var deviceId = _deviceId;
        var userId = GetConfiguredUserId();
        var folders = _folders;
        var deviceName = _deviceName;
        string? serverAddress = null;
        string? lastServerIp = null;
        var firstLaunchDone = emailSkipped;
        string? browseRoots = string.IsNullOrWhiteSpace(_browseRoots) ? null : _browseRoots.Trim();
        var receivedFolder = NormalizeReceivedFolderForSave(_receivedFolder);
        var backupNudgeDismissedPersisted = backupNudgeDismissed;
        var accountEmail = string.IsNullOrWhiteSpace(_accountEmail) ? null : _accountEmail.Trim();
        var remoteAccessEnabled = _remoteAccessEnabled;
        var signedOutDeliberately = _signedOutDeliberately;
        var errorReportingEnabled = _errorReportingEnabled;
        // Empty binding collections are saved as null rather than as empty lists.
        var serverBindings = _serverBindings.Count > 0 ? _serverBindings : null;
        var signedOutFolderBindings = _signedOutFolderBindings.Count > 0 ? _signedOutFolderBindings : null;
        var stoppedFolders = _stoppedFolderBindings.Count > 0 ? _stoppedFolderBindings : null;
        // A non-empty in-memory device list is copied into cache entries. When it is empty, the
        // stored list is kept unless the clipboard baseline was forgotten, in which case null is
        // saved. The self id and the stamp below follow the same rule; for example, a stamp of 0
        // keeps the stored stamp unless the baseline was forgotten.
        var clipboardDevices = _clipboardDevices.Count > 0
            ? _clipboardDevices.Select(d => new ClipboardDeviceCacheEntry(
                d.DeviceId, d.DeviceName, d.PlatformText, d.IsOn, d.LastSeenUtcMs)).ToList()
            : _clipboardBaselineForgotten
                ? null
                : _settingsService.Raw?.ClipboardDevices;
        var clipboardSelfDeviceId = string.IsNullOrWhiteSpace(_clipboardSelfDeviceId)
            ? (_clipboardBaselineForgotten ? null : _settingsService.Raw?.ClipboardSelfDeviceId)
            : _clipboardSelfDeviceId;
        var clipboardSelfServerStampMs = _clipboardSelfServerStampMs == 0L && !_clipboardBaselineForgotten
            ? (_settingsService.Raw?.ClipboardSelfServerStampMs ?? 0L)
            : _clipboardSelfServerStampMs;
        var clipboardSelfDisablePending = _clipboardSelfDisablePending;
        var clipboardPendingOffUserId = string.IsNullOrWhiteSpace(_clipboardPendingOffUserId)
            ? null : _clipboardPendingOffUserId;
        var clipboardPendingOffStampMs = _clipboardPendingOffStampMs;
        // The history-delete preference is always carried over from stored settings and is never
        // taken from window state.
        var clipboardHistoryDeletePreference = _settingsService.Raw?.ClipboardHistoryDeletePreference;
        var folderRestingStates = SnapshotFolderRestingStates(_folderRestingStates);
        var startAtLogin = _startAtLoginEnabled;
        var signedOutFolders = signedOutFolderBindings;
        var allowSharedFolderBrowse = _allowSharedFolderBrowse;
        // Sorting by DeviceId, ignoring case, keeps the saved order the same whatever order the
        // dictionary returns.
        var remoteDesktopPreferences = _remoteDesktopPreferences.Count > 0
            ? _remoteDesktopPreferences.Values.OrderBy(value => value.DeviceId, StringComparer.OrdinalIgnoreCase).ToList()
            : null;
        return new LauncherSettings(
            serverUrl,
            token,
            poll,
            exclude,
            wantClipboard,
            deviceId,
            userId,
            folders,
            deviceName,
            serverAddress,
            lastServerIp,
            firstLaunchDone,
            browseRoots,
            receivedFolder,
            backupNudgeDismissedPersisted,
            accountEmail,
            remoteAccessEnabled,
            signedOutDeliberately,
            errorReportingEnabled,
            serverBindings,
            clipboardDevices,
            clipboardSelfDeviceId,
            clipboardSelfServerStampMs,
            folderRestingStates,
            startAtLogin,
            signedOutFolders,
            remoteDesktopPreferences,
            clipboardSelfDisablePending,
            clipboardHistoryDeletePreference,
            stoppedFolders,
            clipboardPendingOffUserId,
            clipboardPendingOffStampMs,
            allowSharedFolderBrowse);
    }

    private bool IsEmailBound => !string.IsNullOrWhiteSpace(_accountEmail);

    /// <summary>
    /// A persisted verified user id counts as signed in even without a live session.
    /// </summary>
    private bool IsSignedIn => _auth.HasLiveAccountSession() || !string.IsNullOrEmpty(_verifiedUserId);

    /// <summary>
    /// True while the account identity is usable for presentation: no expiry
    /// or deliberate sign-out, neither banner showing, and either a live
    /// session or a persisted identity.
    /// </summary>
    private bool IsAccountIdentityUsable =>
        IsAccountIdentityUsableForUi(AccountSessionForUi.GetValueOrDefault(), !string.IsNullOrEmpty(_verifiedUserId),
            _accountSessionExpiredForUi, _signedOutDeliberately,
            SessionExpiredBanner.IsVisible, SignedOutBanner.IsVisible);

    /// <summary>
    /// Every blocker must be absent, and there must be a live session or a persisted identity.
    /// Example: a live session with the signed-out banner visible gives false.
    /// </summary>
    internal static bool IsAccountIdentityUsableForUi(bool hasLiveAccountSession, bool hasPersistedIdentity,
        bool sessionExpiredForUi, bool signedOutDeliberately, bool sessionExpiredBannerVisible, bool signedOutBannerVisible)
    {
        return !sessionExpiredForUi && !signedOutDeliberately && !sessionExpiredBannerVisible
            && !signedOutBannerVisible && (hasLiveAccountSession || hasPersistedIdentity);
    }

    /// <summary>
    /// Whether the sync UI should present itself as unavailable.
    /// </summary>
    private bool IsSyncUiUnavailable =>
        ShouldShowUnavailableSyncUi(AccountSessionForUi.GetValueOrDefault(), IsDeviceIdentityBlocked,
            SessionExpiredBanner.IsVisible, SignedOutBanner.IsVisible);

    /// <summary>
    /// Unlike IsAccountIdentityUsable, a persisted identity does not count here: without a live
    /// session the sync UI shows as unavailable.
    /// </summary>
    internal static bool ShouldShowUnavailableSyncUi(
        bool hasLiveAccountSession,
        bool identityBlocked,
        bool sessionExpiredVisible,
        bool signedOutVisible)
    {
        return !hasLiveAccountSession || identityBlocked || sessionExpiredVisible || signedOutVisible;
    }

    /// <summary>
    /// Warns only when signed in without a bound email, so the account would have no email to sign
    /// back in with.
    /// </summary>
    internal static bool ShouldWarnBeforeSignOut(bool signedIn, bool emailBound) => signedIn && !emailBound;

    private void RefreshAccountStatus()
    {
        _settingsView.SetAccountStatus(AccountIdentityPresenter.Describe(
            IsAccountIdentityUsable, IsEmailBound, _accountEmail, _accountDeviceCount));
    }

    /// <summary>
    /// Null or empty detail does nothing, and this method only shows the banner and never hides it.
    /// The text includes the give-up time when it parses.
    /// </summary>
    private void ShowSupervisorGiveUpBannerIfNeeded(string? supervisorGiveUpDetail)
    {
        if (string.IsNullOrEmpty(supervisorGiveUpDetail))
        {
            return;
        }

        SupervisorGiveUpBannerText.Text = LoginItemManager.TryParseGiveUpAt(supervisorGiveUpDetail, out var gaveUpAt)
            ? Loc.TF("Startup_SupervisorGaveUpBanner_Since", LauncherHelpers.FormatLocalDateTime(gaveUpAt))
            : Loc.T("Startup_SupervisorGaveUpBanner");
        SupervisorGiveUpBanner.IsVisible = true;
    }

    private void SupervisorGiveUpDismissClicked(object? sender, RoutedEventArgs e)
    {
        SupervisorGiveUpBanner.IsVisible = false;
    }

    private void OnUploadsHeldChanged()
    {
        // May fire off the UI thread; Post marshals the refresh onto it.
        Dispatcher.UIThread.Post(RefreshUploadsHeldBanner);
    }

    private void RefreshUploadsHeldBanner()
    {
        // Post (not Invoke): Invoke would deadlock if this ever runs while the
        // UI thread is blocked on a task that shows the banner.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshUploadsHeldBanner);
            return;
        }

        // The recheck decision compares against the kind from the previous refresh, so
        // _lastUploadsHeldBannerKind must be updated only after this call.
        var kind = UploadLedgerStartup.HeldKind;
        if (UploadLedgerStartup.ShouldRecheckAfterAgentReport(
            _lastUploadsHeldBannerKind,
            kind,
            _lastLedgerLostAutoRecheckUtc,
            DateTimeOffset.UtcNow,
            UploadLedgerStartup.LastClearedAt))
        {
            ScheduleLedgerLostRecheck();
        }

        _lastUploadsHeldBannerKind = kind;
        UploadsHeldBanner.IsVisible = kind != UploadLedgerFailureKind.None;
        // With kind None the banner is hidden and the text and retry button are left as they were.
        if (kind == UploadLedgerFailureKind.None)
        {
            return;
        }

        var subject = UploadLedgerStartup.HeldSubject;
        var key = UploadsHeldBannerKey(kind, subject is not null);
        UploadsHeldBannerText.Text = subject is null ? Loc.T(key) : Loc.TF(key, subject);
        UploadsHeldRetryButton.IsVisible = UploadLedgerStartup.CanRetry(kind);
        // Retry stays disabled while a check is in progress.
        UploadsHeldRetryButton.IsEnabled = !UploadLedgerStartup.Checking;
    }

    private void ScheduleLedgerLostRecheck()
    {
        // The timestamp is stored before the delay so the next refresh's recheck decision already
        // sees it. After AgentReportRecheckDelay, the continuation posts to the UI thread and
        // retries only if the window is not closing and the held kind is still LedgerLost.
        _lastLedgerLostAutoRecheckUtc = DateTimeOffset.UtcNow;
        _ = Task.Delay(UploadLedgerStartup.AgentReportRecheckDelay).ContinueWith(_ =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_isClosing) return;
                if (UploadLedgerStartup.HeldKind != UploadLedgerFailureKind.LedgerLost) return;
                _ = UploadLedgerStartup.RetryNow();
            });
        }, TaskScheduler.Default);
    }

    private void UploadsHeldRetryClicked(object? sender, RoutedEventArgs e)
    {
        // The retry result is not awaited or checked here.
        UploadLedgerStartup.RetryNow();
    }

    /// <summary>Reason-specific Main banner wording.</summary>
    internal static string UploadsHeldBannerKey(UploadLedgerFailureKind kind, bool hasSubject = false)
        => kind switch
        {
            UploadLedgerFailureKind.AgentMissing or UploadLedgerFailureKind.AgentTooOld =>
                "Main_UploadsHeldBanner_AgentBroken",
            UploadLedgerFailureKind.OwnFolderAgents => "Main_UploadsHeldBanner_Restart",
            UploadLedgerFailureKind.LedgerLost => "Main_UploadsHeldBanner_LedgerLost",
            UploadLedgerFailureKind.LedgerUnwritable when hasSubject => "Main_UploadsHeldBanner_Unwritable",
            UploadLedgerFailureKind.OtherAgents when hasSubject => "Main_UploadsHeldBanner_OtherAgent",
            UploadLedgerFailureKind.OtherAgents => "Main_UploadsHeldBanner_OtherPrograms",
            _ => "Main_UploadsHeldBanner_Pending"
        };

    private void UpdateEmailReminderBanner()
    {
        // Order matters: the signed-out banner is set first, because the nudge decision, account
        // status and sync UI truth all read its visibility.
        QueueShellMenuRefresh();
        var signedOutVisible = ShouldShowSignedOutBanner();
        SignedOutBanner.IsVisible = signedOutVisible;
        if (signedOutVisible)
        {
            // Signed-out: the relay card cannot reach its endpoint, so it
            // must show the neutral not-connected presentation regardless
            // of what an earlier session cached.
            _lastRelayQuota = null;
            RenderRelayUsageSignedOut();
        }

        // When the nudge is not evaluated, the probe is invalidated, the cached request is dropped
        // and the banner is hidden.
        if (!ShouldEvaluateBackupNudge(IsSignedIn, signedOutVisible))
        {
            _backupNudgeDataProbe.Invalidate();
            _backupNudgeCachedRequest = null;
            EmailReminderBanner.IsVisible = false;
        }
        else
        {
            UpdateBackupNudgeVisibility();
        }

        RefreshAccountStatus();
        RefreshSyncUiTruth();
    }

    private void UpdateBackupNudgeVisibility()
    {
        var emailBound = IsEmailBound;
        var dismissed = _settingsService.Raw?.BackupNudgeDismissed ?? false;
        var sessionExpiredVisible = SessionExpiredBanner.IsVisible;
        var crossAccountMember = HasKnownCrossAccountMembership();
        var probePlan = PlanBackupNudgeDataProbe(
            emailBound,
            _accountDeviceCount,
            dismissed,
            sessionExpiredVisible,
            crossAccountMember,
            _emailSkippedSessionDismissed);
        // No probe means hasData is false, but the banner can still show through cross-account
        // membership, because known membership is one of the conditions that makes the probe
        // unnecessary.
        if (!probePlan.Required)
        {
            _backupNudgeDataProbe.Invalidate();
            _backupNudgeCachedRequest = null;
            EmailReminderBanner.IsVisible = ShouldShowBackupNudge(
                emailBound, _accountDeviceCount, hasData: false, dismissed, sessionExpiredVisible,
                crossAccountMember, _emailSkippedSessionDismissed);
            return;
        }

        // The request records the account generation, whether user data is included, and the
        // folder paths, so a later result can be checked against all three.
        var request = new BackupNudgeProbeRequest(
            _accountGeneration.Capture(),
            probePlan.IncludeUserData,
            SnapshotBackupNudgeFolderPaths());
        // A matching cached result is shown at once; otherwise the default result (no data, no
        // pending staging) shows until the probe answers.
        var provisional = _backupNudgeCachedRequest?.Matches(request) == true
            ? _backupNudgeCachedResult
            : default;
        ApplyBackupNudgeProbeResult(provisional);
        _backupNudgeDataProbe.Request(request, result =>
        {
            // A late result is discarded if the window is closing, the account generation changed
            // or the folder paths changed.
            if (!CanApplyBackupNudgeProbeResult(
                    request,
                    _isClosing,
                    _accountGeneration.IsCurrent(request.AccountGeneration),
                    SnapshotBackupNudgeFolderPaths()))
                return;
            // Cache only a result delivered under an exact local-state fence.
            _backupNudgeCachedRequest = request;
            _backupNudgeCachedResult = result;
            ApplyBackupNudgeProbeResult(result);
        });
    }

    private void ApplyBackupNudgeProbeResult(BackupNudgeProbeResult result)
    {
        // Pending staging reported by the probe counts as cross-account membership.
        var crossAccountMember = result.HasPendingStaging || HasKnownCrossAccountMembership();
        EmailReminderBanner.IsVisible = ShouldShowBackupNudge(
            IsEmailBound,
            _accountDeviceCount,
            result.HasUserData,
            _settingsService.Raw?.BackupNudgeDismissed ?? false,
            SessionExpiredBanner.IsVisible,
            crossAccountMember,
            _emailSkippedSessionDismissed);
    }

    /// <summary>
    /// Whether the signed-out banner should show.
    /// </summary>
    private bool ShouldShowSignedOutBanner()
        => ShouldShowSignedOutBanner(
            !(_settingsService.Raw is null),
            IsSignedIn,
            OnboardingOverlay.IsVisible);

    /// <summary>
    /// Example: configured, not signed in and onboarding hidden shows the banner; an open
    /// onboarding overlay hides it.
    /// </summary>
    internal static bool ShouldShowSignedOutBanner(bool configured, bool signedIn, bool onboardingVisible) =>
        configured && !signedIn && !onboardingVisible;

    internal static bool ShouldEvaluateBackupNudge(bool signedIn, bool signedOutBannerVisible) =>
        signedIn && !signedOutBannerVisible;

    private void SignedOutSignInClicked(object? sender, RoutedEventArgs e)
    {
        OpenSignInDialog(false);
    }

    /// <summary>
    /// Example: not email-bound, one device, has data, not dismissed and the session banner hidden
    /// gives true. Two devices gives false whatever the other inputs are. A stored dismissal is
    /// overridden only by cross-account membership, and a dismissal for this session always hides
    /// the banner.
    /// </summary>
    internal static bool ShouldShowBackupNudge(bool emailBound, int accountDeviceCount, bool hasData, bool dismissed, bool sessionExpiredVisible, bool hasCrossAccountMembership = false, bool dismissedThisSession = false)
    {
        // Account membership on two or more devices means other devices on the
        // account can restore this one, so the reminder stays hidden.
        var deviceByEmail = emailBound || accountDeviceCount >= 2;
        return !emailBound && (hasData || hasCrossAccountMembership) && !deviceByEmail
               && !dismissedThisSession
               && ((!dismissed) || hasCrossAccountMembership)
               && (!sessionExpiredVisible);
    }

    private IReadOnlyList<string> SnapshotBackupNudgeFolderPaths()
    {
        // Blank paths are dropped and the order is kept, because the apply check compares the
        // lists element by element.
        return _folders
            .Select(folder => folder.LocalPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToArray();
    }

    internal static bool CanApplyBackupNudgeProbeResult(
        BackupNudgeProbeRequest request,
        bool isClosing,
        bool accountGenerationCurrent,
        IReadOnlyList<string> currentFolderPaths)
    {
        // Paths are compared in order and ordinally, so reordering the folders or changing case
        // also discards a result.
        return !isClosing &&
               accountGenerationCurrent &&
               request.FolderPaths.SequenceEqual(currentFolderPaths, StringComparer.Ordinal);
    }

    internal static BackupNudgeProbePlan PlanBackupNudgeDataProbe(
        bool emailBound,
        int accountDeviceCount,
        bool dismissed,
        bool sessionExpiredVisible,
        bool hasKnownCrossAccountMembership,
        bool dismissedThisSession)
    {
        // A stored dismissal does not stop the probe, but it excludes user data. Example:
        // dismissed true with the other conditions met gives required true and includeUserData
        // false, so only pending staging can bring the banner back.
        var required = !emailBound && accountDeviceCount < 2 && !sessionExpiredVisible && !dismissedThisSession && !hasKnownCrossAccountMembership;
        var includeUserData = required && !dismissed;
        return new BackupNudgeProbePlan(required, includeUserData);
    }

    /// <summary>
    /// Whether the access snapshot shows membership in a folder this device
    /// does not own.
    /// </summary>
    private bool HasKnownCrossAccountMembership()
    {
        // Only pure-member rows count; folders the account owns need no restore.
        return _contactStore.Current.Folders.Any(folder =>
            !folder.IsOwner && folder.MyState is MembershipState.Member or MembershipState.KeepersOff);
    }

    /// <summary>Whether any watched folder currently holds files. Removing a
    /// folder leaves its metadata directory behind, so the check ignores service
    /// directories that carry no user data.</summary>
    internal static bool HasUserData(IEnumerable<FolderEntry> folders)
    {
        // Only the local paths matter for this check.
        return HasUserDataPaths(folders.Select(folder => folder.LocalPath));
    }

    private static bool HasUserDataPaths(IEnumerable<string> folderPaths)
    {
        // Returns true at the first folder holding any entry whose name is not a service directory
        // segment. Blank or missing paths are skipped, and IO or permission errors move on to the
        // next folder instead of failing. Example: a folder containing only a service directory
        // counts as empty.
        foreach (var folderPath in folderPaths)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                continue;
            }

            try
            {
                if (Directory.EnumerateFileSystemEntries(folderPath)
                    .Any(path => !SyncPathSafety.IsServiceDirectorySegment(Path.GetFileName(path))))
                {
                    return true;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return false;
    }

    private FolderEntry? GetActiveFolder()
    {
        // The active folder is the first entry in the list; with no folders it is null.
        return _folders.Count > 0 ? _folders[0] : null;
    }

    private string GetActiveFolderPath()
    {
        return GetActiveFolder()?.LocalPath ?? string.Empty;
    }

    private string GetActiveFolderId()
    {
        // With no folders, callers get the fixed id "default-folder" rather than null.
        return GetActiveFolder()?.FolderId ?? "default-folder";
    }

    private Task<string> GetAccessTokenForFolder(string folderId) =>
        GetAccessTokenForFolder(folderId, null);

    /// <summary>
    /// Captures the request URL and the local path for a folder on the UI
    /// thread, where folder state may be read.
    /// </summary>
    private async Task<(string RequestUrl, string? FolderPath)> CaptureFolderAccessLookupAsync(
        string folderId, string requestUrl)
    {
        // On the UI thread the folder state is read directly; otherwise the same read is
        // marshalled there, and ConfigureAwait(false) lets the continuation run off the caller's
        // context. An unknown folderId gives a null path and passes a null folder to
        // ResolvePerFolderServerUrl.
        if (Dispatcher.UIThread.CheckAccess())
        {
            var folder = _folders.Find(f => f.FolderId == folderId);
            return (ResolvePerFolderServerUrl(folder, requestUrl), folder?.LocalPath);
        }

        return await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var folder = _folders.Find(f => f.FolderId == folderId);
            return (ResolvePerFolderServerUrl(folder, requestUrl), folder?.LocalPath);
        }).GetTask().ConfigureAwait(false);
    }
}
