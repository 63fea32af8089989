/*
 * Tracks contact-clipboard offers: the status text on each offer's card, polling of offers the
 * user sent, and receiving of offers shared with the user. A sent poll takes an in-flight flag and
 * then the refresh gate. It snapshots the profile key and refresh epoch and asks the coordinator
 * for a presentation. Its outcome is applied to rows, lifecycles and status, and is then mapped to
 * a TransferSourceRefreshState. Shared offers are reserved in _contactClipboardSharedReceiving and
 * received one at a time. Each is written to history, then removed from the pending maps, written
 * to the clipboard, or deferred on a retry backoff. Work that resumes after an await is posted to
 * the UI thread and checks an isCurrent predicate first, so a stale pass changes nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Logging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using QRCoder;
using SkiaSharp;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using Loc = VellaTor.Core.Localization.Loc;
using Telemetry = VellaTor.Core.Diagnostics.Telemetry;
using ClipboardBundleCodec = VellaTor.Core.Clipboard.ClipboardBundleCodec;

#pragma warning disable CS0436 // MainWindow.cs is one atomic partial class assembled by launcher/scripts/split*.py; generated segments intentionally share type/member names.

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Contact-clipboard offers: per-offer status, polling of sent offers and
/// receiving of shared offers.
/// </summary>
public partial class MainWindow
{
    // Long-lived decline of a closed offer, for rendering local terminal truth: this is not
    // retried as server-authoritative ContactClipboardDeclined (that is historical).
    private (string Phrase, string Kind)? EndedContactClipboardDeclineText(string offerId)
    {
        // An offer with no lifecycle entry has no decline text, whatever its other caches hold.
        if (!_contactClipboardLifecycles.TryGetValue(offerId, out var lifecycle)) return null;
        if (lifecycle.IsHistory)
        {
            // A history record maps its stored status to a localized conflict outcome key; when
            // the status has no key, the method yields no text rather than a generic one.
            var key = ContactClipboardUiText.DeclineConflictOutcome(lifecycle.Status);
            return key is null ? null : (Loc.T(key), lifecycle.Status);
        }
        // A live offer whose deadline has passed reads as expired before the server says so. With
        // deadline 5000 and now 5000 the >= test yields "expired"; a live offer with no deadline
        // yields null.
        return lifecycle.Phase == ContactClipboardPresentationPhase.Live
            && lifecycle.DeadlineUnixMs is { } liveDeadline
            && ContactClipboardNowUnixMs() >= liveDeadline
                ? (Loc.T("ContactClipboard_Expired"), "expired")
                : null;
    }

    // Coordinator reconciliation proves the local non-destructive declines
    // (already decided / local record closed / already ended); these carry a
    // "local:" cause. Everything else stays a failure.
    internal static bool IsExpectedOfferActionCause(string cause) =>
        cause?.StartsWith("local:", StringComparison.Ordinal) == true;

    /// <summary>
    /// A decline/cancel failure is not background noise, but expected terminal conflicts
    /// remain diagnostic. Only unexpected transport/validation failures enter the durable
    /// Notice pipeline that is allowed to leave the user's machine.
    /// </summary>
    private void ReportContactClipboardActionFailure(
        string offerId,
        string failureText,
        bool canAccept,
        Func<bool>? isCurrent = null,
        string? cause = null)
    {
        // An empty failure text means nothing to display, so nothing is logged either.
        if (string.IsNullOrEmpty(failureText)) return;

        // The diagnostic line is built before the branch so both log paths carry the same offer,
        // cause and canAccept fields.
        var diagnostic = $"offer action failed offer={offerId} cause={cause ?? "(none)"} canAccept={canAccept}";
        // A null cause is not treated as expected, because the null-conditional call yields null
        // and null == true is false. It goes to the Notice path with "(none)" as its cause.
        if (IsExpectedOfferActionCause(cause))
        {
            DiagLog.Warn("CONTACT-CLIPBOARD", diagnostic);
        }
        else
        {
            // The fingerprint passed here together with the cause groups Notices by cause.
            DiagLog.Notice("CONTACT-CLIPBOARD", diagnostic,
                "contact-clipboard-offer-action-failed", cause ?? "(none)");
        }

        // An offer still in the pending map and not a history record shows the failure on its own
        // card and gets no toast; closed or unknown offers fall through to the toast.
        if (_contactClipboardOffers.ContainsKey(offerId)
            && _contactClipboardLifecycles.GetValueOrDefault(offerId)?.IsHistory != true)
        {
            // A still-pending offer shows the failure on its own card.
            SetContactClipboardOfferStatus(offerId, failureText, canAccept, isCurrent);
            return;
        }

        // A null isCurrent means the caller has no staleness check, so the toast always shows.
        if (isCurrent is null || isCurrent())
            ShowFailureToast(Loc.T("Shell_NavTransfers"), failureText);
    }

    private void SetContactClipboardOfferStatus(
        string offerId,
        string status,
        bool canAccept,
        Func<bool>? isCurrent = null)
    {
        // Staleness is checked now and again inside the posted action, because the caller can go
        // stale between the call and the UI post.
        if (isCurrent is not null && !isCurrent()) return;

        // A terminal safety convergence owns the card: no later status text,
        // transport failure, or stale fallback toast may give it actions.
        if (_contactClipboardAuthoritativeSafetyStatus.Contains(offerId)) return;

        // Failures can outlive a later page refresh and terminal/tombstone
        // removal. The latest status intent wins.
        var statusRevision = Interlocked.Increment(ref _contactClipboardStatusSequence);
        // The revision, status and canAccept caches are written right away, off the post, so a
        // later call sees them at once. Only the matching revision's post repaints. For example,
        // call A gets revision 7 and call B gets 8; when A's post runs it finds 8 and returns.
        _contactClipboardOfferStatusRevision[offerId] = statusRevision;
        _contactClipboardOfferStatus[offerId] = status;
        _contactClipboardOfferCanAccept[offerId] = canAccept;
        // Once an offer can no longer be accepted, its acknowledge-only entry is dropped so the
        // card cannot keep that action.
        if (!canAccept)
        {
            // Terminal/tombstone rebind already removes this card; never leave
            // a dead per-offer acknowledgement escape hatch behind.
            _contactClipboardOfferAckOnly.Remove(offerId);
        }

        // The projection runs later on the UI thread and reads whatever the caches hold then, not
        // the values captured here.
        Action post = () =>
        {
            if (isCurrent is not null && !isCurrent()) return;
            // A missing revision means the status was removed after this call; a different
            // revision means a newer call owns the card. Either way this post does nothing.
            if (!_contactClipboardOfferStatusRevision.TryGetValue(offerId, out var currentRevision)
                || currentRevision != statusRevision)
            {
                return;
            }

            // Non-history offers get their row view model rebuilt from the stored DTO so it picks
            // up the new status caches.
            if (_contactClipboardOffers.TryGetValue(offerId, out var offer))
            {
                // A history record owns the supersede rule and keeps its row.
                if (_contactClipboardLifecycles.GetValueOrDefault(offerId)?.IsHistory != true)
                    _contactClipboardOfferRows[offerId] = ToContactOfferViewModel(offer);
            }

            // Force the visible row to re-derive from the status caches.
            ContactClipboardStatusRepaintObserver?.Invoke();

            // The full list is rebuilt after the row, so the repaint observer fires before the
            // list reload.
            LoadAllContactOffers();
        };

        // When the override is set it receives the action instead of the dispatcher; it decides
        // whether the action runs at once.
        if (ContactClipboardStatusPostOverride is { } postContactClipboardStatus)
        {
            // UI tests run the projection synchronously; the production
            // default remains the asynchronous UI post.
            postContactClipboardStatus(post);
        }
        else
        {
            // Post returns immediately, so callers must not rely on the row being repainted when
            // this method returns.
            Dispatcher.UIThread.Post(post);
        }
    }

    /// <summary>
    /// Standalone entry point: the sent pass here does not already hold the refresh gate.
    /// </summary>
    private Task PollContactClipboardSentAsync()
        => PollContactClipboardSentCoreAsync(gateHeld: false);

    /// <summary>Sent coordinator pass, optionally reusing the combined pass's gate.</summary>
    private async Task PollContactClipboardSentCoreAsync(bool gateHeld)
    {
        // Plain bool reentrancy guard: a second call while a pass runs returns at once without
        // even reloading the local list. The finally block at the end clears it.
        if (_contactClipboardSentInFlight) return;
        _contactClipboardSentInFlight = true;
        try
        {
            // The local list is reloaded before any early return, so every pass repaints from
            // cached state even when no network call follows.
            LoadAllContactOffers();
            // The combined pass serializes by default; only the legacy split passes
            // may overlap. A held in-flight poll keeps the current profile/refresh
            // epoch: passing a fresh snapshot here would let stale data repaint a
            // signed-out client after it lost ownership.
            if (!gateHeld && _contactClipboardRefreshInFlight) return;
            // A forced signed-out profile makes the poll a no-op after the local reload; no
            // refresh state is set.
            if (LauncherRuntimeOptions.ForceSignedOutProfile) return;
            // Profile key and refresh epoch are captured before any await; listIsCurrent later
            // compares against these snapshots.
            var profileKey = _authTokenService.CurrentProfileKey;
            var refreshStart = _contactClipboardRefreshEpoch;

            var contract = LoadContractConfigurationOrNull();
            // Without a contract configuration there is nothing to poll and no refresh state is
            // reported.
            if (contract is null) return;
            var coordinator = ContactClipboardCoordinator.TryCreate(
                contract.SyncEndpoint, _authTokenService, contract.VerificationKeys);
            // No network attempt, but no received state either. Clearing here
            // made an offline refresh manufacture "your list is empty"; leave
            // the retained rows and their pending polling exactly as they are.
            if (coordinator is null)
            {
                // No coordinator means no network attempt: the state becomes Unauthenticated and
                // unreliable, but the retained rows are not cleared.
                SetTransferSourceRefreshState(TransferSourceRefreshState.Unauthenticated, listReliable: false);
                await TransferHistorySurfaceCoordinator.ReportVisibleAsync(CancellationToken.None).ConfigureAwait(false);
                return;
            }

            // Serializes with the other refresh passes; released in the matching finally even on
            // early return.
            await _contactClipboardRefreshGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The epoch is rechecked after acquiring the gate, because a sign-out or new
                // refresh may have happened while waiting.
                var listIsCurrent = () => CanRunContactClipboardRefresh(profileKey, refreshStart);
                if (!listIsCurrent()) return;
                // A sync-client catchup owns the transfer truth; this poll must not
                // publish behind it. Failures still surface via TransferSourceRefreshState.
                if (UsesSyncClient)
                {
                    // Each sync-client pass counts as a miss. At the fourth consecutive miss the
                    // coordinator is reported unavailable. Only Success and
                    // ReconciliationUnavailable reset the counter to zero.
                    _contactClipboardSentMisses++;
                    if (_contactClipboardSentMisses >= 4)
                        ReportContactClipboardCoordinatorUnavailable("sent", "not-ready");
                    SetTransferSourceRefreshState(TransferSourceRefreshState.Loading, listReliable: false);
                    await TransferHistorySurfaceCoordinator.ReportVisibleAsync(CancellationToken.None).ConfigureAwait(false);
                    return;
                }
                // No coordinator route for this client state (e.g. signed out, no active session) is not
                // an empty list; surface partial instead of leaving lifecycle/status of a prior account pinned.
                if (_authTokenService.TryPreReadLatestAccountAccessContext() is not { } preRead)
                {
                    // With no pre-read access context, empty rows are applied under listIsCurrent
                    // and the miss is classified as NotReady. That increments the sent miss
                    // counter, giving Loading for the first three misses and Failed afterwards.
                    ApplyContactClipboardSentRows(Array.Empty<ContactClipboardOfferDto>(), Array.Empty<ContactClipboardMalformedShape>(), listIsCurrent, profileKey);
                    SetTransferSourceRefreshState(
                        ClassifyContactClipboardCoordinatorMiss(incoming: false, ContactClipboardCoordinatorMiss.NotReady),
                        listReliable: false);
                    await TransferHistorySurfaceCoordinator.ReportVisibleAsync(CancellationToken.None).ConfigureAwait(false);
                    return;
                }

                // The operation supplies the cancellation token for the coordinator call and is
                // disposed in the finally below, whatever the outcome.
                var operation = BeginInAppReceiveTransferOperation()!;
                // isCurrent is stricter than listIsCurrent: the transfer operation must also still
                // be servable.
                Func<bool> isCurrent = () => CanServeTransferOperation(operation, listIsCurrent);
                try
                {
                    // The context pairs the pre-read access snapshot with one observation time,
                    // taken once so every later lifecycle decision uses the same now.
                    var context = new ContactClipboardPresentationContext(
                        preRead.ContextKey,
                        preRead.ActivityEpoch,
                        isCurrent,
                        ContactClipboardNowUnixMs(),
                        preRead.UsesDeviceCredential);
                    var outcome = await coordinator.PollSentPresentationAsync(
                        context,
                        operation.CancellationToken).ConfigureAwait(false);
                    // The background key upload is queued whatever the outcome, and before the
                    // staleness check.
                    EnqueueClipboardBackgroundKeyUpload(coordinator, operation, isCurrent);
                    // A stale result is dropped after the await. Returning here still disposes the
                    // operation and releases the gate, but skips the reconnect retry and the final
                    // visibility report.
                    if (!isCurrent())
                        return;
                    switch (outcome)
                    {
                        case ContactClipboardCoordinatorOutcome.Success success:
                            // Only a full success applies lifecycles and status. The list counts
                            // as reliable only when no item was rejected; one rejected item makes
                            // it partial.
                            _contactClipboardSentMisses = 0;
                            ApplyContactClipboardSentRows(
                                success.Projection.Offers,
                                success.Projection.RejectedItems.Select(item => item.Shape).ToArray(),
                                listIsCurrent,
                                profileKey);
                            ApplyContactClipboardSentLifecycle(success.Projection.Lifecycles, success.Context.ObservedAtUnixMs, listIsCurrent, preRead.ContextKey);
                            ApplyContactClipboardSentStatus(success.Projection.Rows, listIsCurrent, awaitRepaint: true);
                            SetTransferSourceRefreshState(TransferSourceRefreshState.Succeeded, listReliable: success.Projection.RejectedTotal == 0);
                            break;
                        // A page that could not be reconciled replaces rows only when it carried
                        // rejected items; otherwise the prior rows stay. This case returns early,
                        // so no reconnect retry is scheduled.
                        case ContactClipboardCoordinatorOutcome.ReconciliationUnavailable unavailable:
                            // A valid page receipt keeps the last known rows;
                            // it says history reconciliation was not proven.
                            _contactClipboardSentMisses = 0;
                            if (unavailable.Projection.RejectedTotal > 0)
                            {
                                ApplyContactClipboardSentRows(
                                    unavailable.Projection.Offers,
                                    unavailable.Projection.RejectedItems.Select(item => item.Shape).ToArray(),
                                    listIsCurrent,
                                    profileKey);
                            }
                            // The invalid-page notice uses the sent direction's captured-notice
                            // set, the same set the malformed-offer reports clear.
                            ReportContactClipboardInvalidPage(incoming: false);
                            SetTransferSourceRefreshState(TransferSourceRefreshState.Failed, listReliable: false);
                            await TransferHistorySurfaceCoordinator.ReportVisibleAsync(operation.CancellationToken).ConfigureAwait(false);
                            return;
                        // A miss the HTTP boundary deems transient only traces and shows Loading;
                        // it does not count toward the sent miss counter.
                        case ContactClipboardCoordinatorOutcome.Miss miss
                            when miss.Response.Failure is { } failure &&
                                 ContactClipboardCoordinatorMissHttpBoundary.IsTransient(miss.Response.Operation, failure.Status):
                            DiagLog.Trace("CONTACT-CLIPBOARD",
                                $"sent list refresh pending reason=account-access-miss code={failure.Code} status={failure.Status}");
                            SetTransferSourceRefreshState(TransferSourceRefreshState.Loading, listReliable: false);
                            break;
                        // Other misses are classified through the shared counter. An
                        // account-access failure is first rebuilt as a plain Miss for its
                        // operation and status, tagged "credential_invalid" when it is a
                        // credential failure.
                        case ContactClipboardCoordinatorOutcome.Miss miss:
                            // Account access resolution lives in the coordinator's context source,
                            // so a miss may be a safe session snapshot. Never publish an empty page
                            // that implies another account's rows are gone; preserve and report.
                            if (miss.Failure is { Operation: ContactClipboardOperation.AccountAccess } accessFailure)
                                miss = ContactClipboardHttpContract.Miss(
                                    accessFailure.Operation,
                                    accessFailure.Status,
                                    accessFailure.Code,
                                    accessFailure.IsCredentialFailure ? "credential_invalid" : null);
                            var missState = ClassifyContactClipboardCoordinatorMiss(
                                incoming: false,
                                ToContactClipboardCoordinatorMiss(miss));
                            // A Loading miss with a positive Retry-After schedules one delayed
                            // list reload. The delay is the larger of Retry-After and a cooldown
                            // of 120 s when rate-limited, else 60 s. For example, Retry-After 30 s
                            // without rate limiting waits 60 s; 200 s waits 200 s.
                            if (missState == TransferSourceRefreshState.Loading
                                && miss.RetryAfter is { } retryAfter
                                && retryAfter > TimeSpan.Zero)
                            {
                                var cooldown = miss.Failure?.Operation == ContactClipboardOperation.RateLimited
                                    ? TimeSpan.FromSeconds(120)
                                    : TimeSpan.FromSeconds(60);
                                // The continuation runs on the thread pool and only posts to the
                                // UI thread, where it rechecks isCurrent before reloading.
                                _ = Task.Delay(retryAfter > cooldown ? retryAfter : cooldown).ContinueWith(
                                    _ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                    {
                                        if (isCurrent()) LoadAllContactOffers();
                                    }),
                                    TaskScheduler.Default);
                            }
                            SetTransferSourceRefreshState(missState, listReliable: false);
                            // Only an Unauthenticated miss clears the sent rows; Loading and
                            // Failed keep the previous rows on screen.
                            if (missState == TransferSourceRefreshState.Unauthenticated)
                                ApplyContactClipboardSentRows(Array.Empty<ContactClipboardOfferDto>(), Array.Empty<ContactClipboardMalformedShape>(), isCurrent, profileKey);
                            break;
                        // A CallState outcome clears the rows and marks the source failed, with no
                        // miss counting.
                        case ContactClipboardCoordinatorOutcome.CallState:
                            ApplyContactClipboardSentRows(Array.Empty<ContactClipboardOfferDto>(), Array.Empty<ContactClipboardMalformedShape>(), isCurrent, profileKey);
                            SetTransferSourceRefreshState(TransferSourceRefreshState.Failed, listReliable: false);
                            break;
                    }
                }
                finally
                {
                    operation.Dispose();
                }
                // Reached by Success, the Miss cases and CallState; the reconnect retry is
                // scheduled only if the pass is still current after disposal.
                if (isCurrent())
                    scheduleTransferReconnectRetry();
            }
            finally
            {
                _contactClipboardRefreshGate.Release();
            }
            // Visibility is reported after the gate is released, so this await does not hold other
            // passes back.
            await TransferHistorySurfaceCoordinator.ReportVisibleAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Startup/network teardown is expected; keep only a compact diagnostic
            // breadcrumb, not raw transport noise that masks real errors.
            ReportContactClipboardTransientPoll("sent", ex, "failed");
            // Any exception, including one raised after partial row updates, leaves the source
            // Failed and unreliable.
            SetTransferSourceRefreshState(TransferSourceRefreshState.Failed, listReliable: false);
            await TransferHistorySurfaceCoordinator.ReportVisibleAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            // Cleared on every path, including the early returns inside the try, so the next poll
            // can start.
            _contactClipboardSentInFlight = false;
        }
    }

    // Credential/session classification is deliberately separate from the
    // UI placement below. A failed token attempt or a still-renewable session
    // stays not-ready; only the absence of any usable session is unauthenticated.
    internal static ContactClipboardCoordinatorMiss ClassifyContactClipboardBearerMiss(
        AuthTokenService.AccountAccessTokenAttempt attempt,
        AgentAuthSessionFile? session,
        DateTimeOffset now)
    {
        // Any failed token attempt counts as not ready, whatever the session file holds.
        if (attempt.Failure is not null)
            return ContactClipboardCoordinatorMiss.NotReady;
        // A session whose refresh token is non-blank and expires strictly after now is still
        // renewable. A refresh token expiring exactly at now yields Unauthenticated, as does a
        // null session.
        return session is not null
            && !string.IsNullOrWhiteSpace(session.RefreshToken)
            && session.RefreshTokenExpiresAtUtc > now
                ? ContactClipboardCoordinatorMiss.NotReady
                : ContactClipboardCoordinatorMiss.Unauthenticated;
    }

    // QA seam: observes the exact fingerprint before the unavailable notice is captured.
    internal Action<string>? ContactClipboardUnavailableNoticeObserver { get; set; }

    private TransferSourceRefreshState ClassifyContactClipboardCoordinatorMiss(
        bool incoming,
        ContactClipboardCoordinatorMiss miss)
    {
        // The direction picks the log text and which miss counter NotReady increments.
        var direction = incoming ? "incoming" : "sent";
        switch (miss)
        {
            case ContactClipboardCoordinatorMiss.Unauthenticated:
                return TransferSourceRefreshState.Unauthenticated;
            // FailedReported has already produced its notice elsewhere, so it maps to Failed
            // without another report.
            case ContactClipboardCoordinatorMiss.FailedReported:
                return TransferSourceRefreshState.Failed;
            case ContactClipboardCoordinatorMiss.FailedUnreported:
                ReportContactClipboardCoordinatorUnavailable(direction, "failed");
                return TransferSourceRefreshState.Failed;
            // The when guard increments the direction's counter as a side effect and runs only for
            // NotReady. Counts 1 to 3 give Loading; the fourth and later fall through to the next
            // case, which reports and returns Failed.
            case ContactClipboardCoordinatorMiss.NotReady
                when (incoming ? ++_contactClipboardIncomingMisses : ++_contactClipboardSentMisses) < 4:
                return TransferSourceRefreshState.Loading;
            case ContactClipboardCoordinatorMiss.NotReady:
                ReportContactClipboardCoordinatorUnavailable(direction, "not-ready");
                return TransferSourceRefreshState.Failed;
            // Unrecognized miss values are treated as still loading, with no counting or report.
            default:
                return TransferSourceRefreshState.Loading;
        }
    }

    internal static string ContactClipboardTransientPollLine(string route, Exception ex)
    {
        // Only the first line of the message is kept; "timeout\r\ndetail" yields "timeout". A null
        // or empty message becomes "(no message)".
        var detail = (ex.Message ?? string.Empty).Split('\r', '\n')[0];
        if (detail.Length == 0) detail = "(no message)";
        // The line carries the structured "result=FAIL reason=" segment that the transient
        // classifier matches, plus the exception type name.
        return $"[CONTACT-CLIPBOARD] poll-{route} result=FAIL reason={route} poll failed ex={ex.GetType().Name}: {detail}";
    }

    // expected-network teardown (DNS/connect/offline/per-poll timeout) must not
    // flood the durable queue — classify once via the shared helper and log trace instead.
    // Programming/unknown failures still surface as a Notice.
    private static void ReportContactClipboardTransientPoll(string route, Exception ex, string failure)
    {
        // Classify on the SAME line we log (like the main poll) — the helper's first branch
        // matches the structured `result=FAIL reason=...` segment, not an ex-type-only message.
        var pollLine = ContactClipboardTransientPollLine(route, ex);
        // Transient failures stay local as a trace, carrying the same single line used to
        // classify them.
        if (Telemetry.IsTransientNetworkFailure(pollLine, ex))
        {
            // Transient network failures write a short local line and a trace of the classified
            // line; no Notice is raised.
            DiagLog.Write($"[CONTACT-CLIPBOARD] poll-{route} transient network condition ({failure}); Transfers is reported as partial");
            DiagLog.Trace("CONTACT-CLIPBOARD", pollLine);
            return;
        }

        // Anything not classified as transient becomes a Notice keyed by route, marked
        // "unexpected" with the failure label.
        DiagLog.Notice("CONTACT-CLIPBOARD",
            $"poll-{route} unexpected failure ({failure}); Transfers is reported as partial",
            $"contact-clipboard-poll-{route}", "unexpected", failure);
    }

    private void ReportContactClipboardCoordinatorUnavailable(string route, string cause)
    {
        // One fingerprint per route and cause, so "sent"/"not-ready" and "incoming"/"failed" are
        // captured separately.
        var fingerprint = $"transfers-contact-clipboard-{route}-no-coordinator-{cause}";
        // The observer and the telemetry notice run only inside the CaptureOnce callback, under
        // this fingerprint.
        _contactClipboardUnavailableNotices.CaptureOnce(fingerprint, () =>
        {
            // The QA seam sees the original fingerprint before the notice is captured.
            ContactClipboardUnavailableNoticeObserver?.Invoke(fingerprint);
            Telemetry.CaptureNotice(
                $"Contact clipboard {route} poll has no coordinator ({cause}); Transfers lists it as unavailable.",
                "contact-clipboard",
                fingerprint);
        });
    }

    private void ReportContactClipboardInvalidPage(bool incoming)
    {
        // Invalid-page notices share the per-direction set with malformed-offer notices, so
        // clearing one clears both.
        var notices = incoming
            ? _contactClipboardIncomingMalformedNotices
            : _contactClipboardSentMalformedNotices;
        var direction = incoming ? "incoming" : "sent";
        // The fingerprint has no shape or count, only the direction, so repeated invalid pages map
        // to one notice.
        var fingerprint = $"contact-clipboard-invalid-page-{direction}";
        notices.CaptureOnce(fingerprint, () => Telemetry.CaptureNotice(
            $"Contact clipboard {direction} page could not be read. The last known rows are retained; history is partial.",
            "contact-clipboard",
            fingerprint));
    }

    private void ReportContactClipboardMalformedOffers(
        ContactClipboardOfferSelection selection,
        bool incoming)
    {
        var notices = incoming
            ? _contactClipboardIncomingMalformedNotices
            : _contactClipboardSentMalformedNotices;
        // A selection with no rejected items clears every captured notice for that direction,
        // invalid-page ones included.
        if (selection.RejectedItems.Count == 0)
        {
            notices.Clear();
            return;
        }

        var direction = incoming ? "incoming" : "sent";
        // Distinct shapes collapse duplicates, so ten rejected items of one shape produce one
        // fingerprint.
        foreach (var shape in selection.RejectedItems.Select(item => item.Shape).Distinct())
        {
            var fingerprint = $"contact-clipboard-malformed-{direction}-{shape}";
            notices.CaptureOnce(fingerprint, () => Telemetry.CaptureNotice(
                $"Contact clipboard {direction} offers were isolated; shape={shape}. Valid siblings remain available; history is partial.",
                "contact-clipboard",
                fingerprint));
        }
    }

    /// <summary>
    /// The codec is told the content is an image only for format 3, the same value the content-type
    /// mapping treats as PNG.
    /// </summary>
    internal static long ContactClipboardContentBytes(uint format, long bundleLength)
        => ClipboardBundleCodec.ContentLength(bundleLength, format == 3u);

    /// <summary>
    /// Format 2 is HTML and 3 is PNG; every other value, known or not, falls back to plain text.
    /// </summary>
    private static string ContactClipboardOfferContentType(uint format)
        => format switch
        {
            2u => "text/html",
            3u => "image/png",
            _ => "text/plain",
        };

    /// <summary>
    /// Row detail of a settled send. Distinguish downgrade from plain-text writer so a
    /// decrypted plain-text payload is never described as encrypted or asserted on paste.
    /// </summary>
    internal static string ContactClipboardSentDetailsKey(
        bool invalidatedByKeyChange,
        bool formatUnreadableHere,
        bool pastedAsPlainText)
        => invalidatedByKeyChange ? "ContactClipboard_ErrorKeyChanged"
        : formatUnreadableHere ? "ContactClipboard_ErrorUpgrade"
        : pastedAsPlainText ? "Clipboard_PastedPlainTextFallback"
        : "ContactClipboard_SentEncrypted";

    /// <summary>
    /// Due-ness and backoff are kept by the retry tracker per offer id; these wrappers add nothing.
    /// </summary>
    private bool ContactClipboardSharedRetryDue(string offerId)
        => _contactClipboardSharedRetry.IsDue(offerId);

    /// <summary>
    /// A null maxBackoff leaves the tracker's default cap in place; the signature-hold path passes
    /// five minutes.
    /// </summary>
    private void DeferContactClipboardShared(string offerId, TimeSpan? maxBackoff = null)
        => _contactClipboardSharedRetry.Defer(offerId, maxBackoff);

    private void StartContactClipboardSharedReceive(
        TransferOperationContext context,
        Guid localId,
        ContactClipboardCoordinator coordinator,
        IReadOnlyList<(ContactClipboardOfferDto Dto, bool Hold)> offers,
        Func<bool> isCurrent,
        CancellationToken cancellationToken)
    {
        // Reserve synchronously so a slow first transaction cannot be launched again by the
        // next poll/reconciliation. The receive pass releases each reservation.
        var work = offers
            .Where(item => _contactClipboardSharedReceiving.Add(item.Dto.OfferId))
            .ToArray();
        // Add returns false for an id already reserved, so offers already being received, and
        // duplicates within this batch, are filtered out. The Where runs when ToArray enumerates
        // it.
        if (work.Length == 0) return;
        // The receive pass is not awaited; it releases each reservation itself on the UI thread.
        _ = ReceiveContactClipboardSharedAsync(
            context,
            localId,
            coordinator,
            work,
            isCurrent,
            cancellationToken);
    }

    // Only these codes are definitive; credential/session/tombstone races
    // remain silent retries.
    private static bool IsDefinitiveSharedReceiveFailure(string? code) =>
        code is "invalid_signature" or "key_changed" or "not_found"
            or "offer_expired" or "wrong_account" or "not_shared"
            or "upgrade_required";

    private void ResetContactClipboardSharedReceiveState()
    {
        // Retry/security-hold memory is scoped to one contact-clipboard
        // profile. Auth invalidation clears it before the next reset so a
        // retained offer cannot inherit old backoff or paste eligibility.
        _contactClipboardSharedRetry.Clear();
        // Both the retry backoff and the security hold are keyed by offer id, so both must be
        // cleared together for a new profile.
        _contactClipboardSecurityHold.Clear();
    }

    private async Task ReceiveContactClipboardSharedAsync(
        TransferOperationContext context,
        Guid localId,
        ContactClipboardCoordinator coordinator,
        IReadOnlyList<(ContactClipboardOfferDto Dto, bool Hold)> offers,
        Func<bool> isCurrent,
        CancellationToken cancellationToken)
    {
        // started counts offers whose receive call has begun, so the release paths can tell
        // started offers from unstarted ones.
        var started = 0;
        try
        {
            // Offers are received one at a time, in order. A stale or cancelled pass stops before
            // the next offer and releases the reservations it did not start.
            foreach (var item in offers)
            {
                // A stale or cancelled pass releases only offers not yet begun. With three offers
                // and a failed check before the third, started is 2 and Skip(2) releases just the
                // third.
                if (!isCurrent() || cancellationToken.IsCancellationRequested)
                {
                    var unstarted = offers.Skip(started).ToArray();
                    // Reservations are mutated only on the UI thread, so the release is posted
                    // rather than done here.
                    Dispatcher.UIThread.Post(() =>
                    {
                        foreach (var candidate in unstarted)
                            _contactClipboardSharedReceiving.Remove(candidate.Dto.OfferId);
                    });
                    break;
                }
                started++;

                // Each offer is awaited before the next starts, so offers complete in list order.
                var result = await coordinator.ReceiveSharedAsync(
                    context,
                    item.Dto,
                    FolderContentDestinationResolver.Instance,
                    cancellationToken).ConfigureAwait(false);
                switch (result)
                {
                    case ContactClipboardSharedReceiveResult.Received received:
                        // The history upsert runs on the thread pool; its bool says whether the
                        // record was durably written.
                        var historyWritten = await Task.Run(
                            () => _contactClipboardHistory.Upsert(
                                context,
                                localId,
                                new HistoryRecordEnvelope<ContactClipboardHistoryRecord>(CreateContactClipboardHistoryRecord(
                                    context,
                                    item.Dto,
                                    received.Lifecycle)), ContactClipboardNowUnixMs(),
                                cancellationToken),
                            cancellationToken)
                            .ConfigureAwait(false);
                        // Everything after the receive runs on the UI thread at background
                        // priority, where the pending maps and reservations live.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // The reservation is released first, whatever the history result, so
                            // the next poll may reconsider the offer.
                            _contactClipboardSharedReceiving.Remove(item.Dto.OfferId);
                            // A retry entry is dropped only after a durable history write; the
                            // security hold is dropped either way.
                            if (historyWritten)
                            {
                                _contactClipboardSharedRetry.Remove(item.Dto.OfferId);
                                if (item.Hold)
                                    _contactClipboardSecurityHold.Remove(item.Dto.OfferId);
                            }
                            else if (item.Hold)
                                _contactClipboardSecurityHold.Remove(item.Dto.OfferId);
                            // A missed append keeps the retained contract. If the
                            // offer later disappears as `not_found`, reconciliation
                            // settles the unknown instead of pretending it received.

                            // Retire the active recipient tenant deterministically. A
                            // page 404 transition is accepted only with its tenant id.
                            if (_contactClipboardOffers.TryGetValue(
                                    item.Dto.OfferId, out var pending)
                                && ReferenceEquals(
                                    _contactClipboardOffers.GetValueOrDefault(item.Dto.OfferId),
                                    item.Dto))
                            {
                                // Removal happens only when the pending entry is the very DTO
                                // instance just received; a newer DTO for the same id is left in
                                // place. Page and incoming-registry tenants are removed by the
                                // same id.
                                _contactClipboardOffers.Remove(item.Dto.OfferId);
                                _contactClipboardOfferRows.Remove(item.Dto.OfferId);
                                _contactClipboardSeenOffers.Remove(item.Dto.OfferId);
                                _contactClipboardProtectedReplacements.Remove(item.Dto.OfferId);
                                RemoveOfferStatus(item.Dto.OfferId);
                                // CurrentScope is asserted non-null here; the page must have a
                                // scope while an incoming offer is pending.
                                _contactClipboardPage.RemoveTenant(
                                    _contactClipboardPage.CurrentScope!,
                                    item.Dto.OfferId,
                                    pending.OfferId);
                                _contactClipboardIncomingRegistry.RemoveTenant(
                                    item.Dto.OfferId,
                                    pending.OfferId);
                                LoadAllContactOffers();
                            }

                            // Map cleanup above runs even for a stale pass; only the toast or
                            // clipboard write is skipped.
                            if (!isCurrent()) return;
                            // Remove both tests and consumes the digest, so a suppressed payload
                            // is skipped once and not on later receipts.
                            if (_contactClipboardSuppressWrite.Remove(
                                    received.Receipt.PayloadDigestHex))
                            {
                                // A recipient-row confirm already wrote this exact
                                // payload; the retained tombstone seed is sufficient.
                                return;
                            }
                            // With auto-write off, the user sees a toast naming the source kind
                            // and display name, and nothing is written to the clipboard.
                            if (!_contactClipboardAutoWrite)
                            {
                                ShowBriefToast(
                                    Loc.T("Clipboard_PastedOnDevice",
                                        received.Receipt.SourceKind,
                                        received.Receipt.SourceDisplayName));
                                return;
                            }
                            var content = new ReceivedClipboardContent(
                                item.Dto.OfferId,
                                received.Receipt.PayloadDigestHex,
                                received.Content);
                            // The platform flag is read once so the write closure and the dispatch
                            // choice below agree.
                            var contactClipboardPaste = _platform.SupportsContactClipboardPaste;
                            Func<Task> write = async () =>
                            {
                                // After the write, the retained target is confirmed. If it is not
                                // confirmed, the digest is removed from the suppress set on the UI
                                // thread so a later receipt is not skipped.
                                await WriteReceivedClipboardAsync(content, contactClipboardPaste, async (_, _) =>
                                {
                                    var retainedPayloadSeed = await ConfirmRetainedContactClipboardTargetAsync(
                                        context,
                                        item.Dto.OfferId,
                                        received.Receipt,
                                        cancellationToken).ConfigureAwait(false);
                                    if (!retainedPayloadSeed)
                                    {
                                        Dispatcher.UIThread.Post(() =>
                                            _contactClipboardSuppressWrite.Remove(
                                                received.Receipt.PayloadDigestHex));
                                    }
                                }).ConfigureAwait(false);
                            };
                            // Platforms with contact-clipboard paste queue the write through the
                            // paste controller; others start it without awaiting.
                            if (contactClipboardPaste)
                                _contactClipboardPasteController.Submit(new ContactClipboardPasteJob(async _ => await write().ConfigureAwait(false)));
                            else
                                _ = write();
                        }, DispatcherPriority.Background);
                        break;

                    // A sender-ended offer follows the received path for history and cleanup. Here
                    // the hold is removed only when history was written, and no clipboard write
                    // happens.
                    case ContactClipboardSharedReceiveResult.RemoteEnded receiveEnded:
                        {
                            var remoteHistoryWritten = await Task.Run(
                                () => _contactClipboardHistory.Upsert(
                                    context,
                                    localId,
                                    new HistoryRecordEnvelope<ContactClipboardHistoryRecord>(CreateContactClipboardHistoryRecord(
                                        context,
                                        item.Dto,
                                        receiveEnded.Lifecycle)), ContactClipboardNowUnixMs(),
                                    cancellationToken),
                                cancellationToken)
                                .ConfigureAwait(false);
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                _contactClipboardSharedReceiving.Remove(item.Dto.OfferId);
                                if (remoteHistoryWritten)
                                {
                                    _contactClipboardSharedRetry.Remove(item.Dto.OfferId);
                                    if (item.Hold)
                                        _contactClipboardSecurityHold.Remove(item.Dto.OfferId);
                                }
                                if (_contactClipboardOffers.TryGetValue(
                                        item.Dto.OfferId, out var pending)
                                    && ReferenceEquals(
                                        _contactClipboardOffers.GetValueOrDefault(item.Dto.OfferId),
                                        item.Dto))
                                {
                                    _contactClipboardOffers.Remove(item.Dto.OfferId);
                                    _contactClipboardOfferRows.Remove(item.Dto.OfferId);
                                    _contactClipboardSeenOffers.Remove(item.Dto.OfferId);
                                    // A sender end arriving first makes any later recipient
                                    // failure/recovery on this pending tenant inert.
                                    _contactClipboardProtectedReplacements.Remove(item.Dto.OfferId);
                                    RemoveOfferStatus(item.Dto.OfferId);
                                    _contactClipboardPage.RemoveTenant(
                                        _contactClipboardPage.CurrentScope!,
                                        item.Dto.OfferId,
                                        pending.OfferId);
                                    _contactClipboardIncomingRegistry.RemoveTenant(
                                        item.Dto.OfferId,
                                        pending.OfferId);
                                }
                                if (!isCurrent()) return;
                                // The toast appends the lifecycle status text after the localized
                                // sender label.
                                ShowBriefToast(Loc.T("ContactClipboard_Sender") + " - " + receiveEnded.Lifecycle.Status);
                                LoadAllContactOffers();
                            }, DispatcherPriority.Background);
                        }
                        break;

                    case ContactClipboardSharedReceiveResult.NotReceived notReceived:
                        // Terminal presentation history must be durable before
                        // the contact folder source is deliberately deleted.
                        if (!await SettleContactClipboardSharedNotReceivedAsync(
                            context,
                            localId,
                            item.Dto,
                            cancellationToken).ConfigureAwait(false))
                        {
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                _contactClipboardSharedReceiving.Remove(item.Dto.OfferId);
                                DeferContactClipboardShared(item.Dto.OfferId);
                            }, DispatcherPriority.Background);
                            break;
                        }

                        {
                            // Definitive codes get a status and a Notice.
                            // "signature_verification_unavailable" gets a security hold. Every
                            // other code is a silent retry with warn and trace logs only.
                            var definitive = IsDefinitiveSharedReceiveFailure(notReceived.ErrorCode);
                            var unverifiedSignatureHold = !definitive &&
                                string.Equals(notReceived.ErrorCode, "signature_verification_unavailable", StringComparison.Ordinal);
                            if (!definitive && !unverifiedSignatureHold)
                            {
                                var diagnostic =
                                    $"contact-clipboard shared receive retry offer={item.Dto.OfferId} code={notReceived.ErrorCode ?? "(none)"}";
                                DiagLog.Warn("CONTACT-CLIPBOARD", diagnostic);
                                DiagLog.Trace("CONTACT-CLIPBOARD", diagnostic);
                            }
                            // Only the definitive table may create a Notice. Untrusted signatures
                            // stay tenant-bound HOLD copy; everything else is silent bounded retry.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                // The settle step already dropped the retry entry after its write;
                                // deferring here adds it back, so every not-received offer ends
                                // deferred.
                                _contactClipboardSharedReceiving.Remove(item.Dto.OfferId);
                                // An unverifiable signature retries on a longer backoff.
                                DeferContactClipboardShared(
                                    item.Dto.OfferId,
                                    unverifiedSignatureHold ? TimeSpan.FromMinutes(5) : null);
                                if (unverifiedSignatureHold)
                                {
                                    // The hold is added after the settle step removed it, so a
                                    // hold seen later belongs to this receipt.
                                    _contactClipboardSecurityHold.Add(item.Dto.OfferId);
                                    // Status calls pass canAccept false and the pass's isCurrent,
                                    // so a stale pass cannot change the card.
                                    SetContactClipboardOfferStatus(item.Dto.OfferId,
                                        Loc.T("ContactClipboard_ErrorCannotVerify"), false, isCurrent);
                                }
                                else if (definitive)
                                {
                                    SetContactClipboardOfferStatus(item.Dto.OfferId,
                                        Loc.T("ContactClipboard_ErrorCouldNotVerifyMessage", notReceived.ErrorCode ?? "validation"), false, isCurrent);
                                    // Only definitive codes reach the Notice pipeline; a null code
                                    // is reported as "validation".
                                    DiagLog.Notice(
                                        "CONTACT-CLIPBOARD",
                                        "received encrypted transfer invalid offer="
                                            + item.Dto.OfferId + ": " + notReceived.ErrorCode,
                                        "contact-clipboard-shared-receive-invalid",
                                        notReceived.ErrorCode ?? "validation");
                                }
                            }, DispatcherPriority.Background);
                        }
                        break;

                    // An interrupted receive writes no history; the offer is released and retried
                    // on the default backoff.
                    case ContactClipboardSharedReceiveResult.Interrupted:
                        // Release the reservation and retry on the bounded backoff.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            _contactClipboardSharedReceiving.Remove(item.Dto.OfferId);
                            DeferContactClipboardShared(item.Dto.OfferId);
                        }, DispatcherPriority.Background);
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (!isCurrent() || cancellationToken.IsCancellationRequested)
        {
            // An application/session/activity change, or snapshot shutdown, is
            // not an offer outcome.
            var unfinished = offers.Skip(Math.Max(started - 1, 0)).ToArray();
            Dispatcher.UIThread.Post(() =>
            {
                foreach (var candidate in unfinished)
                    _contactClipboardSharedReceiving.Remove(candidate.Dto.OfferId);
            });
        }
        catch (Exception ex)
        {
            // Crypto-gate exceptions log under their own category; any other exception logs as a
            // coordinator failure.
            var expectedGate = ContactClipboardCryptoGate.IsExpected(ex);
            DiagLog.IfSwallowedAlive(
                expectedGate ? "CONTACT-CLIPBOARD-CRYPTO-GATE" : "CONTACT-CLIPBOARD",
                ex,
                "defer bounded offer retry and log unexpected coordinator failure");
            // Every reservation in the batch is released, including offers already handled, and
            // none is deferred here.
            Dispatcher.UIThread.Post(() =>
            {
                foreach (var candidate in offers)
                    _contactClipboardSharedReceiving.Remove(candidate.Dto.OfferId);
            });
        }
    }

    /// <summary>
    /// Record a not-received offer as durable "unconfirmed" history. The retry
    /// entry is dropped once the record is written; otherwise the offer is deferred.
    /// </summary>
    private async Task<bool> SettleContactClipboardSharedNotReceivedAsync(
        TransferOperationContext context,
        Guid localId,
        ContactClipboardOfferDto offer,
        CancellationToken cancellationToken)
    {
        // The record is built as a History-phase "unconfirmed" lifecycle with the not-received
        // text key, and both trailing flags are false.
        var failed = CreateContactClipboardHistoryRecord(
            context,
            offer,
            new ContactClipboardLifecycleProjection(
                ContactClipboardPresentationPhase.History,
                "unconfirmed",
                "ContactClipboard_HistoryNotReceived",
                false,
                false));
        // The upsert runs on the thread pool and reports whether the record was durably written.
        var historyWritten = await Task.Run(
            () => _contactClipboardHistory.Upsert(
                context,
                localId,
                new HistoryRecordEnvelope<ContactClipboardHistoryRecord>(failed), ContactClipboardNowUnixMs(),
                cancellationToken),
            cancellationToken);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The hold is cleared in both cases, so a failed write leaves only the deferred retry.
            _contactClipboardSecurityHold.Remove(offer.OfferId);
            if (historyWritten)
                _contactClipboardSharedRetry.Remove(offer.OfferId);
            else
                DeferContactClipboardShared(offer.OfferId);
        });
        // The caller skips error classification when this is false, since the offer has already
        // been deferred.
        return historyWritten;
    }
}
#pragma warning restore CS0436
