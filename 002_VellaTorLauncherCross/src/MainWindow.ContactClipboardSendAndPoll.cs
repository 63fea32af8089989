/*
 * Sends the clipboard to a chosen contact, polls the relay for clipboard offers from contacts, and
 * turns those offers into the rows and attention items shown on the Transfers page. A send
 * captures a targeted-operation generation and the account lifecycle, then re-checks both after
 * every await so that a stale result never touches the send panel. The poll loop captures the
 * window's cancellation source, the device id and the participant and account generations, and
 * checks them after each await in the same way. Incoming offers are held in several dictionaries
 * keyed by offer id. LoadAllContactOffers publishes them only while _contactClipboardIncomingOwner
 * matches the current transfer context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Core;
using VellaTor.Core.Auth;
using VellaTor.Core.Crypto;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Localization;
using IO = System.IO;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Runs one targeted clipboard send from start to finish and leaves the send panel in a
    /// sending, waiting, failed or cancelled state. The generation argument identifies this send,
    /// and every exit after an await first checks that it is still the current targeted operation.
    /// </summary>
    private async Task SendContactClipboardAsync(ContactClipboardSendRequest request, long generation)
    {
        // The lifecycle and the account generation are captured together so that a logout or
        // account switch during the send can be detected by comparing them again later.
        var lifecycle = CaptureContactClipboardLifecycle(out var accountGeneration);
        var token = lifecycle.Token;
        // Returns without any UI change when a newer send has already replaced this one or the
        // account lifecycle has moved on.
        if (!IsCurrentTargetedClipboardOperation(generation)
            || !IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration))
            return;
        // When the contact cannot be resolved to a participant, the lease is retired and the
        // pending request is dropped, but only if it is still this request. The failure shows
        // without a retry option.
        if (!TryResolveParticipantId(request.ContactUserId, out var participantId))
        {
            request.SendLease.Retire();
            if (ReferenceEquals(_pendingContactClipboardSend, request))
                _pendingContactClipboardSend = null;
            _manualSendView.SetSendFailed(
                Loc.T("ContactSecurity_Unavailable"),
                canRetry: false,
                showClose: true);
            return;
        }
        // The linked source is cancelled when the account lifecycle is cancelled, and it can also
        // be cancelled on its own when a newer send replaces it.
        var operationCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Installs this send as the current targeted send and cancels whichever send held the slot
        // before, so at most one targeted send keeps running.
        Interlocked.Exchange(ref _targetedClipboardSendCts, operationCts)?.Cancel();
        // From here on, every await and the first cancellation catch use the per-operation token
        // instead of the lifecycle token.
        token = operationCts.Token;
        _sendPanelTransferId = null;
        _manualSendView.SetSendInProgress(Loc.TF("Send_SendingClipboardTo", request.ContactDisplayName));
        try
        {
            // A null coordinator counts as a temporary failure: the lease is kept and the panel
            // offers a retry.
            var coordinator = await CreateContactClipboardCoordinatorAsync(token, ContactSecurityReviewOrigin.Clipboard);
            if (coordinator is null)
            {
                DiagLog.Notice(
                    "CONTACT-CLIPBOARD",
                    "send: coordinator unavailable",
                    "contact-clipboard-send",
                    "coordinator-unavailable");
                _manualSendView.SetSendFailed(
                    Loc.T("ContactClipboard_ErrorTemporary"),
                    canRetry: true,
                    showClose: true);
                return;
            }
            // When the contact's keys are not ready, the lease is retired and the panel shows no
            // retry button in any of the cases below. Only the message differs.
            if (!await EnsureContactSecurityReadyAsync(request.ContactUserId, coordinator, token))
            {
                request.SendLease.Retire();
                if (ReferenceEquals(_pendingContactClipboardSend, request))
                    _pendingContactClipboardSend = null;
                // The security entry is looked up after the readiness check, so it holds the state
                // that check left behind. A missing entry leaves both canRetry and security false
                // or null.
                var canRetry = _contactClipboardSecurity.TryGetValue(request.ContactUserId, out var security)
                    && security.CanProceed;
                // An authentication-required state also swaps the email reminder banner for the
                // session-expired banner.
                if (security?.State == ContactClipboardSecurityState.AuthenticationRequired)
                {
                    EmailReminderBanner.IsVisible = false;
                    SetSessionExpiredBannerVisible(true);
                }
                // Message choice: a proceedable entry shows the key-accepted text, an
                // authentication-required entry shows the session text, and any other case shows
                // the permanent-error text.
                _manualSendView.SetSendFailed(
                    canRetry
                        ? Loc.T("ContactSecurity_KeyAccepted")
                        : security?.State == ContactClipboardSecurityState.AuthenticationRequired
                            ? Loc.T("ContactClipboard_ErrorSession")
                            : Loc.T("ContactClipboard_ErrorPermanent"),
                    canRetry: false,
                    showClose: true);
                return;
            }
            // The send lease and offer id travel with the request, so a retried request reuses
            // them. The optional comment is passed last.
            var outcome = await coordinator.SendAsync(
                request.Bundle,
                participantId,
                DisplayDeviceName,
                request.OfferId,
                request.SendLease,
                token,
                request.Comment);
            // Re-checked after the network call, because a newer send or a logout may have
            // happened while it ran.
            if (!IsCurrentTargetedClipboardOperation(generation)
                || !IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration))
                return;
            // On success, the manual-send state and the pending request are cleared before the
            // waiting text is shown, so a later retry cannot resend this bundle.
            if (outcome.Status == ContactClipboardOperationStatus.Succeeded)
            {
                _manualSendOperation = ManualSendOperation.None;
                _pendingContactClipboardSend = null;
                // The sent text notes lost richness when rich content was dropped at compose time
                // or when older receivers would refuse the bundle.
                var lostRichness = request.RichWasDiscarded
                    || ClipboardLegacyCompatibility.OlderReceiversRefuse(request.Bundle);
                _manualSendView.SetSendWaiting(
                    ContactClipboardUiText.SentText(
                        lostRichness,
                        outcome.EnvelopeV2,
                        outcome.CommentDropped));
                ProductAnalytics.Capture("feature_used", new Dictionary<string, object?>
                {
                    ["feature"] = "contact_clipboard",
                    ["action"] = "sent"
                });
                // Awaited before returning, so this send task completes only after
                // PollContactClipboardSentAsync does.
                await PollContactClipboardSentAsync();
                return;
            }
            // A failed outcome keeps the request as pending so that it can be retried. The next
            // lines drop it again when the failure is not retryable.
            _pendingContactClipboardSend = request;
            DiagLog.Notice(
                "CONTACT-CLIPBOARD",
                $"send: outcome not succeeded status={outcome.Status} errorCode={outcome.ErrorCode ?? "(none)"}",
                "contact-clipboard-send",
                "outcome-not-succeeded",
                outcome.Status.ToString(),
                outcome.ErrorCode ?? "(none)");
            // Only the exact error code "device_key_approval_required" changes state here. Any
            // other code passes through unchanged.
            NoteContactClipboardApprovalRefusal(outcome.ErrorCode);
            // Only RetryableFailure keeps the lease alive and the retry button enabled. Every
            // other non-success status retires the lease.
            var canRetrySend = outcome.Status == ContactClipboardOperationStatus.RetryableFailure;
            if (!canRetrySend)
            {
                request.SendLease.Retire();
                _pendingContactClipboardSend = null;
            }
            _manualSendView.SetSendFailed(
                ContactClipboardUiText.SendError(outcome.ErrorCode, canRetrySend),
                canRetrySend,
                showClose: true);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The cancelled text is shown only while this send is still current and the window is
            // not closing. A send replaced by a newer one ends quietly.
            if (IsCurrentTargetedClipboardOperation(generation) && !_isClosing)
                _manualSendView.SetSendCancelled(Loc.T("Send_ClipboardCancelled"));
        }
        catch (ContactClipboardCommentTooLargeException)
        {
            // The composer's live gate normally catches this first; this is the
            // belt for a comment that grew between the check and encryption.
            DiagLog.Warn("CONTACT-CLIPBOARD", "send refused: picture leaves no room for the comment");
            // A comment that is too large clears the pending request without retiring the lease,
            // and the retry option stays off.
            if (IsCurrentTargetedClipboardOperation(generation) && !_isClosing)
            {
                _pendingContactClipboardSend = null;
                _manualSendView.SetSendFailed(
                    Loc.T("Send_CommentTooLongForPicture"),
                    canRetry: false,
                    showClose: true);
            }
        }
        catch (OperationCanceledException) when (lifecycle.IsCancellationRequested)
        {
            // Logout retires the private operation without touching another
            // account's UI state.
        }
        catch (Exception ex)
        {
            // For an unexpected exception, retry is offered exactly when the lease has not been
            // retired, for example one retired by the coordinator before it threw.
            DiagLog.Fail("CONTACT-CLIPBOARD", SendRoute, "send failed", ex);
            if (IsCurrentTargetedClipboardOperation(generation) && !_isClosing)
            {
                // The request is set as pending first and then cleared when the lease is retired,
                // so only a live lease remains retryable.
                _pendingContactClipboardSend = request;
                var canRetry = !request.SendLease.IsRetired;
                if (!canRetry)
                    _pendingContactClipboardSend = null;
                _manualSendView.SetSendFailed(
                    Loc.T("ContactClipboard_ErrorTemporary"),
                    canRetry,
                    showClose: true);
            }
        }
        finally
        {
            // Clears the shared slot only if it still holds this operation's source, so a newer
            // send that has already replaced it keeps its own source.
            Interlocked.CompareExchange(ref _targetedClipboardSendCts, null, operationCts);
            operationCts.Dispose();
        }
    }

    /// <summary>
    /// Reacts to the relay refusing a send because device keys need approval. It drops the cached
    /// security state of every contact, not only the one that was addressed.
    /// </summary>
    private void NoteContactClipboardApprovalRefusal(string errorCode)
    {
        if (!string.Equals(
                errorCode,
                "device_key_approval_required",
                StringComparison.Ordinal))
            return;
        _contactClipboardSecurity.Clear();
        // The relay cannot approve a user's own keys. Re-evaluate the owned
        // inventory too: seeing a device locally is not the same as the
        // server-backed account-key approval gate.
        NoteOwnDeviceKeyApprovalRequired(fromUserAction: true);
    }

    // One incoming poll loop runs at a time; the device tick and the transfer refresh ask again.
    private bool _contactClipboardIncomingPollRunning;

    /// <summary>
    /// Guard wrapper around the incoming poll loop. A call made while a loop is running returns at
    /// once, and the finally clears the flag even when the loop ends or throws, so the next caller
    /// can start a fresh loop.
    /// </summary>
    private async Task PollContactClipboardOffersAsync()
    {
        if (_contactClipboardIncomingPollRunning) return;
        _contactClipboardIncomingPollRunning = true;
        try { await PollContactClipboardOffersLoopAsync(); }
        finally { _contactClipboardIncomingPollRunning = false; }
    }

    /// <summary>
    /// Long-running incoming poll loop. It pulls and applies offers every 15 seconds until its
    /// cancellation source is cancelled or its captured identity stops being current.
    /// </summary>
    private async Task PollContactClipboardOffersLoopAsync()
    {
        // The cancellation source is read once. Every later identity check compares against this
        // captured instance, so a replaced source stops this loop.
        var cts = _cts;
        var participantGeneration = CaptureParticipantBindingGeneration(out var accountGeneration);
        // Also returns when no source exists yet, in which case nothing is polled.
        if (cts is null || !IsCurrentContactClipboardPollIdentity(
                cts,
                _deviceId ?? string.Empty,
                participantGeneration,
                accountGeneration))
            return;
        try
        {
            // The coordinator is created under the poll's own lifecycle, so the offers it pulls
            // belong to this account and device.
            var coordinator = await CreateContactClipboardCoordinatorAsync(
                cts.Token,
                ContactSecurityReviewOrigin.Clipboard,
                ownerLifecycle: cts);
            // Checked again because creating the coordinator awaits, and the account or device may
            // have changed during that time.
            if (!IsCurrentContactClipboardPollIdentity(
                    cts,
                    _deviceId ?? string.Empty,
                    participantGeneration,
                    accountGeneration))
                return;
            // A null coordinator or a changed participant binding ends the loop without any error
            // and leaves _contactClipboard as it was.
            if (coordinator is null || !IsParticipantBindingCurrent(participantGeneration))
                return;
            // The offer actions (accept, decline) run through the coordinator that pulls the offers.
            _contactClipboard = coordinator;
            // The rescan loop starts only when its flag is not set. The flag is set before
            // Task.Run, so a second poll loop started later does not start a second rescan loop.
            if (!_contactClipboardRescanLoopRunning)
            {
                _contactClipboardRescanLoopRunning = true;
                _ = Task.Run(
                    () => ContactClipboardRescanLoopAsync(cts),
                    cts.Token);
            }
            // A security watch loop is started each time a poll loop gets this far, with the same
            // identity values used for its own checks.
            _ = Task.Run(
                () => ContactClipboardSecurityWatchLoopAsync(
                    coordinator,
                    cts,
                    _deviceId ?? string.Empty,
                    participantGeneration,
                    accountGeneration),
                cts.Token);
            // Both the token and the identity are tested before each pull, so a cancelled source
            // or a switched account ends the loop before the next network call.
            while (!cts.IsCancellationRequested
                && IsCurrentContactClipboardPollIdentity(
                    cts,
                    _deviceId ?? string.Empty,
                    participantGeneration,
                    accountGeneration))
            {
                // The open offers are returned even after they have been applied, so the rebuild
                // below sees the full current list.
                var pull = await coordinator.PullAndApplyAsync(
                    _deviceId ?? string.Empty,
                    DisplayDeviceName,
                    returnOpenAfterApplied: true,
                    ct: cts.Token);
                // Any pull result from a stale identity is discarded before it can change shared
                // state.
                if (!IsCurrentContactClipboardPollIdentity(
                        cts,
                        _deviceId ?? string.Empty,
                        participantGeneration,
                        accountGeneration))
                    break;
                // A pull the relay answered settles the incoming source on the Transfers page.
                if (pull.Status == ContactClipboardOperationStatus.Succeeded)
                    _contactClipboardIncomingState = VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Succeeded;
                if (pull.Status != ContactClipboardOperationStatus.Succeeded)
                {
                    // A pull that did not succeed falls back to the coordinator's queue state for
                    // the Transfers page and skips the offer rebuild.
                    await ApplyContactClipboardQueueStateAsync(coordinator, cts.Token);
                    if (!IsCurrentContactClipboardPollIdentity(
                            cts,
                            _deviceId ?? string.Empty,
                            participantGeneration,
                            accountGeneration))
                        break;
                }
                else
                {
                    // A successful pull carries an outcome. Its status chooses between a full
                    // rebuild of the offer list and removal of the decided offers only.
                    var outcome = pull.Outcome!;
                    // Applied, RequiresActivation and RequiresDecision rebuild the whole list. Any
                    // other status takes the else branch.
                    if (outcome.Status is
                            ContactClipboardApplyStatus.Applied or
                            ContactClipboardApplyStatus.RequiresActivation or
                            ContactClipboardApplyStatus.RequiresDecision)
                    {
                        // Notifications for approved offers fire before the rebuild, whether or
                        // not the rebuild later finishes.
                        foreach (var offerId in pull.ApprovedOfferIds)
                            NotifyContactClipboardApplied(offerId);
                        // rebuiltOwner stays null unless the try block reaches its last line. The
                        // finally then writes it back, so an exception or the break out of the
                        // while loop below clears the incoming owner.
                        TransferOperationContext? rebuiltOwner = null;
                        try
                        {
                            // The identity is built from the poll's captured server URL, user id
                            // and normalized email, not from the current UI fields.
                            var identity = ParticipantConversationIdentity.FromAccountBinding(
                                new VellaTor.Core.Auth.AccountStorageBinding(
                                    cts.ServerUrl,
                                    cts.AccountUserId,
                                    EmailAuthValidation.NormalizeEmail(cts.AccountEmail)));
                            // The incoming owner pins sender labels and the rebuilt rows against this
                            // poll's account and device. It stays once every row is rebuilt (the
                            // offer cards list only under it); a check that breaks out before clears it.
                            _contactClipboardIncomingOwner = TransferOperationContext.Capture(
                                cts,
                                _deviceId ?? string.Empty,
                                identity);
                            // The list of offers is fetched under the same identity the owner was
                            // pinned to.
                            var offers = await coordinator.GetOffersAsync(
                                _deviceId ?? string.Empty,
                                identity,
                                ct: cts.Token);
                            // Breaking out here leaves the while loop. The finally then clears the
                            // owner, and LoadAllContactOffers will publish no clipboard rows.
                            if (!IsCurrentContactClipboardPollIdentity(
                                    cts,
                                    _deviceId ?? string.Empty,
                                    participantGeneration,
                                    accountGeneration))
                                break;
                            // Explicit offers, labels, offer DTOs and rows are rebuilt from the
                            // fresh list. Status, can-accept, ack-only and action maps are not
                            // cleared here.
                            _contactOffers.Clear();
                            _contactClipboardOfferLabels.Clear();
                            _contactClipboardOffers.Clear();
                            _contactClipboardOfferRows.Clear();
                            foreach (var offer in offers)
                            {
                                _contactClipboardOffers[offer.OfferId] = offer;
                                // The label is pinned together with the sender id.
                                // ToContactOfferViewModel uses it only while the offer's sender id
                                // still equals that pinned id.
                                _contactClipboardOfferLabels[offer.OfferId] = (offer.ParsedSenderId,
                                    (ContactClipboardDisplayIdentityResolverOverride ?? ResolveContactDisplayUserId)(offer.ParsedSenderId));
                                // Each offer's security snapshot is fetched one after another. The
                                // poll identity is checked again after every snapshot.
                                var currentContactUserId = ResolveContactUserId(offer.ParsedSenderId);
                                ApplyContactClipboardSecuritySnapshot(
                                    offer.OfferId,
                                    await coordinator.GetSecuritySnapshotAsync(
                                        _deviceId ?? string.Empty,
                                        currentContactUserId,
                                        cts.Token));
                                if (!IsCurrentContactClipboardPollIdentity(
                                        cts,
                                        _deviceId ?? string.Empty,
                                        participantGeneration,
                                        accountGeneration))
                                    break;
                                // The lifecycle is restored before the status is applied, and both
                                // happen before the row is built, so the row reads the updated
                                // maps.
                                RestoreOfferLifecycle(offer);
                                // An acknowledgement taken from this pull's outcome takes priority
                                // over the state stored on the offer.
                                ApplyAuthoritativeStatus(
                                    offer.OfferId,
                                    AcknowledgementOf(outcome) ?? offer.State);
                                _contactClipboardOfferRows[offer.OfferId] =
                                    ToContactOfferViewModel(offer);
                            }
                            // Reached only once every offer has been processed, which keeps the
                            // freshly pinned owner in place.
                            rebuiltOwner = _contactClipboardIncomingOwner;
                        }
                        finally
                        {
                            _contactClipboardIncomingOwner = rebuiltOwner;
                        }
                        // A stale identity here ends the loop before any lifecycle refresh or UI
                        // publication happens.
                        if (!IsCurrentContactClipboardPollIdentity(
                                cts,
                                _deviceId ?? string.Empty,
                                participantGeneration,
                                accountGeneration))
                            break;
                        // The rebuilt offers take their lifecycle (waiting for a decision, history).
                        if (rebuiltOwner is not null)
                            await RefreshKnownContactClipboardLifecycleAsync(rebuiltOwner, coordinator,
                                () => IsCurrentContactClipboardPollIdentity(cts, _deviceId ?? string.Empty, participantGeneration, accountGeneration),
                                cts.Token);
                        // Publishes the rows, then dispatches a Transfers refresh to the UI
                        // thread. Only the dispatch is awaited, and the refresh task itself is
                        // discarded.
                        LoadAllContactOffers();
                        await Dispatcher.UIThread.InvokeAsync(() =>
                            _ = RefreshTransfersAsync());
                    }
                    else
                    {
                        // For other outcomes, lifecycles of decided offers are always dropped. The
                        // per-offer maps are cleaned up only when rows exist.
                        foreach (var offerId in pull.DecidedOfferIds)
                            _contactClipboardLifecycles.Remove(offerId);
                        // With no rows, the decided offers are assumed to have nothing shown, so
                        // the other maps and the view are left alone.
                        if (_contactClipboardOfferRows.Count > 0)
                        {
                            foreach (var offerId in pull.DecidedOfferIds)
                            {
                                _contactClipboardOfferRows.Remove(offerId);
                                _contactClipboardOfferStatus.Remove(offerId);
                                _contactClipboardOfferLabels.Remove(offerId);
                                _contactClipboardOfferCanAccept.Remove(offerId);
                                _contactClipboardOfferAckOnly.Remove(offerId);
                                _contactClipboardOfferActions.Remove(offerId);
                                _contactClipboardOffers.Remove(offerId);
                            }
                            LoadAllContactOffers();
                        }
                    }
                    // A pull that changed state asks for another Transfers refresh. After a full
                    // rebuild this means two refresh dispatches in the same iteration.
                    if (pull.Mutated)
                        await Dispatcher.UIThread.InvokeAsync(() =>
                            _ = RefreshTransfersAsync());
                }
                // Cancelling the source ends the delay early with OperationCanceledException,
                // which the first catch turns into a quiet return.
                await Task.Delay(TimeSpan.FromSeconds(15), cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the normal way to stop the loop, so nothing is logged.
            return;
        }
        catch (TransferAuthRequiredException)
        {
            // An auth failure from a stale identity is ignored, so an earlier account cannot
            // expire the session of the current one.
            if (!IsCurrentContactClipboardPollIdentity(
                    cts,
                    _deviceId ?? string.Empty,
                    participantGeneration,
                    accountGeneration))
                return;
            // Only the current identity's auth failure triggers session expiry.
            OnSessionExpired();
        }
        catch (Exception ex)
        {
            // Any other exception ends this loop after a warning. The flag reset in the wrapper
            // lets the next caller start a new loop.
            DiagLog.Warn("CONTACT-CLIPBOARD", $"poll failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps a lifecycle text key to display text. For example, key "ContactClipboard_Applying" on
    /// an offer awaiting activation shows the click-to-finish text, while any other key, or an
    /// offer not awaiting activation, is translated as given.
    /// </summary>
    private string ContactClipboardPhaseText(string offerId, string key)
    {
        return key == "ContactClipboard_Applying"
                && _contactClipboardAwaitingActivation.Contains(offerId)
            ? Loc.T("ContactClipboard_ClickToFinishCopying")
            : Loc.T(key);
    }

    /// <summary>
    /// Rebuilds the localized status text and rows on the UI thread, for example after a language
    /// change.
    /// </summary>
    private void RelocalizeContactClipboardStorageStatus()
    {
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var (offerId, lifecycle) in _contactClipboardLifecycles)
            {
                // History lifecycles, empty text keys and offers that are no longer known are
                // skipped, and their previous status text stays.
                if (!lifecycle.IsHistory
                    && lifecycle.TextKey.Length > 0
                    && _contactClipboardOffers.TryGetValue(offerId, out var original))
                {
                    _contactClipboardOfferStatus[offerId] =
                        ContactClipboardPhaseText(offerId, lifecycle.TextKey);
                    _contactClipboardOfferRows[offerId] = ToContactOfferViewModel(original);
                }
            }
            // Refresh the documented unavailable state without suppressing
            // authoritative provenance. Preserve acknowledgement-only archive
            // actions even when cache persistence just failed.
            foreach (var offerId in _contactClipboardStorageUnavailableOffers)
            {
                // This second pass runs after the first one, so the unavailable text replaces any
                // phase text for non-history offers.
                if (!_contactClipboardOffers.TryGetValue(offerId, out var original))
                    continue;
                if (_contactClipboardLifecycles.GetValueOrDefault(offerId)?.IsHistory == true)
                    continue;
                _contactClipboardOfferStatus[offerId] =
                    Loc.T("ContactSecurity_Unavailable");
                _contactClipboardOfferRows[offerId] = ToContactOfferViewModel(original);
            }
            LoadAllContactOffers();
        });
    }

    /// <summary>
    /// Marks an offer as blocked because local storage is unavailable. It does nothing when
    /// isCurrent is false, the offer is unknown or its format is unsupported, or its state is
    /// "apply_unknown" without ack-only.
    /// </summary>
    private void SetContactClipboardStorageUnavailable(
        string offerId,
        Func<bool> isCurrent)
    {
        var lifecycle = _contactClipboardLifecycles.GetValueOrDefault(offerId);
        // An offer counts as ack-only when either its lifecycle or the separate ack-only map says
        // so.
        var ackOnly = lifecycle?.AckOnly == true
            || _contactClipboardOfferAckOnly.GetValueOrDefault(offerId);
        if (!isCurrent()
            || !_contactClipboardOffers.TryGetValue(offerId, out var original)
            || !ContactClipboardOfferHeader.IsSupportedFormat(original.Format)
            || (original.State == "apply_unknown" && !ackOnly))
            return;
        // Cached state is only a hint. It must not strand an offer after the
        // participant key or bundle has changed on another device.
        if (_contactClipboardAuthoritativeSafetyStatus.Contains(offerId)
            && !ackOnly
            && !_contactClipboardStorageUnavailableOffers.Contains(offerId))
            return;
        // An existing lifecycle keeps its phase and deadline, but loses ack-only, can-accept and
        // its text key. As a result, the row offers no actions.
        if (lifecycle is not null)
        {
            // Keep ApplyAndAck as the terminal recovery action. An acknowledgement
            // continuation is a read-only row and never publishes user actions.
            _contactClipboardLifecycles[offerId] = lifecycle with
            {
                AckOnly = false,
                CanAccept = false,
                TextKey = "ContactSecurity_Unavailable"
            };
        }
        // Replace only the transient display value, not the retained status
        // duration or authoritative status provenance.
        if (_contactClipboardIncomingHistoryRows.TryGetValue(
                ContactClipboardRowId.ForOffer(offerId),
                out var projected))
        {
            // The history row is copied field by field. Only the details text, its localization
            // key and the acknowledgement-retry flag change.
            _contactClipboardIncomingHistoryRows[projected.Id] = new TransferViewModel
            {
                Id = projected.Id,
                Direction = projected.Direction,
                ContentKind = projected.ContentKind,
                FileName = projected.FileName,
                DeviceName = projected.DeviceName,
                ClipboardEncrypted = projected.ClipboardEncrypted,
                ClipboardContentType = projected.ClipboardContentType,
                SizeBytes = projected.SizeBytes,
                SizeText = projected.SizeText,
                CreatedAtUtc = projected.CreatedAtUtc,
                TimeAgo = projected.TimeAgo,
                Status = projected.Status,
                DetailsText = Loc.T("ContactSecurity_Unavailable"),
                DetailsLocalizationKey = "ContactSecurity_Unavailable",
                CanRetryContactClipboardAcknowledgement = false
            };
        }
        // The authoritative mark is removed before the status update and added again right after
        // it.
        _contactClipboardAuthoritativeSafetyStatus.Remove(offerId);
        SetContactClipboardOfferStatus(
            offerId,
            Loc.T("ContactSecurity_Unavailable"),
            canAccept: false,
            isCurrent);
        // With both the authoritative and the unavailable marks set, a later call for this offer
        // passes the early-return guard above and reapplies the unavailable state.
        _contactClipboardAuthoritativeSafetyStatus.Add(offerId);
        _contactClipboardStorageUnavailableOffers.Add(offerId);
        // The projection is published only if the caller's context is still current after the
        // updates.
        if (isCurrent())
            PublishTransferProjection(CaptureTransferContext());
    }

    /// <summary>
    /// Chooses the sender label for an offer row. The pinned label is used only when all of the
    /// following hold: the participant binding is alive, the incoming owner matches a context built
    /// from the current server URL field, user id, device id and account generation, and the pinned
    /// sender id equals the offer's.
    /// </summary>
    private ContactOfferViewModel ToContactOfferViewModel(
        ContactClipboardOfferDto offer)
    {
        var senderName = string.Empty;
        // Volatile read, because the binding field can be replaced while this runs.
        var participantBinding = Volatile.Read(ref _accountParticipantBinding);
        if (participantBinding is not null
            && ParticipantBindingLifetimeCurrent(participantBinding)
            && _contactClipboardIncomingOwner is { } owner
            && owner.Matches(new TransferOperationContext(
                RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/')),
                _verifiedUserId,
                _deviceId ?? string.Empty,
                _accountGeneration.Capture()))
            && _contactClipboardOfferLabels.TryGetValue(offer.OfferId, out var pinnedLabel)
            && pinnedLabel.SenderId == offer.ParsedSenderId)
        {
            senderName = pinnedLabel.Label;
        }

        // Any failed condition passes an empty string. BuildContactClipboardOfferRow then shows
        // the sender-unavailable text.
        return BuildContactClipboardOfferRow(offer, senderName);
    }

    /// <summary>
    /// Builds one offer card from the offer DTO and the per-offer maps. The contactUserId parameter
    /// receives the label chosen by ToContactOfferViewModel.
    /// </summary>
    private ContactOfferViewModel BuildContactClipboardOfferRow(
        ContactClipboardOfferDto offer,
        string contactUserId)
    {
        // ResolvedSenderName keeps the empty string when no local name is found, while the display
        // name falls back to the id or to the sender-unavailable text.
        var localName = LookupContactClipboardDisplayName(offer.ParsedSenderId, contactUserId);
        var resolvedName = string.IsNullOrWhiteSpace(localName) ? string.Empty : localName;
        if (string.IsNullOrWhiteSpace(localName))
        {
            localName = string.IsNullOrWhiteSpace(contactUserId)
                ? Loc.T("ContactClipboard_SenderUnavailable")
                : contactUserId;
        }

        var contactOfferId = offer.OfferId;
        var status = _contactClipboardOfferStatus.TryGetValue(contactOfferId, out var savedStatus)
            ? savedStatus
            : string.Empty;
        // A missing can-accept entry counts as true, and a missing ack-only entry counts as false.
        var canAccept = !_contactClipboardOfferCanAccept.TryGetValue(contactOfferId, out var knownAccept)
            || knownAccept;
        var ackOnly = _contactClipboardOfferAckOnly.TryGetValue(contactOfferId, out var knownAckOnly)
            && knownAckOnly;
        var lifecycle = _contactClipboardLifecycles.GetValueOrDefault(contactOfferId);
        // An inactive sender blocks both the decision flag and accepting, except on ack-only rows.
        var senderInactive = !ackOnly && HasKnownInactiveClipboardContact(offer.ParsedSenderId);
        // A lifecycle deadline overrides the expiry timestamp, but ExpiresText always uses the
        // offer's own expiry. A value that does not fit in a long makes the checked cast throw
        // OverflowException. CanAccept needs a lifecycle whose CanAccept is true: with no
        // lifecycle it is false whatever the maps say, and states "apply_unknown" and
        // "invalidated_key" also block it.
        var row = new ContactOfferViewModel
        {
            Id = contactOfferId,
            FileName = Loc.T("Transfers_Type_Clipboard"),
            SenderDisplayName = localName,
            ResolvedSenderName = resolvedName,
            SizeText = LauncherHelpers.FormatSize(ContactClipboardContentBytes(offer.Format, offer.BundleLength)),
            ExpiresAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(
                lifecycle?.DeadlineUnixMs ?? checked((long)offer.ExpiresAtUnixMs)).ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ExpiresText = ContactOfferPresentation.FormatExpiry(
                DateTimeOffset.FromUnixTimeMilliseconds(checked((long)offer.ExpiresAtUnixMs)).ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                DateTimeOffset.FromUnixTimeMilliseconds(ContactClipboardNowUnixMs())),
            ContentKind = TransferContentKind.Clipboard,
            ClipboardContentType = ContactClipboardOfferContentType(offer.Format),
            SizeBytes = offer.BundleLength,
            ContentHash = offer.EnvelopeDigest,
            SenderUserId = contactUserId,
            SenderEmail = LookupContactEmail(contactUserId),
            SenderIsKnownContact = IsKnownContact(contactUserId),
            IsBusy = _contactClipboardOfferActions.Contains(contactOfferId),
            IsAwaitingDecision = !senderInactive
                && lifecycle?.Phase == ContactClipboardPresentationPhase.Decision,
            CanArchive = ackOnly
                && lifecycle?.Phase == ContactClipboardPresentationPhase.Acknowledgement,
            DecisionDeadlineUnixMs = lifecycle?.DeadlineUnixMs,
            CreatedText = LauncherHelpers.FormatLocalDateTime(
                DateTimeOffset.FromUnixTimeMilliseconds(checked((long)offer.CreatedAtUnixMs))),
            IsAcknowledgementRetry = ackOnly,
            IsPreparationRecovery = lifecycle?.Phase == ContactClipboardPresentationPhase.Recovery,
            SecurityReviewAvailable = _contactClipboardSecurityHold.Contains(contactOfferId),
            CanAccept = !senderInactive && canAccept
                && (lifecycle?.CanAccept ?? false)
                && !ackOnly
                && offer.State is not ("apply_unknown"
                    or "invalidated_key"),
            StatusText = status
        };
        return row;
    }

    /// <summary>
    /// Pushes explicit offers, clipboard offer rows and pending batch cards to the Transfers view,
    /// then updates the attention items when the attention model is on.
    /// </summary>
    private void LoadAllContactOffers()
    {
        // Keep explicit offers in the adapter-owned row map instead of a
        // parallel authoritative list. The transfers view reconciles its
        // visible rows against that map, so clearing it here can erase the
        // sending device's awaiting-acknowledgement attachment. Session-expiry
        // cleanup is the only path that should wholesale reset the clipboard
        // offer availability model.
        var context = CaptureTransferContext();
        // Clipboard rows appear only while the incoming owner matches the current context.
        // Otherwise an empty set is used and the stored rows are kept.
        var clipboardRows = _contactClipboardIncomingOwner is { } owner
            && owner.Matches(context)
                ? _contactClipboardOfferRows.Values as IEnumerable<ContactOfferViewModel>
                : Array.Empty<ContactOfferViewModel>();
        // Materialized once, because the cards are used both in the list and for the set of
        // pending ids.
        var pendingBatchCards = PendingContactBatchOfferCards(context).ToList();
        var offers = _contactOffers.Concat(clipboardRows).Concat(pendingBatchCards).ToList();
        _transfersView.LoadContactOffers(
            offers,
            pendingBatchCards.Select(card => card.Id).ToHashSet(StringComparer.Ordinal));
        if (FeatureFlags.AttentionModel)
        {
            // Attention items are offers awaiting a decision, plus projected batch rows that can
            // still be accepted, declined or reviewed and whose batch, if any, is not yet decided.
            var decisions = offers.Where(offer => offer.IsAwaitingDecision).Select(offer => offer.Id);
            // Unlike IsPendingContactBatchOffer, any one of the three batch capabilities is enough
            // here, and a row with no batch id also counts.
            IEnumerable<string> confirming = _transferProjectionOwner is { } transferOwner
                && transferOwner.Matches(context)
                    ? _transferViewModels
                        .Where(row => (row.CanAcceptContactBatch
                                || row.CanDeclineContactBatch
                                || row.CanReviewBatchSecurity)
                            && (row.BatchRemoteId is not { } batchKey
                                || !_contactBatchDecided.Contains(batchKey)))
                        .Select(row => row.Id)
                    : [];
            _attention.SetActionRequired(
                TransfersRoute,
                decisions.Concat(confirming));
        }
    }

    /// <summary>
    /// Turns undecided incoming batch rows into offer cards. It returns nothing when the projection
    /// owner does not match the given context.
    /// </summary>
    private IEnumerable<ContactOfferViewModel> PendingContactBatchOfferCards(
        TransferOperationContext context)
    {
        if (_transferProjectionOwner is not { } transferOwner
            || !transferOwner.Matches(context))
            return [];
        return _transferViewModels
            .Where(IsPendingContactBatchOffer)
            .Select(row => new ContactOfferViewModel
            {
                Id = row.Id,
                FileName = row.Title,
                SenderDisplayName = row.DeviceName,
                SizeText = row.SizeText,
                ExpiresText = string.Empty,
                NoteText = row.NoteText,
                StatusText = row.ActivityStatusText,
                CreatedText = row.CreatedAtUtc == default
                    ? string.Empty
                    : LauncherHelpers.FormatLocalDateTime(row.CreatedAtUtc)
            });
    }

    /// <summary>
    /// Only rows that can be both accepted and declined, with a batch id not yet in the decided
    /// set, count as pending.
    /// </summary>
    private bool IsPendingContactBatchOffer(TransferViewModel row) =>
        row.CanAcceptContactBatch
        && row.CanDeclineContactBatch
        && row.BatchRemoteId is { } batchKey
        && !_contactBatchDecided.Contains(batchKey);

    /// <summary>
    /// Picks the message for an accept that failed, after the offer list has been refreshed.
    /// </summary>
    private string RefusedAcceptTextAfterRefresh(
        string offerId,
        ContactClipboardApplyOutcome outcome,
        string failureText,
        bool canAccept)
    {
        // When the content may already have been written or persisted, the caller's failure text
        // is kept as it is.
        if (outcome.Status == ContactClipboardOperationStatus.Succeeded
            || outcome.AppliedPersisted
            || outcome.NativeWritePerformed)
            return failureText;

        // A null state stands for an offer that no longer appears in the refreshed list.
        // AcceptError receives it together with the error code.
        var state = _contactClipboardOffers.TryGetValue(offerId, out var refreshed)
            ? refreshed.State
            : null;
        return ContactClipboardUiText.AcceptError(outcome.ErrorCode, canAccept, state);
    }
}
