/*
 * Handles two jobs. It withdraws this device's own-device key request once that request is stale,
 * and shows or defers the code window through which another device on the same account approves
 * this one. It builds that window's source-device list from a cached account roster, filters
 * pending join requests before they are offered, and refreshes each owned folder's pending
 * invitations. Most async paths capture `_accountGeneration` first and check it again after each
 * await, so results that arrive after an account switch are dropped. The roster snapshot, its
 * timestamp and its generation are written together so readers can tell when the cache belongs to
 * an older account.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using QRCoder;
using Sentry;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        /// <summary>
        /// Returns true when nothing is left to withdraw: the record has no join request id,
        /// belongs to another account or key, or the withdrawal went through and was saved. Returns
        /// false whenever the caller should try again later, for example when the record can't be
        /// read, the account changed, the server answer was inconclusive or failed, or the cleared
        /// record couldn't be written.
        /// </summary>
        private async Task<bool> WithdrawStaleOwnDeviceKeyRequestCoreAsync()
        {
            // Captured before the first await, so every later check can tell whether the account
            // was switched while this method was suspended.
            var generation = _accountGeneration.Capture();
            var directory = LauncherRuntimeOptions.TryGetContactSecurityRoot();
            if (directory == null
                || !VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyRequestRecord.TryLoad(directory, out var record))
            {
                // The notice is sent only when `FirstReport` accepts this key, so a cleanup loop
                // that keeps returning false here does not repeat it.
                // `ResetOwnDeviceKeyApprovalForAccountChange` resets the session for a new
                // account.
                if (_ownDeviceKeySession.FirstReport("withdraw-record-unavailable"))
                {
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                        "The own-device request record is unavailable; cleanup will be retried.",
                        "contact-clipboard",
                        new[] { "own-device-key-withdraw-record-unavailable" });
                }
                return false;
            }
            // A loaded record whose `JoinRequestId` is null was already withdrawn and saved
            // earlier (see the save near the end), so the request counts as done.
            if (record?.JoinRequestId == null)
            {
                return true; // Already withdrawn.
            }

            // A local function, so closing and account changes are re-read each time it is called
            // after an await instead of being fixed at capture time.
            bool AccountStillCurrent() => !_isClosing && _accountGeneration.IsCurrent(generation);

            var context = await ResolveOwnDeviceKeyContextAsync();
            // A context resolved for a different generation than the one captured above means the
            // account changed during resolution, so nothing is sent.
            if (!AccountStillCurrent() || context == null || context.Generation != generation)
            {
                return false;
            }
            // Returning true here stops retries, because this record is not something the current
            // account and key could withdraw.
            if (!record.Matches(context.Server, context.Owner, context.Device, context.E2eKey))
            {
                // The record belongs to another account or device key.
                return true;
            }

            Func<bool> requestStillCurrent = () => AccountStillCurrent() && _accountGeneration.IsCurrent(context.Generation);
            if (!requestStillCurrent())
            {
                return false;
            }

            var invites = new InviteService(context.Server, string.Empty, AppendLog);
            string? denyFailure = null;
            // `WithdrawAsync` is given a pending check and a deny callback, along with the gate
            // and `requestStillCurrent`. Both callbacks store their failure reason in
            // `denyFailure`, so the telemetry below can name the concrete cause rather than only
            // the outcome.
            var outcome = await VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyApprovalRequest.WithdrawAsync(
                async cancellation =>
                {
                    // A fresh approval nonce is fetched for every pending check. Without one the
                    // request's state cannot be judged, so the check reports Inconclusive rather
                    // than guessing.
                    var nonceResponse = await invites.GetApprovalNonceAsync(context.HumanCtx, cancellation)
                        .ConfigureAwait(false);
                    if (!nonceResponse.IsSuccess || nonceResponse.Value == null)
                    {
                        denyFailure = nonceResponse.FailureReason.ToString();
                        return VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyApprovalRequest
                            .PendingCheck.Inconclusive;
                    }
                    // Rebuilds the request from the live context and the stored record (join id
                    // and grant key), then judges against the nonce whether it is still pending.
                    return new VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyApprovalRequest(
                            invites, context.Owner, record.JoinRequestId,
                            context.Device, context.E2eKey, context.HumanCtx,
                            record.GrantPublicKey, context.MacKeyBinding)
                        .AssessPending(nonceResponse.Value.Nonce!);
                },
                async cancellation =>
                {
                    // When no denial can be built, the callback reports "Denied" as its reason and
                    // returns false without contacting the server.
                    var denial = VellaTor.Launcher.Cross.Services.ContactClipboard
                        .OwnDeviceKeyRequestRecord.BuildWithdrawalDenialAsync(
                            context.Owner, record.JoinRequestId, context.HumanCtx,
                            record.GrantPublicKey, context.MacKeyBinding);
                    if (denial == null)
                    {
                        denyFailure = "Denied";
                        return false;
                    }
                    // Sends the signed denial for the stored join request id. A failure keeps the
                    // server's reason for the notice below.
                    var result = await invites.DenyAsync(
                        record.JoinRequestId, context.HumanCtx, default, default, denial, cancellation)
                        .ConfigureAwait(false);
                    if (!result.IsSuccess)
                    {
                        denyFailure = result.FailureReason.ToString();
                    }
                    return result.IsSuccess;
                },
                _ownDeviceKeyGate,
                CancellationToken.None,
                requestStillCurrent);

            // Checked again after the awaited withdrawal so that the outcome for a previous
            // account is neither reported nor saved.
            if (!requestStillCurrent())
            {
                return false;
            }
            // Inconclusive and Failed are both treated as "try again later". Any other outcome
            // falls through to clearing the stored id.
            var failed = outcome is
                VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyApprovalRequest.WithdrawResult.Inconclusive
                or VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyApprovalRequest.WithdrawResult.Failed;
            if (failed)
            {
                // The outcome is part of the report key, so an Inconclusive result and a Failed
                // result are each reported once on their own.
                if (_ownDeviceKeySession.FirstReport("withdraw-unavailable:" + outcome))
                {
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                        $"A key request this device no longer needs could not be withdrawn (reason={denyFailure ?? outcome.ToString()}).",
                        "contact-clipboard",
                        new[] { "own-device-key-request-withdraw-failed" });
                }
                return false;
            }
            // Checked once more right before the write to disk, so a record is never rewritten for
            // an account that became stale during the telemetry step.
            if (!requestStillCurrent())
            {
                return false;
            }
            // Saving the record with a null `JoinRequestId` is what makes the next call return
            // true at the "already withdrawn" check.
            if (!SaveOwnDeviceKeyRequest(context, record with { JoinRequestId = null }))
            {
                // The withdrawal itself already went through; a failed save only costs an idempotent retry.
                if (_ownDeviceKeySession.FirstReport("withdraw-not-persisted"))
                {
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                        "The completed key-request withdrawal could not be saved; cleanup will be retried.",
                        "contact-clipboard",
                        new[] { "own-device-key-withdraw-not-persisted" });
                }
                return false;
            }
            // Stops the approval poll only if it is watching this same request.
            // `Interlocked.Exchange` takes the poll and nulls the field in one step, so only one
            // caller cancels it.
            if (VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyApprovalRequest
                .SameRequestId(_ownDeviceKeyApprovalPolledId, record.JoinRequestId))
            {
                System.Threading.Interlocked.Exchange(ref _ownDeviceKeyApprovalPoll, null)?.Cancel();
                _ownDeviceKeyApprovalPolledId = null;
            }
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Ok(
                "CONTACT-CLIPBOARD",
                "own-device key request withdrawn joinRequest=" + record.JoinRequestId);
            return true;
        }

        /// <summary>
        /// True when the window is shown and not minimized. Callers use it to choose between
        /// opening the code window now and deferring until the window is activated.
        /// </summary>
        private bool OwnDeviceKeyWindowVisible => IsVisible && WindowState != WindowState.Minimized;

        /// <summary>
        /// Clears all own-device key state held for the previous account. This includes the
        /// session's report keys and dialog flag, the recovery dialog, the devices-page status, the
        /// open code window and any running approval poll. It also sets the last auto-attempt time
        /// to `DateTimeOffset.MinValue` and the roster auto-grant ticks to zero.
        /// </summary>
        private void ResetOwnDeviceKeyApprovalForAccountChange()
        {
            _ownDeviceKeySession.Reset();
            _accountKeyRecoveryDialog?.Close();
            _devicesView?.SetKeyRecoveryStatus(null, DevicesView.KeyStatusKind.Attention, false);
            _ownDeviceKeyGate.CloseCode();
            System.Threading.Interlocked.Exchange(ref _ownDeviceKeyApprovalPoll, null)?.Cancel();
            _ownDeviceKeyApprovalPolledId = null;
            _ownDeviceKeyApprovalLastAutoAttempt = DateTimeOffset.MinValue;
            Volatile.Write(ref _lastAutoOwnDeviceGrantRosterTicks, 0L);
        }

        /// <summary>
        /// Runs the follow-up that was queued while other work held the flow. If the session
        /// reports a deferred request and the window is visible, a new request is posted to the UI
        /// thread; a queued ready check is then taken and handled separately.
        /// </summary>
        private void RunQueuedOwnDeviceKeyActivation()
        {
            if (!_isClosing && _ownDeviceKeySession.OnWorkFinished(OwnDeviceKeyWindowVisible))
            {
                Dispatcher.UIThread.Post(() =>
                {
                    _ = RequestOwnDeviceKeyApprovalObservedAsync(false, true);
                });
            }
            if (!_isClosing && _ownDeviceKeySession.TakeQueuedReadyCheck())
            {
                NoteOwnDeviceKeyReady();
            }
        }

        /// <summary>
        /// Builds the list of devices the code window offers as key sources. Blank device ids are
        /// ignored; if an id appears more than once, the custody of its first entry is used. A
        /// device missing from that map gets null custody, meaning unknown. With
        /// `requireContactKeyCustody`, only devices known to lack custody are dropped, and unknown
        /// ones stay.
        /// </summary>
        internal static IReadOnlyList<OwnDeviceKeySourceCandidate> BuildOwnDeviceKeySourceCandidates(
            IEnumerable<AccountDeviceInfo> accountDevices,
            string localDeviceId,
            DateTimeOffset now,
            bool requireContactKeyCustody = false)
        {
            var deviceCustody = accountDevices
                .Where(device => !string.IsNullOrWhiteSpace(device.DeviceId))
                .GroupBy(device => device.DeviceId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().HasContactKeyCustody, StringComparer.Ordinal);
            // Candidates come from the devices-page policy, with server agents removed. They are
            // sorted online first, then by custody: true, then unknown, then false. For example,
            // an online device with unknown custody comes before an offline device with custody
            // true. LINQ ordering is stable, so ties keep the policy's order.
            return ManualTransferTargetPolicy.ForDevicesPage(accountDevices, localDeviceId, now)
                .Where(device => !device.IsServerAgent)
                .Select(device =>
                {
                    deviceCustody.TryGetValue(device.DeviceId, out var custody);
                    return new OwnDeviceKeySourceCandidate(
                        device.DeviceId, device.DeviceName, device.Platform, device.IsOnline, custody);
                })
                .Where(candidate => !requireContactKeyCustody || candidate.HasContactKeyCustody != false)
                .OrderBy(candidate => candidate.IsOnline ? 0 : 1)
                .ThenBy(candidate => candidate.HasContactKeyCustody switch
                {
                    true => 0,
                    false => 2,
                    null => 1
                })
                .ToList();
        }

        /// <summary>
        /// Fetches the account's device roster unless the cache is usable. A usable cache is not
        /// forced, belongs to the current generation and is non-empty; an empty snapshot is always
        /// fetched again. On any failure the previous snapshot is kept unchanged.
        /// </summary>
        private async Task EnsureOwnDeviceKeyRosterAsync(OwnDeviceKeyContext context, InviteService invites, bool forceRefresh)
        {
            if (!forceRefresh
                && _accountGeneration.IsCurrent(_accountRosterSnapshotGeneration)
                && _accountRosterSnapshot.Count > 0)
            {
                return;
            }
            try
            {
                var response = await invites.GetMyDevicesAsync(context.Token, default, false);
                if (!response.IsSuccess || response.Value == null)
                {
                    ReportOwnDeviceKeyRosterFetchFailure($"reason={response.FailureReason}");
                    return;
                }
                // Checked after the await, so a roster that arrives after closing, a custody
                // change or an account switch is discarded.
                if (!MacOwnKeyCustody.IsCurrentProcessCustody()
                    || _isClosing
                    || !_accountGeneration.IsCurrent(context.Generation))
                {
                    return;
                }
                // A roster whose user id is not the expected owner is dropped without a report,
                // and the older snapshot stays.
                if (!ManualTransferTargetPolicy.IsRosterOwnedByExpectedAccount(response.Value.UserId, context.Owner))
                {
                    return;
                }
                // The snapshot, its fetch time and its generation are set together. Readers such
                // as `PendingJoinRequestsToOffer` use the generation to decide whether the
                // timestamp may be trusted.
                _accountRosterSnapshot = response.Value.Devices;
                _accountRosterSnapshotAtUtc = RosterClockForQa();
                _accountRosterSnapshotGeneration = context.Generation;
            }
            catch (Exception ex)
            {
                // A cancellation caused by the window closing is silent. Every other exception is
                // reported only by its type name.
                var cause = RosterFetchExceptionCause(ex, _isClosing);
                if (cause != null)
                {
                    ReportOwnDeviceKeyRosterFetchFailure(cause);
                }
            }
        }

        /// <summary>
        /// Example: a `TaskCanceledException` (an `OperationCanceledException`) while
        /// `callerCancelled` is true gives null, so nothing is reported. The same exception while
        /// not closing gives "exception=TaskCanceledException", and an `HttpRequestException` gives
        /// "exception=HttpRequestException".
        /// </summary>
        internal static string? RosterFetchExceptionCause(Exception error, bool callerCancelled)
        {
            return error is OperationCanceledException && callerCancelled
                ? null
                : "exception=" + error.GetType().Name;
        }

        internal static void ReportOwnDeviceKeyRosterFetchFailure(string cause)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn(
                "OWN-KEY",
                "source-device roster fetch failed " + cause + "; the device picker stays hidden");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "The own-device key source-device roster could not be fetched (" + cause + "); the picker stays hidden.",
                "own-device-key",
                new[] { "own-device-key-roster-fetch-failed" });
        }

        /// <summary>
        /// Only refreshes if the active code window is showing this context's code. The check is
        /// repeated after the roster await, because the window may have been closed or replaced in
        /// the meantime.
        /// </summary>
        private async Task RefreshOwnDeviceKeySourcesAsync(OwnDeviceKeyContext context, InviteService invites, bool forceRefresh)
        {
            if (_ownDeviceKeyGate.ActiveCodeWindow is not OwnDeviceKeyCodeWindow codeWindow
                || !codeWindow.MatchesCode(context.Code))
            {
                return;
            }
            await EnsureOwnDeviceKeyRosterAsync(context, invites, forceRefresh);
            if (!MacOwnKeyCustody.IsCurrentProcessCustody()
                || _isClosing
                || !_accountGeneration.IsCurrent(context.Generation))
            {
                return;
            }
            if (_ownDeviceKeyGate.ActiveCodeWindow is OwnDeviceKeyCodeWindow current && current.MatchesCode(context.Code))
            {
                current.RefreshSources();
            }
        }

        /// <summary>
        /// If a window for this code is already open, it only refreshes its sources and comes to
        /// the front when the user asked and the window is visible. A request the user did not ask
        /// for shows nothing once the dialog was shown in this session. While the window is hidden
        /// or minimized, showing is deferred to activation.
        /// </summary>
        private void ShowOwnDeviceKeyCodeIfDue(OwnDeviceKeyContext context, string joinRequestId, bool asked)
        {
            if (_ownDeviceKeyGate.ActiveCodeWindow is OwnDeviceKeyCodeWindow open && open.MatchesCode(context.Code))
            {
                open.RefreshSources();
                if (asked && OwnDeviceKeyWindowVisible)
                {
                    open.BringToFront();
                }
                return;
            }
            if (!asked && _ownDeviceKeySession.DialogShown)
            {
                return;
            }
            if (!OwnDeviceKeyWindowVisible)
            {
                DeferOwnDeviceKeyToActivation(joinRequestId);
                return;
            }
            // The dialog is marked as shown before the window opens, so later requests the user
            // did not ask for are suppressed even while this one is on screen.
            _ownDeviceKeySession.DialogShown = true;
            // The source-list callback runs again each time it is called. It returns an empty list
            // once either the context's generation or the roster snapshot's generation is no
            // longer current, so a stale roster is never offered.
            _ownDeviceKeyGate.ShowCode(new OwnDeviceKeyCodeWindow(
                this,
                context.Code,
                () => DisplayDeviceName,
                () => RecoverOwnAccountKeysAsync(true),
                () => !_accountGeneration.IsCurrent(context.Generation)
                      || !_accountGeneration.IsCurrent(_accountRosterSnapshotGeneration)
                    ? Array.Empty<OwnDeviceKeySourceCandidate>()
                    : BuildOwnDeviceKeySourceCandidates(_accountRosterSnapshot, context.Device, DateTimeOffset.UtcNow, true),
                () => RequestOwnDeviceKeyApprovalObservedAsync(true, false)));
        }

        /// <summary>
        /// Registers the activation handler only once, guarded by `_ownDeviceKeyActivationHooked`.
        /// The handler posts to the UI thread and asks again only when the custody check passes,
        /// the window is not closing, and the session accepts the activation given the gate's busy
        /// state.
        /// </summary>
        private void DeferOwnDeviceKeyToActivation(string joinRequestId)
        {
            _ownDeviceKeySession.DeferToActivation();
            if (!_ownDeviceKeyActivationHooked)
            {
                _ownDeviceKeyActivationHooked = true;
                Activated += (_, _) =>
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (!MacOwnKeyCustody.IsCurrentProcessCustody()
                            || _isClosing
                            || !_ownDeviceKeySession.OnActivated(_ownDeviceKeyGate.Busy))
                        {
                            return;
                        }
                        _ = RequestOwnDeviceKeyApprovalObservedAsync(false, true);
                    });
                };
            }
            // A system notification is raised only when the session reserves this join request id,
            // so deferring the same request again does not notify again.
            if (!_ownDeviceKeySession.TryReserveNotification(joinRequestId))
            {
                return;
            }
            // If no system notification could be raised, the request would wait unseen until the
            // window is activated, so that case is recorded in telemetry.
            if (!NativeNotifier.TryNotify(Loc.T("OwnDeviceKey_Title"), Loc.T("OwnDeviceKey_Notification"), SendRoute, false))
            {
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "This device needs approval from another device, but the window is hidden and no system notification could be raised.",
                    "contact-clipboard",
                    new[] { "own-device-key-dialog-deferred-unnotified" });
            }
        }

        /// <summary>
        /// Removes this device's own key requests from a list of pending join requests. If no
        /// request carries this device's id, the list is returned unchanged and no record is
        /// loaded.
        /// </summary>
        private IReadOnlyList<PendingJoinRequest> ExcludeOwnDeviceKeyRequests(
            IReadOnlyList<PendingJoinRequest> requests, string apiServerUrl)
        {
            if (!requests.Any(request => string.Equals(request.JoiningDeviceId, _deviceId, StringComparison.Ordinal)))
            {
                return requests;
            }
            var ownE2eKey = TryGetOwnE2ePublicKey();
            var directory = LauncherRuntimeOptions.TryGetContactSecurityRoot();
            var record = directory == null
                ? null
                : VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyRequestRecord.Load(directory);
            // The owner is the verified user id if there is one, otherwise the stored session's
            // owner. It is trimmed so that surrounding whitespace does not break the match against
            // the record.
            var owner = (_verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId)?.Trim();
            var ownJoinRequestId = record?.OwnJoinRequestIdFor(apiServerUrl, owner, _deviceId, ownE2eKey);
            var remaining = VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyApprovalRequest
                .ExcludeOwn(requests, _deviceId, ownE2eKey, ownJoinRequestId);
            // When this device's E2E public key can't be read but a record exists, `ExcludeOwn`
            // cannot match by key. Requests the record recognises as its own unreadable-key
            // request are then removed as well.
            if (ownE2eKey != null || record == null)
            {
                return remaining;
            }
            return remaining
                .Where(request => !record.MatchesUnreadableOwnKeyRequest(request, apiServerUrl, owner, _deviceId))
                .ToList();
        }

        /// <summary>
        /// Filters pending requests in three steps. It hides requests from devices no longer on the
        /// roster, then requests replaced by a newer one from the same device, then orders the rest
        /// newest first per device name. The roster's timestamp is passed only while its generation
        /// is current, and null otherwise.
        /// </summary>
        private IReadOnlyList<PendingJoinRequest> PendingJoinRequestsToOffer(IReadOnlyList<PendingJoinRequest> requests)
        {
            var (visible, revokedCount) = VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyApprovalRequest
                .WithoutRevokedRequesters(
                    requests,
                    _accountRosterSnapshot,
                    _accountGeneration.IsCurrent(_accountRosterSnapshotGeneration) ? _accountRosterSnapshotAtUtc : null,
                    DateTimeOffset.UtcNow);
            // Each kind of hidden request is reported only when `Add` reports a new key for it, so
            // repeated polls do not repeat the warning.
            if (revokedCount > 0 && _pendingJoinPollFailureReported.Add("revoked-requester"))
            {
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn(
                    "JOIN",
                    $"hid {revokedCount} pending request(s) from a device no longer on the account");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "The relay still lists a pending device request made by a device that has since been removed from the account; the launcher hides it.",
                    "launcher-join",
                    new[] { "launcher-pending-join-revoked-requester-hidden" });
            }
            var (current, supersededCount) = VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyApprovalRequest
                .WithoutSupersededRequests(visible);
            if (supersededCount > 0 && _pendingJoinPollFailureReported.Add("superseded-request"))
            {
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn(
                    "JOIN",
                    $"hid {supersededCount} pending request(s) replaced by a newer one from the same device");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "The relay still lists an older pending device request that the same device replaced with a newer one (the old request was never cancelled); the launcher offers only the newest.",
                    "launcher-join",
                    new[] { "launcher-pending-join-superseded-hidden" });
            }
            return VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyApprovalRequest
                .NewestFirstPerDeviceName(current);
        }

        private VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyApprovalRequest.RosterMatch
            ClassifyJoinRequestAgainstRoster(PendingJoinRequest request)
        {
            return VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyApprovalRequest
                .ClassifyAgainstRoster(request, _accountRosterSnapshot);
        }

        /// <summary>
        /// True only for the KeyRequest classification; any other roster match counts as not an
        /// own-account key request.
        /// </summary>
        private bool IsOwnAccountDeviceKeyRequest(PendingJoinRequest request)
        {
            return ClassifyJoinRequestAgainstRoster(request)
                == VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyApprovalRequest.RosterMatch.KeyRequest;
        }

        /// <summary>
        /// Nothing is done while the contact snapshot is loading or unavailable, since there is no
        /// folder list to refresh from. Folders are refreshed one at a time, and the account is
        /// checked before each one so an account switch stops the loop.
        /// </summary>
        private async Task RefreshOutgoingInvitationsAsync(long accountGeneration)
        {
            if (_isClosing
                || !_accountGeneration.IsCurrent(accountGeneration)
                || _contactStore.Health == ContactSnapshotHealth.Loading
                || _contactStore.Health == ContactSnapshotHealth.Unavailable)
            {
                return;
            }
            var ownedFolders = _contactStore.Current.Folders.Where(f => f.IsOwner).ToArray();
            // A stale snapshot may lack folders that still exist, so pruning against it could drop
            // listings that are still valid.
            if (_contactStore.Health == ContactSnapshotHealth.Fresh)
            {
                // Only a fresh snapshot may prune the retained invitation list.
                _outgoingInvitations.Retain(ownedFolders.Select(f => f.FolderId));
                // Transport gaps are limited to currently owned folders by the same rule, so a
                // folder no longer owned stops counting as unreachable.
                _outgoingInvitationTransportGaps.IntersectWith(ownedFolders.Select(f => f.FolderId));
            }
            foreach (var folder in ownedFolders)
            {
                if (_isClosing || !_accountGeneration.IsCurrent(accountGeneration))
                {
                    return;
                }
                await RefreshOutgoingInvitationFolderAsync(folder.FolderId).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Refreshes one folder's pending invitations. `Begin` issues a ticket, and `Complete`
        /// refuses an older ticket, so a slower, earlier refresh cannot overwrite a newer one. If
        /// the server URL or token is blank, nothing is fetched, and `Complete` receives null items
        /// with no failure.
        /// </summary>
        private async Task RefreshOutgoingInvitationFolderAsync(string folderId)
        {
            var account = _accountGeneration.Capture();
            var ticket = _outgoingInvitations.Begin(folderId);
            var wasStale = _outgoingInvitations.Read(folderId).Stale;
            IReadOnlyList<PendingInviteViewModel>? items = null;
            string? failure = null;
            Exception? failureException = null;
            try
            {
                var serverUrl = ResolveContactApiServerUrl();
                var accessToken = await ResolveFolderAccessTokenAsync(folderId, serverUrl).ConfigureAwait(true);
                if (_isClosing || !_accountGeneration.IsCurrent(account))
                {
                    return;
                }
                if (!string.IsNullOrWhiteSpace(serverUrl) && !string.IsNullOrWhiteSpace(accessToken))
                {
                    var service = new InviteService(serverUrl, string.Empty, AppendLog);
                    var result = await service.ListPendingInvitesAsync(folderId, accessToken).ConfigureAwait(true);
                    // A token the relay refuses (a relay may drop one before its stated expiry) is
                    // noted as refused, and the invitations are read again with the renewed session;
                    // twice at most, as a folder session taken over from its agent may be refused in turn.
                    for (var renewals = 0; result.FailureReason == InviteFailureReason.AuthRejected && renewals < 2; renewals++)
                    {
                        AuthTokenService.NoteSessionRefusedByRelay(accessToken);
                        var renewed = await ResolveFolderAccessTokenAsync(folderId, serverUrl).ConfigureAwait(true);
                        if (string.IsNullOrWhiteSpace(renewed) || renewed == accessToken)
                            break;
                        accessToken = renewed;
                        result = await service.ListPendingInvitesAsync(folderId, accessToken).ConfigureAwait(true);
                    }
                    // An account invite (Connect a server's enroll) invites no one to the folder.
                    if (result.IsSuccess && result.Value != null)
                        result = await FolderInvitationInventory.ResolveAsync(result.Value, service.GetInvitePreviewAsync, CancellationToken.None).ConfigureAwait(true);
                    if (result.IsSuccess && result.Value != null)
                    {
                        items = result.Value.Invites.Select(PendingInviteViewModel.FromDto).ToArray();
                    }
                    else
                    {
                        failure = result.FailureReason.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                failure = ex.GetType().Name;
                failureException = ex;
            }
            // The account is checked after the last await, so a listing fetched for an earlier
            // account is never stored.
            if (_isClosing || !_accountGeneration.IsCurrent(account))
            {
                return;
            }
            if (!_outgoingInvitations.Complete(folderId, ticket, items))
            {
                return;
            }
            // A listing that succeeds removes the folder from the transport gaps, and
            // ServerUnreachable adds it. Other failures leave its gap state unchanged.
            var wasGap = _outgoingInvitationTransportGaps.Contains(folderId);
            if (items != null)
            {
                _outgoingInvitationTransportGaps.Remove(folderId);
            }
            else if (failure == nameof(InviteFailureReason.ServerUnreachable))
            {
                _outgoingInvitationTransportGaps.Add(folderId);
            }
            // Other failures are reported when the listing was not already stale, or when the
            // folder had been unreachable. For example, a first AuthRejected after a fresh listing
            // is reported, and the next one while the listing is stale is not. ServerUnreachable
            // is never reported here.
            if (items == null && (!wasStale || wasGap) && failure != null
                && failure != nameof(InviteFailureReason.ServerUnreachable))
            {
                if (failureException != null)
                {
                    Telemetry.CaptureError("Pending invitation refresh threw", failureException);
                }
                else
                {
                    Telemetry.CaptureNotice(
                        "Outstanding invitations could not be refreshed (" + failure + "); last-known data retained",
                        "folder-access",
                        new[] { "folder-access-invites-list-failed" });
                }
            }
            RenderPendingInvitationSurfaces();
        }

        /// <summary>
        /// A contact snapshot in StaleWithError shows "Invitations_Unavailable" over any
        /// listing-specific warning.
        /// </summary>
        string? PendingInvitationWarning(PendingInvitationListing listing)
        {
            return _contactStore.Health == ContactSnapshotHealth.StaleWithError
                ? "Invitations_Unavailable"
                : listing.WarningKey;
        }

        /// <summary>
        /// Builds one row per owned folder from its retained invitation listing. The pending count
        /// is memberships plus invitations. The row counts as known when the listing is known or
        /// `_qaVisualFixtureActive` is set. It is stale when the listing is stale or the contact
        /// snapshot is StaleWithError.
        /// </summary>
        void RenderSentInvitations(ContactFolderSnapshot snapshot)
        {
            // Invitee names are looked up by contact user id with ordinal comparison.
            var names = snapshot.Contacts.ToDictionary(c => c.ContactUserId, c => c.DisplayLabel, StringComparer.Ordinal);
            var rows = snapshot.Folders.Where(f => f.IsOwner).Select(folder =>
            {
                var listing = _outgoingInvitations.Read(folder.FolderId);
                var pending = PendingFolderInvitations.For(folder, listing.Items, verifiedUserId: _verifiedUserId,
                    accountEmail: _accountEmail);
                return new OutgoingFolderInvitationViewModel(
                    folder.FolderId,
                    folder.DisplayName,
                    pending.MembershipCount + pending.InvitationCount,
                    listing.Known || _qaVisualFixtureActive,
                    listing.Stale || _contactStore.Health == ContactSnapshotHealth.StaleWithError)
                {
                    PendingPeopleCount = pending.MembershipCount,
                    CorrelationKnown = !pending.HasUncorrelatedSources,
                    InvitationCount = pending.InvitationCount,
                    InviteeDisplayName = pending.FirstDisplayName(names),
                    SeatRefusedCount = pending.Memberships.Count(person => person.TriedToAcceptWhenFull)
                };
            }).ToArray();
            // The contact book view is assumed to exist by the time sent invitations are rendered;
            // the null-forgiving operator performs no check.
            _contactBookView!.LoadSentInvitations(rows, _contactStore.Health);
        }
    }
}
