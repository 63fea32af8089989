/*
 * Resolves relay access tokens for folders, keeps the in-memory folder list consistent, and
 * activates folders the user adds or joins. It also moves end-to-end folder keys through invites:
 * the inviter wraps the key under a random secret carried in the join link, and the joiner unwraps
 * it and stores it. It adds server folders enabled for this device to the local list, and re-arms
 * or acknowledges key envelopes on the relay. The methods share the window's `_folders` list, the
 * key store and the runtime park and opt-out tables. Each long async step captures an account
 * generation or lease first and re-checks it after every await, so an answer that arrives after an
 * account switch, a close or a cancellation is dropped instead of recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Picks the token source from the captured lookup: with no owner it asks for the current
    /// account's relay token for the lookup's token; with an owner it asks for that owner's folder
    /// token. ConfigureAwait(false) lets the continuations run off the UI thread.
    /// </summary>
    async Task<string?> GetAccessTokenForFolder(string folderId, string requestUrl)
    {
        var (token, owner) = await CaptureFolderAccessLookupAsync(folderId, requestUrl).ConfigureAwait(false);
        if (owner == null)
            return await _auth.GetCurrentFolderAccessTokenForRelayAsync(token).ConfigureAwait(false);
        return await _auth.GetFolderAccessTokenForRelayAsync(owner, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Splits on both separator characters and drops empty segments, so "a//b/" is checked as "a"
    /// and "b". The method returns true as soon as any one segment is a service directory according
    /// to SyncPathSafety.
    /// </summary>
    private static bool IsInternalVellatorPath(string localPath)
    {
        if (string.IsNullOrWhiteSpace(localPath))
        {
            return false;
        }

        return localPath
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .Any(SyncPathSafety.IsServiceDirectorySegment);
    }

    // Reconciles a folder list back to its invariants: no empty paths, no empty ids,
    // at most one entry per server folder id (the first occurrence — the newest, the
    // UI keeps it at the top — wins and the paired local path comes with it).
    internal static System.Collections.Generic.List<FolderEntry> NormalizeFolderEntries(
        System.Collections.Generic.IEnumerable<FolderEntry>? folders)
    {
        // A null input gives an empty list, never null, so callers can assign the result straight
        // back to `_folders`.
        if (folders is null)
        {
            return new System.Collections.Generic.List<FolderEntry>();
        }

        var result = new System.Collections.Generic.List<FolderEntry>();
        // Maps each kept folder id to its index in `result`, so a later duplicate can replace that
        // slot in place. Comparison is ordinal, so ids that differ only in case are treated as
        // different folders.
        var seenFolderIds = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

        foreach (var folder in folders)
        {
            // Both fields are trimmed before the blank check. An entry that lacks either field is
            // dropped silently instead of being repaired.
            var localPath = (folder.LocalPath ?? string.Empty).Trim();
            var folderId = (folder.FolderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(localPath) || string.IsNullOrWhiteSpace(folderId))
            {
                continue;
            }

            // Falls back in order to the trimmed own name, then the last path segment, then the
            // localized default. A path ending in a separator, such as "/home/u/Photos/", gives an
            // empty file name from Path.GetFileName, so it lands on the default.
            var displayName = string.IsNullOrWhiteSpace(folder.DisplayName)
                ? Path.GetFileName(localPath)
                : folder.DisplayName.Trim();

            var normalized = folder with
            {
                LocalPath = localPath,
                FolderId = folderId,
                DisplayName = string.IsNullOrWhiteSpace(displayName)
                    ? VellaTor.Core.Localization.Loc.T("Main_SharedFolderDefault")
                    : displayName
            };
            // Records compare by value, so when trimming changed nothing the original instance is
            // kept instead of the equal copy.
            if (normalized == folder)
            {
                normalized = folder;
            }

            if (!seenFolderIds.TryGetValue(folderId, out var existingIndex))
            {
                seenFolderIds[folderId] = result.Count;
                result.Add(normalized);
                continue;
            }

            // Duplicate server id. The user's ADDITION keeps its position (it is
            // newest first); only the auto-discovery placeholder already sitting
            // there yields its slot to a real creation or acceptance record.
            if (result[existingIndex].AutoDiscovered && !normalized.AutoDiscovered)
            {
                // The replacement keeps the slot, so the list order is unchanged. In every other
                // duplicate case the later entry is discarded, together with its local path.
                result[existingIndex] = normalized;
            }
        }

        return result;
    }

    /// <summary>
    /// Convenience form with no cancellation and not paused; only `received` varies.
    /// </summary>
    Task<bool> UpsertAndActivateFolderAsync(
        string localPath,
        string folderId,
        string displayName,
        bool received = false) =>
        UpsertAndActivateFolderCoreAsync(localPath, folderId, displayName, received, CancellationToken.None);

    /// <summary>
    /// Used where the caller can cancel and may want the folder registered already paused;
    /// `received` is always false here.
    /// </summary>
    Task<bool> UpsertAndActivateFolderWithCancellationAsync(
        string localPath,
        string folderId,
        string displayName,
        CancellationToken cancellationToken,
        bool paused = false) =>
        UpsertAndActivateFolderCoreAsync(localPath, folderId, displayName, received: false, cancellationToken, paused: paused);

    /// <summary>
    /// Pending-join activation always marks the entry as received.
    /// </summary>
    Task<bool> UpsertAndActivateFolderForPendingJoinAsync(
        string localPath,
        string folderId,
        string displayName,
        CancellationToken cancellationToken) =>
        UpsertAndActivateFolderCoreAsync(
            localPath,
            folderId,
            displayName,
            received: true,
            cancellationToken);

    /// <summary>
    /// The order is: cancel any durable removal intent, create and probe the root, record the
    /// service binding, clear runtime parking, merge the entry into `_folders` at the top,
    /// normalize, and refresh the views. After each await the method re-checks cancellation and
    /// `isCurrent`, and after the disk steps also closing and the account generation. It returns
    /// false as soon as any check fails and true only once the entry is in the list.
    /// </summary>
    async Task<bool> UpsertAndActivateFolderCoreAsync(
        string localPath,
        string folderId,
        string displayName,
        bool received,
        CancellationToken cancellationToken,
        Func<bool>? isCurrent = null,
        bool paused = false)
    {
        // Checked before any side effect, so a flow that is already stale touches neither the
        // removal store nor the disk.
        if (cancellationToken.IsCancellationRequested || isCurrent?.Invoke() == false)
        {
            return false;
        }

        // Runs before the disk is touched. A false answer aborts the activation with a user log
        // line and a telemetry notice, and leaves the folder list unchanged.
        var localRemovalPending = await _folderRemovalPersistence.CancelPendingAsync(folderId, isCurrent);
        if (cancellationToken.IsCancellationRequested || isCurrent?.Invoke() == false)
        {
            return false;
        }

        if (!localRemovalPending)
        {
            AppendUserLog($"Could not safely reactivate folder '{folderId}' because its earlier removal is still pending; no local files were deleted.");
            Telemetry.CaptureNotice(
                $"Folder {folderId} could not be reactivated because its durable removal intent could not be cancelled.",
                "launcher-sync",
                "launcher-folder-removal-cancel-failed");
            return false;
        }

        // Captured before the first disk probe, so the later IsCurrent checks detect an account
        // switch that happened while the probes were awaiting.
        var entryGeneration = _accountGeneration.Capture();
        // Creates the directory if it can, then reports whether it exists, within two seconds. A
        // timed-out or failed probe does not stop the activation; its answer only feeds
        // RootEstablished below.
        var rootProbe = await FolderPathAccessProbe.Shared.RunAsync<bool>(
            localPath,
            path =>
            {
                try { Directory.CreateDirectory(path); } catch { /* probed below */ }
                return Directory.Exists(path);
            },
            TimeSpan.FromSeconds(2),
            requestBudgetBounded: true,
            nonFatalDetail: "upsert-create-root",
            rechecks: true,
            cooldown: true);
        // cancellationToken covers the deliberate stale-flow class; the closing
        // and generation checks cover a window surviving across an ownership
        // boundary that did not cancel it — both are just as stale to record.
        if (cancellationToken.IsCancellationRequested || _isClosing
            || !_accountGeneration.IsCurrent(entryGeneration) || isCurrent?.Invoke() == false)
        {
            return false;
        }

        // Writes the path-to-id binding under the same two-second budget; its result is ignored.
        // Unlike the root probe, this call passes the cancellation token.
        await FolderPathAccessProbe.Shared.RunAsync<bool>(
            localPath,
            path => FolderServiceBinding.Record(path, folderId),
            TimeSpan.FromSeconds(2),
            requestBudgetBounded: true,
            nonFatalDetail: "upsert-record-binding",
            rechecks: false,
            cooldown: true,
            cancellationToken);
        if (cancellationToken.IsCancellationRequested || _isClosing
            || !_accountGeneration.IsCurrent(entryGeneration) || isCurrent?.Invoke() == false)
        {
            return false;
        }

        // Runs before the entry is rebuilt. Its true result makes the view model show Checking at
        // the end, after RefreshFolderViewModels has run.
        var wasRuntimeParked = ClearExplicitFolderActivationRuntimeState(
            folderId,
            _folderGoneParkedUntilUtc,
            _folderRunner,
            _folderRestingStates,
            _structuredFolders);

        // Matches an existing entry by path (case-insensitive) or by id (ordinal), and only the
        // first match is removed. A remaining entry with the same id is collapsed later by
        // NormalizeFolderEntries.
        var existingIndex = _folders.FindIndex(f =>
            string.Equals(f.LocalPath, localPath, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(f.FolderId, folderId, StringComparison.Ordinal));

        // Used as-is only when no existing entry matched; otherwise it is replaced by a copy of
        // the match below.
        var folder = new FolderEntry(
            localPath,
            folderId,
            displayName,
            StateLabel: string.Empty,
            HasConflict: false,
            Received: received,
            // A deliberate add means the user wants this folder; left over pause
            // state from an earlier entry at the exact same path must not survive.
            Paused: false,
            RootMissingParked: false);
        if (existingIndex >= 0)
        {
            // The existing entry keeps its other fields. Received is sticky: an entry already
            // received stays received even when this call passes false.
            folder = _folders[existingIndex] with
            {
                LocalPath = localPath,
                FolderId = folderId,
                DisplayName = displayName,
                Received = received || _folders[existingIndex].Received
            };
            _folders.RemoveAt(existingIndex);
        }

        // The root counts as established only when the probe answered and the directory exists. A
        // probe that timed out leaves RootEstablished false while the folder is still added.
        folder = folder with
        {
            RootEstablished = rootProbe.State == FolderPathProbeState.Answered && rootProbe.Value,
            RootMissingParked = false,
            // A fresh deliberate add starts from a clean slate: whatever
            // reason an earlier entry at this path was parked under must
            // not survive a confirmed presence (same reasoning as
            // Paused = false above).
            AccessRemovalReason = FolderAccessRemovalReason.None
        };
        // Clears this id from the reported opt-out refusals and from the device opt-out record.
        _optOutRefusalsReported.Remove(folderId);
        _deviceFolderOptOuts.Forget(folderId);

        // A paused add sets the flag on the entry and in the runner, and stops any process the
        // runner has for the folder.
        if (paused)
        {
            folder = folder with { Paused = true };
            _folderRunner.SetPaused(folderId, true);
            _folderRunner.StopProcessForFolder(folderId);
        }

        // Inserting at index 0 before normalizing lets this entry win a duplicate id. The one
        // exception is when it is an auto-discovered placeholder and a later entry with the same
        // id is not.
        _folders.Insert(0, folder);
        _folders = NormalizeFolderEntries(_folders);
        RefreshFolderViewModels();

        // The explicit add command ran AFTER the runtime reset above, so it owns
        // final visual truth.
        if (wasRuntimeParked)
        {
            // The view model is found case-insensitively, while the folder list matches ids
            // ordinally.
            var vm = _folderViewModels.FirstOrDefault(v =>
                string.Equals(v.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
            if (vm != null)
            {
                ApplyFolderState(vm, FolderSyncState.Checking);
            }
        }

        return true;
    }

    /// <summary>
    /// Takes all the runtime state as parameters, so it can run without a window. It returns true
    /// when the id was in the gone-park table or was access-parked in the runner. It always clears
    /// runner access parking, the resting state and the structured-folder mark for the id. A blank
    /// id changes nothing and returns false.
    /// </summary>
    internal static bool ClearExplicitFolderActivationRuntimeState(
        string folderId,
        System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> goneParks,
        FolderRunnerService runner,
        IDictionary<string, string> restingStates,
        ISet<string> structuredFolders)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }

        // Short-circuits: when the gone-park entry is removed, the runner is not queried, and its
        // parking is cleared on the next line anyway.
        var wasParked = goneParks.TryRemove(folderId, out _) || runner.IsAccessParked(folderId);
        runner.SetAccessParked(folderId, false);
        restingStates.Remove(folderId);
        structuredFolders.Remove(folderId);
        return wasParked;
    }

    /// <summary>
    /// Returns the wrap secret only when the server accepted the envelope; every other path,
    /// including exceptions, returns null. The caller appends a non-null secret to the join link
    /// with AppendWrapSecretToJoinUrl.
    /// </summary>
    private async Task<string?> TryUploadInviteEnvelopeAsync(
        InviteService service,
        string folderId,
        CreateInviteResponse created,
        string? accessToken = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(created.JoinUrl))
            {
                // Nothing to wrap the key under (no id to bind, or no link the joiner could
                // carry the secret in): the envelope would be unopenable, so don't ship one.
                return null;
            }

            // Fresh random secret per invite, carried only in the URL fragment.
            var wrapSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

            // Make sure we (the inviter, already a member) actually hold the folder key
            // before handing it to anyone — mint it on first use.
            _folderKeyStore ??= FolderKeyStore.Create();
            // The folder key is fetched or minted, and its handoff written, before it is wrapped,
            // so the inviter holds the same key it gives away.
            var key = RunOwnKeyOperation("folder-key." + folderId,
                () => _folderKeyStore.GetOrCreateFolderKey(folderId));
            WriteGlobalFolderKeyHandoff(folderId, key);

            // The wrap is bound to the folder id. Only the ciphertext and nonce go to the server;
            // the secret leaves only in the returned link.
            var sealed_ = InviteEnvelope.Wrap(key, wrapSecret, folderId);
            var result = await service.SetInviteEnvelopeAsync(created.InviteId, sealed_.CiphertextBase64, sealed_.NonceBase64, accessToken);
            if (result.IsSuccess)
            {
                DiagLog.Ok("E2E", $"invite envelope uploaded invite={created.InviteId}");
                return wrapSecret;
            }

            // Upload failed (old server, offline). The invite still works, just without
            // the encrypted key. No wrap secret either, or the join URL would advertise
            // an envelope the server doesn't have.
            DiagLog.Warn("E2E", $"envelope upload failed invite={created.InviteId}: {result.FailureReason}");
            return null;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("E2E", $"envelope upload error: {ex.Message}");
            return null;
        }
    }

    // Appends the wrap secret to the invite link the inviter exposes for
    // sharing/copying as `#k=<64 hex>`. A join URL that already carries a
    // fragment gets `&k=` instead.
    private static string AppendWrapSecretToJoinUrl(string joinUrl, string wrapSecret)
    {
        // A blank link or secret returns the link unchanged, so a failed envelope upload never
        // adds a `k=` part.
        if (string.IsNullOrWhiteSpace(joinUrl) || string.IsNullOrWhiteSpace(wrapSecret))
        {
            return joinUrl;
        }

        // Only a '#' anywhere in the link makes the separator '&'. For example,
        // "…/j/abc" becomes "…/j/abc#k=<hex>", and "…/j/abc#x" becomes "…/j/abc#x&k=<hex>".
        var separator = joinUrl.Contains('#') ? "&" : "#";
        // Hex digits are unreserved characters, so EscapeDataString leaves the secret unchanged.
        return $"{joinUrl}{separator}k={Uri.EscapeDataString(wrapSecret)}";
    }

    // Joiner side of the upload above: if the server handed back an envelope, unwrap it
    // with the wrap secret from the invite link and persist the shared folder key. Never
    // throws — a missing envelope, a missing secret, a malformed envelope or a key-store
    // failure is logged and reported as the outcome.
    private FolderKeyImportOutcome TryStoreJoinedFolderKey(
        ConsumeInviteResponse consumed,
        string? wrapSecret,
        string folderPath) =>
        TryStoreJoinedFolderKeyCore(
            consumed.FolderId,
            consumed.E2eFolderKeyCiphertext,
            consumed.E2eFolderKeyNonce,
            wrapSecret,
            folderPath);

    /// <summary>
    /// Checks run in order and each failure has its own outcome: no ciphertext or nonce gives
    /// NoEnvelope, no secret gives NoWrapSecret, an unwrap exception gives UnwrapFailed, and a
    /// store or read-back failure gives StoreUnavailable. The global handoff is written only after
    /// the read-back confirms the key.
    /// </summary>
    private FolderKeyImportOutcome TryStoreJoinedFolderKeyCore(
        string folderId,
        string? ciphertext,
        string? nonce,
        string? wrapSecret,
        string? folderPath)
    {
        if (string.IsNullOrWhiteSpace(ciphertext) || string.IsNullOrWhiteSpace(nonce))
        {
            DiagLog.Warn("E2E", $"joined folder {folderId} has no key envelope (inviter pre-E2E or upload failed)");
            return FolderKeyImportOutcome.NoEnvelope;
        }

        if (string.IsNullOrWhiteSpace(wrapSecret))
        {
            DiagLog.Warn("E2E", $"join link for {folderId} carried no wrap secret; folder key not unwrapped");
            return FolderKeyImportOutcome.NoWrapSecret;
        }

        FolderKey folderKey;
        try
        {
            // Unwrapping with the folder id means a secret used with another folder's envelope
            // throws here; nothing is stored in that case.
            folderKey = InviteEnvelope.Unwrap(new InviteEnvelope.Sealed(ciphertext, nonce), wrapSecret, folderId);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("E2E", $"could not unwrap joined folder key: {ex.Message}");
            return FolderKeyImportOutcome.UnwrapFailed;
        }

        try
        {
            _folderKeyStore ??= FolderKeyStore.Create();
            _folderKeyStore.StoreFolderKey(folderId, folderKey);
            // The read-back turns a store call that returned without persisting into
            // StoreUnavailable instead of Imported.
            var readBack = _folderKeyStore.ReadFolderKey(folderId);
            if (readBack.State != SecureStoreState.Found)
            {
                DiagLog.Warn("E2E", $"folder key for joined folder {folderId} did not survive a read-back ({readBack.State})");
                Telemetry.CaptureNotice(
                    $"The folder key for newly-joined folder {folderId} could not be stored durably. The invite is already consumed, so the folder stays unreadable on this device until the protected store answers and the key is re-issued.",
                    "folder-key-grant",
                    "joined-folder-key-store-readback-failed");
                return FolderKeyImportOutcome.StoreUnavailable;
            }

            WriteGlobalFolderKeyHandoff(folderId, folderKey);
            DiagLog.Ok("E2E", $"stored folder key for joined folder {folderId}");
            return FolderKeyImportOutcome.Imported;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("E2E", $"could not store joined folder key: {ex.Message}");
            Telemetry.CaptureNotice(
                $"The protected store refused the folder key for newly-joined folder {folderId} " +
                $"({ex.GetType().Name}). The invite is already consumed and nothing in this folder " +
                "can be decrypted until key access is restored; no replacement key was minted.",
                "folder-key-grant",
                "joined-folder-key-store-unavailable",
                ex.GetType().Name);
            return FolderKeyImportOutcome.StoreUnavailable;
        }
    }

    /// <summary>
    /// Only StoreUnavailable records a pending entry, stamped with the current UTC time, and only
    /// Imported clears it. Every other outcome leaves any existing record as it was.
    /// </summary>
    private void NotePendingFolderKeyImport(string folderId, FolderKeyImportOutcome outcome)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        if (outcome == FolderKeyImportOutcome.StoreUnavailable)
        {
            _pendingFolderKeys.Record(folderId, outcome, DateTimeOffset.UtcNow);
            return;
        }

        if (outcome == FolderKeyImportOutcome.Imported)
        {
            _pendingFolderKeys.Clear(folderId);
        }
    }

    // Surfaces folders whose join flow invited a wrapped key but the local secure store
    // refused it, so the user knows nothing in the folder can be read yet and that the
    // key is being re-requested automatically. Nothing is repaired here and no folder is
    // re-keyed, and the existing invite is never consumed again.
    private void ReportPendingFolderKeyImportsOnce()
    {
        // The flag is set before reading the pending list, so a launch with nothing pending also
        // counts as reported and later calls do nothing.
        if (_pendingFolderKeysReported)
        {
            return;
        }

        _pendingFolderKeysReported = true;

        var pending = _pendingFolderKeys.All();
        if (pending.Count == 0)
        {
            return;
        }

        foreach (var item in pending)
        {
            AppendUserLog(
                $"Folder {item.FolderId} was joined on {item.ObservedAtUtc} but its encryption key " +
                "could not be saved on this device, so nothing in it can be read here yet. The key is " +
                "being requested again automatically — the invite link does not need to be used again.");
        }

        // Per-folder lines go to the user log, but telemetry gets a single notice carrying the
        // count.
        Telemetry.CaptureNotice(
            $"{pending.Count} folder(s) joined earlier still hold no key on this device; the key is " +
            "being re-requested through the folder-key channel. No folder was re-keyed and no invite was re-consumed.",
            "folder-key-grant",
            "joined-folder-key-still-pending-at-launch");
    }

    // Creator/moderator side: folders created here before end-to-end encryption (and
    // ones whose grant failed) have no content key yet; mint one on first use.
    private bool EnsureFolderEncryptionKey(string folderId, string folderPath)
    {
        // Returns true only when a key exists or was minted and its handoff was written. A
        // SecureStoreException returns false with no log. Any other exception is logged and sent
        // as error telemetry before returning false.
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }

        try
        {
            _folderKeyStore ??= FolderKeyStore.Create();
            var key = RunOwnKeyOperation("folder-key." + folderId,
                () => _folderKeyStore.GetOrCreateFolderKey(folderId));
            WriteGlobalFolderKeyHandoff(folderId, key);
            return true;
        }
        catch (SecureStoreException)
        {
            // No placeholder key was written.
            return false;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("E2E", $"could not mint folder key for {folderId}: {ex.Message}");
            Telemetry.CaptureError($"Could not mint the folder content key for '{folderId}'; folder-content E2E is left OFF for it and the relay can read its contents.", ex);
            return false;
        }
    }

    // Materialize every server folder that is enabled for THIS device, so invited
    // folders work without the user first clicking "Update from relay".
    private Task MaterializeEnabledFoldersForPendingJoinAsync(
        string accessToken,
        string verifiedServerUrl,
        PendingJoinPollingOwner.Lease? pollingLease) =>
        MaterializeEnabledFoldersAfterSignInAsync(accessToken, verifiedServerUrl, pollingLease);

    /// <summary>
    /// The flow is: gate on the lease and token, trim the URL and remove all trailing slashes,
    /// resolve the API base, add enabled folders, gate again, log the count, then maintain key
    /// envelopes. Without a lease, `boundKeyWait` decides whether maintenance runs under the
    /// sign-in time budget or is awaited in full.
    /// </summary>
    private async Task MaterializeEnabledFoldersAfterSignInAsync(
        string? accessToken,
        string? verifiedServerUrl,
        PendingJoinPollingOwner.Lease? pollingLease,
        bool boundKeyWait = false)
    {
        // Checked again after the folder sync, because that await can outlive the lease or token.
        if (!IsPendingJoinPollingActive(pollingLease, accessToken))
        {
            return;
        }

        var serverUrl = (verifiedServerUrl ?? string.Empty).Trim().TrimEnd('/');
        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);

        // A lease selects the pending-join variant, whose staleness checks follow the lease
        // instead of the transfer context.
        var added = pollingLease is null
            ? await SynchronizeEnabledServerFoldersAsync(apiServerUrl, accessToken)
            : await SynchronizeEnabledServerFoldersForPendingJoinAsync(apiServerUrl, accessToken, pollingLease);
        if (!IsPendingJoinPollingActive(pollingLease, accessToken))
        {
            return;
        }

        if (added > 0)
        {
            AppendUserLog($"Added {added} folder(s) that are enabled for this device.");
        }

        if (pollingLease is null)
        {
            if (boundKeyWait)
            {
                await SignInBoundedWait.AwaitCriticalThenBoundedAsync(
                    criticalDone => MaintainFolderKeyEnvelopesAsync(apiServerUrl, accessToken, criticalDone),
                    SignInBoundedWait.KeyMaintenanceBudget,
                    "folder-key maintenance",
                    null);
            }
            else
            {
                await MaintainFolderKeyEnvelopesAsync(apiServerUrl, accessToken);
            }
        }
        else
        {
            await MaintainFolderKeyEnvelopesForPendingJoinAsync(
                apiServerUrl,
                accessToken,
                pollingLease);
        }
    }

    private Task<int> SynchronizeEnabledServerFoldersAsync(
        string? serverUrl,
        string? accessToken,
        IReadOnlySet<string>? preferredFolderIds = null) =>
        SynchronizeEnabledServerFoldersAsync(serverUrl, accessToken, preferredFolderIds, pollingLease: null);


    private Task<int> SynchronizeEnabledServerFoldersForPendingJoinAsync(
        string? serverUrl,
        string? accessToken,
        PendingJoinPollingOwner.Lease pollingLease) =>
        SynchronizeEnabledServerFoldersAsync(serverUrl, accessToken, preferredFolderIds: null, pollingLease);

    /// <summary>
    /// Returns the number of folders added, and 0 on any stale, invalid or failed run.
    /// `_folderDiscoveryInProgress` keeps a second unpreferred discovery from running alongside
    /// this one and is cleared in `finally` on every exit. A preferred-id set skips the per-device
    /// enabled check and adds only the listed ids.
    /// </summary>
    private async Task<int> SynchronizeEnabledServerFoldersAsync(
        string? serverUrl,
        string? accessToken,
        IReadOnlySet<string>? preferredFolderIds,
        PendingJoinPollingOwner.Lease? pollingLease)
    {
        var generation = _accountGeneration.Capture();
        var owner = CaptureTransferContext();
        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        // With no lease, the run stays current only while the transfer context and polling token
        // stay the same; with a lease, the lease decides. The account generation is required in
        // both cases.
        bool StillCurrent() =>
            _accountGeneration.IsCurrent(generation)
            && (pollingLease is null
                ? IsCurrentTransferContext(owner) && IsCurrentPollingAccessToken(accessToken)
                : IsPendingJoinPollingActive(pollingLease, accessToken));

        if (!StillCurrent())
        {
            return 0;
        }

        // Only unpreferred calls are turned away while a discovery is running; a preferred set
        // still proceeds.
        if (_folderDiscoveryInProgress && preferredFolderIds is null)
        {
            return 0;
        }

        // The server URL must parse as absolute, and both the token and the device id must be
        // present, or the run returns 0 without contacting the server.
        if (string.IsNullOrWhiteSpace(serverUrl)
            || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _)
            || string.IsNullOrWhiteSpace(accessToken)
            || string.IsNullOrWhiteSpace(_deviceId))
        {
            return 0;
        }

        _folderDiscoveryInProgress = true;
        try
        {
            var folders = await LoadServerFoldersAsync(serverUrl, accessToken, StillCurrent);
            if (!StillCurrent())
            {
                return 0;
            }
            // The listed name wins when one exists. Applied before the new-folder
            // filter so an established folder's name heals on the very next poll.
            var renamed = FolderDisplayNameReconciler.Apply(_folders, folders);
            var added = 0;
            foreach (var folder in folders)
            {
                var folderId = (folder.FolderId ?? string.Empty).Trim();
                var preferred = preferredFolderIds?.Contains(folderId) == true;
                // Ids already present in `_folders` (ordinal match) or blank are skipped, so
                // repeated polls add each folder once.
                if (string.IsNullOrWhiteSpace(folderId)
                    || _folders.Any(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal)))
                {
                    continue;
                }

                if (preferredFolderIds is null)
                {
                    // One request per new folder, and only when no preferred set was given; the
                    // run is re-checked after each answer.
                    var enabled = await IsServerFolderEnabledForThisDeviceAsync(serverUrl, accessToken, folderId);
                    if (!StillCurrent())
                    {
                        return 0;
                    }

                    if (!enabled)
                    {
                        // Device allowlist: this folder is for another device.
                        continue;
                    }
                }

                if (preferredFolderIds is not null && !preferred)
                {
                    continue;
                }

                // Only the name is trimmed here; a blank name becomes the localized default, which
                // the legacy-placeholder check below then examines.
                var displayName = string.IsNullOrWhiteSpace(folder.DisplayName)
                    ? VellaTor.Core.Localization.Loc.T("Main_SharedFolderDefault")
                    : folder.DisplayName.Trim();
                // Scan assistance selects an ID only; it never authorizes this
                // choice to create a name-derived path. Ordinary enabled-folder
                // sync still needs the historical displayName.guid bridge for a
                // pre-DurableName legacy fallback.
                if (!preferred && IsLegacyPlaceholderFolderName(displayName, folderId))
                {
                    continue;
                }

                // The local path is derived from the name and id. TryAddAutoDiscoveredFolder may
                // decline, and only accepted folders count as added.
                var autoLocalPath = GetAutoDiscoveredFolderPath(displayName, folderId);
                if (TryAddAutoDiscoveredFolder(autoLocalPath, folderId, displayName))
                {
                    added++;
                }
            }

            // Settings are saved and views refreshed only when something was added or renamed, and
            // only if the run is still current.
            if (added > 0 || renamed > 0)
            {
                if (!StillCurrent())
                {
                    return 0;
                }
                SaveSettings();
                RefreshFolderViewModels();
            }

            if (added > 0)
            {
                if (!StillCurrent())
                {
                    return 0;
                }
                // Agents start only for additions; a run that only renamed folders starts nothing.
                StartAgentsForDiscoveredFolders(accessToken, null);
            }

            return added;
        }
        catch (Exception ex)
        {
            // A bounded sync-loop fetch answering past its budget is the budget
            // firing, not a bug: the next poll retries, and nothing degrades.
            // Keep the transient family off the hard-failure paths below.
            AppendLog(IsTransientNetworkError(ex)
                ? "Folder discovery timed out; retrying on the next poll."
                : $"Folder discovery failed: {ex.Message}");
            return 0;
        }
        finally
        {
            _folderDiscoveryInProgress = false;
        }
    }

    /// <summary>
    /// Null URL and token become empty strings before they reach the shared maintenance routine; no
    /// lease is passed.
    /// </summary>
    private Task MaintainFolderKeyEnvelopesAsync(
        string? serverUrl,
        string? accessToken,
        TaskCompletionSource? criticalDone = null) =>
        RunFolderKeyMaintenanceAsync(serverUrl ?? string.Empty, accessToken ?? string.Empty, null, criticalDone);

    /// <summary>
    /// Same coalescing as above, but maintenance is tied to the pending-join lease and has no
    /// critical-done signal.
    /// </summary>
    private Task MaintainFolderKeyEnvelopesForPendingJoinAsync(
        string? serverUrl,
        string? accessToken,
        PendingJoinPollingOwner.Lease pollingLease) =>
        RunFolderKeyMaintenanceAsync(serverUrl ?? string.Empty, accessToken ?? string.Empty, pollingLease, null);

    private async Task<(DeviceE2ePublicationBinding, string?)> CaptureDeviceE2ePublicationSnapshotAsync()
    {
        // The generation is captured before the session reads, so the binding belongs to the
        // account that was current when the snapshot started.
        var generation = _accountGeneration.Capture();
        var accountOwner = _auth.ReadAccountSession()?.OwnerUserId;
        // The agent session read is capped at 500 ms. Its owner is returned alongside the binding
        // and also feeds the principal policy.
        var agentOwner = (await _auth.ReadAgentAuthSessionAsync(
            TimeSpan.FromMilliseconds(500),
            CancellationToken.None,
            "device-e2e-agent-session",
            false))?.OwnerUserId;
        var principal = DeviceE2ePublicationPrincipalPolicy.Resolve(accountOwner, agentOwner, _verifiedUserId);
        return (DeviceE2ePublicationBinding.Create(generation, principal, _deviceId), agentOwner);
    }

    private async Task<DeviceE2ePublicationBinding> CaptureDeviceE2ePublicationBindingAsync() =>
        (await CaptureDeviceE2ePublicationSnapshotAsync()).Item1;

    // true: rearmed; false: refused (or no longer current); null: worth retrying later.
    internal static async Task<bool?> RearmFolderKeyEnvelopeAsync(
        HttpClient http,
        string serverUrl,
        string folderId,
        int keyVersion,
        CancellationToken cancellationToken,
        Func<bool> isCurrent)
    {
        // A 2xx answer gives true. A 429 or any status of 500 or above gives null; any other
        // status gives false, so 404 gives false and 503 gives null. Only transient network
        // exceptions become null; other exceptions propagate to the caller.
        if (cancellationToken.IsCancellationRequested || !isCurrent())
        {
            return false;
        }

        try
        {
            using var response = await http.PostAsJsonAsync(
                serverUrl + "/me/folder-key-envelope/rearm",
                new { folderId, keyVersion },
                cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            var status = (int)response.StatusCode;
            return status != 429 && status < 500 ? false : null;
        }
        catch (Exception ex) when (IsTransientNetworkError(ex))
        {
            return null;
        }
    }

    private async Task TryAckHeldFolderKeyAsync(
        HttpClient http,
        string serverUrl,
        string folderId,
        int keyVersion,
        DeviceE2ePublicationBinding binding,
        CancellationToken cancellationToken,
        Func<bool> isCurrent)
    {
        // A held key is marked settled once the server either has no envelope for it or this
        // device's acknowledgement is on record. Settlement is scoped by the binding, so another
        // account or device does not inherit it.
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        if (keyVersion <= 0)
        {
            // A non-positive version is treated as version 1, so "0" and "1" share one settled
            // key.
            keyVersion = 1;
        }

        // The unit separator (U+001F) joins the id and version, so the parts cannot run together
        // into another folder's key.
        var settledKey = binding.Scope($"held:{folderId}\u001F{keyVersion}");
        if (_settledHeldFolderKeyAcks.Contains(settledKey))
        {
            return;
        }

        if (cancellationToken.IsCancellationRequested || !isCurrent())
        {
            return;
        }

        try
        {
            var response = await http.GetAsync(
                serverUrl + "/me/folder-key-envelope?folderId=" + Uri.EscapeDataString(folderId),
                cancellationToken);
            if (cancellationToken.IsCancellationRequested || !isCurrent())
            {
                return;
            }

            // No content means there is no envelope waiting, so the held key is settled without an
            // acknowledgement.
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                if (!isCurrent())
                {
                    return;
                }

                _settledHeldFolderKeyAcks.Add(settledKey);
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(body);
            if (cancellationToken.IsCancellationRequested || !isCurrent())
            {
                return;
            }

            var root = doc.RootElement;
            var envelopeFingerprint = root.TryGetProperty("envelopeFingerprint", out var fingerprintElement)
                ? fingerprintElement.GetString()
                : null;
            // A missing or non-numeric version falls back to the requested one. A mismatch or a
            // missing fingerprint returns without settling, so the next pass asks again.
            var storedVersion = root.TryGetProperty("keyVersion", out var versionElement)
                && versionElement.ValueKind == JsonValueKind.Number
                    ? versionElement.GetInt32()
                    : keyVersion;
            if (storedVersion != keyVersion || string.IsNullOrWhiteSpace(envelopeFingerprint))
            {
                return;
            }

            await TryAckFolderKeyEnvelopeAsync(http, serverUrl, folderId, storedVersion, envelopeFingerprint, binding, cancellationToken, isCurrent);
            if (cancellationToken.IsCancellationRequested || !isCurrent())
            {
                return;
            }

            // Settlement follows only if the acknowledgement was recorded under the same binding,
            // version and fingerprint.
            if (!_ackedFolderKeyEnvelopes.Contains(binding.Scope($"envelope:{folderId}\u001F{storedVersion}\u001F{envelopeFingerprint}")))
            {
                return;
            }

            if (!isCurrent())
            {
                return;
            }

            _settledHeldFolderKeyAcks.Add(settledKey);
        }
        catch (Exception ex) when (IsTransientNetworkError(ex))
        {
            // Transient network failures are ignored here.
        }
        catch (Exception ex)
        {
            // Non-transient failures are logged but leave the key unsettled, so a later pass
            // retries.
            DiagLog.Warn("E2E", $"acknowledging already-held folder key for {folderId} failed: {ex.Message}");
        }
    }
}
