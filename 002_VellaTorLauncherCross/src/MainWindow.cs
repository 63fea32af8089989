/*
 * Recovers this device's own account keys, shows join-approval failures in the approval overlay,
 * and keeps the window's account-participant binding. RecoverOwnAccountKeysAsync screens out
 * re-entry and then runs the core under _ownDeviceKeyGate. The core resolves a key context, asks
 * the coordinator for the local key set and, depending on the error code, stops, asks about a
 * replacement, tries an automatic restore or opens the local recovery dialog. After each await it
 * checks IsCurrent, and the in-flight flags are always cleared in its finally block. Join-approval
 * failures set recovery flags and keep a renderer so the status line can be re-localized in place.
 * Participant resolution runs on the thread pool and publishes an AccountParticipantBinding
 * through Volatile writes, which readers check against the account generation, device, owner and
 * session before they trust it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core;
using VellaTor.Core.Localization;
using CoreStrings = VellaTor.Core.Localization.Loc;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Core.Crypto;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Text.Json;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Net.Http.Json;
using QRCoder;
using System.Runtime.InteropServices;
using System.Net.WebSockets;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.ViewModels;
namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Check this device's own account keys and walk the member through
    /// their recovery when they are missing.
    /// </summary>
    private async Task RecoverOwnAccountKeysAsync(bool allowReplacementForMissingKeys = false)
    {
        // A run already in flight, a busy gate or a closing window ends the call here without
        // reaching the queued-activation replay below.
        if (_accountKeyRecoveryInFlight || _ownDeviceKeyGate.Busy || _isClosing)
        {
            return;
        }
        // On a Mac whose own E2E key cannot be read, when cross-device key requests are possible
        // from settings, the settings page opens and the Windows-approved replacement runs instead
        // of local recovery, without taking the own-device key gate.
        if (IsMacOwnDeviceE2eKeyUnreadable() && CanRequestCrossDeviceAccountKeysFromSettings())
        {
            Shell.NavigateTo("settings");
            await BeginWindowsApprovedMacReplacementAsync(CancellationToken.None);
            return;
        }

        // The recovery holds the own-device key gate while it runs and
        // replays an activation that was queued meanwhile afterwards.
        await _ownDeviceKeyGate.TryRunAsync(() => RecoverOwnAccountKeysCoreAsync(allowReplacementForMissingKeys));
        RunQueuedOwnDeviceKeyActivation();
    }

    /// <summary>
    /// The in-flight flags go up before any await and come down in the finally block, so both views
    /// unlock on every exit: early return, stale run or exception.
    /// </summary>
    private async Task RecoverOwnAccountKeysCoreAsync(bool allowReplacementForMissingKeys)
    {
        _accountKeyRecoveryInFlight = true;
        _manualSendView.SetKeyRecoveryInFlight(true);
        _devicesView.SetKeyRecoveryInFlight(true);
        // The account generation, the send view's status revision and whether it currently offers
        // a key recovery action are saved together in _accountKeyRecoveryRun for the length of
        // this run.
        var generation = _accountGeneration.Capture();
        var revision = _manualSendView.StatusRevision;
        var updateSendStatus = _manualSendView.HasKeyRecoveryAction;
        _accountKeyRecoveryRun = (generation, revision, updateSendStatus);

        // Returns the member's answer, or null when the account generation moved while the modal
        // was open. For example, a sign-out during the question gives null even if Confirm was
        // pressed, so a stale yes never starts a replacement.
        async Task<bool?> ConfirmReplacementQuestionAsync()
        {
            var proceed = await new ConfirmWindow(
                    Loc.T("ContactSecurity_ReplaceMissingKeyTitle"),
                    Loc.T("ContactSecurity_ReplaceMissingKeyBody"),
                    Loc.T("ContactSecurity_ReplaceMissingKeyConfirm"),
                    Loc.T("Button_Cancel"),
                    true)
                .ShowAsync2(this);
            return generation == _accountGeneration.Capture() ? proceed : null;
        }

        try
        {
            SetStatus(Loc.T("KeyRecovery_Checking"), false, DevicesView.KeyStatusKind.Progress, false);

            var context = await ResolveOwnDeviceKeyContextAsync();
            // This check follows every await in the run: a stale run returns silently and leaves
            // whatever status the newer state has set.
            if (!IsCurrent())
            {
                return;
            }
            if (context == null)
            {
                ShowFailure(null);
                return;
            }

            // Custody is proven best effort before the coordinator is asked anything. A failure
            // here does not stop the run by itself.
            await EnsureOwnDeviceKeyCustodyProvenBestEffortAsync(
                context.Server,
                context.Token,
                context.E2eKey,
                CancellationToken.None);
            if (!IsCurrent())
            {
                return;
            }

            // One coordinator built from this context serves every key call below, so each step
            // acts on the same server, token and key.
            var coordinator = OwnDeviceKeyCoordinator(context);
            // The local replacement a yes to the replacement question runs. False when this run is
            // no longer current or the replacement failed (the failure is shown).
            async Task<bool> ReplaceLocalKeysAsync(bool showProgress)
            {
                // If this check throws, the outer catch logs the type and shows the generic
                // failure instead of rotating keys.
                CheckOwnDeviceKeyContext(context, CancellationToken.None);
                if (showProgress)
                {
                    SetStatus(Loc.T("KeyRecovery_Publishing"), false, DevicesView.KeyStatusKind.Progress, false);
                }
                var replacement = await coordinator.RecoverLocalKeySetAsync(
                    CancellationToken.None,
                    rotateCurrentKeys: true);
                if (!IsCurrent())
                {
                    return false;
                }
                if (!replacement.Succeeded)
                {
                    ShowFailure(replacement.ErrorCode);
                    return false;
                }
                return true;
            }

            // A null key set means recovery is needed, and errorCode then chooses the branch taken
            // below.
            var (keySet, errorCode) = await coordinator.EnsureLocalKeySetForManualTransferAsync(CancellationToken.None);
            if (!IsCurrent())
            {
                return;
            }
            var recoveryNeeded = keySet == null;
            // The no-source stop applies only to "security_unavailable" with a fresh, empty roster
            // of other devices and a local key set confirmed lost.
            if (recoveryNeeded && OwnKeysHaveNoRecoverySource(coordinator, errorCode))
            {
                // Local keys are gone and no other device holds them: say so
                // instead of retrying.
                var lost = Loc.T(NoRecoverySourceKey);
                SetStatus(lost, false, DevicesView.KeyStatusKind.Attention, false);
                ShowToast(Loc.T("KeyRecovery_Title"), lost);
                return;
            }
            if (recoveryNeeded)
            {
                var recovered = false;
                // With allowReplacementForMissingKeys set, the question is skipped. The approval
                // code then passes the automatic-recovery filter but not the rekey-only restore,
                // so the run goes on to the local recovery dialog.
                if (string.Equals(errorCode, "device_key_approval_required", StringComparison.Ordinal)
                    && !allowReplacementForMissingKeys)
                {
                    // Replacing the account fingerprint is a separate
                    // destructive question.
                    var proceed = await ConfirmReplacementQuestionAsync();
                    if (proceed == false)
                    {
                        return;
                    }
                    // A null answer comes from a stale generation. The send view is then blocked,
                    // the approval action is offered only when SetStatus reports true, and
                    // approval is noted as required.
                    if (proceed == null)
                    {
                        if (SetStatus(
                                Loc.T("OwnDeviceKey_SendBlocked"),
                                false,
                                DevicesView.KeyStatusKind.Attention,
                                false))
                        {
                            _manualSendView.OfferKeyRecovery("manual_e2e_account_key_approval_required");
                        }
                        NoteOwnDeviceKeyApprovalRequired(fromUserAction: false);
                        return;
                    }
                    // A yes runs the local replacement right away. The automatic restore and the
                    // local recovery dialog below are both skipped.
                    if (!await ReplaceLocalKeysAsync(showProgress: true))
                    {
                        return;
                    }
                    // After a successful replacement, recovered is true, so the automatic restore
                    // and the dialog are skipped and the run goes straight to the ready steps.
                    recovered = true;
                }

                // Codes outside this set end the run at once. For example, "unauthorized" from the
                // local check reaches ShowFailure("unauthorized") without a dialog.
                var canAttemptAutomaticRecovery = errorCode is
                    "local_rekey_required" or "rekey_required" or "state_conflict"
                    or "security_unavailable" or "device_key_approval_required";
                if (!canAttemptAutomaticRecovery)
                {
                    ShowFailure(errorCode);
                    return;
                }

                // Only the two rekey codes try the automatic restore. "state_conflict",
                // "security_unavailable" and an approval-required code that was not answered with
                // yes go straight to the local dialog.
                if (!recovered
                    && errorCode is "local_rekey_required" or "rekey_required")
                {
                    // Prove session, device and key-custody binding still
                    // stand before anything is published.
                    CheckOwnDeviceKeyContext(context, CancellationToken.None);
                    // Try the restore that needs nothing from the member
                    // before asking them to manage their own keys.
                    SetStatus(Loc.T("KeyRecovery_Publishing"), false, DevicesView.KeyStatusKind.Progress, false);
                    var autoRecovered = await coordinator
                        .TryAutoRecoverRekeyRequiredAsync(CancellationToken.None);
                    if (!IsCurrent())
                    {
                        return;
                    }
                    // The restore may itself ask for device-key approval, which raises the same
                    // replacement question as above.
                    recovered = autoRecovered.Succeeded;
                    if (!recovered
                        && string.Equals(autoRecovered.ErrorCode, "device_key_approval_required", StringComparison.Ordinal))
                    {
                        var proceed = await ConfirmReplacementQuestionAsync();
                        if (proceed == false)
                        {
                            return;
                        }
                        // A yes runs the local replacement right away.
                        if (proceed == true && !await ReplaceLocalKeysAsync(showProgress: false))
                        {
                            return;
                        }
                        // Trace: a yes whose replacement succeeded gives true. A stale null gives
                        // false, and with the approval code still set, the check below shows that
                        // failure instead of opening the dialog.
                        recovered = proceed.GetValueOrDefault();
                    }
                    // These codes end the run with their failure. Any other restore failure falls
                    // through to the local recovery dialog.
                    if (!recovered && autoRecovered.ErrorCode is
                        "device_key_approval_required" or "device_key_needs_approval"
                        or "device_key_proof_required" or "security_unavailable" or "unauthorized")
                    {
                        ShowFailure(autoRecovered.ErrorCode);
                        return;
                    }
                }

                if (!recovered)
                {
                    // Close the gate so no second dialog can open.
                    _ownDeviceKeyGate.CloseCode();
                    // The open dialog is held in _accountKeyRecoveryDialog only while it shows.
                    // The finally block clears it even if ShowDialog throws.
                    var dialog = new ContactSecurityDialog();
                    dialog.ConfigureLocalRecovery(DisplayDeviceName);
                    _accountKeyRecoveryDialog = dialog;
                    try
                    {
                        await dialog.ShowDialog(this);
                    }
                    finally
                    {
                        _accountKeyRecoveryDialog = null;
                    }
                    if (!IsCurrent())
                    {
                        return;
                    }
                    // Anything but RepairLocal, including simply closing the dialog, pauses
                    // recovery. The local rekey action is offered only when SetStatus reports
                    // true.
                    if (dialog.Result != ContactSecurityDialogResult.RepairLocal)
                    {
                        if (SetStatus(
                                Loc.T("KeyRecovery_Paused"),
                                false,
                                DevicesView.KeyStatusKind.Attention,
                                false))
                        {
                            _manualSendView.OfferKeyRecovery("manual_e2e_local_rekey_required");
                        }
                        return;
                    }

                    // Re-prove the context before the mutation resumes: the
                    // decision spanned a modal dialog.
                    CheckOwnDeviceKeyContext(context, CancellationToken.None);
                    SetStatus(Loc.T("KeyRecovery_Publishing"), false, DevicesView.KeyStatusKind.Progress, false);
                    // This is the same rotating recovery as ReplaceLocalKeysAsync. The context was
                    // re-proven just above because the member's choice spanned a modal dialog.
                    var recovery = await coordinator.RecoverLocalKeySetAsync(
                        CancellationToken.None,
                        rotateCurrentKeys: true);
                    if (!IsCurrent())
                    {
                        return;
                    }
                    if (!recovery.Succeeded)
                    {
                        ShowFailure(recovery.ErrorCode);
                        return;
                    }
                }
            }

            // Re-prove the custody boundary after any recovery await.
            CheckOwnDeviceKeyContext(context, CancellationToken.None);
            // The success path runs for both a completed recovery and keys that were already
            // usable.
            _contactClipboardSecurity.Clear();
            _ownDeviceKeySession.RearmReadyCheck();
            NoteOwnDeviceKeyReady();
            // Pending grants are fulfilled without awaiting, so the ready status and toast appear
            // without waiting for that call.
            FulfillPendingOwnDeviceGrantsBestEffortAsync(
                context.Server,
                context.Token,
                CancellationToken.None);
            // For example, keys found usable on the first check give "KeyRecovery_AlreadyReady",
            // and the final SetStatus argument is true only in that case.
            var readyText = Loc.T(recoveryNeeded ? "KeyRecovery_Ready" : "KeyRecovery_AlreadyReady");
            SetStatus(readyText, true, DevicesView.KeyStatusKind.Ready, !recoveryNeeded);
            ShowToast(Loc.T("KeyRecovery_Title"), readyText);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged. Every unexpected failure ends with the generic
            // failure status.
            DiagLog.Warn("CONTACT-CLIPBOARD", $"account key recovery failed type={ex.GetType().Name}");
            ShowFailure(null);
        }
        finally
        {
            _accountKeyRecoveryInFlight = false;
            _manualSendView.SetKeyRecoveryInFlight(false);
            _devicesView.SetKeyRecoveryInFlight(false);
        }
    }

    /// <summary>
    /// QA seam: the clock the recovery-source check reads.</summary>
    internal Func<DateTimeOffset> RosterClockForQa { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Other devices on the account that may hold the own keys, read from a
    /// current and fresh roster snapshot; null when the snapshot cannot be
    /// trusted.
    /// </summary>
    private IReadOnlyList<OwnDeviceKeySourceCandidate>? KnownOwnDeviceKeySources(DateTimeOffset now)
    {
        // Null means the roster cannot be trusted, which differs from an empty list. The snapshot
        // is rejected when it is from another generation, empty, untimed, stamped after now, or
        // older than NoSourceRosterMaxAge; for example, captured 10:00 with now 09:59 counts as
        // the future.
        if (!_accountGeneration.IsCurrent(_accountRosterSnapshotGeneration)
            || _accountRosterSnapshot.Count == 0
            || _accountRosterSnapshotAtUtc is not { } captured
            || captured > now
            || now - captured > NoSourceRosterMaxAge)
        {
            return null;
        }

        // Candidates are built from the snapshot with this device's id and without requiring
        // contact key custody.
        return BuildOwnDeviceKeySourceCandidates(
            _accountRosterSnapshot,
            _deviceId,
            now,
            requireContactKeyCustody: false);
    }

    /// <summary>Gates the no-source branch on a known account whose
    /// recorded keys are gone locally (see
    /// <see cref="OwnKeyRecoveryHasNoSource"/>).</summary>
    private bool OwnKeysHaveNoRecoverySource(ContactClipboardCoordinator coordinator, string? errorCode)
        => OwnKeysHaveNoRecoverySource(
            coordinator.LocalKeySetLostOnThisDevice,
            errorCode,
            RosterClockForQa());

    /// <summary>
    /// The cheap checks run before the loss probe. A null roster or a non-empty one fails `is not {
    /// Count: 0 }` and returns false, so the probe only runs when no other device is known.
    /// </summary>
    private bool OwnKeysHaveNoRecoverySource(Func<bool> localKeysLost, string? errorCode, DateTimeOffset now)
    {
        if (!string.Equals(errorCode, "security_unavailable", StringComparison.Ordinal))
        {
            return false;
        }
        var others = KnownOwnDeviceKeySources(now);
        if (others is not { Count: 0 })
        {
            return false;
        }
        bool lost;
        try
        {
            // A probe that throws anything but OutOfMemoryException is logged and counts as "not
            // proven lost", which keeps the normal recovery path open.
            lost = localKeysLost();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD", $"own key loss probe failed type={ex.GetType().Name}");
            return false;
        }
        // The pure predicate re-confirms the same three conditions on the concrete values before
        // the notice is raised.
        if (!OwnKeyRecoveryHasNoSource(errorCode, lost, others))
        {
            return false;
        }
        DiagLog.Warn(
            "CONTACT-CLIPBOARD",
            "own key recovery has no source: local keys gone, no other device on the account");
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            "[contact-clipboard] own key recovery has no source: this device's contact keys are gone "
            + "and no other device on the account holds them",
            "contact_clipboard",
            new[] { "own-key-recovery-no-source" });
        return true;
    }

    /// <summary>The cold recovery's wait copy: the server's moment when it
    /// recorded one, otherwise the bare wait wording.</summary>
    internal static string OrphanRekeyWaitText(DateTimeOffset? availableAtUtc)
        => availableAtUtc is { } until
            ? string.Format(
                CultureInfo.CurrentCulture,
                Loc.T("KeyRecovery_OrphanAvailableAfter"),
                until.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))
            : Loc.T("KeyRecovery_OrphanWaiting");

    /// <summary>
    /// Pure predicate. For example, ("security_unavailable", true, empty list) gives true, while a
    /// null list or a different code gives false.
    /// </summary>
    internal static bool OwnKeyRecoveryHasNoSource(
        string? errorCode,
        bool localKeysLost,
        IReadOnlyCollection<OwnDeviceKeySourceCandidate>? otherDevices)
    {
        return string.Equals(errorCode, "security_unavailable", StringComparison.Ordinal)
            && localKeysLost
            && otherDevices is { Count: 0 };
    }

    /// <summary>
    /// Offer to replace an orphaned own key set when the server allows it,
    /// and publish the replacement once the member agrees.
    /// </summary>
    private async Task<ContactClipboardRecoveryOutcome?> OfferOrphanRekeyAsync(
        ContactClipboardCoordinator coordinator,
        OwnDeviceKeyContext context,
        Func<bool> current)
    {
        // The field is reset first, so a failed read leaves no stale moment for
        // OrphanRekeyWaitText to show.
        _orphanRekeyAvailableAtUtc = null;
        bool available;
        // The tuple deconstruction writes the server's available-at moment straight into the
        // field. Network, cancellation and JSON failures mean "no offer", and other exceptions
        // propagate to the caller.
        try
        {
            (available, _orphanRekeyAvailableAtUtc) =
                await coordinator.GetOrphanRekeyOfferAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD", $"orphan rekey hint read failed type={ex.GetType().Name}");
            return null;
        }
        // Still cooling down: report it instead of offering the replacement.
        if (!available
            && _orphanRekeyAvailableAtUtc.HasValue
            && current())
        {
            // Not yet available, but with a known moment and a current run: the cooldown is
            // reported rather than an offer being made.
            return new ContactClipboardRecoveryOutcome(false, "orphan_rekey_cooldown", null);
        }
        if (!available || !current())
        {
            return null;
        }

        // As with the local recovery dialog, the gate is closed before this modal opens.
        _ownDeviceKeyGate.CloseCode();
        var dialog = new ContactSecurityDialog();
        dialog.ConfigureOrphanRekey(DisplayDeviceName);
        _accountKeyRecoveryDialog = dialog;
        try
        {
            await dialog.ShowDialog(this);
        }
        finally
        {
            _accountKeyRecoveryDialog = null;
        }
        // A stale run and any answer other than RepairLocal both count as declined.
        if (!current())
        {
            return new ContactClipboardRecoveryOutcome(false, OrphanRekeyDeclined);
        }
        if (dialog.Result != ContactSecurityDialogResult.RepairLocal)
        {
            return new ContactClipboardRecoveryOutcome(false, OrphanRekeyDeclined);
        }

        // The context is re-proven after the modal and before anything is published.
        CheckOwnDeviceKeyContext(context, CancellationToken.None);
        _devicesView.SetKeyRecoveryStatus(
            Loc.T("KeyRecovery_Publishing"), DevicesView.KeyStatusKind.Progress);
        // Every result is returned to the caller. Telemetry records failures other than the
        // cooldown code, with "unknown" when no code was given.
        var result = await coordinator.ReplaceOrphanedKeySetAsync(CancellationToken.None);
        // A cooldown refusal is left silent; every other failure is reported
        // with its code.
        if (!result.Succeeded && result.ErrorCode != "orphan_rekey_cooldown")
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "[contact-clipboard] desktop orphan rekey publish failed ("
                + (result.ErrorCode ?? "unknown") + ")",
                "contact_clipboard",
                new[] { "desktop-orphan-rekey-failed", result.ErrorCode ?? "unknown" });
        }
        return result;
    }

    /// <summary>
    /// A wrong code deserves the Code field's own field error; toasting the
    /// message would double every failed attempt.
    /// </summary>
    internal static bool RecoveryFailureShowsToast(string? code)
        => !string.Equals(code, "device_key_proof_required", StringComparison.Ordinal);

    /// <summary>
    /// Maps a failure code to a text key, an optional recovery action and a Cancel flag. For
    /// example, "rekey_required" gives StillRequired with the local rekey action and Cancel false,
    /// "device_key_needs_approval" gives the approval action with Cancel true, and null or an
    /// unknown code gives "KeyRecovery_Failed".
    /// </summary>
    internal static (string TextKey, string? Action, bool Cancel) OwnAccountKeyRecoveryFailure(string? code)
    {
        return code switch
        {
            "local_rekey_required" or "rekey_required" => ("KeyRecovery_StillRequired", "manual_e2e_local_rekey_required", false),
            // Name the follow-up for an unapproved device key.
            "device_key_approval_required" => ("OwnDeviceKey_SendBlocked", "manual_e2e_account_key_approval_required", true),
            "device_key_proof_required" => ("KeyRecovery_NeedsKeyProof", null, false),
            "device_key_needs_approval" => ("KeyRecovery_NeedsKeyApproval", "manual_e2e_account_key_approval_required", true),
            "state_conflict" => ("KeyRecovery_StateChanged", null, false),
            "security_unavailable" => ("ContactSecurity_Unavailable", null, false),
            "unauthorized" => ("KeyRecovery_AccessNotConfirmed", null, false),
            _ => ("KeyRecovery_Failed", null, false)
        };
    }

    /// <summary>
    /// Returns the join-recovery state and its controls to their defaults: buttons hidden but
    /// enabled, compare box unchecked and hidden. Dropping the renderer makes a later
    /// re-localization leave the status text alone.
    /// </summary>
    internal void ResetJoinGrantRecoveryAction()
    {
        _joinGrantRecoveryRequired = false;
        _joinGrantRecoveryReturned = false;
        _joinGrantRecoveryRequestId = null;
        ApproveJoinKeyRecoveryButton.IsVisible = false;
        ApproveJoinKeyRecoveryButton.IsEnabled = true;
        ApproveJoinRecoveryComparedCheckBox.IsChecked = false;
        ApproveJoinRecoveryComparedCheckBox.IsVisible = false;
        _joinGrantStorageRetryRequestId = null;
        ApproveJoinRetryStorageButton.IsVisible = false;
        ApproveJoinRetryStorageButton.IsEnabled = true;
        _approveJoinStatusRenderer = null;
        _approveJoinStatusRendered = null;
    }

    /// <summary>
    /// Hides the storage-retry button and forgets its request, leaving the key-recovery state as it
    /// is.
    /// </summary>
    internal void RetractJoinGrantStorageRetry()
    {
        _joinGrantStorageRetryRequestId = null;
        ApproveJoinRetryStorageButton.IsVisible = false;
    }

    /// <summary>
    /// Set the approval dialog's status text from a localized renderer, so a
    /// culture change can re-render the text in place.
    /// </summary>
    private void RenderApproveJoinStatus(Func<string> render)
    {
        // Both the renderer and its output are kept, so a re-render can tell whether the visible
        // text is still the one it produced.
        _approveJoinStatusRenderer = render;
        _approveJoinStatusRendered = render();
        ApproveJoinStatusText.Text = _approveJoinStatusRendered;
    }

    /// <summary>
    /// Re-render the pending approval dialog (its request block and, while a
    /// remembered renderer is current, its status line) in the current
    /// culture.
    /// </summary>
    internal void RelocalizeApproveJoinStatus()
    {
        // The request block is rebuilt only while the overlay shows a pending request, with the
        // roster match classified again.
        if (ApproveJoinOverlay.IsVisible
            && _pendingJoinApprovalRequest is { } pending)
        {
            var match = ClassifyJoinRequestAgainstRoster(pending);
            ApproveJoinBodyText.Text = FormatApproveJoinBody(
                pending, match, _pendingJoinApprovalIsKeyRequest);
        }
        var renderer = _approveJoinStatusRenderer;
        // If other code has replaced the status text since the last render, the text is left as it
        // is. For example, a later progress message is not overwritten by the older failure text.
        if (renderer == null
            || !string.Equals(ApproveJoinStatusText.Text, _approveJoinStatusRendered, StringComparison.Ordinal))
        {
            return;
        }
        RenderApproveJoinStatus(renderer);
    }

    /// <summary>
    /// Posted (not run inline) so the Loc culture change event itself returns
    /// quickly; the actual re-render then runs with the new culture already
    /// published.
    /// </summary>
    private void RelocalizeApproveJoinStatusOnCultureChange()
    {
        // Runs on the UI thread, where the overlay's controls can be touched.
        Dispatcher.UIThread.Post(RelocalizeApproveJoinStatus);
    }

    private async void ApproveJoinRetryStorageClicked(object? sender, RoutedEventArgs e)
    {
        // The handler only forwards to the storage retry.
        await RetryJoinGrantStorageAsync();
    }

    internal void ApplyJoinGrantFailureStatus(
        bool keyRequest,
        string? code,
        string? cause = null,
        string? requestId = null)
    {
        // A failure for a request other than the pending one is ignored. A null requestId applies
        // to whatever request is pending.
        if (requestId != null && !string.Equals(requestId, _pendingJoinRequestId, StringComparison.Ordinal))
        {
            return;
        }

        // The reset comes first, so flags and buttons from an earlier failure cannot carry over
        // into this one.
        ResetJoinGrantRecoveryAction();
        _joinGrantRecoveryRequired = code is "local_rekey_required" or "rekey_required";
        _joinGrantRecoveryRequestId = _joinGrantRecoveryRequired ? _pendingJoinRequestId : null;
        // A protected-store failure is reported once per distinct cause.
        var storeUnavailable = code == "security_unavailable" && !string.IsNullOrEmpty(cause);
        // TryAdd succeeds only the first time a cause is seen, so each distinct cause raises one
        // telemetry notice for the lifetime of that collection.
        if (storeUnavailable && ReportedJoinApproveStoreCauses.TryAdd(cause!, 0))
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "join approval blocked: protected key storage unavailable (" + cause + ")",
                "join-approve",
                new[] { "join-approve-store-unavailable", cause! });
        }
        // These are captured now, so a re-render after a culture change shows this failure's facts
        // even if the pending request changes later.
        var recoveryRequired = _joinGrantRecoveryRequired;
        var joiningDeviceName = _pendingJoinApprovalRequest?.JoiningDeviceName;
        // Precedence: store unavailable, then a still-active device (unless recovery is needed),
        // recovery, a previous pending grant, key proof, key approval, a key request without keys,
        // and finally the generic text. For example, "device_key_approval_required" gives
        // KeyRequestNoKeys for a key request and ApproveFailed otherwise.
        RenderApproveJoinStatus(() => storeUnavailable
            ? string.Format(Loc.T("Main_ApproveStoreUnavailable"), cause)
            : code == "device_still_active" && !recoveryRequired
                ? InviteService.DeviceStillActiveMessage(joiningDeviceName)
                : Loc.T(recoveryRequired
                    ? "Main_ApproveAccountKeysNeedRecovery"
                    : code == "pending_grant_confirmation"
                        ? "Main_ApprovePreviousPending"
                        : code == "device_key_proof_required"
                            ? "Main_ApproveNeedsKeyProof"
                            : code == "device_key_needs_approval"
                                ? "Main_ApproveNeedsKeyApproval"
                                : keyRequest && code is "security_unavailable" or "device_key_approval_required"
                                    ? "Main_ApproveKeyRequestNoKeys"
                                    : "Main_ApproveFailed"));
        if (code == "device_key_needs_approval")
        {
            NoteOwnDeviceKeyApprovalRequired(fromUserAction: false);
        }
        // The retry targets the request pending right now, and only for a protected-store failure.
        _joinGrantStorageRetryRequestId = storeUnavailable && _pendingJoinRequestId is { } retryRequestId
            ? retryRequestId
            : null;
        ApproveJoinRetryStorageButton.IsVisible = storeUnavailable
            && !string.IsNullOrEmpty(_pendingJoinRequestId);
        ApproveJoinKeyRecoveryButton.IsVisible = _joinGrantRecoveryRequired;
        // Allow stays disabled while recovery is required, until JoinGrantRecoveryAllowsApproval
        // lets the compare checkbox enable it again.
        ApproveJoinAllowButton.IsEnabled = !_joinGrantRecoveryRequired;
        ApproveJoinDenyButton.IsEnabled = true;
    }

    /// <summary>
    /// Approval is allowed when no recovery is required, or when recovery has returned for this
    /// same pending request and the member has ticked the comparison box.
    /// </summary>
    internal bool JoinGrantRecoveryAllowsApproval() =>
        !_joinGrantRecoveryRequired
        || (_joinGrantRecoveryReturned
            && _joinGrantRecoveryRequestId == _pendingJoinRequestId
            && ApproveJoinRecoveryComparedCheckBox.IsChecked == true);

    private void ApproveJoinRecoveryComparedChanged(object? sender, RoutedEventArgs e)
    {
        if (_joinGrantRecoveryRequired)
        {
            ApproveJoinAllowButton.IsEnabled = JoinGrantRecoveryAllowsApproval();
        }
    }

    private async void ApproveJoinKeyRecoveryClicked(object? sender, RoutedEventArgs e)
    {
        await RecoverJoinGrantKeysAsync();
    }

    /// <summary>
    /// Read the account participant bound to this device, only while that
    /// binding is current and belongs to the given owner.
    /// </summary>
    private bool TryGetOwnParticipant(string owner, out Guid participant)
    {
        // The binding reference is read once through Volatile, so every check and the returned
        // participant come from the same snapshot.
        participant = Guid.Empty;
        var binding = Volatile.Read(ref _accountParticipantBinding);
        if (binding == null || !ParticipantBindingCurrent(binding) || binding.Owner != owner)
        {
            return false;
        }

        participant = binding.Participant;
        return true;
    }

    /// <summary>
    /// Checks the supplied session instead of reading the account session again; otherwise this is
    /// the same test as TryGetOwnParticipant.
    /// </summary>
    private bool TryGetOwnParticipantFromSession(
        string owner,
        AgentAuthSessionFile session,
        out Guid participant)
    {
        participant = Guid.Empty;
        var binding = Volatile.Read(ref _accountParticipantBinding);
        if (binding == null
            || binding.Owner != owner
            || !ParticipantBindingMatchesSession(binding, session))
        {
            return false;
        }

        participant = binding.Participant;
        return true;
    }

    /// <summary>
    /// The binding lives only while the window is open, no teardown is running, its generation is
    /// current, the device id matches, the trimmed settings user id equals its owner and there was
    /// no deliberate sign-out.
    /// </summary>
    private bool ParticipantBindingLifetimeCurrent(AccountParticipantBinding binding) =>
        !_isClosing
        && !Volatile.Read(ref _accountTeardownInProgress)
        && _accountGeneration.IsCurrent(binding.Generation)
        && _deviceId == binding.Device
        && _settingsService.Raw?.UserId?.Trim() == binding.Owner
        && _settingsService.Raw?.SignedOutDeliberately != true;

    private bool ParticipantBindingCurrent(AccountParticipantBinding binding) =>
        ParticipantBindingLifetimeCurrent(binding)
        && ParticipantBindingMatchesSession(binding, _auth.ReadAccountSession());

    /// <summary>
    /// The server comparison ignores case and compares against the API base resolved from the
    /// current server URL with its trailing slash removed.
    /// </summary>
    private bool ParticipantBindingMatchesSession(
        AccountParticipantBinding binding,
        AgentAuthSessionFile? session) =>
        ParticipantBindingLifetimeCurrent(binding)
        && session is not null
        && session.OwnerUserId == binding.Owner
        && session.DeviceId == binding.Device
        && _auth.SessionAllowsRelay(session, binding.Server)
        && string.Equals(
            RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/')),
            binding.Server,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the bearer for a prepared participant only when every argument still matches the
    /// binding and the custody-bound session. A changed context throws
    /// "manual_e2e_session_changed", and a needed relogin throws
    /// "manual_e2e_protected_storage_unavailable".
    /// </summary>
    private string ReadPreparedParticipantBearer(
        string server,
        string owner,
        string device,
        long generation,
        Guid participant)
    {
        var binding = Volatile.Read(ref _accountParticipantBinding);
        if (binding == null || !ParticipantBindingLifetimeCurrent(binding))
        {
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        }

        var (session, reloginNeeded) = _auth.ReadCustodyBoundAccountContext();
        // The lifetime is checked again after the session read, so a teardown during that read is
        // caught before its result is used.
        if (!ParticipantBindingLifetimeCurrent(binding))
        {
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        }
        if (reloginNeeded)
        {
            throw new ManualTransferE2eException("manual_e2e_protected_storage_unavailable");
        }
        if (binding.Generation != generation
            || binding.Device != device
            || binding.Owner != owner
            || binding.Participant != participant
            || !ParticipantBindingMatchesSession(binding, session)
            || session is null
            || session.OwnerUserId != owner
            || session.DeviceId != device
            || !_auth.SessionAllowsRelay(session, server)
            || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        }

        return session.AccessToken;
    }

    private Task<Guid> ResolveOwnParticipantAsync(
        string server,
        string token,
        string owner,
        CancellationToken ct)
    {
        // The context starts with an empty participant and the current generation. The resolved id
        // is filled in by BindResolvedParticipant.
        var context = new AccountParticipantBinding(
            owner,
            _deviceId,
            server,
            _accountGeneration.Capture(),
            Guid.Empty,
            DateTimeOffset.UtcNow);
        // Folder ids come from the settings folders, or an empty array when there are none.
        var folders = _settingsService.Raw?.Folders is { } prepared
            ? prepared.Select(folder => folder.FolderId).ToArray()
            : [];
        var lifecycle = CaptureFolderE2eLifecycleToken();
        // Resolution and binding run on the thread pool. The same token is passed to Task.Run and
        // to the resolver.
        return Task.Run(
            () => BindResolvedParticipant(context, _accountParticipantResolver.Resolve(
                server,
                token,
                owner,
                ready: false,
                ReadOnlyContext(context),
                context.Generation,
                folders,
                lifecycle,
                () => ReadPreparedParticipantBearer(
                    server,
                    owner,
                    context.Device,
                    context.Generation,
                    context.Participant),
                ct)),
            ct);
    }

    /// <summary>
    /// The resolved participant becomes the window's binding (read by the participant bearer, the
    /// contact lookups and the transfer sources) while the context it was resolved for is current.
    /// Resolving the same participant again keeps the binding a running poll captured.
    /// </summary>
    private Guid BindResolvedParticipant(AccountParticipantBinding context, Guid participant)
    {
        // A copy of the context with the participant and a fresh LoadedAt is built.
        var bound = context with { Participant = participant, LoadedAt = DateTimeOffset.UtcNow };
        var current = Volatile.Read(ref _accountParticipantBinding);
        // The binding is written only while the context's lifetime is current, and only when it
        // differs from the current one apart from LoadedAt. For example, resolving the same
        // participant for the same context keeps the existing object and its LoadedAt.
        if (ParticipantBindingLifetimeCurrent(context) && (current is null || current with { LoadedAt = bound.LoadedAt } != bound))
            Volatile.Write(ref _accountParticipantBinding, bound);
        return participant;
    }

    /// <summary>
    /// True while this device may use the account-participant surface, and
    /// null before the session signal is available.
    /// </summary>
    private bool? AccountSessionForUi
    {
        get
        {
            // Closing, signing out, a deliberate sign-out or an account teardown all force false
            // before the probe is consulted. With no probe the result is null.
            if (_isClosing
                || _signOutInProgress
                || _signedOutDeliberately
                || _accountTeardownInProgress)
            {
                return false;
            }
            return _accountSessionUiProbe?.ReadForDisplay(
                new Services.AccountSessionUiContext(
                    _accountGeneration.Capture(),
                    _auth.ServerUrl,
                    _verifiedUserId,
                    _deviceId ?? string.Empty),
                OnAccountSessionUiObserved,
                AccountSessionUiRevalidationHold);
        }
    }
}
