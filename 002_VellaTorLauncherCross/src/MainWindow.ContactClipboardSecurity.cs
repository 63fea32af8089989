using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using VellaTor.Launcher.Cross.Services;
using Avalonia.Input;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using Avalonia.Controls.Primitives;
using Avalonia;
using Avalonia.Layout;
using System.ComponentModel;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Shapes;
using Avalonia.Media.TextFormatting;
using Avalonia.Interactivity;
using Avalonia.Automation;
using System.Runtime.CompilerServices;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Bounds only the background Clipboard refresh without a dialog. Refreshes a user is waiting
    /// on are never timed out.
    /// </summary>
    internal TimeSpan ContactSecurityRefreshTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Polls the server state of a sent grant until the watch ends. It is tied to the lifecycle
    /// captured here, so a sign-in or account switch stops it. Failures are only logged and never
    /// reach the caller.
    /// </summary>
    private async Task CloseGrantCodeWhenJoinerCompletesAsync(
        OwnDeviceKeyCodeWindow window,
        Guid joinRequestId,
        string serverUrl,
        string? joiningDeviceName = null)
    {
        var lifecycle = CaptureContactClipboardLifecycle(out var generation);
        // Captured once so every poll reports the same device id even if _deviceId changes during
        // the watch.
        var device = _deviceId;
        try
        {
            var end = await DeviceGrantCompletionWatch.WatchSentGrantAsync(
                async ct =>
                {
                    var auth = _auth;
                    // The token fetch runs off the UI thread. A missing token is sent as an empty
                    // string rather than aborting the poll.
                    var token = await Task.Run(() => auth.GetAccountAccessTokenForRelay(serverUrl), ct).ConfigureAwait(true);
                    return await new ContactClipboardWireClient(
                            serverUrl,
                            token ?? string.Empty,
                            device,
                            BuildAccountBearerClient)
                        .GetOwnDeviceGrantStateAsync(joinRequestId, ct);
                },
                window,
                () => IsCurrentContactClipboardLifecycle(lifecycle, generation),
                _ownDeviceKeyGate.CloseCodeIfShowing,
                message => ShowDeviceGrantMismatchNotice(
                    message,
                    () => DeviceGrantCompletionWatch.EndMessage(DeviceGrantWatchEnd.DeclinedCodeMismatch, joiningDeviceName) ?? message),
                joiningDeviceName,
                Task.Delay,
                MaxRenderedLogLines,
                lifecycle.Token);
            DiagLog.Step("CONTACT-CLIPBOARD", $"device grant code window watch ended={end} joinRequest={joinRequestId}");
        }
        catch (Exception ex)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD", "device grant code window watch failed (" + ex.GetType().Name + ")");
        }
    }

    private void ShowDeviceGrantMismatchNotice(string message, Func<string> localizedMessage)
    {
        AppendLog(message);
        var notice = new OwnDeviceKeyCodeWindow(
            this,
            Loc.T("Main_ToastTitle_Device"),
            message,
            string.Empty,
            string.Empty,
            Loc.T("Main_Close"));
        // A mismatch notice has no code to show, which is why empty code strings are passed above.
        notice.CodeText.IsVisible = false;
        // Re-renders the body from the localized message when the language changes, instead of
        // keeping the first message text.
        notice.FollowLanguage("Main_ToastTitle_Device", localizedMessage);
        notice.Show();
    }

    private async Task RefreshContactClipboardSecurityAsync(
        string contactUserId,
        bool openDialog,
        ContactSecurityReviewOrigin origin = ContactSecurityReviewOrigin.Clipboard,
        bool fromPeople = false)
    {
        // The whole refresh is bounded wherever a human is waiting on it. Before
        // this the readiness gate and the inspection were unbounded and the pairing flow
        // waited on them, so when account-participant binding stalled (a shared-fingerprint
        // source with no key cache is skipped and leaves the binding NotObserved) the dialog
        // never opened and the banner could keep its previous "can proceed" answer. The bound
        // answers with an explicit unavailable state; the readback continues underneath and
        // still updates the banner afterwards, now stamped current by the generation check.
        var progress = new ContactSecurityRefreshProgress(Interlocked.Increment(ref _contactSecurityRefreshLatest));
        try
        {
            var work = RefreshContactClipboardSecurityCoreAsync(contactUserId, openDialog, origin, fromPeople, progress);
            // Only the background screen-state refresh is time-boxed. A user who
            // clicked Add/Clipboard OP is waiting on the result and must be answered however
            // long the contact takes; the 30 s backstop there lost its own "approve on your
            // phone" answer and left the action silent even when it succeeded.
            if (origin == ContactSecurityReviewOrigin.Clipboard && !openDialog)
            {
                using var timeoutCts = new CancellationTokenSource();
                var timeout = Task.Delay(ContactSecurityRefreshTimeout, timeoutCts.Token);
                // Answered can complete before the work does, because the dialog follow-up runs
                // after it. So a background refresh is released as soon as its point result is
                // published, not when any follow-up UI closes.
                await Task.WhenAny(progress.Answered.Task, work, timeout).ConfigureAwait(true);
                // Stops the pending delay once any of the three tasks wins, so a finished refresh
                // does not leave a timer running.
                timeoutCts.Cancel();
                // The timeout applies only when neither an answer nor the work has finished and no
                // newer refresh has started since. A stale refresh never paints "unavailable" over
                // its successor's answer.
                if (!progress.Answered.Task.IsCompleted
                    && !work.IsCompleted
                    && Interlocked.Read(ref _contactSecurityRefreshLatest) == progress.Id)
                {
                    // Setting TimedOut makes IsSecurityRefreshCurrent false for the core, so
                    // nothing it produces later may set the banner, open a dialog or complete
                    // Answered. Cancelling TimeoutCts also cancels the core's linked token, and
                    // the first OperationCanceledException filter in the core swallows that
                    // cancellation.
                    progress.TimedOut = true;
                    progress.TimeoutCts.Cancel();
                    DiagLog.Notice(
                        "CONTACT-CLIPBOARD",
                        $"security refresh: no answer after {ContactSecurityRefreshTimeout.TotalSeconds:0}s stage={progress.Stage}",
                        "contact-clipboard-security-refresh", "timeout-" + progress.Stage);
                    SetContactClipboardSecurity(
                        contactUserId,
                        () => Loc.T("ContactSecurity_Unavailable"),
                        canProceed: false);
                }
            }
            // Awaited even after a timeout, so the core's own catches and the Dispose in finally
            // run only once the work has ended.
            await work;
        }
        finally
        {
            progress!.Dispose();
        }
    }

    private async Task RefreshContactClipboardSecurityCoreAsync(
        string contactUserId,
        bool openDialog,
        ContactSecurityReviewOrigin origin,
        bool fromPeople,
        ContactSecurityRefreshProgress progress)
    {
        // False once this refresh has timed out or a newer refresh has started.
        bool IsSecurityRefreshCurrent() =>
            !progress.TimedOut && Interlocked.Read(ref _contactSecurityRefreshLatest) == progress.Id;

        void DiscardSupersededReadback() =>
            DiagLog.Step("CONTACT-CLIPBOARD", "security refresh: superseded readback discarded");

        // The readback outlives the account context it was
        // observed under. The point results below are stamped with the
        // generation they were observed under, so a readback from a
        // superseded sign-in/switch can never paint the banner.
        var lifecycle = CaptureContactClipboardLifecycle(out var accountGeneration);
        // Cancelled by either the account lifecycle ending or the refresh timeout. The catch
        // filters below tell the two apart.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(lifecycle.Token, progress.TimeoutCts.Token);
        var cancellationToken = linkedCts.Token;

        var resolve = TryResolveParticipantIdCore(contactUserId, out var participantId, out _);
        if (resolve != ParticipantResolveFailure.None)
        {
            if (resolve == ParticipantResolveFailure.NotReady)
            {
                DiagLog.Warn("CONTACT-CLIPBOARD", "security refresh deferred: account participant binding or contact snapshot not ready");
                // Compares with == so the persistent-failure notice fires once per streak, on
                // exactly the fifth consecutive NotReady. Only a successful resolve below resets
                // the streak; invalid-id failures leave it as is.
                if (Interlocked.Increment(ref _contactSecurityNotReadyStreak) == 5)
                {
                    DiagLog.Notice(
                        "CONTACT-CLIPBOARD",
                        "security refresh stayed deferred: account participant binding or contact snapshot never became ready",
                        "contact-clipboard-security-refresh", "participant-binding-not-ready-persistent");
                }
            }
            else
            {
                DiagLog.Notice(
                    "CONTACT-CLIPBOARD",
                    "security refresh: contact id could not be resolved to a participant id",
                    "contact-clipboard-security-refresh", "invalid-participant-id");
            }
            // Only the latest, non-timed-out refresh may downgrade the banner.
            if (IsSecurityRefreshCurrent())
            {
                SetContactClipboardSecurity(
                    contactUserId,
                    () => Loc.T("ContactSecurity_Unavailable"),
                    canProceed: false);
            }
            return;
        }
        // Reset only after a successful resolve, so alternating failures keep counting.
        Interlocked.Exchange(ref _contactSecurityNotReadyStreak, 0);

        try
        {
            var coordinator = await CreateContactClipboardCoordinatorAsync(cancellationToken, origin);
            if (coordinator is null)
            {
                // Screen-opening origins have no banner to fall back on, so a missing coordinator
                // must be reported visibly. Otherwise it would read as "no key change".
                if (origin != ContactSecurityReviewOrigin.Clipboard)
                {
                    ReportNoKeyChangeReview(contactUserId, origin, "coordinator-unavailable");
                    return;
                }
                DiagLog.Notice("CONTACT-CLIPBOARD", "security refresh: coordinator unavailable", "contact-clipboard-security-refresh", "coordinator-unavailable");
                if (IsSecurityRefreshCurrent())
                {
                    SetContactClipboardSecurity(contactUserId, () => Loc.T("ContactSecurity_Unavailable"), canProceed: false);
                }
                return;
            }

            progress.Stage = "inspect";
            var snapshot = await coordinator.InspectSecurityAsync(participantId, cancellationToken);
            // Own device key blocked: try the key-server
            // certification recovery before any read-only UI. Once; success
            // re-inspects, failure leaves the cause for the banner. The inspection
            // re-derives the snapshot inside the transition, so RekeyRequired +
            // LocalKeySet==null is exactly its own device-key-blocked condition.
            if ((snapshot.ErrorCode is "local_rekey_required" or "rekey_required") && snapshot.LocalKeySet is null)
            {
                progress.Stage = "recover";
                var recovery = await coordinator.TryAutoRecoverRekeyRequiredAsync(cancellationToken);
                if (recovery.Succeeded)
                {
                    // A fresh approved key changes READY too: drop the
                    // cached Ready flag so the data-flow banner goes "checking"
                    // until re-checked.
                    _ownDeviceKeySession.RearmReadyCheck();
                    NoteOwnDeviceKeyReady();
                    snapshot = await coordinator.InspectSecurityAsync(participantId, cancellationToken);
                }
                else if (recovery.ErrorCode is "device_key_needs_approval" or "device_key_approval_required")
                {
                    // Both approval codes are folded into one code with RekeyRequired state. Later
                    // checks then test a single value, and CanProceed keeps whatever the
                    // inspection reported.
                    snapshot = snapshot with
                    {
                        State = ContactClipboardSecurityState.RekeyRequired,
                        ErrorCode = "device_key_approval_required"
                    };
                }
            }

            // This checks the account lifecycle only, not the timeout or the latest-refresh id. A
            // timed-out or superseded readback from the same account still updates the cache and
            // the readback below. Only the dialog and Answered are gated by
            // IsSecurityRefreshCurrent.
            if (!IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration))
            {
                DiscardSupersededReadback();
                return;
            }
            _contactClipboardSecurity[contactUserId] = snapshot;
            if (!snapshot.CanProceed)
            {
                // Diagnostics run below the UI-enabling branch: a blocked fingerprint must
                // remain readable when the Send tab intentionally hides stale files.
                // ErrorCode accompanies CanProceed=false (snapshot contract).
                // No peer name or key bytes — only the coded reason, so a phone that "can't
                // send" on first install is diagnosable from a log uploaded afterwards.
                DiagLog.Notice("CONTACT-CLIPBOARD",
                    $"security refresh: contact transfer stays blocked state={snapshot.State} code={snapshot.ErrorCode ?? "none"}",
                    "contact-clipboard-security-blocked", snapshot.ErrorCode ?? snapshot.State.ToString());
            }

            // Publish the answer only while our generation still holds,
            // and hand the secure default over atomically on a refusal. This also
            // withdraws a decision the actions panel was making on the superseded
            // account's snapshot dictionary.
            await Dispatcher.UIThread.InvokeAsync(() => AcceptContactClipboardSecurityReadback(contactUserId, snapshot));
            if (!IsSecurityRefreshCurrent())
            {
                // An abandoned screen-opening refresh must not
                // open a security choice nor report a cause. The timeout flank:
                // proceeding without the fingerprint review is a user decision, never a
                // silent outcome of a slow account check.
                return;
            }
            // This point result has answered the caller's poll; the dialog and badge
            // update remain independent follow-up UI work.
            progress.Answered.TrySetResult();

            if (!openDialog)
            {
                return;
            }

            // The dialog unlocks Send to any contact, and the key-change gate
            // protects exactly the flow being replaced: every precondition that keeps
            // this dialog from rendering needs its own visible report here, or a failed
            // check reads as "there is no key change".
            if (origin != ContactSecurityReviewOrigin.Clipboard)
            {
                // A non-null cause means the snapshot cannot be reviewed, so the cause is reported
                // instead of opening an empty dialog.
                var cause = ContactSecurityReview.NoReviewCause(snapshot.State, snapshot.RemoteKeySet is not null);
                if (cause is not null)
                {
                    ReportNoKeyChangeReview(contactUserId, origin, cause);
                    return;
                }
            }
            await ShowContactSecurityDialogAsync(contactUserId, coordinator, snapshot, origin, fromPeople);
        }
        catch (OperationCanceledException) when (progress.TimeoutCts.IsCancellationRequested)
        {
            // The deliberate 30 s boundary won the race. Leaving the request in flight
            // avoids treating a slow join as a cancellation; its eventual readback still
            // runs through the normal generation/lifecycle checks.
        }
        catch (OperationCanceledException) when (lifecycle.IsCancellationRequested)
        {
            // The account context died mid-readback — nothing to show.
            DiscardSupersededReadback();
        }
        catch (Exception ex)
        {
            var cause = ContactSecurityReview.FailureCause(ex);
            // Transport failures from review origins are not logged as failures here;
            // ReportNoKeyChangeReview logs them as a notice instead. The banner is set only for a
            // current Clipboard refresh. Every other case gets a review report.
            if (origin == ContactSecurityReviewOrigin.Clipboard || cause != "transport")
            {
                DiagLog.Fail("CONTACT-CLIPBOARD", "inspect-security", "security inspection failed", ex);
            }
            if (!IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration))
            {
                DiscardSupersededReadback();
                return;
            }
            if (origin == ContactSecurityReviewOrigin.Clipboard && IsSecurityRefreshCurrent())
            {
                SetContactClipboardSecurity(contactUserId, () => Loc.T("ContactSecurity_Unavailable"), canProceed: false);
            }
            else if (cause == "transport")
            {
                // The relay answered nothing (server still booting). Not a
                // key verdict: the item-42/43/44 family must not say no key changed.
                ReportNoKeyChangeReview(contactUserId, origin, cause);
            }
            else
            {
                ShowNoKeyChangeReview(contactUserId, origin, cause);
            }
        }
    }

    private void ReportNoKeyChangeReview(
        string contactUserId,
        ContactSecurityReviewOrigin origin,
        string cause)
    {
        // The log is the upload-back path, so it keeps the diagnostic even on the
        // People origin, where the failure toast alone may already have gone away.
        DiagLog.Notice(
            "CONTACT-SECURITY",
            $"key-change review could not read the contact's key surface={origin} cause={cause}; files with that contact stay blocked",
            "contact-key-changed-no-review", cause);
        ShowNoKeyChangeReview(contactUserId, origin, cause);
    }

    /// <summary>
    /// Posted to the UI thread. File key-change reviews replace the inline failure in the send
    /// view, and every other origin gets a toast. The message is localized once, at call time.
    /// </summary>
    private void ShowNoKeyChangeReview(
        string contactUserId,
        ContactSecurityReviewOrigin origin,
        string cause)
    {
        var message = Loc.T(ContactSecurityReview.NoReviewMessageKey(origin, cause));
        Dispatcher.UIThread.Post(() =>
        {
            if (origin == ContactSecurityReviewOrigin.FileKeyChange)
            {
                _manualSendView.ReplaceSecurityReviewFailure(
                    contactUserId,
                    Loc.TF("Main_FailedDetail", message));
            }
            else
            {
                ShowToast(Loc.T("Main_ToastTitle_Send"), message);
            }
        });
    }

    private string ResolveContactDisplayName(string contactUserId)
    {
        // Exact, case-sensitive id match against the open tab's targets.
        var contact = _contactSendTargets.FirstOrDefault(c => string.Equals(c.ContactUserId, contactUserId, StringComparison.Ordinal));
        if (contact?.DisplayName is not null)
        {
            return contact.DisplayName;
        }
        // Not in the open tab's target list → People (catalog-disk fallback for an
        // inactive account); names never leave the device. Last resort the id, so
        // a security review never understates an unknown contact.
        var contactId = TryResolveParticipantId(contactUserId, out var participantId)
            ? participantId
            : Guid.Empty;
        // An unresolvable id is looked up as Guid.Empty. If no name is found the raw contact id is
        // shown.
        return LookupContactNameByParticipantId(contactId) ?? contactUserId;
    }

    private string ResolveContactParticipantLabel(string contactUserId)
    {
        // The verification data already carries both truths in one
        // surface: the reviewed row keeps its display name and gains the email for
        // pairs the user may not recognize by name. Email stays absent
        // when unknown — never a fabricated address.
        var name = ResolveContactDisplayName(contactUserId);
        var email = ContactEmailLine.Inline(LookupContactEmail(contactUserId), name);
        // With no known email the label is just the name, so no dangling separator appears.
        return email.Length == 0 ? name : name + " · " + email;
    }

    /// <summary>
    /// The message is passed as a delegate and turned into text by the view on the UI thread, not
    /// here.
    /// </summary>
    private void SetContactClipboardSecurity(string contactUserId, Func<string> message, bool canProceed)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _manualSendView.SetContactClipboardSecurity(
                contactUserId,
                message,
                canProceed);
        });
    }

    /// <summary>
    /// Returns true only after a saved confirmation whose re-check can proceed. Every cancel,
    /// repair or failure path returns false. Each await is followed by a generation check so a
    /// decision is never applied to another account.
    /// </summary>
    private async Task<bool> ShowContactSecurityDialogAsync(
        string contactUserId,
        ContactClipboardCoordinator coordinator,
        ContactClipboardSecuritySnapshot snapshot,
        ContactSecurityReviewOrigin origin = ContactSecurityReviewOrigin.Clipboard,
        bool fromPeople = false)
    {
        // The dialog outlives the context it was asked under. A
        // user who walks into Settings mid-dialog must not have a decision
        // applied to a different account's same-id observed contact.
        var generation = _accountGeneration.Capture();
        bool StillCurrent() => _accountGeneration.IsCurrent(generation);

        if (!StillCurrent())
        {
            return false;
        }
        var contactParticipantId = TryResolveParticipantId(contactUserId, out var resolved)
            ? resolved.ToString("D")
            : null;
        if (!StillCurrent())
        {
            return false;
        }
        var dialog = new ContactSecurityDialog();
        dialog.Configure(
            DisplayDeviceName,
            ResolveContactParticipantLabel(contactUserId),
            contactParticipantId,
            LookupContactEmail(contactUserId),
            snapshot);
        await dialog.ShowDialog(this);
        if (!StillCurrent())
        {
            return false;
        }

        var result = dialog.Result;
        if (result == ContactSecurityDialogResult.RepairLocal)
        {
            // Both sides hold key material and the repair carries the mutation
            // ceremony; a silent apply would plant an unconfirmed
            // confirmation and a missing ceremony would strand the user.
            var repairLifecycle = CaptureContactClipboardLifecycle(out _);
            // Uses a lifecycle token captured now, not the caller's, so the repair is bound to the
            // account context that is current when the user chose it.
            var recovery = await coordinator.RecoverLocalKeySetAsync(repairLifecycle.Token, userConfirmed: true);
            if (!StillCurrent())
            {
                return false;
            }
            // The no-recovery-source text is chosen only when the repair failed and the
            // coordinator reports no source for this error code.
            var failedKey = !recovery.Succeeded && OwnKeysHaveNoRecoverySource(coordinator, recovery.ErrorCode)
                ? NoRecoverySourceKey
                : "ContactSecurity_RepairFailed";
            // The banner stays blocked even after a successful repair. The follow-up refresh below
            // decides whether sending may proceed.
            SetContactClipboardSecurity(
                contactUserId,
                () => Loc.T(recovery.Succeeded ? "ContactSecurity_RepairDone" : failedKey),
                canProceed: false);
            if (fromPeople && !recovery.Succeeded)
            {
                var feedback = ContactClipboardUiText.PeopleSecurityFailureToast(Loc.T(failedKey));
                ShowFailureToast(feedback.Title, feedback.Body);
            }
            if (recovery.Succeeded)
            {
                // The first re-register (under the still-pending key) raised
                // the one-time code window; re-arm the ready check and turn the pending
                // grants into codes now rather than waiting for a Settings visit.
                _ownDeviceKeySession.RearmReadyCheck();
                NoteOwnDeviceKeyReady();
                // Not awaited: grant fulfilment is best effort and must not delay the re-check.
                FulfillPendingOwnDeviceGrantsBestEffortAsync();
                // openDialog false and fromPeople false, so the re-check neither reopens this
                // dialog nor repeats People toasts.
                await RefreshContactClipboardSecurityAsync(contactUserId, openDialog: false, origin, fromPeople: false);
            }
            return false;
        }
        if (result is ContactSecurityDialogResult.DoNotProceed or ContactSecurityDialogResult.Dismissed or ContactSecurityDialogResult.Mismatch)
        {
            // Dismissal reads as "unavailable" rather than "blocked", because the user made no
            // security decision.
            SetContactClipboardSecurity(
                contactUserId,
                () => result == ContactSecurityDialogResult.Dismissed
                    ? Loc.T("ContactSecurity_Unavailable")
                    : Loc.T("ContactSecurity_Blocked"),
                canProceed: false);
            if (fromPeople)
            {
                var feedback = ContactClipboardUiText.PeopleSecurityOutcomeToast(result);
                if (feedback is { } toast)
                {
                    ShowFailureToast(toast.Item1, toast.Item2);
                }
            }
            return false;
        }

        // Verified approves the current remote key and ReplaceUnverified allows an explicit
        // replacement. Any other result reaching here passes both as false.
        var outcome = coordinator.ConfirmSecurity(
            snapshot,
            approveCurrentRemote: result == ContactSecurityDialogResult.Verified,
            allowExplicitRemoteReplacement: result == ContactSecurityDialogResult.ReplaceUnverified);
        // Only these three statuses count as saved; any other status leaves the contact blocked.
        var saved = outcome.Status is
            ContactSecurityMutationStatus.Verified or
            ContactSecurityMutationStatus.KeyChangeAccepted or
            ContactSecurityMutationStatus.ExplicitReplacementAccepted;
        if (!saved)
        {
            SetContactClipboardSecurity(
                contactUserId,
                () => Loc.T("ContactSecurity_SaveFailed"),
                canProceed: false);
            if (fromPeople)
            {
                var feedback = ContactClipboardUiText.PeopleSecurityFailureToast(Loc.T("ContactSecurity_SaveFailed"));
                ShowFailureToast(feedback.Title, feedback.Body);
            }
            return false;
        }

        await RefreshContactClipboardSecurityAsync(
            contactUserId,
            openDialog: false,
            origin: origin,
            fromPeople: false);
        // Reads the snapshot the refresh just cached. It returns true only if the account context
        // is unchanged and that snapshot can proceed.
        var canProceedNow = StillCurrent() &&
            _contactClipboardSecurity.TryGetValue(contactUserId, out var refreshed)
            && refreshed.CanProceed;
        if (canProceedNow)
        {
            // The AcceptKey saved toast is redundant — the Send banner turning
            // ready next to the control being acted on is the whole answer.
            Dispatcher.UIThread.Post(RaiseReadySetupChecks);
        }
        return canProceedNow;
    }

    private async Task<bool> EnsureContactSecurityReadyAsync(
        string contactUserId,
        ContactClipboardCoordinator coordinator,
        CancellationToken cancellationToken)
    {
        // No cached snapshot and no resolvable participant id: there is nothing to inspect, so
        // sending stays refused.
        if (!_contactClipboardSecurity.TryGetValue(contactUserId, out var snapshot)
                    && !TryResolveParticipantId(contactUserId, out _))
        {
            return false;
        }
        // A cached snapshot is used as is, even if it is old. The contact is inspected only when
        // nothing is cached, and the result is cached without a lifecycle check.
        if (!_contactClipboardSecurity.TryGetValue(contactUserId, out snapshot)
            && TryResolveParticipantId(contactUserId, out var participantId))
        {
            snapshot = await coordinator.InspectSecurityAsync(participantId, cancellationToken);
            _contactClipboardSecurity[contactUserId] = snapshot;
        }

        if (snapshot.ErrorCode is "local_rekey_required" or "rekey_required"
            && snapshot.LocalKeySet is null)
        {
            var recovery = await coordinator.TryAutoRecoverRekeyRequiredAsync(cancellationToken);
            if (recovery.Succeeded)
            {
                _ownDeviceKeySession.RearmReadyCheck();
                NoteOwnDeviceKeyReady();
                // Re-resolved because, when the snapshot came from the cache, participantId was
                // never assigned by the check above.
                if (!TryResolveParticipantId(contactUserId, out participantId))
                {
                    return false;
                }
                snapshot = await coordinator.InspectSecurityAsync(participantId, cancellationToken);
                _contactClipboardSecurity[contactUserId] = snapshot;
            }
            else if (recovery.ErrorCode is "device_key_needs_approval" or "device_key_approval_required")
            {
                snapshot = snapshot with
                {
                    State = ContactClipboardSecurityState.RekeyRequired,
                    ErrorCode = "device_key_approval_required"
                };
                _contactClipboardSecurity[contactUserId] = snapshot;
            }
        }

        // Arm the one-time confirmation panel the moment the unapprovable
        // key surfaces here, not only from Settings' re-check.
        if (string.Equals(
            snapshot.ErrorCode,
            "device_key_approval_required",
            StringComparison.Ordinal))
        {
            NoteOwnDeviceKeyApprovalRequired(fromUserAction: true);
        }

        // Any key change, local rekey, or missing local key set opens the dialog and returns false
        // even if the user approves there. The caller has to ask again to get a true answer.
        if (snapshot.State == ContactClipboardSecurityState.Changed
            || string.Equals(snapshot.ErrorCode, "local_rekey_required", StringComparison.Ordinal)
            || snapshot.LocalKeySet is null)
        {
            await ShowContactSecurityDialogAsync(contactUserId, coordinator, snapshot);
            return false;
        }

        return snapshot.CanProceed;
    }
}
