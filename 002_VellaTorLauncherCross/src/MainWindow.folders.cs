/*
 * Decides where an incoming shared folder is placed on disk, moves an already mapped folder onto
 * another existing local copy, and removes folder mappings. Join placement goes through
 * ResolveIncomingFolderPathCollision, and the interactive join path reuses it to build its
 * suggestion. Accepting a share runs ChooseAcceptDestinationAsync first and then
 * ResolveAcceptDestinationCollisionAsync. A rebind passes through three methods: one picks a path,
 * one holds an operation lease and the per-folder pending-rebind entry, and the core validates the
 * path, enables the device on the server and runs a staged commit. Shared state is the `_folders`
 * list, `_pendingFolderRebinds` and `_accountGeneration`, which is checked again after each await
 * so work stops if the account has switched.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using QRCoder;
using Avalonia.Media.Imaging;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Data;
using System.IO.Pipes;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Core.Localization;
using Avalonia.Platform.Storage;
using VellaTor.Core.Conflicts;
using Avalonia.Threading;
using System.Text.RegularExpressions;
using Avalonia.Media;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using Avalonia.Controls;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Collections.Generic;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Notifications;
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.Input;
using VellaTor.Core.Folders;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Returns basePath unchanged when no live folder sits there or when that folder has the same
    /// id. Otherwise it returns a generated sibling path. An empty return never comes from this
    /// method; only the interactive wrapper returns empty.
    /// </summary>
    private string ResolveIncomingFolderPathCollision(string basePath, string folderId)
    {
        // Only a DIFFERENT folder at the SAME path is a conflict: joining the same folder again (basePath already the same
        // folder, e.g. a re-join or a multi-device second instance) is fine.
        var occupant = LiveFolderAt(basePath);
        // This branch applies only when no live folder holds the path but a parked folder of an
        // earlier account does. The new path must avoid existing directories, existing files and
        // every mapped LocalPath (compared case-insensitively), whatever the folder id.
        if (occupant is null && StarterFolderPlacement.HoldsPreviousAccountsFolder(basePath, ParkedFolderIds(), out var parkedFolder, folderId))
        {
            // Starter/default path held by a parked folder of an earlier account. The occupant folder itself is untouched.
            var freshPath = LauncherHelpers.GetUniqueFolderPath(
                basePath,
                path => Directory.Exists(path) || File.Exists(path) || _folders.Any(f =>
                    string.Equals(f.LocalPath, path, StringComparison.OrdinalIgnoreCase)));
            // The caller only gets the new path back, so this report is the only record that the
            // earlier account's folder was left unsynced at basePath.
            ReportPreviousAccountFolderLeftUnsynced("JOIN", basePath, parkedFolder, freshPath);
            return freshPath;
        }
        // Folder ids are compared ordinally, so ids that differ only in case count as different
        // folders and fall through to the duplicate branch below.
        if (occupant is null || string.Equals(occupant.FolderId, folderId, StringComparison.Ordinal))
        {
            return basePath;
        }
        // Unlike the parked-folder branch, mappings of this same folder id are ignored when
        // testing candidates, so the folder's own stale mapping does not block a sibling name.
        var alternate = LauncherHelpers.GetUniqueFolderPath(
            basePath,
            path => Directory.Exists(path) || File.Exists(path) || _folders.Any(f =>
                !string.Equals(f.FolderId, folderId, StringComparison.Ordinal)
                && string.Equals(f.LocalPath, path, StringComparison.OrdinalIgnoreCase)));
        // Non-interactive callers keep the generated-name result. Interactive callers route through duplicate-join policy.
        DiagLog.Step("JOIN", $"duplicate join: this profile already has a different folder at '{basePath}', so " +
            $"folder {folderId} is being created separately at '{alternate}'. The two do not share " +
            "content; if this was meant to be the same folder, remove the duplicate and re-join.");
        // Tagged so that duplicate joins, which later look like stalled sync because the copy
        // waits for a donor, can be found in telemetry.
        Telemetry.CaptureNotice(
            "Duplicate join: a joined folder collided with a different folder already at the same path, " +
            "so a separate copy was created alongside it. It starts empty and will wait for a donor " +
            "indefinitely, which reads as broken sync.", "launcher-join", new[] { "launcher-duplicate-join-ghost" });
        // The alternate is a separate folder next to the occupant. The two share no content.
        return alternate;
    }

    /// <summary>
    /// Returns the chosen local path, or an empty string when the user declines or cancels the
    /// picker. In both empty cases a user log line says that no local folder was set up.
    /// </summary>
    private async Task<string> ResolveIncomingFolderPathCollisionInteractiveAsync(
        string basePath, string folderId, string displayName)
    {
        // Null ids, paths and names are mapped to empty strings before the occupant lookup, so
        // FindOccupant never receives null fields.
        var occupant = DuplicateJoinResolution.FindOccupant(
            basePath, folderId,
            _folders.Select(f => new MappedFolder(f.FolderId ?? string.Empty, f.LocalPath ?? string.Empty,
                f.DisplayName ?? string.Empty)));
        // With no occupant, the headless rules still apply, including the detour around a parked
        // folder of a previous account.
        if (occupant is null)
        {
            return ResolveIncomingFolderPathCollision(basePath, folderId);
        }
        // Suggestion preserves the same safety rules as headless join.
        var suggestedPath = ResolveIncomingFolderPathCollision(basePath, folderId);
        DuplicateJoinChoice choice;
        try
        {
            // Any exception while building or showing the dialog leads to the suggested separate
            // path, never to the occupied basePath.
            var dialog = new DuplicateJoinDialog(occupant, displayName, suggestedPath);
            await dialog.ShowDialog(this);
            choice = dialog.Choice;
        }
        catch (Exception ex)
        {
            // UI failure is not consent; fall back to the separate suggested folder.
            DiagLog.Fail("JOIN", "duplicate-dialog",
                $"could not show the duplicate-join chooser: {ex.Message}");
            Telemetry.CaptureError("Duplicate-join chooser failed to open; fell back to creating a separate folder.", ex);
            return suggestedPath;
        }
        // Only KeepBothAtSuggested and a confirmed UseDifferentLocation produce a non-empty path.
        // Cancel and any other enum value return empty.
        switch (choice)
        {
            case DuplicateJoinChoice.KeepBothAtSuggested:
                AppendUserLog($"Join '{displayName}': kept both folders — the joined one was created at '{suggestedPath}' " +
                    $"beside the existing '{occupant.DisplayName}'. They do not share content.");
                return suggestedPath;

            case DuplicateJoinChoice.UseDifferentLocation:
            {
                // The picker starts at basePath when it exists and at the default folder
                // otherwise.
                var picked = await PickJoinDestinationAsync(basePath);
                if (string.IsNullOrWhiteSpace(picked))
                {
                    // Cancelling the picker leaves the joined folder on the account without a local copy. Do not add it at the
                    // duplicate path and do not silently rebind to a folder the user did not pick.
                    AppendUserLog($"Join '{displayName}': no location chosen, so no local folder was set up.");
                    return string.Empty;
                }
                // The pick is run through the same collision rules, so a pick that lands on
                // another folder or on a parked folder of an earlier account is moved to a
                // generated sibling.
                var resolved = ResolveIncomingFolderPathCollision(picked, folderId);
                // The toast fires only when the pick was moved because of a previous account's
                // parked folder. That means the resolved path differs, no live folder is at the
                // pick, and a parked folder holds it.
                if (!StarterFolderPlacement.SamePath(resolved, picked)
                    && LiveFolderAt(picked) is null
                    && StarterFolderPlacement.HoldsPreviousAccountsFolder(picked, ParkedFolderIds(), out _, folderId))
                {
                    ShowToast(Loc.T("Main_ToastTitle_Folders"),
                        Loc.TF("Dash_PreviousAccountFolderNotSyncing", picked));
                }
                AppendUserLog($"Join '{displayName}': chose a different location — '{resolved}'.");
                return resolved;
            }
            // Default shares the Cancel handling, so an unexpected choice never creates a second
            // folder at basePath.
            case DuplicateJoinChoice.Cancel:
            default:
                AppendUserLog($"Join '{displayName}': declined to add a second folder at '{basePath}'. The share is on " +
                    "your account; you can give it a location later.");
                DiagLog.Step("JOIN",
                    $"duplicate join declined by the user for folder {folderId}; no local folder created");
                return string.Empty;
        }
    }

    /// <summary>
    /// Ask for an accept destination until the shared policy resolves a usable one.
    /// </summary>
    private async Task<string?> ChooseAcceptDestinationAsync(string displayName, string defaultDestination)
    {
        while (true)
        {
            AcceptShareDestinationChoice choice;
            try
            {
                // A new dialog is built on each pass, so after an unusable answer the user sees
                // the chooser again from the start.
                var dialog = new AcceptShareDestinationDialog(displayName, defaultDestination);
                await dialog.ShowDialog(this);
                choice = dialog.Choice;
            }
            catch (Exception ex)
            {
                // UI failure is not a cancellation; pick the conservative default.
                DiagLog.Fail("JOIN", "accept-destination-dialog",
                    $"could not show the accept-destination chooser: {ex.Message}");
                Telemetry.CaptureError(
                    "Accept-share destination chooser failed to open; the default incoming folder was used.", ex);
                // When the dialog itself fails, the caller gets the default destination rather
                // than null.
                return defaultDestination;
            }

            // The folder picker opens only for ChooseDifferentLocation. For every other choice
            // `picked` is null and Resolve decides from the choice and default alone.
            string? picked = choice == AcceptShareDestinationChoice.ChooseDifferentLocation
                ? await PickJoinDestinationAsync(defaultDestination)
                : null;
            var destination = AcceptShareDestination.Resolve(choice, defaultDestination, picked);
            // A null result means this round gave no usable destination, so the chooser is shown
            // again.
            if (destination is not null)
            {
                return destination;
            }
            // No usable destination yet; ask again.
        }
    }

    /// <summary>
    /// Resolve an already accepted destination after existing mappings and occupied roots are known.
    /// Returns null when the user backs out.
    /// </summary>
    private async Task<AcceptShareDestinationResolution?> ResolveAcceptDestinationCollisionAsync(
        string basePath, string folderId, string displayName, bool nonInteractive)
    {
        // A blank basePath trims to empty, skips the loop and returns null with no collision
        // check. A path picked later is trimmed and checked to be non-blank, so the loop condition
        // stays true until a return.
        var candidate = basePath.Trim();
        while (candidate.Length > 0)
        {
            // The folder walk is independent of UI state; keep it off the UI thread. Snapshot the folder list so a live
            // /folders refresh cannot mutate it mid-walk.
            var folderSnapshot = _folders.ToArray();
            var (kind, freshSibling) = await Task.Run(() =>
                AcceptShareDestinationCollisionResolver.Resolve(candidate, folderSnapshot, folderId));
            if (kind == AcceptShareDestinationCollisionKind.None)
            {
                // No collision, so the trimmed candidate is used as-is and is not a duplicate.
                return new AcceptShareDestinationResolution(candidate, IsDuplicate: false);
            }
            // In headless mode the resolver's fresh sibling is always taken, and the result is
            // never marked as a duplicate.
            if (nonInteractive)
            {
                // Headless/default flow never duplicates into an occupied root.
                DiagLog.Step(
                    "JOIN",
                    $"accept destination occupied at '{candidate}'; using '{freshSibling}' in headless flow");
                return new AcceptShareDestinationResolution(freshSibling, IsDuplicate: false);
            }

            // The dialog is given the collision kind and the fresh sibling so it can describe the
            // conflict and offer the sibling.
            var dialog = new AcceptShareDestinationCollisionDialog(displayName, candidate, kind, freshSibling);
            await dialog.ShowDialog(this);
            if (dialog.Choice == AcceptShareDestinationCollisionChoice.ChooseDifferentLocation)
            {
                // Cancelling this picker returns null, which means the user backed out. The
                // candidate from before the picker is not used.
                var picked = await PickJoinDestinationAsync(candidate);
                if (string.IsNullOrWhiteSpace(picked))
                {
                    return null; // backed out of the folder picker
                }
                candidate = picked.Trim();
                continue; // re-check the fresh pick
            }
            // Every other choice, including any that create a duplicate, is turned into a
            // resolution by the shared policy and not by this method.
            return AcceptShareDestination.ResolveCollision(dialog.Choice, kind, candidate, freshSibling);
        }
        return null;
    }

    /// <summary>
    /// Returns true when the directory lists at least one file or subdirectory. Any failure, such
    /// as a missing or unreadable directory, also gives true, so callers that need an empty target
    /// refuse it.
    /// </summary>
    private static bool DirectoryHasEntries(string path)
    {
        try
        {
            return Directory.EnumerateFileSystemEntries(path).Any();
        }
        catch
        {
            // Ambiguous listing is treated non-empty.
            return true;
        }
    }

    /// <summary>
    /// Returns the picked folder's local path, or an empty string when the picker is cancelled,
    /// returns nothing, or returns an item without a local path.
    /// </summary>
    private async Task<string> PickJoinDestinationAsync(string startPath)
    {
        // QA knob.
        if (QaPickerBridge.TryDequeue(QaPickerBridge.PickKind.Folder, out var prePicked))
        {
            return prePicked;
        }
        // A missing startPath falls back to the default folder, so the picker never starts at a
        // path that does not exist.
        var suggestedPath = Directory.Exists(startPath)
            ? startPath
            : LauncherHelpers.GetDefaultFolder();
        var provider = StorageProvider;
        var options = new FolderPickerOpenOptions
        {
            Title = Loc.T("Main_Picker_SelectLocalFolderForShared"),
            SuggestedStartLocation = await provider.TryGetFolderFromPathAsync(suggestedPath)
        };

        var folders = await provider.OpenFolderPickerAsync(options);
        // A null result list and an empty one are both treated as a cancel.
        var folder = folders?.FirstOrDefault();
        var localPath = folder?.TryGetLocalPath();
        // This condition is true only when an item was picked, so the warning and notice separate
        // that case from a real cancel even though both return empty.
        if (folder is not null && string.IsNullOrWhiteSpace(localPath))
        {
            // A picked item with no local path would otherwise look like a cancelled picker.
            DiagLog.Warn("JOIN", $"folder picker returned no local path for '{folder.Name}'");
            Telemetry.CaptureNotice(
                "The folder picker returned an item with no usable local path, so choosing a join destination was " +
                "indistinguishable from cancelling the picker.",
                FolderUpdatesRoute, new[] { "folder-picker-no-local-path-join-destination" });
        }
        return localPath ?? string.Empty;
    }

    /// <summary>
    /// Entry point for pointing a mapped folder at a different existing local copy. It returns
    /// early if another folder operation is busy, and it hands a folder id this device does not map
    /// to a separate handler.
    /// </summary>
    private async Task RebindFolderToExistingLocalCopyAsync(string? requestedFolderId)
    {
        if (RefuseWhileFolderOperationBusy(requestedFolderId))
        {
            return;
        }
        // The id is trimmed but then matched ordinally, so a case difference means the folder is
        // not found here.
        var folderId = (requestedFolderId ?? string.Empty).Trim();
        var existing = _folders.FirstOrDefault(folder =>
            string.Equals(folder.FolderId, folderId,
                StringComparison.Ordinal));
        if (existing is null)
        {
            await HandleRebindOfFolderNotOnThisDeviceAsync(folderId);
            return;
        }
        // The account generation is captured before the picker opens, so an account switch while
        // the picker is up is caught by the later checks.
        var selectedAccount = _accountGeneration.Capture();
        var originalPath = existing.LocalPath;
        // QA knob; returned value still goes through admission.
        string? selectedPath;
        if (QaPickerBridge.TryDequeue(
            QaPickerBridge.PickKind.Folder,
            out var prePicked))
        {
            selectedPath = prePicked;
        }
        else
        {
            var suggestedPath = Directory.Exists(existing.LocalPath)
                ? existing.LocalPath
                : LauncherHelpers.GetDefaultFolder();
            var provider = StorageProvider;
            var options = new FolderPickerOpenOptions
            {
                Title = Loc.T("Dash_UseExistingLocalCopy"),
                SuggestedStartLocation = await provider.TryGetFolderFromPathAsync(suggestedPath)
            };
            var folders = await provider.OpenFolderPickerAsync(options);
            // Cancelling gives an empty path, which the core treats as nothing to do.
            selectedPath = folders.FirstOrDefault()?.TryGetLocalPath() ?? string.Empty;
        }
        // The root-binding preflight runs only on Windows. On other systems every root is reported
        // Safe.
        await RebindFolderToSelectedLocalCopyAsync(
            existing,
            selectedPath,
            selectedAccount,
            originalPath,
            OperatingSystem.IsWindows()
                ? root => RootBindingPreflightProcess.CheckAsync(root)
                : _ => Task.FromResult(RootBindingCheck.Safe));
    }

    /// <summary>
    /// Owns the locks around a rebind: an operation lease for this folder and an entry in
    /// `_pendingFolderRebinds`. Both are held until the core proves the commit or returns,
    /// whichever comes first.
    /// </summary>
    private async Task RebindFolderToSelectedLocalCopyAsync(
        FolderEntry existing,
        string? selectedPath,
        long selectedAccount,
        string originalPath,
        Func<string, Task<RootBindingCheck>> checkRoot)
    {
        // A rebind requested under an account that is no longer current is dropped before any lock
        // is taken.
        if (!_accountGeneration.IsCurrent(selectedAccount))
        {
            return;
        }
        var operationContext = CaptureTransferContext();
        using var lease = BeginFolderOperation(operationContext, [existing.FolderId], "Access_Toast_Busy");
        // A null lease means another folder operation already holds this folder.
        if (lease is null)
        {
            return;
        }
        // If the add fails, a rebind for the same folder is already pending. The new lease is
        // released at once so the earlier rebind keeps sole control.
        if (!_pendingFolderRebinds.Add(existing.FolderId))
        {
            lease.Dispose();
            ApplyFolderOperationStates();
            ShowToast(
                Loc.T("Main_ToastTitle_Folders"),
                Loc.T("FolderOperation_WaitForRequest"));
            return;
        }
        // The agent start epoch is bumped and session eligibility is recomputed after the folder
        // enters the pending set.
        Interlocked.Increment(ref _agentStartRequestEpoch);
        UpdatePendingFolderSessionEligibility();
        var rebindReleased = false;
        // Can be called more than once. The core calls it early once the commit is proven, and the
        // finally block calls it again, but the flag lets the release steps run only once.
        void ReleaseRebind()
        {
            if (rebindReleased)
            {
                return;
            }
            rebindReleased = true;
            _pendingFolderRebinds.Remove(existing.FolderId);
            lease.Dispose();
            UpdatePendingFolderSessionEligibility();
        }
        try
        {
            await RebindFolderToSelectedLocalCopyCoreAsync(
                existing, selectedPath, selectedAccount, originalPath,
                checkRoot, ReleaseRebind);
        }
        finally
        {
            ReleaseRebind();
            // Folder operation states are reapplied only if the transfer context captured at the
            // start is still current.
            if (IsCurrentTransferContext(operationContext))
            {
                ApplyFolderOperationStates();
            }
        }
    }

    /// <summary>
    /// Validates the chosen path, enables this device for the folder on the server, writes the
    /// agent session for the new root and runs the staged commit. It returns after showing a toast
    /// on each refusal.
    /// </summary>
    private async Task RebindFolderToSelectedLocalCopyCoreAsync(
        FolderEntry existing,
        string? selectedPath,
        long selectedAccount,
        string originalPath,
        Func<string, Task<RootBindingCheck>> checkRoot,
        Action releaseRebind)
    {
        // Evaluated after each await because the account can change during any of them. When it
        // has changed, the method returns without a toast.
        bool IsSelectedAccountCurrent() => _accountGeneration.IsCurrent(selectedAccount);

        var folderId = existing.FolderId;
        if (!IsSelectedAccountCurrent())
        {
            return;
        }
        var currentRoot = existing.LocalPath;
        selectedPath = selectedPath?.Trim() ?? string.Empty;
        if (selectedPath.Length == 0)
        {
            return; // folder picker cancelled — nothing to do
        }
        // A path flagged by IsInternalVellatorPath is refused with the generic failure toast
        // before any probing.
        if (IsInternalVellatorPath(selectedPath))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                Loc.T("Main_RebindFailed"));
            return;
        }
        // The probe runs access, emptiness, overlap and active-root checks on the path together
        // with a two-second limit. Any state other than Success is treated as a failure.
        var activeRoots = ActiveRootPaths(folderId);
        var validation = await FolderPathAccessProbe.Shared.RunAsync(
            selectedPath,
            path => (
                accessible: FolderUiHelpers.IsFolderAccessible(path),
                empty: FolderUiHelpers.IsEmptyFolder(path),
                relation: SyncRootOverlapPolicy.Classify(currentRoot, path),
                conflict: SyncRootOverlapPolicy.FindActiveRootConflict(
                    path, currentRoot, activeRoots)),
            TimeSpan.FromSeconds(2),
            true,
            "rebind-validate-root",
            true,
            true);
        if (!IsSelectedAccountCurrent())
        {
            return;
        }
        // A probe that did not succeed and an inaccessible folder both end with
        // the same generic failure toast.
        if (validation.State != FolderPathProbeState.Success
            || !validation.Value.accessible)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                Loc.T("Main_RebindFailed"));
            return;
        }
        // Both the same path and a path nested with the current root are refused, each with its
        // own message.
        if (validation.Value.relation != SyncRootRelation.None)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                validation.Value.relation == SyncRootRelation.SamePath
                    ? Loc.T("Main_RebindSamePath")
                    : Loc.T("Main_RebindOverlappingCurrentPath"));
            return;
        }
        if (validation.Value.conflict is not null)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                SyncRootOverlapPolicy.Describe(validation.Value.conflict));
            return;
        }
        // When the user does not confirm a pick near a previous account's folder, the rebind stops
        // silently.
        if (!await ConfirmPickNearPreviousAccountsFolderAsync(
            "FOLDER-REBIND", selectedPath, folderId,
            IsSelectedAccountCurrent))
        {
            return;
        }

        var rootCheck = await checkRoot(selectedPath);
        if (!IsSelectedAccountCurrent())
        {
            return;
        }
        // A refused binding and an unavailable check both stop the rebind, each with its own
        // diagnosis text.
        if (rootCheck != RootBindingCheck.Safe)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                Loc.T(rootCheck == RootBindingCheck.BindingRefused
                    ? "FolderDiagnosis_Why_RootBinding"
                    : "FolderDiagnosis_RootCheckUnavailable"));
            return;
        }

        // Rebind enables this device, so it must target the configured instance.
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (rawServerUrl.Length == 0
            || !Uri.TryCreate(rawServerUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                Loc.T("Main_ServerUrlInvalidCheckSettings"));
            return;
        }
        var session = await EnsureBootstrapSessionAsync(
            rawServerUrl);
        if (!IsSelectedAccountCurrent())
        {
            return;
        }
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                Loc.T("Main_CouldntReachServerSetup"));
            return;
        }
        // The server call enabling this device for the folder has a 15-second limit. Anything
        // other than Succeeded stops the rebind before any local binding starts.
        var relay = new FolderSubscriptionClient(
            RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl));
        var toggle = await relay.SetDeviceEnabledAsync(
            session.AccessToken, folderId, _deviceId, true, TimeSpan.FromSeconds(15));
        if (!IsSelectedAccountCurrent())
        {
            return;
        }
        if (toggle != SubscriptionOutcome.Succeeded)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                Loc.T("Main_RebindFailed"));
            return;
        }

        // The binding is disposed when the method ends. Disposing it early on a failure lets
        // RollbackRestored choose between the no-changes message and the recovery-retained
        // message.
        using var binding = FolderServiceBinding.Begin(
            selectedPath, folderId, recognized: true);
        if (binding.Result == FolderServiceBindingResult.Refused)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_RebindFailed"));
            return;
        }
        var commitContext = CaptureTransferContext();
        // The folder's list position and whether it was known live are captured before the commit,
        // so the activation stage receives the values from before any list changes.
        var originalIndex = _folders.IndexOf(existing);
        var folderWasKnownLive = _knownLiveServerFolderIds.Contains(folderId);
        FolderEntry? activatedEntry = null;
        // Used as the commit guard. It requires both the captured account and the transfer context
        // at commit time to still be current.
        bool UseRoot() => IsSelectedAccountCurrent() && IsCurrentTransferContext(commitContext);
        if (!UseRoot())
        {
            binding.PreserveForRecovery();
            return;
        }
        binding.PreserveForRecovery(); // the replacement root now owns the placement

        // The agent session is written for the new root. If that fails, nothing has been committed
        // yet, and the binding is rolled back.
        if (!_auth.WriteAgentAuthSession(
                session.AccessToken,
                session.AccessTokenExpiresAtUtc,
                session.RefreshToken,
                session.RefreshTokenExpiresAtUtc,
                selectedPath,
                _deviceId,
                _verifiedUserId,
                persistAsAccountPrincipal: true,
                scheduleRecovery: true,
                serverUrl: session.ServerUrl))
        {
            binding.Dispose();
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                Loc.T(binding.RollbackRestored
                    ? "Main_RebindFailedNoChanges"
                    : "Main_RebindRecoveryRetained"));
            return;
        }
        // The stages are passed in this order: reconcile root and bootstrap, early key refresh,
        // agent adoption, guard, entry activation, lifecycle transition, record save, key receipt.
        // The commit runner decides how each false result or exception is treated.
        var result = await FolderRebindCommitStages.RunAsync(
            () => ReconcileWorkingRootAndBootstrapThenInvalidationAsync(
                folderId, emitSuccessDiagnostic: false),
            async () =>
            {
                try
                {
                    await FolderKeyBootstrap.RefreshAndAcceptDecidedOffersAsync(
                        session.AccessToken, acceptableFolderIds: [folderId],
                        candidateUserIds: _currentUserIds);
                    return true;
                }
                catch (Exception ex)
                {
                    // A failed early key refresh only reports false and records the exception
                    // type. The message notes that the later normal key refresh can still retry.
                    DiagLog.Fail("REBIND", "early-key-refresh", ex.GetType().Name);
                    Telemetry.CaptureError(
                        $"Early folder-key refresh failed after rebinding {FolderAnchor(folderId)}. The subsequent normal key refresh remains eligible to retry.",
                        ex);
                    return false;
                }
            },
            async () =>
            {
                // Adoption takes up to two rounds. Each round has an accept call, then a confirm
                // call that checks the expected root, then a wait if the agent result is
                // Uncertain. For example, if the first accept times out, the confirm is Uncertain
                // and the wait fails, a second accept returning Accepted still gives true.
                var accepted = await AgentRuntimeController.AcceptProvisionalFolderIdIfCurrentAsync(
                    FolderRoute, folderId);
                if (accepted == AgentCommandResult.Accepted)
                {
                    return true;
                }
                DiagLog.Fail("REBIND", "adopt-result", accepted.ToString());
                // Timeout can happen after agent applied root. Compare authoritative private IPC identity before rollback;
                // proof names expected root too.
                var reconciled = await AgentRuntimeController.ConfirmAcceptedFolderResultAsync(
                    FolderRoute, accepted, folderId, selectedPath);
                if (reconciled == AgentCommandResult.Accepted)
                {
                    return true;
                }
                if (reconciled != AgentCommandResult.Uncertain)
                {
                    return false;
                }
                if (await WaitForUncertainAgentStartAsync(folderId, selectedPath))
                {
                    return true;
                }
                accepted = await AgentRuntimeController.AcceptProvisionalFolderIdIfCurrentAsync(
                    FolderRoute, folderId);
                if (accepted == AgentCommandResult.Accepted)
                {
                    return true;
                }
                DiagLog.Fail("REBIND", "adopt-result-final", accepted.ToString());
                reconciled = await AgentRuntimeController.ConfirmAcceptedFolderResultAsync(
                    FolderRoute, accepted, folderId, selectedPath);
                if (reconciled == AgentCommandResult.Accepted)
                {
                    return true;
                }
                return reconciled == AgentCommandResult.Uncertain
                    && await WaitForUncertainAgentStartAsync(folderId, selectedPath);
            },
            UseRoot,
            () =>
            {
                // Activation succeeds only when an entry comes back for the accepted placement.
                activatedEntry = ActivateRootCandidateForAcceptedPlacement(
                    folderId, originalIndex, existing, folderWasKnownLive);
                return activatedEntry is not null;
            },
            () => TransitionPersistedFolderE2eLifecycleForCommit(),
            () => SaveFolderRecordsAsyncForCommit(),
            async () =>
            {
                try
                {
                    // The receipt holds only if keys load and this folder's id is among the
                    // installed key ids. Any exception counts as no receipt.
                    var confirmedKeys = await TryLoadFolderKeysAsync(
                        session.AccessToken);
                    return confirmedKeys is not null
                        && InstalledFolderKeyIds().Contains(folderId);
                }
                catch (Exception ex)
                {
                    DiagLog.Fail(
                        "REBIND", "key-hydration-receipt",
                        ex.GetType().Name);
                    return false;
                }
            });
        // If another operation superseded this one, the binding is kept for recovery and no
        // message is shown.
        if (result.Status == FolderRebindCommitStatus.Superseded)
        {
            binding.PreserveForRecovery();
            return;
        }
        // When Retained, the folder views are refreshed and the user is told recovery state was
        // kept.
        if (result.Status == FolderRebindCommitStatus.Retained)
        {
            RefreshFolderViewModels();
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                Loc.T("Main_RebindRecoveryRetained"));
            return;
        }
        if (result.Status == FolderRebindCommitStatus.Failed)
        {
            // Only the error's type name is logged. "unknown" is used when no exception was
            // recorded.
            DiagLog.Fail("REBIND", "commit",
                result.Error?.GetType().Name ?? "unknown");
            binding.Dispose();
            RefreshFolderViewModels();
            ShowToast(Loc.T("Main_ToastTitle_Folders"),
                Loc.T(binding.RollbackRestored
                    ? "Main_RebindFailedNoChanges"
                    : "Main_RebindRecoveryRetained"));
            return;
        }
        // Release the gate only after the commit has been proven.
        releaseRebind();
        try
        {
            // A failure to start the agent is logged and reported, but the commit stands and the
            // success log and toast still follow.
            StartAgentsForDiscoveredFolders(session.AccessToken);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("REBIND", "start-agent", ex.GetType().Name);
            Telemetry.CaptureError(
                $"Folder rebind committed but its agent did not start for folder {folderId}.", ex);
        }
        AppendUserLog(
            $"Folder '{existing.DisplayName}' now uses the existing local copy at '{selectedPath}'. " +
            $"The previous local folder '{existing.LocalPath}' was left untouched.");
        ShowToast(Loc.T("Main_ToastTitle_Folders"),
            Loc.TF("Main_RebindSuccess",
                existing.DisplayName, selectedPath));
    }

    /// <summary>
    /// Stops and clears runtime state for the folder, then removes its mapping under the current
    /// account generation. Ids are matched case-insensitively: with "AbC" mapped and "abc" passed,
    /// both identities are stopped.
    /// </summary>
    private void RemoveFolder(string folderId)
    {
        var stoppedIdentities = _folders
            .Where(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase))
            .Select(folder => folder.FolderId)
            .Append(folderId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // All sync-check proofs are invalidated before any process is stopped.
        foreach (var stoppedFolderId in stoppedIdentities)
        {
            InvalidateSyncCheckProof(stoppedFolderId);
        }
        foreach (var stoppedFolderId in stoppedIdentities)
        {
            _folderRunner.StopProcessForFolder(stoppedFolderId);
            _folderRunner.ClearFolderRuntimeState(stoppedFolderId);
            _folderKeyOfferWatch.Clear(stoppedFolderId);
        }
        var removed = false;
        // The generation is captured again on each pass, and the loop repeats until
        // TryExecuteIfCurrent reports true, so an account switch between capture and execution
        // leads to another try.
        while (!removed)
        {
            var generation = _accountGeneration.Capture();
            removed = _accountGeneration.TryExecuteIfCurrent(generation, () =>
            {
                if (_folders.Any(folder =>
                    string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase)))
                {
                    // The E2E lifecycle is advanced only when a matching mapping actually exists
                    // at removal time.
                    AdvanceFolderE2eLifecycle();
                }
                _folders.RemoveAll(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
                return true;
            });
        }
    }

    /// <summary>
    /// Saves the removal intent first. If that fails, the mapping stays and false is returned, so
    /// the in-memory removal never gets ahead of the saved intent.
    /// </summary>
    private bool RemoveFolderAndQueuePersistence(string folderId)
    {
        if (!_folderRemovalPersistence.MarkPending(folderId))
        {
            ReportFolderRemovalIntentPersistenceFailure(folderId);
            return false;
        }

        RemoveFolder(folderId);
        RefreshFolderViewModels();
        return true;
    }

    private void ReportFolderRemovalIntentPersistenceFailure(string folderId)
    {
        AppendUserLog(
            $"Could not safely save the removal of folder '{folderId}', so its local mapping was kept for retry; " +
            "no local files were deleted.");
        // Both a user log line and a notice are emitted, and each says that no local files were
        // deleted.
        Telemetry.CaptureNotice(
            $"Folder removal intent could not be persisted for {folderId}; the local mapping was kept.",
            "launcher-sync",
            ["launcher-folder-removal-intent-write-failed"]);
    }

    /// <summary>
    /// The name comes from the first non-blank source in this order: the mapped folder, the
    /// projected folder, then the view model. If all are blank, the folder id itself is shown.
    /// </summary>
    private string ResolveFolderUserFacingName(string folderId)
    {
        return new string?[]
            {
                _folders.FirstOrDefault(folder => folder.FolderId == folderId)?.DisplayName,
                ResolveProjectedFolder(folderId)?.DisplayName,
                _folderViewModels.FirstOrDefault(folder => folder.FolderId == folderId)?.DisplayName
            }
            .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name))
            ?? folderId;
    }

    /// <summary>
    /// A null verified id gives an empty string, and surrounding whitespace is trimmed.
    /// </summary>
    private string GetConfiguredUserId()
    {
        // Same-user and historical ownership use only live /me verification; a refresh-reported id or local file cannot stand
        // in.
        return _verifiedUserId?.Trim() ?? string.Empty;
    }
}
