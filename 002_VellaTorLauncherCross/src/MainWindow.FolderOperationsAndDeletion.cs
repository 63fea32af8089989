/*
 * Handles window-level file drops, reflects agent scan lines in folder rows, renders folder-name
 * problems, and runs folder operations, chiefly deleting a folder for everyone. A deletion takes a
 * lease from _folderOperations, prepares a journaled intent and sends the request. A clear answer
 * confirms or refuses the intent. An unreachable server or an error leaves it marked as verifying.
 * A 5 s timer then re-checks each pending intent against the server until the folder is reported
 * gone or the verification window runs out. After every await the code checks
 * IsCurrentTransferContext, so a result that arrives after an account or session change does not
 * alter the current state. The file also derives per-device folder counts and re-applies status
 * reports when peer presence changes.
 */
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// DragOver and Drop share this predicate, so a drag that shows the copy cursor is also the
    /// drag accepted on release.
    /// </summary>
    private bool WantsWindowFileDrop(DragEventArgs e) =>
        IsSignedIn
        && Shell.CurrentRoute != SendRoute
        && FileDropData.HasFiles(e.DataTransfer);

    private void OnShellDragOver(object? sender, DragEventArgs e)
    {
        if (!WantsWindowFileDrop(e))
        {
            return;
        }
        // When DragOver leaves the effects unset, the platform shows no drop target, so Copy must
        // be set here for OnShellDrop to be reached.
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private async void OnShellDrop(object? sender, DragEventArgs e)
    {
        if (!WantsWindowFileDrop(e))
        {
            return;
        }
        // Handled is set before the first await because routed-event bubbling finishes
        // synchronously; set after the await, it would come too late to stop ancestors handling
        // the same drop.
        e.Handled = true;
        // The read runs inside the lambda so that a failure while reading the drag payload is
        // handled by the same wrapper as the import.
        await HandleExternalFileDropSafelyAsync(() => FileDropData.Read(e.DataTransfer));
    }

    private void ObserveFolderScan(AgentUiEvent item)
    {
        // The prefixes are compared ordinally and must include the trailing space, so a line such
        // as "phase=started" matches neither case and is ignored.
        var startsScan = item.Line.StartsWith("[sync][SCAN] phase=start ", StringComparison.Ordinal);
        var endsScan = item.Line.StartsWith("[sync][SCAN] phase=end ", StringComparison.Ordinal);
        if (!startsScan && !endsScan)
        {
            return;
        }

        // Lines for folders that have no listed row are dropped before any scan tracking is
        // recorded.
        var folder = _folderViewModels.FirstOrDefault(entry => entry.FolderId == item.FolderId);
        if (folder is null)
        {
            return;
        }

        if (startsScan)
        {
            // Scan start and end are recorded before the display gates below, so the scan tracker
            // stays accurate even when the row is not repainted.
            _folderScans.Start(item.FolderId, item.RunId);
        }
        else
        {
            _folderScans.End(item.FolderId);
        }

        // Device-fact resting states and root-overlap blocks take precedence over scan progress,
        // so neither is replaced by Scanning or Syncing.
        if (FolderPresentationReducer.IsDeviceFactRestingState(folder.SyncState)
            || folder.IsRootOverlapBlocked)
        {
            return;
        }

        // A clean background audit re-confirms a folder while it is visibly
        // SYNCED; the settled display is not part of a foreground scan and
        // must not revert to "Scanning…" for its duration.
        if (folder.SyncState == FolderSyncState.InSync
            && FolderScanLatch.IsBackgroundAudit(item.Line))
        {
            return;
        }

        // The latch decides from the last status report for the folder, which may be absent
        // (default) when none has arrived yet.
        if (!FolderScanLatch.MayRepaintForScan(_lastStatusByFolder.GetValueOrDefault(item.FolderId)))
        {
            return;
        }

        // For example, a start line for a folder with no blocking state shows Scanning with a
        // Converging diagnosis, and the matching end line shows Syncing with a Synced-phase
        // diagnosis until the next real status report.
        ApplyFolderState(folder, startsScan
            ? FolderSyncState.Scanning
            : FolderSyncState.Syncing);
        ApplyCanonicalFolderDiagnosis(
            folder,
            startsScan ? FolderRowKind.ProposedFresh : FolderRowKind.ProposedDivergent,
            new SyncStatusReport
            {
                FolderId = item.FolderId,
                Phase = startsScan ? SyncPhase.Converging : SyncPhase.Synced,
            },
            occurredUtc: DateTimeOffset.UtcNow,
            forensicOccurredUtc: item.ObservedUtc);
        // The structured status is refreshed last so that it reads the state and diagnosis just
        // applied.
        RefreshStructuredSyncStatus();
    }

    /// <summary>
    /// The agent's activity / status booleans run BEHIND the explicit sync
    /// lifecycle witnesses, so between publishes they can still describe a sync
    /// that already ended. Live uploading projects SAVING and live scanning
    /// projects CONVERGING, both unverified, since a stale "Up to date" under
    /// live activity is exactly what this prevents. An error phase or a local
    /// cause is left intact.
    /// </summary>
    internal static SyncStatusReport ProjectObservedActivity(
        SyncStatusReport report,
        bool scanning,
        bool uploading)
    {
        // A report that already carries a cause or an error is returned unchanged, even when
        // activity is live.
        if (report.Cause != SyncCause.None || report.Phase == SyncPhase.Error)
        {
            return report;
        }

        // Uploading is checked first, so when both flags are set the result is Saving. For
        // example, Synced+Verified with scanning=true and uploading=true becomes Saving with
        // Verified=false.
        if (uploading)
        {
            return report with
            {
                Phase = SyncPhase.Saving,
                // A spurious SYNCED + VERIFIED would otherwise render "Up to date" under live activity; demote both.
                Verified = false,
            };
        }

        if (scanning)
        {
            return report with
            {
                Phase = SyncPhase.Converging,
                Verified = false,
            };
        }

        // With neither activity flag set, the report passes through untouched, including its
        // Verified value.
        return report;
    }

    private void RenderFolderNameProblems(string? root, IReadOnlyList<FolderNameProblem> problems)
    {
        // The list is rebuilt from scratch on each call, and an empty problem list hides the
        // section.
        FolderDetailNameProblemsSection.IsVisible = problems.Count > 0;
        FolderDetailNameProblemsList.Children.Clear();
        foreach (var problem in problems)
        {
            var body = new StackPanel { Spacing = 4 };
            var name = new TextBlock { Text = problem.RelativePath, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
            body.Children.Add(name);
            var reason = new TextBlock { Text = problem.Reason, TextWrapping = TextWrapping.Wrap };
            body.Children.Add(reason);
            // Split always returns at least one element, so components[^1] exists even for an
            // empty path. With no '/', the whole path is the last component.
            var components = problem.RelativePath.Split('/');
            var last = components[^1];
            // On macOS a colon in the last component gets an extra line with each ':' replaced by
            // '/'. For example, "docs/a:b" shows "a/b".
            if (OperatingSystem.IsMacOS() && last.Contains(':'))
            {
                var finder = new TextBlock { Text = Loc.TF("FolderName_FinderName", last.Replace(':', '/')), TextWrapping = TextWrapping.Wrap };
                body.Children.Add(finder);
            }
            // Without a root, or when no existing local target is found, the row notes the source
            // device and the Reveal button is disabled.
            var localPath = root is null ? null : FolderNameProblem.ExistingLocalTarget(root, problem.RelativePath);
            if (localPath is null)
            {
                var device = new TextBlock { Text = Loc.T("FolderName_SourceDevice"), TextWrapping = TextWrapping.Wrap };
                body.Children.Add(device);
            }
            var actions = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            var reveal = new Button { Content = Loc.T("FolderName_Reveal"), IsEnabled = localPath is not null, Margin = new(0, 0, 8, 0) };
            reveal.SetValue(Avalonia.Automation.AutomationProperties.AutomationIdProperty, "FolderName_Reveal");
            reveal.Click += (_, _) =>
            {
                // The target is resolved again at click time, because the file may have moved or
                // vanished since the row was rendered. A missing target or a failed reveal both
                // produce the same toast.
                var target = root is null
                    ? null
                    : FolderNameProblem.ExistingLocalTarget(root, problem.RelativePath);
                if (target is null
                    || !VellaTor.Launcher.Cross.Controls.FolderOpener.TryRevealInFolder(target))
                {
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Folders_OpenFolderFailed"));
                }
            };
            var copy = new Button { Content = Loc.T("FolderName_CopyPath") };
            copy.Click += async (_, _) =>
            {
                // Copy does nothing when the window has no top-level clipboard. It copies the
                // relative path, not a local absolute path.
                if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
                {
                    await ClipboardCopy.TrySetTextAsync(clipboard, problem.RelativePath);
                }
            };
            actions.Children.Add(reveal);
            actions.Children.Add(copy);
            body.Children.Add(actions);
            FolderDetailNameProblemsList.Children.Add(body);
        }
    }

    // ── Folder operation scope / busy admission ────────────────────

    private string FolderOperationScope => AccountStateScope.From(CaptureTransferContext());

    private void InitializeFolderOperations()
    {
        // The timer is created here but only started when the window opens, and an immediate
        // reconcile on open spares pending intents a 5 s wait. Closing stops the timer.
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) => ReconcilePendingFolderDeletions();
        Opened += (_, _) =>
        {
            timer.Start();
            ReconcilePendingFolderDeletions();
        };
        Closed += (_, _) => timer.Stop();
    }

    private FolderOperationCoordinator.Lease? BeginFolderOperation(
        TransferOperationContext context,
        IEnumerable<string> folderIds,
        string statusKey)
    {
        // A stale context returns null without a toast, while a refusal from TryBegin does show
        // one. Callers treat both as "do not proceed".
        if (!IsCurrentTransferContext(context))
        {
            return null;
        }
        var lease = _folderOperations.TryBegin(
            AccountStateScope.From(context),
            folderIds,
            statusKey);
        if (lease is null)
        {
            // When the journal is readable, a refusal means another operation holds one of the
            // folders. When it is not readable, recovery is what blocks the operation, so the two
            // cases get different messages.
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                Loc.T(_folderOperations.JournalReadable
                    ? "Access_Toast_Busy"
                    : "FolderOperation_RecoveryBlocked"));
        }
        // Operation states are re-applied whether or not a lease was granted, so a new lease shows
        // at once as submitting in every view.
        ApplyFolderOperationStates();
        return lease;
    }

    private void EnsureFolderOperationContext(TransferOperationContext context)
    {
        if (_isClosing || !IsCurrentTransferContext(context))
        {
            // Throwing lets callers deep inside an operation unwind through their own catch and
            // finally blocks when the window is closing or the account context changed.
            throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// A blank id is never busy. Otherwise a folder counts as busy whenever the coordinator reports
    /// a status key for it in the current scope.
    /// </summary>
    private bool IsFolderOperationBusy(string folderId) =>
        !string.IsNullOrWhiteSpace(folderId)
        && _folderOperations.StatusKey(FolderOperationScope, folderId) is not null;

    /// <summary>
    /// Returns true when it refused and showed the wait toast, so callers should stop on true.
    /// </summary>
    private bool RefuseWhileFolderOperationBusy(string folderId)
    {
        if (!IsFolderOperationBusy(folderId))
        {
            return false;
        }
        ShowToast(Loc.T("Main_ToastTitle_Folders"),
            Loc.T("FolderOperation_WaitForRequest"));
        return true;
    }

    private void ApplyFolderOperationStates()
    {
        // Returns early until the server URL box and auth exist, which FolderOperationScope needs
        // when it captures the transfer context.
        if (ServerUrlTextBox is null || _auth is null)
        {
            return;
        }
        // The scope is computed once, so the rows, the contact book, the access drawer and the
        // detail card all read status keys from the same scope.
        var scope = FolderOperationScope;
        foreach (var folder in _folderViewModels)
        {
            folder.OperationStatusKey = _folderOperations.StatusKey(
                scope,
                folder.FolderId);
        }
        _contactBookView?.ApplyFolderOperationStates(id =>
            _folderOperations.StatusKey(scope, id));
        if (FolderAccessDrawerHost.IsVisible)
        {
            var visible = FolderAccessDrawerHost.FolderId;
            if (visible is not null)
            {
                // The access drawer is only marked submitting for the folder it currently shows.
                FolderAccessDrawerHost.SetSubmitting(
                    _folderOperations.StatusKey(scope, visible) is not null);
            }
        }
        var openDetailFolderId = _folderDetailOpenFolderId;
        if (openDetailFolderId is not null && FolderDetailOverlay.IsVisible)
        {
            // Rerender the open card from the journal on every operation-state
            // transition so submitting/error rows surface live instead of only
            // on the 5s reconciliation tick.
            PopulateFolderDetail(openDetailFolderId);
        }
    }

    // ── Deletion reconciliation ────────────────────────────────────

    private IReadOnlyCollection<string> PendingFolderRemovalIds() =>
        _folderRemovalPersistence.PendingFolderIds
            .Concat(_folderOperations.Pending(FolderOperationScope).Select(i => i.FolderId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Removes every listed folder whose pending deletion the server has already
    /// confirmed, and evicts the confirmed-deleted folders from the local
    /// projections.
    /// </summary>
    private void HideConfirmedDeletedFolders()
    {
        // Only intents the server has confirmed deleted are processed. Others stay listed until
        // reconciliation settles them.
        foreach (var intent in _folderOperations.Pending(FolderOperationScope)
                     .Where(i => i.ServerDeleted))
        {
            if (_folders.Any(f => string.Equals(
                    f.FolderId, intent.FolderId, StringComparison.OrdinalIgnoreCase)))
            {
                // RemoveFolder runs only while the folder is still listed. Eviction below runs
                // either way, so projections are cleared even when the folder row is already gone.
                RemoveFolder(intent.FolderId);
            }

            EvictConfirmedDeletedFolderFromProjections(intent.FolderId);
        }
    }

    private void EvictConfirmedDeletedFolderFromProjections(string folderId)
    {
        // A blank id is ignored so that nothing is removed from the projections under an empty
        // key.
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }
        _outgoingInvitations.ForgetFolder(folderId);
        _outgoingInvitationTransportGaps.Remove(folderId);
        _contactStore.RemoveConfirmedDeletedFolder(folderId);
        _stoppedFolderBindings.RemoveAll(b => string.Equals(
            b.Folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        _folderRestingStates.Remove(folderId);
    }

    private void ReconcilePendingFolderDeletions()
    {
        // No reads start during window close or account teardown, or before an account owns the
        // context.
        if (_isClosing || _accountTeardownInProgress)
        {
            return;
        }
        var context = CaptureTransferContext();
        if (context.OwnerAccountId is null)
        {
            return;
        }
        foreach (var intent in _folderOperations.Pending(AccountStateScope.From(context)))
        {
            var key = new FolderOperationKey(intent.Scope, intent.FolderId);
            // Keys held by an active operation are skipped because that operation settles its own
            // intent. _folderDeletionReads.Add returns false when a read for the key is already in
            // flight, so at most one read per key runs at a time.
            if (_folderOperations.IsActive(key) || !_folderDeletionReads.Add(key))
            {
                continue;
            }
            // The task is not awaited. ReconcileFolderDeletionAsync catches its own exceptions and
            // frees its read slot in finally.
            _ = ReconcileFolderDeletionAsync(context, intent);
        }
    }

    /// <summary>
    /// Settles one pending intent. A recorded refusal drops it, and a server-confirmed intent is
    /// committed. Otherwise the server's deletion impact is queried: NotFound confirms and commits,
    /// an Ok past the verification window drops the intent with a notice, and any other outcome
    /// leaves the intent for the next tick.
    /// </summary>
    private async Task ReconcileFolderDeletionAsync(
        TransferOperationContext context,
        FolderDeletionIntent intent)
    {
        var key = new FolderOperationKey(intent.Scope, intent.FolderId);
        try
        {
            if (!IsCurrentTransferContext(context))
            {
                return;
            }
            // A refusal was recorded when the server explicitly declined the delete, so the intent
            // is forgotten rather than verified.
            if (_folderOperations.IsKnownRefusal(key))
            {
                _folderOperations.Forget(key);
                return;
            }
            if (intent.ServerDeleted)
            {
                await CommitConfirmedFolderDeletionAsync(context, key);
                return;
            }
            // Without a non-blank access token the intent is left as is and retried on a later
            // tick.
            var accessToken = await ResolveFolderManagementAccessTokenAsync(
                context.RelayBaseUrl,
                intent.FolderId);
            if (!IsCurrentTransferContext(context) || string.IsNullOrWhiteSpace(accessToken))
            {
                return;
            }
            var client = new FolderSubscriptionClient(context.RelayBaseUrl);
            // The impact query is only used for its outcome: NotFound means the folder is gone on
            // the server.
            var (outcome, _) = await client.GetDeletionImpactAsync(
                accessToken,
                intent.FolderId,
                TimeSpan.FromSeconds(15));
            if (outcome == SubscriptionOutcome.NotFound)
            {
                // The confirmation is journaled before the context check, so it survives an
                // account switch. The local commit happens only for the current context, and a
                // later pass commits it through the ServerDeleted branch above.
                _folderOperations.ConfirmDeleted(key);
                if (IsCurrentTransferContext(context))
                {
                    await CommitConfirmedFolderDeletionAsync(context, key);
                }
            }
            else if (outcome == SubscriptionOutcome.Ok &&
                     _folderOperations.IsVerificationOverdue(key, DeletionVerificationWindow))
            {
                // A reachable server that still reports the folder for the whole
                // verification window settles the deletion as not having gone
                // through; the intent must not live forever.
                if (!_folderOperations.Forget(key)
                    || !IsCurrentTransferContext(context))
                {
                    // When Forget reports false, no notice or toast is issued.
                    return;
                }
                DiagLog.Notice(
                    "FOLDER-OPS",
                    "folder deletion was not confirmed by the server within the verification window; intent dropped",
                    "folder-deletion-verification-expired");
                ShowToast(
                    Loc.T("Main_ToastTitle_Folders"),
                    Loc.TF("Main_FolderDeleteNotConfirmed", ResolveFolderUserFacingName(intent.FolderId)));
            }
        }
        catch (Exception ex)
        {
            // Failures only log the exception type. The intent stays pending, and the next timer
            // tick tries again.
            DiagLog.Warn(
                "FOLDER",
                $"Deletion reconciliation deferred ({ex.GetType().Name}).");
        }
        finally
        {
            // Freeing the read slot in finally lets the next tick re-query the key after both
            // success and failure.
            _folderDeletionReads.Remove(key);
            if (IsCurrentTransferContext(context))
            {
                ApplyFolderOperationStates();
            }
        }
    }

    private async Task CommitConfirmedFolderDeletionAsync(
        TransferOperationContext context,
        FolderOperationKey key)
    {
        if (!IsCurrentTransferContext(context))
        {
            return;
        }
        // The local folder is removed and the projections evicted before settings are saved, so
        // the UI drops the folder at once.
        RemoveFolder(key.FolderId);
        EvictConfirmedDeletedFolderFromProjections(key.FolderId);
        RefreshFolderViewModels();
        // The intent is forgotten only after a verified settings save in the still-current
        // context. If the save fails, the ServerDeleted intent remains, and the next reconcile
        // runs this commit again.
        if (await SaveSettingsVerifiedForContextAsync(context)
            && IsCurrentTransferContext(context))
        {
            _folderOperations.Forget(key);
        }
        if (IsCurrentTransferContext(context))
        {
            // Contacts and relay usage are refreshed with fresh data because the deleted folder
            // changes both. These calls are not awaited.
            RefreshContactProjectionAsync(forceFresh: true);
            RefreshRelayUsageAsync();
        }
    }

    private async Task ExecuteFolderDeletionAsync(
        string folderId,
        string impactRevision,
        bool cancelTransfers = false)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }
        // Ownership is checked with operation state included, so a folder that already has an
        // operation in progress also gets the not-owner refusal here.
        if (!ResolveCurrentFolderActionPolicy(folderId, includeOperationState: true).CanDeleteEveryone)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderDeleteNotOwner"));
            return;
        }
        var context = CaptureTransferContext();
        // A missing owner or a relay URL that is not absolute is reported as an expired session
        // before any lease is taken.
        if (context.OwnerAccountId is null || !Uri.TryCreate(
                context.RelayBaseUrl,
                UriKind.Absolute,
                out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderActionSessionExpired"));
            return;
        }
        using var lease = BeginFolderOperation(
            context,
            [folderId],
            "FolderOperation_Deleting");
        if (lease is null)
        {
            return;
        }
        // Exactly one folder id was passed to BeginFolderOperation, so Keys[0] is that folder's
        // key.
        var key = lease.Keys[0];
        var name = ResolveFolderUserFacingName(folderId);
        // prepared decides how an exception is read: once a deletion intent exists, an interrupted
        // request may have reached the server, so it is left for verification instead of being
        // reported as failed.
        var prepared = false;
        try
        {
            var accessToken = await ResolveFolderManagementAccessTokenAsync(
                context.RelayBaseUrl,
                folderId);
            if (!IsCurrentTransferContext(context))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_FolderActionSessionExpired"));
                return;
            }
            // PrepareDeletion must succeed before the request is sent, so an intent always exists
            // while a delete might be taking effect on the server.
            prepared = _folderOperations.PrepareDeletion(lease);
            if (!prepared)
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"),
                    Loc.T("FolderOperation_PreflightFailed"));
                return;
            }
            var client = new FolderSubscriptionClient(context.RelayBaseUrl);
            // impactRevision accompanies the delete. A Conflict outcome is reported as a changed
            // impact, and the 60 s timeout allows a slow server-side deletion.
            var outcome = await client.DeleteFolderForEveryoneAsync(
                accessToken,
                folderId,
                impactRevision,
                TimeSpan.FromSeconds(60),
                cancelTransfers);
            // NotFound is treated like Ok: the folder no longer exists on the server, so the
            // intent is confirmed either way.
            if (outcome is SubscriptionOutcome.Ok or SubscriptionOutcome.NotFound)
            {
                _folderOperations.ConfirmDeleted(key);
                if (!IsCurrentTransferContext(context))
                {
                    return;
                }
                await CommitConfirmedFolderDeletionAsync(context, key);
                if (IsCurrentTransferContext(context))
                {
                    ShowToast(Loc.T("Main_ToastTitle_Folders"),
                        Loc.TF("Main_FolderDeletedEveryone", name));
                }
            }
            else if (outcome is SubscriptionOutcome.ServerUnreachable or SubscriptionOutcome.Error)
            {
                // An unreachable server or an error leaves the result unknown, so the intent is
                // kept as verifying, and reconciliation later either confirms it or lets it
                // expire.
                _folderOperations.SetStatus(lease, "FolderOperation_VerifyingDeletion");
                if (!IsCurrentTransferContext(context))
                {
                    return;
                }
                ApplyFolderOperationStates();
            }
            else
            {
                // Every other outcome is a definite refusal. Recording it makes the next
                // reconciliation forget the intent.
                _folderOperations.RecordRefusal(key);
                if (!IsCurrentTransferContext(context))
                {
                    return;
                }
                // Busy and Conflict get dedicated messages. Other outcomes use the shared
                // management-failure key, and when that key is null the generic message names the
                // outcome.
                var key2 = outcome switch
                {
                    SubscriptionOutcome.Busy => "Main_RemoveFolder_DeleteBusy",
                    SubscriptionOutcome.Conflict => "Main_RemoveFolder_ImpactChanged",
                    _ => LauncherHelpers.ResolveFolderManagementFailureKey(
                        outcome,
                        isDeletion: true),
                };
                ShowToast(Loc.T("Main_ToastTitle_Folders"),
                    key2 is not null ? Loc.T(key2) : Loc.TF("Main_FolderDeleteFailed", outcome.ToString()));
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn(
                "FOLDER",
                $"Delete request interrupted ({ex.GetType().Name}).");
            if (prepared)
            {
                // The verifying status is set even after a context change, because the journaled
                // intent belongs to the context that prepared it.
                _folderOperations.SetStatus(lease, "FolderOperation_VerifyingDeletion");
            }
            else if (IsCurrentTransferContext(context))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"),
                    Loc.T("FolderOperation_PreflightFailed"));
            }
        }
        finally
        {
            // Reconciliation runs after the lease is released, so a kept intent is checked now
            // instead of on the next 5 s tick.
            lease.Dispose();
            if (IsCurrentTransferContext(context))
            {
                ApplyFolderOperationStates();
                ReconcilePendingFolderDeletions();
            }
        }
    }

    private void RefreshDeviceFolderCounts()
    {
        // When no listed folder has a roster, counts is null and every device shows 0. A device
        // that no roster lists also shows 0.
        var counts = CountDeviceFolders(
            _folderViewModels.Select(folder => folder.FolderId),
            _folderSubscriptionSnapshots);
        foreach (var device in _devices)
        {
            device.FolderCount = counts is not null
                               && counts.TryGetValue(device.DeviceId, out var count)
                ? count
                : 0;
        }
    }

    internal static IReadOnlyDictionary<string, int>? CountDeviceFolders(
        IEnumerable<string> listedFolderIds,
        IReadOnlyDictionary<string, FolderSubscriptions> rosters)
    {
        // Folder and device ids are matched case-insensitively, so "A" and "a" count as one
        // folder.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var known = false;
        // For example, listed ["A","a","B"], where A's roster has d1 enabled twice and d2 disabled
        // and B has no roster, gives {d1: 1}. Had only B been listed, the result would be null.
        foreach (var folderId in listedFolderIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!rosters.TryGetValue(folderId, out var roster))
            {
                continue; // no proof for this folder; never counted as "none"
            }
            known = true;
            var enabled = roster.Devices.Where(d => d.Enabled)
                .Select(d => d.DeviceId).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var deviceId in enabled)
            {
                counts[deviceId] = counts.TryGetValue(deviceId, out var c) ? c + 1 : 1;
            }
        }
        // null signals that no listed folder had a roster, which is different from an empty map
        // where rosters exist but no device is enabled.
        return known ? counts : null;
    }

    /// <summary>Rosters and heartbeats arrive on separate channels (discovery loop
    /// vs. the relay's heartbeat aggregate), so coverage re-derives once either
    /// changes instead of waiting for the next agent status report: a roster peer
    /// whose presence lands moments after the fact turns an "unknown presence"
    /// blocker into a plain missing peer and the folder goes InSync again.</summary>
    private void RefreshRequiredPeerPresence(FolderViewModel folder, DateTimeOffset now)
    {
        // Only a fresh, verified, Synced report with no cause is re-applied. Any other report is
        // left to normal status handling.
        if (!_lastStatusByFolder.TryGetValue(folder.FolderId, out var report)
            || report.Phase != SyncPhase.Synced
            || report.Cause != SyncCause.None
            || !report.Verified
            || !FolderPresentationReducer.IsStatusReportFresh(
                _lastStatusReceivedUtcByFolder.GetValueOrDefault(folder.FolderId), now))
        {
            return;
        }

        var unknown = HasUnknownRequiredPeer(folder.FolderId, now);
        // The coverage state is stale when the report still shows a coverage gap and the last
        // wait/gap choice shown no longer matches what CoverageGapIsWait now decides.
        bool coverageStateStale = report.FleetCoverageIncomplete
            && _coverageWaitShownByFolder.TryGetValue(folder.FolderId, out var waitShown)
            && CoverageGapIsWait(report) != waitShown;
        // There are three triggers: an unknown required peer while the row shows InSync, a peer
        // wait that no longer has unknown peers, or a stale coverage classification.
        if ((unknown && folder.SyncState == FolderSyncState.InSync)
            || (!unknown && folder.SyncState == FolderSyncState.Pending
                && folder.StatusDiagnosis?.Code == "folder.peer_wait")
            || coverageStateStale)
        {
            // The stored report is replayed as a non-fresh observation, so only presence-dependent
            // parts of the row are re-derived.
            ApplyFolderStatusReport(report, isRelocalize: false, isFreshObservation: false);
        }
    }

    /// <summary>Folders and device membership arrive on separate channels
    /// (discovery loop vs. status poller), so every pass that can change either
    /// re-derives this device's own chip through this one updater.</summary>
    private UiRefreshBatch FolderStateRefresh =>
        _folderStateRefresh ??= new UiRefreshBatch(() =>
        {
            // The batch is created lazily on first use and reused, so one updater serves every
            // pass that can change folders or device membership.
            UpdateThisDeviceCoherence();
            _folderMembersView?.RefreshFoldersTitle();
        });

    /// <summary>Folder ids the server recognizes but that have no local folder
    /// binding — contact-only projections. They appear in the Folders page's
    /// non-member triage zone and are admitted by the drawer's Invitations
    /// attributes, instead of flooding the Contacts page with per-folder cards.</summary>
    private IEnumerable<string> ProjectionOnlyFolderIds() =>
        _contactStore.Current.Folders
            .Where(FolderProjectionRowPolicy.ShouldInclude)
            .Select(folder => folder.FolderId);
}
