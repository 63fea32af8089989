/*
 * Runs this device's request for its contact key set, which another device of the same account
 * must approve. A pass loads the persisted request record and resumes a known join request, or
 * finds or creates one. It then polls until the request is granted, gone or replaced, and a
 * confirmed grant is imported through the coordinator. _ownDeviceKeyApprovalPoll and
 * _ownDeviceKeyApprovalPolledId pair the one live poll with its request id, _ownDeviceKeyGate
 * serializes resume passes, and _ownDeviceKeySession deduplicates reports and declines for the
 * session. After each await the code re-checks process custody, window closing and the account
 * generation before it acts.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// One pass of the request flow, started by a user press, a window activation or neither. It
    /// ends early when no session or device key resolves, when the context moves on after an await,
    /// when a resume handles the request, or when creation fails. On success it starts polling and
    /// withdraws older requests of this device.
    /// </summary>
    async Task RaiseOwnDeviceKeyRequestAsync(bool fromUserAction, bool fromActivation, DateTimeOffset now)
    {
        var context = await ResolveOwnDeviceKeyContextAsync();
        if (context is null)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD", "own-device key request skipped: no session or device key");
            return;
        }

        var invites = new InviteService(context.Server, string.Empty, AppendLog);

        // The stored record is reused only if it names the same server, owner, device and E2E key.
        // If any differs, for example after the device key changed, the pass starts from a new
        // record with no join request id.
        var record = OwnDeviceKeyRequestRecord.Load(context.Directory);
        var currentRequest = record is not null && record.Matches(context.Server, context.Owner, context.Device, context.E2eKey)
            ? record
            : new OwnDeviceKeyRequestRecord(context.Server, context.Owner, context.Device, context.E2eKey, null);
        // Set only when the loaded record was replaced by a new one: the old record may still name
        // a request, and that id is handed to the stale withdrawal at the end. With a reused or
        // missing record it stays null.
        var retiredJoinRequestId = !ReferenceEquals(currentRequest, record)
            ? record?.RetiredJoinRequestIdFor(context.Server, context.Owner, context.Device, context.E2eKey)
            : null;

        // A known id is resumed first; only a request the server reports as gone falls through to
        // the find-or-create path.
        if (currentRequest.JoinRequestId is not null)
        {
            var resumed = await ResumeOwnDeviceKeyRequestAsync(
                context, invites, currentRequest, fromUserAction, fromActivation);
            // The resume crossed an await: re-validate so a late result
            // cannot act on an account that is no longer current.
            if (!MacOwnKeyCustody.IsCurrentProcessCustody() || _isClosing || !_accountGeneration.IsCurrent(context.Generation))
            {
                return;
            }

            // Pending, confirmation and unresolved states were already acted on inside the resume,
            // so this pass has nothing left to do.
            if (resumed != Services.ContactClipboard.OwnDeviceKeyApprovalRequest.ResumeState.Gone)
            {
                return;
            }

            // The server says the request is gone: forget the id and
            // continue into the create path below.
            currentRequest = currentRequest with { JoinRequestId = null, LastGoneUtc = DateTimeOffset.UtcNow };
            // A failed save ends the pass, so no new request is created while the stored record
            // still names the gone id.
            if (!SaveOwnDeviceKeyRequest(context, currentRequest))
            {
                return;
            }
        }
        // A user press may always create. An activation never may. Any other trigger may create
        // only when both the last automatic create and the last gone time are older than
        // OwnDeviceKeyApprovalAutoCreateEvery, or unset. For example, if that interval were one
        // hour and the last automatic create was 20 minutes ago, mayCreate is false.
        var mayCreate = fromUserAction ||
            (!fromActivation &&
             !(currentRequest.LastAutoCreatedUtc is { } autoCreated && now - autoCreated < OwnDeviceKeyApprovalAutoCreateEvery) &&
             !(currentRequest.LastGoneUtc is { } goneUtc && now - goneUtc < OwnDeviceKeyApprovalAutoCreateEvery));

        // The context is checked before the call, through the callback during it, and again after
        // it returns.
        CheckOwnDeviceKeyContext(context, CancellationToken.None);
        var upload = await OwnDeviceKeyApprovalRequest.FindOrCreateAsync(
            invites,
            context.Token,
            SelectFolderForOwnDeviceKeyRequest() ?? string.Empty,
            context.Device,
            EnsureLocalDeviceName(),
            LauncherHelpers.GetPlatformToken(),
            context.E2eKey,
            CancellationToken.None,
            mayCreate,
            ct => CheckOwnDeviceKeyContext(context, ct));
        // The account may have changed while the create awaited.
        CheckOwnDeviceKeyContext(context, CancellationToken.None);
        // This error code ends the pass with no log, toast or telemetry.
        if (upload.ErrorCode == "no_pending_request")
        {
            return;
        }
        // Before reporting a failed create, local state is re-read: whether the local key set can
        // be ensured for manual transfer, when any quarantine ends, and whether an orphan rekey
        // offer exists. The recheck decides whether the failure matters.
        if (!upload.Succeeded)
        {
            var coordinator = OwnDeviceKeyCoordinator(context);
            var recheck = await OwnDeviceKeyApprovalRequest.RecheckAfterFailureAsync(
                async ct =>
                {
                    var (keySet, detail) = await coordinator.EnsureLocalKeySetForManualTransferAsync(ct);
                    return (keySet is not null, detail);
                },
                coordinator.GetQuarantineEndsAtAsync,
                async ct =>
                {
                    var (offer, _, _) = await coordinator.GetOrphanRekeyOfferAsync(ct);
                    return offer;
                },
                DateTimeOffset.UtcNow,
                CancellationToken.None);
            // The recheck crossed awaits, so its result is dropped if the account or process
            // custody changed meanwhile.
            if (!MacOwnKeyCustody.IsCurrentProcessCustody() || _isClosing || !_accountGeneration.IsCurrent(context.Generation))
            {
                return;
            }

            // A benign outcome is logged with both bounded codes. A toast is shown only for a user
            // press and only when a message key exists. A quarantine end is shown in local time
            // with the current culture's short "g" format.
            if (recheck.Benign)
            {
                DiagLog.Step(
                    "CONTACT-CLIPBOARD",
                    $"own-device key request not needed after re-read: {recheck.Result} "
                    + $"code={OwnDeviceKeyApprovalRequest.BoundedCode(recheck.Code)} (create code={OwnDeviceKeyApprovalRequest.BoundedCode(upload.ErrorCode)})");
                // Only the NoLongerNeeded result rearms the ready check.
                if (recheck.Result == OwnDeviceKeyApprovalRequest.FailureRecheck.NoLongerNeeded)
                {
                    _ownDeviceKeySession.RearmReadyCheck();
                }
                if (fromUserAction)
                {
                    var notice = OwnDeviceKeyApprovalRequest.BenignUserMessageKey(recheck);
                    if (notice is not null)
                    {
                        ShowToast(
                            Loc.T("Main_ToastTitle_Device"),
                            recheck.QuarantineEndsAtUtc is { } ends
                                ? Loc.TF(notice, ends.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture))
                                : Loc.T(notice));
                    }
                }
                return;
            }

            // A real failure is always logged. Telemetry fires once per session for each distinct
            // create error code, and a toast appears only when the description carries a key.
            var failure = OwnDeviceKeyApprovalRequest.DescribeCreateFailure(
                upload.ErrorCode, recheck, fromUserAction);
            DiagLog.Fail("CONTACT-CLIPBOARD", "own-device-key-request", failure.FailDetail);
            if (_ownDeviceKeySession.FirstReport("request-failed:" + upload.ErrorCode))
            {
                // Grouped per exact code: a different failure in this
                // session is new information, not a repeat.
                Telemetry.CaptureNotice(failure.NoticeMessage,
                    "contact-clipboard",
                    [failure.NoticeFingerprint]);
            }
            if (failure.FailureToastKey is { } toastKey)
            {
                ShowFailureToast(
                    Loc.T("Main_ToastTitle_Device"),
                    Loc.T(toastKey));
            }
            return;
        }
        // LastAutoCreatedUtc moves only when this pass newly created the request without a user
        // press. A reused request or a user-made one leaves the automatic-create spacing as it
        // was. CreatedByThisDevice is true exactly when the request was not reused.
        var pendingRecord = currentRequest with
        {
            JoinRequestId = upload.JoinRequestId,
            LastAutoCreatedUtc = !upload.Reused && !fromUserAction ? now : currentRequest.LastAutoCreatedUtc,
            CreatedByThisDevice = !upload.Reused,
        };
        // A lost save is reported, but polling goes on so this session
        // can still complete the request.
        if (!SaveOwnDeviceKeyRequest(context, pendingRecord))
        {
            Telemetry.CaptureNotice(
                "The own-device key request id could not be saved; an approval made while this device is closed will need a new request.",
                "contact-clipboard",
                ["own-device-key-request-not-persisted"]);
        }
        DiagLog.Ok("CONTACT-CLIPBOARD", $"own-device key request joinRequest={upload.JoinRequestId} reused={upload.Reused}");
        // Polling starts before the code is shown and sources are refreshed, so approval is
        // watched even if the refresh stalls.
        StartOwnDeviceKeyApprovalPoll(upload.JoinRequestId!, context.Generation);
        _ownDeviceKeySession.RearmReadyCheck();
        ShowOwnDeviceKeyCodeIfDue(context, upload.JoinRequestId!, fromUserAction || fromActivation);
        await RefreshOwnDeviceKeySourcesAsync(context, invites, fromUserAction);
        // Withdraw older requests of this device, including the retired
        // id of a replaced record.
        if (!MacOwnKeyCustody.IsCurrentProcessCustody() || _isClosing || !_accountGeneration.IsCurrent(context.Generation))
        {
            return;
        }

        // The live id is passed so it is kept; every other request of this device, plus the
        // retired id, is a withdrawal target.
        await WithdrawStaleOwnRequestsAsync(context, invites, upload.JoinRequestId!, retiredJoinRequestId);
    }

    /// <summary>
    /// Wraps the stale-request withdrawal with this context's check and a result callback. Success
    /// is logged as OK. A refusal is warned each time, and its telemetry is sent once per session
    /// for each distinct failure reason.
    /// </summary>
    async Task WithdrawStaleOwnRequestsAsync(
        OwnDeviceKeyContext context,
        InviteService invites,
        string liveRequestId,
        string? retiredRequestId)
    {
        await OwnDeviceKeyApprovalRequest.WithdrawStaleAsync(
            invites,
            context.Token,
            context.Device,
            context.E2eKey,
            liveRequestId,
            retiredRequestId,
            CancellationToken.None,
            ct => CheckOwnDeviceKeyContext(context, ct),
            // Cleanup of an obsolete request; a refusal is still logged
            // and reported once.
            denied =>
            {
                if (denied.IsSuccess)
                {
                    DiagLog.Ok(
                        "CONTACT-CLIPBOARD",
                        "own-device key request withdrew stale request");
                    return;
                }
                DiagLog.Warn(
                    "CONTACT-CLIPBOARD",
                    $"own-device key stale request not withdrawn reason={denied.FailureReason}");
                if (_ownDeviceKeySession.FirstReport(
                    "stale-withdraw-failed:" + denied.FailureReason))
                {
                    Telemetry.CaptureNotice(
                        $"A stale key request naming this device could not be withdrawn (reason={denied.FailureReason}).",
                        "contact-clipboard",
                        ["own-device-key-stale-request-withdraw-failed"]);
                }
            });
    }

    /// <summary>
    /// Resumes a stored join request and acts on the returned state. The resume runs through
    /// ResumeForAccountAsync with a predicate that is true only while the window is open and the
    /// account generation is current. An "account_changed" result is returned without acting. The
    /// state is returned so callers can detect Gone and clear the stored id.
    /// </summary>
    async Task<Services.ContactClipboard.OwnDeviceKeyApprovalRequest.ResumeState> ResumeOwnDeviceKeyRequestAsync(
        OwnDeviceKeyContext context,
        InviteService invites,
        OwnDeviceKeyRequestRecord record,
        bool fromUserAction,
        bool fromActivation = false)
    {
        var resumed = await OwnDeviceKeyApprovalRequest.ResumeForAccountAsync(
            () => OwnDeviceKeyApprovalRequest.ResumeAsync(
                OwnDeviceKeyCoordinator(context),
                invites,
                context.Token,
                record,
                CancellationToken.None),
            () => !_isClosing && _accountGeneration.IsCurrent(context.Generation));
        if (resumed.ErrorCode == "account_changed")
        {
            DiagLog.Warn("CONTACT-CLIPBOARD", "own-device key resume dropped: account changed joinRequest=" + record.JoinRequestId);
            return resumed.State;
        }
        // Pending restarts polling, which does nothing if this id is already polled by a live
        // poll, then shows the code and refreshes sources. Confirmation goes to the
        // confirm-and-import step. Any other state is reported once per code and keeps polling.
        switch (resumed.State)
        {
            case Services.ContactClipboard.OwnDeviceKeyApprovalRequest.ResumeState.ConfirmationRequired:
                // An explicit press forgets an earlier decline of this
                // request so the code can be confirmed again.
                if (fromUserAction &&
                    string.Equals(_ownDeviceKeySession.ConfirmDeclinedId, record.JoinRequestId,
                        StringComparison.Ordinal))
                {
                    _ownDeviceKeySession.ConfirmDeclinedId = null;
                    // The decline is dropped both in the session and in the on-disk hold, so a
                    // restart does not bring it back.
                    OwnDeviceKeyManualGrantHold.Default.ForgetDeclined(record.JoinRequestId);
                }
                await ConfirmAndImportOwnDeviceKeyGrantAsync(context, record, resumed);
                break;
            case Services.ContactClipboard.OwnDeviceKeyApprovalRequest.ResumeState.Pending:
                StartOwnDeviceKeyApprovalPoll(record.JoinRequestId, context.Generation);
                ShowOwnDeviceKeyCodeIfDue(context, record.JoinRequestId, fromUserAction || fromActivation);
                await RefreshOwnDeviceKeySourcesAsync(context, invites, fromUserAction);
                break;
            case Services.ContactClipboard.OwnDeviceKeyApprovalRequest.ResumeState.Gone:
                // The server says the request is gone: close the code
                // display for it and report it.
                _ownDeviceKeyGate.CloseCode();
                DiagLog.Warn(
                    "CONTACT-CLIPBOARD",
                    $"own-device key request gone joinRequest={record.JoinRequestId} code={resumed.ErrorCode}");
                // Unlike the unresolved case, this telemetry is not gated by FirstReport and fires
                // on each Gone result.
                Telemetry.CaptureNotice(
                    "This device's key request was denied or expired on the other device before a grant was sealed.",
                    "contact-clipboard",
                    ["own-device-key-request-gone"]);
                break;
            default:
                DiagLog.Warn(
                    "CONTACT-CLIPBOARD",
                    $"own-device key request unresolved joinRequest={record.JoinRequestId} code={resumed.ErrorCode}");
                if (_ownDeviceKeySession.FirstReport("unresolved:" + (resumed.ErrorCode ?? "none")))
                {
                    Telemetry.CaptureNotice(
                        "This device's key request could not be resolved (code=" + (resumed.ErrorCode ?? "none") + "); it keeps polling.",
                        "contact-clipboard",
                        ["own-device-key-request-unresolved-" + OwnDeviceKeyApprovalRequest.BoundedCode(resumed.ErrorCode)]);
                }
                StartOwnDeviceKeyApprovalPoll(record.JoinRequestId, context.Generation);
                break;
        }
        return resumed.State;
    }

    /// <summary>
    /// Confirms the security code of a grant another device sealed for this one, then imports it.
    /// The guards run in order: still current, no confirm dialog already open, not declined this
    /// session, and window visible unless a confirmation was recorded earlier.
    /// </summary>
    async Task ConfirmAndImportOwnDeviceKeyGrantAsync(
        OwnDeviceKeyContext context,
        OwnDeviceKeyRequestRecord record,
        Services.ContactClipboard.OwnDeviceKeyApprovalRequest.ResumeOutcome resumed)
    {
        // The account, the record or the request may change across each
        // await below; every step re-checks before acting.
        bool RequestStillCurrent() => OwnDeviceKeyRequestStillCurrent(context, record);
        if (!RequestStillCurrent())
        {
            return;
        }

        // Guid.Parse throws on an id that is not a GUID. Callers reach this only with a record
        // whose id is set, hence the null-forgiving operator.
        var joinRequestId = Guid.Parse(record.JoinRequestId!);
        if (_ownDeviceKeyGate.ConfirmOpen)
        {
            // A confirm dialog is already open for another pass.
            return;
        }
        if (string.Equals(
                _ownDeviceKeySession.ConfirmDeclinedId,
                record.JoinRequestId,
                StringComparison.Ordinal))
        {
            // This request's code was already declined this session.
            return;
        }
        // A previously recorded confirmation needs no dialog, so the import may go ahead even
        // while the window is hidden.
        if (resumed is { ConfirmationRecorded: false } && !OwnDeviceKeyWindowVisible)
        {
            // Do not raise the confirm dialog while the window is hidden;
            // defer it to the next activation.
            DeferOwnDeviceKeyToActivation(record.JoinRequestId);
            return;
        }
        var coordinator = OwnDeviceKeyCoordinator(context);
        if (!resumed.ConfirmationRecorded)
        {
            // The dialog awaits the user, so currency is checked again before the answer is used.
            var matched = await _ownDeviceKeyGate.ConfirmAsync(() => ShowContactDeviceGrantCodeAsync(
                resumed.SecurityCode, safetyNumberAvailable: true, suggestFolders: false));
            if (!RequestStillCurrent())
            {
                DiagLog.Warn(
                    "CONTACT-CLIPBOARD",
                    "own-device key grant not imported: account changed joinRequest=" + record.JoinRequestId);
                return;
            }
            // A mismatch or decline is stored for the session and on disk, so later passes skip
            // this request until a user press clears it.
            if (!matched)
            {
                _ownDeviceKeySession.ConfirmDeclinedId = record.JoinRequestId;
                // The decline is also kept on disk so it survives a relaunch.
                OwnDeviceKeyManualGrantHold.Default.NoteDeclined(record.JoinRequestId);
                Telemetry.CaptureNotice(
                    "The user did not confirm the code of the key set another device sealed for this device.",
                    "contact-clipboard",
                    ["own-device-key-grant-not-confirmed"]);
                return;
            }
            // The confirmed code is recorded with the coordinator before import. If that save
            // fails, nothing is imported and the request stays resumable.
            if (!coordinator.ConfirmInspectedJoiningDeviceGrant(joinRequestId, resumed.SecurityCode))
            {
                Telemetry.CaptureNotice(
                    "The confirmed key-set grant code could not be saved on this device.",
                    "contact-clipboard",
                    ["own-device-key-grant-confirmation-not-saved"]);
                return;
            }
        }

        // The key store is created lazily once per window. The device key pair is disposed when
        // this method returns.
        _folderKeyStore ??= FolderKeyStore.Create();
        using var deviceKey = RunOwnKeyOperation(
            "device-e2e-keypair",
            () => _folderKeyStore.GetOrCreateDeviceKeyPair());
        // Cleanup starts only after the import returns success: a
        // failed import leaves the request resumable.
        if (!await OwnDeviceKeyApprovalRequest.ApplyIfCurrentAsync(
            () => coordinator.ImportJoiningDeviceGrantAsync(
                joinRequestId,
                deviceKey,
                resumed.SecurityCode,
                CancellationToken.None,
                RequestStillCurrent),
            RequestStillCurrent,
            imported =>
            {
                // A failed import is reported once per request id and error code. The record keeps
                // its id, so a later pass can retry.
                if (!imported.Succeeded)
                {
                    DiagLog.Fail(
                        "CONTACT-CLIPBOARD",
                        "own-device-key-grant",
                        "import failed code=" + imported.ErrorCode);
                    if (_ownDeviceKeySession.FirstReport(
                        "import-failed:" + record.JoinRequestId + ":" + imported.ErrorCode))
                    {
                        Telemetry.CaptureNotice(
                            $"A key set another device sealed for this device could not be imported (code={imported.ErrorCode}).",
                            "contact-clipboard",
                            ["own-device-key-grant-import-failed"]);
                    }
                    return;
                }
                // Drop the request id before any cleanup so a completed
                // request is no longer marked resumable.
                var completedRecord = record with { JoinRequestId = null };
                // If clearing the id cannot be saved, UI and poll cleanup are skipped, and the
                // record still reads as resumable.
                if (!SaveOwnDeviceKeyRequest(context, completedRecord))
                {
                    if (_ownDeviceKeySession.FirstReport("import-not-persisted:" + record.JoinRequestId))
                    {
                        Telemetry.CaptureNotice(
                            "The imported key-request completion could not be saved; cleanup remains retryable.",
                            "contact-clipboard",
                            ["own-device-key-grant-not-persisted"]);
                    }
                    return;
                }
                // The poll is cancelled only if it watches this request. The exchange takes the
                // source atomically, so a concurrent swap cannot be cancelled twice.
                if (OwnDeviceKeyApprovalRequest.SameRequestId(_ownDeviceKeyApprovalPolledId, record.JoinRequestId))
                {
                    // Stop polling only for the request this grant
                    // completed; a newer request keeps its poll.
                    Interlocked.Exchange(ref _ownDeviceKeyApprovalPoll, null)?.Cancel();
                    _ownDeviceKeyApprovalPolledId = null;
                }
                _ownDeviceKeyGate.CloseCode();
                DiagLog.Ok(
                    "CONTACT-CLIPBOARD",
                    "own-device key grant imported joinRequest=" + record.JoinRequestId);
                ShowToast(
                    Loc.T("Main_ToastTitle_Device"),
                    Loc.T("OwnDeviceKey_Approved"));
                _devicesView.SetKeyRecoveryStatus(
                    Loc.T("OwnDeviceKey_Approved"),
                    Controls.DevicesView.KeyStatusKind.Ready);
                // The exact blocked-send failure text is rebuilt here. The manual send view and
                // the main status line lose it only where it matches this string ordinally.
                var stalePasteFailure = Loc.TF("Main_FailedDetail", Loc.T("OwnDeviceKey_SendBlocked"));
                _manualSendView.ReplaceSendFailure(
                    stalePasteFailure,
                    Loc.T("OwnDeviceKey_Approved"));
                _manualSendView.CompleteKeyRecovery(Loc.T("OwnDeviceKey_Approved"));
                // The send status may still show the same blocked-send
                // failure; replace it as well.
                if (string.Equals(SendStatusText.Text, stalePasteFailure, StringComparison.Ordinal))
                {
                    SendStatusText.Text = Loc.T("OwnDeviceKey_Approved");
                }
                // The approved key material is now present locally; drop
                // the cached clipboard security snapshots.
                _contactClipboardSecurity.Clear();
            }))
        {
            DiagLog.Warn(
                "CONTACT-CLIPBOARD",
                "own-device key import result dropped: account or request changed joinRequest=" + record.JoinRequestId);
        }
    }

    /// <summary>
    /// True only while this process holds key custody, the window is not closing, the captured
    /// account generation is current, and the stored record on disk still matches this record.
    /// </summary>
    bool OwnDeviceKeyRequestStillCurrent(OwnDeviceKeyContext context, OwnDeviceKeyRequestRecord record)
    {
        return MacOwnKeyCustody.IsCurrentProcessCustody() &&
            !_isClosing &&
            _accountGeneration.IsCurrent(context.Generation) &&
            OwnDeviceKeyRequestRecord.IsStillCurrent(context.Directory, record);
    }

    string? SelectFolderForOwnDeviceKeyRequest()
    {
        // A live server folder that is not pending removal, preferring
        // the active one.
        var candidates = _knownLiveServerFolderIds.ToList();
        // Folders pending removal are passed as exclusions. A blank or whitespace result becomes
        // null, and the caller turns that into an empty string.
        var pending = PendingFolderRemovalIds();
        var folderId = SelectNonPendingFolderForAccountLinkInvite(
            GetActiveFolderId(),
            candidates,
            pending);
        return string.IsNullOrWhiteSpace(folderId)
            ? null
            : folderId;
    }

    /// <summary>
    /// Starts, at most, one background poll for a request id. Asking again for the id already
    /// polled by an uncancelled poll does nothing. Otherwise the new token source is swapped in
    /// atomically, the previous poll is cancelled, and the poll task runs without being awaited.
    /// </summary>
    void StartOwnDeviceKeyApprovalPoll(string joinRequestId, long generation)
    {
        if (string.Equals(_ownDeviceKeyApprovalPolledId, joinRequestId, StringComparison.Ordinal) &&
            _ownDeviceKeyApprovalPoll is { IsCancellationRequested: false })
        {
            return;
        }
        _ownDeviceKeyApprovalPolledId = joinRequestId;
        var next = new CancellationTokenSource();
        Interlocked.Exchange(ref _ownDeviceKeyApprovalPoll, next)?.Cancel();
        _ = PollOwnDeviceKeyApprovalAsync(joinRequestId, generation, next);
    }

    /// <summary>
    /// Polls one request until it is granted, gone, replaced, cancelled or the account moves on.
    /// The delay is OwnDeviceKeyApprovalFastPoll until OwnDeviceKeyApprovalFastWindow has passed
    /// since the start, then OwnDeviceKeyApprovalSlowPoll.
    /// </summary>
    async Task PollOwnDeviceKeyApprovalAsync(string joinRequestId, long generation, CancellationTokenSource poll)
    {
        var started = DateTimeOffset.UtcNow;
        try
        {
            while (!poll.IsCancellationRequested && !_isClosing && _accountGeneration.IsCurrent(generation))
            {
                await Task.Delay(DateTimeOffset.UtcNow - started < OwnDeviceKeyApprovalFastWindow
                    ? OwnDeviceKeyApprovalFastPoll
                    : OwnDeviceKeyApprovalSlowPoll, poll.Token);
                // When another pass holds the gate, this round is skipped and the loop waits
                // again.
                if (_ownDeviceKeyGate.Busy)
                {
                    continue;
                }
                var context = await ResolveOwnDeviceKeyContextAsync();
                if (context is null || context.Generation != generation)
                {
                    continue;
                }
                var record = OwnDeviceKeyRequestRecord.Load(context.Directory);
                // A record that is gone or names another id means this request was completed or
                // replaced, so the poll ends.
                if (record is null || !string.Equals(record.JoinRequestId, joinRequestId, StringComparison.Ordinal))
                {
                    return;
                }
                var state = Services.ContactClipboard.OwnDeviceKeyApprovalRequest.ResumeState.Pending;
                bool delivered;
                try
                {
                    // The resume runs inside the gate. delivered is false when TryRunAsync did not
                    // run it, and state then stays Pending.
                    delivered = await _ownDeviceKeyGate.TryRunAsync(async () =>
                    {
                        state = await ResumeOwnDeviceKeyRequestAsync(
                            context,
                            new InviteService(context.Server, string.Empty, AppendLog),
                            record,
                            fromUserAction: false,
                            fromActivation: false);
                    });
                }
                finally
                {
                    // Run any activation that queued behind this pass.
                    RunQueuedOwnDeviceKeyActivation();
                }
                // A poll that was replaced by a newer one, which no longer matches the stored poll
                // source, stops without acting on its result.
                if (!MacOwnKeyCustody.IsCurrentProcessCustody() || _isClosing || !_accountGeneration.IsCurrent(generation) ||
                    !ReferenceEquals(_ownDeviceKeyApprovalPoll, poll))
                {
                    return;
                }
                // After a Gone result, a successful save of the cleared id ends the poll. A failed
                // save keeps looping, so the clear is tried again on the next round.
                if (delivered && state == Services.ContactClipboard.OwnDeviceKeyApprovalRequest.ResumeState.Gone)
                {
                    // Stop polling a request the server says is gone; the
                    // record keeps it only as no longer resumable.
                    if (SaveOwnDeviceKeyRequest(
                        context,
                        record with { JoinRequestId = null, LastGoneUtc = DateTimeOffset.UtcNow }))
                    {
                        return;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (poll.IsCancellationRequested)
        {
        }
        catch (Exception importError)
        {
            DiagLog.Fail("CONTACT-CLIPBOARD", "own-device-key-grant", "import poll stopped", importError);
            Telemetry.CaptureError("Waiting for another device to approve this device's contact key set failed.", importError);
        }
        finally
        {
            // The polled id is cleared only if this poll is still the registered one, so a newer
            // poll keeps its id.
            if (string.Equals(_ownDeviceKeyApprovalPolledId, joinRequestId, StringComparison.Ordinal) &&
                ReferenceEquals(_ownDeviceKeyApprovalPoll, poll))
            {
                _ownDeviceKeyApprovalPolledId = null;
            }
        }
    }

    /// <summary>
    /// Called when the local key becomes usable. The account generation is captured before work is
    /// posted to the UI thread, and the posted work runs only if that account is still current and
    /// the window is open.
    /// </summary>
    void NoteOwnDeviceKeyReady()
    {
        var generation = _accountGeneration.Capture();
        _batchTransferPolling?.ResetLocalRecoveryBackoff();
        // The local key is usable again: clear the recovery state and
        // withdraw the stale own request.
        Dispatcher.UIThread.Post(
            () =>
            {
                if (!_isClosing && _accountGeneration.IsCurrent(generation))
                {
                    ClearEncryptionRecoveryRequired();
                    _ = WithdrawStaleOwnDeviceKeyRequestAsync();
                }
            });
    }

    /// <summary>
    /// Withdraws the stale own request through the session's ready check. If the gate is busy, the
    /// check is queued and no withdrawal starts. The delegate reports success only when the gate
    /// ran the core and the core completed.
    /// </summary>
    async Task WithdrawStaleOwnDeviceKeyRequestAsync()
    {
        if (_isClosing)
        {
            return;
        }
        if (_ownDeviceKeyGate.Busy)
        {
            // Another pass holds the gate; queue the check instead.
            _ownDeviceKeySession.QueueReadyCheck();
            return;
        }
        var generation = _accountGeneration.Capture();
        try
        {
            await _ownDeviceKeySession.CheckReadyAsync(
                DateTimeOffset.UtcNow,
                async () =>
                {
                    var completed = false;
                    var attempted = await _ownDeviceKeyGate.TryRunAsync(async () =>
                        completed = await WithdrawStaleOwnDeviceKeyRequestCoreAsync());
                    return attempted && completed;
                });
        }
        catch (Exception error)
        {
            // An exception is dropped silently if the account, custody or window moved on.
            // Otherwise it is reported once per session.
            if (!MacOwnKeyCustody.IsCurrentProcessCustody() || _isClosing || !_accountGeneration.IsCurrent(generation))
            {
                return;
            }
            if (_ownDeviceKeySession.FirstReport("withdraw-exception"))
            {
                DiagLog.Notice(
                    "CONTACT-CLIPBOARD",
                    $"Withdrawing an obsolete key request threw {error.GetType().Name}; cleanup remains retryable.",
                    ["own-device-key-withdraw-exception"]);
            }
        }
        finally
        {
            // Whether the withdrawal succeeded, failed or threw, an activation that queued behind
            // it still runs.
            RunQueuedOwnDeviceKeyActivation();
        }
    }
}
