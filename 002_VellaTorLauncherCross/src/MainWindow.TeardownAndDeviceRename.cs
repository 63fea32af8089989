/*
 * Handles the local side of account teardown, key-owner bookkeeping, and the rename dialog for
 * devices and contact nicknames. A teardown records the macOS keychain partitions whose retirement
 * is still owed in the file at _macPartitionOwedPath. A sign-in resolves the entries of the
 * returning account, and the startup retry retires the rest, both under _macPartitionOwedGate.
 * Teardown runs are wrapped so the outgoing device id leaves the history even on a throw, and
 * cleanup failures after a server delete or reset pick between the sign-in screen and the open
 * dialog. The rename dialog keeps its mode in the _pendingRename* and
 * _pendingNicknameContactUserId fields.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AppLocalization = VellaTor.Core.Localization.Loc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Avalonia;
using Avalonia.Controls.Primitives;
using Tmds.DBus.Protocol;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Diagnostics;
using System.Text.Json;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, ViewModels.IFolderUpdatesActions, ViewModels.IIncomingChangeActions
{
    /// <summary>Retries owed macOS keychain partition retirements once, with no user surface.
    /// Entries of the returning account are resolved first and left out of the retry;
    /// retirements that remain owed are reported as telemetry only.</summary>
    private IReadOnlyList<string> RetryOwedMacPartitionRetirements(string deviceId, string returned)
    {
        // Any throw from the record reads or the retirement delegate ends in a log line and an
        // empty list, so the startup caller never sees an exception.
        try
        {
            // This is the gate the returning-account resolver takes with TryEnter. C# lock is
            // reentrant on the same thread, so the nested call at the next step acquires it at
            // once instead of waiting out _macPartitionOwedGateWait.
            lock (_macPartitionOwedGate)
            {
                // With signIn false, classified entries are only removed or reported and are never
                // scrubbed in place.
                if (!string.IsNullOrWhiteSpace(returned))
                    ResolveOwedMacPartitionForReturningAccount(returned, deviceId, signIn: false);
                // The record is read again after the resolution so that entries it removed drop
                // out. The returning account's remaining entries, such as Inactive ones the
                // resolver skips, are also filtered out. An unreadable record counts as empty.
                var entries = (MacPartitionRetireOwedRecord.ReadAt(_macPartitionOwedPath) ?? [])
                    .Where(entry => !string.Equals(entry.AccountId, returned, StringComparison.Ordinal))
                    .ToArray();
                // If the slot listing is unreadable, the method returns before any removal, so the
                // record keeps every entry for a later launch.
                var listed = MacPartitionRetireOwedRecord.ReadSlotsAt(_macPartitionOwedPath);
                if (listed is null) return []; // unreadable on purpose: entries (and listings) are never removed
                // With no entries the delegate is not called. Otherwise it gets the fingerprints,
                // a per-fingerprint still-owed check and a slot lookup built from the single
                // listing read above.
                IReadOnlyList<string>? retired = entries.Length == 0 ? null : _retireOwedMacPartitions(
                    entries.Select(entry => entry.Fingerprint).ToArray(), deviceId,
                    fingerprint =>
                    {
                        // The record is re-read for each fingerprint. A fingerprint counts as owed
                        // only while some entry still holds it for an account other than the one
                        // the session now resolves to. If the user signs in as that account
                        // mid-retry, its partition is spared. A null read answers false.
                        var current = MacPartitionRetireOwedRecord.ReadAt(_macPartitionOwedPath);
                        return current is not null && current.Any(entry =>
                            entry.Fingerprint == fingerprint
                            && !string.Equals(entry.AccountId, ReturnedAccountForMacRetry(), StringComparison.Ordinal));
                    },
                    fingerprint => MacPartitionRetireOwedRecord.SlotsOf(listed, fingerprint));
                // A null result from the delegate is treated like nothing retired, and every entry
                // stays recorded.
                if (retired is null) return [];
                // Entries are matched by fingerprint with ordinal comparison, so two entries
                // sharing a retired fingerprint are both removed.
                foreach (var entry in entries.Where(entry => retired.Contains(entry.Fingerprint, StringComparer.Ordinal)))
                    MacPartitionRetireOwedRecord.Remove(_macPartitionOwedPath, entry);
                // Example: 3 entries with 2 fingerprints retired gives 2 < 3, so one notice is
                // sent and the 2 retired fingerprints are returned.
                if (retired.Count < entries.Length)
                    Telemetry.CaptureNotice(
                        "macOS keychain partition retirement still owed after a silent retry; nobody is blocked",
                        "account-teardown", meta: ["mac-partition-retire-retry-failed"]);
                return retired;
            }
        }
        catch (Exception ex)
        {
            // The "startup" tag reflects the caller this retry runs from.
            DiagLog.Fail("ACCOUNT", "startup", "owed keychain partition retirement retry failed", ex);
            return [];
        }
    }

    /// <summary>Account id the returning session would wear, resolved only after the restore.</summary>
    private string? ReturnedAccountForMacRetry()
    {
        try
        {
            // The session owner is preferred; an empty or whitespace owner falls back to the
            // settings UserId, both trimmed. A null result makes the check at the retry's
            // predicate treat every entry as another account's.
            var owner = _auth.ReadAccountSession()?.OwnerUserId?.Trim();
            return string.IsNullOrWhiteSpace(owner) ? _settingsService.Raw?.UserId?.Trim() : owner;
        }
        catch (Exception) { return null; } // deliberately silent: no hint when the session cannot be read
    }

    /// <summary>Runs the returning-account resolution off the UI thread.</summary>
    private Task ResolveOwedMacPartitionForReturningAccountOffUiAsync(string accountId, string deviceId) =>
        Task.Run(() => ResolveOwedMacPartitionForReturningAccount(accountId, deviceId));

    /// <summary>
    /// Resolves the owed partition entries recorded for the account that is signing in right
    /// now: each classified entry is removed, and on a sign-in an active one is emptied in place
    /// when its owner is known; otherwise the kept content is reported.
    /// </summary>
    private void ResolveOwedMacPartitionForReturningAccount(string accountId, string deviceId, bool signIn = true)
    {
        // Null and whitespace ids end here without reading the record or touching the gate.
        accountId = accountId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(accountId)) return;
        var held = false;
        try
        {
            // Cheap pre-check outside the gate: an account with no recorded entry never waits on
            // the lock.
            if (!(MacPartitionRetireOwedRecord.ReadAt(_macPartitionOwedPath) ?? [])
                    .Any(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal))) return;
            // The wait is bounded; on timeout the entry is left for the startup retry, which takes
            // the same gate.
            Monitor.TryEnter(_macPartitionOwedGate, _macPartitionOwedGateWait, ref held);
            if (!held)
            {
                Telemetry.CaptureNotice(
                    "owed macOS keychain partition entry was busy at sign-in; the startup retry resolves it later",
                    "account-teardown", meta: ["mac-partition-owed-gate-busy"]);
                return;
            }
            // Read again under the gate, because the record can change between the pre-check and
            // acquiring the lock.
            var entries = (MacPartitionRetireOwedRecord.ReadAt(_macPartitionOwedPath) ?? [])
                .Where(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal))
                .ToArray();
            if (entries.Length == 0) return;
            var listed = MacPartitionRetireOwedRecord.ReadSlotsAt(_macPartitionOwedPath);
            // An unreadable slot listing leaves every entry in place, matching the retry's
            // behaviour.
            if (listed is null) return;
            foreach (var entry in entries)
            {
                // A null deviceId is passed as an empty string; the slots come from the single
                // listing read above.
                var (enrollment, owner) = _classifyOwedMacPartition(entry.Fingerprint, deviceId ?? string.Empty,
                    MacPartitionRetireOwedRecord.SlotsOf(listed, entry.Fingerprint));
                // Inactive entries are neither removed nor reported here.
                if (enrollment == MacOwnKeyRetirement.OwedEnrollment.Inactive) continue;
                // A failed removal keeps the entry and skips the scrub, so nothing is emptied
                // while the debt is still on disk.
                if (!MacPartitionRetireOwedRecord.Remove(_macPartitionOwedPath, entry))
                {
                    Telemetry.CaptureNotice(
                        "owed macOS keychain partition entry could not be removed for its returning account; a later retry may retire its partition",
                        "account-teardown", meta: ["mac-partition-retire-owed-unremovable"]);
                    continue;
                }
                // An entry whose enrollment is the enum default is removed with nothing logged or
                // reported.
                if (enrollment != default)
                {
                    // In-place emptying needs all four: a sign-in, an Active enrollment, a known
                    // owner and a scrub that returns true. Every other case, including a failed
                    // scrub, lands in the kept-content notice.
                    if (signIn && enrollment == MacOwnKeyRetirement.OwedEnrollment.Active && owner is not null
                        && _scrubReturningMacPartition(owner, deviceId ?? string.Empty,
                            MacPartitionRetireOwedRecord.SlotsOf(listed, entry.Fingerprint)))
                        DiagLog.Ok("ACCOUNT", "returning account's pre-reset keychain partition emptied in place");
                    else
                        Telemetry.CaptureNotice(
                            "returning account kept its pre-reset macOS keychain partition content; its old keys are dead on the server",
                            "account-teardown", meta: ["mac-partition-pre-reset-keys-kept"]);
                }
            }
        }
        catch (Exception ex)
        {
            DiagLog.Fail("ACCOUNT", "sign-in", "owed keychain partition entry could not be resolved", ex);
        }
        finally
        {
            // Exit runs only when TryEnter succeeded, so the early returns and the busy path never
            // release a lock they did not take.
            if (held) Monitor.Exit(_macPartitionOwedGate);
        }
    }

    /// <summary>Records the enrolled macOS keychain partitions whose retirement was deferred, so
    /// a later launch can retry; best-effort, no user surface. The live enrollment read is
    /// preferred; the read captured for this account before the teardown is the fallback.</summary>
    private void RecordOwedMacPartitionRetirement(string accountId, string deviceId)
    {
        // Whitespace ids record nothing and send no notice.
        if (string.IsNullOrWhiteSpace(accountId)) return;
        var recorded = false;
        try
        {
            // The field is read once into a local, so the account check and the partitions come
            // from the same snapshot.
            var snapshot = _macTeardownOwedSnapshot;
            // The captured read is used only when its account id equals the trimmed id exactly.
            var captured = snapshot is { } captured0 && captured0.AccountId == accountId.Trim()
                ? captured0.Partitions : null;
            // A non-null live read wins even when empty. In that case nothing is added, recorded
            // stays false, and the unrecorded notice is sent even if the captured read had
            // partitions.
            var liveRecheck = _owedMacEnrollments(accountId.Trim(), deviceId ?? string.Empty);
            var partitions = liveRecheck ?? captured;
            if (partitions is not null && partitions.Count > 0)
            {
                // All stops at the first failed TryAdd, so later partitions are not attempted and
                // the whole debt counts as unrecorded.
                recorded = partitions.All(partition => MacPartitionRetireOwedRecord.TryAdd(
                    _macPartitionOwedPath, partition.Enrollment, accountId, partition.Slots));
                if (liveRecheck is null)
                    Telemetry.CaptureNotice(
                        "macOS keychain partition state unreadable after a failed retirement; the debt was recorded from the read before it",
                        "account-teardown", meta: ["mac-partition-retire-owed-from-pre-read"]);
            }
        }
        catch (Exception ex)
        {
            DiagLog.Fail("ACCOUNT", "teardown", "owed keychain partition could not be recorded", ex);
        }
        // Reached also after an exception, and when neither read yielded any partition.
        if (!recorded)
            Telemetry.CaptureNotice(
                "macOS keychain partition retirement deferred but not recorded; no other account can read it, nothing retries it",
                "account-teardown", meta: ["mac-partition-retire-unrecorded"]);
    }

    /// <summary>
    /// Returns true when there is no outgoing id, when the store pins the legacy keys, or when the
    /// owner is written to the disk record. It returns false only when both of the last two fail,
    /// and callers then keep the session.
    /// </summary>
    private bool SecureOutgoingLegacyKeyOwner(string context)
    {
        // The session owner is preferred over _verifiedUserId; the result is trimmed.
        var outgoingId = (_auth.ReadAccountSession()?.OwnerUserId ?? _verifiedUserId)?.Trim();
        if (string.IsNullOrWhiteSpace(outgoingId)) return true;
        try
        {
            // The store is created on first use and kept in the field for later calls.
            _folderKeyStore ??= FolderKeyStore.Create();
            if (_folderKeyStore.PinLegacyAccountKeysTo(outgoingId)) return true;
        }
        catch (Exception ex)
        {
            // A throw is reported but not returned; control falls through to the disk record as
            // the second attempt.
            Telemetry.CaptureError("legacy clipboard key pin threw (" + context + ")", ex);
        }
        if (LegacyAccountKeyOwnerRecord.TryRecord(_legacyKeyOwnerRecordPath, outgoingId))
        {
            DiagLog.Warn("ACCOUNT", "legacy key slots could not be pinned (" + context + "); owner recorded on disk");
            Telemetry.CaptureNotice(
                "legacy clipboard key slots could not be pinned in the store; outgoing owner recorded on disk (" + context + ")",
                "account-teardown", meta: ["legacy-account-key-owner-recorded"]);
            return true;
        }
        Telemetry.CaptureNotice(
            "legacy clipboard key owner could be neither pinned nor recorded; session kept (" + context + ")",
            "account-teardown", meta: ["legacy-account-key-owner-unrecorded"]);
        return false;
    }

    /// <summary>
    /// Unlike RecordResetClearBeforeTeardown, this variant tells the user in the log whether the
    /// deferred clear was saved.
    /// </summary>
    private void RecordDeferredAccountKeyResetClear(string? accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId)) return;
        bool recorded = false;
        try
        {
            _folderKeyStore ??= FolderKeyStore.Create();
            // A throw leaves recorded false, so it is handled like a refused record.
            recorded = _folderKeyStore.RecordDeferredResetClear(accountId);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("ACCOUNT", "teardown", "deferred account key clear could not be recorded", ex);
        }
        if (recorded)
        {
            AppendUserLog(AppLocalization.T("Main_ResetKeyStoreLockedDeferred"));
            Telemetry.CaptureNotice(
                "account key clear deferred until the protected store unlocks; reuse is blocked by the on-disk record",
                "account-teardown", meta: ["account-key-reset-clear-deferred"]);
        }
        else
        {
            AppendUserLog(AppLocalization.T("Main_ResetKeyStoreLockedUnrecorded"));
            Telemetry.CaptureNotice(
                "account key clear could be neither finished nor recorded; a returning account may reuse its pre-reset key",
                "account-teardown", meta: ["account-key-reset-clear-unrecorded"]);
        }
    }

    /// <summary>Tells the user that a reset account's old key could be neither removed nor
    /// set aside, so that account's clipboard stays paused on this computer.</summary>
    private void OnDeferredResetClearStuck(string? slot)
    {
        // Post queues the log line on the UI thread, so this callback can be raised from any
        // thread.
        Dispatcher.UIThread.Post(() => AppendUserLog(
            "An old encryption key of a reset account could not be removed from the system key store, and the note that sets it aside could not be saved in the Pelverel settings folder, so that account's clipboard stays paused on this computer. Pelverel keeps retrying by itself; other accounts are not affected."));
    }

    /// <summary>Records the reset's deferred key clear for the account before any remote step;
    /// best-effort.</summary>
    private void RecordResetClearBeforeTeardown(string accountId)
    {
        // Unlike RecordDeferredAccountKeyResetClear, a failure here only reaches the diagnostic
        // log and shows nothing to the user.
        if (string.IsNullOrWhiteSpace(accountId)) return;
        try
        {
            _folderKeyStore ??= FolderKeyStore.Create();
            if (!_folderKeyStore.RecordDeferredResetClear(accountId))
                DiagLog.Warn("ACCOUNT", "teardown: the deferred key clear could not be recorded up front");
        }
        catch (Exception ex)
        {
            DiagLog.Fail("ACCOUNT", "teardown", "deferred account key clear could not be recorded up front", ex);
        }
    }

    /// <summary>Repaints Settings after the account was released: signed-out identity and
    /// account status.</summary>
    internal void RefreshSettingsAfterAccountTeardown()
    {
        // A repaint failure is logged and reported but not rethrown, so the teardown that called
        // this keeps going.
        try
        {
            _settingsView.ShowSignedOutIdentity();
            RefreshAccountStatus();
        }
        catch (Exception ex)
        {
            DiagLog.Step("ACCOUNT", "settings refresh after teardown failed: " + ex.GetType().Name);
            Telemetry.CaptureNotice(
                "Settings could not be repainted after the account teardown (" + ex.GetType().Name + ")",
                "account-teardown", meta: ["account-teardown-settings-refresh-failed"]);
        }
    }

    /// <summary>
    /// The scope captured when the teardown started is kept in _teardownScopeCapturedAtStart for
    /// the run. The finally resets it to default even when the teardown throws.
    /// </summary>
    private async Task<IReadOnlyList<string>> CompleteLocalAccountTeardownAndForgetIdAsync(
        Services.RemoteDesktop.OutgoingAccountScope capturedAtStart)
    {
        // Held for the whole teardown only
        _teardownScopeCapturedAtStart = capturedAtStart;
        try
        {
            // The teardown body runs inside the wrapper, so the outgoing device id leaves the
            // earlier-id history whatever the body does.
            return await RunThenForgetDeviceIdAsync(
                RunAccountTeardownAsync, PriorDeviceIdHistory.DefaultPath, _deviceId);
        }
        finally
        {
            _teardownScopeCapturedAtStart = default;
        }
    }

    /// <summary>Maps the shared invite result onto this invitation kind's own message keys.</summary>
    internal static string AccountLinkCreateFailureKey(InviteFailureReason reason) => reason switch
    {
        InviteFailureReason.FolderNotFound or InviteFailureReason.FolderAccessDenied or InviteFailureReason.InviteOwnerOnly
            => "Main_DeviceNotConnectedToFolder",
        InviteFailureReason.AuthRejected => "Main_DeviceNotSignedIn",
        InviteFailureReason.ServerBusy => "Main_ServerBusyTryAgain",
        InviteFailureReason.ServerUnreachable => "Main_LinkFailedTryAgain",
        InviteFailureReason.RateLimited => "Main_TooManyLinkAttempts",
        InviteFailureReason.TooManyActiveInvites => "Main_InviteTooManyActive",
        _ => "Main_CouldNotCreateDeviceLink"
    };

    /// <summary>Runs the teardown, then clears the earlier device id history for the outgoing
    /// device, also when the teardown throws.</summary>
    internal static async Task<T> RunThenForgetDeviceIdAsync<T>(
        Func<Task<T>> body, string historyPath, string? outgoingDeviceId)
    {
        try
        {
            // The body's result is returned as is; an exception from it propagates after the
            // finally has run.
            return await body();
        }
        finally
        {
            // Runs on success and on a throw; a failed removal is only logged and does not replace
            // the body's exception.
            if (!PriorDeviceIdHistory.Remove(historyPath, outgoingDeviceId))
                DiagLog.Notice("ACCOUNT", "could not clear the earlier device id history after teardown",
                    "device-id-history-clear-failed", "teardown");
        }
    }

    /// <summary>
    /// Shows the failure of the local cleanup after the account was already deleted or reset on
    /// the server: with the session cleared the sign-in screen reports it, otherwise the delete or
    /// reset dialog does.
    /// </summary>
    private void ShowLocalCleanupFailureAfterServerAction(string action, Exception ex)
    {
        // Any action other than "delete" is handled as a reset.
        var isDelete = action == "delete";
        // True means the session was cleared, so the delete and reset overlays close and the
        // sign-in screen shows the error.
        if (ClearAccountSessionAfterServerAction(action, ex))
        {
            DeleteAccountOverlay.IsVisible = false;
            StartOverOverlay.IsVisible = false;
            OnboardingSignInView.Reset();
            OnboardingSignInView.SetStatus(
                AppLocalization.T(isDelete
                    ? "Main_AccountDeletedLocalCleanupIncomplete"
                    : "Main_AccountResetLocalCleanupIncomplete"),
                isError: true);
            OnboardingEmailStep.IsVisible = true;
            SyncSignInViewProps(OnboardingSignInView);
            OnboardingOverlay.IsVisible = true;
        }
        else if (isDelete)
        {
            // The account is gone on the server, so the delete confirm stays disabled.
            DeleteAccountStep2Status.Text = AppLocalization.T("Main_AccountDeletedKeysNotProtected");
            DeleteAccountStep2Status.IsVisible = true;
            DeleteAccountConfirmButton.IsEnabled = false;
        }
        else
        {
            // For a reset the confirm button is enabled again so the user can retry from the
            // dialog.
            SetStartOverStatus(AppLocalization.T("Main_AccountResetKeysNotProtected"));
            StartOverConfirmButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The order matters: log and report, retire the ended session, then secure the legacy key
    /// owner. The session is cleared only after securing succeeds; if securing fails, false keeps
    /// the session.
    /// </summary>
    private bool ClearAccountSessionAfterServerAction(string action, Exception ex)
    {
        AppendUserLog("Account " + (action == "delete" ? "deleted" : "reset")
            + " on server, but local cleanup hit an error: " + ex.Message);
        Telemetry.CaptureError(
            "account " + action + ": local cleanup threw after the server action succeeded", ex);
        // _verifiedUserId is preferred over the stored session owner for the retirement.
        RetireSessionEndedByServerAction(_verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId, _deviceId);
        if (!SecureOutgoingLegacyKeyOwner(action + "-catch"))
        {
            AppendUserLog(AppLocalization.T("Main_ResetKeysProtectFailedStartOver"));
            RefreshAccountStatus();
            return false;
        }
        // A failure to clear the session is logged but still returns true, so the caller moves to
        // the sign-in screen.
        try { _auth.ClearAccountSession(); }
        catch (Exception cleanupEx)
        {
            DiagLog.Fail("ACCOUNT", "teardown", "account session clear failed", cleanupEx);
        }
        RefreshAccountStatus();
        return true;
    }

    /// <summary>
    /// Clearing all pending ids means the next opening decides afresh between device rename and
    /// contact nickname mode.
    /// </summary>
    private void CloseRenameDeviceOverlayClicked(object? sender, RoutedEventArgs e)
    {
        RenameDeviceOverlay.IsVisible = false;
        _pendingRenameDeviceId = null;
        _pendingRenameDeviceName = null;
        _pendingNicknameContactUserId = null;
        RenameDeviceValidationText.IsVisible = false;
    }

    private void RenameDeviceTextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        ValidateRenameInput();
    }

    /// <summary>
    /// Nickname mode accepts 0 up to MaxNameLength characters after trimming. Device mode needs 2
    /// up to MaxNameLength. Example: "  a " trims to "a" and fails as too short, while " ab" trims
    /// to "ab" and passes. The save button is enabled exactly when the result is true.
    /// </summary>
    private bool ValidateRenameInput()
    {
        var name = (RenameDeviceTextBox.Text ?? string.Empty).Trim();
        // A contact nickname allows an empty name (it clears the assigned name).
        if (!string.IsNullOrWhiteSpace(_pendingNicknameContactUserId))
        {
            bool nickInvalid = name.Length > MaxNameLength;
            RenameDeviceValidationText.Text = nickInvalid
                ? AppLocalization.TF("Main_NameTooLong", MaxNameLength) : string.Empty;
            RenameDeviceValidationText.IsVisible = nickInvalid;
            RenameDeviceSaveButton.IsEnabled = !nickInvalid;
            return !nickInvalid;
        }

        string? error = null;
        if (string.IsNullOrWhiteSpace(name))
        {
            error = AppLocalization.T("Main_EnterDeviceName");
        }
        else if (name.Length < 2)
        {
            error = AppLocalization.TF("Main_DeviceNameTooShort", 2);
        }
        else if (name.Length > MaxNameLength)
        {
            error = AppLocalization.TF("Main_DeviceNameTooLong", MaxNameLength);
        }

        RenameDeviceValidationText.Text = error ?? string.Empty;
        RenameDeviceValidationText.IsVisible = !string.IsNullOrWhiteSpace(error);
        RenameDeviceSaveButton.IsEnabled = string.IsNullOrWhiteSpace(error);
        return string.IsNullOrWhiteSpace(error);
    }

    /// <summary>
    /// async void event handler: exceptions from the awaited calls are not caught here.
    /// </summary>
    private async void RenameDeviceSaveClicked(object? sender, RoutedEventArgs e)
    {
        var newName = (RenameDeviceTextBox.Text ?? string.Empty).Trim();

        // Validation runs again on save, since the button state could lag behind the text.
        if (!ValidateRenameInput())
        {
            return;
        }

        // Contact-nickname mode: this dialog was opened over a contact, not a device.
        if (!string.IsNullOrWhiteSpace(_pendingNicknameContactUserId))
        {
            await SaveContactNicknameAsync(_pendingNicknameContactUserId!, newName);
            return;
        }

        // Trailing slashes are removed before the URL is used for the token lookup and the
        // requests.
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var apiToken = _auth.GetApiTokenForRelay(Services.RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));

        // Own device: the new name is published locally at once, and the pending-rename mark
        // stays until the server confirms it.
        var targetDeviceId = _pendingRenameDeviceId;
        // An empty target or an id equal to this device's id, ignoring case, is treated as a
        // rename of this device.
        var isMyOwnDevice = string.IsNullOrWhiteSpace(targetDeviceId)
                            || string.Equals(targetDeviceId, _deviceId, StringComparison.OrdinalIgnoreCase);

        if (isMyOwnDevice)
        {
            // The name is applied, marked pending, shown and saved before any network call, so it
            // survives a failed or skipped server write.
            PublishLocalDeviceName(newName);
            _pendingSelfRename = newName;
            RefreshDevicesView();
            SaveSettings();

            // With no valid server URL the rename stays local and the mark is kept.
            if (!string.IsNullOrWhiteSpace(serverUrl)
                && Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            {
                var ownClient = BuildAccountNameClient(serverUrl, apiToken);
                // The request sends the _deviceName field as read after PublishLocalDeviceName
                // ran, not the newName local.
                var renameResult = await ownClient.RenameDeviceAsync(serverUrl, _deviceId, _deviceName);

                // Only a confirmed server write clears the mark.
                if (renameResult.IsSuccess)
                {
                    _pendingSelfRename = null;
                }
                else if (renameResult.Outcome
                         == Services.NameChangeOutcome.AccountSessionUnavailable)
                {
                    ShowNameChangeFailureToast(renameResult);
                }
                else
                {
                    ShowToast(
                        AppLocalization.T("Main_ToastTitle_Rename"),
                        AppLocalization.T("Main_SavedLocallySyncing"));
                }
            }

            // The dialog closes and the rename toast shows whatever the server outcome was.
            RenameDeviceOverlay.IsVisible = false;
            _pendingRenameDeviceId = null;
            _pendingRenameDeviceName = null;

            ShowToast(AppLocalization.T("Main_ToastTitle_Rename"), AppLocalization.TF("Main_DeviceRenamedTo", _deviceName));
            return;
        }

        if (string.IsNullOrWhiteSpace(targetDeviceId))
        {
            ShowToast(AppLocalization.T("Main_ToastTitle_Rename"), AppLocalization.T("Main_DeviceIdMissing"));
            return;
        }

        // Another device can only be renamed on the server, so an invalid URL stops here with the
        // dialog still open.
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowToast(AppLocalization.T("Main_ToastTitle_Rename"), AppLocalization.T("Main_ServerUrlInvalid"));
            return;
        }

        var client = BuildAccountNameClient(serverUrl, apiToken);
        var result = await client.RenameDeviceAsync(serverUrl, targetDeviceId!, newName);

        // On failure the dialog and its pending ids stay, so the user can retry.
        if (!result.IsSuccess)
        {
            ShowNameChangeFailureToast(result);
            return;
        }

        // The toast uses the name shown when the dialog opened, falling back to the device id.
        var deviceName = _pendingRenameDeviceName ?? targetDeviceId;
        RenameDeviceOverlay.IsVisible = false;
        _pendingRenameDeviceId = null;
        _pendingRenameDeviceName = null;

        ShowToast(AppLocalization.T("Main_ToastTitle_Rename"), AppLocalization.TF("Main_DeviceRenamed", deviceName));
        // The list is reloaded from the server so the new name appears.
        await RefreshDevicesAsync();
    }

    /// <summary>Saves (or clears, when empty) this account's private contact nickname.</summary>
    private async Task SaveContactNicknameAsync(string contactUserId, string nickname)
    {
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        // Same URL check as device renames; the dialog stays open when it fails.
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShowToast(AppLocalization.T("Main_ToastTitle_Rename"), AppLocalization.T("Main_ServerUrlInvalid"));
            return;
        }

        var client = BuildAccountNameClient(serverUrl, string.Empty);
        var result = await client.SetContactNicknameAsync(serverUrl, contactUserId, nickname);
        // On failure the dialog and the pending contact id stay so the user can retry.
        if (!result.IsSuccess)
        {
            ShowNameChangeFailureToast(result);
            return;
        }

        RenameDeviceOverlay.IsVisible = false;
        _pendingNicknameContactUserId = null;
        // An empty nickname means the name was cleared, so the toast says so instead of quoting
        // it.
        ShowToast(AppLocalization.T("Main_ToastTitle_Rename"),
            nickname.Length > 0
                ? AppLocalization.TF("Main_ContactNicknamedTo", nickname)
                : AppLocalization.T("Main_ContactNicknameCleared"));
        // The contacts are reloaded after the toast so the new nickname shows.
        await RefreshContactsAsync();
    }
}
