/*
 * Polls the relay for file offers sent by contacts, turns each offer into a ContactOfferViewModel
 * row, and carries out the user's accept and withdraw actions on single offers. Each poll or
 * action captures a transfer context and checks it again after every await and on the UI thread,
 * so a result from a changed account, relay or window is dropped instead of written into shared
 * lists. Only one poll runs at a time: _offerPollInFlight marks a running poll, and a request that
 * arrives meanwhile sets _offerPollRerunRequested, which the running poll turns into one follow-up
 * poll when it ends. Accept and withdraw open their work with BeginOfferAction and a per-transfer
 * cancellation from _contactOfferActionGate, and always close it with EndOfferAction and Dispose
 * in finally.
 */
using System.Net;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// A null sourceRequest makes this poll begin its own source request, and a non-null one is
    /// reused as given. While the contact-send capability is not known to be true, no network fetch
    /// is made; the source is only disabled or begun and the health state refreshed.
    /// </summary>
    private async Task PollContactOffersCoreAsync(TransferSourceRequest? sourceRequest)
    {
        var pollContext = CaptureTransferContext();
        if (_contactSendCapability != true)
        {
            // Read before Disable or Begin changes ownership, so the branch below can tell whether
            // this context already held the source when the capability is still unknown.
            var ownedBefore = _contactOfferSource.Owns(pollContext);
            if (_contactSendCapability == false)
                _contactOfferSource.Disable(pollContext);
            else if (sourceRequest == null)
                _contactOfferSource.Begin(pollContext);
            // The list is cleared and reloaded when the capability is false, or when the context
            // did not own the source before, so rows from an earlier context do not linger. An
            // owned source with an unknown capability keeps its rows.
            if (_contactSendCapability == false || !ownedBefore)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The context may have changed between the capture above and the moment the
                    // dispatcher runs this, so it is checked again here.
                    if (!IsCurrentTransferContext(pollContext)) return;
                    _contactOffers.Clear();
                    LoadAllContactOffers();
                });
            }
            // Health is refreshed even though no fetch happens, so the transfers view reflects the
            // disabled or pending source.
            await RefreshTransfersSourceHealthAsync();
            return;
        }

        // Whitespace and every trailing slash are removed before resolving, so a value ending in
        // "//" loses both slashes.
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(
            (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        // An empty or relative URL ends the poll before the in-flight flag is taken, so no rerun
        // is left pending by this call.
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _)) return;
        // CompareExchange moves the flag from 0 to 1 atomically; a result other than 0 means
        // another poll holds it. Any number of calls during that poll collapse into a single rerun
        // request.
        if (Interlocked.CompareExchange(ref _offerPollInFlight, 1, 0) != 0)
        {
            Interlocked.Exchange(ref _offerPollRerunRequested, 1);
            return;
        }

        // From here on every return passes through the outer finally, which releases the in-flight
        // flag.
        var request = sourceRequest ?? _contactOfferSource.Begin(pollContext);
        try
        {
            try
            {
                if (!_contactOfferSource.IsCurrent(request, CaptureTransferContext())) return;
                await RefreshTransfersSourceHealthAsync();
                // The budget bounds the whole fetch, including bearer acquisition, and is disposed
                // when the inner try block exits.
                using var fetchBudget = new CancellationTokenSource(TransfersPassBudgetForQa);
                // The second element of the returned tuple is called with a token and
                // RelayRequestTimeout to build the client; the first and third are passed on as
                // they are.
                var bearers = CreateManualTransferBearerProviders(serverUrl, fetchBudget.Token, true, default);
                var outcome = await ManualTransferReceiver.FetchOffersAsync(
                    serverUrl,
                    bearers.Item1,
                    token => bearers.Item3(token, RelayRequestTimeout),
                    fetchBudget.Token,
                    null,
                    bearers.Item2);
                if (!outcome.Ok)
                {
                    // Only a 404 whose body ContactSendCapabilityAnswer recognises as a withdrawal
                    // turns the capability off; any other 404 falls through and is reported as
                    // unattributed.
                    if (outcome.Status == HttpStatusCode.NotFound
                        && ContactSendCapabilityAnswer.IsCapabilityWithdrawn(outcome.ErrorBody))
                    {
                        // Checked before the shared capability fields are written, so a stale poll
                        // cannot switch off contact sends for a newer context.
                        if (!_contactOfferSource.IsCurrent(request, CaptureTransferContext())) return;
                        _contactSendCapability = false;
                        _contactSendCapabilityServerUrl = serverUrl;
                        // The false answer is stored together with the server it came from and an
                        // expiry computed from the current time.
                        _contactSendCapabilityNegativeUntil = ContactSendCapabilityAnswer.NegativeAnswerExpiry(DateTimeOffset.UtcNow);
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // A third check on the UI thread, because the context can change while
                            // the dispatch is queued.
                            if (!_contactOfferSource.IsCurrent(request, CaptureTransferContext())) return;
                            _contactOfferSource.Disable(pollContext);
                            // The send view may not exist yet, so both calls are skipped when it
                            // is null; an unknown clipboard capability counts as false through
                            // GetValueOrDefault.
                            _manualSendView?.SetContactSendAvailable(false);
                            _manualSendView?.SetContactClipboardAvailable(
                                _contactClipboardCapability.GetValueOrDefault(),
                                _contactClipboardImagesCapability.GetValueOrDefault());
                            _contactOffers.Clear();
                            LoadAllContactOffers();
                            RenderContactBook();
                            ApplyTransfersSourceHealth();
                        });
                        return;
                    }

                    // A missing session is recorded as NoSession so it can be told apart from a
                    // failed request in source health.
                    var failureState = outcome.NoSession
                        ? TransferSourceRefreshState.NoSession
                        : TransferSourceRefreshState.Failed;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // TryCommit both confirms the request is still current and records the
                        // failure state; when it refuses, nothing is reported.
                        if (!_contactOfferSource.TryCommit(request, CaptureTransferContext(), failureState, null)) return;
                        // The branches are tried in order: no session, transport failure, bare
                        // 404, and then any other status. In the last case the refusal code from
                        // the body is passed through LogCode before it is logged.
                        var message = outcome.NoSession
                            ? "Contact-offer poll has no usable session; files a contact sends will never appear."
                            : outcome.TransportFailure
                                ? "Contact-offer poll could not reach the relay (" + (outcome.TransportErrorType ?? "transport error") + "). Files a contact sends will be retried on the next poll."
                                : outcome.Status == HttpStatusCode.NotFound
                                    ? "Contact-offer poll got an unattributed 404 — something on the path answered instead of the relay. Files a contact sends are not being listed."
                                    : $"Contact-offer poll failed: HTTP {(int)outcome.Status} code={ManualTransferE2eRefusal.LogCode(ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody))}. Files a contact sends are not being listed.";
                        // Each key follows the same branches as the message and begins with
                        // "offer-poll-", which is the prefix a successful poll clears. For
                        // example, HTTP 500 with no code in the body gives "offer-poll-http-500",
                        // and with a code it gives that key followed by the code's fingerprint.
                        string failureKey;
                        if (outcome.NoSession)
                            failureKey = "offer-poll-no-session";
                        else if (outcome.TransportFailure)
                            failureKey = "offer-poll-transport-" + (outcome.TransportErrorType ?? "unknown");
                        else if (outcome.Status == HttpStatusCode.NotFound)
                            failureKey = "offer-poll-unattributed-404";
                        else
                        {
                            var pollCode = ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody);
                            failureKey = pollCode != null
                                ? $"offer-poll-http-{(int)outcome.Status}-{ManualTransferE2eRefusal.FingerprintCode(pollCode)}"
                                : $"offer-poll-http-{(int)outcome.Status}";
                        }
                        ReportReceiveFailure(message, failureKey, outcome.GetDiagnosticException());
                        ApplyTransfersSourceHealth();
                    });
                    return;
                }

                // The success path checks currency once more before it clears earlier poll
                // failures and marks the poll source healthy.
                if (!_contactOfferSource.IsCurrent(request, CaptureTransferContext())) return;
                ClearReceiveFailures("offer-poll-");
                ManualPollHealthy(pollContext, ManualTransferPollSource.ContactOffers);
                // A 204 yields an empty list without parsing. Otherwise a null Json is parsed as
                // an empty string, which JsonSerializer rejects with a JsonException. A literal
                // JSON null becomes an InvalidDataException. Both land in the catch below and are
                // reported as a thrown poll.
                var offers = outcome.Status == HttpStatusCode.NoContent
                    ? new List<ManualTransferDto>()
                    : JsonSerializer.Deserialize<List<ManualTransferDto>>(outcome.Json ?? string.Empty, OfferJsonOptions)
                      ?? throw new InvalidDataException("Contact file offers response is not a list.");
                // One malformed item rejects the whole response, so no partial list is shown.
                if (!TransferSourcePayloadValidator.IsValidManualHistory(offers))
                    throw new InvalidDataException("Contact file offers response contains a malformed item.");

                // Collects sender IDs that are not yet in the contact book. The ordinal set
                // removes duplicates, so three offers from one unknown sender add one entry.
                var missingSenders = new HashSet<string>(StringComparer.Ordinal);
                var rows = offers.Select(offer =>
                {
                    // The refusal on the offer decides whether Accept is enabled, what status text
                    // is shown, and whether a security review is offered.
                    var (canAccept, statusText, securityReviewAvailable) = ContactOfferPresentation.Refusal(offer.E2eRefusal);
                    var isKnownContact = IsKnownContact(offer.CounterpartUserId);
                    // A blank counterpart ID skips the nickname lookup and is never added to
                    // missingSenders.
                    var nickname = string.IsNullOrWhiteSpace(offer.CounterpartUserId)
                        ? null
                        : LookupContactNickname(offer.CounterpartUserId);
                    if (!isKnownContact && !string.IsNullOrWhiteSpace(offer.CounterpartUserId))
                        missingSenders.Add(offer.CounterpartUserId);
                    // The display name prefers the contact nickname, then the server's sender
                    // name, then the localized unknown-sender text. IsBusy is true when an accept
                    // or withdraw for the same Id is still running, so a refresh does not
                    // re-enable its buttons.
                    return new ContactOfferViewModel
                    {
                        Id = offer.Id,
                        FileName = offer.OriginalFileName,
                        SenderDisplayName = !string.IsNullOrWhiteSpace(nickname)
                            ? nickname
                            : string.IsNullOrWhiteSpace(offer.SenderDisplayName)
                                ? Loc.T("Transfers_Offers_UnknownSender")
                                : offer.SenderDisplayName,
                        ResolvedSenderName = nickname ?? string.Empty,
                        SizeText = ContactOfferPresentation.FormatOfferSize(offer.SizeBytes),
                        ExpiresText = ContactOfferPresentation.FormatExpiry(offer.ExpiresAtUtc, DateTimeOffset.UtcNow),
                        ExpiresAtUtc = offer.ExpiresAtUtc,
                        DecisionDeadlineUnixMs = ContactOfferPresentation.DeadlineUnixMs(offer.ExpiresAtUtc),
                        SizeBytes = offer.SizeBytes,
                        ContentHash = offer.ContentHash,
                        NoteText = offer.NoteText,
                        SenderUserId = offer.CounterpartUserId ?? string.Empty,
                        SenderEmail = LookupContactEmail(offer.CounterpartUserId),
                        SenderIsKnownContact = isKnownContact,
                        IsBusy = _offerActionsInFlight.Contains(offer.Id),
                        CanAccept = canAccept,
                        StatusText = statusText,
                        SecurityReviewAvailable = securityReviewAvailable,
                    };
                }).ToList();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Committing the rows and the Succeeded state together means a superseded poll
                    // leaves both the list and the health state untouched.
                    if (!_contactOfferSource.TryCommit(request, CaptureTransferContext(), TransferSourceRefreshState.Succeeded, rows)) return;
                    // The rows are new objects on every poll, so the expanded state of notes is
                    // carried over by Id before the list is replaced.
                    var expandedNotes = _contactOffers
                        .Where(row => row.NoteExpanded)
                        .Select(row => row.Id)
                        .ToHashSet(StringComparer.Ordinal);
                    _contactOffers.Clear();
                    foreach (var listed in rows)
                    {
                        listed.NoteExpanded = expandedNotes.Contains(listed.Id);
                        _contactOffers.Add(listed);
                    }
                    LoadAllContactOffers();
                    // Called for each listed offer on every successful poll, keyed by the offer
                    // Id.
                    foreach (var incoming in _contactOffers)
                    {
                        AnnounceTransferStage(
                            incoming.Id,
                            NotificationCategory.FileIncoming,
                            Loc.T("Notify_FileIncoming_Title"),
                            Loc.TF("Notify_FileIncoming_Body", incoming.FileName, incoming.SenderDisplayName));
                    }
                    ApplyTransfersSourceHealth();
                    // Directory hydration runs only with the Contacts feature on, and only when
                    // the contact store has never loaded or a sender was not found.
                    if (FeatureFlags.Contacts && (!_contactStore.HasEverLoaded || missingSenders.Count > 0))
                        EnsureContactDirectoryHydratedForTransfers(missingSenders);
                });
            }
            catch (Exception ex)
            {
                // A refusal marked Superseded means the session changed mid-poll. It is logged and
                // dropped unless OfferSessionMismatchEscalatesAsync asks for it to be treated as a
                // failure.
                var refusal = ManualTransferPollRefusal.FromException(ex);
                if (refusal?.State == TransferSourceRefreshState.Superseded
                    && !await OfferSessionMismatchEscalatesAsync(pollContext))
                {
                    DiagLog.Step("RECV", "incoming offer poll superseded (session_changed); not a failure");
                    return;
                }
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Every other exception is reported under a key built from its type name, for
                    // example "offer-poll-exception-JsonException".
                    if (!_contactOfferSource.TryCommit(request, CaptureTransferContext(), TransferSourceRefreshState.Failed, null)) return;
                    ReportReceiveFailure(
                        "Contact-offer poll threw: " + ex.GetType().Name + ". Files a contact sends are not being listed.",
                        "offer-poll-exception-" + ex.GetType().Name,
                        null);
                    ApplyTransfersSourceHealth();
                });
            }
        }
        finally
        {
            // The flag is released before the rerun request is read. Exchange resets the request
            // to 0, so one batch of requests triggers exactly one rerun, and none starts while the
            // window is closing.
            Interlocked.Exchange(ref _offerPollInFlight, 0);
            if (Interlocked.Exchange(ref _offerPollRerunRequested, 0) != 0 && !_isClosing)
                _ = RerunPollContactOffersObservedAsync();
        }
    }

    /// <summary>
    /// Runs a follow-up poll with a null request so it begins a fresh source request, and logs any
    /// exception so the unawaited task from the finally block does not fault unobserved.
    /// </summary>
    private async Task RerunPollContactOffersObservedAsync()
    {
        try
        {
            await PollContactOffersCoreAsync(null);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("CONTACT-TRANSFERS", "offer-poll-rerun", "rerun threw", ex);
        }
    }

    /// <summary>
    /// Evaluates the predicate on the UI thread at Normal priority; the token cancels the call if
    /// it has not run yet.
    /// </summary>
    private static Task<bool> IsContactOfferActionCurrentAsync(Func<bool> isCurrent, CancellationToken cancellationToken)
    {
        return Dispatcher.UIThread.InvokeAsync(isCurrent, DispatcherPriority.Normal, cancellationToken).GetTask();
    }

    private async Task AcceptContactOfferAsync(string transferId)
    {
        // When BeginOfferAction declines, the method returns before the try block, so
        // EndOfferAction and Dispose are not reached for this call.
        if (!BeginOfferAction(transferId)) return;
        var actionContext = CaptureTransferContext();
        // The returned cancellation is scoped to this transfer and context and is disposed in
        // finally.
        var actionCancellation = _contactOfferActionGate.Begin(transferId, actionContext);
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(
            (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        try
        {
            // A return here still runs finally, which ends the action and logs it as abandoned.
            if (!IsCurrentTransferContext(actionContext)) return;
            var bearers = CreateManualTransferBearerProviders(
                serverUrl,
                actionCancellation.Token,
                true,
                default);
            var outcome = await ManualTransferReceiver.AcceptOfferAsync(
                serverUrl,
                transferId,
                () => bearers.Item1(),
                token => bearers.Item3(token, RelayRequestTimeout),
                actionCancellation.Token,
                null,
                bearers.Item2);
            // After the request completes, a changed context drops the result entirely; no toast,
            // report or refresh follows.
            if (!IsCurrentTransferContext(actionContext)) return;
            if (outcome.Ok)
            {
                DiagLog.Ok("RECV", "accepted contact offer transfer=" + transferId);
                // On success the attention entry is retired and the row removed locally, so the
                // list updates before the incoming-transfer poll brings the accepted file in.
                // LoadAllContactOffers runs only when RemoveHandled actually removed a row.
                RetireHandledTransferAttention(transferId);
                if (IsCurrentTransferContext(actionContext)
                    && ContactOfferListing.RemoveHandled(_contactOffers, transferId))
                    LoadAllContactOffers();
                // The poll is passed the same action context, tying it to the account and relay
                // the accept was made under.
                await PollIncomingTransfersAsync(true, actionContext);
            }
            else
            {
                // A 409 is described from its body, and any other failure gets the generic
                // accept-failed text.
                var acceptMessage = outcome.Status == HttpStatusCode.Conflict
                    ? ContactOfferPresentation.DescribeConflict(outcome.ErrorBody)
                    : Loc.T("Transfers_Offers_AcceptFailed");
                ShowToast(Loc.T("Main_ToastTitle_Send"), acceptMessage);
                if (outcome.Status == HttpStatusCode.Conflict)
                {
                    var acceptCode = ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody);
                    // A 409 whose code means the offer is gone is only logged as a step. Any other
                    // code is logged as a warning and sent as a notice keyed by the code's
                    // fingerprint. A 409 with no code produces only the toast.
                    if (acceptCode != null && ManualTransferE2eRefusal.IsOfferGone(acceptCode))
                        DiagLog.Step("RECV", "contact offer withdrawn or expired during accept transfer=" + transferId);
                    else if (acceptCode != null)
                    {
                        DiagLog.Warn("RECV", "contact offer accept refused transfer=" + transferId + " code=" + ManualTransferE2eRefusal.LogCode(acceptCode));
                        Telemetry.CaptureNotice(
                            "Accepting a contact's offer was refused on this device (code=" + ManualTransferE2eRefusal.LogCode(acceptCode) + "); the file stays on the relay unclaimed.",
                            "manual-transfer",
                            "offer-accept-e2e-" + ManualTransferE2eRefusal.FingerprintCode(acceptCode));
                    }
                }
                // Only non-409 failures go into the receive-failure report, keyed by status, for
                // example "offer-accept-http-502".
                if (outcome.Status != HttpStatusCode.Conflict)
                    ReportReceiveFailure(
                        $"Accepting a contact's offer failed: HTTP {(int)outcome.Status}; the file stays on the relay unclaimed.",
                        $"offer-accept-http-{(int)outcome.Status}",
                        null);
            }
            // All sources are refreshed after both outcomes so the list matches the relay, but
            // only while the context still holds.
            if (IsCurrentTransferContext(actionContext)) await RefreshAllTransferSourcesAsync();
        }
        catch (Exception ex)
        {
            // An exception under a changed context is swallowed here; the finally block logs the
            // abandonment instead.
            if (IsCurrentTransferContext(actionContext))
            {
                DiagLog.Fail("RECV", "offer-accept", "exception", ex);
                ShowToast(Loc.T("Main_ToastTitle_Send"), Loc.T("Transfers_Offers_AcceptFailed"));
                Telemetry.CaptureError("Accepting a contact's offer threw; the file stays on the relay unclaimed.", ex);
            }
        }
        finally
        {
            if (!IsCurrentTransferContext(actionContext))
                DiagLog.Step("RECV", "contact offer accept abandoned: account, relay or window changed transfer=" + transferId);
            // The currency check is passed as a delegate, so EndOfferAction can evaluate it
            // itself.
            EndOfferAction(
                transferId,
                () => IsCurrentTransferContext(actionContext),
                actionContext);
            actionCancellation.Dispose();
        }
    }

    /// <summary>Test seam for the withdraw transport.</summary>
    internal (Func<Task<string>> Http, Func<string, HttpClient> Client)? WithdrawTransportOverride { get; set; }

    /// <summary>Test seam for the sent-history read.</summary>
    internal (Func<Task<string>> BearerProvider, Func<string, HttpClient> ClientFactory)? SentHistoryTransportOverride { get; set; }

    /// <summary>
    /// Follows the same bracketing as accept, but acts on a row from the sent-transfers list.
    /// </summary>
    private async Task WithdrawContactOfferAsync(string transferId)
    {
        if (!BeginOfferAction(transferId)) return;
        var actionContext = CaptureTransferContext();
        var actionCancellation = _contactOfferActionGate.Begin(transferId, actionContext);
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(
            (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        // The file name, recipient ID and recipient name are captured before any await, because
        // the refresh below may replace the rows. With no matching row, DeviceName is null, so the
        // recipient name falls back to the recipient ID, which is then empty.
        var recalledRow = _transferViewModels.FirstOrDefault(r => string.Equals(r.Id, transferId, StringComparison.Ordinal));
        var recalledFileName = recalledRow?.FileName ?? string.Empty;
        var recalledRecipientId = recalledRow?.CounterpartUserId ?? string.Empty;
        var recalledRecipientName = string.IsNullOrWhiteSpace(recalledRow?.DeviceName)
            ? recalledRecipientId
            : recalledRow!.DeviceName;
        // Registers a local recall for this transfer. When recallAnnounced is still false at the
        // end, finally abandons it and shows any toast it returns.
        _localContactOfferRecalls.Begin(transferId);
        var recallAnnounced = false;
        try
        {
            if (!IsCurrentTransferContext(actionContext)) return;
            var bearers = CreateManualTransferBearerProviders(
                serverUrl,
                actionCancellation.Token,
                true,
                default);
            // When the test override is set, its Http and Client replace the bearer and client
            // providers and the final argument is null. Without an override, ?.Http() yields null
            // and the bearer path is used.
            var outcome = await ManualTransferReceiver.WithdrawOfferAsync(
                serverUrl,
                transferId,
                () => WithdrawTransportOverride?.Http() ?? bearers.Item1(),
                token => WithdrawTransportOverride?.Client(token) ?? bearers.Item3(token, RelayRequestTimeout),
                actionCancellation.Token,
                null,
                WithdrawTransportOverride is null ? bearers.Item2 : null);
            if (!IsCurrentTransferContext(actionContext)) return;
            var withdrawStatus = (int)outcome.Status;
            // A 404 or 409 means the offer had already ended. This counts as an announced outcome,
            // so the recall is not abandoned.
            if (withdrawStatus is 404 or 409)
            {
                recallAnnounced = true;
                var refusedStatus = ResolveRefusedWithdrawStatus(outcome.ErrorBody);
                // The implied status is remembered per transfer, but it is applied to the row only
                // while that row is still "pending", compared case-insensitively, so a later
                // status is not overwritten.
                if (refusedStatus != null)
                {
                    _refusedWithdrawTransferStatus[transferId] = refusedStatus;
                    if (recalledRow != null && string.Equals(recalledRow.Status, "pending", StringComparison.OrdinalIgnoreCase))
                        recalledRow.Status = refusedStatus;
                }
                PublishTransferProjection(actionContext);
                DiagLog.Step("SEND", $"withdraw refused transfer={transferId} status={(int)outcome.Status}");
                ShowToast(Loc.T("Shell_NavTransfers"), Loc.T(WithdrawRefusalText.KeyForOfferRefusal(outcome.ErrorBody)));
                Telemetry.CaptureNotice(
                    $"A recall was refused with HTTP {(int)outcome.Status} because the offer had already ended. " +
                    "The sender was acting on a Transfers row that no longer matched the relay.",
                    "contact-transfer",
                    "offer-withdraw-already-ended-" + (int)outcome.Status);
                if (IsCurrentTransferContext(actionContext)) await RefreshAllTransferSourcesAsync();
                return;
            }
            // Other outcomes refresh first, so the live-offer count below reads
            // _transferViewModels after the refresh. The context is then checked again because the
            // refresh awaited.
            await RefreshAllTransferSourcesAsync();
            if (!IsCurrentTransferContext(actionContext)) return;
            recallAnnounced = outcome.Ok;
            if (outcome.Ok)
            {
                DiagLog.Ok("SEND", "withdrew contact offer transfer=" + transferId);
                // Counts other live offers of the same file name to the same recipient. Zero gives
                // the plain toast, one the singular text, and for example 3 gives the plural text
                // with 3.
                var remainingLive = ContactOfferRecallScope.CountOtherLiveOffers(_transferViewModels, transferId, recalledFileName, recalledRecipientId);
                if (remainingLive <= 0)
                {
                    ShowToast(Loc.T("Shell_NavTransfers"), Loc.T("Transfers_Withdraw_Toast"));
                    return;
                }

                var scopeLine = remainingLive == 1
                    ? Loc.TF("Transfers_Withdraw_ToastOneRemains", recalledFileName, recalledRecipientName)
                    : Loc.TF("Transfers_Withdraw_ToastManyRemain", remainingLive, recalledFileName, recalledRecipientName);
                ShowToast(Loc.T("Shell_NavTransfers"), scopeLine);
                DiagLog.Warn("SEND", $"recall left {remainingLive} live offer(s) of the same file transfer={transferId}");
                Telemetry.CaptureNotice(
                    "A recall succeeded while other live offers of the same file to the same contact remained, " +
                    "so the sender may believe the file is off the relay when it is not.",
                    "contact-transfer",
                    "offer-withdraw-siblings-remain");
                return;
            }

            // A failed response may still have taken effect. If a poll already observed this
            // transfer as withdrawn, that message is shown instead of the failure toast.
            var racedWithdrawal = _localContactOfferRecalls.PollObservedWithdrawal(transferId);
            if (racedWithdrawal != null)
            {
                recallAnnounced = true;
                DiagLog.Step("SEND", "withdraw response lost but the receipt shows it withdrawn transfer=" + transferId);
                ShowToast(Loc.T("Shell_NavTransfers"), racedWithdrawal);
                return;
            }
            ShowToast(Loc.T("Shell_NavTransfers"), Loc.T("Transfers_Withdraw_Failed"));
            Telemetry.CaptureNotice(
                $"Withdrawing a contact offer failed: HTTP {(int)outcome.Status}. The file stays " +
                "readable on the relay until it expires and the sender has no other way to recall it.",
                "contact-transfer",
                "offer-withdraw-http-" + (int)outcome.Status);
        }
        catch (Exception ex)
        {
            if (IsCurrentTransferContext(actionContext))
            {
                DiagLog.Fail("SEND", "offer-withdraw", "exception", ex);
                // The same observed-withdrawal check applies when the request threw.
                var racedWithdrawal = _localContactOfferRecalls.PollObservedWithdrawal(transferId);
                if (racedWithdrawal != null)
                {
                    recallAnnounced = true;
                    ShowToast(Loc.T("Shell_NavTransfers"), racedWithdrawal);
                    return;
                }
                ShowToast(Loc.T("Shell_NavTransfers"), Loc.T("Transfers_Withdraw_Failed"));
                Telemetry.CaptureError("Withdrawing a contact offer threw; the file stays readable on the relay until it expires.", ex);
            }
        }
        finally
        {
            // Every path that did not set recallAnnounced abandons the recall; the pending toast
            // is shown only while the context still holds.
            if (!recallAnnounced)
            {
                var pendingToast = _localContactOfferRecalls.Abandon(transferId);
                if (pendingToast != null && IsCurrentTransferContext(actionContext))
                    ShowToast(Loc.T("Shell_NavTransfers"), pendingToast);
            }
            if (!IsCurrentTransferContext(actionContext))
                DiagLog.Step("SEND", "contact offer withdraw abandoned: account, relay or window changed transfer=" + transferId);
            EndOfferAction(
                transferId,
                () => IsCurrentTransferContext(actionContext),
                actionContext);
            actionCancellation.Dispose();
        }
    }

    /// <summary>
    /// Maps a 409 withdraw body to the sent-history status it implies.
    /// </summary>
    internal static string? ResolveRefusedWithdrawStatus(string? errorBody)
    {
        // An already-claimed body takes precedence over any explicit status and maps to
        // "downloaded".
        if (WithdrawRefusalText.IsAlreadyClaimed(errorBody))
            return "downloaded";
        // "accepted" and "completed" both become "downloaded", and any other advertised status
        // passes through unchanged. The comparison is exact and case-sensitive.
        var advertised = WithdrawRefusalText.ExplicitOfferStatus(errorBody);
        if (advertised != null)
            return advertised == "accepted" || advertised == "completed" ? "downloaded" : advertised;
        // Null means nothing is recorded and the row keeps its current status.
        return null;
    }
}
